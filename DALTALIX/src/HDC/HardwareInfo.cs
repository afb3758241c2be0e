/*
 * Manages device-control rules for one location. HDAuthorized holds the approved items for a
 * single hardware type. HDCLocation pairs one control per hardware type with those approved lists
 * and answers access queries through IsAuthorizedHardware. Both types read their rules from XML,
 * in either the current layout or the 110 policy layout, and write them back through XmlHelper.
 * Policies are combined two at a time: EnsureOrder decides which location counts as first, the
 * controls are merged, and then the first location's controls decide whether the second location's
 * approved lists are kept. LoadLocationFromPolicy110 repeats that merge over a list of policy
 * events.
 */
namespace DALTALIX.HDC {
    using System.Collections.Generic;
    using System.Net.NetworkInformation;
    using System.Xml;
    using DALTALIX.Log;

    /// <summary>
    /// Holds the approved-device items for one hardware type; AddToList keeps at most one item for
    /// each name and MAC pair.
    /// </summary>
    public class HDAuthorized : System.ICloneable {
        public const string XML_APPROVED_LIST = "ApprovedList";

        public HDAuthorized(HardwareType type) {
            this.hType = type;
            this.m_itemList = new List<HDAuthorizedItem>();
        }

        /// <summary>
        /// Only the list is new: the item objects are added by reference, so the clone and the
        /// source share them, and changing an item changes both.
        /// </summary>
        public HDAuthorized(HDAuthorized source) {
            this.hType = source.hType;
            this.m_itemList = new List<HDAuthorizedItem>();
            foreach (HDAuthorizedItem i in source.m_itemList) {
                this.m_itemList.Add(i);
            }
        }

        public object Clone() {
            return new HDAuthorized(this);
        }

        public HardwareType hType { get; set; }

        private List<HDAuthorizedItem> m_itemList;

        /// <summary>
        /// Returns the live list, so a caller that adds to it directly skips the name and MAC check
        /// in AddToList.
        /// </summary>
        public List<HDAuthorizedItem> AuthList {
            get { return this.m_itemList; }
        }

        /// <summary>
        /// Two items count as the same entry when their names are equal ignoring case and
        /// PhysicalAddressCompare returns 0 for their MACs; "UsbKey" with MAC X and "usbkey" with
        /// MAC X are one entry.
        /// </summary>
        public void AddToList(HDAuthorizedItem newItem) {
            HDAuthorizedItem old = null;
            foreach (HDAuthorizedItem i in this.m_itemList) {
                if (string.Compare(i.Name, newItem.Name, true) == 0 && Helper.PhysicalAddressCompare(i.MAC, newItem.MAC) == 0) {
                    old = i;
                    break;
                }
            }
            // With no such entry, the new item is appended as it is.
            if (old == null) {
                this.m_itemList.Add(newItem);
            }
            else {
                IOrdering o1, o2;
                // EnsureOrder puts the pair in order; the new item replaces the old one only when
                // EnsureOrder returns the existing item as the second of the pair, and otherwise
                // the existing item stays.
                old.EnsureOrder(newItem, out o1, out o2);
                HDAuthorizedItem oldHi = (HDAuthorizedItem)o2;
                if ((object)oldHi == (object)old) { // we need to replace
                    // The replacement is removed and then appended, so it moves to the end of the
                    // list rather than keeping its old position.
                    this.m_itemList.Remove(old);
                    this.m_itemList.Add(newItem);
                }
            }
        }

        /// <summary>
        /// Writes one ApprovedList element with the hardware type as a tag name in its Type
        /// attribute, followed by one child written by each item's AddXml.
        /// </summary>
        public void AddXml(XmlNode parent) {
            XmlNode node = XmlHelper.AddElement(XML_APPROVED_LIST, null, parent, null);
            XmlHelper.AddAttributeAsTag(HDCPolicy.HardwareTypeTags, "Type", (int)this.hType, node);
            foreach (HDAuthorizedItem i in this.m_itemList) {
                i.AddXml(node);
            }
        }

