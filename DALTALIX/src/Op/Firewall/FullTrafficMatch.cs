/*
 * Describes one traffic pattern by adapter, MAC addresses, EtherType, IP addresses, protocol,
 * ports and direction, and writes or reads it as a Match element. Each field has a sentinel
 * meaning "not constrained": adapterType.all, an empty string, PhysicalAddress.None, -1 or
 * TriStateBool.inherit. ToXml leaves out every attribute still at its sentinel. ReadXml restores
 * those sentinels for absent attributes, so writing and then reading into a new object keeps unset
 * fields unset.
 */
using System.Xml;
using System.Net.NetworkInformation;

using DALTALIX.Op;

namespace DALTALIX.Op.Firewall
{
   /// <summary>
   ///    A full match set used to define traffic match elements. This definition
   /// can be xml-serialized/de-serialized as match element.
   /// </summary>
   public class FullTrafficMatch
   {
      public FullTrafficMatch()
      {
         AdapterType    = adapterType.all;
         AdapterId      = string.Empty;

         DestMACAddress = PhysicalAddress.None;
         SrcMACAddress  = PhysicalAddress.None;

         // -1 marks EtherType, IPProtocol and both ports as not set. It lies outside their valid
         // ranges, so a real value such as 0 is still written.
         Ethertype      = -1;

         SourceIPAddress= string.Empty;
         DestIPAddress  = string.Empty;
         IPProtocol     = -1;
         SrcPort        = -1;
         DestPort       = -1;
         tsReceive      = TriStateBool.inherit;
         // within starts at 3600 (1 * 60 * 60). Unlike the other fields it has no not-set value.
         within         = 1 * 60 * 60;
      }

      public const string ELEMENT_NAME = "Match";

      public adapterType AdapterType { get; set; }
      public string AdapterId { get; set; }

      public PhysicalAddress SrcMACAddress;
      public PhysicalAddress DestMACAddress;
      public int Ethertype;
      public string SourceIPAddress;
      public string DestIPAddress;
      public int IPProtocol;
      public int SrcPort;
      public int DestPort;
      public TriStateBool tsReceive;

      public int within;

      public XmlNode ToXml(XmlNode parent)
      {
         XmlNode node = XmlHelper.AddElement(ELEMENT_NAME, string.Empty, parent, null);
         // adapterType.all is implied by a missing attribute, so only other types are written, as
         // tags from AdapterEnv.AdapterTypeList.
         if (AdapterType != adapterType.all) {
            XmlHelper.AddAttributeAsTag(AdapterEnv.AdapterTypeList, "AdapterType", (int)AdapterType, node
            );
         }
         if (!string.IsNullOrEmpty(AdapterId)) {
            XmlHelper.AddAttribute<string>("AdapterID", AdapterId, node);
         }
         if (SrcMACAddress != PhysicalAddress.None) {
            XmlHelper.AddAttribute<string>("SourceMAC", Helper.PhysicalAddressToString(SrcMACAddress), node);
         }
         if (DestMACAddress != PhysicalAddress.None) {
            XmlHelper.AddAttribute<string>("DestMAC", Helper.PhysicalAddressToString(DestMACAddress), node);
         }
         if (Ethertype != -1) {
            XmlHelper.AddAttributeAsInt("EtherType", Ethertype, node);
         }
         if (!string.IsNullOrEmpty(SourceIPAddress)) {
            XmlHelper.AddAttribute<string>("SourceIPAddress", SourceIPAddress, node);
         }
         if (!string.IsNullOrEmpty(DestIPAddress)) {
            XmlHelper.AddAttribute<string>("DestIPAddress", DestIPAddress, node);
         }
         if (IPProtocol != -1) {
            XmlHelper.AddAttributeAsInt("IPProtocol", IPProtocol, node);
         }
         if (SrcPort != -1) {
            XmlHelper.AddAttributeAsInt("SrcPort", SrcPort, node);
         }
         if (DestPort != -1) {
            XmlHelper.AddAttributeAsInt("DestPort", DestPort, node);
         }
         // Receive is written only when it holds a definite value rather than inherit.
         if (tsReceive != TriStateBool.inherit) {
            XmlHelper.AddAttributeAsTSBool("Receive", tsReceive, node);
         }
         // Within is always written, even when it still holds the constructor's 3600.
         XmlHelper.AddAttributeAsInt("Within", within, node);
         return node;
      }

      public void ReadXml(XmlReader reader)
      {
         // Absent attributes map back to the constructor's sentinels. The MAC fields are assigned
         // only when their attributes are present, so otherwise they keep their current values.
         AdapterType = (adapterType)XmlHelper.ReadAttributeAsTag(reader, AdapterEnv.AdapterTypeList, "AdapterType", (int)adapterType.all);
         AdapterId = XmlHelper.ReadAttributeAsString(reader, "AdapterID", string.Empty);

         string mac = XmlHelper.ReadAttributeAsString(reader, "SourceMAC", string.Empty);
         if (!string.IsNullOrEmpty(mac)) {
            SrcMACAddress = Helper.ConvertMacAddress(mac);
         }
         mac = XmlHelper.ReadAttributeAsString(reader, "DestMAC", string.Empty);
         if (!string.IsNullOrEmpty(mac)) {
            DestMACAddress = Helper.ConvertMacAddress(mac);
         }
         Ethertype = XmlHelper.ReadAttributeAsInt(reader, "EtherType", -1);

         SourceIPAddress = XmlHelper.ReadAttributeAsString(reader, "SourceIPAddress", string.Empty);
         DestIPAddress = XmlHelper.ReadAttributeAsString(reader, "DestIPAddress", string.Empty);

         IPProtocol = XmlHelper.ReadAttributeAsInt(reader, "IPProtocol", -1);
         SrcPort = XmlHelper.ReadAttributeAsInt(reader, "SrcPort", -1);
         DestPort = XmlHelper.ReadAttributeAsInt(reader, "DestPort", -1);
         tsReceive = XmlHelper.ReadAttributeAsTSBool(reader, "Receive", TriStateBool.inherit);
         // A missing Within becomes 3600, the same value the constructor sets.
         within = XmlHelper.ReadAttributeAsInt(reader, "Within", 1 * 60 * 60);
      }
   }
}
