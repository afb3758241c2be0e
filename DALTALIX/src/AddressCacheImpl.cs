/*
 * The address cache that AddressCache.SetAddressCache takes: resolves names and addresses through
 * the system resolver and keeps each answer per tag until it expires. The system resolver gives
 * no record TTL, so an answer lives AddressCache.MinTTL seconds; a failure lives ErrorTTL seconds
 * (long for "no such host", short for anything else). Callers get copies of the entries.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

using DALTALIX.Log;

namespace DALTALIX
{
    public class AddressCacheImpl : IAddressCacheImpl
    {
        /// <summary>WSAHOST_NOT_FOUND: the name does not exist.</summary>
        public const int HOST_NOT_FOUND = 11001;

        private object m_monitor = new object();
        private Dictionary<string, AddressCacheInfo> m_entries = new Dictionary<string, AddressCacheInfo>();
        private Dictionary<int, string> m_tags = new Dictionary<int, string>();
        private AddressCache m_owner;

        /// <param name="owner">Gives the lifetimes (MinTTL, LongErrorTTL, ShortErrorTTL).</param>
        public AddressCacheImpl(AddressCache owner)
        {
            m_owner = owner;
        }

        private static string Key(int tag, DNSQueryTypes type, string value)
        {
            return string.Format("{0:x}|{1}|{2}", tag, (int)type, value.ToLowerInvariant());
        }

        public int NameToAddress(int tag, string dnsName, bool cache, out AddressCacheInfo info)
        {
            return Lookup(tag, DNSQueryTypes.RTYPE_A, dnsName, cache, out info, (entry) =>
            {
                foreach (IPAddress address in Dns.GetHostAddresses(dnsName))
                {
                    entry.Value.Add(address.ToString());
                }
            });
        }

        public int AddressToName(int tag, IPAddress ipAddress, bool cache, out AddressCacheInfo info)
        {
            return Lookup(tag, DNSQueryTypes.RTYPE_PTR, ipAddress.ToString(), cache, out info, (entry) =>
            {
                IPHostEntry host = Dns.GetHostEntry(ipAddress);
                entry.Value.Add(host.HostName);
                entry.Value.AddRange(host.Aliases);
            });
        }

        /// <summary>
        /// With cache set a live entry answers; otherwise, or when it has expired, the resolver is
        /// asked and its answer (or error) stored.
        /// </summary>
        private int Lookup(int tag, DNSQueryTypes type, string value, bool cache, out AddressCacheInfo info, Action<AddressCacheInfo> resolve)
        {
            string key = Key(tag, type, value);
            AddressCacheInfo entry;
            lock (m_monitor)
            {
                if (cache && m_entries.TryGetValue(key, out entry) && entry.ExpireTime > DateTime.Now)
                {
                    info = new AddressCacheInfo(entry);
                    return entry.LookupErr;
                }
            }

            entry = new AddressCacheInfo();
            entry.QueryType = type;
            entry.Name = value;
            try
            {
                resolve(entry);
                entry.TTL = m_owner.MinTTL;
            }
            catch (SocketException e)
            {
                entry.Value.Clear();
                entry.LookupErr = e.ErrorCode;
                entry.TTL = ErrorTTL(e.ErrorCode);
            }
            catch (ArgumentException)
            {
                entry.Value.Clear();
                entry.LookupErr = HOST_NOT_FOUND;
                entry.TTL = ErrorTTL(HOST_NOT_FOUND);
            }
            entry.ExpireTime = DateTime.Now.AddSeconds(entry.TTL);

            lock (m_monitor)
            {
                m_entries[key] = entry;
            }
            Service.Log.Write(LogSeverity.Trace, LogCat.Network, "Address cache {0} ({1}): {2} -> {3} [{4}]",
                Description(tag), type, value, string.Join(", ", entry.Value), entry.LookupErr);
            info = new AddressCacheInfo(entry);
            return entry.LookupErr;
        }

        public void RemoveName(int tag, string dnsName)
        {
            lock (m_monitor)
            {
                m_entries.Remove(Key(tag, DNSQueryTypes.RTYPE_A, dnsName));
            }
        }

        public void RemoveAddress(int tag, IPAddress ipAddress)
        {
            lock (m_monitor)
            {
                m_entries.Remove(Key(tag, DNSQueryTypes.RTYPE_PTR, ipAddress.ToString()));
            }
        }

        public void Clear(int tag)
        {
            string prefix = string.Format("{0:x}|", tag);
            lock (m_monitor)
            {
                List<string> keys = new List<string>();
                foreach (string key in m_entries.Keys)
                {
                    if (key.StartsWith(prefix, StringComparison.Ordinal))
                        keys.Add(key);
                }
                foreach (string key in keys)
                {
                    m_entries.Remove(key);
                }
                m_tags.Remove(tag);
            }
        }

        public void TagToDescription(int tag, string description)
        {
            lock (m_monitor)
            {
                m_tags[tag] = description;
            }
        }

        private string Description(int tag)
        {
            lock (m_monitor)
            {
                string description;
                return m_tags.TryGetValue(tag, out description) ? description : string.Format("0x{0:x}", tag);
            }
        }

        public uint ErrorTTL(int error)
        {
            return error == HOST_NOT_FOUND ? m_owner.LongErrorTTL : m_owner.ShortErrorTTL;
        }
    }
}
