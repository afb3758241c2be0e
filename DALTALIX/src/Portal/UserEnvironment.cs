/*
 * Carries the user's name, domain, SID, directory names and special folder paths, and moves them
 * to and from a UserEnvironment XML element. Each value is a child element, except NDAPAvailable,
 * which is an attribute on the element itself. Load also copies the My Documents path into a
 * static field, so GetMydocuments returns the last such path loaded by any instance in the
 * process.
 */
using System.Xml;
using DALTALIX.Config;

namespace DALTALIX.Portal
{
    public class UserEnvironment
    {
        public const string XML_USER_ENVIRONMENT = "UserEnvironment";
        public const string XML_USER_NAME = "UserName";
        public const string XML_USER_DOMAIN = "UserDomain";
        public const string XML_USER_SID = "UserSID";
        public const string XML_NDAP_AVAILABLE = "NDAPAvailable";
        public const string XML_NDAP_NAME = "NDAPName";
        public const string XML_LDAP_NAME = "LDAPName";
        public const string XML_MY_DOCUMENTS = "MyDocuments";
        public const string XML_CDBURN_AREA = "CDBurnArea";
        public const string XML_DESKTOP = "Desktop";

        /// <summary>
        /// This static field is shared by all instances and is null until the first load. Load
        /// writes it only when a MyDocuments element is present, so a later document without that
        /// element leaves the older path in place.
        /// </summary>
        private static string m_MyDocuments; // modified by load
        
        public UserEnvironment()
        {
            Name = null;
            Domain = null;
            SID = null;
            NDAPAvailable = false;
            NDAPName = null;
            LDAPName = null;
            MyDocuments = null;
            CdBurnArea = null;
            Desktop = null;
        }

        /// <summary>
	/// returns the My Documents path of the most recently loaded user environment
	/// </summary>
	/// <returns></returns>
        public static string GetMydocuments()
        {
	    // Returns the static copy, not any one instance's MyDocuments property.
	    return m_MyDocuments;
	}

        public string Name { get; set; }
        public string Domain { get; set; }
        public string SID { get; set; }
        public bool NDAPAvailable { get; set; }
        public string NDAPName { get; set; }
        public string LDAPName { get; set; }
        public string MyDocuments { get; set; }
        public string Desktop { get; set; }
        public string CdBurnArea { get; set; }

        /// <summary>
        /// Null values are left out rather than written as empty elements. NDAPAvailable is written
        /// only when true, which Load's false default turns back into false.
        /// </summary>
        public void AddXml(XmlNode parentNode)
        {
            XmlNode node = XmlHelper.AddElement(XML_USER_ENVIRONMENT, null, parentNode, null);
            if (Name != null)
                XmlHelper.AddElement(XML_USER_NAME, Name, node);
            if (Domain != null)
                XmlHelper.AddElement(XML_USER_DOMAIN, Domain, node);
            if (SID != null)
                XmlHelper.AddElement(XML_USER_SID, SID, node);

            if (NDAPAvailable)
                XmlHelper.AddAttributeAsBool(XML_NDAP_AVAILABLE, NDAPAvailable, node);
            if (NDAPName != null)
                XmlHelper.AddElement(XML_NDAP_NAME, NDAPName, node);
            if (LDAPName != null)
                XmlHelper.AddElement(XML_LDAP_NAME, LDAPName, node);
            
            if (MyDocuments != null)
                XmlHelper.AddElement(XML_MY_DOCUMENTS, MyDocuments, node);
            if (Desktop != null)
                XmlHelper.AddElement(XML_DESKTOP, Desktop, node);
            if (CdBurnArea != null)
                XmlHelper.AddElement(XML_CDBURN_AREA, CdBurnArea, node);            
        }

        /// <summary>
        /// Any property without a matching element keeps its current value, so loading into an
        /// instance that is already filled can mix old and new data. If the XML has no
        /// UserEnvironment element, nothing changes.
        /// </summary>
        public void Load(string xml)
        {
            bool bFound;
            using (XmlReader reader = XmlHelper.FindElement(xml, XML_USER_ENVIRONMENT, out bFound))
            {
                if (bFound)
                {
                    // The attribute is read first, while the reader is still on the
                    // UserEnvironment element and before the subtree reader moves inside it.
                    NDAPAvailable = XmlHelper.ReadAttributeAsBool(reader, XML_NDAP_AVAILABLE, false);
                    using (XmlReader settingsReader = reader.ReadSubtree())
                    {
                        // The first Read places the subtree reader on UserEnvironment itself. The
                        // loop then visits what is inside it.
                        if (settingsReader.Read())
                        {
                            while (settingsReader.Read())
                            {
                                if (settingsReader.NodeType == XmlNodeType.Element)
                                {
                                    // Each child is read through its own subtree reader. Disposing
                                    // that reader moves settingsReader to the end of the child, so
                                    // the content of an unrecognised child is skipped whole.
                                    using (XmlReader subReader = settingsReader.ReadSubtree())
                                    {
                                        subReader.Read();
                                        if (subReader.Name == XML_USER_NAME)
                                        {
                                            Name = subReader.ReadElementContentAsString();
                                        }
                                        else if (subReader.Name == XML_USER_DOMAIN)
                                        {
                                            Domain = subReader.ReadElementContentAsString();
                                        }
                                        else if (subReader.Name == XML_USER_SID)
                                        {
                                            SID = subReader.ReadElementContentAsString();
                                        }
                                        else if (subReader.Name == XML_NDAP_NAME)
                                        {
                                            NDAPName = subReader.ReadElementContentAsString();
                                        }
                                        else if (subReader.Name == XML_LDAP_NAME)
                                        {
                                            LDAPName = subReader.ReadElementContentAsString();
                                        }
                                        else if (subReader.Name == XML_MY_DOCUMENTS)
                                        {
                                            MyDocuments = subReader.ReadElementContentAsString();
                                            // Also updates the shared static copy that
                                            // GetMydocuments returns.
                                            m_MyDocuments = MyDocuments;
                                        }
                                        else if (subReader.Name == XML_DESKTOP)
                                        {
                                            Desktop = subReader.ReadElementContentAsString();
                                        }
                                        else if (subReader.Name == XML_CDBURN_AREA)
                                        {
                                            CdBurnArea = subReader.ReadElementContentAsString();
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
}
