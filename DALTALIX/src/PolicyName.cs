/*
 * Holds one policy assignment (type, session tag, zone, id, version, default and inherit flags,
 * conflict resolution, order and a duplicate-free location list) and provides static helpers over
 * lists of them. The comparisons build on each other: SameId matches id and version, plus conflict
 * resolution for some device policies; SameOrder adds order and session tag; SameLocation adds the
 * location list; Same applies any of these to whole lists through SameDelegate. LogDifference
 * walks two lists with SameId and logs changed order, changed locations, removals and additions.
 * AddXml and ReadXml form a round trip: missing Date and Order attributes read back as
 * DateTime.MinValue and ORDER_NOT_SET, and default or resource policies get a fixed location
 * instead of a written list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;
using DALTALIX.Core;
using DALTALIX.Exceptions;
using DALTALIX.Log;

namespace DALTALIX
{
    /// <summary>
    /// A policy name is an id, version pair.  This class contains the PolicyName and a list of locations
    ///  This also contains a DeepClone function for supporting policy updating
    /// </summary>
    [DebuggerDisplay("{PolicyType},{Id}/{Version}/{Order}/{Name},{ConflictResolution},{Modification},{ZoneId},{SessionTag}")]
    public class PolicyName : System.ICloneable
    {
        /// <summary>
        /// Backing list for LocationList, which hands out this same instance, so callers such as
        /// CloneNoLocations can change it directly without going through AddLocation's duplicate
        /// check.
        /// </summary>
        List<string> m_locationList;
        /// <summary>
        /// Backing field for Inherit; ReadXml sets it to true when the InheritFromHierarchy
        /// attribute is missing.
        /// </summary>
        bool m_Inherit;

        /// <summary>
        /// Main constructor that the other chained constructors use. Locations are copied one by
        /// one through AddLocation into a new list, so the caller's list is not shared and
        /// duplicates collapse. A null locations list gives an empty list. The conflict resolution
        /// passes through PolicyConst.EnsureConflictType together with policyType and is not stored
        /// as given.
        /// </summary>
        public PolicyName(string sessionTag, long format, string policyType, bool defaultPolicy, bool inherit, string zoneId, string name, string id, string version, DateTime modDate, List<string> locations, PolicyConflictResolution cr, int order)
        {
            m_locationList = new List<string>();
            SessionTag = sessionTag;
            Format = format;
            PolicyType = policyType;
            DefaultPolicy = defaultPolicy;
            Inherit = inherit;
            ZoneId = zoneId;
            Name = name;
            Id = id;
            Modification = modDate;
            Version = version;
            m_locationList = new List<string>();
            if (locations != null)
            {
                foreach (string s in locations)
                {
                    AddLocation(s);
                }
            }
            // Runs after PolicyType is assigned so the type-dependent check sees the value passed
            // in.
            ConflictResolution = PolicyConst.EnsureConflictType(policyType, cr);
            Order = order;
        }

        /// <summary>
        /// Empty policy with type "Unknown", MinValue date, no locations, conflict resolution any
        /// and ORDER_NOT_SET; ReadXml and PolicyEvent start from this state.
        /// </summary>
        public PolicyName()
            : this(string.Empty, 0, "Unknown", false, false, string.Empty, string.Empty, string.Empty, string.Empty, DateTime.MinValue, null, PolicyConflictResolution.any, SessionConst.ORDER_NOT_SET)
        { }

        /// <summary>
        /// Copies every field of pe.PN; the location entries go into a new list through the main
        /// constructor, so later changes to the event's list do not affect this copy.
        /// </summary>
        public PolicyName(PolicyEvent pe)
            : this(pe.PN.SessionTag, pe.PN.Format, pe.PN.PolicyType, pe.PN.DefaultPolicy, pe.PN.Inherit, pe.PN.ZoneId, pe.PN.Name, pe.PN.Id, pe.PN.Version, pe.PN.Modification, pe.PN.LocationList, pe.PN.ConflictResolution, pe.PN.Order)
        { }

        /// <summary>
        /// Builds a policy from pi with a fixed Format value; the default, inherit, zone, name, id,
        /// version and modified values come from pi, and the remaining values come from the
        /// arguments.
        /// </summary>
        public PolicyName(string sessionTag, PolicyInfo pi, string policyType, List<string> locations, PolicyConflictResolution cr, int order)
            : this(sessionTag, 4352, policyType, pi.ApplyAsDefaultPolicy, pi.InheritFromHierarchy, pi.ZoneId, pi.Name, pi.Id, pi.Version, pi.Modified, locations, cr, order)
        {}
        
        /// <summary>
        /// Copy constructor used by Clone. Unlike the main constructor, it copies
        /// ConflictResolution unchanged, without EnsureConflictType. It fills a new location list
        /// entry by entry, so the copy and the source never share a list.
        /// </summary>
        public PolicyName(PolicyName source)
        {
            m_locationList = new List<string>();
            SessionTag = source.SessionTag;
            Format = source.Format;
            PolicyType = source.PolicyType;
            DefaultPolicy = source.DefaultPolicy;
            Inherit = source.Inherit;
            ZoneId = source.ZoneId;
            Name = source.Name;
            Id = source.Id;
            Version = source.Version;
            Modification = source.Modification;
            foreach (string s in source.LocationList)
            {
                AddLocation(s);
            }
            ConflictResolution = source.ConflictResolution;
            Order = source.Order;
        }

        /// <summary>
        /// clone this policy name
        /// </summary>
        /// <returns></returns>
        public object Clone()
        {
            return new PolicyName(this);
        }

        /// <summary>
        /// clone this policy name but don't copy the locations
        /// </summary>
        /// <returns></returns>
        public PolicyName CloneNoLocations()
        {
            // The copy constructor gives the clone its own list, so clearing it here leaves this
            // instance's locations untouched.
            PolicyName newPn = new PolicyName(this);
            newPn.LocationList.Clear();
            return newPn;
        }

        public string SessionTag { get; set; }

        public long Format { get; set; }

        public string PolicyType { get; set; } 

        public bool DefaultPolicy { get; set; }

        //=====================================
        #region other calculated properties
        public PolicyType PolicyContext
        {
            // Classifies by SessionTag only, and treats a null tag as empty. "999", "Resource",
            // "Override" or any tag starting with "device" in any letter case gives device; a tag
            // starting with "Zone" gives zone, and that check is case-sensitive, so "ZoneA" is a
            // zone but "zoneA" falls through to user. Every other tag, including null, is a user
            // policy.
            get
            {
                if (SessionTag == "999" ||
                    (SessionTag ?? "").ToLower().StartsWith("device") ||
                    SessionTag == "Resource" ||
                    SessionTag == "Override")
                {
                    // applied to the device , session999 and original device session
                    // the policies belong to those session are device policy by default
                    return DALTALIX.PolicyType.device;
                }
                else if ((SessionTag ?? "").StartsWith("Zone"))
                {
                    return DALTALIX.PolicyType.zone;
                }

                // all else are treated as user policies
                return DALTALIX.PolicyType.user;
            }
        }

        #endregion


        public bool Inherit 
        {
            get
            {
                return m_Inherit;
            }
            set
            {
                m_Inherit = value;
            }
        }

        public string ZoneId { get; set; }

        public string Name { get; set; } 

        public string Id { get; set; }

        public string Version { get; set; }

        public DateTime Modification { get; set; }

        /// <summary>
        /// Returns the live list, not a copy; entries added here bypass the duplicate check in
        /// AddLocation.
        /// </summary>
        public List<string> LocationList
        {
            get
            {
                return m_locationList;
            }
        }

        public PolicyConflictResolution ConflictResolution { get; set; }

        public int Order { get; set; }

        public int PolicyTag
        {
            // Computed on every read from PolicyType through PolicyConst.PolicyTypeTag, so it
            // follows later changes to PolicyType.
            get
            {
                return TagList.Find(DALTALIX.PolicyConst.PolicyTypeTag, this.PolicyType, 0);
            }
        }

        public void AddLocation(string locId)
        {
            // Only asserts. Whether an empty id is still added depends on what Service.Assert does
            // after logging.
            Service.Assert(!String.IsNullOrEmpty(locId), LogCat.Error, "location id is null");

            // List.Contains uses ordinal string equality here, so ids that differ only in letter
            // case are both kept, although comparisons elsewhere go through Helper.IdEqual.
            if (!m_locationList.Contains(locId))
            {
                m_locationList.Add(locId);
            }
        }

        //=============
        // COMPARISONS
        public delegate bool SameDelegate(PolicyName pnA, PolicyName pnB);

        /// <summary>
        /// compare ids and version
        /// </summary>
        /// <param name="pA"></param>
        /// <param name="pB"></param>
        /// <returns></returns>
        public static bool SameId(PolicyName pA, PolicyName pB)
        {
            // After the assertion, two null references count as the same, because the reference
            // check below comes first, while exactly one null counts as different.
            Service.Assert(pA != null && pB != null, LogCat.Policy, "null PolicyName");

            if (pA == pB)
            {
                return true;
            }

            if (pA == null || pB == null)
            {
                return false;
            }

            // Version is compared ignoring case, so "1.0A" and "1.0a" match; ids are compared
            // through Helper.IdEqual.
            if (Helper.IdEqual(pA.Id, pB.Id) &&
              string.Compare(pA.Version, pB.Version, true) == 0)
            {

                // device policy is the only one can have different CR under same name
                if (!PolicyConst.IsDeviceOnly(pA.PolicyType) && pA.PolicyContext == DALTALIX.PolicyType.device)
                {
                    // if this is not in the deviceOnly type
                    // need to check the CR
                    // statistic policy is treated as deviceOnly policy
                    // so statistic policy will always evaluate to TRUE
                    if (pA.ConflictResolution == pB.ConflictResolution)
                    {
                        return true;
                    }

                    // there are two kinds of device policies
                    // one is application policy, which does not have the device only CR, 
                    // one is security policy and InventoryScan policy, which has the CR attributes

                    // if one has the CR whereas another one doesn't have it, then they are not same   

                    return false;
                }
                // for the user policy and zone policy
                // just check the ID is enough

                return true;
            }
            return false;
        }

        /// <summary>
        /// Adds equal Order and a case-insensitive SessionTag match on top of SameId, so the same
        /// policy moved to another position or session is reported as different.
        /// </summary>
        public static bool SameOrder(PolicyName pA, PolicyName pB)
        {
            if (SameId(pA, pB) && pA.Order == pB.Order && string.Compare(pA.SessionTag, pB.SessionTag, true) == 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Strictest level of matching: everything SameOrder checks plus equal location lists as
        /// judged by StringListHelper.Equals.
        /// </summary>
        public static bool SameLocation(PolicyName pA, PolicyName pB)
        {
            if (SameOrder(pA, pB) && StringListHelper.Equals(pA.LocationList, pB.LocationList, true))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Lists of different sizes fail at once. After that, matching runs in one direction only:
        /// each plA entry needs some plB entry that sameDel accepts, and one plB entry may satisfy
        /// several plA entries. With equal counts, [x, x] against [x, y] therefore returns true.
        /// The cost is O(n·m) sameDel calls, each also logged at Debug.
        /// </summary>
        public static bool Same(IList<PolicyName> plA, IList<PolicyName> plB, SameDelegate sameDel)
        {
            if (plA.Count != plB.Count)
            {
                Service.Log.Write(LogSeverity.Debug3, LogCat.Policy, "Policy.Same returning with FALSE since policy list count is different: {0} vs {1}", plA.Count, plB.Count);
                return false;
            }
            foreach (PolicyName pA in plA)
            {
                bool found = false;

                foreach (PolicyName pB in plB)
                {
                    Service.Log.Write(LogSeverity.Debug, LogCat.Policy, "Policy.Same comparing policies for a match: PolicyA: {0} with CR: {1} for session: {2} verses PolicyB: {3} with CR: {4} for session: {5}",
                                        pA.Name, pA.ConflictResolution, pA.SessionTag, pB.Name, pB.ConflictResolution, pB.SessionTag);
                    if (sameDel(pA, pB))
                    {
                        Service.Log.Write(LogSeverity.Debug, LogCat.Policy, "Policy.Same returning with TRUE since policy appears to match: PolicyA: {0} with CR: {1} vs PolicyB:{2} with CR: {3}",
                                                             pA.Name, pA.ConflictResolution, pB.Name, pB.ConflictResolution);
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    Service.Log.Write(LogSeverity.Debug, LogCat.Policy, "Policy.Same returning with FALSE since matching policy was not found in the existing list.");
                    return false;

                }
            }
            return true;
        }

        /// <summary>
        /// Logs only and returns nothing. Locations found in both lists log as same, locations only
        /// in curPN log as removed (both at Debug), and locations only in newPN log as added at
        /// Debug3. Ids are matched with Helper.IdEqual, and each direction is a nested scan.
        /// </summary>
        public static void LogLocationDifference(LogCat cat, string logMsg, PolicyName curPN, PolicyName newPN)
        {
            foreach(string curId in curPN.LocationList)
            {
                bool found = false;
                foreach(string newId in newPN.LocationList)
                {
                    if (Helper.IdEqual(curId, newId))
                    {
                        Service.Log.Write(LogSeverity.Debug, cat, "{0}: PolicyName List Difference - Location: same: {1}", logMsg, curId);
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    Service.Log.Write(LogSeverity.Debug, cat, "{0}: PolicyName List Difference - Location: removed: {1}", logMsg, curId);
                }
            }

            foreach(string newId in newPN.LocationList)
            {
                bool found = false;
                foreach(string curId in curPN.LocationList)
                {
                    if (Helper.IdEqual(curId, newId))
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    Service.Log.Write(LogSeverity.Debug3, cat, "{0}: PolicyName List Difference - Location: added: {1}", logMsg, newId);
                }
            }
        }
        /// <summary>
        /// Logs only. Each current policy is paired with the first new policy that SameId accepts.
        /// A changed Order is reported before, and instead of, a location change, and only policies
        /// whose order and locations both match log as Same. Current policies with no partner log
        /// as removed, and new policies with no partner log as added. found stays false, and the
        /// "all policies matched" line is written, only when the counts are equal and no difference
        /// was logged.
        /// </summary>
        public static void LogDifference(LogCat cat, string logMsg, List<PolicyName> curList, List<PolicyName> newList)
        {
            bool found = false;

            // Equal ids in both lists can still differ in count when one list holds duplicates, so
            // a count mismatch alone marks the lists as different.
            if (curList.Count != newList.Count)
            {
                found = true;
            }
            foreach (PolicyName curPN in curList)
            {
                bool exists = false;
                foreach (PolicyName newPN in newList)
                {
                    if (PolicyName.SameId(curPN, newPN))
                    {
                        exists = true;
                        if (curPN.Order != newPN.Order)
                        {
                            found = true;
                            Service.Log.Write(LogSeverity.Debug, cat, "{0}: PolicyName List Difference - Order: {1}: {2}: {3}/{4}: current order: {5}, new order: {6} and and Conflict Resolution: {7}",
                                            logMsg, curPN.PolicyType, curPN.Name, curPN.Id, curPN.Version, curPN.Order, newPN.Order, curPN.ConflictResolution);
                        }
                        else if (!StringListHelper.Equals(curPN.LocationList, newPN.LocationList, true))
                        {
                            found = true;
                            Service.Log.Write(LogSeverity.Debug, cat, "{0}: PolicyName List Difference - Location: {1}: {2}: {3}/{4} and Conflict Resolution: {5}",
                                            logMsg, curPN.PolicyType, curPN.Name, curPN.Id, curPN.Version, curPN.ConflictResolution);
                            LogLocationDifference(cat, logMsg, curPN, newPN);
                        }
                        else
                        {
                            Service.Log.Write(LogSeverity.Debug, cat, "{0}: PolicyName List Difference - Same: {1}: {2}: {3}/{4}:  order: {5} and Conflict Resolution: {6}",
                                            logMsg, curPN.PolicyType, curPN.Name, curPN.Id, curPN.Version, curPN.Order, curPN.ConflictResolution);
                        }
                        // Stops at the first SameId partner, so a duplicate in newList is never
                        // compared with this entry.
                        break;
                    }
                }
                if (!exists)
                {
                    found = true;
                    Service.Log.Write(LogSeverity.Debug, cat, "{0}: PolicyName List Difference - removed: {1}: {2}: {3}/{4} and Conflict Resolution: {5}",
                                    logMsg, curPN.PolicyType, curPN.Name, curPN.Id, curPN.Version, curPN.ConflictResolution);
                }
            }

            foreach (PolicyName newPN in newList)
            {
                bool exists = false;
                foreach (PolicyName curPN in curList)
                {
                    if (PolicyName.SameId(curPN, newPN))
                    {
                        exists = true;
                        break;
                    }
                }
                if (!exists)
                {
                    found = true;
                    Service.Log.Write(LogSeverity.Debug3, cat, "{0}: PolicyName List Difference - added: {1}: {2}: {3}/{4} and Conflict Resolution: {5}", logMsg, newPN.PolicyType, newPN.Name, newPN.Id, newPN.Version, newPN.ConflictResolution);
                }
            }
            if (!found)
            {
                Service.Log.Write(LogSeverity.Debug3, cat, "{0}: PolicyName List Difference - all policies matched", logMsg);
            }
        }

        //=========================
        // XML serialization

        /// <summary>
        /// adds a list of policies to an xml node
        /// </summary>
        /// <param name="parentNode"></param>
        /// <param name="tag"></param>
        /// <param name="list"></param>
        public static XmlNode AddPolicyListXml(XmlNode parentNode, string tag, List<PolicyName> list)
        {
            return AddPolicyListXml(parentNode, tag, list, string.Empty);
        }

        /// <summary>
        /// Writes one element named tag holding one Policy child per entry, in list order.
        /// ReferenceID is written only when non-empty, and ReadPolicyList reads a missing attribute
        /// back as string.Empty, so empty and absent mean the same thing.
        /// </summary>
        public static XmlNode AddPolicyListXml(XmlNode parentNode, string tag, List<PolicyName> list, string referenceID)
        {
            XmlNode listNode = XmlHelper.AddElement(tag, null, parentNode);
            if (!string.IsNullOrEmpty(referenceID))
            {
                XmlHelper.AddAttribute("ReferenceID", referenceID, listNode);
            }
            foreach (PolicyName pn in list)
            {
                pn.AddXml(listNode);
            }
            return listNode;
        }

        /// <summary>
        /// Writes every scalar field as an attribute, plus display forms of the session tag and
        /// type taken from translation tables, with "User" and "Unknown" as fallbacks for unknown
        /// keys. Date is left out for DateTime.MinValue and Order for ORDER_NOT_SET; ReadXml uses
        /// exactly those values as defaults, so both survive a round trip.
        /// </summary>
        public XmlNode AddXmlWithoutLocations(string elemName, XmlNode parent)
        {
            XmlNode policyNode = XmlHelper.AddElement(elemName, null, parent);
            XmlHelper.AddAttribute("SessionTag", SessionTag, policyNode);
            StringTranslation tt = StringTranslation.Find(PolicyConst.SessionTagTranslation, SessionTag, "User");
            XmlHelper.AddAttribute("DisplaySessionTag", tt.Tag2, policyNode);

            XmlHelper.AddAttributeAsLong("Format", Format, policyNode);
            tt = StringTranslation.Find(PolicyConst.PolicyTypeTrans, PolicyType, "Unknown");
            XmlHelper.AddAttribute("Type", PolicyType, policyNode);
            XmlHelper.AddAttribute("DisplayType", tt.Tag2, policyNode);

            XmlHelper.AddAttributeAsBool("Default", DefaultPolicy, policyNode);
            XmlHelper.AddAttributeAsBool("InheritFromHierarchy", Inherit, policyNode);
            XmlHelper.AddAttribute("ZoneID", ZoneId, policyNode);
            XmlHelper.AddAttribute("Name", Name, policyNode);
            XmlHelper.AddAttribute("ID", Id, policyNode);
            XmlHelper.AddAttribute("Version", Version, policyNode);
            if (Modification != DateTime.MinValue)
            {
                XmlHelper.AddAttributeAsDate("Date", Modification, policyNode);
            }

            XmlHelper.AddAttributeAsTag(PolicyConst.PCRTags, "ConflictResolution", (int)ConflictResolution, policyNode);
            if (Order != SessionConst.ORDER_NOT_SET)
            {
                XmlHelper.AddAttributeAsInt("Order", Order, policyNode);
            }
            return policyNode;
        }
        /// <summary>
        /// Locations are written only for policies that are neither default nor resource policies
        /// and have at least one location, because ReadXml gives those two kinds a fixed location
        /// and never reads their list.
        /// </summary>
        public XmlNode AddXml(string elemName, XmlNode parent)
        {
            XmlNode policyNode = AddXmlWithoutLocations(elemName, parent);

            if (!DefaultPolicy && !PolicyConst.IsResourcePolicy(this))
            {
                if (LocationList.Count > 0)
                {
                    XmlNode locListNode = XmlHelper.AddElement("PolicyLocationList", null, policyNode);
                    foreach (string locId in LocationList)
                    {
                        Service.Assert(!string.IsNullOrEmpty(locId), LogCat.Error, "location is null");
                        XmlNode locNode = XmlHelper.AddElement("LocationID", null, locListNode);
                        XmlHelper.AddAttribute("ID", locId, locNode);
                    }
                }
            }
            return policyNode;
        }

        public XmlNode AddXml(XmlNode parent)
        {
            return AddXml("Policy", parent);
        }

        /// <summary>
        /// Same output as AddXml("Policy", parent), except that each LocationID also gets a Name
        /// attribute taken from the first entry in assignList whose Id matches by Helper.IdEqual.
        /// When no entry matches, no Name is written.
        /// </summary>
        public XmlNode AddXml(List<LocationRelation> assignList, XmlNode parent)
        {
            XmlNode policyNode = AddXmlWithoutLocations("Policy", parent);
            if (LocationList.Count > 0 && !DefaultPolicy && !PolicyConst.IsResourcePolicy(this))
            {
                XmlNode locListNode = XmlHelper.AddElement("PolicyLocationList", null, policyNode);
                foreach (string locId in LocationList)
                {
                    Service.Assert(!String.IsNullOrEmpty(locId), LogCat.Error, "location is null");
                    XmlNode locNode = XmlHelper.AddElement("LocationID", null, locListNode);
                    XmlHelper.AddAttribute("ID", locId, locNode);
                    foreach (LocationRelation lr in assignList)
                    {
                        if (Helper.IdEqual(locId, lr.Id))
                        {
                            XmlHelper.AddAttribute("Name", lr.Name, locNode);
                            break;
                        }
                    }
                }
            }
            return policyNode;
        }

        /// <summary>
        /// Expects reader to be positioned on the policy element, because the attributes are read
        /// first. It replaces the location list instead of appending to it. ZoneID is tried first,
        /// with ZoneId as the fallback, and a missing InheritFromHierarchy reads as true.
        /// Device-only types always get deviceOnly conflict resolution, whatever the attribute
        /// says.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            m_locationList = new List<string>();
            SessionTag = XmlHelper.ReadAttributeAsString(reader, "SessionTag", "Unknown");
            Format = XmlHelper.ReadAttributeAsLong(reader, "Format", 0);
            PolicyType = XmlHelper.ReadAttributeAsString(reader, "Type", string.Empty);
            DefaultPolicy = XmlHelper.ReadAttributeAsBool(reader, "Default", false);
            Inherit = XmlHelper.ReadAttributeAsBool(reader, "InheritFromHierarchy", true);
            ZoneId = XmlHelper.ReadAttributeAsString(reader, "ZoneID", XmlHelper.ReadAttributeAsString(reader, "ZoneId", string.Empty));
            Name = XmlHelper.ReadAttributeAsString(reader, "Name", string.Empty);
            Id = XmlHelper.ReadAttributeAsString(reader, "ID", string.Empty);
            Version = XmlHelper.ReadAttributeAsString(reader, "Version", string.Empty);
            Modification = XmlHelper.ReadAttributeAsDate(reader, "Date", DateTime.MinValue);
            ConflictResolution = (PolicyConflictResolution)DALTALIX.XmlHelper.ReadAttributeAsTag(reader, PolicyConst.PCRTags, "ConflictResolution", 0);
            if (PolicyConst.IsDeviceOnly(PolicyType))
            {
                // the devcieonly is definitely device level CR
                ConflictResolution = PolicyConflictResolution.deviceOnly;
            }
            Order = XmlHelper.ReadAttributeAsInt(reader, "Order", SessionConst.ORDER_NOT_SET);
            // Resource policies are checked before default ones, and each receives one fixed
            // location id and returns early, so any PolicyLocationList written under them is
            // ignored.
            if (PolicyConst.IsResourcePolicy(this))
            {
                AddLocation("7D562B88A8934ca193E456A99457004E");
                return;
            }
            if (DefaultPolicy)
            {
                AddLocation("848B2997CD074026B54F24E44CCF52B0");
                return;
            }
            // ReadToDescendant moves reader into the element's children. The attributes must be
            // read before this call, and once it runs the reader is no longer on the policy
            // element.
            if (reader.ReadToDescendant("PolicyLocationList"))
            {
                using (XmlReader iReader = reader.ReadSubtree())
                {
                    // The first Read positions on PolicyLocationList itself, so the loop below
                    // sees only its descendants.
                    iReader.Read();

                    while (iReader.Read())
                    {
                        if (iReader.NodeType == XmlNodeType.Element && iReader.Name == "LocationID")
                        {
                            // Reading each LocationID through its own subtree keeps the attribute
                            // read confined to that element; a LocationID without an ID attribute
                            // yields string.Empty, which then goes to AddLocation.
                            using (XmlReader jReader = iReader.ReadSubtree())
                            {
                                jReader.Read();
                                string locId = XmlHelper.ReadAttributeAsString(jReader, "ID", string.Empty);
                                
                                AddLocation(locId);
                            }
                        }
                    }
                }
            }
        }

        public static bool ReadPolicyList(string xml, string tag, out List<PolicyName> list)
        {
            string dummyID;
            return ReadPolicyList(xml, tag, out list, out dummyID);
        }

        /// <summary>
        /// Returns whether an element named tag exists anywhere in xml. If it does not, list is
        /// empty and referenceID is string.Empty. Only the first such element is read.
        /// </summary>
        public static bool ReadPolicyList(string xml, string tag, out List<PolicyName> list, out string referenceID)
        {
            referenceID = string.Empty;
            list = new List<PolicyName>();
            bool found;
            using (XmlReader reader = XmlHelper.FindElement(xml, tag, out found))
            {
                if (found)
                {
                    ReadPolicyList(list, reader, out referenceID);
                }
            }
            return found;
        }

        /// <summary>
        /// Collects the Policy entries of every element named tag below the current node into one
        /// list, and discards their ReferenceIDs. Always returns true, even when nothing matched.
        /// </summary>
        public static bool ReadPolicyList(System.Xml.XmlReader reader, string tag, out List<PolicyName> list)
        {
            list = new List<PolicyName>();
            using (XmlReader listReader = reader.ReadSubtree())
            {
                listReader.Read();

                while (listReader.Read())
                {
                    if (listReader.NodeType == XmlNodeType.Element && listReader.Name == tag)
                    {
                        string dummyID;
                        ReadPolicyList(list, listReader, out dummyID);
                    }
                }
            }
            return true;
        }

        public static bool ReadPolicyList(List<PolicyName> list, XmlReader reader, out string referenceID)
        {
            // ReferenceID must be read while reader is still on the list element; the ReadSubtree
            // call below changes what the attribute calls would see.
            referenceID = XmlHelper.ReadAttributeAsString(reader, "ReferenceID", string.Empty);
            using (XmlReader listReader = reader.ReadSubtree())
            {
                listReader.Read();

                while (listReader.Read())
                {
                    if (listReader.NodeType == XmlNodeType.Element && listReader.Name == "Policy")
                    {
                        // Each Policy element gets its own subtree reader, so ReadXml's
                        // ReadToDescendant cannot run past the end of that element into its
                        // siblings.
                        using (XmlReader polReader = listReader.ReadSubtree())
                        {
                            polReader.Read();
                            PolicyName polName = new PolicyName();
                            polName.ReadXml(polReader);
                            list.Add(polName);
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// find all policies of a particular type
        /// </summary>
        /// <param name="list"></param>
        /// <param name="ptype"></param>
        /// <returns></returns>
        public static IList<PolicyName> Find(IList<PolicyName> list, string ptype)
        {
            // Returns a new list of the entries whose PolicyType matches ptype ignoring case; the
            // input list is not changed, and no match gives an empty list.
            List<PolicyName> plist = new List<PolicyName>();
            foreach (PolicyName pn in list)
            {
                if (string.Compare(pn.PolicyType, ptype, true) == 0)
                {
                    plist.Add(pn);
                }
            }
            return plist;
        }

        /// <summary>
        /// find all policies which match the filter
        /// </summary>
        /// <param name="list"></param>
        /// <param name="ptype"></param>
        /// <param name="defaultPolicy"></param>
        /// <param name="pcr"></param>
        /// <returns></returns>
        public static List<PolicyName> FindDefault(List<PolicyName> list, string ptype, bool defaultPolicy, PolicyConflictResolution pcr)
        {
            List<PolicyName> plist = new List<PolicyName>();
            foreach (PolicyName pn in list)
            {
                if (string.Compare(pn.PolicyType, ptype, true) == 0 && pn.DefaultPolicy == defaultPolicy)
                {
                    // PolicyConflictResolution.any acts as a wildcard here and disables the
                    // conflict resolution filter, while type and DefaultPolicy must always match.
                    if (pcr == PolicyConflictResolution.any || pn.ConflictResolution == pcr)
                    {
                        plist.Add(pn);
                    }
                }
            }
            return plist;
        }

        /// <summary>
        /// sorting with ascending order
        /// </summary>
        public static IComparer<PolicyName> AscendingOrderSorter
        {
            get
            {
                // Returns a new comparer instance on every read.
                return new AscendingOrder();
            }
        }

        /// <summary>
        /// sorting with descaning order
        /// </summary>
        public static IComparer<PolicyName> DescendingOrderSorter
        {
            get
            {
                return new DescendingOrder();
            }
        }

        //---------------
        // Helper sort classes
        sealed class AscendingOrder : IComparer<PolicyName>
        {
            public int Compare(PolicyName pnA, PolicyName pnB)
            {
                // Nulls sort before every policy. Otherwise only Order decides: for orders 3 and 7
                // the difference is -4, so the result is -1 and order 3 comes first. Equal orders
                // return 0, so List.Sort may reorder them.
                if (pnA == null && pnB == null)
                {
                    return 0;
                }

                if (pnA == null)
                {
                    return -1;
                }

                if (pnB == null)
                {
                    return 1;
                }

                long diff = (pnA.Order - pnB.Order);
                if (diff == 0)
                {
                    return 0;
                }

                if (diff > 0)
                {
                    return 1;
                }
                return -1;
            }
        }

        sealed class DescendingOrder : IComparer<PolicyName>
        {
            public int Compare(PolicyName pnA, PolicyName pnB)
            {
                // Mirror of AscendingOrder: nulls sort after every policy, and the subtraction is
                // reversed, so orders 2 and 5 give 5 - 2 = 3, the result is 1, and order 5 comes
                // first.
                if (pnA == null && pnB == null)
                {
                    return 0;
                }

                if (pnA == null)
                {
                    return 1;
                }

                if (pnB == null)
                {
                    return -1;
                }

                long diff = (pnB.Order - pnA.Order);
                if (diff == 0)
                {
                    return 0;
                }

                if (diff > 0)
                {
                    return 1;
                }
                return -1;
            }
        }
    }
}
