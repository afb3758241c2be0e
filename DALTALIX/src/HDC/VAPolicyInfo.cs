/*
 * Describes virtual network adapter rules. Each rule picks adapters by policy area, type found,
 * part of the name and MAC, and says how a matched adapter is used. VirtualAdapter writes rules in
 * two XML shapes: Adapter elements inside a VirtualAdapterList, and Rule elements that can nest a
 * MatchList. ReadList reads the Rule shape. The 110 loader copies each listed rule once for each
 * enabled policy area. Rules compare by value through CompareBase, which also drives Equals and
 * the == operator, and Inherit joins two rule lists into one.
 */
namespace DALTALIX.HDC {
    using System;
    using System.Collections.Generic;
    using System.Net.NetworkInformation;
    using System.Xml;
    using DALTALIX.Log;

    /// <summary>
    /// Tag tables that map the adapterType and vaPolicy values to the names written in XML
    /// attributes by XmlHelper's tag readers and writers.
    /// </summary>
    public class VAPolicyConst {
        public static TagList[] VirtualTypeTags = new TagList[] { new TagList((int)adapterType.none, "NoChange"),
                                                                  new TagList((int)adapterType.all, "Any"),
                                                                  new TagList((int)adapterType.virt, "Virtual"),
                                                                  new TagList((int)adapterType.unknown, "Unknown"),
                                                                  new TagList((int)adapterType.dialup, "Dialup"),
                                                                  new TagList((int)adapterType.wired, "Wired"),
                                                                  new TagList((int)adapterType.wireless, "Wireless"),
                                                                  new TagList((int)adapterType.unknown, "Unknown")};
        public static TagList[] VAPolicyTags = new TagList[] { new TagList((int)vaPolicy.none, "none"),
                                                               new TagList((int)vaPolicy.Adapter,"Adapter"),
                                                               new TagList((int)vaPolicy.NetworkConnections, "NetworkConnections"),
                                                               new TagList((int)vaPolicy.LocationAware, "LocationAware"),
                                                               new TagList((int)vaPolicy.WiFi, "WiFi")}; 
    }

    /// <summary>
    /// One adapter rule; its MatchList holds further rules that are written nested under it by
    /// AddCSXml.
    /// </summary>
    public class VirtualAdapter : Ordering, System.ICloneable, System.IComparable<VirtualAdapter>, IEquatable<VirtualAdapter> {
        public const string XML_VIRTUAL_ADAPTER_LIST = "VirtualAdapterList";
        public const string XML_ADAPTER = "Adapter";
        
        /// <summary>
        /// The defaults match anything: an empty Name, a None MAC and FoundAs set to all each act
        /// as a wildcard in Match. Policy none makes AddXml write a bare element.
        /// </summary>
        public VirtualAdapter() {
            this.Tag = 0;
            this.Name = string.Empty;
            this.MAC = PhysicalAddress.None;
            this.FoundAs = adapterType.all;
            this.UseAs = adapterType.none;
            this.Policy = vaPolicy.none;
            this.MatchList = new List<VirtualAdapter>();
        }

        /// <summary>
        /// MatchList is a new list, but its entries are the source's objects, not copies.
        /// </summary>
        public VirtualAdapter(VirtualAdapter source) : base(source) {
            this.Tag = source.Tag;
            this.Name = source.Name;
            this.MAC = source.MAC;
            this.FoundAs = source.FoundAs;
            this.UseAs = source.UseAs;
            this.Policy = source.Policy;
            this.MatchList = new List<VirtualAdapter>();
            foreach (VirtualAdapter i in source.MatchList) {
                this.MatchList.Add(i);
            }
        }

        public object Clone() {
            return new VirtualAdapter(this);
        }

        public int Tag { get; set; }

        public string Name { get; set; }

        public PhysicalAddress MAC { get; set; }

        public adapterType FoundAs { get; set; }

        public adapterType UseAs { get; set; }

        public vaPolicy Policy { get; set; }

        public List<VirtualAdapter> MatchList { get; set; }

