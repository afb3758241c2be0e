/*
 * The help desk policy of full-disk encryption: the help desk can unlock a disk by password or by
 * challenge and response. FDESettings keeps it as the HelpDesk element of its document.
 */
using System.Xml;

namespace DALTALIX.FDE
{
    public class HelpDesk
    {
        public bool Password { get; set; }
        public bool ChallengeResponse { get; set; }

        public void AddXml(XmlNode parentNode)
        {
            XmlNode node = XmlHelper.AddElement("HelpDesk", null, parentNode);
            XmlHelper.AddAttributeAsBool("Password", Password, node);
            XmlHelper.AddAttributeAsBool("ChallengeResponse", ChallengeResponse, node);
        }

        /// <summary>
        /// Reads the attributes of the HelpDesk element the reader stands on.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            Password = reader.ReadAttributeAsBool("Password", false);
            ChallengeResponse = reader.ReadAttributeAsBool("ChallengeResponse", false);
        }
    }
}
