/*
 * Holds one stay of a device: the location and network environment it was in, when each was
 * modified, when it moved in and out, and why the change happened. ToXml writes the move and rule
 * data as attributes of one element, with Location, NetworkEnvironment and NEMatch children.
 * FromXml reads that same shape back. Values left out on write because they held their defaults
 * come back as those defaults when read into a new instance. Match compares only location and
 * network environment identity, so two stays at the same place are equal whatever their times.
 */
using System;
using System.Xml;

namespace DALTALIX.Location
{
    public class LocationInfo : ICloneable
    {
        /// <summary>
        /// Element name used by both ToXml and FromXml; it is a mutable static, so changing it
        /// changes the name written and the name recognized on read together.
        /// </summary>
        public static string XML_NETWORK_ENVIRONMENT = "NetworkEnvironment";

        /// <summary>
        /// Starts every field at the values that ToXml treats as unset and FromXml falls back to:
        /// the default location and network environment IDs and names, DateTime.MinValue for all
        /// dates, no change reason and no rule.
        /// </summary>
        public LocationInfo()
        {
            LocationId              = "A89C2C3A64EF4bb69795A56DA2830BD4";
            LocationName			= "No Location Name Available";
            LocationModDate         = DateTime.MinValue;
            NetworkEnvId            = "3085C252F2AA435A990830DEDD16D2DA";
            NetworkEnvName			= "No Network Environment Name Available";
            NetworkEnvModDate       = DateTime.MinValue;
            MovedIn                 = DateTime.MinValue;
            MovedOut                = DateTime.MinValue;
            ChangeReason            = LocationChangeType.None;
            ChangeRuleId            = String.Empty;
            ChangeRuleName          = String.Empty;
            ChangeLevel             = 0;
            NEMatch                 = null;
        }

        /// <summary>
        /// Copies every field; NEMatch goes into a new NetworkEnvMatch, so the copy does not share
        /// that object with source. A null source throws NullReferenceException.
        /// </summary>
        public LocationInfo(LocationInfo source)
        {
            LocationId          = source.LocationId;
            LocationName        = source.LocationName;
            LocationModDate     = source.LocationModDate;
            NetworkEnvId        = source.NetworkEnvId;
            NetworkEnvName      = source.NetworkEnvName;
            NetworkEnvModDate   = source.NetworkEnvModDate;
            MovedIn             = source.MovedIn;
            MovedOut            = source.MovedOut;
            ChangeReason        = source.ChangeReason;
            ChangeRuleId        = source.ChangeRuleId;
            ChangeRuleName      = source.ChangeRuleName;
            ChangeLevel         = source.ChangeLevel;
            NEMatch             = source.NEMatch != null ? new NetworkEnvMatch(source.NEMatch) : null;
        }

        // ICloneable
        public Object Clone()
        {
            return new LocationInfo(this);
        }

        public String LocationId                { get; set; }
        public String LocationName              { get; set; }
        public DateTime LocationModDate         { get; set; }
        public String NetworkEnvId              { get; set; }
        public String NetworkEnvName            { get; set; }
        public DateTime NetworkEnvModDate       { get; set; }
        public DateTime MovedIn                 { get; set; }
        public DateTime MovedOut                { get; set; }
        public LocationChangeType ChangeReason  { get; set; }
        public String ChangeRuleId              { get; set; }
        public String ChangeRuleName            { get; set; }
        public int ChangeLevel                  { get; set; }
        public NetworkEnvMatch NEMatch          { get; set; }

        /// <summary>
        /// Appends an element named nodeName under parentNode and returns it. A date equal to
        /// DateTime.MinValue, an empty rule ID and the default network environment ID each mean
        /// unset, and their attributes or elements are left out. When report is true, the
        /// local-time *_Display attributes are not written.
        /// </summary>
        public XmlNode ToXml(String nodeName, XmlNode parentNode, bool report = false)
        {
            XmlNode locNode;
            XmlNode netEnvNode;

            XmlNode result = XmlHelper.AddElement(nodeName, null, parentNode);

            if (MovedIn != DateTime.MinValue)
            {
                XmlHelper.AddAttributeAsDate("MovedIn", MovedIn, result, true);

                if (!report)
                    XmlHelper.AddAttribute<String>("MovedIn_Display", MovedIn.ToLocalTime().ToString(), result);
            }

            if (MovedOut != DateTime.MinValue)
            {
                XmlHelper.AddAttributeAsDate("MovedOut", MovedOut, result, true);

                if (!report)
                    XmlHelper.AddAttribute<String>("MovedOut_Display", MovedOut.ToLocalTime().ToString(), result);
            }

            // No Reason attribute is written for None; FromXml passes 0 as the default when the
            // attribute is missing.
            if (ChangeReason != LocationChangeType.None)
                XmlHelper.AddAttributeAsTag(ZESCONST.LocationChangeTypeList, "Reason", (int)ChangeReason, result);

            // RuleName and Level are written only together with a non-empty RuleID; on read, each
            // missing one falls back to an empty string or 0.
            if (!String.IsNullOrEmpty(ChangeRuleId))
            {
                XmlHelper.AddAttribute<String>("RuleID", ChangeRuleId, result);
                XmlHelper.AddAttribute<String>("RuleName", ChangeRuleName, result);
                XmlHelper.AddAttributeAsInt("Level", ChangeLevel, result);
            }

            // The Location child is always written, even when it still holds the default ID and
            // name.
            locNode = XmlHelper.AddElement("Location", null, result);

            XmlHelper.AddAttribute<String>("ID", LocationId, locNode);
            XmlHelper.AddAttribute<String>("Name", LocationName, locNode);

            if (LocationModDate != DateTime.MinValue)
                XmlHelper.AddAttributeAsDate("Modified", LocationModDate, locNode, false);

            // When the ID is the constructor's default, the NetworkEnvironment child is skipped.
            // FromXml then leaves the network environment fields unchanged, which for a new
            // instance are those same defaults.
            if (!Helper.IdEqual(NetworkEnvId, "3085C252F2AA435A990830DEDD16D2DA"))
            {
                netEnvNode = XmlHelper.AddElement(XML_NETWORK_ENVIRONMENT, null, result);

                XmlHelper.AddAttribute<String>("ID", NetworkEnvId, netEnvNode);
                XmlHelper.AddAttribute<String>("Name", NetworkEnvName, netEnvNode);

                if (NetworkEnvModDate != DateTime.MinValue)
                    XmlHelper.AddAttributeAsDate("Modified", NetworkEnvModDate, netEnvNode, false);
            }

            if (NEMatch != null)
                NEMatch.AddXml(result);

            return result;
        }

