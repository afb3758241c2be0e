/*
 * Gathers the numeric codes this client and the filtering driver must agree on, with tables that
 * pair each code with a label. Bit-flag families are built to be ORed into one word and tested
 * with &. Identifier families are grouped by their high digits and keep a fixed layout within each
 * block. The five lookup methods each pass a code to TagList.Find or TagRangeList.Find over one
 * table and replace a null result with fallback text. The only state is MSG_CTL_FLAGS and the
 * shared table arrays, so no call order or setup is required.
 */
using System;

namespace DALTALIX.DriverIO.Firewall
{
    /// <summary>
    /// Static holder only: every member is reached as CONST.Name, and each table array is a single
    /// instance shared by all callers for the life of the process.
    /// </summary>
    public static class CONST
    {
        /// <summary>
        /// Members have no initializers, so each takes its position as its value, from Unspecified
        /// = 0 to Max = 20. NDISPhysicalMediumTagList repeats those numbers as literals. Inserting
        /// or reordering a member here shifts every later value and makes that table label mediums
        /// wrongly unless it is edited in step.
        /// </summary>
        public enum NDIS_PHYSICAL_MEDIUM
        {
            Unspecified,               // Unspecified medium.
            WirelessLan,               // Wireless LAN medium.
            CableModem,                // Cable modem medium.
            PhoneLine,                 // Phone line medium.
            PowerLine,                 // Power line medium.
            MediumDSL,                 // DSL medium. (Includes ADSL and UADSL (G.Lite).)
            FibreChannel,              // Fibre Channel medium.
            IEEE1394,                  // IEEE 1394 high performance serial bus medium.
            WirelessWan,               // Any type of WWAN medium
            Native802_11,              // Wireless medium that uses the native 802.11 wireless media type defined in Ndis80211Radio.h.
            Bluetooth,                 // Bluetooth network
            Infiniband,                // Infiniband
            WiMax,                     // Broadband Wireless Access (BWA) networks, such as Mobile Broadband Wireless Access (MBWA)
            UWB,                       // Ultra Wideband
            Medium802_3,               // Ethernet
            Medium802_5,               // Token Ring
            Irda,                      // Irda
            WiredWAN,                  // Any kind of WAN which is connected via Ethernet or PPPoE
            WiredCoWan,                // WAN which is connected via ATM
            Other,                     // Unknown medium.
            /// <summary>
            /// Max is 20 here and still has a label in NDISPhysicalMediumTagList, so a loop running
            /// from 0 while below Max covers Unspecified through Other and skips Max itself.
            /// </summary>
            Max                        // Not a valid medium, used for iteration only.
        }

        /// <summary>
        /// Members are cast to int to form keys in NDISMediaStateTagList, so any change to a value
        /// here changes which label that table returns for it.
        /// </summary>
        public enum NDIS_MEDIA_STATE
        {
            Unknown,                   // Status unknown
            Connected = 1,             // Medium is available.
            Disconnected = 2,          // Medium is not available.
        }


        /// <summary>
        /// Maps filter-state words 0x2001 to 0x2005 to labels. None of the lookup methods below
        /// reads this table. readonly only stops the field from being pointed at another array; its
        /// slots can still be replaced, and any write would change the labels every caller sees.
        /// FIREWALL_STATE_ALL_OPEN, 0x00012001, is 0x00010000 plus this table's 0x2001 "All Open"
        /// code.
        /// </summary>
        public static readonly TagList[] FilterStateList = new TagList[]
        {
            new TagList(0x2001,"All Open"),
            new TagList(0x2003,"All Closed"),
            new TagList(0x2002,"Stateful"),
            new TagList(0x2004,"Port Controlled Open"),
            new TagList(0x2005,"Port Controlled Closed") 
        };

        /// <summary>
        /// Unlike the const fields around it, this is a writable static, so it is read at run time
        /// and any assignment is seen by all code in the process. Callers in other assemblies also
        /// read its current value rather than a copy fixed when they were built.
        /// </summary>
        static public uint MSG_CTL_FLAGS = 436;


        // some usefull defs
        #region All External Definitions
        // NDIS Versions
        public const int NDIS_51       = 0x05010000;  // Windows XP
        /// <summary>
        /// The major version sits in the top byte and the minor in the next one (5.1 becomes 0x0501
        /// in the high half, 6.0 becomes 0x0600). Plain integer comparison therefore orders
        /// versions, for example NDIS_60 &gt; NDIS_51, and a check such as version &gt;= NDIS_60
        /// selects the newer behaviour.
        /// </summary>
        public const int NDIS_60       = 0x06000000;  // Windows Vista, Windows server 2008, Win7, Win8

        // Messages
        public static class VERSION
        {
            /// <summary>
            /// Base of a version family. The members below it are offsets added to this base, so
            /// changing it moves every derived value with it.
            /// </summary>
            public const uint VER_FAMILY_4              = 0x00004000; 
            /// <summary>
            /// 0x00004000 + 263 (0x107) gives 0x00004107.
            /// </summary>
            public const uint VER_PERMANENT_ADDRESS     = VER_FAMILY_4 + 263;
            /// <summary>
            /// 0x00004000 + 264 (0x108) gives 0x00004108, one above VER_PERMANENT_ADDRESS.
            /// </summary>
            public const uint VER_ADAPTER_INFO_STATISTICS = VER_FAMILY_4 + 264;
            /// <summary>
            /// This line and the next two all evaluate to 0x170208 + 3 = 0x0017020B. Because they
            /// are equal, a comparison against any one of them gives the same answer.
            /// </summary>
            public const uint VER_FIX_IP_ADDRESS_RANGE  = 0x170208 + 3;
            public const uint VER_IP_ACTIVITY_WITH_RANGES = 0x170208 + 3;
            public const uint VER_CURRENT               = 0x170208 + 3;
        }


        // some constants
        public const int MAX_DEVICE_NAME    = 256;
        /// <summary>
        /// IPV4ADDRLEN and IPADDRLEN are both 4, so buffers sized with either name hold one IPv4
        /// address of four octets.
        /// </summary>
        public const int IPV4ADDRLEN        = 4;  // 4 bytes in a ipv4 address
        public const int IPADDRLEN          = 4;  // 4 bytes in address ipv4
        /// <summary>
        /// An IPv6 address is 128 bits, which is 16 bytes, four times the IPv4 size above.
        /// </summary>
        public const int IPV6ADDRLEN        = 16; // 16 bytes in address ipv6
        /// <summary>
        /// A MAC address is six octets, for example six bytes shown as 00-11-22-33-44-55.
        /// </summary>
        public const int MACADDRLEN         = 6;
        /// <summary>
        /// The 802.11 standard limits an SSID to 32 octets, so a buffer of this size holds the
        /// longest network name.
        /// </summary>
        public const int NDIS_802_11_LENGTH_SSID = 32;

        // adapter state flags 
        public const uint ALLOW_ARPS            = 0x00000001;
        /// <summary>
        /// Each adapter-state value is a distinct single bit, so they combine with | and are tested
        /// with &amp;. For example, ALLOW_ARPS | ALLOW_ICMP | ALLOW_IP_MULTICAST gives 0x13, and
        /// (0x13 &amp; ALLOW_ICMP) != 0 is true. Bit 0x40 is not assigned among these flags.
        /// </summary>
        public const uint ALLOW_ICMP            = 0x00000002;                   
        public const uint ALLOW_ETHERNET_MULTICAST = 0x00000004;
        public const uint ALLOW_8021X           = 0x00000008;
        public const uint ALLOW_IP_MULTICAST    = 0x00000010;
        public const uint ALLOW_IP_SUBNET_BRDCAST = 0x00000020;  
        public const uint ALLOW_SNAP            = 0x00000080;
        public const uint ALLOW_LLC             = 0x00000100;

        /// <summary>
        /// Shares the same flag word as the ALLOW bits, at 0x200. Unlike them, setting this bit is
        /// named to block a mode rather than permit one.
        /// </summary>
        public const uint DISALLOW_ADHOC        = 0x00000200;  // disallow adhoc

        // tyes used in our structures ACL, filters
        //
        public const ushort ETHERTYPE           = 0x8001;
        /// <summary>
        /// Follows ETHERTYPE (0x8001) in the same 0x800x space. 0x8001 also reappears as the
        /// "EtherType" key in ProtocolTagList, while 0x8002 has no label there.
        /// </summary>
        public const ushort ACLTYPE             = 0x8002;

        /// <summary>
        /// These are the IP protocol numbers 17 and 6, the same values as IP_TYPE_UDP and
        /// IP_TYPE_TCP below, stored as ushort rather than byte. They also key "UDP" and "TCP" in
        /// ProtocolTagList and IPProtocolList.
        /// </summary>
        public const ushort UDP                 = 17;
        public const ushort TCP                 = 6;
        /// <summary>
        /// The port-state values are single bits that line up with PortStateTagList keys: 0x02 Send
        /// Notify, 0x04 Recv Notify, 0x08 Open and 0x10 Closed. A combined word such as 0x02 | 0x04
        /// = 0x06 matches no single key, so it has to be split bit by bit before it is labelled.
        /// </summary>
        public const ushort NACL_STATE_SEND_NOTIFY = 0x0002;
        public const ushort NACL_STATE_RECV_NOTIFY = 0x0004;
        public const ushort ACL_STATE_OPEN      = 0x0008;
        public const ushort NACL_STATE_CLOSED   = 0x0010;

