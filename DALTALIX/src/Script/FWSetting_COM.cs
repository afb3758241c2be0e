/*
 * Holds a single named setting as two strings for scripts. The creator fixes both; in the firewall
 * getters they are an entry's Tag2 and an already translated value such as enabled or open.
 */
using System.Runtime.InteropServices;

using DALTALIX.Op.Firewall;

namespace DALTALIX.Script
{
    [ComVisible(true)]
    public class FWSetting_COM
    {
        #region Generated Constants

        /// <summary>
        /// Lowercase names for every FWSettingAccess value; the constructor takes strings that are
        /// already translated, so this table is not consulted there.
        /// </summary>
        public static TagList[] FWSettingAccessTagList = new TagList[] 
        {
	        new TagList((int)FWSettingAccess.notset, "notset"),
	        new TagList((int)FWSettingAccess.inherit, "inherit"),
	        new TagList((int)FWSettingAccess.allow, "allow"),
	        new TagList((int)FWSettingAccess.block, "block"),
	        new TagList((int)FWSettingAccess.ignore, "ignore"),
        };
        /// <summary>
        /// Names for all setting numbers. Some third-column strings differ from those in
        /// Firewall_COM's tables for the same numbers; for example, 8 is multicast there and
        /// ethernet_multicast here.
        /// </summary>
        public static StringTranslation[] FWSettingNameTranslation = new StringTranslation[]
        {
	        new StringTranslation(0,	"Unknown",			"unknown"),
	        new StringTranslation(1,	"DHCP",				"dhcp"),
	        new StringTranslation(2,	"DNS",				"dns"),
	        new StringTranslation(3,	"Gateway",			"gateway"),
	        new StringTranslation(4,	"ZENworks",			"zenworks"),
	        new StringTranslation(5,	"802.1x",			"802.1x"),
	        new StringTranslation(6,	"ARP",				"arp"),
	        new StringTranslation(7,	"ICMP",				"icmp"),
	        new StringTranslation(8,	"EthernetMulticast","ethernet_multicast"),
	        new StringTranslation(9,	"IPMulticast",		"ip_mulitcast"),
	        new StringTranslation(10,	"IPSubnetBroadcast","subnet"),
	        new StringTranslation(11,	"LLC",				"llc"),
	        new StringTranslation(12,	"SNAP",				"snap"),
	        new StringTranslation(13,	"MsgBit ARP",		"msgbit_arp"),
	        new StringTranslation(14,	"MsgBit ICMP",		"msgbit_icmp"),
	        new StringTranslation(15,	"MsgBit 802.1x",	"msgbit_802.1x"),
        };

        #endregion

        IScriptTrace m_trace;
        string m_name;
        string m_value;


        /// <summary>
        /// Stores both strings as given, without validation, so a null name or value is returned as
        /// null.
        /// </summary>
        public FWSetting_COM(IScriptTrace trace, string name, string value)
        {
            m_trace = trace;
            m_name = name;
            m_value = value;
        }

        public string Name
        {
            get { return m_name; }
        }

        public string Value
        {
            get { return m_value; }
        }
    }
}
