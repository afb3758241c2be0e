/*
 * Tracks one storage or portable device: its identity, DOS device names, driver and volume type
 * codes, the access it should have (RequestedMatch) and the access last applied (CurrentMatch).
 * Most property setters record old and new values in a save list, a report list or both, so
 * callers can persist and report only what changed. ToXml and FromXml move the persisted fields to
 * and from a Device element. SetAccess drives enforcement in a fixed order. SetDeviceAccess
 * computes RequestedMatch from PnP rules and location policy. ApplyDeviceEnablement then disables
 * or enables the device and returns flags that SetAccess turns into refresh, hack, reboot and
 * access-change events, and ApplyDriverAccess pushes rights for each DOS name through FSFD. The CD
 * staging volume, the BitLocker device list and the lock around access calculation are static and
 * shared by every instance.
 */
using System.Collections.Generic;
using System;
using System.Threading;
using System.Xml;
using DALTALIX.DriverIO.FileSystem;
using DALTALIX.Reporting;
using DALTALIX.Event;
using DALTALIX.HDC.Devices;
using DALTALIX.DriverIO.SES;
using DALTALIX.Log;
using DALTALIX.Native.Win32;
using DALTALIX.USB;
using System.Collections.ObjectModel;

namespace DALTALIX.Volumes
{
    public class ManagedDevice : ILogSource
    {
        public const string RegSubKey = @"volume";

        /// <summary>
        /// These strings are the XML attribute names used by ToXml and FromXml and the names stored
        /// in change records, so renaming one changes the saved format.
        /// </summary>
        public const string Reg_DriverType = @"DriverType";

        /// <summary>
        /// FromXml reads this attribute only as a fallback for VolumeType when the current
        /// attribute gives 0.
        /// </summary>
        public const string Reg_ZESMDeviceType = @"ZESMDeviceType";
        public const string Reg_PnpId = @"PnpId";
        public const string Reg_Caption = @"Caption";
        public const string Reg_FriendlyName = @"FriendlyName";
        public const string Reg_SerialNumber = @"SerialNumber";
        public const string Reg_Disabled = @"DisabledByDALTALIX";
        public const string Reg_Reported = @"ReportBootId";
        public const string Reg_Paired = @"Paired";
        public const string Reg_Capabilities = @"Capabilites";
        public const string Reg_StatusFlags = @"StatusFlags";

        public const string Reg_PortableDeviceName = @"PortableDeviceName";
        public const string Reg_PortablePnpId = @"PortablePnpId";
        public const string Reg_DeviceClass = @"DeviceClass";

        public const string XML_VOLUME_TYPE = "VolumeType";

        /// <summary>
        /// Static and shared by all devices: when set, a volume whose device name matches it,
        /// ignoring case, gets the CD burn area flag on all its DOS entries; SetDeviceAccess passes
        /// that flag to reportPolicy.ReportFlags.
        /// </summary>
        public static Volume g_cdStagingVolume = null;

        /// <summary>
        /// The driver's device type codes, as STDACToReg names them.
        /// </summary>
        public enum STDAC
        {
            STGDRVR_TYPE_UNDEFINED = FSFD_Type.UNKNOWN,
            STGDRVR_TYPE_FIXED = FSFD_Type.FIXED,
            STGDRVR_TYPE_CDROM = FSFD_Type.CDROM,
            STGDRVR_TYPE_REMOVABLE = FSFD_Type.REMOVABLE,
            STGDRVR_TYPE_FLOPPY = FSFD_Type.FLOPPY_DISK,
            STGDRVR_TYPE_PORTABLE = FSFD_Type.WPD,
        }

        /// <summary>
        /// Names for the numeric driver-type codes. The constructors assign 4 (Floppy) and 5
        /// (Portable) directly, and the pairing check and HackReport treat 1, 2 and 3 as Fixed,
        /// CDRom and Removable.
        /// </summary>
        public static TagList[] STDACToReg = new[] {
			new TagList(0, "Unknown"),
			new TagList(1, "Fixed"),
			new TagList(2, "CDRom"),
			new TagList(3, "Removable"),
			new TagList(4, "Floppy"),
			new TagList(5, "Portable")
		};

        /// <summary>
        /// Maps VolumeType codes to the names that ToXml writes and FromXml reads back. The entries
        /// are not in numeric order; each name is tied to its own code.
        /// </summary>
        public static TagList[] DriveTypeToRegistry = new[] {
			new TagList(0, "Unknown"),
			new TagList(5, "CDRom"),
			new TagList(3, "Fixed"),
			new TagList(1, "NoRootDir"),
			new TagList(6, "RamDisk"),
			new TagList(4, "Remote"),
			new TagList(2, "Removable")
		};

        /// <summary>
        /// Static, so SetDeviceAccess runs for only one device at a time across all instances;
        /// while pairing, it can write to another device's DOS entries.
        /// </summary>
        private static Object g_SetDeviceLock = new Object();

        /// <summary>
        /// Starts a device with an empty identity, an empty DOS list, default matches and both seen
        /// times set to now.
        /// </summary>
        public ManagedDevice()
        {
            RefreshCnt = 0;

            VolumeType = 0;
            m_driverType = 0;
            DosDevice = new List<DosDeviceInfo>();
            PnpId = String.Empty;
            Caption = String.Empty;
            FriendlyName = String.Empty;
            SerialNumber = String.Empty;
            DisabledByDALTALIX = false;
            InPolicy = false;
            ReportTime = DateTime.MinValue;
            ReportBootId = String.Empty;
            RequestedMatch = new VolumeAccessMatch();
            CurrentMatch = new VolumeAccessMatch();
            m_usbDevice = null;

            // FirstSeen goes through its tracking setter, but the change lists do not exist yet,
            // so AddChange drops the record.
            FirstSeen = DateTime.Now;
            LastSeen = FirstSeen;

            // Created last: every assignment above runs through a tracking setter and AddChange
            // skips null lists, so a new device starts with nothing marked as changed or to
            // report.
            m_changeList = new List<ParmString>();
            m_reportList = new List<ParmString>();
        }

        //used for portable media (devices plugged into the USB bus)
        public ManagedDevice(IUSBDevice usb, bool isPortable) :this()
        {
            // 5 is the code STDACToReg names Portable; non-portable USB devices get 0, Unknown.
            if (isPortable)
            {
                m_driverType = 5;
            }
            else
            {
                m_driverType = 0;
            }
            // Setting deviceUSB already offers the USB serial to SerialNumber, which keeps only
            // its first non-blank value, so the next assignment changes nothing once a serial is
            // held.
            deviceUSB = usb;
            SerialNumber = usb.SerialNumber;
            // The "N" format gives 32 hex digits without hyphens; FromXml replaces this id with
            // the saved one when present.
            ReportId = Guid.NewGuid().ToString("N");
            PnpId = usb.InstanceID;
            FriendlyName = usb.FriendlyName;
            Caption = usb.DriverDescription;
            // Same class GUID that DeviceTypeToClass returns for driver type 5; Guid parsing
            // ignores the difference in letter case.
            DeviceClassGuid = new Guid("{eec5ad98-8080-425f-922a-dabf3de3f69a}");
            PortableDeviceName = usb.PDOName;
        }

