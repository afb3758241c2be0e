/*
 * Represents one network adapter name with a flag that marks it as excluded. Lists of these are
 * written and read as an AdapterNameList element that holds one AdapterName element per entry,
 * each with Name and Exclude attributes.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using DALTALIX.Utils;

namespace DALTALIX.Firewall
{
    public class FWAdapterName : ICloneable
    {
        public const string XML_ADAPTER_LIST = "AdapterNameList";
        public const string XML_ADAPTER = "AdapterName";

        public FWAdapterName()
        {
            exclude = false;
            value = string.Empty;
        }

        /// <summary>
        /// Copies both fields so that Clone can return a separate FWAdapterName; the name string is
        /// shared, and strings are immutable.
        /// </summary>
        public FWAdapterName(FWAdapterName source)
        {
            value = source.value;
            exclude = source.exclude;
        }

        public object Clone()
        {
            return new FWAdapterName(this);
        }

        public bool exclude { get; set; }
        public string value { get; set; }

        public XmlNode ToXml(XmlNode parent)
        {
            XmlNode n = XmlHelper.AddElement(XML_ADAPTER, string.Empty, parent);
            XmlHelper.AddAttribute<string>("Name", value, n);
            XmlHelper.AddAttributeAsBool("Exclude", exclude, n);
            return n;
        }

        /// <summary>
        /// Reads the attributes of the element the reader is on; a missing Exclude gives false and
        /// a missing Name gives an empty string.
        /// </summary>
        public void FromXml(XmlReader reader)
        {
            exclude = XmlHelper.ReadAttributeAsBool(reader, "Exclude", false);
            value = XmlHelper.ReadAttributeAsString(reader, "Name", string.Empty);
        }

        /// <summary>
        /// Writes the list element even when the list is empty, then one child per adapter in list
        /// order, and returns the list element.
        /// </summary>
        public static XmlNode AddXmlList(XmlNode parent, List<FWAdapterName> list)
        {
            XmlNode n = XmlHelper.AddElement(XML_ADAPTER_LIST, string.Empty, parent);
            foreach (FWAdapterName adapter in list)
            {
                adapter.ToXml(n);
            }
            return n;
        }

        /// <summary>
        /// Adds an FWAdapterName for each AdapterName element under the element the reader is on,
        /// after any entries already in list.
        /// </summary>
        public static void ReadXmlList(XmlReader reader, List<FWAdapterName> list)
        {
            using (XmlReader subreader = reader.ReadSubtree())
            {
                subreader.Read();
                while (subreader.Read())
                {
                    if (subreader.NodeType == XmlNodeType.Element)
                    {
                        if (subreader.Name == FWAdapterName.XML_ADAPTER)
                        {
                            using (XmlReader subsubreader = reader.ReadSubtree())
                            {
                                subsubreader.Read();
                                FWAdapterName adapter = new FWAdapterName();
                                adapter.FromXml(subreader);
                                list.Add(adapter);
                            }
                        }
                        else
                        {
                            using (XmlReader subsubreader = reader.ReadSubtree())
                            {
                                // skip unknown element
                            }
                        }
                    }
                }
            }
        }
    }
}
