/*
 * Keeps the Wi-Fi access-point picture each adapter sees and signals when that picture changes
 * enough to matter. CONST holds the tag tables that turn enum values into XML and text names, plus
 * the RSSI bands behind SignalLevel. BSSIDInfo is one access point seen in a scan. BSSIDList
 * groups one adapter's entries with its connection state; it sorts them by SSID then MAC and fills
 * itself from XML. WiFiBSSIDList is a singleton whose UpdateList sorts a fresh scan, swaps it in
 * under a lock, compares it with the previous scan using the minimum-RSSI and RSSI-delta
 * thresholds, and posts a change event when they differ.
 */
namespace DALTALIX.WiFi
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Net.NetworkInformation;
    using System.Text;
    using System.Xml;
    using DALTALIX.Collections.Generic;
    using DALTALIX.Event;
    using DALTALIX.Log;

    public class CONST
    {
        /// <summary>
        /// Each TagList pairs an enum value with the tag string used in XML attributes and ToString
        /// output. The same table is passed both when writing tags and when reading them back.
        /// </summary>
        public static TagList[] SecurityLevelTags = new TagList[]
        {
            new TagList((int) SecurityLevel.Recommended,"inherit"),
            new TagList((int) SecurityLevel.Unsecured,"unsecured"),
            new TagList((int) SecurityLevel.Secured,"secure"),

            new TagList((int) SecurityLevel.WEP,"wep"),
            new TagList((int) SecurityLevel.WPA,"wpa"),
            new TagList((int) SecurityLevel.WPA2,"wpa2"),
        };

        public static TagList[] InfrastructureModeTag = new TagList[]
        {
            new TagList((int) InfrastructureMode.Infrastructure,"infrastructure"),
            new TagList((int) InfrastructureMode.AdHoc,"ad hoc"),
            new TagList((int) InfrastructureMode.Any,"any"),
            new TagList((int) InfrastructureMode.Unrecognized,"Unknown"),
        };

        public static TagList[] SignalLevelTags = new TagList[]
        {
            new TagList((int) SignalLevel.Recommended,"inherit"),
            new TagList((int) SignalLevel.None,"notset"),
            new TagList((int) SignalLevel.VeryLow,"veryLow"),
            new TagList((int) SignalLevel.Low,"low"),
            new TagList((int) SignalLevel.Good,"good"),
            new TagList((int) SignalLevel.VeryGood,"veryGood"),
            new TagList((int) SignalLevel.Excellent,"excellent"),
        };
        /// <summary>
        /// Bands of RSSI values mapped to SignalLevel, which BSSIDInfo.SignalStrength reads through
        /// EnumRangeList.Find with None as fallback. An RSSI of -75 lies in -79..-70 and gives Low,
        /// and -45 gives Excellent. Zero or any positive value gives None, including the not-set 0
        /// that ReadXml defaults to.
        /// </summary>
        public static EnumRangeList[] SignalLevelRange = new EnumRangeList[]
        {
            new EnumRangeList(int.MinValue,-80, (int)SignalLevel.VeryLow),
            new EnumRangeList(-79,-70, (int)SignalLevel.Low),
            new EnumRangeList(-69,-60, (int)SignalLevel.Good),
            new EnumRangeList(-59,-50, (int)SignalLevel.VeryGood),
            new EnumRangeList(-49,-1, (int)SignalLevel.Excellent),
            new EnumRangeList(0,int.MaxValue, (int)SignalLevel.None),
        };

        /// <summary>
        /// Uses the same bands, keyed by their lower bound, plus Recommended and None mapped to 1
        /// and 0. These are the numbers in SIGNAL_STRENGTH_INHERIT and SIGNAL_STRENGTH_NOT_SET, and
        /// they sit above the -1 top of the Excellent band, so no negative reading can equal them.
        /// </summary>
        public static Translation[] SignalLevelTranslation = new Translation[]
        {
            new Translation((int)SignalLevel.Recommended, 1, "inherit"),
            new Translation((int)SignalLevel.None, 0,  "notset"),
            new Translation((int)SignalLevel.VeryLow,int.MinValue, "veryLow"),
            new Translation((int)SignalLevel.Low,-79, "low"),
            new Translation((int)SignalLevel.Good,-69 , "good"),
            new Translation((int)SignalLevel.VeryGood,-59, "veryGood"),
            new Translation((int)SignalLevel.Excellent,-49, "excellent"),
        };


        public static TagList[] BeaconingLevelTags = new TagList[]
        {
            new TagList((int) BeaconingLevel.None,"notset"),
            new TagList((int) BeaconingLevel.Beaconing,"beaconing"),
            new TagList((int) BeaconingLevel.NonBeaconing,"nonBeaconing"),
        };


        public const string XML_WIFI_TRIGGER = "WiFiTigger";

        public const string AP_CS_AREA = "Access Point List";

        public const string FILTERED_AP_CS_AREA = "Filtered Access Point List";

        public const int SIGNAL_STRENGTH_INHERIT = 1; // magic number for device inheritance level

        public const int SIGNAL_STRENGTH_NOT_SET = 0;     // magic number for no value set

    }

    /// <summary>
    /// One access point seen by one adapter in one scan. A Timestamp of DateTime.MinValue or an
    /// empty AdapterId means unset, and ToString and AddXml then leave that field out.
    /// </summary>
    public class BSSIDInfo
    {
        public const string INFO_XML = "BSSIDInfo";

        public BSSIDInfo()
        {
            AdapterId = string.Empty;
            Timestamp = DateTime.MinValue;
        }

        public string AdapterId { get; set; }

        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Null until set. ReadXml leaves it null when the MAC attribute is missing or empty.
        /// </summary>
        public PhysicalAddress mac { get; set; }

        public string SSID { get; set; }

        public int RSSI {get;set;}

        /// <summary>
        /// Derived from RSSI on every read and never stored, so it always agrees with the current
        /// RSSI.
        /// </summary>
        public SignalLevel SignalStrength { get { return (SignalLevel)EnumRangeList.Find(CONST.SignalLevelRange, RSSI, (int)SignalLevel.None); } }

        public bool Privacy { get; set; }

        public SecurityLevel multicastSecurity { get; set; }

        public SecurityLevel unicastSecurity { get; set; }

        public InfrastructureMode infrastructure { get; set; }

        /// <summary>
        /// Builds multi-line, tab-indented text for logs. Enum fields appear both as their tag and
        /// in hex.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            if (Timestamp!=DateTime.MinValue)
            {
                sb.AppendFormat("\tTimestamp: {0}" + Environment.NewLine, Timestamp.ToString());
            }
            sb.AppendFormat("\tSSID: {0}" + Environment.NewLine, SSID);
            sb.AppendFormat("\tBSSID: {0}" + Environment.NewLine, Helper.PhysicalAddressToString(mac));
            sb.AppendFormat("\tRSSI: {0} - {1}" + Environment.NewLine, RSSI, TagList.Find(CONST.SignalLevelTags, (int)SignalStrength));
            sb.AppendFormat("\tInfrastructure Mode: {0} (0x{1:x})" + Environment.NewLine, TagList.Find(CONST.InfrastructureModeTag, (int)infrastructure), infrastructure);
            sb.AppendFormat("\tPrivacy: {0}" + Environment.NewLine, Privacy.ToString());
            sb.AppendFormat("\tMulticast Security: {0} (0x{1:x})" + Environment.NewLine, TagList.Find(CONST.SecurityLevelTags, (int)multicastSecurity),multicastSecurity);
            sb.AppendFormat("\tUnicast Security: {0} (0x{1:x})" + Environment.NewLine, TagList.Find(CONST.SecurityLevelTags, (int)unicastSecurity), unicastSecurity);

            return string.Format("{0}",sb.ToString());
        }

        /// <summary>
        /// Appends a BSSIDInfo element under parent and returns it. Signal and Security are written
        /// for readers of the XML only. ReadXml does not read them back, and Signal is recomputed
        /// from RSSI in any case.
        /// </summary>
        public XmlNode AddXml(XmlNode parent)
        {
            XmlNode node = XmlHelper.AddElement(INFO_XML, null, parent, null);

            if (!string.IsNullOrEmpty(SSID))
            {
                XmlHelper.AddAttribute("SSID", SSID, node);
            }
            XmlHelper.AddAttribute("MAC", Helper.PhysicalAddressToString(mac), node);
            XmlHelper.AddAttributeAsInt("RSSI", RSSI, node);
            XmlHelper.AddAttribute("Signal", TagList.Find(CONST.SignalLevelTags, (int)SignalStrength), node);
            XmlHelper.AddAttributeAsBool("Privacy", Privacy, node);
            XmlHelper.AddAttributeAsTag(CONST.SecurityLevelTags, "Multicast", (int)multicastSecurity, node);
            XmlHelper.AddAttributeAsTag(CONST.SecurityLevelTags, "Unicast", (int)unicastSecurity, node);
            XmlHelper.AddAttributeAsTag(CONST.SecurityLevelTags, "Security", (int)WifiEnv.Security(this), node);
            XmlHelper.AddAttributeAsTag(CONST.InfrastructureModeTag, "Infrastructure", (int)infrastructure, node);
           
            if (!string.IsNullOrEmpty(AdapterId))
            {
                XmlHelper.AddAttribute("AdapterID", AdapterId, node);
            }
            if (Timestamp != System.DateTime.MinValue)
            {
                XmlHelper.AddAttributeAsDate("Timestamp", Timestamp, node, false);
            }
            return node;
        }

        /// <summary>
        /// Reads the attributes of the element the reader is positioned on. Missing attributes fall
        /// back to RSSI 0 (not set), Privacy false, Unsecured for both security fields, and
        /// Unrecognized infrastructure.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            SSID = XmlHelper.ReadAttributeAsString(reader, "SSID", string.Empty);
            string strmac = XmlHelper.ReadAttributeAsString(reader, "MAC", string.Empty);
            if (!string.IsNullOrEmpty(strmac))
                this.mac = Helper.ConvertMacAddress(strmac);
            this.RSSI = XmlHelper.ReadAttributeAsInt(reader, "RSSI", CONST.SIGNAL_STRENGTH_NOT_SET);
            this.Privacy = XmlHelper.ReadAttributeAsBool(reader, "Privacy", false);
            this.multicastSecurity = (SecurityLevel)XmlHelper.ReadAttributeAsTag(reader, CONST.SecurityLevelTags, "Multicast", (int)SecurityLevel.Unsecured);
            this.unicastSecurity = (SecurityLevel)XmlHelper.ReadAttributeAsTag(reader, CONST.SecurityLevelTags, "Unicast", (int)SecurityLevel.Unsecured);
            this.infrastructure = (InfrastructureMode)XmlHelper.ReadAttributeAsTag(reader, CONST.InfrastructureModeTag, "Infrastructure", (int)InfrastructureMode.Unrecognized);
            this.AdapterId = XmlHelper.ReadAttributeAsString(reader, "AdapterID", string.Empty);
            this.Timestamp = XmlHelper.ReadAttributeAsDate(reader, "Timestamp", DateTime.MinValue);
        }
    }

    /// <summary>
    /// Holds one adapter's entries from one scan plus that adapter's connection state. The
    /// comparisons in WiFiBSSIDList rely on Sort having ordered the entries.
    /// </summary>
    public class BSSIDList
    {
        /// <summary>
        /// Used by the XML reader, which sets DeviceName and AdapterId afterwards. ConnectedSSID
        /// and ConnectedBSSID stay null here, unlike in the other constructor.
        /// </summary>
        public BSSIDList()
        {
            m_bssidList = new List<BSSIDInfo>();
        }

        public BSSIDList(string deviceName, string id, List<BSSIDInfo> bssidList)
        {
            DeviceName = deviceName;
            AdapterId = id;
            // The caller's list is kept, not copied, so Sort and ReadXml act on that same list
            // object.
            m_bssidList = bssidList;
            ConnectedSSID = string.Empty;
            ConnectedBSSID = PhysicalAddress.None;
            IsConnected = false;
        }

        /// <summary>
        /// Orders by SSID with string.Compare, a null SSID sorting first, then by MAC. ListChanged
        /// walks two lists in step in this order, so both must be sorted.
        /// </summary>
        public void Sort()
        {
            m_bssidList.Sort(CompareBSSIDInfo);
        }

        public string DeviceName { get; private set; }

        public string AdapterId { get; private set; }

        public bool IsConnected { get; set; }

        public string ConnectedSSID { get; set; }

        public PhysicalAddress ConnectedBSSID { get; set; }

        /// <summary>
        /// Returns the first entry whose MAC matches ConnectedBSSID. It is null when not connected,
        /// or when the connected access point is not in this scan.
        /// </summary>
        public BSSIDInfo Connection
        {
            get
            {
                BSSIDInfo info = null;
                if (IsConnected)
                {
                    foreach (BSSIDInfo iter in m_bssidList)
                    {
                        if (Helper.PhysicalAddressCompare (iter.mac, ConnectedBSSID)==0)
                        {
                            info = iter;
                            break;
                        }
                    }
                }
                return info;
            }
        }

        public int ListCount { get { return m_bssidList.Count; } }

        /// <summary>
        /// A read-only wrapper over the live list, not a copy, so it reflects a later Sort or an
        /// entry added by ReadXml.
        /// </summary>
        public ReadOnlyCollection<BSSIDInfo> List { get { return new ReadOnlyCollection<BSSIDInfo>(m_bssidList); } }

        /// <summary>
        /// Same ordering as the two-entry overload, for comparing an entry with an SSID and a MAC
        /// without building a BSSIDInfo.
        /// </summary>
        public static int CompareBSSIDInfo(BSSIDInfo infoA, string ssid, PhysicalAddress bssid)
        {
            int result = string.Compare(infoA.SSID, ssid);

            if (result == 0)
            {
                result = Helper.PhysicalAddressCompare(infoA.mac, bssid);
            }
            return result;
        }

        public static int CompareBSSIDInfo(BSSIDInfo infoA, BSSIDInfo infoB)
        {
            int result = string.Compare(infoA.SSID, infoB.SSID);

            if (result == 0)
            {
                result = Helper.PhysicalAddressCompare(infoA.mac, infoB.mac);
            }
            return result;

        }

        /// <summary>
        /// Reads the element the reader is on into list. The first Read lands on that element
        /// itself. Each child element is then read as its own subtree, and disposing that subtree
        /// reader leaves the outer reader at the child's end. As a result only direct children are
        /// visited, and those not named BSSIDInfo are passed over.
        /// </summary>
        static public void ReadXml(XmlReader reader, BSSIDList list)
        {
            using (XmlReader bssidRdr = reader.ReadSubtree())
            {
                bssidRdr.Read();

                while (bssidRdr.Read())
                {
                    if (bssidRdr.NodeType == XmlNodeType.Element)
                    {
                        using (XmlReader infoRdr = bssidRdr.ReadSubtree())
                        {
                            infoRdr.Read();
                            if (infoRdr.Name == BSSIDInfo.INFO_XML)
                            {
                                BSSIDInfo info = new BSSIDInfo();
                                info.ReadXml(infoRdr);
                                list.m_bssidList.Add(info);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills list with one BSSIDList per Device element read after the Script element.
        /// DeviceName comes from the Device attribute and AdapterId from the Name attribute.
        /// Nothing is read unless XmlHelper.FindElement reports a find.
        /// </summary>
        static public void ReadListFromXml(string xml, List<BSSIDList> list)
        {
            bool foundXml;
            using (XmlReader reader = XmlHelper.FindElement(xml, "Script", out foundXml))
            {
                if (foundXml == true)
                {

                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            if (reader.Name == "Device")
                            {
                                using (XmlReader deviceReader = reader.ReadSubtree())
                                {
                                    deviceReader.Read();
                                    BSSIDList scrubber = new BSSIDList();
                                    scrubber.DeviceName = XmlHelper.ReadAttributeAsString(deviceReader, "Device", string.Empty);
                                    scrubber.AdapterId = XmlHelper.ReadAttributeAsString(deviceReader, "Name", string.Empty);
                                    // The BSSIDList is added before its entries are read, so an
                                    // exception inside ReadXml leaves a partly filled entry in
                                    // list.
                                    list.Add(scrubber);
                                    ReadXml(deviceReader, scrubber);
                                }
                            }
                            else
                            {
                                // Other elements are consumed as whole subtrees, so their children
                                // are never mistaken for Device elements.
                                using (XmlReader scriptReader = reader.ReadSubtree())
                                {
                                    scriptReader.Read();
                                    // blow through all additional elements.
                                }
                            }
                        }
                    }
                }
            }
        }

        #region Members
        private List<BSSIDInfo> m_bssidList;
        #endregion
    }



    /// <summary>
    /// The process-wide store of the latest scan, reached through Instance.
    /// </summary>
    public sealed class WiFiBSSIDList
    {
        #region Singleton
        public static WiFiBSSIDList Instance { get { return Singleton<WiFiBSSIDList>.Instance; } }
        #endregion

        #region instance
        /// <summary>
        /// Guards only the swap of m_unfilterList and ScanTime in UpdateList and the read in
        /// UnfilteredList.
        /// </summary>
        private object m_swap_monitor = new object();
        List<BSSIDList> m_unfilterList;
        /// <summary>
        /// int.MinValue lets every access point take part in ListChanged, and a required change of
        /// 1 makes any RSSI difference count.
        /// </summary>
        int m_laMinRSSI = int.MinValue;
        int m_laRequiredChangeRSSI = 1;

        private WiFiBSSIDList()
        {
            m_unfilterList = new List<BSSIDList>();
            m_laMinRSSI = int.MinValue;
        }


        /// <summary>
        /// Orders adapters by AdapterId ignoring case, then compares their already sorted entries
        /// pairwise, then compares entry counts. For the same adapter, entries [A, B] against [A,
        /// B, C] match on the first two, and the result is -1 because the first list is shorter.
        /// </summary>
        private int CompareBSSIDList(BSSIDList listA, BSSIDList listB)
        {
            int result = string.Compare(listA.AdapterId, listB.AdapterId, true);
            if (result == 0)
            {
                ReadOnlyCollection<BSSIDInfo> infoA = listA.List;
                ReadOnlyCollection<BSSIDInfo> infoB = listB.List;

                int count = infoA.Count > infoB.Count ? infoB.Count : infoA.Count;

                for (int idx = 0; idx < count; idx++)
                {
                    result = BSSIDList.CompareBSSIDInfo(infoA[idx], infoB[idx]);
                    if (result != 0)
                        break;
                }

                if (result == 0)
                {
                    if (infoA.Count > infoB.Count)
                    {
                        result = 1;
                    }
                    else if (infoA.Count < infoB.Count)
                    {
                        result = -1;
                    }
                }
            }
            return result;
        }



        /// <summary>
        /// Returns true when two sorted scans differ enough to report. The checks run in order and
        /// stop at the first difference, each one logged: the adapter count first, then for each
        /// position the adapter id, the connected SSID and the connected BSSID, then the entries.
        /// </summary>
        bool ListChanged(List<BSSIDList> origList, List<BSSIDList> newList, int minRSSI, int RSSIDelta)
        {
            if (origList.Count!=newList.Count)
            {
                Service.Log.Write(LogSeverity.Informational, LogCat.Wireless, "WiFiEnv Changed: Adapter List Count: {0} -> {1}", origList.Count, newList.Count);
                return true;
            }
            for (int tdx=0;tdx<origList.Count;tdx++)
            {
                BSSIDList origBssidList = origList[tdx];
                BSSIDList newBssidList = newList[tdx];
                if (string.Compare(origBssidList.AdapterId, newBssidList.AdapterId)!=0)
                {
                    Service.Log.Write(LogSeverity.Informational, LogCat.Wireless, "WiFiEnv Changed: Adapter Id: {0} -> {1}", origBssidList.AdapterId, newBssidList.AdapterId);
                    return true;
                }
                if (string.Compare(origBssidList.ConnectedSSID, newBssidList.ConnectedSSID)!=0)
                {
                    Service.Log.Write(LogSeverity.Informational, LogCat.Wireless, "WiFiEnv Changed: Connected SSID: {0} -> {1}", origBssidList.ConnectedSSID, newBssidList.ConnectedSSID);
                    return true;
                }

                if (Helper.PhysicalAddressCompare (origBssidList.ConnectedBSSID, newBssidList.ConnectedBSSID)!=0)
                {
                    Service.Log.Write(LogSeverity.Informational, LogCat.Wireless, "WiFiEnv Changed: Connected BSSID: {0} -> {1}", Helper.PhysicalAddressToString(origBssidList.ConnectedBSSID), Helper.PhysicalAddressToString(newBssidList.ConnectedBSSID));
                    return true;
                }

                ReadOnlyCollection<BSSIDInfo> origBssidInfoList = origBssidList.List;
                ReadOnlyCollection<BSSIDInfo> newBssidInfoList = newBssidList.List;
                int origIdx = 0;
                int newIdx = 0;

                // Walks both sorted entry lists in step. When both current entries reach minRSSI,
                // they must have the same SSID and MAC, and their RSSI must differ by less than
                // RSSIDelta. With RSSIDelta 5, a move from -70 to -74 passes (a delta of 4), but
                // -70 to -76 reports a change (6). An entry below minRSSI on either side is
                // stepped over, and if both are below, both advance in the same pass.
                while (origIdx < origBssidInfoList.Count && newIdx < newBssidInfoList.Count)
                {
                    if (origBssidInfoList[origIdx].RSSI >= minRSSI && newBssidInfoList[newIdx].RSSI >= minRSSI)
                    {

                        if (BSSIDList.CompareBSSIDInfo(origBssidInfoList[origIdx], newBssidInfoList[newIdx]) != 0)
                        {
                            Service.Log.Write(LogSeverity.Informational, LogCat.Wireless, "WiFiEnv Changed: List Mis-match: {0} -> {1}", origBssidInfoList[origIdx], newBssidInfoList[newIdx]);
                            return true;
                        }
                        int delta = Math.Abs(origBssidInfoList[origIdx].RSSI - newBssidInfoList[newIdx].RSSI);
                        if (delta >= RSSIDelta)
                        {
                            Service.Log.Write(LogSeverity.Informational, LogCat.Wireless, "WiFiEnv Changed: RSSI Delta: {0}/{1}: {2} -> {3} = {4}",
                                origBssidInfoList[origIdx].SSID, Helper.PhysicalAddressToString(origBssidInfoList[origIdx].mac), origBssidInfoList[origIdx].RSSI,
                                newBssidInfoList[newIdx].RSSI, delta);
                            return true;
                        }
                        ++origIdx;
                        ++newIdx;
                        continue;
                    }
                    else
                    {
                        if (origBssidInfoList[origIdx].RSSI < minRSSI)
                        {
                            Service.Log.Write(LogSeverity.Informational, LogCat.Wireless, "WiFiEnv Changed: Stepping over old: {0}/{1}, RSSI {2}",
                                        origBssidInfoList[origIdx].SSID, Helper.PhysicalAddressToString(origBssidInfoList[origIdx].mac), origBssidInfoList[origIdx].RSSI);

                            ++origIdx;
                        }
                        if (newBssidInfoList[newIdx].RSSI < minRSSI)
                        {
                            Service.Log.Write(LogSeverity.Informational, LogCat.Wireless, "WiFiEnv Changed: Stepping over new: {0}/{1}, RSSI {2}",
                                        newBssidInfoList[newIdx].SSID, Helper.PhysicalAddressToString(newBssidInfoList[newIdx].mac), newBssidInfoList[newIdx].RSSI);

                            ++newIdx;
                        }
                    }
                }

                // Entries left in the old list once the new one is exhausted count as removed
                // access points, unless they are below minRSSI.
                while (origIdx < origBssidInfoList.Count)
                {
                        if (origBssidInfoList[origIdx].RSSI >= minRSSI)
                        {
                            Service.Log.Write(LogSeverity.Informational, LogCat.Wireless, "WiFiEnv Changed: Old AP removed: {0}", origBssidInfoList[origIdx]);
                            return true;
                        }
                    ++origIdx;
                }

                // Likewise, leftover new entries at or above minRSSI count as added access points.
                while (newIdx < newBssidInfoList.Count)
                {
                        if (newBssidInfoList[newIdx].RSSI >= minRSSI)
                        {
                            Service.Log.Write(LogSeverity.Informational, LogCat.Wireless, "WiFiEnv Changed: New AP added: {0}", newBssidInfoList[newIdx]);
                            return true;
                        }
                    ++newIdx;
                }
                
            }
            return false;
        }

        /// <summary>
        /// Sorts unfilteredList in place and stores that same list object, so later changes by the
        /// caller would show through UnfilteredList.
        /// </summary>
        public void UpdateList(DALTALIX.Event.IEventProducer producer, DateTime scan, List<BSSIDList> unfilteredList)
        {
            bool post = false;
            Service.Log.Write(LogSeverity.Informational, LogCat.Wireless, "Update List: {0}, count: {1}", scan, unfilteredList.Count);

            foreach (BSSIDList list in unfilteredList)
            {
                list.Sort();
            }
            // Adapters are sorted after their entries because CompareBSSIDList compares the
            // entries pairwise.
            unfilteredList.Sort(CompareBSSIDList);

            List<BSSIDList> oldlist;
            // Only the swap is locked. The comparison below works on the old and new lists outside
            // the lock.
            lock (m_swap_monitor)
            {
                oldlist = m_unfilterList;
                m_unfilterList = unfilteredList;
                ScanTime = scan;
            }
            // m_unfilterList starts as an empty list, so on the first scan ListChanged sees zero
            // adapters before. Any adapter then makes the counts differ and posts an event, while
            // an empty scan posts nothing.
            if (oldlist == null)
            {
                if (unfilteredList != null)
                {
                    post = true;
                }
            }
            else if (ListChanged(oldlist, unfilteredList, LAMinRSSI, LARSSIDelta) == true)
            {
                post = true;
            }
            if (post == true)
            {
                PostWiFiChange(producer);
            }
        }

        public int LAMinRSSI { get { return m_laMinRSSI; } }

        public DateTime ScanTime { get; set; }

        /// <summary>
        /// Changing the threshold changes which access points count, so a change event is posted
        /// whenever the value actually changes. Setting the same value posts nothing.
        /// </summary>
        public void SetLARSSIMin(DALTALIX.Event.IEventProducer producer, int newRSSI)
        {
            if (m_laMinRSSI != newRSSI)
            {
                m_laMinRSSI = newRSSI;
                PostWiFiChange(producer);
            }
        }

        

        public int LARSSIDelta { get { return m_laRequiredChangeRSSI; } }

        /// <summary>
        /// Works like SetLARSSIMin: a new required RSSI change alters what counts as a change, so
        /// an event is posted only when the value differs.
        /// </summary>
        public void SetLARSSIDelta(DALTALIX.Event.IEventProducer producer, int newRSSI)
        {
            if (m_laRequiredChangeRSSI != newRSSI)
            {
                m_laRequiredChangeRSSI = newRSSI;
                PostWiFiChange(producer);
            }
        }

        /// <summary>
        /// Posts a MustSee data event for all features through Service.Event, then logs it.
        /// producer is cast to ILogSource, so it must also implement that interface, or the cast
        /// throws InvalidCastException after the event is already posted.
        /// </summary>
        public static void PostWiFiChange(DALTALIX.Event.IEventProducer producer)
        {
            DALTALIXDataEvent evt = new DALTALIXDataEvent(69L, eSensitivity.MustSee, DALTALIXFeature.All);
            Service.Event.PostEvent(producer, evt);
            Service.Log.Write(LogSeverity.Informational, (ILogSource)producer, "Posted WiFi environment change event");
        }

        /// <summary>
        /// Raises a framework operation request through DataEvents with no payload. It does not
        /// touch the stored list.
        /// </summary>
        public static void RequestRefresh(DALTALIX.Event.IEventProducer producer)
        {
            DALTALIX.Event.DataEvents.ThrowOperationRequest(producer, eSensitivity.MustSee, DALTALIXFeature.Framework, 2009L, null, 0, DALTALIX.Event.EventSuppression.none);
        }



        public static DateTime LastScan()
        {
            return Instance.ScanTime;
        }

        /// <summary>
        /// Takes the current list reference under the lock and wraps it. Because UpdateList
        /// replaces the field instead of changing the stored list, the wrapper keeps showing the
        /// scan that was current when it was read.
        /// </summary>
        public static ReadOnlyCollection<BSSIDList> UnfilteredList
        {
            get 
            {
                List<BSSIDList> orig;
                lock (Instance.m_swap_monitor)
                {
                    orig = Instance.m_unfilterList;
                }

                return new ReadOnlyCollection<BSSIDList>(orig);
            }
        }

        /// <summary>
        /// Finds an adapter's entries in the current scan by AdapterId, ignoring case, and returns
        /// null when no adapter matches.
        /// </summary>
        public static BSSIDList GetUnfilteredList(string adapterId)
        {
            foreach (BSSIDList list in WiFiBSSIDList.UnfilteredList)
            {
                if (string.Compare(list.AdapterId, adapterId, true) == 0)
                {
                    return list;
                }
            }
            return null;
        }
        #endregion
    }
}
