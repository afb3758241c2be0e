/*
 * Waits asynchronously for the replies to a posted event. Instead of blocking,
 * WaitForEventProcessing starts a thread-pool timer that fires every sleep interval and, under the
 * inherited m_monitor lock, decides whether the wait has ended. The wait ends when the service
 * stops, Cancel is set, every client has answered after posting completed, the response limit is
 * reached, or the maximum wait elapses. A timeout, a cancel or a stop also sends an error reply to
 * the producer. Every ending disposes the timer and calls SendResponse with the number of clients
 * still outstanding. AsyncWaitForApply passes accept notifications and replies to the event held
 * in its EventArg property, through callbacks that can be overridden.
 */
using System;
using System.Linq;
using System.Threading;
using DALTALIX.Interfaces;
using DALTALIX.Log;

namespace DALTALIX.Event
{
    public class AsyncWaitForResponse : WaitForResponseEvent
    {
        /// <summary>
        /// maxWaitSeconds defaults to int.MaxValue, which as a TimeSpan is about 68 years, so in
        /// practice there is no timeout. sleepInterval is in milliseconds and serves as both the
        /// timer's first delay and its period. A maxResponses of 0 turns the response-count limit
        /// off. m_startTime is taken here, so the timeout counts from construction, not from
        /// posting.
        /// </summary>
        public AsyncWaitForResponse( LogCat logCat, string debugMsg, int maxWaitSeconds = int.MaxValue,
            int sleepInterval = 100, int maxResponses = int.MaxValue )
            :
            base( logCat, debugMsg, maxWaitSeconds, sleepInterval )
        {
            ObjectName = "AsyncWaitForResponse";
            m_producer = null;
            m_startTime = DateTime.Now;
            m_maxResponses = maxResponses;
            Cancel = false;
        }

        /// <summary>
        /// Set once the final reply has been delivered; while it is false, each tick also tests the
        /// timeout.
        /// </summary>
        private bool m_Sent = false;
        /// <summary>
        /// Created in WaitForEventProcessing and disposed when the wait ends, whether normally or
        /// after an exception.
        /// </summary>
        private Timer m_timer = null;
        private int m_maxResponses = int.MaxValue;

        /// <summary>
        /// Read on each timer tick under m_monitor, so a cancel takes effect within one sleep
        /// interval.
        /// </summary>
        public virtual bool Cancel
        {
            get;
            set;
        }

        /// <summary>
        /// Returns at once and leaves the waiting to the timer, whose state object is the event;
        /// ResponseTimer casts it back. withTimer also exempts this event from the same-thread
        /// deadlock assertion in EventQThread.AcceptEvent. With a 500 ms interval, the first check
        /// runs half a second after posting and the checks repeat every half second after that.
        /// </summary>
        protected override void WaitForEventProcessing( IEvent eventArg )
        {
            //
            // Insure no one else clears out our request
            //
            eventArg.withTimer = true;

            //
            // Start the response timer to monitor the processing of the responses
            //
            m_timer = new Timer( ResponseTimer, eventArg, m_sleepInterval, m_sleepInterval );
        }

        /// <summary>
        /// Virtual callback for the final send response when everyone has responded or the
        /// timer expired
        /// </summary>
        /// <param name="count">
        /// Remaining count of the number of components that still have not
        /// responded
        /// </param>
        public virtual void SendResponse( int count )
        {
        }

