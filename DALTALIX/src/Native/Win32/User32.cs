/*
 * Wraps the few user32.dll calls of this library: the system metrics that OS reads to tell a
 * Windows Server 2003 R2 from its plain release, and the active window that the script host hands
 * to a script engine as its owner window.
 */
using System;
using System.Runtime.InteropServices;

namespace DALTALIX.Native.Win32
{
  public static class User32
  {
    public enum SystemMetric
    {
      SM_CXSCREEN = 0,
      SM_CYSCREEN = 1,
      SM_REMOTESESSION = 0x1000,
      SM_SERVERR2 = 89,
    }

    [DllImport("user32.dll")]
    public static extern int GetSystemMetrics(SystemMetric smIndex);
  }

  public static class core
  {
    [DllImport("user32.dll")]
    public static extern IntPtr GetActiveWindow();
  }
}
