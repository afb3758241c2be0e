/*
 * Holds one IP address together with where it came from and an optional MAC, and moves it to and
 * from an Address XML element. AddXml writes the Source, Value and MAC attributes. ReadXmlData
 * reads them back from a reader positioned on that element, falling back to IPAddress.None,
 * AddressSource.Unknown and PhysicalAddress.None.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Xml;

namespace DALTALIX
{
  /// <summary>
  /// Address with source of the address
  /// </summary>
  public class AddressAndSource
  {
    public AddressAndSource()
    {
    }
    public AddressAndSource( IPAddress address, AddressSource source )
    {
      Address = address;
      Source = source;
    }

    public IPAddress Address { get; set; } = IPAddress.None;
    public AddressSource Source { get; set; } = AddressSource.Unknown;
    public PhysicalAddress MAC { get; set; } = PhysicalAddress.None;
    public const string XML_ADDRESS = "Address";

    public override string ToString()
    {
      return string.Format( "{0} ({1}) {2}", Address, Source, MAC);
    }

    public XmlNode AddXml( XmlNode parent )
    {
      XmlNode AddressElement = XmlHelper.AddElement( XML_ADDRESS, string.Empty, parent, null );

      XmlHelper.AddAttribute<AddressSource>( "Source", Source, AddressElement );
      XmlHelper.AddAttribute<IPAddress>( "Value", Address, AddressElement );
      XmlHelper.AddAttribute<PhysicalAddress>( "MAC", MAC, AddressElement );

      return AddressElement;
    }

    public void ReadXmlData( XmlReader reader )
    {
      Address = XmlHelper.ReadAttribute<IPAddress>( reader, "Value", IPAddress.None, Helper.ConvertIPAddress );
      Source = XmlHelper.ReadAttribute<AddressSource>( reader, "Source", AddressSource.Unknown );
      MAC = XmlHelper.ReadAttribute<PhysicalAddress>( reader, "MAC", PhysicalAddress.None, Helper.ConvertMacAddress );
      // A MAC that is absent or reads as None is retried under the MacAddr attribute name, so
      // either name loads. AddXml only ever writes MAC.
      if ( MAC == PhysicalAddress.None )
      {
        MAC = XmlHelper.ReadAttribute<PhysicalAddress>( reader, "MacAddr", PhysicalAddress.None, Helper.ConvertMacAddress );
      }    
    }
  }
}
