/*
 * Holds which storage-device activity to report and turns those settings into bit masks.
 * ReportFlags works on a single volume, given its device-type code and staging state, while
 * EventFlags works on the whole policy. By default nothing is reported and both thresholds are 1.
 * The copy constructor and Clone produce an independent copy of every setting.
 */
using System;

namespace DALTALIX.Volumes
{
    public class VolumeReportPolicy : ICloneable
    {
        public VolumeReportPolicy()
        {
            Device = false;
            ReportAutoPlayAccess = false;
            AppExecutionControl = false;
            StorageDeviceBlocked = false;
            FilesWrittenToFixed = false;
            FilesWrittenToOptical = false;
            FilesWrittenToRemovable = false;
            FilesWrittenToSafeHarbors = false;
            FilesReadFromFixed = false;
            FilesReadFromOptical = false;
            FilesReadFromRemovable = false;
            FilesReadFromSafeHarbors = false;
            FileAccessDetails = false;
            WriteThreshold = 1;
            ReadThreshold = 1;
        }

        /// <summary>
        /// Every property is a bool or UInt64, so the copy shares nothing with source. source must
        /// not be null. A property added to the class has to be copied here as well, or Clone will
        /// silently reset it.
        /// </summary>
        public VolumeReportPolicy(VolumeReportPolicy source)
        {
            Device = source.Device;
            ReportAutoPlayAccess = source.ReportAutoPlayAccess;
            AppExecutionControl = source.AppExecutionControl;
            StorageDeviceBlocked = source.StorageDeviceBlocked;
            FilesWrittenToFixed = source.FilesWrittenToFixed;
            FilesWrittenToOptical = source.FilesWrittenToOptical;
            FilesWrittenToRemovable = source.FilesWrittenToRemovable;
            FilesWrittenToSafeHarbors = source.FilesWrittenToSafeHarbors;
            FilesReadFromFixed = source.FilesReadFromFixed;
            FilesReadFromOptical = source.FilesReadFromOptical;
            FilesReadFromRemovable = source.FilesReadFromRemovable;
            FilesReadFromSafeHarbors = source.FilesReadFromSafeHarbors;
            FileAccessDetails = source.FileAccessDetails;
            WriteThreshold = source.WriteThreshold;
            ReadThreshold = source.ReadThreshold;
        }

        public object Clone()
        {
            return new VolumeReportPolicy(this);
        }

		public bool Device {get;set;}
		public bool ReportAutoPlayAccess {get;set;}
		public bool AppExecutionControl {get;set;}
		public bool StorageDeviceBlocked {get;set;}
		public bool FileAccessDetails {get;set;}
		public bool FilesWrittenToFixed {get;set;}
		public bool FilesWrittenToOptical {get;set;}
		public bool FilesWrittenToRemovable {get;set;}
		public bool FilesWrittenToSafeHarbors {get;set;}
		public bool FilesReadFromFixed {get;set;}
		public bool FilesReadFromOptical {get;set;}
		public bool FilesReadFromRemovable {get;set;}
		public bool FilesReadFromSafeHarbors {get;set;}
		public UInt64 ReadThreshold {get;set;}
		public UInt64 WriteThreshold {get;set;}

        /// <summary>
        /// Write settings add 4 and read settings add 2. Codes 1, 2 and 3 line up with the second
        /// column of Volume.DriveSTDACTranslation. Device, AutoPlay, AppExecutionControl,
        /// FileAccessDetails and the thresholds have no effect on this mask.
        /// </summary>
        public UInt32 ReportFlags(bool bCDStagingVolume, int DeviceType)
        {
            UInt32 reportOptions = 0;
            // The staging bit does not depend on DeviceType. For example, a staging volume with
            // FilesWrittenToOptical, passed DeviceType 1 with FilesWrittenToFixed set, gets 2 | 4
            // = 6.
            if (bCDStagingVolume && FilesWrittenToOptical)
            {
                reportOptions |= 2;
            }

            // Codes 3, 4 and 5 all use the removable settings. Any other code, such as 0, adds
            // nothing beyond the staging bit.
            switch (DeviceType)
            {
                // Code 2 consults only the read setting, so writes to optical media reach the mask
                // only through the staging branch above.
                case 2:
                    if (FilesReadFromOptical)
                    {
                        reportOptions |= 2;
                    }
                    break;
                case 1:
                    if (FilesWrittenToFixed)
                    {
                        reportOptions |= 4;
                    }
                    if (FilesReadFromFixed)
                    {
                        reportOptions |= 2;
                    }
                    break;
                case 4:
                    if (FilesWrittenToRemovable)
                    {
                        reportOptions |= 4;
                    }
                    if (FilesReadFromRemovable)
                    {
                        reportOptions |= 2;
                    }
                    break;
                case 3:
                    if (FilesWrittenToRemovable)
                    {
                        reportOptions |= 4;
                    }
                    if (FilesReadFromRemovable)
                    {
                        reportOptions |= 2;
                    }
                    break;
                case 5:
                    if (FilesWrittenToRemovable)
                    {
                        reportOptions |= 4;
                    }
                    if (FilesReadFromRemovable)
                    {
                        reportOptions |= 2;
                    }
                    break;
            }
            return reportOptions;
        }

        /// <summary>
        /// Each group of settings ORs in a fixed mask, and the write and read masks share bits.
        /// With any write and any read setting enabled, the result is 0x260 | 0x160 = 0x360. With
        /// every setting false, the result is 0.
        /// </summary>
        public UInt32 EventFlags()
        {
            UInt32 eventFlags = 0;
            if (StorageDeviceBlocked)
            {
                eventFlags |= 0x10000003;
            }
            if (FilesWrittenToRemovable || FilesWrittenToOptical || FilesWrittenToFixed || FilesWrittenToSafeHarbors)
            {
                eventFlags |= 0x260;
            }
            if (FilesReadFromRemovable || FilesReadFromOptical || FilesReadFromFixed || FilesReadFromSafeHarbors)
            {
                eventFlags |= 0x160;
            }
            return eventFlags;
        }
    }
}
