/*
 * The emergency recovery policy of full-disk encryption: whether the recovery password must be
 * strong, whether the user may generate one, the common recovery password and whether encryption
 * is locked down. FDESettings keeps it in its document as one element with these attributes.
 */
using System.Xml;

namespace DALTALIX.FDE
{
    public class ERIPolicy
    {
        public bool StrongPassword { get; set; }
        public bool UserCanGenerate { get; set; }
        public string ERIPasswordCommon { get; set; }
        public bool EncryptionLockdown { get; set; }

        public ERIPolicy()
        {
            ERIPasswordCommon = string.Empty;
        }

        public void AddXml(string elementName, XmlNode parentNode)
        {
            XmlNode node = XmlHelper.AddElement(elementName, null, parentNode);
            XmlHelper.AddAttributeAsBool("StrongPassword", StrongPassword, node);
            XmlHelper.AddAttributeAsBool("UserCanGenerate", UserCanGenerate, node);
            XmlHelper.AddAttribute<string>("ERIPasswordCommon", ERIPasswordCommon, node);
            XmlHelper.AddAttributeAsBool("EncryptionLockdown", EncryptionLockdown, node);
        }

        /// <summary>
        /// Reads the element elementName of the document; without one the policy keeps its values.
        /// </summary>
        public void ReadXml(string elementName, string xml)
        {
            bool found;
            using (XmlReader reader = XmlHelper.FindElement(xml, elementName, out found))
            {
                if (found)
                {
                    StrongPassword = reader.ReadAttributeAsBool("StrongPassword", false);
                    UserCanGenerate = reader.ReadAttributeAsBool("UserCanGenerate", false);
                    ERIPasswordCommon = reader.ReadAttributeAsString("ERIPasswordCommon", string.Empty);
                    EncryptionLockdown = reader.ReadAttributeAsBool("EncryptionLockdown", false);
                }
            }
        }
    }
}
