/*
 * Collects replies to a portal dialog event and sends one dialog response back over the client
 * connection. Init hooks Accept, PostComplete and Applied into the event's callbacks and starts a
 * timer. Accept registers each consumer, Applied removes a consumer after its last reply and
 * counts replies, and PostComplete marks that posting has finished. The timer callback reads this
 * shared state under m_monitor. It sends once no consumer remains after posting, the reply limit
 * is reached, the service stops, or the wait time runs out, and m_bSent stops a second send.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using DALTALIX.Log;
using DALTALIX.Event;

namespace DALTALIX
{
/// <summary>
/// This class is used to wait on a PortalDialogRequest and
/// return a confirmed user response back to the sender.
/// </summary>
public class WaitForResponse : IEventProducer, IComponentBase, ILogSource
{
    internal string m_debugMsg;
    internal IEvent m_event;
    internal PortalTransportMsg m_ptm;  // Message sent by our client
    internal Connection m_connection;
    /// <summary>
    /// Reply limit, where 0 means no limit, both when Applied counts replies and when the timer
    /// checks for completion.
    /// </summary>
    protected int m_maxResponses;
    protected int m_totalResp;

    protected DateTime m_startTime;
    protected System.Threading.Timer m_timer;
    /// <summary>
    /// Wait limit in seconds, compared against the time since m_startTime; the constructor without
    /// a limit passes int.MaxValue.
    /// </summary>
    protected int m_maxWaitTime;
    protected bool m_bPostComplete;
    /// <summary>
    /// Set under the lock just before sending, so a timer tick already queued or running when the
    /// timer is disposed does not send a second response.
    /// </summary>
    protected bool m_bSent;
    protected int m_maxClientCount; // Number of clients that accepted.

    #region Initializers

    /// <summary>
    /// This method has all the common initialization code for this object.
    /// </summary>
    /// <param name="request"></param>
    /// <param name="conn"></param>
    /// <param name="ptm"></param>
    /// <param name="debugMsg"></param>
    /// <param name="maxWaitTime"></param>
    /// <param name="checkTime"></param>
    /// <param name="maxResponses"></param>
    private void Init(IEvent request,
        Connection conn,
        PortalTransportMsg ptm,
        string debugMsg,
        int maxWaitTime,
        int checkTime,
        int maxResponses)
    {
        m_event = request;
        m_ptm = ptm;
        m_startTime = DateTime.Now;
        // The first tick comes after checkTime milliseconds and then every checkTime milliseconds;
        // each tick runs ResponseTimer on a thread-pool thread, so ticks can overlap, and all
        // shared state goes through m_monitor.
        m_timer = new System.Threading.Timer(ResponseTimer, null, Timeout.Infinite, Timeout.Infinite);
        m_debugMsg = debugMsg;
        m_maxWaitTime = maxWaitTime;
        m_connection = conn;
        m_maxResponses = maxResponses;
        m_totalResp = 0;
        m_timer.Change(checkTime, checkTime);

        // Hooking the event's callbacks routes consumer acceptance, the end of posting and each
        // reply into this object; the virtual methods below can be overridden to change how they
        // are handled.
        request.accept = this.Accept;
        request.postComplete = this.PostComplete;
        request.applied = this.Applied;
    }

    /// <summary>
    /// This constructor is used to wait for a response but not signal
    /// the client unless they don't respond in time.
    /// </summary>
    /// <param name="request"></param>
    /// <param name="conn"></param>
    /// <param name="ptm"></param>
    public WaitForResponse(IEvent request,
        Connection conn,        // Client
        PortalTransportMsg ptm,
        string debugMsg,
        int maxWaitTime,
        int checkTime)
    {
        // Passing 0 as maxResponses counts replies without a limit, so only all consumers
        // finishing after posting, a service stop or the timeout ends the wait.
        Init(request, conn, ptm, debugMsg, maxWaitTime, checkTime, 0);
    }

    /// <summary>
    /// This constructor is used to wait for a response but not signal
    /// the client unless they don't respond in time.
    /// </summary>
    /// <param name="request"></param>
    /// <param name="conn"></param>
    /// <param name="ptm"></param>
    public WaitForResponse(IEvent request,
        Connection conn,        // Client
        PortalTransportMsg ptm,
        string debugMsg,
        int maxWaitTime,
        int checkTime,
        int maxResponses)
    {
        Init(request, conn, ptm, debugMsg, maxWaitTime, checkTime, maxResponses);
    }

    /// <summary>
    /// This constructor is used to wait for a response without a
    /// time limit; the timer checks every 500 ms.
    /// </summary>
    /// <param name="request"></param>
    /// <param name="conn"></param>
    /// <param name="ptm"></param>
    public WaitForResponse(IEvent request,
        Connection conn,     // client
        PortalTransportMsg ptm,
        string debugMsg)
    {
        Init(request, conn, ptm, debugMsg, int.MaxValue, 500, 0);
    }
    #endregion

    #region Allow overide
    // Override to process each reply; return true to count it as a response.
    public virtual bool AppliedMessage(IComponentBase consumer,
        string replyMessage,
        bool lastApply)
    {
        return true;
    }

    public virtual void SendResponse(Connection conn)
    {
        // Builds the response from the function and response id of the client's original message
        // and sends it to the given connection at high sensitivity.
        string xml = PortalResponse.PortalDialogResponse(this.Function, this.ResponseId);
        Service.PortalSend(conn, eSensitivity.High, xml, false);
    }

	#endregion

    #region IComponentBase

    /// <summary>
    /// Consumers that accepted and have not yet sent their last reply; the timer treats an empty
    /// list after PostComplete as all listeners being done.
    /// </summary>
    protected List<IComponentBase> m_clients = new List<IComponentBase>();
    internal object m_monitor = new object();

    public string ObjectName { get { return "Portal: " + m_debugMsg; } }
    public DALTALIXFeature Feature { get { return DALTALIXFeature.Portal; } }
    public LogCat LCat { get { return LogCat.PORT; } }
    public LogCat LCat2 { get { return LogCat.NONE; } }
    public eSensitivity Sensitivity { get { return eSensitivity.High; } }

    public virtual void Accept(IEventProducer producer,
        IComponentBase consumer,
        IEvent eventArg)
    {
        lock (m_monitor)
        {
            // A List allows the same consumer twice, and Applied removes one entry per last reply,
            // so such a consumer needs two last replies to leave the list.
            m_clients.Add(consumer);
            m_maxClientCount++;
        }

        Service.Log.Write(
            LogSeverity.Comment,
            this,
            "{0} - accpet: {1}",
            m_debugMsg,
            consumer.ObjectName);
    }

    public virtual void PostComplete(IEventProducer producer, IEvent eventArg, bool bRemoveDuplicate)
    {
        lock (m_monitor)
        {
            m_bPostComplete = true;
        }

        Service.Log.Write(
            LogSeverity.Comment,
            this,
            "{0} - post complete",
            m_debugMsg);
    }

    public virtual void Applied(
        IEventProducer producer,
        IComponentBase consumer,
        IEvent eventArg,
        string replyMessage)
    {
        // Without a lastApply flag, every reply is treated as the consumer's final one, so the
        // consumer leaves m_clients.
        Applied(producer, consumer, eventArg, replyMessage, true);
    }

    public virtual void Applied(
        IEventProducer producer,
        IComponentBase consumer,
        IEvent eventArg,
        string replyMessage,
        bool lastApply)
    {
        lock (m_monitor)
        {
            if (lastApply)
            {
                m_clients.Remove(consumer);
            }
        
            // Example: with m_maxResponses 2, the first two replies that AppliedMessage accepts
            // raise m_totalResp to 2. Later replies are never passed to AppliedMessage, and the
            // next tick sees the limit reached and sends.
            if ((m_maxResponses == 0) || (m_totalResp < m_maxResponses))
            {
                if (AppliedMessage(consumer, replyMessage, lastApply))
                {
                    m_totalResp += 1;
                }
            }
        }

        Service.Log.Write(
            LogSeverity.Comment,
            this,
            "{0} - applied: {1}",
            m_debugMsg,
            consumer.ObjectName);
    }

    #endregion

    #region Timing function

    /// <summary>
    /// Timer callback that sends the response once no client is left after
    /// post complete, enough responses arrived, the service stops or the
    /// wait time has elapsed.
    /// </summary>
    /// <param name="state"></param>
    private void ResponseTimer(object state)
    {
        System.Threading.Thread.CurrentThread.FixCultureDatePatternForLogging();
        System.Threading.Thread.CurrentThread.SetName("Portal.WaitForResponse.ResponseTimer: " + m_debugMsg);
        try
        {
            bool bTimeout = false;
            // A stopping service counts as a timeout, so the next tick sends the response instead
            // of waiting out the timer.
            if (Service.Stop)
                bTimeout = true;

            lock (m_monitor)
            {
                // If the message was not handled by anyone because it's
                // disabled and we're postComplete then bail.
                if ((m_clients.Count == 0) && m_bPostComplete)
                {
                    bTimeout = true;
                }

                if ((m_maxResponses != 0) &&
                    (m_totalResp >= m_maxResponses))
                {
                    bTimeout = true;
                }

                // The flag is checked and set in the same lock as the send, so a tick that arrives
                // after the send does nothing.
                if (m_bSent == false)
                {
                    if (bTimeout ||
                        Helper.TimeDiff(DateTime.Now, m_startTime) >
                        TimeSpan.FromSeconds(m_maxWaitTime))
                    {
                        Service.Log.Write(LogSeverity.Comment, this, "response");

                        // Disposing stops further ticks; the m_bSent check above still covers a
                        // tick already in flight.
                        m_timer.Dispose();
                        m_bSent = true;

                        // SendResponse runs while m_monitor is held, so Accept, Applied and
                        // PostComplete calls from other threads wait until it returns.
                        SendResponse(m_connection);
                    }
                }
            }
        }
        catch (Exception e)
        {
            // Exceptions are logged and not rethrown, so they stay on the timer thread. If the
            // send itself threw, m_bSent is already true and the send is not tried again.
            Service.Log.Write(LogSeverity.Error, this, e, "Exception occurred");
        }
    }
    #endregion

    #region Accessors

    public string Function
    {
        get
        {
            // Read from the client's message, so m_ptm must be non-null by the time SendResponse
            // runs.
            return m_ptm.function;
        }
    }

    public string ResponseId
    {
        get
        {
            return m_ptm.responseId;
        }
    }

    #endregion
}

}
