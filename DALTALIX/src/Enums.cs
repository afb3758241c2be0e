/*
 * Collects the shared vocabulary of the agent: enums whose numbers are stored or compared, and
 * XmlConst, the one table of element, attribute, namespace, XPath and file names (the callback
 * delegates are in Delegates.cs). Many enums give members explicit
 * numbers, so the number and not the position in the source is the contract. default(T) is the
 * member equal to zero, or no member at all where none is zero. XmlConst values must match exactly
 * between document writers and readers, because XML names are case-sensitive.
 */
using System;

namespace DALTALIX
{
    // Comparative order must be preserved here
    public enum LocationChangeType
    {
        /// <summary>
        /// The less-than and greater-or-equal operators act on these numbers. For example, change
        /// &gt;= Network is true for Network (20), Manual (21), Rule (30) and Permanent (50), and
        /// false for None (0) through DNS (8). The gaps after 8, 21 and 30 mean the set is not a
        /// dense range, so it cannot index an array or be walked by incrementing without landing on
        /// undefined values.
        /// </summary>
        None = 0,
        Recalc = 1,
        Policy = 2,
        Start = 3,
        Cached = 4,
        Boot = 5,
        Mobile = 6,
        InfoChange = 7,
        DNS = 8,
        Network = 20,
        Manual = 21,    // These .. rule and permanent, drop the state back to old location
        Rule = 30,
        Permanent = 50,

        // The same reasons as the location and script code spell them
        none = None,
        forced = Recalc,
        policy = Policy,
        start = Start,
        cached = Cached,
        boot = Boot,
        information = InfoChange,
        dns = DNS,
        network = Network,
        manual = Manual,
        rule = Rule,
        permanent = Permanent,
    };

    /// <summary>
    /// None is 0 and therefore the value of an unset MatchReason; the other members have explicit
    /// numbers 1 to 5, so stored values keep their meaning if members are reordered in source.
    /// </summary>
    public enum MatchReason
    {
        None = 0,
        FileName = 1,
        ShortName = 2,
        LongName = 3,
        InternalName = 4,
        OriginalName = 5,

        // The same reasons as the process tracker spells them
        By_FileName = FileName,
        By_ShortName = ShortName,
        By_LongName = LongName,
        By_InternalName = InternalName,
        By_OriginalName = OriginalName,
    }

    // The write order is the actual order of operations
    // Rule.RolesString depends on this ordering (ToLower());
    public enum PolicyType
    {
        /// <summary>
        /// Members take the implicit values user = 0, device = 1 and zone = 2, so inserting or
        /// moving a member renumbers the ones after it and changes the meaning of any stored
        /// number. default(PolicyType) is user.
        /// </summary>
        user,
        device,
        zone
    }

    public enum PolicyConflictResolution
    {
        /// <summary>
        /// any is 0 and the default. RuleConflictResolution repeats these five names with the same
        /// numbers, so a cast between the two keeps the meaning; for example,
        /// (RuleConflictResolution)PolicyConflictResolution.userLast is
        /// RuleConflictResolution.userLast, value 3.
        /// </summary>
        any = 0,
        userOnly = 1,
        deviceOnly = 2,
        userLast = 3,
        deviceLast = 4,
    }

    public enum TerminalSessionType
    {
        /// <summary>
        /// none is 2, not 0, so default(TerminalSessionType) is console, and code that means no
        /// session must assign none explicitly.
        /// </summary>
        console = 0,
        terminal = 1,
        none = 2
    }

    public enum TriStateBool
    {
        /// <summary>
        /// inherit is -1, so default(TriStateBool) and a zeroed field read as tsFalse, not inherit.
        /// Among the members, (int)value &gt; 0 holds only for tsTrue and excludes both tsFalse and
        /// inherit.
        /// </summary>
        inherit = -1,
        tsFalse = 0,
        tsTrue = 1,

        // The same values as other callers spell them
        notSet = inherit,
        False = tsFalse,
        FALSE = tsFalse,
        True = tsTrue,
        TRUE = tsTrue
    }

    public enum ProcessTypeID
    {
        /// <summary>
        /// Unknown is 0, so an unset ProcessTypeID reads as Unknown rather than as any named kind.
        /// </summary>
        Unknown = 0,
        Service = 1,
        Console = 2,
        UserGui = 3,
        Tool = 4,
        Interface = 5,
        /// <summary>
        /// The names the command handler (002) uses for the same processes: Remote is the
        /// handler inside the service, Engine the self-starting command mode of the service
        /// executable, Management the admin command line, Client the process that keeps the
        /// log settings (the service).
        /// </summary>
        Remote = Service,
        Engine = Console,
        Management = Tool,
        Client = Service
    }

