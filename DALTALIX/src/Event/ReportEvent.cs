/*
 * Defines the reporting layer's identifiers, tag tables and event types, and the report events
 * that carry them. DALTALIXReportEvent holds a report's metadata and foreign keys. It writes them as an
 * ESMReport XML element, either under a caller's parent node or inside a new ESMReportGroup
 * document, or as a flat parameter list. ReportXmlEvent adds an XML body, written as a Payload
 * element that is encrypted with the given key, or with Secure.PublicKey() when no key is given.
 * The static PostReport and PostStoredReport helpers wrap a body, possibly read from an encrypted
 * store file, in a ReportXmlEvent and hand it to Service.Report; a stored file is deleted after
 * the attempt, whatever the read outcome.
 */
using System;
using System.Xml;
using System.Text;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DALTALIX.Log;
using DALTALIX.Collections.Generic;
using DALTALIX.Store;
using DALTALIX.XmlSchemas.Reporting;
using DALTALIX.Reporting;

namespace DALTALIX.Event
{
	public class ReportEvents
	{
		/// <summary>
		/// Priority 0 marks an ordinary report. FilePrefix treats any other priority as an alert,
		/// so only this value yields the Rpt or Aud prefix.
		/// </summary>
		public const int REPORT_PRIORITY = 0;
		public const int ALERT_MIN_PRIORITY = 1;
        public const string ALERT_PREFIX = "Alt";
        public const string REPORT_PREFIX = "Rpt";
        public const string AUDIT_PREFIX = "Aud";
        public const string AUDIT_ALERT_PREFIX = "AAud";

		/// <summary>
		/// Numeric event type IDs. Each is paired with a name and an event class in the EventType
		/// fields below, so changing a value here changes what those EventTypes carry.
		/// </summary>
		public const long ReportEvent = 2;
		public const long MultiValuedReportEvent = 3;
		public const long TransferReportEvent = 4;
		public const long FlushMVRptEvent = 5;
		public const long SingleValueRptEvent = 6;

        public const string WIRED_DEVICE_ID = "wired";
        public const string MODEM_DEVICE_ID = "modem";
        public const string WIRELESS_DEVICE_ID = "wireless";
        public const string VIRTUAL_DEVICE_ID = "virtual";
        public const string CDROM_DEVICE_ID = "optical";
        public const string IRDA_DEVICE_ID = "irda";
        public const string FIREWIRE_DEVICE_ID = "firewire";
        public const string SERIAL_DEVICE_ID = "serial";
        public const string PARALLEL_DEVICE_ID = "parallel";
        public const string BLUETOOTH_DEVICE_ID = "bluetooth";
        public const string REMOVABLE_DEVICE_ID = "removable";
        public const string FIXED_DEVICE_ID = "fixed";
        public const string OTHER_DEVICE_ID = "other";
        public const string FLOPPY_DISK_ID = "floppy";
        public const string USB_DEVICE_ID = "usb";
        public const string ADAPTER_BRIDGE_ID = "bridge";
        public const string WPD_DEVICE_ID = "wpd";
        public const string KEYBOARD_DEVICE_ID = "keyboard";
        public const string MOUSE_DEVICE_ID = "mouse";
        public const string APP_BLOCKED = "ApplicationBlocked";
        public const string APP_ALLOWED = "ApplicationAllowed";
        public const string NO_NETWORK_ACCESS = "NoNetworkAccess";
        public const string ALLOW_NETWORK_ACCESS = "AllowNetworkAccess";

        /// <summary>
        /// Element and attribute names for multi-valued reports. PostReport sets a multi-valued
        /// event's root element to MV_LIST_NODE.
        /// </summary>
        public static string MV_LIST_NODE = "Events";
        public static string MV_ELEM_NODE = "Event";
        public static string MV_ATTR_TIMESTAMP = "Timestamp";

		// Report ID's
		public static string ALL_RPT = "AllReports";
		public static string EFFECTIVE_POLICY_RPT = "EffectivePolicy";
		public static string AUDIT_EFFECTIVE_POLICY_RPT = "AuditEffectivePolicy";
		public static string AUDIT_EFFECTIVE_SETTINGS_RPT = "AuditEffectiveSettings";
        
