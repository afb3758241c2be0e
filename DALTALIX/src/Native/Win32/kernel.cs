/*
 * Wraps the Windows kernel library (kernel32.dll) for the device, process, volume and version
 * calls of this library: device handles and control requests for the drivers, event handles for
 * their report loops, Toolhelp snapshots, error modes, session ids and the version queries of OS.
 * CTL_CODE builds a device control code the way the Windows headers' macro does. Every import sets
 * the last Win32 error, so callers read Marshal.GetLastWin32Error after a failed call.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DALTALIX.Native.Win32
{
  public static class kernel
  {
    #region constants

    public const int ERROR_SUCCESS = 0;
    public const int ERROR_SERVICE_DOES_NOT_EXIST = 1060;
    public const int MAX_PATH = 260;

    public const uint METHOD_BUFFERED = 0;
    public const uint METHOD_IN_DIRECT = 1;
    public const uint METHOD_OUT_DIRECT = 2;
    public const uint METHOD_NEITHER = 3;

    public const uint FILE_ANY_ACCESS = 0;
    public const uint FILE_READ_ACCESS = 1;
    public const uint FILE_WRITE_ACCESS = 2;

    public const uint INFINITE = 0xFFFFFFFF;
    public const int WAIT_OBJECT_0 = 0;
    public const int WAIT_TIMEOUT = 0x102;

    /// <summary>
    /// Device type in the high word, access in bits 14-15, function in bits 2-13 and method in the
    /// low two bits, as the CTL_CODE macro of winioctl.h builds it.
    /// </summary>
    public static uint CTL_CODE(uint deviceType, uint function, uint method, uint access)
    {
      return (deviceType << 16) | (access << 14) | (function << 2) | method;
    }

    public enum TransferMethod : uint
    {
      Buffered = 0,
      InDirect = 1,
      OutDirect = 2,
      Neither = 3,
    }

    public enum Access : uint
    {
      Any = 0,
      FileRead = 1,
      FileWrite = 2,
      FileReadWrite = 3,
    }

    [Flags]
    public enum AccessMask : uint
    {
      GENERIC_READ = 0x80000000,
      GENERIC_WRITE = 0x40000000,
      GENERIC_EXECUTE = 0x20000000,
      GENERIC_ALL = 0x10000000,
      GENERIC_READ_WRITE = GENERIC_READ | GENERIC_WRITE,
    }

    [Flags]
    public enum ErrorModes : uint
    {
      SYSTEM_DEFAULT = 0x0,
      SEM_FAILCRITICALERRORS = 0x0001,
      SEM_NOALIGNMENTFAULTEXCEPT = 0x0004,
      SEM_NOGPFAULTERRORBOX = 0x0002,
      SEM_NOOPENFILEERRORBOX = 0x8000,
    }

    public enum SystemErrorCodes
    {
      ERROR_SUCCESS = 0,
      ERROR_FILE_NOT_FOUND = 2,
      ERROR_ACCESS_DENIED = 5,
      ERROR_INVALID_HANDLE = 6,
      ERROR_INSUFFICIENT_BUFFER = 122,
      ERROR_MORE_DATA = 234,
      ERROR_NO_MORE_ITEMS = 259,
    }

    [Flags]
    public enum SnapshotFlags : uint
    {
      HeapList = 0x00000001,
      Process = 0x00000002,
      Thread = 0x00000004,
      Module = 0x00000008,
      Module32 = 0x00000010,
      Inherit = 0x80000000,
      All = 0x0000001F,
    }

    #endregion

    #region structures

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct PROCESSENTRY32
    {
      public uint dwSize;
      public uint cntUsage;
      public uint th32ProcessID;
      public IntPtr th32DefaultHeapID;
      public uint th32ModuleID;
      public uint cntThreads;
      public int th32ParentProcessID;
      public int pcPriClassBase;
      public uint dwFlags;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PATH)]
      public string szExeFile;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct MODULEENTRY32
    {
      public uint dwSize;
      public uint th32ModuleID;
      public uint th32ProcessID;
      public uint GlblcntUsage;
      public uint ProccntUsage;
      public IntPtr modBaseAddr;
      public uint modBaseSize;
      public IntPtr hModule;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
      public string module;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PATH)]
      public string exePath;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct WIN32_FIND_DATA
    {
      public FileAttributes dwFileAttributes;
      public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
      public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
      public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
      public uint nFileSizeHigh;
      public uint nFileSizeLow;
      public uint dwReserved0;
      public uint dwReserved1;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PATH)]
      public string cFileName;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
      public string cAlternate;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct OSVERSIONINFOEX
    {
      public uint dwOSVersionInfoSize;
      public uint dwMajorVersion;
      public uint dwMinorVersion;
      public uint dwBuildNumber;
      public uint dwPlatformId;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
      public string szCSDVersion;
      public ushort wServicePackMajor;
      public ushort wServicePackMinor;
      public ushort wSuiteMask;
      public byte wProductType;
      public byte wReserved;
    }

    /// <summary>
    /// Find handle of FindFirstFile; released with FindClose.
    /// </summary>
    public sealed class SafeFindHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
      private SafeFindHandle() : base(true)
      {
      }

      protected override bool ReleaseHandle()
      {
        return FindClose(handle);
      }
    }

    #endregion

    #region devices and handles

    [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern SafeFileHandle CreateFile(string lpFileName, AccessMask dwDesiredAccess, FileShare dwShareMode,
      IntPtr lpSecurityAttributes, FileMode dwCreationDisposition, FileAttributes dwFlagsAndAttributes, IntPtr hTemplateFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool DeviceIoControl(SafeFileHandle hDevice, uint dwIoControlCode, IntPtr lpInBuffer, int nInBufferSize,
      IntPtr lpOutBuffer, int nOutBufferSize, out int lpBytesReturned, IntPtr lpOverlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CloseHandle(IntPtr hObject);

    [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, string lpName);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern int WaitForSingleObjectEx(IntPtr hHandle, int dwMilliseconds, bool bAlertable);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern ErrorModes SetErrorMode(ErrorModes uMode);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool SetThreadErrorMode(ErrorModes dwNewMode, ref ErrorModes lpOldMode);

    [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern SafeFindHandle FindFirstFile(string lpFileName, out WIN32_FIND_DATA lpFindFileData);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool FindClose(IntPtr hFindFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool SystemTimeToFileTime(byte[] lpSystemTime, ref long lpFileTime);

    /// <summary>
    /// Writes the path of the file open under hFile and returns its length, or the size needed
    /// when the buffer is too small, or 0 on failure.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern uint GetFinalPathNameByHandle(IntPtr hFile, System.Text.StringBuilder lpszFilePath, uint cchFilePath, uint dwFlags);

    #endregion

    #region processes

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern IntPtr CreateToolhelp32Snapshot(SnapshotFlags dwFlags, int th32ProcessID);

    [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool Process32First(IntPtr hSnapshot, ref PROCESSENTRY32 lppe);

    [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool Process32Next(IntPtr hSnapshot, ref PROCESSENTRY32 lppe);

    [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool Module32First(IntPtr hSnapshot, ref MODULEENTRY32 lpme);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, int dwProcessId);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool TerminateProcess(IntPtr hProcess, uint uExitCode);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool ProcessIdToSessionId(int dwProcessId, ref int pSessionId);

    #endregion

    #region version

    [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool GetVersionEx(ref OSVERSIONINFOEX osVersionInfo);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GetProductInfo(int dwOSMajorVersion, int dwOSMinorVersion, int dwSpMajorVersion,
      int dwSpMinorVersion, out uint pdwReturnedProductType);

    [DllImport("kernel32.dll")]
    public static extern long GetTickCount64();

    #endregion
  }

  /// <summary>
  /// Process access rights passed to kernel.OpenProcess.
  /// </summary>
  public static class Kernel
  {
    [Flags]
    public enum DisAccessRights : uint
    {
      PROCESS_TERMINATE = 0x0001,
      PROCESS_VM_READ = 0x0010,
      PROCESS_QUERY_INFORMATION = 0x0400,
      PROCESS_QUERY_LIMITED_INFORMATION = 0x1000,
    }
  }
}
