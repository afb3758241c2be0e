/*
 * Declares what a managed program needs to call the native wireless LAN service through P/Invoke:
 * numeric constants, enums, and sequential-layout structs whose field order and sizes must match
 * native memory exactly, plus the extern imports. A caller opens a client handle with
 * WlanOpenHandle. It passes that handle and an adapter Guid to the query, scan, network-list,
 * connect, disconnect and profile functions, and finally closes it with WlanCloseHandle. Functions
 * that hand back data return an IntPtr to native memory; the caller reads it through the list and
 * entry structs here, then releases it with WlanFreeMemory. Every import returns a UInt32 status
 * in which zero means success.
 */
using System;
using System.Runtime.InteropServices;

namespace DALTALIX.DriverIO.WiFi.WLan
{
    /// <summary>
    /// <para>Implements Windows XP SP3/Vista/7, win32 WLan API.</para>
    /// <para>Review source code in wlanapi.h, L2Cmn.h, wlanui.h</para>
    /// </summary>
    internal static class Api
    {
        #region ================ CONSTANTS ================

        internal const int WLAN_API_VERSION_1_0 = 1;
        internal const int WLAN_API_VERSION_2_0 = 2;

        /// <summary>
        /// Picks version 2 of the two defined above; WlanOpenHandle takes such a value as
        /// dwClientVersion and reports the version actually agreed in pdwNegotiatedVersion.
        /// </summary>
        internal const int WLAN_API_VERSION = WLAN_API_VERSION_2_0;
        /// <summary>
        /// A character count, not bytes: it is the SizeConst of every ByValTStr profile name and
        /// interface description below. With CharSet.Auto on Windows NT those buffers are Unicode,
        /// so each one takes 256 × 2 = 512 bytes of its struct.
        /// </summary>
        internal const int WLAN_MAX_NAME_LENGTH = 256;

        /// <summary>
        /// Profile flag bits: the low two mark a profile's scope and the two in the upper half mark
        /// its connection mode, so they combine with OR. For example, a per-user profile in auto
        /// mode is 0x00000002 | 0x00020000 = 0x00020002.
        /// </summary>
        internal const int WLAN_PROFILE_GROUP_POLICY = 0x00000001;
        internal const int WLAN_PROFILE_USER = 0x00000002;
        internal const int WLAN_PROFILE_CONNECTION_MODE_SET_BY_CLIENT = 0x00010000;
        internal const int WLAN_PROFILE_CONNECTION_MODE_AUTO = 0x00020000;

        internal const int WLAN_SET_EAPHOST_DATA_ALL_USERS = 0x0000001;

        internal const int DOT11_PSD_IE_MAX_DATA_SIZE = 240;
        internal const int DOT11_PSD_IE_MAX_ENTRY_NUMBER = 5;

        //
        // Section: Overall MSM LA error code.
        //

        internal const int WLAN_REASON_CODE_SUCCESS = 0;
        /// <summary>
        /// Equals the general range base plus one, 0x00010000 + 1 = 0x00010001, the same value
        /// L2_REASON_CODE_UNKNOWN computes near the end of the class.
        /// </summary>
        internal const int WLAN_REASON_CODE_UNKNOWN = 0x00010001;

        /// <summary>
        /// Width of each reason-code section; the section bases here sit at whole multiples of it.
        /// AC is 2 × 0x00010000 = 0x00020000, MSM 3 ×, MSMSEC 4 × and Profile 8 × (0x00080000),
        /// matching the L2_REASON_CODE_*_BASE values computed further down.
        /// </summary>
        internal const int WLAN_REASON_CODE_RANGE_SIZE = 0x00010000;

        /// <summary>
        /// Same value as WLAN_REASON_CODE_AC_BASE and L2_REASON_CODE_DOT11_AC_BASE, the section
        /// just above the general one.
        /// </summary>
        internal const int WLAN_REASON_CODE_BASE = 0x00020000;

        //
        // Section: ACM Error
        //
        //
        //Base
        //

        internal const int WLAN_REASON_CODE_AC_BASE = 0x00020000;

        //
        // AC Connect Offset
        //

        internal const int WLAN_REASON_CODE_AC_CONNECT_BASE = (WLAN_REASON_CODE_AC_BASE + WLAN_REASON_CODE_RANGE_SIZE / 2);

        //
        // Last of AC Error Code
        //

        internal const int WLAN_REASON_CODE_AC_END = (WLAN_REASON_CODE_AC_BASE + WLAN_REASON_CODE_RANGE_SIZE - 1);

        //
        // Section: Profile Error
        //
        //
        //Base
        //

        internal const int WLAN_REASON_CODE_PROFILE_BASE = 0x00080000;

        //
        // Profile Connect Offset
        //

        internal const int WLAN_REASON_CODE_PROFILE_CONNECT_BASE = (WLAN_REASON_CODE_PROFILE_BASE + WLAN_REASON_CODE_RANGE_SIZE / 2);

        //
        // Last of Profile Error Code
        //

        internal const int WLAN_REASON_CODE_PROFILE_END = (WLAN_REASON_CODE_PROFILE_BASE + WLAN_REASON_CODE_RANGE_SIZE - 1);

        //
        // Section: MSM Error
        //
        //
        //Base
        //

        internal const int WLAN_REASON_CODE_MSM_BASE = 0x00030000;

        //
        // MSM Connect Offset
        //

        internal const int WLAN_REASON_CODE_MSM_CONNECT_BASE = (WLAN_REASON_CODE_MSM_BASE + WLAN_REASON_CODE_RANGE_SIZE / 2);

        //
        // Last of MSM Error Code
        //

        internal const int WLAN_REASON_CODE_MSM_END = (WLAN_REASON_CODE_MSM_BASE + WLAN_REASON_CODE_RANGE_SIZE - 1);

        //
        // Section: MSMSEC Error
        //
        //
        //Base
        //

        internal const int WLAN_REASON_CODE_MSMSEC_BASE = 0x00040000;

        //
        // MSMSEC Connect Offset
        //

        internal const int WLAN_REASON_CODE_MSMSEC_CONNECT_BASE = (WLAN_REASON_CODE_MSMSEC_BASE + WLAN_REASON_CODE_RANGE_SIZE / 2);

        //
        // Last of MSMSEC Error Code
        //

        internal const int WLAN_REASON_CODE_MSMSEC_END = (WLAN_REASON_CODE_MSMSEC_BASE + WLAN_REASON_CODE_RANGE_SIZE - 1);

        //
        // Section ACM Offset
        //
        //
        //Network Compatibility
        //

        internal const int WLAN_REASON_CODE_NETWORK_NOT_COMPATIBLE = (WLAN_REASON_CODE_AC_BASE + 1);

        //
        // Profile Compatibility
        //


        internal const int WLAN_REASON_CODE_PROFILE_NOT_COMPATIBLE = (WLAN_REASON_CODE_AC_BASE + 2);

        //
        // Section: ACM Connect Offset
        //

        internal const int WLAN_REASON_CODE_NO_AUTO_CONNECTION = (WLAN_REASON_CODE_AC_CONNECT_BASE + 1);

        /// <summary>
        /// Values in this connect section count from 1 above WLAN_REASON_CODE_AC_CONNECT_BASE
        /// (0x00028000), so each holds the full code the service reports: NOT_VISIBLE is
        /// 0x00028002.
        /// </summary>
        internal const int WLAN_REASON_CODE_NOT_VISIBLE = (WLAN_REASON_CODE_AC_CONNECT_BASE + 2);

        internal const int WLAN_REASON_CODE_GP_DENIED = (WLAN_REASON_CODE_AC_CONNECT_BASE + 3);

        internal const int WLAN_REASON_CODE_USER_DENIED = (WLAN_REASON_CODE_AC_CONNECT_BASE + 4);

        internal const int WLAN_REASON_CODE_BSS_TYPE_NOT_ALLOWED = (WLAN_REASON_CODE_AC_CONNECT_BASE + 5);

        internal const int WLAN_REASON_CODE_IN_FAILED_LIST = (WLAN_REASON_CODE_AC_CONNECT_BASE + 6);

        internal const int WLAN_REASON_CODE_IN_BLOCKED_LIST = (WLAN_REASON_CODE_AC_CONNECT_BASE + 7);

