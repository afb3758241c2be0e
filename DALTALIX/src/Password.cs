/*
 * Defines the request and response messages used to check override and support passwords; each
 * class writes itself as one XML element and reads that element back from a string.
 * Operation.TestOverride builds an auth-only request that lists three password filters. It skips
 * the round trip when the settings hold no password for those filters; otherwise it wraps the
 * request in an OverrideRequest document, posts it as an operation event and reads Passed from the
 * reply XML. Request is the general send that returns the reply message.
 */
using System.Collections.Generic;
using System.Xml;
using DALTALIX.Event;

namespace DALTALIX
{
    public class PasswordRequest
    {
        /// <summary>
        /// A request lists these filter ids, and TranslateFilter turns them into short names.
        /// </summary>
        public const string GENERATED_PWD_FILTER = "F831CAA6-4291-4AC8-A092-F4A37BC8A599";
        public const string SUPPORT_PWD_FILTER = "E0ED3A34-4E5F-4CC7-ABED-7B7F52642032";

        /// <summary>
        /// This attempt limit is a writable static field rather than a const.
        /// </summary>
        public static int MAX_PASSWORD_ATTEMPTS = 3;

        // XML
        private const string XML_REQUEST = "Request";
        private const string XML_AUTH_ONLY = "AuthOnly";
        private const string XML_FILTER_LIST = "FilterList";

        public PasswordRequest( string kind)
        {
            AuthOnly = false;
            Password = null;
            FilterList = new List<string>();
            Kind = kind;
        }


        public bool AuthOnly { get; set; }


        public string Password { get; set; }


        public string Kind { get; set; }

        public int Attempt { get; set; }

        public List<string> FilterList { get; private set; }

        public void AddFilter(string filter)
        {
            FilterList.Add(filter);
        }

        /// <summary>
        /// Any string that matches no case, including null, yields "Unknown"; for example,
        /// SUPPORT_PWD_FILTER yields "Support".
        /// </summary>
        public static string TranslateFilter( string filter )
        {
            switch (filter)
            {
                case GENERATED_PWD_FILTER: return "Generated";

                case SUPPORT_PWD_FILTER: return "Support";

                case "759527E8B0D4412BA45B19A15181002C": return "Policy";
            }

            return "Unknown";
        }

        public void AddXml(XmlNode parent)
        {
            XmlNode password = XmlHelper.AddElement(XML_REQUEST, null, parent, null);

            // AuthOnly is written only when it is true, and ReadXml defaults it to false, so both
            // values read back correctly.
            if (AuthOnly)
            {
                XmlHelper.AddAttributeAsBool(XML_AUTH_ONLY, true, password);
            }

            // The password is carried in the Value attribute. Attempt is always written, while
            // ReadXml uses 1 when it is missing.
            XmlHelper.AddAttribute("Value", Password, password);

            XmlHelper.AddAttribute("Kind", Kind, password);

            XmlHelper.AddAttributeAsInt("Attempt", Attempt, password);

            // StringListHelper writes the filters into a FilterList child element.
            StringListHelper.AddXml(FilterList, password, XML_FILTER_LIST);
        }

