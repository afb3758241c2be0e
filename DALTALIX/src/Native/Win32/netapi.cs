/*
 * Wraps NetWkstaGetInfo of netapi32.dll, which Machine uses to read the workstation's domain or
 * workgroup name (level 100).
 */
using System;
using System.Runtime.InteropServices;

namespace DALTALIX.Native.Win32
{
  public static class netapi
  {
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WKSTA_INFO_100
    {
      public int platform_id;
      [MarshalAs(UnmanagedType.LPWStr)]
      public string computername;
      [MarshalAs(UnmanagedType.LPWStr)]
      public string lan_group;
      public int ver_major;
      public int ver_minor;
    }

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    public static extern int NetWkstaGetInfo(string servername, int level, out IntPtr bufptr);

    [DllImport("netapi32.dll")]
    public static extern int NetApiBufferFree(IntPtr buffer);
  }
}
