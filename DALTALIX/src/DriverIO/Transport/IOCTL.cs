/*
 * Control codes and layouts of the transport driver's network access control. It shares the
 * process watch device (\\.\DaltalixNetAccess) and its device type; its function numbers follow
 * the process watch ones from TDI_BASE. Every request starts with the AUTHENTICATION block that
 * TDID.Auth signs; the replies are the version, the queued events (a header and one of the event
 * bodies), the application list and the driver statistics.
 */
using System;
using System.Runtime.InteropServices;
using DALTALIX.Native.Win32;

namespace DALTALIX.DriverIO.Transport
{
    class IOCTL
    {
        public const uint TDI_DEVICE_TYPE = DALTALIX.DriverIO.ProcessWatch.IOCTL.PW_DEVICE_TYPE;
        public const uint TDI_BASE = 0xA20;
        public const int MAX_APPLICATION_NAME = 260;

        public static readonly uint GET_VERSION = kernel.CTL_CODE(TDI_DEVICE_TYPE, TDI_BASE + 0, (uint)kernel.TransferMethod.Buffered, (uint)kernel.Access.FileRead);
        public static readonly uint REGISTER_EVENT = kernel.CTL_CODE(TDI_DEVICE_TYPE, TDI_BASE + 1, (uint)kernel.TransferMethod.Buffered, (uint)kernel.Access.FileRead);
        public static readonly uint DEREGISTER_EVENT = kernel.CTL_CODE(TDI_DEVICE_TYPE, TDI_BASE + 2, (uint)kernel.TransferMethod.Buffered, (uint)kernel.Access.FileRead);
        public static readonly uint GET_EVENT = kernel.CTL_CODE(TDI_DEVICE_TYPE, TDI_BASE + 3, (uint)kernel.TransferMethod.Buffered, (uint)kernel.Access.FileRead);
        public static readonly uint SET_EVENTS_MASK = kernel.CTL_CODE(TDI_DEVICE_TYPE, TDI_BASE + 4, (uint)kernel.TransferMethod.Buffered, (uint)kernel.Access.FileRead);
        public static readonly uint APPLICATION_ACCESS_CONTROL = kernel.CTL_CODE(TDI_DEVICE_TYPE, TDI_BASE + 5, (uint)kernel.TransferMethod.Buffered, (uint)kernel.Access.FileRead);
        public static readonly uint SET_DEFAULT_NETWORK_ACCESS = kernel.CTL_CODE(TDI_DEVICE_TYPE, TDI_BASE + 6, (uint)kernel.TransferMethod.Buffered, (uint)kernel.Access.FileRead);
        public static readonly uint SET_IRP_TIMOUT_TIME = kernel.CTL_CODE(TDI_DEVICE_TYPE, TDI_BASE + 7, (uint)kernel.TransferMethod.Buffered, (uint)kernel.Access.FileRead);
        public static readonly uint ADD_APPLICATION_ENTRY = kernel.CTL_CODE(TDI_DEVICE_TYPE, TDI_BASE + 8, (uint)kernel.TransferMethod.Buffered, (uint)kernel.Access.FileRead);
        public static readonly uint REMOVE_APPLICATION_ENTRY = kernel.CTL_CODE(TDI_DEVICE_TYPE, TDI_BASE + 9, (uint)kernel.TransferMethod.Buffered, (uint)kernel.Access.FileRead);
        public static readonly uint CLEAR_APPLICATION_LIST = kernel.CTL_CODE(TDI_DEVICE_TYPE, TDI_BASE + 10, (uint)kernel.TransferMethod.Buffered, (uint)kernel.Access.FileRead);
        public static readonly uint QUERY_APPLICATION_LIST = kernel.CTL_CODE(TDI_DEVICE_TYPE, TDI_BASE + 11, (uint)kernel.TransferMethod.Buffered, (uint)kernel.Access.FileRead);
        public static readonly uint CLEAR_APPLICATION_ACCESS_CACHE = kernel.CTL_CODE(TDI_DEVICE_TYPE, TDI_BASE + 12, (uint)kernel.TransferMethod.Buffered, (uint)kernel.Access.FileRead);
        public static readonly uint APPLICATION_ACCESS_CACHE_REPORT = kernel.CTL_CODE(TDI_DEVICE_TYPE, TDI_BASE + 13, (uint)kernel.TransferMethod.Buffered, (uint)kernel.Access.FileRead);
        public static readonly uint ADD_SET_APP_ACCESS_CACHE_INFO_FOR_PID = kernel.CTL_CODE(TDI_DEVICE_TYPE, TDI_BASE + 14, (uint)kernel.TransferMethod.Buffered, (uint)kernel.Access.FileRead);
        public static readonly uint GET_DRIVER_STATISTICS = kernel.CTL_CODE(TDI_DEVICE_TYPE, TDI_BASE + 15, (uint)kernel.TransferMethod.Buffered, (uint)kernel.Access.FileRead);

