/*
 * Keeps a lock-guarded map of USB device records keyed by report id, and saves and loads it.
 * UpdateCache loads the store once, advances a refresh counter and hands a fresh scan to
 * UpdateList. UpdateList uses CreateList to expand each scanned device into a base entry plus
 * child entries, matches them to stored entries by OS device id, and stamps each present entry
 * with the counter so absent entries drop to zero. Access decisions and report details are set on
 * stored entries by report id. Write serializes the map to XML, saves an encrypted copy and a
 * plain support copy, logs changes and posts an event, while Read and ReadListFromXml load the map
 * back. A separate static path builds a new map from older registry records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.AccessControl;
using System.Xml;
using DALTALIX;
using DALTALIX.Collections.Generic;
using DALTALIX.Event;
using DALTALIX.HDC.Config;
using DALTALIX.HDC.Devices;
using DALTALIX.Log;
using DALTALIX.Store;
using DALTALIXApp;
using DALTALIXAdmin.Properties;


namespace DALTALIX.USB
{
    /// <summary>
    /// Serves as the log source and event producer for its own writes. The map and counter below
    /// are only touched under m_monitor, except by the static helpers, which work on whatever map
    /// they are given and depend on the caller holding the lock.
    /// </summary>
    public sealed class USBDeviceStore : IEventProducer, IComponentBase, ILogSource
    {
        /// <summary>
        /// Stamp for the current scan. It starts at 0 and is incremented before each merge, so the
        /// first scan stamps entries with 1 and 0 can stand for not connected.
        /// </summary>
        private int m_refreshCounter;
        /// <summary>
        /// File name used both for the encrypted store and for the support copy written under the
        /// support directory.
        /// </summary>
        public const string DATA_STORE_DOC = "ManagedUSBStore.xml";
        /// <summary>
        /// Subkey, under the HDC registry path built in EnumerateSubKey, whose child keys the
        /// registry import reads.
        /// </summary>
        private const string RegSubKeyName = "usb";
        private const string REG_ASSOCIATION = "Association";

        /// <summary>
        /// Returns Singleton&lt;USBDeviceStore&gt;.Instance; the constructor is private, so this is
        /// the only way in.
        /// </summary>
        public static USBDeviceStore Instance
        {
            get { return Singleton<USBDeviceStore>.Instance; }
        }

        /// <summary>
        /// Live map keyed by ReportId. Clear and LoadManagedDevices replace it outright, so read or
        /// iterate it only while holding m_monitor.
        /// </summary>
        private NoThrowDictionary<string, IUSBStoredDevice> m_managedList = new NoThrowDictionary<string, IUSBStoredDevice>();
        /// <summary>
        /// Guards m_managedList, m_refreshCounter and the load-once check in LoadManagedDevices.
        /// </summary>
        private object m_monitor = new object();

        private USBDeviceStore()
        {
            // Nothing is read here; the first LoadManagedDevices call reads the store.
            StoreLoaded = false;
        }

        // generic service interface
        #region IComponentBase Members
        public string ObjectName
        {
            get { return "USB Device Store"; }
        }
        #endregion
        #region Log4Z Members
        /// <summary>
        /// These members identify the store to the logging calls that pass this, under the USB
        /// feature and category at medium sensitivity.
        /// </summary>
        public DALTALIXFeature Feature
        {
            get { return DALTALIXFeature.USB; }
        }

        public LogCat LCat
        {
            get { return LogCat.USB; }
        }

        public LogCat LCat2
        {
            get { return LogCat.UNQUALIFIED; }
        }

        public eSensitivity Sensitivity
        {
            get { return eSensitivity.MED; }
        }
        #endregion

        /// <summary>
        /// Swaps in an empty map and force-writes both the encrypted store and the support copy. An
        /// empty map has no Changed entry, so nothing is logged per device and no change event is
        /// posted.
        /// </summary>
        public void Clear(IEventProducer producer)
        {
            lock (m_monitor)
            {
                m_managedList = new NoThrowDictionary<string, IUSBStoredDevice>();
                Write(producer, true, true);
            }
        }

        /// <summary>
        /// Returns a new list holding the same device objects as the live map. Changes made to the
        /// items reach the store, but adding to or removing from the list does not.
        /// </summary>
        public List<IUSBStoredDevice> CurrentList()
        {
            List<IUSBStoredDevice> list1 = new List<IUSBStoredDevice>();
            lock (m_monitor)
            {
                foreach (KeyValuePair<string, IUSBStoredDevice> current in m_managedList)
                {
                    list1.Add(current.Value);
                }
            }
            return list1;
        }

        /// <summary>
        /// Builds a separate dictionary with the same keys and each device's Clone(), taken under
        /// the lock so the snapshot reflects a single moment of the map.
        /// </summary>
        public NoThrowDictionary<string, IUSBStoredDevice> CopyDictionary()
        {
            NoThrowDictionary<string, IUSBStoredDevice> dictionary = new NoThrowDictionary<string, IUSBStoredDevice>();
            lock (m_monitor)
            {
                foreach (KeyValuePair<string, IUSBStoredDevice> current in m_managedList)
                {
                    dictionary.Add(current.Key, (IUSBStoredDevice)current.Value.Clone());
                }
            }
            return dictionary;
        }

        /// <summary>
        /// Looks up the stored entry by the given device's ReportId and clears its report list; an
        /// unknown id does nothing. Every entry this class stores is created as a USBManagedDevice,
        /// which the cast relies on.
        /// </summary>
        public void ClearReportList(IUSBStoredDevice inf)
        {
            lock (m_monitor)
            {
                IUSBStoredDevice storedDevice = Find(m_managedList, inf.ReportId);
                if (storedDevice != null)
                {
                    ((USBManagedDevice)storedDevice).ClearReportList();
                }
            }
        }

        /// <summary>
        /// Records a report's boot id and time on the stored entry matching inf.ReportId. Nothing
        /// is written to disk here; the values stay in memory until the next Write.
        /// </summary>
        public void UpdateReportInfo(IUSBStoredDevice inf, string bootId, DateTime reportTime)
        {
            lock (m_monitor)
            {
                IUSBStoredDevice storedDevice = Find(m_managedList, inf.ReportId);
                if (storedDevice != null)
                {
                    USBManagedDevice usbManagedDevice = (USBManagedDevice)storedDevice;
                    usbManagedDevice.ReportBootId = bootId;
                    usbManagedDevice.ReportTime = reportTime;
                }
            }
        }

        /// <summary>
        /// Copies the result of an access decision onto the stored entry found by inf.ReportId: the
        /// access, whether it came from a bus-level or default match, the control that matched and
        /// any secondary matches. An unknown id is ignored, and nothing is saved until a later
        /// Write.
        /// </summary>
        public void UpdateDeviceAccess(IUSBStoredDevice inf, USBAccess access, bool busAccessMatch, bool defaultAccessMatch, USBControl accessControl, List<USBControl> secondaryMatches)
        {
            lock (m_monitor)
            {
                IUSBStoredDevice storedDevice = Find(m_managedList, inf.ReportId);
                if (storedDevice != null)
                {
                    USBManagedDevice usbManagedDevice = (USBManagedDevice)storedDevice;
                    usbManagedDevice.Access = access;
                    usbManagedDevice.MatchedBusAccess = busAccessMatch;
                    usbManagedDevice.MatchedDefault = defaultAccessMatch;
                    usbManagedDevice.MatchedControl = accessControl;
                    usbManagedDevice.MatchedSecondaryControls = secondaryMatches;
                }
            }
        }

        /// <summary>
        /// Read under the lock. The private setter takes no lock of its own and is only used inside
        /// UpdateCache, which already holds it.
        /// </summary>
        public int RefreshCounter
        {
            get
            {
                lock (m_monitor)
                {
                    return m_refreshCounter; 
                }
            }

            private set { m_refreshCounter = value; }
        }

        /// <summary>
        /// Merges one scan into managedList and returns true if any entry was added or reported
        /// Changed. It takes no lock, so callers sharing the live map must hold m_monitor. Matched
        /// and new entries get Connected = refreshCnt and every other entry is zeroed at the end;
        /// newInList receives the report ids of entries that were added.
        /// </summary>
        public static bool UpdateList(int refreshCnt, bool currentCfgOnly, List<IUSBDevice> deviceList, NoThrowDictionary<string, IUSBStoredDevice> managedList, List<string> newInList)
        {
            bool changed = false;
            // Filled on first need and reused for the rest of the loop, so this class of devices
            // is enumerated at most once per call.
            List<Device> networkAdapterList = null;
            // Only devices whose ClassGUID equals this fixed value get NetCfgInstanceId values,
            // collected from an enumeration of that same class.
            Guid classGuid = new Guid("{0x4d36e972, 0xe325, 0x11ce, {0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18}}");
            foreach (IUSBDevice inf in deviceList)
            {
                Guid guid = Guid.Empty;
                List<string> netCfgIdList = new List<string>();
                // A missing or malformed ClassGUID throws here. The exception is swallowed and
                // guid stays Guid.Empty, which never equals classGuid, so the device simply gets
                // no network ids.
                try
                {
                    guid = new Guid(inf.ClassGUID);
                }
                catch (Exception ex)
                {
                    ex.ToString();
                }
                if (classGuid.Equals(guid))
                {
                    if (networkAdapterList == null)
                    {
                        Device.EnumerateDevices(classGuid, out networkAdapterList);
                    }

                    foreach (Device device in networkAdapterList)
                    {
                        // Pairs the scanned device with the enumerated one by instance id,
                        // ignoring case; enumerated devices without a NetCfgInstanceId add
                        // nothing.
                        if (string.Compare(inf.InstanceID, device.PNPID, true) == 0 && !string.IsNullOrEmpty(device.NetCfgInstanceId))
                            netCfgIdList.Add(device.NetCfgInstanceId);
                    }
                }
                
                // With currentCfgOnly true, only the current configuration is expanded. The
                // netCfgIdList gathered above applies to every entry made from this device, both
                // base and children.
                List<IUSBStoredDevice> list = CreateList(inf, currentCfgOnly);
                foreach (USBManagedDevice usbManagedDevice in list)
                {
                    IUSBStoredDevice usbStoredDevice = Find(managedList, usbManagedDevice);
                    if (null == usbStoredDevice)
                    {
                        // A new entry with no report id gets a fresh GUID in the 32-hex-digit N
                        // format, which also becomes its dictionary key.
                        if (string.IsNullOrEmpty(usbManagedDevice.ReportId))
                        {
                            usbManagedDevice.ReportId = Guid.NewGuid().ToString("N");
                        }
                        usbManagedDevice.Connected = refreshCnt;
                        StringListHelper.Add(usbManagedDevice.NetworkCardList, netCfgIdList, true);
                        managedList.Add(usbManagedDevice.ReportId, usbManagedDevice);
                        newInList.Add(usbManagedDevice.ReportId);
                        changed = true;
                    }
                    else
                    {
                        // An existing entry keeps its report id and history. Update folds in the
                        // new scan and the network ids, and the entry's Changed flag decides
                        // whether this call reports a change.
                        USBManagedDevice managedDevice = ((USBManagedDevice)usbStoredDevice);
                        managedDevice.Update(usbManagedDevice, netCfgIdList);
                        changed |= managedDevice.Changed;
                        managedDevice.Connected = refreshCnt;
                    }

                    
                }
            }
            // Final sweep: an entry not stamped in this scan, or stamped but inactive, is marked
            // disconnected. With refreshCnt 5, an active entry seen now keeps 5, an entry last
            // seen at 4 drops to 0, and an inactive entry seen now also drops to 0.
            foreach (KeyValuePair<string, IUSBStoredDevice> current in managedList)
            {
                USBManagedDevice usbManagedDevice2 = (USBManagedDevice)current.Value;
                if (usbManagedDevice2.Connected != refreshCnt || !usbManagedDevice2.Active)
                {
                    usbManagedDevice2.Connected = 0;
                }
            }
            return changed;
        }

        /// <summary>
        /// Entry point for a new scan. Under the lock it makes sure the store is loaded, advances
        /// the counter and merges current configurations only. The support copy is always written;
        /// the encrypted store and the event follow only when Write finds a changed entry. The
        /// return value comes from UpdateList, not from the write.
        /// </summary>
        public bool UpdateCache(string reason, List<IUSBDevice> deviceList)
        {
            lock (m_monitor)
            {
                List<string> newInList = new List<string>();
                // LoadManagedDevices takes the same lock again; Monitor locks are reentrant, so
                // this does not deadlock.
                LoadManagedDevices();
                RefreshCounter++;
                bool flag = UpdateList(RefreshCounter, true, deviceList, m_managedList, newInList);
                Write(this, m_managedList, false, true);
                return flag;
            }
        }

        /// <summary>
        /// Expands one scanned device into entries. With currentOnly false it walks config numbers
        /// 0 to NumConfigs - 1; for example, NumConfigs 2 gives configs 0 and 1, and each pass
        /// appends a base entry.
        /// </summary>
        public static List<IUSBStoredDevice> CreateList(IUSBDevice device, bool currentOnly)
        {
            List<IUSBStoredDevice> list = new List<IUSBStoredDevice>();
            if (currentOnly)
            {
                CreateList(device, device.CurrentConfig, list);
            }
            else
            {
                // When NumConfigs is 0 the loop body never runs and the list comes back empty.
                for (byte configNum = 0; configNum < device.NumConfigs; configNum += 1)
                {
                    CreateList(device, configNum, list);
                }
            }
            return list;
        }

        /// <summary>
        /// Appends the base entry for one configuration before any of its children. Each child
        /// instance id beginning with USB\ that resolves to an OS device becomes its own entry,
        /// with the base device's id as its parent. Other child ids only go into the base entry's
        /// association list, and the interfaces are then spread over these entries.
        /// </summary>
        private static void CreateList(IUSBDevice device, byte configNum, List<IUSBStoredDevice> list)
        {
            List<string> associationList = new List<string>();
            USBManagedDevice usbManagedDevice = new USBManagedDevice();
            usbManagedDevice.SetupBase(device, configNum);
            list.Add(usbManagedDevice);
            List<USBInterface> list2;
            // Only the current configuration gets child entries and associations; other
            // configurations produce a base entry alone.
            if (configNum == device.CurrentConfig)
            {
                foreach (string current in device.ChildInstanceIdList)
                {
                    if (current.StartsWith("USB\\"))
                    {
                        Device device2 = new Device(current);
                        // Child ids that do not resolve to an OS device instance are dropped: they
                        // become neither entries nor associations.
                        if (device2.InstFound)
                        {
                            USBManagedDevice usbManagedDevice2 = new USBManagedDevice();
                            usbManagedDevice2.SetupBase(device, configNum);
                            // Order matters: SetupBase set osDeviceID to the parent device's id,
                            // which is moved to osDeviceParentID before the child id replaces it.
                            usbManagedDevice2.osDeviceParentID = usbManagedDevice2.osDeviceID;
                            usbManagedDevice2.osDeviceID = current;
                            // Joins the friendly name and description, then trims spaces and
                            // colons from both ends. An empty friendly name therefore yields just
                            // the description instead of a leading ": ".
                            usbManagedDevice2.osDescription = string.Format("{0}: {1}", device2.FriendlyName, device2.Description).Trim(new char[]
                            {
                                ' ', ':'
                            });
                            usbManagedDevice2.osDeviceClass = device2.ClassGuid;
                            list.Add(usbManagedDevice2);
                        }
                    }
                    else
                    {
                        associationList.Add(current);
                    }
                }
            }
            // Assigned after the loop, so for a configuration other than the current one the base
            // entry gets an empty association list.
            usbManagedDevice.AssociationList = associationList;
            // A zero return from InterfaceList counts as success, and interfaces are only
            // distributed in that case.
            bool flag = device.InterfaceList(configNum, out list2) == 0;
            if (flag)
            {
                foreach (USBInterface current2 in list2)
                {
                    IUSBStoredDevice usbStoredDevice = null;
                    // Only an active base entry tries to give an interface to a child. The target
                    // is the first entry whose id starts with the interface's sub-id or extends the
                    // base device id; for example, vendor 0x1234, product 0xABCD and interface 2
                    // give USB\VID_1234&PID_ABCD&MI_02. If no entry matches, the base entry takes
                    // the interface.
                    if (usbManagedDevice.Active)
                    {
                        string subPnpId = string.Format("USB\\VID_{0:X04}&PID_{1:X04}&MI_{2:X02}", usbManagedDevice.VendorID, usbManagedDevice.ProductID, current2.usbInterface);
                        usbStoredDevice = USBDeviceStore.FindWithSubPnpId(list, subPnpId, usbManagedDevice.osDeviceID);
                    }
                    if (usbStoredDevice == null)
                    {
                        usbStoredDevice = usbManagedDevice;
                    }
                    // InList checks both the interface number and the class, so the same pair is
                    // never added twice to one entry.
                    if (!USBInterface.InList(usbStoredDevice.InterfaceList, current2.usbInterface, current2.DeviceClass))
                    {
                        usbStoredDevice.InterfaceList.Add(current2);
                    }
                }
            }
            // When the configuration does not report exactly one interface and the device itself
            // declares a nonzero class, a synthetic interface 0 is added carrying the device-level
            // class, subclass and protocol. It goes to both the matching entry and the base entry,
            // each guarded against duplicates.
            if (list2.Count != 1 && device.DeviceClass != 0)
            {
                IUSBStoredDevice usbStoredDevice2 = null;
                USBInterface item = new USBInterface
                {
                    Configuration = device.CurrentConfig,
                    usbInterface = 0,
                    DeviceClass = device.DeviceClass,
                    DeviceSubClass = device.DeviceSubClass,
                    DeviceProtocol = device.DeviceProtocol
                };
                if (usbManagedDevice.Active)
                {
                    string subPnpId2 = string.Format("USB\\VID_{0:X04}&PID_{1:X04}&MI_{2:X02}", usbManagedDevice.VendorID, usbManagedDevice.ProductID, 0);
                    usbStoredDevice2 = USBDeviceStore.FindWithSubPnpId(list, subPnpId2, usbManagedDevice.osDeviceID);
                }
                if (usbStoredDevice2 == null)
                {
                    usbStoredDevice2 = usbManagedDevice;
                }
                if (!USBInterface.InList(usbStoredDevice2.InterfaceList, 0, item.DeviceClass))
                {
                    usbStoredDevice2.InterfaceList.Add(item);
                }
                if (!USBInterface.InList(usbManagedDevice.InterfaceList, 0, item.DeviceClass))
                {
                    usbManagedDevice.InterfaceList.Add(item);
                }
            }
        }
        /// <summary>
        /// Linear, case-insensitive search of the live map by osDeviceID; returns the first hit or
        /// null.
        /// </summary>
        public IUSBStoredDevice FindByInstanceID(string instanceID)
        {
            lock (m_monitor)
            {
                foreach (KeyValuePair<string, IUSBStoredDevice> current in m_managedList)
                {
                    if (string.Compare(current.Value.osDeviceID, instanceID, true) == 0)
                    {
                        return current.Value;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Case-insensitive test of whether any entry in a plain list carries the given OS device
        /// id.
        /// </summary>
        public static bool Contains(List<IUSBStoredDevice> list, string pnpId)
        {
            foreach (IUSBStoredDevice current in list)
            {
                if (string.Compare(current.osDeviceID, pnpId, true) == 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Matches on both class GUID and OS device id, with the id compared ignoring case; the
        /// first match wins.
        /// </summary>
        public static IUSBStoredDevice Find(NoThrowDictionary<string, IUSBStoredDevice> list, Guid classGuid, string pnpId)
        {
            foreach (KeyValuePair<string, IUSBStoredDevice> current in list)
            {
                IUSBStoredDevice storedDevice = current.Value;
                if (classGuid == storedDevice.osDeviceClass && string.Compare(storedDevice.osDeviceID, pnpId, true) == 0)
                {
                    return storedDevice;
                }
            }
            return null;
        }

        /// <summary>
        /// Direct lookup by report id; callers in this class treat a null result as an unknown id.
        /// </summary>
        public static IUSBStoredDevice Find(NoThrowDictionary<string, IUSBStoredDevice> list, string reportId)
        {
            return list[reportId];
        }

        /// <summary>
        /// Matches by OS device id only, ignoring case; UpdateList relies on this to pair fresh
        /// scan entries with stored ones.
        /// </summary>
        public static IUSBStoredDevice Find(NoThrowDictionary<string, IUSBStoredDevice> list, IUSBStoredDevice md)
        {
            foreach (KeyValuePair<string, IUSBStoredDevice> current in list)
            {
                if (string.Compare(current.Value.osDeviceID, md.osDeviceID, true) == 0)
                {
                    return current.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first entry, in list order, whose non-empty id starts with subPnpId or
        /// extends baseOsDeviceID, both compared ignoring case. Entries with no id, and the base
        /// entries whose id is baseOsDeviceID itself, are skipped; null means no child matched.
        /// </summary>
        public static IUSBStoredDevice FindWithSubPnpId(List<IUSBStoredDevice> list, string subPnpId, string baseOsDeviceID)
        {
            foreach (IUSBStoredDevice current in list)
            {
                if (!string.IsNullOrEmpty(current.osDeviceID))
                {
                    if (current.osDeviceID.StartsWith(subPnpId, StringComparison.InvariantCultureIgnoreCase) || (current.osDeviceID.StartsWith(baseOsDeviceID, StringComparison.InvariantCultureIgnoreCase) && string.Compare(current.osDeviceID, baseOsDeviceID, true) != 0))
                        return current;
                }
            }
            return null;
        }
        /// <summary>
        /// Serializes every entry under ManagedUSBDevices/DeviceList. With saving true, each
        /// entry's change list is cleared right after it is written, so Write must log the changes
        /// before calling this.
        /// </summary>
        public static string ListToXml(NoThrowDictionary<string, IUSBStoredDevice> list, bool saving)
        {
            XmlDocument pXDocOut;
            XmlNode pNodeOut;
            XmlHelper.CreateDocument("ManagedUSBDevices", out pXDocOut, out pNodeOut);
            XmlNode xmlNode = XmlHelper.AddElement("DeviceList", null, pNodeOut, null);
            foreach (KeyValuePair<string, IUSBStoredDevice> current in list)
            {
                IUSBStoredDevice storedDevice = current.Value;
                storedDevice.ToXml(xmlNode);
                if (saving)
                {
                    ((USBManagedDevice)storedDevice).ClearChangeList();
                }
            }
            return XmlHelper.FormatOutput(pXDocOut);
        }

        /// <summary>
        /// Produces the same XML shape for a plain list but leaves change lists alone, so it can be
        /// used for output that is not a save.
        /// </summary>
        public static string ListToXml(List<IUSBStoredDevice> list)
        {
            XmlDocument pXDocOut;
            XmlNode pNodeOut;
            XmlHelper.CreateDocument("ManagedUSBDevices", out pXDocOut, out pNodeOut);
            XmlNode xmlNode = XmlHelper.AddElement("DeviceList", null, pNodeOut, null);
            foreach (IUSBStoredDevice current in list)
            {
                current.ToXml(xmlNode);
            }
            return XmlHelper.FormatOutput(pXDocOut);
        }

        /// <summary>
        /// Reads every element after the DeviceList start. Each Device subtree becomes a
        /// USBManagedDevice keyed by its ReportId; any other element has its subtree opened and
        /// disposed so the outer reader moves past it. If DeviceList is absent, the list is left
        /// untouched.
        /// </summary>
        private static void ReadListFromXml(string xml, NoThrowDictionary<string, IUSBStoredDevice> list)
        {
            bool isFound;
            using (XmlReader xmlReader = XmlHelper.FindElement(xml, "DeviceList", out isFound))
            {
                if (isFound)
                {
                    while (xmlReader.Read())
                    {
                        if (xmlReader.NodeType == XmlNodeType.Element)
                        {
                            if (xmlReader.Name == "Device")
                            {
                                using (XmlReader xmlReader2 = xmlReader.ReadSubtree())
                                {
                                    xmlReader2.Read();
                                    USBManagedDevice usbManagedDevice = new USBManagedDevice();
                                    usbManagedDevice.FromXml(xmlReader2);
                                    // Freshly loaded entries start with empty change and report
                                    // lists, so they carry no pending changes or report data.
                                    usbManagedDevice.ClearChangeList();
                                    usbManagedDevice.ClearReportList();
                                    list.Add(usbManagedDevice.ReportId, usbManagedDevice);
                                }
                            }
                            else
                            {
                                using (xmlReader.ReadSubtree())
                                {
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Set once the first load attempt finishes, even a failed one; setting it to false makes
        /// the next LoadManagedDevices call read the store again.
        /// </summary>
        public bool StoreLoaded { get; set; }

        /// <summary>
        /// Reads the store into a fresh map on the first call only; later calls return at once. A
        /// failed read still marks the store as loaded, so the map stays empty from then on unless
        /// StoreLoaded is reset.
        /// </summary>
        public void LoadManagedDevices()
        {
            lock (m_monitor)
            {
                if (!StoreLoaded)
                {
                    m_managedList = new NoThrowDictionary<string, IUSBStoredDevice>();
                    // Only a nonzero result from Read is logged here; Read has already turned the
                    // code it treats as a new document into 0.
                    if (Read(m_managedList) != 0)
                    {
                        Service.Log.SystemWrite(LogSeverity.FAULT, this, "USB Device Store Document is missing.");
                    }
                    StoreLoaded = true;
                }
            }
        }

        /// <summary>
        /// The caller must hold m_monitor or own the map. The first changed entry sets flag; its
        /// details and change list are logged, then the scan stops, so later changed entries are
        /// not logged. bforce or a change writes the encrypted store, bSupport or a change writes
        /// the support copy, and only a change with a producer posts an event. Returns 0 or the
        /// error from the encrypted write.
        /// </summary>
        internal int Write(IEventProducer producer, NoThrowDictionary<string, IUSBStoredDevice> list, bool bforce, bool bSupport)
        {
            int num = 0;
            bool flag = false;
            string text = DATA_STORE_DOC;
            foreach (KeyValuePair<string, IUSBStoredDevice> current in list)
            {
                USBManagedDevice usbManagedDevice = (USBManagedDevice)current.Value;
                if (usbManagedDevice.Changed)
                {
                    string value = string.Empty;
                    string value2 = string.Empty;
                    if (usbManagedDevice.Manufacturer.Count > 0)
                    {
                        value = usbManagedDevice.Manufacturer[0].langString;
                    }
                    if (usbManagedDevice.Product.Count > 0)
                    {
                        value2 = usbManagedDevice.Product[0].langString;
                    }
                    Service.Log.Write(LogSeverity.INFO, this, "Managed USB store: {0}/\"{1}\", vendor: {2}/{3}, product: {4}/{5} changed", new object[]
					{
						usbManagedDevice.osDeviceID, 
						usbManagedDevice.osDescription, 
						usbManagedDevice.VendorID, 
						value, 
						usbManagedDevice.ProductID, 
						value2
					});
                    foreach (ParmString current2 in usbManagedDevice.ChangeList)
                    {
                        // Each change holds the old and new values at indexes 0 and 1; a null
                        // value is logged as the word null.
                        string text2 = (current2.Value[0] == null) ? "null" : current2.Value[0].ToString();
                        string text3 = (current2.Value[1] == null) ? "null" : current2.Value[1].ToString();
                        Service.Log.Write(LogSeverity.INFO, this, "USB store changes: {0}, {1} -> {2}", new object[]
						{
							current2.Tag, 
							text2, 
							text3
						});
                    }
                    flag = true;
                    break;
                }
            }
            // The XML is built once and shared by both outputs. The change lists are cleared only
            // once the encrypted store is written, so a failed write keeps them for the next one.
            if (bforce || bSupport || flag)
            {
                string text4 = ListToXml(list, false);
                if (bforce || flag)
                {
                    using (ServiceStore serviceStore = new ServiceStore("Managed USB Store", false, false))
                    {
                        num = serviceStore.WriteEncryptedFile(text, text4);
                        // A failed encrypted write returns at once, which also skips the support
                        // copy and the event.
                        if (num != 0)
                        {
                            Service.Log.Write(LogSeverity.ERROR, this, "Wrote Managed USB to store, err: 0x{0:x}", new object[]
							{
								num
							});
                            int result = num;
                            return result;
                        }
                        // A failure to add the read permission is only logged and leaves the
                        // return value at 0, because the write itself already succeeded.
                        try
                        {
                            // Grants Read on the stored file to the account resolved from this SID
                            // string.
                            Helper.AddFileSecurity(serviceStore.GetFilePath(text, true), SID.GetName("S-1-1-0"), FileSystemRights.Read, AccessControlType.Allow);
                        }
                        catch (Exception ex)
                        {
                            Service.Log.Write(LogSeverity.FAULT, this, ex, "Failure: writing {0}", new object[]
							{
								text
							});
                        }
                        Service.Log.Write(LogSeverity.INFO, this, "Wrote Managed USB Store");
                        foreach (KeyValuePair<string, IUSBStoredDevice> current in list)
                        {
                            ((USBManagedDevice)current.Value).ClearChangeList();
                        }
                    }
                }
                if (bSupport || flag)
                {
                    string supportFilePath = Service.Directories.GetSupportFilePath(text);
                    // Errors writing the support copy are only logged; the return value reflects
                    // the encrypted write alone.
                    try
                    {
                        Helper.WriteUTF8File(supportFilePath, text4);
                    }
                    catch (Exception ex2)
                    {
                        Service.Log.Write(LogSeverity.ERROR, this, ex2, "Cannot write {0}", new object[]
						{
							supportFilePath
						});
                    }
                }
                // The event goes out only when an entry changed, a producer was given and the
                // event service exists.
                if (flag)
                {
                    if (flag && producer != null)
                    {
                        if (Service.Event != null)
                        {
                            DALTALIXDataEvent @event = new DALTALIXDataEvent(113L, eSensitivity.MED);

                            Service.Event.PostEvent(producer, @event, 0, EventSuppression.loseToEarlierEvent);
                        }
                    }
                }
            }

            return num;
        }

        /// <summary>
        /// Locked wrapper around the internal Write for the live map; the error code it returns is
        /// discarded.
        /// </summary>
        public void Write(IEventProducer producer, bool bforce, bool bSupport)
        {
            lock (m_monitor)
            {
                Write(producer, m_managedList, bforce, bSupport);
            }
        }

        /// <summary>
        /// Reads and decrypts the store and fills list. A result of 2 is logged at INFO and turned
        /// into 0, so the caller starts with an empty map; any other nonzero code is logged as an
        /// error and returned. On success the whole XML is logged at high sensitivity.
        /// </summary>
        private int Read(NoThrowDictionary<string, IUSBStoredDevice> list)
        {
            string text = DATA_STORE_DOC;
            ServiceStore serviceStore = new ServiceStore("Managed USB Store - Read", false, false);
            string xml;
            int num;
            try
            {
                num = serviceStore.ReadEncryptedFile(text, out xml);
                if (0 == num)
                {
                    Service.Log.Write(LogSeverity.INFO, LogCat.USB, eSensitivity.HIGH, "Successful read Managed USB Store {0} from store {1}", new object[]
					{
						text, 
						xml
					});
                    ReadListFromXml(xml, list);
                }
                else
                {
                    if (2 == num)
                    {
                        Service.Log.Write(LogSeverity.INFO, LogCat.USB, "failed read of Managed USB Store from store, creating new document, 0x{0:x}, {1}", new object[]
						{
							num, 
							text
						});
                        num = 0;
                    }
                    else
                    {
                        Service.Log.Write(LogSeverity.ERROR, LogCat.USB, "failed read of Managed USB Store from store, 0x{0:x}, {1}", new object[]
						{
							num,
							text
						});
                    }
                }
            }
            finally
            {
                // Disposes the store object even if reading or parsing throws; any exception still
                // propagates to the caller.
                if (serviceStore != null)
                {
                    ((IDisposable)serviceStore).Dispose();
                }
            }
            return num;
        }

        /// <summary>
        /// Log source for the registry import, told apart from the store itself by its object name
        /// and reached through g_upgradeLogger.
        /// </summary>
        private class UpgradeLogSoure : ILogSource
        {
            #region IComponentBase Members

            public string ObjectName
            {
                get { return "USB Device Store Upgrade"; }
            }

            #endregion

            #region Log4Z Members

            public DALTALIXFeature Feature
            {
                get { return DALTALIXFeature.USB; }
            }

            public LogCat LCat
            {
                get { return LogCat.USB; }
            }

            public LogCat LCat2
            {
                get { return LogCat.UNQUALIFIED; }
            }

            public eSensitivity Sensitivity
            {
                get { return eSensitivity.MED; }
            }

            #endregion
        }

        /// <summary>
        /// Created on the first import by EnumerateSubKey and then shared by all the import
        /// helpers.
        /// </summary>
        private static UpgradeLogSoure g_upgradeLogger;

        /// <summary>
        /// Like the other import helpers, returns true when something failed, not when something
        /// loaded; an exception while reading is logged and counts as a failure.
        /// </summary>
        private static bool LoadAssociationList(Microsoft.Win32.RegistryKey key, List<string> list)
        {
            bool hasError = false;
            list.Clear();
            try
            {
				string path = REG_ASSOCIATION;
                using (Microsoft.Win32.RegistryKey subKey = key.OpenSubKey(path))
                {
                    if (subKey != null)
                    {
                        string[] valueNames = subKey.GetValueNames();
                        foreach (string name in valueNames)
                        {
                            string idStr = RegHelper.GetRegistryString(subKey.Name, name, string.Empty);

                            if (!string.IsNullOrEmpty(idStr))
                            {
                                list.Add(idStr);
                            }
                            else
                            {
                                Service.Log.Write(LogSeverity.ERROR, g_upgradeLogger, "Load Association: {0} no pnp", subKey.Name);
                                hasError = true;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Service.Log.Write(LogSeverity.ERROR, g_upgradeLogger, ex, "LoadLangList: {0} / {1}, exception", key.Name, REG_ASSOCIATION);
                hasError = true;
            }
            return hasError;
        }

        /// <summary>
        /// Clears list, then reads each value under subKeyName whose name parses as hex as a
        /// language id; for example, a value named 409 gives langID 0x409, which is 1033. Names
        /// that are not hex are skipped, and an empty string value logs an error and stops, keeping
        /// the entries already read. A missing subkey leaves the list empty and is not an error.
        /// Returns true on failure.
        /// </summary>
        private static bool LoadLangList(Microsoft.Win32.RegistryKey key, string subKeyName, List<LangString> list)
        {
            bool hasError = false;
            list.RemoveAll(LangString.AlwaysTrue);
            try
            {
                using (Microsoft.Win32.RegistryKey subKey = key.OpenSubKey(subKeyName))
                {
                    if (subKey != null)
                    {
                        string[] valueNames = subKey.GetValueNames();
                        foreach (string name in valueNames)
                        {
                            int idInt;
                            if (int.TryParse(name, System.Globalization.NumberStyles.HexNumber, null, out idInt))
                            {
                                LangString langString = new LangString();
                                langString.langID = idInt;
                                langString.langString = RegHelper.GetRegistryString(subKey.Name, name, String.Empty);
                                if (!string.IsNullOrEmpty(langString.langString))
                                {
                                    list.Add(langString);
                                }
                                else
                                {
                                    Service.Log.Write(LogSeverity.ERROR, g_upgradeLogger, "LoadLangList: {0} / {1} / {2}, invalid format", key.Name, subKeyName, name);
                                    hasError = true;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Service.Log.Write(LogSeverity.ERROR, g_upgradeLogger, ex, "LoadLangList: {0} / {1}, exception", key.Name, subKeyName);
                hasError = true;
            }
            return hasError;
        }

        /// <summary>
        /// Clears list, then reads one interface from each child key of Interface, and each key
        /// must supply all five values. The first missing value stops the whole loop and returns
        /// true, keeping the interfaces already added. Values are cast to byte, so only the low 8
        /// bits survive; for example, 0x1FF becomes 0xFF.
        /// </summary>
        private static bool LoadInterfaceList(Microsoft.Win32.RegistryKey key, List<USBInterface> list)
        {
            bool hasError = false;
            list.RemoveAll(USBInterface.AlwaysTrue);
            try
            {
                using (Microsoft.Win32.RegistryKey subKey = key.OpenSubKey("Interface"))
                {
                    if (subKey != null)
                    {
                        string[] subKeyNames = subKey.GetSubKeyNames();
                        foreach (string name in subKeyNames)
                        {
                            using (Microsoft.Win32.RegistryKey subKey2 = subKey.OpenSubKey(name))
                            {
                                USBInterface usbInterface = new USBInterface();

                                bool valueFound;
                                usbInterface.Configuration = (byte)RegHelper.GetRegistryInt(subKey2.Name, "Configuration", 0, out valueFound);
                                if (!valueFound)
                                {
                                    Service.Log.Write(LogSeverity.ERROR, g_upgradeLogger, "EnumerateSubKey: {0}, failed Configuration", subKey2.Name);
                                    hasError = true;
                                    break;
                                }
                                usbInterface.usbInterface = (byte)RegHelper.GetRegistryInt(subKey2.Name, "Interface", 0, out valueFound);
                                if (!valueFound)
                                {
                                    Service.Log.Write(LogSeverity.ERROR, g_upgradeLogger, "EnumerateSubKey: {0}, failed usbInterface", subKey2.Name);
                                    hasError = true;
                                    break;
                                }
                                usbInterface.DeviceClass = (byte)RegHelper.GetRegistryInt(subKey2.Name, "DeviceClass", 0, out valueFound);
                                if (!valueFound)
                                {
                                    Service.Log.Write(LogSeverity.ERROR, g_upgradeLogger, "EnumerateSubKey: {0}, failed DeviceClass", subKey2.Name);
                                    hasError = true;
                                    break;
                                }
                                usbInterface.DeviceSubClass = (byte)RegHelper.GetRegistryInt(subKey2.Name, "DeviceSubClass", 0, out valueFound);
                                if (!valueFound)
                                {
                                    Service.Log.Write(LogSeverity.ERROR, g_upgradeLogger, "EnumerateSubKey: {0}, failed DeviceSubClass", subKey2.Name);
                                    hasError = true;
                                    break;
                                }
                                usbInterface.DeviceProtocol = (byte)RegHelper.GetRegistryInt(subKey2.Name, "DeviceProtocol", 0, out valueFound);
                                if (!valueFound)
                                {
                                    Service.Log.Write(LogSeverity.ERROR, g_upgradeLogger, "EnumerateSubKey: {0}, failed DeviceProtocol", subKey2.Name);
                                    hasError = true;
                                    break;
                                }
                                list.Add(usbInterface);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Service.Log.Write(LogSeverity.ERROR, g_upgradeLogger, ex, "LoadLangList: {0} / {1}, exception", key.Name, "Interface");
                hasError = true;
            }
            return hasError;
        }

        /// <summary>
        /// Imports each child key under the usb registry key as a new entry with a fresh report id.
        /// A key is skipped with an error logged if ClassGuid or PnpId is empty, any load helper
        /// reports failure, VendorID or ProductID is missing or above 0xFFFF, or usbConfiguration
        /// is missing or above 0xFF. An exception ends the import but keeps the entries already
        /// added.
        /// </summary>
        private static void EnumerateSubKey(NoThrowDictionary<string, IUSBStoredDevice> list)
        {
            if (g_upgradeLogger == null)
            {
                g_upgradeLogger = new UpgradeLogSoure();
            }
            try
            {
                string regkey = RegHelper.GetRegKeyPath("SOFTWARE\\Novell-DALTALIX", "HDC");
                using (Microsoft.Win32.RegistryKey myKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegHelper.GetRegKeyPath(regkey, RegSubKeyName)))
                {
                    if (myKey != null)
                    {
                        string[] subKeyNames = myKey.GetSubKeyNames();
                        foreach (string name in subKeyNames)
                        {
                            using (Microsoft.Win32.RegistryKey subKey = myKey.OpenSubKey(name))
                            {
                                USBManagedDevice newDevice = new USBManagedDevice();

                                newDevice.ReportId = Guid.NewGuid().ToString("N");
                                string guidStr = RegHelper.GetRegistryString(subKey.Name, "ClassGuid", String.Empty);

                                if (string.IsNullOrEmpty(guidStr))
                                {
                                    Service.Log.Write(LogSeverity.ERROR, g_upgradeLogger, "EnumerateSubKey: {0}, failed ClassGuid", subKey.Name);
                                    continue;
                                }
                                newDevice.osDeviceClass = new Guid(guidStr);

                                newDevice.osDeviceID = RegHelper.GetRegistryString(subKey.Name, "PnpId", String.Empty);
                                if (string.IsNullOrEmpty(newDevice.osDeviceID))
                                {
                                    Service.Log.Write(LogSeverity.ERROR, g_upgradeLogger, "EnumerateSubKey: {0}, failed osDeviceID", subKey.Name);
                                    continue;
                                }
                                newDevice.osDescription = RegHelper.GetRegistryString(subKey.Name, "Description", String.Empty);

                                newDevice.osDeviceParentID = RegHelper.GetRegistryString(subKey.Name, "ParentPnpId", String.Empty);

                                if (LoadAssociationList(subKey, newDevice.AssociationList))
                                {
                                    Service.Log.Write(LogSeverity.ERROR, g_upgradeLogger, "EnumerateSubKey: {0}, failed Association", subKey.Name);
                                    continue;
                                }
                                if (LoadLangList(subKey, "Manufacturer", newDevice.Manufacturer))
                                {
                                    Service.Log.Write(LogSeverity.ERROR, g_upgradeLogger, "EnumerateSubKey: {0}, failed Manufacturer", subKey.Name);
                                    continue;
                                }
                                if (LoadLangList(subKey, "Product", newDevice.Product))
                                {
                                    Service.Log.Write(LogSeverity.ERROR, g_upgradeLogger, "EnumerateSubKey: {0}, failed Product", subKey.Name);
                                    continue;
                                }
                                if (LoadLangList(subKey, "SerialNumber", newDevice.SerialNumber))
                                {
                                    Service.Log.Write(LogSeverity.ERROR, g_upgradeLogger, "EnumerateSubKey: {0}, failed SerialNumber", subKey.Name);
                                    continue;
                                }

                                // int.MaxValue is the default for a missing value, so it doubles
                                // as the not-found marker. For example, 0x1234 passes, while
                                // 0x10000 fails the range check.
                                newDevice.VendorID = RegHelper.GetRegistryInt(subKey.Name, "VendorID", int.MaxValue);
                                if (newDevice.VendorID == int.MaxValue || newDevice.VendorID > 0xFFFF)
                                {
                                    Service.Log.Write(LogSeverity.ERROR, g_upgradeLogger, "EnumerateSubKey: {0}, failed VendorID", subKey.Name);
                                    continue;
                                }
                                newDevice.ProductID = RegHelper.GetRegistryInt(subKey.Name, "ProductID", int.MaxValue);
                                if (newDevice.ProductID == int.MaxValue || newDevice.ProductID > 0xFFFF)
                                {
                                    Service.Log.Write(LogSeverity.ERROR, g_upgradeLogger, "EnumerateSubKey: {0}, failed ProductID", subKey.Name);
                                    continue;
                                }

                                // These two values are not checked, so a missing value stays
                                // int.MaxValue in the entry.
                                newDevice.ProductVersion = RegHelper.GetRegistryInt(subKey.Name, "bcdDevice", int.MaxValue);
                                newDevice.USBVersion = RegHelper.GetRegistryInt(subKey.Name, "USBVersion", int.MaxValue);

                                newDevice.usbConfiguration = RegHelper.GetRegistryInt(subKey.Name, "usbConfiguration", int.MaxValue);
                                if (newDevice.usbConfiguration == int.MaxValue || newDevice.usbConfiguration > 0xFF)
                                {
                                    Service.Log.Write(LogSeverity.ERROR, g_upgradeLogger, "EnumerateSubKey: {0}, failed usbConfiguration", subKey.Name);
                                    continue;
                                }

                                if (LoadInterfaceList(subKey, newDevice.InterfaceList))
                                {
                                    Service.Log.Write(LogSeverity.ERROR, g_upgradeLogger, "EnumerateSubKey: {0}, failed InterfaceList", subKey.Name);
                                    continue;
                                }

                                // An absent or unparsable Original value falls back to the current
                                // local time, and first-seen and last-seen start equal.
                                DateTime originalTime;
                                if (!DateTime.TryParse(RegHelper.GetRegistryString(subKey.Name, "Original", string.Empty), out originalTime))
                                {
                                    originalTime = DateTime.Now;
                                }
                                newDevice.FirstSeen = originalTime;
                                newDevice.LastSeen = originalTime;
                                Service.Log.Write(LogSeverity.DEBUG, g_upgradeLogger, "EnumerateSubKey: {0} added to list", subKey.Name);
                                list.Add(newDevice.ReportId, newDevice);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Service.Log.Write(LogSeverity.ERROR, g_upgradeLogger, ex, "Failed EnumerateSubKey: exception", ex);
            }
        }

        /// <summary>
        /// Builds a new map from the registry import alone. It neither touches the live map nor
        /// saves anything, so the caller decides what to merge or write.
        /// </summary>
        public static void Enumerate(out NoThrowDictionary<string, IUSBStoredDevice> list)
        {
            list = new NoThrowDictionary<string, IUSBStoredDevice>();
            EnumerateSubKey(list);
        }
    }
}