        internal const int WLAN_REASON_CODE_SSID_LIST_TOO_LONG = (WLAN_REASON_CODE_AC_CONNECT_BASE + 8);

        internal const int WLAN_REASON_CODE_CONNECT_CALL_FAIL = (WLAN_REASON_CODE_AC_CONNECT_BASE + 9);

        internal const int WLAN_REASON_CODE_SCAN_CALL_FAIL = (WLAN_REASON_CODE_AC_CONNECT_BASE + 10);

        internal const int WLAN_REASON_CODE_NETWORK_NOT_AVAILABLE = (WLAN_REASON_CODE_AC_CONNECT_BASE + 11);


        internal const int WLAN_REASON_CODE_PROFILE_CHANGED_OR_DELETED = (WLAN_REASON_CODE_AC_CONNECT_BASE + 12);


        internal const int WLAN_REASON_CODE_KEY_MISMATCH = (WLAN_REASON_CODE_AC_CONNECT_BASE + 13);


        internal const int WLAN_REASON_CODE_USER_NOT_RESPOND = (WLAN_REASON_CODE_AC_CONNECT_BASE + 14);

        //
        // Section: Profile Offset
        //

        internal const int WLAN_REASON_CODE_INVALID_PROFILE_SCHEMA = (WLAN_REASON_CODE_PROFILE_BASE + 1);

        /// <summary>
        /// The profile codes count from WLAN_REASON_CODE_PROFILE_BASE without gaps, from
        /// INVALID_PROFILE_SCHEMA at 0x00080001 to TOO_MANY_SSID at 0x00080014.
        /// </summary>
        internal const int WLAN_REASON_CODE_PROFILE_MISSING = (WLAN_REASON_CODE_PROFILE_BASE + 2);

        internal const int WLAN_REASON_CODE_INVALID_PROFILE_NAME = (WLAN_REASON_CODE_PROFILE_BASE + 3);

        internal const int WLAN_REASON_CODE_INVALID_PROFILE_TYPE = (WLAN_REASON_CODE_PROFILE_BASE + 4);

        internal const int WLAN_REASON_CODE_INVALID_PHY_TYPE = (WLAN_REASON_CODE_PROFILE_BASE + 5);

        internal const int WLAN_REASON_CODE_MSM_SECURITY_MISSING = (WLAN_REASON_CODE_PROFILE_BASE + 6);

        internal const int WLAN_REASON_CODE_IHV_SECURITY_NOT_SUPPORTED = (WLAN_REASON_CODE_PROFILE_BASE + 7);

        internal const int WLAN_REASON_CODE_IHV_OUI_MISMATCH = (WLAN_REASON_CODE_PROFILE_BASE + 8);

        internal const int WLAN_REASON_CODE_IHV_OUI_MISSING = (WLAN_REASON_CODE_PROFILE_BASE + 9);

        internal const int WLAN_REASON_CODE_IHV_SETTINGS_MISSING = (WLAN_REASON_CODE_PROFILE_BASE + 10);

        internal const int WLAN_REASON_CODE_CONFLICT_SECURITY = (WLAN_REASON_CODE_PROFILE_BASE + 11);

        internal const int WLAN_REASON_CODE_SECURITY_MISSING = (WLAN_REASON_CODE_PROFILE_BASE + 12);

        internal const int WLAN_REASON_CODE_INVALID_BSS_TYPE = (WLAN_REASON_CODE_PROFILE_BASE + 13);

        internal const int WLAN_REASON_CODE_INVALID_ADHOC_CONNECTION_MODE = (WLAN_REASON_CODE_PROFILE_BASE + 14);

        internal const int WLAN_REASON_CODE_NON_BROADCAST_SET_FOR_ADHOC = (WLAN_REASON_CODE_PROFILE_BASE + 15);

        internal const int WLAN_REASON_CODE_AUTO_SWITCH_SET_FOR_ADHOC = (WLAN_REASON_CODE_PROFILE_BASE + 16);

        internal const int WLAN_REASON_CODE_AUTO_SWITCH_SET_FOR_MANUAL_CONNECTION = (WLAN_REASON_CODE_PROFILE_BASE + 17);

        internal const int WLAN_REASON_CODE_IHV_SECURITY_ONEX_MISSING = (WLAN_REASON_CODE_PROFILE_BASE + 18);

        internal const int WLAN_REASON_CODE_PROFILE_SSID_INVALID = (WLAN_REASON_CODE_PROFILE_BASE + 19);

        internal const int WLAN_REASON_CODE_TOO_MANY_SSID = (WLAN_REASON_CODE_PROFILE_BASE + 20);

        //
        // Section: MSM Offset
        //

        internal const int WLAN_REASON_CODE_UNSUPPORTED_SECURITY_SET_BY_OS = (WLAN_REASON_CODE_MSM_BASE + 1);

        /// <summary>
        /// These MSM network-compatibility codes run from WLAN_REASON_CODE_MSM_BASE + 1 to + 5
        /// (0x00030001 to 0x00030005).
        /// </summary>
        internal const int WLAN_REASON_CODE_UNSUPPORTED_SECURITY_SET = (WLAN_REASON_CODE_MSM_BASE + 2);

        internal const int WLAN_REASON_CODE_BSS_TYPE_UNMATCH = (WLAN_REASON_CODE_MSM_BASE + 3);

        internal const int WLAN_REASON_CODE_PHY_TYPE_UNMATCH = (WLAN_REASON_CODE_MSM_BASE + 4);

        internal const int WLAN_REASON_CODE_DATARATE_UNMATCH = (WLAN_REASON_CODE_MSM_BASE + 5);

        //
        // Section: MSM Connect Offset
        //

        internal const int WLAN_REASON_CODE_USER_CANCELLED = (WLAN_REASON_CODE_MSM_CONNECT_BASE + 1);

        /// <summary>
        /// MSM connect codes begin at WLAN_REASON_CODE_MSM_CONNECT_BASE + 1 (0x00038001) with
        /// WLAN_REASON_CODE_USER_CANCELLED and run to + 18.
        /// </summary>
        internal const int WLAN_REASON_CODE_ASSOCIATION_FAILURE = (WLAN_REASON_CODE_MSM_CONNECT_BASE + 2);

        internal const int WLAN_REASON_CODE_ASSOCIATION_TIMEOUT = (WLAN_REASON_CODE_MSM_CONNECT_BASE + 3);

        internal const int WLAN_REASON_CODE_PRE_SECURITY_FAILURE = (WLAN_REASON_CODE_MSM_CONNECT_BASE + 4);

        internal const int WLAN_REASON_CODE_START_SECURITY_FAILURE = (WLAN_REASON_CODE_MSM_CONNECT_BASE + 5);

        internal const int WLAN_REASON_CODE_SECURITY_FAILURE = (WLAN_REASON_CODE_MSM_CONNECT_BASE + 6);

        internal const int WLAN_REASON_CODE_SECURITY_TIMEOUT = (WLAN_REASON_CODE_MSM_CONNECT_BASE + 7);

        internal const int WLAN_REASON_CODE_ROAMING_FAILURE = (WLAN_REASON_CODE_MSM_CONNECT_BASE + 8);

        internal const int WLAN_REASON_CODE_ROAMING_SECURITY_FAILURE = (WLAN_REASON_CODE_MSM_CONNECT_BASE + 9);

        internal const int WLAN_REASON_CODE_ADHOC_SECURITY_FAILURE = (WLAN_REASON_CODE_MSM_CONNECT_BASE + 10);

        internal const int WLAN_REASON_CODE_DRIVER_DISCONNECTED = (WLAN_REASON_CODE_MSM_CONNECT_BASE + 11);


        internal const int WLAN_REASON_CODE_DRIVER_OPERATION_FAILURE = (WLAN_REASON_CODE_MSM_CONNECT_BASE + 12);


        internal const int WLAN_REASON_CODE_IHV_NOT_AVAILABLE = (WLAN_REASON_CODE_MSM_CONNECT_BASE + 13);


        internal const int WLAN_REASON_CODE_IHV_NOT_RESPONDING = (WLAN_REASON_CODE_MSM_CONNECT_BASE + 14);


