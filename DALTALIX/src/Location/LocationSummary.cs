/*
 * Holds only the identity of a location and its network environment, the form used for the places
 * a tracker moved from or to. It is built from a LocationInfo or copied from another summary, and
 * is serialized as a single element whose attributes carry every field.
 */
using System;
using System.Xml;

namespace DALTALIX.Location
{
    public class LocationSummary : ICloneable
    {
        /// <summary>
        /// Uses the same default IDs and names as a new LocationInfo, so an unset summary can be
        /// recognized by its default ID.
        /// </summary>
        public LocationSummary()
        {
            Id = "A89C2C3A64EF4bb69795A56DA2830BD4";
            Name = "No Location Name Available";
            ModDate = DateTime.MinValue;
            NEId = "3085C252F2AA435A990830DEDD16D2DA";
            NEName = "No Network Environment Name Available";
            NEModDate = DateTime.MinValue;
        }

        public LocationSummary(LocationSummary source)
        {
            Id = source.Id;
            Name = source.Name;
            ModDate = source.ModDate;
            NEId = source.NEId;
            NEName = source.NEName;
            NEModDate = source.NEModDate;
        }

        /// <summary>
        /// Keeps only the location and network environment fields of li; move times, reason, rule
        /// and NEMatch are dropped.
        /// </summary>
        public LocationSummary(LocationInfo li)
        {
            Id = li.LocationId;
            Name = li.LocationName;
            ModDate = li.LocationModDate;
            NEId = li.NetworkEnvId;
            NEName = li.NetworkEnvName;
            NEModDate = li.NetworkEnvModDate;
        }

        // ICloneable
        public Object Clone()
        {
            return new LocationSummary(this);
        }

        public String Id { get; set; }
        public String Name { get; set; }
        public DateTime ModDate { get; set; }
        public String NEId { get; set; }
        public String NEName { get; set; }
        public DateTime NEModDate { get; set; }

        /// <summary>
        /// Writes everything as attributes of one new element. The NetEnv* attributes are left out
        /// when NEId is the default ID, and FromXml then restores that default ID and the default
        /// name.
        /// </summary>
        public XmlNode ToXml(String nodeName, XmlNode parentNode)
        {
            XmlNode result = XmlHelper.AddElement(nodeName, null, parentNode);

            XmlHelper.AddAttribute<String>("ID", Id, result);
            XmlHelper.AddAttribute<String>("Name", Name, result);

            if (ModDate != DateTime.MinValue)
                XmlHelper.AddAttributeAsDate("Modified", ModDate, result, false);

            if (!Helper.IdEqual(NEId, "3085C252F2AA435A990830DEDD16D2DA"))
            {
                XmlHelper.AddAttribute<String>("NetEnvId", NEId, result);
                XmlHelper.AddAttribute<String>("NetEnvName", NEName, result);

                if (NEModDate != DateTime.MinValue)
                    XmlHelper.AddAttributeAsDate("NetEnvModified", NEModDate, result, false);
            }

            return result;
        }

        /// <summary>
        /// Reads only the root element's attributes; disposing the subtree reader skips any
        /// children and leaves srcReader on this element's end.
        /// </summary>
        public void FromXml(XmlReader srcReader)
        {
            using (XmlReader xReader = srcReader.ReadSubtree())
            {
                xReader.Read();

                Id          = XmlHelper.ReadAttributeAsString(xReader, "ID", "A89C2C3A64EF4bb69795A56DA2830BD4");
                Name        = XmlHelper.ReadAttributeAsString(xReader, "Name", "No Location Name Available");
                ModDate     = XmlHelper.ReadAttributeAsDate(xReader, "Modified", DateTime.MinValue);
                NEId        = XmlHelper.ReadAttributeAsString(xReader, "NetEnvId", "3085C252F2AA435A990830DEDD16D2DA");
                NEName      = XmlHelper.ReadAttributeAsString(xReader, "NetEnvName", "No Network Environment Name Available");
                NEModDate   = XmlHelper.ReadAttributeAsDate(xReader, "NetEnvModified", DateTime.MinValue);
            }
        }
    }
}
