/*
 * The values of the firewall policy model. Behaviors and port types are written to XML through
 * CONST's tag tables; FWAclBehavior and FWAddressType are cast to and from the numbers of FWAcl's
 * tag tables; FWSettingName values are FWSetting's SV_ numbers. Some values are spelled two
 * ways by the callers: the second spelling names the same value.
 */
namespace DALTALIX.Op.Firewall
{
    public enum FWBehavior
    {
        none = 0,
        inherit = 1,
        closed = 2,
        open = 3,
        stateful = 4,
        /// <summary>A rule that lets the traffic through: open.</summary>
        allow = open
    }

    public enum FWPortType
    {
        none = 0,
        ether = 1,
        ip = 2,
        tcp = 3,
        udp = 4
    }

    public enum FWAclBehavior
    {
        notset = 0,
        trusted = 1,
        nottrusted = 2,
        portDefined = 3,
        portdefined = portDefined,
        /// <summary>Address blocked whatever the ports say: not trusted.</summary>
        blocked = nottrusted,
        /// <summary>Address passed on to the port rules: port defined.</summary>
        portPassthrough = portDefined
    }

    public enum FWAddressType
    {
        notset = 0,
        ip = 1,
        mac = 2,
        macro = 3,
        dns = 4,
        subnet = 5,
        ipmac = 6,
        dnsmac = 7,
        zgroup = 8
    }

    public enum FWSettingAccess
    {
        NotSet = 0,
        Inherit = 1,
        Allow = 2,
        Block = 3,
        Ignore = 4,

        notset = NotSet,
        none = NotSet,
        inherit = Inherit,
        allow = Allow,
        block = Block,
        ignore = Ignore
    }

    /// <summary>
    /// The firewall settings by their FWSetting.SV_ number.
    /// </summary>
    public enum FWSettingName
    {
        None = 0, // FWSetting.SV_UNKNOWN
        DHCP = 1, // FWSetting.SV_ACL_DHCP
        DNS = 2, // FWSetting.SV_ACL_DNS
        Gateway = 3, // FWSetting.SV_ACL_GATEWAY
        PreferredServer = 4, // FWSetting.SV_ACL_ZENWORKS
        EAP = 5, // FWSetting.SV_8021x
        ARP = 6, // FWSetting.SV_ARP
        ICMP = 7, // FWSetting.SV_ICMP
        AllowEthernetMulticast = 8, // FWSetting.SV_MSG_BIT_ETHERNET_MULTICAST
        AllowIPMulticast = 9, // FWSetting.SV_MSG_BIT_IP_MULTICAST
        AllowIPSubnetBroadcast = 10, // FWSetting.SV_MSG_BIT_IP_SUBNET_BROADCAST
        AllowLLC = 11, // FWSetting.SV_MSG_BIT_LLC
        AllowSNAP = 12, // FWSetting.SV_MSG_BIT_SNAP
        AllowARP = 13, // FWSetting.SV_MSG_BIT_ARP
        AllowICMP = 14, // FWSetting.SV_MSG_BIT_ICMP
        Allow8021x = 15 // FWSetting.SV_MSG_BIT_8021x
    }

    /// <summary>
    /// Log categories of the firewall policy code, as the log categories they stand for.
    /// </summary>
    public static class LOGCAT
    {
        public const DALTALIX.Log.LogCat IOIPFW = DALTALIX.Log.LogCat.Firewall;
        public const DALTALIX.Log.LogCat NETFW = DALTALIX.Log.LogCat.Firewall;
        public const DALTALIX.Log.LogCat POLICYFW = DALTALIX.Log.LogCat.Firewall;
        public const DALTALIX.Log.LogCat PORTFW = DALTALIX.Log.LogCat.Firewall;
    }
}

namespace DALTALIX.Ops
{
    /// <summary>
    /// Assert categories of the firewall port code.
    /// </summary>
    public static class SO
    {
        public const DALTALIX.Log.LogCat FIREWALL = DALTALIX.Log.LogCat.Firewall;
    }
}
