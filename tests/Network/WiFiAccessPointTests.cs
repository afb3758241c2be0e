using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using DALTALIX;
using DALTALIX.WiFi;
using Xunit;

namespace Security.Tests.Network
{
    /// <summary>
    /// A location's Wi-Fi access point rules against the access points a scan found.
    /// </summary>
    public class WiFiAccessPointTests
    {
        static WiFiAccessPointTests()
        {
            NetworkTestEnv.Init();
        }

        private const string AdapterId = "{A1B2C3D4-0000-0000-0000-000000000001}";

        private static BSSIDInfo AccessPoint(string ssid, string mac)
        {
            return new BSSIDInfo
            {
                SSID = ssid,
                mac = PhysicalAddress.Parse(mac),
                RSSI = -55,
                unicastSecurity = SecurityLevel.wpa2,
                multicastSecurity = SecurityLevel.wpa2,
                infrastructure = InfrastructureMode.infrastructure,
            };
        }

        private static NetworkEnvMatch Compare(string accessPoint)
        {
            NetworkEnvironmentPolicy policy = new NetworkEnvironmentPolicy();
            policy.ReadXml("<NetworkEnvironment ID='corp' Name='Corp' AdapterType='Wireless'><AccessPointList>" +
                accessPoint + "</AccessPointList></NetworkEnvironment>");
            AdapterEnv adapter = new AdapterEnv("wlan0") { AdapterId = AdapterId, eAdapterType = adapterType.wireless };
            NetworkEnvMatch match = new NetworkEnvMatch();
            WifiEnv.CompareLocToWiFiEnv(new List<string>(), new[] { adapter }, policy, match);
            return match;
        }

        [Fact]
        public void RuleMatchesAScannedAccessPointBySsidAndBssid()
        {
            RecordingEventMgr events = new RecordingEventMgr();
            Service.Event = events;
            try
            {
                WiFiBSSIDList.Instance.UpdateList(new TestProducer(), DateTime.Now, new List<BSSIDList>
                {
                    new BSSIDList("wlan0", AdapterId, new List<BSSIDInfo>
                    {
                        AccessPoint("CorpNet", "00-11-22-33-44-55"),
                        AccessPoint("Guest", "00-11-22-33-44-66"),
                    })
                });
                Assert.NotEmpty(events.Posted);
            }
            finally
            {
                Service.Event = null;
            }

            Assert.Single(Compare("<AccessPoint SSID='CorpNet' MAC='00-11-22-33-44-55'/>").accessPointMatch);
            Assert.Single(Compare("<AccessPoint SSID='Guest'/>").accessPointMatch);
            Assert.Empty(Compare("<AccessPoint SSID='CorpNet' MAC='00-11-22-33-44-66'/>").accessPointMatch);
            Assert.Empty(Compare("<AccessPoint SSID='Home'/>").accessPointMatch);
        }

        [Fact]
        public void SignalFloorOfAStoredRuleStillApplies()
        {
            Service.Event = new RecordingEventMgr();
            try
            {
                WiFiBSSIDList.Instance.UpdateList(new TestProducer(), DateTime.Now, new List<BSSIDList>
                {
                    new BSSIDList("wlan0", AdapterId, new List<BSSIDInfo> { AccessPoint("CorpNet", "00-11-22-33-44-55") })
                });
            }
            finally
            {
                Service.Event = null;
            }

            // the scan hears CorpNet at -55; the floor is written as AddXml writes it
            Assert.Empty(Compare("<AccessPoint SSID='CorpNet' MinimumSignalStrength='-50'/>").accessPointMatch);
            Assert.Single(Compare("<AccessPoint SSID='CorpNet' MinimumSignalStrength='-60'/>").accessPointMatch);
        }
    }
}
