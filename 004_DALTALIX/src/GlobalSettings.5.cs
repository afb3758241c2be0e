/*
 * Serializes the agent's shared global state as child elements of a node supplied by the caller.
 * AddXml holds the m_monitor lock for the whole write and emits sections in a fixed order. The
 * order runs from version and general data, logs, overrides, locations, policies and identity,
 * through diagnostics, passwords, adapters and operations, to the feature lists. AddFeatureList
 * and FeatureRecordInfo.AddXml write the feature lists. Many sections and attributes appear only
 * when their value differs from a default (empty string, DateTime.MinValue, NOT_SET, zero,
 * Progress.None, empty list), so a missing node means the default. The bFullDoc flag decides
 * whether the ISAT and ZoneKMK values are included.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using DALTALIX.Abstract;
using DALTALIX.Debug;
using DALTALIX.Caching;

namespace DALTALIX
{
    public sealed partial class GlobalSettings : ILogSource
    {
        #region Constants

        /// <summary>
        /// Sentinel for an int setting with no value; AddXml leaves out the TerminalId attribute
        /// when ZENTerminalID equals it, so a real value of int.MinValue cannot be written.
        /// </summary>
        public const int NOT_SET = int.MinValue;

        // XML node and attribute constants

        private const string XML_ATTR_CREATION_DATE = "CreationDate";
        /// <summary>
        /// These string values, not the constant names, are what end up in the document; renaming a
        /// constant keeps the output, but editing a string changes the written element or attribute
        /// name.
        /// </summary>
        private const string XML_ATTR_VERSION_DATE = "VersionDate";
        /// <summary>
        /// Password values are written as element text, with the tag as an attribute.
        /// </summary>
        private const string XML_PASSWORD_LIST = "PasswordList";
        private const string XML_PASSWORD_VERSION_LIST = "PasswordVersionList";

        /// <summary>
        /// Used on each override entry alongside a literal "EndTime" attribute.
        /// </summary>
        private const string XML_ATTR_START_TIME = "StartTime";

        private const string XML_ATTR_CLIENT_VERSION = "ClientVersion";
        private const string XML_ATTR_OBFUSCATED = "Obfuscated";
        private const string XML_ATTR_RELEASE = "Release";
        private const string XML_ATTR_DEBUG = "Debug";
        private const string XML_ATTR_SHOW_NOTIFY_ICON = "ShowNotifyIcon";
        private const string XML_VERSION = "Version";
        private const string XML_GENERAL = "General";
        private const string XML_ATTR_SESSION_MANAGEMENT = "SessionManagement";
        private const string XML_ATTR_DISTRIBUTION_TYPE = "DistributionType";
        private const string XML_ATTR_LOCAL_CSD_ALLOWED = "LocalCSDAllowed";
        private const string XML_ATTR_LOCAL_CSD_DENIED = "LocalCSDDenied";
        private const string XML_ATTR_POLICY_CSD_ALLOWED = "PolicyCSDAllowed";
        private const string XML_ATTR_FIRST_RUN = "FirstRun";
        private const string XML_ATTR_FIRST_RUN_DATE = "FirstRunDate";
        private const string XML_ATTR_BOOT_ID = "BootId";
        private const string XML_ATTR_BOOT_TIME = "BootTime";
        private const string XML_ATTR_LOAD_ID = "LoadId";
        private const string XML_ATTR_LOAD_TIME = "LoadTime";
        /// <summary>
        /// The written attribute name is exactly this string, whatever the constant is called.
        /// </summary>
        private const string XML_ATTR_LOCAL_WSC_REGISTER = "LocalWCSRegister";
        private const string XML_ATTR_POLICY_WSC_REGISTER = "PolicyWCSRegister";
        private const string XML_ATTR_ADMIN_UNINSTALL = "AdminUninstall";
        private const string XML_ATTR_REBOOT_READY = "RebootReady";

        /// <summary>
        /// Name and Domain are shared by UserInfo and ComputerInfo, and Name also by the
        /// ZENUserInfo element.
        /// </summary>
        private const string XML_ATTR_SID = "SID";
        private const string XML_ATTR_NAME = "Name";
        private const string XML_ATTR_DOMAIN = "Domain";
        private const string XML_ATTR_NDAP_LIB_AVAILABLE = "NDAPLibAvailable";
        private const string XML_ATTR_NDAP_NAME = "NDAPName";
        private const string XML_ATTR_LDAP_NAME = "LDAPName";

        private const string XML_ATTR_TERMINAL_ID = "TerminalId";

        private const string XML_SECURITY_LOCATION = "SecurityLocation";
        private const string XML_ASSIGNED_LOCATION = "AssignedLocation";
        private const string XML_CONFIG_LOCATION = "ConfigLocation";

        private const string XML_USER_INFO = "UserInfo";

        private const string XML_ZONE_INFO = "ZoneInfo";

        private const string XML_COMPUTER_INFO = "ComputerInfo";
        private const string XML_ATTR_LOCAL_SID = "LocalSID";

        private const string XML_ATTR_ZEN_ADMIN = "ZENAdmin";
        private const string XML_ZEN_INFO = "ZENUserInfo";

        private const string XML_OVERRIDE_PWD_LIST = "OverridePasswordList";

        /// <summary>
        /// Written on each entry of the override password list, next to its Type.
        /// </summary>
        private const string XML_ATTR_USECOUNT = "UseCount";
        private const string XML_DIAGNOSTICS = "Diagnostics";
        private const string XML_ATTR_COUNT = "Count";
        private const string XML_ATTR_MAX_COUNT = "MaxCount";
        private const string XML_SUPPORT = "Support";
        private const string XML_ATTR_FLAGS = "Flags";
        private const string XML_ATTR_KEY = "Key";
        private const string XML_WINDOWS_FIREWALL = "WindowsFirewall";
        private const string XML_ATTR_NEW_OPERATION_NUMBER = "NewOperationNumber";
        private const string XML_VALIDATE = "XMLValidate";
        private const string XML_ATTR_XSD_PRESENT = "XSDPresent";
        private const string XML_ATTR_XSD_VALIDATE = "XSDValidate";
        private const string XML_ATTR_TRANSITION_COUNT = "TransitionCount";
        private const string XML_FEATURE_TRANSITION_LIST = "FeatureTransition";
        private const string XML_ATTR_STORE_VALIDATION = "StoreValidation";
        /// <summary>
        /// Written only as a pair with StoreValidation, and only when LastStoreValidation is set.
        /// </summary>
        private const string XML_ATTR_STORE_VALIDATION_REASON = "StoreValidationReason";
        #endregion

        #region Fields
        /// <summary>
        /// Lock object that AddXml holds for the entire write, so the lists and properties read
        /// there form one snapshot only against code that locks the same object; it must be
        /// non-null or the lock statement throws.
        /// </summary>
        private object       m_monitor;

        /// <summary>
        /// Serialized last, under the ClientHistory element.
        /// </summary>
        private List<TaggedVersion>     m_clientHistory;

        /// <summary>
        /// Each item contributes its tag plus a start and end time; the OverrideList element is
        /// written only when this list has entries.
        /// </summary>
        private List<OverrideItem>      m_overrides;

        /// <summary>
        /// Written only when m_pwdList has entries, so version entries are dropped from the output
        /// whenever m_pwdList is empty.
        /// </summary>
        private List<TaggedString>      m_pwdVersionList;
        private List<TaggedString>      m_pwdList;
        /// <summary>
        /// Each item is written with its password text, its type as an int and its use count.
        /// </summary>
        private List<OverridePasswordItem> m_overridePasswordList;
        private List<TaggedString>      m_policyUninstallPwdList;
        /// <summary>
        /// Each entry becomes an Element child with a Tag attribute under PolicyHandlers; nothing
        /// is written when the list is empty.
        /// </summary>
        private List<string>            m_policyHandlerList;

        // Active policies
        private List<OpID>              m_ActivePolicyList;

        // Loaded Features
        private List<DALTALIXFeature>        m_loadedFeatures;

        // Configured features
        private List<DALTALIXFeature>        m_configFeatures;
        /// <summary>
        /// DateTime.MinValue means no time is known, and AddFeatureList then leaves out the
        /// DateModified or Sync attribute.
        /// </summary>
        private DateTime                m_configFeaturesModTime;
        private DateTime                m_configFeaturesSyncTime;

        // Driver loaded
        private List<DALTALIXFeature>        m_driverLoadedFeatures;

        // Required dynamic
        private List<DALTALIXFeature>        m_requiredDynamicFeatures;
        private DateTime                m_requiredDynamicFeaturesModTime;
        private DateTime                m_requiredDynamicFeaturesSyncTime;

        // Dynamic 
        private List<DALTALIXFeature>        m_dynamicFeatures;
        /// <summary>
        /// Only a modification time exists here; AddXml passes DateTime.MinValue as the sync time,
        /// so no Sync attribute is written for this list.
        /// </summary>
        private DateTime                m_dynamicFeaturesModTime;

        // Locked features
        private List<DALTALIXFeature>        m_lockedFeatures;
        private DateTime                m_lockedFeaturesModTime;
        private DateTime                m_lockedFeaturesSyncTime;

        // Feature transition
        private List<DALTALIXFeature>        m_transitionFeatures;
        /// <summary>
        /// Like the dynamic list, only DateModified can be written for the transition list.
        /// </summary>
        private DateTime                m_transitionFeaturesModTime;

        // Features that passed pre-check
        private List<FeatureRecordInfo> m_passedFeatures;

        // Opcode list
        private List<OpID>              m_opIDList;

        // External block list
        private List<FeatureRecordInfo> m_externalBlockList;

        // Reboot list
        private List<FeatureRecordInfo> m_rebootList;

        // Driver block list
        private List<FeatureRecordInfo> m_driverBlockList;

        /// <summary>
        /// Static, so every instance shares it; AddXml uses it as the tag table when writing
        /// LocalWSCRegistration.
        /// </summary>
        public static TagList[] EnabledTagList;
        #endregion

        #region Properties

        #region Feature

        /// <summary>
        /// Returns the same fixed feature value for every instance.
        /// </summary>
        public DALTALIXFeature Feature
        {
            get { return DALTALIXFeature.GlobalSettings; }
        } 

        #endregion

        #region Versioning
        public DateTime VersionDate { get; set; }
        public DateTime CreationDate { get; set; }
        public DateTime BootTime { get; set; }
        public String   BootId { get; set; }
        public int      TransitionCount { get; set; }
        public DateTime LoadTime { get; set; }
        public String   LoadId { get; set; }
        /// <summary>
        /// DateTime.MinValue means no validation is recorded; both this and the reason are then
        /// left out of the General element.
        /// </summary>
        public DateTime LastStoreValidation { get; set; }
        public String   LastStoreValidationReason { get; set; }

        #endregion 

        #region General Flags 

        /// <summary>
        /// AddXml writes these four flags only when true, so a missing attribute stands for false.
        /// </summary>
        public bool Obfuscated { get; set; }
        public bool Release { get; set; }
        public bool Debug { get; set; }
        public bool ShowNotifyIcon { get; set; }
        public string ClientVersion { get; set; }

        #endregion 

        #region Client History
        /// <summary>
        /// Returns the field itself rather than a copy, so changes made through it show up in the
        /// next AddXml output.
        /// </summary>
        List<TaggedVersion> ClientHistory
        {
            get { return m_clientHistory; }
        }
	    #endregion
	
        #region Session Management
        public int SessionManagement { get; set; }
        #endregion 

        #region Distribution Type
        public int DistributionType { get; set; }
        #endregion
    
        #region CSD Permissions
        /// <summary>
        /// Written as unsigned int attributes on the General element, unlike the int settings
        /// around them.
        /// </summary>
        public uint PolicyCSDAllowed { get; set; }
        public uint LocalCSDAllowed { get; set; }
        public uint LocalCSDDenied { get; set; }
        #endregion
        
        #region First Run Flag
        public bool FirstRun { get; set; }
        /// <summary>
        /// Only code in this class can set it; AddXml writes it even when it still holds
        /// DateTime.MinValue.
        /// </summary>
        public DateTime FirstRunDate
        {
            get;
            private set; // Read only
        }
        #endregion

        #region Security Attribute Table Password
        /// <summary>
        /// Written as the ISAT attribute only when bFullDoc is true and the value is non-empty.
        /// </summary>
        public String ISAT { get; set; }
        #endregion 

        #region Admin Uninstall Override
        /// <summary>
        /// DateTime.MinValue means no uninstall override; the attribute is then left out.
        /// </summary>
        public DateTime AdminUninstall { get; set; }
        #endregion 

        #region Locations

        /// <summary>
        /// All three locations must be non-null, because AddXml calls ToXml on each without a
        /// check; each writes its own element under the name passed in.
        /// </summary>
        public DALTALIX.Location.LocationInfo SecurityLocation
        {
            get;
            set;
        }

        public DALTALIX.Location.LocationInfo AssignedLocation
        {
            get;
            set;
        }

        public DALTALIX.Location.LocationInfo ConfigLocation
        {
            get;
            set;
        }
        #endregion 

        #region Network Adapters

        /// <summary>
        /// Passed unchanged to NetworkEnv.AddXml, which does the actual writing.
        /// </summary>
        public List<NetworkEnv.NetworkAdapterDefinitionSettingsNIC> NetworkAdapterDefinitions { get; set; }

        #endregion 

        #region User Information

        /// <summary>
        /// A non-empty UserSID gates the whole UserInfo element; without it the other user fields
        /// below are never written.
        /// </summary>
        public String UserSID { get; set; }
        public String UserName { get; set; }
        public String UserDomain { get; set; }
        public bool   NDAPAvailable { get; set; }
        public String UserNDAPName { get; set; }
        public String UserLDAPName { get; set; }

        #endregion 

        #region Zone Information
        /// <summary>
        /// Written as the Kmk attribute only in full documents, and only when non-empty.
        /// </summary>
        public String ZoneKMK { get; set; }
        public String ZoneId { get; set; }
        public String DeviceId { get; set; }
        #endregion 

        #region Computer Information
        public String ComputerName { get; set; }
        public String ComputerDomain { get; set; }
        public String ComputerLocalSID { get; set; }
        #endregion

        #region ZEN Information

        /// <summary>
        /// A non-empty ZENID gates the whole ZENUserInfo element, including name, admin flag and
        /// terminal id.
        /// </summary>
        public String ZENID { get; set; }
        public String ZENName { get; set; }
        public bool   ZENAdmin { get; set; }
        /// <summary>
        /// Holds NOT_SET when there is no terminal id, which drops the TerminalId attribute.
        /// </summary>
        public int    ZENTerminalID { get; set; }

        #endregion 

        #region Diagnostics

        /// <summary>
        /// Progress.None suppresses the Diagnostics element; any other state writes it with the
        /// count and maximum count.
        /// </summary>
        public DALTALIX.Diagnostics.Progress DiagnosticsProgress { get; set; }
        public int DiagnosticsCount { get; set; }
        public int DiagnosticsMaxCount { get; set; }
        /// <summary>
        /// Progress.None suppresses the Testing element.
        /// </summary>
        public DALTALIX.Diagnostics.Progress TestProgress { get; set; }

        #endregion 

        #region Support

        public int SupportFlags { get; set; }
        /// <summary>
        /// SupportFlags is written only together with a non-empty SupportKey, inside the Support
        /// element.
        /// </summary>
        public string SupportKey { get; set; }

        #endregion 

        #region Firewall 
        /// <summary>
        /// Zero suppresses the WindowsFirewall element; any other value is written as its State.
        /// </summary>
        public int WindowsFirewallState { get; set; }
        #endregion 

        #region WebSecurityCenter 
        public bool PolicyWSCRegistration { get; set; }
        /// <summary>
        /// Written through EnabledTagList as a tag, while PolicyWSCRegistration is written as a
        /// plain bool.
        /// </summary>
        public int LocalWSCRegistration { get; set; }
        #endregion 

        #region SESService
        /// <summary>
        /// Written as the Enable attribute of the DataEncryption element, which is always present.
        /// </summary>
        public bool SESEnabled { get; set; }
        #endregion 

        #region Logging 

        /// <summary>
        /// Empty or null paths are skipped, but the Logs element is always created, even with no
        /// attributes.
        /// </summary>
        public string EngineLogFile { get; set; }
        public string UserLogFile { get; set; }
        public string ZIDLogFile { get; set; }

        #endregion 

        #region XML Validation 
        /// <summary>
        /// Written as the Validation attribute of the XMLValidate element, next to XSDPresent and
        /// XSDValidate.
        /// </summary>
        public bool   ValidateXML { get; }
        public bool   XSDPresent { get; set; }
        public bool   ValidateWithXSD { get; set; }
        #endregion 

        #region Reboot 
        /// <summary>
        /// Always written on the General element, whether true or false.
        /// </summary>
        public bool   RebootReady { get; set; }
        #endregion 
        #endregion

        /// <summary>
        /// Always creates the element named elemName, even for an empty list, so readers can tell
        /// an empty list from a missing one; the list must be non-null. For example, two features
        /// with a set modTime and syncTime of DateTime.MinValue give one element with DateModified,
        /// no Sync, and two Feature children.
        /// </summary>
        void AddFeatureList(XmlNode parent, String elemName, List<DALTALIXFeature> list, DateTime modTime, DateTime syncTime)
        {
            XmlNode list_node = XmlHelper.AddElement(elemName, null, parent);
            // DateTime.MinValue is the unset marker, so unknown times leave no attribute instead
            // of writing a minimum date.
            if (modTime != DateTime.MinValue)
                XmlHelper.AddAttributeAsDate("DateModified", modTime, list_node, false);
            if (syncTime != DateTime.MinValue)
                XmlHelper.AddAttributeAsDate("Sync", syncTime, list_node, false);

            // Each feature's enum value is cast to int and written as the Type attribute through
            // the Utils.Helper.FeatureList tag table; list order is kept.
            foreach (DALTALIXFeature feature in list)
            {
                XmlNode xmlNode = XmlHelper.AddElement("Feature", null, list_node);
                XmlHelper.AddAttributeAsTag(Utils.Helper.FeatureList, "Type", (int)feature, xmlNode);
            }

        }

        #region AddXml
        /// <summary>
        /// Appends every section as a direct child of parentNode; with bFullDoc false, the ISAT and
        /// Kmk attributes are left out, and everything else is written the same way.
        /// </summary>
        public void AddXml(XmlNode parentNode, bool bFullDoc)
        {
            // Held until the last feature list is written, so a second caller on the same object
            // waits rather than interleaving its output.
            lock (m_monitor)
            {
                XmlNode xmlNode = XmlHelper.AddElement(XML_VERSION, null, parentNode);

                XmlHelper.AddAttributeAsLong("Value", 5L, xmlNode);

                XmlHelper.AddAttributeAsDate(XML_ATTR_CREATION_DATE, CreationDate, xmlNode, false);
                XmlHelper.AddAttributeAsDate(XML_ATTR_VERSION_DATE, VersionDate, xmlNode, false);
                // xmlNode is reused for each new section; every AddElement returns a fresh child
                // of parentNode, so attributes go to the most recently created element.
                xmlNode = XmlHelper.AddElement(XML_GENERAL, null, parentNode);
                XmlHelper.AddAttributeAsInt(XML_ATTR_SESSION_MANAGEMENT, SessionManagement, xmlNode);
                XmlHelper.AddAttributeAsInt(XML_ATTR_DISTRIBUTION_TYPE, DistributionType, xmlNode);
                XmlHelper.AddAttributeAsUInt(XML_ATTR_POLICY_CSD_ALLOWED, PolicyCSDAllowed, xmlNode);
                XmlHelper.AddAttributeAsUInt(XML_ATTR_LOCAL_CSD_ALLOWED, LocalCSDAllowed, xmlNode);
                XmlHelper.AddAttributeAsUInt(XML_ATTR_LOCAL_CSD_DENIED, LocalCSDDenied, xmlNode);

                XmlHelper.AddAttributeAsBool(XML_ATTR_POLICY_WSC_REGISTER, PolicyWSCRegistration, xmlNode);
                // The int is written as a tag taken from the static EnabledTagList table, not as a
                // number.
                XmlHelper.AddAttributeAsTag(EnabledTagList, XML_ATTR_LOCAL_WSC_REGISTER, LocalWSCRegistration, xmlNode);

                XmlHelper.AddAttribute<string>(XML_ATTR_CLIENT_VERSION, ClientVersion, xmlNode);
                // Each of these flags is added only when true, keeping false values out of the
                // document.
                if (Obfuscated)
                    XmlHelper.AddAttributeAsBool(XML_ATTR_OBFUSCATED, Obfuscated, xmlNode);
                if (Release)
                    XmlHelper.AddAttributeAsBool(XML_ATTR_RELEASE, Release, xmlNode);
                if (Debug)
                    XmlHelper.AddAttributeAsBool(XML_ATTR_DEBUG, Debug, xmlNode);
                if (ShowNotifyIcon)
                    XmlHelper.AddAttributeAsBool(XML_ATTR_SHOW_NOTIFY_ICON, ShowNotifyIcon, xmlNode);
                
                XmlHelper.AddAttributeAsBool(XML_ATTR_FIRST_RUN, FirstRun, xmlNode);
                XmlHelper.AddAttributeAsDate(XML_ATTR_FIRST_RUN_DATE, FirstRunDate, xmlNode, false);
                XmlHelper.AddAttributeAsBool(XML_ATTR_REBOOT_READY, RebootReady, xmlNode);

                // Both conditions must hold; a full document with an empty ISAT still gets no
                // attribute.
                if (bFullDoc && !String.IsNullOrEmpty(ISAT))
                    XmlHelper.AddAttribute("ISAT", ISAT, xmlNode);

                if (AdminUninstall != DateTime.MinValue)
                    XmlHelper.AddAttributeAsDate(XML_ATTR_ADMIN_UNINSTALL, AdminUninstall, xmlNode, false);

                // Written on every call, including when its value is zero.
                XmlHelper.AddAttributeAsInt(XML_ATTR_NEW_OPERATION_NUMBER, this.NewOperationNumber, xmlNode);

                XmlHelper.AddAttribute(XML_ATTR_BOOT_ID, BootId, xmlNode);
                XmlHelper.AddAttributeAsDate(XML_ATTR_BOOT_TIME, this.BootTime, xmlNode, false);

                XmlHelper.AddAttribute(XML_ATTR_LOAD_ID, LoadId, xmlNode);
                XmlHelper.AddAttributeAsDate(XML_ATTR_LOAD_TIME, this.LoadTime, xmlNode, false);

                XmlHelper.AddAttributeAsInt(XML_ATTR_TRANSITION_COUNT, TransitionCount, xmlNode);

                // The reason is written only when a validation time exists, so a reason set
                // without a time is never written.
                if (LastStoreValidation != DateTime.MinValue)
                {
                    XmlHelper.AddAttributeAsDate(XML_ATTR_STORE_VALIDATION, LastStoreValidation, xmlNode, false);
                    XmlHelper.AddAttribute(XML_ATTR_STORE_VALIDATION_REASON, LastStoreValidationReason, xmlNode);
                }

                // Created unconditionally; each log path below is added only when non-empty.
                xmlNode = XmlHelper.AddElement("Logs", null, parentNode);
                if (!String.IsNullOrEmpty(EngineLogFile))
                    XmlHelper.AddAttribute("Engine", EngineLogFile, xmlNode);
                if (!String.IsNullOrEmpty(UserLogFile))
                    XmlHelper.AddAttribute("User", UserLogFile, xmlNode);
                if (!String.IsNullOrEmpty(ZIDLogFile))
                    XmlHelper.AddAttribute("ZID", ZIDLogFile, xmlNode);

                // Skipping the element for an empty list means a missing PolicyHandlers element
                // stands for no handlers.
                if (m_policyHandlerList.Count > 0)
                {
                    xmlNode = XmlHelper.AddElement("PolicyHandlers", null, parentNode);
                    foreach (String entry in m_policyHandlerList)
                    {
                        // Each handler is an Element node with empty text, and the handler string
                        // is stored in its Tag attribute.
                        XmlNode node = XmlHelper.AddElement("Element", String.Empty, xmlNode);
                        XmlHelper.AddAttribute("Tag", entry, node);
                    }
                }

                if (m_overrides.Count > 0) 
                {
                    xmlNode = XmlHelper.AddElement("OverrideList", null, parentNode);
                    // Every override writes both times, even when either one is DateTime.MinValue.
                    foreach (OverrideItem item in m_overrides)
                    {
                        XmlNode subNode = XmlHelper.AddElement("Element", String.Empty, xmlNode);
                        XmlHelper.AddAttribute("Tag", item.tag, subNode);
                        XmlHelper.AddAttributeAsDate(XML_ATTR_START_TIME, item.startTime, subNode, false);
                        XmlHelper.AddAttributeAsDate("EndTime", item.endTime, subNode, false);
                    }
                }

                // Each location writes its own element under parentNode; a null location throws
                // here while the lock is still held, and is released by the lock statement.
                SecurityLocation.ToXml(XML_SECURITY_LOCATION, parentNode, false);
                AssignedLocation.ToXml(XML_ASSIGNED_LOCATION, parentNode, false);
                ConfigLocation.ToXml(XML_CONFIG_LOCATION, parentNode, false);

                // PolicyList() and PolicyTagList() are evaluated inside the lock, so they run
                // while other lockers of m_monitor wait.
                PolicyName.AddPolicyListXml(parentNode, "PolicyList", PolicyList());
                TaggedVersion.AddListToXml(parentNode, "PolicyTagList", PolicyTagList());

                if (!String.IsNullOrEmpty(UserSID))
                {
                    xmlNode = XmlHelper.AddElement(XML_USER_INFO, null, parentNode);
                    XmlHelper.AddAttribute(XML_ATTR_SID, UserSID, xmlNode);
                    if (!String.IsNullOrEmpty(UserName))
                        XmlHelper.AddAttribute(XML_ATTR_NAME, UserName, xmlNode);
                    if (!String.IsNullOrEmpty(UserDomain))
                        XmlHelper.AddAttribute(XML_ATTR_DOMAIN, UserDomain, xmlNode);
                    if (NDAPAvailable)
                        XmlHelper.AddAttributeAsBool(XML_ATTR_NDAP_LIB_AVAILABLE, NDAPAvailable, xmlNode);
                    if (!String.IsNullOrEmpty(UserNDAPName))
                        XmlHelper.AddAttribute(XML_ATTR_NDAP_NAME, UserNDAPName, xmlNode);
                    if (!String.IsNullOrEmpty(UserLDAPName))
                        XmlHelper.AddAttribute(XML_ATTR_LDAP_NAME, UserLDAPName, xmlNode);
                }

                // ZoneInfo is always written, unlike UserInfo; ZoneID and DeviceID are added only
                // when non-empty.
                xmlNode = XmlHelper.AddElement(XML_ZONE_INFO, null, parentNode);
                if (!String.IsNullOrEmpty(ZoneId))
                    XmlHelper.AddAttribute("ZoneID", ZoneId, xmlNode);
                if (!String.IsNullOrEmpty(DeviceId))
                    XmlHelper.AddAttribute("DeviceID", DeviceId, xmlNode);

                // Only full documents carry the Kmk attribute, so a document written with bFullDoc
                // false lacks it even when ZoneKMK is set.
                if (bFullDoc && !String.IsNullOrEmpty(ZoneKMK))
                    XmlHelper.AddAttribute("Kmk", ZoneKMK, xmlNode);

                // ComputerInfo is always present; each of its three attributes is skipped when
                // empty.
                xmlNode = XmlHelper.AddElement(XML_COMPUTER_INFO, null, parentNode);
                if (!String.IsNullOrEmpty(ComputerName))
                    XmlHelper.AddAttribute(XML_ATTR_NAME, ComputerName, xmlNode);
                if (!String.IsNullOrEmpty(ComputerLocalSID))
                    XmlHelper.AddAttribute(XML_ATTR_LOCAL_SID, ComputerLocalSID, xmlNode);
                if (!String.IsNullOrEmpty(ComputerDomain))
                    XmlHelper.AddAttribute(XML_ATTR_DOMAIN, ComputerDomain, xmlNode);

                if (!String.IsNullOrEmpty(ZENID))
                {
                    xmlNode = XmlHelper.AddElement(XML_ZEN_INFO, null, parentNode);
                    XmlHelper.AddAttribute("ID", ZENID, xmlNode);
                    if (!String.IsNullOrEmpty(ZENName))
                        XmlHelper.AddAttribute(XML_ATTR_NAME, ZENName, xmlNode);
                    if (ZENAdmin)
                        XmlHelper.AddAttributeAsBool(XML_ATTR_ZEN_ADMIN, ZENAdmin, xmlNode);
                    // NOT_SET is the marker for a missing terminal id, so any other value,
                    // including zero, is written.
                    if (ZENTerminalID != NOT_SET)
                        XmlHelper.AddAttributeAsInt(XML_ATTR_TERMINAL_ID, ZENTerminalID, xmlNode);
                }

                if (DiagnosticsProgress != DALTALIX.Diagnostics.Progress.None)
                {
                    xmlNode = XmlHelper.AddElement(XML_DIAGNOSTICS, null, parentNode);
                    XmlHelper.AddAttributeAsInt("State", (int)DiagnosticsProgress, xmlNode);
                    XmlHelper.AddAttributeAsInt(XML_ATTR_COUNT, DiagnosticsCount, xmlNode);
                    XmlHelper.AddAttributeAsInt(XML_ATTR_MAX_COUNT, DiagnosticsMaxCount, xmlNode);
                }
                if (TestProgress != DALTALIX.Diagnostics.Progress.None)
                {
                    xmlNode = XmlHelper.AddElement("Testing", null, parentNode);
                    XmlHelper.AddAttributeAsInt("State", (int)DiagnosticsProgress, xmlNode);
                    XmlHelper.AddAttributeAsInt(XML_ATTR_COUNT, DiagnosticsCount, xmlNode);
                    XmlHelper.AddAttributeAsInt(XML_ATTR_MAX_COUNT, DiagnosticsMaxCount, xmlNode);
                }

                // The Support element exists only with a key; flags alone are not enough to
                // produce it.
                if (!String.IsNullOrEmpty(SupportKey))
                {
                    xmlNode = XmlHelper.AddElement(XML_SUPPORT, null, parentNode);
                    XmlHelper.AddAttributeAsInt(XML_ATTR_FLAGS, SupportFlags, xmlNode);
                    XmlHelper.AddAttribute(XML_ATTR_KEY, SupportKey, xmlNode);
                }

                if (WindowsFirewallState != 0)
                {
                    xmlNode = XmlHelper.AddElement(XML_WINDOWS_FIREWALL, null, parentNode);
                    XmlHelper.AddAttributeAsInt("State", WindowsFirewallState, xmlNode);
                }

                // The password list and the password version list are both written under this one
                // check on m_pwdList.
                if (m_pwdList.Count > 0)
                {
                    xmlNode = XmlHelper.AddElement(XML_PASSWORD_LIST, null, parentNode);
                    foreach (TaggedString entry in m_pwdList)
                    {
                        // The password string becomes element text and its tag an attribute of the
                        // same Password node.
                        XmlNode subNode = XmlHelper.AddElement("Password", entry.Value, xmlNode);
                        XmlHelper.AddAttribute("Tag", entry.Tag, subNode);
                    }
                    xmlNode = XmlHelper.AddElement(XML_PASSWORD_VERSION_LIST, null, parentNode);
                    foreach (TaggedString entry in m_pwdVersionList)
                    {
                        XmlNode subNode = XmlHelper.AddElement(XML_VERSION, entry.Value, xmlNode);
                        XmlHelper.AddAttribute("Tag", entry.Tag, subNode);
                    }
                }

                // Each entry writes its Password text, its override type as an int and its use
                // count.
                if (m_overridePasswordList.Count > 0)
                {
                    xmlNode = XmlHelper.AddElement(XML_OVERRIDE_PWD_LIST, null, parentNode);
                    foreach (OverridePasswordItem entry in m_overridePasswordList)
                    {
                        XmlNode subNode = XmlHelper.AddElement("Password", entry.Password, xmlNode);
                        XmlHelper.AddAttributeAsInt("Type", (int)entry.OverrideType   , subNode);
                        XmlHelper.AddAttributeAsInt(XML_ATTR_USECOUNT, entry.UseCount  , subNode);
                    }
                }

                // Nothing is written when the list is empty; otherwise each entry becomes a
                // Password node carrying a Tag attribute.
                if (m_policyUninstallPwdList.Count > 0)
                {
                    xmlNode = XmlHelper.AddElement("PolicyUninstallPwdList", null, parentNode);
                    foreach (TaggedString entry in m_policyUninstallPwdList)
                    {
                        XmlNode subNode = XmlHelper.AddElement("Password", entry.Value, xmlNode);
                        XmlHelper.AddAttribute("Tag", entry.Tag, subNode);
                    }
                }
                // The adapter list is passed on unchanged; this method does not check it for null.
                DALTALIX.NetworkEnv.AddXml(NetworkAdapterDefinitions, parentNode);
                // Operation and ActivePolicies are both written by OpID.AddList from their own
                // lists.
                OpID.AddList(parentNode, "Operation", m_opIDList);
                OpID.AddList(parentNode, "ActivePolicies", m_ActivePolicyList);

                xmlNode = XmlHelper.AddElement("DataEncryption", null, parentNode);
                XmlHelper.AddAttributeAsBool("Enable", this.SESEnabled, xmlNode);

                // All three validation flags are always written, true or false.
                XmlNode validateNode = XmlHelper.AddElement(XML_VALIDATE, null, parentNode);
                XmlHelper.AddAttributeAsBool(XML_ATTR_XSD_PRESENT, this.XSDPresent, validateNode);
                XmlHelper.AddAttributeAsBool(XML_ATTR_XSD_VALIDATE, this.ValidateWithXSD, validateNode);
                XmlHelper.AddAttributeAsBool("Validation", this.ValidateXML, validateNode);

                // The loaded and driver-loaded lists pass DateTime.MinValue for both times, so
                // they never carry DateModified or Sync; dynamic lists carry only DateModified,
                // and the others carry both when set.
                AddFeatureList(parentNode, "LoadedFeatures", m_loadedFeatures, DateTime.MinValue, DateTime.MinValue);
                AddFeatureList(parentNode, "DriverLoadedFeatures", m_driverLoadedFeatures, DateTime.MinValue, DateTime.MinValue);
                AddFeatureList(parentNode, "ConfiguredFeatures", m_configFeatures, m_configFeaturesModTime, m_configFeaturesSyncTime);
                AddFeatureList(parentNode, "DynamicFeatures", m_dynamicFeatures, m_dynamicFeaturesModTime, DateTime.MinValue);
                AddFeatureList(parentNode, "RequiredDynamicFeatures", m_requiredDynamicFeatures, m_requiredDynamicFeaturesModTime, m_requiredDynamicFeaturesSyncTime);
                AddFeatureList(parentNode, "LockedFeatures", m_lockedFeatures, m_lockedFeaturesModTime, m_lockedFeaturesSyncTime);

                // Write the externalblocklist
                XmlNode externalBlockNode = XmlHelper.AddElement("ExternalLockedFeatures", null, parentNode);
                // Each block list element is always created, even when empty; every record writes
                // itself as a Block child.
                foreach (FeatureRecordInfo fri in m_externalBlockList)
                    fri.AddXml(externalBlockNode, "Block", false);

                // Write the reboot list
                XmlNode rebootNode = XmlHelper.AddElement("RebootLockedFeatures", null, parentNode);
                // Only the reboot list passes true as the third argument to
                // FeatureRecordInfo.AddXml; the external and driver lists pass false.
                foreach (FeatureRecordInfo fri in m_rebootList)
                    fri.AddXml(rebootNode, "Block", true);

                // Write the driver block list
                XmlNode driverNode = XmlHelper.AddElement("DriverLockedFeatures", null, parentNode);
                foreach (FeatureRecordInfo fri in m_driverBlockList)
                    fri.AddXml(driverNode, "Block", false);

                // Write the Pass list
                XmlNode passNode = XmlHelper.AddElement("FeaturePreCheck", null, parentNode);
                // Records that passed the pre-check are written as Passed children of
                // FeaturePreCheck.
                foreach (FeatureRecordInfo fri in m_passedFeatures)
                    fri.AddXml(passNode, "Passed", false);

                // The transition list carries only a modification time, so no Sync attribute is
                // ever written for it.
                AddFeatureList(parentNode, XML_FEATURE_TRANSITION_LIST, m_transitionFeatures, m_transitionFeaturesModTime, DateTime.MinValue);
                // Client history is written last, under the ClientHistory element.
                TaggedVersion.AddListToXml(parentNode, "ClientHistory", m_clientHistory);

            } // lock
        } // AddXml
        #endregion
    }
}