        /// <summary>
        /// Builds a device from a mounted volume and any extra DOS names that refer to it, then
        /// takes the PnP identity from the volume's device handle when one exists.
        /// </summary>
        public ManagedDevice(Volume v, List<TaggedString> additionalDevices):this()
        {
            bool system = v.IsSystem;
            bool cdBurnArea = false;
            bool treatAsFixed = false;
            ReportId= Guid.NewGuid().ToString("N");

            VolumeType = v.ZESMDriveType;

            // Floppies get code 4 directly; other volumes translate ZESMDriveType through
            // Volume.DriveSTDACTranslation and take Tag2.
            if (v.IsFloppy)
            {
                m_driverType = 4;
            }
            else
            {
                m_driverType = Translation.Find(Volume.DriveSTDACTranslation, v.ZESMDriveType).Tag2;
            }
            // With no staging volume set, cdBurnArea stays false for every DOS entry of this
            // device.
            if (g_cdStagingVolume != null)
            {
                if (string.Compare(v.DeviceName, g_cdStagingVolume.DeviceName, true) == 0)
                {
                    cdBurnArea = true;
                }
            }

            // The cast works because this() installed a List. Every DOS entry shares the volume's
            // system and burn-area flags, and treatAsFixed is always false from this constructor.
            var diList = (List<DosDeviceInfo>)DosDevice;
            var di = new DosDeviceInfo(system, treatAsFixed, cdBurnArea, v.DosDeviceName);
            diList.Add(di);

            // Adds each extra name unless it equals the volume's own DOS name, ignoring case, so
            // the primary name appears once; repeats among the extra names are kept. Example:
            // primary "C:" with extras "c:" and "D:" gives entries C: and D:.
            foreach (var dos in additionalDevices)
            {
                if (String.Compare(v.DosDeviceName, dos.Tag, true) != 0)
                {
                    di = new DosDeviceInfo(system, treatAsFixed, cdBurnArea, dos.Tag);
                    diList.Add(di);
                }
            }
            // Without a device handle, PnpId stays empty, and ApplyDeviceEnablement then does
            // nothing for this device.
            if (v.DeviceHandle != null)
            {
                PnpId = v.DeviceHandle.PNPID;
                FriendlyName = v.DeviceHandle.FriendlyName;
                Caption = v.DeviceHandle.Description;
                Capabilities = v.DeviceHandle.Capabilities;
                StatusFlags = v.DeviceHandle.DeviceStatusFlag;
            }
        }

        /// <summary>
        /// Copies another device without calling the default constructor. The change lists are
        /// therefore null while the setter calls below run, so those calls record nothing; at the
        /// end the lists are rebuilt from the source's entries.
        /// </summary>
        public ManagedDevice(ManagedDevice source) {
            RefreshCnt = source.RefreshCnt;
            ReportId = source.ReportId;
            m_driverType = source.DriverType;
            VolumeType = source.VolumeType;			
            // Each DOS entry is replaced by its Clone() result, so the entries are not shared as
            // the same objects between the two devices.
            DosDevice = new List<DosDeviceInfo>();
            var diList = (List<DosDeviceInfo>)DosDevice;
            foreach (var di in source.DosDevice)
            {
                diList.Add((DosDeviceInfo)di.Clone());
            }
            PnpId = source.PnpId;
            Caption = source.Caption;
            FriendlyName = source.FriendlyName;
            SerialNumber = source.SerialNumber;
            DisabledByDALTALIX = source.DisabledByDALTALIX;
            Service.Log.Write(LogSeverity.Information, LogCat.ManagedDevices, "ManagedDevice(): with source for Managed Device and setting DisabledByDALTALIX to: {0} for DosDevice: {1}", source.DisabledByDALTALIX, source.DosDevice);
            InPolicy = source.InPolicy;
            ReportTime = source.ReportTime;
            ReportBootId = source.ReportBootId;
            RequestedMatch = source.RequestedMatch;
            CurrentMatch = source.CurrentMatch;
            FirstSeen = source.FirstSeen;
            LastSeen = source.LastSeen;
            deviceUSB = source.deviceUSB;
            // m_paired and m_capabilities are written to the fields directly, bypassing the
            // one-way Paired setter and change tracking. StatusFlags, FailedToDisable and the
            // portable name, PnP id and class GUID are not assigned here and keep their defaults.
            this.m_paired = source.m_paired;
            this.m_capabilities = source.m_capabilities;

            // New list objects, so clearing one device's lists leaves the other device's lists
            // untouched.
            m_changeList = new List<ParmString>();
            foreach (var ps in source.m_changeList)
            {
                m_changeList.Add(ps);
            }
            m_reportList = new List<ParmString>();
            foreach (var ps in source.m_reportList)
            {
                m_reportList.Add(ps);
            }
        }


        #region ILogSource Members

        /// <summary>
        /// Log entries written with this device as the source go under the ManagedDevices category
        /// at low sensitivity.
        /// </summary>
        public string ObjectName { get { return "ManagedDevice"; } }

        public LogCat LCat { get { return LogCat.ManagedDevices; } }

        public LogCat LCat2 { get { return LogCat.None; } }

        public eSensitivity Sensitivity { get { return eSensitivity.Low; } }



        #endregion

        /// <summary>
        /// Changes to persist: a setter adds a record here when it calls AddChange with save set to
        /// true.
        /// </summary>
        private List<ParmString> m_changeList;
        /// <summary>
        /// Changes to report: a setter adds a record here when it calls AddChange with report set
        /// to true. The same ParmString can sit in both lists.
        /// </summary>
        private List<ParmString> m_reportList;

        public int RefreshCnt { get; set; } //DeviceRefreshCnt

        /// <summary>
        /// True once any setter has recorded a change to save since the last ClearChangedList.
        /// </summary>
        public bool Changed { get { return (m_changeList != null && m_changeList.Count > 0);} }

        public List<ParmString> ChangedList { get { return m_changeList; } }

        public bool Report { get { return (m_reportList != null && m_reportList.Count > 0); } }

        public List<ParmString> ReportList { get { return m_reportList; } }

        /// <summary>
        /// Appends one ParmString to the save list, the report list or both. A null list, as during
        /// construction, silently drops the record.
        /// </summary>
        public void AddChange(ParmString ps, bool save, bool report)
        {
            if (save && m_changeList != null)
            {
                m_changeList.Add(ps);
            }

            if (report && m_reportList != null)
            {
                m_reportList.Add(ps);
            }
        }

        /// <summary>
        /// Both clear methods assume the list exists, which every constructor ensures by the time
        /// it returns.
        /// </summary>
        public void ClearChangedList()
        {
            m_changeList.Clear();
        }

        public void ClearReportList()
        {
            m_reportList.Clear();
        }

        private VolumeAccessMatch m_requestedMatch = new VolumeAccessMatch();
        /// <summary>
        /// Access computed by SetDeviceAccess. A change goes only to the report list, never to the
        /// save list, and a value that Same() treats as equal is ignored.
        /// </summary>
        public VolumeAccessMatch RequestedMatch
        {
            get { return m_requestedMatch; }
            set
            {
                if (!m_requestedMatch.Same(value))
                {
                    AddChange(new ParmString("Requested Match",m_requestedMatch,value),false,true);
                    m_requestedMatch = value;
                }
            }
        }
        private VolumeAccessMatch m_currentMatch = new VolumeAccessMatch();
        /// <summary>
        /// Access last applied by ApplyDeviceEnablement, which compares it with RequestedMatch to
        /// detect an access change; changes are recorded for reporting only.
        /// </summary>
        public VolumeAccessMatch CurrentMatch
        {
            get { return m_currentMatch; }
            set
            {
                if (!m_currentMatch.Same(value))
                {
                    AddChange(new ParmString("Current Match",m_currentMatch,value),false,true);
                    m_currentMatch = value;
                }
            }
        }

        int m_driverType;
        /// <summary>
        /// Numeric device type code that DeviceTypeToClass, the pairing check, HackReport and
        /// SetPortableDeviceAccess all branch on; changes are both saved and reported.
        /// </summary>
        public int DriverType
        {
            get { return m_driverType; }
            set
            {
                if (m_driverType != value)
                {
                    AddChange(new ParmString(Reg_DriverType,m_driverType,value),true,true);
                    m_driverType = value;
                }
            }
        }

        public string ReportId { get; set; } //Instance Guid - ManagedDevice Unique identifier

        DateTime m_firstSeen;
        /// <summary>
        /// Seen times are saved but never reported; FromXml fills them in with the current time
        /// when they are missing.
        /// </summary>
        public DateTime FirstSeen
        {
            get { return m_firstSeen; }
            set
            {
                if (m_firstSeen != value)
                {
                    AddChange(new ParmString("FirstSeen", m_firstSeen, value),true,false);
                    m_firstSeen = value;
                }
            }
        }
        DateTime m_lastSeen;
        public DateTime LastSeen
        {
            get { return m_lastSeen; }
            set
            {
                if (m_lastSeen != value)
                {
                    AddChange(new ParmString("LastSeen", m_lastSeen, value),true,false);
                    m_lastSeen = value;
                }
            }
        }