        /// <summary>
        /// Every condition must hold: the policy area must be equal; FoundAs all or none accepts
        /// any type; an empty Name accepts any name, and otherwise name must contain it with case
        /// counted; a None MAC accepts any MAC. Example: a WiFi rule with Name "VPN" and FoundAs
        /// virt matches (WiFi, virt, "Corp VPN Link", any MAC) but not "corp vpn link". When Name
        /// is set, name must not be null.
        /// </summary>
        public bool Match(vaPolicy policy, adapterType atype, string name, PhysicalAddress mac) {
            if (this.Policy == policy && (this.FoundAs == adapterType.all || this.FoundAs == adapterType.none || this.FoundAs == atype)) {
                if (string.IsNullOrEmpty(this.Name) || name.Contains(this.Name)) {
                    if (Helper.PhysicalAddressCompare(PhysicalAddress.None, this.MAC) == 0 || Helper.PhysicalAddressCompare(mac, this.MAC) == 0) {
                        return true;
                    }
                }
            }
            return false;
        }

        public XmlNode AddXml(XmlNode parent) {
            XmlNode anode = XmlHelper.AddElement(XML_ADAPTER, null, parent, null);
            // With Policy none, nothing is written but the empty Adapter element, not even the
            // order.
            if (this.Policy != vaPolicy.none) {
                this.AddOrderXml(anode);
                // Values equal to the constructor defaults are left out, so reading the element
                // back with ReadXml's defaults gives them again; VAPolicy is always written.
                if (this.Tag != 0) {
                    XmlHelper.AddAttributeAsInt("Tag", this.Tag, anode);
                }
                if (!string.IsNullOrEmpty(this.Name)) {
                    XmlHelper.AddAttribute("Name", this.Name, anode);
                }
                if (Helper.PhysicalAddressCompare(this.MAC, PhysicalAddress.None) != 0) {
                    XmlHelper.AddAttribute("MAC", Helper.PhysicalAddressToString(this.MAC), anode);
                }
                if (this.FoundAs != adapterType.all && this.FoundAs != adapterType.none) {
                    XmlHelper.AddAttributeAsTag(VAPolicyConst.VirtualTypeTags, "FoundAs", (int)this.FoundAs, anode);
                }
                if (this.UseAs != adapterType.all && this.UseAs != adapterType.none) {
                    XmlHelper.AddAttributeAsTag(VAPolicyConst.VirtualTypeTags, "UseAs", (int)this.UseAs, anode);
                }
                XmlHelper.AddAttributeAsTag(VAPolicyConst.VAPolicyTags, "VAPolicy", (int)this.Policy, anode);
            }
            return anode;
        }

        /// <summary>
        /// A missing attribute takes the default passed to the XmlHelper call. MAC is set only when
        /// the attribute holds text, so otherwise the existing value stays. The order element is
        /// read last.
        /// </summary>
        public void ReadXml(XmlReader reader) {
            this.Tag = XmlHelper.ReadAttributeAsInt(reader, "Tag", 0);
            this.Name = XmlHelper.ReadAttributeAsString(reader, "Name", string.Empty);
            string str = XmlHelper.ReadAttributeAsString(reader, "MAC", string.Empty);
            if (!string.IsNullOrEmpty(str)) {
                this.MAC = Helper.ConvertMacAddress(str);
            }
            this.FoundAs = (adapterType)XmlHelper.ReadAttributeAsTag(reader, VAPolicyConst.VirtualTypeTags, "FoundAs", 0);
            this.UseAs = (adapterType)XmlHelper.ReadAttributeAsTag(reader, VAPolicyConst.VirtualTypeTags, "UseAs", 4);
            this.Policy = (vaPolicy)XmlHelper.ReadAttributeAsTag(reader, VAPolicyConst.VAPolicyTags, "VAPolicy", 0);
            this.ReadOrderElement(reader);
        }
        // For now we will need a while loop because we are reading the server policy as if it was the client
        public static void ReadList(XmlReader reader, List<VirtualAdapter> vapList) {
            // Every Rule element in the subtree is read, in document order, and appended to
            // vapList; ReadXml reads a Rule to its end tag, so Rules nested in a Rule's MatchList
            // are not read. Other elements are passed over.
            using (XmlReader subtree = reader.ReadSubtree()) {
                subtree.Read(); // scroll to root node
                while (subtree.Read()) {
                    if (subtree.NodeType == XmlNodeType.Element && subtree.Name == "Rule") {
                        VirtualAdapter va = new VirtualAdapter();
                        va.ReadXml(subtree);
                        vapList.Add(va);
                    }
                }
            }
        }

