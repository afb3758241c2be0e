/*
 * Classifies endpoint security policies for the client. Each policy type name gets a sort value
 * (PV_) and display text, and small arrays mark which types are single-valued, device-only,
 * non-overridable, global, pushed with location data, FDE, hidden, or kept out of effective
 * policy. The Is/Can/Display methods are linear scans over those arrays. The string overloads
 * first turn a name into its PV_ value through PolicyTypeTag. ReadSessionTag reads the top level
 * of a policy XML document, normalises its SessionTag through SessionTagTranslation and, for
 * device sessions only, reads a conflict resolution through PCRTags; EnsureConflictType then lets
 * device-only types replace that resolution.
 */
using System;
using System.Linq;
using System.Xml;
using System.Security.Cryptography;

namespace DALTALIX
{
    /// <summary>
    /// Holds only constants, static readonly tables and static lookups, all initialised once on
    /// first use. Readonly fixes each array reference but not its elements, so every caller shares
    /// and sees the same table contents.
    /// </summary>
    public static class PolicyConst
    {
        // policy area name (sometimes needed)
        //
        public const string CS_AREA_POLICY_ENFORCEMENT = "Policy Enforcement";

        public const string NEXT_POLICY_OP_PREFIX = "NPOP";

        // policy types
        //	
        public const string POLICY_OVERRIDE = "P-Override";
        public const string POLICY_RESOURCE = "P-Resource";
        public const long POLICY_VERSION_UNKNOWN = 0;
        public const long POLICY_VERSION_110 = 0x1100;
        /// <summary>
        /// None of the control names from here down to PT_RESET_FDE_POLICY appear in PolicyTypeTag.
        /// The string overloads of IsSingleValued and IsDeviceOnly therefore treat them like any
        /// unlisted name and return false.
        /// </summary>
        public const string PT_XML = "xml";
        public const string PT_ALL = "All";
        public const string PT_COMMENT = "TCComment";
        public const string PT_PAUSE = "TCPause";
        public const string PT_ACK = "TCAck";

        public const string PT_REMOVE = "TCRemovePolicy";
        public const string PT_CLEAR = "TCClearPolicy";
        public const string PT_START_UPDATE = "TCStartUpdate";
        public const string PT_STOP_UPDATE = "TCStopUpdate";
        public const string PT_RESET_POLICY = "TCResetPolicy";
        public const string PT_END_POLICY_TYPE = "TCEndPolicyType";
        public const string PT_LOGIN = "TCLogin";
        public const string PT_LOGOUT = "TCLogout";
        public const string PT_ACTIVE_CONSOLE = "TCActiveConsole";

        // object data polices
        //
        public const string PT_SET_TAGGED_DATA = "TCSetTaggedData";
        public const string PT_GET_TAGGED_DATA = "TCGetTaggedData";
        public const string PT_CLEAR_TAGGED_DATA = "TCClearTaggedData";
        public const string PT_INCLUDE_FILE = "TCIncludeFile";

        // general polices
        //
        public const string PT_TIMER = "TCTimer";
        public const string PT_CONFIG = "TCConfig";
        public const string PT_TAGGED_DATA = "TCTaggedData";

        /// <summary>
        /// These location and FDE update names are separate from the FDE policy type PT_ESM_FDE.
        /// None of the classification arrays below list them.
        /// </summary>
        public const string PT_BEGIN_LOCATION_UPDATE = "TCBeginLocationDataUpdate";
        public const string PT_END_LOCATION_UPDATE = "TCEndLocationDataUpdate";
        public const string PT_CANCEL_LOCATION_UPDATE = "TCCancelLocationDataUpdate";
        public const string PT_TRANSACTION_COMPLETE = "TCTransactionComplete";
        public const string PT_START_FDE_UPDATE = "TCStartFDEUpdate";
        public const string PT_STOP_FDE_UPDATE = "TCStopFDEUpdate";
        public const string PT_CLEAR_FDE_POLICY = "TCClearFDEPolicy";
        public const string PT_RESET_FDE_POLICY = "TCResetFDEPolicy";


        // system polices
        //
        public const string PT_POWER_EVENT = "TCPowerEvent";

        // Enforcement Control Strategy Polices
        //
        public const string PT_ENFORCE_STARTUP_LOCATION = "TCEnforceStartupLocation";

        // General SES Polices
        //
        public const string PT_OPERATION = "TCOperation";

        // Mobile Settings Policies
        //
        public const string PT_SETTINGS_APPLY = "TCSettingsApply";
        /// <summary>
        /// Like the other control names, these mobile settings names belong to no classification
        /// array, so every Is* method answers for them as for an unknown name.
        /// </summary>
        public const string PT_SETTINGS_VERSION = "TCSettingsVersion";
        public const string PT_SETTINGS_AVAILABLE = "TCSettingsAvailable";
        public const string PT_SETTINGS_REMOVE = "TCSettingsRemove";
        public const string PT_SETTINGS_APPLY_BY_ID = "TCSettingsApplyById";
        public const string PT_SETTINGS_VERSION_BY_ID = "TCSettingsVersionById";
        public const string PT_SETTINGS_REMOVE_BY_ID = "TCSettingsRemoveById";

        // All Else
        //
        public const string PT_UNKNOWN = "Unknown";

