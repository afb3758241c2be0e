/*
 * Holds the removable-media access rules for one location: an access level per drive class, an
 * autoplay setting, a CD pairing flag and two ordered lists of controls for specific volumes and
 * portable devices. LoadLocationFromPolicy110 builds the rules by walking pre-sorted policy
 * events, loading the matching location from each, and merging it into the running result with
 * Inherit until the merged info stops inheritance. FinalizeInheritance then replaces any remaining
 * Inherit values with defaults. Access and GlobalAccess answer queries for a device, checking the
 * ordered control lists before falling back to the per-class level. AddXml and ReadXml use the
 * same attribute and list names, so a policy written out can be read back.
 */
using System;
using DALTALIX.Base;
using System.Collections.Generic;
using ZLOG = DALTALIX.Log;
using CONST = DALTALIX.Volumes.CONST;
using Common = DALTALIX.RuleCommon;
using ZESCONST = DALTALIX.ZESCONST;
using System.Xml;
using DALTALIX.Policy;
using LanlaNex;
using DALTALIX.Utilities;
using DALTALIXBase.Xml;

namespace DALTALIX.Volumes
{
    //***********************
    // Location Volume Policy
    //***********************

    public class VolumeLocationPolicy : DALTALIX.LocationBase, ICloneable
    {

        // Construct using pregenerated id
        public VolumeLocationPolicy(string id)
            : base(id)
        {
            Init();
        }

        // Constructor for Location instances
        public VolumeLocationPolicy()
            : base()
        {
            Init();
        }

        //Copy Constructor used when cloning
        public VolumeLocationPolicy(VolumeLocationPolicy source)
            : base(source)
        {
            // base(source) copies the location fields; here the rules are copied. New list
            // instances are built, so adding to or removing from the clone's lists leaves the
            // source's lists unchanged, but the VolumeControl entries themselves are not cloned.
            AutoPlay = source.AutoPlay;

            Floppy = source.Floppy;
            Optical = source.Optical;
            Removable = source.Removable;
            Portable = source.Portable;
            Fixed = source.Fixed;
            Unknown = source.Unknown;
            DefaultListAccess = source.DefaultListAccess;
            PairUSBCDAccess = source.PairUSBCDAccess;

            VolumeList = new List<VolumeControl>();
            foreach (var v in source.VolumeList)
                VolumeList.Add(v);

            PortableList = new List<VolumeControl>();
            foreach (var v in source.PortableList)
                PortableList.Add(v);
        }

        public object Clone()
        {
            // Returns a new policy built by the copy constructor, typed as object for ICloneable.
            return new VolumeLocationPolicy(this);
        }


        /// <summary>
        /// Every rule starts as Inherit and both lists start empty, so a fresh policy takes all its
        /// values from whatever it is merged with.
        /// </summary>
        void Init()
        {
            VolumeList = new List<VolumeControl>();
            PortableList = new List<VolumeControl>();

            Floppy = VolumeAccess.Inherit;
            Optical = VolumeAccess.Inherit;
            Removable = VolumeAccess.Inherit;
            Portable = VolumeAccess.Inherit;
            Fixed = VolumeAccess.Inherit;
            Unknown = VolumeAccess.Inherit;

            AutoPlay = AutoPlayAccess.Inherit;

            DefaultListAccess = VolumeAccess.Inherit;
            PairUSBCDAccess = TriStateBool.inherit;
        }

        public AutoPlayAccess AutoPlay { get; set; }
        public VolumeAccess Fixed { get; set; }
        public VolumeAccess Floppy { get; set; }
        public VolumeAccess Optical { get; set; }
        public VolumeAccess Removable { get; set; }
        public VolumeAccess Portable { get; set; }
        public VolumeAccess Unknown { get; set; }

        // Default access for volumes not in list.
        public VolumeAccess DefaultListAccess { get; set; }

        // Determine whether known CD/DVD drives can be used regardless
        // of the access read/write values of other locations rules.

