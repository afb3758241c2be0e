/*
 * One unicast address of an adapter with its IPv4 mask and where it came from (DHCP or not);
 * written to and read from an Address element (Value, Mask, Origin).
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Xml;

namespace DALTALIX.Network
{
    public class NICUnicastAddress
    {
        public NICUnicastAddress()
        {
            Address = IPAddress.None;
            IPv4Mask = null;
            PrefixOrigin = PrefixOrigin.Other;
        }

        public NICUnicastAddress(IPAddress address, IPAddress mask, PrefixOrigin origin)
        {
            Address = address;
            IPv4Mask = mask;
            PrefixOrigin = origin;
        }

        public IPAddress Address { get; set; }

        /// <summary>
        /// Null for IPv6 addresses and when the mask is unknown.
        /// </summary>
        public IPAddress IPv4Mask { get; set; }

        public PrefixOrigin PrefixOrigin { get; set; }

        public override string ToString()
        {
            return IPv4Mask != null ?
                string.Format("{0}/{1} ({2})", Address, IPv4Mask, PrefixOrigin) :
                string.Format("{0} ({1})", Address, PrefixOrigin);
        }

        public XmlNode AddXml(XmlNode parent, string name)
        {
            XmlNode node = XmlHelper.AddElement(name, string.Empty, parent, null);
            XmlHelper.AddAttribute<string>("Value", Address.ToString(), node);
            if (IPv4Mask != null)
            {
                XmlHelper.AddAttribute<string>("Mask", IPv4Mask.ToString(), node);
            }
            XmlHelper.AddAttribute<string>("Origin", PrefixOrigin.ToString(), node);
            return node;
        }

        /// <summary>
        /// Reads the element the reader stands on; a missing or bad value leaves IPAddress.None.
        /// </summary>
        public void ReadXmlData(XmlReader reader)
        {
            IPAddress value;
            Address = IPAddress.TryParse(reader.GetAttribute("Value") ?? string.Empty, out value) ? value : IPAddress.None;
            IPv4Mask = IPAddress.TryParse(reader.GetAttribute("Mask") ?? string.Empty, out value) ? value : null;
            PrefixOrigin origin;
            PrefixOrigin = Enum.TryParse(reader.GetAttribute("Origin") ?? string.Empty, true, out origin) ? origin : PrefixOrigin.Other;
        }
    }
}
