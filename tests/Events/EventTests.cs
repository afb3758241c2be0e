using System;
using System.Collections.Generic;
using System.Threading;
using DALTALIX;
using DALTALIX.Event;
using DALTALIX.Log;
using DALTALIX.Reporting;
using Xunit;

namespace Security.Tests.Events
{
    /// <summary>
    /// A component of the test: it posts events and owns the queue threads.
    /// </summary>
    internal class TestComponent : IEventProducer, IComponent
    {
        public TestComponent(string name) { ObjectName = name; }
        public string ObjectName { get; private set; }
        public LogCat LCat { get { return LogCat.Event; } }
        public LogCat LCat2 { get { return LogCat.EventProcessor; } }
        public eSensitivity Sensitivity { get { return eSensitivity.Low; } }
        public DALTALIXFeature Feature { get { return DALTALIXFeature.All; } }
        public bool Load(IComponentGroup group) { return true; }
    }

    /// <summary>
    /// The jobs of the event system, wired as the service joins them: Service.Event and
    /// Service.Report are event managers, Service.Component the component manager. Tests that set
    /// these slots share the "Service" collection, so they do not run at the same time.
    /// </summary>
    [Collection("Service")]
    public class EventTests : IDisposable
    {
        private EventMgr m_event = new EventMgr("Event");
        private EventMgr m_report = new EventMgr("Report");
        private TestComponent m_comp = new TestComponent("Test Component");

        public EventTests()
        {
            Service.Event = m_event;
            Service.Report = m_report;
            Service.Component = new ComponentManager("Components", LogCat.Event);
        }

        public void Dispose()
        {
            m_event.Dispose();
            m_report.Dispose();
        }

        private EventQThread NewQueue(long eType, List<IEvent> received, bool accept)
        {
            EventQThread q = new EventQThread(Service.Component, "Test Queue", m_comp, (t, p, e) =>
            {
                lock (received)
                {
                    received.Add(e);
                    Monitor.PulseAll(received);
                }
                if (e.applied != null)
                    e.applied(p, t, e, "<Reply Thread=\"" + Thread.CurrentThread.ManagedThreadId + "\"/>", true);
            });
            q.CheckAcceptance = (t, p, e) =>
            {
                if (accept)
                    e.accept(p, t, e);
                return accept;
            };
            q.Register(eType);
            return q;
        }

        private static bool WaitFor(List<IEvent> received, int count, int ms)
        {
            lock (received)
            {
                DateTime end = DateTime.Now.AddMilliseconds(ms);
                while (received.Count < count)
                {
                    int left = (int)(end - DateTime.Now).TotalMilliseconds;
                    if (left <= 0)
                        return false;
                    Monitor.Wait(received, left);
                }
                return true;
            }
        }

        [Fact]
        public void RequestReachesQueueThreadAndReplyReachesWaiter()
        {
            List<IEvent> received = new List<IEvent>();
            EventQThread q = NewQueue(DataEvents.ClientRequestEvent, received, true);

            WaitForResponseEvent wait = new WaitForResponseEvent(LogCat.Event, "test request", 10);
            bool processed = wait.PostEvent(m_comp, new XmlEvent(DataEvents.ClientRequestEvent, eSensitivity.Low, "<Request/>"));
            q.Stop = true;

            Assert.True(processed);
            Assert.Single(received);
            string replyThread = wait.ResponseMessage.Split('"')[1];
            Assert.NotEqual(Thread.CurrentThread.ManagedThreadId.ToString(), replyThread);
            Assert.Equal(q.Thread.ThreadId.ToString(), replyThread);
        }