        // MVE Common Policies
        //
        public const string PT_ESM_SCRIPTING = "TCScriptPolicy";
        /// <summary>
        /// Each PT_ESM name that appears in PolicyTypeTag and PolicyTypeTrans gets a PV_ value
        /// there. PT_ESM_FORCE_ZMD_SERVER_UPDATE and PT_ESM_MANUAL_CHANGE appear in neither table,
        /// so lookups by name give them no PV_ value of their own.
        /// </summary>
        public const string PT_ESM_APP_CONTROL = "TCAppControlPolicy";
        public const string PT_ESM_COM_HARDWARE = "TCComHardwarePolicy";
        public const string PT_ESM_FIREWALL = "TCFWPolicy";
        /// <summary>
        /// Integrity is hidden by DontDisplayPolicy and excluded by IncludeResourcePolicy, yet
        /// IsEffectivePolicyType still returns true for it.
        /// </summary>
        public const string PT_ESM_INTEGRITY = "TCIntegrityPolicy";
        public const string PT_ESM_LOC_ASSIGN = "TCLocAssignmentPolicy";
        /// <summary>
        /// The location relation and network environment types are listed in LocationPolicies and
        /// NotEffectivePolicyTypes and are non-overridable. DisplayPolicy therefore always hides
        /// them.
        /// </summary>
        public const string PT_ESM_LOC_RELATION = "TCLocNetEnvPolicy";
        public const string PT_ESM_NETWORK_ENV = "TCNetworkEnvPolicy";
        /// <summary>
        /// Security is single-valued, non-overridable and listed in DontDisplayPolicy, so it is
        /// merged as one winner per level but never shown.
        /// </summary>
        public const string PT_ESM_SECURITY = "TCSecurityPolicy";
        public const string PT_ESM_SES = "TCSESPolicy";
        public const string PT_ESM_MICROSOFT_ENCRYPTION = "TCMSEncryptionPolicy";
        public const string PT_ESM_STORAGE = "TCSDCPolicy";
        public const string PT_ESM_USB = "TCUSBPolicy";
        public const string PT_ESM_VPN = "TCVPNPolicy";
        public const string PT_ESM_WIFI = "TCWiFiPolicy";
        public const string PT_ESM_SES_KEYS = "TCSESKeyPolicy";
        public const string PT_ESM_PREFERRED_SERVERS = "TCPreferredServers";
        public const string PT_ESM_TEST_CONFIG = "TCTestPolicy";
        public const string PT_ESM_REPORT_SETTINGS = "TCReportingSettingsPolicy";
        /// <summary>
        /// ZMD servers is listed in ZSettingsPolicy, NotEffectivePolicyTypes,
        /// SingleValuedPolicyTypes and NonOverridePolicyTypes. Adding a similar type means updating
        /// each of these arrays.
        /// </summary>
        public const string PT_ESM_ZMD_SERVERS = "TCZmdServers";
        // Note - ForceZMDServerUpdate is not sent in the policy stream - it
        // is intercepted - but we do have to recognize it!
        public const string PT_ESM_FORCE_ZMD_SERVER_UPDATE = "TCForceZMDServerUpdate";
        /// <summary>
        /// FDE is the only entry in FDEPolicies. It is also device-only, single-valued and
        /// non-overridable, so EnsureConflictType always turns its resolution into deviceOnly.
        /// </summary>
        public const string PT_ESM_FDE = "TCFDEPolicy";
        public const string PT_ESM_APP_DEFENSE = "TCAppDefensePolicy";
        public const string PT_ESM_NETWORK_BOOT_LOCATION = "TCNetworkBootLocation";
        public const string PT_ESM_ASSIGNED_BOOT_LOCATION = "TCAssignedBootLocation";
        public const string PT_ESM_FILE_PROTECTION = "TCFileProtection";
        public const string PT_ESM_REG_PROTECTION = "TCRegistryProtection";
        public const string PT_ESM_AUDIT_SETTINGS = "TCAuditSettings";
        public const string PT_ESM_MANUAL_CHANGE = "TCManualChange";

        /// <summary>
        /// The name ends in _ARRAY but pairs with PV_ESM_NETWORK_ADAPTER_DEFINITION (27) in both
        /// PolicyTypeTag and PolicyTypeTrans.
        /// </summary>
        public const string PT_ESM_NETWORK_ADAPTER_DEFINITION_ARRAY = "TCNetworkAdapterDefinitionArray";

