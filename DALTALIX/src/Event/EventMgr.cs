/*
 * Routes posted events to the consumers that subscribed to their code and feature. One instance
 * serves Service.Event and one Service.Report. PostEvent stamps the event's time (now plus the
 * delay), hands an undelayed event at once to every matching consumer's HandleEvent on the
 * poster's thread, and then calls the event's postComplete. A delayed event waits in a sorted
 * queue, where the suppression rules weigh it against other waiting events of the same kind, and
 * a timer delivers it once its time has come. postComplete is told removeDuplicate when the event
 * lost to another one, or when it asked for acceptance and no consumer accepted it, so that a
 * waiting poster learns that the event was not processed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using DALTALIX.Log;

namespace DALTALIX.Event
{
    public class EventMgr : IEventMgr, ILogSource, IDisposable
    {
        /// <summary>
        /// One subscription: a consumer for an event code (DALTALIXEvent.AllEvent = any code) and
        /// a feature (DALTALIXFeature.All = any feature).
        /// </summary>
        private class Subscription
        {
            public Subscription(long eType, DALTALIXFeature feature, IEventConsumer consumer)
            {
                EType = eType;
                Feature = feature;
                Consumer = consumer;
            }

            public long EType { get; private set; }
            public DALTALIXFeature Feature { get; private set; }
            public IEventConsumer Consumer { get; private set; }

            public bool Matches(IEvent eventArg)
            {
                if (EType != eventArg.eType && EType != DALTALIXEvent.AllEvent)
                    return false;
                return Feature == DALTALIXFeature.All || eventArg.feature == DALTALIXFeature.All || Feature == eventArg.feature;
            }
        }

        private List<Subscription> m_subscriptions = new List<Subscription>();
        /// <summary>
        /// Guards m_subscriptions, m_delayed and m_suppressed.
        /// </summary>
        private object m_monitor = new object();
        /// <summary>
        /// Delayed posts, keyed by the time they are due.
        /// </summary>
        private SortedEventQueue m_delayed;
        /// <summary>
        /// Delayed events that lost to another one, completed once m_monitor is released.
        /// </summary>
        private List<EventQueueItem> m_suppressed = new List<EventQueueItem>();
        private Timer m_timer;
        private bool m_disposed;

        public EventMgr(string name)
        {
            ObjectName = name;
            Sensitivity = eSensitivity.Medium;
            m_delayed = new SortedEventQueue(DelayedEventSuppressed);
            m_timer = new Timer(DeliverDueEvents, null, Timeout.Infinite, Timeout.Infinite);
        }

        #region ILogSource
        public string ObjectName { get; private set; }
        public LogCat LCat { get { return LogCat.Event; } }
        public LogCat LCat2 { get { return LogCat.EventProcessor; } }
        public eSensitivity Sensitivity { get; private set; }
        #endregion

        #region IEventMgr
        public void Subscribe(long eType, IEventConsumer consumer)
        {
            Subscribe(eType, DALTALIXFeature.All, consumer);
        }

        /// <summary>
        /// A consumer subscribes once per code and feature; a repeated call changes nothing.
        /// </summary>
        public void Subscribe(long eType, DALTALIXFeature feature, IEventConsumer consumer)
        {
            lock (m_monitor)
            {
                if (m_subscriptions.Exists(s => s.EType == eType && s.Feature == feature && s.Consumer == consumer))
                    return;
                m_subscriptions.Add(new Subscription(eType, feature, consumer));
            }
        }

        /// <summary>
        /// Removes the consumer from the code, whatever feature it subscribed with.
        /// </summary>
        public void Unsubscribe(long eType, IEventConsumer consumer)
        {
            lock (m_monitor)
            {
                m_subscriptions.RemoveAll(s => s.EType == eType && s.Consumer == consumer);
            }
        }

        public void PostEvent(IEventProducer producer, IEvent eventArg, int delaySec = 0, EventSuppression suppression = EventSuppression.none)
        {
            if (delaySec < 0)
                delaySec = 0;
            eventArg.datetime = DateTime.Now.AddSeconds(delaySec);

            if (delaySec == 0)
            {
                Dispatch(producer, eventArg, suppression);
                return;
            }

            List<EventQueueItem> losers;
            lock (m_monitor)
            {
                // The event queue numbers the event; AddEvent reports a loser to
                // DelayedEventSuppressed, which keeps it for completion outside the lock.
                m_delayed.AddEvent(producer, eventArg, suppression);
                ScheduleTimer();
                losers = m_suppressed;
                m_suppressed = new List<EventQueueItem>();
            }
            foreach (EventQueueItem loser in losers)
            {
                Complete(loser.Producer, loser.Event, true);
            }
        }
        #endregion

        /// <summary>
        /// Hands the event to each matching consumer on this thread, then completes the post. A
        /// consumer that throws is logged and the others still get the event.
        /// </summary>
        private void Dispatch(IEventProducer producer, IEvent eventArg, EventSuppression suppression)
        {
            List<IEventConsumer> consumers = new List<IEventConsumer>();
            lock (m_monitor)
            {
                foreach (Subscription s in m_subscriptions)
                {
                    if (s.Matches(eventArg) && !consumers.Contains(s.Consumer))
                        consumers.Add(s.Consumer);
                }
            }

            int acceptCnt = eventArg.AcceptCnt;
            foreach (IEventConsumer consumer in consumers)
            {
                try
                {
                    consumer.HandleEvent(producer, eventArg, suppression);
                }
                catch (EventNotSupportedException)
                {
                    Service.Log.Write(LogSeverity.Debug, this, "{0}: {1} does not handle {2}/{3}", ObjectName, consumer, eventArg.Name, eventArg.eType);
                }
                catch (Exception ex)
                {
                    Service.Log.Write(LogSeverity.Error, this, ex, "{0}: {1} failed on {2}/{3}", ObjectName, consumer, eventArg.Name, eventArg.eType);
                }
            }

            // An event that asks for acceptance and was taken by nobody was not processed.
            bool notProcessed = eventArg.accept != null && eventArg.AcceptCnt == acceptCnt;
            if (consumers.Count == 0)
            {
                Service.Log.Write(LogSeverity.Debug, this, "{0}: no consumer for {1}/{2}", ObjectName, eventArg.Name, eventArg.eType);
            }
            Complete(producer, eventArg, notProcessed);
        }

        private void Complete(IEventProducer producer, IEvent eventArg, bool removeDuplicate)
        {
            PostCompleteDelegate postComplete = eventArg.postComplete;
            if (postComplete != null)
            {
                try
                {
                    postComplete(producer, eventArg, removeDuplicate);
                }
                catch (Exception ex)
                {
                    Service.Log.Write(LogSeverity.Error, this, ex, "{0}: post complete of {1}/{2} failed", ObjectName, eventArg.Name, eventArg.eType);
                }
            }
        }

        /// <summary>
        /// A delayed event that lost to another waiting one is completed as a removed duplicate.
        /// </summary>
        private void DelayedEventSuppressed(IEventProducer producer, IEvent eventArg, bool removed)
        {
            Service.Log.Write(LogSeverity.Debug, this, "{0}: {1}/{2} suppressed", ObjectName, eventArg.Name, eventArg.eType);
            m_suppressed.Add(new EventQueueItem(producer, eventArg, eventArg.feature, EventSuppression.none));
        }

        /// <summary>
        /// Sets the timer to the earliest waiting event; called with m_monitor held.
        /// </summary>
        private void ScheduleTimer()
        {
            if (m_disposed)
                return;
            EventQueueItem first = m_delayed.Peek();
            if (first == null)
            {
                m_timer.Change(Timeout.Infinite, Timeout.Infinite);
                return;
            }
            double dueMs = (first.Event.datetime - DateTime.Now).TotalMilliseconds;
            m_timer.Change((long)Math.Max(0, Math.Ceiling(dueMs)), Timeout.Infinite);
        }

        /// <summary>
        /// Timer callback: takes every event whose time has come and dispatches it outside the
        /// lock. Each is handed on unnumbered, so the consumer's queue numbers it afresh.
        /// </summary>
        private void DeliverDueEvents(object state)
        {
            List<EventQueueItem> due = new List<EventQueueItem>();
            lock (m_monitor)
            {
                DateTime now = DateTime.Now;
                while (m_delayed.Count > 0 && m_delayed.Peek().Event.datetime <= now)
                {
                    due.Add(m_delayed.Dequeue());
                }
                ScheduleTimer();
            }
            foreach (EventQueueItem item in due)
            {
                item.Event.qId = 0;
                Dispatch(item.Producer, item.Event, item.Suppression);
            }
        }

        /// <summary>
        /// Stops the timer; waiting delayed events are dropped.
        /// </summary>
        public void Dispose()
        {
            lock (m_monitor)
            {
                m_disposed = true;
                m_delayed.Clear();
            }
            m_timer.Dispose();
        }
    }
}