        [Fact]
        public void LaterDelayedDuplicateWinsAndEarlierIsReportedRemoved()
        {
            List<IEvent> received = new List<IEvent>();
            EventQThread q = NewQueue(DataEvents.RefreshEvent, received, false);
            List<bool> removed = new List<bool>();
            DALTALIXDataEvent first = new DALTALIXDataEvent(DataEvents.RefreshEvent, eSensitivity.Low, DALTALIXFeature.All);
            first.postComplete = (p, e, dup) => { lock (removed) removed.Add(dup); };
            DALTALIXDataEvent second = new DALTALIXDataEvent(DataEvents.RefreshEvent, eSensitivity.Low, DALTALIXFeature.All);

            Service.Event.PostEvent(m_comp, first, 1, EventSuppression.loseToLaterEvent);
            Service.Event.PostEvent(m_comp, second, 1, EventSuppression.loseToLaterEvent);

            Assert.True(WaitFor(received, 1, 5000));
            Thread.Sleep(300);
            q.Stop = true;
            Assert.Same(second, received[0]);
            Assert.Single(received);
            Assert.Equal(new List<bool> { true }, removed);
        }

        [Fact]
        public void DelayedPostArrivesAfterItsDelay()
        {
            List<IEvent> received = new List<IEvent>();
            EventQThread q = NewQueue(DataEvents.InternalTimerEvent, received, false);
            DateTime posted = DateTime.Now;

            Service.Event.PostEvent(m_comp, new DALTALIXDataEvent(DataEvents.InternalTimerEvent, eSensitivity.Low), 1);

            Assert.False(WaitFor(received, 1, 500));
            Assert.True(WaitFor(received, 1, 5000));
            TimeSpan took = DateTime.Now - posted;
            q.Stop = true;
            Assert.True(took >= TimeSpan.FromSeconds(1), took.ToString());
        }

        [Fact]
        public void SecurityEventIsRecordedOnlyWhenItsCategoryIsOn()
        {
            ReportSettings settings = new ReportSettings();
            settings.Reports = ReportPolicy.NewList();
            ReportPolicy.Find(settings.Reports, ReportCat.SecurityEventsPassword).Policy = true;
            Service.RptSetting = settings;
            List<IEvent> recorded = new List<IEvent>();
            ReportQThread rq = new ReportQThread(Service.Component, "Report Queue", m_comp, (t, p, e) =>
            {
                lock (recorded)
                {
                    recorded.Add(e);
                    Monitor.PulseAll(recorded);
                }
            });
            rq.Register(new long[] { ReportEvents.MultiValuedReportEvent });

            Audit.RecordSecurityEvent(m_comp, ReportCat.SecurityEventsOverride, "Override", "Override", "Request", "Denied");
            Audit.RecordSecurityEvent(m_comp, ReportCat.SecurityEventsPassword, "Password", "Password", "Override", "Failed");

            Assert.True(WaitFor(recorded, 1, 5000));
            Thread.Sleep(300);
            rq.Stop = true;
            ReportXmlEvent report = Assert.IsType<ReportXmlEvent>(Assert.Single(recorded));
            Assert.Equal(ReportCat.SecurityEventsPassword, report.RCat);
            Assert.Contains("Result=\"Failed\"", report.xml);
        }

        [Fact]
        public void RequestNobodyAcceptsEndsNotProcessed()
        {
            List<IEvent> received = new List<IEvent>();
            EventQThread q = NewQueue(DataEvents.ClientRequestEvent, received, false);

            WaitForResponseEvent wait = new WaitForResponseEvent(LogCat.Event, "test request", 10);
            bool processed = wait.PostEvent(m_comp, new XmlEvent(DataEvents.ClientRequestEvent, eSensitivity.Low, "<Request/>"));
            q.Stop = true;

            Assert.False(processed);
            Assert.Equal(1062, ResponseXML.ResponseErrorCode(wait.ResponseMessage));
        }

        [Fact]
        public void ReportKeysCarryTheBootAndLoadIds()
        {
            Service.Settings.BootId = "Boot-FK";
            Service.Settings.LoadId = "Load-FK";
            string refId;
            System.Collections.ObjectModel.ReadOnlyCollection<TaggedString> keys;
            ForeignKeys.AddCommonKeysToList("test", out refId, out keys, false);

            Assert.Equal("Boot-FK", TaggedString.FindByTag(keys, ForeignKeys.FK_BOOT_ID)[0].Value);
            Assert.Equal("Load-FK", TaggedString.FindByTag(keys, ForeignKeys.FK_LOAD_ID)[0].Value);
        }
    }
}
