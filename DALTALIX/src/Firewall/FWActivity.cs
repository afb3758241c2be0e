/*
 * Holds one firewall policy activity: the IP, host-name and server-macro addresses it covers, kept
 * in three separate de-duplicated lists. Host names and macros are resolved into IP addresses by
 * the Expand methods, which add their results to a shared expanded list. That expanded list,
 * together with the literal IPs, feeds both the expanded XML output and ExRangeSet, a cached range
 * set that is inverted when ExcludeList is set. FindAddress checks a connection's adapter type,
 * adapter description, address and port against that range set. FWActivityRange ties each IP range
 * to a copy of the activity address it came from, so bounds produced by range-set operations keep
 * their port data.
 */
using System;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.Xml;
using System.Net.Sockets;
using System.Net;
using System.Linq;
using DALTALIX.Op.Firewall;
using DALTALIX.Network;
using DALTALIX.Log;

namespace DALTALIX.Firewall
{
    public class FWActivity : IEnumerable<FWActivityAddress>, System.Collections.IEnumerable, ICloneable
    {
        /// <summary>
        /// Shared by both constructors. Both caches start as null, which means "not computed yet":
        /// m_expanded until some Expand method runs, and m_rangeSet until ExRangeSet is read.
        /// </summary>
        private void Init()
        {
            RuleName = null;
            RuleId = null;
            Tag = 0;
            Id = string.Empty;
            Name = string.Empty;
            Op = RuleOperation.add;
            AdapterType = adapterType.all;
            AdapterNameList = new List<FWAdapterName>();
            ExcludeList = false;
            Source = FWActivitySource.both;
            m_dns = new List<FWActivityAddress>();
            m_ip = new List<FWActivityAddress>();
            m_macro = new List<FWActivityAddress>();
            m_expanded = null;
            m_rangeSet = null;
        }
        /// <summary>
        /// Maps the FWActivitySource values to the strings used for the Source XML attribute. Both
        /// AddXmlAttributes and ReadXml use it, so the same table governs writing and reading.
        /// </summary>
        public TagList[] SourceTags = new TagList[] 
        { 
            new TagList((int)FWActivitySource.send, "send"),
            new TagList((int)FWActivitySource.receive, "receive"),
            new TagList((int)FWActivitySource.both, "both")
        };

        public FWActivity()
        {
            Init();
        }

        /// <summary>
        /// Makes a deep copy. Adapter names and addresses are cloned, and the addresses are
        /// re-added through Add, so the usual de-duplication and per-type filing apply. The
        /// expanded addresses and the range cache are not copied; both start null in the copy.
        /// </summary>
        public FWActivity(FWActivity source)
        {
            Init();
            RuleName = source.RuleName;
            RuleId   = source.RuleId;
            Tag      = source.Tag;
            Id       = source.Id;
            Name     = source.Name;
            Op       = source.Op;
            ExcludeList = source.ExcludeList;
            AdapterType = source.AdapterType;
            Source = source.Source;
            // Adapter names are cloned one by one so the copy and the source never share
            // FWAdapterName instances.
            foreach (FWAdapterName adp in  source.AdapterNameList)
            {
                AdapterNameList.Add((FWAdapterName) adp.Clone());
            }
            ExcludeList = source.ExcludeList;
            foreach (FWActivityAddress addr in source)
            {
                Add((FWActivityAddress)addr.Clone());
            }
        }

        public object Clone()
        {
            return new FWActivity(this);
        }

        public string RuleName { get; set; }
        public string RuleId { get; set; }
        public int Tag { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }
        public RuleOperation Op { get; set; }
        public adapterType AdapterType { get; set; }
        public List<FWAdapterName> AdapterNameList { get; set; }
        public bool ExcludeList { get; set; }
        public FWActivitySource Source { get; set; }

        private List<FWActivityAddress> m_dns;
        private List<FWActivityAddress> m_ip;
        private List<FWActivityAddress> m_macro;
        private List<FWActivityAddress> m_expanded;

