/*
 * A network-environment rule is a set of entry lists plus thresholds and ordering; every entry
 * list starts empty and can carry must-match flags. Policies enter through Load or
 * ReadListFromXml, which call ReadXml per element and give each policy without an explicit Order
 * the next number from a shared counter. ExpandNetworkEnvironment turns a loaded policy into a
 * separate copy whose address lists have host names expanded, and AddXml writes a policy back in
 * the layout ReadXml expects. int.MaxValue serves as the "not set" value for Order, RSSIMinimum
 * and RSSIDelta, both when constructing and across an XML round trip.
 */
namespace DALTALIX
{
	using System;
	using System.Xml;
	using System.Collections.Generic;
	using System.Linq;

    public class NetworkEnvironmentPolicy
    {
		public const int DEFAULT_MIN_RSSI = -95;
		public const int DEFAULT_RSSI_DELTA = 10;

		/// <summary>
		/// Maps each adapterType value to the attribute text used in XML; AddXml writes through it
		/// with AddAttributeAsTag and ReadXml maps the text back with TagList.Find, falling back to
		/// ALL for text not in the table.
		/// </summary>
		public static TagList[] AdapterTypeList = new[]
		{
			new TagList((int)adapterType.ALL, "All"),
			new TagList((int)adapterType.DIALUP, "Dialup"),
			new TagList((int)adapterType.WIRELESS, "Wireless"),
			new TagList((int)adapterType.WIRED, "Wired"),
			new TagList((int)adapterType.UNKNOWN, "Unknown"),
			new TagList((int)adapterType.VIRTUAL, "Virtual")
		};

		/// <summary>
		/// Tags for an entry's Source attribute; both "DontCare" and "All" map to DONTCARE, so
		/// either text reads back as the same value.
		/// </summary>
		public static TagList[] InfoSourceTags = new[]
        {
            new TagList((int)AddressSource.DHCP, "DHCP"),
			new TagList((int)AddressSource.STATIC, "Static"),
			new TagList((int)AddressSource.DONTCARE, "DontCare"),
			new TagList((int)AddressSource.DONTCARE, "All")
        };

        /// <summary>
        /// Element names for the policy list and for each entry list inside a policy; AddXml and
        /// ReadXml must use the same name for a list, or that list is skipped on reading.
        /// </summary>
        public const string XML_NETWORK_ENVIRONMENT_LIST = "NetworkEnvironmentList";
        public const string XML_GATEWAY_LIST = "GatewayList";
        public const string XML_DNS_LIST = "DnsServerList";
        public const string XML_DNS_SUFFIX_LIST = "DnsSuffixList";
        public const string XML_DNS_SUFFIX = "Suffix";
        public const string XML_DNS_REVERSE_LOOKUP = "DNSReverseLookupList";
        public const string XML_DHCP_LIST = "DhcpServerList";
        public const string XML_WINS_LIST = "WinsServerList";
        public const string XML_ACCESSPOINT_LIST = "AccessPointList";
        public const string XML_DIALUP_LIST = "DialupConnectionList";
        public const string XML_DIALUP = "DialupConnection";
        public const string XML_ADAPTER_NAME_LIST = "AdapterNameList";
        public const string XML_ADAPTER_NAME = "AdapterName";

        // network environment attributes
        public const string XML_ATTR_MINMATCHES = "MinimumMatches";
        public const string XML_ATTR_MINMATCH = "MinimumMatch";
        public const string XML_ATTR_MINWEIGHT = "MinWeight";
		/// <summary>
		/// Serves as the element name of the client address list, whose entries are written and
		/// read under the Address element name.
		/// </summary>
		public const string XML_CLIENT_IP_ADDRESS="ClientIPAddress";
		public const string XML_ADDRESS = "Address";
		public const string XML_DNS_IS_A_SOURCE = "DNSIsASource";
        public const string XML_ADDITIONAL_WEIGHT = "AdditionalWeight"; 

