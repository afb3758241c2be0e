/*
 * Holds one storage-device policy: an access setting for each drive class, the AutoPlay and CD/USB
 * pairing settings, and two device lists. LoadFromPolicy110 resets both lists, lets the base class
 * read its part, then reads the access attributes from the ESMPolicy element and walks its child
 * elements to fill the lists. Inherit uses EnsureOrder to pick which input counts as first. It
 * writes each setting's winner into the merged object. It then adds the first policy's list
 * entries to the merged lists before the second's and logs any entry that AddToList drops.
 */
using System.Collections.Generic;
using System.Xml;
using DALTALIX.Log;

namespace DALTALIX.Volumes
{
    public class VolumePolicyInfo : PolicyInfo
    {
        /// <summary>
        /// Both constructors share this, so every instance starts with non-null lists that Inherit
        /// can iterate and with every setting at its Inherit value, even if no XML is ever loaded.
        /// </summary>
        void Init()
        {
            VolumeList = new List<VolumeControl>();
            PortableList = new List<VolumeControl>();

            AutoPlay = AutoPlayAccess.Inherit;
            Floppy = VolumeAccess.Inherit;
            Optical = VolumeAccess.Inherit;
            Removable = VolumeAccess.Inherit;
            Portable = VolumeAccess.Inherit;
            Fixed = VolumeAccess.Inherit;
            Unknown = VolumeAccess.Inherit;
            DefaultListAccess = VolumeAccess.Inherit;
            PairUSBCDAccess = TriStateBool.inherit;
        }

        public VolumePolicyInfo()
        {
            Init();
        }

