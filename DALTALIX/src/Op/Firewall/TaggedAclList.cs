/*
 * Reads and writes an ACLList element made of a Tag attribute and one ACL child per FWAcl; FWAcl
 * parses and writes each entry itself. The static ReadXML walks the ACL elements of the first
 * ACLList it finds into an existing or new instance. AddXML writes the list back in its current
 * order.
 */
using System.Xml;

namespace DALTALIX.Op.Firewall
{
   /// <summary>
   ///   The XmlNode contents for TaggedAclList;
   ///   
   ///<![CDATA[<ACLList Tag="blh">
   ///    <ACL Mode="Enforcing">
   ///        <MultiPort DstIPAddress="203.0.113.10/203.0.113.20"
   ///            tsBroadcast="False"
   ///            tsMulticast="False"
   ///            AllowHDC="True"
   ///            tsRrcPacket="True"
   ///            Src="0" Dest="0">
   ///            <SrcMacs />
   ///            <DstMacs />
   ///            <SrcTCPPorts />
   ///            <DstTCPPorts />
   ///            <SrcUDPPorts />
   ///            <DstUDPPorts />
   ///        </MultiPort>
   ///    </ACL>
   ///   </ACLList>]]>
   ///
   /// </summary>
   public class TaggedAclList
   {
      public TaggedAclList()
      {
         Tag     = string.Empty;
         AclList = new FWAclList();
      }

      public string Tag { get; set; }

      public FWAclList AclList { get; set; }

      public void ReadXml(XmlReader reader)
      {
         FWAcl fwAcl       = new FWAcl();
         fwAcl.ReadXml(reader);
      }

      /// <summary>
      ///  Read an XML string that has a top-level node "ACLList"
      /// </summary>
      /// <param name="xml">XML text</param>
      /// <param name="list">Reference: the returned ACLList</param>
      public static void ReadXML(string xml, ref TaggedAclList list)
      {
         // A null reference is replaced by a new instance, so the caller's variable points at the
         // filled object afterwards. A non-null list keeps its entries, and the ACLs read here are
         // appended after them.
         if (list == null) {
            list = new TaggedAclList();
         }
         bool found;
         using (XmlReader reader = XmlHelper.FindElement(xml, "ACLList", out found)) {
            if (found) {
               // Tag is read before descending, while the reader still sits on the ACLList element
               // that carries the attribute.
               list.Tag = XmlHelper.ReadAttributeAsString(reader, "Tag", null);
               // ReadSubtree limits the walk to this ACLList, so ACL elements after it in the
               // document are never read.
               using (XmlReader r = reader.ReadSubtree()) {
                  // After the first ACL is found, only its siblings are visited. When there is no
                  // ACL, nothing is added and only Tag is set.
                  if (r.ReadToDescendant("ACL")) {
                     do {
                        FWAcl newAcl = new FWAcl();
                        newAcl.ReadXml(r);
                        list.AclList.Add(newAcl);
                     }
                     while (r.ReadToNextSibling("ACL"));
                  }
               }
            }
         }
      }

      /// <summary>
      ///  Add an ACLList element to an XML node
      /// </summary>
      /// <param name="list">The AclList</param>
      /// <param name="parent">Parent XmlNode</param>
      public static XmlNode AddXML(TaggedAclList list, XmlNode parent)
      {
         XmlNode aclNode = XmlHelper.AddElement("ACLList", null, parent, null);
         XmlHelper.AddAttribute<string>("Tag", list.Tag, aclNode);
         foreach (FWAcl a in list.AclList) {
            a.AddXml(aclNode);
         }
         return aclNode;
      }
   }
}
