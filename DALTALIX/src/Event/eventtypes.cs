/*
 * Defines event type descriptors and the base event class that queued events share. EventType ties
 * a numeric code to a display name and a type, and the static instances here cover the general
 * codes. A DALTALIXEvent's Name is looked up lazily in the data or report event list according to its
 * style. DALTALIXEvent also carries the bookkeeping the queue relies on (time, qId and sourceThread),
 * plus accept, applied and completion delegates and a request timeout that only grows. Events
 * serialize to an Element node under an Event root or to a parameter list, and FromXml reads back
 * feature, date, sensitivity and the external flag.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Xml;
using DALTALIX.Collections.Generic;

namespace DALTALIX.Event
{
    [DebuggerDisplay("{eType}:{Name}:{type}")]
    public class EventType
    {
        private long m_eType;
        private string m_name;
        private Type m_type;

        public EventType(long eType, string name, Type type)
        {
            m_eType = eType;
            m_name = name;
            m_type = type;
        }

        public long eType { get { return m_eType; } }
        public string Name { get { return m_name; } }
        public Type type { get { return m_type; } }
    }

    public class DALTALIXEvent : IEvent
    {
        #region misc event types
        public static EventType TotalEvents = new EventType((long)DALTALIXEventOrder.Total, "Totals", typeof(IEvent));
        public static EventType Unknown = new EventType((long)DALTALIXEventOrder.Unknown, "Unknown", typeof(IEvent));
        public static EventType AllEvents = new EventType((long)DALTALIXEventOrder.All, "All Events", typeof(IEvent));
        public static EventType Empty = new EventType((long)DALTALIXEventOrder.Empty, "Empty", typeof(IEvent));
        public static EventType Timer = new EventType((long)DALTALIXEventOrder.Timer, "Timer Thread Event", typeof(IEvent));
        #endregion

        public static bool ShowSensitiveData = false;
        public static bool ShowPrivateData = false;

        public const long AllEvent = (long)DALTALIXEventOrder.All;
        public const long UnknownEvent = (long)DALTALIXEventOrder.Unknown;
        public const long TimerEvent = (long)DALTALIXEventOrder.Timer;
        public const long TotalEvent = (long)DALTALIXEventOrder.Total;
        public const long EmptyEvent = (long)DALTALIXEventOrder.Empty;
        /// <summary>The configuration store changed</summary>
        public const long ConfigChange = DataEvents.ConfigChangeEvent;
        /// <summary>A tagged data entry changed</summary>
        public const long StringListUpdated = DataEvents.TagDataChangeEvent;

        private EventType m_eventType = null;
        private long m_etype;
        private EventStyle m_style;
        protected DALTALIXFeature m_feature;
        private PostCompleteDelegate m_postComplete = null;
        private AcceptDelegate m_accept;
        private AppliedDelegate m_applied;
        private int m_reqTimeOut = int.MinValue;


        /// <summary>
        /// Shared by every constructor. qId 0 marks an event that SortedEventQueue has not yet
        /// numbered, and sourceThread stays int.MaxValue until the queue records the adding thread.
        /// The timeout starts at int.MinValue so that any first value is kept.
        /// </summary>
        private void Init(EventStyle style, long etype, eSensitivity slevel, DALTALIXFeature feature)
        {
            AcceptCnt = 0;
            m_style = style;
            m_etype = etype;
            m_eventType = null;
            m_feature = feature;
            sensitive = slevel;
            qId = 0;    // place in queue
            sourceThread = int.MaxValue;
            externalEvent = false;
            m_reqTimeOut = int.MinValue;
            withTimer = false;

        }

        /// <summary>
        /// Without a sensitivity or feature argument, level1 and DALTALIXFeature.All are used.
        /// </summary>
        public DALTALIXEvent( EventStyle style,
                        long etype )
        {
            Init(style, etype, eSensitivity.level1, DALTALIXFeature.All);
        }

        public DALTALIXEvent( EventStyle style,
                        long etype,
                        eSensitivity sLevel)
        {
            Init(style, etype, sLevel, DALTALIXFeature.All);
        }

        public DALTALIXEvent(EventStyle style,
                long etype,
                eSensitivity slevel,
                DALTALIXFeature feature)
        {
            Init(style, etype, slevel, feature);
        }

        public bool uninstallingComponent { get; set; }

        public long eType { get { return m_etype; } }
        public EventStyle style { get { return m_style; } }
        public DALTALIXFeature feature { get { return m_feature; } }
        public eSensitivity sensitive { get; protected set; }

        /// <summary>
        /// Optional callback on dispatch completion
        /// </summary>
        public PostCompleteDelegate postComplete { get { return m_postComplete; } set { m_postComplete = value; } }

        /// <summary>
        /// Number of consumers
        /// </summary>
        public int AcceptCnt { get; private set; }

        /// <summary>
        /// Counts each call made through the wrapper returned by accept, then forwards it to the
        /// stored delegate.
        /// </summary>
        private void AcceptCntDel(IEventProducer producer, IComponentBase consumer, IEvent eventArg)
        {
            AcceptCnt++;
            m_accept(producer, consumer, eventArg);
        }

        /// <summary>
        /// The getter returns a fresh counting wrapper around the stored delegate, or null if none
        /// is set, so AcceptCnt rises only for calls made through this property. The setter stores
        /// the delegate unwrapped.
        /// </summary>
        public AcceptDelegate accept
        {
            get
            {
                if (m_accept != null)
                    return new AcceptDelegate(AcceptCntDel);
                return null;
            }
            set { m_accept = value; }
        }

        public AppliedDelegate applied
        {
            get
            {
                return m_applied;
            }
            set { m_applied = value; }
        }

        /// <summary>
        /// For example, setting 30 and then 10 leaves 30. Because it starts at int.MinValue, the
        /// first value set is always kept.
        /// </summary>
        public int RequestTimeOut
        {
            get { return m_reqTimeOut; }
            // keep the largest request value
            set { if (m_reqTimeOut < value) m_reqTimeOut = value; }
        }
        #region IEvent requirements

        /// <summary>
        /// Resolved on first use and then cached; eType and style are fixed at construction, so the
        /// cached type stays valid.
        /// </summary>
        public virtual string Name
        {
            get
            {
                if (m_eventType == null)
                    InitName();
                return m_eventType.Name;
            }
        }

        public virtual string EventTypeName
        {
            get
            {
                return "DALTALIXEvent";
            }
        }

        public DateTime datetime { get; set; }

        public int qId { get; set; }

        /// <summary>
        /// used to identify when events are generated in separate threads
        /// </summary>
        public int sourceThread { get; set; }

        public bool externalEvent { get; set; }

        public bool withTimer { get; set; }

        #endregion // Event requirements

        /// <summary>
        /// Data events are looked up by eType in DataEvents.EventList and report events in
        /// ReportEvents.EventList. A code missing from its list, or any other style, yields
        /// Unknown, whose name is "Unknown".
        /// </summary>
        private void InitName()
        {
            m_eventType = Unknown;
            if (m_style == EventStyle.data)
                m_eventType = DataEvents.EventList.FirstOrDefault(et => et.eType == m_etype) ?? Unknown;
            else if (m_style == EventStyle.report)
                m_eventType = ReportEvents.EventList.FirstOrDefault(et => et.eType == m_etype) ?? Unknown;
        }

        /// <summary>
        /// Uses level3; subclasses add detail by overriding ToString(eSensitivity).
        /// </summary>
        public override string ToString()
        {
            return ToString(eSensitivity.level3);
        }

        protected virtual string ToString(eSensitivity s)
        {
            return baseInfo();
        }

        /// <summary>
        /// Gives the name, numeric code, source thread and round-trip time, for example "Unknown
        /// Event(7) from 3 @" followed by the time.
        /// </summary>
        protected string baseInfo()
        {
            return string.Format(
                "{0} Event({1}) from {2} @{3:o}",
                Name,
                eType,
                sourceThread,
                datetime);
        }

        public string PrintString(eSensitivity desiredLevel)
        {
            return ToString(desiredLevel);
        }

        #region XML functions

        /// <summary>
        /// Missing attributes fall back to feature All, the current local time, level3 sensitivity
        /// and not external. eType is not read, since it comes from the constructor.
        /// </summary>
        public virtual void FromXml(XmlReader reader)
        {
            m_feature = (DALTALIXFeature)XmlHelper.ReadAttributeAsTag(reader, Helper.FeatureList, "Feature", (int)DALTALIXFeature.All);
            datetime = XmlHelper.ReadAttributeAsDate(reader, "Date", DateTime.Now);
            sensitive = (eSensitivity)XmlHelper.ReadAttributeAsTag(reader, ZESCONST.eSensitivityTagList, "Sensitivity", (int)eSensitivity.level3);
            externalEvent = XmlHelper.ReadAttributeAsBool(reader, "External", false);
        }

        /// <summary>
        /// Reads the first Element element in the text; if there is none, the event is left
        /// unchanged.
        /// </summary>
        public void FromXml(string xml)
        {
            bool foundIt;
            using (XmlReader reader = XmlHelper.FindElement(xml, "Element", out foundIt))
            {
                if (foundIt)
                    FromXml(reader);
            }
        }

        /// <summary>
        /// The element records the concrete type's assembly-qualified name and XmlType next to the
        /// data FromXml reads back. External is written only when true, and FromXml's false default
        /// restores it on reading.
        /// </summary>
        public virtual XmlNode ToXml(XmlNode parent)
        {
            XmlNode eventNode = XmlHelper.AddElement("Element", null, parent, null);
            XmlHelper.AddAttribute("FullName", this.GetType().AssemblyQualifiedName, eventNode);
            XmlHelper.AddAttribute("XmlType", EventTypeName, eventNode);
            XmlHelper.AddAttributeAsLong("EType", eType, eventNode);
            XmlHelper.AddAttributeAsTag(Helper.FeatureList, "Feature", (int)feature, eventNode);
            XmlHelper.AddAttributeAsDate("Date", datetime, eventNode, false);
            XmlHelper.AddAttributeAsTag(ZESCONST.eSensitivityTagList, "Sensitivity", (int)sensitive, eventNode);
            if (externalEvent)
                XmlHelper.AddAttributeAsBool("External", externalEvent, eventNode);
            return eventNode;
        }

        public string ToXml()
        {
            XmlDocument doc;
            XmlNode root;
            ToXmlDoc(out doc, out root);
            return doc.OuterXml;
        }

        /// <summary>
        /// root is the Event element loaded here, so the result has the shape
        /// &lt;Event&gt;&lt;Element .../&gt;&lt;/Event&gt;.
        /// </summary>
        public void ToXmlDoc(out XmlDocument doc, out XmlNode root)
        {
            doc = new XmlDocument();
            doc.LoadXml("<Event />");
            root = doc.LastChild;
            ToXml(root);
        }

        /// <summary>
        /// Unlike ToXml, the date is always written in UTC, and ExternalEvent is always present as
        /// True or False.
        /// </summary>
        public virtual void ToParameters(NoThrowDictionary<string, string> parmList)
        {
            parmList.Add("FullName", this.GetType().AssemblyQualifiedName);
            parmList.Add("XmlType", EventTypeName);
            parmList.Add("EType", eType.ToString());
            parmList.Add("Feature", TagList.Find(Helper.FeatureList, (int)feature));
            parmList.Add("Date", XmlConvert.ToString(datetime, XmlDateTimeSerializationMode.Utc));
            parmList.Add("Sensitivity", TagList.Find(ZESCONST.eSensitivityTagList, (int)sensitive));
            parmList.Add("ExternalEvent", externalEvent.ToString());
        }
        #endregion // Xml functions

        public bool ShowLevel(eSensitivity desiredLevel)
        {
            return false;
        }
    }
}