        // event Ids
        public const uint EVENT_PORTACTIVITY            = 0x3001;
        /// <summary>
        /// Event identifiers run from 0x3001 to 0x3008 and then from 0x3011 to 0x301B, leaving
        /// 0x3009 to 0x3010 unassigned. Each one has a label in EventTags, so a new event needs an
        /// entry there too.
        /// </summary>
        public const uint EVENT_SENDING                 = 0x3002;
        public const uint EVENT_ADD_ADAPTER             = 0x3003;
        public const uint EVENT_DELETE_ADAPTER          = 0x3004;
        public const uint EVENT_CONNECT                 = 0x3005;
        public const uint EVENT_DISCONNECT              = 0x3006;
        public const uint EVENT_MODEM_DISCONNECT        = 0x3007;
        public const uint EVENT_MODEM_CONNECT           = 0x3008;
        /// <summary>
        /// The second block of event identifiers starts at 0x3011. Its entries in EventTags all
        /// carry the "WiFi:" prefix.
        /// </summary>
        public const uint EVENT_INVALID_KEY             = 0x3011;
        public const uint EVENT_ALLOWED_ADHOC_MODE      = 0x3012;
        public const uint EVENT_BLOCKED_ADHOC_MODE      = 0x3013;
        public const uint EVENT_BLOCKED_AP_SSID         = 0x3014;
        public const uint EVENT_ALLOWED_AP_SSID         = 0x3015;
        public const uint EVENT_BLOCKED_ADHOC_SSID      = 0x3016;
        public const uint EVENT_ALLOWED_ADHOC_SSID      = 0x3017;
        public const uint EVENT_NEW_UNFILTERED_LIST     = 0x3018;
        public const uint EVENT_ALLOWED_CONNECT_REQUEST = 0x3019;
        public const uint EVENT_BLOCKED_CONNECT_REQUEST = 0x301A; 
        public const uint EVENT_CHECK_CONNECTION_INFO   = 0x301B; 

        //   Reasons
        public const uint REASON_NONE       = 0x4000;
        /// <summary>
        /// Reason identifiers sit in the 0x4000 block and are labelled through ReasonTags.
        /// FillInReason does not use them; it looks up ReasonList, which is keyed by the PROCESS_
        /// codes further down.
        /// </summary>
        public const uint REASON_FW_CLOSED  = 0x4001;
        public const uint REASON_ACL        = 0x4002;
        public const uint REASON_STATEFUL   = 0x4003;
        public const uint REASON_CLOSED     = 0x4004;
        public const uint REASON_CONNECT    = 0x4005;
        public const uint REASON_DISCONNECT = 0x4006;
        public const uint REASON_HW_NO_POWER= 0x4007;
        public const uint REASON_HW_POWER   = 0x4008;
        public const uint REASON_SW_NO_POWER= 0x4009;
        public const uint REASON_SW_POWER   = 0x400a;
        /// <summary>
        /// After REASON_SW_POWER (0x400a), numbering resumes at 0x4010, so 0x400b to 0x400f are
        /// unassigned.
        /// </summary>
        public const uint REASON_MIN_SECURITY       = 0x4010;
        public const uint REASON_AP_FILTER_ALLOW_ALL= 0x4011;
        public const uint REASON_AP_FILTER_ALLOW_NONE = 0x4012;
        public const uint REASON_AP_FILTER_WHITELIST= 0x4013;
        public const uint REASON_AP_FILTER_BLACKLIST= 0x4014;
        public const uint REASON_DISALLOW_ADHOC     = 0x4015;
        public const uint REASON_DISALLOW_CONNECT   = 0x4016;

        // ioctl MessageBufferResetState flags
        public const uint RESET_ACL         = 0x00000001;
        /// <summary>
        /// The reset flags are single bits meant to be ORed into one request. RESET_ALL is its own
        /// bit, 0x40, not the union of the bits before it. ORing RESET_ACL through RESET_ALL_PORTS
        /// gives 0x3F, a different value.
        /// </summary>
        public const uint RESET_ETHERTYPE   = 0x00000002;
        public const uint RESET_IP          = 0x00000004;
        public const uint RESET_TCP         = 0x00000008;
        public const uint RESET_UDP         = 0x00000010;
        public const uint RESET_ALL_PORTS   = 0x00000020;
        public const uint RESET_ALL         = 0x00000040;
        /// <summary>
        /// RESET_SESSIONS is the next bit, 0x80, so it is not part of 0x3F and is not equal to
        /// RESET_ALL.
        /// </summary>
        public const uint RESET_SESSIONS    = 0x00000080;
        /// <summary>
        /// Zero sets no bit at all. Sending it asks for nothing to be reported, and any &amp; test
        /// against it is always false.
        /// </summary>
        public const uint REPORTING_OFF     = 0x00000000;

        // MessageBufferMessageCtl
        public const uint REPORT_BLOCKED_PACKET         = 0x00000001;
        /// <summary>
        /// The reporting flags combine with |. For example, REPORT_BLOCKED_PACKET |
        /// REPORT_ALLOWED_PACKET gives 0x5, which requests both blocked and allowed packets without
        /// IP address activity.
        /// </summary>
        public const uint REPORT_IP_ADDRESS_ACTIVITY    = 0x00000002;
        public const uint REPORT_ALLOWED_PACKET         = 0x00000004;

        // groups
        public const uint NO_USER_GROUP         = 0x00000000;
        /// <summary>
        /// DRIVER_GROUP and NO_USER_GROUP are both 0, so a value of 0 cannot tell them apart. The
        /// other group values step by 0x100 and leave the low byte at zero.
        /// </summary>
        public const uint DRIVER_GROUP          = 0x00000000;
        public const uint DRIVER_TEST_GROUP     = 0x00000100;
        public const uint ZESM_CLIENT_POLICY_GROUP     = 0x00000200;
        public const uint ZESM_CLIENT_INTERNAL_GROUP   = 0x00000300;
        /// <summary>
        /// 0x304 sets a low byte of 4 on top of 0x300. Masking it with ALL_GROUPS gives 0x300, the
        /// same as ZESM_CLIENT_INTERNAL_GROUP, and masking it with ALL_TAGS gives 0x04.
        /// </summary>
        public const uint ZESM_CLIENT_VPN       = 0x00000304;
        public const uint ZESM_ZID_GROUP        = 0x00000400;
        /// <summary>
        /// A mask of every bit above the low byte. value &amp; ALL_GROUPS keeps only the group
        /// part; for example, 0x0000020A &amp; 0xFFFFFF00 gives 0x200.
        /// </summary>
        public const uint ALL_GROUPS            = 0xffffff00;

        // tags
        public const uint NO_USER_TAG           = 0x00000000;
        /// <summary>
        /// ALL_TAGS covers exactly the low byte that ALL_GROUPS leaves out. Together the two masks
        /// cover all 32 bits, so any word splits into a group part and an 8-bit tag. For example,
        /// 0x20A splits into group 0x200 and tag 0x0A.
        /// </summary>
        public const uint ALL_TAGS              = 0x000000FF;

        // Network Mask defined constants

            // Message type, notifcation is about why we got this message, what did we do with it
            public const int  PROCESS_MSG_NACL                          = 0x00000001;
            /// <summary>
            /// The low byte of each processing code is laid out as two hex digits. The high digit
            /// names the traffic family: 0 for IPv4 messages, 1 for ARP, 2 for ICMP, 3 for 802.1X,
            /// 4 for SNAP, 5 for LLC, 6 for IPv6 and 7 for IPv6 ICMP. The low digit names the case,
            /// so the same case keeps the same low digit across families, for example 3 for
            /// default-closed.
            /// </summary>
            public const int  PROCESS_MSG_PORT_STATE_CLOSED             = 0x00000002;
            public const int  PROCESS_MSG_FIREWALL_DEFAULT_CLOSED       = 0x00000003;
            public const int  PROCESS_MSG_XMIT_UNKNOWN_TYPE             = 0x00000004;
            public const int  PROCESS_MSG_RECV_UNKNOWN_TYPE             = 0x00000005;
            public const int  PROCESS_MSG_MULTICAST_SESSION_CREATE_ERROR= 0x00000006;
            public const int  PROCESS_MSG_RECV_NO_MULTICAST_SESSION     = 0x00000007;
            public const int  PROCESS_MSG_STATEFUL_SESSION_CREATE_ERROR = 0x00000008;
            public const int  PROCESS_MSG_RECV_NO_SESSION_FOUND         = 0x00000009;
            public const int  PROCESS_IPV4_DISABLED                     = 0x0000000A;
            public const int  PROCESS_MSG_SPARE_B                       = 0x0000000B;
            public const int  PROCESS_MSG_SPARE_C                       = 0x0000000C;
            public const int  PROCESS_MSG_SPARE_D                       = 0x0000000D;
            public const int  PROCESS_MSG_SPARE_E                       = 0x0000000E;
            /// <summary>
            /// Each family keeps its last slot, with low digit F, as a named spare. ReasonList
            /// gives every spare a label, so these values still display as text.
            /// </summary>
            public const int  PROCESS_MSG_SPARE_F                       = 0x0000000F;