        public TriStateBool PairUSBCDAccess { get; set; }


        // List of increasingly lower priority rules for specific volumes:
        public List<VolumeControl> VolumeList { get; set; }
        /// <summary>
        /// Checked by Access only for portable-type devices; it is written and read as the
        /// PortableDeviceList element.
        /// </summary>
        public List<VolumeControl> PortableList { get; set; }


        #region ILocationBase

        /// <summary>
        /// Maps a device type to this location's per-class access level; NOCHECK and any unlisted
        /// type both fall back to Unknown.
        /// </summary>
        VolumeAccess AccessByType(int deviceType)
        {
            switch (deviceType)
            {
                case MarshalUSBStorClass.MARSHAL_DT_CDROM:
                    return Optical;
                case MarshalUSBStorClass.MARSHAL_DT_DISK:
                    return Fixed;
                case MarshalUSBStorClass.MARSHAL_DT_FLOPPY:
                    return Floppy;
                case MarshalUSBStorClass.MARSHAL_DT_REMOVABLE:
                    return Removable;
                case MarshalUSBStorClass.MARSHAL_DT_PORTABLE:
                    return Portable;
                case MarshalUSBStorClass.MARSHAL_DT_NOCHECK:
                default:
                    return Unknown;
            }
        }

        /// <summary>
        /// Reduces the class level to a number: zero or DenyAccess gives 2, ReadOnly gives 1,
        /// anything else gives 0. The removable class is adjusted first, so for example a removable
        /// type with ReadOnly set returns 0, not 1.
        /// </summary>
        public uint GlobalAccess(int deviceType)
        {
            VolumeAccess vol = AccessByType(deviceType);

            // When any volume controls exist, a removable class set to zero or DenyAccess is
            // raised to ReadWrite, so removable devices are never given 2 here while the list is
            // non-empty.
            if (VolumeList.Count != 0 && deviceType == MarshalUSBStorClass.MARSHAL_DT_REMOVABLE)
            {
                if (vol == 0 || vol == VolumeAccess.DenyAccess)
                    vol = VolumeAccess.ReadWrite;
            }

            // Removable ReadOnly is always raised to ReadWrite, so the removable type can only
            // return 0 or 2.
            if (deviceType == MarshalUSBStorClass.MARSHAL_DT_REMOVABLE && vol == VolumeAccess.ReadOnly)
            {
                vol = VolumeAccess.ReadWrite;
            }

            if (vol == 0)
                return 2u;
            if (vol == VolumeAccess.DenyAccess)
                return 2u;
            if (vol == VolumeAccess.ReadOnly)
                return 1u;

            return 0u;
        }

        /// <summary>
        /// Decides a device's access in a fixed order: system volume or null device, then
        /// treatAsFixed, then the matching control list, then the per-class level. The first step
        /// that applies returns, and the result records which one decided.
        /// </summary>
        public VolumeAccessMatch Access(bool isSystemVolume, bool treatAsFixed, ManagedDevice device)
        {
            VolumeAccessMatch vam = new VolumeAccessMatch();

            // System volumes and calls with no device always get ReadWrite, before any rule is
            // looked at.
            if (isSystemVolume || device == null)
            {
                vam.SystemAccess = true;
                vam.Access = VolumeAccess.ReadWrite;
                return vam;
            }

            // A volume the caller treats as fixed gets ReadWrite without consulting any rule.
            if (treatAsFixed)
            {
                vam.TreatAsFixed = true;
                vam.Access = VolumeAccess.ReadWrite;
                return vam;
            }

            // Fixed-disk and portable devices skip VolumeList, so a volume control can never
            // restrict them.
            if ((device.DriverType != MarshalUSBStorClass.MARSHAL_DT_DISK) &&
                (device.DriverType != MarshalUSBStorClass.MARSHAL_DT_PORTABLE))
            {
                // The list is ordered highest priority first, so the first control that matches
                // decides the access.
                foreach (VolumeControl vc in VolumeList)
                    if (vc.Matches(device))
                    {
                        vam.Control = vc;
                        vam.Access = vc.Access;
                        return vam;
                    }
            }

            // Checks specifically for Android MTP devices
            if (device.DriverType == MarshalUSBStorClass.MARSHAL_DT_PORTABLE)
            {
                // Same first-match rule, applied to portable devices only.
                foreach (VolumeControl vc in PortableList)
                    if (vc.Matches(device))
                    {
                        vam.Control = vc;
                        vam.Access = vc.Access;
                        return vam;
                    }
            }
            // No control matched, so the class level for the driver type applies, and
            // DefaultAccess marks that a fallback decided.
            vam.Access = AccessByType(device.DriverType);
            vam.DefaultAccess = true;

            return vam;
        }