        public static string AUDIT_FDE_VOLUME_ENCRYPTION_RPT = "FDEVolumeEncryptionReport";
        public static string AUDIT_FDE_VOLUME_DECRYPTION_RPT = "FDEVolumeDecryptionReport";
        public static string AUDIT_FDE_VOLUME_ENCRYPTION_STARTED_RPT = "FDEVolumeEncryptionStartedReport";
        public static string AUDIT_FDE_VOLUME_DECRYPTION_STARTED_RPT = "FDEVolumeDecryptionStartedReport";
        public static string MS_ENCRYPTION_FOLDER_RECOVERY_RPT = "MSEncryptionFoldersRecoveryReport";

		public static string LOCATION_SECURITY_RPT = "LocationSecurity";
		public static string LOCATION_CONFIG_RPT = "LocationConfig";
		public static string ZID_LOCATION_CONFIG_RPT = "ZIDLocationConfig";
		public static string ZID_LOCATION_SECURITY_RPT = "ZIDLocationSecurity";

		public static string WRITTEN_TO_REMOVABLE_RPT = "WrittenToRemovable";
		public static string READ_FROM_REMOVABLE_RPT = "ReadFromRemovable";
		public static string WRITTEN_TO_OPTICAL_RPT = "WrittenToOptical";
		public static string READ_FROM_OPTICAL_RPT = "ReadFromOptical";
		public static string WRITTEN_TO_FIXED_RPT = "WrittenToFixed";
		public static string READ_FROM_FIXED_RPT = "ReadFromFixed";
		public static string WRITTEN_TO_SAFE_HARBOR_RPT = "WrittenToSafeHarbor";
		public static string READ_FROM_SAFE_HARBOR_RPT = "ReadFromSafeHarbor";

		public static string FILE_ACCESS_RPT = "FileAccess";
		public static string APP_CONTROL_RPT = "AppControl";
		public static string STORAGE_ACCESS_RPT = "StorageAccess";
		public static string USB_ACCESS_RPT = "USBAccess";
		public static string HARDWARE_ACCESS_RPT = "HardwareAccess";
		public static string AUTOPLAY_ACCESS_RPT = "AutoPlayAccess";

		public static string SECURITY_PASSWORD_RPT = "SecurityPassword";
		public static string SECURITY_OVERRIDE_RPT = "SecurityOverride";
		public static string SECURITY_FILE_PROTECTION_RPT = "FileProtection";
		public static string SECURITY_REGISTRY_PROTECTION_RPT = "RegistryProtection";
		public static string SECURITY_HARDWARE_PROTECTION_RPT = "HardwareProtection";
		public static string SECURITY_BINDINGS_PROTECTION_RPT = "BindingsProtection";

        public static string ZESDAC_WPD_DEVICE_RPT = "ZESDACDeviceAccess";
        public static string SAFE_HARBOR_USER_DEFINED = "SafeHarborUserDefined";
        
		// Event types
		internal static EventType Report = new EventType(ReportEvent, "Report", typeof(ReportXmlEvent));
		internal static EventType MultiValued = new EventType(MultiValuedReportEvent, "Multi-Valued Report", typeof(ReportXmlEvent));
		internal static EventType TransferReport = new EventType(TransferReportEvent, "Transfer Report", typeof(DALTALIXReportEvent));
        internal static EventType FlushMVReport = new EventType(FlushMVRptEvent, "Flush Multi-Valued Reports", typeof(StringEvent));
        internal static EventType SingleValuedReport = new EventType(SingleValueRptEvent, "Single-Valued Report", typeof(ReportXmlEvent));
		/// <summary>
		/// The event types this layer lists: its own five report types plus the shared DALTALIXEvent
		/// entries.
		/// </summary>
		public static EventType[] EventList = new EventType[]{
			Report,MultiValued,TransferReport, FlushMVReport, SingleValuedReport,
			DALTALIXEvent.Empty,DALTALIXEvent.Unknown,DALTALIXEvent.Timer,DALTALIXEvent.AllEvents,DALTALIXEvent.TotalEvents
		};
        
