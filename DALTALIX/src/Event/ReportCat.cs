/*
 * Report categories, channels and priorities. Report categories come in two spellings (the
 * report tag table and the report policy table); the short spelling is an alias of the long one.
 */
namespace DALTALIX.Event
{
    public enum ReportCat
    {
        none = 0,
        NOTSET = none,
        All = 1,
        all = All,
        ZRSEffectivePolicy = 2,
        effective = ZRSEffectivePolicy,
        ERI = 3,
        navCache = ERI,
        EffectivePolicy = 4,
        policy = EffectivePolicy,
        EffectiveSettings = 5,
        effectiveSetting = EffectiveSettings,
        LocationSecurity = 6,
        locationSecurity = LocationSecurity,
        LocationConfig = 7,
        locationConfig = LocationConfig,
        ZIDLocationConfig = 8,
        zidLocationConfig = ZIDLocationConfig,
        ZIDLocationSecurity = 9,
        zidLocationSecurity = ZIDLocationSecurity,
        FilesWrittenToRemovable = 10,
        writtenToRemovable = FilesWrittenToRemovable,
        FilesReadFromRemovable = 11,
        readFromRemovable = FilesReadFromRemovable,
        FilesWrittenToOptical = 12,
        writtenToOptical = FilesWrittenToOptical,
        FilesReadFromOptical = 13,
        readFromOptical = FilesReadFromOptical,
        FilesWrittenToFixed = 14,
        writtenToFixed = FilesWrittenToFixed,
        FilesReadFromFixed = 15,
        readFromFixed = FilesReadFromFixed,
        FilesWrittenToSafeHarbors = 16,
        writtenToSh = FilesWrittenToSafeHarbors,
        FilesReadFromSafeHarbors = 17,
        readFromSh = FilesReadFromSafeHarbors,
        FileAccessDetails = 18,
        fileAccess = FileAccessDetails,
        AppControlEnforcement = 19,
        appControl = AppControlEnforcement,
        StorageAccess = 20,
        storageAccess = StorageAccess,
        USBAccess = 21,
        usbAccess = USBAccess,
        HardwareAccess = 22,
        hardwareAccess = HardwareAccess,
        SecurityEventsPassword = 23,
        securityPassword = SecurityEventsPassword,
        SecurityEventsOverride = 24,
        securityOverride = SecurityEventsOverride,
        SecurityEventsFiles = 25,
        securityFileProtection = SecurityEventsFiles,
        SecurityEventsRegistry = 26,
        securityRegistryProtection = SecurityEventsRegistry,
        SecurityEventsHardware = 27,
        securityHardwareProtection = SecurityEventsHardware,
        SecurityEventsBindings = 28,
        securityBindingsProtection = SecurityEventsBindings,
        MSFoldersEncryption = 29,
        msEncryptedFolders = MSFoldersEncryption,
        SafeHarborUserDefined = 30,
        userSafeHarbors = SafeHarborUserDefined,
        FdeVolumeEncrypted = 31,
        FdeVolumeDecrypted = 32,
        FdeVolumeEncryptionStarted = 33,
        FdeVolumeDecryptionStarted = 34
    }

    /// <summary>
    /// Delivery channels, as ReportMap numbers them.
    /// </summary>
    public static class ReportChannel
    {
        public const int none = -1;       // ReportMap.NO_CHANNEL
        public const int zrs = 0;         // ReportMap.ZRS_CHANNEL
        public const int audit = 1;       // ReportMap.AUDIT_CHANNEL
        public const int transfer = 2;    // ReportMap.TRANSFER_CHANNEL
    }

    public static class Report
    {
        /// <summary>
        /// The report event code a security report is posted with: the major post carries the
        /// multi-valued list, the minor (empty) one flushes the earlier list.
        /// </summary>
        public static class ReportPrio
        {
            public const long Majr = 3;   // ReportEvents.MultiValuedReportEvent
            public const long Minr = 5;   // ReportEvents.FlushMVRptEvent
        }
    }
}

namespace DALTALIX.Reporting
{
    /// <summary>
    /// The report types of ReportMap; Total is the catch-all.
    /// </summary>
    public enum ReportType
    {
        Total = 0,
        EffectivePolicy,
        ERI,
        Audit_EffectivePolicy,
        EffectiveSettings,
        Location,
        LocationConfig,
        ZIDLocationConfig,
        ZIDLocationSecurity,
        WrittenToRemoval,
        WrittenToOptical,
        WrittenToFixed,
        WrittenToSafeHarbor,
        ReadFromRemoval,
        ReadFromOptical,
        ReadFromFixed,
        ReadFromSafeHarbor,
        FileAccess,
        AppControl,
        StorageAccess,
        AutoPlayAccess,
        USBAccess,
        HardwareAccess,
        SecurityPassword,
        SecurityOverride,
        SecurityFileProtection,
        SecurityRegistryProtection,
        SecurityHardwareProtection,
        SecurityBindingsProtection,
        SafeHarborsUserDefined,
        FDEVolumeEncrypted,
        FDEVolumeDecrypted,
        FDEVolumeEncryptionStarted,
        FDEVolumeDecryptionStarted,
        MSEncryptionFoldersRecovery
    }
}