    #region RebootShutdownIntervalCategories
    public enum RebootStyle
    {
        /// <summary>
        /// Every member has an explicit number, and RebootWithTimer (2) and ShutdownWithTimer (5)
        /// stay declared, so stored values 3 and 4 still decode to UseZone and ShutdownImmediately.
        /// None is 0 and the default.
        /// </summary>
        None = 0,     // ESM notices client needs reboot, no needless UI
        RebootImmediate = 1,     // reboot, needless UI
        RebootWithTimer = 2,     // dot not use anymore
        UseZone = 3,  // ESM notices client needs reboot; Framework should consult zone w/r/t how it should be handled
        ShutdownImmediately = 4, // shut down computer
        ShutdownWithTimer = 5,   // do not use anymore
        NoReboot = None,
        RebootImmediately = RebootImmediate,
    }
    #endregion

    public enum OverridePasswordType
    {
        /// <summary>
        /// Each value equals the number in the member's name, 35 or 110. No member is 0, so
        /// default(OverridePasswordType) is undefined and Enum.IsDefined returns false for it.
        /// </summary>
        version35 = 35,
        version110 = 110,
        /// <summary>
        /// A stored override password without a type.
        /// </summary>
        Both = version35 + version110,
    }

    public enum ProcessChange
    {
        /// <summary>
        /// both is 3, the bitwise OR of start (1) and terminate (2). So (change &amp;
        /// ProcessChange.start) != 0 is true for start and both, the same test with terminate is
        /// true for terminate and both, and none (0) fails both tests.
        /// </summary>
        none = 0,
        start = 1,
        terminate = 2,
        both = 3
    }

    public enum TaggedDataSource
    {
        Service = 0,
        Interface = 1,
        DALTALIXService = Service,
        UI = Interface,
    }

    public enum RuleType
    {
        /// <summary>
        /// Numbered device = 0, user = 1 and zone = 2, which swaps user and device compared with
        /// PolicyType, so converting between the two by casting the number maps user to device;
        /// converting by name keeps them apart.
        /// </summary>
        device = 0,
        user = 1,
        zone = 2,
    }

    public enum VolumeAccess
    {
        /// <summary>
        /// Inherit is -1, so default(VolumeAccess) is Disable (0), not Inherit, and a field must be
        /// set to -1 explicitly to inherit.
        /// </summary>
        Inherit = -1,
        Disable = 0,
        ReadWrite = 1,
        ReadOnly = 2,
        DenyAccess = 3,

        // The same values as the volume policy code spells them
        inherit = Inherit,
        disable = Disable,
        readWrite = ReadWrite,
        readOnly = ReadOnly,
        deny = DenyAccess,
    }

    // most of these are different then the rule type
    public enum RuleOperation
    {
        /// <summary>
        /// noop is 0 and so the default, and the values run from 0 to 4 without gaps.
        /// </summary>
        noop = 0,
        remove = 1,
        add = 2,
        clear = 3,
        read = 4
    }

    public enum RuleConflictResolution
    {
        /// <summary>
        /// Kept numerically equal, member for member, to PolicyConflictResolution; changing one
        /// without the other breaks casts between them.
        /// </summary>
        any = 0,
        userOnly = 1,
        deviceOnly = 2,
        userLast = 3,
        deviceLast = 4
    }

    /// <summary>
    /// Every member is a const, which the compiler copies into each calling assembly, so a changed
    /// value takes effect only in assemblies rebuilt against it. Several names differ from their
    /// values; for example, XML_SCRIPT_LIST is "Scripts" and XML_PORT_RANGE is "Port", so search by
    /// the value when tracing a document.
    /// </summary>
    public static class XmlConst
    {
        // Generi names
        public const string XML_FDE_ADMIN_PASSWORD_DOC = "AdminPasswordDoc";
        public const string XML_FDE_ATTRIBUTE_CURRENT_PASSWORD = "FDEAdminCurrentPassword";
        public const string XML_FDE_ATTRIBUTE_NEW_PASSWORD = "FDEAdminNewPassword";
        public const string XML_FDE_ATTRIBUTE_USER_NAME = "FDEUserName";
        public const string XML_FDE_ATTRIBUTE_USER_PASSWORD = "FDEUserPassword";
        public const string XML_FDE_ATTRIBUTE_USER_DOMAIN = "FDEUserDomain";
        public const string XML_FDE_ATTRIBUTE_DELETE_USER = "FDEDeleteUser";
        public const string XML_FDE_USER_DECRYPTED_DRIVE = "FDEUserDecryptedDrive";
        public const string XML_FDE_POLICY_DECRYPTED_DRIVE = "FDEPolicyDecryptedDrive";
        public const string XML_MSENCRYPTION_ATTRIBUTE_RDD_PASSWORD = "MSEncryptionRddPassword";
        public const string XML_MSENCRYPTION_ATTRIBUTE_TRANSITION_RETURN = "TransitionReturn";
        public const string XML_MSENCRYPTION_VOLUME_ACCESS_CHANGE = "MSEncryptionVolumeAccessChange";
        public const string XML_MSENCRYPTION_TRANSITION_WITH_NO_DMK_RETURN = "TransitionWithNoDMKReturn";
		public const string XML_MSENCRYPTION_FOLDER_ATTRIBUTE_SECONDARY_PASSWORD_HASH = "MSEncryptionFolderSecondaryPasswordHash";
        public const string XML_MSENCRYPTION_FOLDER_ATTRIBUTE_RETURN = "MSEncryptionFolderReturn";

