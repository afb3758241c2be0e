/*
 * Describes one wireless access-point rule. The rule names an SSID and/or a MAC address, with
 * optional conditions on signal, infrastructure mode, security and connected state, and carries
 * negate, must-match and weight settings. Each rule also has two lists of BSSIDMatch entries,
 * written as nested MatchList and SecondaryMatchList elements. AddXml writes only the non-default
 * settings, and ReadXml builds a list of rules back from a container element. Match compares the
 * identity fields of two rules, and CopyList and the copy constructor produce independent deep
 * copies.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Xml;

namespace DALTALIX
{
	public class AccessPointMatch
	{
		public const string XML_ATTR_SSID = "SSID";
		public const string XML_ATTR_SECURITY_LEVEL = "SecurityLevel";
		public const string XML_ATTR_BSSTYPE = "BSSType";
		public const string XML_ATTR_CONNECTED = "Connected";
		public const string XML_ATTR_MINIMUM_SIGNAL_STRENGTH = "MinimumSignalStrength";
		public const string XML_ATTR_MINIMUM_SIGNAL = "MinimumSignal";

        /// <summary>
        /// The defaults describe an empty rule: no SSID, no MAC (PhysicalAddress.None), no signal
        /// floor, any infrastructure mode, unsecured level and weight 1. AddXml leaves out every
        /// one of these defaults except MustMatch and Weight.
        /// </summary>
        public AccessPointMatch()
        {
	        this.negate = false ;
	        this.ssid = string.Empty;
	        this.mac = PhysicalAddress.None;
	        MinimumSignalStrength = 0;
	        connected = false ;
	        BSSType = DALTALIX.WiFi.InfrastructureMode.any ;
	        sLevel = DALTALIX.WiFi.SecurityLevel.unsecured;
	        mustMatch = false;
	        weight = 1;
            PrimaryMatchingValue = new List<BSSIDMatch>();
            SecondaryMatchingValue = new List<BSSIDMatch>();
        }
        /// <summary>
        /// Makes a deep copy: scalar settings are copied, and each BSSIDMatch in both lists is
        /// rebuilt through its own copy constructor, so editing a copied entry leaves the source
        /// untouched. The source and its two lists must be non-null.
        /// </summary>
        public AccessPointMatch(AccessPointMatch source)
        {
            this.negate = source.negate;
            this.ssid = source.ssid;
            this.mac = source.mac;
            MinimumSignalStrength = source.MinimumSignalStrength;
            this.connected = source.connected;
            this.sLevel = source.sLevel;
            this.BSSType = source.BSSType;
            this.mustMatch = source.mustMatch;
            this.weight = source.weight;
            PrimaryMatchingValue = new List<BSSIDMatch>();
            foreach (BSSIDMatch m in source.PrimaryMatchingValue)
            {
                PrimaryMatchingValue.Add(new BSSIDMatch(m));
            }
            SecondaryMatchingValue = new List<BSSIDMatch>();
            foreach (BSSIDMatch m in source.SecondaryMatchingValue)
            {
                SecondaryMatchingValue.Add(new BSSIDMatch(m));
            }
        }
        /// <summary>
        /// True only when an SSID is set; null and empty both count as no SSID condition.
        /// </summary>
        public bool MatchSSID
        {
            get{
			if( string.IsNullOrEmpty(ssid) )
			{
				return false ;
			}
			return true;}
        }

		/// <summary>
		/// True only when mac is non-null and does not compare equal to PhysicalAddress.None, so
		/// the constructor's default means no BSSID condition.
		/// </summary>
		public bool MatchBSSID
		{
			get
			{
				if (mac == null || Helper.PhysicalAddressCompare(PhysicalAddress.None, mac) == 0)
				{
					return false;
				}
				return true;
			}
		}

        public bool negate { get; set; }
        public string ssid { get; set; }
        public PhysicalAddress mac { get; set; }
        public bool connected { get; set; }
        public WiFi.SecurityLevel sLevel { get; set; }
        public WiFi.InfrastructureMode BSSType { get; set; }
        public bool mustMatch { get; set; }
        public int weight { get; set; }
        public int MinimumSignalStrength { get; set; }
        /// <summary>
        /// Derived, not stored: each read maps MinimumSignalStrength through the signal-level range
        /// table, so it always follows the current strength value.
        /// </summary>
        public WiFi.SignalLevel MinimumSignal { get { return (WiFi.SignalLevel) EnumRangeList.Find( WiFi.CONST.SignalLevelRange, MinimumSignalStrength, 1 ); }}
        public List<BSSIDMatch> PrimaryMatchingValue { get; set; }
        public List<BSSIDMatch> SecondaryMatchingValue { get; set; }

        /// <summary>
        /// Writes the rule under the default element name AccessPoint, which is also the name
        /// ReadXml looks for by default.
        /// </summary>
        public XmlNode AddXml(XmlNode parent)
        {
            return AddXml("AccessPoint", parent);
        }
        /// <summary>
        /// Adds one element to parent and returns it. Optional settings become attributes only when
        /// they differ from the constructor defaults, while MustMatch and Weight are always
        /// written. For example, a new rule with only ssid set yields SSID, MustMatch and Weight
        /// attributes. Each non-empty list becomes a child container with one element per entry,
        /// and each entry's weight is added to its element.
        /// </summary>
        public XmlNode AddXml(string elemName, XmlNode parent)
        {
            XmlNode mainElement = XmlHelper.AddElement(elemName, null, parent, null);

            if (!string.IsNullOrEmpty(ssid))
            {
                XmlHelper.AddAttribute(XML_ATTR_SSID, ssid, mainElement);
            }
            if (!object.Equals(mac, PhysicalAddress.None))
            {
                XmlHelper.AddAttribute("MAC", mac.ToString(), mainElement);
            }
            // A strength of 0 means no signal floor, so both the raw number and its signal-level
            // tag are left out.
            if (MinimumSignalStrength != 0)
            {
                XmlHelper.AddAttributeAsInt(XML_ATTR_MINIMUM_SIGNAL_STRENGTH, MinimumSignalStrength, mainElement);
                // The tag is looked up from the derived MinimumSignal level, not from the raw
                // strength, so the two attributes describe the same level.
                XmlHelper.AddAttribute(XML_ATTR_MINIMUM_SIGNAL, TagList.Find(DALTALIX.WiFi.CONST.SignalLevelTags, (int)MinimumSignal), mainElement);
            }
            if (BSSType != DALTALIX.WiFi.InfrastructureMode.any)
            {
                XmlHelper.AddAttributeAsTag(DALTALIX.WiFi.CONST.InfrastructureModeTag, XML_ATTR_BSSTYPE, (int)BSSType, mainElement);
            }
            if (sLevel != DALTALIX.WiFi.SecurityLevel.unsecured)
            {
                XmlHelper.AddAttributeAsTag(DALTALIX.WiFi.CONST.SecurityLevelTags, XML_ATTR_SECURITY_LEVEL, (int)sLevel, mainElement);
            }
            if (connected)
            {
                XmlHelper.AddAttributeAsBool(XML_ATTR_CONNECTED, connected, mainElement);
            }
            if (negate)
            {
                XmlHelper.AddAttributeAsBool("Negate", negate, mainElement);
            }
            // Always written, even when false or at the default weight of 1.
            XmlHelper.AddAttributeAsBool("MustMatch", mustMatch, mainElement);
            XmlHelper.AddAttributeAsInt("Weight", weight, mainElement);
            if (PrimaryMatchingValue.Count > 0)
            {
                XmlNode matchElements = XmlHelper.AddElement("MatchList", null, mainElement, null);
                foreach (BSSIDMatch bssidMatch in PrimaryMatchingValue)
                {
                    // The entry's info object creates the element, and the entry's own weight is
                    // then added to that element as an attribute.
                    XmlNode matchElement = bssidMatch.info.AddXml(matchElements); 
                    XmlHelper.AddAttributeAsInt("Weight", bssidMatch.weight, matchElement);
                }
            }

            if (SecondaryMatchingValue.Count > 0)
            {
                XmlNode matchElements = XmlHelper.AddElement("SecondaryMatchList", null, mainElement, null);
                foreach (BSSIDMatch bssidMatch in SecondaryMatchingValue)
                {
                    XmlNode matchElement = bssidMatch.info.AddXml(matchElements); 
                    XmlHelper.AddAttributeAsInt("Weight", bssidMatch.weight, matchElement);
                }
            }
            return mainElement;
        }

        /// <summary>
        /// Writes nothing for an empty list, not even the container element. Otherwise one
        /// container named elementName holds one AccessPoint element per rule, in list order.
        /// </summary>
        public static void AddXmlList( List<AccessPointMatch> apList, string elementName, XmlNode parent)
        {
            if (apList.Count > 0)
            {
                XmlNode apListNode = XmlHelper.AddElement(elementName, null, parent, null);

                foreach (AccessPointMatch ap in apList)
                {
                    ap.AddXml(apListNode );
                }
            }
        }
        /// <summary>
        /// Returns one rule per child element named elemName that has an SSID or a MAC; other
        /// children and unusable entries are skipped. MatchList and SecondaryMatchList children are
        /// not read back, so the returned rules always have empty lists.
        /// </summary>
        public static List<AccessPointMatch> ReadXml(XmlReader reader, string elemName = "AccessPoint")
        {
            List<AccessPointMatch> apList = new List<AccessPointMatch>();

            using (XmlReader sourceReader = reader.ReadSubtree())
            {
                // The first Read positions on the container element itself, so the loop below
                // visits only its descendants.
                sourceReader.Read();
                while (sourceReader.Read())
                {
                    if (sourceReader.NodeType == XmlNodeType.Element)
                    {
                        // Each child is opened as its own subtree. Disposing that subtree moves
                        // the outer reader past the whole child, so nested elements are never
                        // visited as separate entries.
                        using (XmlReader matchReader = sourceReader.ReadSubtree())
                        {
                            matchReader.Read();
                            if (matchReader.Name == elemName)
                            {
                                string ssid = XmlHelper.ReadAttributeAsString(reader, XML_ATTR_SSID, string.Empty);
                                string sMac = XmlHelper.ReadAttributeAsString(reader, "MAC", string.Empty);
                                // An entry with neither an SSID nor a MAC is dropped entirely
                                // rather than added as an empty rule.
                                if( !string.IsNullOrEmpty(ssid) || !string.IsNullOrEmpty(sMac) )
                                {
                                    AccessPointMatch accessPointMatch = new AccessPointMatch();
                                    accessPointMatch.sLevel = (WiFi.SecurityLevel)XmlHelper.ReadAttributeAsTag(reader, WiFi.CONST.SecurityLevelTags, XML_ATTR_SECURITY_LEVEL, (int)WiFi.SecurityLevel.access_unsecured);
                                    accessPointMatch.BSSType = (WiFi.InfrastructureMode)XmlHelper.ReadAttributeAsTag(reader, WiFi.CONST.InfrastructureModeTag, XML_ATTR_BSSTYPE, (int)WiFi.InfrastructureMode.any);
                                    string sSignal = XmlHelper.ReadAttributeAsString(reader, XML_ATTR_MINIMUM_SIGNAL_STRENGTH, string.Empty );
                                    // The attribute text is looked up in the signal-level
                                    // translation table. A match supplies Tag2 as the strength;
                                    // otherwise the text is read as a number, and a missing or
                                    // unknown value leaves the strength at 0, meaning no signal floor.
                                    Translation t = Translation.Find(WiFi.CONST.SignalLevelTranslation, sSignal);
                                    if (t != null)
                                    {
                                        accessPointMatch.MinimumSignalStrength = t.Tag2;
                                    }
                                    else
                                    {
                                        int strength;
                                        int.TryParse(sSignal, out strength);
                                        accessPointMatch.MinimumSignalStrength = strength;
                                    }
                                    accessPointMatch.connected = XmlHelper.ReadAttributeAsBool(reader, XML_ATTR_CONNECTED, false);
                                    accessPointMatch.negate = XmlHelper.ReadAttributeAsBool(reader, "Negate", false);
                                    accessPointMatch.mustMatch = XmlHelper.ReadAttributeAsBool(reader, "MustMatch", false);
                                    // A missing Weight attribute gives 1, the same as the
                                    // constructor default.
                                    accessPointMatch.weight = XmlHelper.ReadAttributeAsInt(reader, "Weight", 1);

                                    accessPointMatch.ssid = ssid;
                                    // Without a MAC the rule keeps PhysicalAddress.None, so
                                    // MatchBSSID reports false.
                                    if (!string.IsNullOrEmpty(sMac))
                                    {
                                        accessPointMatch.mac = Helper.ConvertMacAddress(sMac);
                                    }
                                    else
                                    {
                                        accessPointMatch.mac = PhysicalAddress.None;
                                    }
                                    apList.Add(accessPointMatch);
                                }
                            }
                        }
                    }
                }
            }
           
            return apList;
        }
        /// <summary>
        /// Two rules match when negate, ssid (case-sensitive), mac, mustMatch and weight are all
        /// equal. Signal floor, infrastructure mode, security level, connected and both BSSIDMatch
        /// lists are ignored. mac is compared with object.Equals, so two null MACs count as equal.
        /// Neither argument may be null.
        /// </summary>
        public static bool Match(AccessPointMatch matchA, AccessPointMatch matchB)
        {
            if (matchA.negate == matchB.negate
                && string.Compare(matchA.ssid, matchB.ssid) == 0
                && object.Equals(matchA.mac, matchB.mac)
                && matchA.mustMatch == matchB.mustMatch
                && matchA.weight == matchB.weight)
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// Builds a new list of deep copies through the copy constructor; the source list and its
        /// items must be non-null.
        /// </summary>
        public static List<AccessPointMatch> CopyList(List<AccessPointMatch> source)
        {
            List<AccessPointMatch> copy = new List<AccessPointMatch>();
            foreach (AccessPointMatch s in source)
            {
                AccessPointMatch m = new AccessPointMatch(s);
                copy.Add(m);
            }
            return copy;
        }
    }
}