        /// <summary>
        /// Maps each ReportCat value to the tag written for it. XmlReport and ToParameters turn
        /// RCat into its ReportCategory attribute or parameter through this table, so each category
        /// that is reported needs a row here.
        /// </summary>
        public static TagList[] ReportCatXmlTagList = new TagList[]
        {
            new TagList((int)ReportCat.none,"None"),
            new TagList((int)ReportCat.all,"All"),
            new TagList((int)ReportCat.policy,"EffectivePolicy"),
            new TagList((int)ReportCat.navCache,"ERI"),
            new TagList((int)ReportCat.effective,"Effective"),
            new TagList((int)ReportCat.effectiveSetting,"EffectiveSetting"),
            new TagList((int)ReportCat.locationSecurity,"LocationSecurity"),
            new TagList((int)ReportCat.locationConfig,"LocationConfig"),
            new TagList((int)ReportCat.zidLocationConfig,"ZIDLocationConfig"),
            new TagList((int)ReportCat.zidLocationSecurity,"ZIDLocationSecurity"),
            new TagList((int)ReportCat.writtenToRemovable,"FilesWrittenToRemovable"),
            new TagList((int)ReportCat.readFromRemovable,"FilesReadFromRemovable"),
            new TagList((int)ReportCat.writtenToOptical,"FilesWrittenToOptical"),
            new TagList((int)ReportCat.readFromOptical,"FilesReadFromOptical"),
            new TagList((int)ReportCat.writtenToFixed,"FilesWrittenToFixed"),
            new TagList((int)ReportCat.readFromFixed,"FilesReadFromFixed"),
            new TagList((int)ReportCat.writtenToSh,"FilesWrittenToSafeHarbor"),
            new TagList((int)ReportCat.readFromSh,"FilesReadFromSafeHarbor"),
            new TagList((int)ReportCat.fileAccess,"FileAccessDetails"),
            new TagList((int)ReportCat.appControl,"AppicationAccess"),
            new TagList((int)ReportCat.storageAccess,"StorageAccess"),
            new TagList((int)ReportCat.usbAccess,"USBAccess"),
            new TagList((int)ReportCat.hardwareAccess,"HardwareAccess"),
            new TagList((int)ReportCat.securityPassword,"SecurityPasswordAttempts"),
            new TagList((int)ReportCat.securityOverride,"SecurityOverride"),
            new TagList((int)ReportCat.securityFileProtection,"SecurityFileProtection"),
            new TagList((int)ReportCat.securityRegistryProtection,"SecurityRegistryProtection"),
            new TagList((int)ReportCat.securityHardwareProtection,"SecurityHardwareProtection"),
            new TagList((int)ReportCat.securityBindingsProtection,"SecurityBindingProtection"),
            new TagList((int)ReportCat.msEncryptedFolders,"MSEncryptedFolders"),
            new TagList((int)ReportCat.userSafeHarbors,"UserSafeHarbors"),
        };