            /// <summary>
            /// ARP codes use the 0x1_ row. There is no 0x12, the slot that the "port state closed"
            /// case takes in other families.
            /// </summary>
            public const int  PROCESS_ARP_NACL                          = 0x00000011;
            public const int  PROCESS_ARP_FIREWALL_DEFAULT_CLOSED       = 0x00000013;
            public const int  PROCESS_ARP_RECV                          = 0x00000014;
            public const int  PROCESS_ARP_XMIT                          = 0x00000015;
            public const int  PROCESS_ARP_SPARE_F                       = 0x0000001f;

            /// <summary>
            /// ICMP codes use the 0x2_ row. They follow the IPv4 layout: 1 for NACL, 2 for port
            /// closed, 3 for default closed.
            /// </summary>
            public const int  PROCESS_ICMP_NACL                         = 0x00000021;
            public const int  PROCESS_ICMP_PORT_STATE_CLOSED            = 0x00000022;
            public const int  PROCESS_ICMP_FIREWALL_DEFAULT_CLOSED      = 0x00000023;
            public const int  PROCESS_ICMP_RECV                         = 0x00000024;
            public const int  PROCESS_ICMP_SPARE_F                      = 0x0000002F;

            /// <summary>
            /// 802.1X codes use the 0x3_ row. Low digit 4 here names a function default rather than
            /// a receive case.
            /// </summary>
            public const int  PROCESS_8021X_NACL                        = 0x00000031;
            public const int  PROCESS_8021X_FIREWALL_DEFAULT_CLOSED     = 0x00000033;
            public const int  PROCESS_8021X_FUNCTION_DEFAULT            = 0x00000034;
            public const int  PROCESS_8021X_SPARE_F                     = 0x0000003f;

            /// <summary>
            /// SNAP codes use the 0x4_ row and start at 3, default closed. Slots 0 to 2 are not
            /// used.
            /// </summary>
            public const int  PROCESS_SNAP_FIREWALL_DEFAULT_CLOSED      = 0x00000043;
            public const int  PROCESS_SNAP_NO_VENDER_ID                 = 0x00000044;
            public const int  PROCESS_SNAP_LLC_FUNCTION_DEFAULT         = 0x00000045;
            public const int  PROCESS_SNAP_SPARE_F                      = 0x0000004f;

            /// <summary>
            /// LLC codes use the 0x5_ row and have only the default-closed and no-allow cases, plus
            /// the spare.
            /// </summary>
            public const int  PROCESS_LLC_FIREWALL_DEFAULT_CLOSED       = 0x00000053;
            public const int  PROCESS_LLC_NO_ALLOW_LLC                  = 0x00000054;
            public const int  PROCESS_LLC_SPARE_F                       = 0x0000005F;

            /// <summary>
            /// IPv6 codes use the 0x6_ row. Their low digits match the IPv4 block, so 0x62 to 0x6A
            /// pair with 0x02 to 0x0A.
            /// </summary>
            public const int  PROCESS_IPV6_PORT_STATE_CLOSED            = 0x00000062;
            public const int  PROCESS_IPV6_FIREWALL_DEFAULT_CLOSED      = 0x00000063;
            public const int  PROCESS_IPV6_XMIT_UNKNOWN_TYPE            = 0x00000064;
            public const int  PROCESS_IPV6_RECV_UNKNOWN_TYPE            = 0x00000065;
            public const int  PROCESS_IPV6_MULTICAST_SESSION_CREATE_ERROR = 0x00000066;
            public const int  PROCESS_IPV6_RECV_NO_MULTICAST_SESSION    = 0x00000067;
            public const int  PROCESS_IPV6_STATEFUL_SESSION_CREATE_ERROR = 0x00000068;
            public const int  PROCESS_IPV6_RECV_NO_SESSION_FOUND        = 0x00000069;
            public const int  PROCESS_IPV6_DISABLED                     = 0x0000006A;
            public const int  PROCESS_IPV6_SPARE_F                      = 0x0000006f;

            /// <summary>
            /// IPv6 ICMP codes use the 0x7_ row, where low digit 1 names a non-ICMP receive rather
            /// than NACL.
            /// </summary>
            public const int  PROCESS_IPV6ICMP_RECV_NOT_ICMP            = 0x00000071;
            public const int  PROCESS_IPV6ICMP_FIREWALL_DEFAULT_CLOSED  = 0x00000073;
            public const int  PROCESS_IPV6ICMP_RECV                     = 0x00000074;
            public const int  PROCESS_IPV6ICMP_SPARE_F                  = 0x0000007F;


            // message
            public const int PROCESS_MSG_ACL                            = 0x00010001;
            /// <summary>
            /// This second block adds 0x00010000 to the same low-byte layout. Each code can be
            /// paired with its counterpart above: for example, PROCESS_MSG_FIREWALL_DEFAULT_OPEN
            /// (0x00010003) pairs with PROCESS_MSG_FIREWALL_DEFAULT_CLOSED (0x00000003), and
            /// PROCESS_ICMP_ACL (0x00010021) pairs with PROCESS_ICMP_NACL (0x00000021).
            /// </summary>
            public const int PROCESS_MSG_PORT_STATE_OPEN                = 0x00010002;
            public const int PROCESS_MSG_FIREWALL_DEFAULT_OPEN          = 0x00010003;
            public const int PROCESS_MSG_MULTICAST_ALLOWED              = 0x00010005;
            public const int PROCESS_MSG_MULTICAST_SESSION_CREATED      = 0x00010006;
            public const int PROCESS_MSG_MULTICAST_SESSION_FOUND        = 0x00010007;
            public const int PROCESS_MSG_STATEFUL_SESSION_CREATED       = 0x00010008;
            public const int PROCESS_MSG_STATEFUL_SESSION_FOUND         = 0x00010009;
            public const int PROCESS_MSG_SPECIAL_MULTICAST_SESSION_FOUND= 0x0001000A;
            /// <summary>
            /// Low digit 0 within a family appears only in this second block, as in 0x00010010 for
            /// ARP and 0x00010020 for ICMP.
            /// </summary>
            public const int PROCESS_ARP_ALLOW                          = 0x00010010;
            public const int PROCESS_ARP_ACL                            = 0x00010011;
            public const int PROCESS_ARP_FIREWALL_DEFAULT_OPEN          = 0x00010013;
            public const int PROCESS_ARP_RECV_RESPONCE                  = 0x00010014;
            public const int PROCESS_ARP_XMIT_REQUEST                   = 0x00010015;
            public const int PROCESS_ICMP_ALLOWED                       = 0x00010020;
            public const int PROCESS_ICMP_ACL                           = 0x00010021;
            public const int PROCESS_ICMP_PORT_STATE_OPEN               = 0x00010022;
            public const int PROCESS_ICMP_FIREWALL_DEFAULT_OPEN         = 0x00010023;
            public const int PROCESS_ICMP_RECV_NOT_REQUEST              = 0x00010024;
            public const int PROCESS_ICMP_XMIT                          = 0x00010025;
            public const int PROCESS_8021X_ALLOWED                      = 0x00010030;
            public const int PROCESS_8021X_ACL                          = 0x00010031;
            public const int PROCESS_8021X_PORT_STATE_OPEN              = 0x00010032;
            public const int PROCESS_8021X_FIREWALL_DEFAULT_OPEN        = 0x00010033;
            public const int PROCESS_SNAP_ALLOWED                       = 0x00010040;
            public const int PROCESS_SNAP_FIREWALL_DEFAULT_OPEN         = 0x00010043;
            public const int PROCESS_SNAP_VENDER_ID                     = 0x00010044;
            public const int PROCESS_LLC_ALLOWED                        = 0x00010050;
            public const int PROCESS_LLC_FIREWALL_DEFAULT_OPEN          = 0x00010053;
            public const int PROCESS_IPV6_PORT_STATE_OPEN               = 0x00010062;
            public const int PROCESS_IPV6_FIREWALL_DEFAULT_OPEN         = 0x00010063;
            public const int PROCESS_IPV6_MULTICAST_ALLOWED             = 0x00010065;
            public const int PROCESS_IPV6_MULTICAST_SESSION_CREATED     = 0x00010066;
            public const int PROCESS_IPV6_MULTICAST_SESSION_FOUND       = 0x00010067;
            public const int PROCESS_IPV6_STATEFUL_SESSION_CREATED      = 0x00010068;
            public const int PROCESS_IPV6_STATEFUL_SESSION_FOUND        = 0x00010069;
            public const int PROCESS_IPV6ICMP_FIREWALL_DEFAULT_OPEN     = 0x00010073;
            public const int PROCESS_IPV6ICMP_RECV_NOT_REQUEST          = 0x00010074;
            public const int PROCESS_IPV6ICMP_XMIT                      = 0x00010075;

            // firewall full state word
            public const int FIREWALL_STATE_ALL_OPEN                    = 0x00012001;