        /// <summary>
        /// The hardware type comes from the Type attribute and defaults to 0. Each Approved child
        /// becomes an item, and every other element is skipped.
        /// </summary>
        public static HDAuthorized ReadXml(XmlReader reader) {
            HDAuthorized ha = new HDAuthorized((HardwareType)XmlHelper.ReadAttributeAsTag(reader, HDCPolicy.HardwareTypeTags, "Type", 0));
            using (XmlReader subTree = reader.ReadSubtree()) {
                subTree.Read(); // scroll to root node
                while (subTree.Read()) {
                    if (subTree.NodeType != XmlNodeType.Element) continue;
                    if (subTree.Name == "Approved") {
                        HDAuthorizedItem us = new HDAuthorizedItem();
                        us.ReadXml(reader);
                        ha.m_itemList.Add(us);
                    } else {
                        // Opening and disposing a subtree reader moves past the whole unknown
                        // element, so its descendants are not taken for Approved items.
                        using (XmlReader subTree4 = subTree.ReadSubtree()) {
                            subTree4.Read();
                        }
                    }
                }
            }
            return ha;
    }

        /// <summary>
        /// Reads the 110 layout, where the type is in a HardwareType attribute rather than Type,
        /// and gives each item an array order under the policy name pn.
        /// </summary>
        private static HDAuthorized Read110Xml(XmlReader reader, PolicyName pn) {
            int counter = 0;
            HDAuthorized auth = new HDAuthorized((HardwareType)XmlHelper.ReadAttributeAsTag(reader, HDCPolicy.HardwareTypeTags, "HardwareType", 0));
            using (XmlReader subtree = reader.ReadSubtree()) {
                subtree.Read(); // scroll to root node
                while (subtree.Read()) {
                    if (subtree.NodeType != XmlNodeType.Element) continue;
                    if (subtree.Name == "Approved") {
                        HDAuthorizedItem us = new HDAuthorizedItem();
                        us.ReadXml(reader);
                        // The counter is shared by every item of this list and passed by
                        // reference, so each item's order is set from the same running count.
                        us.SetArrayOrder(pn, ref counter);
                        auth.m_itemList.Add(us);
                    } else {
                        using (XmlReader subTree = subtree.ReadSubtree()) {
                            subTree.Read();
                        }
                    }
                }
            }
            return auth;
        }

        /// <summary>
        /// Searches the XML for an ESMPolicy element and appends one HDAuthorized to list for each
        /// ApprovedList found under it. The list is left unchanged when no ESMPolicy element is
        /// found.
        /// </summary>
        public static void LoadFrom110Xml(string xml, PolicyName pn, List<HDAuthorized> list) {
            bool found;
            using (XmlReader reader = XmlHelper.FindElement(xml, "ESMPolicy", out found)) {
                if (found) {
                        reader.Read(); // scroll to root node
                        while (reader.Read()) {
                            if (reader.NodeType != XmlNodeType.Element) continue;
                                if (reader.Name == XML_APPROVED_LIST) {
                                    HDAuthorized itemList = Read110Xml(reader, pn);
                                    list.Add(itemList);
                                }
                                else {
                                    using (XmlReader sreader = reader.ReadSubtree()) {
                                        sreader.Read();
                                    }
                                }
                        }
                }
            }
        }

        /// <summary>
        /// Lists with no items are skipped, so an empty approved list writes no element at all.
        /// </summary>
        public static void AddXml(XmlNode parent, List<HDAuthorized> list) {
            foreach (HDAuthorized authorized in list) {
                if (authorized.m_itemList.Count > 0) {
                    authorized.AddXml(parent);
                }
            }
        }
 
