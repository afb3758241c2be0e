/*
 * Managed records that FirewallDriver hands to its callers, each filled from one IOCTL layout:
 * adapter info and statistics, driver events, packet and address activity reports, the filter
 * state of ports and ACLs, and IP address activity entries. Addresses come as System.Net
 * IPAddress and PhysicalAddress values. FirewallException carries the driver's Win32 status,
 * which ErrorCode returns (170 means busy).
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Net.NetworkInformation;

namespace DALTALIX.DriverIO.Firewall
{
    public class FirewallException : Win32Exception
    {
        public FirewallException(string methodName, int win32ErrorCode)
            : base(win32ErrorCode, String.Format("Firewall driver request failed: {0}", methodName))
        {
            Method = methodName;
        }

        /// <summary>
        /// For failures that are not a driver status; the code is 1, like WiFiException's.
        /// </summary>
        public FirewallException(string methodName, string reason)
            : base(1, String.Format("Firewall driver request failed: {0}: {1}", methodName, reason))
        {
            Method = methodName;
        }

        public string Method { get; private set; }

        /// <summary>
        /// The Win32 status of the request, not the HRESULT the base class reports.
        /// </summary>
        public new int ErrorCode { get { return NativeErrorCode; } }
    }

    public class FWAdapterInfo
    {
        public string AdapterId;
        public string DeviceName;
        public string FriendlyName;
        public FilterState FilterState;

        public override string ToString()
        {
            return String.Format("{0} ({1}): {2}, {3}", FriendlyName, AdapterId, FilterState, DeviceName);
        }
    }

    /// <summary>
    /// Counters of one adapter; the older driver fills only the packet and drop counters.
    /// </summary>
    public class FWAdapterStatistics
    {
        public string DeviceName;
        public UInt64 EntriesToFollow;
        public UInt64 PacketsSent;
        public UInt64 PacketsReceived;
        public UInt64 AO_AllowedPackets;
        public UInt64 AC_PacketsDropped;
        public UInt64 PC_AllowedPackets;
        public UInt64 PC_PacketsDropped;
        public UInt64 TCPPacketsDropped;
        public UInt64 UDPPacketsDropped;
        public UInt64 ArpPacketsDropped;
        public UInt64 ICMPPacketsDropped;
        public UInt64 IPPacketsDropped;
        public UInt64 IEEE8021XPacketsDropped;
        public UInt64 IPv6PacketsDropped;
        public UInt64 EthernetPacketsDropped;
        public UInt64 SnapPacketsDropped;
        public UInt64 LLCPacketsDropped;
        public UInt64 ReportEventsOverWritten;
        public UInt64 DroppedPacketReportQueued;
        public UInt64 DroppedPacketReportNotSent;
        public UInt64 AddressActivityReportQueued;
        public UInt64 AddressActivityReportNotSent;
    }

    public class FWEvent
    {
        public uint eventType;
        public string DeviceName;
        public string FriendlyName;
        public UInt16 Port;
        public PortType PortType;
        public uint Reason;
        public UInt32 RequiredKeyLength;
        public UInt32 SpecifiedKeyLength;
        public string currentSid;
        public CONST.NDIS_MEDIA_STATE ConnectionStatus;
    }

    /// <summary>
    /// A packet the driver blocked (or allowed, for allow reports).
    /// </summary>
    public class FWPacketReport
    {
        public string DeviceName;
        public string FriendlyName;
        public DateTime packetTime;
        public bool bIsThisReceive;
        public UInt16 Ethertype;
        public byte IPProtocol;
        public PhysicalAddress SrcMACAddress;
        public PhysicalAddress DestMACAddress;
        public IPAddress SourceIPAddress;
        public IPAddress DestIPAddress;
        public UInt16 SrcPort;
        public UInt16 DestPort;
        public uint BlockedPacketReason;
        public uint flag;
        public byte DSap;
        public byte SSap;
        public uint VendorID;
    }

    /// <summary>
    /// Traffic seen for an address that a caller registered for activity reports.
    /// </summary>
    public class FWIPActivityReport
    {
        public string DeviceName;
        public string FriendlyName;
        public DateTime packetTime;
        public bool bIsThisReceive;
        public UInt16 Ethertype;
        public byte IPProtocol;
        public PhysicalAddress SrcMACAddress;
        public PhysicalAddress DestMACAddress;
        public IPAddress SourceIPAddress;
        public IPAddress DestIPAddress;
        public UInt16 SrcPort;
        public UInt16 DestPort;
        public uint GroupTag;
        public uint ClientContext;
    }

    public class FWPortState
    {
        public PortType PortType;
        public UInt16 PortStart;
        public UInt16 PortEnd;
        public PortState PortState;
    }

    public class FWACLState
    {
        public FWFilterType FilterType;
        public bool HasPorts;
        public PortType PortType;
        public UInt16 PortStart;
        public UInt16 PortEnd;
        public PortState PortState;
        public bool HasIPAddress;
        public IPAddress IPAddressStart;
        public IPAddress IPAddressEnd;
        public bool HasMacAddress;
        public PhysicalAddress MacAddress;
    }

    public class IP_ACTIVITY_ADDRESS
    {
        public uint ClientContext;
        public uint GroupTag;
        public PortType PortType;
        public UInt16 StartPort;
        public UInt16 EndPort;
        public ushort Flags;
        public IPAddress IPAddressStart;
        public IPAddress IPAddressEnd;
    }
}

namespace DALTALIX.DriverIO.Firewall
{
    /// <summary>
    /// One filter rule for an adapter, as SetFilter sends it to the driver.
    /// </summary>
    public class FWFilter
    {
        public FWAction Action;
        public FWFilterType FWType;
        public bool HasPorts;
        public PortType PortType;
        public UInt16 PortStart;
        public UInt16 PortEnd;
        public PortState PortState;
        public bool HasIPAddress;
        public System.Net.IPAddress RemoteIPStart;
        public System.Net.IPAddress RemoteIPEnd;
        public bool HasMacAddress;
        public System.Net.NetworkInformation.PhysicalAddress RemoteMacAddress;
    }
}