        // policy order - used for sorting
        //
        public const int PV_START = 0;
        /// <summary>
        /// PV_UNKNOWN shares 0 with PV_START, so an unknown type sorts ahead of every real one.
        /// Scripting, at 1, is the first real type.
        /// </summary>
        public const int PV_UNKNOWN = 0;
        public const int PV_ESM_SCRIPTING = 1;
        public const int PV_ESM_LOC_RELATION = 2;
        public const int PV_ESM_NETWORK_ENV = 3;
        public const int PV_ESM_LOC_ASSIGN = 4;
        public const int PV_ESM_APP_CONTROL = 5;
        public const int PV_ESM_COM_HARDWARE = 6;
        public const int PV_ESM_FIREWALL = 7;
        public const int PV_ESM_INTEGRITY = 8;
        public const int PV_ESM_SECURITY = 9;
        public const int PV_ESM_SES = 10;
        public const int PV_ESM_STORAGE = 11;
        public const int PV_ESM_USB = 12;
        public const int PV_ESM_VPN = 13;
        public const int PV_ESM_WIFI = 14;
        public const int PV_ESM_SES_KEYS = 15;
        public const int PV_ESM_PREFERRED_SERVERS = 16;
        public const int PV_ESM_TEST_CONFIG = 17;
        public const int PV_ESM_REPORT_SETTINGS = 18;
        public const int PV_ESM_ZMD_SERVERS = 19;
        public const int PV_ESM_FDE = 20;
        public const int PV_ESM_APP_DEFENSE = 21;
        public const int PV_ESM_NETWORK_BOOT_LOCATION = 22;
        public const int PV_ESM_ASSIGNED_BOOT_LOCATION = 23;
        public const int PV_ESM_FILE_PROTECTION = 24;
        public const int PV_ESM_REG_PROTECTION = 25;
        public const int PV_ESM_AUDIT_SETTINGS = 26;
        public const int PV_ESM_NETWORK_ADAPTER_DEFINITION = 27;
        /// <summary>
        /// Microsoft encryption takes 28 even though its name sits among the SES entries above. Its
        /// sort position comes from this number, not from where it is declared.
        /// </summary>
        public const int PV_ESM_MICROSOFT_ENCRYPTION = 28;
        /// <summary>
        /// PV_MAX is one above the largest real value (28), so the values 0..28 fit in an array of
        /// PV_MAX slots. A new PV_ value means raising PV_MAX and adding entries to both tag
        /// tables.
        /// </summary>
        public const int PV_MAX = 29;


        // policy tags
        //
        public static readonly TagList[] PolicyTypeTag = new TagList[]{
			new TagList(PV_UNKNOWN, PT_UNKNOWN),
			new TagList(PV_ESM_APP_CONTROL, PT_ESM_APP_CONTROL),
			new TagList(PV_ESM_COM_HARDWARE, PT_ESM_COM_HARDWARE),
			new TagList(PV_ESM_FIREWALL, PT_ESM_FIREWALL),
			new TagList(PV_ESM_INTEGRITY, PT_ESM_INTEGRITY),
			new TagList(PV_ESM_LOC_ASSIGN, PT_ESM_LOC_ASSIGN),
			new TagList(PV_ESM_LOC_RELATION, PT_ESM_LOC_RELATION),
			new TagList(PV_ESM_NETWORK_ENV, PT_ESM_NETWORK_ENV),
			new TagList(PV_ESM_SCRIPTING, PT_ESM_SCRIPTING),
			new TagList(PV_ESM_SECURITY, PT_ESM_SECURITY),
			new TagList(PV_ESM_MICROSOFT_ENCRYPTION, PT_ESM_MICROSOFT_ENCRYPTION),
			new TagList(PV_ESM_SES, PT_ESM_SES),
			new TagList(PV_ESM_STORAGE, PT_ESM_STORAGE),
			new TagList(PV_ESM_USB, PT_ESM_USB),
			new TagList(PV_ESM_VPN, PT_ESM_VPN),
			new TagList(PV_ESM_WIFI, PT_ESM_WIFI),
			new TagList(PV_ESM_SES_KEYS, PT_ESM_SES_KEYS),
			new TagList(PV_ESM_PREFERRED_SERVERS, PT_ESM_PREFERRED_SERVERS),
			new TagList(PV_ESM_TEST_CONFIG, PT_ESM_TEST_CONFIG),
			new TagList(PV_ESM_REPORT_SETTINGS, PT_ESM_REPORT_SETTINGS),
			new TagList(PV_ESM_ZMD_SERVERS, PT_ESM_ZMD_SERVERS),
			new TagList(PV_ESM_FDE, PT_ESM_FDE),
			new TagList(PV_ESM_APP_DEFENSE, PT_ESM_APP_DEFENSE),
			new TagList(PV_ESM_NETWORK_BOOT_LOCATION, PT_ESM_NETWORK_BOOT_LOCATION),
			new TagList(PV_ESM_ASSIGNED_BOOT_LOCATION, PT_ESM_ASSIGNED_BOOT_LOCATION),
			new TagList(PV_ESM_FILE_PROTECTION, PT_ESM_FILE_PROTECTION),
			new TagList(PV_ESM_REG_PROTECTION, PT_ESM_REG_PROTECTION),
			new TagList(PV_ESM_NETWORK_ADAPTER_DEFINITION, PT_ESM_NETWORK_ADAPTER_DEFINITION_ARRAY),
            new TagList(PV_ESM_AUDIT_SETTINGS, PT_ESM_AUDIT_SETTINGS)
		};

        // policy type translation (mvclient)