        int m_volumeType;
        /// <summary>
        /// Saved and reported; it is written to XML by name through DriveTypeToRegistry.
        /// </summary>
        public int VolumeType
        {
            get { return m_volumeType; }
            set
            {
                if (m_volumeType != value)
                {
                    AddChange(new ParmString(XML_VOLUME_TYPE, m_volumeType, value),true,true);
                    m_volumeType = value;
                }
            }
        }

        /// <summary>
        /// True if any DOS entry is a system volume; false when there are no DOS entries.
        /// </summary>
        public bool IsSystem
        {
            get
            {
                foreach (var di in DosDevice)
                {
                    if (di.System) { return true; }
                }
                return false;
            }
        }

        /// <summary>
        /// A system entry counts as fixed too, so this is true whenever IsSystem is true.
        /// </summary>
        public bool TreatAsFixed
        {
            get {
                foreach (DosDeviceInfo di in DosDevice)
                {
                    if (di.System) { return true; }
                    if (di.TreatAsFixed) { return true; }
                }
                return false;
            }
        }

        /// <summary>
        /// Typed as IEnumerable, but DosDeviceCount and the constructors cast it to
        /// List&lt;DosDeviceInfo&gt;, so any value assigned here must be a List.
        /// </summary>
        public IEnumerable<DosDeviceInfo> DosDevice { get; set; }

        public int DosDeviceCount
        {
            get { return ((List<DosDeviceInfo>)DosDevice).Count; }
        }

        /// <summary>
        /// The comparison ignores case: "e:" matches an entry named "E:".
        /// </summary>
        public bool IsDosDevice(String dosDeviceName)
        {
            foreach (DosDeviceInfo di in DosDevice)
            {
                if (String.Compare(di.Name, dosDeviceName, true) == 0)
                {
                    return true;
                }
            }
            return false;
        }

        string m_pnpid = String.Empty;
        /// <summary>
        /// Blank values are ignored, so this setter cannot clear the id; FromXml's empty default
        /// leaves the current id in place.
        /// </summary>
        public string PnpId
        {
            get { return m_pnpid; }
            set
            {
                if (m_pnpid != value && !value.IsBlank())
                {
                    AddChange(new ParmString(Reg_PnpId, m_pnpid, value),true,true);
                    m_pnpid = value;
                }
            }
        }

        bool m_paired;
        /// <summary>
        /// One-way flag: an assignment takes effect only while the flag is false. A change from
        /// false to true is recorded, and any later assignment, including back to false, is
        /// ignored. SetDeviceAccess needs this flag set before it will use a partner device's
        /// policy.
        /// </summary>
        public bool Paired
        {
            get { return m_paired; }
            set
            {
                if (!this.m_paired && this.m_paired != value)
                {
                    AddChange(new ParmString(Reg_Paired, m_paired, value),true,true);
                    this.m_paired = value;
                }
            }
        }

        int m_statusFlags;
        /// <summary>
        /// Raw device status bits, saved but not reported; ToXml also splits them into named
        /// attributes.
        /// </summary>
        public int StatusFlags
        {
            get { return m_statusFlags; }
            set
            {
                if (m_statusFlags != value)
                {
                    AddChange(new ParmString(Reg_StatusFlags, m_statusFlags, value),true,false);
                    this.m_statusFlags = value;
                }
            }
        }

        int m_capabilities;
        /// <summary>
        /// Saved but not reported. SetDeviceAccess looks for a pairing partner only when bit value
        /// 2 is clear.
        /// </summary>
        public int Capabilities
        {
            get { return m_capabilities; }
            set
            {
                if (m_capabilities != value)
                {
                    AddChange(new ParmString("Capabilities", m_capabilities, value), true, false);
                    this.m_capabilities = value;
                }
            }
        }

        /// <summary>
        /// Trimming ':' and ' ' from both ends drops the separator when a part is empty: "Disk"
        /// with an empty caption gives "Disk", an empty name with caption "Drive" gives "Drive",
        /// and both empty gives "".
        /// </summary>
        public string Description { get { return String.Format("{0}: {1}", this.m_friendlyName, this.m_caption).Trim(':', ' '); } }

        String m_caption = String.Empty;
        /// <summary>
        /// As with PnpId, blank values and unchanged values are ignored, and a real change is both
        /// saved and reported.
        /// </summary>
        public string Caption
        {
            get { return m_caption; }
            set
            {
                if (m_caption != value && !value.IsBlank())
                {
                    AddChange(new ParmString(Reg_Caption, m_caption, value),true,true);
                    this.m_caption = value;
                }
            }
        }

        String m_friendlyName = String.Empty;
        public string FriendlyName
        {
            get { return m_friendlyName; }
            set
            {
                if (this.m_friendlyName != value && !value.IsBlank())
                {
                    AddChange(new ParmString(Reg_FriendlyName, this.m_friendlyName, value),true,true);
                    this.m_friendlyName = value;
                }
            }
        }

        string m_sn = String.Empty;
        /// <summary>
        /// Write-once: the value is taken only while no serial is held and only if it is not blank,
        /// so the first non-blank serial is kept for good.
        /// </summary>
        public string SerialNumber
        {
            get { return m_sn; }
            set
            {
                if (this.m_sn.IsBlank() && this.m_sn != value && !value.IsBlank())
                {
                    AddChange(new ParmString(Reg_SerialNumber, this.m_sn, value),true,true);
                    this.m_sn = value;
                }
            }
        }

        IUSBDevice m_usbDevice;
        /// <summary>
        /// Assigning a different USB device also offers its serial to SerialNumber, which keeps it
        /// only if no serial is held yet; the device reference itself is not change-tracked.
        /// </summary>
        public IUSBDevice deviceUSB {
            get { return m_usbDevice; }
            set { if (m_usbDevice != value) { SerialNumber = value.SerialNumber; m_usbDevice = value; } }
        }

        bool m_bDisabledByDALTALIX;
        /// <summary>
        /// Whether this agent left the device disabled. It is saved and reported, and
        /// ApplyDeviceEnablement combines it with InPolicy to notice a device that was enabled
        /// again from outside.
        /// </summary>
        public bool DisabledByDALTALIX
        {
            get { return m_bDisabledByDALTALIX; }
            set
            {
                if (m_bDisabledByDALTALIX != value)
                {
                    AddChange(new ParmString(Reg_Disabled, m_bDisabledByDALTALIX, value),true,true);
                    m_bDisabledByDALTALIX = value;
                }
            }
        }

        System.DateTime m_reported = DateTime.MinValue;
        /// <summary>
        /// Saved but not reported; ToXml writes it as ReportDate, and only when ReportBootId is
        /// non-empty.
        /// </summary>
        public System.DateTime ReportTime
        {
            get { return m_reported; }
            set
            {
                if (m_reported != value)
                {
                    AddChange(new ParmString("ReportTime", m_reported, value),true,false);
                    m_reported = value;
                }
            }
        }

        String m_reportBootId = String.Empty;
        /// <summary>
        /// Saved but not reported. Its being non-empty decides whether ToXml writes both report
        /// attributes.
        /// </summary>
        public string ReportBootId
        {
            get { return m_reportBootId; }
            set
            {
                if (m_reportBootId != value)
                {
                    AddChange(new ParmString(Reg_Reported, m_reportBootId, value),true,false);
                    m_reportBootId = value;
                }
            }
        }

        bool m_bInPolicy;
        /// <summary>
        /// Not change-tracked and not saved. ApplyDeviceEnablement sets it true after a successful
        /// apply on a device instance it found, and false when a disable did not take; only a true
        /// value turns on the hack check.
        /// </summary>
        public bool InPolicy
        {
            get { return m_bInPolicy; }
            set
            {
                m_bInPolicy = value;
            }
        }

        /// <summary>
        /// Result of the last DisableDevice call that found the device enabled. When true, the next
        /// attempt first enables the device and then disables it again.
        /// </summary>
        public bool FailedToDisable { get; private set; }

        /// <summary>
        /// PDO name of a USB portable device; SetPortableDeviceAccess passes it to the ZESDAC
        /// driver.
        /// </summary>
        public string PortableDeviceName;

