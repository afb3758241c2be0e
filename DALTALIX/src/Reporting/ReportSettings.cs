/*
 * Holds the report delivery rules of a policy and moves them to and from XML. AddXml writes a
 * ReportSettings element whose Send child carries the flags as attributes and the time values as
 * child elements built by AddInterval, followed by the report policy list. ReadXml walks the same
 * shape back, and treats the presence of a UseTime, Throttling or LocationList child as turning
 * that feature on. LoadFrom110Xml reads an older ESMPolicy layout in which every setting is a flat
 * attribute. Reading only assigns what it finds and appends to the lists, so the constructor
 * defaults stand for anything absent. As IReportSettings (Service.RptSetting) it answers which
 * report categories are recorded: those whose report policy is enabled.
 */
using System.Collections.Generic;
using System.Xml;

namespace DALTALIX.Reporting
{
    public class ReportSettings : IReportSettings
    {
        /// <summary>
        /// Starts with every feature off, every value at zero and both lists empty, which are the
        /// values the readers leave in place when the matching XML is missing. The readers append
        /// to both lists, so the lists must exist before any read.
        /// </summary>
        public ReportSettings()
        {
            UseTime = false;
            UseSize = false;
            ThrottlingEnable = false;
            DeleteOnSend = false;
            SendLocationsEnable = false;
            UseSizeValue = 0;
            UseTimeValue = 0;
            ExpireReports = 0;
            ThrottlingInterval = 0;
            ThrottlingMaxCount = 0;
            PurgeReports = 0;
            SendLocations = new List<LocationBase>();
            Reports = new List<ReportPolicy>();
        }
        public bool UseSize { get; set; }
        /// <summary>
        /// Written and read only while UseSize is true; AddXml also omits it when it is 0, so a 0
        /// and a missing attribute read back the same.
        /// </summary>
        public long UseSizeValue { get; set; }
        public bool UseTime { get; set; }
        public long UseTimeValue { get; set; }
        /// <summary>
        /// Zero means off for ExpireReports and PurgeReports: AddXml writes no element for 0, and
        /// ReadXml leaves the property at 0 when the element is missing.
        /// </summary>
        public long ExpireReports { get; set; }
        public bool DeleteOnSend { get; set; }
        /// <summary>
        /// LoadFrom110Xml reads this only when DeleteOnSend is false, while the current XML format
        /// keeps it independent of DeleteOnSend.
        /// </summary>
        public long PurgeReports { get; set; }

        public bool ThrottlingEnable { get; set; }
        /// <summary>
        /// Written through AddInterval as a ThrottlingInterval element nested in Throttling, and
        /// read back from its Interval attribute by ReadInterval.
        /// </summary>
        public long ThrottlingInterval { get; set; }
        public long ThrottlingMaxCount { get; set; }

        public bool SendLocationsEnable { get; set; }
        /// <summary>
        /// Serialized only while SendLocationsEnable is true; the readers add to this list without
        /// clearing it.
        /// </summary>
        public List<LocationBase> SendLocations { get; set; }
        public List<ReportPolicy> Reports { get; set; }

        /// <summary>
        /// Writes elementName under parent with the raw value in Interval, and splits it into whole
        /// days, hours and minutes by treating it as minutes. For 1565: Days 1 (1565/1440), Hours 2
        /// (125/60) and Minutes 5 (1565-1440-120). The readers use only Interval. Integer division
        /// truncates toward zero, so a negative value gives non-positive parts.
        /// </summary>
        public XmlNode AddInterval(XmlNode parent, string elementName, long value)
        {
            long days = value / (24 * 60);
            long hours = (value - days * (24 * 60)) / 60;
            long minutes = value - (days * (24 * 60) + hours * 60);
            XmlNode n = XmlHelper.AddElement(elementName, null, parent);
            XmlHelper.AddAttributeAsInt64("Interval", value, n);
            XmlHelper.AddAttributeAsInt64("Days", days, n);
            XmlHelper.AddAttributeAsInt64("Hours", hours, n);
            XmlHelper.AddAttributeAsInt64("Minutes", minutes, n);
            return n;
        }