            // Ether types
            public const ushort ETHER_TYPE_START        = 1500;
            /// <summary>
            /// ETHER_TYPE_START is 1500, which is 0x05DC, the upper bound of the first
            /// EtherTypeList range. Under IEEE 802.3, a type or length field at or below 1500 gives
            /// a frame length, and values above it name a protocol. The constants here match the
            /// single-code entries IPv4, ARP, IPv6 and 802.1x in EtherTypeList.
            /// </summary>
            public const ushort ETHER_TYPE_ARP          = 0x0806;
            public const ushort ETHER_TYPE_IPv4         = 0x0800;
            public const ushort ETHER_TYPE_IPv6         = 0x86DD;
            // The IP EtherTypes as the packet report code names them
            public const ushort FW_TPROTOCOL_IPV4       = ETHER_TYPE_IPv4;
            public const ushort FW_TPROTOCOL_IPV6       = ETHER_TYPE_IPv6;
            /// <summary>
            /// 0x888E is the IEEE 802.1X port-authentication EtherType, matching the "802.1x" entry
            /// in EtherTypeList.
            /// </summary>
            public const ushort ETHER_TYPE_8021x        = 0x888E;

            /// <summary>
            /// These are the IP header protocol numbers, stored as byte because that header field
            /// is one octet. They equal the keys 1, 6 and 17 in IPProtocolList.
            /// </summary>
            public const byte IP_TYPE_ICMP              = 1;
            public const byte IP_TYPE_TCP               = 6;
            public const byte IP_TYPE_UDP               = 17;

        #endregion


        #region Get Protocol Name and Reason
        /// <summary>
        /// Looks up a PROCESS_ code in ReasonList, not in ReasonTags. If Find returns null, the
        /// text "Unknown Reason" is returned instead. For example, 0x00010003 gives "Firewall
        /// open", and 0x00000002 gives "Port State Closed".
        /// </summary>
        public static string FillInReason(int reason)
        {
            return TagList.Find(ReasonList, reason) ?? "Unknown Reason";
        }
        /// <summary>
        /// Searches the EtherTypeList ranges with the whole int value. If Find returns null, the
        /// text "Unassigned" is returned. For example, 0x0806 gives "ARP". 0x9999 falls outside
        /// every range, so it gives "Unassigned" as long as Find returns null for it.
        /// </summary>
        public static string FillInEtherType(int etherType)
        {
            return TagRangeList.Find(EtherTypeList, etherType) ?? "Unassigned";
        }
        /// <summary>
        /// Same search as FillInEtherType, but an unmatched value gives string.Empty instead of
        /// placeholder text. A caller can test the result with string.IsNullOrEmpty to choose its
        /// own wording.
        /// </summary>
        public static string GetEtherTypeName(int etherType)
        {
            return TagRangeList.Find(EtherTypeList, etherType) ?? string.Empty;
        }
        /// <summary>
        /// Looks up an IP protocol number in IPProtocolList. If Find returns null, the text
        /// "Unassigned" is returned. For example, 6 gives "TCP". 200 has no entry, since the table
        /// jumps from 137 to 253, so it gives "Unassigned".
        /// </summary>
        public static string FillInIPProtocol(int ipProtocol)
        {
            return TagList.Find(IPProtocolList, ipProtocol) ?? "Unassigned";
        }
        /// <summary>
        /// Same lookup as FillInIPProtocol, but a null from Find becomes string.Empty, which leaves
        /// the fallback text to the caller.
        /// </summary>
        public static string GetIPProtocolName(int ipProtocol)
        {
            return TagList.Find(IPProtocolList, ipProtocol) ?? string.Empty;
        }
        #endregion

        #region Tag Lists
        /// <summary>
        /// The keys come from different number spaces: 0x8001 is ETHERTYPE, 17 and 6 are IP
        /// protocol numbers, and 0x0800 and 0x86DD are EtherTypes. They do not collide, so each
        /// value still maps to one label.
        /// </summary>
        public static readonly TagList[] ProtocolTagList = new TagList[]
        {
            new TagList(0x8001,"EtherType"),
            new TagList(UDP,"UDP"),
            new TagList(TCP,"TCP"),
            new TagList(ETHER_TYPE_IPv4,"IPv4"),
            new TagList(ETHER_TYPE_IPv6,"IPv6")
        };


        /// <summary>
        /// The keys are the single port-state bits, with 0 labelled "Not Found". The entries 0x02,
        /// 0x04, 0x08 and 0x10 equal NACL_STATE_SEND_NOTIFY, NACL_STATE_RECV_NOTIFY, ACL_STATE_OPEN
        /// and NACL_STATE_CLOSED. A word with more than one bit set needs to be tested bit by bit
        /// against these keys.
        /// </summary>
        public static readonly TagList[] PortStateTagList = new TagList[]
        {
            new TagList(0x00,"Not Found"),
            new TagList(0x01,"Stateful"),
            new TagList(0x02,"Send Notify"),
            new TagList(0x04,"Recv Notify"),
            new TagList(0x08,"Open"),
            new TagList(0x10,"Closed"),
            new TagList(0x20,"LSP Open")
        };

        /// <summary>
        /// Each uint event constant is cast to int for use as a key. All values are below 0x8000,
        /// so the casts are checked at compile time and stay positive. A new EVENT_ constant needs
        /// its own line here to get a label.
        /// </summary>
        public static readonly TagList[] EventTags = new TagList[]
        {
            new TagList((int)EVENT_PORTACTIVITY, "PortActivity"),
            new TagList((int)EVENT_SENDING, "Sending"),
            new TagList((int)EVENT_ADD_ADAPTER, "Adapter Add"),
            new TagList((int)EVENT_DELETE_ADAPTER, "Adapter Delete"),
            new TagList((int)EVENT_CONNECT, "Connect"),
            new TagList((int)EVENT_DISCONNECT, "Disconnect"),
            new TagList((int)EVENT_MODEM_DISCONNECT, "Modem: Disconnect"),
            new TagList((int)EVENT_MODEM_CONNECT,"Modem: Connect"),
            new TagList((int)EVENT_INVALID_KEY, "WiFi: Invalid Key"),
            new TagList((int)EVENT_ALLOWED_ADHOC_MODE, "WiFi: Allow Adhoc"),
            new TagList((int)EVENT_BLOCKED_ADHOC_MODE, "WiFi: Block Adhoc"),
            new TagList((int)EVENT_BLOCKED_AP_SSID, "WiFi: Block SSID"),
            new TagList((int)EVENT_ALLOWED_AP_SSID, "WiFi: Allow SSID"),
            new TagList((int)EVENT_BLOCKED_ADHOC_SSID, "WiFi: Block Adhoc SSID"),
            new TagList((int)EVENT_ALLOWED_ADHOC_SSID, "WiFi: Allow Adhoc SSID"),
            new TagList((int)EVENT_NEW_UNFILTERED_LIST, "WiFi: New List"),
            new TagList((int)EVENT_ALLOWED_CONNECT_REQUEST, "WiFi: Allowed Connect"),
            new TagList((int)EVENT_BLOCKED_CONNECT_REQUEST, "WiFi: Blocked Connect"),
            new TagList((int)EVENT_CHECK_CONNECTION_INFO, "WiFi: Connection Change")
        };

        /// <summary>
        /// Labels the REASON_ codes from 0x4000 to 0x4016. These are a different set from the
        /// PROCESS_ outcome codes in ReasonList, which FillInReason uses.
        /// </summary>
        public static readonly TagList[] ReasonTags = new TagList[]
        {
            new TagList((int)REASON_NONE, "none"),
            new TagList((int)REASON_FW_CLOSED, "Firewall Closed"),
            new TagList((int)REASON_ACL, "ACL"),
            new TagList((int)REASON_STATEFUL, "Stateful"),
            new TagList((int)REASON_CLOSED, "Closed"),
            new TagList((int)REASON_CONNECT, "Connect"),
            new TagList((int)REASON_DISCONNECT, "Disconnect"),
            new TagList((int)REASON_HW_NO_POWER, "Hardware: No Power"),
            new TagList((int)REASON_HW_POWER, "Hardware: Power"),
            new TagList((int)REASON_SW_NO_POWER, "Software: No Power"),
            new TagList((int)REASON_SW_POWER, "Software Power"),
            new TagList((int)REASON_MIN_SECURITY, "Minimum Security"),
            new TagList((int)REASON_AP_FILTER_ALLOW_ALL, "AP: Filter Open"),
            new TagList((int)REASON_AP_FILTER_ALLOW_NONE, "AP: Filter Closed"),
            new TagList((int)REASON_AP_FILTER_WHITELIST, "AP: Filter White list"),
            new TagList((int)REASON_AP_FILTER_BLACKLIST, "AP: Filter Black list"),
            new TagList((int)REASON_DISALLOW_ADHOC, "AP: Disallow Adhoc"),
            new TagList((int)REASON_DISALLOW_CONNECT, "AP: Disallow Connect"),
        };