        /// <summary>
        /// When not null, ApplyDeviceEnablement looks up the device by this id instead of PnpId.
        /// </summary>
        public string PortablePnpId;

        /// <summary>
        /// Saved and loaded with the device; ApplyDeviceEnablement builds its Device from
        /// DeviceTypeToClass, not from this field.
        /// </summary>
        public Guid DeviceClassGuid = Guid.Empty;

        /// <summary>
        /// Picks the device class GUID for the Device lookup from DriverType. Codes 1 and 3 share
        /// one GUID, and any code outside 1 to 5, such as 0, gives Guid.Empty.
        /// </summary>
        private Guid DeviceTypeToClass()
        {
            switch (DriverType)
            {
                case 1: return new Guid("{4d36e967-e325-11ce-bfc1-08002be10318}");
                case 2: return new Guid("{4d36e965-e325-11ce-bfc1-08002be10318}");
                case 3: return new Guid("{4d36e967-e325-11ce-bfc1-08002be10318}");
                case 4: return new Guid("{4d36e980-e325-11ce-bfc1-08002be10318}");
                case 5: return new Guid("{EEC5AD98-8080-425f-922A-DABF3DE3F69A}");
                default: return Guid.Empty;
            }
        }

        /// <summary>
        /// Appends a Device element to parent with one attribute per persisted field and returns
        /// that element.
        /// </summary>
        public XmlNode ToXml(XmlNode parent)
        {
            XmlNode md = XmlHelper.AddElement("Device",null,parent,null);
            XmlHelper.AddAttribute<string>("ReportId", this.ReportId, md);
            XmlHelper.AddAttributeAsDate("FirstSeen", this.FirstSeen, md,false);
            XmlHelper.AddAttributeAsDate("LastSeen", this.LastSeen, md,false);
            // The driver type is written by name from CONST.DeviceTypeTags and the volume type by
            // name from DriveTypeToRegistry. FromXml reads both back through the same tables, so
            // the tables must keep matching saved files.
            XmlHelper.AddAttributeAsTag(CONST.DeviceTypeTags, Reg_DriverType, m_driverType, md);
            XmlHelper.AddAttributeAsTag(DriveTypeToRegistry, XML_VOLUME_TYPE, this.VolumeType, md);
            XmlHelper.AddAttribute<string>(Reg_PnpId, this.PnpId, md);

            XmlHelper.AddAttribute<string>(Reg_PortableDeviceName, this.PortableDeviceName, md);
            XmlHelper.AddAttribute<string>(Reg_PortablePnpId, this.PortablePnpId, md);
            XmlHelper.AddAttribute<string>(Reg_DeviceClass, this.DeviceClassGuid.ToString(), md);
			Service.Log.Write(LogSeverity.Information, this, "Inside ToXML for Managed Device and saving out PnpId as: {0}", this.PnpId);

			// Empty strings are left out rather than written as empty attributes; on reload,
			// FromXml's empty defaults and the setters' blank checks give the same result.
			if (!(string.IsNullOrEmpty(Caption)))
			{
				XmlHelper.AddAttribute<string>(Reg_Caption, this.Caption, md);
				Service.Log.Write(LogSeverity.Information, this, "Inside ToXML for Managed Device and saving out Caption as: {0}", this.Caption);
			}
			if (!(string.IsNullOrEmpty(FriendlyName)))
			{
				XmlHelper.AddAttribute<string>(Reg_FriendlyName, this.FriendlyName, md);
				Service.Log.Write(LogSeverity.Information, this, "Inside ToXML for Managed Device and saving out FriendlyName as: {0}", this.FriendlyName);
			 }
			if (!(string.IsNullOrEmpty(SerialNumber)))
			{
				XmlHelper.AddAttribute<string>(Reg_SerialNumber, this.SerialNumber, md);
				Service.Log.Write(LogSeverity.Information, this, "Inside ToXML for Managed Device and saving out SerialNumber as: {0}", this.SerialNumber);
			}
            XmlHelper.AddAttributeAsInt(Reg_Capabilities, this.Capabilities, md);
            XmlHelper.AddAttributeAsBool(Reg_Paired, this.Paired, md);
            XmlHelper.AddAttributeAsBool(Reg_Disabled, this.DisabledByDALTALIX, md);
			Service.Log.Write(LogSeverity.Information, this, "Inside ToXML for Managed Device and saving out DisabledByDALTALIX as: {0}", this.DisabledByDALTALIX);

            // The report date is written only together with a boot id, so without one FromXml
            // reads ReportTime back as DateTime.MinValue.
            if (!(string.IsNullOrEmpty(ReportBootId)))
            {
                XmlHelper.AddAttributeAsDate("ReportDate", this.ReportTime, md,false);
                XmlHelper.AddAttribute<string>(Reg_Reported, this.ReportBootId, md);
            }

            // Example with made-up bits: StatusFlags 0x0D and tags covering 0x01 and 0x04 give two
            // true attributes, accountability 0x05, and Unknown = ~0x05 & 0x0D = 0x08. A zero
            // value writes neither the attribute nor the child element.
            if (this.StatusFlags != 0)
            {
                XmlHelper.AddAttributeAsInt(Reg_StatusFlags, this.StatusFlags, md);
                int accountability = 0;
                XmlNode xml = XmlHelper.AddElement(Reg_StatusFlags, string.Empty, md,null);
                foreach (TagList tl in cfgmgr.DN_FLAG_Tags)
                {
                    if ((tl.Tag&this.StatusFlags)!=0)
                    {
                        XmlHelper.AddAttributeAsBool(tl.Description, true, xml);
                        accountability|=tl.Tag;
                    }
                }
                // Bits that no tag covers are written together as Unknown, so none are lost from
                // the child element.
                if (accountability != this.StatusFlags)
                {
                    XmlHelper.AddAttributeAsInt("Unknown", ~accountability & this.StatusFlags, xml);
                }
            }
            return md;
        }

