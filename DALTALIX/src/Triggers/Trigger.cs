/*
 * Holds one automation trigger (context, tag, name, session and script identity, type and
 * type-specific data) and moves it to and from XML. It also turns trigger elements of the
 * TriggerType110 layout into current Trigger objects. AddXml writes the attributes and then lets
 * the ITriggerData write its own content. ReadXml reads the same attributes back and picks the
 * ITriggerData class from the Type attribute, so the two must stay in step. The 110 path starts at
 * LoadFromPolicy110, hands each Trigger element to LoadTriggerFromPolicy110 and from there to the
 * Add110 helpers, which all append to the caller's list and share one order counter passed by ref;
 * dropped or mismatched entries are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using DALTALIX.Log;

namespace DALTALIX.Triggers
{
    /// <summary>
    /// Extends Ordering; its AddOrderXml, ReadOrderAttributes, ReadOrderElement and SetArrayOrder
    /// calls here carry the trigger's order through XML and through conversion.
    /// </summary>
    public class Trigger : Ordering
    {
        #region Definitions

        // Preserve enum values for 1.1.05 compatability

        public enum TriggerType110
        {
            /// <summary>
            /// These numbers are cast to and from int through TriggerType110Tags, so each name must
            /// keep its value for stored type names to map to the same case.
            /// </summary>
            Unknown = 0,
            Timer = 1,
            WithinTime = 2,
            TimeOfDay = 3,
            Immediate = 4,
            OnEvent = 5,
            ProcessChange = 6,
            LocationChange = 7,
            PolicyChange = 8,
            NetworkEnvironmentChange = 9,
            AdapterArrival = 10,
            AdapterRemoval = 11,
            MediaConnect = 12,
            MediaDisconnect = 13,
            NetworkLocationChange = 14,
            AssignedLocationChange = 15
        }

        #endregion
        #region Settable Members

        /// <summary>
        /// The constructor sets Unknown, but ReadXml falls back to 1 when the Context attribute is
        /// absent; ToString prints any value other than System as User.
        /// </summary>
        public Script.ScriptContext Context { get; set; }
        // since 1.1.05
        public String SessionId { get; set; }
        // since 1.1.06
        public String TriggerId { get; set; }
        // since 1.1.06
        public String ScriptVersion { get; set; }
        // since 1.1.06
        public String ScriptName { get; set; }
        // since 1.1.05
        public String Name { get; set; }
        /// <summary>
        /// Written to XML only when nonzero. Every trigger built by the 110 helpers gets 5120,
        /// which ToString leaves out.
        /// </summary>
        public UInt32 Tag { get; set; }
        /// <summary>
        /// Decides which ITriggerData class ReadXml creates for Data, so a new type needs a case
        /// there as well as a tag in CONST.TriggerTypeTags.
        /// </summary>
        public TriggerType tType { get; set; }
        /// <summary>
        /// Stays null for Immediate and Unknown triggers. When set, it writes its own XML through
        /// AddXml and its own text through AddToString.
        /// </summary>
        public ITriggerData Data { get; set; }

        #endregion

        #region Constructors
        public Trigger()
        {
            Context = Script.ScriptContext.Unknown;
            Tag = 0;
            SessionId = string.Empty;
            TriggerId = string.Empty;
            ScriptVersion = string.Empty;
            ScriptName = string.Empty;
            tType = TriggerType.Unknown;
            Data = null;
            // The "N" format gives 32 hex digits with no hyphens, so each new trigger has a
            // distinct name until ReadXml or a 110 helper overwrites it.
            Name = Guid.NewGuid().ToString("N");                  // 1.1.051 Trigger PubSub on name
        }

        #endregion

        #region ToString, Xml
        public override string ToString()
        {
            StringBuilder Output = new StringBuilder();
            // Prints the type both as its number and as its tag name, followed by System or User.
            Output.AppendFormat("Type: {0}/{1} - {2}" + Environment.NewLine, (int)tType,
                TagList.Find(CONST.TriggerTypeTags, (int)tType),
                (Context == Script.ScriptContext.System ? "System" : "User"));
            // The 110 helpers always set this tag, so converted triggers never show a Tag line.
            if (Tag != 5120)        // do not display obsolete system tag
            {
                Output.AppendFormat("Tag: {0}" + Environment.NewLine,
                    TagList.Find(RuleCommon.RuleTagList, (int)Tag));
            }
            Output.AppendFormat("Name: {0}" + Environment.NewLine, Name);
            // Optional fields are printed only when non-empty, so a freshly constructed Trigger
            // prints just its type, tag and name lines.
            if (!string.IsNullOrEmpty(SessionId))
            {
                Output.AppendFormat("SessionId: {0}" + Environment.NewLine, SessionId);
            }
            if (!string.IsNullOrEmpty(TriggerId))
            {
                Output.AppendFormat("TriggerId: {0}" + Environment.NewLine, TriggerId);
            }
            if (!string.IsNullOrEmpty(ScriptVersion))
            {
                Output.AppendFormat("Script Version: {0}" + Environment.NewLine, ScriptVersion);
            }
            if (!string.IsNullOrEmpty(ScriptName))
            {
                Output.AppendFormat("Script Name: {0}" + Environment.NewLine, ScriptName);
            }
            if (Data != null)
            {
                // Data appends its own lines to the same builder after the common fields.
                Data.AddToString(Output);
            }
            return Output.ToString();
        }

        public XmlNode AddXml(XmlNode parent)
        {
            // Creates the Trigger element under parent. AddOrderXml runs first so order data sits
            // on the element before the attributes that ReadXml reads back.
            XmlNode trig = XmlHelper.AddElement(XML_TRIGGER, null, parent, null);
            AddOrderXml(trig);
            XmlHelper.AddAttributeAsTag(Script.CONST.ContextTags, "Context", (int)Context, trig);
            // A zero Tag is left out; ReadXml restores it as 0 through its default, so the round
            // trip is unchanged.
            if(Tag != 0)
            {
                XmlHelper.AddAttributeAsTag(RuleCommon.RuleTagList, "Tag", (int)Tag, trig);
            }

            // 1.1.05
            XmlHelper.AddAttribute<String>("Name", Name, trig);
            // The attribute name "SessionID" must match the spelling ReadXml looks for, or the
            // session id is lost on reload.
            if (!string.IsNullOrEmpty(SessionId))
            {
                XmlHelper.AddAttribute<String>("SessionID", SessionId, trig);
            }

            // 1.1.06
            XmlHelper.AddAttribute<String>("TriggerId", TriggerId, trig);
            // ScriptVersion and ScriptName are stored as Version and RuleName. Empty values are
            // skipped and come back as empty strings through ReadXml's defaults.
            if (!string.IsNullOrEmpty(ScriptVersion))
            {
                XmlHelper.AddAttribute<String>("Version", ScriptVersion, trig);
            }
            if (!string.IsNullOrEmpty(ScriptName))
            {
                XmlHelper.AddAttribute<String>("RuleName", ScriptName, trig);
            }

            // version 1.1.00
            XmlHelper.AddAttributeAsTag(CONST.TriggerTypeTags, "Type", (int)tType, trig);
            // Data adds its own content under the same element. Without Data the element carries
            // only attributes and order data.
            if (Data != null)
            {
                Data.AddXml(trig);
            }
            return trig;
        }

        public void ReadXml(XmlReader reader)
        {
            // All attribute reads happen while the reader is still on the Trigger element, before
            // the Data readers below may move it into child content.
            ReadOrderAttributes(reader);
            // A missing Context falls back to 1 and a missing Tag to 0, which matches AddXml
            // leaving a zero Tag out.
            Context = (Script.ScriptContext)XmlHelper.ReadAttributeAsTag(reader, Script.CONST.ContextTags, "Context", 1);
            Tag = (UInt32)XmlHelper.ReadAttributeAsTag(reader, RuleCommon.RuleTagList, "Tag", 0);

            // 1.1.05
            Name = XmlHelper.ReadAttributeAsString(reader, "Name", string.Empty);
            SessionId = XmlHelper.ReadAttributeAsString(reader, "SessionID", string.Empty);

            // 1.1.06
            TriggerId = XmlHelper.ReadAttributeAsString(reader, "TriggerId", string.Empty);
            ScriptVersion = XmlHelper.ReadAttributeAsString(reader, "Version", string.Empty);
            ScriptName = XmlHelper.ReadAttributeAsString(reader, "RuleName", string.Empty);

            // 1.1.00
            tType = (TriggerType)XmlHelper.ReadAttributeAsTag(reader, CONST.TriggerTypeTags, "Type", (int)TriggerType.Unknown);
            // Picks the ITriggerData class from tType. Each class's ReadXml receives this trigger
            // and the reader, and the resulting object becomes Data. Immediate and unknown types
            // get no Data and only read the order element.
            switch (tType)
            {
                case TriggerType.LocationChange:
                case TriggerType.NetworkLocationChange:
                case TriggerType.AssignedLocationChange:
                    TriggerLocationFilter t0 = new TriggerLocationFilter();
                    t0.ReadXml(this, reader);
                    Data = t0;
                    break;
                case TriggerType.Timer:
                case TriggerType.WithinTime:
                // Once shares TriggerInt with Timer and WithinTime, so all three carry a single
                // integer value.
                case TriggerType.Once:
                    TriggerInt t1 = new TriggerInt();
                    t1.ReadXml(this, reader);
                    Data = t1;
                    break;
                case TriggerType.OnEvent:
                    TriggerEvent t2 = new TriggerEvent();
                    t2.ReadXml(this, reader);
                    Data = t2;
                    break;
                case TriggerType.PolicyChange:
                    TriggerPolicyFilter t5 = new TriggerPolicyFilter();
                    t5.ReadXml(this, reader);
                    Data = t5;
                    break;
                case TriggerType.ProcessChange:
                    TriggerProcessFilter t6 = new TriggerProcessFilter();
                    t6.ReadXml(this, reader);
                    Data = t6;
                    break;
                case TriggerType.Immediate:
                    this.ReadOrderElement(reader);
                    break;
                case TriggerType.TimeOfDay:
                    TriggerDayTimer t8 = new TriggerDayTimer();
                    t8.ReadXml(this, reader);
                    Data = t8;
                    break;

                case TriggerType.Unknown:
                default:
                    // An unrecognized Type name already came back as Unknown through the tag
                    // default, so Data stays null and only order data is read.
                    ReadOrderElement(reader);
                    break;
            }
        }

        /// <summary>
        /// Read the list of Xml elements
        /// </summary>
        /// <param name="reader">Reader pointing to the Triggers element</param>
        /// <param name="trigList">List to add the triggers read</param>
        public static void ReadXmlList(XmlReader reader, List<Trigger> trigList)
        {
            // Working on a subtree stops reading at the end of the Triggers element, and disposing
            // it leaves the outer reader past that element.
            using (XmlReader subtree = reader.ReadSubtree())
            {
                subtree.Read(); // Read Triggers
                // Every Trigger child becomes a new Trigger appended in document order; nothing is
                // merged or de-duplicated.
                while (subtree.Read())
                {
                    if (subtree.NodeType == XmlNodeType.Element)
                    {
                        if (subtree.Name == Trigger.XML_TRIGGER)
                        {
                            Trigger trig = new Trigger();
                            trig.ReadXml(subtree);
                            trigList.Add(trig);
                        }
                        else
                        {
                            // Opening and disposing a subtree on any other child skips it whole,
                            // so its descendants are never mistaken for Trigger elements.
                            using (XmlReader s0 = subtree.ReadSubtree())
                            { s0.Read(); }
                        }
                    }
                }
            }
        }
        #endregion

        #region 110
        // to accomodate 1.1.05 tag names & types
        static TagList[] TriggerType110Tags = {
            new TagList((int)TriggerType110.Unknown, "Unknown"),
            new TagList((int)TriggerType110.Immediate, "Immediate"),
            new TagList((int)TriggerType110.LocationChange, "LocationChange"),
            new TagList((int)TriggerType110.Timer, "Timer"),
            new TagList((int)TriggerType110.TimeOfDay, "TimeOfDay"),
            new TagList((int)TriggerType110.NetworkEnvironmentChange, "NetworkEnvironmentChange"),
            new TagList((int)TriggerType110.AdapterArrival, "AdapterArrival"),
            new TagList((int)TriggerType110.AdapterRemoval, "AdapterRemoval"),
            new TagList((int)TriggerType110.MediaConnect, "MediaConnect"),
            new TagList((int)TriggerType110.MediaDisconnect, "MediaDisconnect"),
            new TagList((int)TriggerType110.PolicyChange, "PolicyChange"),
            new TagList((int)TriggerType110.ProcessChange, "ProcessChange"),
            new TagList((int)TriggerType110.WithinTime, "WithinTime"),
            new TagList((int)TriggerType110.OnEvent, "OnEvent"),
            new TagList((int)TriggerType110.NetworkLocationChange, "NetworkLocationChange"),
            new TagList((int)TriggerType110.AssignedLocationChange, "AssignedLocationChange")
        };

        /// <summary>
        /// This element name is shared by AddXml, ReadXmlList and LoadFromPolicy110, so changing it
        /// affects writing and both list readers.
        /// </summary>
        public static string XML_TRIGGER = "Trigger";

        /// <summary>
        /// Create a process change trigger and append it to the list
        /// Note this is common code between 1.1.05 and 1.1.06
        /// </summary>
        /// <param name="reader">Xml to read attributes from</param>
        /// <param name="sessionId">SessionId for the trigger</param>
        /// <param name="info">PolicyInfo for script data</param>
        /// <param name="pn">PolicyName for script name and tag</param>
        /// <param name="arrayOrder">Array order counter to assign array order number</param>
        /// <param name="list">List of trigger to add the new one to</param>
        public static void Add110ProcessFilterTrigger(XmlReader reader, string sessionId, PolicyInfo info, PolicyName pn, ref int arrayOrder, List<Trigger> list)
        {
            // The converted trigger takes its Name and TriggerId from info.Id, so all triggers
            // built from one script share that name.
            Trigger trig = new Trigger();
            // SetArrayOrder gets the shared counter by ref, so the numbering continues across
            // every helper working on the same script.
            trig.SetArrayOrder(pn, ref arrayOrder);
            trig.Tag = 5120u;
            trig.Name = info.Id;
            trig.SessionId = sessionId;
            trig.TriggerId = info.Id;
            trig.ScriptVersion = info.Version;
            trig.ScriptName = info.Name;
            trig.tType = TriggerType.ProcessChange;
            TriggerProcessFilter filter = new TriggerProcessFilter();
            // If the ProcessFilter element lacks State, it defaults to ProcessState.end; a missing
            // Name gives an empty string. Both are read from the element the reader is on.
            filter.State = (ProcessState)
                XmlHelper.ReadAttributeAsTag(reader, DALTALIX.Triggers.CONST.ProcessStateTags, "State", (int)ProcessState.end);
            filter.Name = XmlHelper.ReadAttributeAsString(reader, "Name", string.Empty);
            trig.Data = filter;
            list.Add(trig);
        }

        /// <summary>
        /// Create a switch from Location trigger and append it to the list
        /// </summary>
        /// <param name="triggerType">The trigger type</param>
        /// <param name="ilog">ILogSource for validation specific logging</param>
        /// <param name="reader">Xml to read attributes from</param>
        /// <param name="sessionId">SessionId for the trigger</param>
        /// <param name="info">PolicyInfo for script data</param>
        /// <param name="pn">PolicyName for script name and tag</param>
        /// <param name="arrayOrder">Array order counter to assign array order number</param>
        /// <param name="list">List of trigger to add the new one to</param>
        public static void Add110LocationFilterTrigger(Trigger.TriggerType110 triggerType,
            ILogSource ilog, XmlReader reader, string sessionId, PolicyInfo info, PolicyName pn, ref int arrayOrder,
            List<LocationAssignment> assignedLocations,
            List<LocationBase> networkLocations,
            List<Trigger> list)
        {
            // Both lists start empty and stay empty when no From or To child supplies references.
            List<string> from = new List<string>();
            List<string> to = new List<string>();

            // ManualChange is read before the subtree is opened, while the reader is still on the
            // element that carries it.
            bool manual = XmlHelper.ReadAttributeAsBool(reader, "ManualChange", false);

            using (XmlReader subtree = reader.ReadSubtree())
            {
                subtree.Read();
                while (subtree.Read())
                {
                    if (subtree.NodeType == XmlNodeType.Element)
                    {
                        // Each child is wrapped in its own subtree, so the outer loop resumes at
                        // the next sibling whatever ReadIDRefList consumes.
                        using (XmlReader subtreeDepth2 = subtree.ReadSubtree())
                        {
                            subtreeDepth2.Read();  // Read LocationFilter
                            // A true All, which is also the default when the attribute is missing,
                            // leaves the list empty; otherwise the child's ID references replace
                            // it.
                            if (subtree.Name == "From")
                            {
                                if (XmlHelper.ReadAttributeAsBool(reader, "All", true)) continue;
                                from = XmlHelper.ReadIDRefList(subtree);
                            }
                            else if (subtree.Name == "To")
                            {
                                if (XmlHelper.ReadAttributeAsBool(reader, "All", true)) continue;
                                to = XmlHelper.ReadIDRefList(subtree);
                            }
                        }
                    }
                }
            }

            // These collect the IDs that resolve to known locations. Their counts decide below
            // whether the trigger is dropped.
            List<string> fromList = new List<string>();
            List<string> toList = new List<string>();

            // for tags in from or to,
            // 1. find the location name or id
            // 2. find the corresponding assigned location or network location
            // 3. if assigned or networnk location found, add the id to the locationList
            // 4. else write error to log

            foreach (string f in from)
            {
                // 1. find the location name or id
                LocationAssignment locAssignFrom = null;
                // The NetworkLocationChange type searches networkLocations. Every other type,
                // LocationChange included, searches assignedLocations.
                if (triggerType != Trigger.TriggerType110.NetworkLocationChange)
                {
                    // 2. find the location or assigned location
                    foreach (LocationAssignment l in assignedLocations)
                    {
                        // A reference matches by ID through Helper.IdEqual, or by name ignoring
                        // case, so "office" finds a location named "Office". The first match wins.
                        if (Helper.IdEqual(l.Id, f) ||
                        string.Compare(l.Name, f, true) == 0)
                        {
                            locAssignFrom = l;
                            break;
                        }
                    }
                    // 3. if assigned or networnk location found, add the id to the locationList
                    if (locAssignFrom != null)
                    {
                        // An unresolved reference only logs a warning and is skipped; the trigger
                        // is still built unless every reference fails.
                        fromList.Add(locAssignFrom.Id);
                    }
                    else
                    {
                        // 4. else write error to log
                        Service.Log.Write(LogSeverity.Warning, ilog,
                            "{0}/{1} Dropped trigger, Assigned \"From\" location {2} not found",
                            pn.Id, pn.Version, f);
                    }
                }
                else     // TriggerType110.NetworkLocationChange
                {
                    LocationBase locNetworkFrom = null;
                    // Same lookup rule as for assigned locations, but against the network location
                    // list.
                    foreach (LocationBase l in networkLocations)
                    {
                        if (Helper.IdEqual(l.Id, f) ||
                        string.Compare(l.Name, f, true) == 0)
                        {
                            locNetworkFrom = l;
                            break;
                        }
                    }
                    // 3. if assigned or networnk location found, add the id to the locationList
                    if (locNetworkFrom != null)
                    {
                        fromList.Add(locNetworkFrom.Id);
                    }
                    else
                    {
                        // 4. else write error to log
                        Service.Log.Write(LogSeverity.Warning, ilog,
                            "{0}/{1} Dropped trigger, Network \"From\" location {2} not found",
                            pn.Id, pn.Version, f);
                    }
                }
            }
            // 5. if the locationList is empty  and the tags were not empty 
            //    then log error and generate no trigger
            if (from.Count > 0 && fromList.Count == 0)
            {
                // A drop happens only when references were given and none resolved. Three From
                // references with one resolved goes on; three with none resolved returns here. An
                // empty From list never drops.
                Service.Log.Write(LogSeverity.Warning, ilog,
                    "{0}/{1} Dropped trigger, all \"From\" locations have been dropped",
                    pn.Id, pn.Version);
                // Returning here adds nothing to list and leaves arrayOrder untouched, because
                // SetArrayOrder has not run yet.
                return;
            }

            // To references are resolved the same way, against the same list chosen by
            // triggerType.
            foreach (string t in to)
            {
                // 1. find the location name or id
                if (triggerType != Trigger.TriggerType110.NetworkLocationChange)
                {
                    LocationAssignment locAssignTo = null;
                    // 2. find the location or assigned location
                    foreach (LocationAssignment l in assignedLocations)
                    {
                        // Matches by ID or by case-insensitive name; the first hit ends the
                        // search.
                        if (Helper.IdEqual(l.Id, t) ||
                        string.Compare(l.Name, t, true) == 0)
                        {
                            locAssignTo = l;
                            break;
                        }
                    }
                    // 3. if assigned or networnk location found, add the id to the locationList
                    if (locAssignTo != null)
                    {
                        toList.Add(locAssignTo.Id);
                    }
                    else
                    {
                        // 4. else write error to log
                        Service.Log.Write(LogSeverity.Warning, ilog,
                            "{0}/{1} Dropped trigger, Assigned \"To\" location {2} not found",
                            pn.Id, pn.Version, t);
                    }
                }
                else  // Triggertype110.NetworkLocationChange
                {
                    LocationBase locNetworkTo = null;
                    foreach (LocationBase l in networkLocations)
                    {
                        // Matches a network location by ID or by case-insensitive name; the first
                        // hit ends the search.
                        if (Helper.IdEqual(l.Id, t) ||
                        string.Compare(l.Name, t, true) == 0)
                        {
                            locNetworkTo = l;
                            break;
                        }
                    }
                    // 3. if assigned or networnk location found, add the id to the locationList
                    if (locNetworkTo != null)
                    {
                        toList.Add(locNetworkTo.Id);
                    }
                    else
                    {
                        // 4. else write error to log
                        Service.Log.Write(LogSeverity.Warning, ilog,
                            "{0}/{1} Dropped trigger, Network \"To\" location {2} not found",
                            pn.Id, pn.Version, t);
                    }
                }
            }
            // 5. if the locationList is empty  and the tags were not empty 
            //    then log error and generate no trigger
            if (to.Count > 0 && toList.Count == 0)
            {
                // As for From, this drops the trigger only when To references existed and none
                // resolved.
                Service.Log.Write(LogSeverity.Warning, ilog,
                    "{0}/{1} Dropped trigger, all \"To\" locations have been dropped",
                    pn.Id, pn.Version);
                return;
            }

            // Reached only when neither side was entirely dropped, so an order number is consumed
            // only for a trigger that is actually added.
            Trigger trig = new Trigger();
            trig.SetArrayOrder(pn, ref arrayOrder);
            trig.Tag = 5120u;
            trig.Name = info.Id;
            trig.SessionId = sessionId;
            trig.TriggerId = info.Id;
            trig.ScriptVersion = info.Version;
            trig.ScriptName = info.Name;
            // Network and assigned types keep their kind. Any other value reaching here becomes
            // LocationChange.
            if (triggerType == Trigger.TriggerType110.NetworkLocationChange)
            {
                trig.tType = TriggerType.NetworkLocationChange;
            }
            else if (triggerType == Trigger.TriggerType110.AssignedLocationChange)
            {
                trig.tType = TriggerType.AssignedLocationChange;
            }
            else // TriggerType110.Location Change
            {
                trig.tType = TriggerType.LocationChange;
            }
            // The filter receives the switch lists parsed above and the ManualChange flag read at
            // the start.
            TriggerLocationFilter filter = new TriggerLocationFilter();
            filter.SetSwitchTo(toList);
            filter.SetSwitchFrom(fromList);
            filter.SetManualChange(manual);
            trig.Data = filter;
            list.Add(trig);
        }

        /// <summary>
        /// Create a TimeOfDay  trigger and append it to the list
        /// </summary>
        /// <param name="reader">Xml to read attributes from</param>
        /// <param name="sessionId">SessionId for the trigger</param>
        /// <param name="info">PolicyInfo for script data</param>
        /// <param name="pn">PolicyName for script name and tag</param>
        /// <param name="arrayOrder">Array order counter to assign array order number</param>
        /// <param name="list">List of trigger to add the new one to</param>
        public static void Add110WeekTimeOfDayTrigger(XmlReader reader, string sessionId, PolicyInfo info, PolicyName pn, ref int arrayOrder, List<Trigger> list)
        {
            // These attributes are read from the TimeOfDay element before its children. Missing
            // values give midnight, so Hour=7 with no Minute gives 07:00, and LocalTime defaults
            // to false.
            int hour = XmlHelper.ReadAttributeAsInt(reader, "Hour", 0);
            int min = XmlHelper.ReadAttributeAsInt(reader, "Minute", 0);
            bool ltime = XmlHelper.ReadAttributeAsBool(reader, "LocalTime", false);

            // The trigger and its Data are built before the days are read. timer.Days is filled in
            // place afterwards, so it is the same object that is stored in Data.
            Trigger trig = new Trigger();
            trig.SetArrayOrder(pn, ref arrayOrder);
            trig.Name = info.Id;
            trig.Tag = 5120u;
            trig.SessionId = sessionId;
            trig.TriggerId = info.Id;
            trig.ScriptVersion = info.Version;
            trig.ScriptName = info.Name;
            trig.tType = TriggerType.TimeOfDay;
            TriggerDayTimer timer = new TriggerDayTimer();
            timer.Hour = hour;
            timer.Minute = min;
            timer.LocalTime = ltime;
            trig.Data = timer;

            using (XmlReader subtree = reader.ReadSubtree())
            {
                subtree.Read();
                while (subtree.Read())
                {
                    if (subtree.NodeType == XmlNodeType.Element)
                    {
                        // Each DayOfWeek child adds one day. A day name not found in CONST.DayTags
                        // falls back to Sunday.
                        if (subtree.Name == "DayOfWeek")
                        {
                            using (XmlReader subtreeDepth2 = subtree.ReadSubtree())
                            {
                                subtreeDepth2.Read();
                                string day = subtreeDepth2.ReadElementContentAsString();
                                DayOfWeek dayOfWeek = (DayOfWeek)TagList.Find(Triggers.CONST.DayTags, day, (int)DayOfWeek.Sunday);
                                timer.Days.Add(dayOfWeek);
                            }
                        }
                        else
                        {
                            // Any other child is skipped whole through a disposed subtree.
                            using (XmlReader subtreeDepth2 = subtree.ReadSubtree())
                            {
                                subtreeDepth2.Read();
                            }
                        }
                    }
                }
            }
            // The trigger is added even with no DayOfWeek children, leaving Days as
            // TriggerDayTimer created it.
            list.Add(trig);
        }

        /// <summary>
        /// Create an Event  trigger and append it to the list
        /// </summary>
        /// <param name="sessionId">SessionId for the trigger</param>
        /// <param name="info">PolicyInfo for script data</param>
        /// <param name="pn">PolicyName for script name and tag</param>
        /// <param name="arrayOrder">Array order counter to assign array order number</param>
        /// <param name="dataEvent">Event to create trigger on</param>
        /// <param name="list">List of trigger to add the new one to</param>
        public static void Add110EventTrigger(string sessionId, PolicyInfo info, PolicyName pn, ref int arrayOrder, long dataEvent, List<Trigger> list)
        {
            // Builds an OnEvent trigger whose TriggerEvent carries dataEvent exactly as passed;
            // callers supply fixed codes for each 110 type.
            Trigger trig = new Trigger();
            trig.SetArrayOrder(pn, ref arrayOrder);
            trig.Name = info.Id;
            trig.Tag = 5120u;
            trig.SessionId = sessionId;
            trig.TriggerId = info.Id;
            trig.ScriptVersion = info.Version;
            trig.ScriptName = info.Name;
            trig.tType = TriggerType.OnEvent;

            DALTALIX.Triggers.TriggerEvent data = new DALTALIX.Triggers.TriggerEvent();
            data.DataEvent = dataEvent;
            trig.Data = data;
            list.Add(trig);
        }

        /// <summary>
        /// 1.1.05 handler to convert listed Trigger settings (CONST.TriggerTags)
        /// into Trigger class instances, each being subclasses of ITriggerData types.
        /// </summary>
        /// <param name="ilog">Ilog reader for logging</param>
        /// <param name="sessionId">SessionId for the trigger</param>
        /// <param name="info">PolicyInfo for script data</param>
        /// <param name="reader">Reader of the element</param>
        /// <param name="pn">PolicyName for script name and tag</param>
        /// <param name="arrayOrder">Array order counter to assign array order number</param>
        /// <param name="list">List of trigger</param>
        public static void LoadTriggerFromPolicy110(ILogSource ilog, string sessionId, PolicyInfo info, XmlReader reader, PolicyName pn,
            ref int arrayOrder, List<LocationAssignment> assignedLocations, List<LocationBase> networkLocations, List<Trigger> list)
        {
            // An unrecognized Type name yields Unknown, which the switch below reports using the
            // raw attribute text.
            TriggerType110 type = (TriggerType110)XmlHelper.ReadAttributeAsTag(reader, TriggerType110Tags, "Type", (int)TriggerType110.Unknown);
            // Enabled defaults to true. A disabled element produces no trigger, reads no children
            // and uses no order number.
            if(!XmlHelper.ReadAttributeAsBool(reader, "Enabled", true))
            {
                // Trigger is not enabled - no trigger generated
                Service.Log.Write(LogSeverity.Warning, ilog,
                "Script: Id: {0}, Version: {1}, Tag: {2}, dropped, not enabled",
                pn.Id, pn.Version, TagList.Find(TriggerType110Tags, (int)type));
                return;
            }
            // This first switch creates the triggers that need no child elements. Types whose data
            // lives in child elements break out to the loop, and Unknown returns before the loop,
            // so its children are never read.
            switch (type)
            {
                case TriggerType110.Unknown:
                default:
                    string unknownString = XmlHelper.ReadAttributeAsString(reader, "Type", string.Empty);
                    Service.Log.Write(LogSeverity.Error, ilog,
                        "{0}/{1}, Unsupported trigger: {2}, trigger being ignored.",
                        pn.Id, pn.Version, unknownString);
                    return;
                // Immediate needs no Data, so this trigger is complete and added at once.
                case TriggerType110.Immediate:
                    Trigger trig0 = new Trigger();
                    trig0.SetArrayOrder(pn, ref arrayOrder);
                    trig0.Tag = 5120u;
                    trig0.SessionId = sessionId;
                    trig0.TriggerId = info.Id;
                    trig0.ScriptVersion = info.Version;
                    trig0.ScriptName = info.Name;
                    trig0.tType = TriggerType.Immediate;
                    list.Add(trig0);
                    break;
                case TriggerType110.NetworkEnvironmentChange:
                    // The network cases become OnEvent triggers with fixed codes. They still enter
                    // the child loop, where any child element is logged as a mismatch or as not
                    // consumed.
                    Add110EventTrigger(sessionId, info, pn, ref arrayOrder, 0x7, list);
                    break;
                case TriggerType110.AdapterArrival:
                    Add110EventTrigger(sessionId, info, pn, ref arrayOrder, 0xf, list);
                    break;
                case TriggerType110.AdapterRemoval:
                    Add110EventTrigger(sessionId, info, pn, ref arrayOrder, 0xe, list);
                    break;
                case TriggerType110.MediaConnect:
                    Add110EventTrigger(sessionId, info, pn, ref arrayOrder, 0xf, list);
                    break;
                case TriggerType110.MediaDisconnect:
                    Add110EventTrigger(sessionId, info, pn, ref arrayOrder, 0x10, list);
                    break;
                // These types get their triggers from child elements in the loop below.
                case TriggerType110.Timer:
                case TriggerType110.WithinTime:
                case TriggerType110.TimeOfDay:
                case TriggerType110.OnEvent:
                case TriggerType110.ProcessChange:
                case TriggerType110.LocationChange:
                case TriggerType110.AssignedLocationChange:
                case TriggerType110.NetworkLocationChange:
                case TriggerType110.PolicyChange:
                    break;
            }

            bool hasProcess = false;
            Trigger policyTrig = null;
            TriggerPolicyFilter policyFilter = null;
            // The PolicyChange trigger is made before the loop so every PolicyFilter child adds
            // its ID to the same filter. It takes its order number now, ahead of any trigger made
            // in the loop, but is appended to list last.
            if (type == TriggerType110.PolicyChange)
            {
                policyTrig = new Trigger();
                policyTrig.SetArrayOrder(pn, ref arrayOrder);
                policyTrig.Tag = 5120u;
                policyTrig.Name = info.Id;
                policyTrig.SessionId = sessionId;
                policyTrig.TriggerId = info.Id;
                policyTrig.ScriptVersion = info.Version;
                policyTrig.ScriptName = info.Name;
                policyTrig.tType = TriggerType.PolicyChange;
                policyFilter = new TriggerPolicyFilter();
                policyTrig.Data = policyFilter;
            }
            // Each child element is read through its own subtree, so the loop resumes at the next
            // sibling whatever a handler consumes.
            using (XmlReader subtree = reader.ReadSubtree())
            {
                subtree.Read();
                while (subtree.Read())
                {
                    if (subtree.NodeType == XmlNodeType.Element)
                    {
                        if (subtree.Name == "LocationFilter")
                        {
                            using (XmlReader s0 = subtree.ReadSubtree())
                            {
                                s0.Read();
                                switch (type)
                                {
                                    case TriggerType110.LocationChange:
                                    case TriggerType110.AssignedLocationChange:
                                    case TriggerType110.NetworkLocationChange:
                                        // Each LocationFilter child may add one location trigger,
                                        // or none if all its references are dropped.
                                        Add110LocationFilterTrigger(type, ilog, reader, sessionId, info, pn, ref arrayOrder,
                                            assignedLocations, networkLocations, list);
                                        break;
                                    default:
                                        Service.Log.Write(LogSeverity.Error, ilog,
                    "Trigger: type mis-match, has LocationFilter, {0}", TagList.Find(TriggerType110Tags, (int)type));
                                        break;
                                }
                            }
                        }
                        else if (subtree.Name == "PolicyFilter")
                        {
                            using (XmlReader s0 = subtree.ReadSubtree())
                            {
                                s0.Read();
                                switch (type)
                                {
                                    case TriggerType110.PolicyChange:
                                        // Each PolicyFilter child's text is one policy ID. Two
                                        // such children give one filter holding two IDs.
                                        string policyId = s0.ReadElementContentAsString();
                                        policyFilter.PolicyFilter.Add(policyId);
                                        break;
                                    default:
                                        Service.Log.Write(LogSeverity.Error, ilog,
                    "Trigger: type mis-match, has PolicyFilter, {0}",TagList.Find(TriggerType110Tags, (int)type));
                                        break;
                                }
                            }
                        }
                        else if (subtree.Name == "ProcessFilter")
                        {
                            using (XmlReader s0 = subtree.ReadSubtree())
                            {
                                s0.Read();
                                switch (type)
                                {
                                    case TriggerType110.ProcessChange:
                                        // hasProcess records that at least one ProcessFilter child
                                        // was seen, which stops the default process trigger below;
                                        // each child adds its own trigger.
                                        hasProcess = true;
                                        Add110ProcessFilterTrigger(s0, sessionId, info, pn, ref arrayOrder, list);
                                        break;
                                    default:
                                        Service.Log.Write(LogSeverity.Error, ilog,
                    "Trigger: type mis-match, has ProcessFilter, {0}", TagList.Find(TriggerType110Tags, (int)type));
                                        break;
                                }
                            }
                        }
                        else if (subtree.Name == "TimeOfDay")
                        {
                            using (XmlReader s0 = subtree.ReadSubtree())
                            {
                                s0.Read();
                                switch (type)
                                {
                                    case TriggerType110.TimeOfDay:
                                        // The helper receives s0 positioned on the TimeOfDay
                                        // element, so it reads that element's attributes and then
                                        // its DayOfWeek children.
                                        Add110WeekTimeOfDayTrigger(s0, sessionId, info, pn, ref arrayOrder, list);
                                        break;
                                    default:
                                        Service.Log.Write(LogSeverity.Error, ilog,
                    "Trigger: type mis-match, has TimeOfDay, {0}",TagList.Find(TriggerType110Tags, (int)type));
                                        break;
                                }
                            }
                        }
                        else if (subtree.Name == "Minutes")
                        {
                            using (XmlReader s0 = subtree.ReadSubtree())
                            {
                                s0.Read();
                                switch (type)
                                {
                                    case TriggerType110.Timer:
                                    case TriggerType110.WithinTime:
                                        // The Minutes text is parsed as an int. Zero creates no
                                        // trigger, so Minutes 0 produces nothing, while Minutes 15
                                        // yields a TriggerInt with Value 15.
                                        int minutes = s0.ReadElementContentAsInt();
                                        if (minutes != 0)
                                        {
                                            Trigger inttrig = new Trigger();
                                            inttrig.SetArrayOrder(pn, ref arrayOrder);
                                            inttrig.Tag = 5120u;
                                            inttrig.Name = info.Id;
                                            inttrig.SessionId = sessionId;
                                            inttrig.TriggerId = info.Id;
                                            inttrig.ScriptVersion = info.Version;
                                            inttrig.ScriptName = info.Name;
                                            // WithinTime stays WithinTime; Timer becomes Timer.
                                            inttrig.tType = (type == TriggerType110.WithinTime ?
                                                TriggerType.WithinTime : TriggerType.Timer);
                                            TriggerInt timer = new TriggerInt();
                                            timer.Value = minutes;
                                            inttrig.Data = timer;
                                            list.Add(inttrig);
                                        }
                                        break;
                                    default:
                                        Service.Log.Write(LogSeverity.Error, ilog,
                    "Trigger: type mis-match, has Minutes, {0}",TagList.Find(TriggerType110Tags, (int)type));
                                        break;
                                }
                            }
                        }
                        else
                        {
                            using (XmlReader s0 = subtree.ReadSubtree())
                            {
                                s0.Read();
                                // An unrecognized child is logged by its element name and skipped
                                // whole when s0 is disposed.
                                Service.Log.Write(LogSeverity.Error, ilog,
                "Trigger: did not consume {0} for {1}", s0.Name, TagList.Find(TriggerType110Tags, (int)type));
                            }
                        }
                    }
                }
            }
            // 2.2.0.5120 -- need NOT have a process filter
            // -- Process filter is OPTIONAL
            if(type == TriggerType110.ProcessChange && !hasProcess)
            {
                // default to none start/stop command
                Trigger notrig = new Trigger();
                // A ProcessChange element with no ProcessFilter child still yields one trigger,
                // with State both and no process Name set.
                notrig.SetArrayOrder(pn, ref arrayOrder);
                notrig.Tag = 5120u;
                notrig.Name = info.Id;
                notrig.SessionId = sessionId;
                notrig.TriggerId = info.Id;
                notrig.ScriptVersion = info.Version;
                notrig.ScriptName = info.Name;
                notrig.tType = TriggerType.ProcessChange;
                TriggerProcessFilter filter = new TriggerProcessFilter();
                filter.State = ProcessState.both;
                notrig.Data = filter;
                list.Add(notrig);
            }
            // Add the trigger after any other tags read (PolicyFilter, ...)
            if (policyTrig != null)
            {
                list.Add(policyTrig);
            }
        }

        /// <summary>
        /// Obtain a list of triggers for a 110 style policy
        /// </summary>
        /// <param name="ilog">ILog reader for logging</param>
        /// <param name="sessionId">To set the session Id of the triggers</param>
        /// <param name="info">Script info for Id and version</param>
        /// <param name="xml">String containing the script</param>
        /// <param name="pn">The name of the script</param>
        /// <param name="list">List of triggers, will have items added to it</param>
        public static void LoadFromPolicy110(ILogSource ilog, string sessionId, PolicyInfo info, string xml, PolicyName pn,
        List<LocationAssignment> assignedLocations, List<LocationBase> networkLocations, List<Trigger> list)
        {
            // The counter starts at 0 for each script and is shared by every trigger made from it,
            // so order numbers follow the order in which triggers are created.
            int arrayOrder = 0;
            bool found;
            // FindElement returns a reader and sets found; when no Triggers element exists,
            // nothing is added and list stays as passed.
            using (XmlReader root0 = XmlHelper.FindElement(xml, "Triggers",out found))
            {
                if (found)
                {                    
                    using (XmlReader subtree = root0.ReadSubtree())
                    {
                        subtree.Read();
                        while (subtree.Read())
                        {
                            if (subtree.NodeType == XmlNodeType.Element)
                            {
                                if (subtree.Name == Trigger.XML_TRIGGER)
                                {
                                    // Each Trigger child is passed on its own subtree, positioned
                                    // on the Trigger start tag, so the converter cannot read past
                                    // that element.
                                    using (XmlReader s0 = subtree.ReadSubtree())
                                    {
                                        s0.Read();
                                        LoadTriggerFromPolicy110(ilog, sessionId, info, s0, pn, ref arrayOrder, 
                                        assignedLocations, networkLocations, list);
                                    }
                                }
                                else
                                {
                                    // Children other than Trigger are skipped whole by opening and
                                    // disposing a subtree.
                                    using (XmlReader s0 = subtree.ReadSubtree())
                                    {
                                        s0.Read();
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        #endregion

    }
}