        /// <summary>
        /// Pairs device ID strings with human-readable labels. VIRTUAL_DEVICE_ID and the
        /// application and network constants have no entry.
        /// </summary>
        public static List<TaggedString> DeviceIdTags = new List<TaggedString>()
        {
            new TaggedString(WIRED_DEVICE_ID, "Network Adapter: Wired"),
            new TaggedString(WIRELESS_DEVICE_ID, "Network Adapter: Wireless"),
            new TaggedString(MODEM_DEVICE_ID, "Modem"),
            new TaggedString(CDROM_DEVICE_ID, "Drive: CD/DVD/Optical"),
            new TaggedString(IRDA_DEVICE_ID, "Bus: IrDA"),
            new TaggedString(FIREWIRE_DEVICE_ID, "Bus: Firewire(IEEE 1394)"),
            new TaggedString(SERIAL_DEVICE_ID, "Port: Serial"),
            new TaggedString(PARALLEL_DEVICE_ID, "Port: Parallel"),
            new TaggedString(BLUETOOTH_DEVICE_ID, "Bluetooth"),
            new TaggedString(REMOVABLE_DEVICE_ID, "Drive: Removable"),
            new TaggedString(FIXED_DEVICE_ID, "Drive: Fixed"),
            new TaggedString(OTHER_DEVICE_ID, "Other"),
            new TaggedString(FLOPPY_DISK_ID, "Drive: Floppy"),
            new TaggedString(USB_DEVICE_ID, "USB"),
            new TaggedString(ADAPTER_BRIDGE_ID, "Adapter Bridge"),
            new TaggedString(WPD_DEVICE_ID, "WPD"),
            new TaggedString(KEYBOARD_DEVICE_ID, "Keyboard"),
            new TaggedString(MOUSE_DEVICE_ID, "Mouse"),
        };
        
        /// <summary>
        /// Stamps the current local time. The overload below converts it to UTC before XmlHelper
        /// formats it, so report times are UTC whatever the machine's time zone.
        /// </summary>
        public static string ReportTime()
		{
			return ReportTime(DateTime.Now);
		}

		public static string ReportTime(DateTime date)
		{
			return XmlHelper.XmlDateTime(date.ToUniversalTime());
		}

        /// <summary>
        /// Maps an FSFD_Type code to its report device ID; any code not listed falls through to
        /// "other". For example, FSFD_Type.CDROM gives "optical".
        /// </summary>
        public static string FSFDTypeReportID(int deviceType)
        {
            switch (deviceType)
            {
                case FSFD_Type.CDROM:
                    return CDROM_DEVICE_ID;
                case FSFD_Type.FLOPPY_DISK:
                    return FLOPPY_DISK_ID;
                case FSFD_Type.REMOVABLE:
                    return REMOVABLE_DEVICE_ID;
                case FSFD_Type.FIXED:
                    return FIXED_DEVICE_ID;
                case FSFD_Type.WPD:
                    return WPD_DEVICE_ID;
                case FSFD_Type.MOUSE:
                    return MOUSE_DEVICE_ID;
                case FSFD_Type.KEYBOARD:
                    return KEYBOARD_DEVICE_ID;
                default:
                    return OTHER_DEVICE_ID;
            }
        }
	}

	/// <summary>
	/// Base for all report events. It carries the report's category, type, priority, session and
	/// reference IDs and foreign keys, and renders them as an ESMReport element or as parameters.
	/// </summary>
	public class DALTALIXReportEvent : DALTALIXEvent
	{
        public const string XML_ATTR_DATE = "date";
		public const string XML_ATTR_EPOCH = "epoch";
		public const string XML_ATTR_PRIORITY = "priority";

		public const string XML_ESM_REPORT_GROUP = "ESMReportGroup";
        public const string XML_FDE_REPORT_GROUP = "FDEReportGroup";

		public const string XML_ESM_REPORT_ELEM = "ESMReport";
		public const string XML_ATTR_REPORT_DATE = "ReportDate";
		public const string XML_ATTR_REPORT_TYPE = "ReportType";
		public const string XML_ATTR_REPORT_CAT = "ReportCategory";

        /// <summary>
        /// Foreign keys, never null. The constructor starts it as an empty read-only list, and the
        /// add methods replace the whole list rather than edit it, so a reader of FKList keeps a
        /// stable snapshot.
        /// </summary>
        private ReadOnlyCollection<TaggedString> m_fkList;
		public DALTALIXReportEvent(long eventType, eSensitivity sLevel, ReportCat cat, string reportType, int priority)
            : base(EventStyle.report, eventType, sLevel)
		{
			RCat = cat;
			ReportType = reportType;
			SessionID = string.Empty;
			LogoutSession = false;
			ReferenceID = string.Empty;
			Priority = priority;
			// LocationID starts with a fixed default, so XmlReport writes a LocationID attribute
			// unless a caller sets it to empty.
			LocationID = "A89C2C3A64EF4bb69795A56DA2830BD4";
			RootElement = XML_ESM_REPORT_ELEM;
            XmlNSType = "TCESMClientReport";
            SaveReportName = string.Empty;
            FKReferenceId = string.Empty;
            List<TaggedString> tempList = new List<TaggedString>();
            m_fkList = tempList.AsReadOnly();
		}