        // Paths
        public const string XML_POLICY_LIST = "PolicyList";
        /// <summary>
        /// These list names match, by name, the PolicyList, NextPolicyList and EffectiveList
        /// members of ISessionSettings.
        /// </summary>
        public const string XML_NEXT_POLICY_LIST = "NextPolicyList";
        public const string XML_EFFECTIVE_LIST = "EffectiveList";

        public const string XML_ATTR_REFERENCE_ID = "ReferenceID";
        public const string XML_ATTR_ZONE_ID = "ZoneID";
        public const string XML_ATTR_DEVICE_ID = "DeviceID";
        public const string XML_ATTR_INITIATOR = "Initiator";
        /// master policy xml tags
        public const string XML_POLICY = "Policy";

        public const string XML_IDITEM = "IDItem";

        // logging
        public const string XML_LOG = "Log";
        /// <summary>
        /// XML_ENFORCER has the same text, "Enforcer", as XML_ENFORCER_POLICY further down, so a
        /// node with that name is told apart only by its parent or its namespace.
        /// </summary>
        public const string XML_ENFORCER = "Enforcer";
        public const string XML_REPORT = "Report";

        // firewall
        public const string XML_FIREWALL_LIST = "FirewallList";
        public const string XML_FIREWALL = "Firewall";
        public const string XML_PORT_LIST = "PortList";
        public const string XML_PORT_RANGE = "Port";
        public const string XML_ACL_LIST = "ACLList";
        public const string XML_ACL = "ACL";
        public const string XML_MSG_CTL = "MessageControl";

        // network adapters
        public const string XML_ADAPTER_LIST = "AdapterList";
        public const string XML_ADAPTER = "Adapter";
        public const string XML_ADAPTER_TYPE = "AdapterType";
        public const string XML_HARDWARE_TYPE = "HardwareType";
        public const string XML_ADAPTER_MAC = "MAC";

        // locations
        public const string XML_POLICY_LOCATION_LIST = "PolicyLocationList";
        /// <summary>
        /// XML_POLICY_LOCATION is the element "LocationID", the same text as the attribute
        /// XML_ATTR_LOCATION_ID.
        /// </summary>
        public const string XML_POLICY_LOCATION = "LocationID";
        public const string XML_LOCATION_LIST = "LocationList";
        public const string XML_LOCATION = "Location";
        
        // enemy reporting methods
        public const string XML_REPORTS = "Reports";

        /// <summary>
        /// XML_NAME, XML_DESCRIPTION, XML_FEATURE and XML_RESOURCE_ID have the same values as their
        /// XML_ATTR_ counterparts, so the prefix of the constant, not its value, tells an element
        /// from an attribute.
        /// </summary>
        public const string XML_NAME = "Name";
        public const string XML_DISPLAY_NAME = "DisplayName";
        public const string XML_DESCRIPTION = "Description";
        public const string XML_DESC = "Desc";
        public const string XML_RESOURCE_ID = "ResourceID";
        public const string XML_FEATURE_LIST = "FeatureList";
        public const string XML_FEATURE = "Feature";
        public const string XML_OPERATION = "Operation";
        
        // volume stuff
        public const string XML_VOLUME_LIST = "VolumeList";
        public const string XML_VOLUME = "Volume";

        public const string XML_PUBLIC_KEY = "PublicKey";
        public const string XML_LOCAL_POLICY = "LocalPolicy";

        public const string XML_FILE = "File";
        public const string XML_FILE_LIST = "FileList";

        // session
        public const string XML_SESSION = "Session";
        public const string XML_ACTIVITY = "Activity";

        public const string XML_KEEP_TEMPORARY_FILES = "KeepTemporaryFiles";
        public const string XML_CONTEXT = "Context";

        // usb volume exceptions
        public const string XML_EXCEPTION_LIST = "ExceptionList";
        public const string XML_ADDITION_LIST = "AdditionList";
        public const string XML_DOSDEVICENAME = "DosDeviceName";
        public const string XML_EXCEPTION = "Exception";
        public const string XML_ADDITION = "Addition";

        public const string XML_DEVICE_PORTABLE_LIST = "PortableDeviceList";
        public const string XML_DEVICE_LIST = "DeviceList";
        public const string XML_DEVICE = "Device";
        public const string XML_RULE_LIST = "RuleList";
        public const string XML_RULE = "Rule";
        public const string XML_DEVICE_CHANGE = "DeviceChange";

        // PolicyInterface
        public const string XML_LAUNCH_LINK_LIST = "LaunchLinkList";
        public const string XML_LAUNCH_LINK = "LaunchLink";

