/*
 * Describes one policy address rule: an address string that IPV6Range.GetRange turns into a range,
 * or a MAC, with negate, mustMatch, weight and source flags and optional primary and secondary
 * sub-rule lists. The range is computed lazily in IpRange and cached until addr is assigned again.
 * AddXml writes a rule and its sub-lists, and the static ReadXml builds rules from the children of
 * a list element. Match compares two rules field by field. ExpandDNSNames replaces each rule with
 * one copy per address string the DNS helper yields.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Xml;

using DALTALIX.Log;

namespace DALTALIX
{
  /// <summary>
  /// Match a specificed IPAddress or MacAddress or both
  /// </summary>
  public class NetworkEnvAddressMatch
  {
    /// <summary>
    /// Weight starts at 1, the same default ReadXml uses for a missing Weight attribute. The
    /// sub-rule lists start empty, never null, which AddXml relies on when it reads Count.
    /// </summary>
    public NetworkEnvAddressMatch()
    {
      dnsIsSource = false;
      negate = false;
      adapterId = string.Empty;
      addr = string.Empty;
      mac = PhysicalAddress.None;
      mustMatch = false;
      Source = AddressSource.Unknown;
      originalAddress = string.Empty;
      weight = 1;
      PrimaryMatchingValue = new List<NetworkEnvAddressMatch>();
      SecondaryMatchingValue = new List<NetworkEnvAddressMatch>();
      m_bRangeCalculated = false;
      m_rangeCache = null;
    }

    /// <summary>
    /// The sub-rule lists are new lists that hold the same rule objects, so editing a shared
    /// sub-rule shows through both rules. The range cache is cleared and rebuilt from addr on first
    /// use.
    /// </summary>
    public NetworkEnvAddressMatch( NetworkEnvAddressMatch source )
    {
      dnsIsSource = source.dnsIsSource;
      negate = source.negate;
      adapterId = source.adapterId;
      addr = source.addr;
      mac = source.mac;
      mustMatch = source.mustMatch;
      Source = source.Source;
      originalAddress = source.originalAddress;
      weight = source.weight;
      PrimaryMatchingValue = new List<NetworkEnvAddressMatch>( source.PrimaryMatchingValue );
      SecondaryMatchingValue = new List<NetworkEnvAddressMatch>( source.SecondaryMatchingValue );
      m_bRangeCalculated = false;
      m_rangeCache = null;
    }

    public bool dnsIsSource { get; set; } //a DNS name is used resolve to produce this address
    public bool negate { get; set; } //negate means it does not match this address when this value is set. The primary use is blacklist this address so that public network is not matched using this address

    public string adapterId { get; set; } //GUID, or AdapterID of the adapter

    public int weight { get; set; }
    /// <summary>
    /// Kept apart from the cache so that a null range from GetRange is cached as well and not
    /// recomputed on every read.
    /// </summary>
    private bool m_bRangeCalculated;
    private DALTALIX.Set.IPV6Range m_rangeCache;

    private string m_addressValue = string.Empty;
    public string addr
    {
      get { return m_addressValue; }
      // Any assignment, even of identical text, clears the cache, so IpRange is rebuilt from the
      // new address on its next read.
      set
      {
        m_bRangeCalculated = false;
        m_rangeCache = null;
        m_addressValue = value;
      }
    } //ipv4 or ipv6 address. A range with subnet or rnage or regular exp

    public PhysicalAddress mac { get; set; } //Mac address. Only mac address OR IP address is alowed, if address is used, the address here is ignored

    /// <summary>
    /// if true, there must be actual match on this address, or no-match if negate is true. For mulitple NetworkEnvAddressMatch list, each servers as OR relation. Set by admin
    /// </summary>
    public bool mustMatch { get; set; }

    public AddressSource Source { get; set; }
    public string originalAddress { get; set; }

    public Set.IPV6Range IpRange
    {
      get
      {
        if ( !m_bRangeCalculated )
        {
          m_rangeCache = Set.IPV6Range.GetRange( addr );
          m_bRangeCalculated = true;
        }
        return m_rangeCache;
      }
    }

    public List<NetworkEnvAddressMatch> PrimaryMatchingValue { get; set; } //for Weighting subnet this describe the address used for matching
    public List<NetworkEnvAddressMatch> SecondaryMatchingValue { get; set; }

    public XmlNode AddXml( XmlNode parent )
    {
      return AddXml( "NetworkAddress", parent );
    }

    public XmlNode AddXml( string elemName, XmlNode parent )
    {
      XmlNode match = XmlHelper.AddElement( elemName, null, parent, null );
      if ( !string.IsNullOrEmpty( addr ) )
        XmlHelper.AddAttribute<string>( "IP", addr.ToString(), match );
      if ( mac != null && mac != PhysicalAddress.None )
        XmlHelper.AddAttribute<string>( "MAC", mac.ToString(), match );
      if ( dnsIsSource )
        XmlHelper.AddAttributeAsBool( "DNSIsSource", dnsIsSource, match );
      if ( negate == true ) //only store when negate is true to save space. The false should be default
        XmlHelper.AddAttributeAsBool( "Negate", negate, match );
      XmlHelper.AddAttributeAsInt( "Weight", weight, match );
      if ( !string.IsNullOrEmpty( originalAddress ) )
        XmlHelper.AddAttribute<string>( "Original", originalAddress, match );
      XmlHelper.AddAttributeAsBool( "MustMatch", mustMatch, match );
      // Source is left out when Unknown, and ReadXml treats a missing Source as Static, so an
      // Unknown source reads back as Static.
      if ( Source != AddressSource.Unknown )//only when it needs to be specificed. otherwie ignored
        XmlHelper.AddAttributeAsTag( NetworkEnvironmentPolicy.InfoSourceTags, "Source", (int)Source, match );

      // RangeLow and RangeHigh are written only for a range spanning more than one address.
      // ReadXml does not read them and rebuilds the range from IP instead.
      if ( IpRange != null && !IpRange.RangeIsOnlyOne )
      {//begin-end ip or subnet
        XmlHelper.AddAttribute<string>( "RangeLow", IpRange.LowAddress.ToString(), match );
        XmlHelper.AddAttribute<string>( "RangeHigh", IpRange.HighAddress.ToString(), match );
      }

      if ( !string.IsNullOrEmpty( adapterId ) )
        XmlHelper.AddAttribute<string>( "AdapterID", adapterId, match );

      // Sub-rules are written under the default NetworkAddress element name inside MatchList and
      // SecondaryMatchList.
      if ( PrimaryMatchingValue.Count > 0 )
      {
        XmlNode matchList = XmlHelper.AddElement( "MatchList", null, match, null );
        foreach ( NetworkEnvAddressMatch m in PrimaryMatchingValue )
          m.AddXml( matchList );
      }
      if ( SecondaryMatchingValue.Count > 0 )
      {
        XmlNode secondaryList = XmlHelper.AddElement( "SecondaryMatchList", null, match, null );
        foreach ( NetworkEnvAddressMatch s in SecondaryMatchingValue )
          s.AddXml( secondaryList );
      }
      return match;
    }

    /// <summary>
    /// An empty list writes nothing, not even the wrapper element.
    /// </summary>
    public static void AddXmlList( System.Collections.Generic.List<NetworkEnvAddressMatch> nList, string elementName, XmlNode parent )
    {
      if ( nList.Count > 0 )
      {
        XmlNode nodeList = XmlHelper.AddElement( elementName, null, parent, null );
        foreach ( NetworkEnvAddressMatch m in nList )
          m.AddXml( nodeList );
      }
    }

    public static System.Collections.Generic.List<NetworkEnvAddressMatch> ReadXml( XmlReader reader )
    {
      return ReadXml( reader, "NetworkAddress" );
    }

    /// <summary>
    /// The reader must be on the list element, and the first Read lands on it. Each child element
    /// then gets its own subtree reader. Only children named elemName become rules, in document
    /// order; when none match, an empty list is returned.
    /// </summary>
    public static System.Collections.Generic.List<NetworkEnvAddressMatch> ReadXml( XmlReader reader, string elemName )
    {
      System.Collections.Generic.List<NetworkEnvAddressMatch> list = new System.Collections.Generic.List<NetworkEnvAddressMatch>();
      using ( XmlReader subReader = reader.ReadSubtree() )
      {
        subReader.Read();
        while ( subReader.Read() )
        {
          if ( subReader.NodeType == XmlNodeType.Element )
          {
            using ( XmlReader matchReader = subReader.ReadSubtree() )
            {
              matchReader.Read();
              if ( matchReader.Name == elemName )
              {
                string ipString = XmlHelper.ReadAttributeAsString( reader, "IP", string.Empty );
                string macString = XmlHelper.ReadAttributeAsString( reader, "MAC", string.Empty );
                NetworkEnvAddressMatch match = new NetworkEnvAddressMatch();
                match.dnsIsSource = XmlHelper.ReadAttributeAsBool( reader, "DNSIsSource", false );
                match.negate = XmlHelper.ReadAttributeAsBool( reader, "Negate", false );
                match.mustMatch = XmlHelper.ReadAttributeAsBool( reader, "MustMatch", false );
                match.weight = XmlHelper.ReadAttributeAsInt( reader, "Weight", 1 );
                match.Source = (AddressSource)XmlHelper.ReadAttributeAsTag( reader, NetworkEnvironmentPolicy.InfoSourceTags, "Source", (int)AddressSource.Static );
                match.originalAddress = XmlHelper.ReadAttributeAsString( reader, "Original", string.Empty );
                match.adapterId = XmlHelper.ReadAttributeAsString( reader, "AdapterID", string.Empty );
                if ( string.IsNullOrEmpty( ipString ) )
                {
                  match.addr = ipString;
                  Service.Log.Write( LogSeverity.Warn, LogCat.Parse, "Invalid wins IP Address found in policy: {0}", ipString );
                }
                else
                {
                  match.addr = ipString;
                }

                // An absent or empty MAC attribute leaves PhysicalAddress.None, which AddXml then
                // omits.
                if ( !string.IsNullOrEmpty( macString ) )
                {
                  match.mac = Helper.ConvertMacAddress( macString );
                }
                else
                {
                  match.mac = PhysicalAddress.None;
                }
                while ( matchReader.Read() )
                {
                  if ( matchReader.NodeType == XmlNodeType.Element )
                  {
                    if ( matchReader.Name == "MatchList" )
                      match.PrimaryMatchingValue = ReadXml( matchReader );
                    else if ( matchReader.Name == "SecondaryMatchList" )
                      match.SecondaryMatchingValue = ReadXml( matchReader );
                  }
                }
                list.Add( match );
              }
            }
          }
        }
      }
      return list;
    }


    /// <summary>
    /// Compares negate, addr as an exact case-sensitive string, mac, mustMatch, Source and weight.
    /// It ignores adapterId, dnsIsSource, originalAddress and the sub-rule lists.
    /// </summary>
    public static bool Match( NetworkEnvAddressMatch matchA, NetworkEnvAddressMatch matchB )
    {
      if ( matchA.negate == matchB.negate &&
            matchA.addr == matchB.addr &&
            Equals( matchA.mac, matchB.mac ) &&
            matchA.mustMatch == matchB.mustMatch &&
            matchA.Source == matchB.Source &&
            matchA.weight == matchB.weight ) return true;
      return false;
    }

    /// <summary>
    /// The helper fills a list of address strings for each source rule, and each string becomes a
    /// copy of the rule with that addr. When the helper reports a DNS origin, the copy keeps the
    /// rule's own text in originalAddress. A rule whose expansion is empty contributes nothing.
    /// dnsIsASource is only ever set to true, so the caller must start it at false.
    /// </summary>
    public static void ExpandDNSNames( int tag, System.Collections.Generic.List<NetworkEnvAddressMatch> source, out System.Collections.Generic.List<NetworkEnvAddressMatch> expandList, ref bool dnsIsASource )
    {
      expandList = new System.Collections.Generic.List<NetworkEnvAddressMatch>();
      foreach ( NetworkEnvAddressMatch m in source )
      {
        System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
        bool bDNSIsSource;
        Helper.ExpandDNSNames( tag, m.addr, list, out bDNSIsSource );
        foreach ( string s in list )
        {
          // The copy constructor carries over weight, negate, mustMatch and the sub-rules.
          // Assigning addr then clears the copy's range cache.
          NetworkEnvAddressMatch me = new NetworkEnvAddressMatch( m );
          me.addr = s;
          me.dnsIsSource = bDNSIsSource;
          if ( bDNSIsSource )
            me.originalAddress = m.addr;
          expandList.Add( me );
        }
        if ( bDNSIsSource )
          dnsIsASource = true;
      }
    }
  }//class NetworkEnvAddressMatch
}