        public static readonly StringTranslation[] PolicyTypeTrans = new StringTranslation[]{
			new StringTranslation(PT_UNKNOWN, Resource.Properties.Resources.PT_UNKNOWN, PV_UNKNOWN),
			new StringTranslation(PT_ESM_APP_CONTROL, Resource.Properties.Resources.PT_ESM_APP_CONTROL, PV_ESM_APP_CONTROL),
			new StringTranslation(PT_ESM_COM_HARDWARE, Resource.Properties.Resources.PT_ESM_COM_HARDWARE, PV_ESM_COM_HARDWARE),
			new StringTranslation(PT_ESM_FIREWALL, Resource.Properties.Resources.PT_ESM_FIREWALL, PV_ESM_FIREWALL),
			new StringTranslation(PT_ESM_INTEGRITY, Resource.Properties.Resources.PT_ESM_INTEGRITY, PV_ESM_INTEGRITY),
			new StringTranslation(PT_ESM_LOC_ASSIGN, Resource.Properties.Resources.PT_ESM_LOC_ASSIGN, PV_ESM_LOC_ASSIGN),
			new StringTranslation(PT_ESM_LOC_RELATION, Resource.Properties.Resources.PT_ESM_LOC_RELATION, PV_ESM_LOC_RELATION),
			new StringTranslation(PT_ESM_NETWORK_ENV, Resource.Properties.Resources.PT_ESM_NETWORK_ENV, PV_ESM_NETWORK_ENV),
			new StringTranslation(PT_ESM_SCRIPTING, Resource.Properties.Resources.PT_ESM_SCRIPTING, PV_ESM_SCRIPTING),
			new StringTranslation(PT_ESM_SECURITY, Resource.Properties.Resources.PT_ESM_SECURITY, PV_ESM_SECURITY),
			new StringTranslation(PT_ESM_SES, Resource.Properties.Resources.PT_ESM_SES, PV_ESM_SES),
			new StringTranslation(PT_ESM_MICROSOFT_ENCRYPTION, Resource.Properties.Resources.PT_ESM_MICROSOFT_ENCRYPTION, PV_ESM_MICROSOFT_ENCRYPTION),
			new StringTranslation(PT_ESM_STORAGE, Resource.Properties.Resources.PT_ESM_STORAGE, PV_ESM_STORAGE),
			new StringTranslation(PT_ESM_USB, Resource.Properties.Resources.PT_ESM_USB, PV_ESM_USB),
			new StringTranslation(PT_ESM_VPN, Resource.Properties.Resources.PT_ESM_VPN, PV_ESM_VPN),
			new StringTranslation(PT_ESM_WIFI, Resource.Properties.Resources.PT_ESM_WIFI, PV_ESM_WIFI),
			new StringTranslation(PT_ESM_SES_KEYS, Resource.Properties.Resources.PT_ESM_SES_KEYS, PV_ESM_SES_KEYS),
			new StringTranslation(PT_ESM_PREFERRED_SERVERS, Resource.Properties.Resources.PT_ESM_PREFERRED_SERVERS, PV_ESM_PREFERRED_SERVERS),
			new StringTranslation(PT_ESM_TEST_CONFIG, Resource.Properties.Resources.PT_ESM_TEST_CONFIG, PV_ESM_TEST_CONFIG),
			new StringTranslation(PT_ESM_REPORT_SETTINGS, Resource.Properties.Resources.PT_ESM_REPORT_SETTINGS, PV_ESM_REPORT_SETTINGS),
			new StringTranslation(PT_ESM_ZMD_SERVERS, Resource.Properties.Resources.PT_ESM_ZMD_SERVERS, PV_ESM_ZMD_SERVERS),
			new StringTranslation(PT_ESM_FDE, Resource.Properties.Resources.PT_ESM_FDE, PV_ESM_FDE),
			new StringTranslation(PT_ESM_APP_DEFENSE, Resource.Properties.Resources.PT_ESM_APP_DEFENSE, PV_ESM_APP_DEFENSE),
			new StringTranslation(PT_ESM_NETWORK_BOOT_LOCATION, Resource.Properties.Resources.PT_ESM_NETWORK_BOOT_LOCATION, PV_ESM_NETWORK_BOOT_LOCATION),
			new StringTranslation(PT_ESM_ASSIGNED_BOOT_LOCATION, Resource.Properties.Resources.PT_ESM_ASSIGNED_BOOT_LOCATION, PV_ESM_ASSIGNED_BOOT_LOCATION),
			new StringTranslation(PT_ESM_FILE_PROTECTION, Resource.Properties.Resources.PT_ESM_FILE_PROTECTION, PV_ESM_FILE_PROTECTION),
			new StringTranslation(PT_ESM_REG_PROTECTION, Resource.Properties.Resources.PT_ESM_REG_PROTECTION, PV_ESM_REG_PROTECTION),
			new StringTranslation(PT_ESM_NETWORK_ADAPTER_DEFINITION_ARRAY, Resource.Properties.Resources.PT_ESM_NETWORK_ADAPTER_DEFINTION, PV_ESM_NETWORK_ADAPTER_DEFINITION),
            new StringTranslation(PT_ESM_AUDIT_SETTINGS, Resource.Properties.Resources.PT_ESM_AUDIT_SETTINGS, PV_ESM_AUDIT_SETTINGS),
		};

        // session tags
        //
        public const string ST_UNKNOWN = "Unknown";
        /// <summary>
        /// SessionTagTranslation maps these names, their "-999" suffixed forms and a bare "999"
        /// onto the STV_ values below. ReadSessionTag uses that table to normalise incoming tags.
        /// </summary>
        public const string ST_OVERRIDE = "Override";
        public const string ST_RESOURCE = "Resource";
        public const string ST_ZONE = "Zone";
        public const string ST_DEVICE = "Device";
        public const string ST_USER = "User";
        public const string ST_ZSETTINGS = "ZSettings";
        public const string ST_ADMIN = "Admin";
        public const string ST_LOCATION = "Location";
        public const string ST_SYSTEM = "System";
        public const string ST_FDE = "FDE";

