/*
 * Holds one rule that ties a firewall to adapters chosen by type, adapter id, friendly-name text
 * and MAC, with a level and a creation time used to rank competing rules. Relations are written as
 * Relation elements inside a RelationList and read back one element at a time. Optional fields are
 * left out of the XML when empty and take their defaults on reading. Find picks the relation that
 * best fits a given adapter, and asks the firewall driver for the permanent MAC only when the
 * current MAC does not match.
 */
using System;
using System.Xml;
using System.Text;
using System.Net.NetworkInformation;
using System.Collections.Generic;

using DALTALIX.Log;
using DALTALIX.Utils;
using DALTALIX.Network;
using DALTALIX.Interfaces;
using DALTALIX.HDC;
using DALTALIX.DriverIO.Firewall;
using DALTALIX.DriverIO;

namespace DALTALIX.Op.Firewall
{
   public class FirewallRelation
   {
      /// <summary>
      /// Both constructors call this so every field starts non-null. The empty strings matter
      /// because Find treats an empty AdapterId or FriendlyName as a wildcard.
      /// </summary>
      void Setup()
      {
         Tag               = string.Empty;
         AdapterType       = HardwareType.any;
         FriendlyName      = string.Empty;
         AdapterId         = string.Empty;
         MacAddress        = PhysicalAddress.None;
         ProducerName      = string.Empty;
         ProducerFeature   = DALTALIXFeature.Firewall;
         Comment           = string.Empty;
         FirewallId        = string.Empty;
         FirewallName      = string.Empty;
         RuleId            = string.Empty;
         RuleName          = string.Empty;

         // Established is the tie-breaker between relations of equal level in Find.
         Established       = DateTime.Now;
         RuleLevel         = 0;
      }

      public FirewallRelation()
      {
         Setup();
      }

      public FirewallRelation(string tag, string adapterId, string comment, string firewallId, PhysicalAddress mac)
      {
         // Setup runs first so the fields this constructor does not take, such as FriendlyName,
         // RuleId and the producer, keep their defaults.
         Setup();
         Tag            = tag;
         AdapterType    = HardwareType.any;
         AdapterId      = adapterId;
         MacAddress     = mac;
         Comment        = comment;
         FirewallId     = firewallId;
         Established    = DateTime.Now;

      }

      public string Tag { get; set; }

      public HardwareType AdapterType { get; set; }
      public string    FriendlyName { get; set; }
      public string    AdapterId  { get; set; }
      public PhysicalAddress MacAddress { get; set; }

      public string    FirewallId { get; set; }
      public string    FirewallName { get; set; }

      public string    ProducerName { get; set; }
      public DALTALIXFeature ProducerFeature { get; set; }
      public string    Comment    { get; set; }

      /// <summary>
      ///   Time of definition
      /// </summary>
      public DateTime Established { get; set; }

      public string RuleId       { get; set; }
      public string RuleName     { get; set; }

      public int    RuleLevel    { get; set; }

      public override string ToString()
      {
         StringBuilder sb = new StringBuilder();
         sb.AppendLine(string.Format("Tag: {0}", Tag));
         sb.AppendLine(string.Format("Adapter Type: {0}", TagList.Find(HDCPolicy.HardwareTypeTags, (int)AdapterType)));
         sb.AppendLine(string.Format("Adapter Id: {0}", AdapterId));
         sb.AppendLine(string.Format("Friendly Name: {0}", FriendlyName));
         // The MAC line appears only when a MAC is set, because PhysicalAddress.None means the
         // relation accepts any address.
         if (PhysicalAddress.None != MacAddress) {
            sb.AppendLine(string.Format("Mac Address; {0}", Helper.PhysicalAddressToString(MacAddress)));
         }
         sb.AppendLine(string.Format("Firewall Id: {0}", FirewallId));
         sb.AppendLine(string.Format("Firewall Name: {0}", FirewallName));
         sb.AppendLine(string.Format("Comment: {0}", Comment));
         sb.AppendLine(string.Format("Producer: {0}", ProducerName));
         sb.AppendLine(string.Format("Producer Feature: {0}", TagList.Find(Helper.FeatureList, (int)ProducerFeature)));
         sb.AppendLine(string.Format("Rule Id: {0}", RuleId));
         sb.AppendLine(string.Format("Rule Name: {0}", RuleName));
         sb.AppendLine(string.Format("Level: {0}", RuleLevel));
         sb.AppendLine(string.Format("Established: {0}", Established.ToLocalTime().ToString()));
         return sb.ToString();
      }

