using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using DALTALIX;
using DALTALIX.Volumes;
using Security.Tests.Management;
using Xunit;

namespace Security.Tests.Drivers
{
    [Collection("Management")]
    public class VolumeTests
    {
        [Fact]
        public void VolumeRulesMatchThePortableDeviceBySerialNumber()
        {
            ManagementEnv.LoadLog();
            string xml =
                "<Devices>" +
                "<Volume Name=\"other stick\" Access=\"DenyAccess\" SerialNumber=\"9999\" />" +
                "<Volume Name=\"our stick\" Access=\"ReadOnly\" SerialNumber=\"0001\" />" +
                "</Devices>";
            List<VolumeControl> rules = new List<VolumeControl>();
            using (XmlReader reader = XmlReader.Create(new StringReader(xml)))
            {
                reader.MoveToContent();
                VolumeControl.LoadInternal(reader, rules);
            }
            ManagedDevice device = new ManagedDevice(
                new PresentDevice { VendorID = 0x0781, SerialNumber = "0001", InstanceID = @"USB\VID_0781&PID_5678\0001" }, true);

            VolumeControl match = rules.Single(rule => rule.Matches(device));

            Assert.Equal("our stick", match.Name);
            Assert.Equal(VolumeAccess.ReadOnly, match.Access);
        }

        [Fact]
        public void RulesForDifferentProductsAreBothKept()
        {
            ManagementEnv.LoadLog();
            List<VolumeControl> rules = new List<VolumeControl>();
            VolumeControl dropped;

            VolumeControl.AddToList(rules, new VolumeControl { Name = "product 5", ProductID = 5, Access = VolumeAccess.ReadOnly }, out dropped, true);
            VolumeControl.AddToList(rules, new VolumeControl { Name = "product 7", ProductID = 7, Access = VolumeAccess.DenyAccess }, out dropped, true);

            Assert.Null(dropped);
            Assert.Equal(new[] { "product 5", "product 7" }, rules.Select(rule => rule.Name));
        }

        [Fact]
        public void ANewVolumeTakesTheDriveLetterFromTheEarlierDevice()
        {
            ManagementEnv.LoadLog();
            ManagedDevice earlier = new ManagedDevice();
            earlier.PnpId = @"STORAGE\VOLUME\{" + Guid.NewGuid().ToString("N") + "}";
            earlier.DosDevice = new List<DosDeviceInfo> { new DosDeviceInfo(false, false, false, @"E:\") };
            ManagedDevice arrived = new ManagedDevice();
            arrived.PnpId = @"STORAGE\VOLUME\{" + Guid.NewGuid().ToString("N") + "}";
            arrived.DosDevice = new List<DosDeviceInfo> { new DosDeviceInfo(false, false, false, @"E:\") };

            ManagedDeviceMap.Instance.Add(earlier, true);
            ManagedDeviceMap.Instance.Add(arrived, true);

            Assert.Same(arrived, ManagedDeviceMap.Instance.FindViaDosDevice(@"E:\"));
            Assert.Equal(0, earlier.DosDeviceCount);
        }

        [Fact]
        public void SavedDevicesKeepTheirPnpIds()
        {
            ManagementEnv.LoadLog();
            ManagedDevice portable = new ManagedDevice(
                new PresentDevice { VendorID = 0x0781, SerialNumber = "0001", InstanceID = @"USB\VID_0781&PID_5678\0001" }, true);
            portable.PortablePnpId = @"SWD\WPDBUSENUM\{0001}";
            ManagedDevice volume = new ManagedDevice();
            volume.PnpId = @"STORAGE\VOLUME\{0002}";

            List<ManagedDevice> loaded = new List<ManagedDevice>();
            foreach (ManagedDevice saved in new[] { portable, volume })
            {
                XmlDocument doc = new XmlDocument();
                doc.AppendChild(doc.CreateElement("DeviceList"));
                saved.ToXml(doc.DocumentElement);
                using (XmlReader reader = XmlReader.Create(new StringReader(doc.DocumentElement.InnerXml)))
                {
                    reader.MoveToContent();
                    ManagedDevice device = new ManagedDevice();
                    device.FromXml(reader);
                    loaded.Add(device);
                }
            }

            Assert.Equal(@"USB\VID_0781&PID_5678\0001", loaded[0].PnpId);
            Assert.Equal(@"SWD\WPDBUSENUM\{0001}", loaded[0].PortablePnpId);
            Assert.Equal(@"STORAGE\VOLUME\{0002}", loaded[1].PnpId);
            Assert.Null(loaded[1].PortablePnpId);
        }
    }
}
