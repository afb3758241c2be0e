/*
 * Holds one string match rule whose Value can be read as an IP range or expanded into DNS names.
 * The rule carries negate, must-match, weight, source and adapter settings, plus nested primary
 * and secondary lists of further rules. The range implied by Value is computed lazily and cached,
 * and any change to Value drops that cache. AddXml and ReadXml write and read a rule with its
 * nested lists, and ReadXmlList collects Match elements from a container. ExpandDNSNames turns
 * each rule into one rule per name produced by Helper.ExpandDNSNames.
 */
using System.Collections.Generic;
using System.Xml;
using DALTALIX.Set;

namespace DALTALIX
{
    public class StringMustMatch
    {
        /// <summary>
        /// Backing field for Value; it is private so that every write goes through the setter,
        /// which clears the range cache.
        /// </summary>
        private string m_value = string.Empty;
        /// <summary>
        /// Set once IpRange has computed the range for the current Value, even when that range is
        /// null, so a failed calculation is not retried until Value changes.
        /// </summary>
        private bool m_bRangeCalculated;
        private DALTALIX.Set.IPV6Range m_rangeCache;

        public StringMustMatch()
        {
            dnsIsSource = false;
            this.negate = false;
            AdapterId = string.Empty;
            Value = string.Empty;
            weight = 1;
			MustMatch = false ;
			Source = AddressSource.Unknown ;
            OriginalValue = string.Empty ;
			PrimaryMatchingValue = new List<StringMustMatch>();
			SecondaryMatchingValue = new List<StringMustMatch>();
            m_bRangeCalculated = false;
            m_rangeCache = null;
		}
        /// <summary>
        /// Copies the settings but not the range cache; the copy recomputes its range on first use.
        /// The two lists are new List objects holding the same rule instances as the source.
        /// Editing a nested rule through the copy therefore also changes the source's nested rule,
        /// while adding or removing entries does not.
        /// </summary>
        public StringMustMatch(StringMustMatch source)
        {
            this.dnsIsSource = source.dnsIsSource;
            this.negate = source.negate;
            this.AdapterId = source.AdapterId;
            this.Value = source.Value;
            this.MustMatch = source.MustMatch;
            this.weight = source.weight;
            this.Source = source.Source;
            this.OriginalValue = source.OriginalValue;
            PrimaryMatchingValue = new List<StringMustMatch>(source.PrimaryMatchingValue);
            SecondaryMatchingValue = new List<StringMustMatch>(source.SecondaryMatchingValue);
            m_bRangeCalculated = false;
            m_rangeCache = null;
        }
        public bool dnsIsSource { get; set; }
        public bool negate { get; set; }
        public string AdapterId { get; set; }
        public int weight { get; set; }
        public string Value 
        { 
            get
            { 
                return m_value; 
            }
            set
            {
                m_rangeCache = null;
                m_bRangeCalculated = false;
                m_value = value;
            }
        }

        public AddressSource Source { get; set; }
        public bool MustMatch { get; set; }
        public string OriginalValue { get; set; }
        /// <summary>
        /// Computes the range from Value on the first read after construction or after Value
        /// changes, then returns the cached result.
        /// </summary>
        public IPV6Range IpRange 
        {
            get
            {
                if (!m_bRangeCalculated)
                {
                    m_rangeCache = IPV6Range.GetRange(this.Value);
                    m_bRangeCalculated = true;
                }
                return m_rangeCache;
            }
        }

        public List<StringMustMatch> PrimaryMatchingValue { get; set; }
        public List<StringMustMatch> SecondaryMatchingValue { get; set; }

