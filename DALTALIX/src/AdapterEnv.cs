/*
 * Captures one network adapter's state, so snapshots can be stored as XML and compared: its enable
 * and link flags, MACs, identity strings, and its unicast, gateway, DNS, DHCP and WINS address
 * lists. Callers fill the lists, then call CheckDHCPReady. That runs CheckDHCPEnabled, which
 * resets gateway and DNS sources to Static and relabels those the registry reports as
 * DHCP-supplied, before DHCPReady is derived. AddXml and ReadXml move the state to and from a
 * NetworkAdapter element. The Equals overloads compare one adapter, or whole adapter arrays paired
 * by AdapterId.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Xml;
using System.Linq;

using DALTALIX.Network;

namespace DALTALIX
{
  /// <summary>
  /// Summarize the adpater environment
  /// </summary>
  public class AdapterEnv
  {

    /// <summary>
    /// Both MACs start as PhysicalAddress.None and every flag as false. The address lists keep
    /// their empty-array initializers, so the loops over them need no null check.
    /// </summary>
    public AdapterEnv( string name )
    {
      AdapterName = name;
      ClientAddressDHCP = false;
      DHCPReady = false;
      enabled = false;
      connected = false;
      CurrentMAC = PhysicalAddress.None;
      PermanentMAC = PhysicalAddress.None;
    }

    public bool enabled { get; set; }
    public bool connected { get; set; }
    public string AdapterName { get; set; }
    public PhysicalAddress CurrentMAC { get; set; } //current mac address, which may be the same as permanent mac address or it may be changed if user set the DHCP client identifier or using a VPN
    public PhysicalAddress PermanentMAC { get; set; } //the actualy, permanent mac address of the hardware

    public bool DHCPReady { get; set; } //device has a DHCP address and is ready
    /// <summary>
    /// Goes through CheckDHCPEnabled, which also rewrites gateway and DNS sources, so call it only
    /// after the unicast, gateway, DNS and DHCP lists, AdapterId and DNSSuffix are filled.
    /// </summary>
    public bool CheckDHCPReady()
    {
      if ( CheckDHCPEnabled() )//has DHCP is being used
      {
        if ( unicastIP.Any( uni => uni.PrefixOrigin == PrefixOrigin.Dhcp && uni.Address.AddressFamily == AddressFamily.InterNetwork ) &&
             ( dhcpIP.Length == 0 || IPBroadcastAddress( dhcpIP[0].Address ) ) )
          DHCPReady = false;
        else
          DHCPReady = true;
      }
      else
      {
        DHCPReady = false;
      }
      return DHCPReady;
    }

    public bool DNSSuffixDHCP { get; set; }
    public bool ClientAddressDHCP { get; set; }

    /// <summary>
    /// Returns whether any unicast address has a DHCP prefix origin and stores that in
    /// ClientAddressDHCP. When DHCP is in use, the adapter's IpConfig registry value names service
    /// subkeys. Their DhcpDefaultGateway and DhcpNameServer values mark matching gateway and DNS
    /// entries as DHCP, and their DhcpDomain sets DNSSuffixDHCP when it equals DNSSuffix.
    /// </summary>
    private bool CheckDHCPEnabled()
    {
      bool bDHCPEnabled = false;
      

      if ( unicastIP != null )
      {
        foreach ( NICUnicastAddress address in unicastIP )
        {
          if ( address.PrefixOrigin == System.Net.NetworkInformation.PrefixOrigin.Dhcp )
          {
            bDHCPEnabled = true;
            break;
          }
        }
      }

      DNSSuffixDHCP = false;

      // Sources are reset before relabelling, so an entry that DHCP no longer reports does not
      // keep an earlier DHCP label.
      foreach ( AddressAndSource address in gatewayIP )
      {
        address.Source = AddressSource.Static;
      }

      foreach ( AddressAndSource address in dnsIP )
      {
        address.Source = AddressSource.Static;
      }

      ClientAddressDHCP = bDHCPEnabled;
      if ( bDHCPEnabled )
      {
        DNSSuffixDHCP = false;
        string prefix = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\";
        //key of the value is the GUID, which is different from the interface id unforunantly
        string mainKey = prefix + @"Tcpip\Parameters\Adapters\" + AdapterId;
        // When the helper returns null or an empty array, every gateway and DNS entry stays
        // Static.
        string[] all = RegHelper.GetRegistryMultiString( mainKey, "IpConfig", null );
        if ( all != null && all.Length > 0 )
        {
          foreach ( string lowerkey in all )
          {
            mainKey = prefix + lowerkey;
            string dhcpDomain = RegHelper.GetRegistryString( mainKey, "DhcpDomain", string.Empty );
            // string.Compare here is case-sensitive, so a suffix differing only in case is not
            // counted. Any one of several subkeys can set the flag, and nothing in the loop clears
            // it.
            if ( string.Compare( dhcpDomain, DNSSuffix ) == 0 )
              DNSSuffixDHCP = true;
            string[] address = RegHelper.GetRegistryMultiString( mainKey, "DhcpDefaultGateway", null );
            if ( address != null )
            {
              foreach ( string s in address )
              {
                if ( !string.IsNullOrEmpty( s ) )
                {
                  //match the subnet for dhcp addresses and adapter addresses
                  foreach ( AddressAndSource aa in gatewayIP )
                  {
                    // Each configured gateway is tested against every DHCP-reported gateway
                    // string, and any hit marks it DHCP.
                    if ( Helper.IsInSubnet( aa.Address, s ) )
                    {
                      aa.Source = AddressSource.DHCP;
                    }
                  }
                }
              }
            }
            //now do the same for the name servers
            string dnsNames = RegHelper.GetRegistryString( mainKey, "DhcpNameServer", string.Empty );
            if ( !string.IsNullOrEmpty( dnsNames ) )
            {
              // DhcpNameServer is a single space-separated string. Two names separated by two
              // spaces split into three pieces with an empty middle one, which the check below
              // skips.
              string[] dns = dnsNames.Split( ' ' );
              foreach ( string s in dns )
              {
                if ( !string.IsNullOrEmpty( s ) )
                {
                  foreach ( AddressAndSource aa in dnsIP )
                  {
                    if ( Helper.IsInSubnet( aa.Address, s ) )
                    {
                      aa.Source = AddressSource.DHCP;
                    }
                  }
                }
              }
            }
          }
        }
      }
      return ClientAddressDHCP;
    }//void CheckDHCPEnabled

    /// <summary>
    /// Gives the first non-null IPv4 mask among the unicast addresses in list order, or null when
    /// there is none.
    /// </summary>
    public IPAddress subnetIP
    {
      get
      {
        if ( unicastIP != null )
        {
          foreach ( NICUnicastAddress ap in unicastIP )
          {
            if ( ap.IPv4Mask != null )
              return ap.IPv4Mask;
          }
        }
        return null;
      }
    }

    public static IPAddress zeroAddr	= new IPAddress(0);
    public static IPAddress allOnesAddr	= new IPAddress(0xFFFFFFFF);
    public static bool IPBroadcastAddress( IPAddress ip )
    {
      if ( Equals( ip, zeroAddr ) || Equals( ip, allOnesAddr ) )
        return true;
      return false;
    }
    public string NicType { get; set; } = NetworkInterfaceType.Unknown.ToString();

    /// <summary>
    /// Writes the scalar attributes, then the ClientIP, Gateway, DNS, DHCP and Wins children, each
    /// only when its list is non-empty. ReadXml looks for these exact names. ClientAddressDHCP,
    /// DHCPReady, DNSSuffixDHCP, eAdapterTypeOriginal and the phone and alias lists are not
    /// written.
    /// </summary>
    public System.Xml.XmlNode AddXml( System.Xml.XmlNode parent, string elemName )
    {
      XmlNode adapter = XmlHelper.AddElement( elemName, null, parent, null );
      XmlHelper.AddAttributeAsBool( "Enable", enabled, adapter );
      XmlHelper.AddAttributeAsBool( "Connected", connected, adapter );
      XmlHelper.AddAttribute<string>( "Name", AdapterName, adapter );
      XmlHelper.AddAttribute<string>( "NicType", NicType, adapter );
      // The type is stored by name through AdapterTypeList, with the enum's integer value as the
      // tag.
      XmlHelper.AddAttributeAsTag( AdapterTypeList, "AdapterType", (int)eAdapterType, adapter );
      XmlHelper.AddAttribute<string>( "PermanentMAC", Helper.PhysicalAddressToString( PermanentMAC ), adapter );
      XmlHelper.AddAttribute<string>( "CurrentMac", Helper.PhysicalAddressToString( CurrentMAC ), adapter );
      XmlHelper.AddAttribute<string>( "AdapterID", AdapterId, adapter );
      XmlHelper.AddAttribute<string>( "Description", AdapterDesc, adapter );
      XmlHelper.AddAttribute<string>( "DNSSuffix", DNSSuffix, adapter );

      if ( unicastIP != null && unicastIP.Count > 0 )
      {//unicast entries
        XmlNode clientIP = XmlHelper.AddElement( "ClientIP", string.Empty, adapter, null );
        foreach ( NICUnicastAddress ip in unicastIP )
        {
          ip.AddXml( clientIP, "Address" );
        }
      }
      if ( gatewayIP != null && gatewayIP.Length > 0 )
      {
        XmlNode gateway = XmlHelper.AddElement( "Gateway", string.Empty, adapter, null );
        for ( int i = 0; i < gatewayIP.Length; i++ )
        {
          gatewayIP[i].AddXml( gateway );
        }
      }

      if ( dnsIP != null && dnsIP.Length > 0 )
      {
        XmlNode dns = XmlHelper.AddElement( "DNS", string.Empty, adapter, null );
        foreach ( AddressAndSource ip in dnsIP )
        {
          ip.AddXml( dns );
        }
      }

      if ( dhcpIP != null && dhcpIP.Length > 0 )
      {
        XmlNode dhcp = XmlHelper.AddElement( "DHCP", string.Empty, adapter, null );
        for ( int i = 0; i < dhcpIP.Length; i++ )
        {
          dhcpIP[i].AddXml( dhcp );
        }
      }

      if ( winsIP != null && winsIP.Length > 0 )
      {
        XmlNode wins = XmlHelper.AddElement( "Wins", string.Empty, adapter, null );
        for ( int i = 0; i < winsIP.Length; i++ )
        {
          winsIP[i].AddXml( wins );
        }
      }
      return adapter;
    }

    /// <summary>
    /// The reader must sit on a list element such as Gateway, and the first Read lands on that
    /// element itself. Each child element then gets its own subtree reader, so ReadXmlData sees
    /// only that child. Children not named Address are skipped, and a list without any returns an
    /// empty array rather than null.
    /// </summary>
    private AddressAndSource[] ReadAddressAndSourceList( XmlReader reader )
    {
      System.Collections.Generic.List<AddressAndSource> list = new List<AddressAndSource>();
      using ( XmlReader subReader = reader.ReadSubtree() )
      {
        subReader.Read();
        while ( subReader.Read() )
        {
          if ( subReader.NodeType == XmlNodeType.Element )
          {
            using ( XmlReader ipaddressReader = subReader.ReadSubtree() )
            {
              ipaddressReader.Read();
              if ( ipaddressReader.Name == "Address" )
              {
                AddressAndSource address = new AddressAndSource();
                address.ReadXmlData( ipaddressReader );
                list.Add( address );
              }
            }
          }
        }
      }
      return list.ToArray();
    }

    /// <summary>
    /// Returns the entries built from elements named Address, as a list that is never null.
    /// </summary>
    private System.Collections.Generic.List<NICUnicastAddress> ReadUnicastAddressList( XmlReader reader )
    {
      System.Collections.Generic.List<NICUnicastAddress> list = new List<NICUnicastAddress>();
      using ( XmlReader subReader = reader.ReadSubtree() )
      {
        subReader.Read();
        while ( subReader.Read() )
        {
          if ( subReader.NodeType == XmlNodeType.Element )
          {
            using ( XmlReader ipaddressReader = subReader.ReadSubtree() )
            {
              ipaddressReader.Read();
              if ( ipaddressReader.Name == "Address" )
              {
                NICUnicastAddress address = new NICUnicastAddress();
                address.ReadXmlData( ipaddressReader );
                list.Add( address );
              }
            }
          }
        }
      }
      return list;

    }


    /// <summary>
    /// Tags 0 to 6 give the XML and display names of adapter types. Values are looked up here by
    /// integer, so changing a number or a name changes the stored form.
    /// </summary>
    public static TagList[] AdapterTypeList = new TagList[] 
    { new TagList(0, "all" ),
      new TagList(1, "wireless"),
      new TagList( 2, "wired" ),
      new TagList( 3, "modem" ),
      new TagList( 4, "none" ),
      new TagList( 5, "unknown" ),
      new TagList( 6, "virtual" )
    };
    /// <summary>
    /// Defaults to none, while ReadXml uses unknown when the AdapterType attribute is missing.
    /// </summary>
    public adapterType eAdapterType { get; set; } = adapterType.none;
    public adapterType eAdapterTypeOriginal { get; set; } = adapterType.none;
    public string AdapterId { get; set; } = "";
    public string AdapterDesc { get; set; } = "";
    public string DNSSuffix { get; set; } = "";
    public AddressAndSource[] gatewayIP { get; set; } = new AddressAndSource[0]; //array of gateway ip addresses
    public AddressAndSource[] dnsIP { get; set; } = new AddressAndSource[0]; //array of DNS ip addresses
    public AddressAndSource[] dhcpIP { get; set; } = new AddressAndSource[0]; //array of DHCP ip addresses
    public AddressAndSource[] winsIP { get; set; } = new AddressAndSource[0]; //array of WINS ip addresses
    /// <summary>
    /// This is a field, not a property. ReadXml replaces the whole list when a ClientIP element is
    /// present.
    /// </summary>
    public System.Collections.Generic.List<NICUnicastAddress> unicastIP = new List<NICUnicastAddress>(); //all possible unicast addresses of the adapter for multihomed adapter(s)
    public string[] dialupPhoneEntryList { get; set; } = new string[0]; //arrays of phone numbers associate with the connection
    public string[] adapterNameList { get; set; } = new string[0]; //a list of alias names of this adapter

    /// <summary>
    /// Both null count as equal; one null or unequal lengths count as unequal. Otherwise each entry
    /// of the first list must match at least one entry of the second by address. Every such match
    /// must also agree on MAC, and on Source when compareSource is set. Matching is by membership,
    /// not one-to-one: {A, A} and {A, B} compare equal because both A entries find A.
    /// </summary>
    public static bool CompareAddressList( AddressAndSource[] address1, AddressAndSource[] address2, bool compareSource )
    {
      if ( address1 == null && address2 == null )
        return true;
      if ( address1 == null || address2 == null || address1.Length != address2.Length )
        return false; //problem here

      //compare one by one
      for ( int i = 0; i < address1.Length; i++ )
      {
        bool bFound = false;
        for ( int j = 0; j < address2.Length; j++ )
        {
          if ( Equals( address1[i].Address, address2[j].Address ) )
          {
            bFound = true;
            //matching addresses
            if ( compareSource && address1[i].Source != address2[j].Source )
              return false;
            if ( !Equals( address1[i].MAC, address2[j].MAC ) )
              return false;
          }
        }//for (int j = 0; j < address2.Length; j++)
        if ( !bFound )
          return false; //fail to find matching
      }//for (int i = 0; i < address1.Length; i++)
      return true;
    }

    public bool Equals( AdapterEnv env2, bool bCompareSource )
    {
      bool bEqual = false;
      // Returns false at the first differing field. The description is compared ignoring case, and
      // AdapterId, NicType and DNSSuffix are not compared.
      if ( this.eAdapterType != env2.eAdapterType )
        return bEqual;
      //ignore the adapter name here
      if ( enabled != env2.enabled )
        return bEqual;
      if ( connected != env2.connected )
        return bEqual;
      if ( !Equals( PermanentMAC, env2.PermanentMAC ) )
        return bEqual;
      if ( !Equals( CurrentMAC, env2.CurrentMAC ) )
        return bEqual;
      if ( string.Compare( AdapterDesc, env2.AdapterDesc, true ) != 0 )
        return bEqual;

      if ( !CompareAddressList( gatewayIP, env2.gatewayIP, bCompareSource ) )
        return bEqual;
      // The DNS list always compares sources whatever bCompareSource says; the gateway, DHCP and
      // WINS lists follow the flag.
      if ( !CompareAddressList( dnsIP, env2.dnsIP, true ) )
        return bEqual;
      if ( ClientAddressDHCP != env2.ClientAddressDHCP )
        return bEqual;
      if ( DHCPReady != env2.DHCPReady )
        return bEqual;
      if ( !CompareAddressList( dhcpIP, env2.dhcpIP, bCompareSource ) )
        return bEqual;
      if ( !CompareAddressList( winsIP, env2.winsIP, bCompareSource ) )
        return bEqual;
      // Requires the same count, and every address here must appear in the other list. Prefix
      // origin and mask are not compared.
      if ( unicastIP != null && env2.unicastIP != null )
      {
        if ( unicastIP.Count != env2.unicastIP.Count )
          return bEqual;
        foreach ( NICUnicastAddress a1 in unicastIP )
        {
          if ( !env2.unicastIP.Any( a2 => Equals( a1.Address, a2.Address ) ) )
            return bEqual;
        }
      }
      else if ( unicastIP != null || env2.unicastIP != null )
      {//one is null and the other is not null
        return bEqual;
      }
      //they are the same
      return true;
    }

    public override string ToString()
    {
      // Writes one line per scalar field and one indexed line per list entry, with i restarting at
      // 0 for each list; for example, two gateways print as Gateway[0] and Gateway[1].
      StringBuilder sb = new StringBuilder();
      sb.AppendFormat( "AdapterName: {0}" + Environment.NewLine, AdapterName );
      sb.AppendFormat( "Nic Type: {0}" + Environment.NewLine, NicType );
      sb.AppendFormat( "AdapterType: {0}" + Environment.NewLine, TagList.FindWithDefault( AdapterTypeList, (int)eAdapterType ) );
      sb.AppendFormat( "CurrentMac: {0}" + Environment.NewLine, Helper.PhysicalAddressToString( CurrentMAC ) );
      sb.AppendFormat( "PermanentMac: {0}" + Environment.NewLine, Helper.PhysicalAddressToString( PermanentMAC ) );
      sb.AppendFormat( "AdapterId: {0}" + Environment.NewLine, AdapterId );
      sb.AppendFormat( "AdapterDesc: {0}" + Environment.NewLine, AdapterDesc );
      sb.AppendFormat( "DNSSuffix: {0}" + Environment.NewLine, DNSSuffix );
      int i = 0;
      foreach ( AddressAndSource address in gatewayIP )
      {
        sb.AppendFormat( "Gateway[{0}]: {1}: {2}, Source: {3}, MAC: '{4}'" + Environment.NewLine, i++, address.Address.AddressFamily, address.Address.ToString(), address.Source.ToString(), Helper.PhysicalAddressToString( address.MAC ) );
      }
      i = 0;
      foreach ( AddressAndSource address in dnsIP )
      {
        sb.AppendFormat( "DNS[{0}]: {1}: {2}, Source: {3}" + Environment.NewLine, i++, address.Address.AddressFamily, address.Address.ToString(), address.Source.ToString() );
      }
      sb.AppendFormat( "ClientAddressDHCP: {0}" + Environment.NewLine, ClientAddressDHCP );
      sb.AppendFormat( "DHCPReady: {0}" + Environment.NewLine, DHCPReady );
      i = 0;
      foreach ( AddressAndSource address in dhcpIP )
      {
        sb.AppendFormat( "DHCP[{0}]: {1}: {2}, MAC: '{3}'" + Environment.NewLine, i++, address.Address.AddressFamily, address.Address.ToString(), Helper.PhysicalAddressToString( address.MAC ) );
      }
      i = 0;
      foreach ( AddressAndSource address in winsIP )
      {
        sb.AppendFormat( "Wins[{0}]: {1}: {2}, MAC: '{3}'" + Environment.NewLine, i++, address.Address.AddressFamily, address.Address.ToString(), Helper.PhysicalAddressToString( address.MAC ) );
      }
      i = 0;
      foreach ( NICUnicastAddress uni in unicastIP )
      {
        sb.AppendFormat( "Unicast[{0}]: {1}: {2}, Origin: {3}, subnet: '{4}'" + Environment.NewLine, i++, uni.Address.AddressFamily, uni.Address.ToString(), uni.PrefixOrigin, uni.IPv4Mask );
      }
      return sb.ToString();
    }

    public System.Xml.XmlNode AddXml( System.Xml.XmlNode parent )
    {
      return AddXml( parent, "NetworkAdapter" );
    }

    /// <summary>
    /// The reader must be positioned on the adapter element, because the attributes are read before
    /// its subtree is walked. A list whose element is absent keeps its current value, and unknown
    /// children are ignored.
    /// </summary>
    public void ReadXml( XmlReader reader )
    {
      enabled = XmlHelper.ReadAttributeAsBool( reader, "Enable", false );
      connected = XmlHelper.ReadAttributeAsBool( reader, "Connected", false );
      AdapterName = XmlHelper.ReadAttributeAsString( reader, "Name", string.Empty );
      NicType = XmlHelper.ReadAttributeAsString( reader, "NicType", string.Empty );
      eAdapterType = (adapterType)XmlHelper.ReadAttributeAsTag( reader, AdapterTypeList, "AdapterType", (int)adapterType.unknown );
      // MACs are parsed from the same string form that AddXml writes with
      // Helper.PhysicalAddressToString.
      string configMac = XmlHelper.ReadAttributeAsString( reader, "CurrentMac", string.Empty );
      CurrentMAC = Helper.ConvertMacAddress( configMac );
      configMac = XmlHelper.ReadAttributeAsString( reader, "PermanentMAC", string.Empty );
      PermanentMAC = Helper.ConvertMacAddress( configMac );
      AdapterId = XmlHelper.ReadAttributeAsString( reader, "AdapterID", string.Empty );
      AdapterDesc = XmlHelper.ReadAttributeAsString( reader, "Description", string.Empty );
      DNSSuffix = XmlHelper.ReadAttributeAsString( reader, "DNSSuffix", string.Empty );

      using ( XmlReader subReader = reader.ReadSubtree() )
      {
        subReader.Read();
        while ( subReader.Read() )
        {
          if ( subReader.NodeType == XmlNodeType.Element )
          {
            if ( subReader.Name.Equals( "ClientIP" ) )
            {//reading unicast addresses
              unicastIP = ReadUnicastAddressList( subReader );
            }
            else if ( subReader.Name.Equals( "Gateway" ) )
            {
              gatewayIP = ReadAddressAndSourceList( subReader );
            }
            else if ( subReader.Name.Equals( "DNS" ) )
            {
              dnsIP = ReadAddressAndSourceList( subReader );
            }
            else if ( subReader.Name.Equals( "DHCP" ) )
            {
              dhcpIP = ReadAddressAndSourceList( subReader );
            }
            else if ( subReader.Name.Equals( "Wins" ) )
            {
              winsIP = ReadAddressAndSourceList( subReader );
            }
          }
        }
      }
    }

    /// <summary>
    /// Both arrays must be non-null, since foreach over a null array throws; null entries are
    /// skipped. The counts of non-null adapters must match. Each adapter in list1 is then compared
    /// with the first adapter in list2 whose AdapterId Helper.IdEqual accepts, and a missing or
    /// differing partner gives false. For example, {X, null} and {X} compare equal.
    /// </summary>
    public static bool Equals( AdapterEnv[] list1, AdapterEnv[] list2, bool bCompareSource )
    {
      int count1 = 0;
      int count2 = 0;

      foreach ( AdapterEnv e in list1 )
      {
        if ( e != null )
          count1++;
      }
      foreach ( AdapterEnv e in list2 )
      {
        if ( e != null )
          count2++;
      }
      if ( count1 != count2 )
        return false; //not equal

      foreach ( AdapterEnv e1 in list1 )
      {
        if ( e1 != null )
        {
          bool bFound = false;
          foreach ( AdapterEnv e2 in list2 )
          {
            if ( e2 != null && Helper.IdEqual( e1.AdapterId, e2.AdapterId ) )
            {
              bFound = e1.Equals( e2, bCompareSource );
              break;
            }
          }
          if ( !bFound )
            return false;
        }
      }
      return true;
    }
  }//public class AdapterEnv
}