        /// <summary>
        /// System, Unknown and Override sit below zero and Resource is 0. The ordinary levels then
        /// rise from Zone (1) to Location and FDE (6).
        /// </summary>
        public const int STV_SYSTEM = -3;
        public const int STV_UNKNOWN = -2;
        public const int STV_OVERRIDE = -1;
        public const int STV_RESOURCE = 0;
        public const int STV_ZONE = 1;
        public const int STV_DEVICE = 2;
        public const int STV_USER = 3;
        public const int STV_ZSETTINGS = 4;
        public const int STV_ADMIN = 5;
        public const int STV_LOCATION = 6;		// (only on device sessions)
        /// <summary>
        /// STV_FDE and STV_LOCATION both equal 6, so any comparison by number treats the two levels
        /// alike. In SessionTagTranslation, FDE reuses the device display text.
        /// </summary>
        public const int STV_FDE = 6;		// (only on device sessions)

        // Policy Management
        //
        public const string PT_EFF_POLICY = "TCEffectivePolicy";
        /// <summary>
        /// Every PT_EFF name below has one entry in EffPolicyTypeTranslation, which pairs it with a
        /// short label and a number.
        /// </summary>
        public const string PT_EFF_FRAMEWORK = "TCEffectiveFramework";
        public const string PT_EFF_APP_CONTROL = "TCEffectiveAppControl";
        public const string PT_EFF_ADAPTER = "TCEffectiveAdapter";
        public const string PT_EFF_HARDWARE = "TCEffectiveHardware";
        public const string PT_EFF_STORAGE = "TCEffectiveSDC";
        public const string PT_EFF_FIREWALL = "TCEffectiveFirewall";
        public const string PT_EFF_SES = "TCEffectiveSESPolicy";
        public const string PT_EFF_MSENCRYPTION = "TCEffectiveMSEncryptionPolicy";
        public const string PT_EFF_SECURITY = "TCEffectiveSecurity";
        public const string PT_EFF_SCRIPTING = "TCEffectiveScripting";
        public const string PT_EFF_WIFI = "TCEffectiveWiFi";
        public const string PT_EFF_INTEGRITY = "TCEffectiveIntegrityPolicy";
        public const string PT_EFF_LOCATION = "TCEffectiveLocation";
        public const string PT_EFF_USB = "TCEffectiveUSB";
        public const string PT_EFF_VPN = "TCEffectiveVPN";
        public const string PT_EFF_REPORT_SETTINGS = "TCEffectiveReportSettings";
        public const string PT_EFF_FDE = "TCEffectiveFDE";

        // Single Valued policy types.  Only one policy can win at a particular session level.
        // No merging.  A Device Only policy must also be single valued.
        //
        public static readonly int[] SingleValuedPolicyTypes = new int[]{PV_ESM_PREFERRED_SERVERS, PV_ESM_SES,
																PV_ESM_MICROSOFT_ENCRYPTION, PV_ESM_SES_KEYS, PV_ESM_TEST_CONFIG,
																PV_ESM_VPN, PV_ESM_REPORT_SETTINGS, PV_ESM_ZMD_SERVERS, PV_ESM_FDE,
																PV_ESM_NETWORK_BOOT_LOCATION, PV_ESM_ASSIGNED_BOOT_LOCATION,
																PV_ESM_SECURITY, PV_ESM_NETWORK_BOOT_LOCATION, PV_ESM_ASSIGNED_BOOT_LOCATION, 
                                                                PV_ESM_AUDIT_SETTINGS, PV_ESM_NETWORK_ADAPTER_DEFINITION};

        // some policies don't translate from policy type to files - no management
        //
        public static readonly int[] DontIncludeResourcePolicyTypes = new int[]{PV_ESM_LOC_ASSIGN, PV_ESM_SCRIPTING,
		PV_ESM_INTEGRITY};

        // the following policies can't be overridden
        //
        private static readonly int[] NonOverridePolicyTypes = new int[]{PV_ESM_LOC_RELATION, PV_ESM_NETWORK_ENV,
		PV_ESM_PREFERRED_SERVERS, PV_ESM_SES, PV_ESM_MICROSOFT_ENCRYPTION, PV_ESM_SES_KEYS, PV_ESM_SECURITY,
		PV_ESM_TEST_CONFIG, PV_ESM_REPORT_SETTINGS, PV_ESM_ZMD_SERVERS, PV_ESM_FDE,
		PV_ESM_NETWORK_BOOT_LOCATION, PV_ESM_ASSIGNED_BOOT_LOCATION, PV_ESM_FILE_PROTECTION};


        // These policy types work for device only.  This is a special kind of single valued policy that only
        // has effect in the device session - use PolicyConflictResolution to really get it working, but adding it here
        // will make sure that even if you don't specify a policy resolution, only the last device version is saved.
        //
        public static readonly int[] DeviceOnlyPolicyTypes = new int[]{PV_ESM_SES, PV_ESM_FDE,
			PV_ESM_MICROSOFT_ENCRYPTION};

        // there are policies that end up in the registry - but don't end up in an EffectivePolicy type -
        // they just get set on the client in the registry and that's all - no merging is done
        // 
        public static readonly string[] NotEffectivePolicyTypes = new string[]{PT_ESM_LOC_RELATION,
		PT_ESM_NETWORK_ENV, PT_ESM_PREFERRED_SERVERS, PT_ESM_ZMD_SERVERS,
		PT_ESM_NETWORK_BOOT_LOCATION, PT_ESM_ASSIGNED_BOOT_LOCATION,
		PT_ESM_FILE_PROTECTION, PT_ESM_REG_PROTECTION};