      public XmlNode AddXml(XmlNode parent)
      {
         XmlNode node = XmlHelper.AddElement("Relation", null, parent, null);
         XmlHelper.AddAttribute<string>("Tag", Tag, node);
         XmlHelper.AddAttributeAsTag(HDCPolicy.HardwareTypeTags, "AdapterType", (int)AdapterType, node);
         // FriendlyName, AdapterID, MAC and Comment are written only when set, so a missing
         // attribute means "any" for the first three. Firewall, producer, rule, date and level are
         // always written.
         if (!string.IsNullOrEmpty(FriendlyName)) {
            XmlHelper.AddAttribute<string>("FriendlyName", FriendlyName, node);
         }
         if (!string.IsNullOrEmpty(AdapterId)) {
            XmlHelper.AddAttribute<string>("AdapterID", AdapterId, node);
         }
         if (MacAddress != PhysicalAddress.None) {
            XmlHelper.AddAttribute<string>("MAC", Helper.PhysicalAddressToString(MacAddress), node);
         }
         XmlHelper.AddAttribute<string>("Firewall", FirewallId, node);
         XmlHelper.AddAttribute<string>("FirewallName", FirewallName, node);
         XmlHelper.AddAttribute<string>("Producer", ProducerName, node);
         XmlHelper.AddAttributeAsTag(Helper.FeatureList, "ProducerFeature", (int)ProducerFeature, node);
         if (!string.IsNullOrEmpty(Comment)) {
            XmlHelper.AddAttribute<string>("Comment", Comment, node);
         }
         XmlHelper.AddAttribute<string>("RuleID", RuleId, node);
         XmlHelper.AddAttribute<string>("RuleName", RuleName, node);

         XmlHelper.AddAttributeAsDate("Established", Established, node, false);
         XmlHelper.AddAttributeAsInt("Level", RuleLevel, node);

         return node;
      }

      public void ReadXml(XmlReader reader)
      {
         Tag = XmlHelper.ReadAttributeAsString(reader, "Tag", string.Empty);
         // Absent attributes take the defaults that Setup uses, except that a missing Established
         // becomes DateTime.MinValue rather than the time of reading.
         AdapterType = (HardwareType)XmlHelper.ReadAttributeAsTag(reader, HDCPolicy.HardwareTypeTags, "AdapterType", (int)HardwareType.any);
         FriendlyName = XmlHelper.ReadAttributeAsString(reader, "FriendlyName", string.Empty);
         AdapterId = XmlHelper.ReadAttributeAsString(reader, "AdapterID", string.Empty);
         string mac = XmlHelper.ReadAttributeAsString(reader, "MAC", string.Empty);
         // MacAddress is assigned only when the attribute is present, so a relation read into a
         // new object keeps PhysicalAddress.None and matches any MAC.
         if (!string.IsNullOrEmpty(mac)) {
            MacAddress = Helper.ConvertMacAddress(mac);
         }
         FirewallId = XmlHelper.ReadAttributeAsString(reader, "Firewall", string.Empty);
         FirewallName = XmlHelper.ReadAttributeAsString(reader, "FirewallName", string.Empty);
         ProducerName = XmlHelper.ReadAttributeAsString(reader, "Producer", string.Empty);
         ProducerFeature = (DALTALIXFeature)XmlHelper.ReadAttributeAsTag(reader, Helper.FeatureList, "ProducerFeature", (int)DALTALIXFeature.other);
         Comment = XmlHelper.ReadAttributeAsString(reader, "Comment", string.Empty);
         RuleId = XmlHelper.ReadAttributeAsString(reader, "RuleID", string.Empty);
         RuleName = XmlHelper.ReadAttributeAsString(reader, "RuleName", string.Empty);
         Established = XmlHelper.ReadAttributeAsDate(reader, "Established", DateTime.MinValue);
         RuleLevel = XmlHelper.ReadAttributeAsInt(reader, "Level", 0);
      }

      /// <summary>
      /// Returns the first relation whose Tag Helper.IdEqual accepts, or null when none does. Later
      /// relations with the same tag are never returned.
      /// </summary>
      public static FirewallRelation FindByTag(List<FirewallRelation> list, string tag)
      {
         FirewallRelation found = null;
         foreach (FirewallRelation rel in list) {
            if (Helper.IdEqual(rel.Tag, tag)) {
               found = rel;
               break;
            }
         }
         return found;
      }

