/*
 * Keeps pending events in time order and applies duplicate-suppression rules as they arrive. Each
 * entry pairs the event with its producer, feature and suppression rule, and is keyed by event
 * time plus a per-queue sequence number, so entries with equal times stay distinct and keep their
 * arrival order. AddEvent first has FindRemovalCandiates collect queued events that match the
 * newcomer, and RemoveSupressedEvents then decides whether those events or the newcomer lose.
 * After that the event is numbered, offered to the optional AcceptEvent filter and inserted.
 * EventSuppressed hears about every event dropped by a rule, whether queued or new, and Dequeue
 * and Peek read the earliest entry.
 */
using System;
using System.Collections.Generic;
using DALTALIX.Collections.Generic;
using DALTALIX.Script;
using System.Threading;

namespace DALTALIX.Event
{
    /// <summary>
    /// items in the queue consist of the event and the component that generated it
    /// </summary>
    public class EventQueueItem
    {
        public EventQueueItem(IEventProducer producer, IEvent e, DALTALIXFeature feature, EventSuppression suppression)
        {
            Event = e;
            Producer = producer;
            Feature = feature;
            Suppression = suppression;
        }

        public IEvent Event { get; private set; }
        public IEventProducer Producer { get; private set; }
        public DALTALIXFeature Feature { get; private set; }
        public EventSuppression Suppression { get; private set; }

        public string Key1 { get { return Event.Name; } }
        /// <summary>
        /// ScriptOpEvent is tested before OpEvent, and events of neither kind give an empty string.
        /// </summary>
        public string Key2
        {
            get
            {
                string key = string.Empty;
                if (Event is ScriptOpEvent)
                {
                    key = (Event as ScriptOpEvent).Operation.ToString();
                }
                else if (Event is OpEvent)
                {
                    key = (Event as OpEvent).Operation.ToString();
                }
                return key;
            }
        }
        public string Key3 { get { return String.Empty; } }

        public override string ToString()
        {
            return string.Format(
                "{0} {1} : {2} {3} {4} {5} {6}={7}",
                Feature,
                Producer != null ? Producer.ObjectName : "",
                Event.datetime,
                Event.style,
                Event.feature,
                Event.EventTypeName,
                Event.eType,
                Event.Name
            );
        }
    }

    /// <summary>
    /// The parameterless instance passed to the queue's base constructor acts as the comparer, and
    /// other instances act as keys. Ordering is by time, then by id: two events at the same time
    /// with ids 4 and 7 compare to -3, so id 4 comes first. Because SortedList rejects duplicate
    /// keys, the id is what lets same-time events coexist.
    /// </summary>
    public class EventKey : IComparer<EventKey>
    {
        public EventKey()
        { }

        public EventKey(DateTime dTime, int Id)
        {
            dateTime = dTime;
            id = Id;
        }


        public DateTime dateTime { get; private set; }

        public int id { get; private set; }

        public int Compare(EventKey k1, EventKey k2)
        {
            if (k1.dateTime != k2.dateTime)
                return DateTime.Compare(k1.dateTime, k2.dateTime);
            return k1.id - k2.id;

        }

        public override string ToString()
        {
            // The "o" format gives a round-trip timestamp, followed by the id.
            return string.Format("{0:o}:{1}", dateTime, id);
        }
    }

    public class SortedEventQueue : SortedList<EventKey, EventQueueItem>
    {
        /// <summary>
        /// Both callbacks are optional and can be replaced later through their properties.
        /// </summary>
        public SortedEventQueue(Action<IEventProducer, IEvent, bool> eventSuppressed = null, Func<IEventProducer, IEvent, bool> acceptEvent=null)
            : base(new EventKey())
        {
            EventSuppressed = eventSuppressed;
            AcceptEvent = acceptEvent;
        }

        int mNextID = 0;

        /// <summary>
        /// Pre-increments, so the first id is 1, and AddEvent treats 0 as not yet numbered.
        /// </summary>
        private int NextID { get { return ++mNextID; } }

        public Action<IEventProducer, IEvent, bool> EventSuppressed { get; set; }
        public Func<IEventProducer, IEvent, bool> AcceptEvent { get; set; }

        /// <summary>
        /// Removes and returns the earliest entry, or null when the queue is empty.
        /// </summary>
        public EventQueueItem Dequeue()
        {
            EventQueueItem item = null;
            if (Count > 0)
            {
                item = Values[0];
                RemoveAt(0);
            }
            return item;
        }

        public EventQueueItem Peek()
        {
            if (Count > 0)
            {
                return Values[0];
            }
            return null;
        }

