/*
 * Describes one preferred server as name, address and port lists plus the ordering data inherited
 * from Ordering, and moves such entries to and from XML. AddXml writes a Server element whose
 * NameList, AddressList and PortList children appear only when they have content. ReadXml and the
 * instance Read110Policy walk a Server element's children with nested subtree readers and replace
 * the matching list. The static ReadList and ReadFrom110Policy find a ServerList element and
 * append one entry per Server to the caller's list, the latter using the Rule-based port layout
 * read by ReadPort110. Same compares two entries field by field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using DALTALIX.Op.Firewall;
using DALTALIX.Log;

namespace DALTALIX
{
    /// <summary>
    /// Provide a host name or ip addrees and the port.
    /// Prefered services provides a list of these lookups
    /// and a provider may use this information to limit itself to a 
    /// given port(s) or ip addresses.
    /// </summary>
    public class PreferredServer : Ordering
    {
        /// <summary>
        /// All three lists start empty, never null, so AddXml and Same can read their counts
        /// straight away.
        /// </summary>
        public PreferredServer() 
        {
            NameList = new List<string>();
            AddressList = new List<string>();
            PortList = new FWPortList(false);
        }

        public List<string> NameList
        {
            get;
            set;
        }
        public List<string> AddressList
        {
            get;
            set;
        }
        public FWPortList PortList
        {
            get;
            set;
        }


        /// <summary>
        /// Writes Name and Address children that each carry a Value attribute, the form
        /// ReadValueList reads back. Ports whose behaviour is inherit are skipped, and the PortList
        /// element is left out unless IsPortSet reports a set port. Ordering data is appended last.
        /// </summary>
        public XmlNode AddXml(XmlNode parent)
        {
            XmlNode serverNode = XmlHelper.AddElement("Server", null, parent, null);
            if (NameList.Count > 0)
            {
                XmlNode nameNode = XmlHelper.AddElement("NameList", null, serverNode, null);
                foreach (string name in NameList)
                {
                    XmlNode name2Node = XmlHelper.AddElement("Name", null, nameNode, null);
                    XmlHelper.AddAttribute("Value", name, name2Node);
                }
            }
            if (AddressList.Count > 0)
            {
                XmlNode addrNode = XmlHelper.AddElement("AddressList", null, serverNode, null);
                foreach (string addr in AddressList)
                {
                    XmlNode addr2Node = XmlHelper.AddElement("Address", null, addrNode, null);
                    XmlHelper.AddAttribute("Value", addr, addr2Node);
                }
            }
            if (PortList.IsPortSet())
            {
                XmlNode portValNode = XmlHelper.AddElement("PortList", null, serverNode, null);
                foreach (FWPort p in PortList)
                {
                    if (p.Behavior != FWBehavior.inherit)
                    {
                        p.AddXml(portValNode, p.Behavior);
                    }
                }
            }
            AddOrderXml(serverNode);
            return serverNode;
        }

        /// <summary>
        /// The reader must sit on the list element. The first Read lands on that element; each
        /// child element is then read through its own subtree reader, whose disposal moves the
        /// outer reader past it, so grandchildren are not visited again. Only children named
        /// elementName with a non-empty Value count: Name with Value a, Name with an empty Value
        /// and Other with Value b yield just a.
        /// </summary>
        public List<string> ReadValueList(string elementName, XmlReader reader)
        {
            List<string> stringList = new List<string>();
            using (XmlReader lookupreader = reader.ReadSubtree())
            {

                lookupreader.Read();
                while (lookupreader.Read())
                {
                    switch (lookupreader.NodeType)
                    {
                        case XmlNodeType.Element:
                            using (XmlReader nreader = lookupreader.ReadSubtree())
                            {
                                nreader.Read();
                                if (nreader.Name == elementName)
                                {
                            
                                    string value = XmlHelper.ReadAttributeAsString(nreader, "Value", string.Empty);
                                    if (!string.IsNullOrEmpty(value))
                                    {
                                        stringList.Add(value);
                                    }
                                }
                            }
                            break;

                    }
                }
            } // end of using(xmlReader
            return stringList;
        }
        /// <summary>
        /// Reads one Server element. Ordering attributes and sub-elements are handled by the
        /// Ordering base, and a NameList, AddressList or PortList child replaces that list outright
        /// rather than appending to it; unknown children are skipped.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            using (XmlReader lookupreader = reader.ReadSubtree())
            {
                lookupreader.Read();
                ReadOrderAttributes(reader);
                while (lookupreader.Read())
                {
                    switch (lookupreader.NodeType)
                    {
                        case XmlNodeType.Element:
                            using (XmlReader nreader = lookupreader.ReadSubtree())
                            {
                                nreader.Read();
                                // The Ordering base gets first claim on each child, and a child it
                                // consumes never reaches the list branches.
                                if (ReadOrderSubNode(nreader))
                                {

                                }
                                else if (nreader.Name == "NameList")
                                {
                                    NameList = ReadValueList("Name",nreader);
                                }
                                else if (nreader.Name == "AddressList")
                                {
                                    AddressList = ReadValueList("Address", nreader);
                                }
                                else if (nreader.Name == "PortList")
                                {
                                    FWPortList portlist = new FWPortList(false);
                                    FWPortList.XmlInnerRead(nreader, out portlist);
                                    PortList = portlist;
                                }
                            }
                            break;

                    }

                }
            } // end of using(xmlReader
        }

        /// <summary>
        /// Every Rule child contributes ports: its State attribute is turned into an FWBehavior
        /// through CONST.BehaviorTagList, allow when absent, and Read110List appends the resulting
        /// ports. arrayOrder is passed by reference so the numbering keeps running across all Rule
        /// elements of the list; other children are ignored.
        /// </summary>
        private void ReadPort110(XmlReader reader, PolicyName pn, int aclOrder, ref int arrayOrder, FWPortList portList)
        {
            using (XmlReader lookupreader = reader.ReadSubtree())
            {
                lookupreader.Read();
                while (lookupreader.Read())
                {
                    switch (lookupreader.NodeType)
                    {
                        case XmlNodeType.Element:
                            using (XmlReader nreader = lookupreader.ReadSubtree())
                            {
                                nreader.Read();
                                if (nreader.Name == "Rule")
                                {
                                    List<FWPort> ports = new List<FWPort>();
                                    FWBehavior fwbehavior = (FWBehavior)XmlHelper.ReadAttributeAsTag(nreader, CONST.BehaviorTagList, "State", (int)FWBehavior.allow);
                                    FWPortList.Read110List(nreader, null,fwbehavior, pn, aclOrder, ref arrayOrder, ports);
                                    foreach (FWPort p in ports)
                                    {
                                        portList.AddPort(p);
                                    }

                                }

                            }
                            break;

                    }
                }
            } // end of using(xmlReader
        }

        /// <summary>
        /// Reads a Server element in the Rule-based layout. Ordering data is not read here;
        /// aclOrder is handed to every rule, and arrayIndex restarts at 0 for each server, so rule
        /// numbering is per server.
        /// </summary>
        public void Read110Policy(System.Xml.XmlReader reader, PolicyName pn, int aclOrder)
        {
            int arrayIndex = 0;
            using (XmlReader lookupreader = reader.ReadSubtree())
            {

                lookupreader.Read();
                while (lookupreader.Read())
                {
                    switch (lookupreader.NodeType)
                    {
                        case XmlNodeType.Element:
                            using (XmlReader nreader = lookupreader.ReadSubtree())
                            {
                                nreader.Read();
                                if (nreader.Name == "NameList")
                                {
                                    NameList = ReadValueList("Name", nreader);
                                }
                                else if (nreader.Name == "AddressList")
                                {
                                    AddressList = ReadValueList("Address", nreader);
                                }
                                else if (nreader.Name == "PortList")
                                {
                                    FWPortList portlist = new FWPortList(true);
                                    ReadPort110(nreader, pn, aclOrder, ref arrayIndex, portlist);
                                    PortList = portlist;
                                }
                            }
                            break;

                    }

                }
            } // end of using(xmlReader
        }

        /// <summary>
        /// Appends one entry per Server element it meets, passing aclOrder values 1, 2, 3 and so on
        /// in document order; the count restarts at 1 on each call.
        /// </summary>
        public static void Read110Policy(System.Xml.XmlReader reader, PolicyName pn, List<PreferredServer> serverList)
        {
            int arrayOrder = 0;
            using (XmlReader serviceReader = reader.ReadSubtree())
            {
                while (serviceReader.Read())
                {
                    switch (serviceReader.NodeType)
                    {
                        case XmlNodeType.Element:
                            using (XmlReader nreader = reader.ReadSubtree())
                            {
                                nreader.Read();
                                if (serviceReader.Name == "Server")
                                {
                                    PreferredServer psi = new PreferredServer();
                                    psi.Read110Policy(nreader, pn, ++arrayOrder);
                                    serverList.Add(psi);
                                }

                            }

                            break;
                    }
                }

            }
        }
        /// <summary>
        /// When the ServerList element is missing, the caller's list is left untouched; otherwise
        /// servers are appended to it, never cleared first.
        /// </summary>
        public static void ReadFrom110Policy(string xml, PolicyName pn, List<PreferredServer> serverList)
        {
            bool exists;
            using (XmlReader serviceReader = XmlHelper.FindElement(xml, "ServerList", out exists))
            {
                if (exists)
                {
                    while (serviceReader.Read())
                    {
                        if (serviceReader.NodeType == XmlNodeType.Element)
                        {
                            if (serviceReader.Name == "Server")
                            {
                                PreferredServer.Read110Policy(serviceReader, pn, serverList);
                            }
                        }
                    }

                }
            }
        }


        /// <summary>
        /// The ServerList wrapper is written even for an empty list, so a reader finds the element
        /// with no servers rather than no element.
        /// </summary>
        public static void AddList(List<PreferredServer> serverList, XmlNode parent)
        {
            XmlNode serviceNode = XmlHelper.AddElement("ServerList", null, parent, null);
            foreach (PreferredServer info in serverList)
            {
                info.AddXml(serviceNode);
            }
        }
        /// <summary>
        /// Counterpart of AddList: finds ServerList and appends each Server read through ReadXml; a
        /// missing element leaves the list as it is.
        /// </summary>
        public static void ReadList(string xml, List<PreferredServer> serverList)
        {
            bool exists;
            using (XmlReader serviceReader = XmlHelper.FindElement(xml, "ServerList", out exists))
            {
                if (exists)
                {
                    while (serviceReader.Read())
                    {
                        if (serviceReader.NodeType == XmlNodeType.Element)
                        {
                            if (serviceReader.Name == "Server")
                            {
                                Read(serviceReader, serverList);
                            }
                        }
                    }

                }
            }
        }
        /// <summary>
        /// Each Server read here becomes a new entry filled by ReadXml and added at the end of
        /// serverList.
        /// </summary>
        private static void Read(XmlReader reader, List<PreferredServer> serverList)
        {
            using (XmlReader serviceReader = reader.ReadSubtree())
            {
                while (serviceReader.Read())
                {
                    switch (serviceReader.NodeType)
                    {
                        case XmlNodeType.Element:
                            using (XmlReader nreader = serviceReader.ReadSubtree())
                            {
                                nreader.Read();
                                if (serviceReader.Name == "Server")
                                {
                                    PreferredServer info = new PreferredServer();
                                    info.ReadXml(nreader);
                                    serverList.Add(info);
                                }

                            }

                            break;



                    }
                }

            }
        }
        /// <summary>
        /// ArrayOrder must match, the name and address lists must be the same length, and each name
        /// and address of serverA must match one in serverB, ignoring case and order; ports are
        /// compared last by FWPortList.Same. The lookup runs only from A to B, so duplicates are
        /// not counted: names x, x against x, y pass this check.
        /// </summary>
        public static bool Same(PreferredServer serverA, PreferredServer serverB)
        {
            if (serverA.ArrayOrder != serverB.ArrayOrder)
            {
                return false;
            }
            if (serverA.NameList.Count != serverB.NameList.Count)
            {
                return false;
            }
            if (serverA.AddressList.Count != serverB.AddressList.Count)
            {
                return false;
            }
            foreach (string destA in serverA.NameList)
            {
                bool same = false;
                foreach (string destB in serverB.NameList)
                {
                    if (string.Compare(destA, destB, true) == 0)
                    {
                        same = true;
                        break;
                    }
                }
                if (same == false)
                {
                    return false;
                }
            }

            foreach (string destA in serverA.AddressList)
            {
                bool same = false;
                foreach (string destB in serverB.AddressList)
                {
                    if (string.Compare(destA, destB, true) == 0)
                    {
                        same = true;
                        break;
                    }
                }
                if (same == false)
                {
                    return false;
                }
            }


            return serverA.PortList.Same(serverB.PortList);
        }

    }
}
