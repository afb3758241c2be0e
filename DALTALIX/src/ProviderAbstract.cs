/*
 * Base class for components that receive a policy set in pieces over events and then apply it.
 * Policy_Start creates a fresh pending set, Policy_Reply adds policies to it and Policy_End closes
 * it. Policy_Apply compares the pending set with the current one; when they differ, it makes the
 * pending set current and runs Process110Update, either inline or on a DALTALIXThread. ProcessUpdate
 * reports completion through the apply event's applied callback and clears the stored event. Load
 * must run before any events arrive, because it registers the provider and subscribes to the
 * policy and liveness events.
 */
using System;
using DALTALIX.Event;
using DALTALIX.Log;

namespace DALTALIX
{
    public abstract class ProviderAbstract : IPolicyProvider
    {
        /// <summary>
        /// Load subscribes to these event ids and Unload unsubscribes from them; because both loop
        /// over this one array, they always cover the same set.
        /// </summary>
        private readonly long[] g_AllEvents = {EventID.Policy_Start, EventID.Policy_End, EventID.Policy_Reply, EventID.Policy_Apply, EventID.ALivenessEvent};

        protected IComponentGroup componentGroup;

        

        /// <summary>
        /// Used when a provider wants to fork the policy code to another thread
        /// </summary>
        private DALTALIXThread m_PolicyThread;

        /// <summary>
        /// Holds the set last chosen for processing; it is replaced by m_nextSet on Policy_Apply
        /// only when the two differ.
        /// </summary>
        protected PolicySetMgr m_curSet;
        /// <summary>
        /// Holds the set being assembled between Policy_Start and Policy_End.
        /// </summary>
        protected PolicySetMgr m_nextSet;
        /// <summary>
        /// HandleEvent saves the apply event and its producer here, so that ProcessUpdate can call
        /// applied once processing finishes, even when it runs on the worker thread.
        /// </summary>
        protected IEvent m_applyEvent;
        protected IEventProducer m_policyProducer;

        // Derived parameters
        public abstract string ObjectName { get; }

        public abstract DALTALIXFeature Feature { get; }
        public abstract LogCat LCat { get; }
        public abstract LogCat LCat2 { get; }
        public abstract eSensitivity Sensitivity { get; }
        /// <summary>
        /// When this is true, Policy_Apply runs the update on a new DALTALIXThread instead of on the
        /// thread that delivered the event.
        /// </summary>
        public abstract bool ForkThread { get; }
        /// <summary>
        /// Every new pending set receives this value as its PolicyFilter at Policy_Start.
        /// </summary>
        public abstract string[] PolicyTypeFilter { get; }

        /// <summary>
        /// Process the update event, BECAREFUL, MAY BE IN A THREAD
        /// </summary>
        /// <param name="set"></param>
        public abstract void Process110Update(PolicySetMgr set);


        /// <summary>
        /// Update the provider with the Updated policy
        /// </summary>
        protected virtual void ProcessUpdate()
        {
            // An exception from the derived update is logged and swallowed, so the applied
            // callback below still runs and the apply does not stay pending.
            try
            {
                Process110Update(m_curSet);
            }
            catch (Exception ex)
            {
                Service.Log.Write(LogSeverity.Error, this, ex, "Process Policy failed set: ");
            }

            // The callback receives true as its last argument even when Process110Update threw.
            if (m_applyEvent.applied != null)
            {
                m_applyEvent.applied(m_policyProducer, this, m_applyEvent, null, true);
            }

            // A null m_applyEvent means no apply is outstanding.
            m_applyEvent = null;
        }

        /// <summary>
        /// DALTALIXThread calls this method as its thread entry point; the arguments are ignored and it
        /// only runs ProcessUpdate.
        /// </summary>
        private void PolicyThread(ComponentManagerAbstract mgr, object obj, DALTALIXThread daltalixThread)
        {
            ProcessUpdate();
        }

        //
        //	IEventConsumer implementation
        //
        #region IEventConsumer implementation

