/*
 * Event types that carry a single string, an array of strings, or an XML text on top of the base
 * data event. StringEvent and XmlEvent follow the same pattern: the base class builds the element
 * or parameter list first, and then the text is added as a "Data" attribute or entry. When
 * reading, the "Data" attribute is taken from the element the reader is on. ToString(level) shows
 * the carried text only when ShowLevel allows that sensitivity level; otherwise it falls back to
 * the base description.
 */
using System.Xml;

using DALTALIX.Collections.Generic;

namespace DALTALIX.Event
{
    // this event class is used for an event that needs to contain a string.
    // for example: UnloadComponent - data is the component name that has been unloaded
    // for example: UpdateStatus - data is Success/Fail/Invalid.
    // for example: LoadPolicy - data is filename of policy file to load
    public class StringEvent : DALTALIXDataEvent
    {
        /// <summary>
        /// Text carried by the event. It stays null when a constructor without data is used, and
        /// FromXml sets it to empty when the attribute is absent.
        /// </summary>
        private string m_data;

        public StringEvent(long eType, eSensitivity sLevel) : base(eType, sLevel){
        }
        
        public StringEvent(long eType, eSensitivity sLevel, string data) : base(eType, sLevel){
            m_data = data;
        }

        public StringEvent(long eType, eSensitivity sLevel, DALTALIXFeature feature) : base(eType, sLevel, feature){
        }

        public StringEvent(long eType, eSensitivity sLevel, DALTALIXFeature feature, string data)  : base(eType, sLevel, feature){
            m_data = data;
        }

        public override string EventTypeName {
            get { return "StringEvent"; }
        }

        public string data {
            get { return m_data; }
            set { m_data = value; }
        }

        /// <summary>
        /// Example: data "Success" at a level that ShowLevel accepts gives the base text followed
        /// by ", data: 'Success'"; at any other level the data is left out.
        /// </summary>
        protected override string ToString(eSensitivity level){
            return
                    ShowLevel(level) ?
                    string.Format("{0}, data: '{1}'", base.ToString(level), this.data) :
                    base.ToString(level);
        }

        public override void FromXml(XmlReader reader)
        {
            // Read before the base call, so the value comes from the attributes of the element the
            // reader is on when called. A missing "Data" attribute gives an empty string.
            data = XmlHelper.ReadAttributeAsString(reader, "Data", string.Empty);

            base.FromXml(reader);
        }

        public override XmlNode ToXml(XmlNode parent)
        {
            // The base creates the event node under parent and returns it, so the attribute lands
            // on that node.
            XmlNode root = base.ToXml(parent);
            XmlHelper.AddAttribute("Data", data, root);
            return root;
        }

        public override void ToParameters(NoThrowDictionary<string, string> parmList)
        {
            base.ToParameters(parmList);
            parmList.Add("Data", this.data);
        }
    }

    // for policy requests - post XML files - with a list of strings to request
    public class StringListEvent : DALTALIXDataEvent
    {
        private string[] m_data;

        public StringListEvent(long eType, eSensitivity sLevel) : base(eType, sLevel) { }

        /// <summary>
        /// ToArray copies the list, so later changes to the caller's list do not reach the event;
        /// the params constructor below keeps the caller's array itself.
        /// </summary>
        public StringListEvent(long eType, eSensitivity sLevel, System.Collections.Generic.List<string> data)
            : base(eType, sLevel){ m_data = data.ToArray(); }

        public StringListEvent(long eType, eSensitivity sLevel, DALTALIXFeature feature, params string[] data)
            : base(eType, sLevel, feature) { m_data = data; }

        public StringListEvent(long eType, eSensitivity sLevel, DALTALIXFeature feature, System.Collections.Generic.List<string> data)
            : base(eType, sLevel, feature) { m_data = data.ToArray(); }

        public string[] list {
            get { return m_data; }
            set { m_data = value; }
        }

        public override string EventTypeName { get { return "StringListEvent"; } }

        protected override string ToString(eSensitivity level)
        {
            // The strings are joined with "','" inside one pair of quotes, so {"a","b"} is shown
            // as strings: 'a','b'.
            return
                    ShowLevel(level) ?
                    string.Format("{0}, strings: '{1}'", base.ToString(level), string.Join("','", m_data ?? new string[0])) :
                    base.ToString(level);
        }
    }

    public class XmlEvent : DALTALIXDataEvent
    {
        /// <summary>
        /// The XmlEvent types of the Wi-Fi code, as DataEvents numbers them (WiFiListTriggerEvent,
        /// WiFiCheckConnectionEvent).
        /// </summary>
        public enum Tag : long
        {
            WiFiTrigger = DataEvents.WiFiListTriggerEvent,
            WiFiConnectionChanged = DataEvents.WiFiCheckConnectionEvent
        }

        private string m_xml;

        public XmlEvent(long eType, eSensitivity sLevel) : base(eType, sLevel) { }

        public XmlEvent(long eType, eSensitivity sLevel, string xml)
            : base(eType, sLevel) { m_xml = xml; }

        public XmlEvent(long eType, eSensitivity sLevel, DALTALIXFeature feature)
            : base(eType, sLevel, feature) { }

        public XmlEvent(long eType, eSensitivity sLevel, DALTALIXFeature feature, string xml) 
            : base(eType, sLevel, feature) { m_xml = xml; }

        public override string EventTypeName { get { return "XmlEvent"; } }

        public string xml {
            get { return m_xml; }
            set { m_xml = value; }
        }

        protected override string ToString(eSensitivity level)
        {
            return
                    ShowLevel(level) ?
                    string.Format("{0}, xml: {1}", base.ToString(level), xml) :
                    base.ToString(level);
        }

        public override void FromXml(XmlReader reader)
        {
            // Uses the same "Data" attribute name as StringEvent; the XML text is stored as an
            // attribute value, not as child nodes.
            xml = XmlHelper.ReadAttributeAsString(reader, "Data", string.Empty);

            base.FromXml(reader);
        }

        public override XmlNode ToXml(XmlNode parent)
        {
            XmlNode root = base.ToXml(parent);
            XmlHelper.AddAttribute("Data", xml, root);
            return root;
        }

        public override void ToParameters(NoThrowDictionary<string, string> parmList)
        {
            base.ToParameters(parmList);
            parmList.Add("Data", this.xml);
        }
    }
}
