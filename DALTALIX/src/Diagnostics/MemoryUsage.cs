/*
 * Samples the handle count, working set, peak working set and thread count of any process id it is
 * given, plus the managed heap size for the host process. It keeps rolling histories per pid at
 * ten-minute, hourly and daily spacing. RecordMemoryUsage is the writer: under one static lock it
 * takes a new sample once ten minutes have passed for that pid. It then pushes the same sample
 * into the hourly and daily histories when their spacing has also passed. The first sample for a
 * pid also goes into a per-group queue that limits how many pids each group tracks; pushing out
 * the oldest pid wipes all of its history. AddMemoryUsage reads the same state under the same lock
 * and writes it out as a MemoryProfile XML tree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;
using DALTALIX.Collections.Generic;
using DALTALIX.Interfaces;
using DALTALIX.Primitives;

namespace DALTALIX.Diagnostics
{
    /// <summary>
    /// Records memory usage over time. A singleton service object that can be accessed
    /// from anywhere in the application. The usage is recorded per process.
    /// </summary>
    public sealed class MemoryUsage
    {
        #region Types and Data
        /// <summary>
        /// One sample. Group, pid and date are fixed when the record is created, the totals are
        /// filled in by CalculateUsage, and the deltas are filled in by AddToMUList.
        /// </summary>
        internal class MemoryRecord : System.ICloneable
        {
            public MemoryRecord(string group, int pid, DateTime date)
            {
                Group = group;
                ReportDate = date;
                PID = pid;
                HandleCount = 0;
                WorkingSet = 0;
                PeakWorkingSet = 0; 
                GCMemory = 0;
                HandleCountDelta = 0; 
                WorkingSetDelta = 0;
                PeakWorkingSetDelta = 0;
                GCMemoryDelta = 0;
            }

            public MemoryRecord(MemoryRecord source)
            {
                Group = source.Group;
                ReportDate = source.ReportDate;
                PID = source.PID;
                HandleCount = source.HandleCount;
                WorkingSet = source.WorkingSet;
                PeakWorkingSet = source.PeakWorkingSet;
                GCMemory = source.GCMemory;
                HandleCountDelta = source.HandleCountDelta;
                WorkingSetDelta = source.WorkingSetDelta;
                PeakWorkingSetDelta = source.PeakWorkingSetDelta;
                GCMemoryDelta = source.GCMemoryDelta;
                ThreadCount = source.ThreadCount;
                ThreadCountDelta = source.ThreadCountDelta;
            }

            public object Clone()
            {
                return new MemoryRecord(this);
            }

            public DateTime ReportDate { get; private set; }
            public int PID { get; private set; }
            public string Group { get; private set; }

            public int HandleCount { get; set; }
            public long WorkingSet { get; set; }
            public long PeakWorkingSet { get; set; }
            public long GCMemory { get; set; }
            public int ThreadCount { get; set; }
            
            public int HandleCountDelta { get; set; }
            public long WorkingSetDelta { get; set; }
            public long PeakWorkingSetDelta { get; set; }
            public long GCMemoryDelta { get; set; }
            public int ThreadCountDelta { get; set; }

            public void CalculateUsage()
            {
                try
                {
                    // GetProcessById throws when no process has this id, for example after the
                    // process has exited. The outer catch logs that as a warning, and the record
                    // keeps zero totals.
                    using (Process p = Process.GetProcessById(PID))
                    {
                        // If reading a property fails part-way, the values already read are kept,
                        // and the GC figure below is still taken for the host process.
                        try
                        {
                            if (p != null)
                            {
                                HandleCount = p.HandleCount;
                                WorkingSet = p.WorkingSet64;
                                PeakWorkingSet = p.PeakWorkingSet64;
                                ThreadCount = p.Threads.Count;
                            }
                        }
                        catch (Exception procEx)
                        {
                           procEx.ToString();
                        }

                        // The GC memory is only collectable for our pid.
                        if (PID == LocalPID)
                        {
                            // GC.GetTotalMemory reports only the managed heap of the calling
                            // process, which is why the pid check is needed. Passing false forces
                            // no collection, so the figure can include garbage that has not yet
                            // been collected.
                            GCMemory = GC.GetTotalMemory(false);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Service.Log.Write(Log.LogSeverity.Warn, Log.LogCat.System, ex, "MemUsage: Calculate Usage: {0}", PID); 
                }
            }

            /// <summary>
            /// Writes one Usage element. Byte amounts are shown in KB using integer division; for
            /// example, a working set of 5,243,000 bytes becomes 5120. Totals of zero are left out,
            /// but the deltas are always written, so a record whose sampling failed shows only its
            /// dates and deltas.
            /// </summary>
            public XmlNode AddXml(XmlNode parent)
            {
                XmlNode usage = XmlHelper.AddElement("Usage", string.Empty, parent);

                XmlHelper.AddAttributeAsDate("Date", ReportDate, usage, false);
                // The stored date is written by AddAttributeAsDate. The local-time string is added
                // alongside it for readers who want local time.
                XmlHelper.AddAttribute<string>("Date_Local", ReportDate.ToLocalTime().ToString(), usage);
                if (HandleCount != 0)
                {
                   XmlHelper.AddAttributeAsInt("HandleCount", HandleCount, usage);
                }
                if (WorkingSet != 0)
                {
                    XmlHelper.AddAttributeAsInt64("WorkingSet", (WorkingSet / 1024), usage);
                }
                if (PeakWorkingSet != 0)
                {
                    XmlHelper.AddAttributeAsInt64("PeakWorkingSet", (PeakWorkingSet / 1024), usage);
                }
                if (ThreadCount != 0)
                {
                    XmlHelper.AddAttributeAsInt("ThreadCount", ThreadCount, usage);
                }
                if (GCMemory != 0)
                {
                    XmlHelper.AddAttributeAsInt64("GCMemory", (GCMemory / 1024), usage);
                }

                XmlHelper.AddAttributeAsInt("HandleCountDelta", HandleCountDelta, usage);
                XmlHelper.AddAttributeAsInt64("WorkingSetDelta", (WorkingSetDelta / 1024), usage);
                XmlHelper.AddAttributeAsInt64("PeakWorkingSetDelta", (PeakWorkingSetDelta / 1024), usage);
                XmlHelper.AddAttributeAsInt("ThreadCountDelta", ThreadCountDelta, usage);
                XmlHelper.AddAttributeAsInt64("GCMemoryDelta", (GCMemoryDelta / 1024), usage);

                return usage;
            }

        } // end of MemoryRecord

        /// <summary>
        /// Set once by the static constructor. It decides which samples get a GC figure and which
        /// pid gets a LoadTime in the profile.
        /// </summary>
        private static readonly int LocalPID; // PID for containing process (i.e. Server Instance)

        /// <summary>
        /// Guards every static collection and the three last-record fields. Both public methods
        /// hold it for their whole body, and the private helpers rely on the caller already holding
        /// it.
        /// </summary>
        private static object g_monitor = new object(); // generic synchronization object

        // Allow an entry to be made every 10 minutes
        private static NoThrowDictionary<int, DateTime> g_lastRecordTime = new NoThrowDictionary<int, DateTime>();
        /// <summary>
        /// Per-pid time of the last hourly and daily samples, which gate the hourly and daily
        /// histories in the same way as the ten-minute map above.
        /// </summary>
        private static NoThrowDictionary<int, DateTime> g_lastRecordHourTime = new NoThrowDictionary<int, DateTime>();
        private static NoThrowDictionary<int, DateTime> g_lastRecordDayTime = new NoThrowDictionary<int, DateTime>();

        // Collection of MemoryUsage objects.
        private static NoThrowDictionary<int, Queue<MemoryRecord>> g_memCollection = new NoThrowDictionary<int, Queue<MemoryRecord>>();
        /// <summary>
        /// The most recent ten-minute sample of any pid, replaced after each add. g_hourLast and
        /// g_dailyLast play the same role for their histories.
        /// </summary>
        private static MemoryRecord g_memLast = null;

        // Collection of MemoryUsage objects (hourly).
        private static NoThrowDictionary<int, Queue<MemoryRecord>> g_hourCollection = new NoThrowDictionary<int, Queue<MemoryRecord>>();
        private static MemoryRecord g_hourLast = null;

        // Collection of MemoryUsage objects (daily).
        private static NoThrowDictionary<int, Queue<MemoryRecord>> g_dayCollection = new NoThrowDictionary<int, Queue<MemoryRecord>>();
        private static MemoryRecord g_dailyLast = null;

        // Keep track of the various process by name.
        private static NoThrowDictionary<string, Queue<MemoryRecord>> groupToPIDCollection = new NoThrowDictionary<string, Queue<MemoryRecord>>();

        // Allow one record per 10 minutes and keep twelve hours worth.
        static int maxMinuteNodes = 72;
        // Keep a week of hourly logs.
        static int maxHourNodes = 168;
        // Keep a month (31) of daily logs.
        static int maxDayNodes = 31;

        /// <summary>
        /// At most 5 pids are tracked per group name. The sixth new pid in a group evicts the
        /// oldest one and its history.
        /// </summary>
        static int maxGroupNodes = 5;

        #endregion

        #region Singleton

        private static MemoryUsage Instance
        {
            get { return Singleton<MemoryUsage>.Instance; }
        }

        static MemoryUsage()
        {
            // The host pid is captured once here, before any sampling can run.
            using (Process p = Process.GetCurrentProcess())
            {
                LocalPID = p.Id;
            }
        }

        private MemoryUsage()
        { }

        #endregion

        #region Public Operations

        /// <summary>
        /// Usage of the AddMemUsage is a postamble method to the generation of a diagnostic file.
        /// </summary>
        /// <param name="parent">Root node to be used. Parent of the added node.</param>
        public static XmlNode AddMemoryUsage(XmlNode parent)
        {
            // The lock is held while the XML is built, so RecordMemoryUsage cannot change a queue
            // during enumeration; a Queue modified while being enumerated throws
            // InvalidOperationException.
            lock (g_monitor)
            {
                // Record memory usage for each process.
                XmlNode memprofile = XmlHelper.AddElement("MemoryProfile", string.Empty, parent);
                XmlHelper.AddAttributeAsDate("BootTime", OS.BootTime, memprofile, false);
                XmlHelper.AddAttribute<string>("BootTime_Local", OS.BootTime.ToLocalTime().ToString(), memprofile);
                foreach (System.Collections.Generic.KeyValuePair<string, Queue<MemoryRecord>> basepair in groupToPIDCollection)
                {
                    XmlNode baseGroupNode = XmlHelper.AddElement("Group", string.Empty, memprofile);
                    XmlHelper.AddAttribute<string>("Name", basepair.Key, baseGroupNode);
                    foreach (MemoryRecord oneQueueItem in basepair.Value)
                    {
                        XmlNode pidNode = XmlHelper.AddElement("Process", string.Empty, baseGroupNode);
                        XmlHelper.AddAttributeAsInt("ID", oneQueueItem.PID, pidNode);
                        // LoadTime is added only for the host process, and only when service
                        // settings exist.
                        if (oneQueueItem.PID == LocalPID && Service.Settings != null)
                        {
                            XmlHelper.AddAttributeAsDate("LoadTime", Service.Settings.LoadTime, pidNode, false);
                            XmlHelper.AddAttribute<string>("LoadTime_Local", Service.Settings.LoadTime.ToLocalTime().ToString(), pidNode);
                        }
                        // Add the initial value.
                        XmlNode initialUsage = XmlHelper.AddElement("Initial", string.Empty, pidNode);
                        // The group queue holds the first sample taken for each pid, so it is
                        // written out as the Initial element.
                        oneQueueItem.AddXml(initialUsage);

                        // A pid without a queue in one of the collections gets no element at all,
                        // rather than an empty one.
                        Queue<MemoryRecord> q = g_memCollection[oneQueueItem.PID];
                        if (q != null)
                        {
                            // Report 10-minute interval usage.
                            XmlNode queueUsage = XmlHelper.AddElement("Interval10", string.Empty, pidNode);
                            foreach (MemoryRecord oneMemoryItem in q)
                            {
                                oneMemoryItem.AddXml(queueUsage);
                            }
                        }
                        q = g_hourCollection[oneQueueItem.PID];
                        if (q != null)
                        {
                            // Report 1-hour interval usage.
                            XmlNode hourUsage = XmlHelper.AddElement("Hourly", string.Empty, pidNode);
                            foreach (MemoryRecord oneMemoryItem in q)
                            {
                                oneMemoryItem.AddXml(hourUsage);
                            }
                        }
                        q = g_dayCollection[oneQueueItem.PID];
                        if (q != null)
                        {
                            // Report 1-day interval usage.
                            XmlNode dayUsage = XmlHelper.AddElement("Daily", string.Empty, pidNode);
                            foreach (MemoryRecord oneMemoryItem in q)
                            {
                                oneMemoryItem.AddXml(dayUsage);
                            }
                        }
                    }
                }
                
                return memprofile;
            } // lock
        }

        /// <summary>
        /// Tracing one pid: the first call records into the group and into all three histories,
        /// because every last-record time is DateTime.MinValue. A call 5 minutes later records
        /// nothing. A call at 10 minutes adds only a ten-minute sample. An hourly sample is added
        /// whenever a ten-minute sample fires at least an hour after the previous hourly one. The
        /// daily test runs only when the hourly one fires.
        /// </summary>
        public static void RecordMemoryUsage(string group, int pid)
        {
            lock (g_monitor)
            {
                // DateTime.Now is local time. If the clock moves backwards, the negative duration
                // also triggers a sample, which restarts the interval from the new time.
                DateTime now = DateTime.Now;
                DateTime p10 = g_lastRecordTime[pid];
                bool addGroup = false;
                // DateTime.MinValue means no earlier sample exists for this pid. That happens on
                // the first call, or after eviction removed its history, in which case the pid is
                // added to its group again.
                if (p10 == DateTime.MinValue)
                {
                    p10 = DateTime.MinValue;
                    addGroup = true;
                }
                TimeSpan duration = now - p10;

                if (duration.TotalMinutes < 0 || duration.TotalMinutes >= 10)
                {
                    MemoryRecord mu = new MemoryRecord(group, pid, now);
                    mu.CalculateUsage();
                    if (addGroup)
                    {
                        AddToGroup(group, mu);
                    }
                    g_lastRecordTime[pid] = now;
                    // The pid's previous sample in each history is passed in as the baseline, so
                    // the deltas are measured against the earlier sample of the same pid.
                    AddToMUList(mu, g_memCollection, LastRecord(g_memCollection, pid), maxMinuteNodes);
                    g_memLast = mu;
                    p10 = g_lastRecordHourTime[pid];
                    duration = now - p10;
                    if (duration.TotalHours < 0 || duration.TotalHours >= 1)
                    {
                        g_lastRecordHourTime[pid] = now;
                        AddToMUList(mu, g_hourCollection, LastRecord(g_hourCollection, pid), maxHourNodes);
                        g_hourLast = mu;
                        p10 = g_lastRecordDayTime[pid];
                        duration = now - p10;
                        if (duration.TotalDays < 0 || duration.TotalDays >= 1)
                        {
                            g_lastRecordDayTime[pid] = now;
                            p10 = g_lastRecordDayTime[pid];
                            AddToMUList(mu, g_dayCollection, LastRecord(g_dayCollection, pid), maxDayNodes);
                            g_dailyLast = mu;
                        }
                    }
                }
            } // lock
        }


        #endregion

        #region Private Operations

        /// <summary>
        /// Returns the newest record held for the pid in the collection, or null if there is none.
        /// </summary>
        private static MemoryRecord LastRecord(NoThrowDictionary<int, Queue<MemoryRecord>> collection, int pid)
        {
            MemoryRecord last = null;
            Queue<MemoryRecord> q = collection[pid];
            if (q != null)
            {
                foreach (MemoryRecord r in q)
                {
                    last = r;
                }
            }
            return last;
        }

        /// <summary>
        /// Computes the deltas against lastMu; with no baseline, each delta equals its total. For
        /// example, 420 handles now after 400 before gives a HandleCountDelta of 20. The queue is
        /// then trimmed to maxItems: when the 73rd ten-minute sample is enqueued, the oldest one is
        /// dropped and 72 remain.
        /// </summary>
        private static void AddToMUList(MemoryRecord mu, NoThrowDictionary<int, Queue<MemoryRecord>> collection, MemoryRecord lastMu, int maxItems)
        {
            if (lastMu == null)
            {
              mu.HandleCountDelta = mu.HandleCount;
              mu.GCMemoryDelta = mu.GCMemory;
              mu.WorkingSetDelta = mu.WorkingSet;
              mu.PeakWorkingSetDelta = mu.PeakWorkingSet;
              mu.ThreadCountDelta = mu.ThreadCount;
            } else {
                mu.HandleCountDelta = mu.HandleCount - lastMu.HandleCount;
                mu.GCMemoryDelta = mu.GCMemory - lastMu.GCMemory;
                mu.WorkingSetDelta = mu.WorkingSet - lastMu.WorkingSet;
                mu.PeakWorkingSetDelta = mu.PeakWorkingSet - lastMu.PeakWorkingSet;
                mu.ThreadCountDelta = mu.ThreadCount - lastMu.ThreadCount;
            }

            // The queue for a pid is created on its first sample in this collection.
            Queue<MemoryRecord> q = collection[mu.PID];
            if (q == null)
            {
                q = new Queue<MemoryRecord>();
                collection.Add(mu.PID, q);
            }
            q.Enqueue(mu);
            if (q.Count > maxItems)
            {
                q.Dequeue();
            }

        }

        /// <summary>
        /// Keeps the first sample of each pid in a queue per group name. Overflowing that queue
        /// dequeues the oldest pid's record and clears its history, so that pid starts over if it
        /// is sampled again.
        /// </summary>
        private static void AddToGroup(string group, MemoryRecord mu)
        {
            Queue<MemoryRecord> q = groupToPIDCollection[group];
            if (q == null)
            {
                q = new Queue<MemoryRecord>();
                groupToPIDCollection.Add(group, q);
            }
            q.Enqueue(mu);
            if (q.Count > maxGroupNodes)
            {
               MemoryRecord oldMEM = q.Dequeue();
               RemoveMemoryUsage(oldMEM.PID);
            }
        }

        /// <summary>
        /// Clears all six per-pid entries, so the next RecordMemoryUsage call for this pid sees
        /// DateTime.MinValue and takes a fresh initial sample.
        /// </summary>
        private static void RemoveMemoryUsage(int pid)
        {
            g_lastRecordTime.Remove(pid);
            g_lastRecordHourTime.Remove(pid);
            g_lastRecordDayTime.Remove(pid);
            g_memCollection.Remove(pid);
            g_hourCollection.Remove(pid);
            g_dayCollection.Remove(pid);
        }

        #endregion
    }
}
