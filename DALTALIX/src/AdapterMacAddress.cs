/*
 * Caches hardware addresses found for a device, keyed by device id, address type and IP address,
 * in one shared dictionary guarded by a static lock. AddToCache caps the requested lifetime,
 * replaces any equal entry, and records the new one. RemoveDevice drops every entry for a device.
 * TimedOut uses a longer timeout for entries whose result code res is zero and a shorter one
 * otherwise.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net;

using DALTALIX.Log;
using DALTALIX.Collections.Generic;
using DALTALIX.TimerThread;

namespace DALTALIX
{
    public class AdapterMacAddress
    {
        /// <summary>
        /// Age limit in minutes, counted from First, for entries with a zero res.
        /// </summary>
        public static long g_CacheTimeout = 60; // Minutes
        /// <summary>
        /// Age limit in minutes, counted from First, for entries with a nonzero res.
        /// </summary>
        public static long g_ErrorTimeout = 5; // Minutes

        public AdapterMacAddress(string id, string type, IPAddress address)
        {
            Id = id;
            AddrType = type;
            IP = address;
            m_count = 0;
            First = DateTime.Now;
        }

        public string AddrType { get; set; }
        public IPAddress IP { get; set; }

        public int res { get; set; }
        public System.Net.NetworkInformation.PhysicalAddress Mac { get; set; }

        public string Id;

        private long m_count;
        public long Count
        {
            get { return m_count; }
            // The setter ignores the assigned value: each assignment adds one and stamps Last.
            set 
            {
                Last = DateTime.Now;
                m_count++;
            }
        }
        public DateTime Last { get; set; }

        public DateTime First { get; set; }

        public DateTime MaxLifeTime { get; set; }

        public bool TimedOut()
        {
            // For example, with the default limits: an entry with nonzero res created 6 minutes
            // ago returns true because 6 > 5. An entry with zero res returns true once the
            // current time is past MaxLifeTime. Otherwise it returns true only after 60 minutes.
            TimeSpan diff = Helper.TimeDiff(DateTime.Now, First);
            if (res == 0)
            {
                if (DateTime.Now > MaxLifeTime)
                    return true;

                if (diff.TotalMinutes > g_CacheTimeout)
                    return true;
            }
            else if (diff.TotalMinutes > g_ErrorTimeout)
                return true;

            return false;
        }

        public static IEqualityComparer<AdapterMacAddress> AdapterMacComparer { get { return new MacCacheComparer(); } }

        /// <summary>
        /// One week, the upper bound for the lifetime passed to AddToCache.
        /// </summary>
        private const long WeekInSeconds = 604800;
        public static void AddToCache(AdapterMacAddress item, long maxLifeTime)
        {
            lock (g_MacCacheMonitor)
            {
                // For example, a requested lifetime of 1,000,000 seconds is cut to 604,800.
                if (maxLifeTime > AdapterMacAddress.WeekInSeconds)
                    maxLifeTime = AdapterMacAddress.WeekInSeconds;

                item.MaxLifeTime = DateTime.Now.AddSeconds(maxLifeTime);
                // An entry with the same id, type and IP is removed first, so the new item, along
                // with its Mac, res and times, replaces it instead of updating it.
                AdapterMacAddress entry = g_macCache[item];
                if (entry != null)
                    g_macCache.Remove(entry);

                item.Count++;

                Service.Log.Write(new LogEventArgs() { Severity = LogSeverity.Info, Category = LogCat.Content, Category2 = LogCat.Network, Message = string.Format("Add to Mac Cache: {0}, {1}, {2} -> {3}/0x{4:x}", item.Id, item.AddrType, item.IP, Helper.PhysicalAddressToString(item.Mac), item.res) });
                g_macCache.Add(item, item);
            }
        }

        public static void RemoveDevice(string id)
        {
            lock (g_MacCacheMonitor)
            {
                List<AdapterMacAddress> removeList = new List<AdapterMacAddress>();
                // Matches are collected first and removed afterward, because removing from the
                // dictionary while enumerating it would throw. The id match here ignores case.
                foreach (KeyValuePair<AdapterMacAddress, AdapterMacAddress> entry in g_macCache)
                {
                    AdapterMacAddress item = entry.Value;
                    if (string.Compare(item.Id, id, true) == 0)
                        removeList.Add(item);
                }

                foreach (AdapterMacAddress item in removeList)
                {
                    Service.Log.Write(new LogEventArgs() { Severity = LogSeverity.Info, Category = LogCat.Content, Category2 = LogCat.Network, Message = string.Format("Remove from Mac Cache: {0}, {1}, {2} -> {3}/0x{4:x}", item.Id, item.AddrType, item.IP, Helper.PhysicalAddressToString(item.Mac), item.res) });
                    g_macCache.Remove(item);
                }
            }
        }

        public static object g_MacCacheMonitor = new object();
        /// <summary>
        /// Entries are stored as both key and value and compared with MacCacheComparer. Any access
        /// should hold g_MacCacheMonitor.
        /// </summary>
        public static NoThrowDictionary<AdapterMacAddress, AdapterMacAddress> g_macCache = new NoThrowDictionary<AdapterMacAddress, AdapterMacAddress>(AdapterMacComparer);


        protected class MacCacheComparer : IEqualityComparer<AdapterMacAddress>
        {
            public int GetHashCode(AdapterMacAddress item)
            {
                // XORs the three hashes, which agrees with Equals using the same three fields.
                return item.Id.GetHashCode() ^ item.AddrType.GetHashCode() ^ item.IP.GetHashCode();
            }

            public bool Equals(AdapterMacAddress asA, AdapterMacAddress asB)
            {
                // Id and AddrType are compared ordinally with case, and the IP by value through
                // object.Equals.
                if (string.Compare(asA.Id, asB.Id) == 0 && string.Compare(asA.AddrType, asB.AddrType) == 0 && object.Equals(asA.IP, asB.IP))
                    return true;
                return false;
            }
        }

    }
}
