/*
 * Talks to the Windows service control manager (advapi32.dll) for the driver wrappers: the current
 * state of a service and deleting one. Each call opens the manager and the service, does its one
 * job and closes both handles; the result is 0 or the Win32 error of the step that failed, so
 * 1060 (ERROR_SERVICE_DOES_NOT_EXIST) means the service is not installed. The start types are
 * the values of the service's Start registry value.
 */
using System;
using System.Runtime.InteropServices;

namespace DALTALIX.ServiceControl
{
  /// <summary>
  /// Start value of a service (0 boot ... 4 disabled); both spellings name the same values.
  /// </summary>
  public enum SERVICE_START_TYPES
  {
    BOOT_START = 0,
    SYSTEM_START = 1,
    AUTO_START = 2,
    DEMAND_START = 3,
    DISABLED = 4,
    SERVICE_BOOT_START = BOOT_START,
    SERVICE_SYSTEM_START = SYSTEM_START,
    SERVICE_AUTO_START = AUTO_START,
    SERVICE_DEMAND_START = DEMAND_START,
    SERVICE_DISABLED = DISABLED,
  }

  /// <summary>
  /// dwCurrentState of SERVICE_STATUS.
  /// </summary>
  public enum SERVICE_STATE
  {
    SERVICE_UNKNOWN = 0,
    SERVICE_STOPPED = 1,
    SERVICE_START_PENDING = 2,
    SERVICE_STOP_PENDING = 3,
    SERVICE_RUNNING = 4,
    SERVICE_CONTINUE_PENDING = 5,
    SERVICE_PAUSE_PENDING = 6,
    SERVICE_PAUSED = 7,
  }

  /// <summary>
  /// The Win32 error codes that the driver wrappers test.
  /// </summary>
  public enum Win32ErrorCode
  {
    ERROR_SUCCESS = 0,
    ERROR_FILE_NOT_FOUND = 2,
    ERROR_INVALID_HANDLE = 6,
    ERROR_INVALID_DATA = 13,
    ERROR_NOT_SUPPORTED = 50,
    ERROR_INVALID_PARAMETER = 87,
    ERROR_CALL_NOT_IMPLEMENTED = 120,
    ERROR_SERVICE_DOES_NOT_EXIST = 1060,
    ERROR_NOT_FOUND = 1168,
    ERROR_INTERNAL_ERROR = 1359,
  }

  /// <summary>
  /// The same Win32 codes under the name the file system wrappers use.
  /// </summary>
  public enum ERROR_TYPE
  {
    ERROR_SUCCESS = Win32ErrorCode.ERROR_SUCCESS,
    ERROR_INVALID_HANDLE = Win32ErrorCode.ERROR_INVALID_HANDLE,
    ERROR_INVALID_DATA = Win32ErrorCode.ERROR_INVALID_DATA,
    ERROR_NOT_SUPPORTED = Win32ErrorCode.ERROR_NOT_SUPPORTED,
    ERROR_INVALID_PARAMETER = Win32ErrorCode.ERROR_INVALID_PARAMETER,
    ERROR_CALL_NOT_IMPLEMENTED = Win32ErrorCode.ERROR_CALL_NOT_IMPLEMENTED,
    ERROR_SERVICE_DOES_NOT_EXIST = Win32ErrorCode.ERROR_SERVICE_DOES_NOT_EXIST,
    ERROR_NOT_FOUND = Win32ErrorCode.ERROR_NOT_FOUND,
    ERROR_INTERNAL_ERROR = Win32ErrorCode.ERROR_INTERNAL_ERROR,
  }

  /// <summary>
  /// HRESULT values compared with driver replies.
  /// </summary>
  public static class HResult
  {
    public const int S_OK = 0;
    public const int E_NOTIMPL = unchecked((int)0x80004001);
  }

  /// <summary>
  /// Text for the Win32 codes that the file system driver replies with.
  /// </summary>
  public static class PrintableErrorCodes
  {
    public static string FSFDErrorToString(int errCode)
    {
      if (Enum.IsDefined(typeof(Win32ErrorCode), errCode))
      {
        return ((Win32ErrorCode)errCode).ToString();
      }
      return new System.ComponentModel.Win32Exception(errCode).Message;
    }
  }

  public static class SCManager
  {
    public const int SERVICE_BOOTSTART = (int)SERVICE_START_TYPES.BOOT_START;
    public const int SERVICE_DISABLED = (int)SERVICE_START_TYPES.DISABLED;

    public static TagList[] SERVICE_START_TYPES_TAGS = new TagList[]
    {
      new TagList((int)SERVICE_START_TYPES.BOOT_START, "Boot"),
      new TagList((int)SERVICE_START_TYPES.SYSTEM_START, "System"),
      new TagList((int)SERVICE_START_TYPES.AUTO_START, "Automatic"),
      new TagList((int)SERVICE_START_TYPES.DEMAND_START, "Manual"),
      new TagList((int)SERVICE_START_TYPES.DISABLED, "Disabled"),
    };

    private const uint SC_MANAGER_CONNECT = 0x0001;
    private const uint SERVICE_QUERY_STATUS = 0x0004;
    private const uint DELETE = 0x00010000;

    [StructLayout(LayoutKind.Sequential)]
    private struct SERVICE_STATUS
    {
      public uint dwServiceType;
      public uint dwCurrentState;
      public uint dwControlsAccepted;
      public uint dwWin32ExitCode;
      public uint dwServiceSpecificExitCode;
      public uint dwCheckPoint;
      public uint dwWaitHint;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern IntPtr OpenSCManager(string machineName, string databaseName, uint dwAccess);

    [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, uint dwDesiredAccess);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatus(IntPtr hService, ref SERVICE_STATUS lpServiceStatus);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DeleteService(IntPtr hService);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(IntPtr hSCObject);

    /// <summary>
    /// Opens the service with the given access and runs action on it; returns 0 or the Win32
    /// error of the first step that failed.
    /// </summary>
    private static int WithService(string serviceName, uint access, Func<IntPtr, bool> action)
    {
      IntPtr scm = OpenSCManager(null, null, SC_MANAGER_CONNECT);
      if (scm == IntPtr.Zero)
      {
        return Marshal.GetLastWin32Error();
      }
      try
      {
        IntPtr service = OpenService(scm, serviceName, access);
        if (service == IntPtr.Zero)
        {
          return Marshal.GetLastWin32Error();
        }
        try
        {
          return action(service) ? 0 : Marshal.GetLastWin32Error();
        }
        finally
        {
          CloseServiceHandle(service);
        }
      }
      finally
      {
        CloseServiceHandle(scm);
      }
    }

    /// <summary>
    /// Returns 0 with the current state, or the Win32 error with SERVICE_UNKNOWN.
    /// </summary>
    public static int ServiceState(string serviceName, out SERVICE_STATE state)
    {
      SERVICE_STATUS status = new SERVICE_STATUS();
      int hr = WithService(serviceName, SERVICE_QUERY_STATUS, service => QueryServiceStatus(service, ref status));
      state = hr == 0 ? (SERVICE_STATE)status.dwCurrentState : SERVICE_STATE.SERVICE_UNKNOWN;
      return hr;
    }

    /// <summary>
    /// Marks the service for deletion; returns 0 or the Win32 error.
    /// </summary>
    public static int DeleteService(string serviceName)
    {
      return WithService(serviceName, DELETE, service => DeleteService(service));
    }
  }
}
