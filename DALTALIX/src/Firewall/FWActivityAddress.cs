/*
 * Describes one firewall address entry: its kind (IP, macro or DNS), a value with an optional end
 * value, and a list of port ranges. The entry can be read from and written to XML, compared with
 * another entry and searched for a port. The static Expand methods turn one entry into concrete
 * entries in a list the caller supplies. ExpandServers does this for server-list macros using
 * preferred servers, ExpandMacroEnv for adapter-based macros using the adapter environment, and
 * ExpandDNS by resolving a name through the address cache. Each expanded entry starts as a clone
 * of the input, so its ports and end value carry over before its type and value are replaced.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using XmlUtils;
using System.Net;
using DALTALIX.Log;
using DALTALIX.Op.Firewall;
using DALTALIX.Network;

namespace DALTALIX.Firewall
{
    public class FWActivityAddress : IEnumerable<FWPort>, ICloneable
    {
        public const string XML_ATTR_ADDRESS_TYPE = "AddressType";

        /// <summary>
        /// Maps address type numbers to the names used in the AddressType attribute; ReadXml falls
        /// back to 0 when the attribute is missing.
        /// </summary>
        public static TagList[] FWAddressTypeTags =
        {
            new TagList(0, "NOTSET"),
            new TagList(1, "IP"),
            new TagList(3, "MACRO"),
            new TagList(4, "DNS")
        };

        private FWPortList m_portList;

        /// <summary>
        /// True for a string of at least three characters wrapped in square brackets, so "[]" is
        /// not a macro but "[x]" is; IsMacro applies the same test to Value.
        /// </summary>
        public static bool ISMACRO(string addr)
        {
            return (addr != null && addr.Length > 2 && addr[0] == '[' && addr[addr.Length - 1] == ']');
        }

        private void Init()
        {
            AddrType = FWAddressType.ip;
            Value = string.Empty;
            ValueEnd = string.Empty;
            m_portList = new FWPortList(false);
        }

        public FWActivityAddress()
        {
            Init();
        }

        /// <summary>
        /// Used by Clone and by every expansion method; the port list is taken from
        /// FWPortList.Clone instead of sharing the source's field.
        /// </summary>
        public FWActivityAddress(FWActivityAddress source)
        {
            AddrType = source.AddrType;
            Value = source.Value;
            ValueEnd = source.ValueEnd;
            m_portList = (FWPortList)source.m_portList.Clone();
        }

        public virtual object Clone()
        {
            return new FWActivityAddress(this);
        }

        public FWAddressType AddrType { get; set; }

        public bool IsMacro
        {
            get
            {
                return (Value != null && Value.Length > 2 && Value[0] == '[' && Value[Value.Length - 1] == ']');
            }
        }

        public string Value { get; set; }
        public string ValueEnd { get; set; }

        public void AddPortRange(FWPort ports)
        {
            m_portList.AddPort(ports);
        }

        public void ClearPorts()
        {
            m_portList.ClearPorts();
        }

        /// <summary>
        /// Replaces the list with the result of Invert instead of changing it in place.
        /// </summary>
        public void InvertPorts()
        {
            m_portList = m_portList.Invert();
        }

        /// <summary>
        /// Two entries are equal when their types match, Value and ValueEnd match ignoring case,
        /// and either neither side has ports set or both port lists pass FWPortList.Same.
        /// </summary>
        public bool Same(FWActivityAddress fwb)
        {
            if (this.AddrType != fwb.AddrType) return false;
            if (string.Compare(this.Value, fwb.Value, true) != 0) return false;
            if (string.Compare(this.ValueEnd, fwb.ValueEnd, true) != 0) return false;

            if (this.PortsSet != fwb.PortsSet)
                return false;
            if (!this.PortsSet)
                return true;

            return m_portList.Same(fwb.m_portList);
        }

        /// <summary>
        /// When no ports are set, no lookup is done: a new open range from 0 to FWPort.MaxRange for
        /// the port type is returned, so any port falls inside an open range.
        /// </summary>
        public FWPort FindPort(FWPortType pType, UInt16 pValue)
        {
            if (PortsSet)
            {
                return m_portList.FindRange(pType, pValue);
            }
            return new FWPort(string.Empty, pType, FWBehavior.open, 0, FWPort.MaxRange(pType));
        }

        /// <summary>
        /// Reads the element the reader is on: the type from AddressType through the tag table,
        /// Value and ValueEnd (empty when missing), then each Port inside a PortList child. Ports
        /// are added to those already held, so reading into a used object keeps its old ranges;
        /// other child elements are skipped.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            AddrType = (FWAddressType)XmlHelper.ReadAttributeAsTag(reader, FWAddressTypeTags,
                XML_ATTR_ADDRESS_TYPE, 0);

            Value = XmlHelper.ReadAttributeAsString(reader, "Value", string.Empty);
            ValueEnd = XmlHelper.ReadAttributeAsString(reader, "ValueEnd", string.Empty);
            using (XmlReader subreader = reader.ReadSubtree())
            {
                subreader.Read();
                while (subreader.Read())
                {
                    if (subreader.NodeType == XmlNodeType.Element)
                    {
                        if (subreader.Name == "PortList")
                        {
                            using (XmlReader subsubreader = subreader.ReadSubtree())
                            {
                                subsubreader.Read();
                                if (subsubreader.ReadToDescendant("Port"))
                                {
                                    do
                                    {
                                        FWPort port = new FWPort();
                                        port.ReadXml(subsubreader);
                                        AddPortRange(port);
                                    }
                                    while (subsubreader.ReadToNextSibling("Port"));
                                }
                            }
                        }
                        else
                        {
                            using (XmlReader subsubreader = subreader.ReadSubtree())
                            {
                                // skip unknown element
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes an Address element under parentNode and returns it. ValueEnd is written only
        /// together with a non-empty Value, and PortList appears only when ports are set. Ports
        /// with inherit behavior are left out, so they do not come back after a write and a read.
        /// </summary>
        public XmlNode AddXml(XmlNode parentNode)
        {
            XmlNode pNode = XmlHelper.AddElement("Address", null, parentNode);
            XmlHelper.AddAttributeAsTag(FWAddressTypeTags, XML_ATTR_ADDRESS_TYPE,
                (int)AddrType, pNode);
            if (!string.IsNullOrEmpty(Value))
            {
                XmlHelper.AddAttribute<string>("Value", Value, pNode);
                if (!string.IsNullOrEmpty(ValueEnd))
                {
                    XmlHelper.AddAttribute<string>("ValueEnd", ValueEnd, pNode);
                }
            }

            if (this.PortsSet)
            {
                XmlNode portListNode = XmlHelper.AddElement("PortList", null, pNode);
                foreach (FWPort p in this)
                {
                    if (p.Behavior != FWBehavior.inherit)
                    {
                        p.AddXml(portListNode, p.Behavior);
                    }
                }
            }
            return pNode;
        }

        /// <summary>
        /// Combines addrB's ports into result in place. If either side has no ports set, result's
        /// ports are cleared instead; otherwise each of addrB's ranges is added to result through
        /// AddPortRange.
        /// </summary>
        public static void Merge(FWActivityAddress result, FWActivityAddress addrB)
        {
            if (!addrB.PortsSet || !result.PortsSet)
            {
                result.ClearPorts();
                return;
            }

            foreach (FWPort fwb in addrB)
            {
                result.AddPortRange(fwb);
            }
        }

        public bool PortsSet
        {
            get
            {
                return m_portList.IsPortSet();
            }
        }

        public IEnumerator<FWPort> GetEnumerator()
        {
            foreach (FWPort fwb in m_portList)
            {
                yield return fwb;
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Adds one dns entry for each DNS name of the server, then one ip entry for each of its
        /// addresses. Each starts as a clone of source, so ports already on source stay and the
        /// server's ranges are added on top of them.
        /// </summary>
        private static void AddPreferredServerActs(FWActivityAddress source, PreferredServer server,
            bool includePorts, List<FWActivityAddress> expandedList)
        {
            // save dns name
            foreach (string dnsName in server.NameList)
            {
                FWActivityAddress act = (FWActivityAddress)source.Clone();
                act.AddrType = FWAddressType.dns;
                act.Value = dnsName;
                // A DNS entry gets no server ports when the server has no port list, and it gets
                // them whether or not includePorts is set.
                if (server.PortList != null)
                {
                    foreach (FWPort fwb in server.PortList)
                    {
                        FWPort fwb2 = (FWPort)fwb.Clone();
                        act.AddPortRange(fwb2);
                    }
                }
                expandedList.Add(act);
            }

            // save -> multiple ip address
            foreach (string addr in server.AddressList)
            {
                FWActivityAddress act = (FWActivityAddress)source.Clone();
                act.AddrType = FWAddressType.ip;
                act.Value = addr;
                if (includePorts)
                {
                    foreach (FWPort fwb in server.PortList)
                    {
                        FWPort fwb2 = (FWPort)fwb.Clone();
                        act.AddPortRange(fwb2);
                    }
                }
                expandedList.Add(act);
            }
        }

        /// <summary>
        /// Expands only macros that Macro.Find maps to detected or discovered servers; anything
        /// else adds nothing. Preferred servers are expanded in list order, and IP entries keep the
        /// server ports only for the discovered kind. When the macro does not allow multiple
        /// values, only the first server is used.
        /// </summary>
        public static void ExpandServers(FWActivityAddress act, List<PreferredServer>
            pserverList, Dictionary<string, List<List<string>>> serverCollection,
            List<FWActivityAddress> expandedList)
        {
            if (act.IsMacro)
            {
                UInt32 fwMacroType;
                bool multipleValues;
                Macro.Find(act.Value, out fwMacroType, out multipleValues);
                if (fwMacroType == Macro.DETECTED_SERVERS || fwMacroType == Macro.DISCOVERED_SERVERS)
                {
                    foreach (PreferredServer server in pserverList)
                    {
                        AddPreferredServerActs(act, server, fwMacroType == Macro.DISCOVERED_SERVERS,
                            expandedList);
                        if (multipleValues == false)
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Expands adapter-based macros into IP entries. Nothing is added for server macros,
        /// non-macros, a null nic or env, or an adapter that is not up. The macro selects env's
        /// gateway, WINS, DHCP or DNS addresses, and the DNS set only when the client address comes
        /// from DHCP; CURRENT_ADAPTER and unknown kinds add nothing.
        /// </summary>
        public static void ExpandMacroEnv(FWActivityAddress act, I_NIC nic, AdapterEnv env,
            List<FWActivityAddress> expandedList)
        {
            if (act.IsMacro)
            {
                UInt32 fwMacroType;
                bool multipleValues;
                AddressAndSource[] addresses = null;
                Macro.Find(act.Value, out fwMacroType, out multipleValues);
                if (fwMacroType != Macro.DETECTED_SERVERS && fwMacroType != Macro.DISCOVERED_SERVERS
                    && nic != null && env != null && nic.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
                {
                    switch (fwMacroType)
                    {
                        case Macro.GATEWAY:
                            addresses = env.gatewayIP;
                            break;
                        case Macro.WINS:
                            addresses = env.winsIP;
                            break;
                        case Macro.DNS:
                            if (env.ClientAddressDHCP)
                                addresses = env.dnsIP;
                            break;
                        case Macro.DHCP:
                            addresses = env.dhcpIP;
                            break;
                        case Macro.CURRENT_ADAPTER:
                        default:
                            break;
                    }
                    // Skip IgnoredIP which are None and Broadcast
                    if (addresses != null)
                    {
                        // None and broadcast addresses are passed over. For a single-value macro
                        // the loop stops after the first usable address, so a skipped address does
                        // not take up that single slot.
                        foreach (AddressAndSource tempAddress in addresses)
                        {
                            if (tempAddress.Address != IPAddress.None &&
                                (AdapterEnv.IPBroadcastAddress(tempAddress.Address) == false))
                            {
                                // clone and save in the new and expanded activity, non-macro list
                                FWActivityAddress newact = (FWActivityAddress)act.Clone();
                                newact.AddrType = FWAddressType.ip;
                                newact.Value = tempAddress.Address.ToString();
                                expandedList.Add(newact);
                                if (multipleValues == false)
                                    break; // stop expanding this item
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Resolves the name in Value through the address cache and adds one ip entry per returned
        /// address, keeping any prefix that follows a single slash. For example, "name/24"
        /// resolving to two addresses gives two entries, each ending in "/24". A Value with more
        /// than one slash keeps only the text before the first slash and drops the prefix. Nothing
        /// is added when the cache returns no addresses.
        /// </summary>
        public static void ExpandDNS(FWActivityAddress source, int cacheTag,
            List<FWActivityAddress> expandedList)
        {
            string[] segments = source.Value.Split('/');
            string name = segments[0];
            string prefix = segments.Length == 2 ? segments[1] : string.Empty;
            int ret;
            AddressCacheInfo addrCacheInfo;
            ret = Service.AddressCache.NameToAddress(cacheTag, name, true, out addrCacheInfo);
            // A nonzero result that still comes with cache data is logged as a warning, and the
            // data is used anyway.
            if (ret != 0 && addrCacheInfo != null)
            {
                Service.Log.Write(LogSeverity.Warning, LogCat.DNS, "FWActivity: ExpandDNS: Using old data for {0}, ret: 0x{1:x}", source.Value, ret);
            }
            if (addrCacheInfo != null && addrCacheInfo.Value != null && addrCacheInfo.Value.Count > 0)
            {
                // Save multiple ip addresses
                foreach (string addr in addrCacheInfo.Value)
                {
                    string value;
                    if (!string.IsNullOrEmpty(prefix))
                        value = addr + '/' + prefix;
                    else
                        value = addr;
                    FWActivityAddress act = (FWActivityAddress)source.Clone();
                    act.AddrType = FWAddressType.ip;
                    act.Value = value;
                    expandedList.Add(act);
                }
            }
        }

    }
}
