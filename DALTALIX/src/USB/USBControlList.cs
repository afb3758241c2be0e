/*
 * Holds a USB policy's access rules in two lists, per-class shortcut rules (MacroControlList) and
 * detailed filter rules (ControlList), plus bus-wide and default access values. Rules come in from
 * the list's own XML format (ReadXml, written back by AddXml) or from an ESMPolicy document
 * (LoadPolicy110). Inherit merges two lists: EnsureOrderOrSwapIfConflict picks the winner, then
 * the loser's values fill the winner's Inherit fields and its rules pass through
 * AddControl/AddMacroControl, where conflicting rules are settled by USBControl.EnsureOrder. After
 * all merges, FinalizeInheritance and FinalizeAccess replace any leftover Inherit values.
 * ForEachMatch and FindMatch then test a device against the shortcut rules first and the filter
 * rules second.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using DALTALIX.Log;

namespace DALTALIX.USB
{
    public class USBControlList : ICloneable
    {
        /// <summary>
        /// Every access value starts as Inherit so that a later merge can fill it from the other
        /// list, and FinalizeInheritance can default whatever is still unset.
        /// </summary>
        public USBControlList()
        {
            BusAccess = USBBusAccess.Inherit;
            AccessType = USBAccess.Inherit;
            ControlList = new List<USBControl>();
            MacroControlList = new List<USBControl>();
            ConflictResolution = PolicyConflictResolution.any;
            PolicyType = PolicyType.device;
            Order = int.MaxValue; // we are recording a number from policy.  Start with MaxValue to ensure policies that we couldn't apply order wouldn't win.
        }

        /// <summary>
        /// Deep copy: both lists are new, and each rule is rebuilt through USBControl's copy
        /// constructor, so adding or removing rules on the copy leaves the source's lists
        /// untouched.
        /// </summary>
        public USBControlList(USBControlList source)
        {
            BusAccess = source.BusAccess;
            AccessType = source.AccessType;
            ControlList = new List<USBControl>();
            foreach (USBControl src in source.ControlList)
            {
                ControlList.Add(new USBControl(src));
            }
            MacroControlList = new List<USBControl>();
            foreach (USBControl src in source.MacroControlList)
            {
                MacroControlList.Add(new USBControl(src));
            }
            ConflictResolution = source.ConflictResolution;
            PolicyType = source.PolicyType;
            Order = source.Order;
        }

        #region ICloneable Members

        public object Clone()
        {
            return new USBControlList(this);
        }

        #endregion

        public USBBusAccess BusAccess { get; set; }
        public USBAccess AccessType { get; set; }
        public PolicyConflictResolution ConflictResolution { get; set; }
        public PolicyType PolicyType { get; set; }
        public int Order { get; set; }

        /// <summary>
        /// Per-class shortcut rules; ForEachMatch reports at most one of these, and checks them
        /// before ControlList.
        /// </summary>
        public List<USBControl> MacroControlList { get; private set; }
        /// <summary>
        /// Adds a rule unless an existing one is Same as it, or, when checkSubset is set,
        /// IsSubsetOf it; only the first such rule is used. USBControl.EnsureOrder then decides
        /// between the two. loser stays null when the rule is simply appended; otherwise it is
        /// whichever rule was dropped, which may be the incoming one.
        /// </summary>
        public void AddMacroControl(USBControl control, out USBControl loser, bool checkSubset)
        {
            loser = null;
            // first see if there is an exact match.
            USBControl targetMatch = null;
            foreach (USBControl filter in MacroControlList)
            {
                if (filter.Same(control) || (checkSubset && filter.IsSubsetOf(control)))
                {
                    targetMatch = filter;
                    break;
                }
            }

            if (targetMatch == null)
            {
                MacroControlList.Add(control);
                return;
            }
            IOrdering winnerIOrdering;
            IOrdering loserIOrdering;
            targetMatch.EnsureOrder(control, out winnerIOrdering, out loserIOrdering);
            USBControl winner = (USBControl)winnerIOrdering;
            USBControl loserUSBControl = (USBControl)loserIOrdering;
            loser = loserUSBControl;
            // The winning rule goes at the end of the list rather than in the old rule's slot, so
            // after a replacement the list order no longer reflects load order.
            if (winner != targetMatch)
            {
                MacroControlList.Remove(targetMatch);
                MacroControlList.Add(winner);
            }
        }
        /// <summary>
        /// Same as the overload above, but writes a warning naming any rule that was dropped.
        /// </summary>
        public void AddMacroControl(ILogSource iLog, USBControl control, bool checkSubset)
        {
            USBControl loser;
            AddMacroControl(control, out loser, checkSubset);
            if (loser != null)
            {
                Service.Log.Write(LogSeverity.Warning, iLog, "USB Macro Control dropped due to ordering/conflict resolution: {0}", loser);
            }
        }

        /// <summary>
        /// Always passes checkSubset as true, so a merged rule also collides with an existing rule
        /// that IsSubsetOf it, not only with an identical one.
        /// </summary>
        public void AddToMacroList(ILogSource iLog, List<USBControl> list)
        {
            foreach (USBControl control in list)
            {
                AddMacroControl(iLog, control, true);
            }
        }

        public List<USBControl> ControlList { get; private set; }
        /// <summary>
        /// Same conflict handling as AddMacroControl, applied to ControlList.
        /// </summary>
        public void AddControl(USBControl control, out USBControl loser, bool checkSubset)
        {
            loser = null;
            // first see if there is an exact match.
            USBControl targetMatch = null;
            foreach (USBControl filter in ControlList)
            {
                if (filter.Same(control) || (checkSubset && filter.IsSubsetOf(control)))
                {
                    targetMatch = filter;
                    break;
                }
            }

            if (targetMatch == null)
            {
                ControlList.Add(control);
                return;
            }
            // Written for every conflict, before EnsureOrder picks a winner, so it records each
            // collision and not only the ones where a rule is actually replaced.
            Service.Log.Write(LogSeverity.Warning, LogCat.Usb,
          "In USBControlList:AddControl with USB Control ArrayOrder of: {0} and PN.Order value of: {1}", control.ArrayOrder, control.PN.Order);
            IOrdering winnerIOrdering;
            IOrdering loserIOrdering;
            targetMatch.EnsureOrder(control, out winnerIOrdering, out loserIOrdering);
            USBControl winner = (USBControl)winnerIOrdering;
            USBControl loserUSBControl = (USBControl)loserIOrdering;
            loser = loserUSBControl;
            if (winner != targetMatch)
            {
                ControlList.Remove(targetMatch);
                ControlList.Add(winner);
            }
        }
        public void AddControl(ILogSource iLog, USBControl control, bool checkSubset)
        {
            USBControl loser;
            AddControl(control, out loser, checkSubset);
            if (loser != null)
            {
                Service.Log.Write(LogSeverity.Warning, iLog, "USB Control dropped due to ordering/conflict resolution: {0}", loser);
            }
        }

        /// <summary>
        /// Merges another list's filter rules into this one with subset checks. A deviceLast rule
        /// has its PN.Order lowered by one first, so EnsureOrder sees it one step lower. Because
        /// each item is the caller's object, the change stays on that rule after this call.
        /// </summary>
        public void AddToList(ILogSource iLog, List<USBControl> list)
        {
            foreach (USBControl control in list)
            {
                if (control.ConflictResolution == PolicyConflictResolution.deviceLast)
                    control.PN.Order -= 1;
                AddControl(iLog, control, true);
            }
        }

        /// <summary>
        /// Writes the lists in the layout ReadXml reads: optional BusAccess/Access attributes on
        /// the node, then "Controls" and "Macros" sections. A section is left out when its list is
        /// empty.
        /// </summary>
        public XmlNode AddXml(XmlNode parentNode, bool addAccessAttributes = true, String nodeName="ControlList")
        {
            XmlNode node = XmlHelper.AddElement(nodeName, "", parentNode);
            if (addAccessAttributes)
            {
                XmlHelper.AddAttributeAsTag(CONST.USBBusAccessList, "BusAccess", (int)BusAccess, node);
                XmlHelper.AddAttributeAsTag(CONST.USBAccessList, "Access", (int)AccessType, node);
            }
            if (ControlList.Count > 0)
            {
                XmlNode controlNode = XmlHelper.AddElement("Controls", "", node);
                foreach (USBControl subControl in ControlList)
                {
                    subControl.AddXml(controlNode, addAccessAttributes);
                }
            }
            if (MacroControlList.Count > 0)
            {
                XmlNode controlNode = XmlHelper.AddElement("Macros", "", node);
                foreach (USBControl subControl in MacroControlList)
                {
                    subControl.AddXml(controlNode, addAccessAttributes);
                }
            }
            return node;
        }

        /// <summary>
        /// The reader must sit on the list's own element, because the attributes are read before
        /// the subtree is opened. Missing attributes take the given defaults, and both lists are
        /// cleared first, so this replaces the current content rather than adding to it.
        /// </summary>
        public void ReadXml(XmlReader reader, USBAccess defaultAccess = USBAccess.Inherit, USBBusAccess defaultBusAccess = USBBusAccess.Inherit)
        {
            BusAccess = (USBBusAccess)XmlHelper.ReadAttributeAsTag(reader, CONST.USBBusAccessList, "BusAccess", ((int)defaultBusAccess));
            AccessType = (USBAccess)XmlHelper.ReadAttributeAsTag(reader, CONST.USBAccessList, "Access", ((int)defaultAccess));
            ControlList.Clear();
            MacroControlList.Clear();
            using (XmlReader subTree = reader.ReadSubtree())
            {
                if (subTree.Read()) // move to start element for the base node.
                {
                    while (subTree.Read())
                    {
                        // Only elements are checked. For an unknown element, opening and disposing
                        // a subtree reader leaves the reader on that element's end, so its
                        // children are never taken for "Controls" or "Macros" sections.
                        if (subTree.NodeType == XmlNodeType.Element)
                        {
                            if (subTree.Name == "Controls")
                            {
                                USBControl.ReadXmlList(subTree, ControlList, defaultAccess);
                            }
                            else if (subTree.Name == "Macros")
                            {
                                USBControl.ReadXmlList(subTree, MacroControlList, defaultAccess);
                            }
                            else
                            {
                                // unknown subsection at this level. Skip.
                                using (XmlReader skipString = subTree.ReadSubtree())
                                {
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns each "Filter" child into a rule stamped with this list's ConflictResolution,
        /// PolicyType and Order. Rules are added without subset checks, so only Same duplicates
        /// collide. arrayOrder is a by-value copy, so the numbers SetArrayOrder hands out here are
        /// not seen by the caller.
        /// </summary>
        public void ReadPolicy110Xml(ILogSource iLog, PolicyName pn, int arrayOrder, XmlReader reader, USBAccess defaultAccess = USBAccess.Inherit)
        {
            using (XmlReader subTree = reader.ReadSubtree())
            {
                if (subTree.ReadToDescendant("Filter"))
                {
                    do
                    {
                        USBControl filterList = new USBControl();
                        filterList.ReadPolicy110Xml(reader, defaultAccess);
                        filterList.SetArrayOrder(pn, ref arrayOrder);
                        filterList.ConflictResolution = ConflictResolution;
                        filterList.PolicyType = PolicyType;
                        filterList.Order = Order;
                        // A filter with no access of its own has nothing to enforce, so it is
                        // logged and not kept.
                        if (filterList.Access == USBAccess.Inherit)
                        {
                            Service.Log.Write(LogSeverity.Warning, iLog, "Dropped from control list because access is set to inhert: {0}", filterList);
                        }
                        else
                        {
                            AddControl(iLog, filterList, false);
                        }
                    }
                    while (subTree.ReadToNextSibling("Filter"));
                }
            }
        }

        /// <summary>
        /// Reads an ESMPolicy document. The root's attributes give bus access, default access and
        /// four class shortcuts; then, if filter lists are enabled, it reads each "FilterList" in
        /// the rest of the document. When no ESMPolicy element is found, only the filter list is
        /// reset.
        /// </summary>
        public void LoadPolicy110(ILogSource iLog, string xml, PolicyName pn)
        {
            int arrayIndex = 0;
            // Only ControlList is replaced here; the shortcut rules below are appended to whatever
            // MacroControlList already holds.
            ControlList = new List<USBControl>();
            bool foundESMPolicy;
            using (XmlReader subTree = XmlHelper.FindElement(xml, "ESMPolicy", out foundESMPolicy))
            {
                if (foundESMPolicy)
                {
                    BusAccess = (USBBusAccess)XmlHelper.ReadAttributeAsTag(subTree, CONST.Policy110USBBusAccessList, "BusAccess", -1);
                    AccessType = (USBAccess)XmlHelper.ReadAttributeAsTag(subTree, CONST.Policy110USBAccessList, "DefaultAccess", -1);
                    USBAccess hidAccess;
                    hidAccess = (USBAccess)XmlHelper.ReadAttributeAsTag(subTree, CONST.Policy110USBAccessList, "HIDAccess", -1);
                    USBAccess msAccess = (USBAccess)XmlHelper.ReadAttributeAsTag(subTree, CONST.Policy110USBAccessList, "MassStorageAccess", -1);
                    USBAccess printAccess = (USBAccess)XmlHelper.ReadAttributeAsTag(subTree, CONST.Policy110USBAccessList, "PrintingAccess", -1);
                    USBAccess imagingAccess = (USBAccess)XmlHelper.ReadAttributeAsTag(subTree, CONST.Policy110USBAccessList, "ImagingAccess", -1);
                    // Each shortcut attribute not set to Inherit becomes one macro rule that
                    // matches on a single DeviceClass number only. These rules are added directly,
                    // with no conflict check. arrayIndex passes by ref, so each later rule's
                    // ArrayOrder continues from where SetArrayOrder left it.
                    if (hidAccess != USBAccess.Inherit)
                    {
                        USBControl filterList = new USBControl();
                        filterList.Access = hidAccess;
                        filterList.DeviceClass = 3;
                        filterList.SetArrayOrder(pn, ref arrayIndex);
                        filterList.ConflictResolution = ConflictResolution;
                        filterList.PolicyType = PolicyType;
                        filterList.Order = Order;
                        MacroControlList.Add(filterList);
                    }
                    if (msAccess != USBAccess.Inherit)
                    {
                        USBControl filterList = new USBControl();
                        filterList.Access = msAccess;
                        filterList.DeviceClass = 8;
                        filterList.SetArrayOrder(pn, ref arrayIndex);
                        filterList.ConflictResolution = ConflictResolution;
                        filterList.PolicyType = PolicyType;
                        filterList.Order = Order;
                        MacroControlList.Add(filterList);
                    }
                    if (printAccess != USBAccess.Inherit)
                    {
                        USBControl filterList = new USBControl();
                        filterList.Access = printAccess;
                        filterList.DeviceClass = 7;
                        filterList.SetArrayOrder(pn, ref arrayIndex);
                        filterList.ConflictResolution = ConflictResolution;
                        filterList.PolicyType = PolicyType;
                        filterList.Order = Order;
                        MacroControlList.Add(filterList);
                    }
                    if (imagingAccess != USBAccess.Inherit)
                    {
                        USBControl filterList = new USBControl();
                        filterList.Access = imagingAccess;
                        filterList.DeviceClass = 6;
                        filterList.SetArrayOrder(pn, ref arrayIndex);
                        filterList.ConflictResolution = ConflictResolution;
                        filterList.PolicyType = PolicyType;
                        filterList.Order = Order;
                        MacroControlList.Add(filterList);
                    }
                    // The filter list is read when EnableFilterList is missing, and skipped only
                    // when it is explicitly false.
                    if(XmlHelper.ReadAttributeAsBool(subTree, "EnableFilterList", true))
                    {
                        // find _all_ the filters
                        while (subTree.Read())
                        {
                            if (subTree.NodeType == XmlNodeType.Element)
                            {
                                if (subTree.Name == "FilterList")
                                {
                                    // arrayIndex is passed by value, so every FilterList section
                                    // starts numbering at the value left after the shortcut rules.
                                    // For example, with two shortcut rules created, each section
                                    // starts from the index that follows them.
                                    ReadPolicy110Xml(iLog, pn, arrayIndex, subTree);
                                }
                                else
                                {
                                    // Opening and disposing a subtree reader skips the whole
                                    // unrelated element, so the loop only meets FilterList
                                    // elements at their start.
                                    using (subTree.ReadSubtree())
                                    {
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Puts the list that should take precedence into winner. Policy types and conflict modes
        /// are checked only when the types differ and one of them is device. In that case controlA
        /// is the device list, and its mode decides: deviceOnly or deviceLast makes it the winner
        /// outright. userOnly or userLast makes the other list win when that list's PolicyType is
        /// the enum's zero value. any, or a user mode that doesn't apply, falls through to the
        /// Order comparison.
        /// </summary>
        private static void EnsureOrderOrSwapIfConflict(ref USBControlList winner, ref USBControlList loser)
        {
            USBControlList controlA = winner;
            USBControlList controlB = loser;
            if (winner.PolicyType != loser.PolicyType)
            {
                if (winner.PolicyType == PolicyType.device || loser.PolicyType == PolicyType.device)
                {
                    if (loser.PolicyType == PolicyType.device)
                    {
                        controlA = loser;
                        controlB = winner;
                    }
                    switch (controlA.ConflictResolution)
                    {
                        case PolicyConflictResolution.any:
                            break;
                        case PolicyConflictResolution.userOnly:
                        case PolicyConflictResolution.userLast:
                            // Both user modes are handled the same way here; their difference, if
                            // any, lies elsewhere.
                            if (controlB.PolicyType == 0)
                            {
                                winner = controlB;
                                loser = controlA;
                                return;
                            }
                            break;
                        case PolicyConflictResolution.deviceOnly:
                        case PolicyConflictResolution.deviceLast:
                            winner = controlA;
                            loser = controlB;
                            return;
                    }
                }
            }
            // The lower Order ends up as winner, and a tie keeps the caller's arrangement. For
            // example, winner Order 5 and loser Order 2 are swapped, so the list with 2 wins.
            if(loser.Order < winner.Order)
            {
                USBControlList temp = winner;
                winner = loser;
                loser = temp;
            }
        }

        /// <summary>
        /// Merges two lists and returns one of the two inputs, changed in place, not a new list.
        /// The winner's Inherit access values take the loser's, then the loser's rules are merged
        /// in with subset-checked conflict handling. Rule objects move over as shared references,
        /// and deviceLast rules among them have their PN.Order changed.
        /// </summary>
        public static USBControlList Inherit(ILogSource iLog, USBControlList winner, USBControlList loser)
        {
            EnsureOrderOrSwapIfConflict(ref winner, ref loser);

            if (winner.BusAccess == USBBusAccess.Inherit)
            {
                winner.BusAccess = loser.BusAccess;
            }
            if (winner.AccessType == USBAccess.Inherit)
            {
                winner.AccessType = loser.AccessType;
            }
            winner.AddToList(iLog, loser.ControlList);
            winner.AddToMacroList(iLog, loser.MacroControlList);
            return winner;
        }

        /// <summary>
        /// Run after all merging: any value still Inherit becomes Enable for the bus or Allow for
        /// default access. Running it before a merge would keep the lower-priority list from
        /// supplying these values.
        /// </summary>
        public void FinalizeInheritance()
        {
            if (BusAccess == USBBusAccess.Inherit)
            {
                BusAccess = USBBusAccess.Enable;
            }

            if (AccessType == USBAccess.Inherit)
            {
                AccessType = USBAccess.Allow;
            }
        }

        /// <summary>
        /// Does the same Inherit resolution as FinalizeInheritance, but on each rule in both lists,
        /// by delegating to USBControl.FinalizeAccess.
        /// </summary>
        public void FinalizeAccess()
        {
            foreach (USBControl control in ControlList)
            {
                control.FinalizeAccess();
            }
            foreach (USBControl macroControl in MacroControlList)
            {
                macroControl.FinalizeAccess();
            }
        }

        /// <summary>
        /// Returns true when any comma-separated ID has, at the given '&amp;'-separated position, a
        /// segment containing classID as two uppercase hex digits. For example, classID 8 at index
        /// 0 looks for "08", which the first segment "USB\Class_08" of
        /// "USB\Class_08&amp;SubClass_06&amp;Prot_50" contains. Null or empty input returns false.
        /// </summary>
        public static bool HasCompatibleID(string compatibleIDs, int index, int classID)
        {
            if (string.IsNullOrEmpty(compatibleIDs))
            {
                return false;
            }
            string classIDStr = string.Format("{0:X2}", classID);
            string[] ids = compatibleIDs.Split(',');
            foreach (string id in ids)
            {
                string[] classIDArray = id.Split('&');
                if (classIDArray.Length > index && classIDArray[index].Contains(classIDStr))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// int.MaxValue marks a field the rule doesn't test. Class, subclass and protocol are
        /// checked at positions 0, 1 and 2. Each set field is searched across all IDs on its own,
        /// so the fields may be found in different IDs. A rule with all three unset matches any
        /// device.
        /// </summary>
        public static bool CompatibleIDsMatch(USBControl control, string compatibleIDs)
        {
            if(control.DeviceClass != int.MaxValue)
            {
                if (!HasCompatibleID(compatibleIDs, 0, control.DeviceClass))
                {
                    return false;
                }
            }
            if (control.DeviceSubClass != int.MaxValue)
            {
                if (!HasCompatibleID(compatibleIDs, 1, control.DeviceSubClass))
                {
                    return false;
                }
            }
            if (control.DeviceProtocol != int.MaxValue)
            {
                if (!HasCompatibleID(compatibleIDs, 2, control.DeviceProtocol))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Same wildcard rule, applied to one interface: each field that is not int.MaxValue must
        /// equal the interface's value, and this includes the interface number.
        /// </summary>
        public static bool InterfaceMatch(USBControl control, USBInterface inf)
        {
            if(control.DeviceClass != int.MaxValue && control.DeviceClass != inf.DeviceClass)
            {
                return false;
            }
            if(control.DeviceSubClass != int.MaxValue && control.DeviceSubClass != inf.DeviceSubClass)
            {
                return false;
            }
            if (control.DeviceProtocol != int.MaxValue && control.DeviceProtocol != inf.DeviceProtocol)
            {
                return false;
            }
            if (control.usbInterface != int.MaxValue && control.usbInterface != inf.usbInterface)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The callback stores the rule and returns false, so the search stops at the first match.
        /// Any matching shortcut rule therefore wins over every filter rule. Returns null when
        /// nothing matches.
        /// </summary>
        public USBControl FindMatch(IUSBStoredDevice sd)
        {
            USBControl matchedFilter = null;
            ForEachMatch(sd, delegate(USBControl filter) {
                matchedFilter = filter;
                return false;
            });
            return matchedFilter;
        }

        /// <summary>
        /// A rule matches when sd.Matched accepts it and then either one of the device's interfaces
        /// fits it or, failing that, its compatible IDs do. From the shortcut list, at most the
        /// first match is reported: a false return from the callback ends the whole search, and a
        /// true return moves on to ControlList. In ControlList, every match is reported until the
        /// callback returns false. A null callback reports nothing.
        /// </summary>
        public void ForEachMatch(IUSBStoredDevice sd, Func<USBControl, bool> callback)
        {
            if (callback == null)
            {
                return;
            }
            foreach (USBControl control in MacroControlList)
            {
                bool isMatch = false;
                if (sd.Matched(control))
                {
                    foreach (USBInterface inf in sd.InterfaceList)
                    {
                        if (InterfaceMatch(control, inf))
                        {
                            isMatch = true;
                            break;
                        }
                    }
                    if (!isMatch)
                    {
                        isMatch = CompatibleIDsMatch(control, sd.CompatibleIDs);
                    }
                }
                if (isMatch)
                {
                    if (!callback(control))
                    {
                        return;
                    }
                    // Ends the shortcut scan after one match; the filter rules are still checked.
                    break;
                }
            }
            foreach (USBControl control in ControlList)
            {
                bool isMatch = false;
                if (sd.Matched(control))
                {
                    foreach (USBInterface inf in sd.InterfaceList)
                    {
                        if (InterfaceMatch(control, inf))
                        {
                            isMatch = true;
                            break;
                        }
                    }
                    if (!isMatch)
                    {
                        isMatch = CompatibleIDsMatch(control, sd.CompatibleIDs);
                    }
                }
                if (isMatch)
                {
                    if (!callback(control))
                    {
                        break;
                    }
                }
            }
        }
    }
}