        // these policy types are 'MVE' policies
        //
        public static readonly string[] ZESMPolicyTypes = new string[]{PT_ESM_APP_CONTROL,
		PT_ESM_COM_HARDWARE, PT_ESM_FIREWALL, PT_ESM_INTEGRITY,
		PT_ESM_SCRIPTING, PT_ESM_SES, PT_ESM_MICROSOFT_ENCRYPTION,
		PT_ESM_STORAGE, PT_ESM_USB, PT_ESM_VPN, PT_ESM_WIFI};

        // session tag translation
        //
        public static readonly StringTranslation[] SessionTagTranslation = new StringTranslation[]{
			new StringTranslation(ST_USER, Resource.Properties.Resources.ST_USER, STV_USER),
			new StringTranslation(ST_UNKNOWN, Resource.Properties.Resources.ST_UNKNOWN, STV_UNKNOWN),
			new StringTranslation(ST_OVERRIDE, Resource.Properties.Resources.ST_OVERRIDE, STV_OVERRIDE),
			new StringTranslation(ST_RESOURCE, Resource.Properties.Resources.ST_RESOURCE, STV_RESOURCE),
			new StringTranslation(ST_SYSTEM, Resource.Properties.Resources.ST_SYSTEM, STV_SYSTEM),
			new StringTranslation(ST_ZONE, Resource.Properties.Resources.ST_ZONE, STV_ZONE),
			new StringTranslation(ST_ZONE + "-"+ "999", Resource.Properties.Resources.ST_ZONE, STV_ZONE),
			new StringTranslation(ST_DEVICE, Resource.Properties.Resources.ST_DEVICE, STV_DEVICE),
			new StringTranslation("999", Resource.Properties.Resources.ST_DEVICE, STV_DEVICE),
			new StringTranslation(ST_ZSETTINGS, Resource.Properties.Resources.ST_ZSETTINGS, STV_ZSETTINGS),
			new StringTranslation(ST_ZSETTINGS + "-"+ "999", Resource.Properties.Resources.ST_ZSETTINGS, STV_ZSETTINGS),
			new StringTranslation(ST_ADMIN, Resource.Properties.Resources.ST_ADMIN, STV_ADMIN),
			new StringTranslation(ST_ADMIN+ "-"+ "999", Resource.Properties.Resources.ST_ADMIN, STV_ADMIN),
			new StringTranslation(ST_LOCATION, Resource.Properties.Resources.ST_LOCATION, STV_LOCATION),
			new StringTranslation(ST_LOCATION+ "-"+ "999", Resource.Properties.Resources.ST_LOCATION, STV_LOCATION),
			new StringTranslation(ST_FDE, Resource.Properties.Resources.ST_DEVICE, STV_FDE),
			new StringTranslation(ST_FDE+ "-"+ "999", Resource.Properties.Resources.ST_DEVICE, STV_FDE)
		};

        // policies that are always applied globally
        //
        public static readonly string[] ZSettingsPolicy = new string[]{PT_ESM_SES_KEYS, PT_ESM_PREFERRED_SERVERS,
		PT_ESM_REPORT_SETTINGS, PT_ESM_AUDIT_SETTINGS, PT_ESM_ZMD_SERVERS, 
        PT_ESM_NETWORK_BOOT_LOCATION, PT_ESM_ASSIGNED_BOOT_LOCATION, PT_ESM_FILE_PROTECTION,
        PT_ESM_REG_PROTECTION, PT_ESM_NETWORK_ADAPTER_DEFINITION_ARRAY};

        // policies that are always pushed using ZAgentMessage::TCLocNetEnv
        //
        public static readonly string[] LocationPolicies = new string[]{PT_ESM_LOC_RELATION,
		PT_ESM_NETWORK_ENV};

        // FDE policies
        //
        public static readonly string[] FDEPolicies = new string[]{PT_ESM_FDE};

        // Don't display these policies (they'll still show up in logs)
        //
        public static readonly string[] DontDisplayPolicy = new string[]{PT_ESM_INTEGRITY, PT_ESM_SECURITY};

