using System;
using System.Collections.Generic;
using System.IO;
using DALTALIX;
using DALTALIX.Event;
using DALTALIX.Log;

namespace Security.Tests.Network
{
    /// <summary>
    /// What the library needs around it under the test runner: the runner loads DALTALIX.dll from
    /// a shadow copy, where Mono looks for the native stand-in (libwin32stub.so) that
    /// DALTALIX.dll.config maps the Windows DLLs to, so it is put there; and a registry of its own.
    /// </summary>
    internal static class NetworkTestEnv
    {
        public static void Init()
        {
            string output = Path.GetDirectoryName(new Uri(typeof(NetworkTestEnv).Assembly.CodeBase).LocalPath);
            string library = Path.GetDirectoryName(typeof(Service).Assembly.Location);
            string target = Path.Combine(library, "libwin32stub.so");
            if (!File.Exists(target))
            {
                // Copied under a name of its own and renamed, since other test classes may put it
                // there at the same time.
                string copy = target + "." + Guid.NewGuid().ToString("N");
                File.Copy(Path.Combine(output, "libwin32stub.so"), copy);
                try
                {
                    File.Move(copy, target);
                }
                catch (IOException)
                {
                    File.Delete(copy);
                }
            }
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH")))
            {
                string registry = Path.Combine(Path.GetTempPath(), "networktests-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(registry);
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
            }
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