        /// <summary>
        /// vapList is left unchanged when the XML has no VirtualAdapters element.
        /// </summary>
        public static void ReadList(string xml, List<VirtualAdapter> vapList) {
            bool found;
            using (XmlReader reader = XmlHelper.FindElement(xml, "VirtualAdapters", out found)) {
                if (found) {
                    VirtualAdapter.ReadList(reader, vapList);
                }
            }
        }

        /// <summary>
        /// Writes a MatchList element only when there are nested rules, and writes each of them
        /// through AddCSXml, so nesting can go to any depth.
        /// </summary>
        private void AddCSMatchList(XmlNode parent) {
            if (this.MatchList.Count > 0) {
                XmlNode matchlist = XmlHelper.AddElement("MatchList", null, parent, null);
                foreach (VirtualAdapter i in this.MatchList) {
                    i.AddCSXml(matchlist);
                }
            }
        }

        /// <summary>
        /// Unlike AddXml, this shape always writes FoundAs, UseAs and Policy. Tag is written as a
        /// tag name from RuleCommon.RuleTagList in the Rule attribute, and only when it is not 0.
        /// </summary>
        public void AddCSXml(XmlNode parent) {
            XmlNode anode = XmlHelper.AddElement("Rule", null, parent, null);
            if (!string.IsNullOrEmpty(this.Name)) {
                XmlHelper.AddAttribute("Name", this.Name, anode);
            }
            if (Helper.PhysicalAddressCompare(PhysicalAddress.None, this.MAC) != 0) {
                XmlHelper.AddAttribute("MAC", Helper.PhysicalAddressToString(this.MAC), anode);
            }
            XmlHelper.AddAttributeAsTag(VAPolicyConst.VirtualTypeTags, "FoundAs", (int)this.FoundAs, anode);
            XmlHelper.AddAttributeAsTag(VAPolicyConst.VirtualTypeTags, "UseAs", (int)this.UseAs, anode);
            XmlHelper.AddAttributeAsTag(VAPolicyConst.VAPolicyTags, "Policy", (int)this.Policy, anode);
            if (this.Tag != 0) {
                XmlHelper.AddAttributeAsTag(RuleCommon.RuleTagList, "Rule", this.Tag, anode);
            }
            this.AddCSMatchList(anode);
        }

        /// <summary>
        /// Value equality through CompareTo, so Tag, the order and MatchList do not count, and
        /// names are compared ignoring case.
        /// </summary>
        public bool Equals(VirtualAdapter other) {
            if (other == null) {
                return false;
            }
            return this.CompareTo(other) == 0;
        }

        /// <summary>
        /// Compares in this order: policy, then name ignoring case, then MAC, then FoundAs, then
        /// UseAs, and stops at the first field that differs. Example: two rules with the same
        /// policy and MAC, named "vpn" and "VPN", with FoundAs set to virt and wired, get the
        /// difference of those two enum values.
        /// </summary>
        public static int CompareBase(VirtualAdapter x, VirtualAdapter y) {
            int o = 0;
            o = (int)x.Policy - (int)y.Policy;
            if (o == 0) {
                o = string.Compare(x.Name, y.Name, true);
                if (o == 0) {
                    o = Helper.PhysicalAddressCompare(x.MAC, y.MAC);
                    if (o == 0) {
                        if (x.FoundAs != y.FoundAs) {
                            o = (int)x.FoundAs - (int)y.FoundAs;
                        } else if (x.UseAs != y.UseAs) {
                            o = (int)x.UseAs - (int)y.UseAs;
                        }
                    }
                }
            }
            return o;
        }

        public int CompareTo(VirtualAdapter other) {
            return VirtualAdapter.CompareBase(this, other);
        }

        public override bool Equals(object obj) {
            return this.Equals(obj as VirtualAdapter);
        }

        /// <summary>
        /// Combines the name, MAC, FoundAs and UseAs with XOR; Name and MAC must not be null.
        /// </summary>
        public override int GetHashCode() {
            return StringComparer.CurrentCultureIgnoreCase.GetHashCode(this.Name) ^ this.MAC.GetHashCode() ^ this.FoundAs.GetHashCode() ^ this.UseAs.GetHashCode();
        }

        public static bool operator ==(VirtualAdapter lhs, VirtualAdapter rhs) {
            // The checks are done on object references so that this operator does not call itself;
            // two null values are equal, and a single null value is unequal.
            if ((object)lhs == (object)rhs) {
                return true;
            }
            if ((object)lhs == null || (object)rhs == null) {
                return false;
            }
            return lhs.Equals(rhs);
        }

