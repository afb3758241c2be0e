/*
 * Recognizes bracketed macro names such as [Dns] or [DhcpAll] and maps one to a numeric kind flag
 * and a bAll switch through the fixed MacroList table.
 */
using System.Security.Permissions;
using DALTALIX.DataMarshal;
using DALTALIX.Log;
using DALTALIX.Msg;
using DALTALIX.DriverIO.Firewall;
using DALTALIX.Op.Firewall.PacketInspection;
using DALTALIX.Ops;
using DALTALIX.XPlatform;
using DALTALIX.Security.Cryptography;
using DALTALIX.Rights;
namespace DALTALIX.Op.Firewall {
	public class Macro {
		public const char MACRO_START = '[';
		public const char MACRO_END = ']';
		public const string MACRO_GATEWAY = "[Gateway]";
		public const string MACRO_GATEWAY_ALL = "[GatewayAll]";
		public const string MACRO_WINS = "[Wins]";
		public const string MACRO_WINS_ALL = "[WinsAll]";
		public const string MACRO_DNS = "[Dns]";
		public const string MACRO_DNS_ALL = "[DnsAll]";
		public const string MACRO_DHCP = "[Dhcp]";
		public const string MACRO_DHCP_ALL = "[DhcpAll]";
		public const string MACRO_PREFERRED = "[Preferred]";
		public const string MACRO_PREFERRED_PORTS = "[PreferredPorts]";

		/// <summary>
		/// The flags are sequential numbers, not single bits; NONE_FLAG marks an unknown macro.
		/// </summary>
		public const uint NONE_FLAG = 0;
		public const uint GATEWAY_FLAG = 1;
		public const uint WINS_FLAG = 2;
		public const uint DNS_FLAG = 3;
		public const uint DHCP_FLAG = 4;
		public const uint PREFERRED_FLAG = 5;
		public const uint PREFERRED_PORTS_FLAG = 6;

		/// <summary>
		/// The same values as the activity (FWActivityAddress) code names them: the preferred
		/// servers as detected, and with their ports as discovered. CURRENT_ADAPTER names no macro
		/// of this list, so Find never returns it.
		/// </summary>
		public const uint GATEWAY = GATEWAY_FLAG;
		public const uint WINS = WINS_FLAG;
		public const uint DNS = DNS_FLAG;
		public const uint DHCP = DHCP_FLAG;
		public const uint DETECTED_SERVERS = PREFERRED_FLAG;
		public const uint DISCOVERED_SERVERS = PREFERRED_PORTS_FLAG;
		public const uint CURRENT_ADAPTER = 7;
		private string m_name;
		private bool m_bAll;
		private uint m_flag ;
		private Macro(string name, bool bAll, uint flag) {
			m_name = name;
			m_bAll = bAll;
			m_flag = flag;
		}
		/// <summary>
		/// Matching ignores case and includes the brackets, so "[dnsall]" gives DNS_FLAG (3) with
		/// bAll true, while "Dns" without brackets matches nothing and leaves NONE_FLAG and false.
		/// </summary>
		public static void Find(string macro, out uint flag, out bool bAll) {
			flag = NONE_FLAG;
			bAll = false;
			foreach (Macro m in MacroList) {
				if (string.Compare(m.m_name, macro, true) == 0) {
					flag = m.m_flag;
					bAll = m.m_bAll;
					return;
				}
			}
		}
		/// <summary>
		/// Each plain and All pair shares one flag and differs only in bAll; the two Preferred
		/// entries have no plain form and always set bAll.
		/// </summary>
		public static Macro[] MacroList = new Macro[] {
			new Macro(MACRO_GATEWAY, false, GATEWAY_FLAG),
			new Macro(MACRO_GATEWAY_ALL, true, GATEWAY_FLAG),
			new Macro(MACRO_WINS, false, WINS_FLAG),
			new Macro(MACRO_WINS_ALL, true, WINS_FLAG),
			new Macro(MACRO_DNS, false, DNS_FLAG),
			new Macro(MACRO_DNS_ALL, true, DNS_FLAG),
			new Macro(MACRO_DHCP, false, DHCP_FLAG),
			new Macro(MACRO_DHCP_ALL, true, DHCP_FLAG),
			new Macro(MACRO_PREFERRED, true, PREFERRED_FLAG),
			new Macro(MACRO_PREFERRED_PORTS, true, PREFERRED_PORTS_FLAG)
		};
	}
}
