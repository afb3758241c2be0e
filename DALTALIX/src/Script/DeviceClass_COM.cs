/*
 * Read-only COM-visible view of one device class for scripts, exposing its name, description,
 * class GUID and whether a device of that class is present.
 */
using System;

using DALTALIX.HDC;
using System.Runtime.InteropServices;

namespace DALTALIX.Script {
    [ComVisible(true)]
    public class DeviceClass_COM {
        private DevClass.Info m_deviceClass;
        internal DeviceClass_COM(DevClass.Info devClass) {
            m_deviceClass = devClass;
        }

        public string Name {
            get {
                return m_deviceClass.sName;
            }
        }

        public string Description {
            get {
                return m_deviceClass.sDescription;
            }
        }

        /// <summary>
        /// Format "B" gives the braced form, {xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx}.
        /// </summary>
        public string Guid {
            get {
                return m_deviceClass.gClassGuid.ToString("B");
            }
        }

        public bool Present {
            get {
                return m_deviceClass.bDevicePresent;
            }
        }
    }
}
