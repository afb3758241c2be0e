/*
 * Control codes and request layouts of the Wi-Fi filter driver (\\.\DaltalixWIFI). The Wi-Fi
 * driver shares the firewall driver's interface for adapter information, events, message control
 * and the version (the same offsets from ID_BASE and the same layouts), so its codes and layouts
 * are the second part of the firewall IOCTL class, which WiFiDriver names as IOCTL. The requests
 * of its own are the global flags, the access point lists and filters, and adapter OID queries.
 * Every request layout starts with the AUTHENTICATION block that Auth signs.
 */
using System;
using System.Runtime.InteropServices;
using DALTALIX.Native.Win32;
using NDIS_802_11_SSID = DALTALIX.Interfaces.Primitives.NDIS51.NDIS_802_11_SSID;

namespace DALTALIX.DriverIO.Firewall
{
    public static partial class IOCTL
    {
        public static readonly uint WIFI_GETADAPTERCOUNT = kernel.CTL_CODE(FILE_DEVICE_UNKNOWN, ID_BASE + 1, kernel.METHOD_BUFFERED, 2);
        public static readonly uint WIFI_GETADAPTERINFO = kernel.CTL_CODE(FILE_DEVICE_UNKNOWN, ID_BASE + 2, kernel.METHOD_BUFFERED, 2);
        public static readonly uint WIFI_REGISTEREVENT = kernel.CTL_CODE(FILE_DEVICE_UNKNOWN, ID_BASE + 3, kernel.METHOD_BUFFERED, 2);
        public static readonly uint WIFI_GETEVENT = kernel.CTL_CODE(FILE_DEVICE_UNKNOWN, ID_BASE + 5, kernel.METHOD_BUFFERED, 2);
        public static readonly uint WIFI_DEREGISTEREVENT = kernel.CTL_CODE(FILE_DEVICE_UNKNOWN, ID_BASE + 8, kernel.METHOD_BUFFERED, 2);
        public static readonly uint WIFI_SET_MSG_CONTROL = kernel.CTL_CODE(FILE_DEVICE_UNKNOWN, ID_BASE + 21, kernel.METHOD_BUFFERED, 2);
        public static readonly uint WIFI_GET_MSG_CONTROL = kernel.CTL_CODE(FILE_DEVICE_UNKNOWN, ID_BASE + 22, kernel.METHOD_BUFFERED, 2);
        public static readonly uint WIFI_GET_VERSION = kernel.CTL_CODE(FILE_DEVICE_UNKNOWN, ID_BASE + 28, kernel.METHOD_BUFFERED, 2);
        public static readonly uint WIFI_SET_GLOBAL_FLAGS = kernel.CTL_CODE(FILE_DEVICE_UNKNOWN, ID_BASE + 40, kernel.METHOD_BUFFERED, 2);
        public static readonly uint WIFI_GET_GLOBAL_FLAGS = kernel.CTL_CODE(FILE_DEVICE_UNKNOWN, ID_BASE + 41, kernel.METHOD_BUFFERED, 2);
        public static readonly uint WIFI_UNFILTERED_AP_LIST = kernel.CTL_CODE(FILE_DEVICE_UNKNOWN, ID_BASE + 42, kernel.METHOD_BUFFERED, 2);
        public static readonly uint WIFI_SET_AP_FILTER_STATE = kernel.CTL_CODE(FILE_DEVICE_UNKNOWN, ID_BASE + 43, kernel.METHOD_BUFFERED, 2);
        public static readonly uint WIFI_GET_AP_FILTER_STATE = kernel.CTL_CODE(FILE_DEVICE_UNKNOWN, ID_BASE + 44, kernel.METHOD_BUFFERED, 2);
        public static readonly uint WIFI_ADAPTER_OID = kernel.CTL_CODE(FILE_DEVICE_UNKNOWN, ID_BASE + 45, kernel.METHOD_BUFFERED, 2);