		public const string XML_SIGNAL_STRENGTH_DELTA = "SignalStrengthDelta";
		public const string XML_RSSI_DELTA = "RSSIDelta";
		public const string XML_RSSI_MINIMUM = "RSSIMinimum";

		/// <summary>
		/// Element under which the domain resolution list is serialized and later deserialized as a
		/// whole.
		/// </summary>
		public const string XML_DNS_RESOLUTION_ELEMENTS = "DomainResolutions";

		/// <summary>
		/// Sets the values a policy has when the XML omits them: Order, RSSIMinimum and RSSIDelta
		/// start at int.MaxValue, meaning not set, and every entry list starts empty rather than
		/// null.
		/// </summary>
		public NetworkEnvironmentPolicy()
        {
            MinMatchingValues = 1;
            MinWeight = 1;
            // int.MaxValue marks a policy with no explicit order; ReadListFromXml replaces it with
            // a running number, and AddXml leaves the Order attribute out while it holds.
            Order = int.MaxValue;
            this.DateModified = DateTime.MinValue;
			RSSIDelta = Int32.MaxValue;
			RSSIMinimum = Int32.MaxValue;

			// All lists are created here because MustMatchCount, the copy in
			// ExpandNetworkEnvironment and AddXml enumerate them without null checks.
			this.clientIPAddress = new List<StringMustMatch>();
            this.gateway = new List<NetworkEnvAddressMatch>();
            this.dns = new List<NetworkEnvAddressMatch>();
            this.dnsSuffix = new List<StringMustMatch>();
            this.dhcp = new List<NetworkEnvAddressMatch>();
            this.wins = new List<NetworkEnvAddressMatch>();
			this.reverseLookup = new List<ReverseLookupMustMatch>();
			this.accessPoints = new List<AccessPointMatch>();
            this.dialupPhoneEntry = new List<StringMustMatch>();
            this.adapterNames = new List<StringMustMatch>();
			this.domainResolutions = new List<DomainResolution>();
			this.dnsIsASource = false;

            AdditionalWeight = 0;
        }

		/// <summary>
		/// Counts the entries flagged as must-match across all eleven entry lists. For example, two
		/// gateways and one adapter name with the flag set and nothing else flagged gives 3. Each
		/// list is enumerated directly, so any list set to null makes this throw.
		/// </summary>
		public int MustMatchCount
        {
            get
            {
                int total = 0;
                foreach (StringMustMatch tt in this.adapterNames)
                {
                    if (tt.MustMatch)
                    {
                        total++;
                    }
                }
                foreach (StringMustMatch tt in this.clientIPAddress)
                {
                    if (tt.MustMatch)
                    {
                        total++;
                    }
                }
                foreach (NetworkEnvAddressMatch tt in this.dhcp)
                {
                    if (tt.mustMatch)
                    {
                        total++;
                    }
                }
                foreach (StringMustMatch tt in this.dnsSuffix)
                {
                    if (tt.MustMatch)
                    {
                        total++;
                    }
                }
                foreach (NetworkEnvAddressMatch tt in this.dns)
                {
                    if (tt.mustMatch)
                    {
                        total++;
                    }
                }
                foreach (NetworkEnvAddressMatch tt in this.gateway)
                {
                    if (tt.mustMatch)
                    {
                        total++;
                    }
                }
                foreach (NetworkEnvAddressMatch tt in this.wins)
                {
                    if (tt.mustMatch)
                    {
                        total++;
                    }
                }
                foreach (StringMustMatch tt in this.dialupPhoneEntry)
                {
                    if (tt.MustMatch)
                    {
                        total++;
                    }
                }
                foreach (AccessPointMatch tt in this.accessPoints)
                {
                    if (tt.mustMatch)
                    {
                        total++;
                    }
                }
				foreach (ReverseLookupMustMatch tt in this.reverseLookup)
				{
					if (tt.MustMatch)
					{
						total++;
					}
				}
				// Domain resolutions are counted with LINQ; the result is the same kind of count
				// as the loops above.
				total += this.domainResolutions.Where(mm => mm.MustMatch).Count();
                return total;
            }
        }