        // Message Definitions
        public const string XML_MESSAGE_LINK_LIST = "MessageList";
        /// <summary>
        /// XML_MESSAGE_LINK_LIST is "MessageList", not "MessageLinkList", and
        /// XML_NEGATIVE_MATCH_LIST further down is "NegativeMatch" with no List suffix; documents
        /// must use these exact strings.
        /// </summary>
        public const string XML_MESSAGE_LINK = "MessageLink";
        public const string XML_MSGID_LIST = "MsgIdList";
        public const string XML_GRANDFATHER_MSG_LIST = "GrandfatherMsgList";
        public const string XML_CONTROL_LIST = "ControlList";
        public const string XML_CONTROL = "Control";
        public const string XML_MERGE_LIST = "MergeList";
        public const string XML_RESPONSE = "Response";
        public const string XML_MATCH_LIST = "MatchList";
        public const string XML_SECONDARY_MATCH_LIST = "SecondaryMatchList";
        public const string XML_MATCH = "Match";
        public const string XML_NEGATIVE_MATCH_LIST = "NegativeMatch";

        // DataEncryption
        public const string XML_DATA_ENCRYPTION = "DataEncryption";
        
        // Display Definition
        public const string XML_TAB_GROUP = "TabGroup";
        public const string XML_TAB_ITEM = "TabItem";
        public const string XML_ELEMENT = "Element";

        // Parameters
        public const string XML_PARAMETER_LIST = "ParameterList";
        public const string XML_PARAMETER = "Parameter";

        // Script attributes
        public const string XML_SCRIPT_LIST = "Scripts";
        public const string XML_SCRIPT = "Script";
        public const string XML_VARIABLE_LIST = "VariableList";
        public const string XML_VARIABLE = "Variable";

        /////////////////////////////////
        //
        // Attributes
        //
        /////////////////////////////////
        public const string XML_ATTR_XSI_TYPE = "type";
        public const string XML_ATTR_KMK = "Kmk";
        public const string XML_ATTR_DATA = "Data";
        public const string XML_ATTR_XML_TYPE = "XmlType";
        public const string XML_ATTR_PRIORITY = "Priority";
        public const string XML_ATTR_DATE = "Date";
        public const string XML_ATTR_OWNER = "Owner";
        public const string XML_ATTR_DATE_MODIFIED = "DateModified";
        public const string XML_ATTR_DATE_MODIFIED_LOCAL = "DateModifiedLocal";
        public const string XML_ATTR_MODIFIED = "Modified";
        public const string XML_ATTR_HIDE = "Hide";
        public const string XML_ATTR_INCLUDE_DEFAULT = "IncludeDefault";
        public const string XML_ATTR_GROUP = "Group";
        public const string XML_ATTR_FEATURE = "Feature";
        public const string XML_ATTR_STATE = "State";
        public const string XML_ATTR_STATE_ID = "StateId";
        public const string XML_ATTR_TYPE = "Type";
        public const string XML_ATTR_DISPLAY_TYPE = "DisplayType";
        public const string XML_ATTR_DEFAULT = "Default";
        public const string XML_ATTR_VALUE_TYPE = "ValueType";
        public const string XML_ATTR_MAC = "MAC";
        public const string XML_ATTR_VALUE = "Value";
        public const string XML_ATTR_VALUE_END = "ValueEnd";
        public const string XML_ATTR_PORT_TYPE = "PortType";
        public const string XML_ATTR_PORT = "Port";
        public const string XML_ATTR_PORT_END = "PortEnd";
        public const string XML_ATTR_FIREWALL = "Firewall";
        public const string XML_ATTR_ETHER_TYPE = "EtherType";
        public const string XML_ATTR_ADAPTER_ID = "AdapterID";
        public const string XML_ATTR_ID = "ID";
        public const string XML_ATTR_IDREF = "IDRef";
        public const string XML_ATTR_TRIGGER_ID = "TriggerId";

        public const string XML_ATTR_NAME = "Name";
        public const string XML_ATTR_MD5s = "MD5s";
        public const string XML_ATTR_NAME_RESOURCE = "NameResourceID";
        public const string XML_ATTR_VERSION = "Version";
        public const string XML_ATTR_SCHEMAVERSION = "SchemaVersion";
        public const string XML_ATTR_POLICY_ID = "PolicyID";
        public const string XML_ATTR_RESOURCE_ID = "ResourceID";
        public const string XML_ATTR_SUBNET = "Subnet";
        public const string XML_ATTR_SUBNET_IPv6 = "SubnetIPv6";

        /// <summary>
        /// Enable and isEnabled differ in spelling and case, so they are two separate attributes,
        /// and looking up one never finds the other.
        /// </summary>
        public const string XML_ATTR_ENABLE = "Enable";
        public const string XML_ATTR_ISENABLED = "isEnabled";
        public const string XML_ATTR_REASON = "Reason";
        public const string XML_ATTR_PACKETS_SENT = "PacketsSent";
        public const string XML_ATTR_PACKETS_RECEIVED = "PacketsReceived";
        public const string XML_ATTR_RULEID = "RuleID";
        public const string XML_ATTR_ENFORCEMENT = "Enforcement";
        public const string XML_ATTR_CUSTOM_MSG_ID = "CustomErrorMessageID";

