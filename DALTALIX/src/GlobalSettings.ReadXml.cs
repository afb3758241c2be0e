/*
 * Rebuilds every field of the settings object from one XML string inside a single lock. Each
 * section is looked up on its own through XmlHelper.FindElement, and fixed defaults are used when
 * a section or attribute is missing. Repeating child lists are walked with ReadSubtree so each
 * child element is read exactly once. After the plain reads, the stored version number drives
 * upgrade steps that edit the configured, blocked and pre-check feature lists, so those steps must
 * run after the lists are loaded. Finally the version is raised to the latest value, the refresh
 * counter advances, and a foreign key refresh is requested once the lock is released.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using DALTALIX.Location;
using DALTALIX.Log;
using DALTALIX.Primitives;

namespace DALTALIX
{
    /// <summary>
    /// Implement key methods used to retrieve and store policy and machine configuration data.
    /// </summary>
    public sealed partial class GlobalSettings : ILogSource
    {
        /// <summary>
        /// Create this settings object from its contained XML document.
        /// </summary>
        /// <param name="xml">The XML document string.</param>
        public void ReadXml(String xml)
        {
            // Every assignment below happens while holding m_monitor. Other code that also locks
            // m_monitor therefore sees either the settings from before this call or the fully
            // loaded and upgraded result, never a partly read mix. The foreign key refresh at the
            // end is placed outside this block.
            lock (m_monitor) {
                // Shared by every section. Each FindElement call overwrites it, so it only
                // describes the section looked up most recently.
                bool found;
                // FindElement reports through found whether the named element exists, and the
                // using block disposes whatever reader it returns in both cases. Each section
                // starts its own lookup from the full xml string, so a missing section affects
                // only its own fields.
                using (XmlReader xr = XmlHelper.FindElement(xml, XML_VERSION, out found)) {
                    if (found) {
                        // Missing attributes fall back to a version of 0 and DateTime.MinValue for
                        // both dates. These are the same values the not-found branch assigns.
                        m_version = XmlHelper.ReadAttributeAsLong(xr, "Value", 0);
                        m_creationDate = XmlHelper.ReadAttributeAsDate(xr, XML_ATTR_CREATION_DATE, DateTime.MinValue);
                        m_versionDate = XmlHelper.ReadAttributeAsDate(xr, XML_ATTR_VERSION_DATE, DateTime.MinValue);
                    }
                    else {
                        m_version = 0;
                        m_creationDate = DateTime.MinValue;
                        m_versionDate = DateTime.MinValue;
                    }
                }
                
                // A version of 0 can come from a missing version element or from an explicit Value
                // of 0. In either case, or when the creation date is missing, the creation date
                // becomes the current local time. Example: with no version element, m_version is 0
                // and m_creationDate becomes DateTime.Now, while m_versionDate stays
                // DateTime.MinValue unless the end of this method updates it.
                if (m_version == 0 || m_creationDate == DateTime.MinValue) {
                    m_creationDate = DateTime.Now;
                }

                // General information
                using (XmlReader xr = XmlHelper.FindElement(xml, XML_GENERAL, out found)) {
                    // Attribute defaults match the values used when the element is absent, with
                    // one exception. FirstRun defaults to true when the element exists without
                    // that attribute, but is set to false when the whole element is missing.
                    if (found) {
                        SessionManagement       = XmlHelper.ReadAttributeAsInt(xr, XML_ATTR_SESSION_MANAGEMENT, (int)SessionManagementType.Remote);
                        DistributionType        = XmlHelper.ReadAttributeAsInt(xr, XML_ATTR_DISTRIBUTION_TYPE, (int)DALTALIXDistribution.OEM);
                        PolicyCSDAllowed        = XmlHelper.ReadAttributeAsUInt(xr, XML_ATTR_POLICY_CSD_ALLOWED, 0);
                        LocalCSDAllowed         = XmlHelper.ReadAttributeAsUInt(xr, XML_ATTR_LOCAL_CSD_ALLOWED, 0);
                        LocalCSDDenied          = XmlHelper.ReadAttributeAsUInt(xr, XML_ATTR_LOCAL_CSD_DENIED, 0);
                        PolicyWSCRegistration   = XmlHelper.ReadAttributeAsBool(xr, XML_ATTR_POLICY_WSC_REGISTER, false);
                        // The stored attribute text is mapped to an int through EnabledTagList,
                        // and NOT_SET is used when the attribute is missing.
                        LocalWSCRegistration    = XmlHelper.ReadAttributeAsTag(xr, EnabledTagList, XML_ATTR_LOCAL_WSC_REGISTER, NOT_SET);
                        FirstRun                = XmlHelper.ReadAttributeAsBool(xr, XML_ATTR_FIRST_RUN, true);
                        m_FirstRunDate          = XmlHelper.ReadAttributeAsDate(xr, XML_ATTR_FIRST_RUN_DATE, DateTime.MinValue);
                        ISAT                    = XmlHelper.ReadAttributeAsString(xr, "ISAT", String.Empty);
                        ClientVersion           = XmlHelper.ReadAttributeAsString(xr, XML_ATTR_CLIENT_VERSION, String.Empty);
                        Obfuscated              = XmlHelper.ReadAttributeAsBool(xr, XML_ATTR_OBFUSCATED, true);
                        Release                 = XmlHelper.ReadAttributeAsBool(xr, XML_ATTR_RELEASE, false);
                        Debug                   = XmlHelper.ReadAttributeAsBool(xr, XML_ATTR_DEBUG, false);
                        ShowNotifyIcon          = XmlHelper.ReadAttributeAsBool(xr, XML_ATTR_SHOW_NOTIFY_ICON, false);
                        NewOperationNumber      = XmlHelper.ReadAttributeAsInt(xr, XML_ATTR_NEW_OPERATION_NUMBER, -1);
                        AdminUninstall          = XmlHelper.ReadAttributeAsDate(xr, XML_ATTR_ADMIN_UNINSTALL, DateTime.MinValue);
                        RebootReady             = XmlHelper.ReadAttributeAsBool(xr, XML_ATTR_REBOOT_READY, false);
                        BootId                  = XmlHelper.ReadAttributeAsString(xr, XML_ATTR_BOOT_ID, String.Empty);
                        BootTime                = XmlHelper.ReadAttributeAsDate(xr, XML_ATTR_BOOT_TIME, DateTime.MinValue);
                        LoadTime                = XmlHelper.ReadAttributeAsDate(xr, XML_ATTR_LOAD_TIME, DateTime.MinValue);
                        LoadId                  = XmlHelper.ReadAttributeAsString(xr, XML_ATTR_LOAD_ID, String.Empty);
                        TransitionCount         = XmlHelper.ReadAttributeAsInt(xr, XML_ATTR_TRANSITION_COUNT, 0);
                        LastStoreValidation     = XmlHelper.ReadAttributeAsDate(xr, XML_ATTR_STORE_VALIDATION, DateTime.MinValue);
                        LastStoreValidationReason = XmlHelper.ReadAttributeAsString(xr, XML_ATTR_STORE_VALIDATION_REASON, String.Empty);
                    }
                    else {
                        // Resets every general field, so nothing from an earlier ReadXml call
                        // survives a document that lacks this element.
                        FirstRun                = false;
                        m_FirstRunDate          = DateTime.MinValue;
                        SessionManagement       = (int)SessionManagementType.Remote;
                        DistributionType        = (int)DALTALIXDistribution.OEM;
                        PolicyCSDAllowed        = 0x0;
                        LocalCSDAllowed         = 0x0;
                        LocalCSDDenied          = 0x0;
                        PolicyWSCRegistration   = false;
                        LocalWSCRegistration    = NOT_SET;
                        ISAT                    = String.Empty;
                        ClientVersion           = String.Empty;
                        Obfuscated              = true;
                        Release                 = false;
                        Debug                   = false;
                        ShowNotifyIcon          = false;
                        NewOperationNumber      = -1;
                        AdminUninstall          = DateTime.MinValue;
                        RebootReady             = false;
                        BootTime                = DateTime.MinValue;
                        BootId                  = String.Empty;
                        LoadTime                = DateTime.MinValue;
                        LoadId                  = String.Empty;
                        TransitionCount         = 0;
                        LastStoreValidation     = DateTime.MinValue;
                        LastStoreValidationReason = String.Empty;
                    }
                }
                // Each section ends with a debug trace. In a log, the last such message shows the
                // last section that finished before any failure in the next one.
                Service.Log.Write(DebugSeverity, this, "Read general information");

                // Log files
                using (XmlReader xr = XmlHelper.FindElement(xml, "Logs", out found)) {
                    // A missing attribute or a missing element both give empty paths; no default
                    // location is put in their place here.
                    if (found) {
                        EngineLogFile   = XmlHelper.ReadAttributeAsString(xr, "Engine", String.Empty);
                        UserLogFile     = XmlHelper.ReadAttributeAsString(xr, "User", String.Empty);
                        ZIDLogFile      = XmlHelper.ReadAttributeAsString(xr, "ZID", String.Empty);
                    }
                    else {
                        EngineLogFile   = String.Empty;
                        UserLogFile     = String.Empty;
                        ZIDLogFile      = String.Empty;
                    }
                }
                Service.Log.Write(DebugSeverity, this, "Read Log information");

                // Policy Handler List
                m_policyHandlerList = new List<string>();
                using (XmlReader xr = XmlHelper.FindElement(xml, "PolicyHandlers", out found)) {
                    if (found) {
                        // Walks every node the reader yields and acts only on element starts. Each
                        // element is handed to ReadSubtree. Disposing that subtree reader moves xr
                        // to the end of the element, so this loop does not visit a child's
                        // descendants again.
                        while (xr.Read()) {
                            if (xr.NodeType == XmlNodeType.Element) {
                                using (XmlReader sxr = xr.ReadSubtree()) {
                                    sxr.Read();
                                    // Only children named Element are taken, and other element
                                    // names are skipped without notice. A missing Tag attribute
                                    // adds null to the list rather than skipping the entry.
                                    if (sxr.Name == "Element") {
                                        string tag = XmlHelper.ReadAttributeAsString(sxr, "Tag", null);
                                        m_policyHandlerList.Add(tag);
                                    }
                                }
                            }
                        }
                    }
                }
                Service.Log.Write(DebugSeverity, this, "Read policy Handler information");

                // Override list
                m_overrides = new List<OverrideItem>();
                using (XmlReader xr = XmlHelper.FindElement(xml, "OverrideList", out found)) {
                    if (found) {
                        while (xr.Read()) {
                            if (xr.NodeType == XmlNodeType.Element) {
                                using (XmlReader sxr = xr.ReadSubtree()) {
                                    sxr.Read();
                                    if (sxr.Name == "Element") {
                                        string tag = XmlHelper.ReadAttributeAsString(sxr, "Tag", null);
                                        // Missing times make the override open-ended. StartTime
                                        // defaults to DateTime.MinValue and EndTime to
                                        // DateTime.MaxValue, so an entry with only a Tag spans the
                                        // full DateTime range.
                                        DateTime start = XmlHelper.ReadAttributeAsDate(sxr, XML_ATTR_START_TIME, DateTime.MinValue);
                                        DateTime end = XmlHelper.ReadAttributeAsDate(sxr, "EndTime", DateTime.MaxValue);
                                        m_overrides.Add(new OverrideItem(tag, start, end));
                                    }
                                }
                            }
                        }
                    }
                }
                Service.Log.Write(DebugSeverity, this, "Read override list information");

                // Security info
                using (XmlReader xr = XmlHelper.FindElement(xml, XML_SECURITY_LOCATION, out found)) {
                    if (found) {
                        // A new LocationInfo is filled first and assigned afterwards, so if
                        // FromXml throws, SecurityLocation keeps its earlier value. When the
                        // element is missing, a default LocationInfo replaces it. The assigned and
                        // config locations below follow the same pattern.
                        LocationInfo security = new LocationInfo();
                        security.FromXml(xr);
                        SecurityLocation = security;
                    }
                    else {
                        SecurityLocation = new LocationInfo();
                    }
                }
                Service.Log.Write(DebugSeverity, this, "Read security location information: {0}", SecurityLocation);

                // Assigned info
                using (XmlReader xr = XmlHelper.FindElement(xml, XML_ASSIGNED_LOCATION, out found)) {
                    if (found) {
                        LocationInfo assigned = new LocationInfo();
                        assigned.FromXml(xr);
                        AssignedLocation = assigned;
                    }
                    else {
                        AssignedLocation = new LocationInfo();
                    }
                }
                Service.Log.Write(DebugSeverity, this, "Read assigned location information: {0}", AssignedLocation);

                // Config info
                using (XmlReader xr = XmlHelper.FindElement(xml, XML_CONFIG_LOCATION, out found)) {
                    if (found) {
                        LocationInfo config = new LocationInfo();
                        config.FromXml(xr);
                        ConfigLocation = config;
                    }
                    else {
                        ConfigLocation = new LocationInfo();
                    }
                }
                Service.Log.Write(DebugSeverity, this, "Read config location information: {0}", ConfigLocation);
                
                // Network Adapter Definition List
                NetworkAdapterDefinitions = NetworkEnv.ReadNetworkAdapterDefinitionSettingsXml(xml);
                Service.Log.Write(DebugSeverity, this, "Read Network Adapter Definition Information.");

                // Policy list
                PolicyName.ReadPolicyList(xml, "PolicyList", out m_policyNameList);
                Service.Log.Write(DebugSeverity, this, "Read policy list information");

                // Policy Tag List
                TaggedVersion.ReadListFromXml(xml, "PolicyTagList", out m_policyTagList);
                Service.Log.Write(DebugSeverity, this, "Read policy tag list information");

                // User info
                using (XmlReader xr = XmlHelper.FindElement(xml, XML_USER_INFO, out found)) {
                    if (found) {
                        // Every user field is replaced on each read. Absent attributes or an
                        // absent element give empty strings and NDAPAvailable false.
                        UserSID         = XmlHelper.ReadAttributeAsString(xr, XML_ATTR_SID, String.Empty);
                        UserName        = XmlHelper.ReadAttributeAsString(xr, XML_ATTR_NAME, String.Empty);
                        UserDomain      = XmlHelper.ReadAttributeAsString(xr, XML_ATTR_DOMAIN, String.Empty);
                        NDAPAvailable   = XmlHelper.ReadAttributeAsBool(xr, XML_ATTR_NDAP_LIB_AVAILABLE, false);
                        UserNDAPName    = XmlHelper.ReadAttributeAsString(xr, XML_ATTR_NDAP_NAME, String.Empty);
                        UserLDAPName    = XmlHelper.ReadAttributeAsString(xr, XML_ATTR_LDAP_NAME, String.Empty);
                    }
                    else {
                        UserSID         = String.Empty;
                        UserName        = String.Empty;
                        UserDomain      = String.Empty;
                        NDAPAvailable   = false;
                        UserNDAPName    = String.Empty;
                        UserLDAPName    = String.Empty;
                    }
                }
                Service.Log.Write(DebugSeverity, this, "Read user information");

                // Zone info
                using (XmlReader xr = XmlHelper.FindElement(xml, XML_ZONE_INFO, out found)) {
                    if (found) {
                        // Both spellings of each attribute are accepted. The inner call reads the
                        // alternate spelling and supplies it as the default, which the outer call
                        // returns only when its own attribute is absent. Example: ZoneId="7" alone
                        // gives "7", while ZoneID="5" together with ZoneId="7" gives "5". When the
                        // element is missing, no zone field is assigned, so the values from before
                        // this call remain.
                        ZoneId          = XmlHelper.ReadAttributeAsString(xr, "ZoneID", XmlHelper.ReadAttributeAsString(xr, "ZoneId", String.Empty));
                        DeviceId        = XmlHelper.ReadAttributeAsString(xr, "DeviceID", XmlHelper.ReadAttributeAsString(xr, "DeviceId", String.Empty));
                        ZoneKMK         = XmlHelper.ReadAttributeAsString(xr, "Kmk", XmlHelper.ReadAttributeAsString(xr, "KMK", String.Empty));
                    }
                }
                Service.Log.Write(DebugSeverity, this, "Read zone information");

                // Computer info
                using (XmlReader xr = XmlHelper.FindElement(xml, XML_COMPUTER_INFO, out found)) {
                    // These start as null so that a missing element goes through the same fallback
                    // as missing or blank attributes.
                    string lname    = null;
                    string lsid     = null;
                    string ldomain  = null;
                    if (found) {
                        lname   = XmlHelper.ReadAttributeAsString(xr, XML_ATTR_NAME, null);
                        lsid    = XmlHelper.ReadAttributeAsString(xr, XML_ATTR_LOCAL_SID, null);
                        ldomain = XmlHelper.ReadAttributeAsString(xr, XML_ATTR_DOMAIN, null);
                    }
                    // If any one of the three values is null, empty or whitespace, all three are
                    // replaced with the values from Machine, so stored and live identity parts are
                    // never mixed. Example: Name "PC1", an empty SID and Domain "CORP" lead to
                    // Machine.Name, Machine.SID and Machine.Domain being used for all three.
                    if ((lname ?? "").Trim() == String.Empty ||
                        (lsid ?? "").Trim() == String.Empty ||
                        (ldomain ?? "").Trim() == String.Empty) {

                        lname   = Machine.Name;
                        lsid    = Machine.SID;
                        ldomain = Machine.Domain;
                    }
                    
                    // Runs on every read with either the complete stored triple or the complete
                    // Machine triple. The argument order is domain, name, SID.
                    SetComputerIdentity(ldomain, lname, lsid);
                }
                Service.Log.Write(DebugSeverity, this, "Read computer information");

                // Zen info
                using (XmlReader xr = XmlHelper.FindElement(xml, XML_ZEN_INFO, out found)) {
                    if (found) {
                        ZENID           = XmlHelper.ReadAttributeAsString(xr, "ID", String.Empty);
                        ZENName         = XmlHelper.ReadAttributeAsString(xr, XML_ATTR_NAME, String.Empty);
                        ZENAdmin        = XmlHelper.ReadAttributeAsBool(xr, XML_ATTR_ZEN_ADMIN, false);
                        // The attribute named by XML_ATTR_TERMINAL_ID takes priority. TerminalID
                        // is read as its fallback, and the result is NOT_SET when neither exists.
                        ZENTerminalID   = XmlHelper.ReadAttributeAsInt(xr, XML_ATTR_TERMINAL_ID, 
                                            XmlHelper.ReadAttributeAsInt(xr, "TerminalID", NOT_SET));
                    }
                    else {
                        ZENID           = String.Empty;
                        ZENName         = String.Empty;
                        ZENAdmin        = false;
                        ZENTerminalID   = NOT_SET;
                    }
                }
                Service.Log.Write(DebugSeverity, this, "Read zen information");

                // Diagnostics info
                using (XmlReader xr = XmlHelper.FindElement(xml, XML_DIAGNOSTICS, out found)) {
                    if (found) {
                        // State is stored as an int and cast directly to Diagnostics.Progress,
                        // with Idle used when the attribute is absent. The testing section below
                        // uses the same layout and defaults.
                        DiagnosticsProgress     = (Diagnostics.Progress)XmlHelper.ReadAttributeAsInt(xr, "State", (int)Diagnostics.Progress.Idle);
                        DiagnosticsCount        = XmlHelper.ReadAttributeAsInt(xr, XML_ATTR_COUNT, 0);
                        DiagnosticsMaxCount     = XmlHelper.ReadAttributeAsInt(xr, XML_ATTR_MAX_COUNT, 0);
                    }
                    else {
                        DiagnosticsProgress     = Diagnostics.Progress.Idle;
                        DiagnosticsCount        = 0;
                        DiagnosticsMaxCount     = 0;
                    }
                }
                Service.Log.Write(DebugSeverity, this, "Read diagnostics information");

                // Testing info
                using (XmlReader xr = XmlHelper.FindElement(xml, "Testing", out found)) {
                    if (found) {
                        TestProgress            = (Diagnostics.Progress)XmlHelper.ReadAttributeAsInt(xr, "State", (int)Diagnostics.Progress.Idle);
                        TestCount               = XmlHelper.ReadAttributeAsInt(xr, XML_ATTR_COUNT, 0);
                        TestMaxCount            = XmlHelper.ReadAttributeAsInt(xr, XML_ATTR_MAX_COUNT, 0);
                    }
                    else {
                        TestProgress            = Diagnostics.Progress.Idle;
                        TestCount               = 0;
                        TestMaxCount            = 0;
                    }
                }
                Service.Log.Write(DebugSeverity, this, "Read testing information");

                // Support Info
                using (XmlReader xr = XmlHelper.FindElement(xml, XML_SUPPORT, out found)) {
                    if (found) {
                        // Flags default to 0 and the key to an empty string, whether the attribute
                        // or the whole element is missing.
                        SupportFlags            = XmlHelper.ReadAttributeAsInt(xr, XML_ATTR_FLAGS, 0);
                        SupportKey              = XmlHelper.ReadAttributeAsString(xr, XML_ATTR_KEY, String.Empty);
                    }
                    else {
                        SupportFlags            = 0;
                        SupportKey              = String.Empty;
                    }
                }
                Service.Log.Write(DebugSeverity, this, "Read support information");

                // Password List
                m_pwdList                       = new List<TaggedString>();
                using (XmlReader xr = XmlHelper.FindElement(xml, XML_PASSWORD_LIST, out found)) {
                    if (found) {
                        while (xr.Read()) {
                            if (xr.NodeType == XmlNodeType.Element) {
                                using (XmlReader sxr = xr.ReadSubtree()) {
                                    sxr.Read();
                                    if (sxr.Name == "Password") {
                                        string tag      = XmlHelper.ReadAttributeAsString(sxr, "Tag", null);
                                        // ReadElementContentAsString returns the element's text
                                        // and moves the subtree reader past it. It throws if the
                                        // element contains child elements, and since nothing here
                                        // catches that, the rest of ReadXml would not run.
                                        string value    = sxr.ReadElementContentAsString();
                                        m_pwdList.Add(new TaggedString(tag, value));
                                    }
                                }
                            }
                        }
                    }
                }
                Service.Log.Write(DebugSeverity, this, "Read password list information");

                // Password Version List
                m_pwdVersionList                = new List<TaggedString>();
                using (XmlReader xr = XmlHelper.FindElement(xml, XML_PASSWORD_VERSION_LIST, out found)) {
                    if (found) {
                        while (xr.Read()) {
                            if (xr.NodeType == XmlNodeType.Element) {
                                using (XmlReader sxr = xr.ReadSubtree()) {
                                    sxr.Read();
                                    // Children matched by XML_VERSION carry a Tag attribute and a
                                    // version string as their text. A missing Tag gives a null
                                    // tag.
                                    if (sxr.Name == XML_VERSION) {
                                        string tag      = XmlHelper.ReadAttributeAsString(sxr, "Tag", null);
                                        string value    = sxr.ReadElementContentAsString();
                                        m_pwdVersionList.Add(new TaggedString(tag, value));
                                    }
                                }
                            }
                        }
                    }
                }
                // Initialize the password version counter and add an initial version to existing passwords for supporting upgrades
                if (m_pwdVersionList.Count == 0 && m_pwdList.Count > 0) {
                    // Runs only for documents that hold passwords but no version list, giving each
                    // password the next value of m_lastPwdVersion. Example: with the counter at 0
                    // and two stored passwords, AddPasswordVersion receives "1" for the first tag
                    // and "2" for the second, leaving the counter at 2. Once a version list is
                    // stored, this step is skipped.
                    foreach (TaggedString item in m_pwdList) {
                        ++m_lastPwdVersion;
                        AddPasswordVersion(item.Tag, m_lastPwdVersion.ToString());
                    }
                }
                Service.Log.Write(DebugSeverity, this, "Read password version information");

                // Override Password List
                m_overridePasswordList          = new List<OverridePasswordItem>();
                using (XmlReader xr = XmlHelper.FindElement(xml, XML_OVERRIDE_PWD_LIST, out found)) {
                    if (found) {
                        while (xr.Read()) {
                            if (xr.NodeType == XmlNodeType.Element) {
                                using (XmlReader sxr = xr.ReadSubtree()) {
                                    sxr.Read();
                                    if (sxr.Name == "Password") {
                                        // Missing attributes default to type Both and a use count
                                        // of 1. The element's text content is the password value.
                                        OverridePasswordType type   = (OverridePasswordType)XmlHelper.ReadAttributeAsInt(sxr, "Type", (int)OverridePasswordType.Both);
                                        int useCount                = XmlHelper.ReadAttributeAsInt(sxr, XML_ATTR_USECOUNT, 1);
                                        string value                = sxr.ReadElementContentAsString();
                                        m_overridePasswordList.Add(new OverridePasswordItem(type, value, useCount));
                                    }
                                }
                            }
                        }
                    }
                }
                Service.Log.Write(DebugSeverity, this, "Read override pwd list information");

                // Uninstall Password
                m_policyUninstallPwdList        = new List<TaggedString>();
                using (XmlReader xr = XmlHelper.FindElement(xml, "PolicyUninstallPwdList", out found)) {
                    if (found) {
                        while (xr.Read()) {
                            if (xr.NodeType == XmlNodeType.Element) {
                                using (XmlReader sxr = xr.ReadSubtree()) {
                                    sxr.Read();
                                    if (sxr.Name == "Password") {
                                        // Uses the same Password layout as the password list: a
                                        // Tag attribute plus text content, with a null tag when
                                        // the attribute is missing.
                                        string tag          = XmlHelper.ReadAttributeAsString(sxr, "Tag", null);
                                        string value        = sxr.ReadElementContentAsString();
                                        m_policyUninstallPwdList.Add(new TaggedString(tag, value));
                                    }
                                }
                            }
                        }
                    }
                }
                Service.Log.Write(DebugSeverity, this, "Read uninstall pwd information");
                
                // Windows firewall state
                using (XmlReader xr = XmlHelper.FindElement(xml, XML_WINDOWS_FIREWALL, out found)) {
                    if (found) {
                        // The state is kept as an int. Unknown is used both for a missing
                        // attribute and for a missing element.
                        WindowsFirewallState    = XmlHelper.ReadAttributeAsInt(xr, "State", (int)WindowsFirewallStateType.Unknown);
                    } 
                    else {
                        WindowsFirewallState    = (int)WindowsFirewallStateType.Unknown;
                    }
                }
                Service.Log.Write(DebugSeverity, this, "Read windows firewall information");

                // Operation List
                OpID.ReadList(xml, "Operation", out m_opIDList);
                Service.Log.Write(DebugSeverity, this, "Read operation information");

                // Active Policy List
                OpID.ReadList(xml, "ActivePolicies", out m_ActivePolicyList);
                Service.Log.Write(DebugSeverity, this, "Read active policies information");

                // SES state
                SESEnabled = false;
                // SESEnabled is set to false before the lookup, so a missing element and a missing
                // Enable attribute both leave it false.
                using (XmlReader xr = XmlHelper.FindElement(xml, "DataEncryption", out found)) {
                    if (found) {
                        SESEnabled          = XmlHelper.ReadAttributeAsBool(xr, "Enable", false);
                    }
                }
                Service.Log.Write(DebugSeverity, this, "Read data encryption information");

                // Validate state
                using (XmlReader xr = XmlHelper.FindElement(xml, XML_VALIDATE, out found)) {
                    if (found) {
                        // Both flags default to false, whether the attribute or the element is
                        // missing.
                        XSDPresent          = XmlHelper.ReadAttributeAsBool(xr, XML_ATTR_XSD_PRESENT, false);
                        ValidateWithXSD     = XmlHelper.ReadAttributeAsBool(xr, XML_ATTR_XSD_VALIDATE, false); 
                    }
                    else {
                        XSDPresent          = false;
                        ValidateWithXSD     = false;
                    }
                }
                Service.Log.Write(DebugSeverity, this, "Read validate information");

                // Config List
                if (m_version < (int)ConfigVersion.Version1) {
                    // For versions below Version1, the configured list is derived instead of read.
                    // Location is always added, and CSD with its two protection features is added
                    // only when the local CSD attribute of the general element maps to 1 through
                    // EnabledTagList.
                    m_configFeatures = new List<DALTALIXFeature>();
                    m_configFeatures.Add(DALTALIXFeature.Location);
                    using (XmlReader xr = XmlHelper.FindElement(xml, XML_GENERAL, out found)) {
                        if (found) {
                            int configCSD   = XmlHelper.ReadAttributeAsTag(xr, EnabledTagList, XML_ATTR_LOCAL_CSD, NOT_SET);
                            if (configCSD == 1 /* Enabled */) {
                                m_configFeatures.Add(DALTALIXFeature.CSD);
                                m_configFeatures.Add(DALTALIXFeature.ProtectStore);
                                m_configFeatures.Add(DALTALIXFeature.ProtectExtFiles);
                                // Replaces the LocalCSDAllowed value read from the general element
                                // with 0xFF whenever the derived CSD flag is on.
                                LocalCSDAllowed = 0xFF;
                            }
                        }
                    }
                    // The mod and sync times are set from the same DateTime.Now value, so they are
                    // equal right after the derivation.
                    m_configFeaturesModTime  = DateTime.Now;
                    m_configFeaturesSyncTime = m_configFeaturesModTime;
                    Service.Log.Write(DebugSeverity, this, "Read configured features upgrade information");
                }
                else {
                    // From Version1 on, the list and both of its timestamps are read from the
                    // ConfiguredFeatures section.
                    ReadFeatureList(xml, "ConfiguredFeatures", out m_configFeatures, 
                        out m_configFeaturesModTime, out m_configFeaturesSyncTime); 
                    Service.Log.Write(DebugSeverity, this, "Read configured features information");
                }

                // Loaded List
                DateTime loadModTime;
                DateTime loadSyncTime;
                // Only the loaded and driver-loaded lists are kept. Their timestamps go into
                // shared locals that nothing below reads, and the second call overwrites the first
                // call's values.
                ReadFeatureList(xml, "LoadedFeatures", out m_loadedFeatures, out loadModTime, out loadSyncTime);
                Service.Log.Write(DebugSeverity, this, "Read loaded features information");

                // Driver Loaded List
                ReadFeatureList(xml, "DriverLoadedFeatures", out m_driverLoadedFeatures, out loadModTime, out loadSyncTime);
                Service.Log.Write(DebugSeverity, this, "Read driver loaded features information");

                // Dynamic List
                DateTime dynamicSyncTime;
                // The dynamic and transition lists keep their mod time but drop the sync time into
                // a local. The required dynamic and locked lists keep both timestamps.
                ReadFeatureList(xml, "DynamicFeatures", out m_dynamicFeatures, out m_dynamicFeaturesModTime, out dynamicSyncTime);
                Service.Log.Write(DebugSeverity, this, "Read dynamic features information");

                // Required Dynamic List
                ReadFeatureList(xml, "RequiredDynamicFeatures", out m_requiredDynamicFeatures, 
                    out m_requiredDynamicFeaturesModTime, out m_requiredDynamicFeaturesSyncTime);
                Service.Log.Write(DebugSeverity, this, "Read required dynamic features information");

                // Locked List
                ReadFeatureList(xml, "LockedFeatures", out m_lockedFeatures, 
                    out m_lockedFeaturesModTime, out m_lockedFeaturesSyncTime);
                Service.Log.Write(DebugSeverity, this, "Read locked features information");

                // Transition List
                DateTime transitionSyncTime;
                ReadFeatureList(xml, XML_FEATURE_TRANSITION_LIST, out m_transitionFeatures, out m_transitionFeaturesModTime, out transitionSyncTime);
                Service.Log.Write(DebugSeverity, this, "Read transition features information");
                
                // Blocked List
                if (m_version < (int)ConfigVersion.Version1) {
                    m_externalBlockList = new List<FeatureRecordInfo>();
                    m_rebootList = new List<FeatureRecordInfo>();
                    m_driverBlockList = new List<FeatureRecordInfo>();
                    m_passedFeatures = new List<FeatureRecordInfo>();
                    List<DALTALIXFeature> blockedFeatures;
                    DateTime blockModTime;
                    DateTime blockSyncTime;
                    ReadFeatureList(xml, "BlockedFeatures", out blockedFeatures, out blockModTime, out blockSyncTime);
                    if (blockedFeatures.Contains(DALTALIXFeature.ZESM)) {
                        SetExternalBlock(DALTALIXFeature.ZESM, "Upgrade");
                    }
                    if (blockedFeatures.Contains(DALTALIXFeature.FDE)) {
                        SetExternalBlock(DALTALIXFeature.FDE, "Upgrade");
                    }
                    Service.Log.Write(DebugSeverity, this, "Read upgrade blocked features information");
                }
                else {
                    // External Blocked Features
                    ReadFeatureRecordList(xml, "ExternalLockedFeatures", "Block", 
                        false, out m_externalBlockList);
                    Service.Log.Write(DebugSeverity, this, "Read external locks information");
                    
                    // Reboot Blocked Features
                    ReadFeatureRecordList(xml, "RebootLockedFeatures", "Block", 
                        true, out m_rebootList);
                    Service.Log.Write(DebugSeverity, this, "Read reboot locks information");
                    
                    // Driver Blocked Features
                    ReadFeatureRecordList(xml, "DriverLockedFeatures", "Block", 
                        false, out m_driverBlockList);
                    Service.Log.Write(DebugSeverity, this, "Read driver locks information");

                    // Passed Features
                    ReadFeatureRecordList(xml, "FeaturePreCheck", "Passed", 
                        false, out m_passedFeatures); 
                    Service.Log.Write(DebugSeverity, this, "Read feature pre-check information");
                }

                // Upgrade config list from older settings versions
                if (m_version < (int)ConfigVersion.Version5) {
                    // Reconciles ZESM, SES and FDE in the configured list with the handler status
                    // values held in TaggedDataStore. This runs after the configured list and the
                    // block lists are loaded because it adds to and removes from them.
                    string handlerInstalled = String.Empty;

                    // Records a fixed operation entry with the value "1" on every read of a
                    // document below Version5, before the handler checks.
                    OpIDAdd("0327148CC0DC45E49BE42B4EE1DBAA97", "1", "Upgrade In Progress (ZESM Not Required)");

                    TaggedDataStore.Instance.Item("ZESMPolicyHandlerStatus", "ZESMPHInstalled", out handlerInstalled);
                    
                    // The comparison below ignores case, so "true" and "TRUE" count as installed.
                    // A null or empty value compares unequal and is treated as not installed.
                    Service.Log.Write(LogSeverity.Verbose, this, "ReadXml() Settings Doc check on ZESM_HANDLER_INSTAL_TAG found the value: {0}", handlerInstalled);
                    // ZESM is kept or added when its handler is installed or m_sesEnabled is set,
                    // while SES is added only when m_sesEnabled is set. Otherwise a configured
                    // ZESM is removed along with SES, and an external block owned by "Upgrade" is
                    // recorded. Example: handler "False" and m_sesEnabled false, with ZESM
                    // configured, give a list without ZESM or SES and a ZESM block.
                    if (String.Compare(handlerInstalled, "True", true) == 0 || m_sesEnabled) {
                        if (!m_configFeatures.Contains(DALTALIXFeature.ZESM)) {
                            m_configFeatures.Add(DALTALIXFeature.ZESM);
                            Service.Log.Write(LogSeverity.Verbose, this, 
                                "upgrade: version: {0} -> {1}, adding ZESM as configured component. DEP Configured: {2}, ph installed: {3}", m_version, (int)ConfigVersion.Version5, m_sesEnabled, handlerInstalled);
                        }
                        if (m_sesEnabled && !m_configFeatures.Contains(DALTALIXFeature.SES)) {
                            m_configFeatures.Add(DALTALIXFeature.SES);
                            Service.Log.Write(LogSeverity.Verbose, this, 
                                "upgrade: version: {0} -> {1}, adding DEP as configured component", m_version, (int)ConfigVersion.Version5);
                        }
                    }
                    else if (m_configFeatures.Contains(DALTALIXFeature.ZESM)) {
                        Service.Log.Write(LogSeverity.Verbose, this, 
                            "upgrade: version: {0} -> {1}, removing ZESM as configured component. Handler not installed and DEP not configured.", m_version, (int)ConfigVersion.Version5);
                        m_configFeatures.Remove(DALTALIXFeature.ZESM);
                        m_configFeatures.Remove(DALTALIXFeature.SES);
                        SetExternalBlock(DALTALIXFeature.ZESM, "Upgrade");
                    }

                    TaggedDataStore.Instance.Item("FDEPolicyHandlerStatus", "FDEPHInstalled", out handlerInstalled);
                    string isPrepCalled = String.Empty;
                    TaggedDataStore.Instance.Item("FDEPolicyHandlerStatus", "InstallPrepCalled", out isPrepCalled);
                    // FDE follows the same rule, except that either an installed handler or
                    // InstallPrepCalled equal to true keeps or adds it, and removal records an FDE
                    // external block. handlerInstalled still holds the ZESM value until the lookup
                    // above overwrites it.
                    if (String.Compare(handlerInstalled, "True", true) == 0 || String.Compare(isPrepCalled, "true", true) == 0) {
                        if (!m_configFeatures.Contains(DALTALIXFeature.FDE)) {
                            m_configFeatures.Add(DALTALIXFeature.FDE);
                            Service.Log.Write(LogSeverity.Verbose, this, 
                                "upgrade: version: {0} -> {1}, adding FDE as configured component, ph installed: {2}, install prep: {3}", m_version, (int)ConfigVersion.Version5, handlerInstalled, isPrepCalled);
                        }
                    }
                    else if (m_configFeatures.Contains(DALTALIXFeature.FDE)) {
                        Service.Log.Write(LogSeverity.Verbose, this, 
                            "upgrade: version: {0} -> {1}, removing FDE as configured component. Handler not installed.", m_version, (int)ConfigVersion.Version5);
                        m_configFeatures.Remove(DALTALIXFeature.FDE);
                        SetExternalBlock(DALTALIXFeature.FDE, "Upgrade");
                    }

                    // Applied after the handler checks, so on a non-workstation OS both FDE and
                    // ZESM end up absent from the configured list even if they were just added.
                    // Unlike the handler branches, no external block is recorded here.
                    if (!OS.IsWorkstation) {
                        if (m_configFeatures.Contains(DALTALIXFeature.FDE)) {
                            m_configFeatures.Remove(DALTALIXFeature.FDE);
                            Service.Log.Write(LogSeverity.Verbose, this, 
                                "Setting Doc upgrade: version: {0} -> {1}, removing FDE as configured component. Server OS.", m_version, (int)ConfigVersion.Version5);
                        }
                        if (m_configFeatures.Contains(DALTALIXFeature.ZESM)) {
                            m_configFeatures.Remove(DALTALIXFeature.ZESM);
                            Service.Log.Write(LogSeverity.Verbose, this, 
                                "Setting Doc upgrade: version: {0} -> {1}, removing ZESM as configured component. Server OS.", m_version, (int)ConfigVersion.Version5);
                        }
                    }

                    // Both timestamps are reset to one shared moment because the configured list
                    // may have changed above.
                    m_configFeaturesModTime  = DateTime.Now;
                    m_configFeaturesSyncTime = m_configFeaturesModTime;
                    Service.Log.Write(DebugSeverity, this, "Read Upgrade Config List information");
                }

                // upgrade the pre-check information for an old setting doc where it was not recorded
                if (m_version < (int)ConfigVersion.Version2) {
                    // Below Version2, every configured feature gets a passed pre-check record
                    // owned by "Upgrade", stamped with the current time and OS.BootTime. The list
                    // used is the one left after the Version1 and Version5 adjustments above.
                    foreach (DALTALIXFeature f in m_configFeatures) {
                        FeatureRecordInfo record = new FeatureRecordInfo();
                        record.Feature = f;
                        record.Owner = "Upgrade";
                        record.Recorded = DateTime.Now;
                        record.OsBootTime = OS.BootTime;
                        m_passedFeatures.Add(record);
                    }
                    Service.Log.Write(DebugSeverity, this, "Read Pre-check upgrade information");
                }

                // remove the pre-check information for the hardcoded zesm
                if (m_version < (int)ConfigVersion.Version5) {
                    // When ZESM is not configured, the first passed pre-check record for ZESM is
                    // removed. The match is found first and removed after the loop, because
                    // removing from a List<T> while a foreach enumerates it throws
                    // InvalidOperationException. Only one record is removed even if several match.
                    if (!m_configFeatures.Contains(DALTALIXFeature.ZESM)) {
                        FeatureRecordInfo removeItem = null;
                        foreach (FeatureRecordInfo fri in m_passedFeatures) {
                            if (fri.Feature == DALTALIXFeature.ZESM) {
                                removeItem = fri;
                                break;
                            }
                        }
                        if (removeItem != null) {
                            m_passedFeatures.Remove(removeItem);
                        }
                    }
                    Service.Log.Write(DebugSeverity, this, "Read remove hard-coded zesm information");
                }

                // Client History List
                m_clientHistory = new List<TaggedVersion>();
                // The client history list is read from its own ClientHistory section through the
                // same TaggedVersion reader used for the policy tag list.
                TaggedVersion.ReadListFromXml(xml, "ClientHistory", out m_clientHistory);
                Service.Log.Write(DebugSeverity, this, "Read client history information");

                // Increment refresh count after ReadXml() has finished
                ++m_refreshVersion;
                // After the upgrade steps have run against the stored version, m_version is raised
                // to LatestVersion and m_versionDate is set to now. A document already at the
                // latest version keeps its stored version date, and m_refreshVersion rises on
                // every call either way.
                if (m_version != (int)ConfigVersion.LatestVersion) {
                    m_versionDate = DateTime.Now;
                    m_version = (int)ConfigVersion.LatestVersion;
                }
            }   //EndLock

            // Requested after the lock is released, so this call is made without holding
            // m_monitor. It runs on every read, whether or not an upgrade took place.
            DALTALIX.Reporting.ForeignKeys.RequestFKRefresh();
            Service.Log.Write(DebugSeverity, this, "Read request fk refresh upgrade information");
        }
    }
}