		public override string EventTypeName
		{
			get { return "ReportEvent"; }
		}

        public string FKReferenceId { get; set; }
        public ReadOnlyCollection<TaggedString> FKList { get { return m_fkList; } }

        /// <summary>
        /// Copies fkList into a fresh list before wrapping it read-only, so later changes to the
        /// caller's list do not reach this event. A null fkList makes AddRange throw
        /// ArgumentNullException after FKReferenceId has already been set to refId.
        /// </summary>
        public void AddForeignKeyList(string refId, IList<TaggedString> fkList)
        {
            FKReferenceId = refId;
            List<TaggedString> tempList = new List<TaggedString>();
            tempList.AddRange(fkList);
            m_fkList = tempList.AsReadOnly();
        }

        /// <summary>
        /// Lets ForeignKeys fill both the reference ID and the key list. addEffectivePol is passed
        /// through unchanged, and the returned list replaces any earlier one.
        /// </summary>
        public void AddCommonForeignKeys(string caller, bool addEffectivePol=true)
        {
            string refId;
            ForeignKeys.AddCommonKeysToList(caller, out refId, out m_fkList, addEffectivePol);
            FKReferenceId = refId;
        }

		public string SessionID { get; set; }

		public bool LogoutSession { get; set; }

		public ReportCat RCat { get; set; }
		public string ReportType { get; set; }
		public string ReferenceID { get; set; }
		public string LocationID { get; set; }
		public string Initiator { get; set; }
		public int Priority { get; set; }

		public string RootElement { get; set; }
		public string XmlNSType { get; set; }
        public string SaveReportName { get; set; }

		/// <summary>
		/// Chooses the stored-file prefix from the report's channel and priority. An audit-channel
		/// report gives "Aud" at priority 0 and "AAud" otherwise; any other channel gives "Rpt" at
		/// priority 0 and "Alt" otherwise. For example, priority 2 on a non-audit channel gives
		/// "Alt".
		/// </summary>
		public string FilePrefix
		{
			get
			{
                ReportMap rm = ReportMap.FindWithDefault(ReportType);
				if (rm.rChannel == ReportChannel.audit)
				{
					if (Priority == ReportEvents.REPORT_PRIORITY)
						return ReportEvents.AUDIT_PREFIX;
					return ReportEvents.AUDIT_ALERT_PREFIX;
				}

				if (Priority == ReportEvents.REPORT_PRIORITY)
					return ReportEvents.REPORT_PREFIX;
				return ReportEvents.ALERT_PREFIX;
			}
		}

		protected override string ToString(eSensitivity level)
		{
			return string.Format("{0}, type: {1}, priority: {2}, referenceID: {3}, SessionID: {4}",
                base.ToString(level), ReportType, Priority, ReferenceID, SessionID);
		}