        /// <summary>
        /// Builds the ReportSettings element under parent and returns it. Attributes and elements
        /// for disabled or zero settings are left out, and ReadXml maps their absence back to the
        /// constructor defaults.
        /// </summary>
        public XmlNode AddXml(XmlNode parent)
        {
            XmlNode n1 = XmlHelper.AddElement("ReportSettings", null, parent);
            XmlNode n2 = XmlHelper.AddElement("Send", null, n1);
            XmlHelper.AddAttributeAsBool("DeleteOnSend", DeleteOnSend, n2);
            XmlHelper.AddAttributeAsBool("UseSize", UseSize, n2);
            if (UseSize && UseSizeValue != 0)
            {
                XmlHelper.AddAttributeAsInt64("UseSizeValue", UseSizeValue, n2);
            }
            // The UseTime element itself marks the feature as on, because ReadXml sets UseTime to
            // true when it meets it; no separate flag attribute is written.
            if (UseTime)
            {
                AddInterval(n2, "UseTime", UseTimeValue);
            }

            if (ExpireReports != 0)
                AddInterval(n2, "ExpireReports", ExpireReports);
            if (PurgeReports != 0)
                AddInterval(n2, "PurgeReports", PurgeReports);

            // Throttling acts as a container: the maximum count is an attribute on it and the
            // interval sits in a nested element, which is the shape ReadInterval expects.
            if (ThrottlingEnable)
            {
                XmlNode n = XmlHelper.AddElement("Throttling", null, n2);
                AddInterval(n, "ThrottlingInterval", ThrottlingInterval);
                XmlHelper.AddAttributeAsInt64("ThrottlingMaxCount", ThrottlingMaxCount, n);
            }

            if (SendLocationsEnable)
            {
                LocationBase.AddXml(SendLocations, n2);
            }

            // The policy list is appended to ReportSettings rather than to Send, which is why
            // ReadXml looks for the policy root at the outer level.
            ReportPolicy.ToXml(n1, false, Reports);
            return n1;
        }

