/*
 * Describes one network endpoint rule. It holds an address of some AddrType in Value, with
 * optional ValueEnd and Mac, plus an FWAclBehavior and an FWPortList that accepts only open,
 * closed or stateful ports. Ordering supplies the policy position that OrderedBehavior relies on.
 * ReadXml and AddXml round-trip the ACL element through the FWAclBehaviorTags and
 * FWAddressTypeTags tables. Two ACLs can be combined by precedence (OrderedBehavior) or by
 * strictness (MostRestrictiveBehavior), and enumeration forwards to the port list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using DALTALIX.Interfaces;
using DALTALIX.Set;
using DALTALIX.Utils;
using DALTALIX.Log;

namespace DALTALIX.Op.Firewall
{
    public class FWAcl : Ordering, IEnumerable<FWPort>, ICloneable
   {
        #region Statics

        /// <summary>
        /// True for a string of at least three characters that starts with '[' and ends with ']'.
        /// "[x]" qualifies, while "[]" and null do not.
        /// </summary>
        public static bool ISMACRO(string addr)
        { 
            if (!String.IsNullOrEmpty(addr) && 
                (addr.Length > 2) && 
                (addr[0] == '[') && 
                (addr[addr.Length - 1] == ']')) 
                return true;
            return false; 
        }

        /// <summary>
        /// IPRange mask is /24 or bits <= 0xFF
        /// </summary>
        public const long IP_RANGE_MASK = ((uint.MaxValue << 8)) ;

        /// <summary>
        /// Attribute name shared by ReadXml and AddXml.
        /// </summary>
        public const string XML_ATTR_ADDRESS_TYPE = "AddressType";

        /// <summary>
        /// ReadXml and AddXml convert through these numbers by casting, so each number must equal
        /// the matching FWAclBehavior value. 0 is also the fallback when reading.
        /// </summary>
        public static TagList[] FWAclBehaviorTags =
        {
            new TagList(0, "NotSet"),
            new TagList(1, "Trusted"),
            new TagList(2, "NotTrusted"),
            new TagList(3, "PortDefined")
        };

        /// <summary>
        /// These numbers map to FWAddressType by cast in the same way, and 0 is the read fallback.
        /// </summary>
        public static TagList[] FWAddressTypeTags =
        {
            new TagList(0, "NOTSET"), 
            new TagList(1, "IP"), 
            new TagList(2, "MAC"), 
            new TagList(3, "MACRO"), 
            new TagList(4, "DNS"),
            new TagList(5, "SUBNET"),
            new TagList(6, "IPMAC"),
            new TagList(7, "DNSMAC")
        };
        
        #endregion

        #region Network ACL attributes

        /// <summary>
        /// The port list excludes ether ports, so PortsSet and enumeration consider only ip, tcp
        /// and udp.
        /// </summary>
        public FWAcl()
        {
            Behavior = FWAclBehavior.notset;
            AddrType = FWAddressType.notset;
            Value = String.Empty;
            ValueEnd = String.Empty;
            Mac = String.Empty;
            m_portList = new FWPortList(false);
        }

        public FWAcl(FWAcl source) :
            base(source)
        {
            Behavior = source.Behavior;
            AddrType = source.AddrType;
            Value = source.Value;
            ValueEnd = source.ValueEnd;
            Mac = source.Mac;
            // The port list is cloned so the copy's ports can change without touching the source.
            // The strings are immutable and can be shared.
            m_portList = (FWPortList) source.m_portList.Clone();
        }
        
        /// <summary>
        /// Firewall Behavior to apply to the EP {open, closed...}
        /// </summary>
        public FWAclBehavior Behavior { get; set; }
        /// <summary>
        /// Entity type 
        /// </summary>
        public FWAddressType AddrType { get; set; }

        /// <summary>
        /// Infer if this address is a macro value
        /// </summary>
        public bool IsMacro
        { 
            // Applies the same bracket test as ISMACRO to Value.
            get { 
                if (!String.IsNullOrEmpty(Value) && 
                    (Value.Length > 2) && 
                    (Value[0] == '[') && 
                    (Value[Value.Length - 1] == ']')) 
                    return true;
                return false; 
            }
        }

        /// <summary>
        /// String representation of the Network Endpoin (EP)
        /// Value of this could be an aliases (macro) or lookup 
        /// based on AddrType
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Higher end of range for Value (IP/MAC/DNS)
        /// </summary>
        public string ValueEnd { get; set; }

        /// <summary>
        /// Mac Address to match outgoing requests against
        /// </summary>
        public string Mac { get; set; }

        #endregion

        /// <summary>
        /// Add a port range to this network address
        /// </summary>
        /// <param name="ports">port</param>
        public void AddPortRange(FWPort ports)
        {
           // Valid portreange have open or closed at traffic level
           // only add if this is a valid port definition (open or closed)
           if (ports.Behavior == FWBehavior.closed ||
               ports.Behavior == FWBehavior.open ||
               ports.Behavior == FWBehavior.stateful) 
               m_portList.AddPort(ports);
        }

        /// <summary>
        /// Returns the port list to its inherit defaults; Behavior and the address fields stay as
        /// they are.
        /// </summary>
        public void ClearPorts()
        {
            m_portList.ClearPorts();
        }

        private FWPortList m_portList;

        /// <summary>
        /// Get the port list for this ACL
        /// </summary>
        public FWPortList Ports
        {
            get
            {
                // Returns the live list rather than a copy, so changes made through it alter this
                // ACL.
                return m_portList;
            }
        }

        /// <summary>
        /// Read network end pointr (ACL) infomration from xml of the form
        /// 
        /// <ACL Type="PortDefined" AddressType="IP" Value="192.168.1.0" ValueEnd="192.168.1.255">
        ///    <PortList>
        ///     <Port Behavior="closed" PortType="ip" PortStart="0" PortEnd="0" />
        ///     <Port Behavior="closed" PortType="udp" PortStart="123" PortEnd="123" />
        ///     <Port Behavior="closed" PortType="tcp" PortStart="135" PortEnd="139" />
        ///     <Port Behavior="closed" PortType="tcp" PortStart="445" PortEnd="445" />
        ///     <Port Behavior="closed" PortType="tcp" PortStart="17500" PortEnd="17500" />
        ///    </PortList>
        /// </ACL>
        /// 
        /// </summary>
        /// <param name="reader">Positioned on the ACL element </param>
        public virtual void ReadXml(XmlReader reader)
        {
            // Order attributes are read first, from the ACL element itself, before the reader
            // moves into the children.
            ReadOrderAttributes(reader);

            // Missing or unrecognised attributes fall back to 0 or to empty strings.
            Behavior = (FWAclBehavior)XmlHelper.ReadAttributeAsTag(reader, FWAclBehaviorTags, "Type", 0);

            AddrType = (FWAddressType)XmlHelper.ReadAttributeAsTag(reader, FWAddressTypeTags, XML_ATTR_ADDRESS_TYPE, 0);
            Value = XmlHelper.ReadAttributeAsString(reader, "Value", string.Empty);
            ValueEnd = XmlHelper.ReadAttributeAsString(reader, "ValueEnd", string.Empty);
            Mac = XmlHelper.ReadAttributeAsString(reader, "MAC", string.Empty);

            using (XmlReader tree = reader.ReadSubtree())
            {
                // Moves onto the ACL element so the loop below sees only its descendants.
                tree.Read();

                // Scan first level subnodes
                while (tree.Read())
                {
                    // ReadOrderSubNode gets the first chance at every child element, and only the
                    // elements it does not take are handled here.
                    if (tree.NodeType == XmlNodeType.Element &&
                        !ReadOrderSubNode(tree))
                    {
                        if (tree.Name == "PortList")
                        {
                            using (XmlReader portTree = tree.ReadSubtree())
                            {
                                // positioned at PortList, walk down next level for all Port objects
                                portTree.Read();
                                // Each Port goes through AddPortRange, so inherit entries in the
                                // XML are dropped.
                                if (portTree.ReadToDescendant("Port"))
                                {
                                    do
                                    {
                                        var readPort = new FWPort();
                                        readPort.ReadXml(portTree);
                                        AddPortRange(readPort);

                                    } while (portTree.ReadToNextSibling("Port"));
                                }
                            }// tree
                        } // if (tree.Name == "PortList")
                        else if (tree.Name == "Port")
                        {
                            using (XmlReader portTree = tree.ReadSubtree())
                            {
                                portTree.Read();
                                var readPort = new FWPort();
                                readPort.ReadXml(portTree);
                                AddPortRange(readPort);
                            }
                        }
                        else
                        {
                            // eat sub nodes
                            using (tree.ReadSubtree())
                            {
                            }
                        }
                    } // if (tree.NodeType == XmlNodeType.Element)
                } // while

                // I am allowing either a rich or simple acl format here
                if (tree.ReadToDescendant("Port"))
                {
                    do
                    {
                        var readPort = new FWPort();
                        readPort.ReadXml(tree);
                        AddPortRange(readPort);

                    } while (tree.ReadToNextSibling("Port"));
                }
            } // tree

        }

        /// <summary>
        /// Writes the ACL element under parentNode and returns it. ValueEnd is written only
        /// together with a non-empty Value. The PortList element is written only when PortsSet is
        /// true and holds just the non-inherit ports.
        /// </summary>
        public virtual XmlNode AddXml(XmlNode parentNode)
        {
            // <ACL
            XmlNode node = XmlHelper.AddElement("ACL", null, parentNode);

            // Type attribute
            XmlHelper.AddAttributeAsTag(FWAclBehaviorTags, "Type", (int)Behavior, node);
            XmlHelper.AddAttributeAsTag(FWAddressTypeTags, XML_ATTR_ADDRESS_TYPE, (int)AddrType, node);

            if (!string.IsNullOrEmpty(Value))
            {
                XmlHelper.AddAttribute("Value", Value, node);

                if (!string.IsNullOrEmpty(ValueEnd))
                {
                    XmlHelper.AddAttribute("ValueEnd", ValueEnd, node);
                }
            }

            if (!string.IsNullOrEmpty(Mac))
            {
                XmlHelper.AddAttribute("MAC", Mac, node);
            }

            if (PortsSet)
            {
                // PortList
                XmlNode portListNode = XmlHelper.AddElement("PortList", null, node);

                foreach (FWPort port in this)
                {
                    if (port.Behavior != FWBehavior.inherit)
                    {
                        // Port
                        port.AddXml(portListNode, port.Behavior);
                    }
                }
            }

            // add optional order attributes now - do not change
            AddOrderXml(node);

            return node;
        }

        #region ICloneable

        public virtual object Clone()
        {
            return new FWAcl(this);
        }

        #endregion

        /// <summary>
        /// Are ports overriden in the port list
        /// </summary>
        public bool PortsSet
        {
            get
            {
                // Delegates to IsPortSet; with the ether flag off, only ip, tcp and udp count.
                return m_portList.IsPortSet();
            }
        }

        #region IEnumerator

        /// <summary>
        /// Forward IEnumerator requestst o portlist
        /// </summary>
        /// <returns></returns>
        public IEnumerator<FWPort> GetEnumerator()
        {
            // Enumeration is lazy and reads the live port list, including its inherit defaults.
            foreach (FWPort port in m_portList)
            {
                yield return port;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion

        /// <summary>
        /// Adds open ranges covering ip 0..255 and udp and tcp 0..65535, stamped with this ACL's PN
        /// and ArrayOrder. Because they are open, they pass the AddPortRange filter.
        /// </summary>
        public void AddTrustedPorts()
        {
            AddPortRange(new FWPort(
                                    string.Empty, FWPortType.ip,
                                    FWBehavior.open, 0, 255, PN, ArrayOrder, 1));
            AddPortRange(new FWPort(
                                    string.Empty, FWPortType.udp,
                                    FWBehavior.open, 0, 65535, PN, ArrayOrder, 2));
            AddPortRange(new FWPort(
                                    string.Empty, FWPortType.tcp,
                                    FWBehavior.open, 0, 65535, PN, ArrayOrder, 3));
        }

        /// <summary>
        /// Create a FWAcl that has the behavior of the most restrictive of acl1 and acl2.
        /// </summary>
        /// <param name="acl1"></param>
        /// <param name="acl2"></param>
        /// <returns></returns>
        public static FWAcl MostRestrictiveBehavior(FWAcl acl1, FWAcl acl2)
        {
            // The result starts as notset with an empty address, since neither input's address
            // fields are copied; only behaviour and ports are decided here.
            FWAcl result = new FWAcl();

            // If the resulting acl behavior is not trusted or non trusted then find appropriate
            // ports \ and behaviors to apply the resulting acl with
            if (acl1.Behavior != acl2.Behavior)
            {
                // Example: acl1 trusted with acl2 portDefined gives a trusted result. If either
                // acl is nottrusted the result is nottrusted.
                if (acl1.Behavior == FWAclBehavior.nottrusted || acl2.Behavior == FWAclBehavior.nottrusted)
                {
                    result.Behavior = FWAclBehavior.nottrusted;
                }
                else if (acl1.Behavior == FWAclBehavior.trusted)
                {
                    // take the behavior of the first one
                    result.Behavior = acl1.Behavior;
                }
                else
                {
                    // combine the port lists
                    foreach (FWPort port in acl1)
                    {
                        // AddPortRange drops the inherit defaults that enumeration yields, so only
                        // explicit open, closed or stateful ports are copied.
                        result.AddPortRange(port);
                    }

                    foreach (FWPort port in acl2)
                    {
                        result.AddPortRange(port);
                    }
                }
            }
            else
            {
                // Both networks are port defined or non trusted
                if (acl1.Behavior == FWAclBehavior.nottrusted || acl2.Behavior == FWAclBehavior.nottrusted)
                {
                    // Example: both nottrusted gives nottrusted. Both trusted reaches the else
                    // branch and gets only the open trusted ports, with Behavior left notset. Both
                    // portDefined gets those open ports followed by each list's own ports.
                    result.Behavior = FWAclBehavior.nottrusted;
                }
                else
                {
                    // start with trusted policy
                    result.AddTrustedPorts();
                    if (acl1.Behavior == FWAclBehavior.portDefined)
                    {
                        foreach (FWPort port in acl1)
                        {
                            result.AddPortRange(port);
                        }
                    }
                    if (acl2.Behavior == FWAclBehavior.portDefined)
                    {
                        foreach (FWPort port in acl2)
                        {
                            result.AddPortRange(port);
                        }
                    }
                }
            }

            return result;
        }


        /// <summary>
        /// Take two acl and order them the behavior on the first
        /// </summary>
        /// <param name="aclA"></param>
        /// <param name="aclB"></param>
        /// <returns></returns>
        public static FWAcl OrderedBehavior(FWAcl aclA, FWAcl aclB)
        {
            // Order them on policy
            IOrdering lowOrder, hiOrder;
            // EnsureOrder, from Ordering, splits the pair into lower and higher order. The clone
            // of the lower one becomes the result, and InheritOrder then sets its ordering from
            // both.
            aclA.EnsureOrder(aclB, out lowOrder, out hiOrder);

            FWAcl lowOrderAcl = (FWAcl)lowOrder;
            FWAcl hiOrderAcl = (FWAcl)hiOrder;

            FWAcl result = (FWAcl)lowOrderAcl.Clone();
            result.InheritOrder(lowOrderAcl, hiOrderAcl);

            // add the high order eps if true \ portdefined
            if ((result.Behavior != FWAclBehavior.trusted) &&
                (result.Behavior != FWAclBehavior.nottrusted))
            {
                // A trusted or nottrusted lower-order ACL wins outright. Otherwise the
                // higher-order ports are appended after the lower-order ones.
                foreach (FWPort port in hiOrderAcl)
                {
                    result.AddPortRange(port);
                }
            }


            return result;
        }

        /// <summary>
        /// Is this acl the same as thatAcl (optionally comparing behavior too)
        /// </summary>
        /// <param name="thatAcl"></param>
        /// <param name="compareBehavior"></param>
        /// <returns></returns>
        public bool Same(FWAcl thatAcl, bool compareBehavior = true)
        {
            // Behaviour is skipped when compareBehavior is false. Strings compare
            // case-insensitively, and ports compare only by range bounds through FWPortList.Same.
            if (compareBehavior && Behavior != thatAcl.Behavior)
                return false;
            if (AddrType != thatAcl.AddrType)
                return false;
            if (String.Compare(Value, thatAcl.Value, true) != 0)
                return false;
            if (String.Compare(ValueEnd, thatAcl.ValueEnd, true) != 0)
                return false;
            if (String.Compare(Mac, thatAcl.Mac, true) != 0)
                return false;
            if (!m_portList.Same(thatAcl.Ports))
                return false;

            return true;
        }

        /// <summary>
        /// Converts through Value and ValueEnd alone, so behaviour and ports do not carry into the
        /// IPV6Range.
        /// </summary>
        public static implicit operator IPV6Range(FWAcl that)
        {
            return new IPV6Range(that.Value, that.ValueEnd);
        }
    }
}
