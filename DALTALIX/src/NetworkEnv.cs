/*
 * Gathers per-adapter facts from an I_NIC, resolves the hardware addresses of its gateway, DHCP
 * and WINS servers through the IP Helper neighbor table, and scores those facts against location
 * policy criteria. GetAdapterEnv fills an AdapterEnv, using GetAdapterType for classification and
 * GetMacFromIP for each server address. CompareLocToEnv and CompareLocationDomainResolution later
 * read that AdapterEnv and append results to a NetworkEnvMatch through MatchEnv, MatchDNSName and
 * MatchReverseDNSLookup. Type overrides come from settings that
 * ReadNetworkAdapterDefinitionSettingsXml parses and AddXml writes. Shared state is the static
 * flags, the locked MAC cache and a per-name record of virtual adapter errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Xml;
using System.Runtime.InteropServices;

using DALTALIX.Interfaces;
using DALTALIX.Log;
using DALTALIX.Set;
using DALTALIX.Network;
using DALTALIX.Native.Win32;

using IPADDRARRAY = System.Collections.Generic.List<System.Net.IPAddress>;
using StringArray = System.Collections.Generic.List<DALTALIX.StringMustMatch>;
using NetworkArray = System.Collections.Generic.List<DALTALIX.NetworkEnvAddressMatch>;
using RLookupArray = System.Collections.Generic.List<DALTALIX.ReverseLookupMustMatch>;
using LogCat = DALTALIX.Log.LogCat;
using Driver = DALTALIX.DriverIO.Driver;
using FirewallIO = DALTALIX.DriverIO.Firewall;

namespace DALTALIX
{
    /// <summary>
    /// All members are static. The nested structs and the enum mirror native IP Helper layouts that
    /// are marshalled to ResolveIpNetEntry2, so their field order and sizes must match the native
    /// definitions and must not be rearranged.
    /// </summary>
    public static class NetworkEnv
    {
        /// <summary>
        /// Sixteen separate byte fields give an inline 16-byte block under sequential layout, which
        /// a plain array field would not give without a marshalling attribute. Bytes copies to and
        /// from them in the network order that IPAddress.GetAddressBytes produces.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct IN6_ADDR
        {
            byte Byte0;
            byte Byte1;
            byte Byte2;
            byte Byte3;
            byte Byte4;
            byte Byte5;
            byte Byte6;
            byte Byte7;
            byte Byte8;
            byte Byte9;
            byte Byte10;
            byte Byte11;
            byte Byte12;
            byte Byte13;
            byte Byte14;
            byte Byte15;

            public byte[] Bytes
            {
                get
                {
                    // Returns a fresh array on each read, so changing the returned array does not
                    // change the struct.
                    return new[] {
                    Byte0,Byte1,Byte2,Byte3,Byte4,Byte5,Byte6,Byte7,
                    Byte8,Byte9,Byte10,Byte11,Byte12,Byte13,Byte14,Byte15
                };
                }
                set
                {
                    // The setter reads indexes 0 through 15, so the input must hold at least 16
                    // bytes; a 4-byte IPv4 address would throw IndexOutOfRangeException.
                    Byte0 = value[0];
                    Byte1 = value[1];
                    Byte2 = value[2];
                    Byte3 = value[3];
                    Byte4 = value[4];
                    Byte5 = value[5];
                    Byte6 = value[6];
                    Byte7 = value[7];
                    Byte8 = value[8];
                    Byte9 = value[9];
                    Byte10 = value[10];
                    Byte11 = value[11];
                    Byte12 = value[12];
                    Byte13 = value[13];
                    Byte14 = value[14];
                    Byte15 = value[15];
                }
            }
        }

        /// <summary>
        /// Packs a 28-bit zone and a 4-bit level into one 32-bit value.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct SCOPE_ID
        {
            public uint Value;
            public uint Zone
            {
                // Example: Value 0x20000005 gives Zone 5 and Level 2.
                get { return Value & 0x0FFFFFFF; }
                // Keeps the four level bits and replaces only the low 28; a zone wider than 28
                // bits is truncated.
                set { Value = (value & 0x0FFFFFFF) | (Value & 0xF0000000); }
            }
            public uint Level
            {
                get { return Value >> 28; }
                set { Value = ((value & 0x0000000F) << 28) | (Value & 0x0FFFFFFF); }
            }
        }

        /// <summary>
        /// Size of the fixed physical address buffer in MIB_IPNET_ROW2; only the first
        /// PhysicalAddressLength bytes of it are meaningful.
        /// </summary>
        private const int IF_MAX_PHYS_ADDRESS_LENGTH = 32;

        /// <summary>
        /// A 64-bit interface identifier with the index in bits 24 to 47 and the interface type in
        /// bits 48 to 63. Only Value takes part in the marshalled layout, because the other members
        /// are properties.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct NET_LUID
        {
            public ulong Value;
            /// <summary>
            /// A property rather than a field, so it adds nothing to the marshalled size; it always
            /// reads 0 and ignores writes.
            /// </summary>
            ulong Reserved
            {
                get { return 0; }
                set { }
            }
            public ulong NetLuidIndex
            {
                // Example: Value 0x0006000001000000 gives NetLuidIndex 1 and IfType 6.
                get { return (Value >> 24) & 0x0FFFFFF; }
                set { Value = ((value & 0x0FFFFFF) << 24) | (Value & 0xFFFF000000FFFFFF); }
            }
            public ulong IfType
            {
                get { return (Value >> 48) & 0xFFFF; }
                set { Value = ((value & 0xFFFF) << 48) | (Value & 0x0000FFFFFFFFFFFF); }
            }
        }

        /// <summary>
        /// Neighbor cache states as int values; GetMacFromIP sets Reachable on the row it passes
        /// in.
        /// </summary>
        enum NL_NEIGHBOR_STATE : int
        {
            NlnsUnreachable = 0,
            NlnsIncomplete = 1,
            NlnsProbe = 2,
            NlnsDelay = 3,
            NlnsStale = 4,
            NlnsReachable = 5,
            NlnsPermanent = 6,
            NlnsMaximum = 7,
        }

        /// <summary>
        /// One neighbor table row. GetMacFromIP fills Address, InterfaceIndex and State, and on
        /// success reads PhysicalAddress and PhysicalAddressLength back out of the same row.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct MIB_IPNET_ROW2
        {
            public SOCKADDR_INET Address;
            public int InterfaceIndex;
            public NET_LUID InterfaceLuid;
            /// <summary>
            /// ByValArray lays the 32 bytes inline. A newly constructed row leaves this null until
            /// the native call's output is marshalled back into it.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = IF_MAX_PHYS_ADDRESS_LENGTH)]
            public byte[] PhysicalAddress;
            public int PhysicalAddressLength;
            public NL_NEIGHBOR_STATE State;
            // these two are union'd
            public byte Flags;
            /// <summary>
            /// Bit 0 of Flags; the masked value equals 1 exactly when that bit is set.
            /// </summary>
            public bool IsRouter { get { return (Flags & (1 << 0)) == 1; } }
            /// <summary>
            /// Bit 1 of Flags; the masked value equals 2 exactly when that bit is set.
            /// </summary>
            public bool IsUnreachable { get { return (Flags & (1 << 1)) == 2; } }
            public uint LastReachable;
        }

        /// <summary>
        /// Union of both socket address forms, all at offset 0. A family written through either
        /// member lands in the same leading bytes, and the union's size is that of the larger
        /// SOCKADDR_IN6.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        struct SOCKADDR_INET
        {
            //https://msdn.microsoft.com/en-us/library/windows/desktop/ms740496(v=vs.85).aspx
            [FieldOffset(0)]
            public SOCKADDR_IN Ipv4;
            [FieldOffset(0)]
            public SOCKADDR_IN6 Ipv6;

            [FieldOffset(0)]
            public AddressFamily si_family;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct SOCKADDR_IN
        {
            // It's not necessary to use sin_zero0 .. sin_zero7, but since we need explicit layout,
            // the only way to get the struct size byte aligned is to need more fields
#pragma warning disable 169
            public UInt16 sin_family;
            public UInt16 sin_port;
            /// <summary>
            /// Holds the address bytes in network order. GetMacFromIP stores them through
            /// BitConverter, which keeps the byte order as given.
            /// </summary>
            public UInt32 sin_addr;
            public byte sin_zero0;
            public byte sin_zero1;
            public byte sin_zero2;
            public byte sin_zero3;
            public byte sin_zero4;
            public byte sin_zero5;
            public byte sin_zero6;
            public byte sin_zero7;
#pragma warning restore 169
        }

        /// <summary>
        /// 28 bytes in total: family, port, flow info, the 16 address bytes and the scope id.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct SOCKADDR_IN6
        {
            public UInt16 sin6_family;
            public UInt16 sin6_port;
            public UInt32 sin6_flowinfo;
            public IN6_ADDR sin6_addr;
            public SCOPE_ID sin6_scope_id;
        }

        [DllImport("iphlpapi.dll", SetLastError = true)]
        static extern int SendARP(Int32 DestIP, Int32 SrcIP, [Out] byte[] macAddr, ref int macAddrLen);

        /// <summary>
        /// Takes the row by reference, so the native call writes the resolved hardware address and
        /// state back into the caller's row.
        /// </summary>
        [DllImport("iphlpapi.dll", CharSet = CharSet.Auto, SetLastError = false)]
        static extern int ResolveIpNetEntry2(ref MIB_IPNET_ROW2 Row, ref SOCKADDR_INET SourceAddress);

        /// <summary>
        /// Overload that takes the source address as a pointer, so callers can pass a zero pointer
        /// instead of a SOCKADDR_INET.
        /// </summary>
        [DllImport("iphlpapi.dll", CharSet = CharSet.Auto, SetLastError = false)]
        static extern int ResolveIpNetEntry2(ref MIB_IPNET_ROW2 Row, IntPtr SourceAddress);

        /// <summary>
        /// Looks the adapter, role and address up in the shared AdapterMacAddress cache first, and
        /// returns the cached answer while the entry has not timed out. On a miss it asks the
        /// neighbor table through ResolveIpNetEntry2 and caches the outcome for maxLifeTime. The
        /// type string ("gateway", "dhcp" or "wins" from GetAdapterEnv) goes into the cache key
        /// object together with the adapter id and address. A failed resolution returns
        /// PhysicalAddress.None.
        /// </summary>
        public static PhysicalAddress GetMacFromIP(I_NIC adapter, string type, IPAddress ip, long maxLifeTime)
        {
            AdapterMacAddress xRetValue;
            PhysicalAddress physicalAddress = PhysicalAddress.None;
            AdapterMacAddress check = new AdapterMacAddress(adapter.Id, type, ip);
            // Only the cache read happens under g_MacCacheMonitor. The native call below runs
            // outside the lock, so two threads may both resolve the same address.
            lock (AdapterMacAddress.g_MacCacheMonitor)
            {
                xRetValue = AdapterMacAddress.g_macCache[check];
                if (null != xRetValue && !xRetValue.TimedOut())
                {
                    // Count is raised on every cache hit, including hits on failed lookups.
                    xRetValue.Count += 1;
                    // A nonzero cached result marks an earlier failed resolution. That failure is
                    // replayed as PhysicalAddress.None until the entry times out, rather than
                    // being retried.
                    if (0 == xRetValue.res)
                    {
                        physicalAddress = xRetValue.Mac;
                    }
                    return (physicalAddress);
                }
            }
            int ret = 0;
            MIB_IPNET_ROW2 entry2 = new MIB_IPNET_ROW2();
            // Writing the family through the Ipv4 view also sets it for the Ipv6 view, because the
            // union members share offset 0; this one line serves both branches.
            entry2.Address.Ipv4.sin_family = (ushort)ip.AddressFamily;
            if (ip.AddressFamily == AddressFamily.InterNetwork)
            {
                entry2.InterfaceIndex = adapter.IPv4IfIndex;
                entry2.Address.Ipv4.sin_addr = BitConverter.ToUInt32(ip.GetAddressBytes(), 0);
                entry2.Address.Ipv4.sin_port = 0;
                entry2.State = NL_NEIGHBOR_STATE.NlnsReachable;
                // The zero source pointer leaves the choice of source address to the system. A
                // return of 0 means success.
                ret = ResolveIpNetEntry2(ref entry2, new IntPtr(0));
                if (0 == ret)
                {
                    // Copies only the valid prefix of the 32-byte buffer, for example the first 6
                    // bytes for an Ethernet address.
                    physicalAddress = new PhysicalAddress(entry2.PhysicalAddress.Take(entry2.PhysicalAddressLength).ToArray());
                }
            }
            else
            {
                // Every address that is not IPv4 takes this branch; the assertion fires only in
                // debug builds.
                Debug.Assert(AddressFamily.InterNetworkV6 == ip.AddressFamily);
                entry2.InterfaceIndex = adapter.IPv6IfIndex;
                // GetAddressBytes returns 16 bytes for an IPv6 address, which is the length the
                // Bytes setter needs.
                entry2.Address.Ipv6.sin6_addr.Bytes = ip.GetAddressBytes();
                // don't remember these values could also be endian issues...
                entry2.Address.Ipv6.sin6_flowinfo = 0;
                entry2.Address.Ipv6.sin6_port = 0;
                // ScopeId is copied into the whole value, so it sets both the zone bits and the
                // level bits directly.
                entry2.Address.Ipv6.sin6_scope_id.Value = Convert.ToUInt32(ip.ScopeId);
                entry2.State = NL_NEIGHBOR_STATE.NlnsReachable;
                ret = ResolveIpNetEntry2(ref entry2, new IntPtr());
                if (0 == ret)
                {
                    physicalAddress = new PhysicalAddress(entry2.PhysicalAddress.Take(entry2.PhysicalAddressLength).ToArray());
                }
            }
            // Successes and failures are both cached with the native return code, so the check at
            // the top can tell them apart later.
            check.res = ret;
            check.Mac = physicalAddress;
            AdapterMacAddress.AddToCache(check, maxLifeTime);

            return physicalAddress;
        }

        /// <summary>
        /// Feature switches read by GetAdapterEnv and GetAdapterType; they gate the driver queries
        /// for permanent address, media connection state and physical medium. They are read on
        /// every call, so a change applies to the next call.
        /// </summary>
        public static bool g_bAskPermAddress = true;
        public static bool g_bAskConnectionStatus = true;
        public static bool g_bAskPhyiscalMedium = true;

        /// <summary>
        /// Keyed by adapter name. An entry marks a virtual adapter whose connection status query
        /// has already failed once and been logged; a later successful query removes the entry.
        /// </summary>
        static Dictionary<string, bool> mIsFirstConnectErrorForVirtualAdapter = new Dictionary<string, bool>();

        /// <summary>
        /// Fills the AdapterEnv from NetAdapter in a fixed order: identity and type, then
        /// connection state from the driver helper, then the gateway, DNS, DHCP and WINS lists,
        /// then unicast addresses, and finally CheckDHCPReady. Each gateway, DHCP and WINS address
        /// calls GetMacFromIP, which reaches the native resolver on a cache miss. The address
        /// arrays on the adapter are replaced, not merged.
        /// </summary>
        public static void GetAdapterEnv(I_NIC NetAdapter, AdapterEnv adapter, ILogSource logSource)
        {
            long maxLifeTime = NetAdapter.AddressLifetime;
            NetworkInterfaceType type = NetAdapter.NetworkInterfaceType;

            adapter.AdapterName = NetAdapter.Name;
            adapter.CurrentMAC = NetAdapter.GetCurrentPhysicalAddress();
            adapter.AdapterId = NetAdapter.Id;
            adapter.AdapterDesc = NetAdapter.Description;
            adapter.NicType = NetAdapter.NetworkInterfaceType.ToString();
            adapterType aType;
            // eAdapterType receives the type after settings overrides. eAdapterTypeOriginal keeps
            // the type detected from the interface type and physical medium, before any definition
            // override.
            adapter.eAdapterType = GetAdapterType(NetAdapter, out aType);
            adapter.eAdapterTypeOriginal = aType;

            if (NetAdapter.OperationalStatus == OperationalStatus.Up) adapter.enabled = true;
            else adapter.enabled = false;

            // Starts from AlwaysConnected. The driver query below can only raise this to true and
            // never lowers it.
            adapter.connected = NetAdapter.AlwaysConnected;
            bool adjustConnected = false;

            // Disabled adapters, and loopback, tunnel and unknown types, skip the driver queries
            // and keep the AlwaysConnected value.
            if (true == adapter.enabled &&
                (
                adapter.eAdapterType == adapterType.wired ||
                adapter.eAdapterType == adapterType.wireless ||
                adapter.eAdapterType == adapterType.virtualAdapter ||
                adapter.eAdapterType == adapterType.modem
                )
               )
            {
                if (g_bAskPermAddress || g_bAskConnectionStatus)
                {
                    // Translates the adapter id into the driver device name that the helper's
                    // queries take.
                    string nicName = Driver.IDToDeviceName(adapter.AdapterId);
                    using (var _helper = AdapterInfo.GetInterface("GetAdapterEnv"))
                    {
                        if (g_bAskPermAddress)
                        {
                            PhysicalAddress permAddress;
                            // A nonzero return leaves PermanentMAC as it was and is only logged.
                            int retVal = _helper.PermanentAddress(nicName, out permAddress);
                            if (0 == retVal)
                            {
                                adapter.PermanentMAC = permAddress;
                            }
                            else
                            {
                                Service.Log.Write(LogSeverity.Debug, logSource, "GetAdapterEnv: Permanent Address failed {0}/{1}: 0x{2:x}", adapter.AdapterId, adapter.AdapterName, retVal);
                            }
                        }
                        if (g_bAskConnectionStatus)
                        {
                            FirewallIO.CONST.NDIS_MEDIA_STATE mediaState;
                            int retVal = _helper.ConnectionStatus(nicName, out mediaState);
                            Service.Log.Write(LogSeverity.Verbose, logSource, "GetAdapterEnv: Connection Status for AdapterId/Name: {0}/{1}; with IDToDeviceName: {2}; has state: {3} and result: 0x{4:x}", adapter.AdapterId, adapter.AdapterName, nicName, mediaState, retVal);
                            if (0 == retVal)
                            {
                                // Any media state other than Connected leaves connected unchanged
                                // rather than setting it to false.
                                if (FirewallIO.CONST.NDIS_MEDIA_STATE.Connected == mediaState)
                                {
                                    adapter.connected = true;
                                }
                                // Deferred until the gateway and DHCP arrays below are refilled,
                                // so it inspects the data gathered by this call.
                                adjustConnected = true;
                                // A success clears the one-time marker, so the next failure on
                                // this adapter is logged again.
                                mIsFirstConnectErrorForVirtualAdapter.Remove(adapter.AdapterName);
                            }
                            else
                            {
                                bool isVirtuall = false;
                                // A case-insensitive substring test on the adapter name; for
                                // example, any name containing "VPN" in any case counts as
                                // virtual.
                                if (adapter.AdapterName.IndexOf("vmware", StringComparison.InvariantCultureIgnoreCase) >= 0 ||
                                    adapter.AdapterName.IndexOf("vmnet", StringComparison.InvariantCultureIgnoreCase) >= 0 ||
                                    adapter.AdapterName.IndexOf("citrix", StringComparison.InvariantCultureIgnoreCase) >= 0 ||
                                    adapter.AdapterName.IndexOf("virtual", StringComparison.InvariantCultureIgnoreCase) >= 0 ||
                                    adapter.AdapterName.IndexOf("nortel", StringComparison.InvariantCultureIgnoreCase) >= 0 ||
                                    adapter.AdapterName.IndexOf("vpn", StringComparison.InvariantCultureIgnoreCase) >= 0
                                )
                                {
                                    // We eat at least one ConnectionStatus error for virtual adapter since it seams that we need to open it 
                                    // before I can get any answer
                                    isVirtuall = true;
                                }
                                // Non-virtual adapters log every failure. A virtual adapter logs
                                // its first failure, records its name, and stays silent on later
                                // failures until a success removes the entry.
                                if (!isVirtuall || !mIsFirstConnectErrorForVirtualAdapter.ContainsKey(adapter.AdapterName))
                                {
                                    if (isVirtuall)
                                    {
                                        mIsFirstConnectErrorForVirtualAdapter[adapter.AdapterName] = false;
                                    }

                                    Service.Log.Write(LogSeverity.Verbose, logSource, "GetAdapterEnv: Connection Status failed {0}/{1}: 0x{2:x}", adapter.AdapterId, adapter.AdapterName, retVal);
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // Reached for disabled adapters and for types outside the four listed, so no
                // driver query is made for them.
                Service.Log.Write(LogSeverity.Debug, logSource, "GetAdapterEnv: Skipping Connection Status for Adapter: {0}/{1}: connected is: {2}", adapter.AdapterId, adapter.AdapterName, adapter.connected);
            }
            Service.Log.Write(LogSeverity.Debug, logSource, "GetAdapterEnv: Adapter status: {0}/{1}: with eAdapterType is: {2}", adapter.AdapterId, adapter.AdapterName, adapter.eAdapterType);

            int mycount;
            IPADDRARRAY gatewayIP, dnsIP, dhcpIP, winsIP;

            mycount = 0;
            // Each array is sized to the list count and filled by index, so it keeps the order the
            // NIC reports.
            gatewayIP = NetAdapter.Gateways;
            adapter.gatewayIP = new AddressAndSource[gatewayIP.Count];
            foreach (var item in gatewayIP)
            {
                // Only Address and the resolved MAC are set here; the other members keep their
                // defaults.
                adapter.gatewayIP[mycount++] = new AddressAndSource
                {
                    Address = item,
                    MAC = GetMacFromIP(NetAdapter, "gateway", item, maxLifeTime),
                };
            }


            mycount = 0;
            dnsIP = NetAdapter.DNS;
            adapter.dnsIP = new AddressAndSource[dnsIP.Count];
            foreach (var item in dnsIP)
            {
                // DNS server doesn't provide mac address information...
                adapter.dnsIP[mycount++] = new AddressAndSource(item, AddressSource.Unknown);
            }
            adapter.DNSSuffix = NetAdapter.DnsSuffix;

            mycount = 0;
            dhcpIP = NetAdapter.DHCP;
            adapter.dhcpIP = new AddressAndSource[dhcpIP.Count];
            foreach (var item in dhcpIP)
            {
                // Resolved the same way as gateways; a server whose MAC cannot be resolved gets
                // PhysicalAddress.None.
                adapter.dhcpIP[mycount++] = new AddressAndSource
                {
                    Address = item,
                    MAC = GetMacFromIP(NetAdapter, "dhcp", item, maxLifeTime),
                };
            }

            mycount = 0;
            winsIP = NetAdapter.Wins;
            adapter.winsIP = new AddressAndSource[winsIP.Count];
            foreach (var item in winsIP)
            {
                adapter.winsIP[mycount++] = new AddressAndSource
                {
                    Address = item,
                    MAC = GetMacFromIP(NetAdapter, "wins", item, maxLifeTime),
                };
            }

            mycount = 0;
            adapter.unicastIP = NetAdapter.UnicastAddresses;

            if (adjustConnected)
            {
                AdjustConnectedState(adapter, logSource, "GetAdapterEnv");
            }

            adapter.CheckDHCPReady();
        }

        public static void AdjustConnectedState(AdapterEnv adapter, ILogSource logSource, string logPrefix)
        {
            // Adjust the Connected bool value on this AdapterEnv object, if Windows gave a false save to have that value to be false, 
            // and we also have a valid set of network information for the Network Environment object to leverage for location calculation;
            // so, we can set the adapter Connected value to true so that the Network Environment object will leverage this data.
            bool yesConnected = false;
            bool gotValidDHCPAddress = false;

            if (!adapter.connected)
            {
                if (null != adapter.gatewayIP)
                {
                    foreach (AddressAndSource gatewayIP in adapter.gatewayIP)
                    {
                        // An address counts when it is present and its text is non-empty; the
                        // first one found ends the scan.
                        if (null != gatewayIP.Address && !string.IsNullOrEmpty(gatewayIP.Address.ToString()))
                        {
                            Service.Log.Write(LogSeverity.Info, logSource, "{0}: {1} Adapter '{2}' shows NOT connected, but valid gatewayIP Address found: {3}", logPrefix, adapter.eAdapterType, adapter.AdapterDesc, gatewayIP.Address);
                            break;
                        }
                    }
                }
                if (null != adapter.dhcpIP)
                {
                    foreach (var dhcp in adapter.dhcpIP)
                    {
                        if (null != dhcp.Address && !string.IsNullOrEmpty(dhcp.Address.ToString()))
                        {
                            gotValidDHCPAddress = true;
                            Service.Log.Write(LogSeverity.Info, logSource, "{0}: {1} Adapter '{2}' shows NOT connected, but valid dhcpIP Address found: {3}", logPrefix, adapter.eAdapterType, adapter.AdapterDesc, dhcp.Address);
                            break;
                        }
                    }
                }
                if (null != adapter.dnsIP)
                {
                    foreach (var dns in adapter.dnsIP)
                    {
                        // We want to ignore dns IPV6 entries since these may actually be valid even though we are not really connected.
                        if (null != dns.Address && !string.IsNullOrEmpty(dns.Address.ToString()) && !dns.Address.ToString().Contains(":"))
                        {
                            Service.Log.Write(LogSeverity.Info, logSource, "{0}: {1} Adapter '{2}' shows NOT connected, but valid dnsIP Address found: {3}", logPrefix, adapter.eAdapterType, adapter.AdapterDesc, dns.Address);
                            break;
                        }
                    }
                }
                // Only the DHCP flag feeds the decision.
                if (gotValidDHCPAddress)
                {
                    yesConnected = true;
                }
            }
            if (yesConnected)
            {
                Service.Log.Write(LogSeverity.Info, logSource, "{0}: {1} Adapter reported NOT connected, but a valid set of IP information exists. Passing it into Loc/NE calculation for Adapter: {2}/{3}", logPrefix, adapter.eAdapterType, adapter.AdapterDesc, adapter.AdapterId);
                adapter.connected = true;
                Service.Log.Write(LogSeverity.Info, logSource, "{0}: {1} Adapter '{2}' Updating ConnectionStatus value on this adapter to show as Connected", logPrefix, adapter.eAdapterType, adapter.AdapterDesc); ;
            }
        }

        /// <summary>
        /// A criterion containing either character is treated as a wildcard pattern for
        /// DNSNameRegEx; otherwise a plain case-insensitive comparison is used.
        /// </summary>
        static char[] DNSMatchExp = new char[] { '?', '*' };
        /// <summary>
        /// Compares one adapter DNS suffix with every criterion. Each satisfied criterion is
        /// appended to matchCount as a copy, with the adapter's suffix as its single primary value.
        /// A criterion takes part only when its Source is Unknown or agrees with dhcpEnabled. A
        /// negated criterion is satisfied when the name does not match; for example, "!
        /// corp.example.com" is satisfied by "home.lan".
        /// </summary>
        public static void MatchDNSName(StringArray matchCriteria, string adapterId, string dnsName, bool dhcpEnabled, StringArray matchCount)
        {
            // Null is treated as empty and whitespace-only counts as blank. Such names return at
            // once, so even negated criteria are not reported for an adapter without a suffix.
            if (string.IsNullOrEmpty((dnsName ?? "").Trim())) return;
            foreach (StringMustMatch match in matchCriteria)
            {
                if ((match.Source == AddressSource.Unknown
                     || (match.Source == AddressSource.DHCP && dhcpEnabled)
                     || (match.Source == AddressSource.Static && !dhcpEnabled)
                    ))
                {
                    bool target = false;
                    if (match.Value.IndexOfAny(DNSMatchExp) >= 0)
                    {
                        // A new matcher is built for each criterion on each call; nothing is
                        // cached.
                        var dnsregex = new DNSNameRegEx(match.Value);
                        target = dnsregex.IsMatch(dnsName);
                    }
                    else
                    {
                        // Case insensitive match target to target value
                        target = (0 == string.Compare(dnsName, match.Value, true));
                    }
                    // Equivalent to target differing from negate.
                    if ((target && !match.negate) || (!target && match.negate))
                    {
                        Service.Log.Write(LogSeverity.Debug, LogCat.NetEnvMatch, "MatchDNSName: adapter dns suffix '{0}' matches env dns suffix criteria '{1}{2}'",
                                dnsName, match.negate ? "! " : "", match.Value);
                        // The copy leaves the policy's criterion untouched; the details of this
                        // call's match are added only to the copy.
                        var m = new StringMustMatch(match);  // copy what we are matching, should only be a single value

                        // setup the object to explain what matched
                        var v = new StringMustMatch
                        {
                            Value = dnsName,
                            Source = dhcpEnabled ? AddressSource.DHCP : AddressSource.Static,
                            AdapterId = adapterId,
                        };
                        m.PrimaryMatchingValue.Add(v);

                        matchCount.Add(m);
                    }
                }
            }
        }
        /// <summary>
        /// Passed as the first argument to Service.AddressCache.AddressToName in
        /// MatchReverseDNSLookup; as an int it stays 0 until set.
        /// </summary>
        public static int AddressCacheTag { get; set; }


        /// <summary>
        /// Reverse-resolves every unicast address through Service.AddressCache and turns each
        /// returned host name into its parent domain with SuffixMap. It then tests every criterion
        /// against all those suffixes. For each criterion, the first matching suffix becomes the
        /// primary value and later ones secondary; a criterion with no match adds nothing. A
        /// negated criterion is reported, with the non-matching suffixes, only when none match.
        /// If either list is null or empty, the method returns without work.
        /// </summary>
        public static void MatchReverseDNSLookup(RLookupArray matchCriteria, string adapterId, List<NICUnicastAddress> addrList, bool dhcpEnabled, RLookupArray matchCount)
        {
            if (null != addrList && addrList.Count > 0 && null != matchCriteria && matchCriteria.Count > 0)
            {
                var suffixMaps = new List<SuffixMap>();

                foreach (NICUnicastAddress item in addrList)
                {
                    AddressCacheInfo result;
                    // A nonzero hr together with a non-null result is treated as older but usable
                    // data: it is logged and its names are still used.
                    int hr = Service.AddressCache.AddressToName(NetworkEnv.AddressCacheTag, item.Address, true, out result);
                    if (0 != hr && null != result)
                    {
                        Service.Log.Write(LogSeverity.Info, LogCat.NetEnvMatch, "MatchReverseDNSLookup: Using old data for {0}, ret: 0x{1:x}", item.Address, hr);
                    }
                    if (result != null)
                    {
                        foreach (var name in result.Value)
                        {
                            // One entry per returned name, so an address that resolves to two
                            // names yields two suffixes.
                            suffixMaps.Add(new SuffixMap(item.Address, dhcpEnabled ? AddressSource.DHCP : AddressSource.Static, name));
                        }
                    }
                }

                if (suffixMaps.Count > 0)
                {
                    foreach (ReverseLookupMustMatch match in matchCriteria)
                    {
                        ReverseLookupMustMatch found = null;

                        if ((match.Source == AddressSource.Unknown
                             || (match.Source == AddressSource.DHCP && dhcpEnabled)
                             || (match.Source == AddressSource.Static && !dhcpEnabled)
                            ))
                        {
                            // Reset for each criterion, so every criterion gets its own primary
                            // value.
                            bool firstTime = true;
                            foreach (SuffixMap ad in suffixMaps)
                            {
                                bool target = false;
                                // Uses the same wildcard rule as MatchDNSName, but applied to the
                                // suffix rather than the full host name.
                                if (match.Value.IndexOfAny(DNSMatchExp) >= 0)
                                {
                                    var dnsregex = new DNSNameRegEx(match.Value);
                                    target = dnsregex.IsMatch(ad.Suffix);
                                }
                                else
                                {
                                    // Case insensitive match target to target value
                                    target = (0 == string.Compare(ad.Suffix, match.Value, true));
                                }
                                Service.Log.Write(LogSeverity.Debug, LogCat.NetEnvMatch, "MatchReverseDNSLookup: adapter {0} DNS '{1}' {2}matching env criteria '{3}{4} {5}'",
                                    ad.SourceOrigin, ad.Suffix, target ? "" : "failed ", match.negate ? "! " : "", match.Source, match.Value);
                                // A negated criterion fails as soon as one suffix matches.
                                if (target && match.negate)
                                {
                                    found = null;
                                    break;
                                }
                                if (target != match.negate)
                                {
                                    if (null == found)
                                        found = new ReverseLookupMustMatch(match);
                                    var temp = new ReverseLookupMustMatch
                                    {
                                        Value = ad.Suffix,
                                        AdapterId = adapterId,
                                        address = ad.SourceAddr,
                                        origin = ad.SourceOrigin,
                                        MatchName = ad.Name,
                                        MatchSuffix = ad.Suffix,
                                    };
                                    if (firstTime)
                                    {
                                        found.PrimaryMatchingValue.Add(temp);
                                        firstTime = false;
                                    }
                                    else
                                    {
                                        found.SecondaryMatchingValue.Add(temp);
                                    }
                                }
                            }
                        }
                        // Only criteria with at least one matching (or, negated, non-matching) suffix are reported.
                        if (null != found) matchCount.Add(found);
                    }
                }
            }
        }

        /// <summary>
        /// Splits a resolved name into its first label and the rest. For example,
        /// "pc12.corp.example.com" gives Suffix "corp.example.com", and a single-label name such as
        /// "pc12" gives an empty Suffix.
        /// </summary>
        class SuffixMap
        {
            public SuffixMap(IPAddress addr, AddressSource origin, string name)
            {
                SourceAddr = addr;
                SourceOrigin = origin;
                Name = name;

                StringBuilder sb = new StringBuilder();
                string[] parts = name.Split(new []{'.'});
                // Starts at index 1 to drop the first label; a dot is inserted only between the
                // labels that follow.
                for (int i = 1; i < parts.Length; i++)
                {
                    if (1 < i)
                    {
                        sb.Append('.');
                    }
                    sb.Append(parts[i]);
                }
                Suffix = sb.ToString();
            }

            public IPAddress SourceAddr { get; set; }
            public AddressSource SourceOrigin { get; set; }
            public String Name { get; set; }
            public String Suffix { get; set; }
        }

        /// <summary>
        /// For each criterion, tests every address whose family matches the criterion's low address
        /// (every address for a criterion without a range, such as a MAC alone) and sorts them
        /// into matching and non-matching lists. A plain criterion is reported when
        /// at least one address matches. A negated criterion is reported only when none match and
        /// at least one same-family address failed. Reports are copies of the criterion, with the
        /// first qualifying address as primary and the rest as secondary. Addresses of the other
        /// family count in neither list, so a negated IPv4 rule never fires for an adapter with
        /// only IPv6 addresses.
        /// </summary>
        public static void MatchEnv(string name, NetworkArray matchCriteria, string adapterId, AddressAndSource[] addrList, NetworkArray matchCount)
        {
            // Returns before any criterion is evaluated when either list is empty, so nothing is
            // added to matchCount.
            if (addrList.IsNullOrEmpty() || matchCriteria.IsNullOrEmpty())
            {
                Service.Log.Write(LogSeverity.Debug, LogCat.NetEnvMatch, "MatchEnv: {0}: address list is empty: {1} and/or match criteria is empty: {2}", name, addrList.IsNullOrEmpty(), matchCriteria.IsNullOrEmpty());
                return;
            }

            foreach (NetworkEnvAddressMatch matchItem in matchCriteria)
            {
                bool ipTest = false;
                bool macTest = false;
                bool bMacCheck = true;
                NetworkArray matchFound = new NetworkArray();
                NetworkArray nonMatchFound = new NetworkArray();

                // Make sure the criteria data in the NE Definition and the match type from the device
                // the Ne matching is currently being triggered on are the same

                for (int i = 0; i < addrList.Length; i++)
                {
                    if (null == matchItem.IpRange || addrList[i].Address.AddressFamily == matchItem.IpRange.LowAddress.AddressFamily)
                    {
                        // Reset for each address, so one address's result cannot carry over into
                        // the next.
                        ipTest = false;
                        macTest = false;
                        bMacCheck = true;

                        // Check the mac criteria and set whether to check for it or not
                        if (matchItem.mac == PhysicalAddress.None)
                        {
                            bMacCheck = false;
                        }

                        // Match the IP subnet criteria
                        if (String.IsNullOrEmpty(matchItem.addr)) // we have a mac criteria
                        {
                            if (bMacCheck)
                                ipTest = true;
                        }
                        else // either we have both mac and ip or only ip
                        {
                            // Check origin criteria (DHCP, static, on unknown)
                            switch (matchItem.Source)
                            {
                                case AddressSource.Unknown:
                                    ipTest = true;
                                    break;
                                case AddressSource.DHCP:
                                    if (addrList[i].Source == AddressSource.DHCP) ipTest = true;
                                    break;
                                case AddressSource.Static:
                                    if (addrList[i].Source == AddressSource.Static) ipTest = true;
                                    break;
                            }

                            // Check the IP address against the IP Addr/IP SUbnet criteria
                            if (ipTest)  // If the origin criteria matches
                            {
                                if (null != matchItem.IpRange)
                                {
                                    // ipTest becomes the result of the range's Contains test on
                                    // this address, replacing the origin result.
                                    ipTest = matchItem.IpRange.Contains(addrList[i].Address);
                                }
                                else
                                {
                                    Service.Log.Write(LogSeverity.Info, LogCat.NetEnvMatch, "MatchEnv: {0}: {1} - Invalid Format", name, matchItem.addr);
                                    ipTest = false;
                                }
                            }
                        }

                        // Now, if we are also checking for it, check the MAC address criteria
                        if (bMacCheck)
                        {
                            // check the MAC addr criteria
                            if (!addrList[i].MAC.IsEmpty() && object.Equals(matchItem.mac, addrList[i].MAC))
                            {
                                macTest = true;
                            }
                        }
                        else
                        {
                            macTest = true; // This is a 'soft' match since we are ignoring Mac address difference
                        }

                        // Both the IP side and the MAC side must pass.
                        bool allTest = (ipTest && macTest);

                        // Build the matchCount or nonMatchFound data for the matchItem via the AddrList data we matched against
                        NetworkEnvAddressMatch search = new NetworkEnvAddressMatch();
                        search.addr = addrList[i].Address.ToString();
                        search.Source = addrList[i].Source;
                        if (!addrList[i].MAC.IsEmpty()) search.mac = addrList[i].MAC;
                        search.adapterId = adapterId;
                        search.negate = matchItem.negate;

                        if (allTest)
                        {
                            matchFound.Add(search);
                        }
                        else
                        {
                            nonMatchFound.Add(search);
                        }

                        Service.Log.Write(LogSeverity.Debug, LogCat.NetEnvMatch,
                             "MatchEnv: adapter {0} address {1} mac '{2}' {3}fulfilling env '{4}' criteria '{5}{6} {7} mac '{8}'' ",
                             addrList[i].Source, addrList[i].Address, addrList[i].MAC, allTest ? "" : "not ", name, matchItem.negate ? "! " : "", matchItem.Source, matchItem.addr, matchItem.mac);

                    } // If the AddressFamily type for the criteria and the device being matched against are the same
                } // For each item in the adapter specific info
                // for now we aren't building any combination matches of address source types
                // if you get matches from multiple lists they become an OR not an AND
                // so, can't do reports on which address items were matched

                // Process matches to build the matchCount data we'll return to the NetworkEnv.CompareLocToEnv function
                if (matchFound.Count > 0)
                {
                    // A negated criterion whose addresses matched is dropped and not reported.
                    if (matchItem.negate == false)
                    {
                        // If we aren't negating this matchItem, build the item for the return data
                        NetworkEnvAddressMatch mc = null;
                        foreach (NetworkEnvAddressMatch search in matchFound)
                        {
                            if (null == mc)
                            {
                                // The reported object is a copy of the criterion; the first
                                // matching address is primary and the rest are secondary.
                                mc = new NetworkEnvAddressMatch(matchItem);
                                mc.PrimaryMatchingValue.Add(search);
                                matchCount.Add(mc);
                            }
                            else
                            {
                                mc.SecondaryMatchingValue.Add(search);
                            }
                        }
                    }
                } // Else, no items matched the criteria, see if we are negating this matchItem, if so, build the data for it
                else if (nonMatchFound.Count > 0 && matchItem.negate == true)
                {
                    // Build the item for the return data (Negated - since if we got here, we had a no matches to non negated matchitems)
                    NetworkEnvAddressMatch mc = null;
                    foreach (NetworkEnvAddressMatch search in nonMatchFound)
                    {
                        if (null == mc)
                        {
                            // Use the mathcItem as the primary match
                            mc = new NetworkEnvAddressMatch(matchItem);
                            mc.PrimaryMatchingValue.Add(search);
                            matchCount.Add(mc);
                        }
                        else
                        {
                            mc.SecondaryMatchingValue.Add(search);
                        }
                    }
                } // else, either no match or no negated match
            } // for each criteria item in the NE def
        }

        /// <summary>
        /// Runs one policy against one adapter and appends results to match in this order: client
        /// unicast filters, DNS suffix, gateway, DNS server, DHCP server, WINS, then reverse
        /// lookup. The policy applies only when its adapter type is all or equals aType. If the
        /// policy has DHCP criteria but the adapter's DHCP data is not ready, that check is skipped
        /// and the caller is told through bRefreshRequired and refreshReason. policy.dnsSuffix,
        /// dhcp and reverseLookup are read without null checks, so the policy must supply lists.
        /// </summary>
        public static void CompareLocToEnv(
            NetworkEnvironmentPolicy policy,
            adapterType aType,
            AdapterEnv adapter,
            ref bool bRefreshRequired,
            ref string refreshReason,
            NetworkEnvMatch match)
        {
            if (
                null == policy || // We don't have a valid policy
                (adapterType.all != policy.eAdapterType && // it does
                policy.eAdapterType != aType)) // it doesn't match
            {
                Service.Log.Write(LogSeverity.Info, LogCat.NetEnvMatch,
                    String.Format("CompareLocToEnv: policy is null: {0}, policy.AdapterType: {1}, adapter type: {2}", null == policy, policy?.eAdapterType, aType));
                return;
            }

            Service.Log.Write(LogSeverity.Debug, LogCat.NetEnvMatch,
                String.Format("CompareLocToEnv: {0} NetEnv '{1}/{2}' policy unicast filters: {3}", policy.eAdapterType, policy.name, policy.Id, policy.clientIPAddress?.Count.ToString() ?? "none"));

            // Client filters are handled here rather than through MatchEnv because they test
            // unicast addresses by PrefixOrigin, not AddressAndSource entries.
            if (policy.clientIPAddress != null && policy.clientIPAddress.Count > 0)
            {
                foreach (StringMustMatch client in policy.clientIPAddress)
                {
                    if (null != client.IpRange)
                    {
                        // Need static and not dhcp
                        // NicUnicastAddress type of unknown (don't care)
                        // dhcp with any Nicunicast type
                        // static and not dhcp
                        var filteredAddrMatch = new List<NICUnicastAddress>();
                        var filterUnknownAddrMatch = new List<NICUnicastAddress>();
                        // Only unicast addresses of this family are tested, so an IPv4 filter
                        // ignores the adapter's IPv6 addresses entirely.
                        var matchingAddressFamily = client.IpRange.LowAddress.AddressFamily;
                        Service.Log.Write(LogSeverity.Debug, LogCat.NetEnvMatch, 
                            string.Format("CompareLocToEnv: {0} NetEnv '{1}/{2}' filter: {3}->{4} ({5}) negate: {6}", policy.eAdapterType, policy.name, policy.Id, client.IpRange.Value, matchingAddressFamily, client.Source, client.negate));
                        foreach (NICUnicastAddress uni in
                            from uni in adapter.unicastIP where uni.Address.AddressFamily == matchingAddressFamily select uni)
                        {
                            var addrStr = uni.Address.ToString();
                            // DHCP means the prefix came from DHCP. Static means any other origin,
                            // including manual and router-advertised prefixes. Unknown accepts all
                            // of them.
                            if (((client.Source == AddressSource.Unknown) ||
                                 ((AddressSource.DHCP == client.Source) &&
                                  (uni.PrefixOrigin == PrefixOrigin.Dhcp)) ||
                                 ((AddressSource.Static == client.Source) &&
                                  (uni.PrefixOrigin != PrefixOrigin.Dhcp))) &&
                                client.IpRange.Contains(uni.Address))
                            {
                                Service.Log.Write(LogSeverity.Debug, LogCat.NetEnvMatch, 
                                    string.Format("CompareLocToEnv: {0} NetEnv '{1}/{2}' adapter addr matches: {3}->{4} ({5})", policy.eAdapterType, policy.name, policy.Id, addrStr, uni.Address.AddressFamily, uni.PrefixOrigin));
                                filteredAddrMatch.Add(uni);
                            }
                            else
                            {
                                Service.Log.Write(LogSeverity.Debug, LogCat.NetEnvMatch, 
                                    string.Format("CompareLocToEnv: {0} NetEnv '{1}/{2}' adapter addr doesn't match: {3}->{4} ({5})", policy.eAdapterType, policy.name, policy.Id, addrStr, uni.Address.AddressFamily, uni.PrefixOrigin));
                                filterUnknownAddrMatch.Add(uni);
                            }
                        }

                        // Same reporting rule as MatchEnv: a plain filter is reported when any
                        // address matched, and a negated one only when none matched but some
                        // same-family address exists.
                        if (filteredAddrMatch.Count > 0)
                        {
                            Service.Log.Write(LogSeverity.Debug, LogCat.NetEnvMatch,
                                    string.Format("CompareLocToEnv: adapter '{0}/{1}' matching unicast ip address count: {2} {3}, negate: {4}", adapter.AdapterId, adapter.AdapterDesc, filteredAddrMatch.Count, matchingAddressFamily, client.negate));
                            if (client.negate == false)
                            {
                                // Build the NetEnv matching criteria object to return to the caller
                                StringMustMatch map = null;
                                foreach (NICUnicastAddress uni in filteredAddrMatch)
                                {
                                    var temp = new StringMustMatch
                                    {
                                        Value = uni.Address.ToString(),
                                        AdapterId = adapter.AdapterId,
                                        Source = (uni.PrefixOrigin == PrefixOrigin.Dhcp) ? AddressSource.DHCP : AddressSource.Static,
                                        negate = client.negate,
                                    };
                                    if (null == map)
                                    {
                                        map = new StringMustMatch(client);
                                        map.PrimaryMatchingValue.Add(temp);
                                        match.clientAddressIsMatch.Add(map);
                                    }
                                    else
                                    {
                                        map.SecondaryMatchingValue.Add(temp);
                                    }
                                }
                            }
                        }
                        else if (filterUnknownAddrMatch.Count > 0)
                        {
                            Service.Log.Write(LogSeverity.Debug, LogCat.NetEnvMatch,
                                    string.Format("CompareLocToEnv: adapter '{0}/{1}' nonMatching unicast ip address count: {2} {3}, negate: {4}", adapter.AdapterId, adapter.AdapterDesc, filterUnknownAddrMatch.Count, matchingAddressFamily, client.negate));
                            if (client.negate == true)
                            {
                                // Build the NetEnv matching criteria object to return to the caller
                                StringMustMatch map = null;
                                foreach (NICUnicastAddress uni in filterUnknownAddrMatch)
                                {
                                    var temp = new StringMustMatch
                                    {
                                        Value = uni.Address.ToString(),
                                        AdapterId = adapter.AdapterId,
                                        Source = (uni.PrefixOrigin == PrefixOrigin.Dhcp) ? AddressSource.DHCP : AddressSource.Static,
                                        negate = client.negate,
                                    };
                                    if (null == map)
                                    {
                                        // Use the client criteria as the primary match
                                        map = new StringMustMatch(client);
                                        map.PrimaryMatchingValue.Add(temp);
                                        match.clientAddressIsMatch.Add(map);
                                    }
                                    else
                                    {
                                        map.SecondaryMatchingValue.Add(temp);
                                    }
                                }
                            }
                        }
                        else
                        {
                            Service.Log.Write(LogSeverity.Debug, LogCat.NetEnvMatch, 
                                string.Format("CompareLocToEnv: adapter '{0}/{1}' contains no unicast ip addresses matching {2}", adapter.AdapterId, adapter.AdapterDesc, matchingAddressFamily));
                        }
                    }
                    else
                    {
                        Service.Log.Write(LogSeverity.Info, LogCat.NetEnvMatch, 
                            string.Format("CompareLocToEnv: Client Address: {0}/{1}: {2}, invalid format", policy.name, policy.Id, client.Value));
                    }
                }
            }
            // DNSSuffixDHCP decides whether the adapter's suffix counts as DHCP or Static for
            // criteria restricted by source.
            if (policy.dnsSuffix.Count > 0)
            {
                MatchDNSName(policy.dnsSuffix, adapter.AdapterId, adapter.DNSSuffix, adapter.DNSSuffixDHCP, match.dnsSuffixIsMatch);
            }
            // These calls always run; MatchEnv returns early when either list is empty.
            MatchEnv(policy.name + "- (Gateway)", policy.gateway, adapter.AdapterId, adapter.gatewayIP, match.gatewayIsMatch);
            MatchEnv(policy.name + "- (DNS)", policy.dns, adapter.AdapterId, adapter.dnsIP, match.dnsIsMatch);
            // DHCP criteria are evaluated only for adapters whose client address came from DHCP;
            // for other adapters they are skipped without asking for a refresh.
            if (policy.dhcp.Count > 0 && adapter.ClientAddressDHCP)
            {
                if (adapter.DHCPReady)
                {
                    MatchEnv(policy.name + "- (DHCP)", policy.dhcp, adapter.AdapterId, adapter.dhcpIP, match.dhcpIsMatch);
                }
                else
                {
                    // Appends the reason only once. An empty reason becomes "DHCP Not Ready", and
                    // "Link" becomes "Link DHCP Not Ready"; the Contains check stops the text from
                    // repeating when the same string is passed again.
                    if (!refreshReason.Contains("DHCP Not Ready"))
                    {
                        refreshReason = $"{refreshReason} DHCP Not Ready".Trim();
                    }
                    Service.Log.Write(LogSeverity.Debug, LogCat.NetEnvMatch, "CompareLocToEnv: {0} NetEnv '{1}/{2}' adapter dhcp not ready", policy.eAdapterType, policy.name, policy.Id);
                    bRefreshRequired = true;
                }
            }
            MatchEnv(policy.name + "- (Wins)", policy.wins, adapter.AdapterId, adapter.winsIP, match.winsIsMatch);
            // Reverse lookups use the adapter's ClientAddressDHCP flag as the source for every
            // address.
            if (policy.reverseLookup.Count > 0)
            {
                MatchReverseDNSLookup(policy.reverseLookup, adapter.AdapterId, adapter.unicastIP, adapter.ClientAddressDHCP, match.reverseLookupMatch);
            }
        }

        /// <summary>
        /// Resolves each configured domain name and decides whether the answers fall within the
        /// rule's allowed addresses. For each satisfied rule it adds one StringMustMatch to
        /// locationMatch.domainResolutionMatch. A plain rule is satisfied when at least one answer
        /// is approved; a negated rule only when no answer is approved and something was denied.
        /// The reported criterion carries the domain name, weight and MustMatch, with the first
        /// approved or denied item as primary. No adapter data is used.
        /// </summary>
        public static void CompareLocationDomainResolution(NetworkEnvironmentPolicy nePolicy, NetworkEnvMatch locationMatch)
        {
            if (!nePolicy.domainResolutions.IsNullOrEmpty())
            {
                foreach (DomainResolution dr in nePolicy.domainResolutions)
                {
                    var approvedList = new List<string>();
                    var deniedList = new List<string>();
                    AddressCacheInfo resolved;
                    // A failed resolution continues with an empty answer list. For a rule with
                    // specific addresses it records "<domain> unreachable" as a denial, so a
                    // negated rule can still be satisfied.
                    if (HR.FAILED(DNS.ResolveIPAddresses(dr.DomainName, out resolved)))
                    {
                        resolved = new AddressCacheInfo();
                        if (! dr.IsAnyIpAddress)
                        {
                            deniedList.Add($"{dr.DomainName} unreachable");
                        }
                    }
                    // With IsAnyIpAddress, any answer at all counts; the result is recorded as the
                    // IPv6 any address "::" instead of the actual answers.
                    if (dr.IsAnyIpAddress)
                    {
                        if (resolved.Value.Count > 0)
                        {
                            approvedList.Add(IPAddress.IPv6Any.ToString());
                        }
                        else
                        {
                            deniedList.Add(IPAddress.IPv6Any.ToString());
                        }
                    }
                    else
                    {
                        foreach (String ip in resolved.Value)
                        {
                            // Each answer is wrapped as a range and approved when the lambda finds
                            // a configured range that contains it; every other answer is denied.
                            var addr = new IPV6Range(ip);
                            if (dr.IpAddresses.Contains(addr, (target, a) => target.Contains(a.LowArray)))
                            {
                                approvedList.Add(ip);
                            }
                            else
                            {
                                deniedList.Add(ip);
                            }
                        }
                    }
                    {
                        List<string> matchList = null;
                        if (approvedList.Count > 0)
                        {
                            if (! dr.Negate)
                            {
                                matchList = approvedList;
                            }
                        }
                        else if (deniedList.Count > 0 && dr.Negate && dr.Negate)
                        {
                            matchList = deniedList;
                        }
                        if (! matchList.IsNullOrEmpty())
                        {
                            var matchCriteria = new StringMustMatch
                            {
                                dnsIsSource = true,
                                MustMatch = dr.MustMatch,
                                negate = dr.Negate,
                                Value = dr.DomainName,
                                weight = dr.Weight,
                            };
                            foreach (var item in matchList)
                            {
                                var matchName = new StringMustMatch
                                {
                                    dnsIsSource = true,
                                    Value = item,
                                    negate = dr.Negate,
                                };
                                // The criterion joins the result list when its first value
                                // arrives, so it is never added empty.
                                if (matchCriteria.PrimaryMatchingValue.Count == 0)
                                {
                                    matchCriteria.PrimaryMatchingValue.Add(matchName);
                                    locationMatch.domainResolutionMatch.Add(matchCriteria);
                                }
                                else
                                {
                                    matchCriteria.SecondaryMatchingValue.Add(matchName);
                                }
                            }
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Maps the interface type to wired, wireless, modem, none or unknown, and may refine wired
        /// and unknown through the driver's physical medium; that result is reported as aTypeOrig.
        /// It then applies overrides from Service.Settings.NetworkAdapterDefinitions. Every
        /// definition is checked in order with no early exit, so when several match, the last
        /// matching definition's AdapterType wins.
        /// </summary>
        public static adapterType GetAdapterType(I_NIC nic, out adapterType aTypeOrig)
        {
            adapterType aType = adapterType.all;

            switch (nic.NetworkInterfaceType)
            {
                case NetworkInterfaceType.Ethernet:
                case NetworkInterfaceType.TokenRing:
                case NetworkInterfaceType.Fddi:
                case NetworkInterfaceType.BasicIsdn:
                case NetworkInterfaceType.PrimaryIsdn:
                case NetworkInterfaceType.Ethernet3Megabit:
                case NetworkInterfaceType.Atm:
                case NetworkInterfaceType.FastEthernetT:
                case NetworkInterfaceType.Isdn:
                case NetworkInterfaceType.FastEthernetFx:
                case NetworkInterfaceType.AsymmetricDsl:
                case NetworkInterfaceType.RateAdaptDsl:
                case NetworkInterfaceType.SymmetricDsl:
                case NetworkInterfaceType.VeryHighSpeedDsl:
                case NetworkInterfaceType.IPOverAtm:
                case NetworkInterfaceType.GigabitEthernet:
                case NetworkInterfaceType.MultiRateSymmetricDsl:
                case NetworkInterfaceType.HighPerformanceSerialBus:
                    aType = adapterType.wired;
                    break;

                case NetworkInterfaceType.Wireless80211:
                    aType = adapterType.wireless;
                    break;

                case NetworkInterfaceType.Ppp:
                case NetworkInterfaceType.Slip:
                case NetworkInterfaceType.GenericModem:
                    aType = adapterType.modem;
                    break;

                // Loopback and tunnel map to none, so GetAdapterEnv makes no driver queries for
                // them.
                case NetworkInterfaceType.Loopback:
                case NetworkInterfaceType.Tunnel:
                    aType = adapterType.none;
                    break;

                case NetworkInterfaceType.Unknown:
                    aType = adapterType.unknown;
                    break;

                default:
                    aType = adapterType.unknown;
                    break;
            }

            // Only wired and unknown types are refined, and NDISPhysicalMedium can only turn a
            // type into wireless; for example, a wireless WAN medium reported as Ethernet becomes
            // wireless.
            if (aType == adapterType.wired || aType == adapterType.unknown) // wired network type
            {
                // Only set this to true true at the moment, until testing is complete
                if (g_bAskPhyiscalMedium) aType = NDISPhysicalMedium(nic.Id, aType);
            }

            // Captured before the settings loop, so aTypeOrig never reflects a definition
            // override.
            aTypeOrig = aType;

            bool madeMatch = false;
            string mac = string.Empty;
            int macCheck = -1;
            List<NetworkAdapterDefinitionSettingsNIC> nadSettingsNicArray = Service.Settings.NetworkAdapterDefinitions;
            if (!nadSettingsNicArray.IsNullOrEmpty())
            {
                foreach (NetworkAdapterDefinitionSettingsNIC definition in nadSettingsNicArray)
                {
                    // madeMatch only records whether the definition supplies both a MAC string and
                    // a friendly name. It chooses the branch below; it is not a match result.
                    if (!string.IsNullOrEmpty(definition.MACStr) && !string.IsNullOrEmpty(definition.FriendlyName)) { madeMatch = true; }
                    else { madeMatch = false; }
                    // PhysicalAddress.ToString gives bare hex digits, for example "001122334455",
                    // and an empty string for an empty address.
                    mac = nic.GetCurrentPhysicalAddress().ToString();
                    string dmac = definition.MAC.ToString();
                    string dcmac = definition.GetCurrentPhysicalAddress().ToString();
                    // A macCheck of 0 is taken below to mean the two addresses compare equal.
                    if (!string.IsNullOrEmpty(mac) && !string.IsNullOrEmpty(dmac)) { macCheck = Helper.PhysicalAddressCompare(nic.GetCurrentPhysicalAddress(), definition.MAC); }
                    int nameCheck = nic.Description.IndexOf(definition.FriendlyName, StringComparison.InvariantCultureIgnoreCase);
                    int targetCheck = string.Compare(nic.Description, definition.FriendlyName, true);

                    // Longer hardware addresses are cut to their first 12 hex digits before the
                    // text comparison with dcmac; for example, "0011223344556677" becomes
                    // "001122334455".
                    if (mac.Length >= 12) { mac = mac.Substring(0, 12); }
                    bool bCheckFinalDefinitions = false;
                    // The MAC branches run only when both the adapter and the definition yield
                    // non-empty MAC text; otherwise only the friendly-name test further down can
                    // apply.
                    if(!string.IsNullOrEmpty(dcmac) && !string.IsNullOrEmpty(mac) && !string.IsNullOrEmpty(dmac)) { bCheckFinalDefinitions = true; }

                    if (bCheckFinalDefinitions)
                    {
                        if (madeMatch)
                        {
                            // When the definition has both a MAC and a name, both must agree. The
                            // MAC must match by comparer or by text, and the name must be a
                            // case-insensitive substring of the adapter description or an exact
                            // match.
                            if ((macCheck == 0 || 0 == (string.Compare(mac, dcmac, true)))
                                &&
                                (nic.Description.IndexOf(definition.FriendlyName, StringComparison.InvariantCultureIgnoreCase) >= 0
                                || 0 == (string.Compare(nic.Description, definition.FriendlyName, StringComparison.InvariantCultureIgnoreCase)))
                                )
                            {
                                Service.Log.Write(LogSeverity.Debug, LogCat.ADPTINFO, 
                                    "GetAdapterType(): Network Adapter Definition Settings - MAC and Friendly name matched for adapter: {0} so overriding adapter type: {1}, with {2}.", nic.Description, aType, definition.AdapterType);
                                aType = definition.AdapterType;
                            }
                        }
                        else
                        {
                            // we don't have a Friendlyname or couldn't match it to a nic adapter; but we do have a mac address and its matched successfully
                            if ((!string.IsNullOrEmpty(dcmac) && !string.IsNullOrEmpty(definition.MAC.ToString()) && 0 == macCheck)
                                || (0 == (string.Compare(mac, dcmac, true))))
                            {
                                Service.Log.Write(LogSeverity.Debug, LogCat.ADPTINFO, 
                                    "GetAdapterType(): Network Adapter Definition Settings - MAC matched for adapter: {0} so overriding adapter type: {1}, with {2}.", nic.Description, aType, definition.AdapterType);
                                aType = definition.AdapterType;
                            }
                            // or we don't have a mac address to check against or couldn't match it to an nic adapter; but we do have a friendlyname and its matched successfully
                            else if (!string.IsNullOrEmpty(definition.FriendlyName) && nic.Description.IndexOf(definition.FriendlyName, StringComparison.InvariantCultureIgnoreCase) >= 0
                                || (0 == (string.Compare(nic.Description, definition.FriendlyName, StringComparison.InvariantCultureIgnoreCase))))
                            {
                                Service.Log.Write(LogSeverity.Debug, LogCat.ADPTINFO, 
                                    "GetAdapterType(): Network Adapter Definition Settings - FriendlyName of adapter: {0} matched so overriding adapter type: {1}, with {2}.", nic.Description, aType, definition.AdapterType);
                                aType = definition.AdapterType;
                            }
                        }
                    }
                    else if (!string.IsNullOrEmpty(definition.FriendlyName) && nic.Description.IndexOf(definition.FriendlyName, StringComparison.InvariantCultureIgnoreCase) >= 0
                        || (0 == (string.Compare(nic.Description, definition.FriendlyName, StringComparison.InvariantCultureIgnoreCase))))
                    {
                        // Without usable MAC text on both sides, a definition whose friendly name
                        // appears anywhere in the adapter description overrides the type. For
                        // example, a friendly name "USB" overrides every adapter whose description
                        // contains "usb" in any case.
                        Service.Log.Write(LogSeverity.Debug, LogCat.ADPTINFO,
                            "GetAdapterType(): Network Adapter Definition Settings - FriendlyName of adapter: {0} matched so overriding adapter type: {1}, with {2}.", nic.Description, aType, definition.AdapterType);
                        aType = definition.AdapterType;
                        
                    }
                }
            }

            return (aType);
        }

        /// <summary>
        /// Tries a namespace-aware search first; if that fails, it disposes the first reader and
        /// searches again ignoring namespaces. The caller owns the returned reader, must dispose
        /// it, and should check result before reading from it.
        /// </summary>
        private static XmlReader LocalFindElement(string xml, string elemName, out bool result)
        {
            XmlReader innerReader = XmlHelper.FindElementWithNS(xml, elemName, out result);
            if (!result)
            {
                // If we didn't find the element as is, try without namespace
                innerReader.Dispose();
                innerReader = XmlHelper.FindElement(xml, elemName, out result);
            }
            return (innerReader);
        }

        #region ReadNetworkAdapterDefinitionSettingsXml
        /// <summary>
        /// Reads Adapter elements from the reader positioned at TCNetworkAdapterDefinitionArray and
        /// returns one definition per element, in document order. A null or empty string, or a
        /// missing array element, yields an empty list. Desc becomes FriendlyName, which
        /// GetAdapterType matches against adapter descriptions.
        /// </summary>
        public static List<NetworkAdapterDefinitionSettingsNIC> ReadNetworkAdapterDefinitionSettingsXml(string sourceXml)
        {
            List<NetworkAdapterDefinitionSettingsNIC> returnList = new List<NetworkAdapterDefinitionSettingsNIC>();
            NetworkAdapterDefinitionSettingsNIC tempItem = null;
            string defMacAddyStr = string.Empty;
            string defFriendlyName = string.Empty;
            string defEnabledBy = string.Empty;
            string defHardWareType = string.Empty;
            Service.Log.Write(LogSeverity.Info, LogCat.ADPTINFO, "ReadNetworkAdapterDefinitionSettingsXml() called, so parsing for values.");
            if (!string.IsNullOrEmpty(sourceXml))
            {
                bool found;
                // The using block disposes the reader even when the element was not found.
                using (XmlReader innerReader = LocalFindElement(sourceXml, "TCNetworkAdapterDefinitionArray", out found))
                {
                    if (found)
                    {
                        while (innerReader.Read())  // While the reader still has something to read
                        {
                            // if the node we're on is an element, and if that element == Adapter
                            if (innerReader.NodeType == XmlNodeType.Element && innerReader.Name == "Adapter")
                            {
                                Service.Log.Write(LogSeverity.Info, LogCat.ADPTINFO, "Adapter found, so parsing for values.");
                                tempItem = new NetworkAdapterDefinitionSettingsNIC();
                                tempItem.Name = XmlHelper.ReadAttributeAsString(innerReader, "Name", "");
                                tempItem.MACStr = XmlHelper.ReadAttributeAsString(innerReader, "MAC", "");
                                // MAC holds the parsed address and MACStr the text as written;
                                // GetAdapterType uses both.
                                tempItem.MAC = Helper.ConvertMacAddress(tempItem.MACStr);
                                if (!string.IsNullOrEmpty(tempItem.MACStr)) { tempItem.GetCurrentPhysicalAddress(); }
                                tempItem.FriendlyName = XmlHelper.ReadAttributeAsString(innerReader, "Desc", "");
                                defHardWareType = XmlHelper.ReadAttributeAsString(innerReader, "HardwareType", "");
                                // The match is case-sensitive; any other value, including an empty
                                // one, falls back to wired.
                                switch (defHardWareType)
                                {
                                    case "Wired":
                                        tempItem.AdapterType = adapterType.wired;
                                        break;
                                    case "Wireless":
                                        tempItem.AdapterType = adapterType.wireless;
                                        break;
                                    case "Modem":
                                        tempItem.AdapterType = adapterType.modem;
                                        break;
                                    case "Dialup":
                                        tempItem.AdapterType = adapterType.modem;
                                        break;
                                    case "Virtual":
                                        tempItem.AdapterType = adapterType.virtualAdapter;
                                        break;
                                    default:
                                        tempItem.AdapterType = adapterType.wired;
                                        break;
                                }
                                // An Adapter element without attributes is still added, with an
                                // empty name and MAC and the wired type.
                                returnList.Add(tempItem);
                                Service.Log.Write(LogSeverity.Info, LogCat.ADPTINFO, "ReadNetworkAdapterDefinitionSettingsXml() adding adapter with FriendlyName: {0}, MAC: {1}, and AdapterType: {2}.",
                                    tempItem.FriendlyName, tempItem.MAC, tempItem.AdapterType);
                            } // If we found an <Adapter <> element
                        } // While we are reading in the xml
                    } // If we found the array element
                } // dispose of the reader
            } // If the xml strings passed in isn't empty
            // return the built list to the caller
            return returnList;
        } // ReadNetworkAdapterDefinitionSettingsXml
        #endregion

        /// <summary>
        /// Writes one Adapter element per definition under a new TCNetworkAdapterDefinitionArray
        /// element, using the attribute names the reader looks for; HardwareType holds the
        /// type name the reader recognises. For an empty list nothing is written, not even the array element.
        /// </summary>
        public static void AddXml(List<NetworkAdapterDefinitionSettingsNIC> nicDefinitions, XmlNode parentNode)
        {
            if (!nicDefinitions.IsNullOrEmpty())
            {
                // Set root node
                XmlNode rootNode = XmlHelper.AddElement("TCNetworkAdapterDefinitionArray", null, parentNode);

                foreach (NetworkAdapterDefinitionSettingsNIC adapter in nicDefinitions)
                {
                    XmlNode newNode = XmlHelper.AddElement("Adapter", null, rootNode);
                    XmlHelper.AddAttribute("Name", adapter.Name, newNode);
                    XmlHelper.AddAttribute("Desc", adapter.FriendlyName, newNode);
                    XmlHelper.AddAttribute("MAC", adapter.MACStr, newNode);
                    XmlHelper.AddAttribute("HardwareType", HardwareTypeName(adapter.AdapterType), newNode);
                }
            }
        }

        private static string HardwareTypeName(adapterType type)
        {
            switch (type)
            {
                case adapterType.wired: return "Wired";
                case adapterType.wireless: return "Wireless";
                case adapterType.modem: return "Modem";
                case adapterType.virtualAdapter: return "Virtual";
                default: return type.ToString();
            }
        }

        /// <summary>
        /// Asks the driver helper for the adapter's physical medium. Wireless WAN, WiMax, UWB,
        /// wireless LAN, 802.11, Bluetooth and IrDA media return wireless; every other medium, and
        /// any failed query, returns defaultType unchanged.
        /// </summary>
        static adapterType NDISPhysicalMedium(string adapterId, adapterType defaultType)
        {
            string nicName = Driver.IDToDeviceName(adapterId);
            using (var _helper = AdapterInfo.GetInterface("Network Environment"))
            {
                FirewallIO.CONST.NDIS_PHYSICAL_MEDIUM medium;
                int retVal = _helper.PhysicalMedium(nicName, out medium);
                if (0 == retVal)
                {
                    switch (medium)
                    {
                        case FirewallIO.CONST.NDIS_PHYSICAL_MEDIUM.Unspecified:
                        case FirewallIO.CONST.NDIS_PHYSICAL_MEDIUM.WiredWAN:
                        case FirewallIO.CONST.NDIS_PHYSICAL_MEDIUM.WiredCoWan:
                        case FirewallIO.CONST.NDIS_PHYSICAL_MEDIUM.Other:
                        case FirewallIO.CONST.NDIS_PHYSICAL_MEDIUM.Max:
                            break;

                        case FirewallIO.CONST.NDIS_PHYSICAL_MEDIUM.WirelessWan:
                        case FirewallIO.CONST.NDIS_PHYSICAL_MEDIUM.WiMax:
                        case FirewallIO.CONST.NDIS_PHYSICAL_MEDIUM.UWB:
                            defaultType = adapterType.wireless;
                            break;

                        case FirewallIO.CONST.NDIS_PHYSICAL_MEDIUM.WirelessLan:
                        case FirewallIO.CONST.NDIS_PHYSICAL_MEDIUM.Native802_11:
                        case FirewallIO.CONST.NDIS_PHYSICAL_MEDIUM.Bluetooth:
                        case FirewallIO.CONST.NDIS_PHYSICAL_MEDIUM.Irda:
                            defaultType = adapterType.wireless;
                            break;
                    }
                }
            }
            return defaultType;
        }

        /// <summary>
        /// Loads adapter definitions from an XML file as I_NIC objects, each starting with empty
        /// address lists that are then filled from its UnicastAddresses, Gateways, DNS, DHCP and
        /// Wins child elements. Any exception while reading is logged, and the adapters parsed so
        /// far are returned, so a bad file yields a partial or empty list instead of an exception.
        /// </summary>
        internal static List<I_NIC> ParseNICDefinitions(string filename)
        {
            var result = new List<I_NIC>();
            try
            {
                bool found;
                using (XmlReader innerReader = XmlHelper.FindElement(Helper.ReadStringFromFile(filename), "Adapters", out found))
                {
                    if (found)
                    {
                        while (innerReader.Read())
                        {
                            if (innerReader.NodeType == XmlNodeType.Element && innerReader.Name == "Adapter")
                            {
                                // Every parsed adapter is typed as a virtual adapter. IPv4IfIndex
                                // and IPv6IfIndex are not read from the file and stay 0.
                                var NetAdapter = new NetworkAdapterDefinitionSettingsNIC
                                {
                                    AdapterType = adapterType.virtualAdapter,
                                    Id = XmlHelper.ReadAttributeAsString(innerReader, "ID", null),
                                    Name = XmlHelper.ReadAttributeAsString(innerReader, "Name", null),
                                    Description = XmlHelper.ReadAttributeAsString(innerReader, "Description", null),
                                    AddressLifetime = XmlHelper.ReadAttributeAsLong(innerReader, "AddressLifetime", -1),
                                    AlwaysConnected = XmlHelper.ReadAttributeAsBool(innerReader, "AlwaysConnected", true),
                                    MACStr = XmlHelper.ReadAttributeAsString(innerReader, "MAC", null),
                                    NetworkInterfaceType = XmlHelper.ReadAttribute(innerReader, "NetworkInterfaceType", NetworkInterfaceType.Ethernet),
                                    OperationalStatus = XmlHelper.ReadAttribute(innerReader, "OperationalStatus", OperationalStatus.Up),
                                    Speed = XmlHelper.ReadAttributeAsLong(innerReader, "Speed", -1),
                                    DnsSuffix = XmlHelper.ReadAttributeAsString(innerReader, "DnsSuffix", null),
                                    UnicastAddresses = new List<NICUnicastAddress>(),
                                    Gateways = new List<IPAddress>(),
                                    DNS = new List<IPAddress>(),
                                    DHCP = new List<IPAddress>(),
                                    Wins = new List<IPAddress>(),
                                };
                                NetAdapter.MAC = Helper.ConvertMacAddress(NetAdapter.MACStr);

                                // ReadSubtree confines reading to this Adapter element. Its first
                                // Read lands on the Adapter element itself, so the loop sees only
                                // its descendants.
                                using (XmlReader innerReader2 = innerReader.ReadSubtree())
                                {
                                    innerReader2.Read();
                                    while (innerReader2.Read())
                                    {
                                        if (innerReader2.NodeType == XmlNodeType.Element)
                                        {
                                            var name = innerReader2.Name;
                                            // A second subtree for each child element keeps each
                                            // list parser inside its own element. Its first Read
                                            // lands on the container, so ParseAddresses starts at
                                            // the children; unrecognised element names are
                                            // skipped.
                                            using (XmlReader innerReader3 = innerReader2.ReadSubtree())
                                            {
                                                innerReader3.Read();

                                                switch (name)
                                                {
                                                    case "UnicastAddresses":
                                                        ParseAddresses(innerReader3, NetAdapter.UnicastAddresses);
                                                        break;
                                                    case "Gateways":
                                                        ParseAddresses(innerReader3, NetAdapter.Gateways);
                                                        break;
                                                    case "DNS":
                                                        ParseAddresses(innerReader3, NetAdapter.DNS);
                                                        break;
                                                    case "DHCP":
                                                        ParseAddresses(innerReader3, NetAdapter.DHCP);
                                                        break;
                                                    case "Wins":
                                                        ParseAddresses(innerReader3, NetAdapter.Wins);
                                                        break;
                                                }
                                            }
                                        }
                                    }
                                }
                                result.Add(NetAdapter);
                            }
                        }
                    }
                }
            }
            catch (Exception x)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.ADPTINFO, x,
                    $"Exception parsing '{filename}'");
            }
            return result;
        }

        /// <summary>
        /// Reads every Address element in the subtree into a NICUnicastAddress through that
        /// object's ReadXmlData.
        /// </summary>
        private static void ParseAddresses(XmlReader innerReader2, List<NICUnicastAddress> addresses)
        {
            while (innerReader2.Read())
            {
                if (innerReader2.NodeType == XmlNodeType.Element && innerReader2.Name == "Address")
                {
                    var item = new NICUnicastAddress();
                    item.ReadXmlData(innerReader2);
                    addresses.Add(item);
                }
            }
        }
        private static void ParseAddresses(XmlReader innerReader2, List<IPAddress> addresses)
        {
            while (innerReader2.Read())
            {
                if (innerReader2.NodeType == XmlNodeType.Element && innerReader2.Name == "Address")
                {
                    IPAddress item;
                    if (IPAddress.TryParse(XmlHelper.ReadAttribute(innerReader2, "Value", ""), out item))
                    {
                        addresses.Add(item);
                    }
                }
            }
        }

        /// <summary>
        /// A plain data object used in two roles: a settings entry that GetAdapterType matches
        /// through FriendlyName, MAC, MACStr and AdapterType, and an I_NIC that ParseNICDefinitions
        /// builds from a file.
        /// </summary>
        public class NetworkAdapterDefinitionSettingsNIC : I_NIC
        {
            /// <summary>
            /// This property is the type of adapter <see cref="GetAdapterType"/>. It used as a way to store and use the adapter 
            /// type in the XmlHelper/Serializer.
            /// </summary>
            public adapterType AdapterType = adapterType.none;
            /// <summary>
            /// This property is the user defined name of the adapter. It is used to give the adapter a "custom" or "user friendly" name.
            /// </summary>
            public string Name { get; set; }
            public string Id { get; set; }

            /// <summary>
            /// This property is the adapter description that maybe passed in from the adapter settings file.
            /// </summary>
            public string Description { get; set; }
            /// <summary>
            /// This property is the string format of the MAC address, it is used to serialize via the XmlHelper.
            /// It is just the string value of the MAC <see cref="MAC"/> address.
            /// </summary>
            public string MACStr { get; set; }
            /// <summary>
            /// The parsed form of MACStr; the two are assigned separately.
            /// </summary>
            public PhysicalAddress MAC { get; set; }
            
            /// <summary>
            /// This property is the desired Adapter Friendly Name, it is used as a way to match the adapter
            /// within <see cref="GetAdapterType"/> so that the correct adapter type <see cref="AdapterType"/> can be used.
            /// </summary>
            public string FriendlyName { get; set; }

            public NetworkInterfaceType NetworkInterfaceType { get; set; }

            public OperationalStatus OperationalStatus { get; set; }

            public long Speed { get; set; }

            public bool AlwaysConnected { get; set; }


            public List<IPAddress> Gateways { get; set; }
            public List<IPAddress> DNS { get; set; }
            public string DnsSuffix { get; set; }
            public List<IPAddress> DHCP { get; set; }
            public List<IPAddress> Wins { get; set; }
            public List<NICUnicastAddress> UnicastAddresses { get; set; }

            /// <summary>
            /// GetAdapterEnv passes this to GetMacFromIP as the cache lifetime for resolved server
            /// MACs; ParseNICDefinitions defaults it to -1.
            /// </summary>
            public long AddressLifetime { get; set; }

            /// <summary>
            /// Used as the interface index of the neighbor-table row in GetMacFromIP.
            /// </summary>
            public int IPv4IfIndex { get; set; }
            public int IPv6IfIndex { get; set; }

            /// <summary>
            /// Returns a MAC address in dashed format for this adapter
            /// </summary>
            /// <returns></returns>
            public PhysicalAddress GetCurrentPhysicalAddress()
            {
                // Reparses MACStr on every call and does not read the MAC property.
                return Helper.ConvertMacAddress(MACStr);
            }
        }
    }
}
