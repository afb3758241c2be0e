/*
 * Serializes all name and address cache calls through one lock and forwards them to the
 * IAddressCacheImpl set with SetAddressCache. Until an implementation is set, or after null is
 * set, lookups return 1 with null info, ErrorTTL returns 1 and removals do nothing. NewTag hands
 * out increasing tags and, when an implementation exists, clears the old tag's entries and
 * registers the new tag's description. AddressCacheInfo carries the result of one lookup.
 */
using System;
using System.Collections.Generic;
using System.Net;

using DALTALIX;
using DALTALIX.Native.Win32;

namespace DALTALIX
{
    public sealed class AddressCache
    {
        #region Singleton 
        public static AddressCache Instance
        {
            get { return Singleton<AddressCache>.Instance; }
        }
        #endregion

        object m_monitor = new object();
        /// <summary>
        /// Next tag to hand out; for example, the first NewTag call returns 0x01000000 and the next
        /// returns 0x01000001.
        /// </summary>
        int m_LastTag = 0x01000000;

        /// <summary>
        /// Private, so the only instance is the one returned by Instance.
        /// </summary>
        AddressCache()
        {
            MinTTL = 300;
            MaxTTL = 86400;
            LongErrorTTL = 3600;
            ShortErrorTTL = 600;
        }

        /// <summary>
        /// A tag is allocated even when no implementation is set; the old tag is then not cleared.
        /// </summary>
        public int NewTag(int oldTag, string description)
        {
            int tag;
            lock (m_monitor)
            {
                tag = m_LastTag++;
                if (m_handle != null)
                {
                    m_handle.Clear(oldTag);
                    m_handle.TagToDescription(tag, description);
                }
            }
            return tag;
        }

        public uint LongErrorTTL { get; set; }
        public uint ShortErrorTTL { get; set; }

        public uint ErrorTTL(int error)
        {
            lock (m_monitor)
            {
                if (m_handle != null)
                    return m_handle.ErrorTTL(error);
            }
            return 1;
        }

        public uint MinTTL { get; set; }
        public uint MaxTTL { get; set; }

        public int NameToAddress(int tag, string dnsName, bool cache, out AddressCacheInfo info)
        {
            lock (m_monitor)
            {
                if (m_handle != null)
                    return m_handle.NameToAddress(tag, dnsName, cache, out info);
            }
            info = null;
            return 1;
        }

        public void RemoveName(int tag, string dnsName)
        {
            lock (m_monitor)
            {
                if (m_handle != null)
                    m_handle.RemoveName(tag, dnsName);
            }
        }

        public int AddressToName(int tag, string ipAddress, bool cache, out AddressCacheInfo info)
        {
            lock (m_monitor)
            {
                if (m_handle != null)
                {
                    // Parsed inside the lock and only when an implementation is set; an invalid
                    // string makes IPAddress.Parse throw FormatException to the caller.
                    IPAddress address = IPAddress.Parse(ipAddress);
                    return m_handle.AddressToName(tag, address, cache, out info);
                }
            }
            info = null;
            return 1;
        }

        public int AddressToName(int tag, IPAddress ipAddress, bool cache, out AddressCacheInfo info)
        {
            lock (m_monitor)
            {
                if (m_handle != null)
                    return m_handle.AddressToName(tag, ipAddress, cache, out info);
            }
            info = null;
            return 1;
        }

        public void RemoveAddress(int tag, string ipAddress)
        {
            lock (m_monitor)
            {
                if (m_handle != null)
                {
                    IPAddress address = IPAddress.Parse(ipAddress);
                    m_handle.RemoveAddress(tag, address);
                }
            }
        }

        public void RemoveAddress(int tag, IPAddress ipAddress)
        {
            lock (m_monitor)
            {
                if (m_handle != null)
                    m_handle.RemoveAddress(tag, ipAddress);
            }
        }

        IAddressCacheImpl m_handle;
        /// <summary>
        /// Taking the lock makes a swap wait for any call in progress, and later calls see the new
        /// implementation. Passing null restores the return-1 behaviour.
        /// </summary>
        public void SetAddressCache(IAddressCacheImpl cache)
        {
            lock (m_monitor)
            {
                m_handle = cache;
            }
        }
    }

    public class AddressCacheInfo
    {
        public AddressCacheInfo()
        {
            QueryType = DNSQueryTypes.RTYPE_A;
            LookupErr = 0;
            Name = String.Empty;
            Value = new List<string>();
            TTL = 0;
            ExpireTime = DateTime.MinValue;
        }

        /// <summary>
        /// Copies Value into a new list, so adding to or removing from one instance's list does not
        /// change the other.
        /// </summary>
        public AddressCacheInfo(AddressCacheInfo that)
        {
            QueryType = that.QueryType;
            LookupErr = that.LookupErr;
            Name = that.Name;
            Value = new List<string>(that.Value);
            TTL = that.TTL;
            ExpireTime = that.ExpireTime;
        }

        public DNSQueryTypes QueryType { get; set; }
        public int LookupErr { get; set; }
        public string Name { get; set; }
        public uint TTL { get; set; }
        public List<string> Value { get; set; }
        public DateTime ExpireTime { get; set; }
    }
}