        // USB exceptions
        public const string XML_ATTR_RULE_TYPE = "RuleType";
        public const string XML_ATTR_ACTIVITY = "Activity";
        public const string XML_ATTR_COMMENT = "Comment";
        public const string XML_ATTR_FRIENDLY_NAME = "FriendlyName";
        public const string XML_ATTR_MANUFACTURER = "Manufacturer";
        public const string XML_ATTR_PRODUCT = "Product";
        /// <summary>
        /// ProductID, VendorID, DeviceSubClass, DeviceProtocol, BCDDevice and USBVersion correspond
        /// by name to fields of the standard USB device descriptor.
        /// </summary>
        public const string XML_ATTR_PRODUCT_ID = "ProductID";
        public const string XML_ATTR_VENDOR_ID = "VendorID";
        public const string XML_ATTR_DESCRIPTION = "Description";
        public const string XML_ATTR_SERIALNUMBER = "SerialNumber";
        public const string XML_ATTR_DEVICE_SUBCLASS = "DeviceSubClass";
        public const string XML_ATTR_DEVICE_PROTOCOL = "DeviceProtocol";
        public const string XML_ATTR_BCD_DEVICE = "BCDDevice";
        public const string XML_ATTR_OS_DEVICE_CLASS = "OSDeviceClass";
        public const string XML_ATTR_OS_DEVICE_ID = "OSDeviceID";
        public const string XML_ATTR_USB_VERSION = "USBVersion";
        public const string XML_ATTR_ACCESS = "Access";
        

        public const string XML_ATTR_EPOCH_ID = "EpochID";
        public const string XML_ATTR_MACHINE_ID = "MachineID";
        public const string XML_ATTR_AUTH_ID = "AuthID";
        public const string XML_ATTR_AUTH_SID = "AuthSID";
        public const string XML_ATTR_POLICY_NAME = "PolicyName";
        public const string XML_ATTR_OVERRIDE = "Override";
        public const string XML_ATTR_POLICY_EXPIRE_TIME = "PolicyExpireTime";
        public const string XML_ATTR_SOURCE_LOCATION_ID = "SourceLocationID";
        public const string XML_ATTR_LOCATION_ID = "LocationID";
        public const string XML_ATTR_LOCATION_NAME = "LocationName";
        public const string XML_ATTR_LOCATION_MODDATE = "LocationModDate";
        public const string XML_ATTR_NE_ID = "NetworkEnvID";
        public const string XML_ATTR_NE_NAME = "NetworkEnvName";
        public const string XML_ATTR_NE_MODDATE = "NetworkEnvModDate";
        public const string XML_ATTR_USERNAME = "UserName";
        public const string XML_ATTR_DOMAIN = "Domain";
        
        public const string XML_ATTR_DIRECTORY = "Directory";
        public const string XML_ATTR_FILE_DATE = "FileDate";

        public const string XML_ATTR_PASSWORD = "Password";
        public const string XML_ATTR_PASSWORD_HINT = "PasswordHint";

        public const string XML_ATTR_SESSION_ID = "SessionID";
        public const string XML_ATTR_SESSION_TAG = "SessionTag";
        /// <summary>
        /// TransactionId ends in a lowercase d, as do MsgId and ReportId below, unlike SessionID or
        /// ReferenceID; lookups must copy each spelling exactly.
        /// </summary>
        public const string XML_ATTR_TRANSACTION_ID = "TransactionId";
        public const string XML_ATTR_DISPLAY_SESSION_TAG = "DisplaySessionTag";
        public const string XML_ATTR_TAG = "Tag";

        public const string XML_ATTR_SOURCE = "Source";

        public const string XML_ATTR_STAT = "Stat";
        public const string XML_ATTR_LABEL = "Label";

        public const string XML_ATTR_PATH = "Path";
        public const string XML_ATTR_FILES = "Files";
        public const string XML_ATTR_MSGID = "MsgId";
        public const string XML_ATTR_CONTENT_TYPE = "ContentType";
        public const string XML_ATTR_CONTEXT = "Context";
        public const string XML_ATTR_ACTION = "Action";
        /// <summary>
        /// XML_ATTR_OPERATION is the short "Op", while the element XML_OPERATION is "Operation", so
        /// the two cannot be swapped.
        /// </summary>
        public const string XML_ATTR_OPERATION = "Op";

        public const string XML_ATTR_DEVICE_CLASS = "DeviceClass";
        public const string XML_ATTR_DEVICE_CLASS_NAME = "DeviceClassName";
        public const string XML_ATTR_DEVICE_INTERFACE = "DeviceInterface";
        public const string XML_ATTR_REPORT_ID = "ReportId";
        public const string XML_ATTR_TIMEOUT = "Timeout";
        public const string XML_ATTR_TITLE = "Title";
        public const string XML_ATTR_LINK_ID = "LinkId";
        public const string XML_ATTR_COMMAND = "Command";
        public const string XML_ATTR_PARAMETERS = "Parameters";
        public const string XML_ATTR_SHOW_IN_MENU = "ShowInMenu";