        public VolumePolicyInfo(string id, string version, int order) : base(id, version, order)
        {
            Init();
        }
        public List<VolumeControl> VolumeList {get;set;}
        public List<VolumeControl> PortableList { get; set; }
        public AutoPlayAccess AutoPlay {get;set;}
        public VolumeAccess Floppy {get;set;}
        public VolumeAccess Optical {get;set;}
        public VolumeAccess Removable {get;set;}
        public VolumeAccess Portable {get;set;}
        public VolumeAccess Fixed {get;set;}
        public VolumeAccess Unknown {get;set;}
        public VolumeAccess DefaultListAccess {get;set;}
        public TriStateBool PairUSBCDAccess { get; set; }
    /// <summary>
    /// New lists are created before parsing, so loading into an existing instance replaces its
    /// earlier entries instead of appending to them. If ESMPolicy is absent, the lists stay empty
    /// and every other setting keeps the value it had before the call.
    /// </summary>
    public override void LoadFromPolicy110(ILogSource iLog, string xml, PolicyName pn)
    {
        VolumeList = new List<VolumeControl>();
        PortableList = new List<VolumeControl>();

        base.LoadFromPolicy110(iLog, xml, pn);
        bool bElementExists;
        using (XmlReader reader = XmlHelper.FindElement(xml, "ESMPolicy", out bElementExists))
        {
            if (bElementExists)
            {
                // Each access attribute is looked up through its tag table, with -1 passed as the
                // reader's default value.
                AutoPlay = (AutoPlayAccess)XmlHelper.ReadAttributeAsTag(reader, CONST.AutoPlayTags, "AutoPlay", -1);
                Fixed = (VolumeAccess)XmlHelper.ReadAttributeAsTag(reader, RuleCommon.VolumePolicyAccessTag, "Fixed", -1);
                Optical = (VolumeAccess)XmlHelper.ReadAttributeAsTag(reader, RuleCommon.VolumePolicyAccessTag, "Optical", -1);
                Removable = (VolumeAccess)XmlHelper.ReadAttributeAsTag(reader, RuleCommon.VolumePolicyAccessTag, "Removable", -1);
                Portable = (VolumeAccess)XmlHelper.ReadAttributeAsTag(reader, RuleCommon.VolumePolicyAccessTag, "Portable", -1);
                Floppy = (VolumeAccess)XmlHelper.ReadAttributeAsTag(reader, RuleCommon.VolumePolicyAccessTag, "Floppy", -1);
                Unknown = (VolumeAccess)XmlHelper.ReadAttributeAsTag(reader, RuleCommon.VolumePolicyAccessTag, "Unknown", -1);
                // When EnableDeviceList is false, DefaultListAccess is not read and keeps its
                // prior value, and DeviceList elements fall through to the skip branch, so
                // VolumeList stays empty.
                bool enableDeviceList = XmlHelper.ReadAttributeAsBool(reader, "EnableDeviceList", true);
                // The value read from PairCDUSBAccess is only the default, so PairUSBCDAccess
                // takes precedence when both attributes are present, and inherit results when
                // neither is.
                PairUSBCDAccess = XmlHelper.ReadAttributeAsTSBool(reader, "PairUSBCDAccess", XmlHelper.ReadAttributeAsTSBool(reader, "PairCDUSBAccess", TriStateBool.inherit));
                if (enableDeviceList)
                {
                    DefaultListAccess = (VolumeAccess)XmlHelper.ReadAttributeAsTag(reader, RuleCommon.VolumePolicyAccessTag, "DefaultListAccess", -1);
                }

                // After the attribute pass, this loop reads to the end of the document and reacts
                // only to element nodes, wherever they appear below ESMPolicy.
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        if (enableDeviceList && reader.Name == "DeviceList")
                        {
                            VolumeControl.ReadListFrom110Policy(pn, reader, VolumeList);
                        }
                        else if (reader.Name == "PortableDeviceList")
                        {
                            VolumeControl.ReadListFrom110Policy(pn, reader, PortableList);
                        }
                        else
                        {
                            // Disposing a subtree reader leaves the parent reader on that
                            // element's end tag. Any list nested inside an unrecognised element is
                            // therefore skipped along with it.
                            using (XmlReader sub = reader.ReadSubtree())
                            {
                                sub.Read();
                            }
                        }
                    }
                }
            }
        }
    }
    private static TagList[] AutoPlay35Tags = new TagList[]{
        new TagList(-1, "-1"),
        new TagList (1, "0"),
        new TagList (2, "1"),
        new TagList (3, "2")
    };
    /// <summary>
    /// The base fields are merged first through PolicyInfo.Inherit. merged must already have
    /// non-null VolumeList and PortableList, for example from a constructor, because entries are
    /// added to those lists without creating them. first and second are only read.
    /// </summary>
    public static void Inherit(ILogSource iLog, VolumePolicyInfo piA, VolumePolicyInfo piB, VolumePolicyInfo merged)
    {
        PolicyInfo piFirst = null;
        PolicyInfo piSecond = null;
        EnsureOrder(piA, piB, ref piFirst, ref piSecond);
        VolumePolicyInfo first = (VolumePolicyInfo)piFirst;
        VolumePolicyInfo second = (VolumePolicyInfo)piSecond;

        PolicyInfo.Inherit(iLog, first, second, merged);

        merged.AutoPlay = CONST.AutoPlayWinner(first.AutoPlay, second.AutoPlay);
        merged.Fixed = CONST.VolumeAccessWinner(first.Fixed, second.Fixed);
        merged.Optical = CONST.VolumeAccessWinner(first.Optical, second.Optical);
        merged.Floppy = CONST.VolumeAccessWinner(first.Floppy, second.Floppy);
        merged.Removable = CONST.VolumeAccessWinner(first.Removable, second.Removable);
        merged.Portable = CONST.VolumeAccessWinner(first.Portable, second.Portable);
        merged.Unknown = CONST.VolumeAccessWinner(first.Unknown, second.Unknown);
        merged.DefaultListAccess = CONST.VolumeAccessWinner(first.DefaultListAccess, second.DefaultListAccess);

        merged.PairUSBCDAccess = ZESCONST.InheritTriState(first.PairUSBCDAccess, second.PairUSBCDAccess);
        
        // The first policy's entries go in before the second's, so ordering decides which entry
        // AddToList drops when two conflict. A dropped entry is only logged as a warning, and the
        // merge carries on.
        foreach (VolumeControl device in first.VolumeList)
        {
            VolumeControl dropped;
            VolumeControl.AddToList(merged.VolumeList, device, out dropped, true);
            if (dropped != null)
            {
                Service.Log.Write(LogSeverity.Warning, iLog, "Volume Control dropped due to ordering: {0}", dropped);
            }
        }

        foreach (VolumeControl device in second.VolumeList)
        {
            VolumeControl dropped;
            VolumeControl.AddToList(merged.VolumeList, device, out dropped, true);
            if (dropped != null)
            {
                Service.Log.Write(LogSeverity.Warning, iLog, "Volume Control dropped due to ordering: {0}", dropped);
            }
        }

        // PortableList is merged separately from VolumeList, so an entry in one list never
        // displaces an entry in the other.
        foreach (VolumeControl device in first.PortableList)
        {
            VolumeControl dropped;
            VolumeControl.AddToList(merged.PortableList, device, out dropped, true);
            if (dropped != null)
            {
                Service.Log.Write(LogSeverity.Warning, iLog, "Volume Control Portable List dropped due to ordering: {0}", dropped);
            }
        }

        foreach (VolumeControl device in second.PortableList)
        {
            VolumeControl dropped;
            VolumeControl.AddToList(merged.PortableList, device, out dropped, true);
            if (dropped != null)
            {
                Service.Log.Write(LogSeverity.Warning, iLog, "Volume Control Portable List dropped due to ordering: {0}", dropped);
            }
        }
    }
}
}