        /// <summary>
        /// Asks for the driver version.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class INPUT_GET_VERSION
        {
            public AUTHENTICATION Authentication;
            public INPUT_GET_VERSION()
            {
                Authentication = new AUTHENTICATION();
            }
        }

        /// <summary>
        /// Hands the driver the event it signals when events are queued.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class INPUT_REGISTER_EVENT
        {
            public AUTHENTICATION Authentication;
            public IntPtr hEventHandle;
            public INPUT_REGISTER_EVENT()
            {
                Authentication = new AUTHENTICATION();
            }
        }

        /// <summary>
        /// Takes the registered event back.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class INPUT_DEREGISTER_EVENT
        {
            public AUTHENTICATION Authentication;
            public IntPtr hEventHandle;
            public INPUT_DEREGISTER_EVENT()
            {
                Authentication = new AUTHENTICATION();
            }
        }

        /// <summary>
        /// Fetches one queued event into a buffer of BuffereSize bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class INPUT_GET_EVENT
        {
            public AUTHENTICATION Authentication;
            public int BuffereSize;
            public INPUT_GET_EVENT()
            {
                Authentication = new AUTHENTICATION();
            }
        }

        /// <summary>
        /// Selects the event types the driver queues (EventType bits).
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class INPUT_SET_SEND_EVENTS
        {
            public AUTHENTICATION Authentication;
            public uint EventsMask;
            public INPUT_SET_SEND_EVENTS()
            {
                Authentication = new AUTHENTICATION();
            }
        }

        /// <summary>
        /// Answers a query event: the access status for the query of DriverContext.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class INPUT_APPLICATION_ACCESS_CONTROL
        {
            public AUTHENTICATION Authentication;
            public uint Status;
            public IntPtr DriverContext;
            public INPUT_APPLICATION_ACCESS_CONTROL()
            {
                Authentication = new AUTHENTICATION();
            }
        }

        /// <summary>
        /// Sets the access of applications that no entry covers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class INPUT_SET_DEFAULT_NETWORK_ACCESS
        {
            public AUTHENTICATION Authentication;
            public uint ApplicationAccess;
            public INPUT_SET_DEFAULT_NETWORK_ACCESS()
            {
                Authentication = new AUTHENTICATION();
            }
        }

        /// <summary>
        /// Sets how long the driver waits for an answer to a query.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class INPUT_SET_IRP_TIMOUT_TIME
        {
            public AUTHENTICATION Authentication;
            public uint TimeOutSetting;
            public INPUT_SET_IRP_TIMOUT_TIME()
            {
                Authentication = new AUTHENTICATION();
            }
        }

        /// <summary>
        /// Adds one application entry.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class INPUT_ADD_APPLICATION_ENTRY
        {
            public AUTHENTICATION Authentication;
            public APPLICATION_INFO ApplicationInfo = new APPLICATION_INFO();
            public INPUT_ADD_APPLICATION_ENTRY()
            {
                Authentication = new AUTHENTICATION();
            }
        }

        /// <summary>
        /// Removes one application entry.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class INPUT_REMOVE_APPLICATION_ENTRY
        {
            public AUTHENTICATION Authentication;
            public APPLICATION_INFO ApplicationInfo = new APPLICATION_INFO();
            public INPUT_REMOVE_APPLICATION_ENTRY()
            {
                Authentication = new AUTHENTICATION();
            }
        }

        /// <summary>
        /// Removes the entries of one group tag.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class INPUT_CLEAR_APPLICATION_LIST
        {
            public AUTHENTICATION Authentication;
            public uint GroupTag;
            public INPUT_CLEAR_APPLICATION_LIST()
            {
                Authentication = new AUTHENTICATION();
            }
        }

        /// <summary>
        /// Lists up to ReturnMaxEntries entries of one group tag.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class INPUT_QUERY_APPLICATION_LIST
        {
            public AUTHENTICATION Authentication;
            public int ReturnMaxEntries;
            public uint GroupTag;
            public INPUT_QUERY_APPLICATION_LIST()
            {
                Authentication = new AUTHENTICATION();
            }
        }