        // Message Definitions
        public const string XML_ATTR_FORMAT = "Format";
        public const string XML_ATTR_UPDATE_MSG = "UpdateMessage";
        public const string XML_ATTR_ADAPTER_TYPE = "AdapterType";
        public const string XML_ATTR_BEHAVIOR = "Behavior";
        public const string XML_ATTR_GRANDFATHER_BEHAVIOR = "GFBehavior";
        public const string XML_ATTR_DISPLAY_MESSAGE = "DisplayMessage";
        public const string XML_ATTR_DELAY = "Delay";
        public const string XML_ATTR_ALLOW_USER_TO_POSTPONE = "AllowUserToPostpone";
        public const string XML_ATTR_BLOCK_EXECUTION = "BlockExecution";
        public const string XML_ATTR_MAX_DELAY = "MaxDelay";
        public const string XML_ATTR_KILL_AFTER = "KillAfter";
        public const string XML_ATTR_MAX_KILL_AFTER = "MaxKillAfter";
        public const string XML_ATTR_SUCCESS = "Success";

        // Diagnostics
        public const string XML_ATTR_MESSAGE = "Message";

        // HTML Display Data Types
        public const string XML_ATTR_TAB_NAME = "TabName";
        public const string XML_ATTR_ORDER = "Order";
        public const string XML_ATTR_MUSTMATCH = "MustMatch";
        public const string XML_ATTR_NEGATE = "Negate";
        public const string XML_ATTR_WEIGHT = "Weight";
        public const string XML_ATTR_COUNT = "Count";
        public const string XML_ATTR_DIRECTORIES = "Directories";
        public const string XML_ATTR_BYTES = "Bytes";
        public const string XML_ATTR_CONFLICT_RESOLUTION = "ConflictResolution";
        public const string XML_ATTR_INHERIT_FROM_HIERARCHY = "InheritFromHierarchy";
        public const string XML_ATTR_INHERIT_UPDATE_MESSAGES = "InheritUpdateMessages";
        public const string XML_ATTR_APPLY_AS_DEFAULT_POLICY = "ApplyAsDefaultPolicy";
        public const string XML_ATTR_ACL_ORDER = "ACLOrder";
        public const string XML_ATTR_ARRAY_ORDER = "ArrayOrder";
        public const string XML_ATTR_SORT_ID = "SortId";
        public const string XML_ATTR_RULE_NAME = "RuleName";
        public const string XML_ATTR_LEVEL = "Level";
        public const string XML_ATTR_FULL_DOCUMENT = "FullDocument";
        public const string XML_ATTR_PAGE_NAME = "PageName";
        public const string XML_ATTR_XML_DOCUMENT = "XmlDocument";
        /// <summary>
        /// XML_ATTR_FILE_PATH is the attribute "File", the same text as the element XML_FILE, not
        /// "FilePath".
        /// </summary>
        public const string XML_ATTR_FILE_PATH = "File";
        public const string XML_ATTR_SIZE_EXCEEDED = "SizeExceeded";
        public const string XML_ATTR_PRODUCER_NAME = "Producer";

        // Error redirection
        public const string XML_ATTR_ERROR_CODE = "ErrorCode";

        // Policy report
        public const string XML_ATTR_POLICY = "Policy";
        public const string XML_ATTR_ENFORCED = "Enforced";

        // Values
        public const string XML_VALUE_NACL = "NAcl";
        /// <summary>
        /// NAcl and Acl are attribute values rather than names. They differ only by the leading N,
        /// and the element XML_ACL is the all-caps "ACL", so each comparison depends on case.
        /// </summary>
        public const string XML_VALUE_ACL = "Acl";

        // QueryCSD
        public const string XML_CLIENT_STATUS_LIST = "ClientStatusList";
        public const string XML_CLIENT_STATUS = "ClientStatus";

        // Diagnostics
        public const string XML_DIAGNOSTICS = "Diagnostics";

        // Diagnostic Engine
        public const string XML_AREA = "Area";	            // REM ESM::Management::DiagnosticEngine::TestNodes
        public const string XML_HEADER = "Header";		    // REM ESM::Management::DiagnosticEngine::TestNodes
        public const string XML_GROUP = "Group";	        // REM ESM::Management::DiagnosticEngine::TestNodes
        public const string XML_ITEM = "Item";               // REM ESM::Management::DiagnosticEngine::TestNodes

        // logging
        public const string XML_LOGGING = "Logging";
        public const string XML_SEVERITY = "Severity";
        public const string XML_SENSITIVITY = "Sensitivity";
        public const string XML_PERMANENT = "Permanent";
        public const string XML_ROLLOVER = "Rollover";
        public const string XML_ATTR_REPORT = "Report";

        // a listing of reports that help recreate events centrally
        public const string XML_RPT_BLOCKED_PACKET = "BlockedPacket";

        // TunnelSrv
        public const ulong ReadThreshold_Default = 1;            // REM TunnelSrvr::ServerConnect
        /// <summary>
        /// The only numeric members: ulong constants equal to 1 that are copied into callers at
        /// compile time just like the strings.
        /// </summary>
        public const ulong WriteThreshold_Default = 1;            // REM TunnelSrvr::ServerConnect