        /// <summary>
        /// Process events from the agent state machine.
        /// </summary>
        /// <param name="producer"></param>
        /// <param name="eventArg"></param>
        /// <param name="suppression"></param>
        public void HandleEvent(IEventProducer producer, IEvent eventArg, EventSuppression suppression)
        {
            // Any event id not matched by a case below falls through to the exception at the end.
            switch (eventArg.eType)
            {
                case EventID.SettingsChangedEvent:
                    Service.Log.Write(LogSeverity.Info, LogCat.Event, "Provider HandleEvent() - consuming SettingsChangedEvent and going on - {0}/{1}", eventArg.Name, eventArg.eType);
                    return;

                case EventID.ALivenessEvent:
                    // Answers a liveness event by posting a new liveness event, tagged with this
                    // provider's Feature.
                    DALTALIXDataEvent aliveEvent = new DALTALIXDataEvent(EventID.ALivenessEvent, eSensitivity.Low, Feature);
                    Service.Event.PostEvent(this, aliveEvent);
                    return;

                case EventID.Policy_Start:
                    // Each Policy_Start discards any partly built set, so later replies always go
                    // to the newest update.
                    m_nextSet = new PolicySetMgr(ObjectName, Feature, LCat);
                    m_nextSet.PolicyFilter = PolicyTypeFilter;
                    m_nextSet.StartPolicyUpdate(eventArg);
                    return;

                case EventID.Policy_Reply:
                    Service.Assert(m_nextSet != null, this, "{0}: next set is null in ProviderPolicyEvent", ObjectName);
                    // A Policy_Reply event must be a PolicyEvent; any other type throws
                    // InvalidCastException at this cast.
                    PolicyEvent pe = (PolicyEvent)eventArg;
                    if (m_nextSet != null)
                        m_nextSet.UpdatePolicy(pe);
                    return;

                case EventID.Policy_End:
                    Service.Assert(m_nextSet != null, this, "{0}: next set is null in EndPolicyUpdateEvent", ObjectName);

                    if (m_nextSet != null)
                        m_nextSet.EndPolicyUpdate(eventArg);
                    return;

                case EventID.Policy_Apply:
                    if (m_nextSet.Feature == DALTALIXFeature.AppControl)
                    {
                        Service.Log.Write(LogSeverity.Info, this, "ApplyPolicyEvent for Application Control Policy");
                    }
                    if (m_nextSet.Feature == DALTALIXFeature.USB)
                    {
                        Service.Log.Write(LogSeverity.Info, this, "ApplyPolicyEvent for USB");
                    }
                    if (m_nextSet.Feature == DALTALIXFeature.MSEncryption)
                    {
                        Service.Log.Write(LogSeverity.Info, this, "ApplyPolicyEvent for MSEncryption");
                    }

                    // Note if the current policies and next polices are all the same, we don't have to reprocess
                    if ((m_curSet != null) && PolicySetMgr.Same(m_curSet, m_nextSet, PolicyName.SameLocation))
                    {
                        return;
                    }

                    // Set the policy update blocking flag
                    if (eventArg.accept != null)
                        eventArg.accept(producer, this, eventArg);

                    // Let EventPolicyAccepted do the real work
                    m_applyEvent = eventArg;
                    m_policyProducer = producer;

                    if ((m_curSet == null) || (!PolicySetMgr.Same(m_curSet, m_nextSet, PolicyName.SameLocation)))
                    {
                        // This is different change our policy
                        m_curSet = m_nextSet;
                        Service.Log.Write(LogSeverity.Info, this, "Process New policy");

                        // If a worker thread is still running, no second one is started, although
                        // m_curSet and the stored apply event have already been replaced above.
                        if (ForkThread)
                        {
                            if (m_PolicyThread != null && m_PolicyThread.IsAlive)
                            {
                                // Dang, can't do it now!
                                return;
                            }

                            m_PolicyThread = new DALTALIXThread(ObjectName, Service.Component, this, PolicyThread);
                        }
                        else
                        {
                            // On the inline path, the set is processed and applied fires before
                            // HandleEvent returns.
                            ProcessUpdate();
                        }
                    }
                    else
                    {
                        Service.Log.Write(LogSeverity.Info, this, "Policy Set for this component is the same, dropping update.");
                    }

                    return;

            }

            // Only event ids that none of the cases above handle reach this throw.
            throw new EventNotSupportedException(eventArg);
        }

        #endregion

        //
        //	IComponent implementation
        //
        #region IComponent implementation

        /// <summary>
        /// Load the component
        /// </summary>
        /// <param name="group">The parent component group</param>
        /// <returns>True when component is loaded</returns>
        public bool Load(IComponentGroup group)
        {
            componentGroup = group;

            // Registers the provider with the component service, then subscribes to every id in
            // g_AllEvents.
            Service.Component.RegisterProvider(this);

            // Set up all of the event subscriptions we want
            foreach (long id in g_AllEvents)
            {
                Service.Event.Subscribe(id, this);
            }

            State = ComponentState.Loaded;
            return true;
        }

        /// <summary>
        /// Start the component
        /// </summary>
        public void Start(string phase)
        {
            // The state moves to Running only when the parent group is authenticated; otherwise it
            // keeps its previous value, for example Loaded.
            if (componentGroup.IsAuthenticated )
                State = ComponentState.Running;
        }

        /// <summary>
        /// Pause the component
        /// </summary>
        public void Pause()
        {
            State = ComponentState.Paused;
        }

        /// <summary>
        /// Continue the component
        /// </summary>
        public void Continue()
        {
            State = ComponentState.Running;
        }

        /// <summary>
        /// Unload the component
        /// </summary>
        public void Unload()
        {
            // Unsubscribe from all events
            foreach (long id in g_AllEvents)
            {
                // Unload reverses the order of Load: it unsubscribes first and unregisters the
                // provider afterwards.
                Service.Event.Unsubscribe(id, this);
            }

            Service.Component.UnregisterProvider(this);

            State = ComponentState.Unload;
        }

        /// <summary>
        /// Get the component state
        /// </summary>
        public ComponentState State { get; set; }
        #endregion

    }

}
