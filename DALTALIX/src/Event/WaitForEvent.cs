/*
 * Posts one event and blocks the calling thread until its consumers have replied, a reply marks
 * the wait complete, a timeout passes or the service stops. PostEvent resets the per-post state,
 * hooks Accept, Applied and PostComplete into the event as callbacks, and hands the event to
 * Service.Report or Service.Event. Consumers join a list on Accept and leave it on their last
 * Applied call. WaitForEventProcessing polls until that list is empty after PostComplete, or until
 * ApplyMessage reports completion. On a timeout or an undelivered event, the object answers itself
 * with an error response through the same callbacks.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using DALTALIX.Log;

namespace DALTALIX.Event
{
    public class WaitForEvent : ILogSource
    {
        /// <summary>
        /// Bounds, in milliseconds, for the polling sleep; the constructor clamps the requested
        /// interval into the range 100 to 500.
        /// </summary>
        protected const int MIN_SLEEP_INTERVAL = 100;
        protected const int DEFAULT_SLEEP_INTERVAL = 100;
        protected const int MAX_SLEEP_INTERVAL = 500;

        /// <summary>
        /// Timeout in seconds; Int32.MaxValue means no limit.
        /// </summary>
        protected int m_maxWaitSeconds;

        protected int m_sleepInterval;

        protected IEventProducer m_producer;
        protected DateTime m_startTime;
        protected bool m_PostComplete;
        protected bool m_EventProcessed;
        protected bool m_Complete;
        protected int m_totalResp;
        /// <summary>
        /// Guards m_clients, MaxClientCount and m_PostComplete, which are shared between the
        /// consumer callbacks and the waiting thread.
        /// </summary>
        protected object m_monitor = new object();
        protected List<IComponentBase> m_clients = new List<IComponentBase>();
        
        /// <summary>
        /// A negative maxWaitSeconds means no limit. sleepInterval is clamped, so for example 50
        /// becomes 100 and 2000 becomes 500.
        /// </summary>
        public WaitForEvent(LogCat logCat, string debugMsg, int maxWaitSeconds = Int32.MaxValue, int sleepInterval=DEFAULT_SLEEP_INTERVAL)
        {
            LCat = logCat;
            DebugMsg = debugMsg;
            m_totalResp = 0;
            MaxClientCount = 0;
            ObjectName = "WaitForEvent";
            Sensitivity = eSensitivity.obfuscate;
            ResponseMessage = string.Empty;
            m_maxWaitSeconds = (maxWaitSeconds < 0) ? Int32.MaxValue : maxWaitSeconds;
            m_sleepInterval = Math.Min(MAX_SLEEP_INTERVAL, Math.Max(MIN_SLEEP_INTERVAL, sleepInterval));
        }

        public virtual string ObjectName { get; internal set; }
        public LogCat LCat { get; private set; }
        public LogCat LCat2 { get { return LogCat.common2; } }
        public eSensitivity Sensitivity { get; private set; }
        public string ResponseMessage { get; set; }
        public string DebugMsg { get; set; }

        public virtual int ClientCount { get { return m_clients.Count; } }
        /// <summary>
        /// Counts every Accept for the current post, so it keeps the peak number even as clients
        /// are removed.
        /// </summary>
        public virtual int MaxClientCount { get; private set; }
        public virtual int ResponseCount { get { return m_totalResp; } }
        
        /// <summary>
        /// Called as each consumer takes the event. It records the consumer so its replies are
        /// counted and the wait holds until it sends its last one.
        /// </summary>
        public virtual void Accept(IEventProducer producer, IComponentBase consumer, IEvent eventArg)
        {
            lock (m_monitor)
            {
                MaxClientCount++;
                m_clients.Add(consumer);
            }
            Service.Log.Write(LogSeverity.debug, this,
                "{0}/{1}/{2}/{3} - accept: added {4} to consumer list.",
                DebugMsg, producer.ObjectName, eventArg.Name, eventArg.eType, consumer.ObjectName);
        }

        /// <summary>
        /// Called once posting to consumers has finished. With removeDuplicate set, it clears
        /// m_EventProcessed; if that happens before PostEvent checks the flag, PostEvent skips the
        /// wait and answers with an error.
        /// </summary>
        public virtual void PostComplete(IEventProducer producer, IEvent eventArg, bool removeDuplicate)
        {
            lock (m_monitor)
            {
                m_PostComplete = true;
                if(removeDuplicate)
                    m_EventProcessed = false;
            }
            Service.Log.Write(LogSeverity.debug, this,
                "{0}/{1}/{2}/{3} - post complete",
                DebugMsg, producer.ObjectName, eventArg.Name, eventArg.eType);
        }

        /// <summary>
        /// Decides whether a reply ends the wait. This base version keeps the latest reply and
        /// returns false, so the wait ends only when all consumers are done or time runs out.
        /// </summary>
        public virtual bool ApplyMessage(IComponentBase consumer, string replyMessage, bool lastApply)
        {
            ResponseMessage = replyMessage;
            return false;
        }

        /// <summary>
        /// Handles a consumer reply. A known consumer's reply is counted and passed to
        /// ApplyMessage; an unknown consumer's reply is logged and dropped. On lastApply the
        /// consumer leaves the list, which is what lets the wait finish once every accepted
        /// consumer has sent its last reply.
        /// </summary>
        public virtual void Applied(IEventProducer producer, IComponentBase consumer,
                            IEvent eventArg, string replyMessage, bool lastApply)
        {
            bool complete = false;
            lock (m_monitor)
            {
                bool clientMatch = false;
                if (m_clients.Contains(consumer))
                    clientMatch = true;

                if (clientMatch == true)
                    m_totalResp++;

                if (lastApply)
                {
                    if (!clientMatch)
                    {
                        Service.Log.Write(LogSeverity.error, this,
                            "{0}/{1}/{2} - applied: {3} not found in consumer list.",
                            DebugMsg, producer.ObjectName, eventArg.Name, consumer.ObjectName);
                    }
                    m_clients.Remove(consumer);
                }

                if (clientMatch)
                {
                    complete = ApplyMessage(consumer, replyMessage, lastApply);
                }
                else
                {
                    Service.Log.Write(LogSeverity.error, this,
                        "{0}/{1}/{2} - applied: {3} not found in consumer list, message dropped",
                        DebugMsg, producer.ObjectName, eventArg.Name, consumer.ObjectName);
                }
            }

            // Only a true result is stored, so a later false reply cannot undo a completion.
            if (complete)
                m_Complete = complete;
            Service.Log.Write(LogSeverity.debug, this,
                "{0}/{1}/{2}/{3} - applied: {4} - last: {5}",
                DebugMsg, producer.ObjectName, eventArg.Name, eventArg.eType, consumer.ObjectName, lastApply);
        }

        /// <summary>
        /// Resets all per-post state, wires the callbacks and posts the event through the report or
        /// event service, chosen by the event's style. Returns whether the event was processed,
        /// meaning it was delivered and not flagged as a duplicate.
        /// </summary>
        public virtual bool PostEvent(IEventProducer producer, IEvent eventArg, int delayInSeconds=0, 
            EventSuppression suppress=EventSuppression.none)
        {
            m_Complete = false;
            m_producer = producer;
            m_EventProcessed = true;
            eventArg.accept = new AcceptDelegate(Accept);
            eventArg.applied = new AppliedDelegate(Applied);
            eventArg.postComplete = new PostCompleteDelegate(PostComplete);
            ResponseMessage = string.Empty;
            m_totalResp = 0;
            MaxClientCount = 0;
            m_clients = new List<IComponentBase>();
            m_PostComplete = false;
            // A positive RequestTimeOut on the event replaces the timeout, and the new value stays
            // in effect for later posts on this instance.
            if (eventArg.RequestTimeOut > 0)
                m_maxWaitSeconds = eventArg.RequestTimeOut;
            if (eventArg.style == EventStyle.report)
            {
                if (Service.Report != null)
                    Service.Report.PostEvent(producer, eventArg, delayInSeconds, suppress);
                else
                {
                    // With no service to post to, the event is marked complete and unprocessed, so
                    // no wait takes place.
                    PostComplete(producer, eventArg, true);
                    m_Complete = true;
                    m_EventProcessed = false;
                }
            }
            else
            {
                if (Service.Event != null)
                    Service.Event.PostEvent(producer, eventArg, delayInSeconds, suppress);
                else
                {
                    PostComplete(producer, eventArg, true);
                    m_Complete = true;
                    m_EventProcessed = false;
                }
            }

            // The timeout counts from here, after the post call has returned.
            m_startTime = DateTime.Now;

            if (m_EventProcessed == true)
            {
                WaitForEventProcessing(eventArg);
            }
            else
            {
                // An unprocessed event gets error code 1062. The object accepts and applies its
                // own reply, with the producer passed as the consumer, so ResponseMessage receives
                // the error through the normal ApplyMessage path.
                string errorResponse = ErrorResponse(
                    "Event not processed: " + eventArg.ToString(),
                    1062, null);
                Accept(producer, producer, eventArg);
                Applied(producer, producer, eventArg, errorResponse, true);
            }

            Service.Log.Write(LogSeverity.debug, this,
                "{0}/{1}/{2}/{3} - complete: {4} - max: {5}",
                DebugMsg, producer.ObjectName, eventArg.Name, eventArg.eType, m_Complete, MaxClientCount);
            return m_EventProcessed;
        }

        protected virtual string ErrorResponse(string message, int error, string additionalMessage=null)
        {
            return ResponseXML.ErrorCodeResponse(message, error, additionalMessage);
        }

        /// <summary>
        /// Polls every m_sleepInterval milliseconds. It stops when ApplyMessage has set completion,
        /// when no accepted consumer is left after PostComplete, when Service.Stop is set, or on
        /// timeout. For example, with a 30-second limit it gives up on the first poll more than 30
        /// seconds after posting.
        /// </summary>
        protected virtual void WaitForEventProcessing(IEvent eventArg)
        {
            while (!m_Complete && !Service.Stop)
            {
                lock(m_monitor)
                {
                    if(m_clients.Count == 0 && m_PostComplete)
                    {
                        m_Complete = true;
                        break;
                    }
                }
                if (m_maxWaitSeconds < Int32.MaxValue)
                {
                    // Add the timeout value (in seconds) to the mix
                    // if the max wait seconds is not infinite
                    if (Helper.TimeDiff(DateTime.Now, m_startTime) > TimeSpan.FromSeconds(m_maxWaitSeconds))
                    {
                        // On timeout, a reply with error code 1053 is fed through Accept and
                        // Applied with the producer as consumer, as in PostEvent, and the loop
                        // ends; m_Complete is set only if ApplyMessage returns true for that
                        // reply.
                        string errorResponse = ErrorResponse(
                            "Wait Timeout: " + eventArg.ToString(),
                            1053, null);
                        Accept(m_producer, m_producer, eventArg);
                        Applied(m_producer, m_producer, eventArg, errorResponse, true);
                        break;
                    }
                }
                Thread.Sleep(m_sleepInterval);
            }
        }
    }

    /// <summary>
    /// Ends the wait on the first non-empty reply from any accepted consumer and keeps that reply
    /// in ResponseMessage.
    /// </summary>
    public class WaitForResponseEvent : WaitForEvent
    {
        public WaitForResponseEvent(LogCat logCat, string debugMsg, int maxWaitSeconds = Int32.MaxValue,
            int sleepInterval = DEFAULT_SLEEP_INTERVAL)
            : base(logCat, debugMsg, maxWaitSeconds, sleepInterval)
        {
        }

        /// <summary>
        /// An empty or null reply is logged and ignored, so the wait continues for other consumers;
        /// the non-empty error reply made on timeout does end it.
        /// </summary>
        public override bool ApplyMessage(IComponentBase consumer, string replyMessage, bool lastApply)
        {
            if (!String.IsNullOrEmpty(replyMessage))
            {
                ResponseMessage = replyMessage;
                return true;
            }
            Service.Log.Write(LogSeverity.@event, this,
                "{0} - Applied Message returned as null from {1}",
                DebugMsg, consumer.ObjectName);
            return false;
        }
    }
}