        /// <summary>
        /// Appends one ESMReport element in the reporting namespace under parent and returns it.
        /// Required attributes are always written; ReferenceID, LocationID, Initiator and
        /// SaveReport are written only when non-empty; the ForeignKeys block is written only when
        /// FKList has entries. kmk and includeClearPayload are not read here but are passed on to
        /// overrides such as ReportXmlEvent, which call this first and then add to the returned
        /// node.
        /// </summary>
        public virtual XmlNode XmlReport(XmlNode parent, long sequence, string kmk, bool includeClearPayload)
        {
            XmlNode esmReport;

            // Create the base report XML node
            esmReport = XmlHelper.AddElement(RootElement, null, parent, "http://www.xsd.example/XSD/DALTALIX/Reporting");
            XmlHelper.AddAttributeAsDate(XML_ATTR_REPORT_DATE, this.datetime, esmReport);
            // Writes xsi:type in the XML Schema instance namespace with XmlNSType, which the
            // constructor sets to TCESMClientReport.
            XmlHelper.AddAttribute<string>("http://www.w3.org/2001/XMLSchema-instance","type", XmlNSType, esmReport);
            XmlHelper.AddAttribute<string>("SessionID", SessionID, esmReport);
            XmlHelper.AddAttributeAsBool("DefaultSession", LogoutSession, esmReport);
            XmlHelper.AddAttribute<string>(XML_ATTR_REPORT_TYPE, ReportType, esmReport);
            XmlHelper.AddAttributeAsTag(ReportEvents.ReportCatXmlTagList, XML_ATTR_REPORT_CAT,(int)RCat, esmReport);
            XmlHelper.AddAttributeAsLong("Sequence", sequence, esmReport);
            if (!String.IsNullOrEmpty(ReferenceID))
                XmlHelper.AddAttribute<string>("ReferenceID", ReferenceID, esmReport);
            if (!String.IsNullOrEmpty(LocationID))
                XmlHelper.AddAttribute<string>("LocationID", LocationID, esmReport);
            if (!String.IsNullOrEmpty(Initiator))
                XmlHelper.AddAttribute<string>("Initiator", Initiator, esmReport);
            // ZoneID and DeviceID come from global service settings and are written even when
            // empty, unlike in ToParameters, which skips empty values.
            XmlHelper.AddAttribute<string>("ZoneID", Service.Settings.ZoneId, esmReport);
            XmlHelper.AddAttribute<string>("DeviceID", Service.Settings.DeviceId, esmReport);
            if (!String.IsNullOrEmpty(SaveReportName))
                XmlHelper.AddAttribute<string>("SaveReport", SaveReportName, esmReport);

            IList<TaggedString> fkList = FKList;
            if (fkList.Count > 0)
            {
                XmlNode fkNode = XmlHelper.AddElement("ForeignKeys",string.Empty,esmReport,"http://www.xsd.example/XSD/DALTALIX/Reporting");
                // If keys are present but the reference ID is empty, an assertion is raised and a
                // new GUID in "N" form (32 hex digits, no hyphens) is used, so the ForeignKeys
                // element still carries a ReferenceID.
                if (String.IsNullOrEmpty(FKReferenceId))
                {
                    Service.Assert(false, LogCat.reporting, "FKReferenceID is empty");
                    XmlHelper.AddAttribute<string>("ReferenceID", Guid.NewGuid().ToString("N"), fkNode);
                }
                else
                {
                    XmlHelper.AddAttribute<string>("ReferenceID", FKReferenceId, fkNode);
                }
                // Each key becomes an Fk child, with the tag as its ID and the string value as its
                // Value.
                foreach (TaggedString tString in fkList)
                {
                    XmlNode fkItem = XmlHelper.AddElement("Fk",string.Empty,fkNode,"http://www.xsd.example/XSD/DALTALIX/Reporting");
                    XmlHelper.AddAttribute<string>("ID", tString.Tag, fkItem);
                    XmlHelper.AddAttribute<string>("Value", tString.Value, fkItem);
                }
            }
            return esmReport;
        }

        /// <summary>
        /// Builds a new report document whose ESMReportGroup root carries Source and the client
        /// version, then appends this event's report through the virtual XmlReport, so a subclass's
        /// payload is included. The document, its root and the report node are all handed back.
        /// </summary>
        public virtual void XmlReportDoc(long sequence, string kmk, bool includeClearPayload, out XmlDocument doc, out XmlNode root, out XmlNode report)
        {
            // Create the base report XML node
            XmlHelper.CreateReportDocument(XML_ESM_REPORT_GROUP, out doc, out root);
            XmlHelper.AddAttribute<string>("Source","ZESM",root);
            XmlHelper.AddAttribute<string>("Version", Service.Settings.ClientVersion,root);
            report = XmlReport(root, sequence, kmk, includeClearPayload);
        }

