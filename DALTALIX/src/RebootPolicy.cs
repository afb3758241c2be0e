/*
 * Holds one reboot or shutdown policy and converts it to and from a Control XML element, taking
 * style names from a shared tag table. ReadList walks a RebootControlList and builds one policy
 * for each Control element it reaches. AddXml writes one element back and leaves out CustomMsg
 * when it is empty and Within for every style but RebootWithTimer and ShutdownWithTimer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace DALTALIX
{
/// <summary>
/// This class enumeration contains information from an individual RebootPolicy.
/// </summary>
public class RebootPolicy
{
    /// <summary>
    /// Reading and writing use the same table, so each RebootStyle has one attribute name; UseZone
    /// is written as UseZoneSettings.
    /// </summary>
    public static TagList[] RebootStyleTags = 
    {
        new TagList((int)RebootStyle.NoReboot, "NoReboot"),
        new TagList((int)RebootStyle.RebootImmediately, "RebootImmediately"),
        new TagList((int)RebootStyle.RebootWithTimer, "RebootWithTimer"),
        new TagList((int)RebootStyle.UseZone, "UseZoneSettings"),
        new TagList((int)RebootStyle.ShutdownImmediately, "ShutdownImmediately"),
        new TagList((int)RebootStyle.ShutdownWithTimer, "ShutdownWithTimer"),
    };

    /// <summary>
    /// These defaults match the fallbacks FromXml uses for missing attributes, so an element with
    /// no attributes gives the same policy as this constructor.
    /// </summary>
    public RebootPolicy()
    {
        Id = String.Empty;
        CustMsgId = String.Empty;
        DisplayMsg = false;
        WithIn = 0;
        Style = RebootStyle.UseZone;
    }

    //
    // Properties
    //

    public string Id { get; set; }
    public RebootStyle Style { get; set; }
    public bool DisplayMsg { get; set; }
    public string CustMsgId { get; set; }
    public int WithIn { get; set; }

    //
    // Methods
    //
    public void FromXml(XmlReader reader)
    {
        Id = XmlHelper.ReadAttributeAsString(reader, "ID", String.Empty);
        // A missing Style falls back to UseZone.
        Style = (RebootStyle)XmlHelper.ReadAttributeAsTag(reader, RebootStyleTags, "Style", (int)RebootStyle.UseZone);
        DisplayMsg = XmlHelper.ReadAttributeAsBool(reader, "DisplayMsg", false);
        CustMsgId = XmlHelper.ReadAttributeAsString(reader, "CustomMsg", String.Empty);
        // The attribute names Within and CustomMsg are the ones AddXml writes.
        WithIn = XmlHelper.ReadAttributeAsInt(reader, "Within", 0);
    }

    public XmlNode AddXml(XmlNode parent)
    {
        XmlNode node = XmlHelper.AddElement("Control", null, parent);
        XmlHelper.AddAttribute("ID", Id, node);
        XmlHelper.AddAttributeAsTag(RebootStyleTags, "Style", (int)Style, node);
        XmlHelper.AddAttributeAsBool("DisplayMsg", DisplayMsg, node);
        // When read back, an omitted attribute takes FromXml's default, so a missing CustomMsg
        // becomes empty and a missing Within becomes 0.
        if (!String.IsNullOrEmpty(CustMsgId))
            XmlHelper.AddAttribute("CustomMsg", CustMsgId, node);
        if (Style == RebootStyle.RebootWithTimer || Style == RebootStyle.ShutdownWithTimer)
            XmlHelper.AddAttributeAsInt("Within", WithIn, node);
        return node;
    }

    #region Static methods
    /// <summary>
    /// This method reads xml in the given format into a RebootPolicy class
    /// and adds it to the given list.
    /// 
    /// xml:
    /// 
    /// <RebootControlList>
    ///     <Control ID="0" Style="NoReboot" DisplayMsg="0" CustomMsg="0" Within="0" />
    ///     <Control ID="1" Style="NoReboot" DisplayMsg="0" CustomMsg="0" Within="0" />
    ///     <Control ID="2" Style="NoReboot" DisplayMsg="0" CustomMsg="0" Within="0" />
    ///     <Control ID="3" Style="NoReboot" DisplayMsg="0" CustomMsg="0" Within="0" />
    /// </RebootControlList>
    /// 
    /// </summary>
    /// <param name="reader"></param>
    /// <param name="list"></param>
    public static void ReadList(XmlReader reader, List<RebootPolicy> list)
    {
        while (reader.Read())
        {
            if (reader.NodeType == XmlNodeType.Element)
            {
                if (reader.Name == "Control")
                {
                    // Disposing the subtree reader leaves the outer reader on the end of this
                    // Control element, so the next Read moves past all of its content.
                    using (XmlReader subReader = reader.ReadSubtree())
                    {
                        // The first Read puts the subtree reader on the Control element itself,
                        // where FromXml reads its attributes.
                        subReader.Read();
                        RebootPolicy rbc = new RebootPolicy();
                        rbc.FromXml(subReader);
                        list.Add(rbc);
                    }
                }
                else
                {
                    // Opening and disposing an empty subtree reader skips the element and all its
                    // descendants, so a Control element nested inside any other element is not
                    // read.
                    using (XmlReader subReader = reader.ReadSubtree())
                    {
                    }
                }
            }
        }
    }

    public const string XML_REBOOT_CONTROL_LIST = "RebootControlList";
    public static void ReadList(string xml, List<RebootPolicy> list)
    {
        bool isFragment;
        using (XmlReader subReader = XmlHelper.FindElement(xml, XML_REBOOT_CONTROL_LIST, out isFragment))
        {
            // The list is filled only when FindElement reports a fragment; otherwise it is left
            // unchanged.
            if (isFragment)
            {
                ReadList(subReader, list);
            }
        }
    }
    #endregion
}
}