        /// <summary>
        /// Starts from clones of listA and then folds in listB. Where controlListA holds a control
        /// for a hardware type with any access other than nochange, listB's items for that type are
        /// dropped and a warning is logged for each one. Otherwise they are merged into A's list
        /// for that type through AddToList, or cloned in whole when A has no list for that type.
        /// </summary>
        public static List<HDAuthorized> Inherit(ILogSource iLog, List<HDControl> controlListA, List<HDAuthorized> listA, 
            List<HDControl> controlListB, List<HDAuthorized> listB) {
            List<HDAuthorized> auth = new List<HDAuthorized>();
            foreach (HDAuthorized ha in listA) {
                auth.Add((HDAuthorized)ha.Clone());
            }
            // validate hardware are allowed for each specific control
            foreach (HDAuthorized hda in listB) {
                // An empty B list adds nothing and logs nothing.
                if (hda.m_itemList.Count == 0) continue;
                HDControl ctl = controlListA.Find(delegate(HDControl h) { return h.hType == hda.hType; });
                // A missing control and a nochange control both mean that A sets nothing for this
                // hardware type, so the approved items from B carry over.
                if (ctl == null || ctl.Access == HardwareAccess.nochange) {
                    HDAuthorized ih = auth.Find(delegate(HDAuthorized h) { return h.hType == hda.hType; });
                    if (ih != null) {
                        // need to evaluate and replace if the first is the same
                        foreach (HDAuthorizedItem m in hda.m_itemList) {
                            ih.AddToList(m);
                        }
                    }
                    else {
                        auth.Add((HDAuthorized)hda.Clone());
                    }
                } else {
                    // Log the lists that are lost.
                    foreach (HDAuthorizedItem m in hda.m_itemList) {
                        // One warning for each lost item, naming the hardware type and the policy
                        // name, id, version, order and session tag recorded on that item.
                        Service.Log.Write(LogSeverity.Warning, iLog, "Authorization list lost for hardware: {0}, Policy:{1}/{2}-{3}, Order: {4}, Session: {5}",
                        TagList.Find(HDCPolicy.HardwareTypeTags, (int)hda.hType), m.PN.Name, m.PN.Id, m.PN.Version, m.PN.Order, m.PN.SessionTag);
                    }
                }
            }
            return auth;
        }
    }

    /// <summary>
    /// A location holds its controls, at most one for each hardware type, and its approved lists.
    /// Access checks, XML reading and writing, and policy inheritance all work on these two lists.
    /// </summary>
    public class HDCLocation : LocationBase, System.ICloneable {

        private void Init() {
            this.m_controls = new List<HDControl>();
            this.m_authorized = new List<HDAuthorized>();
        }
        public HDCLocation(string id) : base(id) {
            this.Init();
        }
        public HDCLocation() {
            this.Init();
        }

        /// <summary>
        /// Copies in depth: every control and every approved list is cloned, but each approved list
        /// still shares its item objects with the source.
        /// </summary>
        public HDCLocation(HDCLocation source) : base(source) {
            this.Init();
            foreach (HDControl c in source.m_controls) {
                this.m_controls.Add((HDControl)c.Clone());
            }
            foreach (HDAuthorized a in source.m_authorized) {
                this.m_authorized.Add((HDAuthorized)a.Clone());
            }
        }

        public object Clone() {
            return new HDCLocation(this);
        }

        private List<HDControl> m_controls { get; set; }

        /// <summary>
        /// A control that has the same hardware type is removed first, so the new one replaces it
        /// and goes to the end of the list.
        /// </summary>
        public void AddControl(HDControl control) {
            // remove duplicates
            HDControl dup = null;
            foreach (HDControl l in this.m_controls) {
                if (l.hType == control.hType) {
                    dup = l;
                    break;
                }
            }
            if (dup != null) {
                this.m_controls.Remove(dup);
            }
            this.m_controls.Add(control);
        }

        public HDControl GetControl(HardwareType hType) {
            foreach (HDControl c in this.m_controls) {
                if (c.hType == hType) {
                    return c;
                }
            }
            return null;
        }

        /// <summary>
        /// A hardware type with no control is enabled by default.
        /// </summary>
        public HardwareAccess Access(HardwareType htype) {
            HDControl ctl = this.GetControl(htype);
            if (ctl == null) {
                return HardwareAccess.enable;
            }
            return ctl.Access;
        }