        #endregion

        #region Serialization

        /// <summary>
        /// The base class creates and returns this location's element; the rules are attached to it
        /// as attributes, with the two control lists as children.
        /// </summary>
        public override XmlNode AddXml(System.Xml.XmlNode parentNode)
        {
            XmlNode xnode;

            xnode = base.AddXml(parentNode);

            // Enums are written as their integer values through a tag table, and ReadXml reads
            // them back through the same tables.
            XmlHelper.AddAttributeAsTag(CONST.AutoPlayTags, "AutoPlay", (int)AutoPlay, xnode);

            XmlHelper.AddAttributeAsTag(Common.VolumePolicyAccessTag, "Floppy", (int)Floppy, xnode);
            XmlHelper.AddAttributeAsTag(Common.VolumePolicyAccessTag, "Optical", (int)Optical, xnode);
            XmlHelper.AddAttributeAsTag(Common.VolumePolicyAccessTag, "Removable", (int)Removable, xnode);
            XmlHelper.AddAttributeAsTag(Common.VolumePolicyAccessTag, "Portable", (int)Portable, xnode);
            XmlHelper.AddAttributeAsTag(Common.VolumePolicyAccessTag, "Fixed", (int)Fixed, xnode);
            XmlHelper.AddAttributeAsTag(Common.VolumePolicyAccessTag, "Unknown", (int)Unknown, xnode);
            XmlHelper.AddAttributeAsTag(Common.VolumePolicyAccessTag, "DefaultListAccess", (int)DefaultListAccess, xnode);
            XmlHelper.AddAttributeAsTSBool("PairUSBCDAccess", PairUSBCDAccess, xnode);

            // These element names must match the names ReadXml looks for, or the lists would be
            // skipped on load.
            VolumeControl.AddList("VolumeList", VolumeList, xnode);
            VolumeControl.AddList("PortableDeviceList", PortableList, xnode);

            return xnode;
        }

        /// <summary>
        /// An empty list writes nothing and returns null, so no empty LocationList element is
        /// produced.
        /// </summary>
        static public XmlNode AddList(List<VolumeLocationPolicy> list, XmlNode parent)
        {
            if (list.Count == 0)
                return null;

            XmlNode xNodeList = XmlHelper.AddElement("LocationList", null, parent, null);

            foreach (VolumeLocationPolicy vl in list)
            {
                vl.AddXml(xNodeList);
            }

            return xNodeList;
        }

        /// <summary>
        /// The reader must be positioned on the Location element itself, because attributes are
        /// read before the loop moves on to child elements.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            // -1 is passed to ReadAttributeAsTag when there is no value found for the attribute;
            // each result is cast straight to the enum.
            AutoPlay = (AutoPlayAccess)XmlHelper.ReadAttributeAsTag(reader, CONST.AutoPlayTags, "AutoPlay", -1);