        public int AdditionalWeight
        {
            get; set;
        }
 
			/// <summary>
			/// Written to XML only when true, and read back as false when the attribute is absent.
			/// </summary>
			public bool dnsIsASource
			{
				get; set;
			}

		public string name
        {
            get; set;
        }

        /// <summary>
        /// Text form of the adapter type as read from XML; eAdapterType is its looked-up value, and
        /// AddXml writes only the enum value through AdapterTypeList.
        /// </summary>
        public string AdapterType
        {
            get; set;
        }
        public adapterType eAdapterType
        {
            get; set;
        }
        public string Id
        {
            get; set;
        }

        /// <summary>
        /// ReadXml takes 0 when the MinimumMatches attribute is missing, while a newly constructed
        /// policy starts at 1.
        /// </summary>
        public UInt32 MinMatchingValues
        {
            get; set;
        }

        public int MinWeight
        {
            get; set;
        }
        public int Order
        {
            get; set;
        }
        public DateTime DateModified
        {
            get; set;
        }

		/// <summary>
		/// Both RSSI settings keep int.MaxValue as "not set"; AddXml leaves the attribute out at
		/// that value and ReadXml returns it when the attribute is missing.
		/// </summary>
		public int RSSIMinimum
		{
			get;
			set;
		}

		public int RSSIDelta
		{
			get;
			set;
		}

        public List<StringMustMatch> clientIPAddress
        {
            get; set;
        }
        public List<NetworkEnvAddressMatch> gateway
        {
            get; set;
        }
        public List<NetworkEnvAddressMatch> dns
        {
            get; set;
        }
        public List<StringMustMatch> dnsSuffix
        {
            get; set;
        }
        public List<NetworkEnvAddressMatch> dhcp
        {
            get; set;
        }
        public List<NetworkEnvAddressMatch> wins
        {
            get; set;
        }
        public List<AccessPointMatch> accessPoints
        {
            get; set;
        }
        public List<StringMustMatch> dialupPhoneEntry
        {
            get; set;
        }
        public List<StringMustMatch> adapterNames
        {
            get; set;
        }
		public List<ReverseLookupMustMatch> reverseLookup
        {
            get; set;
        }

		public List<DomainResolution> domainResolutions
		{
			get; set;
			
		}

