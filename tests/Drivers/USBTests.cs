using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using DALTALIX;
using DALTALIX.Collections.Generic;
using DALTALIX.Store;
using DALTALIX.USB;
using Microsoft.Win32;
using Security.Tests.Management;
using Xunit;

namespace Security.Tests.Drivers
{
    /// <summary>
    /// A USB device as the USB cache reports a present one: one configuration with one
    /// mass storage interface.
    /// </summary>
    internal class PresentDevice : IUSBDevice
    {
        public string InstanceID { get; set; }
        public string PDOName { get { return @"\Device\USBPDO-7"; } }
        public string[] ChildInstanceIdList { get { return new string[0]; } }
        public string ClassGUID { get { return "{36fc9e60-c465-11cf-8056-444553540000}"; } }
        public string SerialNumber { get; set; }
        public string FriendlyName { get; set; }
        public string DriverDescription { get { return "USB Mass Storage Device"; } }
        public string CompatibleIDs { get { return @"USB\Class_08&SubClass_06&Prot_50"; } }
        public string HardwareIDs { get { return InstanceID; } }
        public byte CurrentConfig { get { return 1; } }
        public byte NumConfigs { get { return 1; } }
        public byte DeviceClass { get { return 0; } }
        public byte DeviceSubClass { get { return 0; } }
        public byte DeviceProtocol { get { return 0; } }
        public int VendorID { get; set; }
        public int ProductID { get { return 0x5678; } }
        public int ProductVersion { get { return 0x0100; } }
        public int USBVersion { get { return 0x0200; } }
        public List<LangString> ManufacturerStrings { get { return new List<LangString>(); } }
        public List<LangString> ProductStrings { get { return new List<LangString>(); } }
        public List<LangString> SerialNumberStrings { get { return new List<LangString>(); } }

        public int InterfaceList(byte configNum, out List<USBInterface> interfaces)
        {
            interfaces = new List<USBInterface>
            {
                new USBInterface { Configuration = configNum, usbInterface = 0, DeviceClass = 8, DeviceSubClass = 6, DeviceProtocol = 0x50 },
            };
            return 0;
        }
    }

    [Collection("Management")]
    public class USBTests
    {
        private static IUSBStoredDevice Stored(int vendorID)
        {
            PresentDevice device = new PresentDevice { VendorID = vendorID, InstanceID = string.Format(@"USB\VID_{0:X4}&PID_5678\0001", vendorID) };
            return USBDeviceStore.CreateList(device, true).First();
        }

        [Fact]
        public void ControlListPicksTheRuleOfTheDevicesVendor()
        {
            ManagementEnv.LoadLog();
            string xml =
                "<USBControlList Access=\"Allow\" BusAccess=\"Allow\"><Controls>" +
                "<Filter Name=\"other vendor\" Access=\"Allow\" idVendor=\"4369\" />" +
                "<Filter Name=\"blocked vendor\" Access=\"Block\" idVendor=\"4660\" />" +
                "</Controls></USBControlList>";
            USBControlList list = new USBControlList();
            using (XmlReader reader = XmlReader.Create(new StringReader(xml)))
            {
                reader.MoveToContent();
                list.ReadXml(reader);
            }

            USBControl match = list.FindMatch(Stored(0x1234));

            Assert.Equal("blocked vendor", match.Name);
            Assert.Equal(USBAccess.Block, match.Access);
            Assert.Null(list.FindMatch(Stored(0x2222)));
        }

        [Fact]
        public void ShortcutRuleOfTheDeviceClassWinsOverTheVendorRule()
        {
            ManagementEnv.LoadLog();
            string xml =
                "<USBControlList><Controls>" +
                "<Filter Name=\"blocked vendor\" Access=\"Block\" idVendor=\"4660\" />" +
                "</Controls><Macros>" +
                "<Filter Name=\"mass storage\" Access=\"Always_Allow\" deviceClass=\"8\" />" +
                "</Macros></USBControlList>";
            USBControlList list = new USBControlList();
            using (XmlReader reader = XmlReader.Create(new StringReader(xml)))
            {
                reader.MoveToContent();
                list.ReadXml(reader);
            }

            Assert.Equal("mass storage", list.FindMatch(Stored(0x1234)).Name);
        }

        [Fact]
        public void InterfaceGoesToTheChildEntryOfACompositeDevice()
        {
            ManagementEnv.LoadLog();
            IUSBStoredDevice composite = Stored(0x1234);
            IUSBStoredDevice child = (IUSBStoredDevice)composite.Clone();
            child.osDeviceParentID = composite.osDeviceID;
            child.osDeviceID = @"USB\VID_1234&PID_5678&MI_02\7&1&0&0002";

            IUSBStoredDevice target = USBDeviceStore.FindWithSubPnpId(
                new List<IUSBStoredDevice> { composite, child }, @"USB\VID_1234&PID_5678&MI_02", composite.osDeviceID);

            Assert.Same(child, target);
        }

        [Fact]
        public void DeviceStoreKeepsItsListInTheStore()
        {
            ManagementEnv.StartLibrary();
            // The service store exists once the service has written to it.
            using (new ServiceStore("USB store test", true))
            {
            }
            PresentDevice device = new PresentDevice { VendorID = 0x0781, InstanceID = @"USB\VID_0781&PID_5678\" + Guid.NewGuid().ToString("N") };

            USBDeviceStore.Instance.UpdateCache("test", new List<IUSBDevice> { device });
            USBDeviceStore.Instance.Write(null, true, false);
            USBDeviceStore.Instance.StoreLoaded = false;
            USBDeviceStore.Instance.LoadManagedDevices();

            Assert.Contains(USBDeviceStore.Instance.CurrentList(), d => d.osDeviceID == device.InstanceID && d.VendorID == 0x0781);
        }

        [Fact]
        public void RegistryImportKeepsEveryAssociation()
        {
            ManagementEnv.LoadLog();
            string key = @"SOFTWARE\Novell-DALTALIX\HDC\usb\" + Guid.NewGuid().ToString("N");
            string pnpId = @"USB\VID_0781&PID_5678\" + Guid.NewGuid().ToString("N");
            using (RegistryKey device = Registry.LocalMachine.CreateSubKey(key))
            {
                device.SetValue("ClassGuid", "{36fc9e60-c465-11cf-8056-444553540000}");
                device.SetValue("PnpId", pnpId);
                device.SetValue("VendorID", 0x0781);
                device.SetValue("ProductID", 0x5678);
                device.SetValue("usbConfiguration", 1);
                using (RegistryKey association = device.CreateSubKey("Association"))
                {
                    association.SetValue("0", @"USBSTOR\DISK&VEN_A\1");
                    association.SetValue("1", @"USBSTOR\DISK&VEN_B\2");
                }
            }
            try
            {
                NoThrowDictionary<string, IUSBStoredDevice> list;
                USBDeviceStore.Enumerate(out list);

                IUSBStoredDevice imported = list.Values.Single(d => d.osDeviceID == pnpId);
                Assert.Equal(new[] { @"USBSTOR\DISK&VEN_A\1", @"USBSTOR\DISK&VEN_B\2" }, imported.AssociationList.OrderBy(a => a));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(key);
            }
        }
    }
}
