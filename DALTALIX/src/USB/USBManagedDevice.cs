/*
 * Keeps one USB device's identity, access decision and seen times, and logs every change to them
 * as old/new pairs in two lists: one for stored settings and one for reports. Property setters
 * feed both lists through AddChange, so SetupBase, Update and FromXml all leave entries behind;
 * callers read ChangeList or ReportList and reset them with the Clear methods. Matched tests the
 * device against one USBControl rule, and the Matched* properties record which path decided its
 * access. ToXml and FromXml round-trip the stored form, while ReportXml writes a separate report
 * form with different element names and live network-adapter details.
 */
namespace DALTALIX.USB
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Xml;

    using DALTALIX.Log;
    using DALTALIX.Network;
    using DALTALIX.Utils;

    /// <summary>
    /// Record for one USB device tied to one configuration number by SetupBase. Cloning goes
    /// through the copy constructor, which deep-copies the string, interface and change lists but
    /// shares the matched USBControl objects with the source.
    /// </summary>
    [DebuggerDisplay("{osDeviceID} {VendorID} {ProductID} {osDescription}")]
    internal class USBManagedDevice : IUSBStoredDevice, ICloneable
    {
        /// <summary>
        /// Fields are assigned directly instead of through the tracked setters, so a new record
        /// starts with empty change and report lists. Access does go through its setter, but
        /// m_access already starts at Inherit, so the setter sees no difference and neither asserts
        /// nor logs.
        /// </summary>
        public USBManagedDevice()
        {
            this.FailedToDisable = false;
            this.Active = false;
            // Zero means not connected; only the Connected setter changes it afterwards.
            this.m_connected = 0;
            this.Access = USBAccess.Inherit;
            // LastSeen is copied from FirstSeen so a new record shows no gap between the two
            // timestamps.
            this.m_FirstSeenDate = DateTime.Now;
            this.m_LastSeenDate = this.FirstSeen;
            this.m_reportEpoch = string.Empty;
            this.m_reportTime = DateTime.MinValue;
            this.ReportId = string.Empty;
            // These constructor values replace the Int32.MaxValue field initializers, which run
            // first.
            this.m_USBVersion = 0;
            this.m_usbConfiguration = -1;
            this.m_Manufacturer = new List<LangString>();
            this.m_Product = new List<LangString>();
            this.m_SerialNumber = new List<LangString>();
            this.m_VendorID = -1;
            this.m_ProductID = -1;
            this.m_ProductVersion = -1;
            this.m_osDescription = string.Empty;
            this.m_osDeviceClass = Guid.Empty;
            this.m_osDeviceID = string.Empty;
            this.m_osDeviceParentID = string.Empty;
            this.m_AssociationList = new List<string>();
            this.m_NetworkCardList = new List<string>();
            this.m_InterfaceList = new List<USBInterface>();
            this.m_busAccess = false;
            this.m_matchControl = null;
            this.m_matchSecondaryControls = new List<USBControl>();
            this.m_defaultAccess = false;
            this.m_changeList = new List<ParmString>();
            this.m_reportList = new List<ParmString>();
         }

        /// <summary>
        /// Set when access was decided by the bus rule; ReportMatch checks it before MatchedDefault
        /// and MatchedControl.
        /// </summary>
        bool m_busAccess;
        /// <summary>
        /// These three start empty; FromXml fills a missing attribute with "&lt;unknown&gt;", which
        /// ToXml then leaves out.
        /// </summary>
        private string mCompatibleIDs = "";
        /// <summary>
        /// Set when access came from the default rule; ReportMatch checks it second.
        /// </summary>
        private bool m_defaultAccess;
        private string mHardwareIDs = "";
        private string mPDOName = "";
        /// <summary>
        /// Changed only through Connected, where any new value also moves LastSeen to now.
        /// </summary>
        private int m_connected;
        private string m_osDescription;
        private string m_osDeviceID;
        private string m_osDeviceParentID;
        private USBAccess m_access = USBAccess.Inherit;
        /// <summary>
        /// Stored-settings change log; it has no initializer, so it stays null until a constructor
        /// assigns it, and AddChange skips it while null.
        /// </summary>
        private List<ParmString> m_changeList;
        /// <summary>
        /// Rule that decided access; it is logged only to the report list and ToXml never writes
        /// it.
        /// </summary>
        private USBControl m_matchControl;
        /// <summary>
        /// Extra matching rules; not change-tracked and not written by ToXml or ReportXml.
        /// </summary>
        private List<USBControl> m_matchSecondaryControls = new List<USBControl>();

        /// <summary>
        /// Backing field for ReportBootId; ToXml writes ReportDate and ReportBootId only when this
        /// is non-empty.
        /// </summary>
        private string m_reportEpoch = String.Empty;

        private DateTime m_reportTime = DateTime.MinValue;

        /// <summary>
        /// Report change log; like m_changeList it is null until a constructor assigns it.
        /// </summary>
        private List<ParmString> m_reportList;

        /// <summary>
        /// Entries are compared case-insensitively by UpdateAssociationList and resolved to
        /// friendly names when written.
        /// </summary>
        private List<string> m_AssociationList = new List<string>();

        private DateTime m_FirstSeenDate = DateTime.MinValue;

        private List<LangString> m_Manufacturer = new List<LangString>();

        private List<LangString> m_Product = new List<LangString>();

        private List<LangString> m_SerialNumber = new List<LangString>();

        private List<string> m_NetworkCardList = new List<string>();

        /// <summary>
        /// Moved by the LastSeen setter and by any change of Connected.
        /// </summary>
        private DateTime m_LastSeenDate = DateTime.MinValue;

        private Guid m_osDeviceClass = Guid.Empty;

        private List<USBInterface> m_InterfaceList = new List<USBInterface>();

        /// <summary>
        /// ToXml omits idVendor, idProduct, bcdDevice and usbVersion while they hold
        /// Int32.MaxValue, and FromXml uses that same value for a missing attribute.
        /// </summary>
        private int m_VendorID = Int32.MaxValue;

        private int m_ProductID = Int32.MaxValue;

        private int m_ProductVersion = Int32.MaxValue;

        private int m_USBVersion = Int32.MaxValue;


        /// <summary>
        /// Unlike the other numbers, ToXml always writes this one and FromXml defaults it to 0.
        /// </summary>
        private int m_usbConfiguration = Int32.MaxValue;

        /// <summary>
        /// Copies every field so later edits to one record do not show in the other. The
        /// LangString, USBInterface and ParmString lists get new lists of cloned elements, and the
        /// string lists get new lists holding the same strings. The matched rule and the secondary
        /// rules stay shared objects.
        /// </summary>
        public USBManagedDevice(USBManagedDevice source)
        {
            this.FailedToDisable = source.FailedToDisable;
            this.Active = source.Active;
            this.m_connected = source.m_connected;
            // Both log lists are still null at this point, so the Access entry the setter makes is
            // dropped; the logs are rebuilt from the source's entries further down. A source
            // access of Ask or Inherit still reaches the setter's assertion check when it differs
            // from Inherit.
            this.Access = source.Access;

            // Seen times are copied straight into the fields, so no LastSeenDate or FirstSeen
            // entries are made.
            this.m_FirstSeenDate = source.m_FirstSeenDate;
            this.m_LastSeenDate = source.m_LastSeenDate;
            this.m_reportEpoch = source.m_reportEpoch;
            this.m_reportTime = source.m_reportTime;
            this.ReportId = source.ReportId;
           
            this.m_USBVersion = source.m_USBVersion;
            this.m_usbConfiguration = source.m_usbConfiguration;

            this.m_Manufacturer = new List<LangString>();
            foreach (LangString ls in source.m_Manufacturer)
            {
                this.m_Manufacturer.Add((LangString)ls.Clone());
            }

            this.m_Product = new List<LangString>();
            foreach (LangString ls in source.m_Product)
            {
                this.m_Product.Add((LangString)ls.Clone());
            }

            this.m_SerialNumber = new List<LangString>();
            foreach (LangString ls in source.m_SerialNumber)
            {
                this.m_SerialNumber.Add((LangString)ls.Clone());
            }

            this.m_VendorID = source.m_VendorID;
            this.m_ProductID = source.m_ProductID;
            this.m_ProductVersion = source.m_ProductVersion;
            this.m_osDescription = source.m_osDescription;
            this.m_osDeviceClass = source.m_osDeviceClass;
            this.m_osDeviceID = source.m_osDeviceID;
            this.m_osDeviceParentID = source.m_osDeviceParentID;
            this.mCompatibleIDs = source.mCompatibleIDs;
            this.mHardwareIDs = source.mHardwareIDs;
            this.mPDOName = source.mPDOName;
            this.m_AssociationList = new List<string>();
            this.m_AssociationList.AddRange(source.m_AssociationList);
            this.m_NetworkCardList = new List<string>();
            this.m_NetworkCardList.AddRange(source.m_NetworkCardList);
            this.m_InterfaceList = new List<USBInterface>();
            foreach (USBInterface ui in source.m_InterfaceList)
            {
                this.m_InterfaceList.Add((USBInterface)ui.Clone());
            }

            this.m_busAccess = source.m_busAccess;
            // Same USBControl instance as the source, not a copy.
            this.m_matchControl = source.m_matchControl;
            // A new list, but the USBControl entries in it are the source's objects.
            this.m_matchSecondaryControls = new List<USBControl>(source.m_matchSecondaryControls);
            this.m_defaultAccess = source.m_defaultAccess;

            // Each logged change is cloned, so clearing or editing one record's log does not touch
            // the other's.
            this.m_changeList = new List<ParmString>();
            foreach (ParmString pms in source.m_changeList)
            {
                this.m_changeList.Add((ParmString)pms.Clone());
            }

            this.m_reportList = new List<ParmString>();
            foreach (ParmString pms in source.m_reportList)
            {
                this.m_reportList.Add((ParmString)pms.Clone());
            }
         }

        /// <summary>
        /// ICloneable entry point; the result is a new record built by the copy constructor.
        /// </summary>
        public object Clone()
        {
            return new USBManagedDevice(this);
        }

        /// <summary>
        /// Indicates that the device responded changed since the list was cleared.
        /// </summary>
        public bool Changed { get { return m_changeList != null  &&  m_changeList.Count > 0; } }

        /// <summary>
        /// Adds one ParmString to the stored log, the report log, or both. When both flags are set
        /// the same instance goes into both lists. The null checks matter while the copy
        /// constructor runs, before the lists exist.
        /// </summary>
        private void AddChange(ParmString ps,  bool store, bool report)
        {
            if (store && m_changeList != null)
            { m_changeList.Add(ps); }

            if (report && m_reportList != null)
            { m_reportList.Add(ps); }
        }
        
        /// <summary>
        /// Swaps in a new list instead of emptying the old one, so a list taken earlier from
        /// ChangeList keeps its entries and gets no later appends.
        /// </summary>
        public void ClearChangeList()
        {
            m_changeList = new List<ParmString>();
        }

        /// <summary>
        /// Returns the live list, so the caller sees later appends until ClearChangeList replaces
        /// it.
        /// </summary>
        public List<ParmString> ChangeList
        {
            get { return m_changeList; }
        }

        /// <summary>
        /// Indicates that the device responded changed since the list was cleared.
        /// </summary>
        public bool Report { get { return m_reportList != null && m_reportList.Count > 0; } }

        /// <summary>
        /// Same swap as ClearChangeList: a list taken earlier from ReportList keeps its entries.
        /// </summary>
        public void ClearReportList()
        {
            m_reportList = new List<ParmString>();
        }

        /// <summary>
        /// Live report log, replaced rather than emptied by ClearReportList.
        /// </summary>
        public List<ParmString> ReportList
        {
            get { return m_reportList; }
        }


        /// <summary>
        /// Only copied by the copy constructor here; not logged and not written to XML.
        /// </summary>
        public bool FailedToDisable { get; set; }

        /// <summary>
        /// Not logged; SetupBase sets it from whether the device's current configuration equals the
        /// given one, and Update copies it from the incoming device.
        /// </summary>
        public bool Active { get; set; }

        /// <summary>
        /// Logs the old and new access names, looked up in CONST.USBAccessList, to both logs before
        /// storing the value. Inherit and Ask trigger an assertion through Service.Assert but are
        /// still logged and applied. The whole check runs only when the value differs, so assigning
        /// the current value neither asserts nor logs.
        /// </summary>
        public USBAccess Access
        {
            get { return m_access; }
            set
            {
                if(m_access != value)
                {
                    if(value == USBAccess.Inherit || value == USBAccess.Ask)
                    { Service.Assert(false, LogCat.USB, "USB Managed Device access set to {0}", value);}
                    AddChange(
                        new ParmString("Access", 
                            TagList.Find(CONST.USBAccessList, (int)m_access), 
                            TagList.Find(CONST.USBAccessList, (int)value)),
                        true, true);
                    m_access = value; 
                }
            }
        }

        /// <summary>
        /// Computed from Access through CONST.Allowed on every read; nothing is cached.
        /// </summary>
        public bool Allowed {get { return CONST.Allowed(Access); } }

        /// <summary>
        /// A new value moves LastSeen to now, which adds a LastSeenDate entry to the stored log.
        /// Assigning the current value leaves both fields alone.
        /// </summary>
        public int Connected
        {
            get
            {
                return m_connected;
            }
            set
            {
                if(m_connected != value)
                {
                    LastSeen = DateTime.Now;
                    m_connected = value;
                }
            }
        }

        /// <summary>
        /// Not change-tracked. SetupBase always assigns a new GUID in "N" form (32 hex digits, no
        /// hyphens), and FromXml does the same when the stored attribute is missing.
        /// </summary>
        public string ReportId { get; set; }

        /// <summary>
        /// Logged to both lists when the value differs.
        /// </summary>
        public DateTime FirstSeen
        {
            get
            {
                return m_FirstSeenDate;
            }
            set
            {
                if (m_FirstSeenDate != value)
                {
                    AddChange(
                        new ParmString("FirstSeen",
                            m_FirstSeenDate,
                            value),
                        true, true);
                    m_FirstSeenDate = value;
                }
            }
        }

        /// <summary>
        /// Logged to the stored log only, so a device that is just seen again makes Changed true
        /// while Report stays false.
        /// </summary>
        public DateTime LastSeen
        {
            get
            {
                return m_LastSeenDate;
            }
            set
            {
                if (m_LastSeenDate != value)
                {
                    AddChange(
                        new ParmString("LastSeenDate",
                            m_LastSeenDate,
                            value),
                        true, false);
                    m_LastSeenDate = value;
                }
            }
        }

        /// <summary>
        /// The setter swaps the list without logging; Update instead goes through
        /// UpdateAssociationList on the field, which does log.
        /// </summary>
        public List<string> AssociationList { get { return m_AssociationList; } set { m_AssociationList = value; } }
        /// <summary>
        /// No setter; UpdateNetworkCardList replaces the field through a ref parameter.
        /// </summary>
        public List<string> NetworkCardList { get { return m_NetworkCardList; } }

        /// <summary>
        /// Read-only property; UpdateInterfaceList replaces the field through a ref parameter and
        /// InterfacesFromXml appends to it.
        /// </summary>
        public List<USBInterface> InterfaceList { get { return m_InterfaceList; } }
        
        /// <summary>
        /// Unlike the numeric and string setters, these three have no equality test, so every
        /// assignment logs an entry in both lists even when the contents match. Update avoids this
        /// by calling UpdateLangList on the field directly.
        /// </summary>
        public List<LangString> Manufacturer 
        { 
            get { return m_Manufacturer; } 
            set 
            {  
                AddChange(
                    new ParmString("Set Manufacturer", 
                        m_Manufacturer, 
                        value), 
                    true, true);
                m_Manufacturer = value; 
            }
        }

        /// <summary>
        /// Same unconditional logging as Manufacturer.
        /// </summary>
        public List<LangString> Product 
        {
            get { return m_Product; } 
            set 
            { 
                AddChange(
                    new ParmString("Set Product", 
                        m_Product,
                        value),
                    true, true);
                m_Product = value; 
            } 
        }

        /// <summary>
        /// Same unconditional logging as Manufacturer; Matched compares control serial numbers
        /// against every string in this list.
        /// </summary>
        public List<LangString> SerialNumber
        {
            get { return m_SerialNumber; } 
            set 
            { 
                AddChange(
                    new ParmString("Set SerialNumber",
                        m_SerialNumber,
                        value),
                    true, true);
                m_SerialNumber = value; 
            } 
        }

        /// <summary>
        /// The numeric setters below all follow one pattern: log old and new values in both lists
        /// only when the value differs. For example, assigning 0x0781 twice gives one entry.
        /// </summary>
        public int VendorID
        {
            get
            {
                return m_VendorID;
            }
            set
            {
                if (m_VendorID != value)
                {
                    AddChange(
                        new ParmString("VendorID",
                            m_VendorID,
                            value),
                        true, true);
                    m_VendorID = value;
                }
            }
        }

        public int ProductID
        {
            get
            {
                return m_ProductID;
            }
            set
            {
                if (m_ProductID != value)
                {
                    AddChange(
                        new ParmString("ProductID",
                            m_ProductID,
                            value),
                        true, true);
                    m_ProductID = value;
                }
            }
        }

        public int ProductVersion
        {
            get
            {
                return m_ProductVersion;
            }
            set
            {
                if (m_ProductVersion != value)
                {
                    AddChange(
                        new ParmString("ProductVersion",
                            m_ProductVersion,
                            value),
                        true, true);
                    m_ProductVersion = value;
                }
            }
        }

        /// <summary>
        /// Logged under the name "usbVersion".
        /// </summary>
        public int USBVersion
        {
            get
            {
                return m_USBVersion;
            }
            set
            {
                if (m_USBVersion != value)
                {
                    AddChange(
                        new ParmString("usbVersion",
                            m_USBVersion,
                            value),
                        true, true);
                    m_USBVersion = value;
                }
            }
        }

        /// <summary>
        /// Logged under the name "usbConfiguration".
        /// </summary>
        public int usbConfiguration
        {
            get
            {
                return m_usbConfiguration;
            }
            set
            {
                if (m_usbConfiguration != value)
                {
                    AddChange(
                        new ParmString("usbConfiguration",
                            m_usbConfiguration,
                            value),
                        true, true);
                    m_usbConfiguration = value;
                }
            }
        }

        /// <summary>
        /// Null and empty count as the same value: the comparison runs only if at least one side is
        /// non-empty. So null to "" or "" to null logs nothing and keeps the old value, while "" to
        /// "Disk" logs and stores "Disk". osDeviceID and osDeviceParentID follow the same rule.
        /// </summary>
        public string osDescription
        {
            get
            {
                return this.m_osDescription;
            }
            set
            {
                bool bChanged = false;

                if (!String.IsNullOrEmpty(m_osDescription) || !string.IsNullOrEmpty(value))
                {
                    if (m_osDescription != value)
                    {
                        bChanged = true;
                    }
                }

                if(bChanged)
                {
                    AddChange(
                        new ParmString("osDescription",
                            m_osDescription,
                            value),
                        true, true);
                    m_osDescription = value;
                }
            }
        }

        /// <summary>
        /// Same null-and-empty rule as osDescription.
        /// </summary>
        public string osDeviceID
        {
            get
            {
                return m_osDeviceID;
            }
            set
            {
                bool bChanged = false;

                if (!String.IsNullOrEmpty(m_osDeviceID) || !string.IsNullOrEmpty(value))
                {
                    if (m_osDeviceID != value)
                    {
                        bChanged = true;
                    }
                }

                if (bChanged)
                {
                    AddChange(
                        new ParmString("osDeviceID",
                            m_osDeviceID,
                            value),
                        true, true);
                    m_osDeviceID = value;
                }
            }
        }

        /// <summary>
        /// Same null-and-empty rule as osDescription.
        /// </summary>
        public string osDeviceParentID
        {
            get
            {
                return this.m_osDeviceParentID;
            }
            set
            {
                bool bChanged = false;

                if (!String.IsNullOrEmpty(m_osDeviceParentID) || !string.IsNullOrEmpty(value))
                {
                    if (m_osDeviceParentID != value)
                    {
                        bChanged = true;
                    }
                }

                if (bChanged)
                {
                    AddChange(
                        new ParmString("osDeviceParentID",
                            m_osDeviceParentID,
                            value),
                        true, true);
                    m_osDeviceParentID = value;
                }
            }
        }

        /// <summary>
        /// Guid values are compared by value; the old value is read through the getter, which
        /// returns the same field.
        /// </summary>
        public Guid osDeviceClass
        {
            get
            {
                return m_osDeviceClass;
            }
            set
            {
                if (m_osDeviceClass != value)
                {
                    AddChange(
                        new ParmString("osDeviceClass",
                            osDeviceClass,
                            value),
                        true, true);
                    m_osDeviceClass = value;
                }
            }
        }

        /// <summary>
        /// Logged to the stored log only, like LastSeen.
        /// </summary>
        public DateTime ReportTime
        {
            get
            {
                return m_reportTime;
            }
            set
            {
                if (m_reportTime != value)
                {
                    AddChange(
                        new ParmString("ReportTime",
                            m_reportTime,
                            value),
                        true, false);
                    m_reportTime = value;
                }
            }
        }

        /// <summary>
        /// Stored in m_reportEpoch and logged to the stored log only. ToXml writes ReportDate only
        /// when this is non-empty.
        /// </summary>
        public String ReportBootId
        {
            get
            {
                return m_reportEpoch;
            }
            set
            {
                if (m_reportEpoch != value)
                {
                    AddChange(
                        new ParmString("ReportBootId",
                            m_reportEpoch,
                            value),
                        true, false);
                    m_reportEpoch = value;
                }
            }
        }

        /// <summary>
        /// Tests this device against one rule. Each rule field left at its unset value
        /// (int.MaxValue, null or empty string, Guid.Empty) is skipped, and every field that is set
        /// must agree, so a rule with nothing set matches every device. The first failed check
        /// jumps to end, so the result is logged exactly once. Example: a rule with only VendorID
        /// 0x0781 set matches any device whose VendorID is 0x0781. Only the boolean is returned;
        /// MatchedControl is not set here.
        /// </summary>
        public bool Matched(USBControl control)
        {
            bool bMatched = false;

            // check if control is null
            if (control == null)
            { return false; }
            
            // check usb version
            if (control.USBVersion != int.MaxValue)
            {
                Service.Log.Write(LogSeverity.Verbose, LogCat.USB, "Comparing USBControl.USBVersion: '{0}' to device.USBVersion: '{1}'", control.USBVersion, USBVersion);
                if (control.USBVersion != USBVersion)
                { goto end; }
            }

            // check vendor id
            if (control.VendorID != int.MaxValue)
            {
                Service.Log.Write(LogSeverity.Verbose, LogCat.USB, "Comparing USBControl.VendorID: '{0}' to device.VendorID: '{1}'", control.VendorID, VendorID);
                if (control.VendorID != VendorID)
                { goto end; }
            }

            // check product id
            if (control.ProductID != int.MaxValue)
            {
                Service.Log.Write(LogSeverity.Verbose, LogCat.USB, "Comparing USBControl.ProductID: '{0}' to device.ProductID: '{1}'", control.ProductID, ProductID);
                if (control.ProductID != ProductID)
                { goto end; }
            }

            // check product version
            if (control.bcdDevice != int.MaxValue)
            {
                Service.Log.Write(LogSeverity.Verbose, LogCat.USB, "Comparing USBControl.ProductVersion: '{0}' to device.ProductVersion: '{1}'", control.bcdDevice, ProductVersion);
                if (control.bcdDevice != ProductVersion)
                { goto end; }
            }

            // check configuration
            if (control.usbConfiguration != int.MaxValue)
            {
                Service.Log.Write(LogSeverity.Verbose, LogCat.USB, "Comparing USBControl.usbConfiguration: '{0}' to device.usbConfiguration: '{1}'", control.usbConfiguration, usbConfiguration);
                if (control.usbConfiguration != usbConfiguration)
                { goto end; }
            }

            // check serial number  
            if (!String.IsNullOrEmpty(control.SerialNumber))
            {
                bool matched = false;

                string compare = control.SerialNumber.Trim();

                foreach (LangString ls in this.SerialNumber)
                {
                    string deviceSerialNumber = ls.langString.Trim();
                    Service.Log.Write(LogSeverity.Verbose, LogCat.USB, "Comparing USBControl.SerialNumber: '{0}' to device.SerialNumber: '{1}'", compare, deviceSerialNumber);
                    if (String.Compare(compare, deviceSerialNumber, StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        matched = true;
                        break;
                    }
                }

                if (matched == false)
                    goto end;
            }

            // check manufacturer
            if (!String.IsNullOrEmpty(control.Manufacturer))
            {
                bool matched = false;

                string compare = control.Manufacturer.Trim();

                foreach (LangString ls in this.Manufacturer)
                {
                    Service.Log.Write(LogSeverity.Verbose, LogCat.USB, "Comparing USBControl.Manufacturer: '{0}' to device.Manufacturer: '{1}'", compare, ls.langString);
                    if (ls.langString.IndexOf(compare, 0, StringComparison.InvariantCultureIgnoreCase) >= 0)
                    {
                        matched = true;
                        break;
                    }
                }

                if (matched == false)
                    goto end;
            }

            // check product
            if (!String.IsNullOrEmpty(control.Product))
            {
                bool matched = false;

                string compare = control.Product.Trim();

                foreach (LangString ls in this.Product)
                {
                    Service.Log.Write(LogSeverity.Verbose, LogCat.USB, "Comparing USBControl.Product: '{0}' to device.Product: '{1}'", compare, ls.langString);
                    if (ls.langString.IndexOf(compare, 0, StringComparison.InvariantCultureIgnoreCase) >= 0)
                    {
                        matched = true;
                        break;
                    }
                }

                if (matched == false)
                    goto end;
            }

            // for the remaining settings, we want just the simple find the string in a control field matches
            if (!String.IsNullOrEmpty(control.osDescription))
            {
                Service.Log.Write(LogSeverity.Verbose, LogCat.USB, "Comparing USBControl.osDescription: '{0}' to device.osDescription: '{1}'", control.osDescription, osDescription);
                if (String.IsNullOrEmpty(osDescription) || osDescription.IndexOf(control.osDescription.Trim(), 0, StringComparison.InvariantCultureIgnoreCase) < 0)
                    goto end;
            }

            // Exact Guid comparison; unlike the other checks, it logs only on a mismatch.
            if (control.osDeviceClass != Guid.Empty)
            {
                if (control.osDeviceClass != osDeviceClass)
                {
                    Service.Log.Write(LogSeverity.Verbose, LogCat.USB, "Comparing USBControl.osDeviceClass: '{0}' to device.osDeviceClass: '{1}'", control.osDeviceClass, osDeviceClass);
                    goto end;
                }
            }

            // Substring test, so a rule value such as "VID_0781" matches any instance ID
            // containing it, ignoring case.
            if (!String.IsNullOrEmpty(control.osDeviceID))
            {
                Service.Log.Write(LogSeverity.Verbose, LogCat.USB, "Comparing USBControl.osDeviceID: '{0}' to device.osDeviceID: '{1}'", control.osDeviceID, osDeviceID);
                if (String.IsNullOrEmpty(osDeviceID) || osDeviceID.IndexOf(control.osDeviceID.Trim(), 0, StringComparison.InvariantCultureIgnoreCase) < 0)
                    goto end;
            }

            // Same substring rule as osDeviceID, applied to the parent ID.
            if (!String.IsNullOrEmpty(control.osDeviceParentID))
            {
                Service.Log.Write(LogSeverity.Verbose, LogCat.USB, "Comparing USBControl.osDeviceParentID: '{0}' to device.osDeviceParentID: '{1}'", control.osDeviceParentID, osDeviceParentID);
                if (String.IsNullOrEmpty(osDeviceParentID) || osDeviceParentID.IndexOf(control.osDeviceParentID.Trim(), 0, StringComparison.InvariantCultureIgnoreCase) < 0)
                    goto end;
            }

            // Reached only when every set field of the rule agreed with the device.
            bMatched = true;

        // exit point...
        end:
            Service.Log.Write(LogSeverity.Verbose, LogCat.USB, "USBManagedDevice.Matched() = '{0}'",
            bMatched);
            return bMatched;
        }

        /// <summary>
        /// Logged to the report list only. A different rule replaces the current one with an entry,
        /// but when the stored rule's Same and SameOrder both return true for the new value, the
        /// old instance is kept and nothing is logged.
        /// </summary>
        public USBControl MatchedControl
        {
            get
            {
                return m_matchControl;
            }
            set
            {
                if (value == null)
                {
                    if(m_matchControl != null)
                    {
                        AddChange(new ParmString("Matched Control", m_matchControl, value),
                        false, true);
                    }
                    m_matchControl = null;
                    return;
                }
                if(m_matchControl == null || !m_matchControl.Same(value) || !m_matchControl.SameOrder(value))
                {
                    AddChange(new ParmString("Matched Control", m_matchControl, value),
                        false, true);
                    m_matchControl = value;
                }
            }
        }

        /// <summary>
        /// Not change-tracked and written by neither ToXml nor ReportXml.
        /// </summary>
        public  List<USBControl> MatchedSecondaryControls
        {
            get
            {
                return m_matchSecondaryControls;
            }
            set
            {
                m_matchSecondaryControls = value;
            }
        }

        /// <summary>
        /// Logged to the report list only; ReportMatch gives "bus" priority over the other reasons.
        /// </summary>
        public bool MatchedBusAccess
        {
            get 
            { 
                return m_busAccess; 
            }
            set
            {
                if (m_busAccess != value)
                {
                    AddChange(new ParmString("Bus Access", m_busAccess, value),
                    false, true);
                    m_busAccess = value;
                }
            }
        }
        /// <summary>
        /// Logged to the report list only; ReportMatch reports "default" only when bus access is
        /// not set.
        /// </summary>
        public bool MatchedDefault
        {
            get 
            { 
                return m_defaultAccess; 
            }
            set
            {
                if (m_defaultAccess != value)
                {
                    AddChange(new ParmString("Default Access", m_defaultAccess, value),
                    false, true);
                    m_defaultAccess = value;
                }
            }
        }

        #region Xml

        /// <summary>
        /// Leaves out interfaces whose class, subclass and protocol are all zero, the same filter
        /// InterfacesFromXml applies on reading. If every interface is all-zero, an empty
        /// interface_list element is still written. Returns null and writes nothing for an empty
        /// list.
        /// </summary>
        private XmlNode InterfacesToXml(XmlNode parent)
        {
            XmlNode list = null;

            if(m_InterfaceList.Count > 0)
            {
                list = XmlHelper.AddElement("interface_list", null, parent);

                foreach (USBInterface intf in m_InterfaceList)
                {
                    if (intf.DeviceClass != 0 || intf.DeviceSubClass != 0 || intf.DeviceProtocol != 0)
                    {
                        XmlNode iface = XmlHelper.AddElement("interface", null, list);

                        XmlHelper.AddAttribute("configuration", intf.Configuration, iface);
                        XmlHelper.AddAttribute("number", intf.usbInterface, iface);
                        XmlHelper.AddAttribute("class", intf.DeviceClass, iface);
                        XmlHelper.AddAttribute("subclass", intf.DeviceSubClass, iface);
                        XmlHelper.AddAttribute("protocol", intf.DeviceProtocol, iface);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Each stored value is also looked up through a DALTALIX.HDC.Devices.Device to add its
        /// current friendly name and description when non-empty. Those are written for display
        /// only; AssociationsFromXml reads back just the value.
        /// </summary>
        private XmlNode AssiociationsToXml(XmlNode parent)
        {
            XmlNode list = null;

            if (m_AssociationList.Count > 0)
            {
                list = XmlHelper.AddElement("association_list", null, parent);
                foreach (string a in m_AssociationList)
                {

                    XmlNode node = XmlHelper.AddElement("association", null, list);
                    XmlHelper.AddAttribute("value", a, node);
                    var d = new DALTALIX.HDC.Devices.Device(a);
                    if (!string.IsNullOrEmpty(d.FriendlyName))
                        XmlHelper.AddAttribute("friendlyName", d.FriendlyName, node);

                    if (!string.IsNullOrEmpty(d.Description))
                        XmlHelper.AddAttribute("Description", d.Description, node);
                }
            }
            return list;
        }

        /// <summary>
        /// Writes nothing and returns null for an empty list. Otherwise it writes one Item per
        /// string with its numeric language id and text, which LangListFromXml reads back.
        /// </summary>
        private XmlNode LangListToXml(XmlNode parent, string listName, List<LangString> langList)
        {
            XmlNode list = null;

            if (langList.Count > 0)
            {
                list = XmlHelper.AddElement(listName, null, parent);
                foreach (LangString ls in langList)
                {
                    XmlNode item = XmlHelper.AddElement("Item", null, list);

                    XmlHelper.AddAttributeAsInt("id", ls.langID, item);
                    XmlHelper.AddAttribute("value", ls.langString, item);
                }
            }
            return list;
        }

        /// <summary>
        /// Writes the stored-settings form; FromXml reads the same attribute names. IDs still at
        /// Int32.MaxValue are left out, and FromXml's Int32.MaxValue defaults bring them back as
        /// they were.
        /// </summary>
        public XmlNode ToXml(XmlNode parent)
        {
            XmlNode item = XmlHelper.AddElement("Device", null, parent);
            
            // Access is written as its tag name from CONST.USBAccessList, and FromXml maps the tag
            // back.
            XmlHelper.AddAttributeAsTag(CONST.USBAccessList, "access", (int)Access, item);


            XmlHelper.AddAttribute("ReportId", ReportId, item);

            XmlHelper.AddAttribute("osDeviceID", osDeviceID, item);
            XmlHelper.AddAttribute("osDeviceParentID", osDeviceParentID, item);
            // "B" format puts the GUID in braces, which the Guid constructor in FromXml accepts.
            XmlHelper.AddAttribute("osDeviceClass", osDeviceClass.ToString("B"), item);
            XmlHelper.AddAttribute("friendlyName", osDescription, item);

            // "<unknown>" is what FromXml puts in for a missing attribute, so skipping it here
            // keeps a missing value missing across save and load.
            if (!String.IsNullOrEmpty(CompatibleIDs) && CompatibleIDs != "<unknown>")
                XmlHelper.AddAttribute("compatibleIDs", this.CompatibleIDs, item);
            if (!String.IsNullOrEmpty(HardwareIDs) && HardwareIDs != "<unknown>")
                XmlHelper.AddAttribute("hardwareIDs", this.HardwareIDs, item);
            if (!String.IsNullOrEmpty(PDOName) && PDOName != "<unknown>")
                XmlHelper.AddAttribute("pdoName", this.PDOName, item);
            

            if (VendorID != Int32.MaxValue)
            {
                XmlHelper.AddAttributeAsInt("idVendor", VendorID, item);
            }

            if (ProductID != Int32.MaxValue)
            {
                XmlHelper.AddAttributeAsInt("idProduct", ProductID, item);
            }

            if (ProductVersion != Int32.MaxValue)
            {
                XmlHelper.AddAttributeAsInt("bcdDevice", ProductVersion, item);
            }

            if (USBVersion != Int32.MaxValue)
            {
                XmlHelper.AddAttributeAsInt("usbVersion", USBVersion, item);
            }

           // Always written, with no sentinel check.
           XmlHelper.AddAttributeAsInt("configuration", usbConfiguration, item);
           
           // FromXml converts these two back with ToLocalTime.
           XmlHelper.AddAttributeAsDate("first_seen", FirstSeen, item, false);
           XmlHelper.AddAttributeAsDate("last_seen", LastSeen, item, false);

            // The boot ID decides whether either report attribute is written, so a report time
            // without a boot ID is not saved.
            if (!String.IsNullOrEmpty(ReportBootId))
            {
                XmlHelper.AddAttributeAsDate("ReportDate", ReportTime, item, false);
                XmlHelper.AddAttribute("ReportBootId", ReportBootId, item);
            }

            // Create the interface list
            InterfacesToXml(item);

           // Each helper adds its list element under the device element only when its list is
           // non-empty.
           AssiociationsToXml(item);

            // Create the manufacturer string list
            LangListToXml(item, "manufacturer_list", m_Manufacturer);

           // Create the product string list
           LangListToXml(item, "product_list", m_Product);

           // Create the serial number string list
           LangListToXml(item, "serial_number_list", m_SerialNumber);

            return item;
        }

        /// <summary>
        /// Expects a reader whose root element has already been read, and walks its descendants.
        /// Missing attributes default to 0, and all-zero interfaces are dropped as in
        /// InterfacesToXml. Entries are appended straight to InterfaceList, so reading logs nothing
        /// and adds to any interfaces already held.
        /// </summary>
        public void InterfacesFromXml(XmlReader reader)
        {
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    switch (reader.Name)
                    {
                        case "interface":
                            {
                                using (XmlReader subReader = reader.ReadSubtree())
                                {
                                    // Moves the subtree reader onto the interface element itself
                                    // so its attributes can be read.
                                    subReader.Read();

                                    USBInterface l_device = new USBInterface();
                                    l_device.Configuration = XmlHelper.ReadAttribute(subReader, "configuration", (byte)0);
                                    l_device.usbInterface = XmlHelper.ReadAttribute(subReader, "number", (byte)0);
                                    l_device.DeviceClass = XmlHelper.ReadAttribute(subReader, "class", (byte)0);
                                    l_device.DeviceSubClass = XmlHelper.ReadAttribute(subReader, "subclass", (byte)0);
                                    l_device.DeviceProtocol = XmlHelper.ReadAttribute(subReader, "protocol", (byte)0);

                                    if (l_device.DeviceClass != 0 || l_device.DeviceSubClass != 0 || l_device.DeviceProtocol != 0)
                                    { InterfaceList.Add(l_device); }
                                }
                                break;
                            }
                        // Opening and disposing a subtree reader moves the outer reader to the end
                        // of the unknown element, so its children are skipped instead of being
                        // seen by this loop.
                        default:
                            {
                                using (XmlReader subReader = reader.ReadSubtree())
                                {
                                }
                                break;
                            }
                    }
                }
            }
        }

        /// <summary>
        /// Appends each non-empty value to AssociationList without logging. friendlyName and
        /// Description attributes are ignored because they are looked up again when writing.
        /// </summary>
        public void AssociationsFromXml(XmlReader reader)
        {
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    switch (reader.Name)
                    {
                        case "association":
                            {
                                using (XmlReader subReader = reader.ReadSubtree())
                                {
                                    subReader.Read();
                                    string a = XmlHelper.ReadAttributeAsString(subReader, "value", string.Empty);
                                    if (!string.IsNullOrEmpty(a))
                                        AssociationList.Add(a);
                                }
                                break;
                            }
                        default:
                            {
                                using (XmlReader subReader = reader.ReadSubtree())
                                {
                                }
                                break;
                            }
                    }
                }
            }
        }
                                
        /// <summary>
        /// Appends to the list passed in, bypassing the property setters, so nothing is logged and
        /// existing strings are kept. A missing id becomes 0 and a missing value becomes empty.
        /// </summary>
        public void LangListFromXml(XmlReader reader, List<LangString> list)
        {
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    switch (reader.Name)
                    {
                        case "Item":
                            {
                                using (XmlReader subReader = reader.ReadSubtree())
                                {
                                    subReader.Read();

                                    LangString lang = new LangString();
                                    lang.langID = XmlHelper.ReadAttributeAsInt(subReader, "id", 0);
                                    lang.langString = XmlHelper.ReadAttributeAsString(subReader, "value", string.Empty);

                                    list.Add(lang);
                                }
                                break;
                            }
                        default:
                            {
                                using (XmlReader subReader = reader.ReadSubtree())
                                {
                                }
                                break;
                            }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the attributes while the reader is still on the Device element, then opens a
        /// subtree for the child lists. Scalar values go through the tracked setters, so loading
        /// into a new record fills both logs with entries against the constructor defaults. The
        /// child lists are filled directly and add nothing to the logs.
        /// </summary>
        public void FromXml(XmlReader reader)
        {
            Access = (USBAccess)XmlHelper.ReadAttributeAsTag(reader, CONST.USBAccessList, "access", -1);
            ReportId = XmlHelper.ReadAttributeAsString(reader, "ReportId", string.Empty);
            // A record saved without a ReportId gets a new one in "N" form.
            if (String.IsNullOrEmpty(ReportId))
                ReportId = Guid.NewGuid().ToString("N");
            
            osDeviceID = DALTALIX.XmlHelper.ReadAttributeAsString(reader, "osDeviceID", string.Empty);
            osDeviceParentID = DALTALIX.XmlHelper.ReadAttributeAsString(reader, "osDeviceParentID", string.Empty);

            String v_list = DALTALIX.XmlHelper.ReadAttributeAsString(reader, "osDeviceClass", string.Empty);
            
            // Parsed with the Guid constructor, which accepts the braced text ToXml writes.
            osDeviceClass = new Guid(v_list);

            osDescription = DALTALIX.XmlHelper.ReadAttributeAsString(reader, "friendlyName", string.Empty);

            // A missing attribute becomes "<unknown>", which ToXml skips when saving again.
            CompatibleIDs = DALTALIX.XmlHelper.ReadAttributeAsString(reader, "compatibleIDs", "<unknown>");
            HardwareIDs = DALTALIX.XmlHelper.ReadAttributeAsString(reader, "hardwareIDs", "<unknown>");
            PDOName = DALTALIX.XmlHelper.ReadAttributeAsString(reader, "pdoName", "<unknown>");

            // Missing IDs come back as Int32.MaxValue, the value ToXml treats as unset.
            VendorID = DALTALIX.XmlHelper.ReadAttributeAsInt(reader, "idVendor", Int32.MaxValue);
            ProductID = DALTALIX.XmlHelper.ReadAttributeAsInt(reader, "idProduct", Int32.MaxValue);
            ProductVersion = DALTALIX.XmlHelper.ReadAttributeAsInt(reader, "bcdDevice", Int32.MaxValue);
            
            USBVersion = DALTALIX.XmlHelper.ReadAttributeAsInt(reader, "usbVersion", Int32.MaxValue);
                

            // Defaults to 0, unlike the other numbers.
            usbConfiguration = DALTALIX.XmlHelper.ReadAttributeAsInt(reader, "configuration", 0);

            // Only FirstSeen and LastSeen go through ToLocalTime; ReportTime is stored as read.
            FirstSeen = DALTALIX.XmlHelper.ReadAttributeAsDate(reader, "first_seen", DateTime.MinValue).ToLocalTime();
            LastSeen = DALTALIX.XmlHelper.ReadAttributeAsDate(reader, "last_seen", DateTime.MinValue).ToLocalTime();

            ReportTime = DALTALIX.XmlHelper.ReadAttributeAsDate(reader,"ReportDate", DateTime.MinValue);
            ReportBootId = DALTALIX.XmlHelper.ReadAttributeAsString(reader, "ReportBootId", string.Empty);
            
            // Disposing this subtree reader at the end leaves the outer reader at the end of the
            // Device element.
            using (XmlReader subReader = reader.ReadSubtree())
            {
    
                // Moves onto the Device element itself so the loop below sees only its
                // descendants.
                subReader.Read(); 

                // read through the children of the USBDevice node
                while (subReader.Read())
                {
                    if (subReader.NodeType == XmlNodeType.Element)
                    {
                        switch (subReader.Name)
                        {
                            // Each list gets its own subtree reader placed on the list element, so
                            // the helper walks only that list's items and stops at its end.
                            case "interface_list":
                                {
                                    using (XmlReader subSubReader = subReader.ReadSubtree())
                                    {
                                        subSubReader.Read();

                                        InterfacesFromXml(subSubReader);
                                    }
                                    break;
                                }
                            case "association_list":
                                {
                                    using (XmlReader subSubReader = subReader.ReadSubtree())
                                    {
                                        subSubReader.Read();

                                        AssociationsFromXml(subSubReader);
                                    }
                                    break;
                                }
                            case "manufacturer_list":
                                {
                                    using (XmlReader subSubReader = subReader.ReadSubtree())
                                    {
                                        subSubReader.Read();

                                        LangListFromXml(subSubReader, m_Manufacturer);
                                    }
                                    break;
                                }
                            case "product_list":
                                {
                                    using (XmlReader subSubReader = subReader.ReadSubtree())
                                    {
                                        subSubReader.Read();

                                        LangListFromXml(subSubReader, m_Product);
                                    }
                                    break;
                                }
                            case "serial_number_list":
                                {
                                    using (XmlReader subSubReader = subReader.ReadSubtree())
                                    {
                                        subSubReader.Read();

                                        LangListFromXml(subSubReader, m_SerialNumber);
                                    }
                                    break;
                                }
                            // An unknown child is skipped whole by opening and disposing its
                            // subtree.
                            default:
                                {
                                   using (XmlReader subSubReader = subReader.ReadSubtree())
                                    {
                                    }
                                    break;
                                }
                        }
                    }
                }
            }
        }

        #endregion Xml


        /// <summary>
        /// Replaces dest with source only when they differ: different lengths with a non-empty
        /// source, or equal lengths with some source entry missing from dest, ignoring case. An
        /// empty source never clears a non-empty dest. Example: dest {"A","B"} and source {"b","a"}
        /// count as unchanged; source {"C"} logs removal of A and B and addition of C. dest is
        /// passed by ref because it is given a new list, which the caller's field must receive.
        /// </summary>
        private void UpdateNetworkCardList(ref List<string> dest, List<string> source)
        {
            bool isChanged = false;

            if (dest.Count != source.Count)
            {
                if (source.Count != 0)
                { isChanged = true; }
            }
            else
            {
                foreach(string s in source)
                {
                    bool found = false;
                    foreach (string d in dest)
                    {
                        if (String.Compare(s, d, true) == 0)
                        {
                            found = true;
                            break;
                        }
                    }
                    if (found == false)
                    {
                        isChanged = true;
                        break;
                    }
                }
            }
            
            // Every old entry is logged as removed before every new one is logged as added, all to
            // both logs, even when most entries are shared.
            if (isChanged)
            {
                foreach (string s in dest)
                {
                    AddChange(new ParmString("Removed Network Card", s, null), true, true);
                }
                dest = new List<string>();

                foreach (string s in source)
                {
                    AddChange(new ParmString("Add Network Card", null, s), true, true);
                    dest.Add(s);
                }
            }
        }

        /// <summary>
        /// Same change test and replacement as UpdateNetworkCardList, also case-insensitive; the
        /// new list holds copies of the source strings.
        /// </summary>
        private void UpdateAssociationList(ref List<string> dest, List<string> source)
        {
            bool isChanged = false;

            if (dest.Count != source.Count)
            {
                if (source.Count != 0)
                { isChanged = true; }
            }
            else
            {
                foreach (string s in source)
                {
                    bool found = false;
                    foreach (string d in dest)
                    {
                        if (String.Compare(s, d, true) == 0)
                        {
                            found = true;
                            break;
                        }
                    }
                    if (found == false)
                    {
                        isChanged = true;
                        break;
                    }
                }
            }

            if (isChanged)
            {
                foreach (string s in dest)
                {
                    AddChange(new ParmString("Removed Association", s, null), true, true);
                }
                dest = new List<string>();

                foreach (string s in source)
                {
                    AddChange(new ParmString("Add association", null, s), true, true);
                    dest.Add((string)s.Clone());
                }
            }
        }

        /// <summary>
        /// Same change test as UpdateNetworkCardList, but an entry matches only on equal langID and
        /// identical text with case counted. sourceName labels the log entries, giving "Removed"
        /// plus the name and "Add " plus the name.
        /// </summary>
        private void UpdateLangList(string sourceName, ref List<LangString> dest, List<LangString> source)
        {
            // Check if list has changed

            bool isChanged = false;

            if (dest.Count != source.Count)
            {
                if (source.Count != 0)
                { isChanged = true; }
            }
            else
            {
                foreach (LangString lsSource in source)
                {
                    bool found = false;
                    foreach (LangString lsDest in dest)
                    {
                        if (lsSource.langID == lsDest.langID && String.Compare(lsSource.langString, lsDest.langString) == 0)
                        {
                            found = true;
                            break;
                        }
                    }
                    if (found == false)
                    {
                        isChanged = true;
                        break;
                    }
                }
            }

            // Update the list if different

            if (isChanged)
            { 
                foreach(LangString lsDest in dest)
                {
                    AddChange(new ParmString("Removed" + sourceName, lsDest, null), true, true);
                }
                
                // The new list holds clones, so later changes to the incoming device's strings do
                // not reach this record.
                dest = new List<LangString>();

                foreach (LangString ls in source)
                {
                    AddChange(new ParmString("Add " + sourceName, null, ls), true, true);
                    dest.Add((LangString)ls.Clone());
                }
            }
        }

        /// <summary>
        /// Matches interfaces on number, class, subclass and protocol; Configuration is not
        /// compared, so a difference only in configuration counts as unchanged. The new list holds
        /// clones, while the Add entries refer to the source objects.
        /// </summary>
        private void UpdateInterfaceList(ref List<USBInterface> dest, List<USBInterface> source)
        {
            // Check if list has changed

            bool isChanged = false;

            if (dest.Count != source.Count)
            {
                if (source.Count != 0)
                { isChanged = true; }
            }
            else
            {
                foreach (USBInterface intfSource in source)
                {
                    bool found = false;
                    foreach (USBInterface intfDest in dest)
                    {
                        if (intfSource.usbInterface == intfDest.usbInterface &&
                            intfSource.DeviceClass == intfDest.DeviceClass &&
                            intfSource.DeviceSubClass == intfDest.DeviceSubClass &&
                            intfSource.DeviceProtocol == intfDest.DeviceProtocol)
                        {
                            found = true;
                            break;
                        }
                    }
                    if (found == false)
                    {
                        isChanged = true;
                        break;
                    }
                }
            }

            // Update the list if different

            if (isChanged)
            {
                foreach (USBInterface intfDest in dest)
                {
                    AddChange(new ParmString("Removed Interface", intfDest, null), true, true);
                }
                dest = new List<USBInterface>();

                foreach (USBInterface intfSource in source)
                {
                    dest.Add((USBInterface)intfSource.Clone());
                    AddChange(new ParmString("Add Interface", null, intfSource), true, true);
                }
            }
        }


        /// <summary>
        /// Merges newly observed data from md into this record. Strings and numbers go through the
        /// tracked setters, so only real differences are logged, and the lists go through the
        /// Update helpers on the fields by ref. Active is copied without logging. Access, ReportId,
        /// FirstSeen, LastSeen and the match state are left as they are. The network cards come
        /// from the caller, not from md.
        /// </summary>
        public void Update(IUSBStoredDevice md, List<string> networkCardList)
        {
            // update device data

            this.Active = md.Active;
            this.osDeviceID = md.osDeviceID;
            this.osDeviceClass = md.osDeviceClass;
            this.osDescription = md.osDescription;
            this.osDeviceParentID = md.osDeviceParentID;
            this.CompatibleIDs = md.CompatibleIDs;
            this.HardwareIDs = md.HardwareIDs;
            this.PDOName = md.PDOName;

            // Fields are passed by ref so each helper can swap in a new list.
            UpdateAssociationList(ref m_AssociationList, md.AssociationList);
            
            UpdateNetworkCardList(ref m_NetworkCardList, networkCardList);
            UpdateLangList("Manufacter", ref m_Manufacturer, md.Manufacturer);
            UpdateLangList("Product", ref m_Product, md.Product);
            UpdateLangList("Serial Number", ref m_SerialNumber, md.SerialNumber);

            // Assigned after the string lists; each setter logs only when its value differs.
            this.VendorID = md.VendorID;
            this.ProductID = md.ProductID;
            this.ProductVersion = md.ProductVersion;
            this.USBVersion = md.USBVersion;
            this.usbConfiguration = md.usbConfiguration;

            UpdateInterfaceList(ref m_InterfaceList, md.InterfaceList);
        }

        #region Report

        /// <summary>
        /// Report version of AssiociationsToXml with capitalised element and attribute names.
        /// Returns null and writes nothing when there are no associations.
        /// </summary>
        private XmlNode ReportAssiociations(XmlNode parent)
        {
            XmlNode list = null;

            if (m_AssociationList.Count > 0)
            {
                if (list == null)
                { list = XmlHelper.AddElement("AssociationList", null, parent); }

                foreach (string a in m_AssociationList)
                {

                    XmlNode node = XmlHelper.AddElement("Association", null, list);
                    XmlHelper.AddAttribute("Value", a, node);
                    var d = new DALTALIX.HDC.Devices.Device(a);
                    if (!string.IsNullOrEmpty(d.FriendlyName))
                        XmlHelper.AddAttribute("FriendlyName", d.FriendlyName, node);
                    if (!string.IsNullOrEmpty(d.Description))
                        XmlHelper.AddAttribute("Description", d.Description, node);
                }
            }

            return list;
        }

        /// <summary>
        /// Takes one snapshot of the current adapters. currentNics and currentEnvs are walked with
        /// a shared index, so the environment at the same position gives the adapter Type. A stored
        /// id is matched ignoring case, and an id with no current adapter gets only its Value.
        /// </summary>
        private XmlNode ReportNetworkCard(XmlNode parent)
        {
            XmlNode list = null;

            if (m_NetworkCardList.Count > 0)
            {
                List<I_NIC> currentNics;
                AdapterEnv[] currentEnvs;
                NetworkInterfaceList.Instance.Current(out currentNics, out currentEnvs);

                if (list == null)
                { list = XmlHelper.AddElement("NICList", null, parent); }

                foreach (string nic in m_NetworkCardList)
                {
                    XmlNode item = XmlHelper.AddElement("NIC", null, list);
                    XmlHelper.AddAttribute("Value", nic, item);

                    int idx = 0;
                    foreach (I_NIC ni in currentNics)
                    {
                        if (String.Compare(ni.Id, nic, true) == 0)
                        {
                            XmlHelper.AddAttribute("Name", ni.Name, item);
                            XmlHelper.AddAttribute("Description", ni.Description, item);
                            XmlHelper.AddAttributeAsTag(AdapterEnv.AdapterTypeList, "Type", (int)currentEnvs[idx].eAdapterType, item);
                        }
                        idx++;
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Groups the OS identity under an OS element; the parent ID and description are written
        /// only when non-empty.
        /// </summary>
        private void ReportOsInfo(XmlNode parent)
        {
            XmlNode itemInfo = XmlHelper.AddElement("OS", String.Empty, parent);

            XmlHelper.AddAttribute("OSDeviceId", osDeviceID, itemInfo);
            XmlHelper.AddAttribute("OSDeviceClass", osDeviceClass.ToString("B"), itemInfo);
            if (!String.IsNullOrEmpty(osDeviceParentID))
            {
                XmlHelper.AddAttribute("OSDeviceParentID", osDeviceParentID, itemInfo);
            }

            AddXmlString(false, "OSDescription", osDescription, itemInfo);
        }

        /// <summary>
        /// When required, an empty or null value is written as an empty attribute; otherwise the
        /// attribute is left out.
        /// </summary>
        private void AddXmlString(bool bRequired, String name, String sValue, XmlNode parent)
        {
            if (String.IsNullOrEmpty(sValue))
            {
                if (bRequired)
                { XmlHelper.AddAttribute(name, "", parent); }
            }
            else
            {
                XmlHelper.AddAttribute(name, sValue, parent);
            }
        }

        /// <summary>
        /// Writes each distinct text once and drops the language id, so two languages that both
        /// read "Kingston" give one Item. The list element is created on the first kept string, so
        /// an empty list writes nothing.
        /// </summary>
        private void ReportLangString(XmlNode parent, List<LangString> lsList, string listName)
        {
            var values = new List<string>();
            XmlNode list = null;
            foreach (LangString ls in lsList)
            {
                if (StringListHelper.InList(values, ls.langString))
                    continue;

                if (list == null)
                { list = XmlHelper.AddElement(listName, null, parent); }

                XmlNode item = XmlHelper.AddElement("Item", String.Empty, list);
                XmlHelper.AddAttribute("Value", ls.langString, item);
                values.Add(ls.langString);
            }
        }

        /// <summary>
        /// Unlike InterfacesToXml, this writes every interface, including all-zero ones, and leaves
        /// out the configuration.
        /// </summary>
        private XmlNode ReportInterfaces(XmlNode parent)
        {
            XmlNode list = null;

            if (m_InterfaceList.Count > 0)
            {
                list = XmlHelper.AddElement("InterfaceList", null, parent);

                foreach (USBInterface intf in m_InterfaceList)
                {
                    XmlNode item = XmlHelper.AddElement("Interface", null, list);

                    XmlHelper.AddAttributeAsInt("Number", intf.usbInterface, item);
                    XmlHelper.AddAttributeAsInt("Class", intf.DeviceClass, item);
                    XmlHelper.AddAttributeAsInt("Subclass", intf.DeviceSubClass, item);
                    XmlHelper.AddAttributeAsInt("Protocol", intf.DeviceProtocol, item);
                }
            }

            return list;
        }

        /// <summary>
        /// Writes the rule's name, access and every field that is not at its unset value, using the
        /// same sentinels Matched skips.
        /// </summary>
        private void ReportUSBControl(USBControl control, XmlNode header)
        {
            XmlNode tag = XmlHelper.AddElement("Control", null, header);
            XmlHelper.AddAttribute("Name", control.Name, tag);
            if(!string.IsNullOrEmpty(control.Comment))
                XmlHelper.AddAttribute("Comment", control.Comment, tag);
            // Uses CONST.USBAccessReportList, the report tag table, not the stored one.
            XmlHelper.AddAttributeAsTag(CONST.USBAccessReportList, "Access", (int)control.Access, tag);

            if (control.USBVersion != int.MaxValue)
            {
                XmlHelper.AddAttributeAsInt("USBVersion", control.USBVersion, tag);
            }

            if (control.VendorID != int.MaxValue)
            {
                XmlHelper.AddAttributeAsInt("IdVendor", control.VendorID, tag);
            }

            if (control.ProductID != int.MaxValue)
            {
                XmlHelper.AddAttributeAsInt("IdProduct", control.ProductID, tag);
            }

            if (control.bcdDevice != int.MaxValue)
            {
                XmlHelper.AddAttributeAsInt("BCDDevice", control.bcdDevice, tag);
            }

            if (!string.IsNullOrEmpty(control.Manufacturer))
            {
                XmlHelper.AddAttribute("Manufacture", control.Manufacturer, tag);
            }

            if (!string.IsNullOrEmpty(control.Product))
            {
                XmlHelper.AddAttribute("Product", control.Product, tag);
            }

            if (!string.IsNullOrEmpty(control.SerialNumber))
            {
                XmlHelper.AddAttribute("SerialNumber", control.SerialNumber, tag);
            }

            if (control.DeviceClass != int.MaxValue)
            {
                XmlHelper.AddAttributeAsInt("DeviceClass", control.DeviceClass, tag);
            }

            if (control.DeviceSubClass != int.MaxValue)
            {
                XmlHelper.AddAttributeAsInt("DeviceSubclass", control.DeviceSubClass, tag);
            }

            if (control.DeviceProtocol != int.MaxValue)
            {
                XmlHelper.AddAttributeAsInt("DeviceProtocol", control.DeviceProtocol, tag);
            }

            if (control.usbConfiguration != int.MaxValue)
            {
                XmlHelper.AddAttributeAsInt("Configuration", control.usbConfiguration, tag);
            }

            if (control.usbInterface != int.MaxValue)
            {
                XmlHelper.AddAttributeAsInt("Interface", control.usbInterface, tag);
            }

            if (!String.IsNullOrEmpty(control.osDescription))
                XmlHelper.AddAttribute("OSDescription", control.osDescription, tag);

            if (!String.IsNullOrEmpty(control.osDeviceID))
                XmlHelper.AddAttribute("OSDeviceId", control.osDeviceID, tag);

            if (!String.IsNullOrEmpty(control.osDeviceParentID))
                XmlHelper.AddAttribute("OSDeviceParentId", control.osDeviceParentID, tag);

            if (control.osDeviceClass != Guid.Empty)
                XmlHelper.AddAttribute("OSDeviceClass", control.osDeviceClass.ToString("B"), tag);

            // Policy attributes are written only when the rule carries a policy id.
            if (!string.IsNullOrEmpty(control.PN.Id))
            {
                XmlHelper.AddAttribute("PolicyName", control.PN.Name, tag);
                XmlHelper.AddAttribute("PolicyId", control.PN.Id, tag);
                XmlHelper.AddAttribute("PolicyVersion", control.PN.Version, tag);
            }
        }

        /// <summary>
        /// Writes the reason access was decided in the order bus, default, then control; only the
        /// first that applies is written. With none set, the element has no Reason. Secondary rules
        /// are not written.
        /// </summary>
        private void ReportMatch(XmlNode parent, string elemName)
        { 
            XmlNode match = XmlHelper.AddElement(elemName, String.Empty, parent);

            if (MatchedBusAccess)
            {
                XmlHelper.AddAttribute("Reason", "bus", match);
                return;
            }

            if (MatchedDefault)
            {
                XmlHelper.AddAttribute("Reason", "default", match);
                return;
            }

            if(MatchedControl != null)
            {
                XmlHelper.AddAttribute("Reason", "control", match);
                ReportUSBControl(m_matchControl, match);
                return;
            }
        }

        /// <summary>
        /// Writes the report form of this record under elemName, with xsiType as the element's XML
        /// Schema instance type. reportTime is the caller's value and is not stored in ReportTime.
        /// recordMatches decides whether the Match element is added.
        /// </summary>
        public void ReportXml(XmlNode parent, String elemName, String xsiType, DateTime reportTime, bool recordMatches)
        {
            XmlNode item = XmlHelper.AddElement(elemName, null, parent);

            XmlHelper.AddAttribute("http://www.w3.org/2001/XMLSchema-instance", "type", xsiType, item);

            XmlHelper.AddAttribute("ReportId", ReportId, item);

            XmlHelper.AddAttributeAsDate("FirstSeen", FirstSeen, item, false);
            XmlHelper.AddAttributeAsDate("LastSeen", LastSeen, item, false);

            // Only the written value changes; the record's Access stays Inherit.
            USBAccess v_access = Access;
            // fix for issues in the web 
            if(v_access == USBAccess.Inherit)
            {
                v_access = USBAccess.Allow;
            }

            XmlHelper.AddAttributeAsTag(CONST.USBAccessReportList, "Access", (int)v_access, item);

            ReportOsInfo(item);
            
            // These are always written, even while a value is still at Int32.MaxValue or the
            // constructor's -1.
            XmlHelper.AddAttributeAsInt("USBVersion", USBVersion, item);
            XmlHelper.AddAttributeAsInt("IdVendor", VendorID, item);
            XmlHelper.AddAttributeAsInt("IdProduct", ProductID, item);
            XmlHelper.AddAttributeAsInt("BCDDevice", ProductVersion, item);
            XmlHelper.AddAttributeAsInt("Configuration", usbConfiguration, item);

            XmlHelper.AddAttributeAsDate("ReportDate", reportTime, item, false);

            // Each list is deduplicated by text and left out when empty.
            ReportLangString(item, Manufacturer, "ManufacturerList");
            ReportLangString(item, Product, "ProductList");
            ReportLangString(item, SerialNumber, "SerialNumberList");

            ReportInterfaces(item);

            ReportAssiociations(item);

            // Network details come from the live adapter list at report time, not from stored
            // data.
            ReportNetworkCard(item);

            if (recordMatches)
            {
                ReportMatch(item, "Match");
            }
        }

        #endregion

        #region SetupFromDevice


        /// <summary>
        /// Fills this record from a live device for the given configuration. Active is true only
        /// when that configuration is the device's current one. Every call assigns a new ReportId,
        /// and the three string lists are logged on every call because their setters have no
        /// equality test.
        /// </summary>
        public void SetupBase(IUSBDevice device, int config)
        {
            // These should not be changed
            if (device.CurrentConfig == config)
            { Active = true; }
            else
            { Active = false; }

            ReportId = Guid.NewGuid().ToString("N");

            Manufacturer = device.ManufacturerStrings;
            Product = device.ProductStrings;
            SerialNumber = device.SerialNumberStrings;

            usbConfiguration = config;
            USBVersion = device.USBVersion;
            VendorID = device.VendorID;
            ProductID = device.ProductID;
            ProductVersion = device.ProductVersion;

            // Strings pass through the tracked setters, so an unchanged description or instance ID
            // logs nothing.
            osDescription = device.DriverDescription;
            osDeviceID = device.InstanceID;
            // An empty or missing class GUID string gives Guid.Empty, the value Matched and
            // ReportUSBControl treat as unset.
            if (!String.IsNullOrEmpty(device.ClassGUID))
            {
                osDeviceClass = new Guid(device.ClassGUID);
            }
            else
            {
                osDeviceClass = Guid.Empty;
            }
            // These three may be "<unknown>", the placeholder ToXml leaves out.
            CompatibleIDs = device.CompatibleIDs;
            HardwareIDs = device.HardwareIDs;
            PDOName = device.PDOName;
        }

        #endregion SetupFromDevice

        /// <summary>
        /// Logged to both lists when the text differs by ordinal string comparison. CompatibleIDs,
        /// HardwareIDs and PDOName all follow this pattern.
        /// </summary>
        public string CompatibleIDs
        {
            get
            {
                return mCompatibleIDs;
            }
            set
            {
                if (mCompatibleIDs != value)
                {
                    AddChange(
                        new ParmString("CompatibleIDs",
                            mCompatibleIDs,
                            value),
                        true, true);
                    mCompatibleIDs = value;
                }
            }
        }

        public string HardwareIDs
        {
            get
            {
                return mHardwareIDs;
            }
            set
            {
                if (mHardwareIDs != value)
                {
                    AddChange(
                        new ParmString("HardwareIDs",
                            mHardwareIDs,
                            value),
                        true, true);
                    mHardwareIDs = value;
                }
            }
        }

        public string PDOName
        {
            get
            {
                return mPDOName;
            }
            set
            {
                if (mPDOName != value)
                {
                    AddChange(
                        new ParmString("PDOName",
                            mPDOName,
                            value),
                        true, true);
                    mPDOName = value;
                }
            }
        }
    }
}