            Fixed = (VolumeAccess)XmlHelper.ReadAttributeAsTag(reader, Common.VolumePolicyAccessTag, "Fixed", -1);
            Optical = (VolumeAccess)XmlHelper.ReadAttributeAsTag(reader, Common.VolumePolicyAccessTag, "Optical", -1);
            Removable = (VolumeAccess)XmlHelper.ReadAttributeAsTag(reader, Common.VolumePolicyAccessTag, "Removable", -1);
            Portable = (VolumeAccess)XmlHelper.ReadAttributeAsTag(reader, Common.VolumePolicyAccessTag, "Portable", -1);
            Floppy = (VolumeAccess)XmlHelper.ReadAttributeAsTag(reader, Common.VolumePolicyAccessTag, "Floppy", -1);
            Unknown = (VolumeAccess)XmlHelper.ReadAttributeAsTag(reader, Common.VolumePolicyAccessTag, "Unknown", -1);
            DefaultListAccess = (VolumeAccess)XmlHelper.ReadAttributeAsTag(reader, Common.VolumePolicyAccessTag, "DefaultListAccess", -1);

            PairUSBCDAccess = XmlHelper.ReadAttributeAsTSBool(reader, "PairUSBCDAccess", TriStateBool.inherit);

            // Location identity attributes are read by the base class while the reader is still on
            // the element.
            base.ReadAttributes(reader);

            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    // The base class gets the first chance to consume each child element; only
                    // elements it leaves are checked here.
                    if (ReadXmlSubNode(reader) == false)
                    {
                        if (reader.Name == "VolumeList")
                        {
                            VolumeControl.LoadInternal(reader, VolumeList);
                        }
                        else if (reader.Name == "PortableDeviceList")
                        {
                            VolumeControl.LoadInternal(reader, PortableList);
                        }
                        else
                        {
                            // Any other element is skipped: disposing the subtree reader moves the
                            // outer reader past that element and its children.
                            using (XmlReader sreader = reader.ReadSubtree())
                            {
                                // Parse the root element Properties.
                                sreader.Read();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills this instance with one location from a single policy document. The policy-wide
        /// info is always loaded and returned in pi, but the location's rules are merged in only if
        /// a location with this id exists and is enabled; otherwise this instance keeps its Init
        /// values.
        /// </summary>
        public void LoadLocationFrom110(ILogSource iLog, PolicyName pn, string xml, string id, out VolumePolicyInfo pi)
        {
            pi = new VolumePolicyInfo();

            // The policy info is loaded and tagged with the policy name before any location
            // lookup, so the caller receives it even if the location is absent.
            pi.LoadFromPolicy110(iLog, xml, pn);
            pi.AddToMergeList(pn);

            // Load locations from this policy
            List<LocationBase> list = new List<LocationBase>();
            LocationBase.LoadFrom110Xml(iLog, pn, xml, list);

            // Now find the location of interest
            LocationBase loc = LocationBase.Find(list, id);
            // A disabled or missing location contributes no rules.
            if (loc != null && loc.Enabled)  // Check if location is enabled.
            {
                // Set location name/id/msgid
                Name = loc.Name;
                Id = loc.Id;
                MsgId = loc.MsgId;
                SetArrayOrder(loc);

                // We have to add the lists in sort order so the highest priority gets into the list first.
                AddPolicyInfo(iLog, pi);
            }
        }

        /// <summary>
        /// Merge one location's rules across the given policies, in order of priority,
        /// until a policy blocks inheritance.
        /// </summary>
        static public void LoadLocationFromPolicy110(ILogSource iLog, List<PolicyEvent> peList,
            LocationAssignment loc, out VolumePolicyInfo lpi, out VolumeLocationPolicy vl)
        {
            // The result starts from the assignment's id, name and merge list, with every rule
            // still Inherit, so the first policy loaded supplies all concrete values.
            vl = new VolumeLocationPolicy();
            lpi = new VolumePolicyInfo();

            vl.Id = loc.Id;
            vl.Name = loc.Name;
            vl.AddMergeList(loc.GetMergeList);

            // The policy events are pre-sorted in the order in which they should be applied
            // So we need to go through the list and keep inheriting the rules until we encounter
            // a policy with no inheritance flags set.

            foreach (PolicyEvent pevent in peList)
            {
                Service.Log.Write(ZLOG.LogSeverity.Information, iLog, "Loading Policy:{0}/{1}-{2}, Order: {3}, Session: {4}", pevent.PN.Name, pevent.PN.Id, pevent.PN.Version, pevent.PN.Order, pevent.PN.SessionTag);
                // lpi is replaced by the merged info after each policy, so once a merge clears
                // inheritance, every later policy is only logged.
                if (lpi.InheritFromHierarchy)
                {
                    VolumeLocationPolicy vlNew = new VolumeLocationPolicy();
                    VolumePolicyInfo lpiNew = new VolumePolicyInfo();
                    PolicyName pn = new PolicyName(pevent);

                    // Each policy is searched for the same location id that the assignment gave.
                    vlNew.LoadLocationFrom110(iLog, pn, pevent.xml, vl.Id, out lpiNew);
                    VolumeLocationPolicy vlMerged = new VolumeLocationPolicy();
                    // The merge builds a new instance instead of changing vl; Inherit works out
                    // which of the two takes priority.
                    Inherit(iLog, vl, vlNew, vlMerged);

                    VolumePolicyInfo lpiMerged = new VolumePolicyInfo();
                    VolumePolicyInfo.Inherit(iLog, lpi, lpiNew, lpiMerged);

                    // The merged rules and info become the base for the next policy in the list.
                    vl = vlMerged;
                    lpi = lpiMerged;
                }
                else
                {
                    Service.Log.Write(ZLOG.LogSeverity.Information, iLog, "Inheritance blocked for Policy:{0}/{1}-{2}, Order: {3}, Session: {4}", pevent.PN.Name, pevent.PN.Id, pevent.PN.Version, pevent.PN.Order, pevent.PN.SessionTag);
                }
            }
        }

        /// <summary>
        /// Parses every Location element under LocationList into a new list; locations with a null
        /// Id are dropped, and a missing LocationList gives an empty list.
        /// </summary>
        static public void LoadInternal(string policy, out List<VolumeLocationPolicy> list)
        {
            list = new List<VolumeLocationPolicy>();
            bool found;
            using (XmlReader reader = XmlHelper.FindElement(policy, "LocationList", out found))
            {
                if (found)
                {
                    // Moves to the first Location descendant; then ReadToNextSibling walks the
                    // rest at the same depth.
                    if (reader.ReadToDescendant("Location"))
                    {
                        do
                        {
                            VolumeLocationPolicy v = new VolumeLocationPolicy();
                            using (XmlReader lreader = reader.ReadSubtree())
                            {
                                // The subtree reader must be advanced onto the Location element
                                // before ReadXml reads its attributes.
                                lreader.Read();
                                v.ReadXml(lreader);
                                // Don't add it until we complete the full parse because
                                // later elements may specify overrides to the Location policies
                                // found earlier (within one policy file).
                                if (v.Id != null)
                                    list.Add(v);
                            }
                        } while (reader.ReadToNextSibling("Location"));
                    }
                }
            }

            // Only logged; an empty result is not treated as an error.
            if (list.Count == 0)
                Service.Log.Write(ZLOG.LogSeverity.Information, ZLOG.LogCat.RVA, "LoadInternal, no locations found: {0}", policy);
        }

        #endregion


        #region Object Support

        /// <summary>
        /// Merges one policy's info into this location, passing this instance's current values
        /// first. List controls are appended in the order the info holds them, and any control
        /// AddToList reports as dropped is logged.
        /// </summary>
        public void AddPolicyInfo(ILogSource iLog, VolumePolicyInfo pi)
        {
            Fixed = CONST.VolumeAccessWinner(Fixed, pi.Fixed);
            Optical = CONST.VolumeAccessWinner(Optical, pi.Optical);
            Floppy = CONST.VolumeAccessWinner(Floppy, pi.Floppy);
            Removable = CONST.VolumeAccessWinner(Removable, pi.Removable);
            Portable = CONST.VolumeAccessWinner(Portable, pi.Portable);
            Unknown = CONST.VolumeAccessWinner(Unknown, pi.Unknown);
            DefaultListAccess = CONST.VolumeAccessWinner(DefaultListAccess, pi.DefaultListAccess);
            AutoPlay = CONST.AutoPlayWinner(AutoPlay, pi.AutoPlay);
            PairUSBCDAccess = ZESCONST.InheritTriState(PairUSBCDAccess, pi.PairUSBCDAccess);

            foreach (var vc in pi.VolumeList)
            {
                VolumeControl dropped;

                VolumeControl.AddToList(VolumeList, vc, out dropped, false);

                if (dropped != null)
                    Service.Log.Write(ZLOG.LogSeverity.Information, iLog, "Volume Control dropped due to ordering: {0}", dropped);
            }
            foreach (var pc in pi.PortableList)
            {
                VolumeControl dropped;

                VolumeControl.AddToList(PortableList, pc, out dropped, false);

                if (dropped != null)
                    Service.Log.Write(ZLOG.LogSeverity.Information, iLog, "Portable Control dropped due to ordering: {0}", dropped);
            }

            // The info's merge list is added as well, so the result records which policies
            // contributed.
            AddMergeList(pi.GetMergeList);
        }


        /// <summary>
        /// Must run after all merging, since it replaces every remaining Inherit with a concrete
        /// value.
        /// </summary>
        public void FinalizeInheritance()
        {   // Fold "inherit" down to effective rule
            // Each call is given a default as the second value, so a value still at Inherit
            // resolves to that default.
            AutoPlay = CONST.AutoPlayWinner(AutoPlay, AutoPlayAccess.Allow_AutoPlay);
            Fixed = CONST.VolumeAccessWinner(Fixed, VolumeAccess.ReadWrite);
            Optical = CONST.VolumeAccessWinner(Optical, VolumeAccess.ReadWrite);
            Floppy = CONST.VolumeAccessWinner(Floppy, VolumeAccess.ReadWrite);
            Removable = CONST.VolumeAccessWinner(Removable, VolumeAccess.ReadWrite);
            Portable = CONST.VolumeAccessWinner(Portable, VolumeAccess.ReadWrite);
            // Runs after Fixed and Removable are resolved, so Unknown falls back to the final
            // Fixed level and DefaultListAccess to the final Removable level; moving these lines
            // earlier would pass Inherit instead.
            Unknown = CONST.VolumeAccessWinner(Unknown, Fixed);
            DefaultListAccess = CONST.VolumeAccessWinner(DefaultListAccess, Removable);
            PairUSBCDAccess = ZESCONST.InheritTriState(PairUSBCDAccess, TriStateBool.tsFalse);
        }

        /// <summary>
        /// Linear search by Helper.IdEqual; returns the first match or null.
        /// </summary>
        static public VolumeLocationPolicy Find(List<VolumeLocationPolicy> list, string id)
        {
            foreach (VolumeLocationPolicy l in list)
            {
                if (Helper.IdEqual(l.Id, id))
                    return l;
            }
            return null;
        }

        static public bool Equal(VolumeLocationPolicy locA, VolumeLocationPolicy locB)
        {
            // Covers the same instance and two nulls together; a single null is unequal.
            if (locA == locB)
                return true;
            if (locA == null || locB == null)
                return false;

            // Check for not equal.

            if (locA.Name != locB.Name ||
                locA.Id != locB.Id ||
                locA.Fixed != locB.Fixed ||
                locA.Floppy != locB.Floppy ||
                locA.Optical != locB.Optical ||
                locA.Removable != locB.Removable ||
                locA.Portable != locB.Portable ||
                locA.AutoPlay != locB.AutoPlay ||
                locA.Unknown != locB.Unknown ||
                locA.DefaultListAccess != locB.DefaultListAccess ||
                locA.PairUSBCDAccess != locB.PairUSBCDAccess ||
                VolumeControl.Equal(locA.PortableList, locB.PortableList) == false ||
                VolumeControl.Equal(locA.VolumeList, locB.VolumeList) == false)
                return false;

            // All tested and nothing not equal (different)
            return true;
        }

        /// <summary>
        /// Orders the two policies by priority and writes the combination into merge. Each Winner
        /// call gets the higher-priority value first, and control lists are filled with all high
        /// entries before any low ones, so high-priority controls come first and are matched first
        /// by Access.
        /// </summary>
        static void Inherit(ILogSource iLog, VolumeLocationPolicy locA, VolumeLocationPolicy locB, VolumeLocationPolicy merge)
        {
            IOrdering locAOrder, locBOrder;
            // EnsureOrder decides which of the two ranks higher, independent of argument order, so
            // callers may pass either policy first.
            locA.EnsureOrder(locB, out locAOrder, out locBOrder);

            VolumeLocationPolicy locHigh = (VolumeLocationPolicy)locAOrder;
            VolumeLocationPolicy locLow = (VolumeLocationPolicy)locBOrder;

            // Name, id and other location fields are merged by the base class before the volume
            // rules.
            LocationBase.Inherit(iLog, locHigh, locLow, merge);

            //
            // Merge the policies
            //
            merge.AutoPlay = CONST.AutoPlayWinner(locHigh.AutoPlay, locLow.AutoPlay);

            merge.Fixed = CONST.VolumeAccessWinner(locHigh.Fixed, locLow.Fixed);
            merge.Floppy = CONST.VolumeAccessWinner(locHigh.Floppy, locLow.Floppy);
            merge.Optical = CONST.VolumeAccessWinner(locHigh.Optical, locLow.Optical);
            merge.Unknown = CONST.VolumeAccessWinner(locHigh.Unknown, locLow.Unknown);
            merge.Removable = CONST.VolumeAccessWinner(locHigh.Removable, locLow.Removable);
            merge.Portable = CONST.VolumeAccessWinner(locHigh.Portable, locLow.Portable);
            merge.DefaultListAccess = CONST.VolumeAccessWinner(locHigh.DefaultListAccess, locLow.DefaultListAccess);

            merge.PairUSBCDAccess = ZESCONST.InheritTriState(locHigh.PairUSBCDAccess, locLow.PairUSBCDAccess);

            // Sort Volume lists in priority from highest to lowest precedence.
            // Control precendence is based on policy order given the two policies being merged are
            // already sorted by order.

            // High List
            foreach (var h in locHigh.VolumeList)
            {
                VolumeControl dropped;

                VolumeControl.AddToList(merge.VolumeList, h, out dropped, true);

                if (dropped != null)
                    Service.Log.Write(ZLOG.LogSeverity.Information, iLog, "Volume Control dropped due to ordering: {0}", dropped);
            }

            // Low List
            foreach (var l in locLow.VolumeList)
            {
                VolumeControl dropped;

                VolumeControl.AddToList(merge.VolumeList, l, out dropped, true);

                if (dropped != null)
                    Service.Log.Write(ZLOG.LogSeverity.Information, iLog, "Volume Control dropped due to ordering: {0}", dropped);
            }

            // High Portable List
            foreach (var hv in locHigh.PortableList)
            {
                VolumeControl dropped;

                VolumeControl.AddToList(merge.PortableList, hv, out dropped, true);

                if (dropped != null)
                    Service.Log.Write(ZLOG.LogSeverity.Information, iLog, "Volume Control dropped due to ordering: {0}", dropped);
            }

            // Low Portable List
            foreach (var lv in locLow.PortableList)
            {
                VolumeControl dropped;

                VolumeControl.AddToList(merge.PortableList, lv, out dropped, true);

                if (dropped != null)
                    Service.Log.Write(ZLOG.LogSeverity.Information, iLog, "Volume Control dropped due to ordering: {0}", dropped);
            }
        }

        #endregion

    }
}
