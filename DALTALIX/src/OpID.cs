/*
 * Carries an identifier record of session, policy, version, id and data strings, and converts
 * lists of them to and from XML. AddList writes each item as an OpID element inside a list element
 * and leaves out empty fields. ReadList reads them back with empty strings for anything missing,
 * so empty and absent values round-trip the same way. The string overloads locate the list element
 * in a document and default to the OpIdList tag.
 */
using System.Collections.Generic;
using System.Xml;
using DALTALIX.Utility;

namespace DALTALIX
{
    public class OpID : System.ICloneable
    {


        /// <summary>
        /// List element and per-item element names used by both AddList and ReadList.
        /// </summary>
        public const string XML_ELEMENT_LIST = "OpIdList";
        public const string XML_ELEMENT = "OpID";

        public const string OpIDAfterUpgradeRequired = "0327148CC0DC45E49BE42B4EE1DBAA97";
        public const string OPID_AfterUpgradeRequiredVersion = "1";

        public const string OpID_ZESMNotRequiredSubId = "Upgrade In Progress (ZESM Not Required)";


        public string SessionID { get; set; }
        public string PolicyID { get; set; }
        public string PolicyVersion { get; set; }
        public string ID { get; set; }
        public string Data { get; set; }

        /// <summary>
        /// Starts every field as an empty string, matching what ReadXml yields for missing
        /// attributes.
        /// </summary>
        public OpID()
        {
            this.SessionID = string.Empty;
            this.PolicyID = string.Empty;
            this.PolicyVersion = string.Empty;
            this.ID = string.Empty;
            this.Data = string.Empty;
        }

        /// <summary>
        /// Copies each string field of source; Clone relies on this.
        /// </summary>
        public OpID(OpID source)
        {

            this.SessionID = source.SessionID;
            this.PolicyID = source.PolicyID;
            this.PolicyVersion = source.PolicyVersion;
            this.ID = source.ID;
            this.Data = source.Data;
        }

        public object Clone()
        {
            return new OpID(this);
        }

        /// <summary>
        /// Reads the attributes of the element the reader is on; the Version attribute fills
        /// PolicyVersion.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            this.SessionID = XmlHelper.ReadAttributeAsString(reader, "SessionID", string.Empty);
            this.PolicyID = XmlHelper.ReadAttributeAsString(reader, "PolicyID", string.Empty);
            this.PolicyVersion = XmlHelper.ReadAttributeAsString(reader, "Version", string.Empty);

            this.ID = XmlHelper.ReadAttributeAsString(reader, "ID", string.Empty);
            this.Data = XmlHelper.ReadAttributeAsString(reader, "Data", string.Empty);
        }


        /// <summary>
        /// Expects reader to be positioned on the list element; ReadToDescendant finds the first
        /// OpID and ReadToNextSibling walks the rest. list is always a new, non-null list, empty
        /// when there are no OpID children.
        /// </summary>
        public static void ReadList(XmlReader reader, out List<OpID> list)
        {
            // reader set to list 
            list = new List<OpID>();
            if (reader.ReadToDescendant(XML_ELEMENT))
            {
                do
                {
                    OpID id = new OpID();
                    id.ReadXml(reader);
                    list.Add(id);
                }
                while (reader.ReadToNextSibling(XML_ELEMENT));
            }        
        }

        /// <summary>
        /// Finds the first elementTag element in xml and reads its OpID children; when none is
        /// found, list is empty. The subtree limits the walk to that element, and its first Read
        /// moves onto the element itself before ReadList looks for descendants.
        /// </summary>
        public static void ReadList(string  xml, string elementTag, out List<OpID> list)
        {
            bool found;
            using (XmlReader reader = XmlHelper.FindElement(xml, elementTag, out found))
            {
                if (found)
                {
                    using (XmlReader reader1 = reader.ReadSubtree())
                    {
                        reader1.Read();
                        ReadList(reader1, out list);
                        return;
                    }
                }
                else
                {
                    list = new List<OpID>();
                }
            }
        }

        public static void ReadList(string xml, out List<OpID> list)
        {
            ReadList(xml, XML_ELEMENT_LIST, out list);
        }

        /// <summary>
        /// Writes nothing, not even the list element, when list is null or empty. Each item's empty
        /// fields are left out, and ReadXml turns them back into empty strings.
        /// </summary>
        public static void AddList(XmlNode parentNode, string elementTag, List<OpID> list)
        {
            if (list != null && list.Count > 0)
            {
                XmlNode opIDList = XmlHelper.AddElement(elementTag, null, parentNode);
                foreach (OpID item in list)
                {
                    XmlNode node = XmlHelper.AddElement(XML_ELEMENT, null, opIDList);
                    if (!string.IsNullOrEmpty(item.SessionID))
                        XmlHelper.AddAttribute("SessionID", item.SessionID, node);
                    if (!string.IsNullOrEmpty(item.PolicyID))
                        XmlHelper.AddAttribute("PolicyID", item.PolicyID, node);
                    if (!string.IsNullOrEmpty(item.PolicyVersion))
                        XmlHelper.AddAttribute("Version", item.PolicyVersion, node);
                    if (!string.IsNullOrEmpty(item.ID))
                        XmlHelper.AddAttribute("ID", item.ID, node);

                    if (!string.IsNullOrEmpty(item.Data))
                        XmlHelper.AddAttribute("Data", item.Data, node);
                }
            }
        }

        /// <summary>
        /// Uses the default OpIdList tag.
        /// </summary>
        public static void AddList(XmlNode parentNode, List<OpID> list)
        {
            AddList(parentNode, XML_ELEMENT_LIST, list);
        }
    }     
}