		/// <summary>
		/// Adds the report fields as name/value pairs after the base event's own. ReportDate is
		/// serialized in UTC and DefaultSession as an XML boolean. ReferenceID, ZoneID and DeviceID
		/// are skipped when empty, while LocationID and Initiator are always added, even when empty
		/// or null.
		/// </summary>
		public override void ToParameters(NoThrowDictionary<string, string> parmList)
		{
			base.ToParameters(parmList);
			parmList.Add(XML_ATTR_REPORT_DATE, XmlConvert.ToString(this.datetime, XmlDateTimeSerializationMode.Utc));
			parmList.Add("SessionID",SessionID);
			parmList.Add("DefaultSession",XmlConvert.ToString(LogoutSession));
			parmList.Add(XML_ATTR_REPORT_CAT,TagList.Find(ReportEvents.ReportCatXmlTagList,(int)RCat));
			parmList.Add(XML_ATTR_REPORT_TYPE, this.ReportType);
			if (!String.IsNullOrEmpty(this.ReferenceID))
				parmList.Add("ReferenceID", this.ReferenceID);
            parmList.Add("LocationID", this.LocationID);
            parmList.Add("Initiator", Initiator);
			if (!String.IsNullOrEmpty(Service.Settings.ZoneId))
				parmList.Add("ZoneID", Service.Settings.ZoneId);
			if (!String.IsNullOrEmpty(Service.Settings.DeviceId))
				parmList.Add("DeviceID", Service.Settings.DeviceId);
		}

        public static void PostReport(IEventProducer producer, ReportCat cat, string reportType,
            long eventType, string fkRefId, IList<TaggedString> fkList, string xml)
        {
            ReportXmlEvent reportEvent = new ReportXmlEvent(cat, reportType, eSensitivity.obfuscate, xml, eventType);
            if (eventType == ReportEvents.MultiValuedReportEvent)
                reportEvent.RootElement = ReportEvents.MV_LIST_NODE;
            reportEvent.AddForeignKeyList(fkRefId, fkList);
            Service.Report.PostEvent(producer, reportEvent);
        }

        /// <summary>
        /// Reads an encrypted report file from the store and posts its contents. The file is
        /// deleted after the attempt whether the read failed, returned nothing or was posted, so a
        /// failed read is logged once and the file cannot be retried. The return value is the read
        /// result, which is 0 even when the file was empty and nothing was posted.
        /// </summary>
        public static int PostStoredReport(IEventProducer producer, EncStore store, ReportCat cat, string reportType,
            long eventType, string fkRefId, List<TaggedString> fkList, string file)
        {
            string storedReport;
            int result = store.ReadEncryptedFile(file, out storedReport);
            if (result != 0)
            {
                Service.Log.Write(LogSeverity.error, producer,
                    "PostStoredReport: Unable to post report, file {0} failed read, 0x{1:x}", file, result);
            }
            else if (String.IsNullOrEmpty(storedReport))
            {
                Service.Log.Write(LogSeverity.error, producer,
                    "PostStoredReport: Unable to post report, file {0} is empty", file);
            }
            else
            {
                PostReport(producer, cat, reportType, eventType, fkRefId, fkList, storedReport);
                Service.Log.Write(LogSeverity.@event, producer,
                    "PostStoredReport: file {0} was posted", file);
            }
            store.DeleteEncyrptedFile(file);
            return result;
        }
        /// <summary>
        /// Reads the foreign keys from fkFile first, and only on success reads and posts the report
        /// file. If the key read fails, its code is returned and the report file is neither read
        /// nor deleted.
        /// </summary>
        public static int PostStoredReport(IEventProducer producer, EncStore store, ReportCat cat, string reportType,
            long eventType, string file, string fkFile)
        {
            List<TaggedString> fkList;
            string refId;
            int result = ForeignKeys.ReadKeysFromStore(store, producer, fkFile, out refId, out fkList);
            if (result == 0)
                result = PostStoredReport(producer, store, cat, reportType, eventType, refId, fkList, file);
            return result;
        }
	}