        public void ReadXml(string xml)
        {
            bool found;
            using (XmlReader reader = XmlHelper.FindElement(xml, XML_REQUEST, out found))
            {
                if (found)
                {
                    AuthOnly = XmlHelper.ReadAttributeAsBool(reader, XML_AUTH_ONLY, false);
                    Password = XmlHelper.ReadAttributeAsString(reader, "Value", string.Empty);
                    Kind = XmlHelper.ReadAttributeAsString(reader, "Kind", string.Empty);
                    // A missing Attempt reads as 1 here, whereas the support request reads it as
                    // 0.
                    Attempt = XmlHelper.ReadAttributeAsInt(reader, "Attempt", 1);

                    // Walks the child elements of the request: the first Read positions the reader
                    // on the request element itself, and each child named FilterList is passed to
                    // StringListHelper to fill FilterList. Disposing each per-child subtree reader
                    // moves subReader to that child's end tag, so the loop steps from one child to
                    // the next instead of into their contents.
                    using (XmlReader subReader = reader.ReadSubtree())
                    {
                        subReader.Read();

                        while (subReader.Read())
                        {
                            if (subReader.NodeType == XmlNodeType.Element)
                            {
                                using (XmlReader filterReader = subReader.ReadSubtree())
                                {
                                    filterReader.Read();

                                    if (subReader.Name == XML_FILTER_LIST)
                                    {
                                        StringListHelper.ReadXml(subReader, FilterList);
                                        continue;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    public class PasswordResponse
    {
        // XML
        private const string XML_RESPONSE = "Response";
        private const string XML_PASSED = "Passed";
        private const string XML_FILTER = "Filter";


        public PasswordResponse()
        {
            // The defaults describe a failed check: not passed and no filter.
            Passed = false;
            Filter = string.Empty;
        }

        /// <summary>
        /// True when the password was accepted
        /// </summary>
        public bool Passed { get; set; }

        public string Filter { get; set; }

        public void AddXml(XmlNode parent)
        {
            XmlNode response = XmlHelper.AddElement(XML_RESPONSE, null, parent, null);

            XmlHelper.AddAttributeAsBool(XML_PASSED, Passed, response);

            // Filter is written only when it is non-empty, and ReadXml maps a missing attribute
            // back to string.Empty.
            if (!string.IsNullOrEmpty(Filter))
            {
                XmlHelper.AddAttribute(XML_FILTER, Filter, response);
            }
        }

        public void ReadXml(string xml)
        {
            bool found;
            using (XmlReader reader = XmlHelper.FindElement(xml, XML_RESPONSE, out found))
            {
                if (found)
                {
                    Passed = XmlHelper.ReadAttributeAsBool(reader, XML_PASSED, false);

                    Filter = XmlHelper.ReadAttributeAsString(reader, XML_FILTER, string.Empty);
                }
                else
                {
                    // When no Response element exists, the result is reset to failed, so an
                    // earlier Passed value does not carry over.
                    Passed = false;
                    Filter = string.Empty;
                }
            }
        }
    }

    public class Operation
    {
        /// <summary>
        /// Returns true only when a reply arrives and its Response has Passed set. A missing
        /// password for the filters, an empty reply or a reply without a Response element all yield
        /// false.
        /// </summary>
        public static bool TestOverride(IEventProducer producer, string password)
        {
            PasswordRequest request = new PasswordRequest("TestOverride");
            PasswordResponse response = new PasswordResponse();

            request.AuthOnly = true;
            request.Password = password;
            // This filter is the one TranslateFilter reports as "Policy".
            request.AddFilter("759527E8B0D4412BA45B19A15181002C");
            request.AddFilter(PasswordRequest.GENERATED_PWD_FILTER);
            request.AddFilter(PasswordRequest.SUPPORT_PWD_FILTER);

            // Checks locally first, so no operation event is posted when
            // Service.Settings.HasPassword reports nothing for the filter list.
            if (!Service.Settings.HasPassword(request.FilterList))
            {
                return false;
            }

            XmlDocument xmlDoc;
            XmlNode root;
            XmlHelper.CreateDocument("OverrideRequest", out xmlDoc, out root);

            request.AddXml(root);

            // The request is sent as a TestOverride operation with maximum sensitivity and the CSD
            // feature.
            string replyXml = Request(producer, eSensitivity.Max, DALTALIXFeature.CSD, EventID.TestOverride, xmlDoc.OuterXml);

            if (!string.IsNullOrEmpty(replyXml))
            {
                response.ReadXml(replyXml);
                if (response.Passed)
                {
                    return true;
                }
            }

            return false;
        }

        public static string Request(IEventProducer producer, eSensitivity sensitive, DALTALIXFeature feature, long opType, string xml)
        {
            OpEvent operation = new OpEvent(EventID.Operation, sensitive, feature, opType, xml);

            return Request(producer, operation);
        }

        public static string Request(IEventProducer producer, OpEvent ev)
        {
            // Posts ev through a WaitForResponseEvent and returns its ResponseMessage, which is
            // the reply XML that TestOverride parses. The wait object receives the producer's LCat
            // and a label that names the operation.
            WaitForResponseEvent responseEvent = new WaitForResponseEvent(producer.LCat, string.Format("Operation Request: {0}", ev.Operation));

            responseEvent.PostEvent(producer, ev);
            
            return responseEvent.ResponseMessage;
        }
    }

        // Always returns xml
        public class SupportPasswordRequest
        {
            // XML
            private const string XML_SUPPORT = "Support";
            private const string XML_KEY = "Key";
            private const string XML_CLIENT = "Client";
            private const string XML_PASSWORD = "Password";
            private const string XML_AUTH_ONLY = "AuthOnly";

            /// <summary>
            /// Every field starts as null except AuthOnly, and ReadXml also uses null for a missing
            /// Key, Password or Client.
            /// </summary>
            public SupportPasswordRequest()
            {
                AuthOnly = false;
                Password = null;
                Client = null;
                Key = null;
            }

            /// <summary>
            /// If true the password is being validated
            /// </summary>
            public bool AuthOnly { get; set; }

            /// <summary>
            /// The override password
            /// </summary>
            public string Password { get; set; }
            /// <summary>
            /// The Client
            /// </summary>
            public string Client { get; set; }
            /// <summary>
            /// The Key id
            /// </summary>
            public string Key { get; set; }

            public int Attempt { get; set; }

            public void AddXml(XmlNode parent)
            {
                // Container
                XmlNode support = XmlHelper.AddElement(XML_SUPPORT, null, parent, null);

                if (AuthOnly)
                {
                    XmlHelper.AddAttributeAsBool(XML_AUTH_ONLY, true, support);
                }

                // Key, Password and Client are passed to AddAttribute whatever their values, and
                // Attempt is always written; ReadXml defaults Attempt to 0.
                XmlHelper.AddAttribute(XML_KEY, Key, support);
                XmlHelper.AddAttribute(XML_PASSWORD, Password, support);
                XmlHelper.AddAttribute(XML_CLIENT, Client, support);
                XmlHelper.AddAttributeAsInt("Attempt", Attempt, support);
            }

            /// <summary>
            /// Read the container as xml
            /// </summary>
            /// <param name="xml">raw xml</param>
            public void ReadXml(string xml)
            {
                bool found;
                using (XmlReader reader = XmlHelper.FindElement(xml, XML_SUPPORT, out found))
                {
                    // When no Support element is found, every field keeps its previous value.
                    if (found)
                    {
                        AuthOnly = XmlHelper.ReadAttributeAsBool(reader, XML_AUTH_ONLY, false);
                        Key = XmlHelper.ReadAttributeAsString(reader, XML_KEY, null);
                        Password = XmlHelper.ReadAttributeAsString(reader, XML_PASSWORD, null);
                        Client = XmlHelper.ReadAttributeAsString(reader, XML_CLIENT, null);
                        Attempt = XmlHelper.ReadAttributeAsInt(reader, "Attempt", 0);
                    }
                }
            }
        } // SupportPasswordRequest

        // Always returns xml
        public class SupportPasswordResponse
        {
            // XML
            private const string XML_RESPONSE = "Response";
            private const string XML_PASSED = "Passed";

            public SupportPasswordResponse()
            {
                Passed = false;
            }

            /// <summary>
            /// True when the support password was accepted
            /// </summary>
            public bool Passed { get; set; }

            /// <summary>
            /// Writes a Response element with the same Passed attribute as PasswordResponse, but
            /// without a Filter attribute.
            /// </summary>
            public void AddXml(XmlNode parent)
            {
                // Container
                XmlNode response = XmlHelper.AddElement(XML_RESPONSE, null, parent, null);

                XmlHelper.AddAttributeAsBool(XML_PASSED, Passed, response);
            }

            public void ReadXml(string xml)
            {
                bool found;
                using (XmlReader reader = XmlHelper.FindElement(xml, XML_RESPONSE, out found))
                {
                    // Without a Response element, Passed keeps its current value; PasswordResponse
                    // resets it instead.
                    if (found)
                    {
                        Passed = XmlHelper.ReadAttributeAsBool(reader, XML_PASSED, false);
                    }
                }
            }
        }

}
