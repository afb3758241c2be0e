/*
 * Declares the I/O control codes and fixed-size marshaling layouts that a user-mode process
 * exchanges with a network-filtering driver through buffered device I/O. Request layouts open with
 * an AUTHENTICATION block, reply layouts do not, and many carry a 256-character Unicode device
 * name. Constructors preallocate the nested address objects so that marshaling always has
 * full-size data to copy. MACADDRESS and IPADDRESS hold raw bytes in the driver's format and
 * convert implicitly to PhysicalAddress and IPAddress, turning all-zero bytes into the framework's
 * "none" value. Helper methods compute the largest reply size for report events and adapter
 * queries, so one buffer can receive any variant, and the two statistics classes render their
 * counters as text.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using DALTALIX.Native.Win32;
using NDIS_802_11_SSID = DALTALIX.Interfaces.Primitives.NDIS51.NDIS_802_11_SSID;

namespace DALTALIX.DriverIO.Firewall
{
    public static partial class IOCTL
    {
        /// <summary>
        /// Device type passed to every control code below; 0x22 is the Windows FILE_DEVICE_UNKNOWN
        /// value, used for drivers that fit no predefined device class.
        /// </summary>
        public const uint FILE_DEVICE_UNKNOWN = 0x00000022;
        /// <summary>
        /// Windows leaves function numbers from 2048 (0x800) upward for vendor-defined control
        /// codes, so each code below uses ID_BASE plus a fixed offset.
        /// </summary>
        public const uint ID_BASE = 2048;
        /// <summary>
        /// Fixes the length of GETDRIVER_STATE_OUTPUT.FilterArray, so changing it changes the size
        /// of that whole reply layout.
        /// </summary>
        public const int MAX_STATE_ARRAY_COUNT = 100;
        /// <summary>
        /// Every code is built from the same device type, buffered transfer method and access
        /// argument 2, and only the offset added to ID_BASE tells them apart. Each offset must
        /// therefore equal the driver's value exactly, or the request reaches a different handler.
        /// These are static readonly fields computed at type initialization rather than constants,
        /// so they cannot serve as case labels in a switch.
        /// </summary>
        public static readonly uint FWD_FILTER = kernel.CTL_CODE(FILE_DEVICE_UNKNOWN, ID_BASE + 0, kernel.METHOD_BUFFERED, 2);
        public static readonly uint FWD_GETADAPTERCOUNT = kernel.CTL_CODE(FILE_DEVICE_UNKNOWN, ID_BASE + 1, kernel.METHOD_BUFFERED, 2);
        public static readonly uint FWD_GETADAPTERINFO = kernel.CTL_CODE(FILE_DEVICE_UNKNOWN, ID_BASE + 2, kernel.METHOD_BUFFERED, 2);
        public static readonly uint FWD_REGISTEREVENT = kernel.CTL_CODE(FILE_DEVICE_UNKNOWN, ID_BASE + 3, kernel.METHOD_BUFFERED, 2);
        public static readonly uint FWD_GETSTATISTICS = kernel.CTL_CODE(FILE_DEVICE_UNKNOWN, ID_BASE + 4, kernel.METHOD_BUFFERED, 2);
        public static readonly uint FWD_GETEVENT = kernel.CTL_CODE(FILE_DEVICE_UNKNOWN, ID_BASE + 5, kernel.METHOD_BUFFERED, 2);
        public static readonly uint FWD_DEREGISTEREVENT = kernel.CTL_CODE(FILE_DEVICE_UNKNOWN, ID_BASE + 8, kernel.METHOD_BUFFERED, 2);
        public static readonly uint FWD_EVENTLOGGING = kernel.CTL_CODE(FILE_DEVICE_UNKNOWN, ID_BASE + 9, kernel.METHOD_BUFFERED, 2);
        public static readonly uint FWD_REGISTERREPORTEVENT = kernel.CTL_CODE(FILE_DEVICE_UNKNOWN, ID_BASE + 10, kernel.METHOD_BUFFERED, 2);
        public static readonly uint FWD_DEREGISTERREPORTEVENT = kernel.CTL_CODE(FILE_DEVICE_UNKNOWN, ID_BASE + 11, kernel.METHOD_BUFFERED, 2);
        public static readonly uint FWD_GETREPORTEVENT = kernel.CTL_CODE(FILE_DEVICE_UNKNOWN, ID_BASE + 12, kernel.METHOD_BUFFERED, 2);
        public static readonly uint FWD_SETREPORTING_LEVEL = kernel.CTL_CODE(FILE_DEVICE_UNKNOWN, ID_BASE + 13, kernel.METHOD_BUFFERED, 2);
        public static readonly uint FWD_SETSTATE = kernel.CTL_CODE(FILE_DEVICE_UNKNOWN, ID_BASE + 14, kernel.METHOD_BUFFERED, 2);
        public static readonly uint FWD_RESET = kernel.CTL_CODE(FILE_DEVICE_UNKNOWN, ID_BASE + 16, kernel.METHOD_BUFFERED, 2);
        public static readonly uint FWD_GETDRIVERSTATE = kernel.CTL_CODE(FILE_DEVICE_UNKNOWN, ID_BASE + 17, kernel.METHOD_BUFFERED, 2);
        public static readonly uint FWD_SET_MSG_CONTROL = kernel.CTL_CODE(FILE_DEVICE_UNKNOWN, ID_BASE + 21, kernel.METHOD_BUFFERED, 2);
        public static readonly uint FWD_GET_MSG_CONTROL = kernel.CTL_CODE(FILE_DEVICE_UNKNOWN, ID_BASE + 22, kernel.METHOD_BUFFERED, 2);
        public static readonly uint FWD_SUBNET_CONTROL = kernel.CTL_CODE(FILE_DEVICE_UNKNOWN, ID_BASE + 23, kernel.METHOD_BUFFERED, 2);
        public static readonly uint FWD_GET_ADAPTER_SPECIFICS = kernel.CTL_CODE(FILE_DEVICE_UNKNOWN, ID_BASE + 25, kernel.METHOD_BUFFERED, 2);
        public static readonly uint FWD_GET_VERSION = kernel.CTL_CODE(FILE_DEVICE_UNKNOWN, ID_BASE + 28, kernel.METHOD_BUFFERED, 2);
        public static readonly uint FWD_SET_DEBUG_SECTION_PRINT_LEVEL = kernel.CTL_CODE(FILE_DEVICE_UNKNOWN, ID_BASE + 29, kernel.METHOD_BUFFERED, 2);
        public static readonly uint FWD_ADD_IP_ADDRESS_ACTIVITY_LIST = kernel.CTL_CODE(FILE_DEVICE_UNKNOWN, ID_BASE + 30, kernel.METHOD_BUFFERED, 2);
        public static readonly uint FWD_REMOVE_IP_ADDRESS_ACTIVITY_LIST = kernel.CTL_CODE(FILE_DEVICE_UNKNOWN, ID_BASE + 31, kernel.METHOD_BUFFERED, 2);
        public static readonly uint FWD_CLEAR_IP_ADDRESS_ACTIVITY_LIST = kernel.CTL_CODE(FILE_DEVICE_UNKNOWN, ID_BASE + 32, kernel.METHOD_BUFFERED, 2);
        public static readonly uint FWD_GET_IP_ADDRESS_ACTIVITY_LIST = kernel.CTL_CODE(FILE_DEVICE_UNKNOWN, ID_BASE + 33, kernel.METHOD_BUFFERED, 2);
        public static readonly uint FWD_SET_SANDBOX_ACTIVE = kernel.CTL_CODE(FILE_DEVICE_UNKNOWN, ID_BASE + 38, kernel.METHOD_BUFFERED, 2);

        /// <summary>
        /// The Function values of GET_ADAPTER_SPECIFICS, as the adapter specifics cache keys them.
        /// </summary>
        public const UInt16 AS_LinkSpeed = GET_ADAPTER_SPECIFICS.LINK_SPEED;
        public const UInt16 AS_ConnectStatus = GET_ADAPTER_SPECIFICS.MEDIA_CONNECT_STATUS;
        public const UInt16 AS_PhysicalMedium = GET_ADAPTER_SPECIFICS.PHYSICAL_MEDIUM;
        public const UInt16 AS_CurrentAddress = GET_ADAPTER_SPECIFICS.CURRENT_ADDRESS;
        public const UInt16 AS_PermanentAddress = GET_ADAPTER_SPECIFICS.PERMANENT_ADDRESS;

        /// <summary>
        /// Adapter events of the driver that change what the adapter specifics cache holds: the
        /// media connecting or disconnecting, and the adapter arriving or leaving.
        /// </summary>
        public enum ADAPTER_EVENT : uint
        {
            ADAPTER_READY = CONST.EVENT_ADD_ADAPTER,
            ADAPTER_NOT_READY = CONST.EVENT_DELETE_ADAPTER,
            MEDIA_CONNECTED = CONST.EVENT_CONNECT,
            MEDIA_DISCONNECTED = CONST.EVENT_DISCONNECT,
        }

        /// <summary>
        /// Type of a queued report (OUTPUT_REPORT_EVENT), the reporting flags of CONST.
        /// </summary>
        public enum REPORT_TYPE : uint
        {
            PACKET = CONST.REPORT_BLOCKED_PACKET,
            ADDRESS_ACTIVITY = CONST.REPORT_IP_ADDRESS_ACTIVITY,
            ALLOW_PACKET = CONST.REPORT_ALLOWED_PACKET,
        }

        /// <summary>
        /// Six raw MAC bytes, laid out inline in the driver structures that embed them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class MACADDRESS
        {
            /// <summary>
            /// The .NET marshaler rejects an embedded array whose length differs from SizeConst, so
            /// this array must always hold exactly six bytes.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6, ArraySubType = UnmanagedType.U1)]
            public byte[] address;

            public MACADDRESS()
            {
                // Allocating all six bytes lets a default instance marshal as an all-zero address,
                // which the conversion below reads as PhysicalAddress.None.
                this.address = new byte[6];
            }

            public MACADDRESS(PhysicalAddress mac)
            {
                this.address = new byte[6];
                // Only a six-byte value replaces the zeroed array. A null address or an eight-byte
                // EUI-64 value leaves six zeros, which keeps the length the marshaler requires.
                if (mac != null && mac.GetAddressBytes().Length == 6)
                    this.address = mac.GetAddressBytes();
            }

            /// <summary>
            /// Maps a null instance, a null array or six zero bytes to PhysicalAddress.None, so an
            /// unset field never shows up as a real-looking 00-00-00-00-00-00 address. Any other
            /// bytes are wrapped as they are.
            /// </summary>
            public static implicit operator PhysicalAddress(MACADDRESS that)
            {
                return that == null
                    || that.address == null
                    || that.address.All(b => b == 0)
                    ? PhysicalAddress.None
                    : new PhysicalAddress(that.address);
            }
        }

        /// <summary>
        /// Sixteen address bytes in the driver's IPv6-shaped format, with IPv4 carried in the
        /// mapped form that the report structures below document.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class IPADDRESS
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16, ArraySubType = UnmanagedType.U1)]
            public byte[] address;

            public IPADDRESS()
            {
                // Sixteen zero bytes; the conversion to IPAddress reads these as IPv6None.
                this.address = new byte[16];
            }
            public IPADDRESS(IPAddress ip)
            {
                // The address goes through BaseExtensions.MapToIPv6 so that IPv4 and IPv6 values
                // fill the same sixteen bytes. A null address, or a null byte result, falls back
                // to sixteen zeros, which keeps the array at the length the marshaler needs.
                this.address = (ip != null ? BaseExtensions.MapToIPv6(ip).GetAddressBytes() : null) ?? new byte[16];
            }

            public static implicit operator IPAddress(IPADDRESS that)
            {
                return that == null
                       || that.address == null
                       || that.address.All(b => b == 0)
                    ? IPAddress.IPv6None
                    : that.address.IsIPv4MappedToIPv6()
                    ? new IPAddress(new[] { that.address[12], that.address[13], that.address[14], that.address[15] })
                    : new IPAddress(that.address);
            }
        }

        /// <summary>
        /// Pairs the AUTHENTICATION block with a 256-byte buffer named Guid. The constructor
        /// allocates the full buffer, so a request always carries all 256 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class FWD_GUID
        {
            /// <summary>
            /// AUTHENTICATION comes first in every request layout, so it always sits at the start
            /// of the input buffer.
            /// </summary>
            public AUTHENTICATION Authentication;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256, ArraySubType = UnmanagedType.U1)]
            public byte[] Guid;
            public FWD_GUID()
            {
                this.Authentication = new AUTHENTICATION();
                this.Guid = new byte[256];
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class GETADAPTERINFO
        {
            public AUTHENTICATION Authentication;
            /// <summary>
            /// ByValTStr with SizeConst 256 under CharSet.Unicode reserves 256 UTF-16 characters
            /// (512 bytes) inline. The marshaler truncates longer strings and keeps a terminating
            /// null, so at most 255 characters pass through. Every DeviceName and FriendlyName
            /// field below follows the same rule.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256/*FW_MAX_ADAPTER_NAME_LENGTH*/)]
            public string DeviceName;
            public GETADAPTERINFO()
            {
                this.Authentication = new AUTHENTICATION();
            }
        }

        /// <summary>
        /// Unlike ADAPTERINFO, this adapter description starts with an AUTHENTICATION block and
        /// carries 32-bit sent and received counters ahead of the names. The two layouts differ in
        /// size and are not interchangeable.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class ADAPTERINFO107
        {
            public AUTHENTICATION Authentication;
            public FilterState FilterState;
            public uint PacketsSent;
            public uint PacketsReceived;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256/*FW_MAX_ADAPTER_NAME_LENGTH*/)]
            public string DeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256/*FW_MAX_ADAPTER_NAME_LENGTH*/)]
            public string FriendlyName;
            public ADAPTERINFO107()
            {
                Authentication = new AUTHENTICATION();
            }
        }

        /// <summary>
        /// Shorter adapter description with only the filter state and the two names; it holds no
        /// nested objects, so it needs no constructor.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class ADAPTERINFO
        {
            public FilterState FilterState;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256/*FW_MAX_ADAPTER_NAME_LENGTH*/)]
            public string DeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256/*FW_MAX_ADAPTER_NAME_LENGTH*/)]
            public string FriendlyName;
        }

        /// <summary>
        /// Passes an event handle to the driver. IntPtr is pointer-sized, so the size of this
        /// layout and the offset of hEventHandle depend on whether the process runs as 32-bit or
        /// 64-bit.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class REGISTEREVENT
        {
            public AUTHENTICATION Authentication;
            public IntPtr hEventHandle;
            public REGISTEREVENT()
            {
                Authentication = new AUTHENTICATION();
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class GET_EVENT_INPUT
        {
            public AUTHENTICATION Authentication;
            public uint Reserved;
            public GET_EVENT_INPUT()
            {
                this.Authentication = new AUTHENTICATION();
                this.Reserved = 0;
            }
        }

        /// <summary>
        /// Reply layout with no AUTHENTICATION block: a type and reason code, both adapter names,
        /// port details, two key lengths and the current SSID. The constructor creates CurrentSsid
        /// before the object is filled.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class FWD_EVENT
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
            public FWD_EVENT()
            {
                this.CurrentSsid = new NDIS_802_11_SSID();
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class INPUT_SET_REPORTING
        {
            /// <summary>
            /// The report kinds are bit flags that combine in ReportingMask: 1 | 2 = 3 asks for
            /// blocked-packet and address-activity reports together, 7 asks for all three, and 0
            /// turns reporting off.
            /// </summary>
            public const uint REPORTING_OFF = 0;                    // no events are sent up to the user
            public const uint BLOCKED_PACKET_REPORT = 1;    // Blocked Packet events 
            public const uint IP_ADDRESS_ACTIVITY_REPORT = 2; //  Address activity events.
            public const uint ALLOWED_PACKET_REPORT = 4;    // Allowed Packet events

            public AUTHENTICATION Authentication;
            public uint ReportingMask;
            public INPUT_SET_REPORTING()
            {
                Authentication = new AUTHENTICATION();
            }
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class INPUT_REPORT_EVENT
        {
            public AUTHENTICATION Authentication; // Authentication Parameters.


            /// <summary>
            /// A reply buffer sized as this count times MaxReportEvent() has room for that many
            /// records even if every one is the larger body type.
            /// </summary>
            public uint iMaxNumberOfElements;   // Max number of elements of type OUTPUT_REPORT_EVENT to return
            public INPUT_REPORT_EVENT()
            {
                Authentication = new AUTHENTICATION();
            }
        }
        /// <summary>
        /// Header of one report record: ReportType followed by filler, eight bytes under Pack = 4,
        /// with a report body placed after it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4/*8 for 64 bit*/, CharSet = CharSet.Unicode)]
        public class OUTPUT_REPORT_EVENT
        {
            public uint ReportType;
            public uint filler; //between the ReportType and the packet report data structure
            /// <summary>
            /// Returns the header size plus the larger of the two body sizes, which is the most
            /// bytes one record can need whichever type ReportType names. With an eight-byte header
            /// and bodies of, say, 600 and 640 bytes, the result is 8 + 640 = 648. The sizes come
            /// from Marshal.SizeOf, so adding a field to either body raises the result
            /// automatically.
            /// </summary>
            public static int MaxReportEvent()
            {
                int result = 0;
                var intialValue = Marshal.SizeOf(typeof(OUTPUT_REPORT_EVENT));
                // A new body type must be listed here as well; otherwise records of that type may
                // not fit the computed size.
                foreach (var t in new[] { typeof(PACKET_REPORT_DATA), typeof(ADDRESS_ACTIVITY_DATA) })
                {
                    var cur = Marshal.SizeOf(t);
                    if (cur > result) result = cur;
                }
                return intialValue + result;
            }
        }

        /// <summary>
        /// Blocked-packet report body. Pack = 4 caps field alignment at four bytes, so the Int64
        /// SystemTime can start on a four-byte boundary. ADDRESS_ACTIVITY_DATA uses default
        /// packing, so the two bodies align their trailing fields differently.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4/*8 for 64 bit*/, CharSet = CharSet.Unicode)]
        public class PACKET_REPORT_DATA
        {
            public uint flag;
            /// <summary>
            /// With Pack = 4, flag sits at offset 0, DSap at 4 and SSap at 5, and two padding bytes
            /// push VendorID to offset 8.
            /// </summary>
            public byte DSap;
            public byte SSap;
            // present only when ethertype is invalid.
            public uint VendorID;

            /// <summary>
            /// The MAC and IP fields are reference types. The private constructor fills all four
            /// with zeroed instances, so none of them is null when the object is marshaled.
            /// </summary>
            public MACADDRESS DestMACAddress;      // MAC Address containing destination MAC (6 bytes)
            public MACADDRESS SrcMACAddress;
            public ushort Ethertype;         // 16 bits. Type of packet in ethernet frame, in machine specific order 

            public IPADDRESS SourceIPAddress;       // 128 bits. IPv4 packets are V4 compatible IPv6 
            // Binary 0000 for top 80 bits, binary 1111 for next 16, 
            // then IPv4 as a 32 bit piece in the top shifted to the final 32 bits of the 128 bit group. (16 bytes)
            public IPADDRESS DestIPAddress;         // 128 bits Destination IP address, 
            // IPv4 or IPv6 same as source (16 bytes)
            public byte IPProtocol;           // 8 bits. IP protocol of encapsulated package (only TCP/UDP in Phase I)(1 byte)

            public UInt16 SrcPort;                  // 16 bits of the source port for TCP/IPv6/UDP packets
            // MSB is the LSB in the pair of octets TCP/UDP/IPv6 source port (2 bytes)

            public UInt16 DestPort;                 // 16 bits.  Port destination for TCP/IPv6/UDP packet
            // MSB is the LSB in the pair of octets TCP/UDP/IPv6 source port (2 bytes)

            public uint BlockedPacketReason;    // why the packet was blocked 

            /// <summary>
            /// This is a 16-bit integer, not a marshaled bool, so any non-zero value counts and the
            /// field takes two bytes.
            /// </summary>
            public UInt16 bIsThisReceive;      // True if packet is incoming, false if outgoing
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256/*FW_MAX_ADAPTER_NAME_LENGTH*/)]
            public string DeviceName;       // The actual device name ( for user reference )
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256/*FW_MAX_ADAPTER_NAME_LENGTH*/)]
            public string FriendlyName;     // The user frieldly name ( for user reference )
            public Int64 SystemTime;

            /// <summary>
            /// The constructor is private, so code outside the class cannot create a report with
            /// new.
            /// </summary>
            private PACKET_REPORT_DATA()
            {
                DestMACAddress = new MACADDRESS();
                SrcMACAddress = new MACADDRESS();
                SourceIPAddress = new IPADDRESS();
                DestIPAddress = new IPADDRESS();

            }
        }

        /// <summary>
        /// Address-activity report body. It shares most fields with PACKET_REPORT_DATA but has no
        /// flag, SAP, VendorID or blocked-reason fields, adds ClientContext and GroupTag at the
        /// end, and uses default packing. Its size therefore cannot be derived from the other body.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class ADDRESS_ACTIVITY_DATA
        {
            // The MAC Address containing the destination MAC 
            public MACADDRESS DestMACAddress;  // 48 bits.  the destination MAC address of the packet. 
            // This is always junk on inbound packets.

            public MACADDRESS SrcMACAddress; // 48 bits.  the source MAC address of the packet. 
            // This is always junk on inbound packets.

            public UInt16 Ethertype;     // 16 bits. Type of packet in ethernet frame, in machine specific order 
            /// <summary>
            /// Like the MAC fields, both IP fields are reference types that the private constructor
            /// fills with zeroed instances.
            /// </summary>
            public IPADDRESS SourceIPAddress;       // 128 bits. IPv4 packets are V4 compatible IPv6 

            // Binary 0000 for top 80 bits, binary 1111 for next 16, 
            // then IPv4 as a 32 bit piece in the top shifted to the final 32 bits of the 128 bit group. (16 bytes)

            public IPADDRESS DestIPAddress;         // 128 bits Destination IP address, 
            // IPv4 or IPv6 same as source (16 bytes)

            public Byte IPProtocol;       // 8 bits. IP protocol of encapsulated package (only TCP/UDP in Phase I)(1 byte)

            public UInt16 SrcPort;       // 16 bits of the source port for TCP/IPv6/UDP packets
            // MSB is the LSB in the pair of octets TCP/UDP/IPv6 source port (2 bytes)

            public UInt16 DestPort;      // 16 bits.  Port destination for TCP/IPv6/UDP packet
            // MSB is the LSB in the pair of octets TCP/UDP/IPv6 source port (2 bytes)

            public UInt16 bIsThisReceive;    // True if packet is incoming, false if outgoing
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256/*FW_MAX_ADAPTER_NAME_LENGTH*/)]
            public string DeviceName;       // The actual device name ( for user reference )

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256/*FW_MAX_ADAPTER_NAME_LENGTH*/)]
            public string FriendlyName;     // The user friendly name ( for user reference )
            /// <summary>
            /// Under default packing this Int64 is aligned to eight bytes, so padding can sit
            /// between the name buffers and it.
            /// </summary>
            public Int64 SystemTime;

            /// <summary>
            /// ClientContext and GroupTag have the same names and types as the tags in
            /// IP_ADDRESS_WITH_TAG.
            /// </summary>
            public uint ClientContext;  // User reference with a correlator in the session to the Sandbox
            public uint GroupTag;  // groupings are in place to control the delete,get and clear operations catering to specific lists.

            private ADDRESS_ACTIVITY_DATA()
            {
                DestMACAddress = new MACADDRESS();
                SrcMACAddress = new MACADDRESS();
                SourceIPAddress = new IPADDRESS();
                DestIPAddress = new IPADDRESS();
            }
        }

        /// <summary>
        /// Sets the state of the adapter named by DeviceName; ShieldState uses the same FilterState
        /// type that ADAPTERINFO reports.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class SETSTATE
        {
            public AUTHENTICATION Authentication;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256/*FW_MAX_ADAPTER_NAME_LENGTH*/)]
            public string DeviceName;
            public FilterState ShieldState;
            public SETSTATE()
            {
                Authentication = new AUTHENTICATION();
            }
        }

        /// <summary>
        /// Filter rule request. Each Has flag sits just before the group it is named for: ports,
        /// remote IP range and remote MAC. Each flag is marshaled as one byte (UnmanagedType.U1)
        /// instead of the four-byte Windows BOOL that .NET uses for bool fields by default.
        /// Removing the attribute would shift every later field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class FWD_IO
        {
            public AUTHENTICATION Authentication;
            public FWAction Action;
            public FWFilterType FWFilterType;
            [MarshalAs(UnmanagedType.U1)]
            public bool HasPorts;
            public PortType PortType;
            public UInt16 StartPort;
            public UInt16 EndPort;
            public PortState PortState;
            [MarshalAs(UnmanagedType.U1)]
            public bool HasIPAddress;
            /// <summary>
            /// Both ends of the range use the sixteen-byte IPADDRESS form, so IPv4 bounds go
            /// through IPADDRESS(IPAddress) like any other address.
            /// </summary>
            public IPADDRESS RemoteIPAddressStart;
            public IPADDRESS RemoteIPAddressEnd;
            [MarshalAs(UnmanagedType.U1)]
            public bool HasMacAddress;
            public MACADDRESS RemoteMacAddress;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256/*FW_MAX_ADAPTER_NAME_LENGTH*/)]
            public string DeviceName;

            /// <summary>
            /// Because both addresses and the MAC are preallocated, a rule that leaves HasIPAddress
            /// or HasMacAddress false still marshals those fields as zeros.
            /// </summary>
            public FWD_IO()
            {
                Authentication = new AUTHENTICATION();
                RemoteIPAddressStart = new IPADDRESS();
                RemoteIPAddressEnd = new IPADDRESS();
                RemoteMacAddress = new MACADDRESS();
            }
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class RESET
        {
            public AUTHENTICATION Authentication;
            /// <summary>
            /// ResetMask is a bit mask whose values no constant in this class defines.
            /// </summary>
            public uint ResetMask;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256/*FW_MAX_ADAPTER_NAME_LENGTH*/)]
            public string DeviceName;
            public RESET()
            {
                Authentication = new AUTHENTICATION();
            }
        }

        /// <summary>
        /// Driver-state query. MaxStructuresToReturn bounds the batch, and ContinuationState marks
        /// the call as the first (FIRST) or a follow-up (CONTINUE). The StructuresReturned and
        /// RemainingStructuresAtDriver counts in GETDRIVER_STATE_OUTPUT let a caller keep asking
        /// with CONTINUE while entries remain.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class GETDRIVER_STATE_INPUT
        {
            public AUTHENTICATION Authentication;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256/*FW_MAX_ADAPTER_NAME_LENGTH*/)]
            public string DeviceName;
            /// <summary>
            /// The reply array has MAX_STATE_ARRAY_COUNT (100) slots, so one reply cannot hold more
            /// entries than that.
            /// </summary>
            public uint MaxStructuresToReturn;
            public ContinuationState ContinuationState;
            public GETDRIVER_STATE_INPUT()
                : base()
            {
                this.Authentication = new AUTHENTICATION();
            }
        }

        /// <summary>
        /// The ushort base makes this field two bytes in GETDRIVER_STATE_INPUT, not the four an
        /// int-based enum would take.
        /// </summary>
        public enum ContinuationState : ushort
        {
            FIRST = 0,
            CONTINUE = 1
        }

        /// <summary>
        /// One filter entry in a driver-state reply, with FWD_IO's fields minus authentication,
        /// action and device name. As a C# struct it is laid out sequentially by default, and its
        /// Has flags are one byte each for the same reason as in FWD_IO.
        /// </summary>
        public struct GETDRIVERSTATE
        {
            public FWFilterType FilterType;
            [MarshalAs(UnmanagedType.U1)]
            public bool HasPorts;
            public PortType PortType;
            public UInt16 StartPort;
            public UInt16 EndPort;
            public PortState PortState;
            [MarshalAs(UnmanagedType.U1)]
            public bool HasIPAddress;
            public IPADDRESS IPAddressStart;
            public IPADDRESS IPAddressEnd;
            [MarshalAs(UnmanagedType.U1)]
            public bool HasMacAddress;
            public MACADDRESS MacAddress;
        }
        /// <summary>
        /// Reply to a driver-state query. FilterArray is always marshaled as 100 entries;
        /// StructuresReturned says how many leading entries to read, and
        /// RemainingStructuresAtDriver says how many are still left to fetch.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class GETDRIVER_STATE_OUTPUT
        {
            public FilterState FilterState;
            public uint StructuresReturned;
            public uint RemainingStructuresAtDriver;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_STATE_ARRAY_COUNT)]
            public GETDRIVERSTATE[] FilterArray;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class MSG_CONTROL
        {
            public AUTHENTICATION Authentication;
            /// <summary>
            /// A 32-bit value for the adapter named by DeviceName; no constant in this class
            /// defines its bits.
            /// </summary>
            public uint MessageControl;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256/*FW_MAX_ADAPTER_NAME_LENGTH*/)]
            public string DeviceName;
            public MSG_CONTROL()
            {
                Authentication = new AUTHENTICATION();
            }
        }

        /// <summary>
        /// SET and CLEAR are the values for flags. Each address and mask is a sixteen-byte
        /// IPADDRESS, so the IPv4 address and mask take as much room as the IPv6 pair, and building
        /// them with IPADDRESS(IPAddress) stores them in the IPv6-shaped form.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class SET_BROADCAST_SUBNET
        {
            public const uint SET = 0x0001;
            public const uint CLEAR = 0x0002;
            public AUTHENTICATION Authentication;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256/*FW_MAX_ADAPTER_NAME_LENGTH*/)]
            public string DeviceName;
            public uint flags;    // set or clear one of these, set current or broadcast 
            public IPADDRESS CurrentIPv4Address;
            public IPADDRESS IPv4SubnetMask;
            public IPADDRESS CurrentIPv6Address;
            public IPADDRESS IPv6SubnetMask;

            public SET_BROADCAST_SUBNET()
            {
                Authentication = new AUTHENTICATION();
                CurrentIPv4Address = new IPADDRESS();
                IPv4SubnetMask = new IPADDRESS();
                CurrentIPv6Address = new IPADDRESS();
                IPv6SubnetMask = new IPADDRESS();
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class INPUT_GET_VERSION
        {
            public AUTHENTICATION Authentication;
            /// <summary>
            /// A two-byte field placed after the authentication block.
            /// </summary>
            public UInt16 Reserved;

            public INPUT_GET_VERSION()
            {
                Authentication = new AUTHENTICATION();
            }
        }

        /// <summary>
        /// Reply layout with two 32-bit numbers and no authentication block.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class OUTPUT_GET_VERSION
        {
            public uint DriverVersion;
            public uint NDISVersion;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class SECTION_PRINT_LEVEL
        {
            public AUTHENTICATION Authentication;
            public uint DebugSection;
            public uint PrintLevelMask;
            public SECTION_PRINT_LEVEL()
            {
                Authentication = new AUTHENTICATION();
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class GET_ADAPTER_SPECIFICS
        {
            public AUTHENTICATION Authentication;
            /// <summary>
            /// Takes one of the five constants below, and the reply shape depends on which one is
            /// sent.
            /// </summary>
            public ushort Function;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256/*FW_MAX_ADAPTER_NAME_LENGTH*/)]
            public string DeviceName;
            public GET_ADAPTER_SPECIFICS()
            {
                Authentication = new AUTHENTICATION();
            }
            /// <summary>
            /// The constants are written with six hex digits, but each fits in 16 bits, so they
            /// compile as the UInt16 values 0xFB01 to 0xFB05.
            /// </summary>
            public const UInt16 LINK_SPEED = 0x00FB01;
            public const UInt16 MEDIA_CONNECT_STATUS = 0x00FB02;
            public const UInt16 PHYSICAL_MEDIUM = 0x00FB03;
            public const UInt16 CURRENT_ADDRESS = 0x00FB04;
            public const UInt16 PERMANENT_ADDRESS = 0x00FB05;

            /// <summary>
            /// Sizes of the possible replies, measured once when the class is first used.
            /// MACADDRESS stands for both the current-address and permanent-address queries.
            /// </summary>
            static readonly int[] returnSizes = new[] { Marshal.SizeOf(typeof(OUTPUT_LINK_SPEED)), Marshal.SizeOf(typeof(OUTPUT_CONNECT_STATUS)), Marshal.SizeOf(typeof(OUTPUT_PHYSICAL_MEDIUM)), Marshal.SizeOf(typeof(MACADDRESS)) };
            /// <summary>
            /// Returns the largest reply size, so one buffer fits any Function. The three
            /// single-uint replies measure 4 bytes each, so the result is 4 unless the marshaled
            /// MACADDRESS is larger.
            /// </summary>
            public static int MaxReturnSize()
            {
                return returnSizes.Max();
            }
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class OUTPUT_LINK_SPEED
        {
            public uint LinkSpeed;
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class OUTPUT_CONNECT_STATUS
        {
            public uint ConnectStatus;
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class OUTPUT_PHYSICAL_MEDIUM
        {
            public uint PhysicalMedium;
        }

        /// <summary>
        /// Activity-list entry with an address range, flags, a port range and two tags. The add and
        /// remove requests embed it inline after their authentication block.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class IP_ADDRESS_WITH_TAG
        {
            public IPADDRESS IPAddressStart;
            public IPADDRESS IPAddressEnd;
            public ushort Flags;
            public PortType PortType;
            public UInt16 StartPort;
            public UInt16 EndPort;
            public uint ClientContext;  // User reference
            public uint GroupTag;  // groupings are in place to control the delete,get and clear operations
            public IP_ADDRESS_WITH_TAG()
            {
                IPAddressStart = new IPADDRESS();
                IPAddressEnd = new IPADDRESS();
            }
        }

        /// <summary>
        /// Same layout as INPUT_REMOVE_IP_ADDRESS_ACTIVITY_LIST; the two differ only by type.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class INPUT_ADD_IP_ADDRESS_ACTIVITY_LIST
        {
            public AUTHENTICATION Authentication;
            public IP_ADDRESS_WITH_TAG ListEntry;
            public INPUT_ADD_IP_ADDRESS_ACTIVITY_LIST()
            {
                Authentication = new AUTHENTICATION();
                ListEntry = new IP_ADDRESS_WITH_TAG();
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class INPUT_REMOVE_IP_ADDRESS_ACTIVITY_LIST
        {
            public AUTHENTICATION Authentication;
            public IP_ADDRESS_WITH_TAG ListEntry;
            public INPUT_REMOVE_IP_ADDRESS_ACTIVITY_LIST()
            {
                Authentication = new AUTHENTICATION();
                ListEntry = new IP_ADDRESS_WITH_TAG();
            }
        }

        /// <summary>
        /// Clear and get requests select entries by GroupTag alone, with no address or port data.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class INPUT_CLEAR_IP_ADDRESS_ACTIVITY_LIST
        {
            public AUTHENTICATION Authentication;
            public uint GroupTag;  // Grouping to narrow the set that is cleared.
            public INPUT_CLEAR_IP_ADDRESS_ACTIVITY_LIST()
            {
                Authentication = new AUTHENTICATION();
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class INPUT_GET_IP_ADDRESS_ACTIVITY_LIST
        {
            public AUTHENTICATION Authentication;
            public uint GroupTag;  // Grouping to narrow the set that is returned.
            public INPUT_GET_IP_ADDRESS_ACTIVITY_LIST()
            {
                Authentication = new AUTHENTICATION();
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class OUTPUT_GET_IP_ADDRESS_ACTIVITY_LIST
        {
            /// <summary>
            /// A signed 32-bit count, zero by default; this layout declares no entry array after
            /// it.
            /// </summary>
            public Int32 NumberOfEntrys;
            public OUTPUT_GET_IP_ADDRESS_ACTIVITY_LIST()
            {
                NumberOfEntrys = 0;
            }
        }

        /// <summary>
        /// Per-adapter statistics with 32-bit counters followed by the device name.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class FWAdapterStatistics4107
        {
            public uint PacketsSent;
            public uint PacketsReceived;
            public uint TCPPacketsDropped;
            public uint UDPPacketsDropped;
            public uint ArpPacketsDropped;
            public uint ICMPPacketsDropped;
            public uint IPPacketsDropped;
            public uint IEEE8021XPacketsDropped;
            public uint IPv6PacketsDropped;
            public uint EthernetPacketsDropped;
            public uint SnapPacketsDropped;
            public uint LLCPacketsDropped;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256/*FW_MAX_ADAPTER_NAME_LENGTH*/)]
            public string DeviceName;
            /// <summary>
            /// Builds one line per field: the device name indented by one tab, then each counter
            /// indented by two tabs as a decimal number followed by the same value in lowercase
            /// hex, so 255 prints as "255 (0xff)". Format item {0} is used for both renderings, so
            /// each call needs only one argument.
            /// </summary>
            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("\tDevice Name: {0}" + Environment.NewLine, DeviceName);
                sb.AppendFormat("\t\tPacketsSent: {0} (0x{0:x})" + Environment.NewLine, PacketsSent);
                sb.AppendFormat("\t\tPacketsReceived: {0} (0x{0:x})" + Environment.NewLine, PacketsReceived);
                sb.AppendFormat("\t\tTCPPacketsDropped: {0} (0x{0:x})" + Environment.NewLine, TCPPacketsDropped);
                sb.AppendFormat("\t\tUDPPacketsDropped: {0} (0x{0:x})" + Environment.NewLine, UDPPacketsDropped);
                sb.AppendFormat("\t\tArpPacketsDropped: {0} (0x{0:x})" + Environment.NewLine, ArpPacketsDropped);
                sb.AppendFormat("\t\tICMPPacketsDropped: {0} (0x{0:x})" + Environment.NewLine, ICMPPacketsDropped);
                sb.AppendFormat("\t\tIPPacketsDropped: {0} (0x{0:x})" + Environment.NewLine, IPPacketsDropped);
                sb.AppendFormat("\t\tIEEE8021XPacketsDropped: {0} (0x{0:x})" + Environment.NewLine, IEEE8021XPacketsDropped);
                sb.AppendFormat("\t\tIPv6PacketsDropped: {0} (0x{0:x})" + Environment.NewLine, IPv6PacketsDropped);
                sb.AppendFormat("\t\tEthernetPacketsDropped: {0} (0x{0:x})" + Environment.NewLine, EthernetPacketsDropped);
                sb.AppendFormat("\t\tSnapPacketsDropped: {0} (0x{0:x})" + Environment.NewLine, SnapPacketsDropped);
                sb.AppendFormat("\t\tLLCPacketsDropped: {0} (0x{0:x})" + Environment.NewLine, LLCPacketsDropped);
                return sb.ToString();
            }
        }

        /// <summary>
        /// Statistics with 64-bit counters, no device name, and an EntriesToFollow field first.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class FWAdapterStatistics4108
        {
            /// <summary>
            /// ToString leaves this field out.
            /// </summary>
            public UInt64 EntriesToFollow;
            public UInt64 PacketsSent;
            public UInt64 PacketsReceived;      // sent to miniport

            public UInt64 AO_AllowedPackets;        // packets expressly allowed by passing the T-BINS tests

            public UInt64 AC_PacketsDropped;        // Packets that indicated a problem with T-BINS
                                                    // that was customer initiated (wrongly configured adapter configuration)
            public UInt64 PC_AllowedPackets;        // packets that tested okay in the protection structures

            public UInt64 PC_PacketsDropped;        // packets that were found in the protection engine (PA/PC) that were dropped
                                                    // For example, correct form for TCP layers and valid ports.

            public UInt64 TCPPacketsDropped;        // protection control dropped TCP packets
            public UInt64 UDPPacketsDropped;        // protection control dropped UDP packets
            public UInt64 ArpPacketsDropped;        // protection control dropped ARP packets
            public UInt64 ICMPPacketsDropped;       // protection control dropped ICMP packets
            public UInt64 IPPacketsDropped;			// protection control dropped IP packets
            public UInt64 IEEE8021XPacketsDropped;      // protection control dropped Auth packets
            public UInt64 IPv6PacketsDropped;			// protection control dropped IPv6 packets
            public UInt64 EthernetPacketsDropped;       // protection control dropped Ethernet packets
            public UInt64 SnapPacketsDropped;           // protection control dropped SNAP packets
            public UInt64 LLCPacketsDropped;            // protection control dropped LLC packets

            // new counters
            public UInt64 ReportEventsOverWriten;       // report events that were never consumed user cycle
            public UInt64 DroppedPacketReportQueued;    // How many dropped packet report events were queued 
            public UInt64 DroppedPacketReportNotSent;   // How many dropped packet report events were not delivered 
            public UInt64 AddressActivityReportQueued;  // How many to user event data structures successfully queued
            public UInt64 AddressActivityReportNotSent; // How many to user event data structures failed on attempt to send 

            /// <summary>
            /// Uses the same two-tab decimal-and-hex lines as the 32-bit layout, with no device
            /// line and no EntriesToFollow. Counters can pass the 32-bit limit, so 4294967296
            /// prints as "4294967296 (0x100000000)".
            /// </summary>
            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("\t\tPacketsSent: {0} (0x{0:x})" + Environment.NewLine, PacketsSent);
                sb.AppendFormat("\t\tPacketsReceived: {0} (0x{0:x})" + Environment.NewLine, PacketsReceived);
                sb.AppendFormat("\t\tAO_AllowedPackets: {0} (0x{0:x})" + Environment.NewLine, AO_AllowedPackets);
                sb.AppendFormat("\t\tAC_PacketsDropped: {0} (0x{0:x})" + Environment.NewLine, AC_PacketsDropped);
                sb.AppendFormat("\t\tPC_AllowedPackets: {0} (0x{0:x})" + Environment.NewLine, PC_AllowedPackets);
                sb.AppendFormat("\t\tPC_PacketsDropped: {0} (0x{0:x})" + Environment.NewLine, PC_PacketsDropped);
                sb.AppendFormat("\t\tTCPPacketsDropped: {0} (0x{0:x})" + Environment.NewLine, TCPPacketsDropped);
                sb.AppendFormat("\t\tUDPPacketsDropped: {0} (0x{0:x})" + Environment.NewLine, UDPPacketsDropped);
                sb.AppendFormat("\t\tArpPacketsDropped: {0} (0x{0:x})" + Environment.NewLine, ArpPacketsDropped);
                sb.AppendFormat("\t\tICMPPacketsDropped: {0} (0x{0:x})" + Environment.NewLine, ICMPPacketsDropped);
                sb.AppendFormat("\t\tIPPacketsDropped: {0} (0x{0:x})" + Environment.NewLine, IPPacketsDropped);
                sb.AppendFormat("\t\tIEEE8021XPacketsDropped: {0} (0x{0:x})" + Environment.NewLine, IEEE8021XPacketsDropped);
                sb.AppendFormat("\t\tIPv6PacketsDropped: {0} (0x{0:x})" + Environment.NewLine, IPv6PacketsDropped);
                sb.AppendFormat("\t\tEthernetPacketsDropped: {0} (0x{0:x})" + Environment.NewLine, EthernetPacketsDropped);
                sb.AppendFormat("\t\tSnapPacketsDropped: {0} (0x{0:x})" + Environment.NewLine, SnapPacketsDropped);
                sb.AppendFormat("\t\tLLCPacketsDropped: {0} (0x{0:x})" + Environment.NewLine, LLCPacketsDropped);
                sb.AppendFormat("\t\tReportEventsOverWriten: {0} (0x{0:x})" + Environment.NewLine, ReportEventsOverWriten);
                sb.AppendFormat("\t\tDroppedPacketReportQueued: {0} (0x{0:x})" + Environment.NewLine, DroppedPacketReportQueued);
                sb.AppendFormat("\t\tDroppedPacketReportNotSent: {0} (0x{0:x})" + Environment.NewLine, DroppedPacketReportNotSent);
                sb.AppendFormat("\t\tAddressActivityReportQueued: {0} (0x{0:x})" + Environment.NewLine, AddressActivityReportQueued);
                sb.AppendFormat("\t\tAddressActivityReportNotSent: {0} (0x{0:x})" + Environment.NewLine, AddressActivityReportNotSent);
                return sb.ToString();
            }
        }

        /// <summary>
        /// Unlike the other requests here, this is a struct with no constructor. Authentication
        /// keeps its default value and DeviceName stays null until the caller sets them, and
        /// passing the struct without ref hands native code a copy.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SET_SANDBOX_ACTIVE_INPUT
        {
            public AUTHENTICATION Authentication;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256/*FW_MAX_ADAPTER_NAME_LENGTH*/)]
            public string DeviceName;
        }

    }
}
