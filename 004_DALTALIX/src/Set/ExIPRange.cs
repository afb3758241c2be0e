/*
 * A range of IP addresses held as network-order byte arrays, of one family. Subclasses carry the
 * rule behind the range and override Clone and Merge so that a StringRangeSet can cut and combine
 * them. Also holds the byte-string arithmetic (compare, increment, decrement) the sets use.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace DALTALIX.Set
{
    public class ExIPRange : IStringRange, ICloneable
    {
        protected byte[] m_low;
        protected byte[] m_high;

        public ExIPRange()
        {
            m_low = IPAddress.Any.GetAddressBytes();
            m_high = m_low;
        }

        public ExIPRange(byte[] low, byte[] high)
        {
            m_low = (byte[])low.Clone();
            m_high = (byte[])high.Clone();
        }

        /// <summary>
        /// Both ends must parse as addresses of the same family; the ends are swapped if given in
        /// the wrong order.
        /// </summary>
        public ExIPRange(string low, string high)
        {
            SetBounds(IPAddress.Parse(low.Trim()).GetAddressBytes(), IPAddress.Parse(high.Trim()).GetAddressBytes());
        }

        public ExIPRange(ExIPRange source)
        {
            m_low = (byte[])source.m_low.Clone();
            m_high = (byte[])source.m_high.Clone();
        }

        protected void SetBounds(byte[] low, byte[] high)
        {
            if (low.Length != high.Length)
                throw new ArgumentException("IP range bounds are of different address families");
            if (CompareBytes(low, high) > 0)
            {
                m_low = high;
                m_high = low;
            }
            else
            {
                m_low = low;
                m_high = high;
            }
        }

        public byte[] LowArray
        {
            get { return m_low; }
        }

        public byte[] HighArray
        {
            get { return m_high; }
        }

        public IPAddress LowAddress
        {
            get { return new IPAddress(m_low); }
        }

        public IPAddress HighAddress
        {
            get { return new IPAddress(m_high); }
        }

        public AddressFamily AddressFamily
        {
            get { return m_low.Length == 4 ? AddressFamily.InterNetwork : AddressFamily.InterNetworkV6; }
        }

        public bool Contains(IPAddress address)
        {
            return Contains(address.GetAddressBytes());
        }

        /// <summary>
        /// An IPv4 address is tested against an IPv6 range in its IPv4-mapped form, and an
        /// IPv4-mapped IPv6 address against an IPv4 range as IPv4.
        /// </summary>
        public bool Contains(byte[] address)
        {
            byte[] value = SameFamily(address, m_low.Length);
            if (value == null)
                return false;
            return CompareBytes(m_low, value) <= 0 && CompareBytes(value, m_high) <= 0;
        }

        public virtual object Clone()
        {
            return new ExIPRange(this);
        }

        public virtual object Clone(byte[] low, byte[] high)
        {
            return new ExIPRange(low, high);
        }

        /// <summary>
        /// Without a rule to combine, the overlapping part keeps this range.
        /// </summary>
        public virtual object Merge(byte[] low, byte[] high, IStringRange addition)
        {
            return Clone(low, high);
        }

        public override string ToString()
        {
            return string.Format("{0}-{1}", LowAddress, HighAddress);
        }

        #region byte string arithmetic

        /// <summary>
        /// Shorter arrays (IPv4) sort before longer ones (IPv6); equal lengths compare as unsigned
        /// big-endian numbers.
        /// </summary>
        public static int CompareBytes(byte[] a, byte[] b)
        {
            if (a.Length != b.Length)
                return a.Length.CompareTo(b.Length);
            for (int ix = 0; ix < a.Length; ix++)
            {
                if (a[ix] != b[ix])
                    return a[ix].CompareTo(b[ix]);
            }
            return 0;
        }

        /// <summary>
        /// The next value; false when value is already the highest (the result then wraps to 0).
        /// </summary>
        public static bool Increment(byte[] value, out byte[] result)
        {
            result = (byte[])value.Clone();
            for (int ix = result.Length - 1; ix >= 0; ix--)
            {
                if (++result[ix] != 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The previous value; false when value is already 0 (the result then wraps to all ones).
        /// </summary>
        public static bool Decrement(byte[] value, out byte[] result)
        {
            result = (byte[])value.Clone();
            for (int ix = result.Length - 1; ix >= 0; ix--)
            {
                if (result[ix]-- != 0)
                    return true;
            }
            return false;
        }

        private static readonly byte[] s_v4MappedPrefix = { 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0xff, 0xff };

        /// <summary>
        /// The address in the given length, mapping between IPv4 and IPv4-mapped IPv6; null when
        /// it can't be expressed in that family.
        /// </summary>
        private static byte[] SameFamily(byte[] address, int length)
        {
            if (address.Length == length)
                return address;
            if (address.Length == 4 && length == 16)
            {
                byte[] mapped = new byte[16];
                Array.Copy(s_v4MappedPrefix, mapped, 12);
                Array.Copy(address, 0, mapped, 12, 4);
                return mapped;
            }
            if (address.Length == 16 && length == 4)
            {
                for (int ix = 0; ix < 12; ix++)
                {
                    if (address[ix] != s_v4MappedPrefix[ix])
                        return null;
                }
                byte[] v4 = new byte[4];
                Array.Copy(address, 12, v4, 0, 4);
                return v4;
            }
            return null;
        }

        #endregion
    }
}
