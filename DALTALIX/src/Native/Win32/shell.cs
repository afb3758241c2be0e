/*
 * Wraps SHGetFolderPath of shell32.dll for the special folders this library asks for by CSIDL.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace DALTALIX.Native.Win32
{
  public static class shell
  {
    public enum CSIDL
    {
      DESKTOP = 0x0000,
      PROGRAMS = 0x0002,
      PERSONAL = 0x0005,
      DESKTOPDIRECTORY = 0x0010,
      COMMON_APPDATA = 0x0023,
      WINDOWS = 0x0024,
      SYSTEM = 0x0025,
      PROGRAM_FILES = 0x0026,
    }

    [DllImport("shell32.dll", CharSet = CharSet.Auto)]
    public static extern int SHGetFolderPath(IntPtr hwndOwner, int nFolder, IntPtr hToken, uint dwFlags, StringBuilder pszPath);

    /// <summary>
    /// Returns the folder path, or an empty string when the call fails.
    /// </summary>
    public static string GetFolderPath(int csidl)
    {
      StringBuilder path = new StringBuilder(kernel.MAX_PATH);
      if (SHGetFolderPath(IntPtr.Zero, csidl, IntPtr.Zero, 0, path) != HR.S_OK)
      {
        return string.Empty;
      }
      return path.ToString();
    }
  }
}

namespace DALTALIX.Native.Win32.Shell32
{
}

namespace DALTALIX.Native.Win32.USB
{
}
