/*
 * One network adapter as the network environment reads it: identity, state, its unicast
 * addresses and the servers it uses. NICInformation builds them from the operating system,
 * RegistryNIC from a debug registry key, NetworkEnv.ParseNICDefinitions from a file.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;

namespace DALTALIX.Network
{
    public interface I_NIC
    {
        string Id { get; }
        string Name { get; }
        string Description { get; }
        NetworkInterfaceType NetworkInterfaceType { get; }
        OperationalStatus OperationalStatus { get; }
        long Speed { get; }

        /// <summary>
        /// Counted as connected whatever the media state says.
        /// </summary>
        bool AlwaysConnected { get; }

        List<NICUnicastAddress> UnicastAddresses { get; }
        List<IPAddress> Gateways { get; }
        List<IPAddress> DNS { get; }
        List<IPAddress> DHCP { get; }
        List<IPAddress> Wins { get; }
        string DnsSuffix { get; }

        /// <summary>
        /// Seconds a hardware address resolved for one of the servers stays cached.
        /// </summary>
        long AddressLifetime { get; }

        int IPv4IfIndex { get; }
        int IPv6IfIndex { get; }

        PhysicalAddress GetCurrentPhysicalAddress();
    }
}
