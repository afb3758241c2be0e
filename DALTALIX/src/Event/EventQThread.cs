/*
 * Gives each component its own lazily created DALTALIXThread that works through a SortedEventQueue.
 * Producers call HandleEvent, which creates the thread on the first event, adds the event under
 * m_monitor and pulses that monitor. The thread's loop waits on the same monitor (for at most
 * MaxSleep), takes one item, runs the handler outside the lock, and turns handler exceptions into
 * error replies through the event's applied callback. After handling, the loop may run a periodic
 * worker. The Pause and Stop setters pulse the monitor so a waiting loop reads its flags again.
 * EventQThread also times its items and worker runs for AddQueueStatistics; both classes raise a
 * flood alert at most every ten minutes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml;
using DALTALIX.Interfaces;
using DALTALIX.Log;
using DALTALIX.Utils;

namespace DALTALIX.Event
{
    /// <summary>
    /// Works through one component's events on a dedicated thread. Producers add events with
    /// HandleEvent, EventQHandler takes them off and calls the handler, and the current item, last
    /// item and worker runs are timed for AddQueueStatistics. All state shared by the producer
    /// side, the loop and the statistics reader is read and written under m_monitor.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay( "{ObjectName}: {LCat}: {Feature}" )]
    public class EventQThread : IEventConsumer, IComponentBase, ILogSource, IEventQueue
    {
        /// <summary>
        /// currentQItem is non-null only while the handler runs an item and is cleared afterwards.
        /// lastQItem keeps the most recently finished item, so alerts and statistics can still name
        /// it.
        /// </summary>
        private EventQueueItem currentQItem, lastQItem;
        /// <summary>
        /// workerLastRunEnd is set to DateTime.MinValue when a worker run starts, which marks the
        /// run as still in progress.
        /// </summary>
        private DateTime workerLastRunStart = DateTime.MinValue, workerLastRunEnd = DateTime.MinValue;
        private DateTime currentQItemStart = DateTime.MinValue, lastQItemStart = DateTime.MinValue,
            lastQItemEnd = DateTime.MinValue;
        private RequestCounter workerRegCounter;
        /// <summary>
        /// m_waitSummary measures how long items waited in the queue, from the event's time to its
        /// dequeue. m_eventSummary measures how long the handler took, from dequeue to finish.
        /// ResetStatistics replaces both rather than clearing them.
        /// </summary>
        private RequestSummary m_eventSummary = new RequestSummary( 100 ), m_waitSummary = new RequestSummary( 100 );
        /// <summary>
        /// Only used under m_monitor: HandleEvent adds to it, the loop removes from it, and
        /// AddQueueStatistics reads through it.
        /// </summary>
        private SortedEventQueue m_eventQ;
        /// <summary>
        /// Starting at the construction time means the first flood alert can appear no sooner than
        /// ten minutes after construction.
        /// </summary>
        private DateTime mLastFloodReport = DateTime.Now;

        // Data members
        private ComponentManagerAbstract m_mgr;
        private string m_name;
        private IComponentBase m_component;
        private DALTALIXThread m_thread;
        private CheckAcceptanceDelegate m_acceptance;
        private EventHandlerDelegate m_eventHandler;
        private WorkerDelegate m_worker;
        /// <summary>
        /// Serves both as the lock for all shared state and as the condition the loop waits on;
        /// HandleEvent and Pulse signal it.
        /// </summary>
        private object m_monitor = new Object();
        private object m_threadCreateLock = new Object();
        /// <summary>
        /// Timeout.Infinite (-1) makes the idle wait last until a pulse arrives. The same value
        /// sets the worker interval, in milliseconds.
        /// </summary>
        private int m_maxSleep = Timeout.Infinite;

        public delegate bool CheckAcceptanceDelegate( EventQThread thread, IEventProducer producer, IEvent eventArg );
        public delegate void EventHandlerDelegate( EventQThread thread, IEventProducer producer, IEvent eventArg );
        public delegate void WorkerDelegate( EventQThread thread );

        /// <summary>
        /// Nothing starts here. HandleEvent creates the thread on the first event, so a queue that
        /// never receives an event never registers with the manager and never gets a thread.
        /// </summary>
        public EventQThread( ComponentManagerAbstract mgr, string name, IComponentBase comp, EventHandlerDelegate eventHandler )
        {
            m_mgr = mgr;
            m_name = name;
            m_component = comp;
            m_eventHandler = eventHandler;

            Sensitivity = eSensitivity.Medium;
            MaxSleep = Timeout.Infinite;

            m_eventQ = new SortedEventQueue( null, AcceptEvent );
        }

        //
        // IComponentBase implementation
        //
        #region IComponentBase
        public string ObjectName
        {
            get
            {
                return m_name;
            }
        }

        public DALTALIXFeature Feature
        {
            get
            {
                return m_component.Feature;
            }
        }

        public DALTALIX.Log.LogCat LCat
        {
            get
            {
                return m_component.LCat;
            }
        }

        public DALTALIX.Log.LogCat LCat2
        {
            get
            {
                return m_component.LCat2;
            }
        }

        public eSensitivity Sensitivity
        {
            get;
            set;
        }

        //
        // File specific methods
        //

        public DALTALIXThread Thread
        {
            get
            {
                return m_thread;
            }
        }

        public int MaxSleep
        {
            get
            {
                return m_maxSleep;
            }

            set
            {
                m_maxSleep = value;
            }
        }

        /// <summary>
        /// The flag lives on DALTALIXThread, and the loop reads it on every pass. Before the first
        /// event there is no thread, so setting Pause then has no effect beyond the pulse.
        /// </summary>
        public bool Pause
        {
            set
            {
                if( Thread != null)
                {
                    Thread.Pause = value;
                }

                if( !value )
                {
                    // Pulse the State Machine to start processing
                    Pulse();
                }
            }
        }

        /// <summary>
        /// Unregisters from the manager only when a thread exists, which matches the registration
        /// HandleEvent makes when it creates the thread. The pulse wakes a loop blocked in
        /// Monitor.Wait so it reads Stop again and leaves its while loop.
        /// </summary>
        public bool Stop
        {
            set
            {
                if( Thread != null)
                {
                    m_mgr.UnregisterEventQ( this );
                    Thread.Stop = value;
                }
                if( value )
                {
                    // Pulse the State Machine to start processing
                    Pulse();
                }
            }
        }

        /// <summary>
        /// Optional; when it is unset, AcceptEvent takes every event.
        /// </summary>
        public CheckAcceptanceDelegate CheckAcceptance
        {
            set
            {
                m_acceptance = value;
            }
        }

        /// <summary>
        /// Optional periodic callback that the loop runs at most once per MaxSleep interval; see
        /// EventQHandler.
        /// </summary>
        public WorkerDelegate Worker
        {
            set
            {
                m_worker = value;
            }
        }

        /// <summary>
        /// PulseAll may only be called while the monitor is held, hence the Enter. It wakes the
        /// loop even when nothing was queued, so the loop checks Pause, Stop and the worker
        /// schedule again.
        /// </summary>
        public void Pulse()
        {
            try
            {
                Monitor.Enter( m_monitor );
                Monitor.PulseAll( m_monitor );
            }
            finally
            {
                Monitor.Exit( m_monitor );
            }
        }

        /// <summary>
        /// Overloads without a feature subscribe for DALTALIXFeature.All. Each subscription makes
        /// Service.Event deliver matching events to HandleEvent.
        /// </summary>
        public void Register( long[] events )
        {
            Register( events, DALTALIXFeature.All );
        }

        public void Register( long ev )
        {
            Register( ev, DALTALIXFeature.All );
        }

        public void Register( long[] events, DALTALIXFeature feature )
        {
            foreach( var ev in events )
            {
                Register( ev, feature );
            }
        }

        public void Register( long ev, DALTALIXFeature feature )
        {
            Service.Event.Subscribe( ev, feature, this );
        }

        /// <summary>
        /// Runs on the producer's thread. The first call registers the queue with the manager and
        /// creates the worker thread with EventQHandler as its body, taking the log category from
        /// the component. Later calls only add events to the queue.
        /// </summary>
        public void HandleEvent( IEventProducer producer, IEvent eventArg, EventSuppression suppression )
        {
            Service.Log.Write( LogSeverity.Verbose, m_component, eventArg.sensitive, "{0}", eventArg );

            if( m_thread == null )
            {
                lock( m_threadCreateLock )
                {
                    if( m_thread == null )
                    {
                        m_mgr.RegisterEventQ( this );
                        m_thread = new DALTALIXThread( m_name, m_mgr, this, EventQHandler, true, true, false );
                        m_thread.LCat = m_component.LCat;
                    }
                }
            }

            if( m_thread != null )
            {
                bool locked = false;

                try
                {
                    Monitor.Enter( m_monitor );
                    locked = true;

                    //
                    // Add to event to our queue, AcceptEvent() will evaluate this event and determine
                    // whether or not this thread will accept the event or not
                    //
                    if( m_eventQ.AddEvent( producer, eventArg, suppression ) )
                    {
                        // The loop is woken only when AddEvent returns true; otherwise nothing is
                        // signalled.
                        Monitor.Pulse( m_monitor );
                    }

                    // The flood check runs on the producer side and under the lock, because a hung
                    // handler thread cannot report itself. Every new event therefore gives a
                    // chance to raise the alert.
                    ReportIfFlooded();
                }
                finally
                {
                    if( locked )
                    {
                        Monitor.Exit( m_monitor );
                    }
                }
            }
        }

        /// <summary>
        /// AcceptEvent() evaluates an event dequeue request to see the thread will accept the queue
        /// the event.
        /// </summary>
        /// <param name="producer">
        /// This is event producer
        /// </param>
        /// <param name="eventArg">
        /// This is the event we are attempting to process
        /// </param>
        /// <returns>
        /// Indicates whether the thread will be willing to proceess this event
        /// </returns>
        private bool AcceptEvent( IEventProducer producer, IEvent eventArg )
        {
            // If the event has no accept callback or no filter is set, the event is taken
            // unconditionally.
            bool forThread = true;
            if( eventArg.accept != null && m_acceptance != null )
            {
                // AcceptCnt is read before the filter runs, so a change afterwards shows that the
                // filter already called accept. If the filter then rejects the event, the first
                // assertion reports it as accepted but not queued.
                int acceptCnt = eventArg.AcceptCnt;
                forThread = m_acceptance( this, producer, eventArg );
                if( acceptCnt != eventArg.AcceptCnt && !forThread )
                {
                    Service.Assert( forThread, this, "Possible Deadlock, event accepted but not queued. producer: {0}, event: {1}",
                        producer.ObjectName, eventArg.PrintString( eSensitivity.Medium ) );

                    // The second assertion flags an event whose sourceThread is this queue's own
                    // managed thread, unless withTimer is set. AsyncWaitForResponse sets withTimer
                    // because it waits with a timer instead of blocking.
                    Service.Assert( eventArg.withTimer || eventArg.sourceThread != Thread.thread.ManagedThreadId, Log.LogCat.Error,
                        "Possible Deadlock, matching threadId on accept event. producer: {0}, event: {1}",
                        producer.ObjectName, eventArg.PrintString( eSensitivity.Medium ) );
                }
            }
            return forThread;
        }


        /// <summary>
        /// Check to see if we need to dump the progress of the thread because it has been
        /// hung for a long time and has not responded
        /// </summary>
        private void ReportIfFlooded()
        {
            // Example: 12 queued events whose oldest is 45 s old qualify, and so do 50 events of
            // any age. 49 events whose oldest is 5 s old do not. Duration() makes the age
            // absolute, so a clock change in either direction still counts.
            DateTime now = DateTime.Now;
            if( m_eventQ.Count > 0 )
            {
                if( (now - m_eventQ.Peek().Event.datetime).Duration() >= TimeSpan.FromSeconds( 30 ) || m_eventQ.Count >= 50 )
                {
                    // Allows at most one alert per ten minutes, so a flooded queue does not log
                    // one alert for every event added.
                    if( ( now - mLastFloodReport ).Duration() >= TimeSpan.FromMinutes( 10 ) )
                    {
                        mLastFloodReport = DateTime.Now;
                        // The time shown is the start of the item being handled, or of the last
                        // finished item when the thread is idle. The event shown follows the same
                        // choice and is null when nothing has run yet.
                        Service.Log.Write( LogSeverity.Critical, m_component, "ALERT!!! -- {0} is possibly hung and flooded with {1} events, last event handled @ {2}: {3}",
                            ObjectName,
                            m_eventQ.Count,
                            currentQItem != null ? currentQItemStart : lastQItemStart,
                            ( currentQItem != null ) ? currentQItem.Event :
                                ( lastQItem != null ) ? lastQItem.Event :
                                default( IEvent ) );
                    }
                }
            }
        }

        /// <summary>
        /// Thread body. Each pass takes at most one item under the lock, handles it outside the
        /// lock, then checks whether the worker is due. The loop ends once the DALTALIXThread's Stop
        /// flag is seen at the top of a pass.
        /// </summary>
        private void EventQHandler( ComponentManagerAbstract mgr, Object obj, DALTALIXThread daltalixThread)
        {
            Service.Log.Write( LogSeverity.Verbose, m_component, "{0} Event Handler", ObjectName );

            while( !daltalixThread.Stop )
            {
                EventQueueItem qCmdPair = null;
                bool locked = false;
                try
                {
                    //
                    // State machine processing
                    //
                    Monitor.Enter( m_monitor );
                    locked = true;

                    // Waits when the thread is paused or the queue is empty. Wait returns on a
                    // pulse or after MaxSleep milliseconds, and Pause is read again afterwards
                    // because it may have changed while waiting.
                    if( daltalixThread.Pause || m_eventQ.Count == 0 )
                    {
                        Monitor.Wait( m_monitor, MaxSleep );
                    }
                    if( !daltalixThread.Pause )
                    {
                        if( m_eventQ.Count != 0)
                        {
                            lastQItem = currentQItem ?? lastQItem;
                            // For productivity analysis we need to track which event is actually in processing
                            // in the pending queue
                            currentQItem = qCmdPair = m_eventQ.Dequeue();
                            // Example: an event stamped 200 ms before this dequeue adds a 200 ms
                            // wait under its three keys.
                            currentQItemStart = DateTime.Now;
                            // Track some statistics about how the thread is performing
                            m_waitSummary.AddRequestToSummary( qCmdPair.Key1, qCmdPair.Key2, qCmdPair.Key3,
                                qCmdPair.Event.datetime, currentQItemStart );
                        }
                    }
                }
                finally
                {
                    if( locked )
                    {
                        Monitor.Exit( m_monitor );
                    }
                }
                // Goes on when an item was taken or the thread is not paused, so a timed-out wait
                // on an empty queue still reaches the worker check. A paused thread that took
                // nothing goes straight to the next pass.
                if( qCmdPair != null || !daltalixThread.Pause )
                {
                    // A stop requested during the wait skips both handling and the worker, so an
                    // item taken in this pass is not handled.
                    if( !daltalixThread.Stop )
                    {
                        if( qCmdPair != null )
                        {
                            // StartOp and EndOp bracket the handler with the event's name on the
                            // DALTALIXThread.
                            daltalixThread.StartOp( qCmdPair.Event.Name, String.Empty );
                            // Errors are attributed to the handler's target when it is a
                            // component. Otherwise, for example with a static handler whose Target
                            // is null, they are attributed to this queue.
                            IComponentBase refComp = m_eventHandler.Target as IComponentBase;
                            if( refComp == null )
                            {
                                refComp = this as IComponentBase;
                            }
                            try
                            {
                                // The handler runs without the lock, so producers can keep adding
                                // events and statistics can be read while it works.
                                m_eventHandler( this, qCmdPair.Producer, qCmdPair.Event );
                            }
                            catch( EventNotSupportedException ent )
                            {
                                // An unsupported event is logged as an error when the sender waits
                                // for a reply and as a warning otherwise. The next log line
                                // records the event itself and honours its sensitive flag.
                                if( qCmdPair.Event.applied != null )
                                {
                                    Service.Log.Write( LogSeverity.Error, refComp,
                                        "Unsupported Event with applied semantics: {0}/{1}",
                                        qCmdPair.Event.Name,
                                        qCmdPair.Event.eType );
                                }
                                else
                                {
                                    Service.Log.Write( LogSeverity.Warning, refComp,
                                        "Unsupported Event: {0}/{1}",
                                        qCmdPair.Event.Name,
                                        qCmdPair.Event.eType );
                                }
                                Service.Log.Write( LogSeverity.Warning, refComp, qCmdPair.Event.sensitive,
                                    "Unsupported Event: {0}",
                                    qCmdPair.Event );

                                // Replying with lastApply true gives a waiting sender a final
                                // answer that carries the exception text.
                                if( qCmdPair.Event.applied != null )
                                {
                                    // build a error XML packet
                                    string response = ResponseXML.ErrorCodeResponse( ent.ToString(), 1064 );
                                    qCmdPair.Event.applied( qCmdPair.Producer, refComp, qCmdPair.Event, response, true );
                                }
                            }
                            catch( Exception exc )
                            {
                                // Any other exception is written to both the system log and the
                                // component log and answered in the same way. It goes no further,
                                // so the loop keeps serving later events.
                                Service.Log.SystemWrite( LogSeverity.Error, refComp, exc, "EventQHandler() - EventQ had an unhandled exception - {0}/{1}",
                                    qCmdPair.Event.Name,
                                    qCmdPair.Event.eType );
                                Service.Log.Write( LogSeverity.Error, refComp, qCmdPair.Event.sensitive, exc, "Event for unhandled exception - {0}",
                                    qCmdPair.Event );
                                if( qCmdPair.Event.applied != null )
                                {
                                    // build a error XML packet
                                    string response = ResponseXML.ErrorCodeResponse( exc.ToString(), 1064 );
                                    qCmdPair.Event.applied( qCmdPair.Producer, refComp, qCmdPair.Event, response, true );
                                }
                            }
                            // The end time is taken before EndOp, so the recorded duration covers
                            // the handler and its error handling only.
                            DateTime now = DateTime.Now;
                            daltalixThread.EndOp();
                            // For productivity analysis we need to track which event is actually in processing
                            // in the pending queue
                            lock( m_monitor )
                            {
                                // Done in one step under the lock, so AddQueueStatistics never
                                // sees the current item cleared without the matching last item.
                                lastQItem = currentQItem;
                                lastQItemStart = currentQItemStart;
                                lastQItemEnd = now;
                                currentQItemStart = DateTime.MinValue;
                                currentQItem = null;
                                // Track some statistics about how the thread is performing
                                m_eventSummary.AddRequestToSummary( qCmdPair.Key1, qCmdPair.Key2, qCmdPair.Key3,
                                    lastQItemStart, lastQItemEnd );
                            }
                        }
                        if( m_worker != null )
                        {
                            bool shouldRunWorker = false;
                            lock( m_monitor )
                            {
                                // Before the first run, workerLastRunStart is DateTime.MinValue,
                                // so with a positive MaxSleep the first pass runs the worker.
                                // Example: with MaxSleep 60000 and the last run starting at time
                                // t, the worker runs on the first pass after t + 60 s. The timed
                                // Wait makes sure such a pass happens even without events.
                                if( workerLastRunStart == DateTime.MinValue || DateTime.Now > workerLastRunStart.AddMilliseconds( MaxSleep ) )
                                {
                                    // Stop is read again under the lock, so a stop requested while
                                    // the handler ran skips the worker.
                                    shouldRunWorker = !daltalixThread.Stop;
                                }
                            }
                            if( shouldRunWorker )
                            {
                                // For productivity analysis we need to track how long it is taking
                                // for the periodic check is taking
                                DateTime start = DateTime.Now;
                                lock( m_monitor )
                                {
                                    workerLastRunEnd = DateTime.MinValue;
                                    // The MinValue end set just before marks the run as in progress.
                                    // AddQueueStatistics then reports the time elapsed so far.
                                    workerLastRunStart = start;
                                }
                                // Runs outside the lock, like the handler, so producers are not
                                // blocked while it works.
                                m_worker( this );
                                DateTime end = DateTime.Now;

                                lock( m_monitor )
                                {
                                    // Created on first use and dropped by ResetStatistics.
                                    if( workerRegCounter == null )
                                    {
                                        workerRegCounter = new RequestCounter( 100, "Worker", String.Empty, String.Empty );
                                    }
                                    workerRegCounter.AddStat( start, end );
                                    // Setting this last will allow another event cycle to happen
                                    workerLastRunEnd = end;
                                }
                            }
                        }
                    }
                }
            }
        }

        // This method returns a node added on to parent node which shows the event queue statistics.
        public XmlNode AddQueueStatistics( XmlNode parent )
        {
            // Builds a Queue element holding the thread's name, feature and log category. Under
            // the lock it then adds a Current item, a Last item, a Worker entry, the pending
            // EventList, and the EventStats and WaitStats summaries, so the snapshot matches what
            // the loop last wrote.
            XmlNode threadNode = XmlHelper.AddElement( "Queue", String.Empty, parent );
            XmlHelper.AddAttribute( "Name", ObjectName, threadNode );
            XmlHelper.AddAttributeAsTag( Helper.FeatureList, "Feature", (int)Feature, threadNode );
            XmlHelper.AddAttributeAsTag( DALTALIX.Log.LogEventArgs.LogCatTagList, "Log", (int)LCat, threadNode );

            lock( m_monitor )
            {
                // current item
                if( currentQItem != null )
                {
                    XmlNode currentNode = XmlHelper.AddElement( "Current", String.Empty, threadNode );
                    XmlNode itemNode = XmlHelper.AddElement( "Item", String.Empty, currentNode );
                    XmlHelper.AddAttributeAsDate( "Start", currentQItemStart, itemNode );
                    // Time is in whole milliseconds, because the cast truncates. It is measured up
                    // to now because the current item has not finished.
                    XmlHelper.AddAttributeAsLong( "Time", (long)Helper.TimeDiff( DateTime.Now, currentQItemStart ).TotalMilliseconds, itemNode );
                    XmlNode prodNode = XmlHelper.AddElement( "Producer", String.Empty, itemNode );
                    XmlHelper.AddAttribute( "Name", currentQItem.Producer.ObjectName, prodNode );
                    // Each producer is cast to IComponentBase. A producer that does not implement
                    // it makes the cast throw InvalidCastException, and the report fails.
                    XmlHelper.AddAttributeAsTag( Helper.FeatureList, "Feature", (int)( (IComponentBase)currentQItem.Producer ).Feature, prodNode );
                    XmlHelper.AddAttributeAsTag( DALTALIX.Log.LogEventArgs.LogCatTagList, "Log", (int)currentQItem.Producer.LCat, prodNode );
                    XmlNode evNode = currentQItem.Event.ToXml( itemNode );
                    XmlHelper.AddAttribute( "EventName", currentQItem.Event.Name, evNode );
                }
                // last item
                if( lastQItem != null )
                {
                    XmlNode lastNode = XmlHelper.AddElement( "Last", String.Empty, threadNode );
                    XmlNode itemNode = XmlHelper.AddElement( "Item", String.Empty, lastNode );
                    XmlHelper.AddAttributeAsDate( "Start", lastQItemStart, itemNode );
                    // For the last item, Time is its full duration from start to end.
                    XmlHelper.AddAttributeAsLong( "Time", (long)Helper.TimeDiff( lastQItemEnd, lastQItemStart ).TotalMilliseconds, itemNode );
                    XmlNode prodNode = XmlHelper.AddElement( "Producer", String.Empty, itemNode );
                    XmlHelper.AddAttribute( "Name", lastQItem.Producer.ObjectName, prodNode );
                    XmlHelper.AddAttributeAsTag( Helper.FeatureList, "Feature", (int)( (IComponentBase)lastQItem.Producer ).Feature, prodNode );
                    XmlHelper.AddAttributeAsTag( DALTALIX.Log.LogEventArgs.LogCatTagList, "Log", (int)lastQItem.Producer.LCat, prodNode );
                    XmlNode evNode = lastQItem.Event.ToXml( itemNode );
                    XmlHelper.AddAttribute( "EventName", lastQItem.Event.Name, evNode );
                }
                // current worker item
                if( workerLastRunStart != DateTime.MinValue )
                {
                    // The Worker entry appears once any worker run has started.
                    XmlNode workerNode = XmlHelper.AddElement( "Worker", String.Empty, threadNode );
                    XmlNode itemNode = XmlHelper.AddElement( "Item", String.Empty, workerNode );
                    XmlHelper.AddAttributeAsDate( "Start", workerLastRunStart, itemNode );
                    // A run still in progress has an end of MinValue, so its time is measured up
                    // to now.
                    DateTime tempWLRE = workerLastRunEnd;
                    if( tempWLRE == DateTime.MinValue )
                    {
                        tempWLRE = DateTime.Now;
                    }
                    XmlHelper.AddAttributeAsLong( "Time", (long)Helper.TimeDiff( tempWLRE, workerLastRunStart ).TotalMilliseconds, itemNode );
                    if( workerRegCounter != null )
                    {
                        // Generate the worker statistics portion of the XML node
                        workerRegCounter.ToXml( workerNode );
                    }
                }
                if( m_eventQ.Count > 0 )
                {
                    XmlNode currentNode = XmlHelper.AddElement( "EventList", String.Empty, threadNode );
                    XmlHelper.AddAttributeAsDate( "CurrentDate", DateTime.Now, currentNode );
                    // Pending items are enumerated while m_monitor is held. HandleEvent and the
                    // loop take the same lock to add and remove items, so the queue cannot change
                    // during the enumeration.
                    foreach( EventQueueItem item in m_eventQ.Values )
                    {
                        XmlNode itemNode = XmlHelper.AddElement( "Item", String.Empty, currentNode );
                        XmlNode prodNode = XmlHelper.AddElement( "Producer", String.Empty, itemNode );
                        XmlHelper.AddAttribute( "Name", item.Producer.ObjectName, prodNode );
                        XmlHelper.AddAttributeAsTag( Helper.FeatureList, "Feature", (int)( (IComponentBase)item.Producer ).Feature, prodNode );
                        XmlHelper.AddAttributeAsTag( DALTALIX.Log.LogEventArgs.LogCatTagList, "Log", (int)item.Producer.LCat, prodNode );
                        XmlNode evNode = item.Event.ToXml( itemNode );
                        XmlHelper.AddAttribute( "EventName", item.Event.Name, evNode );
                    }
                }

                // Generate the statistics portion 
                m_eventSummary.RequestCountersToXml( "EventStats", threadNode );
                m_waitSummary.RequestCountersToXml( "WaitStats", threadNode );
            }
            return threadNode;
        }

        /// <summary>
        /// Clears the history and the summaries but keeps currentQItem and currentQItemStart. An
        /// item being handled still appears, and the loop's end-of-item bookkeeping still has its
        /// start time.
        /// </summary>
        public void ResetStatistics()
        {
            lock( m_monitor )
            {
                workerLastRunStart = DateTime.MinValue;
                workerLastRunEnd = DateTime.MinValue;
                lastQItem = null;
                lastQItemStart = DateTime.MinValue;
                lastQItemEnd = DateTime.MinValue;

                workerRegCounter = null;
                m_eventSummary = new RequestSummary( 100 );
                m_waitSummary = new RequestSummary( 100 );
            }
        }
        #endregion IComponentBase
    }

    //-----------------------------------------------------------------------
    // Define our own ReportQThread derived from IEventConsumer
    // Essentially a ReportQThread class is simply an EventQMonitor
    // which processes incoming events from a component using the EventQMonitor
    // to process the event
    //
    // The reason why we need to force this IComponentBase code here, is because it is hard to force
    // IComponent to derive from IComponentBase
    [System.Diagnostics.DebuggerDisplay( "{ObjectName}: {LCat}: {Feature}" )]
    public class ReportQThread : IEventConsumer, IComponentBase, ILogSource
    {
        /// <summary>
        /// Follows the same queue-and-thread pattern as EventQThread, but for report events and
        /// with less bookkeeping. It subscribes through Service.Report, never registers with the
        /// manager, makes no StartOp/EndOp calls, keeps no statistics, and leaves currentQItem set
        /// after handling.
        /// </summary>
        private EventQueueItem currentQItem;
        private DateTime currentQItemStart = DateTime.MinValue;
        /// <summary>
        /// Setting the next run a day in the past makes the first loop pass run the worker,
        /// whatever MaxSleep is.
        /// </summary>
        private DateTime workerNextRun = DateTime.Now.AddDays( -1 );    // initialize run now code
        private SortedEventQueue m_reportQ;
        private DateTime mLastFloodReport = DateTime.Now;

        // Data members
        private ComponentManagerAbstract m_mgr;
        private string m_name;
        /// <summary>
        /// Held as IComponent, so Feature has to cast it to IComponentBase, and that cast throws if
        /// the component does not implement the interface.
        /// </summary>
        private IComponent m_component;
        private DALTALIXThread m_thread;
        private ReportHandlerDelegate m_reportHandler;
        private CheckAcceptanceDelegate m_acceptance;
        private WorkerDelegate m_worker;
        private object m_monitor = new Object();
        private object m_threadCreateLock = new Object();
        private int m_maxSleep = Timeout.Infinite;

        public delegate bool CheckAcceptanceDelegate( ReportQThread thread, IEventProducer producer, IEvent eventArg );
        public delegate void ReportHandlerDelegate( ReportQThread thread, IEventProducer producer, IEvent eventArg );
        public delegate void WorkerDelegate( ReportQThread thread );

        public ReportQThread( ComponentManagerAbstract mgr, string name, IComponent comp, ReportHandlerDelegate reportHandler )
        {
            m_mgr = mgr;
            m_name = name;
            m_component = comp;
            m_reportHandler = reportHandler;

            Sensitivity = eSensitivity.Medium;
            MaxSleep = Timeout.Infinite;

            m_reportQ = new SortedEventQueue( null, AcceptEvent );
        }

        //
        // IComponentBase implementation
        //
        #region IComponentBase
        public string ObjectName
        {
            get
            {
                return m_name;
            }
        }

        public DALTALIXFeature Feature
        {
            get
            {
                return ( (IComponentBase)m_component ).Feature;
            }
        }

        public DALTALIX.Log.LogCat LCat
        {
            get
            {
                return m_component.LCat;
            }
        }

        public DALTALIX.Log.LogCat LCat2
        {
            get
            {
                return m_component.LCat2;
            }
        }

        public eSensitivity Sensitivity
        {
            get;
            set;
        }

        //
        // File specific methods
        //

        public DALTALIXThread Thread
        {
            get
            {
                return m_thread;
            }
        }

        public int MaxSleep
        {
            get
            {
                return m_maxSleep;
            }

            set
            {
                m_maxSleep = value;
            }
        }

        public bool Pause
        {
            set
            {
                if( Thread != null)
                {
                    Thread.Pause = value;
                }

                if( !value )
                {
                    // Pulse the State Machine to start processing
                    Pulse();
                }
            }
        }

        /// <summary>
        /// Unlike EventQThread.Stop, there is no manager registration to undo here.
        /// </summary>
        public bool Stop
        {
            set
            {
                if( Thread != null)
                {
                    Thread.Stop = value;
                }
                if( value )
                {
                    // Pulse the State Machine to start processing
                    Pulse();
                }
            }
        }

        public CheckAcceptanceDelegate CheckAcceptance
        {
            set
            {
                m_acceptance = value;
            }
        }

        public WorkerDelegate Worker
        {
            set
            {
                m_worker = value;
            }
        }

        /// <summary>
        /// Wakes the loop so it reads Pause, Stop and the worker time again.
        /// </summary>
        public void Pulse()
        {
            try
            {
                Monitor.Enter( m_monitor );
                Monitor.PulseAll( m_monitor );
            }
            finally
            {
                Monitor.Exit( m_monitor );
            }
        }

        /// <summary>
        /// Subscribes with Service.Report for every feature; there is no single-event or
        /// per-feature overload.
        /// </summary>
        public void Register( long[] events )
        {
            foreach( var ev in events )
            {
                Service.Report.Subscribe( ev, DALTALIXFeature.All, this );
            }
        }

        /// <summary>
        /// Entry point on the producer side. It creates the thread on first use, without
        /// registering with the manager, then adds the event under the lock and pulses.
        /// </summary>
        public void HandleEvent( IEventProducer producer, IEvent eventArg, EventSuppression suppression )
        {
            Service.Log.Write( LogSeverity.Verbose, m_component, eventArg.sensitive, "{0}", eventArg );

            if( m_thread == null )
            {
                lock( m_threadCreateLock )
                {
                    if( m_thread == null )
                    {
                        m_thread = new DALTALIXThread( m_name, m_mgr, this, ReportQHandler, true, true, false );
                        m_thread.LCat = m_component.LCat;
                    }
                }
            }

            if( m_thread != null )
            {
                bool locked = false;

                try
                {
                    Monitor.Enter( m_monitor );
                    locked = true;

                    //
                    // Add to event to our queue, AcceptEvent() will evaluate this event and determine
                    // whether or not this thread will accept the event or not
                    //
                    if( m_reportQ.AddEvent( producer, eventArg, suppression ) )
                    {
                        Monitor.Pulse( m_monitor );
                    }

                    // Checked each time an event is added, for the same reason as in EventQThread.
                    ReportIfFlooded();
                }
                finally
                {
                    if( locked )
                    {
                        Monitor.Exit( m_monitor );
                    }
                }
            }
        }

        /// <summary>
        /// AcceptEvent() evaluates an event dequeue request to see the thread will accept the queue
        /// the event.
        /// </summary>
        /// <param name="producer">
        /// This is event producer
        /// </param>
        /// <param name="eventArg">
        /// This is the event we are attempting to process
        /// </param>
        /// <returns>
        /// Indicates whether the thread will be willing to proceess this event
        /// </returns>
        private bool AcceptEvent( IEventProducer producer, IEvent eventArg )
        {
            // Unlike EventQThread.AcceptEvent, there is no AcceptCnt check, so a filter that calls
            // accept and then rejects the event is not reported.
            bool forThread = true;
            if( eventArg.accept != null && m_acceptance != null )
            {
                forThread = m_acceptance( this, producer, eventArg );
            }
            return forThread;
        }


        /// <summary>
        /// Check to see if we need to dump the progress of the thread because it has been
        /// hung for a long time and has not responded
        /// </summary>
        private void ReportIfFlooded()
        {
            DateTime now = DateTime.Now;
            if( m_reportQ.Count > 0 )
            {
                if( (now - m_reportQ.Peek().Event.datetime).Duration() >= TimeSpan.FromSeconds( 30 ) || m_reportQ.Count >= 50 )
                {
                    if( (now - mLastFloodReport).Duration() >= TimeSpan.FromMinutes( 10 ) )
                    {
                        mLastFloodReport = DateTime.Now;
                        Service.Log.Write( LogSeverity.Critical, m_component, "ALERT!!! -- {0} is possibly hung and flooded with {1} events, last event handled @ {2}: {3}",
                            ObjectName,
                            m_reportQ.Count,
                            currentQItemStart,
                            ( currentQItem != null ) ? currentQItem.Event : default( IEvent ) );
                    }
                }
            }
        }

        /// <summary>
        /// Thread body that mirrors EventQHandler: one item per pass under the lock, handling
        /// outside it, then the worker. Stop is read only at the top of the loop, so an item taken
        /// just before a stop is still handled.
        /// </summary>
        private void ReportQHandler( ComponentManagerAbstract mgr, Object obj, DALTALIXThread daltalixThread)
        {
            Service.Log.Write( LogSeverity.Verbose, m_component, "{0} Report Handler", ObjectName );

            while( !daltalixThread.Stop )
            {
                EventQueueItem qCmdPair = null;
                bool locked = false;
                try
                {
                    Monitor.Enter( m_monitor );
                    locked = true;

                    if( daltalixThread.Pause || m_reportQ.Count == 0 )
                    {
                        // Returns on a pulse or after MaxSleep milliseconds; with Timeout.Infinite
                        // only a pulse wakes it.
                        Monitor.Wait( m_monitor, MaxSleep );
                    }
                    if( !daltalixThread.Pause )
                    { 
                        if( m_reportQ.Count != 0)
                        {
                            // Stays set after the handler returns, which the flood alert relies on
                            // for the last start time.
                            currentQItem = qCmdPair = m_reportQ.Dequeue();
                            currentQItemStart = DateTime.Now;
                        }
                    }
                }
                finally
                {
                    if( locked )
                    {
                        Monitor.Exit( m_monitor );
                    }
                }
                // Goes on when an item was taken or the thread is not paused, so an empty
                // timed-out wait can still run the worker.
                if( qCmdPair != null || !daltalixThread.Pause )
                {
                    if( qCmdPair != null )
                    {
                        // Errors are attributed to the handler's target component, or to this
                        // object when the target is not a component.
                        IComponentBase refComp = m_reportHandler.Target as IComponentBase;
                        if( refComp == null )
                        {
                            refComp = this as IComponentBase;
                        }
                        try
                        {
                            m_reportHandler( this, qCmdPair.Producer, qCmdPair.Event );
                        }
                        catch( EventNotSupportedException ent )
                        {
                            // Severity depends on whether the sender waits for a reply; a waiting
                            // sender then gets a final error reply with the exception text.
                            if( qCmdPair.Event.applied != null )
                            {
                                Service.Log.Write( LogSeverity.Error, refComp,
                                    "Unsupported Event with applied semantics: {0}/{1}",
                                    qCmdPair.Event.Name,
                                    qCmdPair.Event.eType );
                            }
                            else
                            {
                                Service.Log.Write( LogSeverity.Warning, refComp,
                                    "Unsupported Event: {0}/{1}",
                                    qCmdPair.Event.Name,
                                    qCmdPair.Event.eType );
                            }
                            Service.Log.Write( LogSeverity.Warning, refComp, qCmdPair.Event.sensitive,
                                "Unsupported Event: {0}",
                                qCmdPair.Event );

                            if( qCmdPair.Event.applied != null )
                            {
                                // build a error XML packet
                                string response = ResponseXML.ErrorCodeResponse( ent.ToString(), 1064 );
                                qCmdPair.Event.applied( qCmdPair.Producer, refComp, qCmdPair.Event, response, true );
                            }
                        }
                        catch( Exception exc )
                        {
                            // Other exceptions are written to the component log only, not the
                            // system log. The loop continues.
                            Service.Log.Write( LogSeverity.Error, refComp, qCmdPair.Event.sensitive, exc, "Event for unhandled exception - {0}",
                                 qCmdPair.Event );
                            if( qCmdPair.Event.applied != null )
                            {
                                // build a error XML packet
                                string response = ResponseXML.ErrorCodeResponse( exc.ToString(), 1064 );
                                qCmdPair.Event.applied( qCmdPair.Producer, refComp, qCmdPair.Event, response, true );
                            }
                        }
                    }
                    // The worker runs when its scheduled time has passed, which includes the first
                    // pass because of the initial value.
                    if( m_worker != null && DateTime.Now > workerNextRun )
                    {
                        // The next run is scheduled before the worker is called, so the interval
                        // is measured from start to start. For example, MaxSleep 30000 allows at
                        // most one run every 30 s. With Timeout.Infinite, AddMilliseconds(-1) puts
                        // the next run in the past, so the worker runs on every pass.
                        workerNextRun = DateTime.Now.AddMilliseconds( MaxSleep );
                        m_worker( this );
                    }
                }
            }
        }
        #endregion IComponentBase
    }
}
