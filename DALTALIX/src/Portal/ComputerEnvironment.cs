/*
 * Carries the computer's name, domain and local SID and moves them to and from a
 * ComputerEnvironment XML element. Each value is a child element. Reading matches each child
 * element by name and skips any element it does not know.
 */
using System.Xml;
using DALTALIX.Config;

namespace DALTALIX.Portal
{
    public class ComputerEnvironment
    {
        public const string XML_COMPUTER_ENVIRONMENT = "ComputerEnvironment";
        public const string XML_NAME = "Name";
        public const string XML_DOMAIN = "Domain";
        public const string XML_LOCAL_SID = "LocalSID";

        public string Name { get; set; }
        public string Domain { get; set; }
        public string LocalSID { get; set; }

        /// <summary>
        /// Name and Domain are written whether or not they are set. LocalSID is left out when it is
        /// null or empty.
        /// </summary>
        public void AddXml(XmlNode parentNode)
        {
            XmlNode node = XmlHelper.AddElement(XML_COMPUTER_ENVIRONMENT, null, parentNode, null);
            XmlHelper.AddElement(XML_NAME, Name, node);
            XmlHelper.AddElement(XML_DOMAIN, Domain, node);
            if (!string.IsNullOrEmpty(LocalSID))
                XmlHelper.AddElement(XML_LOCAL_SID, LocalSID, node);
        }

        /// <summary>
        /// Without a ComputerEnvironment element nothing changes, and any property without a
        /// matching child keeps its current value.
        /// </summary>
        public void Load(string xml)
        {
            bool bFound;
            using (XmlReader reader = XmlHelper.FindElement(xml, XML_COMPUTER_ENVIRONMENT, out bFound))
            {
                if (bFound)
                {
                    using (XmlReader settingsReader = reader.ReadSubtree())
                    {
                        if (settingsReader.Read())
                        {
                            while (settingsReader.Read())
                            {
                                if (settingsReader.NodeType == XmlNodeType.Element)
                                {
                                    // Disposing the subtree reader moves settingsReader to the end
                                    // of the child element, so an unknown child is skipped whole.
                                    using (XmlReader subReader = settingsReader.ReadSubtree())
                                    {
                                        subReader.Read();
                                        if (subReader.Name == XML_NAME)
                                        {
                                            Name = subReader.ReadElementContentAsString();
                                        }
                                        else if (subReader.Name == XML_LOCAL_SID)
                                        {
                                            LocalSID = subReader.ReadElementContentAsString();
                                        }
                                        else if (subReader.Name == XML_DOMAIN)
                                        {
                                            Domain = subReader.ReadElementContentAsString();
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
