/*
 * Defines the condition data classes that implement ITriggerData, plus the shared tables that map
 * integer codes to names. Every class offers the same four operations. A copy constructor, used by
 * Clone, builds a new instance with its own lists. AddToString appends labelled lines of readable
 * text. AddXml writes its settings under a given XML node. ReadXml reads them back from an
 * XmlReader positioned on the trigger's element, and hands ordering nodes to the owning Trigger
 * through ReadOrderSubNode or ReadOrderElement. The CONST tag tables supply the names used for
 * days, process states and features in both text and XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

using DALTALIX.Event;

namespace DALTALIX.Triggers
{
    /// <summary>
    /// Static lookup tables shared by the condition classes; each TagList entry pairs an integer
    /// code with the name used in text output and XML attributes.
    /// </summary>
    public static class CONST
    {
        /// <summary>
        /// Codes run from 0 to 11 in array order, so each entry's position in the array equals its
        /// code.
        /// </summary>
        public static TagList[] TriggerTypeTags =
        {
            new TagList(0, "unknown"),
            new TagList(1, "timer"),
            new TagList(2, "within"),
            new TagList(3, "day"),
            new TagList(4, "event"),
            new TagList(5, "process"),
            new TagList(6, "location"),
            new TagList(7, "policy"),
            new TagList(8, "immediate"),
            new TagList(9, "once"),
            new TagList(10, "networkLocation"),
            new TagList(11, "assignedLocation")
        };

        /// <summary>
        /// Keyed by the integer value of DayOfWeek (Sunday is 0, Saturday is 6), so casting a
        /// DayOfWeek to int finds its name here.
        /// </summary>
        public static TagList[] DayTags =
        {
            new TagList((int)DayOfWeek.Sunday, "Sunday"),
            new TagList((int)DayOfWeek.Monday, "Monday"),
            new TagList((int)DayOfWeek.Tuesday, "Tuesday"),
            new TagList((int)DayOfWeek.Wednesday, "Wednesday"),
            new TagList((int)DayOfWeek.Thursday, "Thursday"),
            new TagList((int)DayOfWeek.Friday, "Friday"),
            new TagList((int)DayOfWeek.Saturday, "Saturday")
        };

        /// <summary>
        /// The third entry takes its code from ProcessState.both, while start and terminate use the
        /// literal codes 0 and 1.
        /// </summary>
        public static TagList[] ProcessStateTags =
        {
            new TagList(0, "start"),
            new TagList(1, "terminate"),
            new TagList((int)ProcessState.both, "both")
        };
    }

    /// <summary>
    /// Holds a weekly schedule: a time of day given as Hour and Minute, a LocalTime flag, and the
    /// weekdays it applies to.
    /// </summary>
    public class TriggerDayTimer : ITriggerData
    {
        /// <summary>
        /// Defaults to an empty day list and a time of 0:0; LocalTime keeps the bool default of
        /// false.
        /// </summary>
        public TriggerDayTimer()
        {
            Days = new List<DayOfWeek>();
            Hour = 0;
            Minute = 0;
        }

        /// <summary>
        /// Days are copied into a new list, so adding or removing days on a clone leaves the
        /// source's list unchanged.
        /// </summary>
        public TriggerDayTimer(TriggerDayTimer source)
        {
            Days = new List<DayOfWeek>();
            foreach (DayOfWeek day in source.Days)
            {
                Days.Add(day);
            }

            Hour = source.Hour;
            Minute = source.Minute;
            LocalTime = source.LocalTime;
        }

        public object Clone()
        {
            return new TriggerDayTimer(this);
        }

        public List<DayOfWeek> Days
        {
            get;
            set;
        }

        public int Hour
        {
            get;
            set;
        }

        public int Minute
        {
            get;
            set;
        }

        public bool LocalTime
        {
            get;
            set;
        }

        public void AddToString(StringBuilder builder)
        {
            // Values are printed without zero padding, so Hour 9 and Minute 5 produce "Time: 9:5".
            builder.AppendFormat("Time: {0}:{1}" + Environment.NewLine, Hour, Minute);
            builder.AppendFormat("Local Time: {0}" + Environment.NewLine, LocalTime);
            builder.Append("Days: ");
            // The first flag puts a separator only between names, so Monday then Friday prints
            // "Days: Monday, Friday".
            bool first = true;
            foreach (DayOfWeek day in Days)
            {
                if (!first)
                {
                    builder.Append(", ");
                }
                builder.Append(TagList.Find(CONST.DayTags, (int)day));
                first = false;
            }
            // The newline is written even when Days is empty, which leaves a bare "Days: " line.
            builder.Append(Environment.NewLine);
        }

        public void AddXml(XmlNode parent)
        {
            // Writes a single DayTimer element that carries Hour, Minute and LocalTime as
            // attributes, and then writes one Day entry for each listed day.
            XmlNode child = XmlHelper.AddElement("DayTimer", null, parent);
            XmlHelper.AddAttributeAsInt("Hour", Hour, child);
            XmlHelper.AddAttributeAsInt("Minute", Minute, child);
            XmlHelper.AddAttributeAsBool("LocalTime", LocalTime, child);
            // Every list entry is written, including duplicates, in list order.
            foreach (DayOfWeek day in Days)
            {
                XmlNode dayNode = XmlHelper.AddElement("Day", null, child);
                XmlHelper.AddAttributeAsTag(CONST.DayTags, "Day", (int)day, dayNode);
            }
        }

        /// <summary>
        /// Walks the children of the element the reader is on and appends one day for each Day
        /// element. It never clears Days, so the caller must reset the list first, as ReadXml does.
        /// </summary>
        public void ReadXmlDays(XmlReader reader)
        {
            using (XmlReader subReader = reader.ReadSubtree())
            {
                // The first Read moves the subtree reader onto the start element itself, so the
                // loop that follows sees only that element's descendants.
                subReader.Read();
                while (subReader.Read())
                {
                    if (subReader.NodeType == XmlNodeType.Element)
                    {
                        if (subReader.Name == "Day")
                        {
                            using (XmlReader dayReader = subReader.ReadSubtree())
                            {
                                dayReader.Read();
                                // Falls back to Sunday when the attribute is absent.
                                DayOfWeek day = (DayOfWeek)XmlHelper.ReadAttributeAsTag(dayReader, CONST.DayTags, "Day", (int)DayOfWeek.Sunday);
                                Days.Add(day);
                            }
                        }
                        else
                        {
                            // Other elements are skipped by opening a subtree reader and disposing
                            // it, which moves subReader past their whole content so their children
                            // are never seen as siblings.
                            using (XmlReader ignoredReader = subReader.ReadSubtree())
                            {
                                ignoredReader.Read();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Resets Days, then scans the trigger element's children. Each child element is offered to
        /// the parent's ReadOrderSubNode first, and only the unclaimed ones are examined here. Hour
        /// and Minute default to 0 and LocalTime to false when attributes are missing.
        /// </summary>
        public void ReadXml(Trigger parent, XmlReader reader)
        {
            Days = new List<DayOfWeek>();
            using (XmlReader subReader = reader.ReadSubtree())
            {
                subReader.Read();
                while (subReader.Read())
                {
                    // The && short-circuits, so ReadOrderSubNode runs only for elements; when it
                    // returns true, the element is not looked at again here.
                    if (subReader.NodeType == XmlNodeType.Element &&
                        !parent.ReadOrderSubNode(subReader))
                    {
                        if (subReader.Name == "DayTimer")
                        {
                            using (XmlReader dayTimeReader = subReader.ReadSubtree())
                            {
                                dayTimeReader.Read();

                                Hour = XmlHelper.ReadAttributeAsInt(dayTimeReader, "Hour", 0);
                                Minute = XmlHelper.ReadAttributeAsInt(dayTimeReader, "Minute", 0);
                                LocalTime = XmlHelper.ReadAttributeAsBool(dayTimeReader, "LocalTime", false);
                                // dayTimeReader is still on the DayTimer start element, so
                                // ReadXmlDays reads that element's Day children.
                                ReadXmlDays(dayTimeReader);
                            }
                        }
                        else
                        {
                            using (XmlReader ignoredReader = subReader.ReadSubtree())
                            {
                                ignoredReader.Read();
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Holds a list of policy names as plain strings.
    /// </summary>
    public class TriggerPolicyFilter : ITriggerData
    {
        public TriggerPolicyFilter()
        {
            PolicyFilter = new List<string>();
        }

        /// <summary>
        /// Copies the names into a new list, so the clone and the source can be edited
        /// independently.
        /// </summary>
        public TriggerPolicyFilter(TriggerPolicyFilter source)
        {
            PolicyFilter = new List<string>();
            foreach (string policy in source.PolicyFilter)
            {
                PolicyFilter.Add(policy);
            }
        }

        public object Clone()
        {
            return new TriggerPolicyFilter(this);
        }

        public List<string> PolicyFilter
        {
            get;
            set;
        }

        public void AddToString(StringBuilder builder)
        {
            // Writes one line per policy; an empty list adds no text at all.
            foreach (string policy in PolicyFilter)
            {
                builder.AppendFormat("Policy: {0}" + Environment.NewLine, policy);
            }
        }

        public void AddXml(XmlNode parent)
        {
            // Writes a PolicyFilter element and, for each name in list order, a Policy entry.
            XmlNode child = XmlHelper.AddElement("PolicyFilter", null, parent);
            foreach (string proc in PolicyFilter)
            {
                XmlNode policy = XmlHelper.AddElement("Policy", null, child);
                XmlHelper.AddAttribute("Name", proc, policy);
            }
        }

        /// <summary>
        /// Appends one name for each Policy element without clearing the list. A Policy element
        /// with no Name attribute still adds an entry, as an empty string.
        /// </summary>
        public void ReadXmlPolicy(XmlReader reader)
        {
            using (XmlReader subReader = reader.ReadSubtree())
            {
                subReader.Read();
                while (subReader.Read())
                {
                    if (subReader.NodeType == XmlNodeType.Element)
                    {
                        if (subReader.Name == "Policy")
                        {
                            using (XmlReader policyReader = subReader.ReadSubtree())
                            {
                                policyReader.Read();
                                string policy = XmlHelper.ReadAttributeAsString(policyReader, "Name", string.Empty);
                                PolicyFilter.Add(policy);
                            }
                        }
                        else
                        {
                            using (XmlReader ignoredReader = subReader.ReadSubtree())
                            {
                                ignoredReader.Read();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Resets the list, lets the parent claim ordering nodes, and reads names only from a
        /// PolicyFilter element; other elements are skipped whole.
        /// </summary>
        public void ReadXml(Trigger parent, XmlReader reader)
        {
            PolicyFilter = new List<string>();
            using (XmlReader subReader = reader.ReadSubtree())
            {
                subReader.Read();
                while (subReader.Read())
                {
                    if (subReader.NodeType == XmlNodeType.Element &&
                        !parent.ReadOrderSubNode(subReader))
                    {
                        if (subReader.Name == "PolicyFilter")
                        {
                            using (XmlReader policyReader = subReader.ReadSubtree())
                            {
                                policyReader.Read();
                                // policyReader sits on the PolicyFilter start element, and
                                // ReadXmlPolicy opens its own subtree from there to reach the
                                // Policy children.
                                ReadXmlPolicy(policyReader);
                            }
                        }
                        else
                        {
                            using (XmlReader ignoredReader = subReader.ReadSubtree())
                            {
                                ignoredReader.Read();
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Holds the location names switched from and to, plus a ManualChange flag. Setters are
    /// private, so outside code changes these values only through the Set methods.
    /// </summary>
    public class TriggerLocationFilter : ITriggerData
    {
        public TriggerLocationFilter()
        {
            SwitchFrom = new List<string>();
            SwitchTo = new List<string>();
            ManualChange = false;
        }

        public TriggerLocationFilter(TriggerLocationFilter source)
        {
            SwitchFrom = new List<string>();
            foreach (string from in source.SwitchFrom)
            {
                SwitchFrom.Add(from);
            }

            SwitchTo = new List<string>();
            foreach (string to in source.SwitchTo)
            {
                SwitchTo.Add(to);
            }

            ManualChange = source.ManualChange;
        }

        public object Clone()
        {
            return new TriggerLocationFilter(this);
        }

        public List<string> SwitchFrom
        {
            get;
            private set;
        }

        public List<string> SwitchTo
        {
            get;
            private set;
        }

        public bool ManualChange
        {
            get;
            private set;
        }

        /// <summary>
        /// Copies the caller's list, so later changes to that list do not affect the filter. A null
        /// argument throws in the foreach.
        /// </summary>
        public void SetSwitchFrom(List<string> from)
        {
            SwitchFrom = new List<string>();
            foreach (string location in from)
            {
                SwitchFrom.Add(location);
            }
        }

        /// <summary>
        /// Copies the given list the same way SetSwitchFrom does.
        /// </summary>
        public void SetSwitchTo(List<string> to)
        {
            SwitchTo = new List<string>();
            foreach (string location in to)
            {
                SwitchTo.Add(location);
            }
        }

        public void SetManualChange(bool mchange)
        {
            ManualChange = mchange;
        }

        public void AddToString(StringBuilder builder)
        {
            // An empty list is described as "All" rather than printed as nothing.
            if (SwitchFrom.Count == 0)
            {
                builder.Append("Switch From: All" + Environment.NewLine);
            }
            else
            {
                foreach (string from in SwitchFrom)
                {
                    builder.AppendFormat("Switch From: {0}" + Environment.NewLine, from);
                }
            }

            if (SwitchTo.Count == 0)
            {
                builder.Append("Switch To: All" + Environment.NewLine);
            }
            else
            {
                foreach (string to in SwitchTo)
                {
                    builder.AppendFormat("Switch To: {0}" + Environment.NewLine, to);
                }
            }

            // The line appears only when the flag is set, so it always reads "Manual Change:
            // True".
            if (ManualChange)
            {
                builder.AppendFormat("Manual Change: {0}" + Environment.NewLine, ManualChange);
            }
        }

        /// <summary>
        /// Unlike the other classes, no wrapping element is created: the flag goes straight onto
        /// the parent node as an attribute, and StringListHelper writes the From and To lists
        /// beside it.
        /// </summary>
        public void AddXml(XmlNode parent)
        {
            XmlHelper.AddAttributeAsBool("ManualChange", ManualChange, parent);
            StringListHelper.AddXml(SwitchFrom, parent, "From");
            StringListHelper.AddXml(SwitchTo, parent, "To");
        }

        /// <summary>
        /// Reads the ManualChange attribute while the reader is still on the start element, then
        /// walks the child elements. From and To entries are appended to the current lists, which
        /// are not cleared first.
        /// </summary>
        public void ReadXml(Trigger parent, XmlReader reader)
        {
            ManualChange = XmlHelper.ReadAttributeAsBool(reader, "ManualChange", false);
            using (XmlReader subReader = reader.ReadSubtree())
            {
                subReader.Read();
                while (subReader.Read())
                {
                    if (subReader.NodeType == XmlNodeType.Element)
                    {
                        // Disposing the child subtree reader at the end of the using block moves
                        // subReader past the whole element before the next Read.
                        using (XmlReader child = subReader.ReadSubtree())
                        {
                            child.Read();
                            if (subReader.Name == "From")
                            {
                                StringListHelper.ReadXml(subReader, SwitchFrom);
                            }
                            else if (subReader.Name == "To")
                            {
                                StringListHelper.ReadXml(subReader, SwitchTo);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Holds a process name and the process state to match, with both as the default state and an
    /// empty name.
    /// </summary>
    public class TriggerProcessFilter : ITriggerData
    {
        public TriggerProcessFilter()
        {
            Name = string.Empty;
            State = ProcessState.both;
        }

        public TriggerProcessFilter(TriggerProcessFilter source)
        {
            Name = source.Name;
            State = source.State;
        }

        public object Clone()
        {
            return new TriggerProcessFilter(this);
        }

        public string Name
        {
            get;
            set;
        }

        public ProcessState State
        {
            get;
            set;
        }

        public void AddToString(StringBuilder builder)
        {
            builder.AppendFormat("Process Name: {0}" + Environment.NewLine, Name);
            // The state is printed by its tag name, for example "Process State: both".
            builder.AppendFormat("Process State: {0}" + Environment.NewLine, TagList.Find(CONST.ProcessStateTags, (int)State));
        }

        public void AddXml(XmlNode parent)
        {
            XmlHelper.AddAttributeAsTag(CONST.ProcessStateTags, "ProcessState", (int)State, parent);
            // The name attribute is left out when the name is empty. ReadXml then restores an
            // empty string, so the value comes back unchanged after a save and load.
            if (!string.IsNullOrEmpty(Name))
            {
                XmlHelper.AddAttribute("ProcessName", Name, parent);
            }
        }

        /// <summary>
        /// Reads both attributes first, while the reader is still on this element, and only then
        /// passes the reader to the parent's ReadOrderElement. A missing state gives both.
        /// </summary>
        public void ReadXml(Trigger parent, XmlReader reader)
        {
            State = (ProcessState)XmlHelper.ReadAttributeAsTag(reader, CONST.ProcessStateTags, "ProcessState", (int)ProcessState.both);
            Name = XmlHelper.ReadAttributeAsString(reader, "ProcessName", string.Empty);

            parent.ReadOrderElement(reader);
        }
    }

    /// <summary>
    /// Holds a numeric event code together with a feature value.
    /// </summary>
    public class TriggerEvent : ITriggerData
    {
        /// <summary>
        /// A new instance starts with event code -1 and DALTALIXFeature.All.
        /// </summary>
        public TriggerEvent()
        {
            DataEvent = -1;

            Feature = DALTALIXFeature.All;
        }

        public TriggerEvent(TriggerEvent source)
        {
            DataEvent = source.DataEvent;
            Feature = source.Feature;
        }

        public object Clone()
        {
            return new TriggerEvent(this);
        }

        public long DataEvent
        {
            get;
            set;
        }

        public DALTALIXFeature Feature
        {
            get;
            set;
        }

        public string Name
        {
            get
            {
                // Returns the name of the first EventList entry whose eType equals DataEvent, or
                // the name of DALTALIXEvent.Unknown when no entry matches.
                return (DALTALIX.Event.DataEvents.EventList.FirstOrDefault(et => et.eType == DataEvent) ?? DALTALIXEvent.Unknown).Name;
            }
        }

        public string FeatureName
        {
            get
            {
                // Looks up the feature's name in Helper.FeatureList, using the enum's integer
                // value.
                return TagList.Find(Helper.FeatureList, (int)(Feature));
            }
        }

        public void AddToString(StringBuilder builder)
        {
            // Shows both the code and its looked-up name, for example "Event: -1/" followed by the
            // Unknown name.
            builder.AppendFormat("Event: {0}/{1}" + Environment.NewLine, DataEvent, Name);
            builder.AppendFormat("Feature: {0}" + Environment.NewLine, FeatureName);
        }

        public void AddXml(XmlNode parent)
        {
            // Writes the numeric code and then an EventName attribute. The name is found with the
            // same first-match search as Name, and is "Unknown" when nothing matches.
            XmlHelper.AddAttributeAsLong("Event", DataEvent, parent);

            string name = "Unknown";
            foreach (EventType et in DataEvents.EventList)
            {
                if (et.eType == DataEvent)
                {
                    name = et.Name;
                    break;
                }
            }
            XmlHelper.AddAttribute("EventName", name, parent);
            XmlHelper.AddAttributeAsTag(Helper.FeatureList, "Feature", (int)Feature, parent);
        }

        public void ReadXml(Trigger parent, XmlReader reader)
        {
            // Only the numeric code and the feature are read back; EventName is ignored. A missing
            // Event attribute gives 0, and a missing Feature gives code 0.
            DataEvent = XmlHelper.ReadAttributeAsInt(reader, "Event", 0);
            Feature = (DALTALIXFeature)XmlHelper.ReadAttributeAsTag(reader, Helper.FeatureList, "Feature", 0);

            parent.ReadOrderElement(reader);
        }
    }

    /// <summary>
    /// Holds a single integer value.
    /// </summary>
    public class TriggerInt : ITriggerData
    {
        public TriggerInt()
        {
            Value = 0;
        }

        public TriggerInt(TriggerInt source)
        {
            Value = source.Value;
        }

        public object Clone()
        {
            return new TriggerInt(this);
        }

        public int Value
        {
            get;
            set;
        }

        public void AddToString(StringBuilder builder)
        {
            builder.AppendFormat("Value: {0}" + Environment.NewLine, Value);
        }

        public void AddXml(XmlNode parent)
        {
            // Writes the value as a TriggerValue attribute on the parent node, the same attribute
            // that ReadXml reads back with a default of 0.
            XmlHelper.AddAttributeAsInt("TriggerValue", Value, parent);
        }

        public void ReadXml(Trigger parent, XmlReader reader)
        {
            Value = XmlHelper.ReadAttributeAsInt(reader, "TriggerValue", 0);
            parent.ReadOrderElement(reader);
        }
    }
}