        /// <summary>
        /// Returns null when no control exists for the type.
        /// </summary>
        public List<string> OnDisableMsg(HardwareType htype) {
            HDControl ctl = this.GetControl(htype);
            if (ctl == null) {
                return null;
            }
            return ctl.OnDisabledMsg;
        }

        private List<HDAuthorized> m_authorized { get; set; }

        /// <summary>
        /// Returns the first approved list for the type, or null when there is none.
        /// </summary>
        public HDAuthorized GetAuthorized(HardwareType hType) {
            foreach (HDAuthorized a in this.m_authorized) {
                if (a.hType == hType) {
                    return a;
                }
            }
            return null;
        }

        /// <summary>
        ///  Return Value: disable == hardware disabled by its control or no approved item matched (denyAuthItemMatch true),
        ///  enable == approved (an approved item matched, or defaultAllowAccessMatch true when no approved list exists)
        /// </summary>
        public HardwareAccess IsAuthorizedHardware(HardwareType hType, string description, string friendlyName, PhysicalAddress macAddress, out bool defaultAllowAccessMatch, out HDControl controlMatch, out bool denyAuthItemMatch, out HDAuthorizedItem authorizer) {
            // The out values tell the caller which rule decided the result: the control, the
            // default allow, an approved item, or the deny when no item matched.
            defaultAllowAccessMatch = false;
            denyAuthItemMatch = false;
            HardwareAccess ret = HardwareAccess.enable;
            authorizer = null;

            controlMatch = this.GetControl(hType);
            // A disabling control decides the result before any approved list is looked at.
            if (controlMatch != null && controlMatch.Access == HardwareAccess.disable) {
                return controlMatch.Access;
            }
            // Any other control is cleared, so controlMatch is only non-null when that control
            // disabled the hardware.
            controlMatch = null;

            // next authorization check
            HDAuthorized auth = this.GetAuthorized(hType);
            // When the type has no approved list, or the list is empty, access is allowed, and
            // defaultAllowAccessMatch marks that nothing was checked.
            if (auth == null || auth.AuthList.Count == 0) {
                defaultAllowAccessMatch = true;
                return ret;
            }

            if (auth == null || auth.AuthList.Count == 0) {
                defaultAllowAccessMatch = true;
                return ret;
            }
            // The first item that matches wins. Example: an item named "storage" matches the
            // description "USB Mass Storage Device" because IndexOf ignores case. When an item has
            // a Name, description and friendlyName must not be null.
            foreach (HDAuthorizedItem a in auth.AuthList) {
                bool match = false;
                if (a.Name != null) {
                    if (description.IndexOf(a.Name, System.StringComparison.InvariantCultureIgnoreCase) >= 0) {
                        match = true;
                    }
                    if (!match && friendlyName.IndexOf(a.Name, System.StringComparison.InvariantCultureIgnoreCase) >= 0) {
                        match = true;
                    }
                }
                // A MAC match counts only when the item has AuthMAC set; it can match even when
                // the name did not.
                if (a.AuthMAC && Helper.PhysicalAddressCompare(a.MAC, macAddress) == 0) {
                    match = true;
                }
                if (match) {
                    authorizer = a;
                    return ret;
                }
            }
            // An approved list exists but no item in it matched, so the hardware is denied.
            denyAuthItemMatch = true;
            return HardwareAccess.disable;
        }


        /// <summary>
        /// Turns every nochange control into enable, then puts control1394, when it is given, in
        /// place of any firewire control.
        /// </summary>
        public void FinalizeInheritance(HDControl control1394) {
            HDControl attrib1394 = null;
            foreach (HDControl control in this.m_controls) {
                if (control.Access == HardwareAccess.nochange) {
                    control.Access = HardwareAccess.enable;
                }
                if (control.hType == HardwareType.firewire) {
                    attrib1394 = control;
                }
            }
            // The nochange loop has already run, so control1394 is added with its access exactly
            // as the caller set it.
            if (control1394 != null) {
                if (attrib1394 != null) {
                    // This will remove the Attributes for 1394 and use the Control 1394 instead...
                    this.m_controls.Remove(attrib1394);
                }
                this.m_controls.Add(control1394);
            }
        }

