/*
 * Represents one managed plug-and-play device and the state the agent keeps for it, and persists a
 * list of such entries. DisableDevice and EnableDevice act on a Device under Volume.UpdateLock and
 * record whether the last disable attempt held. ToXml and FromXml map one entry to a Device
 * element, and ListToXml and ReadListFromXml map a whole list under DeviceList. Write and Read
 * move that XML to and from the encrypted store, and Write can also produce a readable support
 * copy. EnumerateSubKey builds entries from registry subkeys. A private Changed flag is raised
 * only when DisabledByDALTALIX flips, and it decides whether Write has anything to save.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Xml;
using System.Threading;

using DALTALIX.HDC;
using DALTALIX.HDC.Devices;
using DALTALIX.Log;
using DALTALIX.Store;
using DALTALIX.Volumes;

namespace DALTALIX.USB
{
    /// <summary>
    /// Implements ILogSource so an instance can be passed to Service.Log.Write as the log source,
    /// and implements ICloneable through the copy constructor.
    /// </summary>
    public class PnpObject : ILogSource, ICloneable
    {
        /// <summary>
        /// Backing field for DisabledByDALTALIX, kept explicit so the setter can compare the old and new
        /// values and raise Changed only on a real flip.
        /// </summary>
        private bool m_bDisabledByDALTALIX = false;
        /// <summary>
        /// File name used both inside the encrypted store and, through GetSupportFilePath, for the
        /// readable support copy.
        /// </summary>
        public const string DATA_STORE_DOC = "ManagedDeviceStore.xml";
        /// <summary>
        /// Name of the registry key under the HDC path whose subkeys EnumerateSubKey reads, and
        /// also the name of the value read inside each subkey.
        /// </summary>
        private const string RegSubKeyName = "DisabledByDALTALIX";

        /// <summary>
        /// Gives every string an empty value rather than null, so ToXml and the IsNullOrEmpty
        /// checks work on a fresh entry. Setting DisabledByDALTALIX to false does not raise Changed
        /// because the backing field is already false; Changed is still reset explicitly.
        /// </summary>
        public PnpObject()
        {
            Feature = DALTALIXFeature.All;
            osDeviceID = string.Empty;
            Description = String.Empty;
            FriendlyName = String.Empty;
            RuleId = String.Empty;
            RuleName = String.Empty;
            ReportId = string.Empty;
            InPolicy = false;
            Active = false;
            DisabledByDALTALIX = false;
            Changed = false;
            
            DisableMsgList = new List<string>();
        }

        /// <summary>
        /// DisabledByDALTALIX is assigned before Changed for a reason: copying a true DisabledByDALTALIX
        /// raises Changed through the setter, and the next line then overwrites it with the
        /// source's flag, so the copy reports the same pending state. The message list is copied
        /// into a new list, so the two objects never share it.
        /// </summary>
        public PnpObject(PnpObject source)
        {
            this.Feature = source.Feature;
            this.osDeviceID = source.osDeviceID;
            this.Description = source.Description;
            this.FriendlyName = source.FriendlyName;
            this.ReportId = source.ReportId;
            this.RuleId = source.RuleId;
            this.RuleName = source.RuleName;
            this.InPolicy = source.InPolicy;
            this.Active = source.Active;
            this.DisabledByDALTALIX = source.DisabledByDALTALIX;
            this.Changed = source.Changed;
            this.DisableMsgList = new List<string>();
            foreach (string msg in source.DisableMsgList)
            {
                DisableMsgList.Add(msg);
            }
        }

        /// <summary>
        /// Builds the clone through the copy constructor, so the result has its own DisableMsgList.
        /// </summary>
        public object Clone()
        {
            return new PnpObject(this);
        }

        #region ILogSource Members

        ///<summary>
        /// Name of this Object
        ///</summary>
        public string ObjectName
        {
            get { return "PNP Policy"; }
        }

        public LogCat LCat
        {
            get { return LogCat.USB; }
        }

        public LogCat LCat2
        {
            get { return LogCat.General; }
        }

        public eSensitivity Sensitivity
        {
            get { return eSensitivity.MSG_SENSITIVE_REDACT; }
        }
        #endregion

        #region Property Methods
        /// <summary>
        /// Dirty flag that Write reads to decide whether the store must be rewritten. Only the
        /// DisabledByDALTALIX setter raises it; ListToXml with store set to true and ReadListFromXml
        /// clear it.
        /// </summary>
        private bool Changed
        {
            get;
            set;
        }

        public DALTALIXFeature Feature
        {
            get;
            set;
        }

        public string ReportId
        {
            get;
            set;
        }
        
        public List<string> DisableMsgList //string used when logging when device is disabled
        {
            get;
            set;
        }

        public string osDeviceID
        {
            get;
            set;
        }

        public string Description
        {
            get;
            set;
        }

        public string FriendlyName
        {
            get;
            set;
        }

        public string RuleId
        {
            get;
            set;
        }

        public string RuleName
        {
            get;
            set;
        }

        public bool InPolicy
        {
            get;
            set;
        }

        public bool Active
        {
            get;
            set;
        }

        /// <summary>
        /// The setter raises Changed only when the value actually differs. Example: going from
        /// false to true sets Changed, and a second assignment of true does nothing.
        /// </summary>
        public bool DisabledByDALTALIX
        {
            get
            {
                return this.m_bDisabledByDALTALIX;
            }
            set
            {
                if (this.m_bDisabledByDALTALIX != value)
                {
                    this.Changed = true;
                    this.m_bDisabledByDALTALIX = value;
                }
            }
        }
        /// <summary>
        /// True when the most recent DisableDevice call left the device still enabled. The next
        /// DisableDevice call reads it to switch the device on before retrying, and EnableDevice
        /// clears it. It is not written to XML.
        /// </summary>
        public bool FailedToDisable
        {
            get;
            set;
        }

        #endregion

        #region Methods
        /// <summary>
        /// Disables the device if it is currently enabled and records the outcome in
        /// FailedToDisable; a missing instance counts as disabled. The status is read, changed and
        /// read again inside Volume.UpdateLock, so no other holder of that lock can change the
        /// device between the check and the disable.
        /// </summary>
        public void DisableDevice(Device device)
        {
            bool status = true;
            if (device.InstFound)
            {
                int code;
                lock (Volume.UpdateLock)
                {
                    device.Status(out code, out status);
                    if (status)
                    {
                        // After a failed attempt, the device is first switched on and given a 10
                        // ms pause, so the next SetStatus(false) starts from an enabled state.
                        if (FailedToDisable)
                        {
                            device.SetStatus(true);
                            Thread.Sleep(10);
                        }

                        Service.Log.Write(LogSeverity.Debug, this, "PnPObjects:DisableDevice() Device: {0}, is enabled, so attempting to disable it.", device.Description);
                        device.SetStatus(false);
                        // The status is read again because SetStatus(false) is not taken as proof.
                        // If the device still reports enabled, FailedToDisable is set so that the
                        // next call retries with the enable-first step.
                        device.Status(out code, out status);
                        if (status)
                        {
                            FailedToDisable = true;
                        }
                        else
                        {
                            FailedToDisable = false;
                        }
                    }
                    else
                    {
                        // The device is already disabled, so nothing is done and any earlier
                        // failure is cleared.
                        FailedToDisable = false;
                    }
                }
            }
            else
            {
                Service.Log.Write(LogSeverity.Debug, this, "PnPObjects:DisableDevice() Device: {0}, instance not found so assume it's disabled.", device.Description);
                FailedToDisable = false;
            }
            Service.Log.Write(LogSeverity.Debug, this, "PnPObjects:DisableDevice() returning for Device: {0}, with FailedToDisable value of: {1}", device.Description, FailedToDisable);
        }

        /// <summary>
        /// Enables the device unless ManagedDeviceMap.Instance.IsDaltalixDisabled reports this entry's
        /// osDeviceID as disabled; in that case the device is left as is and only a log line is
        /// written. Enabling clears FailedToDisable under the same lock that DisableDevice uses.
        /// </summary>
        public void EnableDevice(Device device)
        {
            if (!ManagedDeviceMap.Instance.IsDaltalixDisabled(osDeviceID))
            {
                lock (Volume.UpdateLock)
                {
                    device.SetStatus(true);
                    FailedToDisable = false;
                }
            }
            else
            {
                Service.Log.Write(LogSeverity.Normal, this, "PnPObjects:DisableDevice() returning for Device: {0}, Decided not to enable because the storage device controller is disabled", device.Description);
            }
        }


        /// <summary>
        /// Appends a Device element under parent. Optional attributes are written only when set:
        /// Feature when it is not None, description, friendlyName, report_id, and rule_id together
        /// with rule_name when RuleId is non-empty. The disabled attribute is always written.
        /// InPolicy, Active and FailedToDisable are not saved, so they come back false after a
        /// read.
        /// </summary>
        public XmlNode ToXml(XmlNode parent)
        {
            XmlNode node = XmlHelper.AddElement("Device", null, parent); 
            if (this.Feature != DALTALIXFeature.None)
            {
                XmlHelper.AddAttributeAsTag(Helper.FeatureList, "Feature", (int)this.Feature, node);
            }
            XmlHelper.AddAttribute("pnp_id", osDeviceID, node);
            if (!String.IsNullOrEmpty(this.Description))
            {
                XmlHelper.AddAttribute("description", this.Description, node);
            }

            if (!String.IsNullOrEmpty(this.FriendlyName))
            {
                XmlHelper.AddAttribute("friendlyName", this.FriendlyName, node);
            }
            XmlHelper.AddAttributeAsBool("disabled", DisabledByDALTALIX, node);
            if(!String.IsNullOrEmpty(this.ReportId))
            {
                XmlHelper.AddAttribute("report_id", this.ReportId, node);
            }
            if (!String.IsNullOrEmpty(this.RuleId))
            {
                XmlHelper.AddAttribute("rule_id", this.RuleId, node);
                XmlHelper.AddAttribute("rule_name", this.RuleName, node);
            }
            return node;
        }

        /// <summary>
        /// Every default matches what ToXml omits: a missing Feature reads as None and missing
        /// strings read as empty. Assigning DisabledByDALTALIX can raise Changed, which ReadListFromXml
        /// clears after parsing.
        /// </summary>
        public void FromXml(XmlReader reader)
        {
            Feature = (DALTALIXFeature)XmlHelper.ReadAttributeAsTag(reader, Helper.FeatureList, "Feature", (int)DALTALIXFeature.None);
            osDeviceID = XmlHelper.ReadAttributeAsString(reader, "pnp_id", String.Empty);
            Description = XmlHelper.ReadAttributeAsString(reader, "description", String.Empty);
            FriendlyName = XmlHelper.ReadAttributeAsString(reader, "friendlyName", String.Empty);
            DisabledByDALTALIX = XmlHelper.ReadAttributeAsBool(reader, "disabled", false);
            ReportId = XmlHelper.ReadAttributeAsString(reader, "report_id", String.Empty);
            RuleId = XmlHelper.ReadAttributeAsString(reader, "rule_id", String.Empty);
            RuleName = XmlHelper.ReadAttributeAsString(reader, "rule_name", String.Empty);
        }

        /// <summary>
        /// Serializes the whole list under ManagedDevice/DeviceList and returns formatted text.
        /// With store set to true, each entry's Changed flag is cleared as soon as the entry is
        /// written, so the flags are reset at serialization time, before Write stores anything.
        /// </summary>
        public static string ListToXml(List<PnpObject> list, bool store)
        {
            XmlDocument doc;
            XmlNode root;

            XmlHelper.CreateDocument("ManagedDevice", out doc, out root);
            XmlNode node = XmlHelper.AddElement("DeviceList", null, root);
            foreach (PnpObject s in list)
            {
                s.ToXml(node);
                if (store)
                {
                    s.Changed = false;
                }
            }
            return XmlHelper.FormatOutput(doc);
        }

        /// <summary>
        /// Appends one PnpObject per Device element found after the DeviceList element, without
        /// clearing the list first. Nothing is added when FindElement reports that DeviceList is
        /// missing.
        /// </summary>
        public static void ReadListFromXml(string xml, List<PnpObject> list)
        {
            bool state;

            using (XmlReader reader = XmlHelper.FindElement(xml, "DeviceList", out state))
            {
                if (state)
                {
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element && reader.Name == "Device")
                        {
                            // ReadSubtree limits parsing to this Device element. The extra Read
                            // moves the sub-reader onto the element itself, so FromXml can read
                            // its attributes.
                            using (XmlReader subTree = reader.ReadSubtree())
                            {
                                subTree.Read();
                                PnpObject parser = new PnpObject();
                                parser.FromXml(subTree);
                                // Clears the flag that FromXml may have raised through
                                // DisabledByDALTALIX, so entries just loaded do not count as changes.
                                parser.Changed = false;
                                list.Add(parser);
                            }
                        }
                        else if (reader.NodeType == XmlNodeType.Element)
                        {
                            // Any other element is skipped by opening a sub-reader and disposing
                            // it at once. This moves the outer reader to the end of that element,
                            // so its children are never visited.
                            using (XmlReader subTree = reader.ReadSubtree())
                            {
                            }
                        }
                    }
                }
            }
        }
        /******************************************************
        * Method: Write
        *
        * Description: Writes the managed device list data to a xml file
        *
        * Parameters: list - the list of managed devices
        *
        * Returns: int - result code (zero == OK)
        *
        *******************************************************/
        public static int Write(List<PnpObject> list, bool bforce, bool bSupport)
        {
            int code = 0;
            bool bChanged = false;
            string name = DATA_STORE_DOC;

            // The scan stops at the first changed entry; entries before it are logged as
            // unchanged.
            foreach (PnpObject p in list)
            {
                if (p.Changed)
                {
                    Service.Log.Write(LogSeverity.Alert, LogCat.USB, "Managed Device store: {0} changed", p.osDeviceID);
                    bChanged = true;
                    break;
                }
                else
                {
                    Service.Log.Write(LogSeverity.Normal, LogCat.USB, "Managed Device store: {0} did NOT change.", p.osDeviceID);
                }
            }

            // Any of the three flags triggers serialization. The encrypted store is written for
            // bforce or a change, and the support file for bSupport or a change. Example: bforce
            // false, bSupport true and nothing changed writes only the support file; bforce true
            // with nothing changed writes only the encrypted store.
            if (bforce || bSupport || bChanged)
            {
                string output = ListToXml(list, false);
                if (bforce || bChanged)
                {
                    Service.Log.Write(LogSeverity.Normal, LogCat.USB, "Managed Device Store - Write: bforce ({0}) || bChanged ({1}) one of these are true, so update secure store doc.", bforce, bChanged);
                    using (EncStore store = new ServiceStore("Managed Device Store", false, false))
                    {
                        code = store.WriteEncryptedFile(name, output);
                        if (code != 0)
                        {
                            Service.Log.Write(LogSeverity.Error, LogCat.USB, "Wrote Managed Device to store, err: 0x{0:x}", code);
                            // A failed encrypted write returns its code at once, so the support
                            // copy is not written in that case.
                            return code;
                        }
                        else
                        {
                            Service.Log.Write(LogSeverity.Alert, LogCat.USB, "Wrote Managed Device Store");
                            foreach (PnpObject p in list)
                            {
                                p.Changed = false;
                            }
                        }
                    }
                }

                if (bSupport || bChanged)
                {
                    Service.Log.Write(LogSeverity.Normal, LogCat.USB, "Managed Device Store - Write: bforce ({0}) || bChanged ({1}) one of these are true, so update support doc.", bforce, bChanged);
                    string supportFile = Service.Directories.GetSupportFilePath(name);
                    // A failure writing the support copy is logged but not returned, so code stays
                    // at the encrypted store's result, or zero.
                    try
                    {
                        Helper.WriteUTF8File(supportFile, output);
                    }
                    catch (Exception e)
                    {
                        Service.Log.Write(LogSeverity.Error, LogCat.USB, e, "Cannot write {0}", supportFile);
                    }
                }
            }
            else
            {
                Service.Log.Write(LogSeverity.Normal, LogCat.USB, "Managed Device Store - Write: bforce || bSupport || bChanged all are false");
            }
            return code;
        }

        /******************************************************
        * Method: Read
        *
        * Description: Reads the managed device list from the encrypted store.
        *
        * Parameters: list - the list of managed devices
        *
        * Returns: int - result code (zero == OK)
        *
        *******************************************************/
        public static int Read(List<PnpObject> list)
        {
            int code;
            const string name = DATA_STORE_DOC;

            string xml;

            Service.Log.Write(LogSeverity.Normal, LogCat.USB, "Managed Device Store - Read");

            using (var store = new ServiceStore("Managed Device Store - Read", false, false))
            {
                code = store.ReadEncryptedFile(name, out xml);
                // Zero means the XML was read, and its entries are appended to the caller's list.
                // Code 2 is logged and reported to the caller as zero with the list left as it
                // was. Any other code is returned unchanged.
                if (code == 0)
                {
                    // The decrypted XML is passed as a log argument with MSG_SENSITIVE_HIDE
                    // sensitivity.
                    Service.Log.Write(LogSeverity.Alert, LogCat.USB, eSensitivity.MSG_SENSITIVE_HIDE, "Successful read Managed Device Store {0} from store {1}", name, xml);
                    ReadListFromXml(xml, list);
                }
                else if (code == 2)
                {
                    Service.Log.Write(LogSeverity.Alert, LogCat.USB, "failed read of Managed Device Store from store, creating new document, 0x{0:x}, {1}", code, name);
                    code = 0;
                }
                else
                {
                    Service.Log.Write(LogSeverity.Error, LogCat.USB, "failed read of Managed Device Store from store, 0x{0:x}, {1}", code, name);
                }
            }

            return code;
        }

        /******************************************************
        * Method: EnumerateSubKey
        *
        * Description: Enumerate through the USB registry reportable exceptions
        *
        * Parameters: List<PnpObject> - the list of pnp devices
        *
        * Returns: void 
        *******************************************************/
        public static void EnumerateSubKey(List<PnpObject> list)
        {
            // Builds the HDC key path through RegHelper. The subkey named by RegSubKeyName beneath
            // it is opened under HKEY_LOCAL_MACHINE, and a missing key adds nothing.
            string regKeyPath = RegHelper.GetRegKeyPath(@"SOFTWARE\Novell-DALTALIX", "HDC");

            //subkeys are case insensitive
            try
            {
                using (RegistryKey subKey = Registry.LocalMachine.OpenSubKey(RegHelper.GetRegKeyPath(regKeyPath, RegSubKeyName)))
                {
                    if (subKey != null)
                        foreach (string s in subKey.GetSubKeyNames())
                        {
                            using (RegistryKey exception = subKey.OpenSubKey(s))
                            {
                                PnpObject pnpObj = new PnpObject();
                                // exception.Name is the full key path, which RegHelper is given to
                                // read values. An entry without a PnpId value is skipped.
                                pnpObj.osDeviceID = RegHelper.GetRegistryString(exception.Name, "PnpId", string.Empty);
                                if (String.IsNullOrEmpty(pnpObj.osDeviceID))
                                {
                                    Service.Log.Write(LogSeverity.Error, pnpObj, "EnumerateSubKey: {0}, failed osDeviceID", exception.Name);
                                    continue; //don't even bother 
                                }
                                pnpObj.ReportId = RegHelper.GetRegistryString(exception.Name, "ReportId", String.Empty);
                                // A true value here raises Changed through the setter, so such
                                // entries count as changed when Write next runs.
                                pnpObj.DisabledByDALTALIX = RegHelper.GetRegistryBool(exception.Name, RegSubKeyName, false);
                                Service.Log.Write(LogSeverity.Normal, pnpObj, "EnumerateSubKey: {0} added to list", exception.Name);
                                list.Add(pnpObj);
                            }
                        }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the enumeration, and entries already added stay in the list.
                Service.Log.Write(LogSeverity.Error, LogCat.USB, ex, "Failed EnumerateSubKey: exception");
            }
        }
        #endregion
    }
}
