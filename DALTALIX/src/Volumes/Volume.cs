/*
 * Describes one mounted volume: its volume path, mount paths, DOS device name, Windows drive type,
 * the agent's own drive type and, once loaded, its label, serial number, storage device number and
 * matching Plug and Play device. The constructor does the quick lookups. LoadVolumeInformation,
 * LoadPNP and LoadZESMDriveType fill in the rest later, and LoadPNP relies on the InterfaceGUID
 * that the constructor sets. Static helpers map file paths to volumes. A shared system volume
 * makes any later volume with the same device name count as system and fixed. RemountIfRemovable
 * removes and restores mount points under a process-wide lock.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using DALTALIX.DriverIO.FileSystem;
using DALTALIX.Log;
using DALTALIX.Back2Back;
using DALTALIX.HDC.DevInterfaces;
using DALTALIX.HDC.Devices;
using Microsoft.Win32.SafeHandles;
using System.Diagnostics;
using DALTALIX.HDC;

namespace DALTALIX.Volumes
{
    public class Volume
    {
        public static Volume g_systemVolume = null;

        /// <summary>
        /// Volumes built before this runs are not recognised as the system volume, because the
        /// constructor compares against g_systemVolume's DeviceName. The system volume itself is
        /// built while g_systemVolume is still unset, which is why IsSystem is assigned here.
        /// </summary>
        public static void LoadSystemVolume()
        {
            g_systemVolume = GetVolumeFromPath(System.Environment.GetFolderPath(System.Environment.SpecialFolder.System));
            g_systemVolume.IsSystem = true;
            g_systemVolume.ZESMDriveType = DRIVE_FIXED;
            g_systemVolume.LoadPNP();
        }

        /// <summary>
        /// Display names used by ToString. ReportDriveTypeTags gives lower-case names for the same
        /// codes.
        /// </summary>
        public static TagList[] DriveTypeTags = new TagList[] { new TagList(DRIVE_UNKNOWN, "Unknown"), 
                                                                new TagList(DRIVE_NO_ROOT_DIR, "No Root Dir"), 
							                                    new TagList(DRIVE_REMOVABLE, "Removable"), 
							                                    new TagList(DRIVE_FIXED, "Fixed"), 
                                                                new TagList(DRIVE_REMOTE, "Remote"),
                                                                new TagList(DRIVE_CDROM, "CD/DVD"), 
							                                    new TagList(DRIVE_RAMDISK, "RamDisk") };

        public static TagList[] ReportDriveTypeTags = new TagList[] { new TagList(DRIVE_UNKNOWN, "unknown"), 
                                                                new TagList(DRIVE_NO_ROOT_DIR, "no_root_dir"), 
							                                    new TagList(DRIVE_REMOVABLE, "removable"), 
							                                    new TagList(DRIVE_FIXED, "fixed"), 
                                                                new TagList(DRIVE_REMOTE, "remote"),
                                                                new TagList(DRIVE_CDROM, "optical"), 
							                                    new TagList(DRIVE_RAMDISK, "ram") };

        /// <summary>
        /// Pairs each Windows drive type with the device-type code used by LoadZESMDriveType's
        /// reverse lookup. Codes 0 and 1 each stand for more than one drive type.
        /// </summary>
        public static Translation[] DriveSTDACTranslation = new Translation[]
        {
            new Translation(DRIVE_UNKNOWN, 0, "Unknown"),
            new Translation(DRIVE_CDROM, 2, "CD/DVD"),
            new Translation(DRIVE_FIXED, 1, "Fixed"),
            new Translation(DRIVE_NO_ROOT_DIR, 0, "No Root Dir"),
            new Translation(DRIVE_RAMDISK, 1, "RamDisk"),
            new Translation(DRIVE_REMOTE, 0, "Remote"),
            new Translation(DRIVE_REMOVABLE, 3, "Removable")
        };

        /// <summary>
        /// These values match the codes returned by the Win32 GetDriveType function, which
        /// GetDriveType casts straight into m_iDriveType.
        /// </summary>
        public const int DRIVE_UNKNOWN = 0;
		public const int DRIVE_NO_ROOT_DIR = 1;
		public const int DRIVE_REMOVABLE = 2;
		public const int DRIVE_FIXED = 3;
        public const int DRIVE_REMOTE = 4;
		public const int DRIVE_CDROM = 5;
		public const int DRIVE_RAMDISK = 6;

		public const int DRIVE_COUNT = 7;

        /// <summary>
        /// The Windows drive type (the DRIVE_ constants) as an enum.
        /// </summary>
        public enum eVolumeType
        {
            Unknown = DRIVE_UNKNOWN,
            NoRootDir = DRIVE_NO_ROOT_DIR,
            Removable = DRIVE_REMOVABLE,
            Fixed = DRIVE_FIXED,
            Remote = DRIVE_REMOTE,
            CDRom = DRIVE_CDROM,
            RamDisk = DRIVE_RAMDISK,
        }

        /// <summary>
        /// The file system driver's device type of a volume (FSFD_Type, the codes of
        /// DriveSTDACTranslation and ManagedDevice.STDACToReg).
        /// </summary>
        public enum DriverType
        {
            Unknown = FSFD_Type.UNKNOWN,
            Fixed = FSFD_Type.FIXED,
            CDRom = FSFD_Type.CDROM,
            Removable = FSFD_Type.REMOVABLE,
            Floppy = FSFD_Type.FLOPPY_DISK,
            Portable = FSFD_Type.WPD,
        }

		string		m_sVolumeName      = null;		// eg: "\\?\Volume{42abdade-227b-11db-8137-806d6172696f}"
		string		m_sVolumePath	   = null;		// E.g: E: or Z:\Win32 or \\<servername>\<sharename>\<dirname> or \\<servername>\<sharename>\<UNC Path>


        string m_sDeviceName = null;     // eg: Volume{45a429d0-eaea-11e2-8c37-507b9dcd8291} or HarddiskVolume3 or BOOTCAMP
        bool m_bIsFloppy = false;
		int 		m_iDriveType	   = DRIVE_UNKNOWN;
        /// <summary>
        /// Starts as the Windows drive type and can differ from it after LoadZESMDriveType.
        /// </summary>
        int m_zesmDriveType = DRIVE_UNKNOWN; 
        /// <summary>
        /// Filled by GetVolumePathNamesForVolumeName in the constructor. FilePath, MatchPath and
        /// ToString all treat null as having no paths.
        /// </summary>
        List<string> m_PathList = null;

        /// <summary>
        /// Device name mapped from QueryDosDevice
        /// </summary>
        string m_sDosDeviceName = null;     //eg: \Device\HarddiskVolume2 or \Device\Floppy0

		/// <summary>
		/// Stays null until LoadDeviceNumber runs and is never loaded for a floppy. In that case
		/// StorageDeviceNumber reports UInt32.MaxValue.
		/// </summary>
		VolumeIO.STORAGE_DEVICE_NUMBER m_deviceNumber; 
        
		string				m_sDevicePath;
        Guid m_InterfaceGuid = Guid.Empty;
        Guid m_ClassGuid = Guid.Empty;

		/// <summary>
		/// UInt32.MaxValue means no device instance is known, and LoadPNPInfo then creates no
		/// Device.
		/// </summary>
		uint				m_devInst = UInt32.MaxValue;
        Device              m_device = null;
		
		string				m_sVolumeLabel;
		/// <summary>
		/// UInt32.MaxValue means the serial number was not loaded, and ToString then leaves it out.
		/// </summary>
		uint				m_u32VolumeSerialNumber = UInt32.MaxValue;
		string 				m_sVolumeFileSystem; // NTFS, FAT, EXT2/EXT3 etc
  
        public bool IsSystem { get; private set; }

        public bool IsFloppy
        {
            get { return m_bIsFloppy; }
        }
        public int DriveType
        { 
            get { return m_iDriveType; }
            set { m_iDriveType = value; }
        }
        public int ZESMDriveType
        {
            get { return m_zesmDriveType; }
            // On the system volume any assigned value is replaced with DRIVE_FIXED. IsSystem must
            // therefore be set before the assignment for the override to apply.
            set {
                if (!IsSystem)
                {
                    m_zesmDriveType = value;
                }
                else
                {
                    m_zesmDriveType = DRIVE_FIXED;
                }
            }
        }
        public Guid InterfaceGUID
        {
            get { return m_InterfaceGuid; }
            set { m_InterfaceGuid = value; }
        }
        
        public Guid ClassGuid
        {
            get { return m_ClassGuid; }
            set { m_ClassGuid = value; }
        }

        /// <summary>
        /// Name of the volume
        /// </summary>
        public string Name
        {
            get { return m_sVolumeName; }
            set { m_sVolumeName = value; }
        }
        /// <summary>
        /// Path of the volume
        /// </summary>
        public string Path
        {
            get { return m_sVolumePath; }
            set { m_sVolumePath = value; }
        }
        public Device DeviceHandle
        {
            get { return m_device; }
        }
        /// <summary>
        /// Name of the device
        /// </summary>
        public string DeviceName
        {
            get { return m_sDeviceName; }
            set { m_sDeviceName = value; }
        }

        /// <summary>
        /// Dos device name.
        /// </summary>
        public string DosDeviceName
        {
            get { return m_sDosDeviceName; }
            set { m_sDosDeviceName = value; }
        }
        public uint StorageDeviceNumber
        {
            get { if (m_deviceNumber != null) return m_deviceNumber.DeviceNumber; return UInt32.MaxValue; }
        }
        public string DevicePath
        {
            get { return m_sDevicePath; }
            set { m_sDevicePath = value; }
        }
        public uint DevInst
        {
            get { return m_devInst; }
            set { m_devInst = value; }
        }
        public string VolumeLabel
        {
            get { return m_sVolumeLabel; }
            set { m_sVolumeLabel = value; }
        }
        public UInt32 VolumeSerialNumber
        {
            get { return m_u32VolumeSerialNumber; }
            set { m_u32VolumeSerialNumber = value; }
        }
        public string VolumeFileSystem
        {
            get { return m_sVolumeFileSystem; }
            set { m_sVolumeFileSystem = value; }
        }

        public string FilePath
        {
            get
            {
                string shortestPath = null;
                if (m_PathList != null)
                {
                    foreach (string path in m_PathList)
                    {
                        if (shortestPath == null || shortestPath.Length > path.Length)
                        {
                            shortestPath = path;
                        }
                    }
                }
                return shortestPath;
            }
        }
        public List<string> Paths
        {
            get { return m_PathList; }
        }

        /// <summary>
        /// Each stored path is expanded with GetFullPath and compared case-insensitively with path.
        /// path itself is not normalised, so it must already be a full path in the same form. For
        /// example, a stored "E:\" matches "e:\" but not "E:".
        /// </summary>
        public bool MatchPath(string path)
        {
            if (m_PathList != null)
            {
                foreach (string s in m_PathList)
                {
                    if (String.Compare(System.IO.Path.GetFullPath(s), path, true) == 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Builds a multi-line dump that skips empty fields. The agent's drive type is shown only
        /// when it differs from the Windows type. The serial number prints as two four-digit hex
        /// halves, so 0x1A2B3C4D becomes "1a2b-3c4d".
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            string type = TagList.Find(DriveTypeTags, DriveType);
            sb.AppendFormat("Drive Type: {0}" + Environment.NewLine, type);
            if (DriveType != ZESMDriveType)
            {
                type = TagList.Find(DriveTypeTags, ZESMDriveType);
                sb.AppendFormat("ZESM Drive Type: {0}" + Environment.NewLine, type);
            }
            if (!String.IsNullOrEmpty(Name))
            {
                sb.AppendFormat("Volume Name: {0}" + Environment.NewLine, Name);
            }
            if (!String.IsNullOrEmpty(Path))
            {
                sb.AppendFormat("Volume Path: {0}" + Environment.NewLine, Path);
            }
            if (!String.IsNullOrEmpty(DeviceName))
            {
                 sb.AppendFormat("Volume Device Name: {0}" + Environment.NewLine, DeviceName);
            }
            if (!String.IsNullOrEmpty(DosDeviceName))
            {
                sb.AppendFormat("Dos Name: {0}" + Environment.NewLine, DosDeviceName);
            }
            if (m_PathList != null && m_PathList.Count != 0)
            {
                sb.AppendFormat("Paths:" + Environment.NewLine);
                foreach (string s in m_PathList)
                {
                    sb.AppendFormat("\t{0}" + Environment.NewLine, s);
                }
            }
            if (m_deviceNumber != null)
            {
                sb.AppendFormat("Volume Device Number: {0}, PartitionNumber: {1}, Type: {2}" + Environment.NewLine, 
                    m_deviceNumber.DeviceNumber, m_deviceNumber.PartitionNumber, m_deviceNumber.DeviceType);
            }
            if (!String.IsNullOrEmpty(DevicePath))
            {
                sb.AppendFormat("Device Path: {0}" + Environment.NewLine, DevicePath);
            }
            if(DeviceHandle != null)
            {
                sb.AppendFormat("Friendly Name: {0}" + Environment.NewLine, DeviceHandle.FriendlyName);
                sb.AppendFormat("Description: {0}" + Environment.NewLine, DeviceHandle.Description);
                sb.AppendFormat("PNP id: {0}" + Environment.NewLine, DeviceHandle.PNPID);
                sb.AppendFormat("PNP parent: {0}" + Environment.NewLine, DeviceHandle.ParentPNPID);
            }
            if (!String.IsNullOrEmpty(VolumeLabel))
            {
                sb.AppendFormat("Volume Label: {0}" + Environment.NewLine, VolumeLabel);
            }
            if (VolumeSerialNumber != UInt32.MaxValue)
            {
                sb.AppendFormat("Volume SerialNumber: {0:x04}-{1:x04}" + Environment.NewLine, (m_u32VolumeSerialNumber & 0xffff0000) >> 16, m_u32VolumeSerialNumber & 0xffff);
            }
            if (!String.IsNullOrEmpty(VolumeFileSystem))
            {
                 sb.AppendFormat("Volume File System: {0}" + Environment.NewLine, VolumeFileSystem);
            }
   
            return sb.ToString();
        }

        /// <summary>
        /// Convert Windows drive type to device interface GUID
        /// </summary>
        /// <param name="driveType"></param>
        /// <returns>GUID for device interface classes</returns>
        static public Guid DriveTypeToInterfaceGuid(int driveType, bool bFloppy)
        {
            // Fixed, remote and non-floppy removable drives share one GUID, while floppy and
            // CD-ROM drives each get their own. Every other type, including unknown and RAM disk,
            // yields Guid.Empty.
            Guid guid;

            switch(driveType)
            {
                case Volume.DRIVE_REMOVABLE:
                    if (bFloppy)
                    {
                        guid = new Guid("{0x53f56311, 0xb6bf, 0x11d0, {0x94, 0xf2, 0x00, 0xa0, 0xc9, 0x1e, 0xfb, 0x8b}}");
                    }
                    else
                    {
                        guid = new Guid("{0x53f56307, 0xb6bf, 0x11d0, {0x94, 0xf2, 0x00, 0xa0, 0xc9, 0x1e, 0xfb, 0x8b}}");
                    }
                    break;
                case Volume.DRIVE_FIXED:
                case Volume.DRIVE_REMOTE:
                    guid = new Guid("{0x53f56307, 0xb6bf, 0x11d0, {0x94, 0xf2, 0x00, 0xa0, 0xc9, 0x1e, 0xfb, 0x8b}}");
                    break;
                case Volume.DRIVE_CDROM:
                    guid = new Guid("{0x53f56308, 0xb6bf, 0x11d0, {0x94, 0xf2, 0x00, 0xa0, 0xc9, 0x1e, 0xfb, 0x8b}}");
                    break;
                default:
                    guid = Guid.Empty;
                    break;
            }
            return guid;
        }

        private void GetDriveType(string driveName)
        {
            // The floppy flag is cleared first, so a second call never keeps a stale value.
            m_bIsFloppy = false;

            m_iDriveType = (int)Imports.GetDriveType(driveName);

            if(m_iDriveType == Volume.DRIVE_REMOVABLE)
            {
                // m_sDosDeviceName must already be set, which is why the constructor queries it
                // first. "\Device\Floppy0" splits into "", "Device" and "Floppy0", so it counts as
                // a floppy.
                if (m_sDosDeviceName != null)
                {
                    string[] names = m_sDosDeviceName.Split(new char[] { '\\' });
                    if (names.Length == 3 && names[2].ToLower().StartsWith("floppy"))
                    {
                        m_bIsFloppy = true;
                    }
                }
            }

            // For DRIVE_NO_ROOT_DIR the interface GUID keeps its previous value, which is
            // Guid.Empty on a new volume.
            if (m_iDriveType != Volume.DRIVE_NO_ROOT_DIR)
            {
                m_InterfaceGuid = DriveTypeToInterfaceGuid(m_iDriveType, IsFloppy);
            }
        }

        /// <summary>
        /// Serialises remounts across all volumes in the process, and because it is public, other
        /// code can take it too.
        /// </summary>
        public static System.Object UpdateLock = new System.Object();

        public void RemountIfRemovable()
        {
            // Acts only on an enabled device that the agent classifies as removable and that has
            // mount paths. Any other volume returns at once and logs nothing.
            if (DeviceHandle == null || DeviceHandle.DeviceStatus != e_DeviceStatus.enabled || ZESMDriveType != DRIVE_REMOVABLE)
                return;
            if (Paths.IsNullOrEmpty())
                return;
            string volumePath = Path;
            List<string> paths = Paths;
            bool success = false;

            Service.Log.Write(LogSeverity.Debug, LogCat.Blocking, "RemountIfRemovable drive {0}; volume '{1}'; PNP: '{2}'", FilePath, volumePath, DeviceHandle.PNPID);

            lock (UpdateLock)
            {
                // Restoring happens in finally, so mount points are put back even if a delete
                // throws.
                try
                {
                    foreach (string path in paths)
                    {
                        success = Imports.DeleteVolumeMountPoint(path);
                    }
                }
                finally
                {
                    Thread.Sleep(10);

                    // Each path is restored to the volume name, with up to 11 attempts and 10 ms
                    // pauses between them: the do-while runs with retry 0 to 10. The success value
                    // logged afterwards is that of the last path handled. VolumeIO.Remount runs
                    // only after every path has been tried.
                    foreach (string path in paths)
                    {
                        int retry = 0;
                        do
                        {
                            if (retry > 0)
                            {
                                Thread.Sleep(10);
                            }
                            success = Imports.SetVolumeMountPoint(path, volumePath);
                            if (success)
                                break;
                        } while (retry++ < 10);
                    }
                    VolumeIO.Remount(Name);
                }
            }

            Service.Log.Write(LogSeverity.Debug, LogCat.Blocking, "RemountIfRemovable result {0}: drive {1}; volume '{2}'; PNP: '{3}'", success, FilePath, volumePath, DeviceHandle.PNPID);
        }


        /// <summary>
        /// Compare the volume v1 with volume v2
        /// </summary>
        /// <param name="v1"></param>
        /// <param name="v2"></param>
        /// <returns></returns>
        static public bool Equals(Volume v1, Volume v2)
        {
            // Compares the classification fields, then the name, path and device strings
            // case-insensitively. String.Compare treats two nulls as equal. The label, serial
            // number, device number, PNP device and mount paths are not compared. Both arguments
            // must be non-null.
            if (v1.IsFloppy != v2.IsFloppy || v1.DriveType != v2.DriveType ||
                v1.InterfaceGUID != v2.InterfaceGUID || v1.ZESMDriveType != v2.ZESMDriveType)
            {
                return false;
            }

            if (String.Compare(v1.Name, v2.Name, true) != 0 ||
                String.Compare(v1.Path, v2.Path, true) != 0)
            {
                return false;
            }

            if (String.Compare(v1.DeviceName, v2.DeviceName, true) != 0 ||
                String.Compare(v1.DosDeviceName, v2.DosDeviceName, true) != 0 ||
                String.Compare(v1.DevicePath, v2.DevicePath, true) != 0)
            {
                return false;
            }
            
            return true;
        }

        public static string GetSNFromPnPID(string PnpID)
        {
            // PnpID must not be null. Only the last backslash segment is used, split on '&'. A
            // final "0" part is dropped, and so is the first part when there are more than two.
            // For example, "X\Y\7&2F3A&0" gives parts 7, 2F3A, 0 and returns "2f3a", while
            // "X\Y\AB12&0" returns "ab12".
            String[] names = PnpID.Split(new char[] {'\\'});
            if(names.Length == 0)
            {
                return null;
            }
            string endPnpID = names[names.Length - 1];
            // parse the part which may contain serial id
            string[] endInstance = endPnpID.Split(new char[] {'&'});
            if (endInstance.Length == 1)
            {
                return endPnpID.ToLower();
            }

            // drop the trailing 0
            int endIdx = endInstance.Length;
            if (endInstance[endIdx - 1].Length == 1 && endInstance[endIdx - 1][0] == '0')
            {
                endIdx--;
            }

            int startIdx = 0;
            if (endInstance.Length > 2)
            {
                startIdx++;
            }
            StringBuilder serialID = new StringBuilder();
            for (int i = startIdx; i < endIdx; i++)
            {
                if (i != startIdx)
                {
                    serialID.Append('&');
                }
                serialID.Append(endInstance[i]);
            }
            return serialID.ToString().ToLower();
        }

        static public void SplitPath(string filePath, out Volume v, out string path, out string fileName)
        {
            string currentPath;

            // An existing directory yields an empty fileName. Otherwise the last component is
            // taken as the file name even when nothing exists at filePath.
            if (Directory.Exists(filePath))
            {
                fileName = String.Empty;
                currentPath = filePath;

            }
            else
            {
               FileInfo fi = new FileInfo(filePath);

               fileName = fi.Name;
               currentPath = fi.DirectoryName ?? "";
            }

            StringBuilder volumeMountPointName = new StringBuilder(260);
            StringBuilder volumeName = new StringBuilder(260);
            Imports.GetVolumePathName(currentPath, volumeMountPointName, volumeMountPointName.Capacity);
            Imports.GetVolumeNameForVolumeMountPoint(volumeMountPointName.ToString(), volumeName, volumeName.Capacity);
            if(volumeName.Length == 0)
            {
                // happens for RAM disk
                volumeName.Append(volumeMountPointName);
            }
            v = new Volume(volumeName.ToString());
            if (currentPath.Length == volumeMountPointName.Length - 1)
            {
                path = String.Empty;
            }
            else
            {
                path = currentPath.Remove(0, volumeMountPointName.Length);
            }
        }

        public static void GetVolumeFromPath(string fileName, out string volumeName)
        {
            // volumeName stays empty when no mount point is found.
            volumeName = String.Empty;

            StringBuilder volumeMountPointName = new StringBuilder(260);
            StringBuilder volumeNameBuilder = new StringBuilder(260);
            Imports.GetVolumePathName(fileName, volumeMountPointName, volumeMountPointName.Capacity);
            if (volumeMountPointName.Length == 0)
            {
                return;
            }
            Imports.GetVolumeNameForVolumeMountPoint(volumeMountPointName.ToString(), volumeNameBuilder, volumeNameBuilder.Capacity);
            if (volumeNameBuilder.Length == 0)
            {
                // happens for RAM disk
                volumeNameBuilder.Append(volumeMountPointName);
            }
            volumeName = volumeNameBuilder.ToString();
        }

        public static string GetRelPathToVolumeRoot(string fileName)
        {
            StringBuilder volumeMountPointName = new StringBuilder(260);
            Imports.GetVolumePathName(fileName, volumeMountPointName, volumeMountPointName.Capacity);
            // Removes as many leading characters as the mount point has. For example,
            // "E:\docs\a.txt" gives "docs\a.txt". fileName must begin with that mount point.
            return fileName.Substring(volumeMountPointName.Length);
        }


        /// <summary>
        /// Returns null when no volume name can be resolved, so callers must check before using the
        /// result.
        /// </summary>
        public static Volume GetVolumeFromPath(string fileName)
        {
            string volumeName;
            GetVolumeFromPath(fileName, out volumeName);
            if (!String.IsNullOrEmpty(volumeName))
            {
                return new Volume(volumeName);
            }
            return null;
        }

        /// <summary>
        /// Path keeps any trailing backslash, Name drops it and DeviceName is the last segment. For
        /// example, "\\?\Volume{x}\" gives the name "\\?\Volume{x}" and the device name
        /// "Volume{x}". QueryDosDevice must come before GetDriveType, which reads the DOS name to
        /// detect a floppy.
        /// </summary>
        public Volume(string volumePath)
        {
            ZESMDriveType = DRIVE_UNKNOWN;
            Path = volumePath.Trim();
            Name = Path.TrimEnd(new char[]{'\\', '/'});
            DeviceName = Name.Substring(Name.LastIndexOfAny(new char[]{'\\', '/'}) + 1);
            Imports.QueryDosDevice(DeviceName, out m_sDosDeviceName);
            // Get the drive type and interface guid associated
            GetDriveType(Path);

            Imports.GetVolumePathNamesForVolumeName(Path, out m_PathList);
            if (g_systemVolume != null && string.Compare(DeviceName, g_systemVolume.DeviceName, true) == 0)
            {
                IsSystem = true;
                ZESMDriveType = DRIVE_FIXED;
            }
            else
            {
                IsSystem = false;
            }
        }

        public void LoadVolumeInformation()
        {
            uint maxLen, fsFlags;
            // Fills the label, serial number and file system in one call. The maximum component
            // length and file-system flags are discarded.
            Imports.GetVolumeInformation(Path, out m_sVolumeLabel, out m_u32VolumeSerialNumber, out maxLen, out fsFlags, out m_sVolumeFileSystem);
        }

        public void LoadDeviceNumber()
        {
            if (!IsFloppy) // Can't call these APIs on floppy drives, it will bluescreen.
            {
                VolumeIO.GetDeviceNumber(Name, out m_deviceNumber);
            }
        }

        public void LoadPNPInfo()
        {
            if(DevInst != UInt32.MaxValue)
            {
                //
                // Get Additional PNP information.
                //
                m_device = new Device(DevInst);
            }
        }

        /// <summary>
        /// Walks the interfaces in InterfaceGUID's class and takes the first whose storage device
        /// number equals this volume's. On a match it copies the path, class and instance, then
        /// loads the Device. Only the device number is compared, not the partition number.
        /// </summary>
        public void LoadPNP()
        {
            DevInterfaceList devIntfs = new DevInterfaceList();
            devIntfs.Enumerate(InterfaceGUID);
            
            LoadDeviceNumber();

            foreach (DevInterface di in devIntfs)
            {
                VolumeIO.STORAGE_DEVICE_NUMBER devNumber;
                VolumeIO.GetDeviceNumber(di.DevicePath, out devNumber);
                if (devNumber != null && devNumber.DeviceNumber == StorageDeviceNumber)
                {
                    ClassGuid = di.ClassGuid;
                    DevicePath = di.DevicePath;
                    DevInst = di.DevInst;
                    LoadPNPInfo();
                    // Only one will be found
                    break;
                }
            }
        }

        /// <summary>
        /// The system volume is always fixed. Otherwise the Windows type is used unless the FSFD
        /// driver is running and answers for the DOS name. Code 4 means a removable floppy, and any
        /// other code is reverse-translated, so 2 gives DRIVE_CDROM. If the driver is stopped, the
        /// query fails or it throws FSFDException, the values from GetDriveType remain.
        /// </summary>
        public void LoadZESMDriveType()
        {
            if (IsSystem)
            {
                ZESMDriveType = DRIVE_FIXED;
                return;
            }
            ZESMDriveType = DriveType;
            if (!String.IsNullOrEmpty(DosDeviceName))
            {
                try
                {
                    using (FSFD fsfd = new FSFD("Volume Lookup"))
                    {
                        int stdac;
                        if (fsfd.IsRunning() && fsfd.QueryDeviceType(DosDeviceName, out stdac) == FSFDError.Success)
                        {
                            if (stdac == 4)
                            {
                                ZESMDriveType = DRIVE_REMOVABLE;
                                m_bIsFloppy = true;
                            }
                            else
                            {
                                ZESMDriveType = Translation.Reverse(DriveSTDACTranslation, stdac).Tag1;
                                m_bIsFloppy = false;
                            }
                        }

                    }
                }
                catch (DALTALIX.DriverIO.FileSystem.FSFDException) { }
            }
        }
    }
}