        /// <summary>
        /// Reads the attributes of the element the reader is on, then each child element. Because
        /// it works on a subtree reader, srcReader is left on the end of this element once the
        /// subtree reader is disposed, so the caller's loop continues after it.
        /// </summary>
        public void FromXml(XmlReader srcReader)
        {
            using (XmlReader xReader = srcReader.ReadSubtree())
            {
                xReader.Read();

                MovedIn         = XmlHelper.ReadAttributeAsDate(xReader, "MovedIn", DateTime.MinValue);
                MovedOut        = XmlHelper.ReadAttributeAsDate(xReader, "MovedOut", DateTime.MinValue);
                ChangeReason    = (LocationChangeType)XmlHelper.ReadAttributeAsTag(xReader, ZESCONST.LocationChangeTypeList,
                                                                                   "Reason", 0);
                ChangeRuleId    = XmlHelper.ReadAttributeAsString(xReader, "RuleID", String.Empty);
                ChangeRuleName  = XmlHelper.ReadAttributeAsString(xReader, "RuleName", String.Empty);
                ChangeLevel     = XmlHelper.ReadAttributeAsInt(xReader, "Level", 0);

                while (xReader.Read())
                {
                    if ((xReader.NodeType == XmlNodeType.Element) && (xReader.Name == "Location"))
                    {
                        LocationId      = XmlHelper.ReadAttributeAsString(xReader, "ID", "A89C2C3A64EF4bb69795A56DA2830BD4");
                        LocationName    = XmlHelper.ReadAttributeAsString(xReader, "Name", "No Location Name Available");
                        LocationModDate = XmlHelper.ReadAttributeAsDate(xReader, "Modified", DateTime.MinValue);
                        // Opening and disposing a subtree reader skips the rest of this child,
                        // including nested elements, so the loop resumes after it.
                        using (xReader.ReadSubtree()) {}
                    }
                    else
                        if ((xReader.NodeType == XmlNodeType.Element) && (xReader.Name == XML_NETWORK_ENVIRONMENT))
                        {
                            NetworkEnvId        = XmlHelper.ReadAttributeAsString(xReader, "ID", "3085C252F2AA435A990830DEDD16D2DA");
                            NetworkEnvName      = XmlHelper.ReadAttributeAsString(xReader, "Name", "No Network Environment Name Available");
                            NetworkEnvModDate   = XmlHelper.ReadAttributeAsDate(xReader, "Modified", DateTime.MinValue);
                            using (xReader.ReadSubtree()) {}
                        }
                        else
                            if ((xReader.NodeType == XmlNodeType.Element) && (xReader.Name == "NEMatch"))
                            {
                                // A new NetworkEnvMatch replaces any earlier one and reads its
                                // element from the shared reader.
                                NEMatch = new NetworkEnvMatch();
                                NEMatch.ReadXml(xReader);
                            }
                            else
                                if (xReader.NodeType == XmlNodeType.Element)
                                    using (xReader.ReadSubtree()) {}
                }
            }
        }

        /// <summary>
        /// True when li differs in location or network environment, and also when li is null,
        /// because Match returns false for null.
        /// </summary>
        public bool IsNewLocation(LocationInfo li)
        {
            return !(Match(li));
        }

        /// <summary>
        /// Compares IDs with Helper.IdEqual and names case-insensitively under the invariant
        /// culture; dates, move times, reason, rule and NEMatch are ignored. Example: the same IDs
        /// with names "Office" and "OFFICE" match.
        /// </summary>
        public bool Match(LocationInfo m)
        {
            if (m == null)
                return false;

            return (Helper.IdEqual(LocationId, m.LocationId) &&
                    (String.Compare(LocationName, m.LocationName, StringComparison.InvariantCultureIgnoreCase) == 0) &&
                    Helper.IdEqual(NetworkEnvId, m.NetworkEnvId) &&
                    (String.Compare(NetworkEnvName, m.NetworkEnvName, StringComparison.InvariantCultureIgnoreCase) == 0));
        }

        public override String ToString()
        {
            return String.Format("{0}/{1}, {2}/{3}, {4}", LocationId, LocationName, NetworkEnvId, NetworkEnvName, MovedIn);
        }
    }
}
