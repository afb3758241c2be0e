/*
 * Numeric codes for the firewall: whole-filter modes, per-port state flags, kinds of port data,
 * lookup actions and filter kinds. FilterState is 32-bit and the rest are 16-bit. Every member has
 * an explicit number, so reordering members leaves the values unchanged. PortState.NOT_FOUND is
 * zero, so it can only be detected by comparing the whole value with zero, not by a bit test.
 */
using System;

namespace DALTALIX.DriverIO.Firewall
{
    /// <summary>
    /// Filter Stateof the firewall
    /// </summary>
    public enum FilterState : uint
    {
        /// <summary>
        /// - (ALLOW_OPEN)       ignore portcontrol and allow all outbound traffic
        /// </summary>
        ALL_OPEN = 0x2001,
        /// <summary>
        /// - (ALLOW_CLOSE)      ignore portcontrol and block all outbound traffic
        /// </summary>
        ALL_CLOSED = 0x2003,
        /// <summary>
        /// - (PORTCONTROL_STATEFUL) open ports as needed, use portcontrol filter otherwise
        /// </summary>
        PORTCONTROL_STATEFUL = 0x2002,
        /// <summary>
        /// - (PORTCONTROL_OPEN) open ports as needed and open queried ports
        /// </summary>
        PORTCONTROL_OPEN = 0x2004,
        /// <summary>
        /// - (PORTCONTROL_CLOSED) close ports as needed, use portcontrol filter
        /// </summary>
        PORTCONTROL_CLOSED = 0x2005,
    }

    /// <summary>
    /// Port State, new flags will be defined here
    /// </summary>
    [Flags]
    public enum PortState : ushort
    {
        /// <summary>
        /// - Firewall created 'dummy' Port not registered by queryport
        /// </summary>
        NOT_FOUND = 0x0000,
        /// <summary>
        /// - stateful port
        /// </summary>
        STATEFUL = 0x0001,
        /// <summary>
        /// - port is send notification
        /// </summary>
        SEND_NOTIFY = 0x0002,
        /// <summary>
        /// - port is receive notification
        /// </summary>
        RECV_NOTIFY = 0x0004,

        /// <summary>
        /// - transmission is allowed
        /// </summary>
        OPEN = 0x0008,
        /// <summary>
        /// - transmission is denied
        /// </summary>
        CLOSED = 0x0010,
        /// <summary>
        /// - 'allow from others'
        /// </summary>
        LSP_OPEN = 0x0020,
        /// <summary>
        /// MASK is 0x19, the OR of STATEFUL (0x01), OPEN (0x08) and CLOSED (0x10). For example, a
        /// state of 0x000B (STATEFUL, SEND_NOTIFY, OPEN) ANDed with MASK gives 0x0009: the notify
        /// bit is dropped, and the open and stateful bits are kept.
        /// </summary>
        MASK = 0x0019,
    }


    /// <summary>
    /// PORT_INFO
    /// </summary>
    public enum PortType : ushort
    {
        /// <summary>
        ///  PORT_INFO The Port data type of ethertype
        /// </summary>
        NONE = 0,
        /// <summary>
        /// PortType values run from 0x2001 to 0x2006, overlapping the 0x2001 to 0x2005 used by
        /// FilterState. A raw 0x2001 means ETHERTYPE or ALL_OPEN only according to which enum it is
        /// read as.
        /// </summary>
        ETHERTYPE = 0x2001,
        /// <summary>
        ///  PORT_INFO The Port data type of IP_PROTOCOL
        /// </summary>
        IP_PROTOCOL = 0x2002,
        /// <summary>
        ///  PORT_INFO The Port data type of TCP
        /// </summary>
        TCP_PORT = 0x2003,
        /// <summary>
        ///  PORT_INFO The Port data type of UDP
        /// </summary>
        UDP_PORT = 0x2004,
        /// <summary>
        ///  PORT_INFO The Port data type of MAC
        /// </summary>
        MAC_ADDRESS_ACL = 0x2005,
        /// <summary>
        ///  PORT_INFO The Port data type of IP_ADDRESS_ACL
        /// </summary>
        IP_ADDRESS_ACL = 0x2006,
    }

    /// <summary>
    /// ACTION_INFO
    /// </summary>
    public enum FWAction : ushort
    {
        /// <summary>
        /// NONE is zero, so a default-initialized FWAction reads as no action rather than ADD or
        /// DELETE.
        /// </summary>
        NONE = 0,

        /// <summary>
        /// added to firewall lookup
        /// </summary>
        ADD = 0x6002,
        /// <summary>
        /// remove from firewall lookup
        /// </summary>
        DELETE = 0x6003,
    }

    /// <summary>
    /// FILTER_INFO 
    /// </summary>
    [Flags]
    public enum FWFilterType : ushort
    {
        /// <summary>
        /// Each filter kind is a separate bit, so kinds combine with OR, and NONE is the empty
        /// combination.
        /// </summary>
        NONE = 0,
        PORT = 1,

        /// <summary>
        /// - Port filters
        /// </summary>
        ACL = 2,

        /// <summary>
        /// - NDIS STATUS
        /// </summary>
        NACL = 4,

        /// <summary>
        /// ACL_PORT is its own bit, not ACL combined with PORT: ACL | PORT is 3 while ACL_PORT is
        /// 8, so a test for one never matches the other.
        /// </summary>
        ACL_PORT = 8,
        /// <summary>
        /// NACL_PORT is likewise 16, distinct from NACL | PORT, which is 5.
        /// </summary>
        NACL_PORT = 16,
    }
}
