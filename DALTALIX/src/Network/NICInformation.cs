/*
 * The adapters of this machine as I_NIC, read through System.Net.NetworkInformation. Values the
 * platform can't give (Mono lacks some on Linux) come back empty instead of failing the scan.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace DALTALIX.Network
{
    public static class NICInformation
    {
        /// <summary>
        /// Every interface the system reports, loopback included.
        /// </summary>
        public static List<I_NIC> GetAllNICs()
        {
            List<I_NIC> list = new List<I_NIC>();
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                list.Add(new OSNIC(nic));
            }
            return list;
        }

        /// <summary>
        /// Runs a property getter, giving fallback when the platform doesn't implement it.
        /// </summary>
        internal static T Safe<T>(Func<T> get, T fallback)
        {
            try
            {
                return get();
            }
            catch (NotImplementedException)
            {
                return fallback;
            }
            catch (PlatformNotSupportedException)
            {
                return fallback;
            }
            catch (NetworkInformationException)
            {
                return fallback;
            }
        }
    }

    /// <summary>
    /// A snapshot of one operating-system adapter, taken when it is built.
    /// </summary>
    internal class OSNIC : I_NIC
    {
        private PhysicalAddress m_mac;

        internal OSNIC(NetworkInterface nic)
        {
            Id = nic.Id;
            Name = nic.Name;
            Description = nic.Description;
            NetworkInterfaceType = NICInformation.Safe(() => nic.NetworkInterfaceType, NetworkInterfaceType.Unknown);
            OperationalStatus = NICInformation.Safe(() => nic.OperationalStatus, OperationalStatus.Unknown);
            Speed = NICInformation.Safe(() => nic.Speed, -1L);
            m_mac = NICInformation.Safe(() => nic.GetPhysicalAddress(), PhysicalAddress.None);
            AlwaysConnected = NetworkInterfaceType == NetworkInterfaceType.Loopback;

            UnicastAddresses = new List<NICUnicastAddress>();
            Gateways = new List<IPAddress>();
            DNS = new List<IPAddress>();
            DHCP = new List<IPAddress>();
            Wins = new List<IPAddress>();
            AddressLifetime = -1;

            IPInterfaceProperties props = NICInformation.Safe(() => nic.GetIPProperties(), null);
            if (props == null)
                return;

            DnsSuffix = NICInformation.Safe(() => props.DnsSuffix, string.Empty);
            IPv4IfIndex = NICInformation.Safe(() => props.GetIPv4Properties().Index, 0);
            IPv6IfIndex = NICInformation.Safe(() => props.GetIPv6Properties().Index, 0);
            bool dhcp = NICInformation.Safe(() => props.GetIPv4Properties().IsDhcpEnabled, false);

            foreach (UnicastIPAddressInformation uni in NICInformation.Safe(() => (IEnumerable<UnicastIPAddressInformation>)props.UnicastAddresses, new UnicastIPAddressInformation[0]))
            {
                IPAddress mask = uni.Address.AddressFamily == AddressFamily.InterNetwork ?
                    NICInformation.Safe(() => uni.IPv4Mask, null) : null;
                PrefixOrigin origin = NICInformation.Safe(() => uni.PrefixOrigin,
                    dhcp && uni.Address.AddressFamily == AddressFamily.InterNetwork ? PrefixOrigin.Dhcp : PrefixOrigin.Manual);
                UnicastAddresses.Add(new NICUnicastAddress(uni.Address, mask, origin));
                if (AddressLifetime < 0 && origin == PrefixOrigin.Dhcp)
                {
                    AddressLifetime = NICInformation.Safe(() => uni.AddressValidLifetime, -1L);
                }
            }
            foreach (GatewayIPAddressInformation gw in NICInformation.Safe(() => (IEnumerable<GatewayIPAddressInformation>)props.GatewayAddresses, new GatewayIPAddressInformation[0]))
            {
                Gateways.Add(gw.Address);
            }
            DNS.AddRange(NICInformation.Safe(() => (IEnumerable<IPAddress>)props.DnsAddresses, new IPAddress[0]));
            DHCP.AddRange(NICInformation.Safe(() => (IEnumerable<IPAddress>)props.DhcpServerAddresses, new IPAddress[0]));
            Wins.AddRange(NICInformation.Safe(() => (IEnumerable<IPAddress>)props.WinsServersAddresses, new IPAddress[0]));
        }

        public string Id { get; private set; }
        public string Name { get; private set; }
        public string Description { get; private set; }
        public NetworkInterfaceType NetworkInterfaceType { get; private set; }
        public OperationalStatus OperationalStatus { get; private set; }
        public long Speed { get; private set; }
        public bool AlwaysConnected { get; private set; }
        public List<NICUnicastAddress> UnicastAddresses { get; private set; }
        public List<IPAddress> Gateways { get; private set; }
        public List<IPAddress> DNS { get; private set; }
        public List<IPAddress> DHCP { get; private set; }
        public List<IPAddress> Wins { get; private set; }
        public string DnsSuffix { get; private set; }
        public long AddressLifetime { get; private set; }
        public int IPv4IfIndex { get; private set; }
        public int IPv6IfIndex { get; private set; }

        public PhysicalAddress GetCurrentPhysicalAddress()
        {
            return m_mac;
        }

        public override string ToString()
        {
            return string.Format("{0} ({1})", Name, Id);
        }
    }
}