        /// <summary>
        /// Fills this device from the attributes of the element the reader is on. Values go through
        /// the tracking setters, so on a fresh device each loaded value that differs from its
        /// default is recorded in the change lists; m_driverType and m_paired are written to their
        /// fields and are not recorded.
        /// </summary>
        public void FromXml(XmlReader reader)
        {
            ReportId = XmlHelper.ReadAttributeAsString(reader, "ReportId", string.Empty);
            // A missing or empty id gets a new one, so the device always ends up with a ReportId.
            if (string.IsNullOrEmpty(ReportId))
            {
                ReportId = Guid.NewGuid().ToString("N");
            }
            m_driverType = XmlHelper.ReadAttributeAsTag(reader, CONST.DeviceTypeTags, Reg_DriverType, 0);

            VolumeType = XmlHelper.ReadAttributeAsTag(reader, DriveTypeToRegistry, XML_VOLUME_TYPE, 0);
            // legacy code
            if (VolumeType == 0)
            {
                // Falls back to the older attribute name; this also runs when the current
                // attribute exists but names code 0.
                VolumeType = XmlHelper.ReadAttributeAsTag(reader, DriveTypeToRegistry, Reg_ZESMDeviceType, 0);
            }
            this.PnpId = XmlHelper.ReadAttributeAsString(reader, Reg_PnpId, string.Empty);
			Service.Log.Write(LogSeverity.Information, this, "Inside FromXML for Managed Device and setting PnpId to: {0}", this.PnpId);
			this.Caption = XmlHelper.ReadAttributeAsString(reader, Reg_Caption, string.Empty);
			Service.Log.Write(LogSeverity.Information, this, "Inside FromXML for Managed Device and setting Caption to: {0}", this.Caption);
			this.FriendlyName = XmlHelper.ReadAttributeAsString(reader, Reg_FriendlyName, string.Empty);
			Service.Log.Write(LogSeverity.Information, this, "Inside FromXML for Managed Device and setting FriendlyName to: {0}", this.FriendlyName);
			this.SerialNumber = XmlHelper.ReadAttributeAsString(reader, Reg_SerialNumber, string.Empty);
			Service.Log.Write(LogSeverity.Information, this, "Inside FromXML for Managed Device and setting SerialNumber to: {0}", this.SerialNumber);
            this.Capabilities = XmlHelper.ReadAttributeAsInt(reader, Reg_Capabilities, 0);
            // Written to the field, bypassing both the one-way rule of the Paired setter and
            // change tracking.
            this.m_paired = XmlHelper.ReadAttributeAsBool(reader, Reg_Paired, false);

            this.DisabledByDALTALIX = XmlHelper.ReadAttributeAsBool(reader, Reg_Disabled, false);
			Service.Log.Write(LogSeverity.Information, this, "Inside FromXML for Managed Device and setting DisabledByDALTALIX to: {0}", this.DisabledByDALTALIX);

            ReportTime = XmlHelper.ReadAttributeAsDate(reader, "ReportDate", System.DateTime.MinValue);
            ReportBootId = XmlHelper.ReadAttributeAsString(reader, Reg_Reported, string.Empty);
            
            FirstSeen = XmlHelper.ReadAttributeAsDate(reader, "FirstSeen", System.DateTime.MinValue);


            PortablePnpId = XmlHelper.ReadAttributeAsString(reader, Reg_PortablePnpId, string.Empty);
            if (string.IsNullOrEmpty(PortablePnpId))
            {
                PortablePnpId = null;
            }
            PortableDeviceName = XmlHelper.ReadAttributeAsString(reader, Reg_PortableDeviceName, string.Empty);
            // Guid's string constructor throws FormatException for a non-empty value that is not a
            // GUID, which stops the load at this point.
            string deviceClass = XmlHelper.ReadAttributeAsString(reader, Reg_DeviceClass, string.Empty);
            if (!(string.IsNullOrEmpty(deviceClass)))
            {
                DeviceClassGuid = new Guid(deviceClass);
            }



            // A missing FirstSeen sets both times to now. Otherwise LastSeen is read and defaults
            // to now when absent, so neither time is left at MinValue.
            if (FirstSeen == DateTime.MinValue)
            {
                FirstSeen = DateTime.Now;
                LastSeen = FirstSeen;
            }
            else
            {
                LastSeen = XmlHelper.ReadAttributeAsDate(reader, "LastSeen", System.DateTime.MinValue);
                if (LastSeen == DateTime.MinValue)
                {
                    LastSeen = DateTime.Now;
                }
            }

            // Only the integer attribute is read back; the StatusFlags child element that ToXml
            // writes is not read.
            this.StatusFlags = XmlHelper.ReadAttributeAsInt(reader, Reg_StatusFlags, 0);
        }

        /// <summary>
        /// Returns whichever match ranks higher: an Access of 0 first, then DenyAccess, ReadOnly,
        /// then ReadWrite. On a tie curMatch wins. Any other value, such as Inherit, loses to a
        /// ranked value, and two unranked values return curMatch. Example: cur ReadWrite and new
        /// ReadOnly; neither is 0 or DenyAccess and cur is not ReadOnly, so new wins.
        /// </summary>
        public static VolumeAccessMatch MostRestrictiveAccess(VolumeAccessMatch curMatch, VolumeAccessMatch newMatch)
        {
            if (curMatch.Access == 0) { return curMatch; }
            if (newMatch.Access == 0) { return newMatch; }
            if (curMatch.Access == VolumeAccess.DenyAccess) { return curMatch; }
            if (newMatch.Access == VolumeAccess.DenyAccess) { return newMatch; }
            if (curMatch.Access == VolumeAccess.ReadOnly) { return curMatch; }
            if (newMatch.Access == VolumeAccess.ReadOnly) { return newMatch; }
            if (curMatch.Access == VolumeAccess.ReadWrite) { return curMatch; }
            if (newMatch.Access == VolumeAccess.ReadWrite) { return newMatch; }
            return curMatch;
        }

        /// <summary>
        /// Static list shared by every device, holding DOS entries whose Match ApplyDriverAccess
        /// applies to matching DOS names by exact name; it can also be cleared to read-write or
        /// applied as a fallback.
        /// </summary>
        public static List<DosDeviceInfo> m_ddiBitLockerVolumeMgmt = new List<DosDeviceInfo>();
        
        /// <summary>
        /// Computes RequestedMatch from policy without touching the hardware. PnP rules that match
        /// the PnP id are combined first. Unless they yield 0, location policy is then applied to
        /// each DOS entry and combined, Inherit becomes default ReadWrite, and system or
        /// treat-as-fixed volumes are lifted to ReadWrite.
        /// </summary>
        private void SetDeviceAccess(VolumeLocationPolicy locPolicy, VolumeReportPolicy reportPolicy, List<VolumePnPRule> pnpPolicyList, ManagedDeviceMap deviceMap)
        {
			Service.Log.Write(LogSeverity.Information, LogCat.ManagedDevices, "MD=>SetDeviceAccess called.");
			Service.Log.Write(LogSeverity.Verbose, LogCat.ManagedDevices, "MD=>SetDeviceAccess called.");
            // Held for the whole calculation, including the look-up of a paired partner and the
            // writes to its DOS entries.
            lock (g_SetDeviceLock)
            {
				Service.Log.Write(LogSeverity.Information, this, "MD=>SetDeviceAccess lock acquired.");
                bool system = false;
                bool treatAsFixed = false;
                VolumeAccessMatch overallMatch = new VolumeAccessMatch(VolumeAccess.Inherit);
                ManagedDevice paired = null;
                bool hasPaired = false;
                // md starts as this device but can switch to a paired partner below. Policy
                // lookups then use md, while the result is always stored on this device.
                ManagedDevice md = this;
                Service.Log.Write(LogSeverity.Information, this, "Calling SetDeviceAccess for Managed Device with ObjectName: {0}, DisabledByDALTALIX set to \"{1}\", Description \"{2}\", DosDevice \"{3}\", DriverType \"{4}\", FriendlyName \"{5}\", SerialNumber \"{6}\", VolumeType \"{7}\"", md.ObjectName, md.DisabledByDALTALIX, md.Description, md.DosDevice, md.DriverType, md.FriendlyName, md.SerialNumber, md.VolumeType);

                // Applies when this is a CDRom-type device (code 2) with CD pairing turned on in
                // location policy, Paired set and capability bit 2 clear. The first device with
                // the same serial and driver type 3 (Removable) then stands in. If there is no
                // such partner, md stays this and hasPaired stays false.
                if (md.DriverType == 2 && locPolicy.PairUSBCDAccess == TriStateBool.tsTrue && md.Paired && (md.Capabilities & 2) == 0)
                {
                    System.Collections.Generic.IEnumerable<ManagedDevice> pairs = deviceMap.FindViaSerialNumber(md.SerialNumber);
                    foreach (ManagedDevice pmd in pairs)
                    {
                        if (pmd.DriverType == 3)
                        {
                            paired = pmd;
                            hasPaired = true;
                            md = paired;
                            break;
                        }
                    }
                }

                // Every rule whose osDeviceID equals md's PnP id, ignoring case, is merged through
                // MostRestrictiveAccess, starting from Inherit, so several matching rules give the
                // strictest access.
                foreach (VolumePnPRule pnpPolicy in pnpPolicyList)
                {
                    if (String.Compare(pnpPolicy.osDeviceID, md.PnpId, true) == 0)
                    {
                        VolumeAccessMatch m = new VolumeAccessMatch();
                        m.Access = pnpPolicy.Access;
                        m.PnPRule = pnpPolicy;
                        overallMatch = ManagedDevice.MostRestrictiveAccess(overallMatch, m);
                    }
                    Service.Log.Write(LogSeverity.Information, this, "SetDeviceAccess for pnpPolicy.osDeviceID: {0} compared to md.PnpId: {1} - pnpPolicy.Access: {2} and calculated overallMatch.Access {3}", pnpPolicy.osDeviceID, md.PnpId, TagList.Find(CONST.AccessTags, (int)pnpPolicy.Access), TagList.Find(CONST.AccessTags, (int)overallMatch.Access));

                    // Nothing outranks an Access of 0, so later rules could not change the result.
                    if (overallMatch.Access == 0)
                    {
                        break;
                    }
                }
                if (overallMatch.Access != 0) //fall through with no match to bottom
                {
                    // Each DOS entry of md gets its own location Match plus report flags and
                    // thresholds. When paired, these entries belong to the partner.
                    if (md.DosDeviceCount > 0)
                    {
                        foreach (DosDeviceInfo dosDevice in md.DosDevice)
                        {
                            if (dosDevice.System) { system = true; }
                            if (dosDevice.TreatAsFixed) { treatAsFixed = true; }
                            dosDevice.Match = locPolicy.Access(dosDevice.System, dosDevice.TreatAsFixed, md);
                            // Without a report policy, the entry gets report flags 0 and both
                            // thresholds 1.
                            if (reportPolicy != null)
                            {
                                dosDevice.ReportFlags = reportPolicy.ReportFlags(dosDevice.CDBurnArea, md.DriverType);
                                dosDevice.ReadThreshold = reportPolicy.ReadThreshold;
                                dosDevice.WriteThreshold = reportPolicy.WriteThreshold;
                            }
                            else
                            {
                                dosDevice.ReportFlags = 0;
                                dosDevice.ReadThreshold = 1;
                                dosDevice.WriteThreshold = 1;
                            }
                            overallMatch = ManagedDevice.MostRestrictiveAccess(overallMatch, dosDevice.Match);
                            if (overallMatch.Access == 0)
                            {
                                break;
                            }
                        }                		
					}
                    else
                    {
                        // A device with no DOS names still gets a location decision, made as a
                        // non-system, non-fixed volume.
                        VolumeAccessMatch m = locPolicy.Access(false, false, md);
                        overallMatch = ManagedDevice.MostRestrictiveAccess(overallMatch, m);
                    }

                    // No rule or policy decided anything, so the device defaults to ReadWrite and
                    // DefaultAccess marks that the access came from the default.
                    if (overallMatch.Access == VolumeAccess.Inherit)
                    {
                        overallMatch.Access = VolumeAccess.ReadWrite;
                        overallMatch.DefaultAccess = true;
                    }
                    // Example: a system volume whose PnP rule or location policy says ReadOnly
                    // ends as ReadWrite with SystemAccess set. A non-system treat-as-fixed volume
                    // ends as ReadWrite with TreatAsFixed set. Both flags reflect only the DOS
                    // entries visited before any early break.
                    if (overallMatch.Access != VolumeAccess.ReadWrite)
                    {
                        if (system)
                        {
                            overallMatch.Access = VolumeAccess.ReadWrite;
                            overallMatch.SystemAccess = true;
                        }
                        else if (treatAsFixed)
                        {
                            overallMatch.Access = VolumeAccess.ReadWrite;
                            overallMatch.TreatAsFixed = true;
                        }
                    }				
				}
                // Stored on this device even when md is the partner, through the tracking setter,
                // so a new value reaches the report list.
                overallMatch.Paired = hasPaired;
                RequestedMatch = overallMatch;
				Service.Log.Write(LogSeverity.Information, LogCat.ManagedDevices, "SetDeviceAccess returning for device: {0} with RequestedMatch.Access {1}", md.Description, TagList.Find(CONST.AccessTags, (int)RequestedMatch.Access));
            }
			Service.Log.Write(LogSeverity.Information, LogCat.ManagedDevices, "MD=>SetDeviceAccess exiting.");
		}

