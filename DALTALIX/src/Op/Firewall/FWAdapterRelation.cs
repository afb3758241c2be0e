/*
 * Describes the link between one network adapter and a firewall and rule, and converts it to and
 * from a Relation element with one attribute per property. AddList wraps a list of relations in an
 * AdapterRelationList element. ReadList collects every Relation element beneath the reader's
 * current node and calls ReadXml on each while the reader sits on that element. Writing always
 * emits every attribute; reading falls back to empty strings, level 0 and HardwareType.net for
 * absent ones.
 */
using System.Collections.Generic;
using System.Xml;
using System.Net.NetworkInformation;
using DALTALIX.Interfaces;
using DALTALIX.HDC;

namespace DALTALIX.Op.Firewall
{
   public class FWAdapterRelation
   {
      /// <summary>
      /// Both MAC addresses start as PhysicalAddress.None, so the string properties have a value to
      /// format before ReadXml or a caller sets them.
      /// </summary>
      public FWAdapterRelation()
      {
         CurrentMac   = PhysicalAddress.None;
         PermanentMac = PhysicalAddress.None;
      }

      public  string AdapterId      { get; set; }
      public  string AdapterDevice  { get; set; }
      public  string AdapterFriendly{ get; set; }
      public  string AdapterName    { get; set; }
      public  HardwareType AdapterType { get; set; }
      /// <summary>
      /// This is a read-only text form of the MAC. AddXml writes it, so the XML holds strings while
      /// the object holds PhysicalAddress values.
      /// </summary>
      public  string CurrentMacString
                                    {
                                       get { return Helper.PhysicalAddressToString(CurrentMac); }
                                    }
      public  PhysicalAddress CurrentMac
                                    { get; set; }
      public  string PermanentMacString
                                    {
                                       get { return Helper.PhysicalAddressToString(PermanentMac); }
                                    }
      public  PhysicalAddress PermanentMac
                                    { get; set; }
      public  string FirewallId     { get; set; }
      public  string FirewallName   { get; set; }
      public  string RelationTag    { get; set; }
      public  string RuleId         { get; set; }
      public  string RuleName       { get; set; }
      public  int    RuleLevel      { get; set; }

      public XmlNode AddXml(XmlNode parent)
      {
         XmlNode node = XmlHelper.AddElement("Relation", string.Empty, parent, null);
         XmlHelper.AddAttribute<string>("ID", AdapterId, node);
         XmlHelper.AddAttribute<string>("Name", AdapterName, node);
         XmlHelper.AddAttribute<string>("Device", AdapterDevice, node);
         XmlHelper.AddAttribute<string>("FriendlyName", AdapterFriendly, node);
         // The adapter type is written as its tag from HDCPolicy.HardwareTypeTags rather than as a
         // number, and ReadXml maps it back through the same table.
         XmlHelper.AddAttributeAsTag(HDCPolicy.HardwareTypeTags, "AdapterType", (int)AdapterType, node);
         XmlHelper.AddAttribute<string>("CurrentMAC", CurrentMacString, node);
         XmlHelper.AddAttribute<string>("PermanentMAC", PermanentMacString, node);
         XmlHelper.AddAttribute<string>("FirewallId", FirewallId, node);
         XmlHelper.AddAttribute<string>("FirewallName", FirewallName, node);
         XmlHelper.AddAttribute<string>("RelationTag", RelationTag, node);
         XmlHelper.AddAttribute<string>("RuleID", RuleId, node);
         XmlHelper.AddAttribute<string>("RuleName", RuleName, node);
         XmlHelper.AddAttributeAsInt("Level", RuleLevel, node);
         return node;
      }

      public void ReadXml(XmlReader reader)
      {
         AdapterId = XmlHelper.ReadAttributeAsString(reader, "ID", string.Empty);
         AdapterName = XmlHelper.ReadAttributeAsString(reader, "Name", string.Empty);
         AdapterDevice = XmlHelper.ReadAttributeAsString(reader, "Device", string.Empty);
         AdapterFriendly = XmlHelper.ReadAttributeAsString(reader, "FriendlyName", string.Empty);
         // An absent AdapterType falls back to HardwareType.net here, whereas FirewallRelation
         // falls back to HardwareType.any.
         AdapterType = (HardwareType)XmlHelper.ReadAttributeAsTag(reader, HDCPolicy.HardwareTypeTags, "AdapterType", (int)HardwareType.net);
         string mac  = XmlHelper.ReadAttributeAsString(reader, "CurrentMAC", string.Empty);
         // Unlike FirewallRelation.ReadXml, this passes an absent MAC attribute to
         // Helper.ConvertMacAddress as an empty string, with no check beforehand.
         CurrentMac  = Helper.ConvertMacAddress(mac);
         mac         = XmlHelper.ReadAttributeAsString(reader, "PermanentMAC", string.Empty);
         PermanentMac= Helper.ConvertMacAddress(mac);
         FirewallId  = XmlHelper.ReadAttributeAsString(reader, "FirewallId", string.Empty);
         FirewallName= XmlHelper.ReadAttributeAsString(reader, "FirewallName", string.Empty);
         RelationTag = XmlHelper.ReadAttributeAsString(reader, "RelationTag", string.Empty);
         RuleId      = XmlHelper.ReadAttributeAsString(reader, "RuleID", string.Empty);
         RuleName    = XmlHelper.ReadAttributeAsString(reader, "RuleName", string.Empty);
         RuleLevel   = XmlHelper.ReadAttributeAsInt(reader, "Level", 0);
      }

      public static XmlNode AddList(XmlNode parent, List<FWAdapterRelation> list)
      {
         XmlNode node = XmlHelper.AddElement("AdapterRelationList", string.Empty, parent, null);
         // A null list still yields an empty AdapterRelationList element, so readers always find
         // the wrapper.
         if (list != null ) {
            foreach (FWAdapterRelation r in list) {
               r.AddXml(node);
            }
         }
         return node;
      }

      public static void ReadList(XmlReader reader, List<FWAdapterRelation> list)
      {
         // ReadSubtree confines the scan to the current element and its descendants. Disposing it
         // leaves the outer reader on that element's end.
         using (XmlReader r = reader.ReadSubtree()) {
            while (r.Read()) {
               // Relation elements at any depth are taken in document order, and other elements
               // are passed over. The list is appended to, not cleared, and must not be null.
               if ((r.NodeType == XmlNodeType.Element) && (r.Name == "Relation")) {
                  FWAdapterRelation rel = new FWAdapterRelation();
                  rel.ReadXml(r);
                  list.Add(rel);
               }
            }
         }
      }
   }
}
