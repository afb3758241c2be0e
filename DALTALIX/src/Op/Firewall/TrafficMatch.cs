/*
 * A single-address form of the match definition: one MAC, one IP address and one port instead of
 * source and destination pairs, with the same not-set sentinels and the same Match element name.
 * ToXml and ReadXml convert one match. LoadList finds the first List element in an XML string and
 * reads every Match element inside it. AddList writes a List element holding each match in order.
 */
using System.Xml;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using DALTALIX.Op;

namespace DALTALIX.Op.Firewall
{
   public class TrafficMatch
   {
      public TrafficMatch()
      {
         AdapterType = adapterType.all;
         AdapterId = string.Empty;
         macAddress = PhysicalAddress.None;
         ethertype = -1;
         ipAddress = string.Empty;
         ipProtocol = -1;
         port = -1;
         within = 1 * 60 * 60;
      }

      /// <summary>
      /// List wraps the matches and Match names each entry. LoadList and AddList both use these
      /// names, so changing one on only one side breaks the round trip.
      /// </summary>
      public const string XML_LIST_NODE = "List";
      public const string ELEMENT_NAME = "Match";
      public adapterType AdapterType { get; set; }
      public string AdapterId { get; set; }
      public PhysicalAddress macAddress { get; set; }
      public int ethertype { get; set; }
      public string ipAddress { get; set; }
      public int ipProtocol { get; set; }
      public int port { get; set; }
      public int within { get; set; }
      public XmlNode ToXml(XmlNode parent)
      {
         XmlNode node = XmlHelper.AddElement(ELEMENT_NAME, string.Empty, parent, null);
         // Attributes still at their not-set value (all, empty, None or -1) are left out, so a
         // default match writes only Within.
         if (AdapterType != adapterType.all) {
            XmlHelper.AddAttributeAsTag(AdapterEnv.AdapterTypeList, "AdapterType", (int)AdapterType, node);
         }
         if (!string.IsNullOrEmpty(AdapterId)) {
            XmlHelper.AddAttribute<string>("AdapterID", AdapterId, node);
         }
         if (macAddress != PhysicalAddress.None) {
            XmlHelper.AddAttribute<string>("MAC", Helper.PhysicalAddressToString(macAddress), node);
         }
         if (ethertype != -1) {
            XmlHelper.AddAttributeAsInt("EtherType", ethertype, node);
         }
         if (!string.IsNullOrEmpty(ipAddress)) {
            XmlHelper.AddAttribute<string>("IPAddress", ipAddress, node);
         }
         if (ipProtocol != -1) {
            XmlHelper.AddAttributeAsInt("IPProtocol", ipProtocol, node);
         }
         if (port != -1) {
            XmlHelper.AddAttributeAsInt("Port", port, node);
         }
         XmlHelper.AddAttributeAsInt("Within", within, node);
         return node;
      }

      public void ReadXml(XmlReader reader)
      {
         AdapterType = (adapterType)XmlHelper.ReadAttributeAsTag(reader, AdapterEnv.AdapterTypeList, "AdapterType", (int)adapterType.all);
         AdapterId = XmlHelper.ReadAttributeAsString(reader, "AdapterID", string.Empty);
         // The MAC is parsed only when the attribute is present, so an absent one keeps the
         // current value, which is PhysicalAddress.None on a new object.
         string mac = XmlHelper.ReadAttributeAsString(reader, "MAC", string.Empty);
         if (!string.IsNullOrEmpty(mac)) {
            macAddress = Helper.ConvertMacAddress(mac);
         }
         ethertype = XmlHelper.ReadAttributeAsInt(reader, "EtherType", -1);
         ipAddress = XmlHelper.ReadAttributeAsString(reader, "IPAddress", string.Empty);
         ipProtocol = XmlHelper.ReadAttributeAsInt(reader, "IPProtocol", -1);
         port = XmlHelper.ReadAttributeAsInt(reader, "Port", -1);
         within = XmlHelper.ReadAttributeAsInt(reader, "Within", 1 * 60 * 60);
      }

      public static void LoadList(string xml, List<TrafficMatch> list)
      {
         bool found;
         using (XmlReader reader = XmlHelper.FindElement(xml, XML_LIST_NODE, out found)) {
            if (found) {
               using (XmlReader r = reader.ReadSubtree()) {
                  // The first Read moves the subtree reader onto the List element itself, so the
                  // loop that follows sees only its contents.
                  r.Read();
                  while (r.Read()) {
                     // Match elements at any depth inside List are read in document order and
                     // appended. The list is not cleared and must not be null.
                     if (r.NodeType == XmlNodeType.Element && r.Name == ELEMENT_NAME) {
                        TrafficMatch m = new TrafficMatch();
                        m.ReadXml(r);
                        list.Add(m);
                     }
                  }
               }
            }
         }
      }

      public static XmlNode AddList(XmlNode parent, List<TrafficMatch> list)
      {
         // An empty list still yields an empty List element, which LoadList reads back as no
         // matches.
         XmlNode node = XmlHelper.AddElement(XML_LIST_NODE, string.Empty, parent, null);
         foreach (TrafficMatch m in list) {
            m.ToXml(node);
         }
         return node;
      }
   }
}