        /// <summary>
        /// Adds one element to parent and returns it. Value, Weight and MustMatch are always
        /// written; Source, AdapterID, DNSIsSource, Negate and Original are written only when not
        /// at their defaults. Nested rules are written recursively as Match elements under
        /// MatchList and SecondaryMatchList.
        /// </summary>
        public XmlNode AddXml(string elementName, XmlNode parent)
        {
            XmlNode mainElement = XmlHelper.AddElement(elementName, null, parent, null);
            XmlHelper.AddAttribute("Value", Value, mainElement);
            if (Source != AddressSource.Unknown)
            {
                XmlHelper.AddAttributeAsTag(NetworkEnvironmentPolicy.InfoSourceTags, "Source", (int)Source, mainElement);
            }
            if (!string.IsNullOrEmpty(AdapterId))
            {
                XmlHelper.AddAttribute("AdapterID", AdapterId, mainElement);
            }
            if (dnsIsSource)
            {
                XmlHelper.AddAttributeAsBool("DNSIsSource", dnsIsSource, mainElement);
            }
            if (negate)
            {
                XmlHelper.AddAttributeAsBool("Negate", negate, mainElement);
            }
            XmlHelper.AddAttributeAsInt("Weight", weight, mainElement);
            XmlHelper.AddAttributeAsBool("MustMatch", MustMatch, mainElement);
            if (!string.IsNullOrEmpty(OriginalValue))
            {
                XmlHelper.AddAttribute("Original", OriginalValue, mainElement );
            }
            // Range bounds are written only when IpRange has already been read since the last
            // change to Value and the range covers more than one address. This method never
            // triggers the calculation itself.
            if (m_rangeCache != null && !m_rangeCache.RangeIsOnlyOne )
            {
                XmlHelper.AddAttribute("RangeLow", IpRange.LowAddress.ToString(), mainElement);
                XmlHelper.AddAttribute("RangeHigh", IpRange.HighAddress.ToString(), mainElement);
            }
            if (PrimaryMatchingValue.Count > 0)
            {
                XmlNode matchElements = XmlHelper.AddElement("MatchList", null, mainElement, null);
                foreach (StringMustMatch m in PrimaryMatchingValue)
                {
                    XmlNode matchElement = m.AddXml("Match", matchElements);
                }
            }

            if (SecondaryMatchingValue.Count > 0)
            {
                XmlNode matchElements = XmlHelper.AddElement("SecondaryMatchList", null, mainElement, null);
                foreach (StringMustMatch m in SecondaryMatchingValue )
                {
                    XmlNode matchElement = m.AddXml("Match", matchElements);
                }
            }
        	return mainElement;
		}
        /// <summary>
        /// Reads the rule from the element at the reader's position, then walks its children.
        /// Missing attributes fall back to defaults, but a missing Weight gives 0, not the
        /// constructor's 1. Nested Match entries are appended to the existing lists, so reading
        /// into a rule that already has entries keeps them. RangeLow and RangeHigh are not read;
        /// the range is recomputed from Value.
        /// </summary>
        public void ReadXml(XmlReader sourceReader)
        {
            using (XmlReader matchReader = sourceReader.ReadSubtree())
            {
                matchReader.Read();
                Value = XmlHelper.ReadAttributeAsString(matchReader, "Value", string.Empty);
                Source = (AddressSource)XmlHelper.ReadAttributeAsTag(matchReader, NetworkEnvironmentPolicy.InfoSourceTags, "Source", (int)AddressSource.Unknown);
                AdapterId = XmlHelper.ReadAttributeAsString(matchReader, "AdapterID", string.Empty);
                dnsIsSource = XmlHelper.ReadAttributeAsBool(matchReader, "DNSIsSource", false);
                negate = XmlHelper.ReadAttributeAsBool(matchReader, "Negate", false);
                weight = XmlHelper.ReadAttributeAsInt(matchReader, "Weight", 0);
                MustMatch = XmlHelper.ReadAttributeAsBool(matchReader, "MustMatch", false);
                OriginalValue = XmlHelper.ReadAttributeAsString(matchReader, "Original", string.Empty);

                while (matchReader.Read())
                {
                    if (matchReader.NodeType == XmlNodeType.Element)
                    {
                        if (matchReader.Name == "MatchList")
                        {
                            ReadXmlList(matchReader, "Match", PrimaryMatchingValue);
                        }
                        else if (matchReader.Name == "SecondaryMatchList")
                        {
                            ReadXmlList(matchReader, "Match", SecondaryMatchingValue);
                        }
                        else
                        {
                            // Unknown child elements are skipped: disposing the empty subtree
                            // reader moves past the whole element.
                            using (XmlReader subReader = matchReader.ReadSubtree())
                            {}
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Rules match when negate, MustMatch, Source and weight are equal and Value is equal
        /// ignoring case. AdapterId, OriginalValue, dnsIsSource and the nested lists are not
        /// compared.
        /// </summary>
        public static bool Match(StringMustMatch matchA, StringMustMatch matchB)
        {
            if(matchA.negate == matchB.negate 
                && string.Compare( matchA.Value, matchB.Value, true ) == 0 
                && matchA.MustMatch == matchB.MustMatch 
                && matchA.Source == matchB.Source
                && matchA.weight == matchB.weight )
            {
                return true ;
            }
        
            return false ;
        }
        /// <summary>
        /// Each copy is made by the copy constructor, so the copies' nested lists still share rule
        /// instances with the originals.
        /// </summary>
        public static List<StringMustMatch> CopyList( List<StringMustMatch> source )
        {
            List<StringMustMatch> copy = new List<StringMustMatch>();
            foreach (StringMustMatch s in source )
            {
                StringMustMatch m = new StringMustMatch(s);
                copy.Add(m);
            }
            return copy ;
        }
        /// <summary>
        /// Creates expandedList afresh, with one copy of a source rule for each name
        /// Helper.ExpandDNSNames returns for its Value; a rule that yields no names contributes
        /// nothing. When the names came from DNS, each copy records the pre-expansion value in
        /// OriginalValue. dnsIsASource is only ever set to true, never reset, so the caller must
        /// initialise it. For example, if only the second of two rules expands via DNS, it ends up
        /// true.
        /// </summary>
        public static void ExpandDNSNames(int tag, List<StringMustMatch> source, out List<StringMustMatch> expandedList, ref bool dnsIsASource )
        {
            expandedList = new List<StringMustMatch>();
            foreach (StringMustMatch s in source)
            {
                bool dnsSource;
                List<string> dnsNames = new List<string>();
                Helper.ExpandDNSNames( tag, s.Value, dnsNames, out dnsSource);
                foreach (string name in dnsNames)
                {
                    StringMustMatch newMatch = new StringMustMatch(s);

                    // Each copy gets the expanded name as its own Value, and its range is computed
                    // from that name when first needed.
                    newMatch.Value = name;
                    newMatch.dnsIsSource = dnsSource;
                    if (dnsSource)
                    {
                        newMatch.OriginalValue = s.Value;
                    }

                    expandedList.Add(newMatch);
                }
                if (dnsSource)
                {
                    dnsIsASource = true;
                }
            }
        }
        /// <summary>
        /// Appends rather than replaces: every elemName child of the container is read into a new
        /// rule and added to list, and other children are skipped whole.
        /// </summary>
        public static void ReadXmlList(XmlReader srcReader, string elemName, List<StringMustMatch> list)
        {
            using (XmlReader matchReader = srcReader.ReadSubtree())
            {
                matchReader.Read();

                while (matchReader.Read())
                {
                    if (matchReader.NodeType == XmlNodeType.Element)
                    {
                        if (matchReader.Name == elemName)
                        {
                            StringMustMatch match = new StringMustMatch();
                            match.ReadXml(matchReader);
                            list.Add(match);
                        }
                        else
                        {
                            using (XmlReader subReader = matchReader.ReadSubtree())
                            { }
                        }
                    }
                }
            }
        }
    }
}
