/*
 * Describes an upgrade step for the Registry tag, with target version 1 and phase 8. Its Upgrade
 * method carries stored USB device data forward from version 0.
 */
using DALTALIX.HDC;
using DALTALIX.Collections.Generic;

namespace DALTALIX.USB
{
    public class USBRegistryUpgrade : IUpgrade
    {
        public long UpgradeVersion
        {
            get
            {
                return 1;
            }
        }

        public string UpgradeTag
        {
            get
            {
                return "Registry";
            }
        }

        public int UpgradPhase
        {
            get
            {
                return 8;
            }
        }

        public bool Upgrade(IComponentBase comp, long currentVersion)
        {
            //lets upgrade the USB policy - going from version 0 (original policy) to version 1
            if (currentVersion == 0) //just one version for now, but place holder for a better idea in the future.
            {
                // Only version 0 does any work: the stored devices are enumerated and written back
                // through USBDeviceStore, and a non-zero write result reports failure. Any other
                // version returns true without changes.
                NoThrowDictionary<string, IUSBStoredDevice> wDeviceList = null;
                USBDeviceStore.Enumerate(out wDeviceList);
                if (USBDeviceStore.Instance.Write(null, wDeviceList, true, true) != 0)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