        /// <summary>
        /// The literal keys 0 to 20 mirror the implicit values of the NDIS_PHYSICAL_MEDIUM members
        /// in the same order. The labels repeat the member names, so both lists must change
        /// together.
        /// </summary>
        public static readonly TagList[] NDISPhysicalMediumTagList = new TagList[]
        {
            new TagList(0,  "Unspecified"), // Unspecified medium.
            new TagList(1,  "WirelessLan"), // Wireless LAN medium.
            new TagList(2,  "CableModem"), // Cable modem medium.
            new TagList(3,  "PhoneLine"), // Phone line medium.
            new TagList(4,  "PowerLine"), // Power line medium.
            new TagList(5,  "MediumDSL"), // DSL medium. (Includes ADSL and UADSL (G.Lite).)
            new TagList(6,  "FibreChannel"), // Fibre Channel medium.
            new TagList(7,  "IEEE1394"), // IEEE 1394 high performance serial bus medium.
            new TagList(8,  "WirelessWan"), // Any type of WWAN medium
            new TagList(9,  "Native802_11"), // Wireless medium that uses the native 802.11 wireless media type defined in Ndis80211Radio.h.
            new TagList(10,  "Bluetooth"), // Bluetooth network
            new TagList(11,  "Infiniband"), // Infiniband
            new TagList(12,  "WiMax"), // Broadband Wireless Access (BWA) networks, such as Mobile Broadband Wireless Access (MBWA)
            new TagList(13,  "UWB"), // Ultra Wideband
            new TagList(14,  "Medium802_3"), // Ethernet
            new TagList(15,  "Medium802_5"), // Token Ring
            new TagList(16,  "Irda"), // Irda
            new TagList(17,  "WiredWAN"), // Any kind of WAN which is connected via Ethernet or PPPoE
            new TagList(18,  "WiredCoWan"), // WAN which is connected via ATM
            new TagList(19,  "Other"), // Unknown medium.
            new TagList(20,  "Max")                        // Not a valid medium, used for iteration only.            
        };

        /// <summary>
        /// The keys come from NDIS_MEDIA_STATE values cast to int, with Unknown written as the
        /// literal 0.
        /// </summary>
        public static readonly TagList[] NDISMediaStateTagList = new TagList[]
        {
            new TagList(0,  "Unknown"), // Status unknown
            new TagList((int)NDIS_MEDIA_STATE.Connected,  "Connected"), // Medium is available.
            new TagList((int)NDIS_MEDIA_STATE.Disconnected,  "Disconnected")            // Medium is not available.
        };

        /// <summary>
        /// Holds both halves of the processing codes. The 0x000000xx outcomes come first, family by
        /// family, then the 0x000100xx outcomes, and finally FIREWALL_STATE_ALL_OPEN. FillInReason
        /// depends on every PROCESS_ constant having an entry here; a code without one shows as
        /// "Unknown Reason".
        /// </summary>
        public static readonly TagList[] ReasonList = new TagList[]
        {
            new TagList(PROCESS_MSG_NACL,"NACL"),
            new TagList(PROCESS_MSG_PORT_STATE_CLOSED,"Port State Closed"),
            new TagList(PROCESS_MSG_FIREWALL_DEFAULT_CLOSED,"Default Closed"),
            new TagList(PROCESS_MSG_XMIT_UNKNOWN_TYPE,"Xmit Unknown type"),
            new TagList(PROCESS_MSG_RECV_UNKNOWN_TYPE,"Recv Unknown type"),
            new TagList(PROCESS_MSG_MULTICAST_SESSION_CREATE_ERROR,"Multicast Session Create Error"),
            new TagList(PROCESS_MSG_RECV_NO_MULTICAST_SESSION,"Recv No Multicast Session"),
            new TagList(PROCESS_MSG_STATEFUL_SESSION_CREATE_ERROR,"Stateful Session Create Error"),
            new TagList(PROCESS_MSG_RECV_NO_SESSION_FOUND,"Recv No Session Found"),
            new TagList(PROCESS_IPV4_DISABLED,"IPv4 Disabled"),
            new TagList(PROCESS_MSG_SPARE_B,"Spare B"),
            new TagList(PROCESS_MSG_SPARE_C,"Spare C"),
            new TagList(PROCESS_MSG_SPARE_D,"Spare D"),
            new TagList(PROCESS_MSG_SPARE_E,"Spare E"),
            new TagList(PROCESS_MSG_SPARE_F,"Spare F"),
            new TagList(PROCESS_ARP_NACL,"ARP NACL"),
            new TagList(PROCESS_ARP_FIREWALL_DEFAULT_CLOSED,"ARP Default Closed"),
            new TagList(PROCESS_ARP_RECV,"ARP Recv"),
            new TagList(PROCESS_ARP_XMIT,"ARP Xmit"),
            new TagList(PROCESS_ARP_SPARE_F,"ARP Spare F"),
            new TagList(PROCESS_ICMP_NACL,"ICMP NACL"),
            new TagList(PROCESS_ICMP_PORT_STATE_CLOSED,"ICMP Port State Closed"),
            new TagList(PROCESS_ICMP_FIREWALL_DEFAULT_CLOSED,"ICMP Default Closed"),
            new TagList(PROCESS_ICMP_RECV,"ICMP Recv"),
            new TagList(PROCESS_ICMP_SPARE_F,"ICMP Spare F"),
            new TagList(PROCESS_8021X_NACL,"8021X NACL"),
            new TagList(PROCESS_8021X_FIREWALL_DEFAULT_CLOSED,"8021X Default Closed"),
            new TagList(PROCESS_8021X_FUNCTION_DEFAULT,"8021X Function Default"),
            new TagList(PROCESS_8021X_SPARE_F,"8021X Spare F"),
            new TagList(PROCESS_SNAP_FIREWALL_DEFAULT_CLOSED,"SNAP Default Closed"),
            new TagList(PROCESS_SNAP_NO_VENDER_ID,"SNAP No Vendor ID"),
            new TagList(PROCESS_SNAP_LLC_FUNCTION_DEFAULT,"SNAP LLC Function Default"),
            new TagList(PROCESS_SNAP_SPARE_F,"SNAP SPARE F"),
            new TagList(PROCESS_LLC_FIREWALL_DEFAULT_CLOSED,"LLC Default Closed"),
            new TagList(PROCESS_LLC_NO_ALLOW_LLC,"LLC No Allow LLC"),
            new TagList(PROCESS_LLC_SPARE_F,"LLC SPARE F"),
            new TagList(PROCESS_IPV6_PORT_STATE_CLOSED,"IPV6 Port State Closed"),
            new TagList(PROCESS_IPV6_FIREWALL_DEFAULT_CLOSED,"IPV6 Default Closed"),
            new TagList(PROCESS_IPV6_XMIT_UNKNOWN_TYPE,"IPV6 Xmit Unknown Type"),
            new TagList(PROCESS_IPV6_RECV_UNKNOWN_TYPE,"IPV6 Recv Unknown Type"),
            new TagList(PROCESS_IPV6_MULTICAST_SESSION_CREATE_ERROR,"IPV6 Multicast Session Create Error"),
            new TagList(PROCESS_IPV6_RECV_NO_MULTICAST_SESSION,"IPV6 Recv No Multicast Session"),
            new TagList(PROCESS_IPV6_STATEFUL_SESSION_CREATE_ERROR,"IPV6 Stateful Session Create Error"),
            new TagList(PROCESS_IPV6_RECV_NO_SESSION_FOUND,"IPV6 Recv No Session Found"),
            new TagList(PROCESS_IPV6_DISABLED,"IPV6 Disabled"),
            new TagList(PROCESS_IPV6_SPARE_F,"IPV6 Spare F"),
            new TagList(PROCESS_IPV6ICMP_RECV_NOT_ICMP,"IPV6ICMP Recv Not ICMP"),
            new TagList(PROCESS_IPV6ICMP_FIREWALL_DEFAULT_CLOSED,"IPV6ICMP Default Closed"),
            new TagList(PROCESS_IPV6ICMP_RECV,"IPV6ICMP Recv"),
            new TagList(PROCESS_IPV6ICMP_SPARE_F,"IPV6ICMP Spare F"),
            new TagList(PROCESS_MSG_ACL,"ACL"),
            new TagList(PROCESS_MSG_PORT_STATE_OPEN,"Port open"),
            new TagList(PROCESS_MSG_FIREWALL_DEFAULT_OPEN,"Firewall open"),
            new TagList(PROCESS_MSG_MULTICAST_ALLOWED,"Multicast allowed"),
            new TagList(PROCESS_MSG_MULTICAST_SESSION_CREATED,"Multicast session create"),
            new TagList(PROCESS_MSG_MULTICAST_SESSION_FOUND,"Multicast session found"),
            new TagList(PROCESS_MSG_STATEFUL_SESSION_CREATED,"Stateful session create"),
            new TagList(PROCESS_MSG_STATEFUL_SESSION_FOUND,"Stateful session found"),
            new TagList(PROCESS_MSG_SPECIAL_MULTICAST_SESSION_FOUND,"Special multicast session found."),
            new TagList(PROCESS_ARP_ALLOW,"ARP allow"),
            new TagList(PROCESS_ARP_ACL,"ARP ACL"),
            new TagList(PROCESS_ARP_FIREWALL_DEFAULT_OPEN,"ARP firewall open"),
            new TagList(PROCESS_ARP_RECV_RESPONCE,"ARP recv response"),
            new TagList(PROCESS_ARP_XMIT_REQUEST,"ARP xmit request"),
            new TagList(PROCESS_ICMP_ALLOWED,"ICMP allowed"),
            new TagList(PROCESS_ICMP_ACL,"ICMP ACL"),
            new TagList(PROCESS_ICMP_PORT_STATE_OPEN,"ICMP port state open"),
            new TagList(PROCESS_ICMP_FIREWALL_DEFAULT_OPEN,"ICMP firewall open"),
            new TagList(PROCESS_ICMP_RECV_NOT_REQUEST,"ICMP recv not request"),
            new TagList(PROCESS_ICMP_XMIT,"ICMP xmit"),
            new TagList(PROCESS_8021X_ALLOWED,"802.1x Allowed"),
            new TagList(PROCESS_8021X_ACL,"802.1x ACL"),
            new TagList(PROCESS_8021X_PORT_STATE_OPEN,"802.1x port state open"),
            new TagList(PROCESS_8021X_FIREWALL_DEFAULT_OPEN,"802.1x firewall open"),
            new TagList(PROCESS_SNAP_ALLOWED,"SNAP allowed"),
            new TagList(PROCESS_SNAP_FIREWALL_DEFAULT_OPEN,"SNAP firewall open"),
            new TagList(PROCESS_SNAP_VENDER_ID,"SNAP Vender Id"),
            new TagList(PROCESS_LLC_ALLOWED,"LLC allowed"),
            new TagList(PROCESS_LLC_FIREWALL_DEFAULT_OPEN,"LLC firewall open"),
            new TagList(PROCESS_IPV6_PORT_STATE_OPEN,"IPV6 port state open"),
            new TagList(PROCESS_IPV6_FIREWALL_DEFAULT_OPEN,"IPV6 firewall open"),
            new TagList(PROCESS_IPV6_MULTICAST_ALLOWED,"IPV6 multicast allowed"),
            new TagList(PROCESS_IPV6_MULTICAST_SESSION_CREATED,"IPV6 multicast session created"),
            new TagList(PROCESS_IPV6_MULTICAST_SESSION_FOUND,"IPV6 multicast session found"),
            new TagList(PROCESS_IPV6_STATEFUL_SESSION_CREATED,"IPV6 stateful session created"),
            new TagList(PROCESS_IPV6_STATEFUL_SESSION_FOUND,"IPV6 stateful session found"),
            new TagList(PROCESS_IPV6ICMP_FIREWALL_DEFAULT_OPEN,"IPVP ICMP firewall open"),
            new TagList(PROCESS_IPV6ICMP_RECV_NOT_REQUEST,"IPV6 ICMP recv not request"),
            new TagList(PROCESS_IPV6ICMP_XMIT,"IPV6 ICMP xmit"),
            new TagList(FIREWALL_STATE_ALL_OPEN,"Firewall all open")
        };

