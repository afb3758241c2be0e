/*
 * Holds a static table that links each report name to its report category, report type and
 * delivery channel, and looks entries up by name or by type. Name lookups ignore case and return
 * the first match in table order. Find returns null when nothing matches, while FindWithDefault
 * falls back to the catch-all entry that closes the table.
 */
using DALTALIX.Event;

namespace DALTALIX.Reporting
{
    public class ReportMap
    {
		/// <summary>
		/// Channel numbers stored in rChannel; NO_CHANNEL marks the catch-all entry.
		/// </summary>
		public const int NO_CHANNEL = -1;
		public const int ZRS_CHANNEL = 0;
		public const int AUDIT_CHANNEL = 1;
		public const int TRANSFER_CHANNEL = 2;

        public ReportMap(ReportCat cat, ReportType type, int channel, string name)
        {
            rCat = cat;
            rType = type;
            rChannel = channel;
            rName = name;
        }

        /// <summary>
        /// The properties are settable and lookups return the shared instance from Map, so a change
        /// made through a returned entry is seen by every later lookup.
        /// </summary>
        public ReportCat rCat { get; set; }
        public ReportType rType { get; set; }
        public int rChannel { get; set; }
        public string rName { get; set; }

        /// <summary>
        /// Catch-all entry for ReportCat.All and ReportType.Total. It is declared before Map, and
        /// static initializers run in textual order, so Map holds this very instance rather than
        /// null.
        /// </summary>
        public static ReportMap defaultMap = new ReportMap(ReportCat.All, ReportType.Total, NO_CHANNEL, "Total");

        /// <summary>
        /// For example, a name that matches no entry returns defaultMap, whose rChannel is
        /// NO_CHANNEL, so callers always get an entry back.
        /// </summary>
        public static ReportMap FindWithDefault(string name)
        {
            foreach (ReportMap map in Map)
            {
                if (string.Compare(map.rName, name, true) == 0)
                    return map;
            }
            return defaultMap;
        }
        public static ReportMap Find(string name)
        {
            foreach (ReportMap map in Map)
            {
                if (string.Compare(map.rName, name, true) == 0)
                    return map;
            }
            return null;
        }

        /// <summary>
        /// Matches on type only; the first entry with that type wins, and ReportType.Total finds
        /// defaultMap unless an earlier entry has the same type.
        /// </summary>
        public static ReportMap Find(ReportType reportType)
        {
            foreach (ReportMap map in Map)
            {
                if (map.rType == reportType)
                    return map;
            }
            return null;
        }

