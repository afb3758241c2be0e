/*
 * Wraps the terminal services library (wtsapi32.dll) for the session queries of this library:
 * the active console session and single values of one session, read as a string or an integer.
 * The value buffers that WTSQuerySessionInformation allocates are freed with WTSFreeMemory.
 */
using System;
using System.Runtime.InteropServices;

namespace DALTALIX.Native.Win32
{
  public static class wtsapi
  {
    public const int WTS_CURRENT_SESSION = -1;
    public static readonly IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;

    public enum WTS_INFO_CLASS
    {
      WTSInitialProgram,
      WTSApplicationName,
      WTSWorkingDirectory,
      WTSOEMId,
      WTSSessionId,
      WTSUserName,
      WTSWinStationName,
      WTSDomainName,
      WTSConnectState,
      WTSClientBuildNumber,
      WTSClientName,
      WTSClientDirectory,
      WTSClientProductId,
      WTSClientHardwareId,
      WTSClientAddress,
      WTSClientDisplay,
      WTSClientProtocolType,
    }

    public enum WTS_CONNECTSTATE_CLASS
    {
      WTSActive,
      WTSConnected,
      WTSConnectQuery,
      WTSShadow,
      WTSDisconnected,
      WTSIdle,
      WTSListen,
      WTSReset,
      WTSDown,
      WTSInit,
    }

    /// <summary>
    /// Display names of WTS_CONNECTSTATE_CLASS, indexed by its values.
    /// </summary>
    public static TagList[] CONNECTSTATEList = new TagList[]
    {
      new TagList((int)WTS_CONNECTSTATE_CLASS.WTSActive, "Active"),
      new TagList((int)WTS_CONNECTSTATE_CLASS.WTSConnected, "Connected"),
      new TagList((int)WTS_CONNECTSTATE_CLASS.WTSConnectQuery, "ConnectQuery"),
      new TagList((int)WTS_CONNECTSTATE_CLASS.WTSShadow, "Shadow"),
      new TagList((int)WTS_CONNECTSTATE_CLASS.WTSDisconnected, "Disconnected"),
      new TagList((int)WTS_CONNECTSTATE_CLASS.WTSIdle, "Idle"),
      new TagList((int)WTS_CONNECTSTATE_CLASS.WTSListen, "Listen"),
      new TagList((int)WTS_CONNECTSTATE_CLASS.WTSReset, "Reset"),
      new TagList((int)WTS_CONNECTSTATE_CLASS.WTSDown, "Down"),
      new TagList((int)WTS_CONNECTSTATE_CLASS.WTSInit, "Init"),
    };

    [DllImport("wtsapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, WTS_INFO_CLASS wtsInfoClass,
      out IntPtr ppBuffer, out int pBytesReturned);

    [DllImport("wtsapi32.dll")]
    public static extern void WTSFreeMemory(IntPtr pMemory);

    [DllImport("kernel32.dll")]
    public static extern int WTSGetActiveConsoleSessionId();

    /// <summary>
    /// Returns the value as a string, or an empty string when the query fails.
    /// </summary>
    public static string QueryWTSSessionInformationAsString(IntPtr hServer, int sessionId, WTS_INFO_CLASS infoClass)
    {
      IntPtr buffer;
      int bytes;
      string result = string.Empty;

      if (WTSQuerySessionInformation(hServer, sessionId, infoClass, out buffer, out bytes) && buffer != IntPtr.Zero)
      {
        try
        {
          result = Marshal.PtrToStringAuto(buffer) ?? string.Empty;
        }
        finally
        {
          WTSFreeMemory(buffer);
        }
      }
      return result;
    }

    /// <summary>
    /// Returns the value as an integer, or defaultValue when the query fails or returns fewer than
    /// four bytes.
    /// </summary>
    public static int QueryWTSSessionInformationAsInt(IntPtr hServer, int sessionId, WTS_INFO_CLASS infoClass, int defaultValue)
    {
      IntPtr buffer;
      int bytes;
      int result = defaultValue;

      if (WTSQuerySessionInformation(hServer, sessionId, infoClass, out buffer, out bytes) && buffer != IntPtr.Zero)
      {
        try
        {
          if (bytes >= sizeof(int))
          {
            result = Marshal.ReadInt32(buffer);
          }
        }
        finally
        {
          WTSFreeMemory(buffer);
        }
      }
      return result;
    }
  }
}
