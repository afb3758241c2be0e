/*
 * Stores one boot-time choice of location and network environment and converts it to and from XML
 * under an element name the caller chooses. ToXml writes attributes for the date, cached-location
 * use and boot delay, plus Location, NetworkEnvironment and OriginalInput children. FromXml reads
 * the same shape back and skips any other children. Match compares the settings that matter for
 * policy. IsTheSame parses a session copy and a policy copy with the same root name and compares
 * them, so the caller can suppress a policy change that would change nothing.
 */
using System;
using System.Xml;

namespace DALTALIX.Policy
{
    public class BootLocation : ICloneable
    {
        /// <summary>
        /// Starts from the default ids and placeholder names that ToXml and FromXml also use, with
        /// DateRecorded at DateTime.MinValue, so a freshly built instance makes ToXml write
        /// nothing.
        /// </summary>
        public BootLocation(string rootName)
        {
            UseCachedLocation   = true; // must use cached location that was selected by the user at boot 
            LocationId = "A89C2C3A64EF4bb69795A56DA2830BD4";
            LocationName = "No Location Name Available";
            NetworkEnvId = "3085C252F2AA435A990830DEDD16D2DA";
            NetworkEnvName = "No Network Environment Name Available";
            DateRecorded = DateTime.MinValue;
            OriginalRequest = String.Empty;
            RootName = rootName;
            BootDelaySeconds = 0;
        }
        /// <summary>
        /// Copies every field, including RootName and OriginalRequest; Clone depends on this, and
        /// since every field is a string, bool, int or DateTime the copy shares nothing changeable
        /// with the source.
        /// </summary>
        public BootLocation(BootLocation source)
        {
            UseCachedLocation   = source.UseCachedLocation;
            LocationId          = source.LocationId;
            LocationName        = source.LocationName;
            NetworkEnvId        = source.NetworkEnvId;
            NetworkEnvName      = source.NetworkEnvName;
            DateRecorded        = source.DateRecorded;
            OriginalRequest     = source.OriginalRequest;
            RootName            = source.RootName;
            BootDelaySeconds    = source.BootDelaySeconds;
        }
        public object Clone()
        {
            return new BootLocation(this);
        }
        public bool UseCachedLocation { get; set; }     // alway true boot time, true, or false once in Win OS            
        public string LocationId { get; set; }
        public string LocationName { get; set; }
        public string NetworkEnvId { get; set; }
        public string NetworkEnvName { get; set; }
        public DateTime DateRecorded { get; set; }
        public int BootDelaySeconds { get; set; }
        public string OriginalRequest { get; set; }
        public string RootName { get; set; }


