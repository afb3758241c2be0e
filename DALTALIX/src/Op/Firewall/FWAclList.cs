/*
 * Keeps firewall access rules in four groups chosen by address kind: host-name rules, IP-range
 * rules, hardware-address rules and macro rules. Add sends each rule to its group. Host-name,
 * hardware-address and macro rules that share a value are merged into one. IP rules are wrapped
 * and placed in a range set. Enumeration walks the groups in a fixed order and gives back the
 * plain rules, which the query methods use. The static loader parses AccessControl elements from
 * the older policy XML and turns each address into its own rule, with cloned port ranges, before
 * handing it to Add.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using DALTALIX.Log;
using DALTALIX.Set;

namespace DALTALIX.Op.Firewall
{
    public class FWAclList
        : IEnumerable<FWAcl>,
          IEnumerable,
          ICloneable
    {
        public FWAclList()
        {
        }
        /// <summary>
        /// Clones each rule from the source and sends it back through Add, so the copy is grouped
        /// and merged the same way and shares no rule objects with the source.
        /// </summary>
        public FWAclList(FWAclList source)
            : this()
        {
            foreach (var aclItem in source)
            {
                Add((FWAcl)aclItem.Clone());
            }
        }
        #region ICloneable Members

        public object Clone()
        {
            return new FWAclList(this);
        }

        #endregion

        /// <summary>
        /// Only the first existing rule whose value matches is replaced. The rule returned by
        /// FWAcl.OrderedBehavior is added at the end of the list, so a merged rule moves behind
        /// rules that were added after it.
        /// </summary>
        private void AddWithReplacement(List<FWAcl> list, FWAcl newACL)
        {
            FWAcl addAcl = null;
            FWAcl removeAcl = null;

            foreach (var existingAcl in list)
            {
                // The comparison ignores case, so values "Server1" and "SERVER1" count as the same
                // address and are merged.
                if (string.Compare(existingAcl.Value, newACL.Value, true) == 0)
                {
                    addAcl = FWAcl.OrderedBehavior(existingAcl, newACL);
                    removeAcl = existingAcl;
                    break;
                }
            }

            if (addAcl != null)
            {
                list.Remove(removeAcl);
                list.Add(addAcl);
            }
            else
            {
                list.Add(newACL);
            }
        }

        /// <summary>
        /// IP rules are not merged here. Each one is wrapped in an OrderedFirewallIPACLRange and
        /// handed to the range set, which decides how it is stored.
        /// </summary>
        private void AddAddressRange(StringRangeSet set, FWAcl newACL)
        {
            OrderedFirewallIPACLRange range = new OrderedFirewallIPACLRange(newACL);

            set.Add(range);
        }

        public void Add(FWAcl acl)
        {
            // Address kinds with no case here, and subnet rules, go into no group, so later
            // enumeration never returns them.
            switch (acl.AddrType)
            {
                case FWAddressType.dns:
                    {
                        Service.Log.Write(LogSeverity.Trace2, LogCat.Op, "Adding DNS");
                        // Host-name rules and host-name-with-hardware-address rules share one
                        // list, so the two kinds merge with each other when their values match.
                        AddWithReplacement(m_dnsAcls, acl);
                        break;
                    }
                case FWAddressType.dnsmac:
                    {
                        Service.Log.Write(LogSeverity.Trace2, LogCat.Op, "Adding DNSMAC");
                        AddWithReplacement(m_dnsAcls, acl);
                        break;
                    }
                case FWAddressType.ip:
                    {
                        Service.Log.Write(LogSeverity.Trace2, LogCat.Op, "Adding IP");
                        AddAddressRange(m_ipAcls, acl);
                        break;
                    }
                case FWAddressType.ipmac:
                    {
                        Service.Log.Write(LogSeverity.Trace2, LogCat.Op, "Adding IPMAC");
                        AddAddressRange(m_ipAcls, acl);
                        break;
                    }
                case FWAddressType.mac:
                    {
                        Service.Log.Write(LogSeverity.Trace2, LogCat.Op, "Adding MAC");
                        AddWithReplacement(m_macAcls, acl);
                        break;
                    }
                case FWAddressType.macro:
                    {
                        Service.Log.Write(LogSeverity.Trace2, LogCat.Op, "Adding MACRO");
                        AddWithReplacement(m_macroAcls, acl);
                        break;
                    }
                case FWAddressType.subnet:
                    {
                        break;
                    }
            }
        }

        public void AddList(List<FWAcl> list)
        {
            foreach (var item in list)
            {
                Add(item);
            }
        }

        /// <summary>
        /// Only host-name and macro rules make this true. A list with nothing but IP and
        /// hardware-address rules never needs expansion.
        /// </summary>
        public bool ExpansionRequired()
        {
            if (HasDNS())
                return true;

            if (HasMacro())
                return true;

            return false;
        }

        public bool HasDNS()
        {
            return m_dnsAcls.Count > 0;
        }

        public bool HasMacro()
        {
            return m_macroAcls.Count > 0;
        }

        /// <summary>
        /// Returns false for an empty list, and also when every added rule was of a kind that Add
        /// does not store.
        /// </summary>
        public bool IsAclSet()
        {
            return
                m_dnsAcls.Count > 0 ||
                m_ipAcls.Count > 0 ||
                m_macAcls.Count > 0 ||
                m_macroAcls.Count > 0;
        }

        /// <summary>
        /// Returns true as soon as any rule's effect differs from the given behaviour, and false
        /// for an empty list. Port-defined rules count only through ports that do not inherit.
        /// Trusted rules differ unless the behaviour is open, and every other rule behaviour
        /// differs unless it is closed. For example, with behaviour closed, a single trusted rule
        /// returns true, while a port-defined rule whose ports are all inherit or closed does not.
        /// </summary>
        public bool CheckACLPortControlled(FWBehavior behavior)
        {
            foreach (var acl in this)
            {
                if (acl.Behavior == FWAclBehavior.portDefined)
                {
                    foreach (FWPort port in acl)
                    {
                        if (port.Behavior != FWBehavior.inherit &&
                            port.Behavior != behavior)
                        {
                            return true;
                        }
                    }
                }
                else if (acl.Behavior == FWAclBehavior.trusted)
                {
                    if (behavior != FWBehavior.open)
                    {
                        return true;
                    }
                }
                else
                {
                    if (behavior != FWBehavior.closed)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        #region IEnumerable<FWAcl> Members

        /// <summary>
        /// Yields lazily in the fixed order host-name, IP, hardware address, macro. Adding rules
        /// while a foreach over this list is running modifies the underlying lists and makes the
        /// enumeration fail.
        /// </summary>
        public IEnumerator<FWAcl> GetEnumerator()
        {
            foreach (var item in m_dnsAcls)
            {
                yield return item;
            }

            // The range set holds only the wrappers made by AddAddressRange, so the cast holds,
            // and the rule is taken back out of its wrapper.
            foreach (OrderedFirewallIPACLRange item in m_ipAcls)
            {
                yield return item.Acl;
            }

            foreach (var item in m_macAcls)
            {
                yield return item;
            }

            foreach (var item in m_macroAcls)
            {
                yield return item;
            }
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion

        /// <summary>
        /// Holds the raw attribute text of one NetworkAddress element until Read110Acls turns it
        /// into a rule.
        /// </summary>
        private class FWAddress110
        {
            public FWAddress110()
            {
                AddrType = string.Empty;
                AddrValue = string.Empty;
                MAC = string.Empty;
            }

            public string AddrType { get; set; }
            public string AddrValue { get; set; }
            public string AddrValueEnd { get; set; }
            public string MAC { get; set; }
        }

        /// <summary>
        /// The reader must be on a NetworkAddressList element. Attributes that are missing are read
        /// as empty strings, so an address with no ValueEnd has a blank end value.
        /// </summary>
        private static void NetworkAddressList(XmlReader reader, List<FWAddress110> addrList)
        {
            using (var subReader = reader.ReadSubtree())
            {
                subReader.Read(); // Skip NetworkAddressList element

                while (subReader.Read())
                {
                    if (subReader.NodeType == XmlNodeType.Element)
                    {
                        if (subReader.Name == "NetworkAddress")
                        {
                            var address = new FWAddress110();
                            address.AddrType = XmlHelper.ReadAttributeAsString(subReader, "Type", string.Empty);
                            address.AddrValue = XmlHelper.ReadAttributeAsString(subReader, "Value", string.Empty);
                            address.AddrValueEnd = XmlHelper.ReadAttributeAsString(subReader, "ValueEnd", string.Empty);
                            address.MAC = XmlHelper.ReadAttributeAsString(subReader, "MAC", string.Empty);

                            addrList.Add(address);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A missing isEnabled attribute counts as enabled, while disabled entries add nothing.
        /// Every address in the entry becomes a separate rule that shares the entry's behaviour and
        /// port references.
        /// </summary>
        private static void Read110Acls(XmlReader reader, PolicyName pn, ref int arrayOrder, List<FWPort> portList, FWAclList aclList)
        {
            if (XmlHelper.ReadAttributeAsBool(reader, "isEnabled", true))
            {
                var name = string.Empty;
                var id = XmlHelper.ReadAttributeAsString(reader, "ID", string.Empty);
                // An unknown Behavior tag falls back to the value at index 0.
                var behavior = (FWAclBehavior)XmlHelper.ReadAttributeAsTag(reader, FWAcl.FWAclBehaviorTags, "Behavior", 0);

                var portRefList = new List<string>();
                var addrList = new List<FWAddress110>();

                using (var subReader = reader.ReadSubtree())
                {
                    while (subReader.Read())
                    {
                        if (subReader.NodeType == XmlNodeType.Element)
                        {
                            if (subReader.Name == "NameDesc")
                            {
                                name = XmlHelper.ReadNameDesc(subReader);
                            }
                            else if (subReader.Name == "NetworkAddressList")
                            {
                                NetworkAddressList(subReader, addrList);
                            }
                            else if (subReader.Name == "PortRuleList")
                            {
                                // A later PortRuleList element replaces the references read from
                                // an earlier one.
                                portRefList = XmlHelper.ReadIDRefList(subReader);
                            }
                        }
                    }
                }

                foreach (var address in addrList)
                {
                    var acl = new FWAcl();
                    acl.Behavior = behavior;
                    // An unknown address type text also falls back to index 0.
                    acl.AddrType = (FWAddressType)TagList.Find(FWAcl.FWAddressTypeTags, address.AddrType, 0);

                    // An IP-typed value that does not parse as an IP address is kept as a
                    // host-name rule, and IPMAC becomes DNSMAC, so it is merged and expanded with
                    // the other host names.
                    if ((acl.AddrType == FWAddressType.ip) || (acl.AddrType == FWAddressType.ipmac))
                    {
                        if (Helper.IsIPAddress(address.AddrValue))
                        {
                            // A single address with no end is turned into the low and high
                            // addresses of the range that IPV6Range.GetRange computes for it.
                            if (address.AddrValueEnd.IsBlank())
                            {
                                var range = IPV6Range.GetRange(address.AddrValue);

                                acl.Value = range.LowAddress.ToString();
                                acl.ValueEnd = range.HighAddress.ToString();
                            }
                            else
                            {
                                acl.Value = address.AddrValue;
                                acl.ValueEnd = address.AddrValueEnd;
                            }
                        }
                        else
                        {
                            if (acl.AddrType == FWAddressType.ip)
                            {
                                acl.AddrType = FWAddressType.dns;
                            }
                            else
                            {
                                acl.AddrType = FWAddressType.dnsmac;
                            }

                            acl.Value = address.AddrValue;
                            acl.ValueEnd = address.AddrValueEnd;
                        }
                    }
                    else
                    {
                        acl.Value = address.AddrValue;
                        acl.ValueEnd = address.AddrValueEnd;
                    }

                    acl.Mac = address.MAC;
                    // arrayOrder is passed by ref and shared across every rule in the policy. This
                    // call comes before the port loop because each port clone copies
                    // acl.ArrayOrder into AclOrder.
                    acl.SetArrayOrder(pn, ref arrayOrder);

                    // Port order starts again at 0 for every rule, so each rule's ports are
                    // numbered 0, 1, 2 and so on.
                    var portOrder = 0;
                    foreach (var portRef in portRefList)
                    {
                        var found = false;
                        // Every port whose id matches is added, so duplicate ids in portList give
                        // duplicate port ranges. Each port is cloned so that every rule owns its
                        // own copy with its own order values.
                        foreach (var port in portList)
                        {
                            if (Helper.IdEqual(portRef, port.Id))
                            {
                                found = true;
                                var clone = (FWPort)port.Clone();
                                clone.SetArrayOrder(acl.PN, ref portOrder);
                                clone.AclOrder = acl.ArrayOrder;
                                acl.AddPortRange(clone);
                            }
                        }
                        // A missing port reference is logged and skipped, but the rule is still
                        // added without that port range.
                        if (!found)
                        {
                            Service.Log.Write(LogSeverity.Warning, LogCat.Op, "Read110Acls - {0}/{1} - Port Range not found: {2}", name, id, portRef);
                        }
                    }

                    aclList.Add(acl);
                }
            }
        }

        /// <summary>
        /// Rules are added into the list the caller passes in, so rules already there are merged
        /// with the loaded ones. When the XML has no AccessControlList element, nothing is added.
        /// </summary>
        public static void Load110Policy(string xml, PolicyName pn, List<FWPort> portList, FWAclList aclList)
        {
            int arrayOrder = 0;
            bool exists;
            using (var subReader = XmlHelper.FindElement(xml, "AccessControlList", out exists))
            {
                if (exists)
                {
                    using (var xmlReader = subReader.ReadSubtree())
                    {
                        while (xmlReader.Read())
                        {
                            if ((xmlReader.NodeType == XmlNodeType.Element) && (xmlReader.Name == "AccessControl"))
                            {
                                Read110Acls(xmlReader, pn, ref arrayOrder, portList, aclList);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Host-name and host-name-with-hardware-address rules, kept in insertion order apart from
        /// merged rules, which move to the end.
        /// </summary>
        private List<FWAcl> m_dnsAcls = new List<FWAcl>();
        /// <summary>
        /// IP rules, each stored as an OrderedFirewallIPACLRange wrapper.
        /// </summary>
        private StringRangeSet m_ipAcls = new StringRangeSet();
        private List<FWAcl> m_macAcls = new List<FWAcl>();
        private List<FWAcl> m_macroAcls = new List<FWAcl>();
    }
}