        /// <summary>
        /// Each entry gives low and high bounds followed by a label, and single codes use equal
        /// bounds, for example 0x0806 to 0x0806 for ARP. The first range, 0x0000 to 0x05DC, also
        /// contains the later entries 0x0101 to 0x01FF, 0x0200, 0x0201 and 0x0400. Which label a
        /// value such as 0x0200 receives therefore depends on how TagRangeList.Find picks among
        /// several matches, so the order of entries may matter.
        /// </summary>
        public static readonly TagRangeList[] EtherTypeList = new TagRangeList[]
        {
            new TagRangeList(0x0000,0x05dc,"IEEE802.3 Length Field"),
            new TagRangeList(0x0101,0x01ff,"Experimental"),
            new TagRangeList(0x0200,0x0200,"XEROX PUP (see 0A00)"),
            new TagRangeList(0x0201,0x0201,"PUP Addr Trans (see 0A00)"),
            new TagRangeList(0x0400,0x0400,"Nixdorf"),
            new TagRangeList(0x0600,0x0600,"XEROX NS IDP"),
            new TagRangeList(0x0660,0x0661,"DLOG"),
            new TagRangeList(0x0800,0x0800,"IPv4"),
            new TagRangeList(0x0801,0x0801,"X.75 Internet"),
            new TagRangeList(0x0802,0x0802,"NBS Internet"),
            new TagRangeList(0x0803,0x0803,"ECMA Internet"),
            new TagRangeList(0x0804,0x0804,"Chaosnet"),
            new TagRangeList(0x0805,0x0805,"X.25 Level 3"),
            new TagRangeList(0x0806,0x0806,"ARP"),
            new TagRangeList(0x0807,0x0807,"XNS Compatability"),
            new TagRangeList(0x0808,0x0808,"Frame Relay ARP"),
            new TagRangeList(0x081C,0x081C,"Symbolics Private"),
            new TagRangeList(0x0888,0x088a,"Xyplex"),
            new TagRangeList(0x0900,0x0900,"Ungermann-Bass net debugr"),
            new TagRangeList(0x0a00,0x0a00,"Xerox IEEE802.3 PUP"),
            new TagRangeList(0x0a01,0x0a01,"PUP Addr Trans"),
            new TagRangeList(0x0bad,0x0bad,"Banyan VINES"),
            new TagRangeList(0x0bae,0x0bae,"VINES Loopback"),
            new TagRangeList(0x0baf,0x0baf,"VINES Echo"),
            new TagRangeList(0x1000,0x1000,"Berkeley Trailer nego"),
            new TagRangeList(0x1001,0x100f,"Berkeley Trailer encap/IP"),
            new TagRangeList(0x1600,0x1600,"Valid Systems"),
            new TagRangeList(0x4242,0x4242,"PCS Basic Block Protocol"),
            new TagRangeList(0x5208,0x5208,"BBN Simnet"),
            new TagRangeList(0x6000,0x6000,"DEC Unassigned (Exp.)"),
            new TagRangeList(0x6001,0x6001,"DEC MOP Dump/Load"),
            new TagRangeList(0x6002,0x6002,"DEC MOP Remote Console"),
            new TagRangeList(0x6003,0x6003,"DEC DECNET Phase IV Route"),
            new TagRangeList(0x6004,0x6004,"DEC LAT"),
            new TagRangeList(0x6005,0x6005,"DEC Diagnostic Protocol"),
            new TagRangeList(0x6006,0x6006,"DEC Customer Protocol"),
            new TagRangeList(0x6007,0x6007,"DEC LAVC, SCA"),
            new TagRangeList(0x6008,0x6009,"DEC Unassigned"),
            new TagRangeList(0x6010,0x6014,"3Com Corporation"),
            new TagRangeList(0x6558,0x6558,"Trans Ether Bridging"),
            new TagRangeList(0x6559,0x6559,"Raw Frame Relay"),
            new TagRangeList(0x7000,0x7000,"Ungermann-Bass download"),
            new TagRangeList(0x7002,0x7002,"Ungermann-Bass dia/loop"),
            new TagRangeList(0x7020,0x7029,"LRT"),
            new TagRangeList(0x7030,0x7030,"Proteon"),
            new TagRangeList(0x7034,0x7034,"Cabletron"),
            new TagRangeList(0x8003,0x8003,"Cronus VLN"),
            new TagRangeList(0x8004,0x8004,"Cronus Direct"),
            new TagRangeList(0x8005,0x8005,"HP Probe"),
            new TagRangeList(0x8006,0x8006,"Nestar"),
            new TagRangeList(0x8008,0x8008,"AT&T"),
            new TagRangeList(0x8010,0x8010,"Excelan"),
            new TagRangeList(0x8013,0x8013,"SGI diagnostics"),
            new TagRangeList(0x8014,0x8014,"SGI network games"),
            new TagRangeList(0x8015,0x8015,"SGI reserved"),
            new TagRangeList(0x8016,0x8016,"SGI bounce server"),
            new TagRangeList(0x8019,0x8019,"Apollo Domain"),
            new TagRangeList(0x801a,0x801a,"Spartacus Computers"),
            new TagRangeList(0x801b,0x801b,"Lawrence Labs"),
            new TagRangeList(0x801c,0x801c,"Symbolics"),
            new TagRangeList(0x801d,0x801d,"Megatek Corporation"),
            new TagRangeList(0x801e,0x801e,"Sun Microsystems"),
            new TagRangeList(0x801f,0x801f,"Able Computers"),
            new TagRangeList(0x8020,0x8020,"Mosaic Technologies"),
            new TagRangeList(0x8021,0x8021,"Matsuhita Graphic"),
            new TagRangeList(0x8022,0x8022,"Data General"),
            new TagRangeList(0x8023,0x802d,"Meaphor"),
            new TagRangeList(0x802e,0x802e,"Tymshare"),
            new TagRangeList(0x802f,0x802f,"Tigan, Inc."),
            new TagRangeList(0x8035,0x8035,"Reverse ARP"),
            new TagRangeList(0x8036,0x8036,"Aeonic Systems"),
            new TagRangeList(0x8038,0x8038,"DEC LANBridge"),
            new TagRangeList(0x8039,0x803C,"DEC Unassigned"),
            new TagRangeList(0x803D,0x803d,"DEC Ethernet Encryption"),
            new TagRangeList(0x803e,0x803e,"DEC Unassigned"),
            new TagRangeList(0x803f,0x803f,"DEC LAN Traffic Monitor"),
            new TagRangeList(0x8040,0x8042,"DEC Unassigned"),
            new TagRangeList(0x8044,0x8044,"Planning Research Corp."),
            new TagRangeList(0x8046,0x8047,"AT&T"),
            new TagRangeList(0x8049,0x8049,"ExperData"),
            new TagRangeList(0x805b,0x805b,"Stanford V Kernel exp."),
            new TagRangeList(0x805c,0x805c,"Stanford V Kernel prod."),
            new TagRangeList(0x805d,0x805d,"Evans & Sutherland"),
            new TagRangeList(0x8060,0x8060,"Little Machines"),
            new TagRangeList(0x8062,0x8062,"Counterpoint Computers"),
            new TagRangeList(0x8065,0x8066,"Univ. of Mass. @ Amherst"),
            new TagRangeList(0x8067,0x8067,"Veeco Integrated Auto."),
            new TagRangeList(0x8068,0x8068,"General Dynamics"),
            new TagRangeList(0x8069,0x8069,"AT&T"),
            new TagRangeList(0x806a,0x806a,"Autophon"),
            new TagRangeList(0x806c,0x806c,"ComDesign"),
            new TagRangeList(0x806d,0x806d,"Computgraphic Corp."),
            new TagRangeList(0x806e,0x8077,"Landmark Graphics Corp."),
            new TagRangeList(0x807a,0x807a,"Matra"),
            new TagRangeList(0x807b,0x807b,"Dansk Data Elektronik"),
            new TagRangeList(0x807c,0x807c,"Merit Internodal"),
            new TagRangeList(0x807d,0x807f,"Vitalink Communications"),
            new TagRangeList(0x8080,0x8080,"Vitalink TransLAN III"),
            new TagRangeList(0x8081,0x8083,"Counterpoint Computers"),
            new TagRangeList(0x809b,0x809b,"Appletalk"),
            new TagRangeList(0x809c,0x809e,"Datability"),
            new TagRangeList(0x809f,0x809f,"Spider Systems Ltd."),
            new TagRangeList(0x80a3,0x80a3,"Nixdorf Computers"),
            new TagRangeList(0x80a4,0x80b3,"Siemens Gammasonics Inc."),
            new TagRangeList(0x80c0,0x80c3,"DCA Data Exchange Cluster"),
            new TagRangeList(0x80c4,0x80c5,"Banyan Systems"),
            new TagRangeList(0x80c6,0x80c6,"Pacer Software"),
            new TagRangeList(0x80c7,0x80c7,"Applitek Corporation"),
            new TagRangeList(0x80c8,0x80cc,"Intergraph Corporation"),
            new TagRangeList(0x80cd,0x80ce,"Harris Corporation"),
            new TagRangeList(0x80cf,0x80d2,"Taylor Instrument"),
            new TagRangeList(0x80d3,0x80d4,"Rosemount Corporation"),
            new TagRangeList(0x80d5,0x80d5,"IBM SNA Service on Ether"),
            new TagRangeList(0x80dd,0x80dd,"Varian Associates"),
            new TagRangeList(0x80de,0x80df,"Integrated Solutions TRFS"),
            new TagRangeList(0x80e0,0x80e3,"Allen-Bradley"),
            new TagRangeList(0x80e4,0x80f0,"Datability"),
            new TagRangeList(0x80f2,0x80f2,"Retix"),
            new TagRangeList(0x80f3,0x80f3,"AppleTalk AARP (Kinetics)"),
            new TagRangeList(0x80f4,0x80f5,"Kinetics"),
            new TagRangeList(0x80f7,0x80f7,"Apollo Computer"),
            new TagRangeList(0x80ff,0x8103,"Wellfleet Communications"),
            new TagRangeList(0x8107,0x8109,"Symbolics Private"),
            new TagRangeList(0x8130,0x8130,"Hayes Microcomputers"),
            new TagRangeList(0x8131,0x8131,"VG Laboratory Systems"),
            new TagRangeList(0x8132,0x8136,"Bridge Communications"),
            new TagRangeList(0x8137,0x8138,"Novell, Inc., a Micro Focus company."),
            new TagRangeList(0x8139,0x813d,"KTI"),
            new TagRangeList(0x8148,0x8148,"Logicraft"),
            new TagRangeList(0x8149,0x8149,"Network Computing Devices"),
            new TagRangeList(0x814a,0x814a,"Alpha Micro"),
            new TagRangeList(0x814c,0x814c,"SNMP"),
            new TagRangeList(0x814d,0x814e,"BIIN"),
            new TagRangeList(0x814f,0x814f,"Technically Elite Concept"),
            new TagRangeList(0x8150,0x8150,"Rational Corp"),
            new TagRangeList(0x8151,0x8153,"Qualcomm"),
            new TagRangeList(0x815c,0x815e,"Computer Protocol Pty Ltd"),
            new TagRangeList(0x8164,0x8166,"Charles River Data System"),
            new TagRangeList(0x817d,0x817d,"XTP"),
            new TagRangeList(0x817e,0x817e,"SGI/Time Warner prop."),
            new TagRangeList(0x8180,0x8180,"HIPPI-FP encapsulation"),
            new TagRangeList(0x8181,0x8181,"STP, HIPPI-ST"),
            new TagRangeList(0x8182,0x8183,"Reserved for HIPPI-6400"),
            new TagRangeList(0x8184,0x818c,"Silicon Graphics prop."),
            new TagRangeList(0x818d,0x818d,"Motorola Computer"),
            new TagRangeList(0x819a,0x81a3,"Qualcomm"),
            new TagRangeList(0x81a4,0x81a4,"ARAI Bunkichi"),
            new TagRangeList(0x81a5,0x81ae,"RAD Network Devices"),
            new TagRangeList(0x81b7,0x81b9,"Xyplex"),
            new TagRangeList(0x81cc,0x81d5,"Apricot Computers"),
            new TagRangeList(0x81d6,0x81dd,"Artisoft"),
            new TagRangeList(0x81e6,0x81ef,"Polygon"),
            new TagRangeList(0x81f0,0x81f2,"Comsat Labs"),
            new TagRangeList(0x81f3,0x81f5,"SAIC"),
            new TagRangeList(0x81f6,0x81f8,"VG Analytical"),
            new TagRangeList(0x8203,0x8205,"Quantum Software"),
            new TagRangeList(0x8221,0x8222,"Ascom Banking Systems"),
            new TagRangeList(0x823e,0x8240,"Advanced Encryption System"),
            new TagRangeList(0x827f,0x8282,"Athena Programming"),
            new TagRangeList(0x8263,0x826a,"Charles River Data System"),
            new TagRangeList(0x829a,0x829b,"Inst Ind Info Tech"),
            new TagRangeList(0x829c,0x82ab,"Taurus Controls"),
            new TagRangeList(0x82ac,0x8693,"Walker Richer & Quinn"),
            new TagRangeList(0x8694,0x869d,"Idea Courier"),
            new TagRangeList(0x869e,0x86a1,"Computer Network Tech"),
            new TagRangeList(0x86a3,0x86ac,"Gateway Communications"),
            new TagRangeList(0x86db,0x86db,"SECTRA"),
            new TagRangeList(0x86de,0x86de,"Delta Controls"),
            new TagRangeList(0x86DD,0x86DD,"IPv6"),
            new TagRangeList(0x86df,0x86df,"ATOMIC"),
            new TagRangeList(0x86e0,0x86ef,"Landis & Gyr Powers"),
            new TagRangeList(0x8700,0x8710,"Motorola"),
            new TagRangeList(0x876b,0x876b,"TCP/IP Compression"),
            new TagRangeList(0x876c,0x876c,"IP Autonomous Systems"),
            new TagRangeList(0x876d,0x876d,"Secure Data"),
            new TagRangeList(0x880B,0x880B,"PPP"),
            new TagRangeList(0x8847,0x8847,"MPLS Unicast"),
            new TagRangeList(0x8848,0x8848,"MPLS Multicast"),
            new TagRangeList(0x8863,0x8863,"PPPoE Discovery Stage"),
            new TagRangeList(0x8864,0x8864,"PPPoE Session Stage"),
            new TagRangeList(0x886b,0x886b,"Bay Networks"),
            new TagRangeList(0x886c,0x886c,"Epigram, Inc."),
            new TagRangeList(0x886d,0x886e,"Intel Corporation"),
            new TagRangeList(0x886f,0x886f,"Microsoft Corporation"),
            new TagRangeList(0x888e,0x888e,"802.1x"),
            new TagRangeList(0x8A96,0x8A97,"Invisible Software"),
            new TagRangeList(0x9000,0x9000,"Loopback"),
            new TagRangeList(0x9001,0x9001,"3Com(Bridge) XNS Sys Mgmt"),
            new TagRangeList(0x9002,0x9002,"3Com(Bridge) TCP-IP Sys"),
            new TagRangeList(0x9003,0x9003,"3Com(Bridge) loop detect"),
            new TagRangeList(0xFF00,0xFF0F,"ISC Bunker Ramo"),
            new TagRangeList(0xFFFF,0xFFFF,"Reserved")
        };

