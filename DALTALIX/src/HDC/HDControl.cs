/*
 * One hardware device control rule of a location: the access granted to one hardware type and the
 * message shown when that type is disabled; and one approved device item (by name, optionally by
 * MAC address). Both carry the policy order they came from, so merging two policies keeps the
 * rule of the winning policy (Ordering.EnsureOrder). Lists of controls are written as a
 * ControlList element with one Control child per rule.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Xml;
using DALTALIX.Log;

namespace DALTALIX.HDC
{
    public class HDControl : Ordering, ICloneable
    {
        public const string XML_CONTROL_LIST = "ControlList";
        public const string XML_CONTROL = "Control";

        public HDControl()
        {
            hType = HardwareType.none;
            Access = HardwareAccess.nochange;
        }

        public HDControl(HDControl source)
            : base(source)
        {
            hType = source.hType;
            Access = source.Access;
            OnDisabledMsg = source.OnDisabledMsg == null ? null : new List<string>(source.OnDisabledMsg);
        }

        public object Clone()
        {
            return new HDControl(this);
        }

        public HardwareType hType { get; set; }
        public HardwareAccess Access { get; set; }
        /// <summary>
        /// Ids of the messages shown to the user when the hardware is disabled; null when none.
        /// In XML they are one attribute, separated by ';'.
        /// </summary>
        public List<string> OnDisabledMsg { get; set; }

        private static List<string> ReadMessages(XmlReader reader)
        {
            string text = XmlHelper.ReadAttributeAsString(reader, "OnDisabledMsg", null);
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            return new List<string>(text.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
        }

        public void AddXml(XmlNode parent)
        {
            XmlNode node = XmlHelper.AddElement(XML_CONTROL, null, parent, null);
            AddOrderXml(node);
            XmlHelper.AddAttributeAsTag(HDCPolicy.HardwareTypeTags, "Type", (int)hType, node);
            XmlHelper.AddAttributeAsTag(HDCPolicy.HardwareAccessTags, "Access", (int)Access, node);
            if (OnDisabledMsg != null && OnDisabledMsg.Count > 0)
            {
                XmlHelper.AddAttribute("OnDisabledMsg", string.Join(";", OnDisabledMsg), node);
            }
        }

        /// <summary>
        /// The reader is on a Control element; attributes that are missing keep none and nochange.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            ReadOrderAttributes(reader);
            hType = (HardwareType)XmlHelper.ReadAttributeAsTag(reader, HDCPolicy.HardwareTypeTags, "Type", (int)HardwareType.none);
            Access = (HardwareAccess)XmlHelper.ReadAttributeAsTag(reader, HDCPolicy.HardwareAccessTags, "Access", (int)HardwareAccess.nochange);
            OnDisabledMsg = ReadMessages(reader);
            using (XmlReader subTree = reader.ReadSubtree())
            {
                subTree.Read();
                while (subTree.Read())
                {
                    if (subTree.NodeType == XmlNodeType.Element)
                    {
                        ReadOrderSubNode(subTree);
                    }
                }
            }
        }

        /// <summary>
        /// Writes nothing for an empty list.
        /// </summary>
        public static void AddXml(XmlNode parent, List<HDControl> list)
        {
            if (list.Count == 0)
            {
                return;
            }
            XmlNode node = XmlHelper.AddElement(XML_CONTROL_LIST, null, parent, null);
            foreach (HDControl control in list)
            {
                control.AddXml(node);
            }
        }

        /// <summary>
        /// The reader is on a ControlList element; each Control child is added to list.
        /// </summary>
        public static void ReadXml(XmlReader reader, List<HDControl> list)
        {
            using (XmlReader subTree = reader.ReadSubtree())
            {
                subTree.Read();
                while (subTree.Read())
                {
                    if (subTree.NodeType != XmlNodeType.Element)
                    {
                        continue;
                    }
                    if (subTree.Name == XML_CONTROL)
                    {
                        HDControl control = new HDControl();
                        control.ReadXml(subTree);
                        list.Add(control);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the 110 layout: every Control element under ESMPolicy, with the type in its
        /// HardwareType attribute, in the order of pn.
        /// </summary>
        public static void LoadFrom110Xml(string xml, PolicyName pn, List<HDControl> list)
        {
            bool found;
            int counter = 0;
            using (XmlReader reader = XmlHelper.FindElement(xml, "ESMPolicy", out found))
            {
                if (found)
                {
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element && reader.Name == XML_CONTROL)
                        {
                            HDControl control = new HDControl();
                            control.hType = (HardwareType)XmlHelper.ReadAttributeAsTag(reader, HDCPolicy.HardwareTypeTags, "HardwareType", (int)HardwareType.none);
                            control.Access = (HardwareAccess)XmlHelper.ReadAttributeAsTag(reader, HDCPolicy.HardwareAccessTags, "Access", (int)HardwareAccess.nochange);
                            control.OnDisabledMsg = ReadMessages(reader);
                            control.SetArrayOrder(pn, ref counter);
                            list.Add(control);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Merges two control lists, one rule per hardware type: a type in only one list keeps its
        /// rule; for a type in both, a nochange rule gives way to the other, and otherwise the
        /// winner of EnsureOrder stays and the loser is logged. The rules are clones.
        /// </summary>
        public static List<HDControl> Inherit(ILogSource iLog, List<HDControl> listA, List<HDControl> listB)
        {
            List<HDControl> result = new List<HDControl>();
            foreach (HDControl a in listA)
            {
                result.Add((HDControl)a.Clone());
            }
            foreach (HDControl b in listB)
            {
                HDControl a = result.Find(delegate(HDControl h) { return h.hType == b.hType; });
                if (a == null)
                {
                    result.Add((HDControl)b.Clone());
                    continue;
                }
                HDControl winner;
                if (a.Access == HardwareAccess.nochange)
                {
                    winner = b;
                }
                else if (b.Access == HardwareAccess.nochange)
                {
                    winner = a;
                }
                else
                {
                    IOrdering o1, o2;
                    a.EnsureOrder(b, out o1, out o2);
                    winner = (HDControl)o1;
                }
                if ((object)winner != (object)a)
                {
                    Service.Log.Write(LogSeverity.Debug, iLog, "HDControl.Inherit: {0} {1} replaces {2}",
                        TagList.Find(HDCPolicy.HardwareTypeTags, (int)b.hType),
                        TagList.Find(HDCPolicy.HardwareAccessTags, (int)winner.Access),
                        TagList.Find(HDCPolicy.HardwareAccessTags, (int)a.Access));
                    result[result.IndexOf(a)] = (HDControl)winner.Clone();
                }
            }
            return result;
        }
    }

    /// <summary>
    /// An approved device: matched by a part of its name, or by its MAC address when AuthMAC is set.
    /// </summary>
    public class HDAuthorizedItem : Ordering
    {
        public const string XML_APPROVED = "Approved";

        public HDAuthorizedItem()
        {
            MAC = PhysicalAddress.None;
        }

        public string Name { get; set; }
        public PhysicalAddress MAC { get; set; }
        public bool AuthMAC { get; set; }

        public void AddXml(XmlNode parent)
        {
            XmlNode node = XmlHelper.AddElement(XML_APPROVED, null, parent, null);
            AddOrderXml(node);
            if (Name != null)
            {
                XmlHelper.AddAttribute("Name", Name, node);
            }
            if (MAC != null && !MAC.Equals(PhysicalAddress.None))
            {
                XmlHelper.AddAttribute("MAC", Helper.PhysicalAddressToString(MAC), node);
            }
            XmlHelper.AddAttributeAsBool("AuthMAC", AuthMAC, node);
        }

        /// <summary>
        /// The reader is on an Approved element.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            ReadOrderAttributes(reader);
            Name = XmlHelper.ReadAttributeAsString(reader, "Name", null);
            MAC = Helper.ConvertMacAddress(XmlHelper.ReadAttributeAsString(reader, "MAC", string.Empty));
            AuthMAC = XmlHelper.ReadAttributeAsBool(reader, "AuthMAC", false);
        }
    }
}
