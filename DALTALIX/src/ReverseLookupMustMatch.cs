/*
 * Holds one reverse-lookup match rule: a Value with negate, must-match, weight and source
 * settings. The rule also has an optional address with its origin, an adapter id, a DNS name and
 * suffix, and nested primary and secondary lists of further rules. AddXml writes a rule and its
 * nested lists recursively, and ReadXml restores them by calling ReadXmlList for each list. Match
 * compares the core settings, and CopyList copies a list through the copy constructor.
 */
using System.Collections.Generic;
using System.Net;
using System.Xml;
using DALTALIX.Set;

namespace DALTALIX
{
    public class ReverseLookupMustMatch
    {
        public string MatchName { get; set; }
        public string MatchSuffix { get; set; }

        /// <summary>
        /// The defaults are an empty rule with weight 1, no adapter, address set to IPAddress.None,
        /// and both origin and Source unknown. AddXml leaves out Address, Origin, DNSName and
        /// DNSSuffix for these defaults.
        /// </summary>
        public ReverseLookupMustMatch()
        {
            this.negate = false;
            this.Value  = string.Empty;
            this.MustMatch = false;
            this.weight = 1;
            Source = AddressSource.Unknown;           
            this.PrimaryMatchingValue = new List<ReverseLookupMustMatch>();
            this.SecondaryMatchingValue = new List<ReverseLookupMustMatch>();
            AdapterId = string.Empty;
            address = IPAddress.None;
            origin = AddressSource.Unknown;
            this.MatchName = string.Empty;
            this.MatchSuffix = string.Empty;
        }
        /// <summary>
        /// The nested lists are new List objects holding the very same rule instances as the
        /// source, so nested rules are shared between original and copy. The address reference is
        /// copied as well, not the object it points to.
        /// </summary>
        public ReverseLookupMustMatch(ReverseLookupMustMatch source)
        {
            this.negate = source.negate;
            this.Value = source.Value;
            this.MustMatch = source.MustMatch;
            this.weight = source.weight;
            this.Source =  source.Source;
            
            this.PrimaryMatchingValue = new List<ReverseLookupMustMatch>();
            foreach (ReverseLookupMustMatch m in source.PrimaryMatchingValue)
            {
                this.PrimaryMatchingValue.Add(m);
            }
            this.SecondaryMatchingValue = new List<ReverseLookupMustMatch>();
            foreach (ReverseLookupMustMatch m in source.SecondaryMatchingValue)
            {
                this.SecondaryMatchingValue.Add(m);
            }
            this.AdapterId = source.AdapterId;
            this.address = source.address;
            this.origin = source.origin;
            this.MatchName = source.MatchName;
            this.MatchSuffix = source.MatchSuffix;
        }
        public bool negate { get; set; }
        public string Value { get; set; }
        public AddressSource Source { get; set; }
        public bool MustMatch { get; set; }
        public int weight { get; set; }
        public string AdapterId { get; set; }
        public IPAddress address { get; set; }
        public AddressSource origin { get; set; }

        public List<ReverseLookupMustMatch> PrimaryMatchingValue { get; set; }
        public List<ReverseLookupMustMatch> SecondaryMatchingValue { get; set; }

        /// <summary>
        /// Adds one element to parent and returns it. Value, MustMatch and Weight are always
        /// written; Source, AdapterID and Negate are written only when set. Nested rules are
        /// written recursively as Match elements under MatchList and SecondaryMatchList.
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
            // Origin is written only together with the address, so a rule with the default address
            // loses its origin on output.
            if (address != IPAddress.None)
            {
                XmlHelper.AddAttribute("Address", address.ToString(), mainElement);
                XmlHelper.AddAttributeAsTag(NetworkEnvironmentPolicy.InfoSourceTags, "Origin", (int)origin, mainElement);
            }
            // DNSSuffix is tied to DNSName: with no name, the suffix is not written even if it is
            // set.
            if (!string.IsNullOrEmpty(MatchName))
            {
                XmlHelper.AddAttribute("DNSName", MatchName, mainElement);
                XmlHelper.AddAttribute("DNSSuffix", MatchSuffix, mainElement);
            }
            if (negate)
            {
                XmlHelper.AddAttributeAsBool("Negate", negate, mainElement);
            }
            XmlHelper.AddAttributeAsBool("MustMatch", MustMatch, mainElement);
            XmlHelper.AddAttributeAsInt("Weight", weight, mainElement);
            if (PrimaryMatchingValue.Count > 0)
            {
                XmlNode matchElements = XmlHelper.AddElement("MatchList", null, mainElement, null);
                foreach (ReverseLookupMustMatch m in PrimaryMatchingValue)
                {
                    XmlNode matchElement = m.AddXml("Match", matchElements);
                }
            }

