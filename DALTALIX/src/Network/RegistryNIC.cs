/*
 * A made-up adapter described under a registry key (debug setting VirtualNic: keys
 * Debug\NIC0, NIC1 ...), so the network environment can be tried with adapters the machine
 * doesn't have. Values: Id, Name, Description, MAC, Type (a NetworkInterfaceType name), Status
 * (an OperationalStatus name), Speed, AlwaysConnected, AddressLifetime, DhcpEnabled, DnsSuffix,
 * IfIndex, and the multi-string lists Addresses ("address" or "address/mask"), Gateways, DNS,
 * DHCP and Wins. Missing values read as empty.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using Microsoft.Win32;

namespace DALTALIX.Network
{
    public class RegistryNIC : I_NIC
    {
        private string m_keyPath;
        private PhysicalAddress m_mac;

        /// <param name="index">Number of the debug adapter, used for a default Id and Name.</param>
        /// <param name="keyPath">Full registry path of its key (HKEY_LOCAL_MACHINE\...).</param>
        public RegistryNIC(long index, string keyPath)
        {
            m_keyPath = keyPath;

            Id = ReadString("Id", string.Format("{{DEBUG-NIC-{0}}}", index));
            Name = ReadString("Name", string.Format("Debug NIC {0}", index));
            Description = ReadString("Description", Name);
            m_mac = Helper.ConvertMacAddress(ReadString("MAC", string.Empty));
            NetworkInterfaceType = ReadEnum("Type", NetworkInterfaceType.Ethernet);
            OperationalStatus = ReadEnum("Status", OperationalStatus.Up);
            Speed = ReadLong("Speed", -1);
            AlwaysConnected = ReadLong("AlwaysConnected", 0) != 0;
            AddressLifetime = ReadLong("AddressLifetime", -1);
            DnsSuffix = ReadString("DnsSuffix", string.Empty);
            IPv4IfIndex = IPv6IfIndex = (int)ReadLong("IfIndex", 0);

            PrefixOrigin origin = ReadLong("DhcpEnabled", 0) != 0 ? PrefixOrigin.Dhcp : PrefixOrigin.Manual;
            UnicastAddresses = new List<NICUnicastAddress>();
            foreach (string entry in ReadList("Addresses"))
            {
                string[] parts = entry.Split('/');
                IPAddress address, mask = null;
                if (IPAddress.TryParse(parts[0].Trim(), out address))
                {
                    if (parts.Length > 1)
                    {
                        IPAddress.TryParse(parts[1].Trim(), out mask);
                    }
                    UnicastAddresses.Add(new NICUnicastAddress(address, mask, origin));
                }
            }
            Gateways = ReadAddresses("Gateways");
            DNS = ReadAddresses("DNS");
            DHCP = ReadAddresses("DHCP");
            Wins = ReadAddresses("Wins");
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

        #region registry

        private object Read(string name)
        {
            try
            {
                return Registry.GetValue(m_keyPath, name, null);
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        private string ReadString(string name, string fallback)
        {
            object value = Read(name);
            return value != null ? value.ToString() : fallback;
        }

        private long ReadLong(string name, long fallback)
        {
            object value = Read(name);
            long result;
            return value != null && long.TryParse(value.ToString(), out result) ? result : fallback;
        }

        private T ReadEnum<T>(string name, T fallback) where T : struct
        {
            T result;
            return Enum.TryParse(ReadString(name, string.Empty), true, out result) ? result : fallback;
        }

        private string[] ReadList(string name)
        {
            object value = Read(name);
            if (value is string[])
                return (string[])value;
            if (value is string)
                return ((string)value).Split(new char[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return new string[0];
        }

        private List<IPAddress> ReadAddresses(string name)
        {
            List<IPAddress> list = new List<IPAddress>();
            foreach (string entry in ReadList(name))
            {
                IPAddress address;
                if (IPAddress.TryParse(entry.Trim(), out address))
                {
                    list.Add(address);
                }
            }
            return list;
        }

        #endregion
    }
}
