/*
 * A range of IP addresses held as network-order byte arrays, of one family. Subclasses carry the
 * rule behind the range and override Clone and Merge so that a StringRangeSet can cut and combine
 * them. Also holds the byte-string arithmetic (compare, increment, decrement) the sets use.
 */
using System;
using System.Globalization;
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
        /// From the address texts of a rule (see TryParse): the range runs from the start of low
        /// to the end of high, or covers low alone when high is blank. Both must be of the same
        /// family; ends given in the wrong order are swapped. Throws FormatException otherwise.
        /// </summary>
        public ExIPRange(string low, string high)
        {
            byte[] lowStart, lowEnd, highStart, highEnd;
            if (!TryParse(low, out lowStart, out lowEnd))
                throw new FormatException(string.Format("'{0}' is not an IP address or range", low));
            if (string.IsNullOrEmpty(high) || high.Trim().Length == 0)
            {
                SetBounds(lowStart, lowEnd);
            }
            else if (TryParse(high, out highStart, out highEnd))
            {
                SetBounds(lowStart, highEnd);
            }
            else
            {
                throw new FormatException(string.Format("'{0}' is not an IP address or range", high));
            }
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

        #region parsing

        /// <summary>
        /// Reads a single address ("10.1.2.3", "fe80::1"), a prefix ("10.1.0.0/16", "fe80::/64"),
        /// an address with a dotted mask ("10.1.0.0/255.255.0.0"), two addresses joined by '-'
        /// ("10.1.1.1-10.1.1.20") or an IPv4 address with '*' octets ("10.1.*.*"). False for
        /// anything else, a DNS name say.
        /// </summary>
        public static bool TryParse(string value, out byte[] low, out byte[] high)
        {
            low = high = null;
            if (string.IsNullOrEmpty(value))
                return false;
            value = value.Trim();

            int slash = value.IndexOf('/');
            if (slash > 0)
            {
                IPAddress address;
                if (!IPAddress.TryParse(value.Substring(0, slash), out address))
                    return false;
                string maskText = value.Substring(slash + 1).Trim();
                byte[] bytes = address.GetAddressBytes();
                int prefix;
                IPAddress mask;
                if (int.TryParse(maskText, NumberStyles.None, CultureInfo.InvariantCulture, out prefix))
                {
                    if (prefix > bytes.Length * 8)
                        return false;
                    return ApplyMask(bytes, PrefixMask(prefix, bytes.Length), out low, out high);
                }
                if (IPAddress.TryParse(maskText, out mask) && mask.AddressFamily == address.AddressFamily)
                {
                    return ApplyMask(bytes, mask.GetAddressBytes(), out low, out high);
                }
                return false;
            }

            int dash = value.IndexOf('-');
            if (dash > 0)
            {
                IPAddress first, last;
                if (IPAddress.TryParse(value.Substring(0, dash).Trim(), out first) &&
                    IPAddress.TryParse(value.Substring(dash + 1).Trim(), out last) &&
                    first.AddressFamily == last.AddressFamily)
                {
                    low = first.GetAddressBytes();
                    high = last.GetAddressBytes();
                    if (CompareBytes(low, high) > 0)
                    {
                        byte[] swap = low;
                        low = high;
                        high = swap;
                    }
                    return true;
                }
                return false;
            }

            if (value.IndexOf('*') >= 0)
            {
                string[] parts = value.Split('.');
                if (parts.Length != 4)
                    return false;
                low = new byte[4];
                high = new byte[4];
                for (int ix = 0; ix < 4; ix++)
                {
                    byte part;
                    if (parts[ix] == "*")
                    {
                        low[ix] = 0;
                        high[ix] = 255;
                    }
                    else if (byte.TryParse(parts[ix], NumberStyles.None, CultureInfo.InvariantCulture, out part))
                    {
                        low[ix] = high[ix] = part;
                    }
                    else
                    {
                        return false;
                    }
                }
                return true;
            }

            IPAddress single;
            // A bare number is no address here, though IPAddress.TryParse would take "10" as 0.0.0.10.
            if ((value.IndexOf('.') > 0 || value.IndexOf(':') >= 0) && IPAddress.TryParse(value, out single))
            {
                low = single.GetAddressBytes();
                high = (byte[])low.Clone();
                return true;
            }
            return false;
        }

        private static byte[] PrefixMask(int prefix, int length)
        {
            byte[] mask = new byte[length];
            for (int ix = 0; ix < length; ix++)
            {
                int bits = Math.Max(0, Math.Min(8, prefix - ix * 8));
                mask[ix] = (byte)(0xff << (8 - bits));
            }
            return mask;
        }

        private static bool ApplyMask(byte[] address, byte[] mask, out byte[] low, out byte[] high)
        {
            low = new byte[address.Length];
            high = new byte[address.Length];
            for (int ix = 0; ix < address.Length; ix++)
            {
                low[ix] = (byte)(address[ix] & mask[ix]);
                high[ix] = (byte)(address[ix] | ~mask[ix]);
            }
            return true;
        }

        #endregion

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
