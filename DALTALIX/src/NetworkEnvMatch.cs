/*
 * Holds one set of network-location criteria: eleven lists of match entries, a list of loss
 * reasons and an extra weight, plus totals derived from them. Each list holds top-level entries
 * whose PrimaryMatchingValue items carry the weights. The three totals walk every list. Add merges
 * another set in, folding each source entry into the first equal entry of the same category or
 * appending it. AddXml writes the non-empty lists under one element, and ReadXml reads that
 * element back by dispatching each child list element on its name. The copy constructor rebuilds
 * every list, while Add and its merge helpers reuse the source's objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace DALTALIX
{
    /// <summary>
    /// Every list property must hold a list, never null: the totals, Add, AddXml and the copy
    /// constructor all iterate them with foreach and no null check, so a null assigned through a
    /// setter makes those members throw.
    /// </summary>
    public class NetworkEnvMatch
    {
        /// <summary>
        /// Name of the element AddXml writes and ReadXml expects to start on; it is public, so code
        /// outside the class can refer to it.
        /// </summary>
        public const string XML_ELEM = "NEMatch";
        /// <summary>
        /// Names of the child list elements; AddXml and ReadXml both use these constants, so the
        /// written and recognised names always agree. The domain resolution list uses a literal in
        /// both places instead.
        /// </summary>
        private const string XML_LOSS_REASON_LIST = "lossReasonList";        
        private const string XML_ADAPTER_NAME_LIST = "adapterNameList";
        private const string XML_CLIENT_ADDRESS_LIST = "clientAddressList";
        private const string XML_DHCP_ADDRESS_LIST = "dhcpAddressList";
        private const string XML_DNS_ADDRESS_LIST = "dnsAddressList";
        private const string XML_DNS_SUFFIX_LIST = "dnsSuffixList";
        private const string XML_GATEWAY_ADDRESS_LIST = "gatewayAddressList";
        private const string XML_WINS_ADDRESS_LIST = "winsAddressList";
        private const string XML_DIALUP_LIST = "dialupList";
        private const string XML_AP_LIST = "accessPointList";
        private const string XML_REVERSE_DNS_LIST = "reverseLookupList";

        /// <summary>
        /// Goes through FullClear, so a new instance and a fully cleared one are identical: every
        /// list is empty and AdditionalWeight is zero.
        /// </summary>
        public NetworkEnvMatch()
        {
            FullClear();
        }
        /// <summary>
        /// Every list in the copy is a new list, and each entry is rebuilt through its own type's
        /// copy constructor, so adding or removing entries on the copy never changes the source's
        /// lists. A null source, or a null list inside it, throws.
        /// </summary>
        public NetworkEnvMatch(NetworkEnvMatch source)
        {
            Reason = new List<NELossReason>();
            foreach (NELossReason neReason in source.Reason)
            {
                Reason.Add(new NELossReason(neReason));
            }
            nameIsMatch = new List<StringMustMatch>();
            foreach (StringMustMatch match in source.nameIsMatch)
            {
                nameIsMatch.Add(new StringMustMatch(match));
            }
            clientAddressIsMatch = new List<StringMustMatch>();
            foreach (StringMustMatch match in source.clientAddressIsMatch)
            {
                clientAddressIsMatch.Add(new StringMustMatch(match));
            }
            dhcpIsMatch = new List<NetworkEnvAddressMatch>();
            foreach (NetworkEnvAddressMatch match in source.dhcpIsMatch)
            {
                dhcpIsMatch.Add(new NetworkEnvAddressMatch(match));
            }
            dnsIsMatch = new List<NetworkEnvAddressMatch>();
            foreach (NetworkEnvAddressMatch match in source.dnsIsMatch)
            {
                dnsIsMatch.Add(new NetworkEnvAddressMatch(match));
            }
            dnsSuffixIsMatch = new List<StringMustMatch>();
            foreach (StringMustMatch match in source.dnsSuffixIsMatch)
            {
                dnsSuffixIsMatch.Add(new StringMustMatch(match));
            }
            gatewayIsMatch = new List<NetworkEnvAddressMatch>();
            foreach (NetworkEnvAddressMatch match in source.gatewayIsMatch)
            {
                gatewayIsMatch.Add(new NetworkEnvAddressMatch(match));
            }
            winsIsMatch = new List<NetworkEnvAddressMatch>();
            foreach (NetworkEnvAddressMatch match in source.winsIsMatch)
            {
                winsIsMatch.Add(new NetworkEnvAddressMatch(match));
            }
            dialupIsMatch = new List<StringMustMatch>();
            foreach (StringMustMatch match in source.dialupIsMatch)
            {
                dialupIsMatch.Add(new StringMustMatch(match));
            }
            accessPointMatch = new List<AccessPointMatch>();
            foreach (AccessPointMatch match in source.accessPointMatch)
            {
                accessPointMatch.Add(new AccessPointMatch(match));
            }
            reverseLookupMatch = new List<ReverseLookupMustMatch>();
            foreach (ReverseLookupMustMatch match in source.reverseLookupMatch)
            {
                reverseLookupMatch.Add(new ReverseLookupMustMatch(match));
            }
            // Same entry-by-entry copy as the loops above, written as a LINQ projection.
            domainResolutionMatch = source.domainResolutionMatch.Select(dr => new StringMustMatch(dr)).ToList();
            AdditionalWeight = source.AdditionalWeight;
        }

        /// <summary>
        /// Loss reasons are kept apart from the matching criteria: Clear leaves them, only
        /// FullClear resets them, and no total counts them.
        /// </summary>
        public List<NELossReason> Reason { get; set; }
        /// <summary>
        /// Top-level entries per category. Only their PrimaryMatchingValue items are counted and
        /// weighed by the totals; SecondaryMatchingValue items are merged by Add but never enter a
        /// total.
        /// </summary>
        public List<StringMustMatch> nameIsMatch { get; set; }
        public List<StringMustMatch> clientAddressIsMatch { get; set; }
        public List<NetworkEnvAddressMatch> dhcpIsMatch { get; set; }
        public List<StringMustMatch> dnsSuffixIsMatch { get; set; }
        public List<NetworkEnvAddressMatch> dnsIsMatch { get; set; }
        public List<NetworkEnvAddressMatch> gatewayIsMatch { get; set; }
        public List<NetworkEnvAddressMatch> winsIsMatch { get; set; }        
        public List<StringMustMatch> dialupIsMatch { get; set; }        
        public List<AccessPointMatch> accessPointMatch { get; set; }
        public List<ReverseLookupMustMatch> reverseLookupMatch { get; set; }
        public List<StringMustMatch> domainResolutionMatch { get; set; }
        
        /// <summary>
        /// Added once to TotalWeight but not to TotalMatchingValues or MustMatchCount. It is the
        /// only numeric value that ReadXml restores; the totals are always recomputed from the
        /// lists.
        /// </summary>
        public int AdditionalWeight { get; set; }

        /// <summary>
        /// Number of primary values across every category, counting values rather than entries.
        /// Example: two adapter-name entries with 2 and 1 primary values and one DNS entry with 3
        /// give 2 + 1 + 3 = 6. AdditionalWeight and secondary values are not included.
        /// </summary>
        public int TotalMatchingValues
        {
            get
            {
                int ret = 0;
                foreach (StringMustMatch match in nameIsMatch)
                {
                    ret += match.PrimaryMatchingValue.Count;
                }
                foreach (StringMustMatch match in clientAddressIsMatch)
                {
                    ret += match.PrimaryMatchingValue.Count;
                }
                foreach (NetworkEnvAddressMatch match in dhcpIsMatch)
                {
                    ret += match.PrimaryMatchingValue.Count;
                }
                foreach (NetworkEnvAddressMatch match in dnsIsMatch)
                {
                    ret += match.PrimaryMatchingValue.Count;
                }
                foreach (StringMustMatch match in dnsSuffixIsMatch)
                {
                    ret += match.PrimaryMatchingValue.Count;
                }
                foreach (NetworkEnvAddressMatch match in gatewayIsMatch)
                {
                    ret += match.PrimaryMatchingValue.Count;
                }
                foreach (NetworkEnvAddressMatch match in winsIsMatch)
                {
                    ret += match.PrimaryMatchingValue.Count;
                }                
                foreach (StringMustMatch match in dialupIsMatch)
                {
                    ret += match.PrimaryMatchingValue.Count;
                }                
                foreach (AccessPointMatch match in accessPointMatch)
                {
                    ret += match.PrimaryMatchingValue.Count;
                }
                foreach (ReverseLookupMustMatch match in reverseLookupMatch)
                {
                    ret += match.PrimaryMatchingValue.Count;
                }
                ret += domainResolutionMatch.Sum(smm => smm.PrimaryMatchingValue.Count);
                return ret;
            }
        }
        /// <summary>
        /// Sums the weight of every primary value in every category, then adds AdditionalWeight
        /// once. Example: adapter-name values weighing 10 and 25, one gateway value weighing 5 and
        /// AdditionalWeight 20 give 10 + 25 + 5 + 20 = 60. The sum is accumulated in Int64, so many
        /// large weights do not wrap an int.
        /// </summary>
        public Int64 TotalWeight
        {
            get
            {
                Int64 ret = 0;
                foreach (StringMustMatch match in nameIsMatch)
                {
                    foreach (StringMustMatch submatch in match.PrimaryMatchingValue)
                    {
                        ret = ret + submatch.weight;
                    }
                }
                foreach (StringMustMatch match in clientAddressIsMatch)
                {
                    foreach (StringMustMatch submatch in match.PrimaryMatchingValue)
                    {
                        ret = ret + submatch.weight;
                    }
                }
                foreach (NetworkEnvAddressMatch match in dhcpIsMatch)
                {
                    foreach (NetworkEnvAddressMatch submatch in match.PrimaryMatchingValue)
                    {
                        ret = ret + submatch.weight;
                    }
                }
                foreach (NetworkEnvAddressMatch match in dnsIsMatch)
                {
                    foreach (NetworkEnvAddressMatch submatch in match.PrimaryMatchingValue)
                    {
                        ret = ret + submatch.weight;
                    }
                }
                foreach (StringMustMatch match in dnsSuffixIsMatch)
                {
                    foreach (StringMustMatch submatch in match.PrimaryMatchingValue)
                    {
                        ret = ret + submatch.weight;
                    }
                }
                foreach (NetworkEnvAddressMatch match in gatewayIsMatch)
                {
                    foreach (NetworkEnvAddressMatch submatch in match.PrimaryMatchingValue)
                    {
                        ret = ret + submatch.weight;
                    }
                }
                foreach (NetworkEnvAddressMatch match in winsIsMatch)
                {
                    foreach (NetworkEnvAddressMatch submatch in match.PrimaryMatchingValue)
                    {
                        ret = ret + submatch.weight;
                    }
                }
                foreach (StringMustMatch match in dialupIsMatch)
                {
                    foreach (StringMustMatch submatch in match.PrimaryMatchingValue)
                    {
                        ret = ret + submatch.weight;
                    }
                }
                // Access-point entries hold BSSIDMatch items as primary values rather than further
                // AccessPointMatch objects, so their weight comes from each BSSID.
                foreach (AccessPointMatch match in accessPointMatch)
                {
                    foreach (BSSIDMatch submatch in match.PrimaryMatchingValue)
                    {
                        ret = ret + submatch.weight;
                    }
                }
                foreach (ReverseLookupMustMatch match in reverseLookupMatch)
                {
                    foreach (ReverseLookupMustMatch submatch in match.PrimaryMatchingValue)
                    {
                        ret = ret + submatch.weight;
                    }
                }
                ret += domainResolutionMatch.SelectMany(dr => dr.PrimaryMatchingValue).Sum(pmv => pmv.weight);
                // Added after all categories, so an empty set still reports AdditionalWeight as
                // its total weight.
                ret += AdditionalWeight;
                return ret;
            }
        }

        /// <summary>
        /// Counts top-level entries flagged as mandatory, one per entry however many primary values
        /// it has. For example, a flagged entry with five values adds 1. Address and access-point
        /// entries expose the flag as the mustMatch member; the string and reverse-lookup entries
        /// use MustMatch.
        /// </summary>
        public int MustMatchCount
        {
            get
            {
                int ret = 0;
                foreach (StringMustMatch match in nameIsMatch)
                {
                    if (match.MustMatch)
                    {
                        ret++;
                    }
                }
                foreach (StringMustMatch match in clientAddressIsMatch)
                {
                    if (match.MustMatch)
                    {
                        ret++;
                    }
                }
                foreach (NetworkEnvAddressMatch match in dhcpIsMatch)
                {
                    if (match.mustMatch)
                    {
                        ret++;
                    }
                }
                foreach (StringMustMatch match in dnsSuffixIsMatch)
                {
                    if (match.MustMatch)
                    {
                        ret++;
                    }
                }
                foreach (NetworkEnvAddressMatch match in dnsIsMatch)
                {
                    if (match.mustMatch)
                    {
                        ret++;
                    }
                }
                foreach (NetworkEnvAddressMatch match in gatewayIsMatch)
                {
                    if (match.mustMatch)
                    {
                        ret++;
                    }
                }
                foreach (NetworkEnvAddressMatch match in winsIsMatch)
                {
                    if (match.mustMatch)
                    {
                        ret++;
                    }
                }                
                foreach (StringMustMatch match in dialupIsMatch)
                {
                    if (match.MustMatch)
                    {
                        ret++;
                    }
                }                
                foreach (AccessPointMatch match in accessPointMatch)
                {
                    if (match.mustMatch)
                    {
                        ret++;
                    }
                }
                foreach (ReverseLookupMustMatch match in reverseLookupMatch)
                {
                    if (match.MustMatch)
                        ret++;
                }
                ret += domainResolutionMatch.Where(mm => mm.MustMatch).Count();
                return ret;
            }
        }

        /// <summary>
        /// Assigns fresh lists instead of emptying the current ones. Any list a caller already
        /// obtained through a getter therefore keeps its entries and is no longer connected to this
        /// instance. Reason is left untouched.
        /// </summary>
        public void Clear()
        {
            nameIsMatch = new List<StringMustMatch>();
            clientAddressIsMatch = new List<StringMustMatch>();
            dhcpIsMatch = new List<NetworkEnvAddressMatch>();
            dnsIsMatch = new List<NetworkEnvAddressMatch>();
            dnsSuffixIsMatch = new List<StringMustMatch>();
            gatewayIsMatch = new List<NetworkEnvAddressMatch>();
            winsIsMatch = new List<NetworkEnvAddressMatch>();            
            dialupIsMatch = new List<StringMustMatch>();            
            accessPointMatch = new List<AccessPointMatch>();
            reverseLookupMatch = new List<ReverseLookupMustMatch>();
            domainResolutionMatch = new List<StringMustMatch>();
            AdditionalWeight = 0;
        }
        /// <summary>
        /// Resets the loss reasons as well as everything Clear resets.
        /// </summary>
        public void FullClear()
        {
            Reason = new List<NELossReason>();
            Clear();
        }

        /// <summary>
        /// Merges sourceList into matchList. Each source entry is compared with the existing
        /// entries through StringMustMatch.Match. The first one that matches receives the source's
        /// primary and secondary values; if none matches, the source entry itself is appended.
        /// Example: target [A{x}] and source [A'{y,z}, B{w}], where A and A' match, give [A{x,y,z},
        /// B{w}].
        /// </summary>
        private void AddStringMustMatch(List<StringMustMatch> matchList, List<StringMustMatch> sourceList)
        {
            foreach (StringMustMatch srcEntry in sourceList)
            {
                bool found = false;
                foreach (StringMustMatch entry in matchList)
                {
                    
                    if (StringMustMatch.Match(entry, srcEntry))
                    {
                        foreach (StringMustMatch key in srcEntry.PrimaryMatchingValue)
                        {
                            entry.PrimaryMatchingValue.Add(key);
                            // found becomes true only while a primary value is being copied. A
                            // matching source entry with no primary values is therefore still
                            // appended as a separate entry, after its secondary values were
                            // already added to the matching one.
                            found = true;
                        }
                        foreach (StringMustMatch key in srcEntry.SecondaryMatchingValue)
                        {
                            entry.SecondaryMatchingValue.Add(key);
                        }
                        // Stops at the first match, so a source entry's values go to one target
                        // entry even if several would match.
                        break;
                    }
                }
                if (!found)
                {
                    // Appends the source object itself, not a copy, so the merged set and the
                    // source then share this entry and later merges into it change both.
                    matchList.Add(srcEntry);
                }
            }
        }

        /// <summary>
        /// Same merge as AddStringMustMatch, using ReverseLookupMustMatch.Match. Here too found is
        /// set only inside the primary loop.
        /// </summary>
        private void AddReverseLookupMustMatch(List<ReverseLookupMustMatch> matchList, List<ReverseLookupMustMatch> sourceList)
        {
            foreach (ReverseLookupMustMatch srcEntry in sourceList)
            {
                bool found = false;
                foreach (ReverseLookupMustMatch entry in matchList)
                {
                    if (ReverseLookupMustMatch.Match(entry, srcEntry))
                    {
                        foreach (ReverseLookupMustMatch key in srcEntry.PrimaryMatchingValue)
                        {
                            entry.PrimaryMatchingValue.Add(key);
                            found = true;
                        }
                        foreach (ReverseLookupMustMatch key in srcEntry.SecondaryMatchingValue)
                        {
                            entry.SecondaryMatchingValue.Add(key);
                        }
                        break;
                    }
                }
                if (!found)
                {
                    matchList.Add(srcEntry);
                }
            }
        }

        /// <summary>
        /// Same merge as AddStringMustMatch, but found is set after both loops. A matching source
        /// entry whose primary list is empty is therefore still treated as merged and is not
        /// appended.
        /// </summary>
        private void AddNetworkEnvAddressMatch(List<NetworkEnvAddressMatch> matchList, List<NetworkEnvAddressMatch> sourceList)
        {
            
            foreach (NetworkEnvAddressMatch srcEntry in sourceList)
            {
                bool found = false;
                foreach (NetworkEnvAddressMatch entry in matchList)
                {
                    
                    if (NetworkEnvAddressMatch.Match(entry, srcEntry))
                    {
                        foreach (NetworkEnvAddressMatch key in srcEntry.PrimaryMatchingValue)
                        {
                            entry.PrimaryMatchingValue.Add(key);

                        }
                        foreach (NetworkEnvAddressMatch key in srcEntry.SecondaryMatchingValue)
                        {
                            entry.SecondaryMatchingValue.Add(key);
                        }
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    matchList.Add(srcEntry);
                }
            }
        }

        /// <summary>
        /// Same merge for access points, except that merged BSSIDs are rebuilt rather than shared.
        /// Each new BSSIDMatch takes the weight of the source access-point entry (srcEntry.weight),
        /// not the weight the BSSID had, and this changes what TotalWeight sums.
        /// </summary>
        private void AddAccessPointMatch(List<AccessPointMatch> matchList, List<AccessPointMatch> sourceList)
        {
            foreach (AccessPointMatch srcEntry in sourceList)
            {
                bool found = false;
                foreach (AccessPointMatch entry in matchList)
                {
                    if (AccessPointMatch.Match(entry, srcEntry))
                    {
                        foreach (BSSIDMatch key in srcEntry.PrimaryMatchingValue)
                        {
                            entry.PrimaryMatchingValue.Add(new BSSIDMatch(srcEntry.weight, key.info));                            
                        }
                        foreach (BSSIDMatch key in srcEntry.SecondaryMatchingValue)
                        {
                            entry.SecondaryMatchingValue.Add(new BSSIDMatch(srcEntry.weight, key.info));
                        }
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    matchList.Add(srcEntry);
                }
            }
        }

        /// <summary>
        /// Folds another set into this one category by category with the merge helpers. Loss
        /// reasons are appended as the same objects, and AdditionalWeight stays as it was.
        /// Unmatched source entries become shared with source, so build source with the copy
        /// constructor first if the two must stay independent.
        /// </summary>
        public void Add(NetworkEnvMatch source)
        {
            foreach (NELossReason reason in source.Reason)
            {
                Reason.Add(reason);
            }
            AddStringMustMatch(nameIsMatch, source.nameIsMatch);
            AddStringMustMatch(clientAddressIsMatch, source.clientAddressIsMatch);
            AddNetworkEnvAddressMatch(dhcpIsMatch, source.dhcpIsMatch);
            AddNetworkEnvAddressMatch(dnsIsMatch, source.dnsIsMatch);
            AddStringMustMatch(dnsSuffixIsMatch, source.dnsSuffixIsMatch);
            AddNetworkEnvAddressMatch(gatewayIsMatch, source.gatewayIsMatch);
            AddNetworkEnvAddressMatch(winsIsMatch, source.winsIsMatch);
            AddStringMustMatch(dialupIsMatch, source.dialupIsMatch);
            AddAccessPointMatch(accessPointMatch, source.accessPointMatch);
            AddReverseLookupMustMatch(reverseLookupMatch, source.reverseLookupMatch);
            AddStringMustMatch(domainResolutionMatch, source.domainResolutionMatch);
        }

        /// <summary>
        /// Writes one XML_ELEM element under parent and returns it. AdditionalWeight and the three
        /// computed totals go in as attributes; ReadXml reads back only AdditionalWeight, and the
        /// totals are recomputed from the lists.
        /// </summary>
        public XmlNode AddXml(XmlNode parent)
        {
            XmlNode top = XmlHelper.AddElement(XML_ELEM, string.Empty, parent, null);
            XmlHelper.AddAttributeAsInt("AdditionalWeight", AdditionalWeight, top);
            XmlHelper.AddAttributeAsInt("TotalMatchingValues", TotalMatchingValues, top);
            XmlHelper.AddAttributeAsInt("MustMatchCount", MustMatchCount, top);
            XmlHelper.AddAttributeAsLong("TotalWeight", TotalWeight, top);
            XmlNode listNode;
            // An empty list writes no list element. When ReadXml finds no element for a list, it
            // leaves that list as it was.
            if (Reason.Count > 0)
            {
                listNode = XmlHelper.AddElement(XML_LOSS_REASON_LIST, string.Empty, top, null);
                foreach (NELossReason reason in Reason)
                {
                    reason.AddXml(listNode);
                }
            }
            
            if (nameIsMatch.Count > 0)
            {
                listNode = XmlHelper.AddElement(XML_ADAPTER_NAME_LIST, string.Empty, top, null);
                foreach (StringMustMatch match in nameIsMatch)
                {
                    match.AddXml("Match", listNode);
                }
            }
            if (clientAddressIsMatch.Count > 0)
            {
                listNode = XmlHelper.AddElement(XML_CLIENT_ADDRESS_LIST, string.Empty, top, null);
                foreach (StringMustMatch match in clientAddressIsMatch)
                {
                    match.AddXml("Match", listNode);
                }
            }
            if (dhcpIsMatch.Count > 0)
            {
                listNode = XmlHelper.AddElement(XML_DHCP_ADDRESS_LIST, string.Empty, top, null);
                foreach (NetworkEnvAddressMatch match in dhcpIsMatch)
                {
                    match.AddXml("Match", listNode);
                }
            }
            if (dnsIsMatch.Count > 0)
            {
                listNode = XmlHelper.AddElement(XML_DNS_ADDRESS_LIST, string.Empty, top, null);
                foreach (NetworkEnvAddressMatch match in dnsIsMatch)
                {
                    match.AddXml("Match", listNode);
                }
            }
            if (dnsSuffixIsMatch.Count > 0)
            {
                listNode = XmlHelper.AddElement(XML_DNS_SUFFIX_LIST, string.Empty, top, null);
                foreach (StringMustMatch match in dnsSuffixIsMatch)
                {
                    match.AddXml("Match", listNode);
                }
            }
            if (gatewayIsMatch.Count > 0)
            {
                listNode = XmlHelper.AddElement(XML_GATEWAY_ADDRESS_LIST, string.Empty, top, null);
                foreach (NetworkEnvAddressMatch match in gatewayIsMatch)
                {
                    match.AddXml("Match", listNode);
                }
            }
            if (winsIsMatch.Count > 0)
            {
                listNode = XmlHelper.AddElement(XML_WINS_ADDRESS_LIST, string.Empty, top, null);
                foreach (NetworkEnvAddressMatch match in winsIsMatch)
                {
                    match.AddXml("Match", listNode);
                }
            }
            if (dialupIsMatch.Count > 0)
            {
                listNode = XmlHelper.AddElement(XML_DIALUP_LIST, string.Empty, top, null);
                foreach (StringMustMatch match in dialupIsMatch)
                {
                    match.AddXml("Match", listNode);
                }
            }
            if (accessPointMatch.Count > 0)
            {
                listNode = XmlHelper.AddElement(XML_AP_LIST, string.Empty, top, null);
                foreach (AccessPointMatch match in accessPointMatch)
                {
                    match.AddXml("Match", listNode);
                }
            }
            if (reverseLookupMatch.Count > 0)
            {
                listNode = XmlHelper.AddElement(XML_REVERSE_DNS_LIST, string.Empty, top, null);
                foreach (ReverseLookupMustMatch match in reverseLookupMatch)
                {
                    match.AddXml("Match", listNode);
                }
            }
            if (domainResolutionMatch.Count > 0)
            {
                // Literal element name; it must stay equal to the literal ReadXml compares
                // against, or domain resolutions are skipped on load.
                listNode = XmlHelper.AddElement("DomainResolutions", string.Empty, top, null);
                foreach (StringMustMatch resMatch in domainResolutionMatch)
                {
                    resMatch.AddXml("Match", listNode);
                }
            }
            return top;
        }
        /// <summary>
        /// Expects srcReader to be positioned on the element AddXml wrote. Loss reasons and the
        /// string-based lists are appended to the lists already held. The address, access-point and
        /// reverse-lookup lists are replaced by whatever their readers return. Reading into an
        /// instance that already has entries therefore mixes old and new string entries.
        /// </summary>
        public void ReadXml(System.Xml.XmlReader srcReader)
        {
            // The subtree reader stops at the end of the current element, so the loop below cannot
            // read past it into the caller's following content.
            using (XmlReader reader = srcReader.ReadSubtree())
            {
                // The first Read moves onto the top element itself, which is needed before its
                // attribute can be read; a missing AdditionalWeight attribute yields 0.
                reader.Read(); //top element
                AdditionalWeight = XmlHelper.ReadAttributeAsInt(reader, "AdditionalWeight", 0);
                // Walks every node under the top element and acts only on element start nodes;
                // text, whitespace and end tags are passed over.
                while (reader.Read())
                {                    
                    if (reader.NodeType == XmlNodeType.Element)
                    {                        
                        if (reader.Name == XML_LOSS_REASON_LIST)
                        {
                            NELossReason.ReadXmlList(reader, Reason);
                        }
                        else if (reader.Name == XML_ADAPTER_NAME_LIST)
                        {                            
                            // Appends into the existing list through ReadXmlList rather than
                            // assigning a new one.
                            StringMustMatch.ReadXmlList(reader, "Match", nameIsMatch);
                        }
                        else if (reader.Name == XML_CLIENT_ADDRESS_LIST)
                        {
                            StringMustMatch.ReadXmlList(reader, "Match", clientAddressIsMatch);
                        }
                        else if (reader.Name == XML_DHCP_ADDRESS_LIST)
                        {
                            // Assigns the returned list, replacing any DHCP entries held before
                            // the call.
                            dhcpIsMatch = NetworkEnvAddressMatch.ReadXml(reader, "Match");
                        }
                        else if (reader.Name == XML_DNS_ADDRESS_LIST)
                        {
                            dnsIsMatch = NetworkEnvAddressMatch.ReadXml(reader, "Match");
                        }
                        else if (reader.Name == XML_DNS_SUFFIX_LIST)
                        {
                            StringMustMatch.ReadXmlList(reader, "Match", dnsSuffixIsMatch);
                        }
                        else if (reader.Name == XML_GATEWAY_ADDRESS_LIST)
                        {                            
                            gatewayIsMatch = NetworkEnvAddressMatch.ReadXml(reader, "Match");
                        }                        
                        else if (reader.Name == XML_WINS_ADDRESS_LIST)
                        {
                            winsIsMatch = NetworkEnvAddressMatch.ReadXml(reader, "Match");
                        }
                        else if (reader.Name == XML_DIALUP_LIST)
                        {
                            StringMustMatch.ReadXmlList(reader, "Match", dialupIsMatch);
                        }
                        else if (reader.Name == XML_AP_LIST)
                        {                            
                            accessPointMatch = AccessPointMatch.ReadXml(reader, "Match");
                        }
                        else if (reader.Name == XML_REVERSE_DNS_LIST)
                        {                            
                            reverseLookupMatch = ReverseLookupMustMatch.ReadXmlList(reader, "Match");
                        }
                        else if (reader.Name == "DomainResolutions")
                        {
                            StringMustMatch.ReadXmlList(reader, "Match", domainResolutionMatch);
                        }
                        else
                        {
                            // Disposing an empty subtree reader advances the reader to the end of
                            // this unknown element. Its children are skipped whole instead of
                            // being matched against the names above.
                            using (var sub = reader.ReadSubtree()) { }
                        }
                    }                    
                }
            }
        }
    }
}