        /// <summary>
        /// Sends rights for each DOS name through an FSFD handle opened for this call. The first
        /// flag applies the shared BitLocker list as a fallback when this device has no DOS names;
        /// the second sets every name in that list to 3 and returns.
        /// </summary>
        public void ApplyDriverAccess(bool bDoBitLockerDeviceEnforcement, bool bClearBitLockerDeviceEnforcement)
        {
            uint accessRights;
            using (FSFD md = new FSFD("Managed Device Set Access: " + PnpId))
            {
				int iDosDeviceCount = 0;
                // Clearing sets every listed name to 3, the value read-write gets below, and
                // returns without touching this device's own DOS names.
                if (bClearBitLockerDeviceEnforcement)
                {
                    foreach (DosDeviceInfo dosDevice in ManagedDevice.m_ddiBitLockerVolumeMgmt)
					{
						accessRights = 3;
						Service.Log.Write(LogSeverity.Verbose, LogCat.ManagedDevices, "Clearing ALL BitLocker Enforced Driver Access: {0}/{1} - Access: {2}: {3} - enforced because bDoBitLockerDeviceEnforcement is: {4} and iDosDeviceCount is: {5}", PnpId, dosDevice.Name, accessRights, TagList.Find(CONST.AccessTags, (int)accessRights), bDoBitLockerDeviceEnforcement, iDosDeviceCount);
						md.SetDeviceAccess(dosDevice.Name, accessRights, dosDevice.ReportFlags, dosDevice.ReadThreshold, dosDevice.WriteThreshold);
					}
					return;
                }
                if (DosDevice != null)
                {
					foreach (DosDeviceInfo dosDevice in DosDevice)
                    {
                        iDosDeviceCount++;
                        accessRights = 0;
						bool bIsDosDeviceFound=false;
						// A DOS name that matches a list entry by exact, case-sensitive name, and
						// whose entry is ReadOnly, gets 1 whatever RequestedMatch says.
						foreach (DosDeviceInfo BDosDevice in ManagedDevice.m_ddiBitLockerVolumeMgmt)
							{
							if (BDosDevice.Name == dosDevice.Name)
								{
								// This is the device we are currently trying to update for Vol Mgmt
								bIsDosDeviceFound = true;
								Service.Log.Write(LogSeverity.Verbose, this, "Matched BitLocker Device: {0} and Policy device {1} - with BL Access: {2} and Policy Access: {3}", BDosDevice.Name, dosDevice.Name, BDosDevice.Match.Access, RequestedMatch.Access);
								if (BDosDevice.Match.Access == VolumeAccess.ReadOnly)
								{
									accessRights = 1;
									Service.Log.Write(LogSeverity.Verbose, this, "Valid DosDevice - Apply BitLocker Enforced Driver Access: {0}/{1} - Access: {2}: {3}", PnpId, BDosDevice.Name, accessRights, TagList.Find(CONST.AccessTags, (int)accessRights));
								} // end if ReadOnly
								else
								{
                                    // A matching entry that is not ReadOnly clears the flag again,
                                    // so the name falls through to RequestedMatch below; since the
                                    // loop goes on, a later read-only entry with the same name
                                    // would set the flag back.
                                    bIsDosDeviceFound = false;
								} // else is ReadWrite
							} // end if
						} // end for each BitLocker Volume Mgr device
						// Example: RequestedMatch ReadOnly gives 1, ReadWrite or Inherit gives 3,
						// and DenyAccess or Disable leaves 0. Report flags and thresholds always
						// come from this device's own DOS entry.
						if (!bIsDosDeviceFound)
						{
							// Apply Volume Mgmt and ignore BitLocker.	
							if (RequestedMatch.Access == VolumeAccess.ReadOnly)
							{
								accessRights = 1;
							}
							if (RequestedMatch.Access == VolumeAccess.ReadWrite || RequestedMatch.Access == VolumeAccess.Inherit)
							{
								accessRights = 3;
							}							
						}
						Service.Log.Write(LogSeverity.Information, this, "Apply Driver Access: {0}/{1} - Access: {2}: {3}", PnpId, dosDevice.Name, accessRights, TagList.Find(CONST.AccessTags, (int)accessRights));
						md.SetDeviceAccess(dosDevice.Name, accessRights, dosDevice.ReportFlags, dosDevice.ReadThreshold, dosDevice.WriteThreshold);
					}
				}
				// & binds tighter than ||, so this reads (DosDevice is null and enforcement is on)
				// or (no DOS entries and enforcement is on). A null DosDevice also leaves the
				// count at 0, so the second test alone covers both cases. List entries get 1 for
				// ReadOnly, 3 for ReadWrite and 0 otherwise.
				if (DosDevice == null & bDoBitLockerDeviceEnforcement || iDosDeviceCount == 0 & bDoBitLockerDeviceEnforcement)
				{
					foreach (DosDeviceInfo BLDosDevice in ManagedDevice.m_ddiBitLockerVolumeMgmt)
					{
						accessRights = 0;
						
						if (BLDosDevice.Match.Access == VolumeAccess.ReadOnly)
						{
							accessRights = 1;
						}
						if (BLDosDevice.Match.Access == VolumeAccess.ReadWrite)
						{
							accessRights = 3;
						}

						Service.Log.Write(LogSeverity.Verbose, this, "Apply BitLocker Enforced Driver Access: {0}/{1} - Access: {2}: {3} - enforced because bDoBitLockerDeviceEnforcement is: {4} and iDosDeviceCount is: {5}", PnpId, BLDosDevice.Name, accessRights, TagList.Find(CONST.AccessTags, (int)accessRights), bDoBitLockerDeviceEnforcement, iDosDeviceCount);
						md.SetDeviceAccess(BLDosDevice.Name, accessRights, BLDosDevice.ReportFlags, BLDosDevice.ReadThreshold, BLDosDevice.WriteThreshold);
					}
                }
            }
        }

