/*
 * Defines the numeric codes that the wireless side of the firewall shares: NDIS version numbers,
 * access-point filter modes and match flags, event and reason codes, and global flag bits. TagList
 * tables pair those codes with the text shown for them. It also declares two Win32Exception
 * subclasses that add the failing method's name to the exception message. The event and reason
 * codes are the values that WlanDriver's EventProducer writes into the DriverEvent and Reason
 * attributes of the events it posts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;


namespace DALTALIX.DriverIO.WiFi
{
    /// <summary>
    /// Const defintions used by the firewall driver.
    /// </summary>
    public static class CONST
    {
        /// <summary>
        /// Versions are packed with the major number in bits 16 and up, the minor in bits 8 to 15
        /// and a low byte. So NDIS_51 is (5&lt;&lt;16)|(1&lt;&lt;8) = 0x050100 and NDIS_60 is
        /// 0x060000, and packed values compare in version order as plain integers.
        /// </summary>
        public const int NDIS_51 = (5 << 16) | (1 << 8) | (0 << 0);
        public const int NDIS_60 = (6 << 16) | (0 << 8) | (0 << 0);
        public const int NDIS_802_11_LENGTH_SSID = 32;
        public const int MAX_DEVICE_NAME = (256);
        public const int MACADDRLEN = (6);
        /// <summary>
        /// 36865 is 0x9001, so the four filter modes AP_ALLOW_ALL to AP_BLACKLIST run in sequence
        /// from 0x9001 to 0x9004.
        /// </summary>
        public const int AP_ALLOW_ALL = 36865;
        public const int AP_ALLOW_NONE = (0x9002);
        public const int AP_WHITELIST = (0x9003);
        public const int AP_BLACKLIST = (0x9004);
        /// <summary>
        /// Each match flag is a single bit: the filter pair sits in the low byte and the connect
        /// pair in the next byte. They can be ORed, so AP_FILTER_MATCH_SSID | AP_CONNECT_MATCH_MAC
        /// = 0x0201.
        /// </summary>
        public const int AP_FILTER_MATCH_SSID = (0x0001); // Filter by SSID
        public const int AP_FILTER_MATCH_MAC = (0x0002); // Filter by physical address
        public const int AP_CONNECT_MATCH_SSID = (0x0100); // Connect SSID
        public const int AP_CONNECT_MATCH_MAC = (0x0200); // Connect Phys

        /// <summary>
        /// Event codes sit in the 0x30xx range and reason codes in the 0x40xx range, so no event
        /// code equals a reason code.
        /// </summary>
        public const int EVENT_PORTACTIVITY = 0x3001;
        public const int EVENT_SENDING = 0x3002;
        public const int EVENT_ADD_ADAPTER = 0x3003;
        public const int EVENT_DELETE_ADAPTER = 0x3004;
        public const int EVENT_CONNECT = 0x3005;
        public const int EVENT_DISCONNECT = 0x3006;
        public const int EVENT_MODEM_DISCONNECT = 0x3007;
        public const int EVENT_MODEM_CONNECT = 0x3008;

        public const int EVENT_INVALID_KEY = 0x3011;
        public const int EVENT_ALLOWED_ADHOC_MODE = 0x3012;
        public const int EVENT_BLOCKED_ADHOC_MODE = 0x3013;
        public const int EVENT_ALLOWED_AP_SSID = 0x3014;
        public const int EVENT_BLOCKED_AP_SSID = 0x3015;
        public const int EVENT_ALLOWED_ADHOC_SSID = 0x3016;
        public const int EVENT_BLOCKED_ADHOC_SSID = 0x3017;
        public const int EVENT_NEW_UNFILTERED_LIST = 0x3018;
        public const int EVENT_ALLOWED_CONNECT_REQUEST = 0x3019;
        public const int EVENT_BLOCKED_CONNECT_REQUEST = 0x301a;
        public const int EVENT_CHECK_CONNECTION_INFO = 0x301b;

        //
        // WiFi Reason codes
        //      
        public const int REASON_NONE = (0x4000);
        public const int REASON_FW_CLOSED = (0x4001);
        public const int REASON_ACL = (0x4002); //Close mode ACL
        public const int REASON_STATEFUL = (0x4003); //Close mode Stateful
        public const int REASON_CLOSED = (0x4004); //Close mode
        public const int REASON_CONNECT = (0x4005);
        public const int REASON_DISCONNECT = (0x4006); // Disconnect

        public const int REASON_HW_NO_POWER = (0x4007);
        public const int REASON_HW_POWER = (0x4008);
        public const int REASON_SW_NO_POWER = (0x4009);
        public const int REASON_SW_POWER = (0x400A);

        public const int REASON_MIN_SECURITY = (0x4010);
         // AP Connect reasons
        public const int REASON_AP_FILTER_ALLOW_ALL = (0x4011);
        public const int REASON_AP_FILTER_ALLOW_NONE = (0x4012);
        public const int REASON_AP_FILTER_WHITELIST = (0x4013);
        public const int REASON_AP_FILTER_BLACKLIST = (0x4014);

        public const int REASON_DISALLOW_ADHOC = (0x4015);
        public const int REASON_DISALLOW_CONNECT = (0x4016);
        
        /// <summary>
        /// These are static fields, not const, so their values are read at run time rather than
        /// compiled into callers. MSG_CTL_FLAGS starts at zero, and each GLOBAL_WIFI value is a
        /// single bit that can be ORed with the others.
        /// </summary>
        public static int MSG_CTL_FLAGS = 0x00000000;
        public static int GLOBAL_WIFI_DISALLOW_ADHOC = (0x00000001);
        public static int GLOBAL_WIFI_FILTER_ADHOC_SSID = (0x00000002);
        public static int GLOBAL_WIFI_NO_CONNECTIONS = (0x00000004); // No outgoing connections

        /// <summary>
        /// FilterStateList covers the four filter modes and FilterMatchList the four match bits,
        /// each code paired with its display text.
        /// </summary>
        public static TagList[] FilterStateList = new[]{
			new TagList (AP_ALLOW_ALL,    "Allow All"),
			new TagList (AP_ALLOW_NONE,   "Allow None"),
			new TagList (AP_WHITELIST,    "White List"),
			new TagList (AP_BLACKLIST,    "Black List")
		};

        public static TagList[] FilterMatchList = new[]{
			new TagList (AP_FILTER_MATCH_SSID,   "Filter SSID"),
			new TagList (AP_FILTER_MATCH_MAC,    "Filter Mac"),
			new TagList (AP_CONNECT_MATCH_SSID,  "Connect SSID"),
			new TagList (AP_CONNECT_MATCH_MAC,   "Connect Mac")
		};

        /// <summary>
        /// EventTags lists every event code above exactly once, but not in numeric order: the
        /// blocked entries come before the allowed ones for both AP SSID and adhoc SSID.
        /// </summary>
        public static TagList[] EventTags = new[]{
			new TagList (EVENT_PORTACTIVITY,          "PortActivity"),
			new TagList (EVENT_SENDING,               "Sending"),
			new TagList (EVENT_ADD_ADAPTER,           "Adapter Add"),
			new TagList (EVENT_DELETE_ADAPTER,        "Adapter Delete"),
			new TagList (EVENT_CONNECT,               "Connect"),
			new TagList (EVENT_DISCONNECT,            "Disconnect"),
			new TagList (EVENT_MODEM_DISCONNECT, "Modem: Disconnect"),
			new TagList (EVENT_MODEM_CONNECT, "Modem: Connect"),
			new TagList (EVENT_INVALID_KEY, "WiFi: Invalid Key"),
			new TagList (EVENT_ALLOWED_ADHOC_MODE, "WiFi: Allow Adhoc"),
			new TagList (EVENT_BLOCKED_ADHOC_MODE, "WiFi: Block Adhoc"),      
			new TagList (EVENT_BLOCKED_AP_SSID, "WiFi: Block SSID"),
			new TagList (EVENT_ALLOWED_AP_SSID,    "WiFi: Allow SSID"),
			new TagList (EVENT_BLOCKED_ADHOC_SSID, "WiFi: Block Adhoc SSID"),
			new TagList (EVENT_ALLOWED_ADHOC_SSID, "WiFi: Allow Adhoc SSID"),
			new TagList (EVENT_NEW_UNFILTERED_LIST, "WiFi: New List"),
			new TagList (EVENT_ALLOWED_CONNECT_REQUEST, "WiFi: Allowed Connect"),
			new TagList (EVENT_BLOCKED_CONNECT_REQUEST, "WiFi: Blocked Connect"),
			new TagList (EVENT_CHECK_CONNECTION_INFO, "WiFi: Connection Change")
		};

        /// <summary>
        /// ReasonTags has one entry for each reason code above, in numeric order.
        /// </summary>
        public static TagList[] ReasonTags = new[]{
			new TagList (REASON_NONE, "none"),
			new TagList (REASON_FW_CLOSED, "Firewall Closed"),
			new TagList (REASON_ACL, "ACL"),
			new TagList (REASON_STATEFUL, "Stateful"),
			new TagList (REASON_CLOSED, "Closed"),
			new TagList (REASON_CONNECT, "Connect"),
			new TagList (REASON_DISCONNECT, "Disconnect"),
			new TagList (REASON_HW_NO_POWER, "Hardware: No Power"),
			new TagList (REASON_HW_POWER, "Hardware: Power"),
			new TagList (REASON_SW_NO_POWER, "Software: No Power"),
			new TagList (REASON_SW_POWER, "Software Power"),
			new TagList (REASON_MIN_SECURITY, "Minimum Security"),
			new TagList (REASON_AP_FILTER_ALLOW_ALL, "AP: Filter Open"),
			new TagList (REASON_AP_FILTER_ALLOW_NONE, "AP: Filter Closed"),
			new TagList (REASON_AP_FILTER_WHITELIST, "AP: Filter White list"),
			new TagList (REASON_AP_FILTER_BLACKLIST, "AP: Filter Black list"),
			new TagList (REASON_DISALLOW_ADHOC, "AP: Disallow Adhoc"),
			new TagList (REASON_DISALLOW_CONNECT, "AP: Disallow Connect")
			};
		};

	/// <summary>
	/// Win32Exception built from a WLAN API return code. The constructor reads the stack frame one
	/// level up, which is the method that created the exception. Message is then the base text for
	/// the code, followed by " in " and that method's name.
	/// </summary>
	public class WlanException : Win32Exception
	{
		public WlanException (uint errorCode) : base ((int) errorCode)
		{
			methodName = new System.Diagnostics.StackFrame (1).GetMethod ().Name;
		}

		public override string Message
		{
			get { return base.Message + " in " + methodName; }
		}

		private string methodName;
	}

	/// <summary>
	/// Win32Exception that records both the Win32 API that was called and the method that called
	/// it. With the first constructor, an API named WlanScan and a calling method Scan give the
	/// Message "WIN32 API method failed : WlanScan in Scan calling Win32 API method WlanScan".
	/// </summary>
	public class WiFiException : Win32Exception
	{
		public WiFiException (string methodName, int win32ErrorCode) : base (win32ErrorCode, String.Format ("WIN32 API method failed : {0}", methodName))
		{
			apiMethod = methodName;
			methodSite = new System.Diagnostics.StackFrame (1).GetMethod ().Name;
		}

		/// <summary>
		/// Uses the fixed error code 1, so base.Message is the system text for that code. The
		/// reason is appended to Message only when it is not null or empty.
		/// </summary>
		public WiFiException (string methodName, string exReason) : base (1)
		{
			apiMethod = methodName;
			methodSite = new System.Diagnostics.StackFrame (1).GetMethod ().Name;
			reason = exReason;
		}

		public override string Message
		{
			get
			{
				var message = base.Message + " in " + methodSite + " calling Win32 API method " + apiMethod;
				if (!String.IsNullOrEmpty (reason))
					message += " with reason " + reason;
				return (message);
			}
		}

		private string apiMethod;
		private string methodSite;
		private string reason;
	}
}
