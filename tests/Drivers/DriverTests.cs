using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using Microsoft.Win32;
using DALTALIX;
using DALTALIX.DriverIO;
using DALTALIX.DriverIO.FileSystem;
using DALTALIX.DriverIO.Firewall;
using DALTALIX.Primitives;
using DALTALIX.USB;
using Security.Tests.Management;
using Xunit;

namespace Security.Tests.Drivers
{
    /// <summary>
    /// The driver wrappers against the Win32 stand-in (stubs/win32): every device answers, and
    /// each request is recorded in the file WIN32STUB_IOCTL_LOG names.
    /// </summary>
    [Collection("Management")]
    public class DriverTests
    {
        private static readonly object s_lock = new object();
        private static string s_ioctlLog;

        /// <summary>
        /// The library started as the command line starts it, the driver GUIDs that sign the
        /// requests in the registry, and the request log of the stand-in.
        /// </summary>
        private static string Start()
        {
            ManagementEnv.StartLibrary();
            lock (s_lock)
            {
                if (s_ioctlLog == null)
                {
                    // The firewall driver's name is written out: reading FirewallDriver's fields
                    // would run its static probe before the GUID is there.
                    foreach (string driver in new[] { FSFD.MINI_FILTER_DRIVER_NAME, "DaltalixFW", ZESDAC.DRIVER_NAME })
                    {
                        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\" + driver + @"\Parameters"))
                        {
                            key.SetValue("DeviceClass", "{6bdd1fc6-810f-11d0-bec7-08002be2092f}");
                        }
                    }
                    s_ioctlLog = Path.Combine(ManagementEnv.Root, "ioctl.log");
                    Environment.SetEnvironmentVariable("WIN32STUB_IOCTL_LOG", s_ioctlLog);
                }
            }
            return s_ioctlLog;
        }

        [Fact]
        public void FsfdVersionRequestReachesTheDeviceWithItsAuthenticationSigned()
        {
            string log = Start();
            DateTime before = DateTime.Now.AddSeconds(-1);

            using (FSFD fsfd = new FSFD("driver test"))
            {
                fsfd.GetVersion();
            }

            string request = File.ReadAllLines(log).Last(l => l.StartsWith(@"\\.\" + FSFD.MINI_FILTER_DRIVER_NAME + "\t"));
            byte[] input = Enumerable.Range(0, request.Split('\t')[3].Length / 2)
                .Select(i => Convert.ToByte(request.Split('\t')[3].Substring(i * 2, 2), 16)).ToArray();
            Assert.Equal(1u, BitConverter.ToUInt32(input, 0));
            Assert.Equal(Driver.SUGGESTED_WAIT_TIME, BitConverter.ToUInt32(input, 4));
            Assert.InRange(DateTime.FromFileTime(BitConverter.ToInt64(input, 8)), before, DateTime.Now.AddSeconds(1));
            Assert.Contains(input.Skip(16).Take(AUTHENTICATION.MICSIZE), b => b != 0);
        }

        [Fact]
        public void FirewallDriverRespondsThroughTheDevice()
        {
            Start();

            // Probed again: other tests may have run the static probe before the GUID was there.
            FirewallDriver.FirewallDriverResponding();

            Assert.True(FirewallDriver.IsResponding);
        }

        [Fact]
        public void DriverXmlCountsTheRequests()
        {
            Start();
            string device = @"\\.\" + FSFD.MINI_FILTER_DRIVER_NAME;
            Func<XmlNode> summary = () =>
            {
                XmlDocument doc = new XmlDocument();
                XmlNode root = doc.AppendChild(doc.CreateElement("Root"));
                Driver.ToXml(root);
                return root.SelectSingleNode("IOCTLSummary/Counter[@Name='" + device + "' and @Description='Version: External']");
            };
            XmlNode before = summary();
            ulong countBefore = before == null ? 0 : ulong.Parse(before.Attributes["Count"].Value);

            using (FSFD fsfd = new FSFD("driver xml test"))
            {
                fsfd.GetVersion();
            }

            Assert.Equal(countBefore + 1, ulong.Parse(summary().Attributes["Count"].Value));
        }

        [Fact]
        public void DriverXmlAveragesTheFirstRequestAtItsDuration()
        {
            Start();
            DateTime start = DateTime.Now;
            using (Driver driver = new Driver("driver average test", @"\\.\" + FSFD.MINI_FILTER_DRIVER_NAME))
            {
                Driver.AddIOCtlToSummary(driver, "Average test", start, start.AddMilliseconds(100));
            }

            XmlDocument doc = new XmlDocument();
            XmlNode root = doc.AppendChild(doc.CreateElement("Root"));
            Driver.ToXml(root);
            XmlNode counter = root.SelectSingleNode("IOCTLSummary/Counter[@Description='Average test']");
            Assert.Equal("100", counter.Attributes["AvgTime"].Value);
        }

        [Fact]
        public void ZesdacHandleEventsReturnsForADriverWithoutReports()
        {
            Start();

            // The stand-in reports version 0, below the version that serves reports.
            using (ZESDAC dac = new ZESDAC("driver events test"))
            {
                Assert.False(dac.ValidateDacVersion(ZESDAC.PORTALBE_SUPPORT_VERSION));
                Assert.True(Task.Run(() => dac.HandleEvents(null, 10)).Wait(TimeSpan.FromSeconds(30)));
            }
        }

        [Fact]
        public void OSReportsAnEdition()
        {
            Assert.True(OS.Edition > OS.EditionID.None && OS.Edition < OS.EditionID.Max);
            Assert.False(string.IsNullOrEmpty(OS.EditionName));
        }
    }
}
