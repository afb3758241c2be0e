using System;
using System.Collections.Generic;
using System.IO;
using DALTALIX;
using DALTALIX.Event;
using DALTALIX.Log;

namespace Security.Tests.Network
{
    /// <summary>
    /// What the library needs around it under the test runner: the library start of the command
    /// line (registry, folders, log, handshake), which the drivers check before any request.
    /// </summary>
    internal static class NetworkTestEnv
    {
        public static void Init()
        {
            Management.ManagementEnv.StartLibrary();
        }
    }

    /// <summary>
    /// The component the code under test logs and posts events as.
    /// </summary>
    internal sealed class TestProducer : IEventProducer
    {
        public string ObjectName { get { return "NetworkTests"; } }
        public LogCat LCat { get { return LogCat.Network; } }
        public LogCat LCat2 { get { return LogCat.Network; } }
        public eSensitivity Sensitivity { get { return eSensitivity.Low; } }
        public DALTALIXFeature Feature { get { return default(DALTALIXFeature); } }
    }

    /// <summary>
    /// Stands in for the agent's event bus and keeps what is posted to it.
    /// </summary>
    internal sealed class RecordingEventMgr : IEventMgr
    {
        public readonly List<IEvent> Posted = new List<IEvent>();

        public void PostEvent(IEventProducer producer, IEvent eventArg, int delaySec = 0, EventSuppression suppression = EventSuppression.none)
        {
            lock (Posted)
            {
                Posted.Add(eventArg);
            }
        }

        public void Subscribe(long eType, IEventConsumer consumer)
        {
        }

        public void Subscribe(long eType, DALTALIXFeature feature, IEventConsumer consumer)
        {
        }

        public void Unsubscribe(long eType, IEventConsumer consumer)
        {
        }
    }
}
