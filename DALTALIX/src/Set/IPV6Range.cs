/*
 * An IP range written as policy text (any form ExIPRange.TryParse reads: "10.1.2.3",
 * "10.1.0.0/16", "fe80::/64", "10.1.0.0/255.255.0.0", "10.1.1.1-10.1.1.20", "10.1.*.*").
 * Despite the name it holds either family. Value is the text form and the only member XML
 * serialization writes.
 */
using System;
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
            : base(low, high)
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
    }
}
