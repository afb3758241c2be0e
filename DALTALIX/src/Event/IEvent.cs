/*
 * The contracts of the event system: what an event carries (IEvent, fixed by DALTALIXEvent), who
 * posts it (IEventProducer), who receives it (IEventConsumer), the queues the component manager
 * lists (IEventQueue) and the manager that routes posts to subscribers (IEventMgr, the type of
 * Service.Event and Service.Report), plus the delegates a request installs on an event.
 */
using System;
using System.Xml;

namespace DALTALIX.Event
{
    /// <summary>
    /// Called by a consumer when it takes an event that asked for acceptance.
    /// </summary>
    public delegate void AcceptDelegate(IEventProducer producer, IComponentBase consumer, IEvent eventArg);

    /// <summary>
    /// Called by a consumer to answer an event; lastApply marks its final answer.
    /// </summary>
    public delegate void AppliedDelegate(IEventProducer producer, IComponentBase consumer, IEvent eventArg, string reply, bool lastApply = true);

    /// <summary>
    /// Called by the event manager once the event has been handed to every subscriber.
    /// </summary>
    public delegate void PostCompleteDelegate(IEventProducer producer, IEvent eventArg, bool removeDuplicate);

    /// <summary>
    /// Data events go through Service.Event, report events through Service.Report.
    /// </summary>
    public enum EventStyle
    {
        data,
        report
    }

    /// <summary>
    /// How a queued event and a later one of the same kind and feature are weighed; see
    /// SortedEventQueue.AddEvent.
    /// </summary>
    public enum EventSuppression
    {
        none,
        alwaysWin,
        loseToEarlierEvent,
        loseToLaterEvent,
        loseToQueuedEvent
    }

    /// <summary>
    /// The general event codes DALTALIXEvent names. They lie outside the data codes (3-123) and the
    /// report codes (2-6), since they share those name tables.
    /// </summary>
    public enum DALTALIXEventOrder : long
    {
        Total = -1,
        Unknown = 0,
        All = 1,
        Empty = -2,
        Timer = -3
    }

    /// <summary>
    /// Data event codes that the queue's duplicate search treats by their payload.
    /// </summary>
    public enum DataEventOrder : long
    {
        scripterror = 12,   // DataEvents.ScriptRequestEvent, which ScriptOpEvent carries
        Operation = 19,     // DataEvents.OperationEvent
        Scriptaction = 120  // DataEvents.ActionEvent
    }

    /// <summary>
    /// Anything that posts events; it describes itself as a component.
    /// </summary>
    public interface IEventProducer : IComponentBase
    {
    }

    public interface IEventConsumer
    {
        void HandleEvent(IEventProducer producer, IEvent eventArg, EventSuppression suppression);
    }

    /// <summary>
    /// A component's own event queue, as the component manager lists it.
    /// </summary>
    public interface IEventQueue : IComponentBase
    {
        XmlNode AddQueueStatistics(XmlNode parent);
        void ResetStatistics();
    }

    public interface IEvent
    {
        long eType { get; }
        string Name { get; }
        string EventTypeName { get; }
        EventStyle style { get; }
        DALTALIXFeature feature { get; }
        eSensitivity sensitive { get; }
        DateTime datetime { get; set; }
        int qId { get; set; }
        int sourceThread { get; set; }
        bool externalEvent { get; set; }
        bool withTimer { get; set; }
        int AcceptCnt { get; }
        AcceptDelegate accept { get; set; }
        AppliedDelegate applied { get; set; }
        PostCompleteDelegate postComplete { get; set; }
        int RequestTimeOut { get; set; }
        string PrintString(eSensitivity desiredLevel);
        XmlNode ToXml(XmlNode parent);
    }

    /// <summary>
    /// Routes posted events to the consumers subscribed to their code and feature.
    /// </summary>
    public interface IEventMgr
    {
        void PostEvent(IEventProducer producer, IEvent eventArg, int delaySec = 0, EventSuppression suppression = EventSuppression.none);
        void Subscribe(long eType, IEventConsumer consumer);
        void Subscribe(long eType, DALTALIXFeature feature, IEventConsumer consumer);
        void Unsubscribe(long eType, IEventConsumer consumer);
    }
}