        internal const int WLAN_REASON_CODE_DISCONNECT_TIMEOUT = (WLAN_REASON_CODE_MSM_CONNECT_BASE + 15);


        internal const int WLAN_REASON_CODE_INTERNAL_FAILURE = (WLAN_REASON_CODE_MSM_CONNECT_BASE + 16);


        internal const int WLAN_REASON_CODE_UI_REQUEST_TIMEOUT = (WLAN_REASON_CODE_MSM_CONNECT_BASE + 17);


        internal const int WLAN_REASON_CODE_TOO_MANY_SECURITY_ATTEMPTS = (WLAN_REASON_CODE_MSM_CONNECT_BASE + 18);

        ///
        /// Section: MSMSEC Offset
        ///

        internal const int WLAN_REASON_CODE_MSMSEC_MIN = WLAN_REASON_CODE_MSMSEC_BASE;

        //
        // Profile errors
        //
        internal const int WLAN_REASON_CODE_MSMSEC_PROFILE_INVALID_KEY_INDEX = (WLAN_REASON_CODE_MSMSEC_BASE + 1);
        /// <summary>
        /// Like the codes above, each MSMSEC profile error adds its offset to
        /// WLAN_REASON_CODE_MSMSEC_BASE, so the constant holds the full code. PSK_PRESENT is
        /// 0x00040000 + 2 = 0x00040002, and the last of the run, CAPABILITY_PROFILE_CIPHER, is
        /// 0x00040000 + 31 = 0x0004001F.
        /// </summary>
        internal const int WLAN_REASON_CODE_MSMSEC_PROFILE_PSK_PRESENT = (WLAN_REASON_CODE_MSMSEC_BASE + 2);
        internal const int WLAN_REASON_CODE_MSMSEC_PROFILE_KEY_LENGTH = (WLAN_REASON_CODE_MSMSEC_BASE + 3);
        internal const int WLAN_REASON_CODE_MSMSEC_PROFILE_PSK_LENGTH = (WLAN_REASON_CODE_MSMSEC_BASE + 4);
        internal const int WLAN_REASON_CODE_MSMSEC_PROFILE_NO_AUTH_CIPHER_SPECIFIED = (WLAN_REASON_CODE_MSMSEC_BASE + 5);
        internal const int WLAN_REASON_CODE_MSMSEC_PROFILE_TOO_MANY_AUTH_CIPHER_SPECIFIED = (WLAN_REASON_CODE_MSMSEC_BASE + 6);
        internal const int WLAN_REASON_CODE_MSMSEC_PROFILE_DUPLICATE_AUTH_CIPHER = (WLAN_REASON_CODE_MSMSEC_BASE + 7);
        internal const int WLAN_REASON_CODE_MSMSEC_PROFILE_RAWDATA_INVALID = (WLAN_REASON_CODE_MSMSEC_BASE + 8);
        internal const int WLAN_REASON_CODE_MSMSEC_PROFILE_INVALID_AUTH_CIPHER = (WLAN_REASON_CODE_MSMSEC_BASE + 9);
        internal const int WLAN_REASON_CODE_MSMSEC_PROFILE_ONEX_DISABLED = (WLAN_REASON_CODE_MSMSEC_BASE + 10);
        internal const int WLAN_REASON_CODE_MSMSEC_PROFILE_ONEX_ENABLED = (WLAN_REASON_CODE_MSMSEC_BASE + 11);
        internal const int WLAN_REASON_CODE_MSMSEC_PROFILE_INVALID_PMKCACHE_MODE = (WLAN_REASON_CODE_MSMSEC_BASE + 12);
        internal const int WLAN_REASON_CODE_MSMSEC_PROFILE_INVALID_PMKCACHE_SIZE = (WLAN_REASON_CODE_MSMSEC_BASE + 13);
        internal const int WLAN_REASON_CODE_MSMSEC_PROFILE_INVALID_PMKCACHE_TTL = (WLAN_REASON_CODE_MSMSEC_BASE + 14);
        internal const int WLAN_REASON_CODE_MSMSEC_PROFILE_INVALID_PREAUTH_MODE = (WLAN_REASON_CODE_MSMSEC_BASE + 15);
        internal const int WLAN_REASON_CODE_MSMSEC_PROFILE_INVALID_PREAUTH_THROTTLE = (WLAN_REASON_CODE_MSMSEC_BASE + 16);
        internal const int WLAN_REASON_CODE_MSMSEC_PROFILE_PREAUTH_ONLY_ENABLED = (WLAN_REASON_CODE_MSMSEC_BASE + 17);

        /// <summary>
        /// The capability codes continue the same count at 18 to 21, that is 0x00040012 to
        /// 0x00040015.
        /// </summary>
        internal const int WLAN_REASON_CODE_MSMSEC_CAPABILITY_NETWORK = (WLAN_REASON_CODE_MSMSEC_BASE + 18);
        internal const int WLAN_REASON_CODE_MSMSEC_CAPABILITY_NIC = (WLAN_REASON_CODE_MSMSEC_BASE + 19);
        internal const int WLAN_REASON_CODE_MSMSEC_CAPABILITY_PROFILE = (WLAN_REASON_CODE_MSMSEC_BASE + 20);
        internal const int WLAN_REASON_CODE_MSMSEC_CAPABILITY_DISCOVERY = (WLAN_REASON_CODE_MSMSEC_BASE + 21);

        /// <summary>
        /// Offsets 22 to 24 give 0x00040016 to 0x00040018.
        /// </summary>
        internal const int WLAN_REASON_CODE_MSMSEC_PROFILE_PASSPHRASE_CHAR = (WLAN_REASON_CODE_MSMSEC_BASE + 22);
        internal const int WLAN_REASON_CODE_MSMSEC_PROFILE_KEYMATERIAL_CHAR = (WLAN_REASON_CODE_MSMSEC_BASE + 23);
        internal const int WLAN_REASON_CODE_MSMSEC_PROFILE_WRONG_KEYTYPE = (WLAN_REASON_CODE_MSMSEC_BASE + 24);

        /// <summary>
        /// 0x00040000 + 25 = 0x00040019.
        /// </summary>
        internal const int WLAN_REASON_CODE_MSMSEC_MIXED_CELL = (WLAN_REASON_CODE_MSMSEC_BASE + 25);

        internal const int WLAN_REASON_CODE_MSMSEC_PROFILE_AUTH_TIMERS_INVALID = (WLAN_REASON_CODE_MSMSEC_BASE + 26);
        internal const int WLAN_REASON_CODE_MSMSEC_PROFILE_INVALID_GKEY_INTV = (WLAN_REASON_CODE_MSMSEC_BASE + 27);

        /// <summary>
        /// 0x00040000 + 28 = 0x0004001C.
        /// </summary>
        internal const int WLAN_REASON_CODE_MSMSEC_TRANSITION_NETWORK = (WLAN_REASON_CODE_MSMSEC_BASE + 28);

        internal const int WLAN_REASON_CODE_MSMSEC_PROFILE_KEY_UNMAPPED_CHAR = (WLAN_REASON_CODE_MSMSEC_BASE + 29);

        internal const int WLAN_REASON_CODE_MSMSEC_CAPABILITY_PROFILE_AUTH = (WLAN_REASON_CODE_MSMSEC_BASE + 30);
        internal const int WLAN_REASON_CODE_MSMSEC_CAPABILITY_PROFILE_CIPHER = (WLAN_REASON_CODE_MSMSEC_BASE + 31);

        //
        // Connection/Authentication errors
        //