        /// <summary>
        /// The keys run without gaps from 0 to 137, then resume at 253, 254 and 255. Any protocol
        /// number from 138 to 252 has no entry, so FillInIPProtocol gives "Unassigned" for it and
        /// GetIPProtocolName gives string.Empty.
        /// </summary>
        public static readonly TagList[] IPProtocolList = new TagList[]
        {
            new TagList(0,"HOPOPT"),
            new TagList(1,"ICMP"),
            new TagList(2,"IGMP"),
            new TagList(3,"GGP"),
            new TagList(4,"IP"),
            new TagList(5,"ST"),
            new TagList(6,"TCP"),
            new TagList(7,"CBT"),
            new TagList(8,"EGP"),
            new TagList(9,"IGP"),
            new TagList(10,"BBN-RCC-MON - BBN RCC Monitoring"),
            new TagList(11,"NVP-II - Network Voice Protocol"),
            new TagList(12,"PUP"),
            new TagList(13,"ARGUS"),
            new TagList(14,"EMCON"),
            new TagList(15,"XNET - Cross Net Debugger"),
            new TagList(16,"CHAOS"),
            new TagList(17,"UDP"),
            new TagList(18,"MUX - Multiplexing"),
            new TagList(19,"DCN-MEAS - DCN Measurement Subsystems"),
            new TagList(20,"HMP - Host Monitoring"),
            new TagList(21,"PRM - Packet Radio Measurement"),
            new TagList(22,"XNS-IDP - XEROX NS IDP"),
            new TagList(23,"TRUNK-1"),
            new TagList(24,"TRUNK-2"),
            new TagList(25,"LEAF-1"),
            new TagList(26,"LEAF-2"),
            new TagList(27,"RDP - Reliable Data Protocol"),
            new TagList(28,"IRTP - Internet Reliable Transaction"),
            new TagList(29,"ISO-TP4 - ISO Transport Protocol Class 4"),
            new TagList(30,"NETBLT - Bulk Data Transfer Protocol"),
            new TagList(31,"MFE-NSP - MFE Network Services Protocol"),
            new TagList(32,"MERIT-INP - MERIT Internodal Protocol"),
            new TagList(33,"DCCP - Datagram Congestion Control Protocol"),
            new TagList(34,"3PC - Third Party Connect Protocol"),
            new TagList(35,"IDPR - Inter-Domain Policy Routing Protocol"),
            new TagList(36,"XTP"),
            new TagList(37,"DDP - Datagram Delivery Protocol"),
            new TagList(38,"IDPR-CMTP - IDPR Control Message Transport Proto"),
            new TagList(39,"TP++ - TP++ Transport Protocol"),
            new TagList(40,"IL - IL Transport Protocol"),
            new TagList(41,"IPv6"),
            new TagList(42,"SDRP - Source Demand Routing Protocol"),
            new TagList(43,"IPv6-Route - Routing Header for IPv6"),
            new TagList(44,"IPv6-Frag - Fragment Header for IPv6"),
            new TagList(45,"IDRP - Inter-Domain Routing Protocol"),
            new TagList(46,"RSVP - Reservation Protocol"),
            new TagList(47,"GRE - General Routing Encapsulation"),
            new TagList(48,"MHRP - Mobile Host Routing Protocol"),
            new TagList(49,"BNA"),
            new TagList(50,"ESP - Encap Security Payload"),
            new TagList(51,"AH - Authentication Header"),
            new TagList(52,"I-NLSP - Integrated Net Layer Security  TUBA"),
            new TagList(53,"SWIPE - IP with Encryption"),
            new TagList(54,"NARP - NBMA Address Resolution Protocol"),
            new TagList(55,"MOBILE - IP Mobility"),
            new TagList(56,"TLSP - Transport Layer Security Protocol using" + " Kryptonet key management"),
            new TagList(57,"SKIP"),
            new TagList(58,"IPv6-ICMP - ICMP for IPv6"),
            new TagList(59,"IPv6-NoNxt - No Next Header for IPv6"),
            new TagList(60,"IPv6-Opts - Destination Options for IPv6"),
            new TagList(61,"any host internal protocol"),
            new TagList(62,"CFTP"),
            new TagList(63,"any local network"),
            new TagList(64,"SAT-EXPAK - SATNET and Backroom EXPAK"),
            new TagList(65,"KRYPTOLAN"),
            new TagList(66,"RVD - MIT Remote Virtual Disk Protocol"),
            new TagList(67,"IPPC - Internet Pluribus Packet Core"),
            new TagList(68,"any distributed file system"),
            new TagList(69,"SAT-MON - SATNET Monitoring"),
            new TagList(70,"VISA - VISA Protocol"),
            new TagList(71,"IPCV - Internet Packet Core Utility"),
            new TagList(72,"CPNX - Computer Protocol Network Executive"),
            new TagList(73,"CPHB - Computer Protocol Heart Beat"),
            new TagList(74,"WSN - Wang Span Network"),
            new TagList(75,"PVP - Packet Video Protocol"),
            new TagList(76,"BR-SAT-MON - Backroom SATNET Monitoring"),
            new TagList(77,"SUN-ND - SUN ND PROTOCOL-Temporary"),
            new TagList(78,"WB-MON - WIDEBAND Monitoring"),
            new TagList(79,"WB-EXPAK - WIDEBAND EXPAK"),
            new TagList(80,"ISO-IP - ISO Internet Protocol"),
            new TagList(81,"VMTP"),
            new TagList(82,"SECURE-VMTP"),
            new TagList(83,"VINES"),
            new TagList(84,"TTP"),
            new TagList(85,"NSFNET-IGP"),
            new TagList(86,"DGP - Dissimilar Gateway Protocol"),
            new TagList(87,"TCF"),
            new TagList(88,"EIGRP"),
            new TagList(89,"OSPFIGP"),
            new TagList(90,"Sprite-RPC - Sprite RPC Protocol"),
            new TagList(91,"LARP - Locus Address Resolution Protocol"),
            new TagList(92,"MTP - Multicast Transport Protocol"),
            new TagList(93,"AX.25 - AX.25 Frames"),
            new TagList(94,"IPIP - IP-within-IP Encapsulation Protocol"),
            new TagList(95,"MICP - Mobile Internetworking Control Pro."),
            new TagList(96,"SCC-SP - Semaphore Communications Sec. Pro."),
            new TagList(97,"ETHERIP - Ethernet-within-IP Encapsulation"),
            new TagList(98,"ENCAP - Encapsulation Header"),
            new TagList(99,"any private encryption scheme"),
            new TagList(100,"GMTP"),
            new TagList(101,"IFMP - Ipsilon Flow Management Protocol"),
            new TagList(102,"PNNI - PNNI over IP"),
            new TagList(103,"PIM - Protocol Independent Multicast"),
            new TagList(104,"ARIS"),
            new TagList(105,"SCPS"),
            new TagList(106,"QNX"),
            new TagList(107,"A/N - Active Networks"),
            new TagList(108,"IPComp - IP Payload Compression Protocol"),
            new TagList(109,"SNP - Sitara Networks Protocol"),
            new TagList(110,"Compaq-Peer - Compaq Peer Protocol"),
            new TagList(111,"IPX-in-IP - IPX in IP"),
            new TagList(112,"VRRP - Virtual Router Redundancy Protocol"),
            new TagList(113,"PGM - PGM Reliable Transport Protocol"),
            new TagList(114,"any 0-hop protocol"),
            new TagList(115,"L2TP - Layer Two Tunneling Protocol"),
            new TagList(116,"DDX - D-II Data Exchange (DDX)"),
            new TagList(117,"IATP - Interactive Agent Transfer Protocol"),
            new TagList(118,"STP - Schedule Transfer Protocol"),
            new TagList(119,"SRP - SpectraLink Radio Protocol"),
            new TagList(120,"UTI - UTI"),
            new TagList(121,"SMP - Simple Message Protocol"),
            new TagList(122,"SM"),
            new TagList(123,"PTP - Performance Transparency Protocol"),
            new TagList(124,"ISIS over IPv4"),
            new TagList(125,"FIRE"),
            new TagList(126,"CRTP - Combat Radio Transport Protocol"),
            new TagList(127,"CRUDP - Combat Radio User Datagram"),
            new TagList(128,"SSCOPMCE"),
            new TagList(129,"IPLT"),
            new TagList(130,"SPS - Secure Packet Shield"),
            new TagList(131,"PIPE - Private IP Encapsulation within IP"),
            new TagList(132,"SCTP - Stream Control Transmission Protocol"),
            new TagList(133,"FC - Fibre Channel"),
            new TagList(134,"RSVP-E2E-IGNORE"),
            new TagList(135,"Mobility Header"),
            new TagList(136,"UDPLite"),
            new TagList(137,"MPLS-in-IP"),
            new TagList(253,"Use for experimentation and testing"),
            new TagList(254,"Use for experimentation and testing"),
            new TagList(255,"Reserved")
        };

        #endregion     //for tag lists

    }
}
