/*
 * Collects name/value string parameters that describe why a trigger fired, writes them as a
 * ParameterList of Parameter elements and reads them back with FromXml. Every AddParameter
 * overload turns its value into a string and stores it in one NoThrowDictionary. ToXml writes the
 * entries in that dictionary's enumeration order, and ReadParameterByIdx indexes by counting
 * through the same order.
 */
using System;
using System.Collections.Generic;
using DALTALIX.Collections.Generic;
using System.Xml;

namespace DALTALIX.Triggers
{
    /// <summary>
    /// <ParameterList>
    ///   <Parameter Name="name" Value="value"/>
    /// </ParameterList>
    /// </summary>
    public class TriggerReasonXml
    {
        public const string XML_TRIGGER_REASON = "TriggerReason";
        public const string REASON_TAG = "reason";
        public const string ID_TAG = "id";
        public const string NAME_TAG = "name";
        public const string CRON_ID_TAG = "cron_id";

        /// <summary>
        /// FromXml replaces this dictionary wholesale, so parameters added before a read are
        /// discarded.
        /// </summary>
        private NoThrowDictionary<string, string> m_paramList;

        public TriggerReasonXml()
        {
            m_paramList = new NoThrowDictionary<string, string>();
        }

        public void AddParameter(string name, string value)
        {
            m_paramList.Add(name, value);
        }

        public void AddParameter(string name, long value)
        {
            m_paramList.Add(name, value.ToString());
        }

        public void AddParameter(string name, bool value)
        {
            // bool.ToString stores "True" or "False".
            m_paramList.Add(name, value.ToString());
        }

        public void AddParameter(string name, DateTime value)
        {
            // DateTime goes through XmlHelper.XmlDateTime, so it is stored in that helper's XML
            // date format rather than as DateTime.ToString.
            m_paramList.Add(name, XmlHelper.XmlDateTime(value));
        }

        public void AddParameter(NoThrowDictionary<string, string> parmList)
        {
            // Copies every entry of parmList into this list through NoThrowDictionary.AddRange.
            m_paramList.AddRange(parmList);
        }

        public void AddName(string name)
        {
            AddParameter(NAME_TAG, name);
        }

        public void AddId(string id)
        {
            AddParameter(ID_TAG, id);
        }

        public void AddReason(Triggers.TriggerType type)
        {
            // Stores the type's tag name under "reason", not its number, so readers compare names.
            AddParameter(REASON_TAG, TagList.Find(Triggers.CONST.TriggerTypeTags, (int)type));
        }

        public XmlNode ToXml(XmlNode parent)
        {
            // Each parameter becomes an empty-text Parameter element with Name and Value
            // attributes; an empty list still writes an empty ParameterList.
            XmlNode parameters = XmlHelper.AddElement("ParameterList", string.Empty, parent, null);
            foreach (KeyValuePair<string, string> p in m_paramList)
            {
                XmlNode parm = XmlHelper.AddElement("Parameter", string.Empty, parameters, null);
                XmlHelper.AddAttribute<string>("Name", p.Key, parm);
                XmlHelper.AddAttribute<string>("Value", p.Value, parm);
            }
            return parameters;
        }

        public string ToXml()
        {
            XmlDocument doc;
            XmlNode root;
            // The document root is TriggerReason, the element FromXml(string) searches for, so the
            // string output can be read back.
            XmlHelper.CreateDocument(XML_TRIGGER_REASON, out doc, out root);
            ToXml(root);
            return doc.OuterXml;
        }

        public void FromXml(XmlReader reader)
        {
            // Starts from an empty dictionary so the result holds only what this XML contains.
            m_paramList = new NoThrowDictionary<string, string>();
            using (XmlReader subtree = reader.ReadSubtree())
            {
                subtree.Read();     // TriggerReason
                while (subtree.Read())
                {
                    if (subtree.NodeType == XmlNodeType.Element)
                    {
                        using (XmlReader s1 = subtree.ReadSubtree())
                        {
                            s1.Read();      // ParameterList
                            // Only a ParameterList child is read; any other child of TriggerReason
                            // is skipped whole when its subtree is disposed.
                            if (s1.Name == "ParameterList")
                            {
                                while (s1.Read())
                                {
                                    if (s1.NodeType == XmlNodeType.Element)
                                    {
                                        using (XmlReader s2 = s1.ReadSubtree())
                                        {
                                            s2.Read();      // Parameter
                                            if (s2.Name == "Parameter")
                                            {
                                                // A missing Name or Value attribute becomes an empty
                                                // string.
                                                string name = XmlHelper.ReadAttributeAsString(s2, "Name", string.Empty);
                                                string value = XmlHelper.ReadAttributeAsString(s2, "Value", string.Empty);
                                                m_paramList.Add(name, value);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        public void FromXml(string xml)
        {
            // Null or empty input clears the parameters. When no TriggerReason element is found,
            // the current parameters are kept unchanged.
            if (string.IsNullOrEmpty(xml))
            {
                m_paramList = new NoThrowDictionary<string, string>();
                return;
            }
            bool found;
            using (XmlReader reader = XmlHelper.FindElement(xml, XML_TRIGGER_REASON, out found))
            {
                if (found)
                {
                    FromXml(reader);
                }
            }
        }

        public string ReadParameter(string name)
        {
            // A null value from the indexer comes back as an empty string, so callers never
            // receive null.
            string value = m_paramList[name];
            if (value == null)
            {
                return string.Empty;
            }
            return value;
        }

        public int ParameterCount()
        {
            return m_paramList.Count;
        }

        public void ReadParameterByIdx(int idx, out string name, out string value)
        {
            name = String.Empty;
            value = String.Empty;
            // An index outside 0 to Count-1 leaves name and value empty instead of throwing.
            if (idx < 0 || idx >= m_paramList.Count)
            {
                return;
            }
            // Walks the enumeration to the idx-th pair, in the order ToXml writes them; idx 2
            // returns the third pair. Each call costs up to Count steps.
            int counter = 0;
            foreach (KeyValuePair<string, string> i in m_paramList)
            {
                if (counter == idx)
                {
                    name = i.Key;
                    value = i.Value;
                    break;
                }
                counter++;
            }
        }
    }
}