        internal const int WLAN_REASON_CODE_MSMSEC_UI_REQUEST_FAILURE = (WLAN_REASON_CODE_MSMSEC_CONNECT_BASE + 1);
        /// <summary>
        /// The connection and authentication errors count from WLAN_REASON_CODE_MSMSEC_CONNECT_BASE
        /// (0x00048000), + 1 through + 22, above the profile errors just before them.
        /// </summary>
        internal const int WLAN_REASON_CODE_MSMSEC_AUTH_START_TIMEOUT = (WLAN_REASON_CODE_MSMSEC_CONNECT_BASE + 2);
        internal const int WLAN_REASON_CODE_MSMSEC_AUTH_SUCCESS_TIMEOUT = (WLAN_REASON_CODE_MSMSEC_CONNECT_BASE + 3);
        internal const int WLAN_REASON_CODE_MSMSEC_KEY_START_TIMEOUT = (WLAN_REASON_CODE_MSMSEC_CONNECT_BASE + 4);
        internal const int WLAN_REASON_CODE_MSMSEC_KEY_SUCCESS_TIMEOUT = (WLAN_REASON_CODE_MSMSEC_CONNECT_BASE + 5);
        internal const int WLAN_REASON_CODE_MSMSEC_M3_MISSING_KEY_DATA = (WLAN_REASON_CODE_MSMSEC_CONNECT_BASE + 6);
        internal const int WLAN_REASON_CODE_MSMSEC_M3_MISSING_IE = (WLAN_REASON_CODE_MSMSEC_CONNECT_BASE + 7);
        internal const int WLAN_REASON_CODE_MSMSEC_M3_MISSING_GRP_KEY = (WLAN_REASON_CODE_MSMSEC_CONNECT_BASE + 8);
        internal const int WLAN_REASON_CODE_MSMSEC_PR_IE_MATCHING = (WLAN_REASON_CODE_MSMSEC_CONNECT_BASE + 9);
        internal const int WLAN_REASON_CODE_MSMSEC_SEC_IE_MATCHING = (WLAN_REASON_CODE_MSMSEC_CONNECT_BASE + 10);
        internal const int WLAN_REASON_CODE_MSMSEC_NO_PAIRWISE_KEY = (WLAN_REASON_CODE_MSMSEC_CONNECT_BASE + 11);
        internal const int WLAN_REASON_CODE_MSMSEC_G1_MISSING_KEY_DATA = (WLAN_REASON_CODE_MSMSEC_CONNECT_BASE + 12);
        internal const int WLAN_REASON_CODE_MSMSEC_G1_MISSING_GRP_KEY = (WLAN_REASON_CODE_MSMSEC_CONNECT_BASE + 13);
        internal const int WLAN_REASON_CODE_MSMSEC_PEER_INDICATED_INSECURE = (WLAN_REASON_CODE_MSMSEC_CONNECT_BASE + 14);
        internal const int WLAN_REASON_CODE_MSMSEC_NO_AUTHENTICATOR = (WLAN_REASON_CODE_MSMSEC_CONNECT_BASE + 15);
        internal const int WLAN_REASON_CODE_MSMSEC_NIC_FAILURE = (WLAN_REASON_CODE_MSMSEC_CONNECT_BASE + 16);
        internal const int WLAN_REASON_CODE_MSMSEC_CANCELLED = (WLAN_REASON_CODE_MSMSEC_CONNECT_BASE + 17);
        internal const int WLAN_REASON_CODE_MSMSEC_KEY_FORMAT = (WLAN_REASON_CODE_MSMSEC_CONNECT_BASE + 18);
        internal const int WLAN_REASON_CODE_MSMSEC_DOWNGRADE_DETECTED = (WLAN_REASON_CODE_MSMSEC_CONNECT_BASE + 19);
        internal const int WLAN_REASON_CODE_MSMSEC_PSK_MISMATCH_SUSPECTED = (WLAN_REASON_CODE_MSMSEC_CONNECT_BASE + 20);
        internal const int WLAN_REASON_CODE_MSMSEC_FORCED_FAILURE = (WLAN_REASON_CODE_MSMSEC_CONNECT_BASE + 21);
        internal const int WLAN_REASON_CODE_MSMSEC_SECURITY_UI_FAILURE = (WLAN_REASON_CODE_MSMSEC_CONNECT_BASE + 22);

        internal const int WLAN_REASON_CODE_MSMSEC_MAX = WLAN_REASON_CODE_MSMSEC_END;

        /// <summary>
        /// Bits of WlanAvailableNetwork.dwFlags, tested with a mask. A network that is connected
        /// and also has a saved profile reports 0x1 | 0x2 = 0x3.
        /// </summary>
        internal const int WLAN_AVAILABLE_NETWORK_CONNECTED = 0x00000001;
        internal const int WLAN_AVAILABLE_NETWORK_HAS_PROFILE = 0x00000002;
        internal const int WLAN_AVAILABLE_NETWORK_CONSOLE_USER_PROFILE = 0x00000004;

        /// <summary>
        /// Request bits for the dwFlags argument of WlanGetAvailableNetworkList. They reuse the
        /// values 0x1 and 0x2 of the bits above but belong to a different field, so the two groups
        /// are not interchangeable.
        /// </summary>
        internal const int WLAN_AVAILABLE_NETWORK_INCLUDE_ALL_ADHOC_PROFILES = 0x00000001;
        internal const int WLAN_AVAILABLE_NETWORK_INCLUDE_ALL_MANUAL_HIDDEN_PROFILES = 0x00000002;

        /// <summary>
        /// Slot count of WLAN_RATE_SET.usRateSet; as UInt16 entries the inline array takes 126 × 2
        /// = 252 bytes of every WLAN_BSS_ENTRY.
        /// </summary>
        internal const int DOT11_RATE_SET_MAX_LENGTH = 126;
        /// <summary>
        /// Slot count of WlanAvailableNetwork.dot11PhyTypes; the array is always marshalled at this
        /// length whatever the network supports.
        /// </summary>
        internal const int WLAN_MAX_PHY_TYPE_NUMBER = 8;

        /// <summary>
        /// Bits for WLAN_CONNECTION_PARAMETERS.dwFlags, combined with OR; 0 requests none of them.
        /// </summary>
        internal const int WLAN_CONNECTION_HIDDEN_NETWORK = 0x00000001;
        internal const int WLAN_CONNECTION_ADHOC_JOIN_ONLY = 0x00000002;
        internal const int WLAN_CONNECTION_IGNORE_PRIVACY_BIT = 0x00000004;

        /// <summary>
        /// Value meant for the dwClientVersion of WlanUIEditProfile, which is versioned separately
        /// from the WLAN_API_VERSION used with wlanapi.dll.
        /// </summary>
        internal const int WLAN_UI_API_VERSION = 1;
        internal const int WLAN_UI_API_INITIAL_VERSION = 1;

        /// <summary>
        /// Sizes DOT11_SSID.SSID. Because DOT11_SSID declares no CharSet, the string marshals as
        /// ANSI, one byte per character, giving a 32-byte buffer.
        /// </summary>
        internal const int DOT11_SSID_MAX_LENGTH = 32;

        #endregion

        #region dot11BSSType

        /// <summary>
        /// Values keep the native numbering starting at 1; dot11_BSS_type_any is the value to pass
        /// where no filtering by BSS type is wanted, such as the dot11BssType argument of
        /// WlanGetNetworkBssList.
        /// </summary>
        internal enum DOT11_BSS_TYPE
        {
            dot11_BSS_type_infrastructure = 1,
            dot11_BSS_type_independent = 2,
            dot11_BSS_type_any = 3,
        }

        /// <summary>
        /// Layout is the 36-byte DOT11_SSID followed by the 4-byte BSS type enum, 40 bytes in all
        /// under Pack = 4.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct DOT11_NETWORK
        {
            internal DOT11_SSID dot11Ssid;
            internal DOT11_BSS_TYPE dot11BssType;
        }

        #endregion

        #region DOT11_PHY_TYPE

        /// <summary>
        /// dot11_phy_type_any is an alias of dot11_phy_type_unknown, both 0. A 0 read from native
        /// memory therefore formats as whichever of the two names the enum formatter picks, so
        /// tests should compare values, not names.
        /// </summary>
        internal enum DOT11_PHY_TYPE
        {
            dot11_phy_type_unknown = 0,
            dot11_phy_type_any = dot11_phy_type_unknown,
            dot11_phy_type_ANY = dot11_phy_type_unknown,
            dot11_phy_type_fhss = 1,
            dot11_phy_type_dsss = 2,
            dot11_phy_type_irbaseband = 3,
            dot11_phy_type_ofdm = 4,
            dot11_phy_type_hrdsss = 5,
            dot11_phy_type_erp = 6,
        }

        #endregion

        #region Dot11AuthAlgorithm