        /// <summary>
        /// Callback when the Response Processing Timer has expired
        /// </summary>
        /// <param name="state"></param>
        protected virtual void ResponseTimer( object state )
        {
            // Timer callbacks run on pool threads, so the culture and thread name are set again on
            // every tick.
            Thread.CurrentThread.FixCultureDatePatternForLogging();
            Thread.CurrentThread.SetName( this.ObjectName + ".ResponseTimer: " + DebugMsg );

            IEvent SourceEvent = (IEvent)state;

            try
            {
                // Collects every condition that ends the wait right now, whatever the time.
                bool processNow = false;

                //
                // Check to see if service has signaled stop
                //
                if( Service.Stop )
                {
                    processNow = true;
                }

                // Everything below runs under m_monitor, the lock shared with the inherited reply
                // handling, so the client count, the response total and the flags are read as one
                // consistent set.
                lock( m_monitor )
                {
                    //
                    // Check to see if we're canceled
                    //
                    if( Cancel )
                    {
                        processNow = true;
                    }

                    //
                    // Check to see if we're all done
                    //
                    if( m_clients.Count == 0 && m_PostComplete )
                    {
                        processNow = true;
                    }

                    //
                    // Check all done if we have expired the max number of responses
                    //
                    if( m_maxResponses != 0 && m_totalResp >= m_maxResponses )
                    {
                        // Example: with maxResponses 3, the first tick after the third reply ends
                        // the wait even if other clients have not answered.
                        processNow = true;
                    }

                    //
                    // Process the time out if we have not get all the responses back
                    //
                    if( !m_Sent )
                    {
                        // Example: with maxWaitSeconds 15, the first tick more than 15 s after
                        // construction ends the wait. If processNow is already true, the time is
                        // not checked.
                        if( processNow || Helper.TimeDiff( DateTime.Now, m_startTime ) > TimeSpan.FromSeconds( m_maxWaitSeconds ) )
                        {
                            string response;

                            // Reaching here with processNow false means only the timeout fired.
                            // Cancel takes priority over Service.Stop. When the wait ends because
                            // all clients replied or the limit was hit, none of these branches
                            // runs, so no error reply is added and only the completion steps
                            // follow.
                            if( !processNow )
                            {
                                //
                                // Build our response to the caller, indicating that we timed out in waiting for the response back
                                //
                                response = ErrorResponse( "Async Wait Timeout: " + SourceEvent.ToString(), 1053 );

                                // Accept, then Applied with lastApply true, delivers the error
                                // reply with m_producer as both the producer and the consumer.
                                Accept( m_producer, m_producer, SourceEvent );
                                Applied( m_producer, m_producer, SourceEvent, response, true );
                            }
                            else if( Cancel )
                            {
                                //
                                // Build our response to the caller, indicating that we were canceled
                                //
                                response = ErrorResponse( "Async Wait Canceled: " + SourceEvent.ToString(), 1223 );
                                Accept( m_producer, m_producer, SourceEvent );
                                Applied( m_producer, m_producer, SourceEvent, response, true );
                            }
                            else if( Service.Stop )
                            {
                                //
                                // Build our response to the caller, indicating that the service is stopping
                                //
                                response = ErrorResponse( "Async Wait Service Stopping: " + SourceEvent.ToString(), 1062 );
                                Accept( m_producer, m_producer, SourceEvent );
                                Applied( m_producer, m_producer, SourceEvent, response, true );
                            }

                            m_Complete = true;
                            // Disposing the timer stops further ticks from being scheduled;
                            // m_Complete and m_Sent record that the wait is finished.
                            m_timer.Dispose();
                            m_Sent = true;

                            // Called while m_monitor is still held; the argument is the number of
                            // clients that have not replied.
                            SendResponse( m_clients.Count );
                        }
                    }
                }
            }
            catch( Exception exc1 )
            {
                // The lock has been released at this point. The timer is still running, so unless
                // the checks below end the wait, the next tick tries again.
                Service.Log.Write( LogSeverity.Error, this, exc1, "Exception" );

                lock( m_monitor )
                {
                    if( m_maxResponses != 0 && m_totalResp >= m_maxResponses )
                    {
                        m_Complete = true;
                    }

                    if( !m_Sent )
                    {
                        // Ends the wait only if it is complete or timed out. The error reply carries
                        // the exception text and goes to the producer through ApplyMessage.
                        if( m_Complete || ( Helper.TimeDiff( DateTime.Now, m_startTime ) > TimeSpan.FromSeconds( m_maxWaitSeconds ) ) )
                        {
                            string response;

                            //
                            // Build our response to the caller, indicating that an exception occurred
                            //
                            response = ErrorResponse( "Async Wait Exception: " + SourceEvent.ToString(), 1064, exc1.ToString() );

                            ApplyMessage( m_producer, response, true );
                            m_Complete = true;
                            m_timer.Dispose();
                            m_Sent = true;

                            SendResponse( m_clients.Count );
                        }
                    }
                }
            }
        }
    }


    /// <summary>
    /// Turns a reply (each one, or the final one) into the text passed on to the requester.
    /// </summary>
    public delegate string AsyncWaitCB(AsyncWaitForApply obj, string replyMessage);

    /// <summary>
    /// Passes accept and reply traffic for the wait on to the original requester, which is
    /// described by the Producer, EventArg and Consumer properties. Each reply can optionally be
    /// forwarded as it arrives, and a final reply is always produced.
    /// </summary>
    public class AsyncWaitForApply : AsyncWaitForResponse, IComponentBase, ILogSource
    {
        /// <summary>
        /// Fixed settings: 15 s maximum wait, checks every 500 ms (about 30 checks), and no
        /// response limit. Consumer is set to this object, so every reply sent on is reported as
        /// coming from this wait.
        /// </summary>
        public AsyncWaitForApply( LogCat cat, string debugMsg, DALTALIXFeature feature )
            :
            base( cat, debugMsg, 15, 500, int.MaxValue )
        {
            ObjectName = "AsyncWaitForApply";
            Feature = feature;

            ProcessAcceptsEvent = true;

            SendEachReply = false;
            EachResponseCallBack = eachResponseCallBack;
            FinalResponseCallBack = finalResponseCallBack;

            Consumer = this;
        }