        /// <summary>
        /// Writes the base location element, then ControlList and the ApprovedList elements only
        /// when they are not empty.
        /// </summary>
        public override System.Xml.XmlNode AddXml(System.Xml.XmlNode parentNode) {
            XmlNode newElement = base.AddXml(parentNode);

            if (this.m_controls.Count > 0) {
                HDControl.AddXml(newElement, this.m_controls);
            }
            if (this.m_authorized.Count > 0) {
                HDAuthorized.AddXml(newElement, this.m_authorized);
            }
            return newElement;
        }

        /// <summary>
        /// Reads the base attributes, then handles each element in turn.
        /// </summary>
        public void ReadXml(XmlReader reader) {
            base.ReadAttributes(reader);
            while (reader.Read()) {
                if (reader.NodeType != XmlNodeType.Element) continue;
                // ReadXmlSubNode gets each element first; only the elements it does not consume
                // are handled by the switch.
                if (!ReadXmlSubNode(reader)) {
                    switch (reader.Name) {
                        case "ControlList":
                            HDControl.ReadXml(reader, this.m_controls);
                            break;
                        case "ApprovedList":
                            HDAuthorized authorized = HDAuthorized.ReadXml(reader);
                            this.m_authorized.Add(authorized);
                            break;
                        default:
                            using (XmlReader subTree = reader.ReadSubtree()) {
                                subTree.Read();
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns null and writes nothing when the list is empty.
        /// </summary>
        public static XmlNode AddXml(List<HDCLocation> list, XmlNode parent) {
            if (list.Count == 0) return null;
            XmlNode newElement = XmlHelper.AddElement("LocationList", null, parent, null);
            foreach (LocationBase l in list) {
                l.AddXml(newElement);
            }
            return newElement;
        }

        /// <summary>
        /// Always sets list to a new list; a location whose XML gives no Id is dropped.
        /// </summary>
        public static void Load(string policy, out List<HDCLocation> list) {
            list = new List<HDCLocation>();
            bool found;
            using (XmlReader reader = XmlHelper.FindElement(policy, "LocationList", out found)) {
                if (found && reader.ReadToDescendant("Location")) {
                    do {
                        HDCLocation location = new HDCLocation();
                        // Each Location is read through its own subtree reader so that
                        // location.ReadXml cannot read past the end of that element.
                        using (XmlReader subTree = reader.ReadSubtree()) {
                            subTree.Read();
                            location.ReadXml(subTree);
                            if (location.Id != null) {
                                list.Add(location);
                            }
                        }
                    } while ( reader.ReadToNextSibling("Location"));
                }
            }
            if (list.Count == 0) {
                // The warning logs the whole policy text when no location was loaded.
                Service.Log.Write(LogSeverity.Warning, LogCat.TOP, "LoadInternal, no locations found: {0}", policy);
            }
        }

        /// <summary>
        /// Both merges use this location's own controls, because m_controls is replaced only after
        /// the approved lists have been merged; swapping these lines would filter the approved
        /// lists by the merged controls.
        /// </summary>
        public void Inherit(ILogSource iLog, PolicyInfo pi, List<HDControl> controlList, List<HDAuthorized> authList) {
            AddMergeList(pi.GetMergeList);
            List<HDControl> hclist = HDControl.Inherit(iLog, this.m_controls, controlList);
            List<HDAuthorized> halist = HDAuthorized.Inherit(iLog,this.m_controls, this.m_authorized, controlList, authList);
            this.m_controls = hclist;
            this.m_authorized = halist;
        }

        /// <summary>
        /// EnsureOrder picks which location counts as A. A's controls then decide which of B's
        /// approved lists survive, and merge gets the result.
        /// </summary>
        public static void Inherit(ILogSource iLog, HDCLocation locA, HDCLocation locB, HDCLocation merge) {
            IOrdering ordA, ordB;
            locA.EnsureOrder(locB, out ordA, out ordB);
            HDCLocation hclA = (HDCLocation)ordA;
            HDCLocation hclB = (HDCLocation)ordB;
            LocationBase.Inherit(iLog, hclA, hclB, merge);
            merge.m_controls = HDControl.Inherit(iLog, hclA.m_controls, hclB.m_controls);
            merge.m_authorized = HDAuthorized.Inherit(iLog, hclA.m_controls, hclA.m_authorized, hclB.m_controls, hclB.m_authorized);
        }

        /// <summary>
        /// Loads the policy info and adds pn to its merge list. The location data is filled in only
        /// when a location with the assigned id exists and is enabled.
        /// </summary>
        public void LoadLocationFrom110(ILogSource iLog, PolicyName pn, string xml, LocationAssignment assign, out PolicyInfo pi) {
            pi = new PolicyInfo();
            pi.LoadFromPolicy110(iLog, xml, pn);
            pi.AddToMergeList(pn);
            List<LocationBase> list11 = new List<LocationBase>();
            LocationBase.LoadFrom110Xml(iLog, pn, xml, list11);
            LocationBase lb = LocationBase.Find(list11, assign.Id);
            if (lb != null && lb.Enabled) {
                this.Name = lb.Name;
                this.Id = lb.Id;
                this.MsgId = lb.MsgId;
                this.SetArrayOrder(lb);
                List<HDControl> list = new List<HDControl>();
                // The controls and approved lists are read from the whole policy XML with the same
                // pn, so the order values match those set on the location.
                HDControl.LoadFrom110Xml(xml, pn, list);
                this.m_controls = list;
                List<HDAuthorized> authList = new List<HDAuthorized>();
                HDAuthorized.LoadFrom110Xml(xml, pn, authList);
                this.m_authorized = authList;
            }
        }

        /// <summary>
        /// Starts from an empty location that has the assignment's id, name and merge list. Each
        /// policy event is loaded into a new location, and both the policy info and the location
        /// are merged into new objects that replace the running ones.
        /// </summary>
        public static void LoadLocationFromPolicy110(ILogSource iLog, List<PolicyEvent> peList, LocationAssignment assign, out PolicyInfo hdcPi, out HDCLocation hdcLoc) {
            hdcLoc = new HDCLocation();
            hdcPi = new PolicyInfo();
            hdcLoc.Id = assign.Id;
            hdcLoc.Name = assign.Name;
            hdcLoc.AddMergeList(assign.GetMergeList);
            foreach (PolicyEvent pe in peList) {
                Service.Log.Write(LogSeverity.Warning, iLog, "Loading Policy:{0}/{1}-{2}, Order: {3}, Session: {4}", pe.PN.Name, pe.PN.Id, pe.PN.Version, pe.PN.Order, pe.PN.SessionTag);
                // hdcPi changes only in this branch, so once InheritFromHierarchy is false, every
                // event after that is skipped and logged.
                if (hdcPi.InheritFromHierarchy) {
                    HDCLocation level = new HDCLocation();
                    PolicyInfo pol = new PolicyInfo();
                    PolicyName pn = new PolicyName(pe);
                    level.LoadLocationFrom110(iLog, pn, pe.xml, assign, out pol);
                    PolicyInfo dstPi = new PolicyInfo();
                    PolicyInfo.Inherit(iLog, hdcPi, pol, dstPi);
                    hdcPi = dstPi;
                    HDCLocation dst = new HDCLocation();
                    HDCLocation.Inherit(iLog, hdcLoc, level, dst);
                    hdcLoc = dst;
                } else {
                    Service.Log.Write(LogSeverity.Warning, iLog, "Inheritance blocked for Policy:{0}/{1}-{2}, Order: {3}, Session: {4}", pe.PN.Name, pe.PN.Id, pe.PN.Version, pe.PN.Order, pe.PN.SessionTag);
                }
            }
        }

        /// <summary>
        /// Returns the first location whose Id matches by Helper.IdEqual, or null.
        /// </summary>
        public static HDCLocation Find(List<HDCLocation> list, string id) {
            foreach (HDCLocation l in list) {
                if (Helper.IdEqual(l.Id, id)) {
                    return l;
                }
            }
            return null;
        }

    }
}