        public static bool operator !=(VirtualAdapter lhs, VirtualAdapter rhs) {
            return !(lhs == rhs);
        }

        /// <summary>
        /// Always writes the VirtualAdapterList element, even when the list is empty.
        /// </summary>
        public static XmlNode AddList(XmlNode parent, List<VirtualAdapter> Adapters) {
            XmlNode newElement = XmlHelper.AddElement(VirtualAdapter.XML_VIRTUAL_ADAPTER_LIST, null, parent, null);
            foreach (VirtualAdapter i in Adapters) {
                i.AddXml(newElement);
            }
            return newElement;
        }

        /// <summary>
        /// Reads the lock Tag and four flags from the element; each flag defaults to true when its
        /// attribute is missing. Each rule in every List child is cloned once for each flag that is
        /// set. Every copy gets the lock tag, the policy area of that flag and its order from the
        /// counter shared by all copies. Example: with only Adapter and WiFi set, two rules give
        /// four entries: rule1 Adapter, rule1 WiFi, rule2 Adapter, rule2 WiFi.
        /// </summary>
        private static void Load110Xml(XmlReader reader, PolicyName pn, List<VirtualAdapter> vapList) {
            int lockTag = XmlHelper.ReadAttributeAsInt(reader, "Tag", 0);
            bool adapter = XmlHelper.ReadAttributeAsBool(reader, XML_ADAPTER, true);
            bool network = XmlHelper.ReadAttributeAsBool(reader, "NetworkConnection", true);
            bool loc = XmlHelper.ReadAttributeAsBool(reader, "LocationAware", true);
            bool wifi = XmlHelper.ReadAttributeAsBool(reader, "WiFi", true);
            int counter = 0;
            using (XmlReader subtree = reader.ReadSubtree()) {
                subtree.Read(); // scroll to root node
                while (subtree.Read()) {
                    if (subtree.NodeType != XmlNodeType.Element) continue;
                    if (subtree.Name == "List") {
                        List<VirtualAdapter> tlist = new List<VirtualAdapter>();
                        VirtualAdapter.ReadList(reader, tlist);
                        foreach (VirtualAdapter va in tlist) {
                            if (adapter) {
                                VirtualAdapter nva = (VirtualAdapter)va.Clone();
                                nva.SetArrayOrder(pn, ref counter);
                                nva.Tag = lockTag;
                                nva.Policy = vaPolicy.Adapter;
                                vapList.Add(nva);
                            }
                            if (network) {
                                VirtualAdapter nva = (VirtualAdapter)va.Clone();
                                nva.SetArrayOrder(pn, ref counter);
                                nva.Tag = lockTag;
                                nva.Policy = vaPolicy.NetworkConnections;
                                vapList.Add(nva);
                            }
                            if (loc) {
                                VirtualAdapter nva = (VirtualAdapter)va.Clone();
                                nva.SetArrayOrder(pn, ref counter);
                                nva.Tag = lockTag;
                                nva.Policy = vaPolicy.LocationAware;
                                vapList.Add(nva);
                            }
                            if (wifi) {
                                VirtualAdapter nva = (VirtualAdapter)va.Clone();
                                nva.SetArrayOrder(pn, ref counter);
                                nva.Tag = lockTag;
                                nva.Policy = vaPolicy.WiFi;
                                vapList.Add(nva);
                            }
                        }
                    }
                    else {
                        using (XmlReader sreader = subtree.ReadSubtree()) {
                            sreader.Read();
                        }
                    }
                }
            }
        }

        public static void LoadFrom110Xml(string xml, PolicyName pn, List<VirtualAdapter> vapList) {
            bool found;
            using (XmlReader reader = XmlHelper.FindElement(xml, "VirtualAdapters", out found)) {
                if (found) {
                    using (XmlReader subTree = reader.ReadSubtree()) {
                        subTree.Read(); // scroll to root node
                        while (subTree.Read()) {
                        }
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Joins the two lists with no duplicate check: all of vap1 comes first, then all of vap2.
        /// The rule objects are the same ones as in the input lists, not copies.
        /// </summary>
        public static List<VirtualAdapter> Inherit(ILogSource iLog, List<VirtualAdapter> vap1, List<VirtualAdapter> vap2) {
            List<VirtualAdapter> vapData = new List<VirtualAdapter>();
            vapData.AddRange(vap1);
            vapData.AddRange(vap2);
            return vapData;
        }
    }
}