        /// <summary>
        /// Same wiring as the first constructor, but the caller chooses the timing and the response
        /// limit.
        /// </summary>
        public AsyncWaitForApply( LogCat logCat, string debugMsg, int maxWaitSeconds, int sleepInterval,
            int maxResponses, DALTALIXFeature feature )
            :
            base( logCat, debugMsg, maxWaitSeconds, sleepInterval, maxResponses )
        {
            ObjectName = "AsyncWaitForApplyWithCB";
            Feature = feature;

            ProcessAcceptsEvent = true;

            SendEachReply = false;
            EachResponseCallBack = eachResponseCallBack;
            FinalResponseCallBack = finalResponseCallBack;

            Consumer = this;
        }

        /// <summary>
        /// The default per-reply callback passes each reply through unchanged.
        /// </summary>
        private string eachResponseCallBack( AsyncWaitForApply obj, string replyMessage )
        {
            return replyMessage;
        }

        /// <summary>
        /// When replies are forwarded one by one, the default final callback returns an empty
        /// string, so those replies are not repeated in the final reply. Otherwise it returns the
        /// accumulated message.
        /// </summary>
        private string finalResponseCallBack( AsyncWaitForApply obj, string replyMessage )
        {
            if( SendEachReply )
            {
                return string.Empty;
            }

            return replyMessage;
        }


        #region Implementing IComponentBase
        public IEventProducer Producer
        {
            get;
            set;
        }

        /// <summary>
        /// The requester's event. It must be set before PostEvent, SendResponse, or Applied with
        /// SendEachReply, because all three read its accept or applied callback.
        /// </summary>
        public IEvent EventArg
        {
            get;
            set;
        }

        public IComponentBase Consumer
        {
            get;
            set;
        }

        public DALTALIXFeature Feature
        {
            get;
            set;
        }

        public bool ProcessAcceptsEvent
        {
            get;
            set;
        }

        public bool SendEachReply
        {
            get;
            set;
        }

        public AsyncWaitCB EachResponseCallBack
        {
            get;
            set;
        }

        public AsyncWaitCB FinalResponseCallBack
        {
            get;
            set;
        }

        /// <summary>
        /// With SendEachReply, each reply goes to the requester at once with lastApply false, so
        /// only SendResponse sends the final one. The base Applied is always called afterwards, so
        /// every reply also counts toward completion.
        /// </summary>
        public override void Applied( IEventProducer producer, IComponentBase consumer, IEvent eventArg, string replyMessage,
            bool lastApply )
        {
            if( SendEachReply )
            {
                string response = string.Empty;

                response = EachResponseCallBack( this, replyMessage );

                if( EventArg.applied != null )
                {
                    EventArg.applied( Producer, Consumer, EventArg, response, false );
                }
            }

            base.Applied( producer, consumer, eventArg, replyMessage, lastApply );
        }

        /// <summary>
        /// Passes the acceptance on to the requester's accept callback before the base class posts,
        /// when ProcessAcceptsEvent is set.
        /// </summary>
        public override bool PostEvent( IEventProducer producer, IEvent eventArg, int delayInSeconds = 0,
             EventSuppression suppress = EventSuppression.none )
        {
            if( ProcessAcceptsEvent )
            {
                if( EventArg.accept != null )
                {
                    EventArg.accept( Producer, Consumer, EventArg );
                }
            }

            return base.PostEvent( producer, eventArg, delayInSeconds, suppress );
        }


        /// <summary>
        /// Final send response when everyone has responded or the timer expired
        /// </summary>
        /// <param name="count">
        /// Remaining count of the number of components that still have not
        /// responded
        /// </param>
        public override void SendResponse( int count )
        {
            string response = string.Empty;

            // A non-zero count means the wait ended by timeout, cancel, stop or the response limit
            // before all clients answered; this is logged at Info level only.
            if( count != 0 )
            {
                Service.Log.Write( LogSeverity.Info, this, "{0}: Not all component check in {1}", DebugMsg, count );
            }

            // ResponseMessage, which comes from the base class, goes through the final callback
            // and reaches the requester with lastApply true.
            response = FinalResponseCallBack( this, ResponseMessage );

            if( EventArg.applied != null )
            {
                EventArg.applied( Producer, Consumer, EventArg, response, true );
            }
        }
        #endregion Implementing IComponentBase
    }
}
