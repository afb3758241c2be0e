/*
 * Persists the settings object as an XML document, written encrypted to two store files and read
 * back at startup. Write takes a snapshot of the pending store and change lists under m_monitor
 * and builds the XML from the current fields. It writes both copies, then posts one change event.
 * Read runs once per DocInit cycle: it tries the first copy, then the second, and falls back to
 * registry feature lists. Both Read and Write hold m_writerLock, so a read never overlaps a write.
 * RunAfterUpgrade is a one-shot correction of the configured features, gated by an op ID that it
 * removes when it finishes.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Linq;
using System.Threading;
using System.ServiceModel;
using DALTALIX.Primitives;
using DALTALIX.Log;
using DALTALIX.Event;
using DALTALIX.Store;

namespace DALTALIX {
    public sealed partial class GlobalSettings : ILogSource {

        /// <summary>
        /// Maps each TriState value to the attribute text StoreAddXml writes for
        /// LocalWSCRegistration, so the value is stored as a name rather than a number.
        /// </summary>
        public static TagList[] EnabledTagList = new TagList[] {
            new TagList( (long)TriState.NotSet,     "NotSet" ),
            new TagList( (long)TriState.Enabled,    "Enabled" ),
            new TagList( (long)TriState.Disabled,   "Disabled" )
        };
        
        /// <summary>
        /// All three outputs are reset first, so a missing root element yields an empty list and
        /// MinValue dates rather than stale values.
        /// </summary>
        private void ReadFeatureList(string xml, string rootElement, out List<DALTALIXFeature> featureList, out DateTime modTime, out DateTime sync) {
            modTime = DateTime.MinValue;
            sync = DateTime.MinValue;
            featureList = new List<DALTALIXFeature>();

            bool isEmpty;
            using (XmlReader reader = XmlHelper.FindElement(xml, rootElement, out isEmpty)) {
                // The dates and entries are read only when FindElement reports true through
                // isEmpty; otherwise the defaults above are returned.
                if (isEmpty) {
                    modTime = XmlHelper.ReadAttributeAsDate( reader, "DateModified", DateTime.MinValue );
                    sync = XmlHelper.ReadAttributeAsDate( reader, "Sync", DateTime.MinValue );
                    while (reader.Read()) {
                        if (reader.NodeType == XmlNodeType.Element) {
                            // Each element is read through its own subtree reader, so disposing it
                            // moves the outer reader past that element's children.
                            using (XmlReader subTree = reader.ReadSubtree()) {
                                subTree.Read();                            
                                if (subTree.Name == "Feature") {
                                    // A missing or unrecognised Type attribute comes back as the
                                    // default Count. For example, an entry with no Type yields
                                    // Count and fails the check below.
                                    DALTALIXFeature feature = (DALTALIXFeature)XmlHelper.ReadAttributeAsTag(subTree, Helper.FeatureList, "Type", (int)DALTALIXFeature.Count);
                                    // Count and NotSet are dropped, so the list holds only real
                                    // features.
                                    if (feature != DALTALIXFeature.Count && feature != DALTALIXFeature.NotSet) {
                                        featureList.Add( feature );
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads FeatureRecordInfo entries named elementName under rootElement. With cleanBlockList
        /// set, only records from the current OS boot survive.
        /// </summary>
        private void ReadFeatureRecordList(string xml, string rootElement, string elementName, bool cleanBlockList, out List<FeatureRecordInfo> rebootList) {
            rebootList = new List<FeatureRecordInfo>();

            bool isEmpty;
            // The list stays empty unless FindElement sets isEmpty to true.
            using (XmlReader reader = XmlHelper.FindElement(xml, rootElement, out isEmpty)) {
                if (isEmpty) {
                    while (reader.Read()) {
                        if (reader.NodeType == XmlNodeType.Element) {
                            using (XmlReader subTree = reader.ReadSubtree()) {
                                subTree.Read();
                                if (subTree.Name == elementName) {
                                    FeatureRecordInfo rebootInfo = new FeatureRecordInfo();
                                    rebootInfo.ReadXml(subTree);
                                    if (cleanBlockList) {
                                        // A record is kept only when its stored OsBootTime matches
                                        // OS.BootTime under Helper.DateEqual. A record read
                                        // without an OSBootTime attribute carries MinValue, and it
                                        // is kept only if that compares equal.
                                        if (Helper.DateEqual(rebootInfo.OsBootTime, OS.BootTime)) {
                                            rebootList.Add(rebootInfo);
                                        }
                                    } else {
                                        rebootList.Add(rebootInfo);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the whole settings tree under parentNode from the live fields. Write calls it
        /// while holding m_monitor, so the snapshot is consistent with the pending lists it just
        /// swapped.
        /// </summary>
        private void StoreAddXml(XmlNode parentNode) {
            XmlNode general = XmlHelper.AddElement(XML_VERSION, null, parentNode, null);
            // The version element always carries the literal 5 as its Value, together with the
            // creation and version dates.
            XmlHelper.AddAttributeAsLong("Value", 5, general);
            XmlHelper.AddAttributeAsDate(XML_ATTR_CREATION_DATE, CreationDate, general, false);
            XmlHelper.AddAttributeAsDate(XML_ATTR_VERSION_DATE, VersionDate, general, false);
            general = XmlHelper.AddElement(XML_GENERAL, null, parentNode, null);
            XmlHelper.AddAttributeAsInt(XML_ATTR_SESSION_MANAGEMENT, SessionManagement, general);
            XmlHelper.AddAttributeAsInt(XML_ATTR_DISTRIBUTION_TYPE, DistributionType, general);
            XmlHelper.AddAttributeAsUInt(XML_ATTR_LOCAL_CSD_ALLOWED, LocalCSDAllowed, general);
            XmlHelper.AddAttributeAsUInt(XML_ATTR_LOCAL_CSD_DENIED, LocalCSDDenied, general);
            XmlHelper.AddAttributeAsTag( EnabledTagList, XML_ATTR_LOCAL_WSC_REGISTER, LocalWSCRegistration, general );
            XmlHelper.AddAttributeAsInt(XML_ATTR_NEW_OPERATION_NUMBER, NewOperationNumber, general);
            XmlHelper.AddAttribute<string>(XML_ATTR_CLIENT_VERSION, ClientVersion, general);
            // The admin uninstall date is written only once it has been set, that is when it
            // differs from MinValue.
            if (DateTime.Compare(AdminUninstall, DateTime.MinValue) != 0) {
                XmlHelper.AddAttributeAsDate(XML_ATTR_ADMIN_UNINSTALL, AdminUninstall, general, false);
            }
            XmlHelper.AddAttributeAsBool(XML_ATTR_FIRST_RUN, FirstRun, general);
            XmlHelper.AddAttributeAsDate(XML_ATTR_FIRST_RUN_DATE, FirstRunDate, general, false);
            // Optional strings such as ISAT are written only when non-empty.
            if (!string.IsNullOrEmpty(ISAT)) {
                XmlHelper.AddAttribute<string>("ISAT", ISAT, general);
            }
            XmlHelper.AddAttribute<string>(XML_ATTR_BOOT_ID, BootId, general);
            XmlHelper.AddAttributeAsDate(XML_ATTR_BOOT_TIME, BootTime, general, false);
            XmlHelper.AddAttributeAsInt(XML_ATTR_TRANSITION_COUNT, TransitionCount, general);
            // The validation date and its reason are written together, and only after a validation
            // has been recorded, that is when the date is not MinValue.
            if (LastStoreValidation != DateTime.MinValue) {
                XmlHelper.AddAttributeAsDate(XML_ATTR_STORE_VALIDATION, LastStoreValidation, general, false);
                XmlHelper.AddAttribute<string>(XML_ATTR_STORE_VALIDATION_REASON, LastStoreValidationReason, general);
            }

            // The zone element is always written, even when all three of its attributes are empty
            // and omitted.
            XmlNode zoneInfo = XmlHelper.AddElement(XML_ZONE_INFO, null, parentNode, null);
            if (!string.IsNullOrEmpty(ZoneId)) {
                XmlHelper.AddAttribute<string>("ZoneID", ZoneId, zoneInfo);
            }
            if (!string.IsNullOrEmpty(DeviceId)) {
                XmlHelper.AddAttribute<string>("DeviceID", DeviceId, zoneInfo);
            }
            if (!string.IsNullOrEmpty(ZoneKMK)) {
                XmlHelper.AddAttribute<string>("Kmk", ZoneKMK, zoneInfo);
            }

            XmlNode computerInfo = XmlHelper.AddElement(XML_COMPUTER_INFO, null, parentNode, null);
            if (!string.IsNullOrEmpty(ComputerName)) {
                XmlHelper.AddAttribute<string>(XML_ATTR_NAME, ComputerName, computerInfo);
            }
            if (!string.IsNullOrEmpty(ComputerDomain)) {
                XmlHelper.AddAttribute<string>(XML_ATTR_DOMAIN, ComputerDomain, computerInfo);
            }
            if (!string.IsNullOrEmpty(ComputerLocalSID)) {
                XmlHelper.AddAttribute<string>(XML_ATTR_LOCAL_SID, ComputerLocalSID, computerInfo);
            }
            // The firewall element appears only for a non-zero state.
            if ( WindowsFirewallState != 0 ) {
                XmlNode winFireWall = XmlHelper.AddElement(XML_WINDOWS_FIREWALL, null, parentNode, null);
                XmlHelper.AddAttributeAsInt("State", WindowsFirewallState, winFireWall);
            }
            // Each password list becomes an element only when it has entries. Each entry is a
            // Password element whose text is the value, with attributes giving its tag, or its
            // type and use count.
            if (m_pwdList.Count > 0) {
                XmlNode pwdList = XmlHelper.AddElement(XML_PASSWORD_LIST, null, parentNode, null);
                foreach (TaggedString pt in m_pwdList) {
                    XmlNode password = XmlHelper.AddElement("Password",  pt.Value, pwdList, null );
                    XmlHelper.AddAttribute<string>("Tag", pt.Tag, password);                    
                }
            }
            if (m_overridePasswordList.Count > 0) {
                XmlNode ExtendtdPwdList = XmlHelper.AddElement(XML_OVERRIDE_PWD_LIST, null, parentNode, null);
                foreach (OverridePasswordItem extPwd in m_overridePasswordList) {
                    XmlNode extPasswordNode = XmlHelper.AddElement("Password", extPwd.Password, ExtendtdPwdList, null);
                    // The override type enum is stored as its integer value.
                    XmlHelper.AddAttributeAsInt("Type", (int) extPwd.OverrideType, extPasswordNode);
                    XmlHelper.AddAttributeAsInt(XML_ATTR_USECOUNT, extPwd.UseCount, extPasswordNode);
                }
            }
            if (m_policyUninstallPwdList.Count > 0) {
                XmlNode uninstallPwdList = XmlHelper.AddElement("PolicyUninstallPwdList", null, parentNode, null);
                foreach (TaggedString pt in m_policyUninstallPwdList) {
                    XmlNode password = XmlHelper.AddElement("Password", pt.Value, uninstallPwdList, null);
                    XmlHelper.AddAttribute<string>("Tag", pt.Tag, password);
                }
            }
            NetworkEnv.AddXml( NetworkAdapterDefinitions, parentNode );
            OpID.AddList(parentNode, m_opIDList);
            OpID.AddList(parentNode, "ActivePolicies", m_ActivePolicyList );
            XmlNode dataEncryptionNode = XmlHelper.AddElement("DataEncryption", null, parentNode, null);
            XmlHelper.AddAttributeAsBool("Enable", SESEnabled, dataEncryptionNode);
            
            XmlNode valid = XmlHelper.AddElement(XML_VALIDATE, null, parentNode, null);
            XmlHelper.AddAttributeAsBool(XML_ATTR_XSD_VALIDATE, ValidateWithXSD, valid);
            // The feature lists go through AddFeatureList with their own modification and sync
            // times; the transition list below always gets MinValue as its sync time.
            AddFeatureList(parentNode, "ConfiguredFeatures", m_configFeatures, m_configFeaturesModTime, m_configFeaturesSyncTime);
            AddFeatureList(parentNode, "RequiredDynamicFeatures", m_requiredDynamicFeatures, m_requiredDynamicFeaturesModTime, m_requiredDynamicFeaturesSyncTime);
            AddFeatureList(parentNode, "LockedFeatures", m_lockedFeatures, m_lockedFeaturesModTime, m_lockedFeaturesSyncTime);
            XmlNode block;
            // The three record containers are always written, even when empty. Their records are
            // added with includeBootTime false, so no OSBootTime attribute is written for them.
            block = XmlHelper.AddElement("ExternalLockedFeatures", null, parentNode, null);
            foreach (FeatureRecordInfo rebootInfo in m_externalBlockList) {
                rebootInfo.AddXml(block, FeatureRecordInfo.XML_BLOCK_ELEMENT, false);
            }
            block = XmlHelper.AddElement("DriverLockedFeatures", null, parentNode, null);
            foreach (FeatureRecordInfo rebootInfo in m_driverBlockList) {
                rebootInfo.AddXml(block, FeatureRecordInfo.XML_BLOCK_ELEMENT, false);
            }
            block = XmlHelper.AddElement("FeaturePreCheck", null, parentNode, null);
            foreach (FeatureRecordInfo rebootInfo in m_passedFeatures) {
                rebootInfo.AddXml(block, FeatureRecordInfo.XML_PASSED_ELEMENT, false);
            }
            AddFeatureList(parentNode, XML_FEATURE_TRANSITION_LIST, m_transitionFeatures, m_transitionFeaturesModTime, DateTime.MinValue );
            // Client history is added only when non-empty, because AddListToXml adds nothing for
            // an empty list.
            TaggedVersion.AddListToXml( parentNode, "ClientHistory", m_clientHistory );
        }

        /// <summary>
        /// Flushes pending changes. The settings file is rewritten only if something was queued in
        /// m_storeList, and one change event is posted only if something was queued in
        /// m_changedList. A null producer falls back to the one given to Read.
        /// </summary>
        public void Write( IEventProducer producer ) {
            Service.Log.Write( DebugSeverity, this, "Writer waiting to write" );
            // The lock object is copied to a local so the same object passed to Enter is the one
            // released in finally.
            object writerLock = m_writerLock;
            Monitor.Enter( writerLock );
            try {
                Service.Log.Write(DebugSeverity, this, "Writer got lock, waiting to write");
                List<string> stores;
                List<string> changes;

                object monitor = m_monitor;
                Monitor.Enter(monitor);
                try {
                    Service.Log.Write(DebugSeverity, this, "Writing: changes: {0}, store: {1}", m_changedList.Count, m_storeList.Count);
                    // The pending lists are swapped for fresh ones under m_monitor. Anything
                    // queued while the file is being written lands in the new lists and is handled
                    // by a later Write instead of being lost.
                    stores = m_storeList;
                    changes = m_changedList;
                    m_storeList = new List<string>();
                    m_changedList = new List<string>();
                }
                finally {
                    Monitor.Exit(monitor);
                }
                if (stores.Count > 0) {
                    using ( ServiceStore store = new ServiceStore("Write Settings", false, false) ) {
                        XmlDocument doc;
                        XmlNode root;

                        // The document is built under m_monitor but encrypted and written outside
                        // it, so setters are blocked only while the XML is generated.
                        XmlHelper.CreateDocument("Settings", out doc, out root);
                        monitor = m_monitor;
                        Monitor.Enter(monitor);
                        try {
                            StoreAddXml(root);
                        }
                        finally {
                            Monitor.Exit(monitor);
                        }
                        // The same formatted document is written to both files. A failure on the
                        // first is only logged and does not prevent the second; neither error is
                        // returned.
                        int error = store.WriteEncryptedFile(SETTINGS_DOC, XmlHelper.FormatOutput(doc));
                        if (error != Win32.ERROR_SUCCESS) {
                            Service.Log.Write(LogSeverity.Error, this, "Error reading settings doc 1: {0}", error);
                        }
                        error = store.WriteEncryptedFile(SETTINGS_DOC_2, XmlHelper.FormatOutput(doc));
                        if (error != Win32.ERROR_SUCCESS) {
                            Service.Log.Write(LogSeverity.Error, this, "Error reading settings doc 2: {0}", error);
                        }
                    }
                }
                // The change list is posted even when nothing was stored, for example when only
                // m_changedList had entries.
                if (changes.Count > 0) {
                    if ( producer == null ) {
                        producer = m_defaultProducer;
                    }
                    PostChangeEvent( producer, changes );
                }
                Service.Log.Write( DebugSeverity, this, "Writing complete" );
            }
            finally {
                Monitor.Exit( writerLock );
            }
            Service.Log.Write( DebugSeverity, this, "Exiting write" );
        }

        /// <summary>
        /// Parses the decrypted XML into the fields. It returns ERROR_SUCCESS, or 1 when ReadXml
        /// throws, so a corrupt document counts as a failed read.
        /// </summary>
        private int LoadXml( string fileName, string xml ) {
            int error = Win32.ERROR_SUCCESS;
            try {
                Service.Log.Write(LogSeverity.Info, this, eSensitivity.Low, "Successful read of settings document {0} from store", fileName);
                ReadXml( xml );
                // An empty support key is filled from the ConfigStore support item, with
                // string.Empty as the default.
                if ( string.IsNullOrEmpty( SupportKey ) ) {                    
                    SupportKey = ConfigStore.Instance.Item( XML_SUPPORT, XML_ATTR_KEY, string.Empty );
                }
                // The pending lists are reset after loading, so the values just loaded are not
                // written back or announced as changes.
                m_changedList = new List<string>();
                m_storeList = new List<string>();
            }
            catch (Exception e) {
                Service.Log.Write(LogSeverity.Info, this, eSensitivity.Low, e, "Failed loading settings document {0} from store", fileName);
                error = 1;
            }
            return error;
        }

        /// <summary>
        /// Returns the store's error when decryption or reading fails, otherwise LoadXml's result.
        /// Either kind of failure is logged here.
        /// </summary>
        public int ReadDoc( string fileName ) {
            int error;
            using (ServiceStore store = new ServiceStore("Read settings", false, false)) {
                string xml;                
                error = store.ReadEncryptedFile(fileName, out xml);
                if (error == Win32.ERROR_SUCCESS) {
                    error = LoadXml(fileName, xml);
                }
                if (error != Win32.ERROR_SUCCESS) {
                    Service.Log.Write(LogSeverity.Error, this, "failed read of settings document from store, {0}, error {1}", fileName, error);
                }
            }
            return error;
        }

        /// <summary>
        /// Set once Read has loaded the document. Later Read calls skip loading until something
        /// sets this back to false.
        /// </summary>
        public bool DocInit { get; set; }

        /// <summary>
        /// Loads the settings once. The result is the error from the last attempt, except that a
        /// missing file is treated as success; once DocInit is set it returns ERROR_SUCCESS without
        /// reading.
        /// </summary>
        public int Read( IEventProducer defaultProducer = null ) {
            int error = Win32.ERROR_SUCCESS;
            Service.Log.Write( DebugSeverity, this, "reader waiting for write to complete" );
            object writerLock = m_writerLock;
            // Takes the same lock as Write, so a load cannot interleave with a save.
            // LoadFromRegistry calls Write on this thread while the lock is held, which works
            // because Monitor locks are re-entrant for the owning thread.
            Monitor.Enter( writerLock );
            try {
                Service.Log.Write(DebugSeverity, this, "reading");
                if (!DocInit) {
                    // The producer is remembered so that later Write calls with a null producer
                    // can still post change events.
                    m_defaultProducer = defaultProducer;

                    error = ReadDoc(SETTINGS_DOC);
                    if (error != Win32.ERROR_SUCCESS) {
                        // The second copy is tried only when the first fails. If the first is
                        // corrupt (1) but the second loads, the result is ERROR_SUCCESS.
                        error = ReadDoc(SETTINGS_DOC_2);
                    }
                    if (error != Win32.ERROR_SUCCESS) {
                        // Only the second file's error is examined. For example, the first copy is
                        // corrupt (1) and the second is ERROR_FILE_NOT_FOUND: the result becomes
                        // success and a new document is started.
                        if ( error == Win32.ERROR_FILE_NOT_FOUND ) {
                            Service.Log.Write(LogSeverity.Error, this, "Creating new setting document");
                            error = Win32.ERROR_SUCCESS;
                        }
                        else {
                            Service.Log.Write(LogSeverity.Error, this, "failed read of settings document from store, error {0}", error);
                        }
                        // In every failure case the feature lists are rebuilt from the registry,
                        // whether the file was missing or unreadable.
                        LoadFromRegistry( defaultProducer );
                    }
                    // Missing dates are stamped with the current time. The first-run date is
                    // assigned through its backing field and not through the FirstRunDate
                    // property.
                    if ( FirstRun && FirstRunDate == DateTime.MinValue ) {
                        m_FirstRunDate = DateTime.Now;
                    }
                    if (VersionDate == DateTime.MinValue) {
                        VersionDate = DateTime.Now;
                    }
                    if (CreationDate == DateTime.MinValue) {
                        CreationDate = DateTime.Now;
                    }
                    DocInit = true;
                }
                Service.Log.Write(DebugSeverity, this, "read complete in lock");
            }
            finally {
                Monitor.Exit( writerLock );
            }
            Service.Log.Write(DebugSeverity, this, "read complete");
            return error;
        }

        /// <summary>
        /// Rebuilds the configured and loaded feature lists from the registry support items, and
        /// saves if either item held any entries.
        /// </summary>
        private void LoadFromRegistry( IEventProducer producer ) {
            Service.Log.Write(LogSeverity.Info, this, "Attempting to load configured & active features settings from registry");
            ConfigStore.Instance.RegistryRefresh(producer, XML_SUPPORT, CONFIGURED_FEATURES);
            ConfigStore.Instance.RegistryRefresh(producer, XML_SUPPORT, ACTIVE_FEATURES);
            string[] configItem = ConfigStore.Instance.ItemArray(XML_SUPPORT, CONFIGURED_FEATURES, null);
            string[] activeItem = ConfigStore.Instance.ItemArray(XML_SUPPORT, ACTIVE_FEATURES, null);
            bool save = false;
            if (!configItem.IsNullOrEmpty()) {
                foreach (string feature in configItem) {
                    // Registry names are matched case-insensitively against the descriptions in
                    // Helper.FeatureList. Unknown names are skipped, and features already in the
                    // list are not added twice.
                    TagList tl = Helper.FeatureList.FirstOrDefault(tag => { return string.Compare(tag.Description, feature, true) == 0; });
                    if (tl != null && !m_configFeatures.Contains((DALTALIXFeature )tl.Tag)) {
                        m_configFeatures.Add ((DALTALIXFeature)tl.Tag);
                    }
                }
                Service.Log.Write( LogSeverity.Info, this, "Set Configured Features from registry: {0}",
                    string.Join( ",", m_configFeatures.Select( x => { return x.ToString( ); } ).ToArray( ) ) );
                // save is set whenever the array is non-empty, even if none of its names matched a
                // feature.
                save = true;
            }
            if (!activeItem.IsNullOrEmpty()) {
                foreach (string feature in activeItem) {
                    TagList tl = Helper.FeatureList.FirstOrDefault(tag => { return string.Compare(tag.Description, feature, true) == 0; });
                    if (tl != null && !m_loadedFeatures.Contains((DALTALIXFeature )tl.Tag)) {
                        m_loadedFeatures.Add ( (DALTALIXFeature)tl.Tag );
                    }
                }
                Service.Log.Write( LogSeverity.Info, this, "Set Loaded Features from registry: {0}",
                    string.Join( ",", m_loadedFeatures.Select( x => { return x.ToString( ); } ).ToArray( ) ) );
                save = true;
            }
            if (save) {
                // The document is marked as no longer in its first run before Write. Write stores
                // to disk only if the setters queued entries in m_storeList.
                FirstRun = false;
                Write(producer);
            }
        }

        /// <summary>
        /// Does nothing when there is no event service or no producer. Otherwise the whole change
        /// list travels as the string list of a single event.
        /// </summary>
        private void PostChangeEvent( IEventProducer producer, List<string> changeList ) {
            if ( Service.Event != null && producer != null ) {
                Service.Log.Write( LogSeverity.Diagnostic, this, "Posting Settings Document Changed Event for {0}", producer.ObjectName );
                Service.Event.PostEvent( producer, new StringListEvent( 33L, eSensitivity.Medium, DALTALIXFeature.All, changeList ) );
            }
        }
        
        /// <summary>
        /// Corrects the configured features once after an upgrade, acting on the Service.Settings
        /// instance. The op ID check gates the work, and removing the op ID at the end keeps it
        /// from running again.
        /// </summary>
        public void RunAfterUpgrade() {
            if (Service.Settings.OpIDInList("0327148CC0DC45E49BE42B4EE1DBAA97", "1", "1")) {
                Service.Log.Write(LogSeverity.Info, this, "Setting Doc after upgrade: running ZESM Not Required Check");
                String val = string.Empty;
                // The modification and sync times of the configured list are saved here and
                // restored at the end, so these corrections leave those timestamps as they were
                // before the upgrade.
                DateTime featureListModTime = Service.Settings.m_configFeaturesModTime;
                DateTime featureListSyncTime = Service.Settings.m_configFeaturesSyncTime;
                TaggedDataStore.Instance.Item("ZESMPolicyHandlerStatus", "ZESMPHInstalled", out val);
                Service.Log.Write(LogSeverity.Info, this, "RunAfterUpgrade() Settings Doc check on ZESM_HANDLER_INSTAL_TAG found the value: {0}", val);

                // ZESM is added when the handler status reads "True" (case-insensitive) or when
                // SESEnabled is set. SES is added only when SESEnabled is set.
                if ((0 == String.Compare(val, "True", true)) || (Service.Settings.SESEnabled)) {
                    if (!Service.Settings.IsFeatureConfigured(DALTALIXFeature.ZESM)) {
                        Service.Settings.AddConfigFeature(DALTALIXFeature.ZESM);
                        Service.Log.Write(LogSeverity.Info, this, "Setting Doc after upgrade: version: {0}, adding ZESM as configured component. DEP Configured: {1}, ph installed: {2}",
                                                      Service.Settings.Version, Service.Settings.SESEnabled, val);
                    }
                    if (Service.Settings.SESEnabled && !Service.Settings.IsFeatureConfigured(DALTALIXFeature.SES)) {
                        Service.Settings.AddConfigFeature(DALTALIXFeature.SES);
                        Service.Log.Write(LogSeverity.Info, this, "Setting Doc after upgrade: version: {0}, adding DEP as configured component",
                                                      Service.Settings.Version);
                    }
                } else if (Service.Settings.IsFeatureConfigured(DALTALIXFeature.ZESM)) {
                    Service.Log.Write(LogSeverity.Info, this, "Setting Doc upgrade: version: {0}, removing ZESM as configured component. Handler not installed and DEP not configured.",
                                               Service.Settings.Version);
                    Service.Settings.RemoveConfigFeature(DALTALIXFeature.ZESM);
                    Service.Settings.RemoveConfigFeature(DALTALIXFeature.SES);
                    Service.Settings.AddConfigFeature(DALTALIXFeature.Location);
                    Service.Settings.SetExternalBlock(DALTALIXFeature.ZESM, "Upgrade");
                }

                int GetFirstStatusResult = TaggedDataStore.Instance.Item("FDEPolicyHandlerStatus",
                    "FDEPHInstalled", out val);
                string GetSecondStatusVal;
                int GetSecondStatusResult = TaggedDataStore.Instance.Item("FDEPolicyHandlerStatus",
                    "InstallPrepCalled", out GetSecondStatusVal);
                // FDE counts as installed when either status lookup succeeds and reads "true",
                // compared case-insensitively. A failed lookup is ignored whatever value it
                // returned.
                if ((GetFirstStatusResult == Win32.ERROR_SUCCESS && 0 == String.Compare(val, "True", true))
                    || (GetSecondStatusResult == Win32.ERROR_SUCCESS && 0 == String.Compare(GetSecondStatusVal, "true", true))) {
                    if (!Service.Settings.IsFeatureConfigured(DALTALIXFeature.FDE)) {
                        Service.Settings.AddConfigFeature(DALTALIXFeature.FDE);
                        Service.Log.Write(LogSeverity.Info, this, "Setting Doc upgrade: version: {0}, adding FDE as configured component, ph installed: {1}, install prep: {2}",
                                                    Service.Settings.Version, val, GetSecondStatusVal);
                    }
                } else if (Service.Settings.IsFeatureConfigured(DALTALIXFeature.FDE)) {
                    Service.Log.Write(LogSeverity.Info, this, "Setting Doc upgrade: version: {0}, removing FDE as configured component. Handler not installed.",
                                                Service.Settings.Version);
                    Service.Settings.RemoveConfigFeature(DALTALIXFeature.FDE);
                    Service.Settings.SetExternalBlock(DALTALIXFeature.FDE, "Upgrade");
                }

                // The server check runs after the additions, so it wins over them. For example, on
                // a server with the FDE handler installed, FDE is first added and then removed
                // here.
                if (!OS.IsWorkstation) {
                    if (Service.Settings.IsFeatureConfigured(DALTALIXFeature.FDE)) {
                        Service.Settings.RemoveConfigFeature(DALTALIXFeature.FDE);
                        Service.Log.Write(LogSeverity.Info, this, "Setting Doc upgrade: version: {0} -> {1}, removing FDE as configured component. Server OS.",
                            m_version, 5L);
                    }
                    if (Service.Settings.IsFeatureConfigured(DALTALIXFeature.ZESM)) {
                        Service.Settings.RemoveConfigFeature(DALTALIXFeature.ZESM);
                        Service.Log.Write(LogSeverity.Info, this, "Setting Doc upgrade: version: {0} -> {1}, removing ZESM as configured component. Server OS.",
                            m_version, 5L);
                    }
                }
                Service.Settings.OpIDRemove("0327148CC0DC45E49BE42B4EE1DBAA97", "1", "1");
                Service.Settings.m_configFeaturesModTime = featureListModTime;
                Service.Settings.m_configFeaturesSyncTime = featureListSyncTime;
            }
        }

        #region OverrideList

        /// <summary>
        /// Holds a tag together with a start time and an end time.
        /// </summary>
        class OverrideItem {
            public OverrideItem(string otag, DateTime start, DateTime end ) {
                tag = otag;
                startTime = start;
                endTime = end;
            }

            public string tag { get; set; }
            public DateTime startTime { get; set; }
            public DateTime endTime { get; set ;}
        }

        /// <summary>
        /// One entry of m_overridePasswordList. StoreAddXml writes its type as an integer and its
        /// UseCount next to the password text.
        /// </summary>
        class OverridePasswordItem {
            public OverridePasswordItem( OverridePasswordType type, string password, int uses ) {                
                OverrideType = type;
                Password = password;
                UseCount = uses;
            }

            public OverridePasswordType OverrideType { get; set; }
            public string Password { get; set; }
            public int UseCount { get; set; }
        }
        #endregion
        public static string CHANGE_DYNAMIC_FEATURES            = "Dynamic Features";
        public static string CHANGE_DYNAMIC_FEATURES_LOADED     = "Dynamic Features Loaded";
    }

    /// <summary>
    /// A tag and version pair, stored as an Item element with Tag and Version attributes. The
    /// static helpers write, read, compare and log whole lists of these.
    /// </summary>
    public class TaggedVersion {

        public TaggedVersion( ) {
            Tag = string.Empty;
            Version = string.Empty;
        }

        public string Tag { get; set; }
        public string Version { get; set; }

        /// <summary>
        /// Stores the date in the text form produced by XmlHelper.XmlDateTime, so a date-based
        /// version is saved like any other string.
        /// </summary>
        public void SetVersionAsDate( DateTime date ) {
            Version = XmlHelper.XmlDateTime( date );
        }

        public XmlNode AddXml(XmlNode parent) {
            XmlNode node = XmlHelper.AddElement("Item", null, parent, null);
            XmlHelper.AddAttribute<string>("Tag", Tag, node);
            XmlHelper.AddAttribute<string>("Version", Version, node);
            return node;
        }

        public void ReadXml( XmlReader reader ) {            
            Tag = XmlHelper.ReadAttributeAsString(reader, "Tag", string.Empty);
            Version = XmlHelper.ReadAttributeAsString(reader, "Version", string.Empty);
        }

        /// <summary>
        /// Returns null and adds nothing when the list is empty, so an empty list leaves no element
        /// in the document.
        /// </summary>
        public static XmlNode AddListToXml( XmlNode parentNode, string tag, List<TaggedVersion> list ) {
            XmlNode clientHistroy = null;
            if ( list.Count > 0 ) {
                clientHistroy = XmlHelper.AddElement(tag, null, parentNode, null);
                foreach (TaggedVersion item in list) {
                    item.AddXml(clientHistroy);
                }

            }
            return clientHistroy;
        }

        /// <summary>
        /// Always returns a new list, which is empty when FindElement does not set isEmpty to true.
        /// </summary>
        public static void ReadListFromXml(string xml, string tag, out List<TaggedVersion> list) {
            list = new List<TaggedVersion>();
            bool isEmpty;
            using (XmlReader reader = XmlHelper.FindElement(xml, tag, out isEmpty)) {
                if (isEmpty) {
                    using (XmlReader node = reader.ReadSubtree()) {
                        // The first Read positions on the container itself, so the loop that
                        // follows visits only its descendants. Any Item element among them is
                        // collected, at whatever depth it sits.
                        node.Read();
                        while (node.Read()) {
                            if (node.NodeType == XmlNodeType.Element && node.Name == "Item") {
                                // Reading each Item through its own subtree positions the reader
                                // on that element for its attribute reads and then skips past it.
                                using (XmlReader item = node.ReadSubtree()) {
                                    item.Read();
                                    TaggedVersion ddupVersion = new TaggedVersion();
                                    ddupVersion.ReadXml(item);
                                    list.Add(ddupVersion);
                                }
                            }
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Order-independent comparison: the counts must match and every tag in listA must appear
        /// in listB with the same version. Comparisons are case-sensitive. Every listB entry
        /// sharing a tag is checked, so duplicate tags there must all carry the same version.
        /// </summary>
        public static bool SameList( List<TaggedVersion> listA, List<TaggedVersion> listB ) {
            if (listA.Count != listB.Count) {
                return false;
            }
            foreach (TaggedVersion ddup in listA) {
                bool found = false;
                foreach (TaggedVersion newDDup in listB) {
                    if ( String.Compare(ddup.Tag, newDDup.Tag ) == 0) {
                        found = true;
                        if ( String.Compare(ddup.Version, newDDup.Version )!= 0) {
                            return false;
                        }
                    }
                }
                if (!found) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Writes warnings for version changes and removed tags. Added tags are listed only when
        /// the counts differ or a tag was removed. For example, cur {A:1} against new {A:2} logs
        /// only the version change. Cur {A:1,B:2} against new {A:1,C:3} logs B as removed and then
        /// C as added.
        /// </summary>
        public static void LogDifferences( LogCat cat, string logMsg, List<TaggedVersion> curList, List<TaggedVersion> newList ) {
            bool logIt = false;
            if (curList.Count != newList.Count) {
                logIt = true;
            }
            foreach (TaggedVersion cur in curList) {
                bool found = false;
                foreach(TaggedVersion newDDup in newList) {
                    if (String.Compare(cur.Tag, newDDup.Tag) == 0) {
                        found = true;
                        if (String.Compare(cur.Version, newDDup.Version) != 0) {
                            Service.Log.Write( LogSeverity.Warn, cat, "{0}: Tagged/Version List, Version Difference: Tag: {1}, removed: {2}, added: {3}",
                                logMsg, cur.Tag, cur.Version, newDDup.Version );
                        }
                    }
                }
                if (!found) {
                    logIt = true;
                    Service.Log.Write(LogSeverity.Warn, cat, "{0}: Tagged/Version List, Tag Difference: removed {1}, version: {2}",
                        logMsg, cur.Tag, cur.Version);
                }
            }
            // The scan for added tags is skipped when the counts are equal and nothing was
            // removed, because the lists then have the same size with every current tag present.
            if (logIt) {
                foreach (TaggedVersion newDDup in newList) {
                    bool found = false;
                    foreach (TaggedVersion cur in curList) {
                        if (String.Compare(cur.Tag, newDDup.Tag) == 0) {
                            found = true;
                        }
                    }
                    if (!found) {
                        Service.Log.Write(LogSeverity.Warn, cat, "{0}: Tagged/Version List, Tag Difference: added {1}, version: {2}",
                          logMsg, newDDup.Tag, newDDup.Version );
                    }
                }
            }
        }
    }

    /// <summary>
    /// Records a feature together with when it was recorded, the OS boot time at that point and an
    /// owner string. These records make up the block and pre-check lists in the settings document.
    /// </summary>
    public class FeatureRecordInfo : ICloneable {

        public const string XML_BLOCK_ELEMENT   = "Block";
        public const string XML_PASSED_ELEMENT  = "Passed";

        public FeatureRecordInfo() {
            // Count marks a record whose feature is unset, matching the default ReadXml uses when
            // the Feature attribute is missing.
            Feature = DALTALIXFeature.Count;
            Recorded = DateTime.MinValue;
            OsBootTime = DateTime.MinValue;
            Owner = string.Empty;
        }
        public FeatureRecordInfo(FeatureRecordInfo source) {
            Feature = source.Feature;
            Recorded = source.Recorded;
            OsBootTime = source.OsBootTime;
            Owner = source.Owner;
        }
        /// <summary>
        /// Clone copies all four properties through the copy constructor.
        /// </summary>
        public object Clone() {
            return new FeatureRecordInfo(this);
        }
        public DALTALIXFeature Feature { get; set; }
        public DateTime Recorded { get; set; }
        public DateTime OsBootTime { get; set; }
        public string Owner { get; set; }
        /// <summary>
        /// The feature is written by its tag name from Helper.FeatureList. OSBootTime is written
        /// only when includeBootTime is true.
        /// </summary>
        public XmlNode AddXml(XmlNode parentNode, string elementName, bool includeBootTime) {
            XmlNode node = XmlHelper.AddElement(elementName, string.Empty, parentNode, null);
            XmlHelper.AddAttributeAsTag(Helper.FeatureList, "Feature", (int)Feature, node);
            XmlHelper.AddAttributeAsDate("Date", Recorded, node, false);
            if (includeBootTime) {
                XmlHelper.AddAttributeAsDate("OSBootTime", OsBootTime, node, false);
            }
            XmlHelper.AddAttribute<string>("Owner", Owner, node);
            return node;
        }
        /// <summary>
        /// Each missing attribute falls back to a default: Count, MinValue or an empty string. A
        /// record written without a boot time therefore reads back with OsBootTime equal to
        /// MinValue.
        /// </summary>
        public void ReadXml(XmlReader reader) {
            Feature = (DALTALIXFeature )XmlHelper.ReadAttributeAsTag(reader, Helper.FeatureList, "Feature", (int)DALTALIXFeature.Count);
            Recorded = XmlHelper.ReadAttributeAsDate(reader, "Date", DateTime.MinValue);
            OsBootTime = XmlHelper.ReadAttributeAsDate(reader, "OSBootTime", DateTime.MinValue);
            Owner = XmlHelper.ReadAttributeAsString(reader, "Owner", string.Empty);
        }
    }
}
