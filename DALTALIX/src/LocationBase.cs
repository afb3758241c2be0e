/*
 * Models one location entry and the rules for combining entries that come from several policy
 * documents. There are two ways to read a location. ReadWholeNode reads a whole Location element:
 * it calls the virtual ReadAttributes, then ReadXmlSubNode for each child element. LoadFrom110Xml
 * reads policy XML and keeps one entry per ID, folding each newly read location into the existing
 * one through Inherit. Every location also records, in its merge list, the policies it was built
 * from; AddToMergeList filters that list and drops duplicates. AddXml writes the attributes back
 * and leaves out optional ones that still hold their defaults, while LocationChangeDoc builds a
 * separate notice document for a location switch made by a script.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using DALTALIX.Utils;
using DALTALIX.Script;
using DALTALIX.Base;
using DALTALIX.Interfaces;
using DALTALIX.Log;


namespace DALTALIX
{
    /// <summary>
    /// Ordering supplies the order attributes, EnsureOrder, InheritOrder and SetArrayOrder that
    /// this class relies on for precedence between merged entries.
    /// </summary>
    public class LocationBase : Ordering
    {
        /// <summary>
        /// Init runs first so every list is created before Id is overwritten with the caller's
        /// value.
        /// </summary>
        public LocationBase( string id )
            : base()
        {
            Init();
            Id = id;
        }

        public LocationBase()
            : base()
        {
            Init();
        }

        /// <summary>
        /// MsgId and the merge list are copied into new List instances, so adding to the copy's
        /// lists leaves the source's lists unchanged; Init is not run here.
        /// </summary>
        public LocationBase( LocationBase source )
            : base( source )
        {
            Enabled = source.Enabled;
            Id = source.Id;
            Name = source.Name;
            MsgId = new List<string>( source.MsgId );
            InheritMessages = source.InheritMessages;
            mergeList = new List<PolicyName>(source.mergeList);
        }

        /// <summary>
        /// Takes the place that source holds in the policy pn.
        /// </summary>
        protected void SetOrder(IOrdering source, PolicyName pn)
        {
            SetArrayOrder(source);
            PN = pn;
        }

        /// <summary>
        /// Same fallback ID and name that ReadAttributes uses when the attributes are missing. A
        /// location with no recorded change holds LocationChangeType.None and empty rule fields,
        /// which AddXml then leaves out of the XML.
        /// </summary>
        private void Init()
        {
            Enabled = true;
            Id = "A89C2C3A64EF4bb69795A56DA2830BD4";
            Name = "No Location Name Available";
            MsgId = new List<string>();
            InheritMessages = true;
            mergeList = new List<PolicyName>();
            ChangeReason = LocationChangeType.None;
            ChangeRuleId = String.Empty;
            ChangeRuleName = String.Empty;
            ChangeLevel = 0;
        }

        public bool Enabled { get; set; }
        public string Name { get; set; }
        public string Id { get; set; }
        public List<string> MsgId { get; set; }
        public bool InheritMessages { get; set; }
        
        public LocationChangeType ChangeReason { get; set; }
        public string ChangeRuleId { get; set; }
        public string ChangeRuleName { get; set; }
        public int ChangeLevel { get; set; }

        public const string XML_ATTR_INHERIT_MESSAGES = "InheritMessages";

        /// <summary>
        /// Policies this location was assembled from; entries are added only through
        /// AddToMergeList, so its filters and duplicate check apply. GetMergeList returns this same
        /// list, not a copy.
        /// </summary>
        private List<PolicyName> mergeList;
        public List<PolicyName> GetMergeList { get { return mergeList; } }

        public const string SCRIPT_USER_PRODUCER = "User Script";
        public const string SCRIPT_SYSTEM_PRODUCER = "System Script";
        public const string SCRIPT_LOCATION_PRODUCER = "Location Script";
        
        /// <summary>
        /// Adds one source policy to the merge list, but only a policy whose Format is at least
        /// 4352 that is not a resource, ZSettings or location policy. A second policy that
        /// PolicyName.SameLocation matches to an entry already listed is dropped, so each source
        /// appears once.
        /// </summary>
        public void AddToMergeList(PolicyName pName)
        {
            Service.Assert(!String.IsNullOrEmpty(pName.SessionTag),
                LogCat.Error, "Session Tag is null");
            
            // we only add any message type policies
            if (pName.Format >= 4352L)
            {
                // let's not have any resource policies in our merge list.
                if (PolicyConst.IsResourcePolicy(pName))
                    return;

                // let make sure any location or ZSettings policies aren't 
                // added to the merge list
                if (PolicyConst.IsZSettingsPolicy(pName.PolicyType))
                    return;
                // Location policies are left out even though locations are read from them;
                // LoadFrom110Xml still calls this with the location policy itself.
                if (PolicyConst.IsLocationPolicy(pName.PolicyType))
                    return;
                
                // check and make sure we don't already have this policy in our merge list
                foreach (PolicyName pn2 in mergeList)
                {
                    if (PolicyName.SameLocation( pn2, pName))
                        return;
                }

                // add the policy to our merge list.
                mergeList.Add (pName);
            }
        }

        /// <summary>
        /// Passes every entry through AddToMergeList one at a time, so the same filtering and
        /// de-duplication apply to the whole list.
        /// </summary>
        public void AddMergeList(List<PolicyName> list)
        {
            foreach (PolicyName pn in list)
            {
                AddToMergeList(pn);
            }
        }

        /// <summary>
        /// PolicySetMgr fills the list through the out parameter, and the result goes through the
        /// same filters as single entries.
        /// </summary>
        public void AddSetToMergeList(PolicySetMgr set)
        {
            List<PolicyName> list;
            set.PolicyNameSet(out list);
            AddMergeList(list);
        }

        /// <summary>
        /// Writes one location element under parentNode with the given element name. Reason is
        /// written only when it is not None. RuleID, RuleName and Level are written together and
        /// only when a rule ID exists. MsgIdList is optional, but MergeList is always written. Any
        /// attribute left out reads back as the same default in ReadAttributes.
        /// </summary>
        public virtual XmlNode AddXml(XmlNode parentNode, bool addMsgList, string elemName)
        {
            XmlNode elem = XmlHelper.AddElement(elemName, null, parentNode, null);
            AddOrderXml(elem);
            XmlHelper.AddAttribute<string>("ID", Id, elem);
            if (Name != null)
            {
                XmlHelper.AddAttribute<string>("Name", Name, elem);
            }
            XmlHelper.AddAttributeAsBool(LocationBase.XML_ATTR_INHERIT_MESSAGES, InheritMessages, elem);
            XmlHelper.AddAttributeAsBool("isEnabled", Enabled, elem);
            if(ChangeReason != LocationChangeType.None)
                XmlHelper.AddAttributeAsTag(ZESCONST.LocationChangeTypeList, "Reason", (int)ChangeReason, elem);
            if (!String.IsNullOrEmpty(ChangeRuleId))
            {
                XmlHelper.AddAttribute<string>("RuleID", ChangeRuleId, elem);
                XmlHelper.AddAttribute<string>("RuleName", ChangeRuleName, elem);
                XmlHelper.AddAttributeAsInt("Level", ChangeLevel, elem);
            }
            if(addMsgList)
                XmlHelper.AddIDRefList("MsgIdList", MsgId, elem);
            // The merge list goes into the XML so that ReadXmlSubNode can restore it, running it
            // through AddToMergeList again.
            PolicyName.AddPolicyListXml(elem, "MergeList", GetMergeList);
            return elem;
        }

        public virtual XmlNode AddXml(XmlNode parentNode, bool addMsgList)
        {
            return AddXml(parentNode, addMsgList, "Location");
        
        }
        /// <summary>
        /// Virtual, so LocationAssignment's override of this one-argument form is the one reached
        /// when a list of mixed locations is written.
        /// </summary>
        public virtual XmlNode AddXml(XmlNode parentNode)
        {
            return AddXml(parentNode, true);
        }

        /// <summary>
        /// Returns true when the child element under the reader was consumed here or by the
        /// ordering reader. A false return tells the caller loops in ReadSubNodeAfterAttrs and
        /// ReadWholeNode to skip that element.
        /// </summary>
        public bool ReadXmlSubNode(XmlReader reader)
        {
            if (reader.Name == "MsgIdList")
            {
                // Replaces the whole message list rather than appending to it.
                MsgId = XmlHelper.ReadIDRefList(reader);
                return true;
            }
            else if (reader.Name == "MergeList")
            {
                // A subtree reader confines the loop to the MergeList element, so the outer reader
                // is not advanced past it.
                using (XmlReader xmlSubtree = reader.ReadSubtree())
                {
                    // The first Read lands on MergeList itself; the loop below then sees only its
                    // descendants.
                    xmlSubtree.Read();
                    while (xmlSubtree.Read())
                    {
                        if (xmlSubtree.NodeType == XmlNodeType.Element)
                        {
                            if (xmlSubtree.Name == "Policy")
                            {
                                using (XmlReader xmlSubtree2 = xmlSubtree.ReadSubtree())
                                {
                                    xmlSubtree2.Read();
                                    PolicyName pn = new PolicyName();
                                    pn.ReadXml(xmlSubtree);
                                    // Policies read from XML pass through the same filters as
                                    // those added in code, so a stored list cannot bring back
                                    // excluded policy types.
                                    AddToMergeList(pn);
                                }
                            }
                            else
                            {
                                // we don't have to do anything, we just need to read the sub trees
                                using (XmlReader xmlSubtree2 = xmlSubtree.ReadSubtree())
                                {
                                    // Disposing this nested reader moves the outer one to the end
                                    // of the unknown element, so its children are not visited as
                                    // if they were MergeList entries.
                                    xmlSubtree2.Read();
                                }
                            }
                        }
                    }
                }

                return true;

            }
            // Anything else is offered to the Ordering base class, whose result decides whether
            // the caller skips the element.
            return ReadOrderSubNode(reader);
        }

        /// <summary>
        /// Virtual so that ReadWholeNode picks up subclass attributes. Order attributes are read
        /// first, then each location attribute with a fallback matching Init, so a bare element
        /// yields an enabled location with the default ID and name.
        /// </summary>
        public virtual void ReadAttributes(XmlReader reader)
        {

            ReadOrderAttributes(reader);

            Id = XmlHelper.ReadAttributeAsString(reader, "ID", "A89C2C3A64EF4bb69795A56DA2830BD4");
            Name = XmlHelper.ReadAttributeAsString(reader, "Name", "No Location Name Available");
            Enabled = XmlHelper.ReadAttributeAsBool(reader, "isEnabled", true);
            InheritMessages = XmlHelper.ReadAttributeAsBool(reader, LocationBase.XML_ATTR_INHERIT_MESSAGES, true);
            ChangeReason = (LocationChangeType)XmlHelper.ReadAttributeAsTag(reader, ZESCONST.LocationChangeTypeList, "Reason", (int)LocationChangeType.None);
            ChangeRuleId = XmlHelper.ReadAttributeAsString(reader, "RuleID", String.Empty);
            ChangeRuleName = XmlHelper.ReadAttributeAsString(reader, "RuleName", String.Empty);
            ChangeLevel = XmlHelper.ReadAttributeAsInt(reader, "Level", 0);
        
        }
        /// <summary>
        /// Same child loop as ReadWholeNode, for callers that have already read the attributes.
        /// </summary>
        public void ReadSubNodeAfterAttrs(XmlReader reader)
        {
            using (XmlReader xmlSubtree = reader.ReadSubtree())
            {
                xmlSubtree.Read();
                while (xmlSubtree.Read())
                {
                    // Elements that ReadXmlSubNode does not claim are skipped by opening and
                    // disposing a nested subtree, which moves past their whole content.
                    if ((xmlSubtree.NodeType == XmlNodeType.Element) && (ReadXmlSubNode(xmlSubtree) == false))
                    {
                        // we don't have to do anything, we just need to read the sub trees
                        using (XmlReader xmlSubtree2 = xmlSubtree.ReadSubtree())
                        {
                            xmlSubtree2.Read();
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Attributes must be read before ReadSubtree is called, while the reader is still
        /// positioned on the Location element.
        /// </summary>
        public virtual void ReadWholeNode(XmlReader reader)
        {

            // read Location element Attributes
            ReadAttributes(reader);

            // read Location SubNodes
            using (XmlReader xmlSubtree = reader.ReadSubtree())
            {
                xmlSubtree.Read();
                while (xmlSubtree.Read())
                {
                    if ((xmlSubtree.NodeType == XmlNodeType.Element) && (ReadXmlSubNode(xmlSubtree) == false))
                    {
                        // we don't have to do anything, we just need to read the sub trees
                        using (XmlReader xmlSubtree2 = xmlSubtree.ReadSubtree())
                        {
                            xmlSubtree2.Read();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Looks for a Location element in the string; when none is found the object keeps the
        /// values it already had.
        /// </summary>
        public virtual void ReadXml(string xml)
        {
            XmlReader reader = null;
            bool readSomething;
            using (reader = XmlHelper.FindElement(xml, "Location", out readSomething))
            {

                if (readSomething)
                {
                    ReadWholeNode(reader);
                }
            }

        }

        /// <summary>
        /// Reads every Location under LocationList as an independent LocationBase, without merging
        /// duplicates or dropping entries with an empty ID. The list is empty when no LocationList
        /// is found.
        /// </summary>
        public static void Load(string xml, out List<LocationBase> list)
        {
            list = new List<LocationBase>();
            bool readSomething;
            using (XmlReader reader = XmlHelper.FindElement(xml, "LocationList", out readSomething))
            {

                if (readSomething)
                {
                    if (reader.ReadToDescendant("Location"))
                    {
                        do
                        {
                            LocationBase location = new LocationBase();
                            location.ReadWholeNode(reader);
                            list.Add(location);

                        } while (reader.ReadToNextSibling("Location"));
                    }
                }
            }
        }

        /// <summary>
        /// Combines two locations into merge, which should be newly built so that its MsgId starts
        /// empty. The one EnsureOrder puts first supplies the ID, the name and the leading
        /// messages.
        /// </summary>
        public static void Inherit(ILogSource iLog, LocationBase locA, LocationBase locB, LocationBase merge)
        {

            // inherit the order
            IOrdering first, second;
            // EnsureOrder decides precedence, so which argument takes the lead does not depend on
            // the parameter order.
            locA.EnsureOrder(locB, out first, out second);
            LocationBase locFirst = (LocationBase)first;
            LocationBase locSecond = (LocationBase)second;

            merge.Id = locFirst.Id;
            merge.Name = locFirst.Name;

            // inherit the order
            merge.InheritOrder(locFirst, locSecond);

            // inherit the message lists
            foreach (String id in locFirst.MsgId)
                merge.MsgId.Add(id);
            
            // Messages from the second location are appended only when the first allows
            // inheritance. Example: first [a, b] with InheritMessages true, second [c] with false
            // gives [a, b, c] and false. If the first had false, the result is [a, b] with false.
            if (locFirst.InheritMessages == true)
            {
                foreach (String id in locSecond.MsgId)
                    merge.MsgId.Add(id);

                // Once inherited, the second location's flag decides whether a later merge may add
                // more messages.
                merge.InheritMessages = locSecond.InheritMessages;
            }
            else
            {
                merge.InheritMessages = false; // doesn't matter what the inherit locA were 
            }
            // add both of the merge lists to the merge list
            merge.AddMergeList(locFirst.GetMergeList);
            // Both source lists go through AddToMergeList, so policies the two share appear only
            // once in the result.
            merge.AddMergeList(locSecond.GetMergeList);
        }

        /// <summary>
        /// Collects the IDs of enabled locations into list, adding each ID at most once. Disabled
        /// locations are skipped, and list is appended to rather than cleared. Tag 4 short-circuits
        /// to a single fixed ID without reading the XML.
        /// </summary>
        public static void LoadLocationsFrom110Xml(int policyTag, string xml, List<String> list)
        {

            // this is an internal Policy Call
            if (policyTag == 4)
            {
                list.Add("848B2997CD074026B54F24E44CCF52B0");
                return;
            }

            bool readSomething;
            using (XmlReader reader = XmlHelper.FindElement(xml, "LocationList", out readSomething))
            {

                if (readSomething)
                {

                    if (reader.ReadToDescendant("Location"))
                    {
                        do
                        {
                            if (XmlHelper.ReadAttributeAsBool(reader, "isEnabled", true))
                            {
                                string locId = XmlHelper.ReadAttributeAsString(reader, "ID", String.Empty);
                                // A Location without an ID attribute contributes the empty string,
                                // and at most once because of this check.
                                if (!StringListHelper.InList(list, locId))
                                    list.Add(locId);
                            }

                        } while (reader.ReadToNextSibling("Location"));
                    }
                }
            }
        }

        /// <summary>
        /// Reads locations from one policy's XML and merges them into list. From the attributes
        /// only ID and isEnabled are taken; the name comes from NameDesc and the messages from
        /// MsgIdList. Elements whose ID is empty are dropped.
        /// </summary>
        public static void LoadFrom110Xml(ILogSource iLog, 
            PolicyName pn, string xml, 
            List<LocationBase> list)
        {

            // keep track of the array index
            int arrayOrder = 0;

            bool readSomething;
            using (XmlReader reader = XmlHelper.FindElement(xml, "LocationList", out readSomething))
            {

                if (readSomething)
                {

                    if (reader.ReadToDescendant("Location"))
                    {
                        do
                        {
                            LocationBase locA = new LocationBase();

                            locA.Id = XmlHelper.ReadAttributeAsString(reader, "ID", String.Empty);
                            locA.Enabled = XmlHelper.ReadAttributeAsBool(reader, "isEnabled", true);

                            // Called before the empty-ID check, so every Location element is
                            // offered to SetArrayOrder, including those later dropped.
                            locA.SetArrayOrder(pn, ref arrayOrder);

                            if (!String.IsNullOrEmpty(locA.Id))
                            {
                                // The subtree reader is disposed before ReadToNextSibling runs, so
                                // the outer reader continues from the end of this Location
                                // element.
                                using (XmlReader subtree = reader.ReadSubtree())
                                {
                                    if (subtree.Read())
                                    {
                                        while (subtree.Read())
                                        {
                                            if (subtree.NodeType == XmlNodeType.Element)
                                            {
                                                if (subtree.Name == "NameDesc")
                                                {
                                                    locA.Name = XmlHelper.ReadNameDesc(subtree);
                                                }

                                                else if (subtree.Name == "MsgIdList")
                                                {
                                                    locA.MsgId = XmlHelper.ReadIDRefList(subtree);
                                                }

                                                else
                                                {
                                                    // we don't have to do anything, we just need to read the sub trees
                                                    using (XmlReader sub = subtree.ReadSubtree())
                                                    {
                                                        sub.Read();
                                                    }
                                                }
                                            }
                                        }
                                    }

                                }

                                // Records the policy just read as a source of this location,
                                // subject to AddToMergeList's filters.
                                locA.AddToMergeList(pn);
                                LocationBase same = null;

                                // check and see if there is an existing location of the same ID.
                                // if there is, merge the locations
                                foreach (LocationBase locB in list)
                                {
                                    if (Helper.IdEqual(locA.Id, locB.Id))
                                    {
                                        LocationBase merge = new LocationBase();
                                        same = locB;
                                        // The entry already in the list is passed first, but
                                        // EnsureOrder inside Inherit still decides which one takes
                                        // precedence.
                                        Inherit(iLog, locB, locA, merge);
                                        locA = merge;
                                        // Only the first entry with a matching ID is merged; the
                                        // loop stops after one match.
                                        break;
                                    }
                                }

                                // remove the old location
                                if (same != null)
                                {
                                    list.Remove(same);
                                }
                                // The merged or new location goes to the end of the list, so a
                                // merge moves that ID behind entries read later.
                                list.Add(locA);
                            }

                        } while (reader.ReadToNextSibling("Location"));
                    }
                }
            }

        }

        /// <summary>
        /// Wraps the event in a PolicyName so the event's policy is recorded in the merge lists of
        /// the locations it supplies.
        /// </summary>
        public static void LoadFromPolicyEvent(ILogSource iLog, PolicyEvent pe, List<LocationBase> locList)
        {
            PolicyName pn = new PolicyName(pe);
            LoadFrom110Xml(iLog, pn, pe.xml, locList);
        }

        /// <summary>
        /// Events are merged in the order given; there is no sorting and no stop when a policy
        /// turns off inheritance, unlike LocationAssignment.LoadAssignmentList.
        /// </summary>
        public static void LoadFromPolicyList(ILogSource iLog, List<PolicyEvent> pList, List<LocationBase> locList)
        {
            foreach (PolicyEvent pe in pList)
            {
                LoadFromPolicyEvent(iLog, pe, locList);
                
            }
        }
        /// <summary>
        /// Puts every location under one LocationList element, calling each one's virtual AddXml so
        /// subclass attributes are included.
        /// </summary>
        public static void AddXml(List<LocationBase> locList, XmlNode parent)
        {

            XmlNode parentNode = XmlHelper.AddElement("LocationList", null, parent, null);


            foreach (LocationBase loc in locList)
            {
                loc.AddXml(parentNode);
            }
        }

        /// <summary>
        /// Builds a standalone Location document that describes a change of location made by the
        /// script host. Source is written only when a previous location is named, and Level only
        /// when it is non-zero. The rule ID and name always come from the host.
        /// </summary>
        public static XmlDocument LocationChangeDoc(LocationChangeType reason, string fromLocation, string toLocation, 
            int level, DALTALIX.Script.ActiveHostThread host)
        {
            XmlDocument doc;
            XmlNode node;
            XmlHelper.CreateDocument("Location", out doc, out node);
            XmlHelper.AddAttributeAsTag(ZESCONST.LocationChangeTypeList, "Reason", (int)reason, node);
            XmlHelper.AddAttribute<string>("Name", toLocation, node);
            if (!String.IsNullOrEmpty(fromLocation))
                XmlHelper.AddAttribute<string>("Source", fromLocation, node);
            if(level != 0)
                XmlHelper.AddAttributeAsInt("Level", level, node);
            XmlHelper.AddAttribute<string>("RuleID", host.ReferenceId, node);
            XmlHelper.AddAttribute<string>("RuleName", host.Name, node);
            // Script contexts other than User and Location are all reported as the system
            // producer.
            if (host.ScriptInf.Context == ScriptContext.User)
                XmlHelper.AddAttribute<string>("Producer", LocationBase.SCRIPT_USER_PRODUCER, node);
            else if (host.ScriptInf.Context == ScriptContext.Location)
                XmlHelper.AddAttribute<string>("Producer", LocationBase.SCRIPT_LOCATION_PRODUCER, node);
            else
                XmlHelper.AddAttribute<string>("Producer", LocationBase.SCRIPT_SYSTEM_PRODUCER, node);
            return doc;
        }

        /// <summary>
        /// Linear search that returns the first ID match according to Helper.IdEqual, or null when
        /// the list holds none.
        /// </summary>
        public static LocationBase Find(List<LocationBase> list, string id)
        {
            foreach (LocationBase loc in list)
            {
                if (Helper.IdEqual(loc.Id, id))
                    return loc;
            }
            return null;
        }
        
    }
}