		// expand DNS names
        public NetworkEnvironmentPolicy ExpandNetworkEnvironment()
        {
            NetworkEnvironmentPolicy envPolicy = new NetworkEnvironmentPolicy();
            envPolicy.name = this.name;
            envPolicy.AdapterType = this.AdapterType;
            envPolicy.eAdapterType = this.eAdapterType;
            envPolicy.Id = this.Id;
            envPolicy.MinMatchingValues = this.MinMatchingValues;
            envPolicy.MinWeight = this.MinWeight;
            envPolicy.Order = this.Order;
            envPolicy.DateModified = this.DateModified;
			envPolicy.RSSIMinimum = this.RSSIMinimum;
			envPolicy.RSSIDelta = this.RSSIDelta;
			envPolicy.AdditionalWeight = this.AdditionalWeight;

            // Passed by ref through every ExpandDNSNames call, so it collects whether any of the
            // expanded lists asked for DNS as a source.
            bool resolveDNSIsASource = false;
			List<StringMustMatch> cIP = null;
			StringMustMatch.ExpandDNSNames(NetworkEnv.AddressCacheTag, this.clientIPAddress, out cIP, ref resolveDNSIsASource);
			envPolicy.clientIPAddress = cIP;

			// One variable serves all four address expansions; each call assigns it through out
			// before it is stored, so no list is shared between fields.
			List<NetworkEnvAddressMatch> nlist = null;
			NetworkEnvAddressMatch.ExpandDNSNames(NetworkEnv.AddressCacheTag, this.gateway, out nlist, ref resolveDNSIsASource);
			envPolicy.gateway = nlist;
			NetworkEnvAddressMatch.ExpandDNSNames(NetworkEnv.AddressCacheTag, this.dns, out nlist, ref resolveDNSIsASource);
			envPolicy.dns = nlist;
			NetworkEnvAddressMatch.ExpandDNSNames(NetworkEnv.AddressCacheTag, this.dhcp, out nlist, ref resolveDNSIsASource);
			envPolicy.dhcp = nlist;
			NetworkEnvAddressMatch.ExpandDNSNames(NetworkEnv.AddressCacheTag, this.wins, out nlist, ref resolveDNSIsASource);
			envPolicy.wins = nlist;
			envPolicy.domainResolutions = domainResolutions.Select(drm => new DomainResolution(drm)).ToList();
			//
			// No DNS name resolving on these lists
			//
			envPolicy.dnsSuffix = StringMustMatch.CopyList(this.dnsSuffix);
            envPolicy.accessPoints = AccessPointMatch.CopyList(this.accessPoints);
            envPolicy.dialupPhoneEntry = StringMustMatch.CopyList(this.dialupPhoneEntry);
            envPolicy.adapterNames = StringMustMatch.CopyList(this.adapterNames);
            envPolicy.reverseLookup = ReverseLookupMustMatch.CopyList(this.reverseLookup);

            // The result's dnsIsASource comes only from this accumulated flag; it starts false in
            // the constructor of the copy and is not taken from this policy.
            if ( resolveDNSIsASource)
            {
                // One of the entries has asked us to use DNS as a source
                // for this network environment as well.
				envPolicy.dnsIsASource = true;
            }
            return envPolicy;
        }

        // Xml serialization and deserialization
        public void AddXmlValueList(List<StringMustMatch> sList, string listName, string elementName, XmlNode parent)
        {
            if ( sList.Count > 0)
            {
                XmlNode list = XmlHelper.AddElement(listName, null, (XmlNode)parent, null);
                foreach(var d in sList )
                {
                    d.AddXml(elementName, list);
                }
            }
        }

		/// <summary>
		/// Same layout as the string overload, for reverse lookup entries; an empty list is left
		/// out entirely.
		/// </summary>
		public void AddXmlValueList(List<ReverseLookupMustMatch> sList, string listName, string elementName, XmlNode parent)
		{
			if (sList.Count > 0)
			{
				XmlNode list = XmlHelper.AddElement(listName, null, (XmlNode)parent, null);
				foreach (var d in sList)
				{
					d.AddXml(elementName, list);
				}
			}
		}
        
