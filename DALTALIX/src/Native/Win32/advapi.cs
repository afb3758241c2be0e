/*
 * Wraps the advapi32.dll calls of this library (process tokens and event log backup) and splits a
 * full registry path such as "HKEY_LOCAL_MACHINE\SOFTWARE\Vendor" into its root key and the
 * subkey path that RegistryKey.OpenSubKey takes.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace DALTALIX.Native.Win32
{
  public static class advapi
  {
    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

    [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern IntPtr OpenEventLog(string lpUNCServerName, string lpSourceName);

    [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool BackupEventLog(IntPtr hEventLog, string backupFile);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool CloseEventLog(IntPtr hEventLog);

    /// <summary>
    /// The part before the first backslash names the root, in its long or short form (HKLM); the
    /// rest, without leading backslashes, is the subkey. An unknown root gives LocalMachine, so a
    /// path without a root is taken as a local machine subkey.
    /// </summary>
    public static void SplitRegistryKey(string path, out RegistryKey root, out string subKey)
    {
      string rootName = path;
      subKey = string.Empty;
      int pos = path.IndexOf('\\');
      if (pos >= 0)
      {
        rootName = path.Substring(0, pos);
        subKey = path.Substring(pos + 1).TrimStart('\\');
      }

      switch (rootName.ToUpperInvariant())
      {
        case "HKEY_CURRENT_USER":
        case "HKCU":
          root = Registry.CurrentUser;
          break;
        case "HKEY_CLASSES_ROOT":
        case "HKCR":
          root = Registry.ClassesRoot;
          break;
        case "HKEY_USERS":
        case "HKU":
          root = Registry.Users;
          break;
        case "HKEY_CURRENT_CONFIG":
        case "HKCC":
          root = Registry.CurrentConfig;
          break;
        case "HKEY_LOCAL_MACHINE":
        case "HKLM":
          root = Registry.LocalMachine;
          break;
        default:
          root = Registry.LocalMachine;
          subKey = path.TrimStart('\\');
          break;
      }
    }
  }
}
