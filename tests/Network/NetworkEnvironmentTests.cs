using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using DALTALIX;
using DALTALIX.Log;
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
            return envs.First(e => e.unicastIP.Any(u => u.Address.AddressFamily == AddressFamily.InterNetwork));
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
            string own = adapter.unicastIP.First(u => u.Address.AddressFamily == AddressFamily.InterNetwork).Address.ToString();

            NetworkEnvMatch match = Compare(own + "/32", false, adapter);
            Assert.Equal(own, match.clientAddressIsMatch.Single().PrimaryMatchingValue.Single().Value);

            Assert.Empty(Compare("192.0.2.0/24", false, adapter).clientAddressIsMatch);
            Assert.Single(Compare("192.0.2.0/24", true, adapter).clientAddressIsMatch);
        }
    }
}
