/*
 * Maintains one shared, lock-guarded list of ManagedDevice entries for volumes and portable
 * devices, keyed by PnP instance ID, and saves it as an encrypted XML document plus a plain local
 * copy. Refresh drives the main path: it maps filter volumes to DOS paths, loads the stored list,
 * matches each cached volume to its DOS links and merges it through Add, then folds in the USB
 * cache and saves. Add and UpdateUSBDevices keep one entry per PnP ID and each DOS name on at most
 * one entry, and recompute the Paired flag for entries that share a serial number. A one-time
 * upgrade imports legacy registry keys through EnumerateRegistry, and SetAccessPolicy applies
 * policy to every entry and then forces a save. PathMap and VolumeAccessMatch are small helpers;
 * VolumeAccessMatch records the single reason an access decision was made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Threading;
using System.IO;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Schema;
using Microsoft.Win32;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Diagnostics;

using DALTALIX;
using DALTALIX.HDC;
using HDC = DALTALIX.HDC;
using DALTALIX.Log;
using DALTALIX.Event;
using DALTALIX.Store;
using Menu;
using DALTALIX.WMI;
using DALTALIX.Agent.Discovery;
using DALTALIX.USB;
using DALTALIX.Native.Win32;
using DALTALIX.Native.Win32.USB;
using DALTALIX.Functions.RemediationUtility;

namespace DALTALIX.Volumes
{
    //singleton to represent the collection Allocations
    public sealed class ManagedDeviceMap : ILogSource
    {
        // CLASS_WPD appears to match in both MTP, PTP
        public static readonly Guid CLASS_WPD = new Guid("{eec5ad98-8080-425f-922a-dabf3de3f69a}");

        /// <summary>
        /// Incremented by Write each time a save includes at least one changed entry; it is read
        /// and written only through ChangeCount, which takes m_monitor.
        /// </summary>
        private int m_changeCount = 0;

        /// <summary>
        /// The constructor is private, so the only instance is the one reached through Instance;
        /// the list starts empty until Read, Add or ReadListFromXml fills it.
        /// </summary>
        private ManagedDeviceMap()
        {
            List = new List<ManagedDevice>();
        }

        public string ObjectName { get { return "ManagedDeviceMap"; } }

        public LogCat LCat
        {
            get { return LogCat.Volume; }
        }
        public LogCat LCat2
        {
            get { return LogCat.General; }
        }

        public eSensitivity Sensitivity
        {
            get { return eSensitivity.Normal; }
        }

        /// <summary>
        /// Pass counter that goes up once per Refresh; each volume seen in that pass gets this
        /// value in RefreshCnt, while entries not seen keep the zero set at the start of the pass.
        /// </summary>
        int g_refreshCnt = 0;

        /// <summary>
        /// Guards List and m_changeCount. C# lock is reentrant on the same thread, so locked
        /// methods may call each other, as in Refresh calling UpdateUSBDevices calling Add, without
        /// deadlock.
        /// </summary>
        private object m_monitor = new object();
        /// <summary>
        /// Every caller shares one map through the generic Singleton holder; the private
        /// constructor leaves this as the only way to get an instance.
        /// </summary>
        public static ManagedDeviceMap Instance
        {
            get { return Singleton<ManagedDeviceMap>.Instance; }
        }

        /// <summary>
        /// Document name used both inside the encrypted service store and for the plain copy under
        /// the support directory.
        /// </summary>
        public const string DATA_STORE_DOC = "ManagedVolumeStore.xml";

        /// <summary>
        /// Linear, case-insensitive search that returns the first entry with that PnP ID, or null.
        /// It takes no lock, so callers must already hold m_monitor. Add keeps at most one entry
        /// per PnP ID, so the first match is the only one.
        /// </summary>
        private ManagedDevice FindPnpIdInternal(String PnpId)
        {
            foreach (ManagedDevice md in List)
            {
                if (String.Compare(md.PnpId, PnpId, true) == 0)
                    return md;
            }

            return null;
        }

        /// <summary>
        /// Returns a new list of every entry whose serial number matches case-insensitively, and an
        /// empty list for a null or empty serial, so callers can test Count without a null check.
        /// No lock is taken here; FindViaSerialNumber is the locked entry point.
        /// </summary>
        public List<ManagedDevice> FindSNInternal(String sn)
        {
            List<ManagedDevice> list = new List<ManagedDevice>();
            if (!String.IsNullOrEmpty(sn))
            {
                foreach (ManagedDevice md in List)
                {
                    if (String.Compare(md.SerialNumber, sn, true) == 0)
                    {
                        list.Add(md);
                    }
                }
            }
            return list;
        }

        public List<ManagedDevice> FindViaSerialNumber(String sn)
        {
            lock (m_monitor)
            {
                return FindSNInternal(sn);
            }
        }

        /// <summary>
        /// Returns false when no entry has the given PnP ID, otherwise that entry's DisabledByDALTALIX
        /// flag; the lookup goes through the locked FindViaPnpId.
        /// </summary>
        public bool IsDaltalixDisabled(string pnpId)
        {
            bool retVal = false;
            ManagedDevice md = ManagedDeviceMap.Instance.FindViaPnpId(pnpId);
            if (md != null)
            {
                retVal = md.DisabledByDALTALIX;
            }
            return retVal;
        }

        public ManagedDevice FindViaPnpId(String pnpId)
        {
            lock (m_monitor)
            {
                return FindPnpIdInternal(pnpId);
            }
        }

        /// <summary>
        /// Returns the first entry whose DosDevice list holds the name, compared
        /// case-insensitively, or null; no lock is taken here.
        /// </summary>
        private ManagedDevice FindDosDevice(string dosDevice)
        {
            foreach (ManagedDevice md in List)
            {
                foreach (DosDeviceInfo DosDevInfo in md.DosDevice)
                {
                    if (String.Compare(DosDevInfo.Name, dosDevice, true) == 0)
                        return md;
                }
            }
            return null;
        }

        // a DosDevice name can only be associated with a single Physical PnP volume, so remove any others that are
        // outstanding
        private void RemoveDosNameInternal(string dosName, ManagedDevice sourceMd)
        {
            // sourceMd is skipped so the entry that is receiving the name keeps it; passing null,
            // as RemoveDosName does, strips the name from whichever entry holds it.
            foreach (ManagedDevice md in List)
            {
                if (md != sourceMd)
                {
                    if (md.DosDeviceCount > 0)
                    {
                        DosDeviceInfo found = null;
                        foreach (DosDeviceInfo DosDevInfo in md.DosDevice)
                        {
                            if (String.Compare(DosDevInfo.Name, dosName, true) == 0)
                            {
                                found = DosDevInfo;
                                break;
                            }
                        }
                        // The outer loop stops after the first entry that held the name, relying
                        // on the rule that a DOS name sits on at most one entry. DosDevice is
                        // given a fresh copy of the list instead of being edited in place.
                        if (found != null)
                        {
                            List<DosDeviceInfo> devList = new List<DosDeviceInfo>(md.DosDevice);
                            devList.Remove(found);
                            md.DosDevice = devList;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes portable-type entries whose PortableDeviceName equals the name, or whose USB
        /// device's PDOName equals it, and also any portable entry with no USB device attached,
        /// whatever its name. These comparisons are ordinal and case-sensitive. Entries are
        /// gathered first and removed after the loop, because removing from a List&lt;T&gt; during
        /// foreach throws InvalidOperationException.
        /// </summary>
        private void RemovePortableInternal(string deviceName)
        {
            List<ManagedDevice> RemoveList = new List<ManagedDevice>();
            foreach (ManagedDevice md in List)
            {
                if (md.DriverType == (int)Volume.DriverType.Portable)
                {
                    if (deviceName == md.PortableDeviceName)
                    {
                        RemoveList.Add(md);
                    }
                    else
                    {
                        if (md.deviceUSB != null)
                        {
                            if (deviceName == md.deviceUSB.PDOName)
                            {
                                RemoveList.Add(md);
                            }
                        }
                        else
                        {
                            RemoveList.Add(md);
                        }
                    }
                }
            }

            foreach (ManagedDevice md in RemoveList)
            {
                List.Remove(md);
            }
        }

        public void RemovePortableName(string deviceName)
        {
            lock (m_monitor)
            {
                RemovePortableInternal(deviceName);
            }
        }

        public void RemoveDosName(string dosName)
        {
            lock (m_monitor)
            {
                RemoveDosNameInternal(dosName, null);
            }
        }

        /// <summary>
        /// Merges md into the list keyed by PnP ID. An unknown ID appends md itself, while a known
        /// ID keeps the existing object and only updates it. refresh decides whether the existing
        /// entry takes md's refresh count, types, capabilities, status flags and portable details;
        /// with refresh false, as EnumerateRegistry uses, only DOS names are merged.
        /// </summary>
        public void Add(ManagedDevice md, bool refresh)
        {
            lock (m_monitor)
            {
                ManagedDevice mdLocal = FindPnpIdInternal(md.PnpId);

                // DOS names are merged even when refresh is false. Each incoming name is first
                // stripped from every other entry, then appended to mdLocal unless it already
                // holds it, so afterwards each of md's names belongs to mdLocal alone. For
                // example, when "E:" moves from an old entry to a re-enumerated one, the old entry
                // loses "E:".
                if (md.DosDeviceCount > 0 && mdLocal != null)
                {
                    // since md has Dos devices, remove them or add to mdLocal's list...
                    List<DosDeviceInfo> devList = new List<DosDeviceInfo>(mdLocal.DosDevice);
                    foreach (DosDeviceInfo deviceInfo in md.DosDevice)
                    {
                        RemoveDosNameInternal(deviceInfo.Name, mdLocal);

                        bool bFound = false;
                        foreach (DosDeviceInfo info in mdLocal.DosDevice)
                        {
                            if (String.Compare(info.Name, deviceInfo.Name, true) == 0)
                            {
                                bFound = true;
                                break;
                            }
                        }
                        if (!bFound)
                        {
                            devList.Add(deviceInfo);
                        }
                    }
                    mdLocal.DosDevice = devList;
                }

                // A new entry is stored as the very md object passed in, so the caller's instance
                // becomes the list's entry. Its DOS names are first stripped from every other
                // entry, so a name left on an earlier device moves to md.
                if (mdLocal == null)
                {
                    foreach (DosDeviceInfo deviceInfo in md.DosDevice)
                    {
                        RemoveDosNameInternal(deviceInfo.Name, md);
                    }
                    if (!String.IsNullOrEmpty(md.SerialNumber))
                    {
                        List<ManagedDevice> list = null;
                        list = FindSNInternal(md.SerialNumber);
                        // The search runs before md is in the list, so any hit is a different
                        // entry with the same serial, and both sides are marked Paired. Example:
                        // an entry with serial "X" exists and a second "X" arrives; the count is 1
                        // and both become Paired.
                        if (list.Count > 0)
                        {
                            md.Paired = true;
                            foreach (ManagedDevice mdPaired in list)
                            {
                                mdPaired.Paired = true;
                            }
                        }
                        else
                        {
                            md.Paired = false;
                        }
                    }
                    else
                    {
                        md.Paired = false;
                    }
                    List.Add(md);
                }
                else
                {
                    if (refresh)
                    {
                        mdLocal.RefreshCnt = md.RefreshCnt;

                        mdLocal.VolumeType = md.VolumeType;

                        mdLocal.DriverType = md.DriverType;

                        mdLocal.Capabilities = md.Capabilities;

                        mdLocal.StatusFlags = md.StatusFlags;

                        if (md.DriverType == (int)Volume.DriverType.Portable)
                        {
                            // Portable details are copied only for portable devices, so refreshing
                            // a plain volume leaves the USB link that UpdateUSBDevices set on the
                            // entry as it was.
                            mdLocal.PortableDeviceName = md.PortableDeviceName;
                            mdLocal.deviceUSB = md.deviceUSB;
                        }

                        // The existing entry is already in the list and matches its own serial, so
                        // pairing needs more than one hit. With a single hit, Paired is reset to
                        // false.
                        if (!String.IsNullOrEmpty(mdLocal.SerialNumber))
                        {
                            List<ManagedDevice> list = null;
                            list = FindSNInternal(md.SerialNumber);
                            if (list.Count > 1)
                            {
                                mdLocal.Paired = true;
                                foreach (ManagedDevice mdPaired in list)
                                {
                                    mdPaired.Paired = true;
                                }
                            }
                            else
                            {
                                mdLocal.Paired = false;
                            }
                        }
                        else
                        {
                            mdLocal.Paired = false;
                        }
                    }
                }
            }
        }

        public ManagedDevice FindViaDosDevice(string dosDevice)
        {
            lock (m_monitor)
            {
                return FindDosDevice(dosDevice);
            }
        }

        /// <summary>
        /// Empties the in-memory list only; the store changes only on a later Save.
        /// </summary>
        public void Clear()
        {
            lock (m_monitor)
            {
                List.Clear();
            }
        }

        public int ChangeCount
        {
            get
            {
                lock (m_monitor)
                {
                    return m_changeCount;
                }
            }
            private set
            {
                lock (m_monitor)
                {
                    m_changeCount = value;
                }
            }
        }

        /// <summary>
        /// Stamps ReportTime with the current local time on the first entry matching on driver type
        /// and, case-insensitively, on caption, friendly name and PnP ID. It then saves without
        /// forcing, so the store is written only if some entry reports a change.
        /// </summary>
        public void UpdateReportEpoch(ManagedDevice device, string epoch)
        {
            lock (m_monitor)
            {
                foreach (ManagedDevice dev in List)
                {
                    if ((dev.DriverType == device.DriverType) &&
                        (String.Compare(dev.Caption, device.Caption, true) == 0) &&
                        (String.Compare(dev.FriendlyName, device.FriendlyName, true) == 0) &&
                        (String.Compare(dev.PnpId, device.PnpId, true) == 0))
                    {
                        dev.ReportTime = DateTime.Now;
                        break;
                    }
                }
                Save(false);
            }
        }

        /// <summary>
        /// Gives the caller a snapshot taken under the lock. The new List holds the same
        /// ManagedDevice references, so later adds or removals don't show in it, but changes to the
        /// entries themselves are shared.
        /// </summary>
        public void CopyList(out List<ManagedDevice> list)
        {
            lock (m_monitor)
            {
                list = new List<ManagedDevice>(this.List);
            }
        }

        /// <summary>
        /// The setter is private. Read replaces the whole list with a new instance before loading,
        /// so a reference taken from this getter earlier can still point to the old list.
        /// </summary>
        public List<ManagedDevice> List
        {
            get;
            private set;
        }

        /// <summary>
        /// Case-insensitive search on PortableDeviceName that returns the first match or null. It
        /// takes no lock; UpdateUSBDevices calls it while already holding m_monitor.
        /// </summary>
        public ManagedDevice FindPortableManagedDevice(string deviceName)
        {
            ManagedDevice foundMD = null;
            foreach (ManagedDevice dev in List)
            {
                if (String.Compare(dev.PortableDeviceName, deviceName, true) == 0)
                {
                    foundMD = dev;
                    break;
                }
            }
            return foundMD;
        }

        /// <summary>
        /// Marks md as a portable device under the WPD class GUID and records its child instance
        /// ID, USB device and device name. DriverType is overwritten even if md was first stored as
        /// another type.
        /// </summary>
        void UpdateManagedDeviceForPortable(ManagedDevice md, IUSBDevice usb, string deviceName, string instanceID)
        {
            // Set DeviceClassGuid for USB devices
            md.DeviceClassGuid = CLASS_WPD;
            md.DriverType = (int)Volume.DriverType.Portable;
            md.PortablePnpId = instanceID;

            // Keep track of the USB device for this MD so the user can get to the USB 
            // Properties in ZESC UI for this device by right click and "Properties".
            md.deviceUSB = usb;

            // Cache the PortableDeviceNames
            md.PortableDeviceName = deviceName; ;
        }

        //ZMD-13194
        public void UpdateUSBDevices(List<IUSBDevice> usbList)
        {
            // Holds the lock for all three passes: linking storage children, creating or updating
            // portable entries, and then recomputing Paired across the whole list. Add is called
            // from inside, which works because the lock is reentrant.
            lock (m_monitor)
            {
                foreach (IUSBDevice usb in usbList)
                {
                    // Each child instance ID is handled in its own try block, so a child that
                    // fails to resolve is skipped without stopping the other children or devices.
                    if (usb.ChildInstanceIdList != null && usb.ChildInstanceIdList.Length > 0)
                    {
                        foreach (String id in usb.ChildInstanceIdList)
                        {
                            try
                            {
                                // Fix for bug 728441. We still need to cache USB info for the USB drives even though we do not support USB drives any longer,
                                // because ZESC UI needs this info to show USB info for USB drives via a seperated Properties window.
                                if (id.StartsWith("USBSTOR\\", StringComparison.InvariantCultureIgnoreCase) ||
                                    id.StartsWith("SCSI\\DISK", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    foreach (ManagedDevice md in List)
                                    {
                                        if (String.Compare(md.PnpId, id, true) == 0)
                                        {
                                            md.deviceUSB = usb;
                                        }
                                    }
                                    continue;
                                }

                                // Children that are not storage are resolved to a device node.
                                // Only nodes that are found and belong to the WPD class become
                                // portable entries, keyed by the node's device name, and the USB
                                // record takes its friendly name from the node.
                                HDC.Devices.Device dev = new HDC.Devices.Device(id);

                                if (dev.InstFound)
                                {
                                    if (dev.ClassGuid == CLASS_WPD)
                                    {
                                        usb.FriendlyName = dev.FriendlyName;

                                        ManagedDevice md = FindPortableManagedDevice(dev.DeviceName);
                                        if (md != null)
                                        {
                                            UpdateManagedDeviceForPortable(md, usb, dev.DeviceName, id);
                                        }
                                        else
                                        {
                                            md = new ManagedDevice(usb, true);
                                            UpdateManagedDeviceForPortable(md, usb, dev.DeviceName, id);
                                            Add(md, true);
                                        }
                                    }
                                }
                            }
                            catch (Exception)
                            { }
                        }
                    }
                    // The USB device itself may also carry the WPD class. In that case it is
                    // matched by its PDO name and then created or updated like a child. This parse
                    // is outside the per-child try block, so an exception from it reaches the
                    // caller.
                    Guid classGuid = new Guid(usb.ClassGUID);
                    if (CLASS_WPD == classGuid)
                    {
                        ManagedDevice vol = FindPortableManagedDevice(usb.PDOName);
                        if (vol == null)
                        {
                            ManagedDevice md = new ManagedDevice(usb, true);
                            Add(md, true);
                        }
                        else
                        {
                            UpdateManagedDeviceForPortable(vol, usb, usb.PDOName, usb.InstanceID);
                            vol.deviceUSB = usb;
                        }
                    }
                }

                // detect paired/unpaired devices
                foreach (ManagedDevice mdLocal in List)
                {
                    // Here FindSNInternal always returns at least mdLocal itself, so Paired is set
                    // only when another entry with a different PnP ID shares the serial. An entry
                    // whose serial matches only itself keeps its previous Paired value. Example: a
                    // portable entry and a disk entry both with serial "X" and different IDs both
                    // become Paired.
                    if (!String.IsNullOrEmpty(mdLocal.SerialNumber))
                    {
                        List<ManagedDevice> list = null;
                        list = FindSNInternal(mdLocal.SerialNumber);
                        if (list.Count > 0)
                        {
                            bool isPaired = false;
                            foreach (ManagedDevice mdPaired in list)
                            {
                                if (String.Compare(mdPaired.PnpId, mdLocal.PnpId, true) != 0)
                                {
                                    mdPaired.Paired = true;
                                    isPaired = true;
                                }
                            }
                            if (isPaired)
                            {
                                mdLocal.Paired = true;
                            }
                        }
                        else
                        {
                            mdLocal.Paired = false;
                        }
                    }
                    else
                    {
                        mdLocal.Paired = false;
                    }
                }
            }
        }

        /// <summary>
        /// Serializes every entry under a "DeviceList" element of a "ManagedVolume" document; Write
        /// clears the change lists once the store is written. Write calls this while holding
        /// m_monitor, and the lock here re-enters it.
        /// </summary>
        public string ListToXml()
        {
            XmlDocument doc;
            XmlNode rootNode;
            XmlHelper.CreateDocument("ManagedVolume", out doc, out rootNode);
            XmlNode vList = XmlHelper.AddElement("DeviceList", null, rootNode, null);

            lock (m_monitor)
            {
                foreach (ManagedDevice md in List)
                {
                    md.ToXml(vList);
                }
            }
            return doc.FormatOutput();
        }

        /// <summary>
        /// Appends to List without clearing it or taking the lock; Read gives it a fresh empty list
        /// first. Each Device element becomes one ManagedDevice with its change and report lists
        /// cleared, so loaded entries start with nothing pending.
        /// </summary>
        public void ReadListFromXml(string xml)
        {
            bool found;
            using (XmlReader reader = XmlHelper.FindElement(xml, "DeviceList", out found))
            {
                if (found)
                {
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            if (reader.Name == "Device")
                            {
                                using (XmlReader subtree = reader.ReadSubtree())
                                {
                                    subtree.Read();
                                    ManagedDevice md = new ManagedDevice();
                                    md.FromXml(subtree);
                                    md.ClearChangedList();
                                    md.ClearReportList();
                                    List.Add(md);
                                }
                            }
                            else
                            {
                                // Other elements are skipped by opening and disposing a subtree
                                // reader. Disposing it leaves the outer reader on that element's
                                // end tag, so nested elements are not read as top-level ones; the
                                // Device subtrees above work the same way.
                                using (XmlReader subtree = reader.ReadSubtree())
                                {
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds pairs of filter volume name and DOS path from the filter's volume list, leaving
        /// out volumes that have no DOS name. Each path is trimmed of trailing slashes, given one
        /// separator and normalized by Path.GetFullPath, so "C:" becomes "C:\". The 260-character
        /// buffer matches the classic Windows MAX_PATH.
        /// </summary>
        public List<TaggedString> RetrieveFilterMap()
        {
            List<fltUser.FilterVolume> filterList;
            fltUser.LoadFilterVolumeList(out filterList);

            List<TaggedString> mapList = new List<TaggedString>();
            foreach (fltUser.FilterVolume filterVolume in filterList)
            {
                StringBuilder sb = new StringBuilder(260);
                fltUser.FilterGetDosName(filterVolume.filterName, sb, sb.Capacity);
                if (sb.Length > 0)
                {
                    string fullPath = Path.GetFullPath(sb.ToString().TrimEnd('\\','/') + Path.DirectorySeparatorChar);
                    TaggedString link = new TaggedString(filterVolume.filterName, fullPath);
                    mapList.Add(link);
                }
            }
            return mapList;
        }

        /// <summary>
        /// Order matters. The filter map and volume snapshot are taken first, then the stored list
        /// is loaded (Read may replace List), and only then does the locked merge run, so merged
        /// volumes land on the loaded list instead of being replaced by it. A failed Read is only
        /// logged, and the merge proceeds on whatever list is present.
        /// </summary>
        public void Refresh()
        {
            // First get the map from filter device to DosDevice */
            List<TaggedString> map = RetrieveFilterMap();

            VolumeList volList;
            Service.VolumeCache.Current(out volList);

            Service.Log.Write(LogSeverity.Debug, this, "Refresh Volumes loaded");

            // Load from the store
            if (Read() == 0)
            {
                Service.Log.Write(LogSeverity.Debug, this, "Refresh() loaded {0} devices from saved XML.",
                    List.Count);
            }
            else
            {
                Service.Log.Write(LogSeverity.Debug, this, "Refresh() FAILED to load from saved XML.");
            }

            // Walk volumes, find device link match, and update managed device list
            lock (m_monitor)
            {
                // Every RefreshCnt is zeroed, then set to the new pass number for each volume
                // present through Add with refresh true. Afterwards a zero count marks an entry
                // not seen in this pass. Example: on the third pass, live volumes carry 3 and a
                // removed drive carries 0.
                g_refreshCnt++;
                foreach (ManagedDevice md in List)
                {
                    md.RefreshCnt = 0;
                }

                foreach (Volume v in volList)
                {
                    List<TaggedString> dosDeviceList = new List<TaggedString>();
                    foreach (TaggedString l in map)
                    {
                        if (v.MatchPath(l.Value))
                        {
                            dosDeviceList.Add(l);
                        }
                    }

                    // Depending on the type of volume, add or clear in our list
                    if (!String.IsNullOrEmpty(v.DosDeviceName))
                    {
                        ManagedDevice md = new ManagedDevice(v, dosDeviceList);
                        md.RefreshCnt = g_refreshCnt;
                        Add(md, true);
                    }
                }

                List<IUSBDevice> usbList = null;
                // The USB cache is merged after the volumes so that storage children can find the
                // volume entries by PnP ID and attach their USB records.
                Service.USBCache.Current(out usbList);
                UpdateUSBDevices(usbList);
            }

            // Sync to store whether there was a change
            Save(false);
        }

        /// <summary>
        /// Saves to store
        /// </summary>
        /// <returns>error</returns>
        public int Save(bool bforce)
        {
            // Write must run under m_monitor because it iterates List and calls ListToXml. The
            // result is Write's store error code, or the initial 0 when nothing was written.
            lock (m_monitor)
            {
                return Write(DATA_STORE_DOC, bforce);
            }
        }

        /// <summary>
        /// Applies the policy to each entry in turn while holding the lock, passing this map along.
        /// The save afterwards is forced, so the store is rewritten even when no entry reports a
        /// change.
        /// </summary>
        public void SetAccessPolicy(IEventProducer producer, PolicyInfo policy, VolumeLocationPolicy locPolicy, VolumeReportPolicy reportPolicy, List<VolumePnPRule> pnpPolicy)
        {
            lock (m_monitor)
            {
                foreach (ManagedDevice md in List)
                {
                    Service.Log.Write(LogSeverity.Debug, LogCat.Volume, "Calling SetAccess for Managed Device with ObjectName: {0}, DisabledByDALTALIX set to \"{1}\", Description \"{2}\", DosDevice \"{3}\", DriveType \"{4}\", FriendlyName \"{5}\", SerialNumber \"{6}\", VolumeType \"{7}\"",
                       md.ObjectName, md.DisabledByDALTALIX, md.Description, md.DosDevice, md.DriverType, md.FriendlyName, md.SerialNumber, md.VolumeType);
                    Service.Log.Write(LogSeverity.Debug, LogCat.Volume, "Calling SetAccess for Managed Device with ObjectName: {0} and DisabledByDALTALIX set to \"{1}\"",
                        md.ObjectName, md.DisabledByDALTALIX);
                    md.SetAccess(producer, policy, locPolicy, reportPolicy, pnpPolicy, this);
                }

                Save(true); // in order to persist the change in DisabledByDALTALIX to the ManagedVolumeStore.xml! <18-Oct-2019>
            }
        }

        /// <summary>
        /// Logs each changed entry's old and new values, then writes only when forced or when at
        /// least one entry changed. ChangeCount rises only in the second case, so a forced save
        /// with no changes leaves it as it was. Returns the encrypted write's error code, or 0 when
        /// nothing was written.
        /// </summary>
        private int Write(string docName, bool bforce)
        {
            int err = 0;
            bool bChanged = false;
            foreach (ManagedDevice md in List)
            {
                if (md.Changed)
                {
                    Service.Log.Write(LogSeverity.Debug, this, "Managed Volume store: {0}/\"{1}\" changed",
                        md.PnpId, md.Description);

                    foreach (ParmString param in md.ChangedList)
                    {
                        string sValueOld = (param.Value[0] == null) ? "null" : param.Value[0].ToString();
                        string sValueNew = (param.Value[1] == null) ? "null" : param.Value[1].ToString();
                        Service.Log.Write(LogSeverity.Debug, this, "Managed Volume store change: {0}, {1} -> {2}",
                            param.Tag, sValueOld, sValueNew);
                    }

                    bChanged = true;
                }
                else
                {
                    Service.Log.Write(LogSeverity.Debug, this, "Managed Volume store: {0}/\"{1}\" did NOT change!",
                        md.PnpId, md.Description);
                }
            }

            Service.Log.Write(LogSeverity.Debug, this, "Write() has bforce: {0} and bChanged: {1}", bforce, bChanged);

            // always write all or none
            if ((bforce || bChanged))
            {
                string xml = ListToXml();

                if (bChanged)
                {
                    ChangeCount = ChangeCount + 1;
                }

                // On a store error the method returns at once, skipping both the permission change
                // and the local copy, so a failed write leaves the previous local copy in place.
                using (ServiceStore store = new ServiceStore(@"Managed Volume Store", false, false))
                {
                    err = store.WriteEncryptedFile(docName, xml);
                    if (err != (int)errStore.ERROR_NO_ERROR)
                    {
                        Service.Log.Write(LogSeverity.Error, this, "Write Managed Volume to store failed, err: 0x{0:x}", err);
                        return err;
                    }

                    Service.Log.Write(LogSeverity.Normal, this, "Write Managed Volume Store succeeded");
                    foreach (ManagedDevice md in List)
                    {
                        md.ClearChangedList();
                    }

                    // Set permissions to give everyone read access to the file
                    try
                    {
                        // S-1-1-0 is the well-known Everyone SID. A failure to add the read rule
                        // is logged and does not become a store error.
                        string identity = SID.GetName("S-1-1-0");
                        
                        Helper.AddFileSecurity(store.GetFilePath(docName, true), identity, FileSystemRights.Read, AccessControlType.Allow);
                    }
                    catch (Exception f)
                    {
                        Service.Log.Write(LogSeverity.Major, this, f, "Failure: setting file security {0}", docName);
                    }
                }

                // Also write a local copy
                string path = Service.Directories.GetSupportFilePath(docName);
                // The local copy is plain UTF-8 XML in the support directory. A failure to write
                // it is only logged, and the store result is still returned.
                try
                {
                    Helper.WriteUTF8File(path, xml);
                }
                catch (Exception e)
                {
                    Service.Log.Write(LogSeverity.Error, this, e, "Failure writing {0}", path);
                }
            }
            return err;
        }

        /// <summary>
        /// Guard flags for Read: g_storeLoading marks that a load has started, and g_storeLoaded
        /// marks that it finished with usable data or found no store.
        /// </summary>
        bool g_storeLoaded = false;
        bool g_storeLoading = false;

        /// <summary>
        /// Only the first call loads. Later or concurrent calls take the wait branch, which polls
        /// g_storeLoaded every 100 ms for a bounded number of tries and returns 0 without reading,
        /// so after a successful load Read does not reload the store. A read error other than
        /// not-found clears the loading flag, so the next call tries again.
        /// </summary>
        public int Read()
        {
            int err = 0;

            // Single thread load of the store
            if (!g_storeLoading)
            {
                g_storeLoading = true;
                string docText;
                string DocName = ManagedDeviceMap.DATA_STORE_DOC;
                using (ServiceStore store = new ServiceStore(@"Managed Volume Store - Read", false, false))
                {
                    err = store.ReadEncryptedFile(DocName, out docText);
                    if (err == (int)errStore.ERROR_NO_ERROR)
                    {
                        // List is replaced only after a successful read, so when the store is
                        // missing or unreadable the in-memory list is kept.
                        List = new List<ManagedDevice>();
                        Service.Log.Write(LogSeverity.Normal, this, eSensitivity.High, "Successful read Managed Volume Store {0} from store {1}",
                            DocName, docText);
                        try
                        {
                            ReadListFromXml(docText);
                        }
                        catch (Exception e)
                        {
                            // A document that fails to parse is not treated as an error. The error
                            // code is reset and the store counts as loaded, keeping whatever
                            // entries were parsed before the failure.
                            Service.Log.Write(LogSeverity.Normal, this, e,
                                "Failed read of Managed Volume Store from store, creating new document, {0}", DocName);
                            err = (int)errStore.ERROR_NO_ERROR;
                        }
                        g_storeLoaded = true;
                    }
                    else if (err == (int)errStore.ERROR_OBJECT_NOT_FOUND)
                    {
                        // This is an expected error if the store has not been created yet.
                        Service.Log.Write(LogSeverity.Normal, this, // No need to remove the file as it doesn't exist.
                            "Failed read of Managed Volume Store from store, creating new document, error {0}, {1}",
                            err, DocName);
                        // A missing store is the normal first-run case and counts as a successful
                        // empty load.
                        err = (int)errStore.ERROR_NO_ERROR;
                        g_storeLoaded = true;
                    }
                    else
                    {
                        // Other errors. We do not want to remove the file from store as we may
                        // just have a temporary read error.
                        Service.Log.Write(LogSeverity.Error, this,
                            "Failed read of Managed Volume Store from store, error {0}, {1}", err, DocName);
                        g_storeLoading = false;
                    }
                }
            }
            else
            {
                int waitCnt = 0;
                while (!g_storeLoaded && (waitCnt++ < 10))
                {
                    System.Threading.Thread.Sleep(100);
                    waitCnt++;
                }
            }
            return err;
        }

        /// <summary>
        /// Imports legacy settings. Each subkey under the HDC volume key becomes a new entry with a
        /// fresh report ID (a GUID in 32-digit "N" format) and is passed to Add with refresh false,
        /// so a PnP ID already in the list keeps its existing entry's fields.
        /// </summary>
        public void EnumerateRegistry()
        {
            string rootKeyPath = RegHelper.GetRegKeyPath("SOFTWARE\\Novell-DALTALIX", "HDC");
            using (RegistryKey rootKey = Registry.LocalMachine.OpenSubKey(RegHelper.GetRegKeyPath(rootKeyPath, "volume")))
            {
                if (rootKey != null)
                {
                    string[] subKeyNames = rootKey.GetSubKeyNames();

                    foreach (string keyName in subKeyNames)
                    {
                        using (RegistryKey subKey = rootKey.OpenSubKey(keyName))
                        {
                            ManagedDevice md = new ManagedDevice();
                            md.ReportId = Guid.NewGuid().ToString("N");

                            // This is the same at the USBInfo ToXml
                            string sValue = RegHelper.GetRegistryString(subKey.Name, "DriverType", String.Empty);
                            // A missing DriverType value leaves the type Unknown; otherwise the
                            // registry tag is looked up in STDACToReg, with Unknown as the
                            // fallback.
                            if (String.IsNullOrEmpty(sValue))
                            {
                                md.DriverType = (int)Volume.DriverType.Unknown;
                            }
                            else
                            {
                                md.DriverType = (int)
                                    TagList.Find(ManagedDevice.STDACToReg, sValue, (int)Volume.DriverType.Unknown);
                            }

                            sValue = RegHelper.GetRegistryString(subKey.Name, "ZESMDeviceType", String.Empty);
                            if (String.IsNullOrEmpty(sValue))
                            {
                                md.VolumeType = (int)Volume.eVolumeType.Unknown;
                            }
                            else
                            {
                                md.VolumeType = (int)
                                    TagList.Find(ManagedDevice.DriveTypeToRegistry, sValue,
                                        (int)Volume.eVolumeType.Unknown);
                            }

                            // if we failed to convert from the DriveType Tag to the STDAC Tag, then use the STDAC Tag
                            if (String.IsNullOrEmpty(sValue))
                            {
                                // When ZESMDeviceType is absent, DeviceType sets DriverType
                                // instead, and VolumeType is derived from it through the reverse
                                // of DriveSTDACTranslation, so the two fields agree.
                                string sValue2 = RegHelper.GetRegistryString(subKey.Name, "DeviceType", String.Empty);
                                if (!String.IsNullOrEmpty(sValue2))
                                {
                                    md.DriverType = (int)
                                        TagList.Find(ManagedDevice.STDACToReg, sValue2,
                                                    (int)ManagedDevice.STDAC.STGDRVR_TYPE_UNDEFINED);
                                    md.VolumeType = Translation.Reverse(
                                        Volume.DriveSTDACTranslation, md.DriverType).Tag1;
                                }
                            }

                            // Values absent from the registry fall back to 0, false or the empty
                            // string, so a sparse key still yields an entry.
                            md.Capabilities = RegHelper.GetRegistryInt(subKey.Name, "Capabilites", 0);
                            md.Paired = RegHelper.GetRegistryBool(subKey.Name, "Paired", false);
                            md.PnpId = RegHelper.GetRegistryString(subKey.Name, "PnpId", String.Empty);
                            md.Caption = RegHelper.GetRegistryString(subKey.Name, "Caption", String.Empty);
                            md.FriendlyName = RegHelper.GetRegistryString(subKey.Name, "FriendlyName", String.Empty);
                            md.SerialNumber = RegHelper.GetRegistryString(subKey.Name, "SerialNumber", String.Empty);
                        
                            // The disable state will be persisted to .zescache\volumestore.xml through RefreshPortable to caching the current disable state back to storage.<ZMD-13194>
                            if (RegHelper.GetRegistryBool(subKey.Name, "DisabledByDALTALIX", false))
                            {
                                // Both branches set Registry to true, and that setter in
                                // VolumeAccessMatch clears every other match reason, so the
                                // requested access is recorded as coming from the registry alone.
                                // Access is set first, and the Registry setter does not touch it.
                                md.RequestedMatch.Access = VolumeAccess.Disable;
                                md.RequestedMatch.Registry = true;
                                md.DisabledByDALTALIX = true;
                                Service.Log.Write(LogSeverity.Debug, this, "EnumerateRegistry: Setting DisabledByDALTALIX to: {0} for DosDevice: {1}", 
                                    md.DisabledByDALTALIX, String.Join(",", md.DosDevice.Select(dd => dd.Name).ToArray()));
                            }
                            else
                            {
                                md.RequestedMatch.Access = VolumeAccess.ReadWrite;
                                md.RequestedMatch.Registry = true;
                                md.DisabledByDALTALIX = false;
                                Service.Log.Write(LogSeverity.Debug, this, "EnumerateRegistry: Setting DisabledByDALTALIX to: {0} for DosDevice: {1}",  
                                    md.DisabledByDALTALIX, String.Join(",", md.DosDevice.Select(dd => dd.Name).ToArray()));
                            }

                            // Goes through the singleton, which is this same object. Add takes the
                            // lock for each entry, but the registry walk itself runs unlocked.
                            ManagedDeviceMap.Instance.Add(md, false);
                        }
                    }
                }
            }
        }
    }

    //allocated map entry
    public class PathMap
    {
        /// <summary>
        /// A new map starts unmatched, with an empty prefix and root path, and is flagged as
        /// discovered.
        /// </summary>
        public PathMap()
        {
            MatchCount = 0;
            DevicePrefixCnt = 0;
            DevicePrefix = string.Empty;
            RootPath = string.Empty;
            Discovered = true;
        }

        public int DevicePrefixCnt { get; set; }
        public string DevicePrefix { get; set; }
        public string RootPath { get; set; }
        public int MatchCount { get; set; } // stat
        public bool Discovered { get; set; }

        /// <summary>
        /// Returns the first map whose DevicePrefix equals the device name case-insensitively,
        /// after reporting that map to the volume cache through PathMapUsed. When nothing matches
        /// it returns null and reports nothing.
        /// </summary>
        public static PathMap FindMap(IList<PathMap> mapList, string deviceName)
        {
            PathMap foundMap;
            foreach (PathMap map in mapList)
            {
                if (String.Compare(map.DevicePrefix, deviceName, true) == 0)
                {
                    Service.VolumeCache.PathMapUsed(map);
                    foundMap = map;
                    return foundMap;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Upgrade step that imports the legacy registry volume settings into the managed volume store.
    /// </summary>
    public class VolumeRegistryUpgrade : IUpgrade
    {
        public long UpgradeVersion
        {
            get { return 1; }
        }

        public string UpgradeTag
        {
            get { return @"Registry"; }
        }

        public int UpgradPhase
        {
            get
            {
                //8 below corresponds to Post Service Activation
                return 8;
            }
        }

        /// <summary>
        /// Only at version 0 does it import the registry and force a save, returning false if the
        /// save fails. At any other version it returns true and does nothing.
        /// </summary>
        public bool Upgrade(IComponentBase icomp, long currentVersion)
        {
            if (currentVersion == 0)
            {
                // For the Windows Helper, map the Volumes*NoAccess Registry keys
                ManagedDeviceMap.Instance.EnumerateRegistry();
                if (ManagedDeviceMap.Instance.Save(true) != (int)errStore.ERROR_NO_ERROR)
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Records the access decided for a device and the single reason it was chosen. The setters of
    /// Control, SystemAccess, TreatAsFixed, DefaultAccess, PnPRule and Registry each clear the
    /// other reasons, so after any of them at most one reason is set; Paired is tracked separately.
    /// </summary>
    public class VolumeAccessMatch
    {
        // m_control is the control specified in the policy that maps to this file/device
        private VolumeControl m_control;

        // m_pnpRule is the control specified in the policy that maps to this volume
        private VolumePnPRule m_pnpRule;

        // was this control matched based on whether this device needs to operate in system space?
        private bool m_systemAccess;

        // was this control matched based on whether this is an unknown removable device used as fixed?
        private bool m_treatAsFixed;

        // was this control matched because nothing more specific was found,
        // which is to say it matched one of the Unmapped controls
        private bool m_defaultAccess;

        // was this control matched based on what the enforcement process found in the registry?
        private bool m_registry;

        // was this control matched based on whether the device was paired
        private bool m_paired;

        /// <summary>
        /// With no argument the access is Inherit. Both constructors start with DefaultAccess as
        /// the reason and leave m_treatAsFixed at its default of false.
        /// </summary>
        public VolumeAccessMatch()
        {
            Access = VolumeAccess.Inherit;
            m_control = null;
            m_pnpRule = null;
            m_systemAccess = false;
            m_defaultAccess = true;
            m_registry = false;
            m_paired = false;
        }

        /// <summary>
        /// Same starting reasons as the default constructor, with the given access.
        /// </summary>
        public VolumeAccessMatch(VolumeAccess access)
        {
            Access = access;
            m_control = null;
            m_pnpRule = null;
            m_systemAccess = false;
            m_defaultAccess = true;
            m_registry = false;
            m_paired = false;
        }

        public VolumeAccess Access { get; set; }

        // set this if the Volume or File match is from an explicit control in the policy
        // and reset the others
        public VolumeControl Control
        {
            get { return m_control; }
            // Setting a control, even null, clears all flag reasons and any PnP rule; Paired and
            // Access are left as they were.
            set
            {
                m_systemAccess = false;
                m_treatAsFixed = false;
                m_defaultAccess = false;
                m_registry = false;
                m_control = value;
                m_pnpRule = null;
            }
        }

        // set this if the match is just because the file/device is being used in system space
        // and reset the rest
        public bool SystemAccess
        {
            get { return m_systemAccess; }
            set
            {
                m_systemAccess = value;
                m_treatAsFixed = false;
                m_defaultAccess = false;
                m_registry = false;
                m_control = null;
                m_pnpRule = null;
            }
        }

        // set this if the match is because the file/device is a device that has been
        // physically inserted in the machine since agent start that Windows identifies
        // as removable but the end user/admin wants to treat as fixed, which is the default
        // and reset the rest
        public bool TreatAsFixed
        {
            get { return m_treatAsFixed; }
            set
            {
                m_systemAccess = false;
                m_treatAsFixed = value;
                m_defaultAccess = false;
                m_registry = false;
                m_control = null;
                m_pnpRule = null;
            }
        }

        // set this if the match is because there is no specific match
        // and reset the rest
        public bool DefaultAccess
        {
            get { return m_defaultAccess; }
            set
            {
                m_systemAccess = false;
                m_treatAsFixed = false;
                m_defaultAccess = value;
                m_registry = false;
                m_control = null;
                m_pnpRule = null;
            }
        }

        // set this if the match is because of pnp rules
        public VolumePnPRule PnPRule
        {
            get { return m_pnpRule; }
            set
            {
                m_systemAccess = false;
                m_treatAsFixed = false;
                m_defaultAccess = false;
                m_registry = false;
                m_control = null;
                m_pnpRule = value;
            }
        }

        // set this if the match is because of need to pair, but reset the rest
        public bool Paired
        {
            get
            {
                return m_paired;
            }
            // Paired is the only reason that leaves the others alone, so it can go with any of
            // them; among these setters only Registry clears it.
            set
            {
                m_paired = value;
            }
        }

        // set this if the match is because the registry indicates that the file is remote
        // and reset the others
        public bool Registry
        {
            get { return m_registry; }
            // Unlike the other reason setters, this one also clears Paired.
            set
            {
                m_systemAccess = false;
                m_treatAsFixed = false;
                m_defaultAccess = false;
                m_registry = value;
                m_paired = false;
                m_control = null;
                m_pnpRule = null;
            }
        }

        /// <summary>
        /// Compares the access, every reason flag, and then the control or PnP rule. Controls take
        /// priority: if either side has a control, both must have one and they must be Same; only
        /// when neither has a control are the PnP rules compared the same way. Example: two matches
        /// with Disable access and the registry reason, and no control or rule, are the same.
        /// </summary>
        public bool Same(VolumeAccessMatch match)
        {
            if (match.Access != Access)
                return false;

            if (m_systemAccess != match.SystemAccess)
                return false;

            if (m_treatAsFixed != match.TreatAsFixed)
                return false;

            if (m_defaultAccess != match.DefaultAccess)
                return false;

            if (m_registry != match.m_registry)
                return false;

            if (m_paired != match.Paired)
                return false;

            if ((m_control == null) && (match.m_control == null) &&
                (m_pnpRule == null) && (match.m_pnpRule == null))
                return true;

            if ((m_control != null) || (match.m_control != null))
                return (m_control != null) && (match.m_control != null) &&
                    m_control.Same(match.m_control);

            return (m_pnpRule != null) && (match.m_pnpRule != null) &&
                m_pnpRule.Same(match.m_pnpRule);
        }
    }
}