        /// <summary>
        /// Detaches the SESDriver filter, found by its FilterName, from each DOS name of this
        /// device, one call per name; DosDevice must not be null.
        /// </summary>
        private void DetachDevice()
        {
            using (SESDriver md = new SESDriver("Volume Management Detach Device: " + PnpId))
            {
                foreach (DosDeviceInfo dosDevice in DosDevice)
                {
                    fltUser.FilterDetach(md.FilterName, dosDevice.Name, null);
                    Service.Log.Write(LogSeverity.Information, this, "DetachDevice: {0} - {1}", PnpId, dosDevice.Name);
                }
            }
        }

        /// <summary>
        /// Tries to leave the device disabled and returns true when it ends up disabled or no
        /// device instance exists, and false when it stayed enabled. A device that is already
        /// disabled is left alone and counts as success.
        /// </summary>
        private bool DisableDevice(Device device)
        {
            bool bEnabled = true; // default to all hard work below on failure
            if (device.InstFound)
            {
                int i;
                device.Status(out i, out bEnabled);
                if (bEnabled)
                {
                    if (FailedToDisable)
                    {
                        device.SetStatus(true);  // just to be safe, id appear it can get stuck even when its already been reenabled it requires another attempt
                        Thread.Sleep(10);
                    }
                    Service.Log.Write(LogSeverity.Verbose, this, "ManagedDevices:DisableDevice() Device: {0}, is enabled, so attempting to disable it.", device.Description);
                    device.SetStatus(false);
                    // Status is read again after the disable. FailedToDisable records whether the
                    // device stayed enabled, and the next call uses it to decide on the
                    // enable-first step above.
                    device.Status(out i, out bEnabled);
                    if (bEnabled)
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
                    FailedToDisable = false;
                }
            }
            else
            {
                // With no instance there is nothing to disable, so the result is true and the
                // failure flag is cleared.
                Service.Log.Write(LogSeverity.Verbose, this, "ManagedDevices:DisableDevice() Device: {0}, device instance not found so already disabled.", device.Description);
                FailedToDisable = false;
                bEnabled = false;
            }
            Service.Log.Write(LogSeverity.Information, this, "ManagedDevices:DisableDevice: {0}/{1} - has FailedToDisable set to: {2} and bEnabled set to: {3}", device.PNPID, device.Description, FailedToDisable, bEnabled);
            return (!bEnabled);
        }

        /// <summary>
        /// Passes this device's access to the ZESDAC driver by PortableDeviceName, only for driver
        /// type 5 and only while that driver is running. ReadOnly maps to 1, ReadWrite to 3, and
        /// any other access, including Disable and Inherit, to 0.
        /// </summary>
        private void SetPortableDeviceAccess(VolumeAccessMatch accessRights)
        {
            if (DriverType == 5)
            {
                using (ZESDAC driver = new ZESDAC("ZESDAC Volume Enforcer Set Access"))
                {
                    if (driver.IsRunning())
                    {
                        uint flags = 0;
                        if (accessRights.Access == VolumeAccess.ReadOnly)
                        {
                            flags = 1;
                        }
                        else if (accessRights.Access == VolumeAccess.ReadWrite)
                        {
                            flags = 3;
                        }

                        // A nonzero result is logged as an error and not retried.
                        int result = driver.SetDacDeviceAccess(PortableDeviceName, flags);
                        if (result != 0)
                        {
                            Service.Log.Write(LogSeverity.Error, this, "ZESDACDriver Set Failed to set access rights for Portable Media: " + Description + " Driver Error: "+result);
                        }
                    }
                    else
                    {
                        Service.Log.Write(LogSeverity.Verbose, this, "ZESDACDriver Set Access, driver is not running");
                    }
                }
            }
        }