        /// <summary>
        /// From here to XML_MSENCRYPTED_FOLDERS_STORE the values are file names ending in .xml, not
        /// element names, so they belong in path building and not in node lookups.
        /// </summary>
        public const string XML_KEYLIST_FILE = "KeyList.xml";
        public const string XML_USER_PASSWORD_FILE = "UserPassword.xml";
        public const string XML_RSD_ENCRYPT_PASSWORD_FILE = "RsdEncrpytPassword.xml";

        public const string XML_DIRSINPOLICY_FILE = "DirList.xml";

        // PS file items
        public const string XML_AUTH_PASSWORD_CONFIGURED = "AuthPasswordConfigured.xml";
        public const string XML_MSENCRYPTED_FOLDERS_STORE = "MSEncryptedFoldersStore.xml";
        
        //Encryption
        public const string XML_ATTR_ENCRYPTION_MODE = "EncryptionMode";
        public const string XML_ATTR_ENCRYPTION_MODE_STR = "EncryptionModeString";
        public const string XML_ATTR_READ_CLEARANCE = "ReadClearance";
        public const string XML_ATTR_APPLY_CLEARANCE = "ApplyClearance";
        public const string XML_ATTR_VOLUME_ENCRYPTION = "VolumeEncryption";
        public const string XML_ATTR_REQUIRE_USER_LOGON = "RequireUserLogon";
        public const string XML_ATTR_REQUIRE_USER_PASSWORD = "RequireUserPassword";
        public const string XML_ATTR_ALLOW_UNPROTECT = "AllowUnprotect";
        public const string XML_ATTR_FORCE_REBOOT_ON_ENCRYPTION_CHANGE = "ForceRebootOnEncryptionChange";
        public const string XML_ATTR_SECONDS_BEFORE_FORCED_REBOOT = "SecondsBeforeForcedReboot";
        public const string XML_ATTR_REQUIRE_POLICY_DECRYPT_PWD = "RequirePolicyDecryptPwd";
        public const string XML_ATTR_ENCRYPT_MY_DOCS = "EncryptMyDocs";
        public const string XML_ATTR_STRONG_PWD_ON_RSD = "StrongPwdOnRSD";
        public const string XML_ATTR_USER_SELECTED_SAFE_HARBOR = "UserSelectedSafeHarbor";
        public const string XML_ATTR_USER_DEFINED_SEC_PWD = "UserDefinedSecondaryPassword";
        public const string XML_ATTR_STRONG_USER_DEFINED_SEC_PWD = "RequireStrongUserDefinedSecondaryPassword";

        //Encryption keys
        public const string XML_ATTR_ENCRYPTION_KEY = "KeyValue";
        public const string XML_ATTR_ENCRYPTION_INDEX = "KeyIndex";
        public const string XML_ATTR_ENCRYPTION_ISCURRENT = "IsCurrent";
        

        // PS client session items
        public const string XML_ATTR_BLOCK_ADHOC = "BlockAdhoc";

        // overrides
        public const string XML_OVERRIDE = "Override";
        /// <summary>
        /// XML_OVERRIDE just above is the element "Override", the same text as the attribute
        /// XML_ATTR_OVERRIDE.
        /// </summary>
        public const string XML_ATTR_REQUEST_PASSWORD = "RequestPassword";
        public const string XML_ATTR_INTERFACE = "Interface";
        public const string XML_ATTR_DEVICE = "Device";
        public const string XML_ATTR_SHOW_NOTIFY_ICON = "ShowNotifyIcon";

        // policy.defaults xml tags

        public const string XML_POLICY_UNINSTALL_PWD_LIST = "PolicyUninstallPwdList";
        /// <summary>
        /// XML_OVERRIDE_PASSWORD_LIST is "OverridePasswords" with no List suffix, and XML_PASSWORD
        /// is "Password", the same text as XML_ATTR_PASSWORD.
        /// </summary>
        public const string XML_OVERRIDE_PASSWORD_LIST = "OverridePasswords";
        public const string XML_PASSWORD = "Password";
        public const string XML_NETWORK_ADAPTER_DEFINITION_LIST = "NetworkAdapterDefinitionList";

        // CSM tags
        public const string XML_ATTR_CSD = "CSD";

        // update messages tags
        public const string XML_UPDATE_MSG_LIST = "UpdateMessageList";
        public const string XML_MESSAGE = "Message";

        /// <summary>
        /// NS_XSI_URI is the standard XML Schema instance namespace; NS_XSI is the prefix bound to
        /// it, and NS_XSIPrefix is that prefix with the colon already attached.
        /// </summary>
        public const string NS_XSI_URI = "http://www.w3.org/2001/XMLSchema-instance";
        public const string NS_XSI = "xsi";
        public const string NS_XSIPrefix = "xsi:";
        /// <summary>
        /// NS_XSIPrefix joined with XML_ATTR_XSI_TYPE gives "xsi:type". That prefix resolves only
        /// where the document declares it, and this ready-to-insert declaration text does so, so
        /// its quoted URI must stay identical to NS_XSI_URI.
        /// </summary>
        public const string NS_XSI_XMLNS = "xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"";