	/// <summary>
	/// A report event whose body is an XML string. Its priority is fixed at 0, so FilePrefix gives
	/// "Rpt" or "Aud".
	/// </summary>
	public class ReportXmlEvent : DALTALIXReportEvent
	{
		private string m_xml;

		public ReportXmlEvent(ReportCat rCat, string reportType, eSensitivity sLevel=eSensitivity.obfuscate, string xml=null,long reportEvent=ReportEvents.ReportEvent)
			: base(reportEvent, sLevel, rCat, reportType, 0)
		{
			m_xml = xml;
		}

        public override string EventTypeName
        {
            get { return "ReportXmlEvent"; }
        }

		public const string XML_PAYLOAD = "Payload";
		public const string XML_DATA = "Data";
		public const string XML_ATTR_ENCODING = "Encoding";

		public string xml
		{
			get { return m_xml; }
			set { m_xml = value; }
		}

		/// <summary>
		/// The body is included only when ShowLevel accepts the level; otherwise only the base
		/// fields are shown.
		/// </summary>
		protected override string ToString(eSensitivity level)
		{
			if (ShowLevel(level))
				return String.Format("{0}, xml: {1}", base.ToString(level), xml);
			return base.ToString(level);
		}

		/// <summary>
		/// Adds the body to the base report element; a null or empty body adds nothing. Otherwise a
		/// clear Payload may be written first and an encrypted Payload is always written, so a
		/// report can carry two Payload elements told apart by their Encoding attribute.
		/// </summary>
		public override XmlNode XmlReport(XmlNode parent, long sequence, string kmk, bool includeClearPayload)
		{
            XmlNode esmReport = base.XmlReport(parent, sequence, kmk, includeClearPayload);
			if (!String.IsNullOrEmpty(xml))
            {
                XmlNode dataEle;
                // The clear copy, with Encoding "Clear" and the body as element text, is written
                // when Build.IsDebug or Build.IsRelease returns true, or when the caller passes
                // includeClearPayload.
                if ((Build.IsDebug() || Build.IsRelease()) || includeClearPayload)
                {
                    dataEle = XmlHelper.AddElement(XML_PAYLOAD, null, esmReport, "http://www.xsd.example/XSD/DALTALIX/Reporting");
                    XmlHelper.AddAttribute<string>(XML_ATTR_ENCODING, "Clear", dataEle);
                    XmlHelper.AddElement(XML_DATA, this.xml, dataEle, "http://www.xsd.example/XSD/DALTALIX/Reporting");
                }
				// The body is encrypted as UTF-8 bytes. With no kmk, Secure.PublicKey() is used
				// and the payload is labelled "Legacy"; otherwise kmk is used and it is labelled
				// "DALTALIX-AES", so the label tells a reader which key path applies.
				byte[] bytes = new UTF8Encoding().GetBytes(this.xml);
				byte[] buffer;
                string encoding;
                if (String.IsNullOrEmpty(kmk))
                {
                    Secure.BufferEncryptionB(Secure.PublicKey(), bytes, out buffer);
                    encoding = "Legacy";
                }
                else
                {
                    Secure.BufferEncryptionB(kmk, bytes, out buffer);
                    encoding = "DALTALIX-AES";
                }
				// The encrypted bytes are base64-encoded so they can be stored as element text.
				string payload = Helper.base64Encode(buffer);
                dataEle = XmlHelper.AddElement(XML_PAYLOAD, null, esmReport, "http://www.xsd.example/XSD/DALTALIX/Reporting");
				XmlHelper.AddAttribute<string>(XML_ATTR_ENCODING, encoding, dataEle);
				XmlHelper.AddElement(XML_DATA, payload, dataEle, "http://www.xsd.example/XSD/DALTALIX/Reporting");
			}
			return esmReport;
		}

		/// <summary>
		/// The body goes into the parameters unencrypted, under the "Payload" key.
		/// </summary>
		public override void ToParameters(NoThrowDictionary<string, string> parmList)
		{
			base.ToParameters(parmList);
			parmList.Add(XML_PAYLOAD, m_xml);
		}
	}
}
