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
    }
}