        /// <summary>
        /// Categories are not unique here (EffectivePolicy and StorageAccess each map to two
        /// types), so entries are looked up by name or type, never by category. Most entries use
        /// the audit channel. ERI and the folder-encryption recovery report use the transfer
        /// channel, and the ZRS effective-policy report uses the ZRS channel.
        /// </summary>
        public static ReportMap[] Map = 
		{
			new ReportMap(ReportCat.ZRSEffectivePolicy, ReportType.EffectivePolicy, ZRS_CHANNEL, ReportEvents.EFFECTIVE_POLICY_RPT),
			new ReportMap(ReportCat.ERI, ReportType.ERI, TRANSFER_CHANNEL, "ERI"),
			new ReportMap(ReportCat.EffectivePolicy, ReportType.Audit_EffectivePolicy, AUDIT_CHANNEL, ReportEvents.AUDIT_EFFECTIVE_POLICY_RPT),
			new ReportMap(ReportCat.EffectivePolicy, ReportType.EffectiveSettings, AUDIT_CHANNEL, ReportEvents.AUDIT_EFFECTIVE_SETTINGS_RPT),
			new ReportMap(ReportCat.LocationSecurity, ReportType.Location, AUDIT_CHANNEL, ReportEvents.LOCATION_SECURITY_RPT),
			new ReportMap(ReportCat.LocationConfig, ReportType.LocationConfig, AUDIT_CHANNEL , ReportEvents.LOCATION_CONFIG_RPT),
			new ReportMap(ReportCat.ZIDLocationConfig, ReportType.ZIDLocationConfig, AUDIT_CHANNEL , ReportEvents.ZID_LOCATION_CONFIG_RPT),
			new ReportMap(ReportCat.ZIDLocationSecurity, ReportType.ZIDLocationSecurity, AUDIT_CHANNEL, ReportEvents.ZID_LOCATION_SECURITY_RPT),
			new ReportMap(ReportCat.FilesWrittenToRemovable, ReportType.WrittenToRemoval, AUDIT_CHANNEL, ReportEvents.WRITTEN_TO_REMOVABLE_RPT),
			new ReportMap(ReportCat.FilesWrittenToOptical, ReportType.WrittenToOptical, AUDIT_CHANNEL, ReportEvents.WRITTEN_TO_OPTICAL_RPT),
			new ReportMap(ReportCat.FilesWrittenToFixed, ReportType.WrittenToFixed, AUDIT_CHANNEL, ReportEvents.WRITTEN_TO_FIXED_RPT),
			new ReportMap(ReportCat.FilesWrittenToSafeHarbors, ReportType.WrittenToSafeHarbor, AUDIT_CHANNEL , ReportEvents.WRITTEN_TO_SAFE_HARBOR_RPT),
			new ReportMap(ReportCat.FilesReadFromRemovable, ReportType.ReadFromRemoval, AUDIT_CHANNEL , ReportEvents.READ_FROM_REMOVABLE_RPT),
			new ReportMap(ReportCat.FilesReadFromOptical, ReportType.ReadFromOptical, AUDIT_CHANNEL , ReportEvents.READ_FROM_OPTICAL_RPT),
			new ReportMap(ReportCat.FilesReadFromFixed, ReportType.ReadFromFixed, AUDIT_CHANNEL, ReportEvents.READ_FROM_FIXED_RPT),
			new ReportMap(ReportCat.FilesReadFromSafeHarbors, ReportType.ReadFromSafeHarbor, AUDIT_CHANNEL , ReportEvents.READ_FROM_SAFE_HARBOR_RPT),
			new ReportMap(ReportCat.FileAccessDetails, ReportType.FileAccess, AUDIT_CHANNEL , ReportEvents.FILE_ACCESS_RPT),
			new ReportMap(ReportCat.AppControlEnforcement, ReportType.AppControl, AUDIT_CHANNEL , ReportEvents.APP_CONTROL_RPT),
			new ReportMap(ReportCat.StorageAccess, ReportType.StorageAccess, AUDIT_CHANNEL , ReportEvents.STORAGE_ACCESS_RPT),
			new ReportMap(ReportCat.StorageAccess, ReportType.AutoPlayAccess, AUDIT_CHANNEL , ReportEvents.AUTOPLAY_ACCESS_RPT),
			new ReportMap(ReportCat.USBAccess, ReportType.USBAccess, AUDIT_CHANNEL , ReportEvents.USB_ACCESS_RPT),
			new ReportMap(ReportCat.HardwareAccess, ReportType.HardwareAccess, AUDIT_CHANNEL , ReportEvents.HARDWARE_ACCESS_RPT),
			new ReportMap(ReportCat.SecurityEventsPassword, ReportType.SecurityPassword, AUDIT_CHANNEL , ReportEvents.SECURITY_PASSWORD_RPT),
			new ReportMap(ReportCat.SecurityEventsOverride, ReportType.SecurityOverride, AUDIT_CHANNEL , ReportEvents.SECURITY_OVERRIDE_RPT),
			new ReportMap(ReportCat.SecurityEventsFiles, ReportType.SecurityFileProtection, AUDIT_CHANNEL , ReportEvents.SECURITY_FILE_PROTECTION_RPT),
			new ReportMap(ReportCat.SecurityEventsRegistry, ReportType.SecurityRegistryProtection, AUDIT_CHANNEL , ReportEvents.SECURITY_REGISTRY_PROTECTION_RPT),
			new ReportMap(ReportCat.SecurityEventsHardware, ReportType.SecurityHardwareProtection, AUDIT_CHANNEL , ReportEvents.SECURITY_HARDWARE_PROTECTION_RPT),
			new ReportMap(ReportCat.SecurityEventsBindings, ReportType.SecurityBindingsProtection, AUDIT_CHANNEL , ReportEvents.SECURITY_BINDINGS_PROTECTION_RPT),
			new ReportMap(ReportCat.SafeHarborUserDefined, ReportType.SafeHarborsUserDefined, AUDIT_CHANNEL , ReportEvents.SAFE_HARBOR_USER_DEFINED),
			new ReportMap(ReportCat.FdeVolumeEncrypted, ReportType.FDEVolumeEncrypted, AUDIT_CHANNEL , ReportEvents.AUDIT_FDE_VOLUME_ENCRYPTION_RPT),
			new ReportMap(ReportCat.FdeVolumeDecrypted, ReportType.FDEVolumeDecrypted, AUDIT_CHANNEL , ReportEvents.AUDIT_FDE_VOLUME_DECRYPTION_RPT),
			new ReportMap(ReportCat.FdeVolumeEncryptionStarted, ReportType.FDEVolumeEncryptionStarted, AUDIT_CHANNEL , ReportEvents.AUDIT_FDE_VOLUME_ENCRYPTION_STARTED_RPT),
			new ReportMap(ReportCat.FdeVolumeDecryptionStarted, ReportType.FDEVolumeDecryptionStarted, AUDIT_CHANNEL , ReportEvents.AUDIT_FDE_VOLUME_DECRYPTION_STARTED_RPT),
			new ReportMap(ReportCat.MSFoldersEncryption, ReportType.MSEncryptionFoldersRecovery, TRANSFER_CHANNEL, ReportEvents.MS_ENCRYPTION_FOLDER_RECOVERY_RPT),
			defaultMap
		};
    }

}