            if (SecondaryMatchingValue.Count > 0)
            {
                XmlNode matchElements = XmlHelper.AddElement("SecondaryMatchList", null, mainElement, null);
                foreach (ReverseLookupMustMatch m in SecondaryMatchingValue)
                {
                    XmlNode matchElement = m.AddXml("Match", matchElements);
                }
            }
            return mainElement;
        }

        /// <summary>
        /// Reads the rule from the element at the reader's position. A missing Weight gives 0, not
        /// the constructor's 1. A missing Address leaves address unchanged rather than resetting
        /// it, while Origin is read whether or not an address is present.
        /// </summary>
        public void ReadXml(XmlReader sourceReader)
        {
            using (XmlReader subReader = sourceReader.ReadSubtree())
            {
                subReader.Read();
                Value = XmlHelper.ReadAttributeAsString(subReader, "Value", string.Empty);
                Source = (AddressSource)XmlHelper.ReadAttributeAsTag(subReader, NetworkEnvironmentPolicy.InfoSourceTags, "Source", (int)AddressSource.Unknown);
                AdapterId = XmlHelper.ReadAttributeAsString(subReader, "AdapterID", string.Empty);
                string sAddress = XmlHelper.ReadAttributeAsString(subReader, "Address", string.Empty);
                if (!string.IsNullOrEmpty(sAddress))
                {
                    address = Helper.ConvertIPAddress(sAddress);
                }
                origin = (AddressSource)XmlHelper.ReadAttributeAsTag(subReader, NetworkEnvironmentPolicy.InfoSourceTags, "Origin", (int)AddressSource.Unknown);
                MatchName = XmlHelper.ReadAttributeAsString(subReader, "DNSName", string.Empty);
                MatchSuffix = XmlHelper.ReadAttributeAsString(subReader, "DNSSuffix", string.Empty);
                negate = XmlHelper.ReadAttributeAsBool(subReader, "Negate", false);
                weight = XmlHelper.ReadAttributeAsInt(subReader, "Weight", 0);
                MustMatch = XmlHelper.ReadAttributeAsBool(subReader, "MustMatch", false);

                while (subReader.Read())
                {
                    if (subReader.NodeType == XmlNodeType.Element)
                    {
                        if (subReader.Name == "MatchList")
                        {
                            // Unlike StringMustMatch, each list is replaced by a freshly read one,
                            // so earlier entries are discarded. If a list element appears twice,
                            // the last one wins.
                            PrimaryMatchingValue = ReadXmlList(subReader, "Match");
                        }
                        else if (subReader.Name == "SecondaryMatchList")
                        {
                            SecondaryMatchingValue = ReadXmlList(subReader, "Match");
                        }
                        else
                        {
                            using (XmlReader sR = subReader.ReadSubtree())
                            { }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns a new list with one rule per elemName child of the container; other children are
        /// skipped whole, and an empty container gives an empty list.
        /// </summary>
        public static List<ReverseLookupMustMatch> ReadXmlList(XmlReader srcReader, string elemName)
        {
            List<ReverseLookupMustMatch> list = new List<ReverseLookupMustMatch>();

            using (XmlReader subReader = srcReader.ReadSubtree())
            {
                subReader.Read();
                while (subReader.Read())
                {
                    if (subReader.NodeType == XmlNodeType.Element)
                    {
                        if (subReader.Name == elemName)
                        {
                            ReverseLookupMustMatch match = new ReverseLookupMustMatch();
                            match.ReadXml(subReader);
                            list.Add(match);
                        }
                        else
                        {
                            // Disposing the subtree reader moves the outer reader past the whole
                            // unknown element.
                            using (XmlReader subSubReader = subReader.ReadSubtree())
                            {
                                subSubReader.Read();
                            }
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Rules match when negate, MustMatch, Source and weight are equal and Value is equal
        /// ignoring case. Address, origin, AdapterId, DNS name and suffix and the nested lists are
        /// not compared, so two rules for different addresses can match.
        /// </summary>
        public static bool Match( ReverseLookupMustMatch matchA, ReverseLookupMustMatch matchB )
        {
            if( matchA.negate == matchB.negate 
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
        /// Top-level items are new objects, but their nested lists, filled by the copy constructor,
        /// still share rule instances with the source.
        /// </summary>
        public static List<ReverseLookupMustMatch> CopyList(List<ReverseLookupMustMatch> source)
        {
            List<ReverseLookupMustMatch> copy = new List<ReverseLookupMustMatch>();
            foreach (ReverseLookupMustMatch s in source)
            {
                ReverseLookupMustMatch m = new ReverseLookupMustMatch(s);
                copy.Add(m);
            }
            return copy;
        }
    }
}