        /// <summary>
        /// Linear membership test over SingleValuedPolicyTypes, so repeated entries do not change
        /// the answer. Every entry of DeviceOnlyPolicyTypes (SES, FDE, Microsoft encryption) is
        /// also listed there, as device-only types must be; keep the two lists in step.
        /// </summary>
        public static bool IsSingleValued(int pType)
        {
            foreach (int t in SingleValuedPolicyTypes)
            {
                if (t == pType)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Turns the name into its PV_ value through PolicyTypeTag, passing PV_UNKNOWN as the
        /// default. Example: "TCVPNPolicy" gives 13, which is listed, so true. "TCTimer" is not in
        /// the tag table, gives 0, and so returns false.
        /// </summary>
        public static bool IsSingleValued(string policyType)
        {
            return IsSingleValued(TagList.Find(PolicyTypeTag, policyType, PV_UNKNOWN));
        }

        /// <summary>
        /// Works in the opposite sense to IsSingleValued: a listed value returns false and anything
        /// else returns true, including PV_UNKNOWN. Example: PV_ESM_SCRIPTING (1) gives false,
        /// PV_ESM_FIREWALL (7) gives true.
        /// </summary>
        public static bool IncludeResourcePolicy(int pType)
        {
            foreach (int t in DontIncludeResourcePolicyTypes)
            {
                if (t == pType)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// This is the only reader of the private NonOverridePolicyTypes list. A match means the
        /// type cannot be overridden. Example: PV_ESM_SES (10) returns false; PV_ESM_USB (12) is
        /// not listed and returns true.
        /// </summary>
        public static bool CanBeOverridden(int pType)
        {
            foreach (int t in NonOverridePolicyTypes)
            {
                if (t == pType)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true only for PV_ESM_SES, PV_ESM_FDE and PV_ESM_MICROSOFT_ENCRYPTION. Every
        /// other value gives false, 0 included.
        /// </summary>
        public static bool IsDeviceOnly(int pType)
        {
            foreach (int t in DeviceOnlyPolicyTypes)
            {
                if (t == pType)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Same lookup path as the string IsSingleValued, so an unrecognised name becomes
        /// PV_UNKNOWN and returns false.
        /// </summary>
        public static bool IsDeviceOnly(String policyType)
        {
            return IsDeviceOnly(TagList.Find(PolicyTypeTag, policyType, PolicyConst.PV_UNKNOWN));
        }

        /// <summary>
        /// Forces deviceOnly for device-only types whatever resolution the caller passes, and
        /// otherwise returns pcr unchanged. Example: "TCFDEPolicy" with userLast gives deviceOnly,
        /// while "TCFWPolicy" with userLast keeps userLast.
        /// </summary>
        public static PolicyConflictResolution EnsureConflictType(string policyType, PolicyConflictResolution pcr)
        {
            if (IsDeviceOnly(policyType))
            {
                return PolicyConflictResolution.deviceOnly;
            }
            else
            {
                return pcr;
            }
        }

        /// <summary>
        /// A match against NotEffectivePolicyTypes returns false; everything else returns true.
        /// String.Compare is case-sensitive here, so "tcfwpolicy" would not match "TCFWPolicy", and
        /// a null name never matches and so returns true.
        /// </summary>
        public static bool IsEffectivePolicyType(string policyType)
        {
            foreach (string t in NotEffectivePolicyTypes)
            {
                if (String.Compare(policyType, t) == 0)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Exact, case-sensitive match against ZESMPolicyTypes. Null or unlisted names return
        /// false.
        /// </summary>
        public static bool IsZESMPolicyType(string policyType)
        {
            foreach (string t in ZESMPolicyTypes)
            {
                if (String.Compare(policyType, t) == 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns whether a top-level ESMPolicyGroup node exists. It sets sessionTag from that
        /// node's SessionTag attribute and sets pcr from its ConflictResolution attribute, the
        /// latter only when the session is Device.
        /// </summary>
        public static bool ReadSessionTag(XmlDocument doc, out string sessionTag, out PolicyConflictResolution pcr)
        {
            // Set only when a matching top-level node is found, so the caller can tell an empty
            // result from a document with no group.
            bool foundOne = false;

            // ChildNodes holds only the document's direct children, so an ESMPolicyGroup nested
            // deeper than the root level is never seen.
            XmlNodeList topLevel = doc.ChildNodes;

            // Both out values get defaults before the loop, so they are assigned on every path,
            // including when no group is found.
            sessionTag = string.Empty;
            pcr = PolicyConflictResolution.any;

            foreach (XmlNode xn in topLevel)
            {
                // The false argument makes the name match case-sensitive.
                if (String.Compare(xn.Name, "ESMPolicyGroup", false) == 0)
                {
                    foundOne = true;

                    // GetNamedItem returns null when the attribute is absent, which selects the
                    // fallback branch below.
                    XmlNode tag = xn.Attributes.GetNamedItem("SessionTag");

                    if (tag == null)
                    {
                        // With no SessionTag attribute, the group counts as a user session only
                        // when Service.SessionSetting is non-null. Otherwise sessionTag stays an
                        // empty string.
                        if (Service.SessionSetting != null)
                        {
                            sessionTag = ST_USER;
                        }
                    }
                    else
                    {
                        // Looks the raw attribute value up in SessionTagTranslation. If an entry
                        // is returned, its Tag1 is used; otherwise the raw value is kept, so
                        // unlisted tags pass through unchanged.
                        StringTranslation trans = StringTranslation.Reverse(SessionTagTranslation, tag.Value);

                        if (trans != null)
                        {
                            sessionTag = trans.Tag1;
                        }
                        else
                        {
                            sessionTag = tag.Value;
                        }
                    }

                    // Reuses tag for the ConflictResolution attribute. The resolution is read only
                    // when the normalised sessionTag is exactly "Device" (case-sensitive); for
                    // every other session pcr stays any.
                    if ((tag = xn.Attributes.GetNamedItem("ConflictResolution")) != null &&
                        String.Compare(sessionTag, ST_DEVICE, false) == 0)
                    {
                        // The attribute text is looked up in PCRTags with 0 as the default, then
                        // cast to the enum. Example: "UserLast" gives the userLast entry's value.
                        pcr = (PolicyConflictResolution) TagList.Find(PCRTags, tag.Value, 0);
                    }
                    // Only the first matching group counts; later top-level nodes are not
                    // examined.
                    break;
                }
            }

            // False means no group was found; in that case sessionTag is empty and pcr is any.
            return foundOne;
        }

        /// <summary>
        /// Exact, case-sensitive match against ZSettingsPolicy, the globally applied types.
        /// DisplayPolicy hides every match.
        /// </summary>
        public static bool IsZSettingsPolicy(string policyType)
        {
            foreach (string str in ZSettingsPolicy)
            {
                if (String.Compare(policyType, str) == 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Matches only the location relation and network environment names, case-sensitive.
        /// </summary>
        public static bool IsLocationPolicy(string policyType)
        {
            foreach (string str in LocationPolicies)
            {
                if (String.Compare(policyType, str) == 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Matches only PT_ESM_FDE, case-sensitive.
        /// </summary>
        public static bool IsFDEPolicy(string policyType)
        {
            foreach (string str in FDEPolicies)
            {
                if (String.Compare(policyType, str) == 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Hides ZSettings types, location types and the DontDisplayPolicy entries, and shows
        /// everything else, unknown names included. Example: "TCSecurityPolicy" returns false from
        /// the last loop, while "TCFWPolicy" passes all three checks and returns true.
        /// </summary>
        public static bool DisplayPolicy(string policyType)
        {
            if (IsZSettingsPolicy(policyType))
            {
                return false;
            }

            if (IsLocationPolicy(policyType))
            {
                return false;
            }

            foreach (string str in DontDisplayPolicy)
            {
                if (String.Compare(policyType, str) == 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Applies the same checks as the string overload but first hides any resource-session
        /// policy. Keep the two overloads in step when a rule changes. A null pn throws on the
        /// first property access.
        /// </summary>
        public static bool DisplayPolicy(PolicyName pn)
        {
            if (IsResourcePolicy(pn))
            {
                return false;
            }
            if (IsZSettingsPolicy(pn.PolicyType))
            {
                return false;
            }

            if (IsLocationPolicy(pn.PolicyType))
            {
                return false;
            }

            foreach (string str in DontDisplayPolicy)
            {
                if (String.Compare(pn.PolicyType, str) == 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Unlike the other comparisons here, this one ignores case, so a SessionTag of "resource"
        /// or "RESOURCE" also counts.
        /// </summary>
        public static bool IsResourcePolicy(PolicyName pn)
        {
            if (String.Compare(pn.SessionTag, ST_RESOURCE, true) == 0)
            {
                return true;
            }

            return false;
        }

        #region PolicyConflictResolution definitions:
        // this is how we convert strings to and from Policy conflict resolution types
        //
        public static readonly TagList[] PCRTags =
            {
                new TagList((int) PolicyConflictResolution.any, "Any"),
                new TagList((int) PolicyConflictResolution.userOnly, "UserOnly"),
                new TagList((int) PolicyConflictResolution.deviceOnly, "DeviceOnly"),
                new TagList((int) PolicyConflictResolution.userLast, "UserLast"),
                new TagList((int) PolicyConflictResolution.deviceLast, "DeviceLast")
            };
        #endregion

        #region PolicyType definitions:

        /// <summary>
        /// Pairs each PT_EFF name with a short label and a number. The numbers follow neither list
        /// order nor the PV_ constants (FDE has 29 here, while PV_ESM_FDE is 20), so they cannot be
        /// derived from either.
        /// </summary>
        public static readonly StringTranslation[] EffPolicyTypeTranslation = new StringTranslation[]{
			new StringTranslation(PolicyConst.PT_EFF_POLICY,
				"Policy",3
				),
			new StringTranslation(PolicyConst.PT_EFF_FRAMEWORK,
				"Framework",1
				),
			new StringTranslation(PolicyConst.PT_EFF_LOCATION,
				"Location",4
				),
			new StringTranslation(PolicyConst.PT_EFF_ADAPTER,
				"Adapter",6
				),
			new StringTranslation(PolicyConst.PT_EFF_HARDWARE,
				"Hardware",11
				),
			new StringTranslation(PolicyConst.PT_EFF_STORAGE,
				"Storage",7
				),
			new StringTranslation(PolicyConst.PT_EFF_FIREWALL,
				"Firewall",8
				),
			new StringTranslation(PolicyConst.PT_EFF_SES,
				"SES",9
				),
			new StringTranslation(PolicyConst.PT_EFF_SECURITY,
				"Security",10
				),

            new StringTranslation(PolicyConst.PT_EFF_SCRIPTING,
                "Scripting",14
                ),
			new StringTranslation(PolicyConst.PT_EFF_WIFI,
				"WiFi",17
				),
			new StringTranslation(PolicyConst.PT_EFF_VPN,
				"VPN",18
				),
			new StringTranslation(PolicyConst.PT_EFF_USB,
				"USB",19
				),
			new StringTranslation(PolicyConst.PT_EFF_INTEGRITY,
				"Integrity",20
				),
            new StringTranslation(PolicyConst.PT_EFF_APP_CONTROL,
                "AppControl",23
            ),
            new StringTranslation(PolicyConst.PT_EFF_REPORT_SETTINGS,
                "ReportSettings",13
                ),
			new StringTranslation(PolicyConst.PT_EFF_FDE,
				"FDE",29
				),
			new StringTranslation(PolicyConst.PT_EFF_MSENCRYPTION,
				"MSEncryption",34
				)
		};
        #endregion
	}
}