        /// <summary>
        /// Brings the device's enabled state in line with RequestedMatch and reports, through four
        /// flags, a hack report, a reboot request, a policy refresh and an access change. All the
        /// work runs under Volume.UpdateLock, and CurrentMatch is updated only when the device ends
        /// in the requested state.
        /// </summary>
        public void ApplyDeviceEnablement(out bool bHackReport, out bool bRequestReboot, out bool bRequestPolicyRefresh, out bool bChangeAccess)
        {
            // All outputs start false, so the early return and the blank-PnpId case report nothing
            // to do.
            bChangeAccess = false;
            bHackReport = false;
            bRequestReboot = false;
            bRequestPolicyRefresh = false;
            // With no PnP id there is nothing to look up, so nothing is changed.
            if (!String.IsNullOrEmpty(PnpId))
            {
                lock (Volume.UpdateLock) //need lock in case a device is attempted to be reset while we're doing LDM stuff
                {
                    Device device = null;
                    // PortablePnpId is used whenever it is not null, even when empty, and PnpId
                    // otherwise. The class comes from DriverType, so a device with an unmapped
                    // type is looked up under Guid.Empty.
                    if (PortablePnpId != null)
                    {
                        device = new Device(DeviceTypeToClass(), PortablePnpId);
                    }else                    
                    {
                        device = new Device(DeviceTypeToClass(), PnpId);
                    }
                    bool bEnabled = false;
                    Service.Log.Write(LogSeverity.Verbose, this, "ApplyDeviceEnablement: for {0} RequestedMatch.Access is: {1} and CurrentMatch.Access is: {2}", Description, RequestedMatch.Access, CurrentMatch.Access);
                    // An access change is any difference between the requested and the applied
                    // access, for example ReadOnly requested while ReadWrite was applied.
                    if (RequestedMatch.Access != CurrentMatch.Access)
                    {
                        bChangeAccess = true;
                    }
                    bool bDisable = (RequestedMatch.Access == VolumeAccess.Disable);
                    int i;
                    Service.Log.Write(LogSeverity.Verbose, this, "ApplyDeviceEnablement: for {0} RequestedMatch.Access is: {1} and bDisable is: {2}", Description, RequestedMatch.Access, bDisable);
                    if (device.InstFound)
                    {
                        // Moving from ReadWrite to ReadOnly disables an enabled device first. & on
                        // two bools evaluates both sides but gives the same result as && here.
                        if (RequestedMatch.Access == VolumeAccess.ReadOnly & bChangeAccess)
                        {
                            if (CurrentMatch.Access == VolumeAccess.ReadWrite)
                            {
                                device.Status(out i, out bEnabled);
                                if (bEnabled)
                                {
                                    bool retRead = DisableDevice(device);
                                    Service.Log.Write(LogSeverity.Verbose, this, "ApplyDeviceEnablement: Need to change read/write access so attempt to disable device, returned value: {0}", retRead);
                                    device.Enumerate(); // needed to refresh info or will have bad info
                                    bRequestPolicyRefresh = true;
                                    // Records whether the disable actually took.
                                    this.DisabledByDALTALIX = retRead;
                                }
                            }
                            
                        }
                        // The hack check runs only when access is unchanged and an earlier pass
                        // brought the device into policy: if this agent disabled the device but it
                        // is enabled now, something else enabled it.
                        if (!bChangeAccess)
                        {
                            if (InPolicy)
                            {
                                device.Status(out i, out bEnabled);
                                if (DisabledByDALTALIX && bEnabled)
                                {
                                    Service.Log.Write(LogSeverity.Verbose, this, "ApplyDeviceEnablement: Policy Hack attempt detected for \"{0}\"({1})", Description, PnpId);
                                    bHackReport = true;
                                }
                            }
                        }
                    }
                    //if already disabled and want to disable (for some reason), we still need to finish below
                    Service.Log.Write(LogSeverity.Information, this, "ApplyDeviceEnablement: FriendlyName: {0} and setting DisabledByDALTALIX to: {1}", device.FriendlyName, DisabledByDALTALIX);
                    // Returns right after the read-only change, leaving CurrentMatch and portable
                    // access as they were. If called again with the same RequestedMatch, the
                    // device is found disabled, so that branch is skipped and the enable path
                    // below enables it and records ReadOnly as CurrentMatch.
                    if (bRequestPolicyRefresh)
                    {
                        return;
                    }
                    device.Enumerate(); // If we are going to take any other action with the device (disable in this case) -ENQUIRED Device may have been found
                    // DisabledByDALTALIX becomes true whatever DisableDevice returns; the status
                    // check after the next Enumerate decides success or failure.
                    if (bDisable)
                    {
                        bool bRetStatus = DisableDevice(device);
                        Service.Log.Write(LogSeverity.Verbose, this, "ApplyDeviceEnablement: Attempt to disable device, returned value: {0}", bRetStatus);
                        DisabledByDALTALIX = true;
                    }
                    else
                    {
                        // Enables the device only if it is disabled and USBManagedDeviceList does
                        // not report it as disabled by the USB lock; in every case
                        // DisabledByDALTALIX becomes false.
                        device.Status(out i, out bEnabled);
                        if (!bEnabled) {
                            // if not already enabled, then attempt to enable them
							// and only if not disabled by another USB lock
							if (!(USBManagedDeviceList.Instance.isDaltalixDisabled(PnpId)))
							{
                                int error = device.SetStatus(true);
                                var friendlyname = string.IsNullOrEmpty(device.Description) ? device.PNPID : device.Description;
                                Service.Log.Write(LogSeverity.Verbose, this, "ApplyDeviceEnablement: Attempt to re-enable device: {0}, returned value: {1}", friendlyname, error);
							}
							else
							{
								Service.Log.Write(LogSeverity.Information, this, "ApplyDeviceEnablement: Managed Device should be enabled, but USB is disabled so keeping disabled state.");
							}
						}
						else
						{
                            Service.Log.Write(LogSeverity.Information, this, "ApplyDeviceEnablement: Did not attempt to re-enable already enabled device {0}:");							
						}
                        DisabledByDALTALIX = false;
                    }
					// A fresh enumeration so the final status shows the result of the disable or
					// enable just tried.
					device.Enumerate();
					if (device.InstFound)
					{
						device.Status(out i, out bEnabled);
					}
					else
					{
						// When the instance has gone, the requested state is taken as reached:
						// Disable gives not enabled and anything else gives enabled, so both lead
						// to the success branch.
						bEnabled = !bDisable;
					}
					// A disable that left the device enabled drops InPolicy, which turns off the
					// hack check, and requests a reboot.
					if (bEnabled & bDisable)
                    {
                        Service.Log.Write(LogSeverity.Verbose, this, "ApplyDeviceEnablement: Attempt to {0} \"{1}\"({2}) failed", !bDisable ? "enable" : "disable", Description, PnpId);
                        InPolicy = false;
                        bRequestReboot = true;
                    }
                    else
                    {
                        // CurrentMatch becomes the request, so a later call with the same request
                        // sees no access change. InPolicy is set only when the instance exists.
                        CurrentMatch = RequestedMatch;
                        if (device.InstFound)
                        {
                            InPolicy = true;
                            Service.Log.Write(LogSeverity.HighDebug, this, "ApplyDeviceEnablement: {0} \"{1}\"({2}) succeeded", bDisable ? "disabled" : "enabled", Description, PnpId);
                        }
                    }
                    // Runs on both branches and acts only for driver type 5.
                    SetPortableDeviceAccess(RequestedMatch);
                }

            }
            Service.Log.Write(LogSeverity.Information, this, "ApplyDeviceEnablement for: \"{0}\"({1}) returning with => bHackReport: {2}, bRequestReboot: {3}, bRequestPolicyRefresh: {4}, and bChangeAccess: {5}", this.Description, this.PnpId, bHackReport, bRequestReboot, bRequestPolicyRefresh, bChangeAccess);
        }

        /// <summary>
        /// Raises a hack-attempt event marked "Restored" for this device, only when auditing
        /// reports hardware security events and a session setting exists.
        /// </summary>
        private void HackReport(IEventProducer producer, PolicyInfo policy, VolumeLocationPolicy location, VolumeReportPolicy reportPolicy)
        {
            if (Audit.ReportSecurityEvents(Event.ReportCat.SecurityEventsHardware) && Service.SessionSetting != null)
            {
                string deviceClass;
                // Codes 2, 1 and 3 match STDACToReg's CDRom, Fixed and Removable; every other
                // code, including 4 and 5, is reported as "other".
                switch (DriverType)
                {
                    case 2: deviceClass = "optical"; break;
                    case 1: deviceClass = "fixed"; break;
                    case 3: deviceClass = "removable"; break;
                    default: deviceClass = "other"; break;
                }
                string eventId;
                ReadOnlyCollection<TaggedString> keys;
                // Creates the event id and the common foreign keys, labelled with the device
                // class, before the event is raised.
                Reporting.ForeignKeys.AddCommonKeysToList("ManagedDevice HackReport: " + deviceClass, out eventId, out keys, true);
                DataEvents.ThrowHackAttempt(producer, DALTALIXFeature.Volume, eventId, keys, "Restored", deviceClass, Description, PnpId);
            }
            Service.Log.Write(LogSeverity.HighDebug, this, "Enforcer: defense override reports are suppressed. Override attempt on - \"{0}\"({1}) was not reported", Description, PnpId);
        }

        /// <summary>
        /// Runs the full enforcement pass for one device. SetDeviceAccess must set RequestedMatch
        /// before ApplyDeviceEnablement compares it with CurrentMatch, and the events are raised
        /// from the flags that ApplyDeviceEnablement returns. The four events are independent, so
        /// several can fire in one pass.
        /// </summary>
        public void SetAccess(IEventProducer producer, PolicyInfo policy, VolumeLocationPolicy locPolicy, VolumeReportPolicy reportPolicy, List<VolumePnPRule> pnpPolicy, ManagedDeviceMap deviceMap)
        {
            SetDeviceAccess(locPolicy, reportPolicy, pnpPolicy, deviceMap);
            bool bHackReport;
            bool bRequestReboot;
            bool bRequestPolicyRefresh;
            bool bChangeAccess;
            ApplyDeviceEnablement(out bHackReport, out bRequestReboot, out bRequestPolicyRefresh, out bChangeAccess);
            
            // Raised after a read-only change disabled the device, with
            // EventSuppression.loseToEarlierEvent, unlike the access-change request below, which
            // passes none.
            if (bRequestPolicyRefresh)
            {
                DataEvents.ThrowOperationRequest(producer, eSensitivity.Low, DALTALIXFeature.Volume, 3002L, null, 2,EventSuppression.loseToEarlierEvent); 
            }
            if (bHackReport)
            {
                HackReport(producer, policy, locPolicy, reportPolicy);
            }
            if (bRequestReboot)
            {
                // Raised when a disable did not take; the PnP id is included in the message.
                DataEvents.ThrowRebootRequest(producer, 10, "Manage Device requires reboot before correct access will be granted: " + PnpId, 0);
            }
            if (bChangeAccess)
            {
                DataEvents.ThrowOperationRequest(producer, eSensitivity.Low, DALTALIXFeature.Volume, 24L, PnpId, 0, EventSuppression.none);
            }
            // Both flags are false here, so ApplyDriverAccess neither clears the BitLocker list
            // nor applies it as a fallback. It sets only this device's own DOS names, and it runs
            // even when ApplyDeviceEnablement returned early.
            Boolean doBitLockerDeviceEnforcement = false;
            Boolean doBitLockerBlockDeviceArrival = false;
			ApplyDriverAccess(doBitLockerDeviceEnforcement, doBitLockerBlockDeviceArrival);
		}
    }
}