        /// <summary>
        /// Looks through the direct children of the element the reader is on for elementName and
        /// returns its Interval attribute, or 0 when none is found; if several match, the last one
        /// wins. Other children are passed over by opening and disposing a subtree reader, which
        /// leaves the parent reader on the end tag of the skipped element.
        /// </summary>
        private long ReadInterval(XmlReader reader, string elementName)
        {
            long result = 0;
            using (XmlReader subreader = reader.ReadSubtree())
            {
                subreader.Read();
                while (subreader.Read())
                {
                    if (subreader.NodeType == XmlNodeType.Element)
                    {
                        if (subreader.Name == elementName)
                        {
                            using (XmlReader subsubreader = subreader.ReadSubtree())
                            {
                                subsubreader.Read();
                                result = XmlHelper.ReadAttributeAsInt64(subsubreader, "Interval", 0);
                            }
                        }
                        else
                        {
                            using (XmlReader subsubreader = subreader.ReadSubtree())
                            {
                                // Skip unknown node
                                subsubreader.Read();
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Reads settings until the reader is exhausted, so it consumes everything the given reader
        /// can reach. Flags such as UseTime, ThrottlingEnable and SendLocationsEnable are only ever
        /// set to true here, and Reports and SendLocations are appended to. Reading into an object
        /// that already holds settings can therefore mix old and new values.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    if (reader.Name == ReportPolicy.XML_ROOT_ELEM)
                    {
                        ReportPolicy.FromXml(reader, Reports);
                    }
                    else if (reader.Name == "Send")
                    {
                        // UseSize and DeleteOnSend are attributes of Send, so they are read while
                        // the reader is still on the Send start tag, before the subtree reader
                        // below moves into its children.
                        UseSize = XmlHelper.ReadAttributeAsBool(reader, "UseSize", false);
                        if (UseSize)
                        {
                            UseSizeValue = XmlHelper.ReadAttributeAsInt64(reader, "UseSizeValue", 0);
                        }

                        DeleteOnSend = XmlHelper.ReadAttributeAsBool(reader, "DeleteOnSend", false);
                        // Each child is read through its own subtree reader. Disposing that reader
                        // leaves the Send reader on the child's end tag, ready for the next
                        // sibling.
                        using (XmlReader subreader = reader.ReadSubtree())
                        {
                            subreader.Read();
                            while (subreader.Read())
                            {
                                if (subreader.NodeType == XmlNodeType.Element)
                                {
                                    // Seeing UseTime switches the feature on; a missing Interval
                                    // attribute gives a value of 0.
                                    if (subreader.Name == "UseTime")
                                    {
                                        UseTime = true;
                                        using (XmlReader subsubreader = subreader.ReadSubtree())
                                        {
                                            subsubreader.Read();
                                            UseTimeValue = XmlHelper.ReadAttributeAsInt64(subsubreader, "Interval", 0);
                                        }
                                    }
                                    else if (subreader.Name == "ExpireReports")
                                    {
                                        using (XmlReader subsubreader = subreader.ReadSubtree())
                                        {
                                            subsubreader.Read();
                                            ExpireReports = XmlHelper.ReadAttributeAsInt64(subsubreader, "Interval", 0);
                                        }
                                    }
                                    else if (subreader.Name == "PurgeReports")
                                    {
                                        using (XmlReader subsubreader = subreader.ReadSubtree())
                                        {
                                            subsubreader.Read();
                                            PurgeReports = XmlHelper.ReadAttributeAsInt64(subsubreader, "Interval", 0);
                                        }
                                    }
                                    else if (reader.Name == "Throttling")
                                    {
                                        ThrottlingEnable = true;
                                        ThrottlingMaxCount = XmlHelper.ReadAttributeAsInt64(reader, "ThrottlingMaxCount", 0);
                                        ThrottlingInterval = ReadInterval(reader, "ThrottlingInterval");
                                    }
                                    else if (reader.Name == "LocationList")
                                    {
                                        // Each Location element becomes a LocationBase filled by
                                        // its own ReadWholeNode, and is added after any locations
                                        // already in the list.
                                        SendLocationsEnable = true;
                                        if (reader.ReadToDescendant("Location"))
                                        {
                                            do
                                            {
                                                LocationBase lb = new LocationBase();
                                                lb.ReadWholeNode(reader);
                                                SendLocations.Add(lb);
                                            }
                                            while (reader.ReadToNextSibling("Location"));
                                        }
                                    }
                                    else
                                    {
                                        using (XmlReader subsubreader = subreader.ReadSubtree())
                                        {
                                            // Skip unknown node
                                            subsubreader.Read();
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        using (XmlReader subreader = reader.ReadSubtree())
                        {
                            // Skip unknown node
                            subreader.Read();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds the ReportSettings element in the XML text and reads from it; when the element is
        /// not found, nothing is changed.
        /// </summary>
        public void ReadXml(string xml)
        {
            bool ret;
            using (XmlReader reader = XmlHelper.FindElement(xml, "ReportSettings", out ret))
            {
                if (ret)
                    ReadXml(reader);
            }
        }
        
        #region IReportSettings
        /// <summary>
        /// The report policy list itself, so changes made to it are in force at once.
        /// </summary>
        public List<ReportPolicy> GetSettings()
        {
            return Reports;
        }

        public void SetAuditSettings(List<ReportPolicy> settings)
        {
            Reports = settings;
        }

        /// <summary>
        /// A category is reported when its report policy is listed and enabled.
        /// </summary>
        public bool Setting(DALTALIX.Event.ReportCat cat)
        {
            ReportPolicy rp = ReportPolicy.Find(Reports, cat);
            return rp != null && rp.Enabled;
        }
        #endregion

        #region 2.x migration methods
        /// <summary>
        /// Loads settings from the older layout, where everything sits as attributes of an
        /// ESMPolicy element. A value is read only when its enabling flag is set, so a disabled
        /// feature keeps the 0 from the constructor. Report selections become ReportPolicy entries,
        /// and an element already in the current policy format is accepted as well. Send locations
        /// are loaded afterwards by LocationBase from the same XML string.
        /// </summary>
        public void LoadFrom110Xml(ILogSource iLog, PolicyName pn, string xml)
        {
            bool ret;
            using (XmlReader reader = XmlHelper.FindElement(xml, "ESMPolicy", out ret))
            {
                if (ret)
                {
                    UseTime = XmlHelper.ReadAttributeAsBool(reader, "UseTime", false);
                    UseSize = XmlHelper.ReadAttributeAsBool(reader, "UseSize", false);
                    ThrottlingEnable = XmlHelper.ReadAttributeAsBool(reader, "ThrottlingEnable", false);
                    DeleteOnSend = XmlHelper.ReadAttributeAsBool(reader, "DeleteOnSend", false);
                    SendLocationsEnable = XmlHelper.ReadAttributeAsBool(reader, "SendLocationsEnable", false);
                    ExpireReports = XmlHelper.ReadAttributeAsInt64(reader, "ExpireReports", 0);
                    // When reports are deleted on send, PurgeReports is not read and stays 0.
                    if (DeleteOnSend == false)
                    {
                        PurgeReports = XmlHelper.ReadAttributeAsInt64(reader, "PurgeReports", 0);
                    }
                    if (UseTime)
                    {
                        UseTimeValue = XmlHelper.ReadAttributeAsInt64(reader, "UseTimeValue", 0);
                    }
                    if (UseSize)
                    {
                        UseSizeValue = XmlHelper.ReadAttributeAsInt64(reader, "UseSizeValue", 0);
                    }
                    if (ThrottlingEnable)
                    {
                        ThrottlingInterval = XmlHelper.ReadAttributeAsInt64(reader, "ThrottlingInterval", 0);
                        ThrottlingMaxCount = XmlHelper.ReadAttributeAsInt64(reader, "ThrottlingMaxCount", 0);
                    }
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            // Enabled ReportSelection entries become ReportPolicy items by
                            // category; an entry whose category comes out as NOTSET is dropped.
                            if (reader.Name == "ReportSelectionList")
                            {
                                using (XmlReader subreader = reader.ReadSubtree())
                                {
                                    subreader.Read(); // advance past ReportSelectionList
                                    while (subreader.Read())
                                    {
                                        if (subreader.NodeType == XmlNodeType.Element)
                                        {
                                            if (subreader.Name == "ReportSelection")
                                            {
                                                using (XmlReader subsubreader = subreader.ReadSubtree())
                                                {
                                                    subsubreader.Read(); // advance past ReportSelection
                                                    if (XmlHelper.ReadAttributeAsBool(reader, "IsEnabled", false))
                                                    {
                                                        DALTALIX.Event.ReportCat cat = (DALTALIX.Event.ReportCat)XmlHelper.ReadAttributeAsTag(reader, DALTALIX.Event.ReportEvents.ReportCatXmlTagList, "ReportName", 0);
                                                        if (cat != DALTALIX.Event.ReportCat.NOTSET)
                                                        {
                                                            ReportPolicy rp = new ReportPolicy(cat);
                                                            Reports.Add(rp);
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                using (XmlReader subsubreader = subreader.ReadSubtree())
                                                {
                                                    // Skip unknown node
                                                    subsubreader.Read();
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            else if (reader.Name == ReportPolicy.XML_ROOT_ELEM)
                            {
                                ReportPolicy.FromXml(reader, Reports);
                            }
                            else
                            {
                                using (XmlReader subreader = reader.ReadSubtree())
                                {
                                    // Skip unknown node
                                    subreader.Read();
                                }
                            }
                        }
                    }
                }
                // SendLocationsEnable can only be true here if the ESMPolicy element was found.
                // LocationBase then parses the whole xml string again on its own.
                if (SendLocationsEnable)
                {
                    LocationBase.LoadFrom110Xml(iLog, pn, xml, SendLocations);
                }
            }
        }
        #endregion
    }
}
