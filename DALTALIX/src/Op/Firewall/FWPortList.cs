/*
 * Holds a firewall rule's ports as four URangeSet collections, one each for ether, ip, tcp and
 * udp. Each set is seeded with a single inherit range that spans that protocol's whole domain.
 * Ports are appended with AddPort, read back through enumeration or FindRange, and checked with
 * PortSet and IsPortSet, which treat anything beyond the lone inherit default as a change.
 * IncludeEtherPorts is shared state that decides whether the ether set takes part in enumeration,
 * copying, IsPortSet and Invert. The static XML members write only non-inherit ports, and rebuild
 * ports either from a PortList element or from the older PortRuleList format into a flat List of
 * FWPort.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Contracts;
using System.Xml;
using DALTALIX.Interfaces;
using DALTALIX.Set;
using DALTALIX.Utils;
using DALTALIX.Log;

namespace DALTALIX.Op.Firewall
{
    /// <summary>
    /// A endpoint port range with behavior 
    /// </summary>
    public class FWPortList : IEnumerable<FWPort>, ICloneable
    {
        /// <summary>
        /// One set per protocol. Every constructor runs ResetPorts first, so none of these is null,
        /// and the code treats each entry as an FWPortRange whose Port carries the FWPort.
        /// </summary>
        URangeSet m_etherPortSet;
        URangeSet m_ipPortSet;
        URangeSet m_udpPortSet;
        URangeSet m_tcpPortSet;

        /// <summary>
        /// Replaces all four sets with fresh ones that each hold one inherit range: 0 to 65535 for
        /// ether, tcp and udp, and 0 to 255 for ip. PortSet recognises this lone default as
        /// unmodified, and it gives enumeration and FindRange at least one entry per set.
        /// </summary>
        private void ResetPorts()
        {
            m_etherPortSet = new URangeSet();
            m_ipPortSet = new URangeSet();
            m_tcpPortSet = new URangeSet();
            m_udpPortSet = new URangeSet();

            FWPortRange range = new FWPortRange(
                            new FWPort(String.Empty, FWPortType.ether, FWBehavior.inherit, 0, ushort.MaxValue));
            m_etherPortSet.Add(range);

            range = new FWPortRange(
                            new FWPort(String.Empty, FWPortType.ip, FWBehavior.inherit, 0, 255));
            m_ipPortSet.Add(range);

            range = new FWPortRange(
                            new FWPort(String.Empty, FWPortType.tcp, FWBehavior.inherit, 0, ushort.MaxValue));
            m_tcpPortSet.Add(range);

            range = new FWPortRange(
                            new FWPort(String.Empty, FWPortType.udp, FWBehavior.inherit, 0, ushort.MaxValue));
            m_udpPortSet.Add(range);
        }

        /// <summary>
        /// Sets IncludeEtherPorts to true as a baseline that both constructors then overwrite, so
        /// the ether default exists even when ether ports end up excluded.
        /// </summary>
        private void Init()
        {
            ResetPorts();
            IncludeEtherPorts = true;
        }

        /// <summary>
        /// Create an empty port list - start with ether port range
        /// </summary>
        public FWPortList(bool etherPorts)
        {
            Init();
            IncludeEtherPorts = etherPorts;
        }

        /// <summary>
        /// Appends a Clone of each source range, so the two lists never share FWPortRange objects
        /// and later edits to one do not reach the other.
        /// </summary>
        private void CopyRange(URangeSet dest, URangeSet source)
        {
            foreach (FWPortRange range in source)
            {
                dest.Add((FWPortRange)range.Clone());
            }
        }

        /// <summary>
        /// Starts from the defaults that Init creates and adds the source's cloned ranges on top of
        /// them. The ether set is copied only when the source includes ether ports; otherwise it
        /// keeps just its own default range.
        /// </summary>
        public FWPortList(FWPortList source)
        {
            Init();
            IncludeEtherPorts = source.IncludeEtherPorts;

            if (IncludeEtherPorts)
            {
                CopyRange(m_etherPortSet, source.m_etherPortSet);
            }

            CopyRange(m_ipPortSet, source.m_ipPortSet);
            CopyRange(m_tcpPortSet, source.m_tcpPortSet);
            CopyRange(m_udpPortSet, source.m_udpPortSet);
        }

        /// <summary>
        /// Returns object to satisfy ICloneable; callers cast it back to FWPortList, as FWAcl's
        /// copy constructor does.
        /// </summary>
        public object Clone()
        {
            return new FWPortList(this);
        }

        /// <summary>
        /// Include EtherPorts in this port rule
        /// </summary>
        public bool IncludeEtherPorts
        {
            get;
            set;
        }

        /// <summary>
        /// Returns true at the first entry of list that FWPort.Same reports equal to port, and
        /// false when no entry matches or the list is empty.
        /// </summary>
        bool FindInList(URangeSet list, FWPort port)
        {
            foreach (FWPort rangePort in list)
            {
                if (rangePort.Same(port, true))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Do the same sets exist in this and listB? 
        /// </summary>
        public bool Same(FWPortList listB)
        {
            // must contain the same, simple, number fo sets!
            if (m_etherPortSet.Count != listB.m_etherPortSet.Count) return false;
            // The per-set counts must match before any bounds are looked at.
            if (m_ipPortSet.Count != listB.m_ipPortSet.Count)       return false;
            if (m_tcpPortSet.Count != listB.m_tcpPortSet.Count)     return false;
            if (m_udpPortSet.Count != listB.m_udpPortSet.Count)     return false;

            // Each range of this list must find a range in listB with equal Low and High.
            // Behaviour is not compared, so two lists whose ranges differ only in open versus
            // closed count as the same. The ether set is compared even when IncludeEtherPorts is
            // false.
            foreach (FWPortRange r in m_etherPortSet)
            {
                bool match = false;
                foreach (FWPortRange s in listB.m_etherPortSet)
                {
                    // Example: a tcp range 80..80 matches 80..80 in listB and the inner loop
                    // stops, while 80..81 would not match it.
                    if ((r.Low == s.Low) && (r.High == s.High))
                    {
                        match = true;
                        break;
                    }
                }
                if (! match)
                {
                    return false;
                }
            }

            // Same bound test for the ip set, whose default range is 0..255.
            foreach (FWPortRange r in m_ipPortSet)
            {
                bool match = false;
                foreach (FWPortRange s in listB.m_ipPortSet)
                {
                    if ((r.Low == s.Low) && (r.High == s.High))
                    {
                        match = true;
                        break;
                    }
                }
                if (!match)
                {
                    return false;
                }
            }

            foreach (FWPortRange r in m_tcpPortSet)
            {
                bool match = false;
                foreach (FWPortRange s in listB.m_tcpPortSet)
                {
                    if ((r.Low == s.Low) && (r.High == s.High))
                    {
                        match = true;
                        break;
                    }
                }
                if (!match)
                {
                    return false;
                }
            }

            foreach (FWPortRange r in m_udpPortSet)
            {
                bool match = false;
                foreach (FWPortRange s in listB.m_udpPortSet)
                {
                    if ((r.Low == s.Low) && (r.High == s.High))
                    {
                        match = true;
                        break;
                    }
                }
                if (!match)
                {
                    return false;
                }
            }

            // Reached only when every range in all four sets found a pair with equal bounds.
            return true;
        }

        /// <summary>
        /// Add a port range with behavior attribute
        /// </summary>
        /// <param name="ports">port;</param>
        public void AddPort(FWPort ports)
        {
            // The range goes to the set chosen by PortType, next to the entries already there.
            FWPortRange range = new FWPortRange(ports);

            switch (ports.PortType)
            {
                case FWPortType.ether:
                    m_etherPortSet.Add(range);
                    break;

                case FWPortType.ip:
                    m_ipPortSet.Add(range);
                    break;

                case FWPortType.tcp:
                    m_tcpPortSet.Add(range);
                    break;

                case FWPortType.udp:
                    m_udpPortSet.Add(range);
                    break;

                // An unknown port type is reported through Service.Assert, and no set receives the
                // range.
                default:
                    Service.Assert(false, LogCat.Firewall, "unhandled port type {0}",
                                            ports.PortType);
                    break;
            }
        }

        public void ClearPorts()
        {
            // Returns every set to its single inherit default; IncludeEtherPorts keeps its value.
            ResetPorts();
        }

        /// <summary>
        /// Reports whether the set for porttype differs from the ResetPorts default, meaning it has
        /// more than one entry or a single entry whose behaviour is not inherit. Example: after
        /// ResetPorts the tcp set holds one inherit range 0..65535, so the result is false, while a
        /// single closed range in that set gives true. An unknown type yields false.
        /// </summary>
        public bool PortSet(FWPortType porttype)
        {
            // Are the ports or behaviors modified
            URangeSet portSet;

            switch (porttype)
            {
                case FWPortType.ether:
                    portSet = m_etherPortSet;
                    break;

                case FWPortType.ip:
                    portSet = m_ipPortSet;
                    break;

                case FWPortType.tcp:
                    portSet = m_tcpPortSet;
                    break;

                case FWPortType.udp:
                    portSet = m_udpPortSet;
                    break;

                default:
                    return false;
            }

            if (portSet.Count > 1)
                return true;

            // only one, check it against defaults
            foreach (FWPortRange item in portSet)
            {
                // With at most one entry this loop decides the result, and an empty set also gives
                // false.
                if (item.Behavior != FWBehavior.inherit)
                {
                    return true;
                }
            }
            return false;
        }

        public bool IsPortSet()
        {
            // Ether ports count only when IncludeEtherPorts is set. The checks stop at the first
            // protocol found modified.
            if (IncludeEtherPorts && PortSet(FWPortType.ether))
                return true;

            if (PortSet(FWPortType.ip))
                return true;

            if (PortSet(FWPortType.tcp))
                return true;

            if (PortSet(FWPortType.udp))
                return true;

            return false;
        }

        #region IEnumerable<FWPort> Members

        /// <summary>
        /// Yields the FWPort of every range in a fixed order: ether (only when included), then ip,
        /// tcp and udp. The inherit defaults are included, which is why the XML writers filter by
        /// behaviour.
        /// </summary>
        public IEnumerator<FWPort> GetEnumerator()
        {
            if (IncludeEtherPorts)
            {
                foreach (FWPortRange item in m_etherPortSet)
                {
                    FWPort port = item.Port;
                    yield return port;
                }
            }

            foreach (FWPortRange item in m_ipPortSet)
            {
                FWPort port = item.Port;
                yield return port;
            }

            foreach (FWPortRange item in m_tcpPortSet)
            {
                FWPort port = item.Port;
                yield return port;
            }

            foreach (FWPortRange item in m_udpPortSet)
            {
                FWPort port = item.Port;
                yield return port;
            }
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion

        /// <summary>
        /// Builds a new list by walking each protocol's set in order, with startPoint tracking one
        /// past the end of the previous range. A range that does not begin at startPoint yields a
        /// clone whose start is startPoint and whose end is that range's start minus one. Whatever
        /// lies past the last range becomes a closed range up to the protocol's maximum. The result
        /// starts from its own defaults and keeps this list's IncludeEtherPorts.
        /// </summary>
        public FWPortList Invert()
        {
            FWPortList inverted = new FWPortList(IncludeEtherPorts);

            // startPoint is an int, so PortEnd + 1 on a range ending at 65535 gives 65536 instead
            // of wrapping, and the tail check that follows then adds nothing.
            int startPoint = 0;

            if (IncludeEtherPorts)
            {
                foreach (FWPortRange item in m_etherPortSet)
                {
                    FWPort port = item.Port;
                    // Example: on an untouched list the ether default 0..65535 starts at
                    // startPoint 0, so nothing is emitted and startPoint becomes 65536. The tail
                    // check then fails, and the new list keeps only its own ether default.
                    if (port.PortStart != startPoint)
                    {
                        // The range is cloned before its bounds change, so the source list is left
                        // as it was.
                        var portInvert = (FWPort)port.Clone();
                        portInvert.PortStart = (ushort)(startPoint);
                        portInvert.PortEnd = (ushort)(port.PortStart - 1);
                        inverted.AddPort(portInvert);
                    }
                    startPoint = port.PortEnd + 1;
                }

                // The tail is closed and runs from startPoint to 65535. A last range ending at
                // 65534 leaves startPoint at 65535, which still gets a one-port tail.
                if (startPoint <= UInt16.MaxValue)
                {
                    FWPort portInvert = new FWPort(String.Empty, FWPortType.ether, FWBehavior.closed,
                                                   (ushort)(startPoint), UInt16.MaxValue);
                    inverted.AddPort(portInvert);
                }

            } // if (IncludeEtherPorts)


            // Reset for each protocol, since every set is walked on its own from zero.
            startPoint = 0;
            foreach (FWPortRange item in m_ipPortSet)
            {
                FWPort port = item.Port;
                if (port.PortStart != startPoint)
                {
                    var portInvert = (FWPort)port.Clone();
                    portInvert.PortStart = (ushort)(startPoint);
                    portInvert.PortEnd = (ushort)(port.PortStart - 1);
                    inverted.AddPort(portInvert);
                }
                startPoint = port.PortEnd + 1;
            }

            // For ip the upper bound is 255, matching the ip default range.
            if (startPoint <= 255)
            {
                FWPort port = new FWPort(String.Empty, FWPortType.ip, FWBehavior.closed,
                                         (ushort)(startPoint), 255);
                inverted.AddPort(port);
            }


            startPoint = 0;
            foreach (FWPortRange item in m_tcpPortSet)
            {
                FWPort port = item.Port;
                if (port.PortStart != startPoint)
                {
                    var portInvert = (FWPort)port.Clone();
                    portInvert.PortStart = (ushort)(startPoint);
                    portInvert.PortEnd = (ushort)(port.PortStart - 1);
                    inverted.AddPort(portInvert);
                }
                startPoint = port.PortEnd + 1;
            }

            if (startPoint <= UInt16.MaxValue)
            {
                FWPort port = new FWPort(String.Empty, FWPortType.tcp, FWBehavior.closed,
                                         (ushort)(startPoint), UInt16.MaxValue);
                inverted.AddPort(port);
            }


            startPoint = 0;
            foreach (FWPortRange item in m_udpPortSet)
            {
                FWPort port = item.Port;
                if (port.PortStart != startPoint)
                {
                    var portInvert = (FWPort)port.Clone();
                    portInvert.PortStart = (ushort)(startPoint);
                    portInvert.PortEnd = (ushort)(port.PortStart - 1);
                    inverted.AddPort(portInvert);
                }
                startPoint = port.PortEnd + 1;
            }

            // udp gets the same closed tail up to 65535 as tcp.
            if (startPoint <= UInt16.MaxValue)
            {
                FWPort port = new FWPort(String.Empty, FWPortType.udp, FWBehavior.closed,
                                         (ushort)(startPoint), UInt16.MaxValue);
                inverted.AddPort(port);
            }

            // The returned list is new and belongs to the caller; this list's sets are only read.
            return inverted;
        }

        /// <summary>
        /// Linear scan that returns the first range, in set order, whose inclusive Low..High bounds
        /// contain port, or null when none does.
        /// </summary>
        FWPortRange FindRange(URangeSet set, ushort port)
        {
            foreach (FWPortRange item in set)
            {
                if (item.Low <= port && item.High >= port)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Find the range set that includes the specified data and return the Port
        /// </summary>
        /// <param name="pType"></param>
        /// <param name="port"></param>
        /// <returns></returns>
        public FWPort FindRange(FWPortType pType, ushort port)
        {
            // Chooses the set by type. Unlike enumeration, this searches the ether set whether or
            // not IncludeEtherPorts is set.
            URangeSet set;
            switch (pType)
            {
                case FWPortType.ether:
                    set = m_etherPortSet;
                    break;
                case FWPortType.ip:
                    set = m_ipPortSet;
                    break;
                case FWPortType.tcp:
                    set = m_tcpPortSet;
                    break;
                case FWPortType.udp:
                    set = m_udpPortSet;
                    break;
                default:
                    // An unknown type returns null rather than asserting as AddPort does.
                    return null;
            }

            // Example: with only the defaults, tcp port 443 falls in 0..65535 and that inherit
            // range's Port is returned, while an ip lookup above 255 finds nothing and gives null.
            FWPortRange item = FindRange(set, port);

            if (item != null)
                return item.Port;

            return null;
        }

        #region XML

        /// <summary>
        /// Write this port list in xml.
        /// 
        /// <PortList>
        ///   <Port .../>
        /// </PortList>
        /// 
        /// </summary>
        /// <param name="parentNode"></param>
        /// <param name="list"></param>
        /// <returns></returns>
        public static void XmlAddPortList(XmlNode parentNode, FWPortList list)
        {
            // PortList
            XmlNode Xml = XmlHelper.AddElement("PortList", null, parentNode);

            // The PortList element is always written, so a null list produces an empty element.
            // Inherit entries, including the untouched defaults, are skipped, and each remaining
            // port writes itself through AddXml.
            if (list != null)
            {
                foreach (FWPort fWPort in list)
                {
                    if (fWPort.Behavior != FWBehavior.inherit)
                    {
                        // port
                        fWPort.AddXml(Xml, fWPort.Behavior);
                    }
                }
            }
        }

        /// <summary>
        /// Write this port list in xml.
        /// 
        /// <PortList Tag="">
        ///   <Port .../>
        /// </PortList>
        /// 
        /// </summary>
        /// <param name="parentNode"></param>
        /// <param name="tag"></param>
        /// <param name="list"></param>
        /// <returns></returns>
        public static void XmlAddPortList(XmlNode parentNode, string tag, FWPortList list)
        {
            // PortList
            XmlNode node = XmlHelper.AddElement("PortList", "", parentNode);

            // tag attribute 
            XmlHelper.AddAttribute("Tag", tag, node);

            // Filters the same way as the untagged overload. The Tag attribute is written before
            // any ports, even when list is null.
            if (list != null)
            {
                foreach (FWPort fWPort in list)
                {
                    if (fWPort.Behavior != FWBehavior.inherit)
                    {
                        // port
                        fWPort.AddXml(node, fWPort.Behavior);
                    }
                }
            }
        }

        /// <summary>
        /// Note: assumes you have already positions the reader at PortList
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="list"></param>
        public static void XmlInnerRead(XmlReader reader, out FWPortList list)
        {
            // The list is created with ether ports included and starts from the inherit defaults.
            // Each parsed Port goes through AddPort, so entries of every behaviour are kept,
            // unlike FWAcl.AddPortRange.
            list = new FWPortList(true);

            // Reading through a subtree keeps this method inside the PortList element. Disposing
            // the subtree reader leaves the outer reader at that element's end.
            using (XmlReader portListTree = reader.ReadSubtree())
            {
                // positioned at anchor
                if (portListTree.ReadToDescendant("Port"))
                {
                    // Port elements are read one after another. ReadToNextSibling stops at the end
                    // of PortList, so Port elements nested deeper are not visited.
                    do
                    {
                        var readPort = new FWPort();
                        readPort.ReadXml(portListTree);
                        list.AddPort(readPort);

                    } while (portListTree.ReadToNextSibling("Port"));
                }
            }
        }


        /// <summary>
        /// read all ports in an xml snipet into list (FWPort*)
        /// </summary>
        /// <param name="xml"></param>
        /// <param name="list"></param>
        public static void ReadXml(string xml, out FWPortList list)
        {
            // list stays null when no PortList element is found, which lets a caller tell a
            // missing list from an empty one.
            list = null;

            // Find PortList
            bool hit;
            using (XmlReader reader = XmlHelper.FindElement(xml, "PortList", out hit))
            {
                if (hit)
                {
                    XmlInnerRead(reader, out list);
                }
            }
        }

        /// <summary>
        /// read all ports in an xml snipet into list (FWPort*)
        /// </summary>
        /// <param name="xml"></param>
        /// <param name="list"></param>
        public static void ReadXml(string xml, out string tag, out FWPortList list)
        {
            // Both outputs stay null if PortList is absent. A PortList without a Tag attribute
            // gives a null tag and a filled list.
            tag = null;
            list = null;

            // Find PortList
            bool hit;
            using (XmlReader reader = XmlHelper.FindElement(xml, "PortList", out hit))
            {
                if (hit)
                {
                    // The attribute is read while the reader is still on PortList, before
                    // XmlInnerRead moves it into the element's children.
                    tag = XmlHelper.ReadAttributeAsString(reader, "Tag", null);
                    XmlInnerRead(reader, out list);
                }
            }
        }


        /// <summary>
        /// Read the port list from a <PortRangeList> from a 110 policy.
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="id"></param>
        /// <param name="behavior"></param>
        /// <param name="pn"></param>
        /// <param name="aclOrder"></param>
        /// <param name="arrayOrder"></param>
        /// <param name="portList"></param>
        public static void Read110List(XmlReader reader,
                                        string id,
                                        FWBehavior behavior,
                                        PolicyName pn,
                                        int aclOrder,
                                        ref int arrayOrder,
                                        List<FWPort> portList)
        {
            // Scan the subtree and read <Range> nodes
            using (var rangeList = reader.ReadSubtree())
            {
                // Visits every node under the PortRangeList and turns each Range element with a
                // non-empty PortType into FWPort entries. These are appended to portList, and all
                // share id, behavior and aclOrder.
                while (rangeList.Read())
                {
                    if ((rangeList.NodeType == XmlNodeType.Element) &&
                        (rangeList.Name == "Range"))
                    {
                        FWPort port;
                        // A missing Start reads as 0, and End falls back to Start, so a Range with
                        // only Start="80" becomes the single port 80..80.
                        string ptype = XmlHelper.ReadAttributeAsString(reader, "PortType", string.Empty);

                        int start = XmlHelper.ReadAttributeAsInt(reader, "Start", 0);
                        int end = XmlHelper.ReadAttributeAsInt(reader, "End", start);

                        if (!String.IsNullOrEmpty(ptype))
                        {
                            FWPortType TYPE;

                            // load different from everything else
                            // There was some kind of bug where dns ports were getting stored as TCP/UDP
                            // handle that here.
                            if (String.Compare(ptype, "TCP/UDP", true) == 0)
                            {
                                // Example: PortType="TCP/UDP" with Start=53 and End=53 adds a tcp
                                // 53..53 port here. TYPE is then set to udp, so the block below
                                // adds a matching udp 53..53, and each port calls SetArrayOrder on
                                // its own.
                                port = new FWPort();
                                port.Id = id;
                                port.Behavior = behavior;
                                port.PortType = FWPortType.tcp;
                                port.PortStart = (ushort)start;
                                port.PortEnd = (ushort)end;

                                port.AclOrder = aclOrder;
                                // arrayOrder is passed by ref, so whatever SetArrayOrder records
                                // carries on to the next port and back to the caller.
                                port.SetArrayOrder(pn, ref arrayOrder);
                                portList.Add(port);
                                TYPE = FWPortType.udp;
                            }
                            else
                            {
                                // Other names are looked up in CONST.PortTypeTagList, with 0
                                // passed as the value for no match.
                                TYPE = (FWPortType)TagList.Find(CONST.PortTypeTagList, ptype, 0);
                            }

                            // A type equal to default(FWPortType), the enum's zero value, adds
                            // nothing, so Range elements whose name maps to zero are dropped.
                            if (TYPE != default(FWPortType))
                            {
                                port = new FWPort();
                                port.Id = id;
                                port.Behavior = behavior;
                                port.PortType = TYPE;
                                port.PortStart = (ushort)start;
                                port.PortEnd = (ushort)end;

                                port.AclOrder = aclOrder;
                                port.SetArrayOrder(pn, ref arrayOrder);
                                portList.Add(port);
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Read a PortRule from a 110 style policy
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="pn"></param>
        /// <param name="aclOrder"></param>
        /// <param name="arrayOrder"></param>
        /// <param name="portList"></param>
        public static void XmlRead110(XmlReader reader, PolicyName pn, int aclOrder, ref int arrayOrder, List<FWPort> portList)
        {
            // A rule with isEnabled="false" is skipped before anything else is read; a missing
            // attribute counts as enabled.
            bool isEnabled = XmlHelper.ReadAttributeAsBool(reader, "isEnabled", true);

            if (isEnabled == false)
                return;
            string id = XmlHelper.ReadAttributeAsString(reader, "ID", string.Empty);
            // Behavior falls back to 0 through CONST.BehaviorTagList and applies to every port
            // this rule produces.
            FWBehavior Behavior = (FWBehavior)XmlHelper.ReadAttributeAsTag(reader, CONST.BehaviorTagList, "Behavior", 0);

            // Scan first level <PortRule> subnodes
            using (var portRule = reader.ReadSubtree())
            {
                portRule.Read(); // moves past outer "PortRule" node
                while (portRule.Read())
                {
                    if (portRule.NodeType == XmlNodeType.Element)
                    {
                        // Each child element is wrapped in its own subtree, so disposing it skips
                        // the whole child. Only a PortRangeList child is passed on to Read110List.
                        using (var rangeList = reader.ReadSubtree())
                        {
                            // at the sub node
                            rangeList.Read();
                            if (rangeList.Name == "PortRangeList")
                            {
                                Read110List(rangeList, id, Behavior, pn, aclOrder, ref arrayOrder, portList);
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Load a suite of <PortRule> objects 
        ///   <PortRuleList>
        ///      <PortRule>
        ///   </PortRuleList>
        /// </summary>
        /// <param name="xml"></param>
        /// <param name="portList"></param>
        public static void Load110Policy(string xml,
            PolicyName pn,
            int aclOrder,
            List<FWPort> portList)
        {
            bool hit;
            // One counter for the whole call, threaded by ref through every rule so array order
            // continues across rules.
            int arrayOrder = 0;

            using (XmlReader reader = XmlHelper.FindElement(xml, "PortRuleList", out hit))
            {
                if (hit)
                {
                    // Starts on the PortRuleList node itself and reads forward to the end of the
                    // input, handing every PortRule element it meets to XmlRead110. An enabled
                    // rule's subtree is consumed there, so its children are not revisited here.
                    do
                    {
                        if ((reader.NodeType == XmlNodeType.Element) &&
                            (reader.Name == "PortRule"))
                        {
                            XmlRead110(reader, pn, aclOrder, ref arrayOrder, portList);
                        }
                    } while (reader.Read());
                } // if (hit)
            } // using reader
        } // Load110Policy()

        #endregion
    }
}
