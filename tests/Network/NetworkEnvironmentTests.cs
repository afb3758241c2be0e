using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Xml;
using DALTALIX;
using DALTALIX.Network;
using Xunit;

namespace Security.Tests.Network
{
    /// <summary>
    /// The network environment of this machine, read from its own adapters, against the network
    /// environment rules of a location.
    /// </summary>
    public class NetworkEnvironmentTests
    {
        static NetworkEnvironmentTests()
        {
            NetworkTestEnv.Init();
        }

        private static AdapterEnv CurrentIPv4Adapter()
        {
            NetworkInterfaceList.Instance.UpdateList(new TestProducer(), new DALTALIXThread("NetworkEnvironmentTests"));
            List<I_NIC> nics;
            AdapterEnv[] envs;
            NetworkInterfaceList.Instance.Current(out nics, out envs);
            Assert.Equal(nics.Count, envs.Length);
            // an adapter that is up and counts as connected (the media state its driver reports)
            return envs.First(e => e.enabled && e.connected && e.unicastIP.Any(u => u.Address.AddressFamily == AddressFamily.InterNetwork));
        }

        private static NetworkEnvMatch Compare(string clientRange, bool negate, AdapterEnv adapter)
        {
            NetworkEnvironmentPolicy policy = new NetworkEnvironmentPolicy();
            policy.ReadXml("<NetworkEnvironment ID='office' Name='Office' AdapterType='All'><ClientIPAddress>" +
                "<Address Value='" + clientRange + "' Negate='" + (negate ? "true" : "false") + "'/></ClientIPAddress></NetworkEnvironment>");
            NetworkEnvMatch match = new NetworkEnvMatch();
            bool refresh = false;
            string reason = string.Empty;
            NetworkEnv.CompareLocToEnv(policy, adapter.eAdapterType, adapter, ref refresh, ref reason, match);
            return match;
        }

        [Fact]
        public void LocationRulesMatchThisMachinesAddress()
        {
            AdapterEnv adapter = CurrentIPv4Adapter();
            List<string> own = adapter.unicastIP.Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(u => u.Address.ToString()).ToList();
            // A range that holds none of the adapter's IPv4 addresses: the /8 of an unused first octet.
            string other = Enumerable.Range(1, 223).Select(o => o + ".0.0.0/8").First(r => !own.Any(a => a.StartsWith(r.Split('.')[0] + ".")));

            NetworkEnvMatch match = Compare(own[0] + "/32", false, adapter);
            Assert.Equal(own[0], match.clientAddressIsMatch.Single().PrimaryMatchingValue.Single().Value);

            Assert.Empty(Compare(other, false, adapter).clientAddressIsMatch);
            Assert.Single(Compare(other, true, adapter).clientAddressIsMatch);
        }

        private static NetworkEnvMatch Resolve(string range)
        {
            NetworkEnvironmentPolicy policy = new NetworkEnvironmentPolicy();
            policy.ReadXml("<NetworkEnvironment ID='office' Name='Office' AdapterType='All'><DomainResolutions>" +
                "<DomainResolution DomainName='localhost' IsAnyIpAddress='false' MustMatch='true'>" +
                "<IpAddresses><IpAddress>" + range + "</IpAddress></IpAddresses></DomainResolution>" +
                "</DomainResolutions></NetworkEnvironment>");
            NetworkEnvMatch match = new NetworkEnvMatch();
            NetworkEnv.CompareLocationDomainResolution(policy, match);
            return match;
        }

        [Fact]
        public void HostNameRuleMatchesWhenItResolvesIntoItsRange()
        {
            Assert.Equal("localhost", Assert.Single(Resolve("127.0.0.0/8").domainResolutionMatch).Value);
            Assert.Empty(Resolve("192.0.2.0/24").domainResolutionMatch);
        }

        private static NetworkEnvMatch ReverseLookup(string suffix, bool negate)
        {
            NetworkEnvironmentPolicy policy = new NetworkEnvironmentPolicy();
            policy.ReadXml("<NetworkEnvironment ID='office' Name='Office' AdapterType='All'><DNSReverseLookupList>" +
                "<Suffix Value='" + suffix + "' Negate='" + (negate ? "true" : "false") + "'/></DNSReverseLookupList></NetworkEnvironment>");
            AdapterEnv adapter = new AdapterEnv("lo");
            adapter.unicastIP.Add(new NICUnicastAddress(IPAddress.Loopback, null, PrefixOrigin.Manual));
            AddressCache cache = AddressCache.Instance;
            cache.SetAddressCache(new AddressCacheImpl(cache));
            Service.AddressCache = cache;
            try
            {
                NetworkEnvMatch match = new NetworkEnvMatch();
                bool refresh = false;
                string reason = string.Empty;
                NetworkEnv.CompareLocToEnv(policy, adapterType.wired, adapter, ref refresh, ref reason, match);
                return match;
            }
            finally
            {
                Service.AddressCache = null;
                cache.SetAddressCache(null);
            }
        }

        [Fact]
        public void NegatedReverseLookupRuleHoldsOnlyWhenTheSuffixDiffers()
        {
            // 127.0.0.1 resolves to "localhost", whose suffix is empty: "*" matches it, "corp.example.com" does not.
            Assert.Single(ReverseLookup("*", false).reverseLookupMatch);
            Assert.Empty(ReverseLookup("*", true).reverseLookupMatch);
            Assert.Single(ReverseLookup("corp.example.com", true).reverseLookupMatch);
        }

        [Fact]
        public void GatewayRuleWithOnlyAMacMatchesTheGatewaysMac()
        {
            NetworkEnvironmentPolicy policy = new NetworkEnvironmentPolicy();
            policy.ReadXml("<NetworkEnvironment ID='office' Name='Office' AdapterType='All'><GatewayList>" +
                "<NetworkAddress MAC='00-11-22-33-44-55'/></GatewayList></NetworkEnvironment>");
            AdapterEnv adapter = new AdapterEnv("eth0");
            adapter.gatewayIP = new[] { new AddressAndSource { Address = IPAddress.Parse("192.0.2.1"), MAC = PhysicalAddress.Parse("00-11-22-33-44-55") } };
            NetworkEnvMatch match = new NetworkEnvMatch();
            bool refresh = false;
            string reason = string.Empty;
            NetworkEnv.CompareLocToEnv(policy, adapterType.wired, adapter, ref refresh, ref reason, match);
            Assert.Equal("192.0.2.1", match.gatewayIsMatch.Single().PrimaryMatchingValue.Single().addr);
        }

        [Fact]
        public void AdapterDefinitionsKeepTheirTypeThroughWriteAndRead()
        {
            adapterType[] types = { adapterType.wireless, adapterType.modem, adapterType.virtualAdapter, adapterType.wired };
            XmlDocument doc = new XmlDocument();
            NetworkEnv.AddXml(types.Select(t => new NetworkEnv.NetworkAdapterDefinitionSettingsNIC { Name = t + " card", AdapterType = t }).ToList(),
                doc.AppendChild(doc.CreateElement("Settings")));
            Assert.Equal(types, NetworkEnv.ReadNetworkAdapterDefinitionSettingsXml(doc.OuterXml).Select(d => d.AdapterType).ToArray());
        }
    }
}