        /// <summary>
        /// Returns true only when the event was inserted. An event beaten by a suppression rule is
        /// reported to EventSuppressed, while one refused by AcceptEvent is dropped without a
        /// callback and returns false.
        /// </summary>
        public bool AddEvent(IEventProducer producer, IEvent eventArg, EventSuppression suppression)
        {
            bool addEvent = RemoveSupressedEvents(eventArg, suppression); ;

            if (addEvent)
            {
                // An event that already carries a qId keeps it, so if it is queued again with the
                // same time it takes back its old place.
                if (eventArg.qId == 0)
                {
                    eventArg.qId = NextID;  // sequence items added to q to maintain order
                    // set as new thread, it can be re-assigned when it is dispatched
                    eventArg.sourceThread = Thread.CurrentThread.ManagedThreadId;
                }
                if (AcceptEvent != null)
                    addEvent = AcceptEvent(producer, eventArg);
                if (addEvent)
                    Add(new EventKey(eventArg.datetime, eventArg.qId), new EventQueueItem(producer, eventArg, eventArg.feature, suppression));
            }
            else
            {
                if (EventSuppressed != null)
                    EventSuppressed(producer, eventArg, true);
            }
            return addEvent;
        }

        /// <summary>
        /// Returns whether the new event should still be added. When no queued event matches, the
        /// answer is true for every rule.
        /// </summary>
        private bool RemoveSupressedEvents(IEvent eventArg, EventSuppression suppression)
        {
            if (suppression == EventSuppression.none)
                return true;

            List<EventQueueItem> remCand = FindRemovalCandiates(eventArg, suppression);
            bool addEvent = true;
            // Removal works from the separate candidate list, so the sorted list is not changed
            // while it is being scanned. Each candidate first clears addEvent and only a removal
            // sets it again, so with several candidates the result follows the last one examined.
            // loseToQueuedEvent rejects the newcomer as soon as any candidate exists.
            foreach (var evt in remCand)
            {
                bool remove = false;
                addEvent = false;
                switch (suppression)
                {
                    case EventSuppression.alwaysWin:
                        remove = true;
                        break;
                    case EventSuppression.loseToEarlierEvent:
                        remove = Helper.DateCompare(eventArg.datetime, evt.Event.datetime) <= 0; // closer to now
                        break;
                    case EventSuppression.loseToLaterEvent:
                        remove = Helper.DateCompare(eventArg.datetime, evt.Event.datetime) >= 0; // closer to pending timeout
                        break;
                    case EventSuppression.loseToQueuedEvent:
                        return false;
                }

                if (remove)
                {
                    // The key is rebuilt from the queued event's datetime and qId, so those two
                    // values must not change while the event is queued, or this removal will not
                    // find it.
                    Remove(new EventKey(evt.Event.datetime, evt.Event.qId));
                    if (EventSuppressed != null)
                        EventSuppressed(evt.Producer, evt.Event, true);
                    addEvent = true;
                }
            }
            return addEvent;
        }

        /// <summary>
        /// A queued event matches when its feature and eType equal the new event's and, for data
        /// events, the sub-key agrees. That means operation and exact data for Operation, operation
        /// alone for scripterror, ActionID and Action for Scriptaction, and nothing further for
        /// other codes. Non-data events match only when both are StringEvents whose data are equal
        /// ignoring case.
        /// </summary>
        private List<EventQueueItem> FindRemovalCandiates(IEvent eventArg, EventSuppression suppression)
        {
            List<EventQueueItem> candidates = new List<EventQueueItem>();
            for (int i = 0; i < Count; i++)
            {
                bool candidate = false;
                var item = Values[i];
                if (item.Event.feature == eventArg.feature && item.Event.eType == eventArg.eType)
                {
                    if (eventArg.style == EventStyle.data)
                    {
                        if (item.Event.eType == (long)DataEventOrder.Operation)
                        {
                            // These casts throw if an event with this eType is not of the expected
                            // class.
                            OpEvent oEvent = (OpEvent)item.Event;
                            OpEvent aEvent = (OpEvent)eventArg;
                            if (oEvent.Operation == aEvent.Operation && string.Compare(oEvent.data, aEvent.data) == 0)
                                candidate = true;
                        }
                        else if (item.Event.eType == (long)DataEventOrder.scripterror)
                        {
                            ScriptOpEvent oEvent = (ScriptOpEvent)item.Event;
                            ScriptOpEvent aEvent = (ScriptOpEvent)eventArg;
                            if (oEvent.Operation == aEvent.Operation)
                                candidate = true;
                        }
                        else if (item.Event.eType == (long)DataEventOrder.Scriptaction)
                        {
                            ActionEvent oEvent = (ActionEvent)item.Event;
                            ActionEvent aEvent = (ActionEvent)eventArg;
                            if (oEvent.ActionID == aEvent.ActionID && oEvent.Action == aEvent.Action)
                                candidate = true;
                        }
                        else
                        {
                            // simple, unspecified events don't have sub-categories
                            candidate = true;
                        }
                    }
                    else
                    {
                        // look for same string
                        StringEvent evstr = item.Event as StringEvent;
                        StringEvent args = eventArg as StringEvent;
                        if (args != null && evstr != null && string.Compare(args.data, evstr.data, true) == 0)
                            candidate = true;
                    }
                }
                if (candidate)
                {
                    candidates.Add(item);
                    // can have only one loser!
                    if (suppression == EventSuppression.loseToQueuedEvent)
                        break;
                }
            }
            return candidates;
        }


    }
}
