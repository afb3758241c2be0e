/*
 * Holds the result of a request, an error code with a description, name and data, and converts it
 * to and from the attributes of a single Response XML element.
 */
using System.Xml;

namespace DALTALIX.Event
{
    public class ResponseToRequest
    {
        /// <summary>
        /// Every constructor calls this first, so the strings start empty rather than null and
        /// Error starts at 0.
        /// </summary>
        void Init()
        {
            Error = 0;
            Data = string.Empty;
            Description = string.Empty;
            Name = string.Empty;
        }

        public ResponseToRequest()
        {
            Init();
        }

        /// <summary>
        /// A single string is parsed as XML, while two strings are taken as name and data.
        /// </summary>
        public ResponseToRequest(string resp)
        {
            Init();
            FromXml(resp);
        }

        public ResponseToRequest(int error, string description)
        {
            Init();
            Error = error;
            Description = description;
        }

        public ResponseToRequest(string name, string data)
        {
            Init();
            Name = name;
            Data = data;
        }

        public int Error { get; set; }
        public string Description { get; set; }
        public string Name { get; set; }
        public string Data { get; set; }

        /// <summary>
        /// Null or empty input resets all fields, while input with no Response element leaves them
        /// unchanged.
        /// </summary>
        public void FromXml(string xml)
        {
            if (!string.IsNullOrEmpty(xml))
            {
                bool foundIt;
                using (XmlReader reader = XmlHelper.FindElement(xml, "Response", out foundIt))
                {
                    if (foundIt)
                    {
                        Error = XmlHelper.ReadAttributeAsInt(reader, "ErrorCode", 0);
                        // Description falls back to a Message attribute when Description is
                        // absent.
                        Description = XmlHelper.ReadAttributeAsString(reader, "Description", XmlHelper.ReadAttributeAsString(reader, "Message", string.Empty));
                        Name = XmlHelper.ReadAttributeAsString(reader, "Name", string.Empty);
                        Data = XmlHelper.ReadAttributeAsString(reader, "Data", string.Empty);
                    }
                }
            } else
            {
                Init();
            }
        }

        public string ToXml()
        {
            XmlDocument doc;
            XmlNode root;
            XmlHelper.CreateDocument("Response", out doc, out root);
            // ErrorCode is always written, but empty strings are omitted. Reading such XML back
            // gives empty strings again, so a round trip keeps the values.
            XmlHelper.AddAttributeAsInt("ErrorCode", Error, root);
            if (!string.IsNullOrEmpty(Description))
                XmlHelper.AddAttribute("Description", Description, root);
            if (!string.IsNullOrEmpty(Name))
                XmlHelper.AddAttribute("Name", Name, root);
            if (!string.IsNullOrEmpty(Data))
                XmlHelper.AddAttribute("Data", Data, root);
            return doc.OuterXml;
        }
    }
}