        /// <summary>
        /// Adds act only if no entry in the list reports Same with it, so adding an equivalent
        /// address twice leaves the list unchanged. Every real add clears both caches, so
        /// ExRangeSet is rebuilt on its next read.
        /// </summary>
        private void EnsureUnique(List<FWActivityAddress> list, FWActivityAddress act)
        {
            foreach (FWActivityAddress aa in list)
            {
                if (aa.Same(act))
                {
                    // Already in the list.
                    return;
                }
            }
            list.Add(act);
            m_rangeSet = null;
            m_expanded = null;
        }

        /// <summary>
        /// Files the address in the list for its AddrType. Addresses of type mac and zgroup are
        /// dropped without any error, so they never appear in enumeration, XML output or matching.
        /// </summary>
        public void Add(FWActivityAddress act)
        {
            switch (act.AddrType)
            {
                case FWAddressType.dns:
                    EnsureUnique(m_dns, act);
                    break;
                case FWAddressType.ip:
                    EnsureUnique(m_ip, act);
                    break;
                case FWAddressType.macro:
                    EnsureUnique(m_macro, act);
                    break;
                case FWAddressType.mac:
                case FWAddressType.zgroup:
                    break;
            }
        }

        public void AddList(List<FWActivityAddress> list)
        {
            foreach (FWActivityAddress act in list)
            {
                Add(act);
            }
        }

        /// <summary>
        /// List.Remove finds the entry with Equals, not with Same, so only an entry that Equals act
        /// is removed.
        /// </summary>
        public void Remove(FWActivityAddress act)
        {
            switch (act.AddrType)
            {
                case FWAddressType.dns:
                    m_dns.Remove(act);
                    break;
                case FWAddressType.ip:
                    m_ip.Remove(act);
                    break;
                case FWAddressType.macro:
                    m_macro.Remove(act);
                    break;
                case FWAddressType.mac:
                case FWAddressType.zgroup:
                    break;
            }
            m_rangeSet = null;
        }

        /// <summary>
        /// True when host names or macros are present, meaning the IP set is incomplete until
        /// ExpandDNS or ExpandServers/ExpandMacroEnv has run.
        /// </summary>
        public bool ExpansionRequired()
        {
            if (HasDNS())
            {
                return true;
            }
            if (HasMacro())
            {
                return true;
            }
            return false;
        }

        public bool HasDNS()
        {
            if (m_dns.Count > 0)
            {
                return true;
            }
            return false;
        }