        /// <summary>
        /// Request that carries only a GUID buffer (adapter count, event deregistration).
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class INPUT_GUID
        {
            public AUTHENTICATION Authentication;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256, ArraySubType = UnmanagedType.U1)]
            public byte[] Guid;
            public INPUT_GUID()
            {
                this.Authentication = new AUTHENTICATION();
                this.Guid = new byte[256];
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class INPUT_SET_GLOBAL_FLAGS
        {
            public AUTHENTICATION Authentication;
            public uint GlobalFlags;
            public INPUT_SET_GLOBAL_FLAGS()
            {
                this.Authentication = new AUTHENTICATION();
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class INPUT_GET_GLOBAL_FLAGS
        {
            public AUTHENTICATION Authentication;
            public uint GlobalFlags;
            public INPUT_GET_GLOBAL_FLAGS()
            {
                this.Authentication = new AUTHENTICATION();
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class OUTPUT_GET_GLOBAL_FLAGS
        {
            public uint GlobalFlags;
        }

        /// <summary>
        /// Asks for the access points the adapter sees, before filtering.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class INPUT_UNFILTERED_APS
        {
            public AUTHENTICATION Authentication;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256/*FW_MAX_ADAPTER_NAME_LENGTH*/)]
            public string DeviceName;
            public INPUT_UNFILTERED_APS()
            {
                this.Authentication = new AUTHENTICATION();
            }
        }

        /// <summary>
        /// Reply header; the list follows it. With ERROR_MORE_DATA, BytesRequired is the size the
        /// list needs.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class OUTPUT_UNFILTERED_APS
        {
            public uint BytesRequired;
            public uint NdisVersion;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class GET_AP_FILTER_INPUT
        {
            public AUTHENTICATION Authentication;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256/*FW_MAX_ADAPTER_NAME_LENGTH*/)]
            public string DeviceName;
            public GET_AP_FILTER_INPUT()
            {
                this.Authentication = new AUTHENTICATION();
            }
        }

        /// <summary>
        /// Reply header of the access point filter; NumberOfItems AP_FILTER_DATA records follow.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class GET_AP_FILTER_OUTPUT_HEADER
        {
            public uint APFilterState;
            public uint APConnectState;
            public uint NumberOfItems;
        }

        /// <summary>
        /// Six raw MAC bytes of an access point filter record.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class AP_MAC_ADDRESS
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6, ArraySubType = UnmanagedType.U1)]
            public byte[] MACAddress = new byte[6];
        }

        /// <summary>
        /// One filter record: flags 0x101 select the SSID, 0x202 the MAC address.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class AP_FILTER_DATA
        {
            public uint flags;
            public NDIS_802_11_SSID Ssid = new NDIS_802_11_SSID();
            public AP_MAC_ADDRESS MacAddress = new AP_MAC_ADDRESS();
        }

        /// <summary>
        /// Header of the set request; NumberOfItems AP_FILTER_DATA records follow it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class SET_AP_FILTER
        {
            public AUTHENTICATION Authentication;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256/*FW_MAX_ADAPTER_NAME_LENGTH*/)]
            public string DeviceName;
            public uint APFilterState;
            public uint APConnectState;
            public uint NumberOfItems;
            public SET_AP_FILTER()
            {
                this.Authentication = new AUTHENTICATION();
            }
        }

        /// <summary>
        /// Queries (BytesAvailable 0) or sets (BytesAvailable bytes follow) the OID Type of an
        /// adapter.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class INPUT_ADAPTER_OID
        {
            public AUTHENTICATION Authentication;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256/*FW_MAX_ADAPTER_NAME_LENGTH*/)]
            public string DeviceName;
            public uint Type;
            public uint BytesAvailable;
            public INPUT_ADAPTER_OID()
            {
                this.Authentication = new AUTHENTICATION();
            }
        }

        /// <summary>
        /// Reply header of an OID query; the OID data follow it. With ERROR_MORE_DATA,
        /// BytesRequired is the size the data needs.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class OUTPUT_ADAPTER_OID
        {
            public uint Type;
            public uint BytesRequired;
        }

        /// <summary>
        /// An event of the Wi-Fi driver: the firewall event fields plus the SSID the adapter is
        /// on.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class WIFI_EVENT
        {
            public uint Type;
            public uint Reason;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256/*FW_MAX_ADAPTER_NAME_LENGTH*/)]
            public string DeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256/*FW_MAX_ADAPTER_NAME_LENGTH*/)]
            public string FriendlyName;
            public PortType PortType;
            public UInt16 Port;
            public UInt32 RequiredKeyLength;
            public UInt32 SpecifiedKeyLength;
            public NDIS_802_11_SSID CurrentSsid;
            public WIFI_EVENT()
            {
                this.CurrentSsid = new NDIS_802_11_SSID();
            }
        }
    }
}
