/*
 * Holds one firewall policy: a default behaviour, port rules, address ACLs, frame-type settings
 * and the ids of the policies merged into it. Policies come from Firewall XML through ReadXML and
 * LoadXmlList, or from a policy document through LoadFromPolicy110, and AddXml writes them back
 * out. Inherit folds two policies into a clone of the winning one, using the port, ACL and setting
 * merge helpers, and FinalizeInheritance then turns any leftover inherit values into literal ones.
 * Before the policy reaches the driver, ExpandMacros turns settings and macro ACLs into concrete
 * ACLs and ExpandNames resolves host names through the address cache. StateValue, PortControlled
 * and ControlFlags then derive the filter state, the port-control decision and the frame-type
 * bits.
 */
using System;
using System.Xml;
using System.Text;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using DALTALIX;
using DALTALIX.Log;
using DALTALIX.Set;
using DALTALIX.Solid;
using DALTALIX.Network;
using DALTALIX.DriverIO.Firewall;

namespace DALTALIX.Op.Firewall
{
    /// <summary>
    /// One firewall policy. The port list, ACL list and settings list are private and are replaced
    /// wholesale by the expand and inherit methods, so a list reference taken from GetPorts, Acls
    /// or SettingsList can become stale after those calls.
    /// </summary>
    public class FirewallDef : ICloneable
    {
        /// <summary>
        /// Attribute name that LoadFromPolicy110 reads to build the PreferredServer setting. It is
        /// a writable static field rather than a const.
        /// </summary>
        public static string XML_PREFERRED_SERVERS_ACL = "PreferredServersACL";

        /// <summary>
        /// Firewall list XML in the same shape that LoadXmlList parses. It has four entries: an
        /// open one; a stateful one whose SettingsList allows eight frame types; a closed one whose
        /// TCP and UDP ports 67 through 68 are open; and a closed one with no children. None of
        /// them has a Name attribute, so ReadXML takes each display name from ResourceMgmt using
        /// ResourceID.
        /// </summary>
        public const string WellKnownFirewalls =
                "<FirewallList>" +
                "\t<Firewall ID=\"877F6F2F849E4782B0E4A7C3473F2383\" ResourceID=\"All_Open_Firewall_Name\" State=\"Open\"/>" +
                "\t<Firewall ID=\"53A1EB7FF6614046B9B7DB3301CAD0D7\" ResourceID=\"Stateful_Firewall_Name\" State=\"Stateful\">" +
                "       <SettingsList>" +
                "              <Setting Name=\"ARP\" Access=\"Allow\" />" +
                "             <Setting Name=\"ICMP\" Access=\"Allow\" />" +
                "             <Setting Name=\"EthernetMulticast\" Access=\"Allow\" />" +
                "             <Setting Name=\"IpMulticast\" Access=\"Allow\" />" +
                "             <Setting Name=\"IpSubnetBroadcast\" Access=\"Allow\" />" +
                "             <Setting Name=\"802.1x\" Access=\"Allow\" />" +
                "              <Setting Name=\"SNAP\" Access=\"Allow\" />" +
                "             <Setting Name=\"LLC\" Access=\"Allow\" />" +
                "       </SettingsList> " +
                "\t</Firewall>" +
                "\t<Firewall ID=\"6693FA6F0FF647a085375019367FF34A\" ResourceID=\"Closed_Firewall_Name\" State=\"Closed\">" +
                "\t\t<PortList> " +
                "\t\t\t<Port State=\"Open\" PortType=\"TCP\" Port=\"67\" PortEnd=\"68\" />" +
                "\t\t\t<Port State=\"Open\" PortType=\"UDP\" Port=\"67\" PortEnd=\"68\" />" +
                "\t\t</PortList>" +
                "\t</Firewall>" +
               "\t<Firewall ID=\"9590CD834B454d3bA499B575B03AC193\" ResourceID=\"Disabled_Firewall_Name\" State=\"Closed\">" +
               "\t</Firewall>" +
                "</FirewallList>";

        // Macro values returned by Macro.Find
        private const uint MacroGateway = 1;
        private const uint MacroWins = 2;
        private const uint MacroDns = 3;
        private const uint MacroDhcp = 4;
        /// <summary>
        /// Values 5 and 6 both expand into one ACL per preferred-server name and address. Only
        /// value 6 also attaches each server's port list, because ExpandMacroAcl passes
        /// includePorts as true just for it.
        /// </summary>
        private const uint MacroPreferredServer = 5;
        private const uint MacroPreferredServerAllPorts = 6;

        /// <summary>
        /// Restores every field except Id to its default. The constructor relies on this, so a new
        /// field that needs a default belongs here. Behavior starts as inherit, which lets a merge
        /// defer to the other policy until FinalizeInheritance settles it.
        /// </summary>
        public void Reset()
        {
            this.Name = String.Empty;
            this.AdapterId = String.Empty;
            this.Behavior = FWBehavior.inherit;
            this.Order = 0;
            m_portList = new FWPortList(true); // By default, Ethernet types are included
            m_aclList = new FWAclList();
            m_settingList = new List<FWSetting>();
            m_mergeList = new List<string>();
            this.RuleId = String.Empty;
            this.RuleName = String.Empty;
            this.RuleOrder = 0;
            this.ConflictResolution = PolicyConflictResolution.any;
            this.PolicyType = PolicyType.zone;
            this.WindowsSecurityCenterRegistration = TriStateBool.inherit;
        }

        /// <summary>
        /// Port rules for this policy. They are cloned on copy and rebuilt by InheritPortList.
        /// </summary>
        private FWPortList m_portList;
        /// <summary>
        /// Address ACLs. ExpandMacros, ExpandNames and InheritAclList each swap in a new list
        /// rather than editing this one.
        /// </summary>
        private FWAclList m_aclList;
        /// <summary>
        /// Frame-type and service settings. AddSetting keeps at most one entry per NameValue, but
        /// ReadXML and the copy constructor fill the list directly.
        /// </summary>
        private List<FWSetting> m_settingList;
        /// <summary>
        /// Ids of the policies folded into this one. Inherit carries them forward from both inputs.
        /// </summary>
        private List<string> m_mergeList = new List<string>();