        /// <summary>
        /// Members whose name would otherwise begin with a digit carry a leading underscore, since
        /// C# identifiers cannot start with one; only the numeric values have to match the native
        /// side.
        /// </summary>
        internal enum Dot11AuthenticationAlgorithm
        {
            _80211_OPEN = 1,
            _80211_SHARED_KEY = 2,
            WPA = 3,
            WPA_PSK = 4,
            WPA_NONE = 5,
            RSNA = 6,
            RSNA_PSK = 7,
        }

        #endregion

        #region Dot11CipherAlgorithm

        /// <summary>
        /// WPA_USE_GROUP and RSN_USE_GROUP share 0x100, so a value read back cannot tell them
        /// apart. WEP, 0x101, is 0x100 plus the WEP40 value 0x01.
        /// </summary>
        internal enum Dot11CipherAlgorithm
        {
            NONE = 0x00,
            WEP40 = 0x01,
            TKIP = 0x02,
            CCMP = 0x04,
            WEP104 = 0x05,
            WPA_USE_GROUP = 0x00000100,
            RSN_USE_GROUP = 0x00000100,
            WEP = 0x00000101,
        }

        #endregion

        #region Structs of WLAN

        /// <summary>
        /// Numbered 0 to 5 as on the native side. WLAN_CONNECTION_PARAMETERS uses it to choose the
        /// mode passed to WlanConnect, and WLAN_CONNECTION_ATTRIBUTES uses it to report the mode of
        /// the current connection.
        /// </summary>
        internal enum WLAN_CONNECTION_MODE
        {
            wlan_connection_mode_profile = 0,
            wlan_connection_mode_temporary_profile = 1,
            wlan_connection_mode_discovery_secure = 2,
            wlan_connection_mode_discovery_unsecure = 3,
            wlan_connection_mode_auto = 4,
            wlan_connection_mode_invalid = 5,
        } // WLAN_CONNECTION_MODE;

