/*
 * Keeps one shared snapshot of the machine's network adapters and a matching per-adapter
 * environment array, and decides when to rebuild it. Callers ask for a rescan through
 * RequestRefresh, which raises a pending count and per-reason statistics. A worker then calls
 * UpdateList, which rescans only on its first run, when nothing is cached, or when requests are
 * pending and the scan interval has passed. A rescan compares the new environments with the cached
 * ones, swaps both references together only if they differ, and then posts address and environment
 * change events. Readers get the pair through Current, which takes the same lock as the swap.
 */
using System;
using System.ServiceModel;
using System.Collections.Generic;
using System.Text;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.Net.Sockets;

using DALTALIX.Log;
using DALTALIX.Network;
using DALTALIX.Event;
using DALTALIX.Collections.Generic;

namespace DALTALIX
{
    /// <summary>Singleton Cache of Network Interface Information</summary>
    public sealed class NetworkInterfaceList
    {
        /// <summary>
        /// Every caller shares one instance through the generic singleton holder, so the cache, the
        /// counters and the interval are process-wide.
        /// </summary>
        public static NetworkInterfaceList Instance
        {
            get
            {
                return Singleton<NetworkInterfaceList>.Instance;
            }
        }
        /// <summary>
        /// Lower bound in seconds for the rescan interval read from configuration.
        /// </summary>
        const int MIN_DEVICE_SCAN_INTERVAL = 3;

        /// <summary>
        /// Set just before a rescan gathers adapters and compared by CanRefresh; DateTime.MinValue
        /// until the first rescan.
        /// </summary>
        public DateTime LastRefresh { get; private set; }

        /// <summary>
        /// Guards m_curNICs and m_curAdapterEnvs as a pair, so a reader never sees a new list with
        /// an old environment array.
        /// </summary>
        private object m_swap_monitor = new object();
        /// <summary>
        /// Serializes whole UpdateList runs, so two rescans never interleave their compare and
        /// swap.
        /// </summary>
        private object m_updateMonitor = new object();
        /// <summary>
        /// Guards the pending count and reason and the reason counter dictionary.
        /// </summary>
        private object m_refresh_monitor = new object();

        /// <summary>
        /// Number of refresh requests since the last ClearRefresh; UpdateList rescans only while it
        /// is above zero, apart from the first run.
        /// </summary>
        private uint m_refresh;
        /// <summary>
        /// Total change events posted, reported by ReasonCountersToXml.
        /// </summary>
        private uint m_eventsPosted;

        /// <summary>
        /// First reason requested since the last clear; later reasons only add to the count.
        /// </summary>
        private string m_refresh_reason = string.Empty;
        /// <summary>
        /// Entry ix of m_curNICs matches entry ix of m_curAdapterEnvs; both are null until the
        /// first successful swap.
        /// </summary>
        private List<I_NIC> m_curNICs;
        private AdapterEnv[] m_curAdapterEnvs;

        /// <summary>
        /// Forces the first UpdateList to rescan and post events even if nothing differs; it is
        /// cleared after that post.
        /// </summary>
        private bool m_bfirstRefresh = true;

        /// <summary>
        /// Counts how often one reason string was requested, with the times it was first and last
        /// seen.
        /// </summary>
        internal class ReasonCounter : ICloneable
        {
            public ReasonCounter(string reason)
            {
                Reason = reason;
                m_count = 0;
            }

            /// <summary>
            /// Copies the fields directly so that copying does not stamp new First and Last times
            /// the way the Count setter would.
            /// </summary>
            public ReasonCounter(ReasonCounter source)
            {
                Reason = source.Reason;
                m_count = source.Count;
                First = source.First;
                Last = source.Last;
            }

            public object Clone()
            {
                return new ReasonCounter(this);
            }

            private ulong m_count = 0;
            public string Reason { get; private set; }
            public ulong Count
            {
                get { return m_count; }
                // Every assignment stamps Last, and the assignment that brings the count to one
                // also stamps First, so a new counter raised from 0 to 1 gets both times at once.
                set
                {
                    if (value == 1)
                        First = DateTime.Now;
                    Last = DateTime.Now;
                    m_count = value;
                }
            }
            public DateTime Last { get; private set; }
            public DateTime First { get; private set; }