        /// <summary>
        /// Starts with an empty Id; SetupMinFW assigns a new GUID.
        /// </summary>
        public FirewallDef()
        {
            this.Id = String.Empty;
            this.Reset();
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        private FirewallDef(FirewallDef source)
        {
            // Each list gets its own container, so adding to or removing from the clone leaves the
            // source untouched. The settings list is built with the List copy constructor, which
            // copies references, so the FWSetting objects themselves are shared with the source
            // and must not be modified in place.
            m_aclList = new FWAclList(source.m_aclList);
            m_settingList = new List<FWSetting>(source.m_settingList);
            this.Name = source.Name;
            this.Id = source.Id;
            this.AdapterId = source.AdapterId;
            this.Behavior = source.Behavior;
            this.Order = source.Order;
            m_portList = (FWPortList)source.m_portList.Clone();
            m_mergeList = new List<string>(source.m_mergeList);
            this.RuleOrder = source.RuleOrder;
            this.RuleId = source.RuleId;
            this.RuleName = source.RuleName;
            this.ConflictResolution = source.ConflictResolution;
            this.PolicyType = source.PolicyType;
            this.WindowsSecurityCenterRegistration = source.WindowsSecurityCenterRegistration;
        }

        public string Name
        {
            get;
            set;
        }

        public string Id
        {
            get;
            set;
        }

        public string AdapterId
        {
            get;
            set;
        }

        /// <summary>
        /// Default state for traffic that no port rule matches. It is inherit during a merge until
        /// FinalizeInheritance resolves it.
        /// </summary>
        public FWBehavior Behavior
        {
            get;
            set;
        }

        /// <summary>
        /// Precedence between two policies. When no device/zone conflict rule decides, the policy
        /// with the higher Order wins in EnsureOrderOrSwapIfConflict.
        /// </summary>
        public int Order
        {
            get;
            set;
        }

        public int RuleOrder
        {
            get;
            set;
        }

        public string RuleId
        {
            get;
            set;
        }

        public string RuleName
        {
            get;
            set;
        }

        /// <summary>
        /// Read only from the device-type policy in EnsureOrderOrSwapIfConflict: userOnly and
        /// userLast let a zone policy win, while deviceOnly and deviceLast make the device policy
        /// win.
        /// </summary>
        public PolicyConflictResolution ConflictResolution
        {
            get;
            set;
        }
        /// <summary>
        /// Zone or device. It matters only when two merged policies differ and one of them is
        /// device.
        /// </summary>
        public PolicyType PolicyType
        {
            get;
            set;
        }

        /// <summary>
        /// Inherit copies this from the losing policy, not the winner.
        /// </summary>
        public TriStateBool WindowsSecurityCenterRegistration
        {
            get;
            set;
        }

        /// <summary>
        /// Skips ids already present, so repeated merges do not grow the list with duplicates.
        /// </summary>
        public void AddToMergeList(string id)
        {
            if (StringListHelper.InList(m_mergeList, id))
                return;
            m_mergeList.Add(id);
        }

        /// <summary>
        /// Union returns the distinct ids of both lists and is assigned as a new list. A list
        /// obtained earlier from GetMergeList no longer reflects later additions.
        /// </summary>
        public void AddToMergeList(List<string> list)
        {
            m_mergeList = m_mergeList.Union(list).ToList();
        }

        /// <summary>
        /// Returns the live list, not a copy.
        /// </summary>
        public List<string> GetMergeList
        {
            get
            {
                return m_mergeList;
            }
        }

        /// <summary>
        /// Overlap and ordering of the added port are left entirely to FWPortList.AddPort.
        /// </summary>
        public void AddPort(FWPort port)
        {
            m_portList.AddPort(port);
        }

        public void AddPortList(List<FWPort> list)
        {
            foreach (FWPort port in list)
                this.AddPort(port);
        }

        public FWPortList GetPorts
        {
            get { return m_portList; }
        }

        /// <summary>
        /// Cycles through port list to figure out the minimum state of ports within
        /// the range defined by the "ports".  It uses the Behavior of the policy
        /// as a default.
        /// 
        /// NOTE: This function does not consider the "ports" state itself when
        /// considering the minimum.  This is not really needed in most of the cases
        /// and is more complex than required.
        /// </summary>
        private FWBehavior MinimumPortState(FWPort ports)
        {
            // none serves as a marker meaning that no rule overlapping the range has been seen
            // yet.
            FWBehavior behavior = FWBehavior.none;

            foreach (FWPort port in m_portList)
            {
                // IsInRange returns -1 when the rule does not overlap the queried type and range;
                // any other result counts as an overlap.
                if (port.IsInRange(ports.PortType, ports.PortStart, ports.PortEnd) != -1)
                {
                    // Folds in each overlapping rule's behavior so that the most restrictive one
                    // is kept.
                    behavior = CONST.FWBehaviorMostRestrictiveWinner(behavior, port.Behavior);
                }
                // Scanning stops as soon as the combined value is closed.
                if (behavior == FWBehavior.closed)
                    break;
            }
            // When no rule overlaps, the policy default stands in. For example, with Behavior
            // closed and no port rules, any range yields closed.
            if (behavior == FWBehavior.none)
                return this.Behavior;
            return behavior;
        }

        /// <summary>
        /// True when ExpandMacros or ExpandNames has something to resolve before the policy can be
        /// handed to the driver.
        /// </summary>
        public bool ExpansionRequired
        {
            get
            {
                if (this.HasDNS())
                    return true;
                if (this.HasMacros())
                    return true;

                return false;
            }
        }

        /// <summary>
        /// A PreferredServer setting counts here because ExpandSettingAcls turns it into a dns ACL
        /// for each server name. Only allow and block produce ACLs; ignore and inherit do not.
        /// </summary>
        public bool HasDNS()
        {
            if (m_aclList.HasDNS())
                return true;

            foreach (FWSetting setting in m_settingList)
            {
                if (setting.NameValue == (int)FWSettingName.PreferredServer)
                {
                    if (setting.Access == FWSettingAccess.allow || setting.Access == FWSettingAccess.block)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// DNS, DHCP and Gateway settings count as macros because ExpandSettingAcls rewrites them
        /// as [DnsAll], [DhcpAll] and [GatewayAll] macro ACLs.
        /// </summary>
        public bool HasMacros()
        {
            if (m_aclList.HasMacro())
                return true;

            foreach (FWSetting setting in m_settingList)
            {
                if (setting.NameValue == (int)FWSettingName.DNS ||
                    setting.NameValue == (int)FWSettingName.DHCP ||
                    setting.NameValue == (int)FWSettingName.Gateway)
                {
                    if (setting.Access == FWSettingAccess.allow || setting.Access == FWSettingAccess.block)
                        return true;
                }
            }
            return false;
        }

        public void AddAcl(FWAcl acl)
        {
            m_aclList.Add(acl);
        }

        public void AddAclList(FWAclList list)
        {
            foreach (FWAcl acl in list)
                this.AddAcl(acl);
        }

        public FWAclList Acls
        {
            get { return m_aclList; }
        }

        /// <summary>
        /// ipmac ACLs go to the IP list and dnsmac ACLs to the DNS list. Any other address type,
        /// such as an unexpanded macro, goes to none of the three lists.
        /// </summary>
        public void SeparateAcls(out List<FWAcl> macAcls, out List<FWAcl> ipAcls, out List<FWAcl> dnsAcls)
        {
            macAcls = new List<FWAcl>();
            ipAcls = new List<FWAcl>();
            dnsAcls = new List<FWAcl>();
            foreach (FWAcl acl in m_aclList)
            {
                if (acl.AddrType == FWAddressType.ip || acl.AddrType == FWAddressType.ipmac)
                    ipAcls.Add(acl);
                else if (acl.AddrType == FWAddressType.mac)
                    macAcls.Add(acl);
                else if (acl.AddrType == FWAddressType.dns || acl.AddrType == FWAddressType.dnsmac)
                    dnsAcls.Add(acl);
            }
        }

        /// <summary>
        /// Turns one preferred server into ACLs cloned from the source: one dns ACL per name, then
        /// one single-address ip ACL per address. aclOrder is a running counter shared with the
        /// caller, so orders continue across servers and calls.
        /// </summary>
        public void AddPreferredServerAcls(FWAcl source, ref int aclOrder, PreferredServer server, bool includePorts, FWAclList expandedList)
        {
            foreach (string name in server.NameList)
            {
                FWAcl fwAcl = (FWAcl)source.Clone();
                fwAcl.AddrType = FWAddressType.dns;
                fwAcl.Value = name;
                // The ACL's order comes from the server's PN and the running counter, which this
                // call advances.
                fwAcl.SetArrayOrder(server.PN, ref aclOrder);

                // Without ports, the ACL keeps the source's behavior (passthrough or blocked).
                // With ports, it becomes portDefined and carries the server's port ranges.
                if (includePorts && server.PortList != null)
                {
                    fwAcl.Behavior = FWAclBehavior.portDefined;
                    int portOrder = 0;
                    foreach (FWPort port in server.PortList)
                    {
                        FWPort serverport = (FWPort)port.Clone();
                        serverport.SetArrayOrder(fwAcl.PN, ref portOrder);
                        serverport.AclOrder = fwAcl.ArrayOrder;
                        fwAcl.AddPortRange(serverport);
                    }
                }
                expandedList.Add(fwAcl);
            }
            // Addresses are processed after names, so a server's name ACLs take the earlier
            // orders. Value and ValueEnd are the same address, making a one-host range.
            foreach (string adr in server.AddressList)
            {
                FWAcl fwAcl = (FWAcl)source.Clone();
                fwAcl.AddrType = FWAddressType.ip;
                fwAcl.Value = adr;
                fwAcl.ValueEnd = adr;
                fwAcl.SetArrayOrder(server.PN, ref aclOrder);

                if (includePorts && server.PortList != null)
                {
                    fwAcl.Behavior = FWAclBehavior.portDefined;
                    int portOrder = 0;
                    foreach (FWPort port in server.PortList)
                    {
                        FWPort serverport = (FWPort)port.Clone();
                        serverport.SetArrayOrder(fwAcl.PN, ref portOrder);
                        serverport.AclOrder = fwAcl.ArrayOrder;
                        fwAcl.AddPortRange(serverport);
                    }
                }
                expandedList.Add(fwAcl);
            }
        }

        /// <summary>
        /// Given a <c>macro</c> ACL, this function expands into one or more ACLs.  NOTE: if the ACL is
        /// not a macro--ACL will be added directly to the output list.
        /// </summary>
        /// <param name="acl">Input macro ACL</param>
        /// <param name="aclOrder">If this is a preferred server list, this is also preferred server order (1 = Best, nonzero).  Set to zero for non-preferred server lists. On input, this is the current aclOrder of the list.  ON output it will be updated to reflect the new order for the list.</param>
        /// <param name="nic">If a current NIC is specified, will expand ACLs to update with AdapterEnv.  Otherwise, macro is removed.</param>
        /// <param name="pserverList">If preferred server list is required, this option specifies the list.</param>
        /// <param name="expandedList">On output, any ACLs are added to these lists after they are defined.</param>
        public void ExpandMacroAcl(FWAcl acl, ref int aclOrder, I_NIC nic, AdapterEnv env,
                                            List<PreferredServer> pserverList, FWAclList expandedList)
        {
            if (acl.IsMacro)
            {
                uint macroValue;
                bool multipleValues;
                AddressAndSource[] addressList = null;

                // Macro.Find maps the macro text to a numeric value and reports whether every
                // match or only the first should be expanded.
                Macro.Find(acl.Value, out macroValue, out multipleValues);
                // Preferred-server macros need no adapter data. pserverList must be non-null here,
                // and with multipleValues false only the first server is expanded.
                if (macroValue == MacroPreferredServer || macroValue == MacroPreferredServerAllPorts)  // Preferred Servers
                {
                    foreach (PreferredServer server in pserverList)
                    {
                        this.AddPreferredServerAcls(acl, ref aclOrder, server, (macroValue == MacroPreferredServerAllPorts) ? true : false, expandedList);
                        if (multipleValues == false)
                            break;
                    }
                }
                else if (nic != null && env != null)
                {
                    // If the adapter is not up, no ACL is produced and the macro simply disappears
                    // from the expanded list. The same happens when nic or env is null.
                    if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up)
                    {   // Ignore the macro - host is not connected to the network.
                        // No entry - remove the macro
                        return;
                    }

                    switch (macroValue)
                    {
                        case MacroGateway:
                            addressList = env.gatewayIP;
                            break;
                        case MacroWins:
                            addressList = env.winsIP;
                            break;
                        // The DNS macro resolves only when ClientAddressDHCP is true; otherwise
                        // addressList stays null and nothing is emitted.
                        case MacroDns:
                            if (env.ClientAddressDHCP == true)
                                addressList = env.dnsIP;  // Use client address info from client
                            break;
                        case MacroDhcp:
                            addressList = env.dhcpIP;
                            break;
                        // Unknown macro values produce no ACLs.
                        default:
                            break;
                    }
                    if (addressList != null)
                    {
                        foreach (AddressAndSource ias in addressList)
                        {
                            if (ias.Address != System.Net.IPAddress.None && !AdapterEnv.IPBroadcastAddress(ias.Address))
                            {
                                FWAcl generated = (FWAcl)acl.Clone();
                                generated.AddrType = FWAddressType.ip;
                                // Only Value is rewritten. ValueEnd, Behavior and the order come
                                // unchanged from the macro ACL clone.
                                generated.Value = ias.Address.ToString();
                                expandedList.Add(generated);
                                if (multipleValues == false)
                                    break;
                            }
                        }

                    }
                }
            }
            else 
            {
                // ACLs that are not macros pass through unchanged and keep their position in the
                // output.
                expandedList.Add(acl);
            }
        }

        public FWSetting GetSetting(String name)
        {
            // Unknown names map to FWSettingName.None, which normally matches no entry and so
            // returns null.
            int mi = TagList.Find(FWSetting.FWSettingNameTags, name, (int)FWSettingName.None);
            return GetSetting(mi);
        }

        /// <summary>
        /// Returns the first entry with this NameValue, or null when there is none.
        /// </summary>
        public FWSetting GetSetting(int settingName)
        {
            foreach (FWSetting setting in m_settingList)
            {
                if (setting.NameValue == settingName)
                    return setting;
            }
            return null;
        }

        public void RemoveSetting(string name)
        {
            int mi = TagList.Find(FWSetting.FWSettingNameTags, name, (int)FWSettingName.None);
            this.RemoveSetting(mi);
        }

        /// <summary>
        /// Only the first matching entry is removed, which is enough for lists built through
        /// AddSetting, where names are unique.
        /// </summary>
        public void RemoveSetting(int settingName)
        {
            FWSetting current = null;
            foreach (FWSetting setting in m_settingList)
            {
                if (setting.NameValue == settingName)
                {
                    current = setting;
                    break;
                }
            }
            if (current != null)
                m_settingList.Remove(current);
        }

        /// <summary>
        /// Keeps one setting per NameValue. A new name is appended; a repeated name is resolved
        /// against the existing entry.
        /// </summary>
        public void AddSetting(FWSetting setting)
        {
            FWSetting match = null;
            foreach (FWSetting settings in m_settingList)
            {
                if (settings.NameValue == setting.NameValue)
                {
                    match = settings;
                    break;
                }
            }

            if (match != null)    // Add an override entry.
            {
                // EnsureOrder sorts the existing and incoming settings into left and right. Left
                // is kept unless its Access is inherit, in which case right replaces it.
                IOrdering left, right;
                match.EnsureOrder(setting, out left, out right);
                FWSetting newSetting = (FWSetting)left;

                if (newSetting.Access == FWSettingAccess.inherit)
                    newSetting = (FWSetting)right;

                // This is a reference comparison. When the existing entry wins, the list is
                // untouched; otherwise the winner is appended at the end, so list position does
                // not reflect precedence until ExpandSettingAcls sorts it.
                if (match != newSetting)
                {
                    m_settingList.Remove(match);
                    m_settingList.Add(newSetting);
                }
            }
            else
            {
                m_settingList.Add(setting);
            }
        }

        public void AddSetting(string name, FWSettingAccess access)
        {
            FWSetting setting = new FWSetting();
            setting.Name = name;
            setting.Access = access;
            this.AddSetting(setting);
        }

        public void AddSetting(int name, FWSettingAccess access)
        {
            FWSetting setting = new FWSetting();
            setting.NameValue = name;
            setting.Access = access;
            this.AddSetting(setting);
        }

        /// <summary>
        /// Returns the live list, so callers that change it bypass AddSetting's one-per-name rule.
        /// </summary>
        public List<FWSetting> SettingsList()
        {
            return m_settingList;
        }



        /// <summary>
        /// Looks up the setting's access, falling back to defaultAccess when absent, and returns
        /// the flag for allow or inherit and 0 for anything else. For example, AllowICMP set to
        /// allow gives 2, while a missing AllowICMP with default ignore gives 0.
        /// </summary>
        private uint DetermineControl(int sv, uint flag, FWSettingAccess defaultAccess)
        {
            FWSettingAccess access = FWSetting.FindAccess(m_settingList, sv, defaultAccess);
            if (access == FWSettingAccess.allow || access == FWSettingAccess.inherit)
                return flag;

            return 0;
        }

        /// <summary>
        /// This routine is a special helper routine for integrating with the ICSLAN.
        /// It returns the control flags that are used to turn the various "allows" on/off.
        /// Set of control flags that indicates which frame types should be allowed.
        /// </summary>
        public uint ControlFlags
        {
            // The bits are ARP 1, ICMP 2, Ethernet multicast 4, 802.1x 8, IP multicast 16, subnet
            // broadcast 32, SNAP 128 and LLC 256; 64 is never set here. For example, only ARP and
            // ICMP allowed gives 3. An inherit setting still sets its bit until
            // FinalizeInheritance changes it to ignore.
            get
            {
                uint flags = 0;
                flags = flags |
                            this.DetermineControl((int)FWSettingName.AllowARP, 1u, FWSettingAccess.ignore) |
                            this.DetermineControl((int)FWSettingName.AllowICMP, 2u, FWSettingAccess.ignore) |
                            this.DetermineControl((int)FWSettingName.Allow8021x, 8u, FWSettingAccess.ignore) |
                            this.DetermineControl((int)FWSettingName.AllowEthernetMulticast, 4u, FWSettingAccess.ignore) |
                            this.DetermineControl((int)FWSettingName.AllowIPMulticast, 16u, FWSettingAccess.ignore) |
                            this.DetermineControl((int)FWSettingName.AllowIPSubnetBroadcast, 32u, FWSettingAccess.ignore) |
                            this.DetermineControl((int)FWSettingName.AllowSNAP, 128u, FWSettingAccess.ignore) |
                            this.DetermineControl((int)FWSettingName.AllowLLC, 256u, FWSettingAccess.ignore);
                return flags;
            }
        }


        /// <summary>
        /// Turns the DNS, DHCP, Gateway and PreferredServer settings into ACLs, appending them to
        /// expandedList and advancing the shared aclOrder.
        /// </summary>
        private void ExpandSettingAcls(ref int aclOrder, I_NIC nic, AdapterEnv env,
                                            List<PreferredServer> pserverList, FWAclList expandedList)
        {
            // The sort is done in place, so settings are expanded, and their ACLs numbered, in
            // ascending order.
            m_settingList.Sort(FWSetting.AscendingOrderSorter);

            foreach (FWSetting setting in m_settingList)
            {
                if (setting.Access == FWSettingAccess.allow || setting.Access == FWSettingAccess.block)
                {
                    string macro = String.Empty;
                    switch (setting.NameValue)
                    {

                        case (int)FWSettingName.PreferredServer:
                            {
                                // ACLs built from the PreferredServer setting never carry port
                                // ranges.
                                bool allPorts = false;
                                FWAcl fwAcl = new FWAcl();
                                fwAcl.SetArrayOrder(setting);
                                fwAcl.AddrType = FWAddressType.macro;
                                // The template is not run through ExpandMacroAcl, so every server
                                // in the list is expanded regardless of multipleValues and no NIC
                                // is needed.
                                fwAcl.Value = "[Preferred]";
                                fwAcl.Behavior = (setting.Access == FWSettingAccess.allow)?FWAclBehavior.portPassthrough:FWAclBehavior.blocked;
                                foreach (PreferredServer server in pserverList)
                                {
                                    this.AddPreferredServerAcls(fwAcl, ref aclOrder, server, allPorts, expandedList);
                                }
                                break;
                            }
                        case (int)FWSettingName.DNS:
                            macro = "[DnsAll]";
                            break;
                        case (int)FWSettingName.DHCP:
                            macro = "[DhcpAll]";
                            break;
                        case (int)FWSettingName.Gateway:
                            macro = "[GatewayAll]";
                            break;
                    }
                    // DNS, DHCP and Gateway go through ExpandMacroAcl, so they yield nothing when
                    // nic or env is null or the adapter is down.
                    if (!String.IsNullOrEmpty(macro))
                    {
                        if (setting.Access == FWSettingAccess.block || setting.Access == FWSettingAccess.allow)
                        {
                            FWAcl fwAcl = new FWAcl();
                            fwAcl.SetArrayOrder(setting);
                            fwAcl.Value = macro;
                            fwAcl.AddrType = FWAddressType.macro;
                            fwAcl.Behavior = (setting.Access == FWSettingAccess.allow) ? FWAclBehavior.portPassthrough : FWAclBehavior.blocked;
                            this.ExpandMacroAcl(fwAcl, ref aclOrder, nic, env, pserverList, expandedList);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Expands the preferred server setting as well as integrates the PreferredServer information for
        /// the current network where the information matches the network type.
        /// </summary>
        /// <param name="ilog">Logging interface</param>
        /// <param name="nic">Current NIC (can be NULL)</param>
        /// <param name="env">Adapter env (can be NULL)</param>
        /// <param name="serverCollection">Server collection (encrypted value from policy)</param>
        public void ExpandMacros(ILogSource ilog, I_NIC nic, AdapterEnv env, 
                                        List<PreferredServer> pserverList,
                                        Dictionary<string, List<List<string>>>serverCollection)
        {
            // A single counter numbers settings-derived ACLs first and then the policy's own ACLs.
            int aclOrder = 0;
            // Copying the caller's list means whatever CollectionToPreferredServers places in the
            // list never reaches pserverList. A null pserverList starts the list empty.
            List<PreferredServer> newPserverList = new List<PreferredServer>();
            if (pserverList != null)
            {
                foreach (PreferredServer server in pserverList)
                {
                    newPserverList.Add(server);
                }
            }
            ZMDServerList.CollectionToPreferredServers(ilog, serverCollection, newPserverList);
            FWAclList expandedList = new FWAclList();
            // Setting ACLs go into expandedList before the existing ACLs, so they come first in
            // the result.
            this.ExpandSettingAcls(ref aclOrder, nic, env, newPserverList, expandedList);
            foreach (FWAcl acl in Acls)
            {
                this.ExpandMacroAcl(acl, ref aclOrder, nic, env, newPserverList, expandedList);
            }
            // Macros are gone after this call, while non-macro ACLs keep their relative order. Dns
            // ACLs produced for preferred servers are resolved only if ExpandNames runs
            // afterwards.
            m_aclList = expandedList;
        }

        /// <summary>
        /// Writes each port field as a Trace line under IOIPFW.
        /// </summary>
        private void dumpPort(FWPort port)
        {
            Service.Log.Write(LogSeverity.Trace, LOGCAT.IOIPFW, "Dumping ACL");
            Service.Log.Write(LogSeverity.Trace, LOGCAT.IOIPFW, "Id: " + port.Id);
            Service.Log.Write(LogSeverity.Trace, LOGCAT.IOIPFW, "Behavior: " + port.Behavior);
            Service.Log.Write(LogSeverity.Trace, LOGCAT.IOIPFW, "PortType: " + port.PortType);
            Service.Log.Write(LogSeverity.Trace, LOGCAT.IOIPFW, "PortStart: " + port.PortStart);
            Service.Log.Write(LogSeverity.Trace, LOGCAT.IOIPFW, "PortEnd: " + port.PortEnd);
            Service.Log.Write(LogSeverity.Trace, LOGCAT.IOIPFW, "AclOrder: " + port.AclOrder);
        }

        /// <summary>
        /// Writes the ACL fields as Trace lines, followed by each attached port through dumpPort.
        /// </summary>
        private void dumpACL(FWAcl acl)
        {
            Service.Log.Write(LogSeverity.Trace, LOGCAT.IOIPFW, "Dumping ACL");
            Service.Log.Write(LogSeverity.Trace, LOGCAT.IOIPFW, "Behavior: " + acl.Behavior);
            Service.Log.Write(LogSeverity.Trace, LOGCAT.IOIPFW, "AddrType: " + acl.AddrType);
            Service.Log.Write(LogSeverity.Trace, LOGCAT.IOIPFW, "Value: " + acl.Value);
            Service.Log.Write(LogSeverity.Trace, LOGCAT.IOIPFW, "ValueEnd: " + acl.ValueEnd);
            Service.Log.Write(LogSeverity.Trace, LOGCAT.IOIPFW, "Mac: " + acl.Mac);
            if (acl.Ports != null)
            {
                foreach (FWPort port in acl.Ports)
                {
                    this.dumpPort(port);
                }
            }
        }

        /// <summary>
        /// The expiry time is logged twice, once as a date and once as a time.
        /// </summary>
        private void dumpAddressCache(AddressCacheInfo info)
        {
            Service.Log.Write(LogSeverity.Trace, LOGCAT.IOIPFW, "Dumping Address Cache");
            Service.Log.Write(LogSeverity.Trace, LOGCAT.IOIPFW, "QueryType: " + info.QueryType);
            Service.Log.Write(LogSeverity.Trace, LOGCAT.IOIPFW, "LookupErr: " + info.LookupErr);
            Service.Log.Write(LogSeverity.Trace, LOGCAT.IOIPFW, "Name: " + info.Name);
            Service.Log.Write(LogSeverity.Trace, LOGCAT.IOIPFW, "TTL: " + info.TTL);
            Service.Log.Write(LogSeverity.Trace, LOGCAT.IOIPFW, "ExpireTime: " + info.ExpireTime.ToLongDateString());
            Service.Log.Write(LogSeverity.Trace, LOGCAT.IOIPFW, "ExpireTime: " + info.ExpireTime.ToLongTimeString());
            if (info.Value != null)
            {
                foreach (string val in info.Value)
                {
                    Service.Log.Write(LogSeverity.Trace, LOGCAT.IOIPFW, "Value: " + val);
                }
            }
        }

        /// <summary>
        /// Queries the name cache for name values - they will all return as a set of ACLS with the same
        /// source ACL information.
        /// </summary>
        /// <param name="cacheTag">Address cache tag</param>
        /// <param name="acl">ACL to query</param>
        public void ExpandDNSNames(int cacheTag, FWAcl acl, FWAclList exList)
        {
            // Value may be "name/prefix". The prefix is kept only when the split gives exactly two
            // parts, so "server/24" gives name "server" and cidr "24", while plain "server" gives
            // an empty cidr.
            string[] name_mask = acl.Value.Split('/');
            string name = name_mask[0];
            string cidr = (name_mask.Length == 2) ? name_mask[1] : String.Empty;

            Service.Log.Write(LogSeverity.Trace, LOGCAT.IOIPFW, "ExpandDNSNames: Querying Address Cache for name: " + name);
            AddressCacheInfo info;
            // A nonzero error together with a non-null info means the cache still returned earlier
            // data. That data is used after a warning is logged.
            int err = Service.AddressCache.NameToAddress(cacheTag, name, true, out info);
            Service.Log.Write(LogSeverity.Trace, LOGCAT.IOIPFW, "ExpandDNSNames: Done querying Address Cache");
            if (err != 0 && info != null)
            {
                Service.Log.Write(LogSeverity.Warning, LOGCAT.IOIPFW, "FirewallDef: ExpandDNSNames: Using old data for {0}, error {1}", name, err);
            }

            // With no cache entry or no values, nothing is added. Because callers replace their
            // whole list with exList, the name ACL then drops out of the policy.
            if ((info != null) && (info.Value != null) && (info.Value.Count > 0))
            {
                this.dumpAddressCache(info);
                foreach (string address in info.Value)
                {
                    string newAddress;

                    // The prefix is reapplied to every resolved address, so each ACL covers that
                    // address's block rather than one host.
                    if (!String.IsNullOrEmpty(cidr))   // Append the CIDR if not null
                        newAddress = address + "/" + cidr;
                    else
                        newAddress = address;

                    FWAcl newAcl = (FWAcl)acl.Clone();
                    // The dns type becomes ip and dnsmac becomes ipmac, so any MAC part carried by
                    // the clone is kept.
                    if (newAcl.AddrType == FWAddressType.dns)
                        newAcl.AddrType = FWAddressType.ip;
                    else if (newAcl.AddrType == FWAddressType.dnsmac)
                        newAcl.AddrType = FWAddressType.ipmac;

                    // GetRange turns the address, with or without its prefix, into low and high
                    // addresses that become Value and ValueEnd.
                    IPV6Range range = IPV6Range.GetRange(newAddress);
                    newAcl.Value = range.LowAddress.ToString();
                    newAcl.ValueEnd = range.HighAddress.ToString();

                    exList.Add(newAcl);
                }
            }

        }

        /// <summary>
        /// This function cycles thru the list of acls and expands any DNS names which
        /// are defined as ACLs for the firewall policy.  It queries the name cache to get
        /// the information.  If no information is present - it assumes no entries.
        /// </summary>
        public void ExpandNames(int cacheTag)
        {
            // The policy's ACL list is rebuilt: names are replaced by their resolved addresses and
            // every other ACL is copied across in order.
            FWAclList expandedList = new FWAclList();
            foreach (FWAcl acl in this.Acls)
            {
                if (acl.AddrType == FWAddressType.dns || acl.AddrType == FWAddressType.dnsmac)
                    this.ExpandDNSNames(cacheTag, acl, expandedList);
                else if (acl.AddrType == FWAddressType.ip || acl.AddrType == FWAddressType.ipmac)
                {
                    // An ip value may carry "/prefix"; only the part before the slash is tested as
                    // an address.
                    String[] ipCidr = acl.Value.Split('/');
                    System.Net.IPAddress outAddr;

                    // Cache the IP address to allow IP Addresses to be placed into the ACL section
                    if (System.Net.IPAddress.TryParse(ipCidr[0].Trim(), out outAddr) == false)
                    {
                        // An ip-typed value that is not a literal address is resolved as a name.
                        // ExpandDNSNames leaves the ip and ipmac types as they are, and the entry
                        // vanishes if the lookup finds nothing.
                        this.ExpandDNSNames(cacheTag, acl, expandedList);    // Cache the name so it can be stored in the cache
                        continue;
                    }
                    // Literal addresses pass through unchanged, prefix included.
                    expandedList.Add(acl);
                }
                else
                    expandedList.Add(acl);
            }
            m_aclList = expandedList;
        }

        /// <summary>
        /// Expects the reader on a Firewall element. It reads the attributes first and then the
        /// child lists. Nothing is reset first, so ports, ACLs and settings are appended to what
        /// the object already holds; MergeList is the exception and is replaced. A missing State
        /// means open.
        /// </summary>
        public void ReadXML(XmlReader reader)
        {
            Id = XmlHelper.ReadAttributeAsString(reader, "ID", String.Empty);
            AdapterId = XmlHelper.ReadAttributeAsString(reader, "AdapterID", String.Empty);
            Name = XmlHelper.ReadAttributeAsString(reader, "Name", String.Empty);
            Behavior = (FWBehavior)XmlHelper.ReadAttributeAsTag(reader, CONST.BehaviorTagList, "State", (int)FWBehavior.open);
            Order = XmlHelper.ReadAttributeAsInt(reader, "Order", 0);
            // A stored Name takes priority; only when it is empty does ResourceID supply a
            // localized one.
            if (String.IsNullOrEmpty(Name))
            {
                String resource = reader.GetAttribute("ResourceID");
                if (resource != null)
                    Name = ResourceMgmt.GetString(resource);
            }
            this.RuleId = XmlHelper.ReadAttributeAsString(reader, "RuleID", String.Empty);
            this.RuleName = XmlHelper.ReadAttributeAsString(reader, "RuleName", String.Empty);


            // ReadSubtree confines reading to this Firewall element. The first Read lands on the
            // element itself, which is why it is skipped.
            using (XmlReader tree = reader.ReadSubtree())
            {
                if (tree.Read())  // skip
                {
                    while (tree.Read())
                    {
                        if (tree.NodeType == XmlNodeType.Element)
                        {
                            if (tree.Name == "PortList")
                            {
                                // Each list gets its own subtree reader, so a malformed or empty
                                // list cannot carry reading past its closing tag.
                                using (XmlReader portReader = tree.ReadSubtree())
                                {
                                    if (portReader.ReadToDescendant("Port"))
                                    {
                                        do
                                        {
                                            FWPort port = new FWPort();
                                            port.ReadXml(portReader);
                                            this.AddPort(port);
                                        }
                                        while (portReader.ReadToNextSibling("Port"));
                                    }
                                }
                            }
                            else if (tree.Name == "ACLList")
                            {
                                using (XmlReader aclReader = tree.ReadSubtree())
                                {
                                    if (aclReader.ReadToDescendant("ACL"))
                                    {
                                        do
                                        {
                                            FWAcl acl = new FWAcl();
                                            acl.ReadXml(aclReader);
                                            this.AddAcl(acl);
                                        }
                                        while (aclReader.ReadToNextSibling("ACL"));
                                    }
                                }
                            }
                            else if (tree.Name == "SettingsList")
                            {
                                FWSetting.ReadXmlList(reader, m_settingList);
                            }
                            else if (tree.Name == "MergeList")
                            {
                                // Replaces, rather than extends, any merge ids already held.
                                m_mergeList = XmlHelper.ReadIDRefList(tree);
                            }
                            else
                            {
                                // Opening and disposing a subtree reader moves the outer reader to
                                // the end of the unknown element, so its descendants are skipped
                                // rather than visited one by one.
                                using (XmlReader childReader = tree.ReadSubtree())
                                {
                                    // Nothing Reads the rest of the XML
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes a Firewall element under parentNode and returns it. AdapterID is left out when
        /// empty and Order when zero, which matches ReadXML's defaults on the way back in.
        /// </summary>
        public XmlNode AddXml(XmlNode parentNode, bool addActivity)
        {
            XmlNode node = XmlHelper.AddElement("Firewall", null, parentNode);
            XmlHelper.AddAttribute("ID", Id, node);
            if (!String.IsNullOrEmpty(AdapterId))
                XmlHelper.AddAttribute("AdapterID", AdapterId, node);

            XmlHelper.AddAttribute("Name", Name, node);
            XmlHelper.AddAttributeAsTag(CONST.BehaviorTagList, "State", (int)Behavior, node);
            if (Order != 0)
                XmlHelper.AddAttributeAsInt("Order", Order, node);


            XmlHelper.AddIDRefList("MergeList", m_mergeList, node);
            XmlHelper.AddAttribute("RuleID", this.RuleId, node);
            XmlHelper.AddAttribute("RuleName", this.RuleName, node);

            if (m_settingList.Count > 0)
            {
                FWSetting.AddXmlList(m_settingList, node);
            }
            // Ports whose behavior is inherit are never written, so they do not survive a save and
            // reload.
            if (m_portList.IsPortSet())
            {
                XmlNode node1 = XmlHelper.AddElement("PortList", null, node);
                foreach (FWPort port in m_portList)
                {
                    if (port.Behavior != FWBehavior.inherit)
                    {
                        port.AddXml(node1, port.Behavior);
                    }
                }
            }

            // The ACLs are written as held, so after expansion the saved list contains resolved
            // addresses rather than names or macros.
            if (m_aclList.IsAclSet())
            {
                XmlNode node1 = XmlHelper.AddElement("ACLList", null, node);
                foreach (FWAcl acl in m_aclList)
                {
                    acl.AddXml(node1);
                }
            }
            return node;
        }

        /// <summary>
        /// Test whether or not we need to do special port control
        /// </summary>
        public bool PortControlled
        {
            // Decides whether the port-control driver is needed. Every early return means yes, and
            // false is reached only when nothing calls for per-port or per-address filtering.
            get
            {
                FWSetting setting;
                // Called with false, so the result is PORTCONTROL_STATEFUL, ALL_CLOSED or
                // ALL_OPEN.
                FilterState fs = this.StateValue(false);

                // Whenever NETFW, POLICYFW or PORTFW logs below Warning severity, port control is
                // reported regardless of the policy's content.
                if (Service.Log.Severity(LOGCAT.NETFW) < LogSeverity.Warning
                     || Service.Log.Severity(LOGCAT.POLICYFW) < LogSeverity.Warning
                     || Service.Log.Severity(LOGCAT.PORTFW) < LogSeverity.Warning)
                    return true;

                if (fs == FilterState.PORTCONTROL_STATEFUL)
                    return true;

                // A closed policy that still allows any frame type needs the driver to let those
                // frames through.
                if (fs == FilterState.ALL_CLOSED && this.ControlFlags != 0)
                    return true;

                // Port rules force port control only when one differs from the default. The ARP,
                // ICMP and EAP checks below are reached only when the port list has entries.
                if (m_portList.IsPortSet())
                {
                    foreach (FWPort port in m_portList)
                    {
                        if (port.Behavior != FWBehavior.inherit && port.Behavior != this.Behavior)
                            return true;
                    }
                    // An allow under a policy that is not open, or a block under one that is not
                    // closed, is a per-type exception that only port control can apply.
                    setting = this.GetSetting((int)FWSettingName.ARP);
                    if (setting != null)
                    {
                        if (setting.Access == FWSettingAccess.allow && this.Behavior != FWBehavior.open)
                            return true;
                        if (setting.Access == FWSettingAccess.block && this.Behavior != FWBehavior.closed)
                            return true;
                    }
                    setting = this.GetSetting((int)FWSettingName.ICMP);
                    if (setting != null)
                    {
                        if (setting.Access == FWSettingAccess.allow && this.Behavior != FWBehavior.open)
                            return true;
                        if (setting.Access == FWSettingAccess.block && this.Behavior != FWBehavior.closed)
                            return true;
                    }
                    setting = this.GetSetting((int)FWSettingName.EAP);
                    if (setting != null)
                    {
                        if (setting.Access == FWSettingAccess.allow && this.Behavior != FWBehavior.open)
                            return true;
                        if (setting.Access == FWSettingAccess.block && this.Behavior != FWBehavior.closed)
                            return true;
                    }
                }

                // If there are ACLs we need the port control driver to assist with the filtering
                if (this.Acls.IsAclSet())
                {
                    // Any ACL at all forces port control; the call is made before returning true.
                    this.Acls.CheckACLPortControlled(this.Behavior);
                    return true;
                }
                // The DNS, DHCP, Gateway and PreferredServer settings all expand into ACLs, so
                // either allow or block forces port control.
                setting = this.GetSetting((int)FWSettingName.DNS);
                if (setting != null)
                {
                    if (setting.Access == FWSettingAccess.allow)
                        return true;
                    if (setting.Access == FWSettingAccess.block)
                        return true;

                }
                setting = this.GetSetting((int)FWSettingName.DHCP);
                if (setting != null)
                {
                    if (setting.Access == FWSettingAccess.allow)
                        return true;
                    if (setting.Access == FWSettingAccess.block)
                        return true;
                }
                setting = this.GetSetting((int)FWSettingName.Gateway);
                if (setting != null)
                {
                    if (setting.Access == FWSettingAccess.allow)
                        return true;
                    if (setting.Access == FWSettingAccess.block)
                        return true;
                }
                setting = this.GetSetting((int)FWSettingName.PreferredServer);
                if (setting != null)
                {
                    if (setting.Access == FWSettingAccess.allow)
                        return true;
                    if (setting.Access == FWSettingAccess.block)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// This member translates the firewall behavior state into the filter state.
        /// It takes one argument - portControlled to indicate whether or not the setting should consider the ports
        /// for the filtering.
        /// </summary>
        /// <param name="portControlled">True or False as to whether port control filtering will be done by driver.</param>
        /// <returns>Filter state value for non-port controlled driver or global port control driver.</returns>
        public FilterState StateValue(bool portControlled)
        {
            // Stateful ignores portControlled. For the others, for example, closed with true gives
            // PORTCONTROL_CLOSED, while open or inherit with false gives ALL_OPEN.
            if (Behavior == FWBehavior.stateful)
            {
                return FilterState.PORTCONTROL_STATEFUL;
            }
            else if (portControlled)
            {
                if (Behavior == FWBehavior.closed)
                    return FilterState.PORTCONTROL_CLOSED;
                else
                    return FilterState.PORTCONTROL_OPEN;
            }
            else
            {
                if (Behavior == FWBehavior.closed)
                    return FilterState.ALL_CLOSED;
                else
                    return FilterState.ALL_OPEN;
            }
        }

        /// <summary>
        /// For each range in the incoming list, it compares that range's behavior with the most
        /// restrictive state this policy gives the same range. Some mismatches are copied in as
        /// explicit rules of this policy.
        /// </summary>
        public void AddMinPortState(TaggedPortList portList)
        {
            foreach (FWPort port in portList.RangeList) // For each port in our firewall
            {
                FWBehavior min_state = this.MinimumPortState(port);
                if (min_state != port.Behavior)     // If this port could have a behavior different from the parent
                {
                    switch (min_state)
                    {
                        case FWBehavior.stateful:
                            // If the minimum is stateful - this means the policy is
                            // closed and there are stateful ports that need to remain open
                            if (port.Behavior == FWBehavior.stateful)
                                this.AddPort(port);
                            break;
                        // Example: this policy is closed with no port rules, and the incoming list
                        // has TCP 443 open. MinimumPortState returns closed, so the open 443 rule
                        // is added here.
                        case FWBehavior.closed:
                            if (port.Behavior == FWBehavior.open)
                                this.AddPort(port);
                            else if (port.Behavior == FWBehavior.stateful)
                                this.AddPort(port);
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// The clone has its own port, ACL, setting and merge lists, but shares the FWSetting
        /// objects.
        /// </summary>
        public Object Clone()
        {
            return new FirewallDef(this);
        }

        /// <summary>
        /// This function inherits (and merges) the portlist.  Items in fw (overriding) have precedence over items
        /// in pl (fw1) (base).  
        /// </summary>
        public void InheritPortList(FWPortList pl)
        {
            // The result keeps this list's IncludeEtherPorts choice, not the base's.
            FWPortList final_list = new FWPortList(m_portList.IncludeEtherPorts);

            // First add overriding entries that would not have any matching literal entries from the base firewall
            foreach (FWPort port in m_portList)
            {
                // An overriding port is kept unless it matches a base port and is a device rule
                // with userLast facing a zone rule. Base ports marked inherit never match.
                bool foundMatch = true;
                foreach (FWPort pport in pl)
                {
                    if (pport.Behavior != FWBehavior.inherit)
                    {
                        // Take the current port version as the deafult if two
                        // entries "matched" at the same level.  In other words
                        // if current = overriding.port1 port2 and base = overriding.port2 port3
                        // final = overriding.port1 overriding.port2 port3
                        if (port.Same(pport, false))
                        {
                            if (port.PN.PolicyContext == PolicyType.device &&
                                port.PN.ConflictResolution == PolicyConflictResolution.userLast &&
                                pport.PN.PolicyContext == PolicyType.zone)
                            {
                                foundMatch = false; // Allow potential override
                                break;
                            }
                        }
                    }
                }
                if (foundMatch)
                    final_list.AddPort(port);
            }

            // Now add in the base policy entries
            FWPortList addPortList = new FWPortList(pl.IncludeEtherPorts);
            // A base port is added unless it matches a kept port while being a device userLast
            // rule against a zone rule. Example: here TCP 80 open (zone); base TCP 80 closed
            // (device, userLast) plus TCP 22 closed. The result is 80 open and 22 closed.
            foreach (FWPort pport in pl)
            {
                if (pport.Behavior != FWBehavior.inherit)
                {
                    bool addPort = true;
                    // If there is a match, we only want to add the base port if
                    // it is an overriding item.
                    foreach (FWPort port in final_list)
                    {
                        if (port.Same(pport, false))    // If there is a match for this entry, do not add it to the final port - otherwise it will just get truncted out of the final result.
                        {
                            if (pport.PN.PolicyContext == PolicyType.device &&
                                pport.PN.ConflictResolution == PolicyConflictResolution.userLast &&
                                port.PN.PolicyContext == PolicyType.zone)
                            {
                                addPort = false;
                                break;
                            }
                        }
                    }
                    if (addPort)
                        addPortList.AddPort(pport);
                }
            }
            // Base entries are appended after all the overriding entries, so the overriding
            // entries come first in the merged list.
            foreach (FWPort port in addPortList)
            {
                if (port.Behavior != FWBehavior.inherit)
                {
                    final_list.AddPort(port);
                }
            }
            m_portList = final_list;    // Swap back
        }

        /// <summary>
        /// Applies the same rule as InheritPortList to ACLs: this policy's ACLs first, dropping a
        /// device userLast ACL that matches a zone ACL, then base ACLs except device userLast ones
        /// that match a kept zone ACL. Unlike the port merge, inherit entries are not filtered.
        /// </summary>
        public void InheritAclList(FWAclList list)
        {
            FWAclList finalList = new FWAclList();

            foreach (FWAcl acl in m_aclList)
            {
                bool foundMatch = true;
                foreach (FWAcl pacl in list)
                {
                    if (acl.Same(pacl, false))
                    {
                        if (acl.PN.PolicyContext == PolicyType.device &&
                                acl.PN.ConflictResolution == PolicyConflictResolution.userLast &&
                                pacl.PN.PolicyContext == PolicyType.zone)
                        {
                            foundMatch = false;
                            break;
                        }
                    }
                }
                if (foundMatch)
                    finalList.Add(acl);
            }
            FWAclList parentAcls = new FWAclList();
            foreach (FWAcl pacl in list)
            {
                bool add = true;
                foreach (FWAcl acl in finalList)
                {
                    if (pacl.Same(acl, false))
                    {
                        if (pacl.PN.PolicyContext == PolicyType.device &&
                                pacl.PN.ConflictResolution == PolicyConflictResolution.userLast &&
                                acl.PN.PolicyContext == PolicyType.zone)
                        {
                            add = false;
                            break;
                        }
                    }
                }
                if (add)
                    parentAcls.Add(pacl);
            }
            foreach (FWAcl parentAcl in parentAcls)
            {
                finalList.Add(parentAcl);
            }
            m_aclList = finalList;
        }

        /// <summary>
        /// This function converts any remaining inherit entries into literal entries.  Inherit
        /// is used only a temporary state during the merge operation.  When inheritance is completed
        /// all "Inherit" entries should be converted to the appropriate literal value.
        /// </summary>
        public void FinalizeInheritance()
        {
            // Behavior is resolved against open using the same winner rule that Inherit uses for
            // two policies.
            Behavior = CONST.FWBehaviorWinner(Behavior, FWBehavior.open);
            // Matches are collected first because changing m_settingList inside its own foreach
            // would throw InvalidOperationException.
            List<FWSetting> removeSettings = new List<FWSetting>();
            foreach (FWSetting setting in m_settingList)
            {
                if (setting.Access == FWSettingAccess.inherit)
                {
                    removeSettings.Add(setting);
                }
            }
            foreach (FWSetting setting in removeSettings)
            {
                // Inherit becomes ignore. This clears the setting's bit in ControlFlags: an
                // inherited AllowARP contributes 1 before this call and 0 after it.
                FWSetting.Replace(m_settingList, setting.NameValue, FWSettingAccess.ignore);
            }
        }

        /// <summary>
        /// Returns an all-default policy whose Id is a new GUID formatted as 32 hex digits without
        /// hyphens.
        /// </summary>
        public static FirewallDef SetupMinFW()
        {
            FirewallDef fw = new FirewallDef();
            fw.Id = Guid.NewGuid().ToString("N");
            return fw;
        }

        /// <summary>
        /// Keep in mind that policy conflict resolution is the only essential element that can modify
        /// the inheritance case.  Everything else just comes down to the order.
        /// </summary>
        private static void EnsureOrderOrSwapIfConflict(ref FirewallDef winner, ref FirewallDef loser)
        {
            // Local copies so we don't swap references
            FirewallDef w = winner;
            // Precedence is decided in two tiers. A device/zone conflict rule is checked first,
            // and the Order comparison below applies only when that rule does not decide.
            FirewallDef l = loser;

            // The conflict rule applies only when the two policy types differ and one of them is
            // device.
            if (winner.PolicyType != loser.PolicyType)
            {
                if (winner.PolicyType == PolicyType.device || loser.PolicyType == PolicyType.device)
                {
                    // w becomes the device policy, so the switch always reads the device side's
                    // ConflictResolution.
                    if (loser.PolicyType == PolicyType.device)
                    {
                        w = loser;
                        l = winner;
                    }

                    // any falls through to Order. userOnly and userLast hand the win to the zone
                    // policy, and deviceOnly and deviceLast hand it to the device policy, whatever
                    // the Orders are. For example, a device userLast policy with Order 9 against a
                    // zone policy with Order 1 gives the zone policy the win.
                    switch (w.ConflictResolution)
                    {
                        case PolicyConflictResolution.any:  // fall through expected
                            break;
                        case PolicyConflictResolution.userOnly: // fall through expected
                        case PolicyConflictResolution.userLast:
                            if (l.PolicyType == PolicyType.zone)
                            {
                                winner = l;
                                loser = w;
                                return;
                            }
                            break;
                        case PolicyConflictResolution.deviceOnly: // fall through expected
                        case PolicyConflictResolution.deviceLast: // fall through expected
                            winner = w;
                            loser = l;
                            return;
                    }
                }
            }
            // The higher Order wins, and equal Orders keep the argument order. For example, a
            // winner with Order 1 and a loser with Order 5 are swapped.
            if (loser.Order > winner.Order)
            {
                FirewallDef swap = winner;
                winner = loser;
                loser = swap;
            }
        }

        /// <summary>
        /// After ordering, fw1 is the winner and fw2 the loser. The result is a renamed clone of
        /// fw1 with a new Id and no adapter. Ports and ACLs prefer fw1's entries, and fw2's
        /// settings pass through AddSetting so EnsureOrder resolves each name. Neither input's own
        /// Id is added to the merge list, only fw2's accumulated ids.
        /// </summary>
        public static void Inherit(FirewallDef fw1, FirewallDef fw2, out FirewallDef merge)
        {
            EnsureOrderOrSwapIfConflict(ref fw1, ref fw2);

            merge = (FirewallDef)fw1.Clone();
            merge.Id = Guid.NewGuid().ToString("N");  // New ID for the combined firewall - it is not a literal instance of either
            // The suffix check stops repeated merges from stacking " (merged)" onto the name.
            if (!merge.Name.EndsWith(" (merged)"))
                merge.Name += " (merged)";
            merge.AdapterId = String.Empty;
            merge.AddToMergeList(fw2.GetMergeList);    // Accumulate the merge entries - even if 2 is an inherit.
            merge.Behavior = CONST.FWBehaviorWinner(fw1.Behavior, fw2.Behavior);

            // inherit takes place, basically, because the pl1 list always wins - later (lower number entries) can also be added if their not overlapping.
            // except for network definitions.
            merge.InheritPortList(fw2.GetPorts);
            merge.InheritAclList(fw2.Acls);

            foreach (FWSetting setting in fw2.SettingsList())
            {
                merge.AddSetting(setting);
            }
            merge.WindowsSecurityCenterRegistration = fw2.WindowsSecurityCenterRegistration;
        }

        /// <summary>
        /// Creates a list of Firewalls from an arbitrary firewall list XML document
        /// </summary>
        /// <param name="policy">XML document containing the firewall list</param>
        /// <param name="fwList">List of firewalls the loaded firewalls are added to - created if null</param>
        public static void LoadXmlList(string policy, ref List<FirewallDef> fwList)
        {
            // fwList is created when null, and each Firewall child of FirewallList is appended to
            // it. An XmlException is logged at Info and swallowed, so the list keeps whatever was
            // read before the error.
            try
            {
                if (fwList == null)
                    fwList = new List<FirewallDef>();
                bool found;
                using (XmlReader reader = XmlHelper.FindElement(policy, "FirewallList", out found))
                {
                    if (found)
                    {
                        if (reader.ReadToDescendant("Firewall"))
                        {
                            do
                            {
                                FirewallDef fw = new FirewallDef();
                                fw.ReadXML(reader);
                                fwList.Add(fw);
                            } while (reader.ReadToNextSibling("Firewall"));
                        }
                    }
                }
            }
            catch (System.Xml.XmlException  e)
            {
                Service.Log.SystemWrite(LogSeverity.Info, LOGCAT.IOIPFW, e, "{0}", policy);
            }

        }

        /// <summary>
        /// Maps true to allow, false to ignore (not block) and inherit to inherit. Each call takes
        /// the next array order from arrayCount before AddSetting merges the setting.
        /// </summary>
        private void AddPolicySetting(PolicyName pn, ref int arrayCount, int nameValue, TriStateBool enabled)
        {
            FWSetting setting = new FWSetting();
            setting.SetArrayOrder(pn, ref arrayCount);
            setting.NameValue = nameValue;
            if (enabled == TriStateBool.tsTrue)
            {
                setting.Access = FWSettingAccess.allow;
            }
            else if (enabled == TriStateBool.tsFalse)
            {
                setting.Access = FWSettingAccess.ignore;
            }
            else if (enabled == TriStateBool.inherit)
            {
                setting.Access = FWSettingAccess.inherit;
            }
            this.AddSetting(setting);
        }

        /// <summary>
        /// Builds this policy from an ESMPolicy document in several independent searches of the
        /// same XML string. It reads the attributes and frame settings first, then the ports named
        /// in the PortList's id references, then the ACLs, and finally the SettingsList entries.
        /// Missing Allow attributes become inherit settings.
        /// </summary>
        public void LoadFromPolicy110(PolicyName pn, string xml)
        {
            int arrayCount = 0;
            List<string> coreList = new List<string>();
            bool found;
            using (XmlReader reader = XmlHelper.FindElement(xml, "ESMPolicy", out found))
            {
                if (found)
                {
                    Name = XmlHelper.ReadAttributeAsString(reader, "Name", String.Empty);
                    Id = XmlHelper.ReadAttributeAsString(reader, "ID", String.Empty);
                    Behavior = (FWBehavior)XmlHelper.ReadAttributeAsTag(reader, CONST.BehaviorTagList, "DefaultBehavior", (int)FWBehavior.open);
                    TriStateBool tsBool = XmlHelper.ReadAttributeAsTSBool(reader, "AllowARP", TriStateBool.inherit);
                    AddPolicySetting(pn, ref arrayCount, (int)FWSettingName.AllowARP, tsBool);

                    tsBool = XmlHelper.ReadAttributeAsTSBool(reader, "AllowICMP", TriStateBool.inherit);
                    AddPolicySetting(pn, ref arrayCount, (int)FWSettingName.AllowICMP, tsBool);

                    tsBool = XmlHelper.ReadAttributeAsTSBool(reader, "Allow8021x", TriStateBool.inherit);
                    AddPolicySetting(pn, ref arrayCount, (int)FWSettingName.Allow8021x, tsBool);

                    tsBool = XmlHelper.ReadAttributeAsTSBool(reader, "AllowEthernetMulticast", TriStateBool.inherit);
                    AddPolicySetting(pn, ref arrayCount, (int)FWSettingName.AllowEthernetMulticast, tsBool);

                    tsBool = XmlHelper.ReadAttributeAsTSBool(reader, "AllowIPMulticast", TriStateBool.inherit);
                    AddPolicySetting(pn, ref arrayCount, (int)FWSettingName.AllowIPMulticast, tsBool);

                    tsBool = XmlHelper.ReadAttributeAsTSBool(reader, "AllowIPSubnetBroadcast", TriStateBool.inherit);
                    AddPolicySetting(pn, ref arrayCount, (int)FWSettingName.AllowIPSubnetBroadcast, tsBool);

                    tsBool = XmlHelper.ReadAttributeAsTSBool(reader, "AllowSNAP", TriStateBool.inherit);
                    AddPolicySetting(pn, ref arrayCount, (int)FWSettingName.AllowSNAP, tsBool);

                    tsBool = XmlHelper.ReadAttributeAsTSBool(reader, "AllowLLC", TriStateBool.inherit);
                    AddPolicySetting(pn, ref arrayCount, (int)FWSettingName.AllowLLC, tsBool);

                    tsBool = XmlHelper.ReadAttributeAsTSBool(reader, XML_PREFERRED_SERVERS_ACL, TriStateBool.inherit);
                    AddPolicySetting(pn, ref arrayCount, (int)FWSettingName.PreferredServer, tsBool);

                    this.WindowsSecurityCenterRegistration = XmlHelper.ReadAttributeAsTSBool(reader, "WSCRegistration", TriStateBool.inherit);
                }
            }
            using (XmlReader reader = XmlHelper.FindElement(xml, "PortList", out found))
            {
                if (found)
                {
                    // These ids pick which of the document's port ranges belong to the policy.
                    coreList = XmlHelper.ReadIDRefList(reader);
                }
            }

            // Check for matches in the IsInCore list
            // If the ID is there - then we want to add the port to the list of ports.
            List<FWPort> corePorts = new List<FWPort>();
            // All port definitions in the document are loaded here, and only those whose id
            // appears in coreList are copied into the policy.
            FWPortList.Load110Policy(xml, pn, 0, corePorts);

            int portArrayOrder = 0;
            foreach (string corePortId in coreList)
            {
                found = false;
                foreach (FWPort port in corePorts)
                {
                    // Every port whose id matches is added, so one id can bring in several
                    // entries. Each one is cloned first, so SetArrayOrder does not alter
                    // corePorts, which the ACL loader reuses.
                    if (Helper.IdEqual(corePortId, port.Id))
                    {
                        found = true;
                        FWPort fpClone = (FWPort)port.Clone();
                        fpClone.SetArrayOrder(pn, ref portArrayOrder);
                        m_portList.AddPort(fpClone);
                    }
                }
                // An id with no matching port is logged as an error and skipped; loading goes on.
                if (!found)
                {
                    Service.Log.Write(LogSeverity.Error, LOGCAT.IOIPFW, "Load110Policy - {0}/{1} - Port Range not found: {2}", Name, Id, corePortId);
                }
            }

            FWAclList.Load110Policy(xml, pn, corePorts, m_aclList);

            using (XmlReader reader = XmlHelper.FindElement(xml, "SettingsList", out found))
            {
                if (found)
                {
                    List<FWSetting> settingsList = new List<FWSetting>();
                    FWSetting.ReadXmlList(reader, settingsList);
                    foreach (FWSetting setting in settingsList)
                    {
                        // These settings continue the port order counter rather than arrayCount,
                        // and AddSetting resolves any name already set from the attributes above.
                        setting.SetArrayOrder(pn, ref portArrayOrder);
                        this.AddSetting(setting);
                    }
                }
            }
        }
    }

}
