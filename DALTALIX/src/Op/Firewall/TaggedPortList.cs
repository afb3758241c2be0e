/*
 * Pairs a tagged port list with its tag and passes both through the static FWPortList helpers:
 * ReadXml parses a string into Tag and RangeList, and AddXml writes them back under a parent node.
 */
using System.Xml;

namespace DALTALIX.Op.Firewall
{
   public class TaggedPortList
   {
      public TaggedPortList()
      {
         Tag = null;
         RangeList = null;
      }

      public string Tag { get; set; }

      public FWPortList RangeList { get; set; }

      public void ReadXml(string xml)
      {
         string tag;
         FWPortList list;
         FWPortList.ReadXml(xml, out tag, out list);
         Tag = tag;
         RangeList = list;
      }

      public void AddXml(XmlNode parentNode)
      {
         FWPortList.XmlAddPortList(parentNode, Tag, RangeList);
      }
   }
}