        public XmlNode ToXml(XmlNode parentNode)
        {

            // Returns null without touching parentNode when no date was recorded or the location
            // id still equals the constructor's default, so callers must handle a null result.
            if ( DateRecorded == DateTime.MinValue ||
                 Helper.IdEqual(LocationId, "A89C2C3A64EF4bb69795A56DA2830BD4"))
                return null;

            XmlNode root = XmlHelper.AddElement(RootName, null, parentNode);
            XmlHelper.AddAttributeAsDate("Date", DateRecorded, root);
            XmlHelper.AddAttributeAsBool(XML_USE_LAST_KNOWN_LOCATION, UseCachedLocation, root);
            XmlHelper.AddAttributeAsInt( XML_BOOT_DELAY_SECONDS, BootDelaySeconds, root);

            if (!Helper.IdEqual(LocationId, "A89C2C3A64EF4bb69795A56DA2830BD4"))
            {
                XmlNode wlan = XmlHelper.AddElement("Location", null, root);
                XmlHelper.AddAttribute("ID", LocationId, wlan);
                XmlHelper.AddAttribute("Name", LocationName, wlan);

                XmlNode ne = XmlHelper.AddElement(XML_NETWORK_ENVIRONMENT, null, root);
                XmlHelper.AddAttribute("ID", NetworkEnvId, ne);
                XmlHelper.AddAttribute("Name", NetworkEnvName, ne);
            }

            // OriginalRequest is written as element text even when it is empty.
            XmlHelper.AddElement(XML_ORIGINAL, OriginalRequest, root);
            return root;
        }
        /// <summary>
        /// Expects srcReader to be positioned on the root element. A missing attribute resets its
        /// field to the default given here (Date to MinValue, UseLastKnownLocation to true,
        /// BootDelaySeconds to 0). An absent child element leaves its fields at the values they
        /// held before the call.
        /// </summary>
        public void FromXml(XmlReader srcReader)
        {
            using (XmlReader reader = srcReader.ReadSubtree())
            {
                if (reader.Read())
                {
                    DateRecorded        = XmlHelper.ReadAttributeAsDate(reader, "Date", DateTime.MinValue);
                    UseCachedLocation   = XmlHelper.ReadAttributeAsBool(reader, XML_USE_LAST_KNOWN_LOCATION,   true);
                    BootDelaySeconds    = XmlHelper.ReadAttributeAsInt( reader, XML_BOOT_DELAY_SECONDS,        0);
                    while (reader.Read())
                    {
                        if (reader.NodeType.Equals(XmlNodeType.Element))
                        {
                            if (reader.Name == "Location")
                            {
                                LocationId   = XmlHelper.ReadAttributeAsString(reader, "ID",   "A89C2C3A64EF4bb69795A56DA2830BD4");
                                LocationName = XmlHelper.ReadAttributeAsString(reader, "Name", "No Location Name Available");
                                // Disposing an empty ReadSubtree reader moves the outer reader to
                                // the end of this element, so nothing nested inside Location is
                                // read as a sibling.
                                using (reader.ReadSubtree())
                                {
                                }
                            }
                            else if (reader.Name == XML_NETWORK_ENVIRONMENT)
                            {
                                NetworkEnvId    = XmlHelper.ReadAttributeAsString(reader, "ID", "3085C252F2AA435A990830DEDD16D2DA");
                                NetworkEnvName  = XmlHelper.ReadAttributeAsString(reader, "Name", "No Network Environment Name Available");
                                using (reader.ReadSubtree())
                                {
                                }
                            }
                            else if (reader.Name == XML_ORIGINAL)
                            {
                                // ReadElementContentAsString consumes the whole element and leaves
                                // the reader on the node that follows it.
                                OriginalRequest = reader.ReadElementContentAsString();
                            }
                            else
                            {
                                // Unknown elements are skipped whole with the same ReadSubtree
                                // pattern.
                                using (reader.ReadSubtree())
                                {
                                }
                            }

                        }
                    }
                }
            }
        }
        /// <summary>
        /// Finds the element named RootName in xml and parses it only when FindElement sets its out
        /// flag; otherwise every field keeps its current value.
        /// </summary>
        public void FromXml(string xml)
        {
            bool notUsed;
            using (XmlReader reader = XmlHelper.FindElement(xml, RootName, out notUsed))
            {
                if (notUsed)
                {
                    FromXml(reader);
                }
            }
        }
        /// <summary>
        /// DateRecorded and OriginalRequest are not compared, so two records taken at different
        /// times from different requests can still match. Ids go through Helper.IdEqual, while
        /// names use string.Compare, which is case-sensitive.
        /// </summary>
        public bool Match(BootLocation m)
        {
            if (UseCachedLocation       == m.UseCachedLocation &&
                string.Compare(RootName, m.RootName) == 0 && 
                Helper.IdEqual(LocationId,      m.LocationId) &&
                string.Compare(LocationName, m.LocationName) == 0 &&
                Helper.IdEqual(NetworkEnvId,    m.NetworkEnvId) &&
                string.Compare(NetworkEnvName, m.NetworkEnvName) == 0  &&
                BootDelaySeconds        == m.BootDelaySeconds 
               )
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Both copies start from constructor defaults, so an XML string that lacks the RootName
        /// element compares as a default record.
        /// </summary>
        public static bool IsTheSame(PolicyName sessionPN, string rootName, string sessionXml, PolicyEvent pe)
        {
            BootLocation SessionLocation = new BootLocation(rootName);
            SessionLocation.FromXml(sessionXml);

            BootLocation PolicyLocation = new BootLocation(rootName);
            PolicyLocation.FromXml(pe.xml);
            if (SessionLocation.Match(PolicyLocation))
            {
                // indicate that no tyoe of policy change is needed for this scheduled event policy (suppress).
                return true;
            }

            return false;
        }

        /// <summary>
        /// Element and attribute names shared by ToXml and FromXml; changing one stops FromXml from
        /// reading XML written with the old name.
        /// </summary>
        public static string XML_NETWORK_BOOT_LOCATION = "NetworkBootLocation";
        public static string XML_ASSIGNED_BOOT_LOCATION = "AssignedBootLocation";
        public static string XML_NETWORK_ENVIRONMENT = "NetworkEnvironment";
        public static string XML_ORIGINAL = "OriginalInput";
        public static string XML_USE_LAST_KNOWN_LOCATION = "UseLastKnownLocation";
        public static string XML_BOOT_DELAY_SECONDS = "BootDelaySeconds";
        public static string XML_DURATION = "Duration";
    }
}