        /// <summary>
        /// With CharSet.Auto the 256-character name is Unicode on Windows NT, so the struct is 512
        /// bytes of name plus the 4-byte dwFlags, 516 bytes in all.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto, Pack = 4)]
        internal struct WLAN_PROFILE_INFO
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = WLAN_MAX_NAME_LENGTH)]
            internal string strProfileName;
            /// <summary>
            /// Holds bits such as WLAN_PROFILE_GROUP_POLICY and WLAN_PROFILE_USER; test them with a
            /// mask.
            /// </summary>
            internal uint dwFlags;
        }

        /// <summary>
        /// Public twin of the internal WlanInterfaceState below, with the same values 0 to 7, so a
        /// cast between the two keeps the meaning. WLAN_CONNECTION_ATTRIBUTES uses this one and
        /// WlanInterfaceInfo the other.
        /// </summary>
        public enum WLAN_INTERFACE_STATE
        {
            wlan_interface_state_not_ready = 0,
            wlan_interface_state_connected = 1,
            wlan_interface_state_ad_hoc_network_formed = 2,
            wlan_interface_state_disconnecting = 3,
            wlan_interface_state_disconnected = 4,
            wlan_interface_state_associating = 5,
            wlan_interface_state_discovering = 6,
            wlan_interface_state_authenticating = 7
        }

        /// <summary>
        /// Members without an initializer count up from the previous one. autoconf_enabled is 1,
        /// interface_state 6, current_connection 7 and hosted_network_capable 15, while statistics
        /// and rssi follow msm_start as 0x10000101 and 0x10000102. The *_start and *_end members
        /// bound each group's range, so an opcode's group can be found by comparing against them.
        /// </summary>
        internal enum WLAN_INTF_OPCODE
        {
            wlan_intf_opcode_autoconf_start = 0x000000000,
            wlan_intf_opcode_autoconf_enabled,
            wlan_intf_opcode_background_scan_enabled,
            wlan_intf_opcode_media_streaming_mode,
            wlan_intf_opcode_radio_state,
            wlan_intf_opcode_bss_type,
            wlan_intf_opcode_interface_state,
            wlan_intf_opcode_current_connection,
            wlan_intf_opcode_channel_number,
            wlan_intf_opcode_supported_infrastructure_auth_cipher_pairs,
            wlan_intf_opcode_supported_adhoc_auth_cipher_pairs,
            wlan_intf_opcode_supported_country_or_region_string_list,
            wlan_intf_opcode_current_operation_mode,
            wlan_intf_opcode_supported_safe_mode,
            wlan_intf_opcode_certified_safe_mode,
            wlan_intf_opcode_hosted_network_capable,
            wlan_intf_opcode_autoconf_end = 0x0fffffff,

            wlan_intf_opcode_msm_start = 0x10000100,
            wlan_intf_opcode_statistics,
            wlan_intf_opcode_rssi,
            wlan_intf_opcode_msm_end = 0x1fffffff,

            wlan_intf_opcode_security_start = 0x20010000,
            wlan_intf_opcode_security_end = 0x2fffffff,

            wlan_intf_opcode_ihv_start = 0x30000000,
            wlan_intf_opcode_ihv_end = 0x3fffffff
        }

        /// <summary>
        /// A string field without MarshalAs in a CharSet.Unicode struct marshals as a pointer to a
        /// null-terminated UTF-16 copy, and a null string becomes a zero pointer. The two IntPtr
        /// fields carry native memory the caller prepares, or IntPtr.Zero when unused.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WLAN_CONNECTION_PARAMETERS
        {
            public WLAN_CONNECTION_MODE wlanConnectionMode;
            public string strProfile;
            /// <summary>
            /// Whatever pDot11Ssid or pDesiredBssidList points to must stay allocated until
            /// WlanConnect returns, and is freed afterwards by whoever allocated it.
            /// </summary>
            public IntPtr pDot11Ssid;
            public IntPtr pDesiredBssidList;
            public DOT11_BSS_TYPE dot11BssType;
            /// <summary>
            /// Takes the WLAN_CONNECTION_* bits declared with the constants.
            /// </summary>
            public uint dwFlags;
        }

        /// <summary>
        /// Has no StructLayout attribute, so the C# defaults apply: sequential order and ANSI
        /// strings. That gives a 4-byte length followed by a 32-byte buffer, 36 bytes, and
        /// SSIDLength says how many bytes of the buffer belong to the name.
        /// </summary>
        internal struct DOT11_SSID
        {
            internal int SSIDLength;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = (int)DOT11_SSID_MAX_LENGTH)]
            internal string SSID;
        }

        /// <summary>
        /// A fixed block of 4 + 126 × 2 = 256 bytes embedded in every WLAN_BSS_ENTRY;
        /// uRateSetLength tells how much of usRateSet is filled, and the rest is padding.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct WLAN_RATE_SET
        {
            internal int uRateSetLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = DOT11_RATE_SET_MAX_LENGTH)]
            internal UInt16[] usRateSet;
        }

        /// <summary>
        /// NotificationSource holds one of the L2_NOTIFICATION_SOURCE_* bits declared at the end of
        /// the class. pData is an inline fixed 1024-byte array, and dwDataSize tells how many of
        /// those bytes are meaningful.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct L2_NOTIFICATION_DATA
        {
            internal uint NotificationSource;
            internal uint NotificationCode;
            internal Guid InterfaceGuid;
            internal uint dwDataSize;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = (int)1024)]
            internal Byte[] pData;
        }

        /// <summary>
        /// Layout is the 36-byte SSID, the 4-byte BSS type and the 6-byte BSSID. Under Pack = 4,
        /// two bytes of padding follow the BSSID so that dot11PhyType starts at offset 48, giving
        /// 68 bytes in total.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Auto)]
        internal  struct WLAN_ASSOCIATION_ATTRIBUTES
        {
		    internal DOT11_SSID dot11Ssid;
		    internal DOT11_BSS_TYPE dot11BssType;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] dot11Bssid;
            internal DOT11_PHY_TYPE dot11PhyType;
            internal int uDot11PhyIndex;
            internal int wlanSignalQuality;
            internal int ulRxRate;
            internal int ulTxRate;
	    }

        /// <summary>
        /// Header of a variable-length native list: two uints followed by dwNumberOfItems entries.
        /// SizeConst = 1 makes the marshaller copy only the first WLAN_BSS_ENTRY, so entry i is
        /// read from the returned pointer at 8 + i × Marshal.SizeOf(typeof(WLAN_BSS_ENTRY)).
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct WLAN_BSS_LIST
        {
		    internal uint dwTotalSize;
		    internal uint dwNumberOfItems;
		    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
		    internal WLAN_BSS_ENTRY[] wlanBssEntries;
	    }

        /// <summary>
        /// ulIeOffset and ulIeSize locate extra bytes relative to the entry inside the native
        /// block. They are usable only while that block is still allocated, that is, before
        /// WlanFreeMemory.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct WLAN_BSS_ENTRY
        {
		    internal DOT11_SSID dot11Ssid;
		    internal int uPhyId;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] dot11Bssid;
		    internal DOT11_BSS_TYPE dot11BssType;
		    internal DOT11_PHY_TYPE dot11BssPhyType;
		    internal int lRssi;
		    internal int uLinkQuality;
		    /// <summary>
		    /// Marshalled as a single byte, so this field takes 1 byte, unlike the int flags
		    /// elsewhere.
		    /// </summary>
		    [MarshalAs(UnmanagedType.U1)]
		    internal bool bInRegDomain;
		    internal UInt16 usBeaconPeriod;
		    /// <summary>
		    /// The two UInt64 timestamps align to 4 bytes, not 8, because Pack = 4 caps field
		    /// alignment.
		    /// </summary>
		    internal UInt64 ullTimestamp;
		    internal UInt64 ullHostTimestamp;
		    internal UInt16 usCapabilityInformation;
		    internal int ulChCenterFrequency;
		    internal WLAN_RATE_SET wlanRateSet;
		    internal int ulIeOffset;
		    internal int ulIeSize;
        }

        /// <summary>
        /// Nests WLAN_ASSOCIATION_ATTRIBUTES and WLAN_SECURITY_ATTRIBUTES by value, so their sizes
        /// add straight into this struct. This is the shape of the block WlanQueryInterface returns
        /// for wlan_intf_opcode_current_connection.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Auto)]
        internal struct WLAN_CONNECTION_ATTRIBUTES
        {
		    /// <summary>
		    /// Enum fields read from native memory accept any int, so a value outside the declared
		    /// members still converts, just without a name.
		    /// </summary>
		    internal WLAN_INTERFACE_STATE isState;
		    internal WLAN_CONNECTION_MODE wlanConnectionMode;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = WLAN_MAX_NAME_LENGTH)]
		    internal string strProfileName;
		    internal WLAN_ASSOCIATION_ATTRIBUTES wlanAssociationAttributes;
		    internal WLAN_SECURITY_ATTRIBUTES wlanSecurityAttributes;
	    }

        /// <summary>
        /// bSecurityEnabled and bOneXEnabled are ints standing for Win32 BOOL: any nonzero value
        /// means true.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Auto)]
        internal struct WLAN_SECURITY_ATTRIBUTES
        {
		    internal int bSecurityEnabled;
		    internal int bOneXEnabled;
		    internal Dot11AuthenticationAlgorithm dot11DefaultAuthAlgorithm;
		    internal Dot11CipherAlgorithm dot11DefaultCipherAlgorithm;
	    }

        /// <summary>
        /// One entry of the native available-network list. The b-prefixed ints are BOOLs (nonzero
        /// is true), and dwFlags carries the WLAN_AVAILABLE_NETWORK_CONNECTED, _HAS_PROFILE and
        /// _CONSOLE_USER_PROFILE bits.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Auto)]
        internal struct WlanAvailableNetwork
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = WLAN_MAX_NAME_LENGTH)]
            internal string strProfileName;
            internal DOT11_SSID dot11Ssid;
            internal DOT11_BSS_TYPE dot11BssType;
            internal int uNumberOfBssids;
            internal int bNetworkConnectable; // false if network not connectable
            internal uint wlanNotConnectableReason; // one of Api.WLAN_REASON_CODE enums
            internal int uNumberOfPhyTypes;
            /// <summary>
            /// The array always has eight slots; uNumberOfPhyTypes gives how many are valid, and
            /// bMorePhyTypes is nonzero when the network supports more types than fit.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = (int)WLAN_MAX_PHY_TYPE_NUMBER)]
            internal DOT11_PHY_TYPE[] dot11PhyTypes;
            internal int bMorePhyTypes;
            internal int wlanSignalQuality;
            internal int bSecurityEnabled;
            internal Dot11AuthenticationAlgorithm dot11DefaultAuthAlgorithm;
            internal Dot11CipherAlgorithm dot11DefaultCipherAlgorithm;
            internal uint dwFlags;
            internal uint dwReserved;
        }

        /// <summary>
        /// Header of the list WlanGetAvailableNetworkList returns: a count, an index field, then
        /// the entries. Only Networks[0] is marshalled because of SizeConst = 1, and entry i lies
        /// at the returned pointer plus 8 + i × Marshal.SizeOf(typeof(WlanAvailableNetwork)). The
        /// count comes from dwNumberOfItems, not from Networks.Length.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct WlanAvailableNetworkList
        {
            internal uint dwNumberOfItems;
            internal uint dwIndex;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
            internal WlanAvailableNetwork[] Networks;
        }

        /// <summary>
        /// One adapter as listed by WlanEnumInterfaces. Its Guid is what the other imports take by
        /// ref to pick the adapter.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Auto)]
        internal struct WlanInterfaceInfo
        {
            internal Guid InterfaceGuid;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = WLAN_MAX_NAME_LENGTH)]
            internal string strInterfaceDescription;
            internal WlanInterfaceState isState;
        }

        /// <summary>
        /// Same header-plus-entries shape as WlanAvailableNetworkList, but with int counts; entry i
        /// sits at the pointer from WlanEnumInterfaces plus 8 + i ×
        /// Marshal.SizeOf(typeof(WlanInterfaceInfo)).
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct WlanInterfaceInfoList
        {
            internal int dwNumberOfItems;
            internal int dwIndex;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
            internal WlanInterfaceInfo[] InterfaceInfo;
        }

        /// <summary>
        /// Internal twin of WLAN_INTERFACE_STATE with the same numbers under shorter names.
        /// </summary>
        internal enum WlanInterfaceState
        {
            NotReady = 0,
            Connected = 1,
            AdHocNetworkFormed = 2,
            Disconnecting = 3,
            Disconnected = 4,
            Associating = 5,
            Discovering = 6,
            Authenticating = 7
        }

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct WlanRawData
        {
            internal uint dwDataSize;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
            internal byte[][] DataBlob;
        }

        #endregion
        #region WLAN APIs

		/// <summary>
		/// Opens the client session; pass a value such as WLAN_API_VERSION and 0 for pReserved. On
		/// a zero return, phClientIntPtr holds the handle the other wlanapi.dll imports take first,
		/// and pdwNegotiatedVersion holds the agreed version.
		/// </summary>
		[DllImport("wlanapi.dll", EntryPoint="WlanOpenHandle")]
		internal static extern UInt32 WlanOpenHandle(Int32 dwClientVersion, Int32 pReserved, out Int32 pdwNegotiatedVersion, out IntPtr phClientIntPtr);

		/// <summary>
		/// Ends a session opened by WlanOpenHandle; each opened handle needs one close, and the
		/// handle must not be used afterwards.
		/// </summary>
		[DllImport("wlanapi.dll", EntryPoint="WlanCloseHandle")]
		internal static extern UInt32 WlanCloseHandle(IntPtr hClientIntPtr, Int32 pReserved);

        /// <summary>
        /// On success, ppInterfaceList points to native memory shaped as WlanInterfaceInfoList.
        /// Release it with WlanFreeMemory only after the entries have been copied out, since they
        /// live in that block.
        /// </summary>
        [DllImport("wlanapi.dll", EntryPoint = "WlanEnumInterfaces")]
        internal static extern UInt32 WlanEnumInterfaces(IntPtr hClientIntPtr, Int32 pReserved, out IntPtr ppInterfaceList);

        /// <summary>
        /// The opcode decides what ppData points to, and pdwDataSize gives its byte count. For
        /// example, wlan_intf_opcode_current_connection (7) yields a WLAN_CONNECTION_ATTRIBUTES
        /// block. The returned block is freed with WlanFreeMemory, and pWlanOpCodeValueType may be
        /// IntPtr.Zero.
        /// </summary>
        [DllImport("wlanapi.dll", EntryPoint = "WlanQueryInterface")]
        internal static extern UInt32 WlanQueryInterface(IntPtr hClientIntPtr, ref Guid pInterfaceGuid, WLAN_INTF_OPCODE OpCode, IntPtr pReserved, out Int32 pdwDataSize, ref IntPtr ppData, IntPtr pWlanOpCodeValueType);

        /// <summary>
        /// Asks the adapter picked by pInterfaceGuid to scan; pDot11Ssid may be IntPtr.Zero to scan
        /// without a specific SSID. The call returns once the request is accepted, so a list read
        /// straight afterwards may not yet reflect the new scan.
        /// </summary>
        [DllImport("wlanapi.dll", EntryPoint = "WlanScan")]
        internal static extern UInt32 WlanScan(IntPtr hClientIntPtr, ref Guid pInterfaceGuid, IntPtr pDot11Ssid, out IntPtr pWlanRawData, Int32 pReserved);

        /// <summary>
        /// dwFlags takes the WLAN_AVAILABLE_NETWORK_INCLUDE_ALL_* bits or 0. The block at
        /// ppAvailableNetworkList is read through WlanAvailableNetworkList and released with
        /// WlanFreeMemory.
        /// </summary>
        [DllImport("wlanapi.dll", EntryPoint = "WlanGetAvailableNetworkList")]
        internal static extern UInt32 WlanGetAvailableNetworkList(IntPtr hClientIntPtr, ref Guid pInterfaceGuid, Int32 dwFlags, Int32 pReserved, out IntPtr ppAvailableNetworkList);

        /// <summary>
        /// Returns a WLAN_BSS_LIST block. With pDot11Ssid set to IntPtr.Zero, the BSS type and
        /// security arguments do not filter, and every BSS entry is listed. The C# bool marshals as
        /// a 4-byte BOOL.
        /// </summary>
        [DllImport("wlanapi.dll", EntryPoint = "WlanGetNetworkBssList")]
        internal static extern UInt32 WlanGetNetworkBssList(IntPtr hClientIntPtr, ref Guid pInterfaceGuid, IntPtr pDot11Ssid, DOT11_BSS_TYPE dot11BssType,
                                                            bool bSecurityEnabled, Int32 pReserved, out IntPtr ppWlanBssList);

        /// <summary>
        /// pConnectionParameters goes by ref, so the marshaller builds the native struct, including
        /// the UTF-16 copy of strProfile, only for the duration of the call. A zero return means
        /// the request was accepted; the result of the connection attempt itself is reported
        /// separately.
        /// </summary>
        [DllImport("wlanapi.dll", EntryPoint = "WlanConnect", CharSet = CharSet.Unicode)]
        internal static extern UInt32 WlanConnect(IntPtr hClientHandle, ref Guid pInterfaceGuid, ref WLAN_CONNECTION_PARAMETERS pConnectionParameters, IntPtr pReserved);

        [DllImport("wlanapi.dll", EntryPoint = "WlanDisconnect")]
        internal static extern UInt32 WlanDisconnect(IntPtr hClientIntPtr, ref Guid pInterfaceGuid, Int32 pReserved);

        /// <summary>
        /// Reads a saved profile as XML into pstrProfileXml. pdwFlags and pdwGrantedAccess are ref,
        /// so C# requires them to be assigned before the call; on return, pdwFlags carries bits
        /// such as WLAN_PROFILE_USER or WLAN_PROFILE_GROUP_POLICY.
        /// </summary>
        [DllImport("wlanapi.dll", EntryPoint = "WlanGetProfile", CharSet = CharSet.Unicode)]
        internal static extern UInt32 WlanGetProfile(IntPtr hClientHandle, ref Guid pInterfaceGuid, String strProfileName, IntPtr pReserved, out IntPtr pstrProfileXml, ref uint pdwFlags, ref uint pdwGrantedAccess);

        /// <summary>
        /// The profile name travels as a UTF-16 string because of CharSet.Unicode; the interface
        /// Guid selects which adapter's profile is removed.
        /// </summary>
        [DllImport("wlanapi.dll", EntryPoint = "WlanDeleteProfile", CharSet = CharSet.Unicode)]
        internal static extern UInt32 WlanDeleteProfile(IntPtr hClientIntPtr, ref Guid pInterfaceGuid, string strProfileName, IntPtr pReserved);

        /// <summary>
        /// Releases blocks handed out by WlanEnumInterfaces, WlanQueryInterface,
        /// WlanGetAvailableNetworkList and WlanGetNetworkBssList. Structs already copied out with
        /// Marshal.PtrToStructure stay valid, but the pointer itself does not.
        /// </summary>
        [DllImport("wlanapi.dll", EntryPoint = "WlanFreeMemory")]
        internal static extern void WlanFreeMemory(IntPtr pMemory);

        /// <summary>
        /// Opens the wlanui.dll profile dialog for one profile and adapter. dwClientVersion takes
        /// WLAN_UI_API_VERSION, hWnd is the owner window, wlStartPage chooses the first page from
        /// WL_DISPLAY_PAGES, and pWlanReasonCode receives a reason code back.
        /// </summary>
        [DllImport("wlanui.dll", EntryPoint = "WlanUIEditProfile", CharSet = CharSet.Unicode)]
        internal static extern UInt32 WlanUIEditProfile(Int32 dwClientVersion, string wstrProfileName, ref Guid pInterfaceGuid, IntPtr hWnd,
                                                        WL_DISPLAY_PAGES wlStartPage, IntPtr pReserved, ref Int32 pWlanReasonCode);
        /// <summary>
        /// Values for wlStartPage: 0 opens on the connection page, 1 on the security page.
        /// </summary>
        internal enum WL_DISPLAY_PAGES
        {
            WLConnectionPage = 0,
            WLSecurityPage = 1
        }

       #endregion

        #region WLAN CONSTS

        /// <summary>
        /// Same 256 as WLAN_MAX_NAME_LENGTH.
        /// </summary>
        internal const Int32 L2_PROFILE_MAX_NAME_LENGTH = 256;

        /// <summary>
        /// Single-bit source masks for L2_NOTIFICATION_DATA.NotificationSource, doubling from 0x1
        /// to 0x40. L2_NOTIFICATION_SOURCE_ALL = 0xFFFF sets every bit of the low 16, so it covers
        /// all seven.
        /// </summary>
        internal const Int32 L2_NOTIFICATION_SOURCE_NONE = 0x00000000;
        internal const Int32 L2_NOTIFICATION_SOURCE_DOT3_AUTO_CONFIG = 0x00000001;
        internal const Int32 L2_NOTIFICATION_SOURCE_SECURITY = 0x00000002;
        internal const Int32 L2_NOTIFICATION_SOURCE_ONEX = 0x00000004;
        internal const Int32 L2_NOTIFICATION_SOURCE_WLAN_ACM = 0x00000008;
        internal const Int32 L2_NOTIFICATION_SOURCE_WLAN_MSM = 0x00000010;
        internal const Int32 L2_NOTIFICATION_SOURCE_WLAN_SECURITY = 0x00000020;
        internal const Int32 L2_NOTIFICATION_SOURCE_WLAN_IHV = 0x00000040;
        internal const Int32 L2_NOTIFICATION_SOURCE_ALL = 0x0000FFFF;

        internal const Int32 L2_NOTIFICATION_CODE_PUBLIC_BEGIN = 0;

        /// <summary>
        /// Each L2 group spans 0x10000 values, and the bases below are PUBLIC_BEGIN plus group size
        /// times an index. GEN is 0 + 0x10000 × 1 = 0x10000, DOT11_AC is 0x20000, DOT11_MSM
        /// 0x30000, DOT11_SECURITY 0x40000 and PROFILE 0x80000. These are the same numbers as
        /// WLAN_REASON_CODE_AC_BASE, _MSM_BASE, _MSMSEC_BASE and _PROFILE_BASE at the top of the
        /// class.
        /// </summary>
        internal const Int32 L2_REASON_CODE_GROUP_SIZE = 0x00010000;

        // General Notification Code Start
        internal const Int32 L2_REASON_CODE_GEN_BASE = (L2_NOTIFICATION_CODE_PUBLIC_BEGIN + (L2_REASON_CODE_GROUP_SIZE * 1));

        // Section: DOT11 AutoConfig Response Code Start
        internal const Int32 L2_REASON_CODE_DOT11_AC_BASE = (L2_NOTIFICATION_CODE_PUBLIC_BEGIN + (L2_REASON_CODE_GROUP_SIZE * 2));

        // Section: DOT11 Media Specific Response Code Start
        internal const Int32 L2_REASON_CODE_DOT11_MSM_BASE = (L2_NOTIFICATION_CODE_PUBLIC_BEGIN + (L2_REASON_CODE_GROUP_SIZE * 3));

        // Section: 802.11 Security Specific Notification
        internal const Int32 L2_REASON_CODE_DOT11_SECURITY_BASE = (L2_NOTIFICATION_CODE_PUBLIC_BEGIN + (L2_REASON_CODE_GROUP_SIZE * 4));

        // Section: 802.1X Response Code Start
        internal const Int32 L2_REASON_CODE_ONEX_BASE = (L2_NOTIFICATION_CODE_PUBLIC_BEGIN + (L2_REASON_CODE_GROUP_SIZE * 5));

        // Section: Dot3 AutoConfig Response Code Start
        internal const Int32 L2_REASON_CODE_DOT3_AC_BASE = (L2_NOTIFICATION_CODE_PUBLIC_BEGIN + (L2_REASON_CODE_GROUP_SIZE * 6));

        // Section: Dot3 Media Specific Response Code Start
        internal const Int32 L2_REASON_CODE_DOT3_MSM_BASE = (L2_NOTIFICATION_CODE_PUBLIC_BEGIN + (L2_REASON_CODE_GROUP_SIZE * 7));

        // Section: Profile Response Code Start
        internal const Int32 L2_REASON_CODE_PROFILE_BASE = (L2_NOTIFICATION_CODE_PUBLIC_BEGIN + (L2_REASON_CODE_GROUP_SIZE * 8));

        // Section: IHV Response Code Start
        internal const Int32 L2_REASON_CODE_IHV_BASE = (L2_NOTIFICATION_CODE_PUBLIC_BEGIN + (L2_REASON_CODE_GROUP_SIZE * 9));


        /// <summary>
        /// Success is 0, and UNKNOWN is 0x10000 + 1 = 0x10001, equal to WLAN_REASON_CODE_UNKNOWN.
        /// </summary>
        internal const Int32 L2_REASON_CODE_SUCCESS = 0;
        internal const Int32 L2_REASON_CODE_UNKNOWN = L2_REASON_CODE_GEN_BASE + 1;

        /// <summary>
        /// A bare 1 with no group base added.
        /// </summary>
        internal const Int32 L2_REASON_CODE_PROFILE_MISSING = 1;

        /// <summary>
        /// Declared uint because values such as 0x80340002 exceed int.MaxValue (0x7FFFFFFF). This
        /// matches the UInt32 status the imports return, so a result compares with them without a
        /// cast.
        /// </summary>
        internal const uint ERROR_NDIS_INTERFACE_CLOSING = 0x80340002u;
        internal const uint ERROR_NDIS_BAD_VERSION = 0x80340004u;
        internal const uint ERROR_NDIS_BAD_CHARACTERISTICS = 0x80340005u;
        internal const uint ERROR_NDIS_ADAPTER_NOT_FOUND = 0x80340006u;
        internal const uint ERROR_NDIS_OPEN_FAILED = 0x80340007u;
        internal const uint ERROR_NDIS_DEVICE_FAILED = 0x80340008u;
        internal const uint ERROR_NDIS_MULTICAST_FULL = 0x80340009u;
        internal const uint ERROR_NDIS_MULTICAST_EXISTS = 0x8034000Au;
        internal const uint ERROR_NDIS_MULTICAST_NOT_FOUND = 0x8034000Bu;
        internal const uint ERROR_NDIS_REQUEST_ABORTED = 0x8034000Cu;
        internal const uint ERROR_NDIS_RESET_IN_PROGRESS = 0x8034000Du;
        /// <summary>
        /// Entries are not in numeric order: this one is 0x803400BB, and
        /// ERROR_NDIS_INVALID_DEVICE_REQUEST (0x80340010) appears after higher values, so the
        /// listing order carries no meaning.
        /// </summary>
        internal const uint ERROR_NDIS_NOT_SUPPORTED = 0x803400BBu;
        internal const uint ERROR_NDIS_INVALID_PACKET = 0x8034000Fu;
        internal const uint ERROR_NDIS_ADAPTER_NOT_READY = 0x80340011u;
        internal const uint ERROR_NDIS_INVALID_LENGTH = 0x80340014u;
        internal const uint ERROR_NDIS_INVALID_DATA = 0x80340015u;
        internal const uint ERROR_NDIS_BUFFER_TOO_SHORT = 0x80340016u;
        internal const uint ERROR_NDIS_INVALID_OID = 0x80340017u;
        internal const uint ERROR_NDIS_ADAPTER_REMOVED = 0x80340018u;
        internal const uint ERROR_NDIS_UNSUPPORTED_MEDIA = 0x80340019u;
        internal const uint ERROR_NDIS_GROUP_ADDRESS_IN_USE = 0x8034001Au;
        internal const uint ERROR_NDIS_FILE_NOT_FOUND = 0x8034001Bu;
        internal const uint ERROR_NDIS_ERROR_READING_FILE = 0x8034001Cu;
        internal const uint ERROR_NDIS_ALREADY_MAPPED = 0x8034001Du;
        internal const uint ERROR_NDIS_RESOURCE_CONFLICT = 0x8034001Eu;
        internal const uint ERROR_NDIS_MEDIA_DISCONNECTED = 0x8034001Fu;
        internal const uint ERROR_NDIS_INVALID_ADDRESS = 0x80340022u;
        internal const uint ERROR_NDIS_INVALID_DEVICE_REQUEST = 0x80340010u;
        internal const uint ERROR_NDIS_PAUSED = 0x8034002Au;
        internal const uint ERROR_NDIS_INTERFACE_NOT_FOUND = 0x8034002Bu;
        internal const uint ERROR_NDIS_UNSUPPORTED_REVISION = 0x8034002Cu;
        internal const uint ERROR_NDIS_INVALID_PORT = 0x8034002Du;
        internal const uint ERROR_NDIS_INVALID_PORT_STATE = 0x8034002Eu;
        internal const uint ERROR_NDIS_LOW_POWER_STATE = 0x8034002Fu;
        internal const uint ERROR_NDIS_REINIT_REQUIRED = 0x80340030u;
        /// <summary>
        /// The 0x80342000 block holds the DOT11 and PM codes, apart from the 0x803400xx block
        /// above.
        /// </summary>
        internal const uint ERROR_NDIS_DOT11_AUTO_CONFIG_ENABLED = 0x80342000u;
        internal const uint ERROR_NDIS_DOT11_MEDIA_IN_USE = 0x80342001u;
        internal const uint ERROR_NDIS_DOT11_POWER_STATE_INVALID = 0x80342002u;
        internal const uint ERROR_NDIS_PM_WOL_PATTERN_LIST_FULL = 0x80342003u;
        internal const uint ERROR_NDIS_PM_PROTOCOL_OFFLOAD_LIST_FULL = 0x80342004u;
        /// <summary>
        /// The only value here without the top bit set, 0x00340001, so it would also fit in an int.
        /// </summary>
        internal const uint ERROR_NDIS_INDICATION_REQUIRED = 0x00340001u;
        internal const uint ERROR_NDIS_OFFLOAD_POLICY = 0xC034100Fu;
        internal const uint ERROR_NDIS_OFFLOAD_CONNECTION_REJECTED = 0xC0341012u;
        internal const uint ERROR_NDIS_OFFLOAD_PATH_REJECTED = 0xC0341013u;
        #endregion
    }
}
