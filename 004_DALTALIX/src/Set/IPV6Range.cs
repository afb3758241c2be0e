/*
 * An IP range written as policy text: a single address ("10.1.2.3", "fe80::1"), a prefix
 * ("10.1.0.0/16", "fe80::/64"), an address with a dotted mask ("10.1.0.0/255.255.0.0"), two
 * addresses joined by '-' ("10.1.1.1-10.1.1.20") or an IPv4 address with '*' octets
 * ("10.1.*.*"). Despite the name it holds either family. Value is the text form and the only
 * member XML serialization writes.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Xml.Serialization;

namespace DALTALIX.Set
{
    public class IPV6Range : ExIPRange
    {
        public IPV6Range()
        {
        }

        /// <summary>
        /// Parses any of the forms GetRange accepts; throws FormatException otherwise.
        /// </summary>
        public IPV6Range(string value)
        {
            Value = value;
        }

        /// <summary>
        /// A blank high end makes a range of low alone.
        /// </summary>
        public IPV6Range(string low, string high)
            : base(low, string.IsNullOrEmpty(high) || high.Trim().Length == 0 ? low : high)
        {
        }

        public IPV6Range(IPV6Range source)
            : base(source)
        {
        }

        public IPV6Range(byte[] low, byte[] high)
            : base(low, high)
        {
        }

        /// <summary>
        /// The range the text stands for, or null when it is no address form (a DNS name, say).
        /// </summary>
        public static IPV6Range GetRange(string value)
        {
            byte[] low, high;
            if (!TryParse(value, out low, out high))
                return null;
            return new IPV6Range(low, high);
        }

        public string Low
        {
            get { return LowAddress.ToString(); }
        }

        public string High
        {
            get { return HighAddress.ToString(); }
        }

        public bool RangeIsOnlyOne
        {
            get { return CompareBytes(m_low, m_high) == 0; }
        }

        [XmlText]
        public string Value
        {
            get { return RangeIsOnlyOne ? Low : Low + "-" + High; }
            set
            {
                byte[] low, high;
                if (!TryParse(value, out low, out high))
                    throw new FormatException(string.Format("'{0}' is not an IP address or range", value));
                SetBounds(low, high);
            }
        }

        public override object Clone()
        {
            return new IPV6Range(this);
        }

        public override object Clone(byte[] low, byte[] high)
        {
            return new IPV6Range(low, high);
        }

        #region parsing

        private static bool TryParse(string value, out byte[] low, out byte[] high)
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
    }
}