            /// <summary>
            /// Builds a new comparer on each call; the counter dictionary keys on Reason alone, so
            /// two counters with the same text collide.
            /// </summary>
            public static IEqualityComparer<ReasonCounter> ReasonComparer
            {
                get
                {
                    return new Comparer();
                }
            }

            private class Comparer : IEqualityComparer<ReasonCounter>
            {
                public int GetHashCode(ReasonCounter ec)
                {
                    return ec.Reason.GetHashCode();
                }

                public bool Equals(ReasonCounter ecA, ReasonCounter ecB)
                {
                    // This is an ordinal, case-sensitive compare, so "DHCP" and "dhcp" count as
                    // different reasons.
                    if (string.Compare(ecA.Reason, ecB.Reason) == 0)
                    {
                        return true;
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Each counter is stored as both key and value, so a lookup with a new counter for the
        /// same text returns the stored one.
        /// </summary>
        private NoThrowDictionary<ReasonCounter, ReasonCounter> m_reasonCounters;


        /// <summary>
        /// Private constructor, so instances come only from the singleton holder.
        /// </summary>
        NetworkInterfaceList()
        {
            m_refresh_reason = string.Empty;
            m_refresh = 0;
            m_curNICs = null;
            m_curAdapterEnvs = null;

            m_reasonCounters = NewCounterList();
            LastRefresh = DateTime.MinValue;
        }

        /// <summary>Get a reference to the Existing Network interface list</summary>
        /// <param name="nicList">Returns a reference to the NIC list</param>
        /// <param name="environmentList">Returns a list of environment for network interfaces</param>
        public void Current(out List<I_NIC> nicList, out AdapterEnv[] environmentList)
        {
            // The caller gets the shared references, not copies; a later swap replaces the fields
            // but leaves the objects already handed out unchanged.
            lock (m_swap_monitor)
            {
                nicList = m_curNICs;
                environmentList = m_curAdapterEnvs;
            }
        }
        /// <summary>Set a new Network Interface List</summary>
        /// <param name="nics">List of Network Interface Cards</param>
        /// <param name="adapters">Enviroment for the List of Network Interface Cards</param>
        public void SetCurrent(List<I_NIC> nics, AdapterEnv[] adapters)
        {
            // Replaces both references under the swap lock. It does not post events or change
            // LastRefresh.
            lock (m_swap_monitor)
            {
                m_curNICs = nics;
                m_curAdapterEnvs = adapters;
            }
        }

        /// <summary>Post a Network Environment Change event</summary>
        public void PostNetworkEnvChange(IEventProducer producer)
        {
            // This count is raised even when there is no event bus and nothing is posted.
            m_eventsPosted++;
            if (Service.Event != null)
            {
                Service.Event.PostEvent(producer, new DALTALIXDataEvent((ushort)NetworkEvent.NetworkStateChange, eSensitivity.Low));
                Service.Log.Write(LogSeverity.Info, producer, "Posted Network environment change event");
            }
            else
                Service.Log.Write(LogSeverity.Info, producer, "Posted Network environment change event failed, no event bus");
        }

        /// <summary>Post a Network Address Change event</summary>
        public void PostNetworkAddressChange(IEventProducer producer)
        {
            m_eventsPosted++;
            if (Service.Event != null)
            {
                Service.Event.PostEvent(producer, new DALTALIXDataEvent((ushort)NetworkEvent.NetworkAddressChange, eSensitivity.Low));
                Service.Log.Write(LogSeverity.Info, producer, "Posted Network address change event");
            }
            else
                Service.Log.Write(LogSeverity.Info, producer, "Posted Network address change event failed, no event bus");
        }

        /// <summary>Request a refresh of the network information Cache</summary>
        /// <param name="reason">Reason why the refresh is necessary</param>
        public void RequestRefresh(string reason)
        {
            // Finds or adds the counter for this reason and raises it. For example, a first "DHCP
            // Not Ready" adds a counter with Count 1. A later "Link up" while it is still pending
            // adds a second counter, leaves Reason as "DHCP Not Ready", and makes Refresh 2.
            lock (m_refresh_monitor)
            {
                ReasonCounter entry = new ReasonCounter(reason);
                ReasonCounter entryC = m_reasonCounters[entry];
                // The code treats a null lookup result as an unseen reason, and stores the probe
                // object itself as the new counter.
                if (entryC == null)
                {
                    m_reasonCounters.Add(entry, entry);
                    entryC = entry;
                }
                entryC.Count++;

                if (string.IsNullOrEmpty(m_refresh_reason))
                    m_refresh_reason = reason;

                m_refresh++;
            }
        }

        public string Reason { get { lock (m_refresh_monitor) { return m_refresh_reason; } } }
        public uint Refresh { get { lock (m_refresh_monitor) { return m_refresh; } } }

        /// <summary>
        /// Called at the start of a rescan, so any request made during the scan, such as the DHCP
        /// case, stays pending for the next run.
        /// </summary>
        private void ClearRefresh()
        {
            lock (m_refresh_monitor)
            {
                m_refresh_reason = string.Empty;
                m_refresh = 0;
            }
        }

        /// <summary>
        /// Starts at 60 seconds and changes only inside CanRefresh.
        /// </summary>
        private int mRefreshIntervalMilliseconds = 60000;

        private bool CanRefresh()
        {
            // For example, with the default 60000 ms the second rescan waits a minute after the
            // first. Once that check passes, the interval becomes max(3,
            // NetworkScanIntervalSeconds) seconds: a setting of 10 gives 10000 ms, and a setting
            // of 1 gives 3000 ms.
            bool canRefresh = (DateTime.Now - LastRefresh).TotalMilliseconds >= mRefreshIntervalMilliseconds;
            if (canRefresh)
                mRefreshIntervalMilliseconds = 1000 * Math.Max(MIN_DEVICE_SCAN_INTERVAL, (int)ConfigStore.Instance.ConfigValue("Support", "NetworkScanIntervalSeconds", MIN_DEVICE_SCAN_INTERVAL));
            return canRefresh;
        }

        /// <summary>Refresh the updated network information cache.</summary>
        /// <returns>True if a change has been made to the cache.</returns>
        public bool UpdateList(IEventProducer producer, DALTALIXThread threadInfo)
        {
            bool change = false;
            LogSource logSrc0 = new LogSource(producer.ObjectName, LogCat.Network, eSensitivity.Low, producer.LCat);
            try
            {
                lock (m_updateMonitor)
                {
                    // Short-circuit order matters: CanRefresh is evaluated, and may reload the
                    // interval, only when nothing else forces the scan and requests are pending.
                    if (m_curNICs == null || m_bfirstRefresh || (Refresh > 0 && CanRefresh()))
                    {
                        Service.Log.Write(LogSeverity.Info, logSrc0, "Network Interface Refresh Starting: count {0} - {1}, last - {2}", Refresh, Reason, LastRefresh);
                        lock (threadInfo)
                        {
                            threadInfo.StartOp("Network Interface: Clear Refresh", string.Empty);
                            ClearRefresh();
                            threadInfo.EndOp();
                        }

                        // Stamped before the scan, so the interval is counted from the start of
                        // this rescan even if it later throws.
                        LastRefresh = DateTime.Now;

                        List<I_NIC> nicList;
                        lock (threadInfo)
                        {
                            threadInfo.StartOp("GetAllNetworkInterfaces", string.Empty);
                            nicList = NICInformation.GetAllNICs();

                            // debug
                            ConfigStore.Instance.RegistryRefresh(producer, "Debug", "VirtualNic");
                            // A debug setting can append that many extra adapters, each built from
                            // its own registry subkey under the product key, to the real list.
                            long nrVirtualNic = ConfigStore.Instance.ConfigValue("Debug", "VirtualNic", 0);
                            for (long ix = 0; ix < nrVirtualNic; ix++)
                            {
                                I_NIC vcfg = new RegistryNIC(ix, RegHelper.GetRegKeyPath("HKEY_LOCAL_MACHINE\\SOFTWARE\\Novell-DALTALIX", string.Format("Debug\\NIC{0}", ix)));
                                nicList.Add(vcfg);
                            }
                            // end debug
                            threadInfo.EndOp();
                        }

                        AdapterEnv[] environmentList = null;
                        if (nicList != null)
                        {
                            lock (threadInfo)
                            {
                                threadInfo.StartOp("GetAdapterEnv Update", string.Empty);

                                // The environment array is filled in the same order as nicList,
                                // which keeps the pairing by index.
                                environmentList = new AdapterEnv[nicList.Count];
                                for (int ix = 0; ix < nicList.Count; ix++)
                                {
                                    Service.Log.Write(LogSeverity.Info, logSrc0, "Network Interface Refresh Adapter Env - {0}", nicList[ix].Name);
                                    AdapterEnv adapter = environmentList[ix] = new AdapterEnv(nicList[ix].Name);
                                    NetworkEnv.GetAdapterEnv(nicList[ix], adapter, logSrc0);
                                    // An adapter set to get its address from DHCP without a usable
                                    // lease yet queues another rescan, to run once the interval
                                    // passes.
                                    if (adapter.ClientAddressDHCP && !adapter.DHCPReady)
                                    {
                                        Service.Log.Write(LogSeverity.Info, logSrc0, "Network Interface Refresh: DHCP not ready");
                                        RequestRefresh("DHCP Not Ready");
                                    }
                                }

                                Service.Log.Write(LogSeverity.Info, logSrc0, "Network Interface Refresh Adapter Env - Complete");
                                threadInfo.EndOp();
                            }
                        }

                        // This reduces to "either the old list or the new list is non-null"; if
                        // both are null, nothing is compared or swapped.
                        if (m_curNICs != null || (m_curNICs == null && nicList != null))
                        {
                            lock (threadInfo)
                            {
                                threadInfo.StartOp("Adapter Compare", string.Empty);
                                // With no cached environments, any new scan counts as a change;
                                // otherwise the environments alone decide, and adapter list
                                // differences that leave them equal are not swapped in.
                                if (m_curAdapterEnvs != null)
                                {
                                    Service.Log.Write(LogSeverity.Info, logSrc0, "Network Interface Refresh Adapter Env - Equality");

                                    if (!AdapterEnv.Equals(m_curAdapterEnvs, environmentList, true))
                                        change = true;

                                    Service.Log.Write(LogSeverity.Info, logSrc0, "Network Interface Refresh Adapter Env - Equality, Complete");
                                }
                                else
                                    change = true;

                                threadInfo.EndOp();
                            }

                            if (change)
                            {
                                lock (threadInfo)
                                {
                                    threadInfo.StartOp("Swap List", string.Empty);

                                    Service.Log.Write(LogSeverity.Info, logSrc0, "Network Interface Refresh Swap");
                                    // Both new references are installed under the swap lock, so
                                    // Current always returns a list and an array from the same
                                    // scan.
                                    lock (m_swap_monitor)
                                    {
                                        m_curNICs = nicList;
                                        m_curAdapterEnvs = environmentList;

                                        nicList = null;
                                        environmentList = null;
                                    }
                                    Service.Log.Write(LogSeverity.Info, logSrc0, "Network Interface refresh Swap: Complete");
                                    threadInfo.EndOp();
                                }
                            }
                            else
                                Service.Log.Write(LogSeverity.Info, logSrc0, "Network Interface refresh Complete: no change");
                        }

                        Service.Log.Write(LogSeverity.Info, logSrc0, "Network Interface refresh Complete");
                    }
                }
            }
            catch (System.Exception e)
            {
                lock (threadInfo)
                {
                    threadInfo.StartOp("Exception Network Information", string.Empty);
                    Service.Log.Write(LogSeverity.Error, logSrc0, e, "Network Interface Exception, refresh count {0}", Refresh);

                    // Queues a retry only if no request is already pending, so a repeated failure
                    // does not stack extra requests onto an existing one.
                    if (Refresh == 0)
                        RequestRefresh("UpdateList exception");
                    threadInfo.EndOp();
                }
            }

            // The first call posts both events even when the scan threw or found no change, so
            // listeners always get an initial notice.
            if (change || m_bfirstRefresh)
            {
                lock (threadInfo)
                {
                    threadInfo.StartOp("PostEvent", string.Empty);
                    PostNetworkAddressChange(producer);
                    PostNetworkEnvChange(producer);
                    threadInfo.EndOp();
                }

                m_bfirstRefresh = false;
            }

            return change;
        }

        /// <summary>Display the network list cache</summary>
        /// <param name="logCat">Log category to use when displaying the data</param>
        public void DisplayList(LogCat logCat)
        {
            // Returns early unless error-severity output is enabled for this category, since every
            // line below is written at that severity.
            if (!Service.Log.IsLogable(LogSeverity.Error, logCat, LogCat.None, eSensitivity.Low))
                return;
            List<I_NIC> nicList;
            AdapterEnv[] environmentList;
            // Works on one snapshot from Current, so a swap during the listing does not mix two
            // scans.
            Current(out nicList, out environmentList);

            if (nicList == null || nicList.Count == 0)
            {
                Service.Log.Write(LogSeverity.Error, logCat, "Network Interface List is empty");
                return;
            }

            Service.Log.Write(LogSeverity.Error, logCat, "Network Interface List: {0}", nicList.Count);

            int ix = 0;
            StringBuilder str = new StringBuilder();
            foreach (I_NIC nic in nicList)
            {
                try
                {
                    // Reuses one builder and empties it for each adapter.
                    str.Length = 0;
                    str.AppendFormat("{0}ID: {1}{0}", Environment.NewLine, nic.Id);
                    str.AppendFormat("Name: {1}{0}", Environment.NewLine, nic.Name);
                    str.AppendFormat("Description: {1}{0}", Environment.NewLine, nic.Description);

                    str.AppendFormat("Interface Type: {1}, Operational Status: {2}, Physical Address: {3}{0}",
                        Environment.NewLine,
                        nic.NetworkInterfaceType,
                        nic.OperationalStatus,
                        nic.GetCurrentPhysicalAddress());

                    // Uses the same index as nicList because both come from one scan. Adapters
                    // whose type is none get no environment text.
                    if (environmentList[ix].eAdapterType != DALTALIX.adapterType.none)
                        str.AppendFormat("{0}", environmentList[ix]);

                    Service.Log.Write(LogSeverity.Error, logCat, "{0}", str);
                }
                catch (System.Exception e)
                {
                    Service.Log.Write(LogSeverity.Error, logCat, e, "Exception in Display Network List");
                }

                // The index advances even after an exception, which keeps it aligned with the
                // foreach.
                ix++;
            }
        }

        private NoThrowDictionary<ReasonCounter, ReasonCounter> NewCounterList()
        {
            return new NoThrowDictionary<ReasonCounter, ReasonCounter>(ReasonCounter.ReasonComparer);
        }

        /// <summary>
        /// Discards only the per-reason counters; the pending count and reason and the posted-event
        /// total stay as they are.
        /// </summary>
        public void ResetStatistics()
        {
            lock (m_refresh_monitor)
            {
                m_reasonCounters = NewCounterList();
            }
        }

        public void ReasonCountersToXml(System.Xml.XmlNode parent)
        {
            lock (m_refresh_monitor)
            {
                // Sums every counter's Count into the ReasonList Count attribute. For example,
                // counters of 3 and 2 give Count="5".
                ulong count = 0;
                System.Xml.XmlNode parentNode = XmlHelper.AddElement("ReasonList", null, parent);
                foreach (KeyValuePair<ReasonCounter, ReasonCounter> item in m_reasonCounters)
                {
                    ReasonCounter reason = item.Value;
                    System.Xml.XmlNode node = XmlHelper.AddElement("Counter", null, parentNode);
                    XmlHelper.AddAttribute("Reason", reason.Reason, node);
                    XmlHelper.AddAttributeAsUInt64("Count", reason.Count, node);

                    XmlHelper.AddAttributeAsDate("FirstSeen", reason.First, node, false);
                    XmlHelper.AddAttributeAsDate("LastSeen", reason.Last, node, false);

                    count += reason.Count;
                }

                XmlHelper.AddAttributeAsUInt64("Count", count, parentNode);
                XmlHelper.AddAttributeAsUInt("PostedEvents", m_eventsPosted, parentNode);
                // Current is the pending request count since the last rescan; Reason is written
                // only while a request is pending.
                XmlHelper.AddAttributeAsUInt("Current", m_refresh, parentNode);
                if (!string.IsNullOrEmpty(m_refresh_reason))
                    XmlHelper.AddAttribute("Reason", m_refresh_reason, parentNode);

            }
        }
    }
}