      public static List<FirewallRelation> FindByAdapterId(List<FirewallRelation> list, string adapterID)
      {
         List<FirewallRelation> foundList = new List<FirewallRelation>();
         foreach (FirewallRelation rel in list) {
            // This is a case-insensitive exact match. Unlike in Find, a relation with an empty
            // AdapterId matches only an empty adapterID here.
            if (string.Compare(adapterID, rel.AdapterId, true) == 0) {
               foundList.Add(rel);
            }
         }
         return foundList;
      }

      /// <summary>
      /// Asks the firewall driver for the NIC's permanent MAC and returns the driver status, where
      /// 0 means success. The driver is opened for this one call and disposed afterwards. rtn
      /// starts at 1, so a FirewallException, which is logged and swallowed, still gives a non-zero
      /// result.
      /// </summary>
      static int GetPermanentAddress(I_NIC nic, out PhysicalAddress mac)
      {
         int rtn = 1;
         mac = PhysicalAddress.None;
         using (FirewallDriver driver = new FirewallDriver(null, "Firewall Relation")) {
            try {
               // The NIC id is mapped to the driver's device name first. A non-zero status is
               // logged as an error and passed back unchanged.
               rtn = driver.AdapterPermanentAddress(Driver.IDToDeviceName(nic.Id), out mac);
               if (rtn != 0) {
                  Service.Log.Write(LogSeverity.Error, LogCat.Firewall, "Firewall Relation: Get permanent address; {0}/{1}: 0x{2:x}", nic.Id, nic.Name, rtn);
               }
            }
            catch (FirewallException fe) {
               Service.Log.Write(LogSeverity.Warning, LogCat.Firewall, fe, "Firewall Relation: Get permanent address, {0}/{1}", nic.Id, nic.Name);
            }
         }
         return rtn;
      }

      /// <summary>
      /// Returns the fitting relation with the highest RuleLevel, or null. A relation fits when its
      /// type is any or equals ht, its AdapterId is empty or equals adapterID, its FriendlyName
      /// occurs in friendlyName, and its MAC is None or equals the NIC's current or permanent MAC.
      /// Example: A at level 1 with no id and B at level 2 with a matching id both fit, so B wins.
      /// </summary>
      public static FirewallRelation Find(List<FirewallRelation> list, HardwareType ht, string adapterID, string friendlyName, I_NIC nic)
      {
         FirewallRelation best = null;
         int    bestLevel      = 0;
         foreach (FirewallRelation rel in list) {
            // A match on adapter type is a pre-requisite, unless the relation accepts any type.
            if (rel.AdapterType == HardwareType.any || ht == rel.AdapterType) {
               if (string.IsNullOrEmpty(rel.AdapterId) ||  string.Compare(adapterID, rel.AdapterId, true) == 0) {
                  // This is a case-insensitive substring test, so "Ethernet" fits "USB Ethernet
                  // 2". An empty rel.FriendlyName fits every name, because IndexOf of an empty
                  // string returns 0.
                  if (friendlyName.IndexOf(rel.FriendlyName, StringComparison.InvariantCultureIgnoreCase) >= 0) {
                     if (rel.MacAddress != PhysicalAddress.None) {
                        // The current address, taken from the NIC object, is tried first. The
                        // driver is queried only when that comparison fails.
                        PhysicalAddress permMac = nic.GetCurrentPhysicalAddress();
                        if (Helper.PhysicalAddressCompare(permMac, rel.MacAddress) != 0) {
                           // A driver failure counts as no match, so a MAC-pinned relation is
                           // skipped rather than accepted on an unknown address.
                           if (GetPermanentAddress(nic, out permMac) != 0 ||
                               Helper.PhysicalAddressCompare(permMac, rel.MacAddress) != 0) {
                              continue;
                           }
                        }
                     }
                     // The best == null test takes the first fitting relation even at level 0 or
                     // below. After that, only a strictly higher level replaces it.
                     if (best == null || bestLevel < rel.RuleLevel) {
                        bestLevel = rel.RuleLevel;
                        best = rel;
                     }
                     else if (bestLevel == rel.RuleLevel && Helper.DateCompare(rel.Established, best.Established) > 0) {
                        best = rel;
                     }
                  }
               }
            }
         }
         return best;
      }

      public static XmlNode AddList(XmlNode parent, List<FirewallRelation> list)
      {
         // The list must not be null. An empty list still produces an empty RelationList element.
         XmlNode node = XmlHelper.AddElement("RelationList", string.Empty, parent, null);
         foreach (FirewallRelation r in list) {
            r.AddXml(node);
         }
         return node;
      }

   }
}
