/*
 * Builds an in-memory list of the machine's disk volumes by walking the Win32 volume enumeration
 * and, when asked, every mount point nested inside each volume, skipping any volume path already
 * collected. As volumes are added, the list records which drive types were seen and whether any
 * floppy was seen. EnumVolumeInterfaces then uses those flags to enumerate only the matching
 * device-interface classes, and pairs each volume with the interface whose storage device number
 * matches. EnumVolumes must run first, because the interface, drive-type and remount passes all
 * work over the volumes it collected.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Collections;
using DALTALIX.Native;
using DALTALIX.Primitives;
using DALTALIX.Base;
using DALTALIX.Native.Win32;
using DALTALIX.Utilities;
using DALTALIX.Native.Win32.Shell32;
using DALTALIX.HDC;
using DALTALIX.HDC.DevInterfaces;
using DALTALIXResource;

namespace DALTALIX.Volumes
{
    /// <summary>
    /// Volumes are kept in discovery order, and a path is never stored twice.
    /// </summary>
    public class VolumeList : System.Collections.Generic.IEnumerable<Volume>
    {
        /// <summary>
        /// Filled only through Add, which EnumVolumes and EnumMountPoints call after FindVolume has
        /// ruled out a duplicate path.
        /// </summary>
        List<Volume> m_list = new List<Volume>();
        /// <summary>
        /// Indexed directly by Volume.DriveType, so a non-floppy volume whose DriveType is outside
        /// 0..6 makes Add throw IndexOutOfRangeException.
        /// </summary>
        bool[] m_driveTypes = new bool[7];
        /// <summary>
        /// Set instead of a drive-type slot, because floppy volumes never mark m_driveTypes.
        /// </summary>
        bool bHasFloppy;
        /// <summary>
        /// Stays null until LoadInterfaces runs, so it is only valid after EnumVolumeInterfaces.
        /// </summary>
        DevInterfaceList m_interfaceList = null;

        public VolumeList()
        {
            for (int i = 0; i < 7; i++)
            {
                m_driveTypes[i] = false;
            }
        }

        /// <summary>
        /// Records the volume and flags its drive class, so that LoadInterfaces can later enumerate
        /// only the interface classes actually present.
        /// </summary>
        private void Add(Volume v)
        {
            m_list.Add(v);
            if (v.IsFloppy)
                bHasFloppy = true;
            else
                m_driveTypes[v.DriveType] = true;
        }

        /// <summary>
        /// Linear, case-sensitive match on the exact path string; its callers use it to skip a
        /// volume already added.
        /// </summary>
        private bool FindVolume(string volumePath)
        {
            foreach (Volume v in m_list)
            {
                if (v.Path == volumePath)
                    return true;
            }
            return false;
        }

        public int Count
        {
            get
            {
                return m_list.Count;
            }
        }

        /// <summary>
        /// Recursive: each newly found, non-floppy, non-portable mount point is itself searched for
        /// nested mount points, whatever the value of bIncludeMountPoints.
        /// </summary>
        public int EnumMountPoints(Volume volume, bool bIncludeMountPoints)
        {
            StringBuilder baseVolume = new StringBuilder(260);
            StringBuilder baseVolumeResolved = new StringBuilder(260);
            StringBuilder baseVolumeResolvedWorking = new StringBuilder(260);

            IntPtr h = IntPtr.Zero;
            int ntRes = 0;

            kernel.ErrorModes prevErrorModes = kernel.ErrorModes.SYSTEM_DEFAULT;

            // Errors can occur in the volume iteration when a drive has no media.
            // We prevent message boxes from showing and prevent error prompt popups by
            // setting the ErrorMode for this thread.
            if (OS.Edition >= OS.OSEdition.WinVista)
            {
                // Turns off the critical-error dialog while searching, so an empty media drive
                // fails the call quietly instead of blocking on a prompt; the previous mode is
                // kept for the finally block.
                kernel.SetThreadErrorMode(kernel.ErrorModes.SEM_FAILCRITICALERRORS, ref prevErrorModes);
            }
            else
            {
                prevErrorModes = kernel.SetErrorMode(kernel.ErrorModes.SEM_FAILCRITICALERRORS);
            }
            try
            {
                h = Imports.FindFirstVolumeMountPoint(volume.Path, baseVolume, baseVolume.Capacity);
                // A handle equal to -1 means the volume has no mount points, or could not be
                // searched, so nothing is added.
                if (h.IntPtrEqual(-1) == false)
                {
                    try
                    {
                        bool found = true;

                        while (found)
                        {
                            // Builds the full mount point path by appending the relative mount
                            // folder to the parent volume path, because the resolver needs the
                            // full path.
                            baseVolumeResolvedWorking.Length = 0;
                            baseVolumeResolved.Length = 0;
                            baseVolumeResolvedWorking.Append(volume.Path);
                            baseVolumeResolvedWorking.Append(baseVolume);
                            Imports.GetVolumeNameForVolumeMountPoint(baseVolumeResolvedWorking.ToString(), baseVolumeResolved, baseVolumeResolved.Capacity);
                            // An empty result means the name lookup failed, so the mount path
                            // itself becomes the volume's path.
                            if (baseVolumeResolved.Length == 0)
                            {
                                // The volume mount point exists, but we cannot resolve the name.
                                // use the name of the mount point itself for displaying.
                                baseVolumeResolved.Append(baseVolumeResolvedWorking);
                            }

                            // The duplicate check also stops endless recursion when two mount
                            // points lead to the same volume.
                            if (FindVolume(baseVolumeResolved.ToString()) == false)
                            {
                                Volume vp = new Volume(baseVolumeResolved.ToString());
                                Add(vp);
                                // Floppy and portable volumes are added but never searched for
                                // nested mount points.
                                if (vp.IsFloppy == false &&
                                    vp.DriveType != MarshalUSBStorClass.MARSHAL_DT_PORTABLE)
                                {
                                    ntRes = EnumMountPoints(vp, bIncludeMountPoints);
                                }
                            }

                            found = Imports.FindNextVolumeMountPoint(h, baseVolume, baseVolume.Capacity);
                        }
                    }
                    finally
                    {
                        // The search handle is closed even if Volume construction or recursion
                        // throws.
                        Imports.FindVolumeMountPointClose(h);
                    }
                }
            }
            finally
            {
                // Runs whether or not the search succeeded, so the thread's error mode is always
                // restored to what it was.
                if (OS.Edition >= OS.OSEdition.WinVista)
                {
                    kernel.ErrorModes modes = kernel.ErrorModes.SYSTEM_DEFAULT;
                    kernel.SetThreadErrorMode(prevErrorModes, ref modes);
                }
                else
                {
                    kernel.SetErrorMode(prevErrorModes);
                }
            }

            return ntRes;
        }

        /// <summary>
        /// Returns 1 when the first volume cannot be found, otherwise 0; volumes found by earlier
        /// calls are not added again.
        /// </summary>
        public int EnumVolumes(bool bIncludeMountPoints)
        {
            StringBuilder baseVolume = new StringBuilder(260);
            IntPtr h = Imports.FindFirstVolume(baseVolume, baseVolume.Capacity);
            if (h.IntPtrEqual(-1))
                return 1;

            try
            {
                bool found = true;
                while (found)
                {
                    if (FindVolume(baseVolume.ToString()) == false)
                    {

                        Volume vp = new Volume(baseVolume.ToString());
                        Add(vp);

                        if (vp.IsFloppy == false &&
                            vp.DriveType != MarshalUSBStorClass.MARSHAL_DT_PORTABLE)
                        {
                            // Mount points are followed only when asked, though EnumMountPoints
                            // itself always recurses further.
                            if (bIncludeMountPoints)
                                EnumMountPoints(vp, bIncludeMountPoints);
                        }
                    }

                    found = Imports.FindNextVolume(h, baseVolume, baseVolume.Capacity);
                }
            }
            finally
            {
                Imports.FindVolumeClose(h);
            }
            return 0;
        }

        /// <summary>
        /// Rebuilds the interface list each time, enumerating one interface class per drive type
        /// seen, plus the floppy class if a floppy was added.
        /// </summary>
        void LoadInterfaces()
        {
            m_interfaceList = new DevInterfaceList();
            Guid ifaceGuid;

            for (int i = 0; i < 7; i++)
            {
                if (m_driveTypes[i])
                {
                    ifaceGuid = Volume.DriveTypeToInterfaceGuid(i, false);
                    m_interfaceList.Enumerate(ifaceGuid);
                }
            }

            if (bHasFloppy)
            {
                // Floppies never set an m_driveTypes slot, so their interface class is requested
                // here separately, with the second argument true.
                ifaceGuid = Volume.DriveTypeToInterfaceGuid(2, true);
                m_interfaceList.Enumerate(ifaceGuid);
            }
        }

        /// <summary>
        /// First reads the storage device number of every interface, then pairs each volume with
        /// the first interface that has the same interface GUID and device number, and copies its
        /// class, path and device instance.
        /// </summary>
        public void EnumVolumeInterfaces()
        {
            LoadInterfaces();

            foreach (DevInterface devIface in m_interfaceList)
            {
                VolumeIO.STORAGE_DEVICE_NUMBER storageDeviceNumber;

                VolumeIO.GetDeviceNumber(devIface.DevicePath, out storageDeviceNumber);
                devIface.DeviceNumber = storageDeviceNumber;
            }

            foreach (Volume v in m_list)
            {
                v.LoadDeviceNumber();
                foreach (DevInterface devIface in m_interfaceList)
                {
                    // An interface whose device number could not be read is null here and never
                    // matches.
                    if (devIface.InterfaceGuid == v.InterfaceGUID &&
                        devIface.DeviceNumber != null &&
                        devIface.DeviceNumber.DeviceNumber == v.StorageDeviceNumber)
                    {
                        v.ClassGuid = devIface.ClassGuid;
                        v.DevicePath = devIface.DevicePath;
                        v.DevInst = devIface.DevInst;
                        v.LoadPNPInfo();

                        // Only the first matching interface is used for each volume.
                        break;
                    }
                }
            }
        }

        public void EnumZESMDriveTypes()
        {
            foreach (Volume v in m_list)
            {
                v.LoadZESMDriveType();
            }
        }

        /// <summary>
        /// Two nulls are equal. Otherwise the lists must have the same count and the same
        /// drive-type flags, and each volume of list1 must have a Volume.Equals match in list2; two
        /// empty lists compare equal.
        /// </summary>
        public static bool Equals(VolumeList list1, VolumeList list2)
        {
            if (list1 == null || list2 == null)
                return (list2 == list1 ? true : false);
            
            if (list1.m_list.Count != list2.m_list.Count)
                return false;

            for (int i = 0; i < 7; i++)
            {
                if (list1.m_driveTypes[i] != list2.m_driveTypes[i])
                    return false;
            }

            bool found = true;
            foreach (Volume v1 in list1)
            {
                found = false;
                foreach (Volume v2 in list2)
                {
                    if (Volume.Equals(v1, v2))
                    {
                        found = true;
                        break;
                    }
                }
                if (found == false)
                    break;
            }
            return found;
        }

        /// <summary>
        /// Comparison ignores case, and the first match in discovery order is returned.
        /// </summary>
        public Volume FindViaDosDevice(string dosDevice)
        {
            foreach (Volume v in m_list)
            {
                if (string.Compare(dosDevice, v.DosDeviceName, true) == 0)
                    return v;
            }
            return null;
        }

        public Volume FindViaVolumeName(string volName)
        {
            foreach (Volume v in m_list)
            {
                if (string.Compare(volName, v.Name, true) == 0)
                    return v;
            }
            return null;
        }

        #region IEnumerable<Volume> Members

        /// <summary>
        /// Iterates the live list, so adding volumes during enumeration throws
        /// InvalidOperationException.
        /// </summary>
        public IEnumerator<Volume> GetEnumerator()
        {
            foreach (Volume v in m_list)
			{
				yield return v;
			}
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion

        /// <summary>
        /// Asks each volume to remount itself; which ones actually remount is decided by Volume.
        /// </summary>
        public void RemountRemovableDrives()
        {
            foreach (Volume v in m_list)
            {
                v.RemountIfRemovable();
            }
        }
    }
}