        /// <summary>
        /// Writes one policy as an element with its scalar settings as attributes and each entry
        /// list as a child element, and returns the new element. The names used here must match the
        /// switch in ReadXml for a round trip.
        /// </summary>
        public XmlNode AddXml( XmlNode parent, string elemName = "NetworkEnvironment" )
        {
            XmlNode nep = XmlHelper.AddElement(elemName, null, parent, null);
            XmlHelper.AddAttribute<string>("ID", this.Id, nep);
            XmlHelper.AddAttribute<string>("Name", this.name, nep);
            XmlHelper.AddAttributeAsUInt(NetworkEnvironmentPolicy.XML_ATTR_MINMATCHES, this.MinMatchingValues, nep);
            XmlHelper.AddAttributeAsInt(NetworkEnvironmentPolicy.XML_ATTR_MINWEIGHT, this.MinWeight, nep );
            XmlHelper.AddAttributeAsTag(NetworkEnvironmentPolicy.AdapterTypeList, "AdapterType", (int)this.eAdapterType, nep);
            // The date is stored once in the format AddAttributeAsDate writes and once as
            // local-time text; ReadXml reads back only DateModified.
            XmlHelper.AddAttributeAsDate("DateModified", this.DateModified, nep, false);
            XmlHelper.AddAttribute<string>("DateModifiedLocal", this.DateModified.ToLocalTime().ToString(), nep);
            // Optional settings are left out while they hold their int.MaxValue default, so
            // reading them back gives the same value.
            if ( this.Order != int.MaxValue)
            {
                XmlHelper.AddAttributeAsInt("Order", this.Order, nep);
            }
			if (this.RSSIMinimum != int.MaxValue)
			{
				XmlHelper.AddAttributeAsInt(NetworkEnvironmentPolicy.XML_RSSI_MINIMUM, this.RSSIMinimum, nep);
			}
			if (this.RSSIDelta != int.MaxValue)
			{
				XmlHelper.AddAttributeAsInt(NetworkEnvironmentPolicy.XML_RSSI_DELTA, this.RSSIDelta, nep);
			}

			if ( this.dnsIsASource)
			{
				XmlHelper.AddAttributeAsBool(NetworkEnvironmentPolicy.XML_DNS_IS_A_SOURCE, this.dnsIsASource, nep);
			}

            // AdditionalWeight is always written, even when it is 0.
            XmlHelper.AddAttributeAsInt(NetworkEnvironmentPolicy.XML_ADDITIONAL_WEIGHT, this.AdditionalWeight, nep);

            NetworkEnvAddressMatch.AddXmlList(this.gateway, NetworkEnvironmentPolicy.XML_GATEWAY_LIST, nep);
            NetworkEnvAddressMatch.AddXmlList(this.dns, NetworkEnvironmentPolicy.XML_DNS_LIST, nep);
            AddXmlValueList(this.dnsSuffix, XML_DNS_SUFFIX_LIST, XML_DNS_SUFFIX, nep);
            NetworkEnvAddressMatch.AddXmlList(this.dhcp, NetworkEnvironmentPolicy.XML_DHCP_LIST, nep);
            NetworkEnvAddressMatch.AddXmlList(this.wins, NetworkEnvironmentPolicy.XML_WINS_LIST, nep);
            AccessPointMatch.AddXmlList(this.accessPoints, NetworkEnvironmentPolicy.XML_ACCESSPOINT_LIST, nep);
            AddXmlValueList(this.dialupPhoneEntry, XML_DIALUP_LIST, XML_DIALUP, nep);
            AddXmlValueList(this.adapterNames, XML_ADAPTER_NAME_LIST, XML_ADAPTER_NAME, nep);
            AddXmlValueList(this.clientIPAddress, XML_CLIENT_IP_ADDRESS, XML_ADDRESS, nep);
            // Reverse lookup entries use the Suffix element name, the same name ReadXml passes to
            // ReadReverseLookupList.
            AddXmlValueList(this.reverseLookup, XML_DNS_REVERSE_LOOKUP, XML_DNS_SUFFIX, nep);
            XmlHelper.SerializeToXml<List<DomainResolution>>(this.domainResolutions, nep, XML_DNS_RESOLUTION_ELEMENTS, null);

            return nep;
        }

        /// <summary>
        /// Reads one string entry list: the subtree reader is moved onto the list element, then
        /// each child element whose name equals elementName becomes an entry. Missing attributes
        /// give MustMatch, Negate and DNSIsSource false, Weight 1 and Source DONTCARE. Children
        /// with other names are skipped.
        /// </summary>
        public List<StringMustMatch> ReadValueList(string elementName, XmlReader reader)
        {
            List<StringMustMatch> sList = new List<StringMustMatch>();
            using (XmlReader valuesList = reader.ReadSubtree())
            {
                // The first Read positions on the list element itself, so the loop below sees only
                // what is inside it.
                valuesList.Read();          // Process Elements in this list
                while (valuesList.Read())
                {
                    if (valuesList.NodeType == XmlNodeType.Element)
                    {
                        // A subtree reader per child confines reading to that child; disposing it
                        // moves the list reader past the child's end.
                        using (XmlReader rd = valuesList.ReadSubtree())
                        {
                            rd.Read();
                            if (rd.Name == elementName)
                            {
                                StringMustMatch sm = new StringMustMatch();
                                sm.Value = XmlHelper.ReadAttributeAsString(reader, "Value", string.Empty);
                                sm.MustMatch = XmlHelper.ReadAttributeAsBool(reader, "MustMatch", false);
                                sm.negate = XmlHelper.ReadAttributeAsBool(reader, "Negate", false);
                                sm.dnsIsSource = XmlHelper.ReadAttributeAsBool(reader, "DNSIsSource", false);
                                sm.weight = XmlHelper.ReadAttributeAsInt(reader, "Weight", 1);
                                sm.Source = (AddressSource)XmlHelper.ReadAttributeAsTag(reader, InfoSourceTags, "Source", (int)AddressSource.DONTCARE);
                                // Entries whose Value is missing or empty are dropped, so the
                                // returned list can be shorter than the number of child elements.
                                if (!string.IsNullOrEmpty(sm.Value))
                                {
                                    sList.Add(sm);
                                }
                            }
                        }
                    }
                }
            }
            return sList;
        }
        
