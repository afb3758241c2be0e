/*
 * A USB device as USBCacheSA reports it, read from its Plug and Play node: the identity and the
 * numbers that its hardware and compatible IDs carry (USB\VID_v&PID_p&REV_r,
 * USB\Class_c&SubClass_s&Prot_p), with one interface of the device's class.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DALTALIX.HDC.Devices;
using DALTALIX.USB;

namespace DALTALIX.Engine.USB
{
    internal class USBDeviceSA : IUSBDevice
    {
        #region member variables
        private Device m_device;
        private string m_pdoName;
        private List<LangString> m_noStrings = new List<LangString>();
        #endregion

        public USBDeviceSA(Device device, string pdoName)
        {
            m_device = device;
            m_pdoName = pdoName;
            FriendlyName = device.FriendlyName;
        }

        /// <summary>
        /// The hex number after tag in the first ID that has it, or 0.
        /// </summary>
        private static int IdNumber(List<string> ids, string tag)
        {
            if (ids != null)
            {
                foreach (string id in ids)
                {
                    int at = id.IndexOf(tag, StringComparison.OrdinalIgnoreCase);
                    if (at >= 0)
                    {
                        string rest = id.Substring(at + tag.Length);
                        int end = 0;
                        while (end < rest.Length && Uri.IsHexDigit(rest[end]))
                        {
                            end++;
                        }
                        int value;
                        if (end > 0 && int.TryParse(rest.Substring(0, end), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value))
                        {
                            return value;
                        }
                    }
                }
            }
            return 0;
        }

        #region IUSBDevice Members
        public string InstanceID { get { return m_device.PNPID; } }
        public string PDOName { get { return m_pdoName; } }
        public string[] ChildInstanceIdList { get { return new string[0]; } }
        public string ClassGUID { get { return m_device.ClassGuid.ToString("B"); } }

        /// <summary>
        /// The last part of the instance ID.
        /// </summary>
        public string SerialNumber
        {
            get
            {
                string id = m_device.PNPID ?? string.Empty;
                return id.Substring(id.LastIndexOf('\\') + 1);
            }
        }

        public string FriendlyName { get; set; }
        public string DriverDescription { get { return m_device.Description; } }
        public string CompatibleIDs { get { return m_device.CompatibleIds == null ? string.Empty : string.Join(";", m_device.CompatibleIds.ToArray()); } }
        public string HardwareIDs { get { return m_device.HardwareIds == null ? string.Empty : string.Join(";", m_device.HardwareIds.ToArray()); } }

        public byte CurrentConfig { get { return 1; } }
        public byte NumConfigs { get { return 1; } }
        public byte DeviceClass { get { return (byte)IdNumber(m_device.CompatibleIds, "Class_"); } }
        public byte DeviceSubClass { get { return (byte)IdNumber(m_device.CompatibleIds, "SubClass_"); } }
        public byte DeviceProtocol { get { return (byte)IdNumber(m_device.CompatibleIds, "Prot_"); } }
        public int VendorID { get { return IdNumber(m_device.HardwareIds, "VID_"); } }
        public int ProductID { get { return IdNumber(m_device.HardwareIds, "PID_"); } }
        public int ProductVersion { get { return IdNumber(m_device.HardwareIds, "REV_"); } }
        public int USBVersion { get { return 0; } }
        public List<LangString> ManufacturerStrings { get { return m_noStrings; } }
        public List<LangString> ProductStrings { get { return m_noStrings; } }
        public List<LangString> SerialNumberStrings { get { return m_noStrings; } }

        public int InterfaceList(byte configNum, out List<USBInterface> interfaces)
        {
            interfaces = new List<USBInterface>();
            USBInterface inf = new USBInterface();
            inf.Configuration = configNum;
            inf.DeviceClass = DeviceClass;
            inf.DeviceSubClass = DeviceSubClass;
            inf.DeviceProtocol = DeviceProtocol;
            interfaces.Add(inf);
            return (int)Error.Success;
        }
        #endregion
    }
}
