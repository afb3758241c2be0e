/*
 * Holds process-wide static data for disk-encryption handling: a drive-letter to device-name map
 * that starts empty, library and executable names to block, and an enforcement flag that is off by
 * default.
 */
using System.Collections.Generic;

namespace DALTALIX
{
    public static class MSEncryptionCommon
    {
        /// <summary>
        /// The one static map is shared by every caller in the process, and Dictionary does not
        /// synchronize writers.
        /// </summary>
        public static Dictionary<string, string> m_dictBitLockerDosDeviceNameByDriveLetter = new Dictionary<string, string>();
        public static string[] m_strArrayBitLockerApps = { "fvecpl.dll" };
        public static List<string> m_lsBitLockerApplicationsToBlock = new List<string>() {
                "BdeUnlockWizard.exe", 
                "BitLockerWizard.exe", 
                "BitLockerWizardElev.exe", 
                "bdechangepin.exe", 
                "bdeunlock.exe", 
                "BdeUISrv.exe", 
                "BitLockerDeviceEncryption.exe", 
                "baaupdate.exe", 
                "fveprompt.exe", 
                "manage-bde.exe" 
        };
        // T160127
        public static bool m_bEnforceBitLockerAppBlockingEnforcer = false;
    }
}