        /// <summary>
        /// Same walk as ReadValueList, for reverse lookup entries, which have no DNSIsSource
        /// attribute.
        /// </summary>
        public List<ReverseLookupMustMatch> ReadReverseLookupList(string elementName, XmlReader reader)
        {
            List<ReverseLookupMustMatch> sList = new List<ReverseLookupMustMatch>();
            using (XmlReader valuesList = reader.ReadSubtree())
            {
                valuesList.Read();          // Process Elements in this list
                while (valuesList.Read())
                {
                    if (valuesList.NodeType == XmlNodeType.Element)
                    {
                        using (XmlReader rd = valuesList.ReadSubtree())
                        {
                            rd.Read();
                            if (rd.Name == elementName)
                            {
                                ReverseLookupMustMatch sm = new ReverseLookupMustMatch();
                                sm.Value = XmlHelper.ReadAttributeAsString(reader, "Value", string.Empty);
                                sm.MustMatch = XmlHelper.ReadAttributeAsBool(reader, "MustMatch", false);
                                sm.negate = XmlHelper.ReadAttributeAsBool(reader, "Negate", false);
                                sm.weight = XmlHelper.ReadAttributeAsInt(reader, "Weight", 1);
                                sm.Source = (AddressSource)XmlHelper.ReadAttributeAsTag(reader, InfoSourceTags, "Source", (int)AddressSource.DONTCARE);
                                if (!string.IsNullOrEmpty(sm.Value))
                                {
                                    sList.Add(sm);
                                }
                            }
                        }
                    }
                }
            }
            return sList;
        }

        /// <summary>
        /// The reader must be on the NetworkEnvironment element, because the attributes are read
        /// before the children. Each child element is then dispatched by name to the reader for its
        /// list. Unknown children are ignored, and lists that do not appear keep the constructor's
        /// empty lists. A list that appears twice keeps the last one read.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            this.Id = XmlHelper.ReadAttributeAsString(reader, "ID", string.Empty);
            this.name = XmlHelper.ReadAttributeAsString(reader, "Name", string.Empty);
            // A missing date becomes DateTime.MinValue.
            this.DateModified = XmlHelper.ReadAttributeAsDate(reader, "DateModified", DateTime.MinValue.ToUniversalTime());
            this.MinMatchingValues = XmlHelper.ReadAttributeAsUInt(reader, NetworkEnvironmentPolicy.XML_ATTR_MINMATCHES, (UInt32)0);
            this.MinWeight = XmlHelper.ReadAttributeAsInt(reader, NetworkEnvironmentPolicy.XML_ATTR_MINWEIGHT, 1);
            this.AdapterType = XmlHelper.ReadAttributeAsString(reader, "AdapterType", "All");
            // The adapter type text is kept as read, and the enum value is looked up from it with
            // ALL as the fallback.
            this.eAdapterType = (adapterType)TagList.Find(NetworkEnvironmentPolicy.AdapterTypeList, this.AdapterType, (int)(adapterType.ALL));
            this.Order = XmlHelper.ReadAttributeAsInt(reader, "Order", int.MaxValue);
			this.RSSIMinimum = XmlHelper.ReadAttributeAsInt(reader, NetworkEnvironmentPolicy.XML_RSSI_MINIMUM, int.MaxValue);
			this.RSSIDelta = XmlHelper.ReadAttributeAsInt(reader, NetworkEnvironmentPolicy.XML_RSSI_DELTA, int.MaxValue);
			this.dnsIsASource = XmlHelper.ReadAttributeAsBool(reader, NetworkEnvironmentPolicy.XML_DNS_IS_A_SOURCE, false);
			this.AdditionalWeight = XmlHelper.ReadAttributeAsInt(reader, NetworkEnvironmentPolicy.XML_ADDITIONAL_WEIGHT, 0);
			