        /// <summary>
        /// Empties the cache of access decisions.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class INPUT_CLEAR_APPLICATION_ACCESS_CACHE
        {
            public AUTHENTICATION Authentication;
            public INPUT_CLEAR_APPLICATION_ACCESS_CACHE()
            {
                Authentication = new AUTHENTICATION();
            }
        }

        /// <summary>
        /// Asks for a report of the cached access decisions.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class INPUT_APPLICATION_ACCESS_CACHE_REPORT
        {
            public AUTHENTICATION Authentication;
            public INPUT_APPLICATION_ACCESS_CACHE_REPORT()
            {
                Authentication = new AUTHENTICATION();
            }
        }

        /// <summary>
        /// Asks for the driver settings and counters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class INPUT_GET_DRIVER_STATISTICS
        {
            public AUTHENTICATION Authentication;
            public INPUT_GET_DRIVER_STATISTICS()
            {
                Authentication = new AUTHENTICATION();
            }
        }

        /// <summary>
        /// Sets the cached access of one process.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class INPUT_ADD_SET_APP_ACCESS_CACHE_INFO_FOR_PID
        {
            public AUTHENTICATION Authentication;
            public uint ProcessId;
            public uint ApplicationAccess;
            public uint ClientContext;
            public uint GroupTag;
            public INPUT_ADD_SET_APP_ACCESS_CACHE_INFO_FOR_PID()
            {
                Authentication = new AUTHENTICATION();
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class OUTPUT_GET_VERSION
        {
            public uint DriverVersion;
        }

        /// <summary>
        /// Header of a queued event; EventType (1 query, 2 network access report, 4 query access
        /// report, 8 process terminated, 16 time-out) tells which body follows.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class OUTPUT_GET_EVENT
        {
            public uint EventType;
        }

        /// <summary>
        /// A process asks for the network: the driver waits for APPLICATION_ACCESS_CONTROL with
        /// DriverContext.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class QUERY_ACCESS_EVENT
        {
            public uint ClientContext;
            public uint GroupTag;
            public int ProcessId;
            public IntPtr DriverContext;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_APPLICATION_NAME)]
            public string ApplicationName;
        }

        /// <summary>
        /// What the driver did with an application's network access, how often and when.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class NETWORK_ACCESS_REPORT_EVENT
        {
            public uint ClientContext;
            public uint GroupTag;
            public int ProcessId;
            public uint ActionTaken;
            public uint TimesAccessed;
            public long FirstAccessTime;
            public long LastAccessTime;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_APPLICATION_NAME)]
            public string ApplicationName;
        }

        /// <summary>
        /// The largest event body, so one buffer holds any event.
        /// </summary>
        public static int MaxReportEventSize()
        {
            return Math.Max(Marshal.SizeOf(typeof(QUERY_ACCESS_EVENT)), Marshal.SizeOf(typeof(NETWORK_ACCESS_REPORT_EVENT)));
        }

        /// <summary>
        /// Header of the application list; EntriesInBuffer APPLICATION_INFO records follow.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class OUTPUT_QUERY_APPLICATION_LIST
        {
            public int TotalEntries;
            public int EntriesInBuffer;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class OUTPUT_GET_DRIVER_STATISTICS
        {
            public uint EventMask;
            public uint EventHandler;
            public uint DefaultNetworkAccess;
            public uint IRPTimeOutSetting;
            public uint TotalIRPTimeOuts;
            public DRIVER_STATISTICS CacheStatistics = new DRIVER_STATISTICS();
        }
    }

    /// <summary>
    /// One application entry of the driver's access list.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public class APPLICATION_INFO
    {
        public uint ClientContext;
        public uint GroupTag;
        public uint EntryFlags;
        public uint EntryType;
        public uint Access;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = IOCTL.MAX_APPLICATION_NAME)]
        public string Name;
    }

    /// <summary>
    /// Counters of the driver's access decision cache.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class DRIVER_STATISTICS
    {
        public uint CacheEntries;
        public uint CacheHits;
        public uint CacheMisses;
    }

    /// <summary>
    /// Carries the failing step and the transport driver's Win32 status.
    /// </summary>
    [Serializable]
    public class TDIException : System.ComponentModel.Win32Exception
    {
        public TDIException(string methodName, int win32ErrorCode)
            : base(win32ErrorCode, String.Format("Transport driver request failed: {0}", methodName))
        {
        }

        /// <summary>
        /// For failures that are not a driver status; the code is 1.
        /// </summary>
        public TDIException(string methodName, string reason)
            : base(1, String.Format("Transport driver request failed: {0}: {1}", methodName, reason))
        {
        }
    }
}