        /// <summary>
        /// NS_ESM is the prefix that every XPATH_ constant uses. System.Xml's SelectNodes and
        /// SelectSingleNode throw an XPathException for an unbound prefix, so callers must map
        /// NS_ESM to NS_ESM_URI in an XmlNamespaceManager and pass it in.
        /// </summary>
        public const string NS_ESM_URI = "http://www.novell.com/XSD/DALTALIX";
        public const string NS_ESM = "esm";

        /// <summary>
        /// Report documents use this separate namespace, so esm-prefixed paths match nodes in it
        /// only if a namespace manager maps that prefix to this URI.
        /// </summary>
        public const string NS_REPORTING_URI = "http://www.novell.com/XSD/DALTALIX/Reporting";

        /////////////////////////
        //
        // XML types
        //
        /////////////////////////
        public const string XML_ESM_POLICY_GROUP = "ESMPolicyGroup";
        public const string XML_ESM_POLICY = "ESMPolicy";
        public const string XML_ESM_COMMAND = "ESMCommand";

        /// <summary>
        /// Each XPATH_ string spells out its element names by hand instead of joining the
        /// constants, so renaming XML_ESM_POLICY_GROUP or XML_ESM_POLICY means editing these paths
        /// too. The paths are absolute: XPATH_ESM_POLICY selects every ESMPolicy child of the root
        /// ESMPolicyGroup.
        /// </summary>
        public const string XPATH_ESM_POLICY_GROUP = "/esm:ESMPolicyGroup";
        public const string XPATH_ESM_POLICY = "/esm:ESMPolicyGroup/esm:ESMPolicy";

        public const string XML_ARBITRATOR_GROUP = "ArbitratorGroup";
        public const string XML_ARBITRATOR_POLICY = "Arbitrator";

        public const string XPATH_ESM_ARBITRATOR_GROUP = "/esm:ArbitratorGroup";
        public const string XPATH_ESM_ARBITRATOR = "/esm:ArbitratorGroup/esm:Arbitrator";

        public const string XML_ENFORCER_GROUP = "EnforcerGroup";
        /// <summary>
        /// XML_ENFORCER_POLICY is "Enforcer", the same text as the XML_ENFORCER logging element, so
        /// the namespace-qualified paths below are what pick out the enforcer policy nodes.
        /// </summary>
        public const string XML_ENFORCER_POLICY = "Enforcer";

        public const string XPATH_ESM_ENFORCER_GROUP = "/esm:EnforcerGroup";
        public const string XPATH_ESM_ENFORCER = "/esm:EnforcerGroup/esm:Enforcer";

        // Effective is lowercase Effective
        public const string XML_EFFECTIVE_GROUP = "EffectiveGroup";
        public const string XML_EFFECTIVE_POLICY = "Effective";

        public const string XPATH_ESM_EFFECTIVE_GROUP = "/esm:EffectiveGroup";
        /// <summary>
        /// Matches Effective elements directly under the root EffectiveGroup; on a document with
        /// any other root, SelectNodes returns an empty list rather than throwing.
        /// </summary>
        public const string XPATH_ESM_EFFECTIVE = "/esm:EffectiveGroup/esm:Effective";
    }

    public enum DALTALIXFeature
    {
        /// <summary>
        /// All is 0 and the default. The features run from 1 to 34 without gaps, and Count is 35,
        /// one past the last, so an array of length (int)DALTALIXFeature.Count indexed by (int)feature
        /// has a slot for All and for every feature. A new feature must take 35 and move Count to
        /// 36, and loops must stop before Count.
        /// </summary>
        All = 0,
        Framework = 1,
        ComponentMgr = 2,
        PolicyService = 3,
        LocationAware = 4,
        Location = 5,
        Adapter = 6,
        Volume = 7,
        Firewall = 8,
        SES = 9,
        CSD = 10, //71522 CSD
        Hardware = 11,
        Template = 12,
        Reporting = 13,
        Script = 14,
        Portal = 15,
        Log = 16,
        WiFi = 17,
        VPN = 18,
        USB = 19,
        Integrity = 20,
        Session = 21,
        ZidPortal = 22,
        AppControl = 23,
        USBMonitor = 24,
        VolumeMonitor = 25,
        ProcessMonitor = 26,
        DeviceMonitor = 27,
        WiFiMonitor = 28,
        FDE = 29,
        ZESM = 30,
        UserProcess = 31,
        ProtectStore = 32,
        ProtectExtFiles = 33,
        MSEncryption = 34,
        Count = 35,

        // Other names of the features above, as callers name them.
        None = All,
        NotSet = All,
        other = All,
        CommonElement = Framework,
        ESM = ZESM,
        One = UserProcess,
        DALTALIXFeature_SecureStore = ProtectStore,
    };
}