        public bool HasMacro()
        {
            if (m_macro.Count > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// True if any of the three stored lists is non-empty. Expanded addresses are not counted.
        /// </summary>
        public bool IsActivitySet()
        {
            if (m_dns.Count > 0)
            {
                return true;
            }
            if (m_ip.Count > 0)
            {
                return true;
            }
            if (m_macro.Count > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Yields the stored addresses in a fixed order: host names, then IPs, then macros.
        /// Expanded addresses are never yielded, so AddXml and the copy constructor see only the
        /// entries that were added directly.
        /// </summary>
        public IEnumerator<FWActivityAddress> GetEnumerator()
        {
            foreach (FWActivityAddress a in m_dns)
            {
                yield return a;
            }
            foreach (FWActivityAddress a in m_ip)
            {
                yield return a;
            }
            foreach (FWActivityAddress a in m_macro)
            {
                yield return a;
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Null until an Expand method has run. After that it holds every IP address produced so
        /// far.
        /// </summary>
        public List<FWActivityAddress> ExpandList
        {
            get
            {
                return m_expanded;
            }
        }

        /// <summary>
        /// Returns the live IP list, not a copy.
        /// </summary>
        public List<FWActivityAddress> IPAddressList
        {
            get
            {
                return m_ip;
            }
        }

        /// <summary>
        /// Resolves each stored host name with the given cache tag and keeps only the IP-typed
        /// results. The results are appended to m_expanded, which is created here if it is still
        /// null. Earlier expanded entries are kept, so calling this again adds the results again.
        /// </summary>
        public void ExpandDNS(int cacheTag)
        {
            m_rangeSet = null;
            List<FWActivityAddress> hostSet = new List<FWActivityAddress>();
            foreach (FWActivityAddress act in m_dns)
            {
                List<FWActivityAddress> results = new List<FWActivityAddress>();
                FWActivityAddress.ExpandDNS(act, cacheTag, results);
                foreach (FWActivityAddress a in results)
                {
                    if (a.AddrType == FWAddressType.ip)
                    {
                        hostSet.Add(a);
                    }
                }
            }
            if (m_expanded == null)
                m_expanded = new List<FWActivityAddress>();
            m_expanded.AddRange(hostSet);
        }

        /// <summary>
        /// Collects the expansions of all macros into one results list. IP results are kept
        /// directly. Every other result goes through a DNS expansion, and only its IP outputs are
        /// kept. Example: a macro that yields one IP and one host name resolving to two IPs adds
        /// three entries to m_expanded.
        /// </summary>
        public void ExpandServers(List<PreferredServer> serverList, Dictionary<string, List<List<string>>> serverCollection, int cacheTag)
        {
            m_rangeSet = null;
            List<FWActivityAddress> hostSet = new List<FWActivityAddress>();
            // A single results list is shared across all macros, so the second loop resolves the
            // combined output once.
            List<FWActivityAddress> results = new List<FWActivityAddress>();
            foreach (FWActivityAddress act in m_macro)
            {
                FWActivityAddress.ExpandServers(act, serverList, serverCollection, results);
            }
            foreach (FWActivityAddress a in results)
            {
                if (a.AddrType == FWAddressType.ip)
                {
                    hostSet.Add(a);
                }
                else
                {
                    List<FWActivityAddress> dnsResults = new List<FWActivityAddress>();
                    FWActivityAddress.ExpandDNS(a, cacheTag, dnsResults);
                    foreach (FWActivityAddress aa in dnsResults)
                    {
                        if (aa.AddrType == FWAddressType.ip)
                        {
                            hostSet.Add(aa);
                        }
                    }
                }
            }
            if (m_expanded == null)
                m_expanded = new List<FWActivityAddress>();
            m_expanded.AddRange(hostSet);
        }

        /// <summary>
        /// Works like ExpandServers, but the macros are expanded against the given NIC and adapter
        /// environment instead of the server list. Non-IP results are still resolved through DNS
        /// before being appended to m_expanded.
        /// </summary>
        public void ExpandMacroEnv(I_NIC nic, AdapterEnv env, int cacheTag)
        {
            m_rangeSet = null;
            List<FWActivityAddress> hostSet = new List<FWActivityAddress>();
            List<FWActivityAddress> results = new List<FWActivityAddress>();
            foreach (FWActivityAddress act in m_macro)
            {
                FWActivityAddress.ExpandMacroEnv(act, nic, env, results);
            }
            foreach (FWActivityAddress a in results)
            {
                if (a.AddrType == FWAddressType.ip)
                {
                    hostSet.Add(a);
                }
                else
                {
                    List<FWActivityAddress> dnsResults = new List<FWActivityAddress>();
                    FWActivityAddress.ExpandDNS(a, cacheTag, dnsResults);
                    foreach (FWActivityAddress aa in dnsResults)
                    {
                        if (aa.AddrType == FWAddressType.ip)
                        {
                            hostSet.Add(aa);
                        }
                    }
                }
            }
            if (m_expanded == null)
                m_expanded = new List<FWActivityAddress>();
            m_expanded.AddRange(hostSet);
        }

        /// <summary>
        /// Writes the activity with only IP addresses: first the literal IPs, then any expanded
        /// ones. Host-name and macro entries are left out because their resolved forms are already
        /// in m_expanded. If no Expand method has run, only the literal IPs appear.
        /// </summary>
        public XmlNode AddExpandedXml(XmlNode parent)
        {
            XmlNode fwActivityNode = AddXmlAttributes(parent);
            XmlNode addressListNode = XmlHelper.AddElement( XML_ADDRESS_LIST, string.Empty, fwActivityNode, null);
            foreach (FWActivityAddress act in m_ip)
            {
                AddExpandedAddress( addressListNode, act);
            }
            if (m_expanded != null)
            {
                foreach (FWActivityAddress act in m_expanded)
                {
                    AddExpandedAddress(addressListNode, act);
                }
            }
            if (AdapterNameList.Count > 0)
            {
                FWAdapterName.AddXmlList(fwActivityNode, AdapterNameList);
            }
            return fwActivityNode;
        }

        /// <summary>
        /// Every entry must be an IP address, which the assert reports. If GetRange gives different
        /// low and high bounds, the value is written as explicit bounds instead. A copy is written,
        /// so the stored address is never altered.
        /// </summary>
        private static void AddExpandedAddress(XmlNode listNode, FWActivityAddress addr)
        {
            Service.Assert(addr.AddrType == FWAddressType.ip, LogCat.Firewall,
                    "{0} is not an IP address, it's a {1}", addr.Value, addr.AddrType);
            string value = addr.Value;
            string valueEnd = addr.ValueEnd;
            DALTALIX.Set.IPV6Range ip6Range = DALTALIX.Set.IPV6Range.GetRange(value);
            if (ip6Range.Low != ip6Range.High)
            {
                value = ip6Range.Low;
                valueEnd = ip6Range.High;
            }
            FWActivityAddress xaddr = new FWActivityAddress(addr);
            xaddr.Value = value;
            xaddr.ValueEnd = valueEnd;
            xaddr.AddXml(listNode);
        }

         // actual activityRangeSet set
        private DALTALIX.Set.StringRangeSet m_rangeSet = null;

        /// <summary>
        /// Built lazily from the literal and expanded IPs, then cached until the next real Add,
        /// Remove or Expand call clears it. When ExcludeList is false, the set holds the listed ranges as they are. When
        /// it is true, the set holds the gaps between them, from the family's minimum to its
        /// maximum address.
        /// </summary>
        public DALTALIX.Set.StringRangeSet ExRangeSet
        {
            get
            {
                if (m_rangeSet == null)
                {
                    DALTALIX.Set.StringRangeSet ruleRangeSet = new DALTALIX.Set.StringRangeSet();
                    foreach (FWActivityAddress addr in m_ip)
                    {
                        ruleRangeSet.Add(new FWActivityRange(addr));
                    }
                    if (m_expanded != null)
                    {
                        foreach (FWActivityAddress addr in m_expanded)
                        {
                            ruleRangeSet.Add(new FWActivityRange(addr));
                        }
                    }
                    if (ExcludeList)
                    {
                        DALTALIX.Set.StringRangeSet origRangeSet = ruleRangeSet;
                        ruleRangeSet = new DALTALIX.Set.StringRangeSet();

                        IPAddress minIp = IPAddress.Parse(!origRangeSet.Any() || ((FWActivityRange)origRangeSet.First()).LowAddress.AddressFamily == AddressFamily.InterNetwork ? "0.0.0.1" : "::1");
                        IPAddress maxIp = IPAddress.Parse(minIp.AddressFamily == AddressFamily.InterNetwork ? "255.255.255.255" : "FFFF:FFFF:FFFF:FFFF:FFFF:FFFF:FFFF:FFFF");
                        foreach (FWActivityRange range in origRangeSet)
                        {
                            // The gap entry is a clone of the range's address, so it keeps that
                            // address's other settings. Only its bounds change, and its ports are
                            // inverted if ports were set.
                            FWActivityAddress a = (FWActivityAddress)range.Address.Clone();
                            if (!range.LowAddress.Equals(minIp))
                            {
                                // fill in gap from last range
                                a.Value = minIp.ToString();
                                a.ValueEnd = range.LowAddress.Decrement().ToString();
                                if (a.PortsSet)
                                {
                                    a.InvertPorts();
                                }
                                ruleRangeSet.Add(new FWActivityRange(a));
                            }
                            else
                            {
                                // When a range starts exactly at minIp there is no gap before it.
                                // The range itself is added only if ports were set, with those
                                // ports inverted.
                                if (a.PortsSet)
                                {
                                    a.InvertPorts();
                                    ruleRangeSet.Add(new FWActivityRange(a));
                                }
                            }
                            // The next gap starts one address above the current range's end.
                            minIp = range.HighAddress.Increment();
                        }
                        // After a last range that ends at maxIp, minIp has wrapped to the lowest address.
                        if (!minIp.Equals(maxIp.Increment()))
                        {
                            ruleRangeSet.Add(new FWActivityRange(new FWActivityAddress{
                                AddrType = FWAddressType.ip,
                                Value = minIp.ToString(), 
                                ValueEnd = maxIp.ToString()
                            }));
                        }
                    }
                    m_rangeSet = ruleRangeSet;
                }
                return m_rangeSet;
            }
        }

        #region XML

        /// <summary>
        /// Writes the attributes, then every stored address in enumeration order, then any adapter
        /// names. The inverted list is written only when ExcludeList and includeInvertedRange are
        /// both true. Reading ExRangeSet to produce it builds and caches the range set as a side
        /// effect.
        /// </summary>
        public XmlNode AddXml(XmlNode parent, bool includeInvertedRange)
        {
            XmlNode fwActivityNode = AddXmlAttributes(parent);
            XmlNode addressListNode = XmlHelper.AddElement( XML_ADDRESS_LIST, string.Empty, fwActivityNode, null);
            foreach (FWActivityAddress addr in this)
            {
                addr.AddXml(addressListNode);
            }
            if (AdapterNameList.Count > 0)
            { 
                FWAdapterName.AddXmlList(fwActivityNode, AdapterNameList);
            }
            if (ExcludeList && includeInvertedRange)
            {
                // create (inverted) address list.
                XmlNode invertListNode = XmlHelper.AddElement(XML_INVERT_ADDRESS_LIST, string.Empty, fwActivityNode, null);
                foreach (DALTALIX.Set.IStringRange r in ExRangeSet)
                {
                    ((FWActivityRange)r).Address.AddXml(invertListNode);
                }
            }
            return fwActivityNode;
        }
        
        /// <summary>
        /// Creates the Activity element and writes its attributes. RuleID, Tag, Op, AdapterType,
        /// Exclude and Source are always written. RuleName, ID and Name are skipped when null or
        /// empty, and ReadXml then reads them back as empty strings.
        /// </summary>
        private XmlNode AddXmlAttributes(XmlNode parent)
        {
            XmlNode fwActivityNode = XmlHelper.AddElement(XML_GROUP, string.Empty, parent, null);
            if (!string.IsNullOrEmpty(RuleName))
            {
                XmlHelper.AddAttribute<string>("RuleName", RuleName, fwActivityNode);
            }
            XmlHelper.AddAttribute<string>("RuleID", RuleId, fwActivityNode);
            XmlHelper.AddAttributeAsInt("Tag", Tag, fwActivityNode);
            if (!string.IsNullOrEmpty(Id))
            {
                XmlHelper.AddAttribute<string>("ID", Id, fwActivityNode);
            }
            if (!string.IsNullOrEmpty(Name))
            {
                XmlHelper.AddAttribute<string>("Name", Name, fwActivityNode);
            }
            XmlHelper.AddAttributeAsTag(RuleCommon.OpTagList, "Op", (int)Op, fwActivityNode);
            XmlHelper.AddAttributeAsTag(DALTALIX.HDC.VAPolicyConst.VirtualTypeTags, "AdapterType", (int)AdapterType, fwActivityNode);
            XmlHelper.AddAttributeAsBool("Exclude", ExcludeList, fwActivityNode);
            XmlHelper.AddAttributeAsTag(SourceTags, "Source", (int)Source, fwActivityNode);
            return fwActivityNode;
        }

        public const string XML_GROUP_LIST = "ActivityList";
        public const string XML_GROUP = "Activity";
                     
        public const string XML_ADDRESS_LIST = "AddressList";
        public const string XML_VALUE =         "Address";
        public const string XML_INVERT_ADDRESS_LIST = "InvertAddressList";

        /// <summary>
        /// Reads the Address elements under an AddressList into the activity, passing each one
        /// through Add. Other child elements are skipped.
        /// </summary>
        public void ReadAddressList(XmlReader reader)
        {
            using (XmlReader subReader = reader.ReadSubtree())
            {
                // The first Read places the subtree reader on the AddressList element itself, and
                // the loop then starts at its children.
                subReader.Read();
                while (subReader.Read())
                {
                    if (subReader.NodeType != XmlNodeType.Element)
                    {
                        continue;
                    }
                    if (subReader.Name == XML_VALUE)
                    {
                        using (XmlReader valueSubReader = reader.ReadSubtree())
                        {
                            valueSubReader.Read();
                            FWActivityAddress a = new FWActivityAddress();
                            a.ReadXml(subReader);
                            Add(a);
                            continue;
                        }
                    }
                    // Opening a subtree reader and disposing it straight away moves past the
                    // unknown element, so its children are not treated as addresses.
                    using (XmlReader unknownSubReader = reader.ReadSubtree())
                    {
                        continue;
                    }
                }
            }
        }
        
        /// <summary>
        /// Attributes have to be read while the reader is still on the Activity element, before the
        /// subtree is opened. Missing attributes take the defaults given here, which match Init
        /// except for RuleId and RuleName: those become empty strings rather than null.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            RuleId = XmlHelper.ReadAttributeAsString(reader, "RuleID", string.Empty);
            RuleName = XmlHelper.ReadAttributeAsString(reader, "RuleName", string.Empty);
            Tag = XmlHelper.ReadAttributeAsInt(reader, "Tag", 0);
            Id = XmlHelper.ReadAttributeAsString(reader, "ID", string.Empty);
            Name = XmlHelper.ReadAttributeAsString(reader, "Name", string.Empty);
            Op = (RuleOperation)XmlHelper.ReadAttributeAsTag(reader, RuleCommon.OpTagList, "Op", 0);
            AdapterType = (adapterType) XmlHelper.ReadAttributeAsTag(reader, DALTALIX.HDC.VAPolicyConst.VirtualTypeTags, "AdapterType", (int)adapterType.all);
            ExcludeList = XmlHelper.ReadAttributeAsBool(reader, "Exclude", false);
            Source = (FWActivitySource) XmlHelper.ReadAttributeAsTag(reader, SourceTags, "Source", (int)FWActivitySource.both);
            using (XmlReader subreader = reader.ReadSubtree())
            {
                // Places the subtree reader on the Activity element so the loop only visits its
                // child elements.
                subreader.Read();
                while (subreader.Read())
                {
                    if (subreader.NodeType != XmlNodeType.Element)
                    {
                        continue;
                    }
                    if (subreader.Name == XML_ADDRESS_LIST)
                    {
                        ReadAddressList(subreader);
                    }
                    else if (subreader.Name == "AdapterNameList")
                    {
                        FWAdapterName.ReadXmlList(reader, AdapterNameList);
                   }
                    else
                    {
                        using (XmlReader unknownSubReader = subreader.ReadSubtree())
                        {
                            continue;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The first range that contains the address decides the result. If that range's address
        /// has no matching port, the result is null, even when a later range would match.
        /// </summary>
        public FWActivityAddress FindAddress(IPAddress addr, FWPortType pType, ushort port)
        {
            foreach (DALTALIX.Set.IStringRange r in ExRangeSet)
            {
                if (((FWActivityRange)r).Contains(addr))
                {
                    if (((FWActivityRange)r).Address.FindPort(pType, port) != null)
                    {
                        return ((FWActivityRange)r).Address;
                    }
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Filters in order: adapter type first, then adapter names, then address and port. A
        /// failed step skips the rest and returns null. An AdapterType of all accepts any adapter
        /// type.
        /// </summary>
        public FWActivityAddress FindAddress(adapterType aType, string adpDescription, IPAddress addr, FWPortType pType, ushort port)
        {
            FWActivityAddress w = null;
            bool match = true;
            if (match)
            {
                if (AdapterType != adapterType.all)
                {
                    if (AdapterType != aType)
                    {
                        match = false;
                    }
                }
            }
            if (match)
            {
                // When names are listed, at least one entry must accept the description. An entry
                // accepts when its value appears in the description, ignoring case, and it is not
                // an exclude entry. An exclude entry accepts when its value does not appear.
                // Example: one exclude entry "virtual" rejects the description "Virtual Ethernet"
                // and accepts "Intel Ethernet".
                if (AdapterNameList.Count > 0)
                {
                    bool OneMatched = false;
                    foreach (FWAdapterName adpn in AdapterNameList)
                    {
                        if (adpDescription.IndexOf(adpn.value, StringComparison.InvariantCultureIgnoreCase) >= 0)
                        {
                            if (!adpn.exclude)
                            {
                                OneMatched = true;
                                break;
                            }
                        }
                        else
                        {
                            if (adpn.exclude)
                            {
                                OneMatched = true;
                                break;
                            }
                        }
                    }
                    if (!OneMatched)
                    {
                        match = false;
                    }
                }
            }
            if (match )
            {
                w = FindAddress(addr, pType, port);
            }
            return w;
        }


        /// <summary>
        /// Reads every Activity element under the current element into a new FWActivity. Unknown
        /// elements are skipped by opening and disposing their subtree.
        /// </summary>
        public static List<FWActivity> ReadList(XmlReader reader)
        {
            List<FWActivity> list = new List<FWActivity>();
            using (XmlReader subReader = reader.ReadSubtree())
            {
                subReader.Read();  // Must call read
                while (subReader.Read())
                {
                    if ( subReader.NodeType != XmlNodeType.Element)
                    {
                        continue;
                    }
                    if (subReader.Name == XML_GROUP)
                    {
                        FWActivity i = new FWActivity();
                        i.ReadXml( subReader);
                        list.Add( i);
                        continue;
                    }
                    using (XmlReader unknownSubReader = subReader.ReadSubtree())
                    {
                        continue;
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Looks for the ActivityList element in the XML string and returns an empty list when it
        /// is not found.
        /// </summary>
        public static List<FWActivity> ReadList(string xml)
        {
            bool found;
            using (XmlReader reader = XmlHelper.FindElement(xml, XML_GROUP_LIST, out found))
            {
                if (found)
                {
                    return ReadList(reader);
                }
                return (new List<FWActivity>());
            }
        }

        /// <summary>
        /// Writes an ActivityList element containing each activity's stored entries. The
        /// includeInvertRange flag is passed on to every activity.
        /// </summary>
        public static XmlNode AddList(XmlNode parent, List<FWActivity> list, bool includeInvertRange)
        {
            XmlNode fwGroupListNode = XmlHelper.AddElement( XML_GROUP_LIST, string.Empty, parent, null);
            foreach (FWActivity activity in list)
            {
                activity.AddXml(fwGroupListNode, includeInvertRange);
            }
            return fwGroupListNode;
        }

        /// <summary>
        /// Writes an ActivityList element in which each activity carries only its literal and
        /// expanded IP addresses.
        /// </summary>
        public static XmlNode AddExpandedList(XmlNode parent, List<FWActivity> list)
        {
            XmlNode fwGroupListNode = XmlHelper.AddElement( XML_GROUP_LIST, string.Empty, parent, null);
            foreach (FWActivity activity in list)
            {
                activity.AddExpandedXml(fwGroupListNode);
            }
            return fwGroupListNode;
        }

        #endregion
    }

    /// <summary>
    /// An IP range that keeps a copy of the activity address it stands for. Ranges built or merged
    /// by the range set still point back to their address, including its ports.
    /// </summary>
    public class FWActivityRange : DALTALIX.Set.ExIPRange
    {
        public FWActivityRange (FWActivityAddress addr)
            : base(addr.Value, addr.ValueEnd.IsBlank() ? addr.Value : addr.ValueEnd)
        {
            Service.Assert(addr.AddrType == FWAddressType.ip, LogCat.Firewall,
                "{0} is not an IP address, it's a {1}", addr.Value, addr.AddrType);
            Address = (FWActivityAddress) addr.Clone();
        }

        public FWActivityRange(FWActivityRange that)
            : base(that)
        {
            Address = (FWActivityAddress) that.Address.Clone();
        }

        /// <summary>
        /// Used when the range set splits or trims a range. The cloned address takes the new low
        /// and high bounds, so its Value and ValueEnd always match the range.
        /// </summary>
        public FWActivityRange(FWActivityRange that, byte[] low, byte[] high)
            : base(low, high)
        {
            Address = (FWActivityAddress) that.Address.Clone();
            Address.Value = LowAddress.ToString();
            Address.ValueEnd = HighAddress.ToString();
        }

        public override object Clone()
        {
            return new FWActivityRange(this);
        }

        public override object Clone(byte[] low, byte[] high)
        {
            return new FWActivityRange(this, low, high);
        }

        /// <summary>
        /// Builds the combined range from the new bounds and this range's address. The added
        /// range's address is then merged into it through FWActivityAddress.Merge.
        /// </summary>
        public override object Merge(byte[] low, byte[] high, DALTALIX.Set.IStringRange addition)
        {
            FWActivityRange that = (FWActivityRange)addition;
            FWActivityRange newRange = new FWActivityRange(this, low, high);
            FWActivityAddress.Merge( newRange.Address, that.Address);
            return newRange;
        }

        public FWActivityAddress Address { get; set; }
    }

}