			using ( XmlReader outerReader = reader.ReadSubtree())
            {
                // Moves onto the policy element itself, so the loop visits only its descendants.
                outerReader.Read();
                while (outerReader.Read())  // Process NetworkEnvironment element
                {
                    if (outerReader.NodeType == XmlNodeType.Element)
                    {
                        // Read the NetworkEnvironment tree here.
                        using (XmlReader rd = outerReader.ReadSubtree())
                        {
                            rd.Read();  // boundary element.
                            switch (rd.Name)
                            {
								// The NameDesc name is used only when the Name attribute was empty
								// or absent; otherwise it is read and discarded.
								case "NameDesc":
	                                string fileName = XmlHelper.ReadNameDesc(outerReader);
	                                // if we don't have a name, use it.
	                                // otherwise, discard
	                                if (string.IsNullOrEmpty(name))
	                                {
		                                this.name = fileName;
	                                }
		                            break;
								case NetworkEnvironmentPolicy.XML_GATEWAY_LIST:
									this.gateway = NetworkEnvAddressMatch.ReadXml(rd);
									break;
								
								case NetworkEnvironmentPolicy.XML_DNS_LIST:
									this.dns = NetworkEnvAddressMatch.ReadXml(rd);
									break;
								
								case NetworkEnvironmentPolicy.XML_DNS_SUFFIX_LIST:
									this.dnsSuffix = this.ReadValueList(NetworkEnvironmentPolicy.XML_DNS_SUFFIX, rd);
									break;
								
								case NetworkEnvironmentPolicy.XML_DHCP_LIST:
									this.dhcp = NetworkEnvAddressMatch.ReadXml(rd);
									break;
								
								case NetworkEnvironmentPolicy.XML_WINS_LIST:
									this.wins = NetworkEnvAddressMatch.ReadXml(rd);
									break;
								
								case NetworkEnvironmentPolicy.XML_ACCESSPOINT_LIST:
									this.accessPoints = AccessPointMatch.ReadXml(rd, "AccessPoint");
									break;
								
								case NetworkEnvironmentPolicy.XML_DIALUP_LIST:
									this.dialupPhoneEntry = this.ReadValueList(NetworkEnvironmentPolicy.XML_DIALUP, rd);
									break;
								
								case NetworkEnvironmentPolicy.XML_ADAPTER_NAME_LIST:
									this.adapterNames = this.ReadValueList(NetworkEnvironmentPolicy.XML_ADAPTER_NAME, rd);
									break;
								
								case NetworkEnvironmentPolicy.XML_CLIENT_IP_ADDRESS:
	                                this.clientIPAddress = this.ReadValueList(XML_ADDRESS, rd);
									break;

								case NetworkEnvironmentPolicy.XML_DNS_REVERSE_LOOKUP:
									this.reverseLookup = ReadReverseLookupList(XML_DNS_SUFFIX, rd);
									break;
								case NetworkEnvironmentPolicy.XML_DNS_RESOLUTION_ELEMENTS:
									this.domainResolutions = XmlHelper.DeserializeFromXml<List<DomainResolution>>(rd);
									break;
									
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds the NetworkEnvironment element in the given XML text and reads this policy from
        /// it.
        /// </summary>
        public void ReadXml(string xml)
        {
 			bool isParent;
            using (XmlReader reader = XmlHelper.FindElement(xml, "NetworkEnvironment", out isParent))
            {
                this.ReadXml(reader);
            }
        }
        
        // Add the given network environment policies to this xmlNode
        public static void AddXmlList(List<NetworkEnvironmentPolicy> nList, XmlNode parent)
        {
            XmlNode ndfnList = XmlHelper.AddElement(NetworkEnvironmentPolicy.XML_NETWORK_ENVIRONMENT_LIST, null, (XmlNode)parent, null);
            foreach (var ndfn in nList)
            {
                ndfn.AddXml(ndfnList);
            }
        }
       
        
        /// <summary>
        /// Reads every NetworkEnvironment element inside the element the reader is on and appends
        /// each to list, creating a list when none is passed. A policy without an Order attribute
        /// gets baseOrder, which is then incremented, so numbering continues across calls. Example:
        /// baseOrder 5 and three policies where only the middle has Order="2" gives orders 5, 2, 6,
        /// and baseOrder ends at 7.
        /// </summary>
        public static List<NetworkEnvironmentPolicy> ReadListFromXml(XmlReader reader, 
                                                                     ref int baseOrder,
                                                                     List<NetworkEnvironmentPolicy> list = null )
        {
            list = list ?? new List<NetworkEnvironmentPolicy>();
            
            using( XmlReader listReader = reader.ReadSubtree() )
            {
                // reader will be the element containing the list.
                while ( listReader.Read() )
                {
                    if ( listReader.NodeType == XmlNodeType.Element &&
                        listReader.Name == "NetworkEnvironment" )
                    {
                        using (XmlReader rdr = reader.ReadSubtree())
                        {
							rdr.Read();
                            NetworkEnvironmentPolicy nep = new NetworkEnvironmentPolicy();
                            nep.ReadXml(rdr);
                            if ( nep.Order == int.MaxValue)
                            {
                                nep.Order = baseOrder++;
                            }
                            list.Add(nep);
                        }
                    }
                }
            }
            
            return list;
        }

        /// <summary>
        /// Locates the NetworkEnvironmentList element in the text and reads its policies into list;
        /// when FindElement reports no such parent, list comes back unchanged.
        /// </summary>
        public static List<NetworkEnvironmentPolicy> ReadListFromXml(string xml, 
                                                                     ref int baseOrder,
                                                                     List<NetworkEnvironmentPolicy> list = null )
        {
            list = list ?? new List<NetworkEnvironmentPolicy>();
            bool isParent;
            
            using( XmlReader reader = XmlHelper.FindElement(xml, NetworkEnvironmentPolicy.XML_NETWORK_ENVIRONMENT_LIST, out isParent ) )
            {
                if ( isParent )
                {
                    // reader will be the element containing the list.
                    NetworkEnvironmentPolicy.ReadListFromXml(reader, ref baseOrder, list);
                }
            }
            
            return list;
        }

        /// <summary>
        /// Merges the policies from every event into one list, with baseOrder shared across events
        /// so that assigned orders keep rising; events are read in list order.
        /// </summary>
        public static List<NetworkEnvironmentPolicy> Load( List<PolicyEvent> pList, ref int baseOrder )
		{
			List<NetworkEnvironmentPolicy> list = new List<NetworkEnvironmentPolicy>();
			foreach (var p in pList)
			{
				NetworkEnvironmentPolicy.ReadListFromXml(p.xml, ref baseOrder, list);
			}
			return list;
		}

		/// <summary>
		/// Linear search comparing ids with Helper.IdEqual; returns the first match, or null when
		/// no policy matches.
		/// </summary>
		public static NetworkEnvironmentPolicy Find(List<NetworkEnvironmentPolicy> nepList, string id)
		{
			foreach (var nep in nepList)
			{
				if (Helper.IdEqual(nep.Id, id))
				{
					return nep;
				}
			}
			return null;
		}
	}
}
