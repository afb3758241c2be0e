/*
 * Describes one host-name rule as an XML-serializable object. It holds a domain name, optional
 * resolved addresses and flags that widen, require or invert the match, plus a weight that starts
 * at 1.
 */
using System.Linq;
using System.Xml.Serialization;
using DALTALIX.Set;

namespace DALTALIX
{
    public class DomainResolution
    {
		[XmlAttribute]
		public int Weight { get; set; } = 1;

		/// <summary>
		/// XmlSerializer needs this parameterless constructor to create instances when reading.
		/// </summary>
		public DomainResolution() {}

		public DomainResolution(DomainResolution that)
        {
            this.DomainName = that.DomainName;
            this.IsAnyIpAddress = that.IsAnyIpAddress;
            // Each address is rebuilt through the IPV6Range copy constructor, so the copy gets its
            // own array. A null array stays null.
            this.IpAddresses = (that.IpAddresses == null) 
                ? null 
                : that.IpAddresses.Select((addr) => new IPV6Range(addr)).ToArray();
            this.MustMatch = that.MustMatch;
            this.Negate = that.Negate;
			this.Weight = that.Weight;
        }

        /// <summary>
        /// The name of the host.
        /// </summary>
        [XmlAttribute]
        public string DomainName { get; set; }
        /// <summary>
        /// Set to 'true' to filter ANY traffic to port.
        /// </summary>
        [XmlAttribute]
        public bool IsAnyIpAddress { get; set; }
        /// <summary>
        /// List of IP addresses as returned by DNS, if known.
        /// </summary>
        [XmlArrayItem("IpAddress")]
        public IPV6Range[] IpAddresses { get; set; }
        /// <summary>
        /// Require resolution of the host's name.
        /// </summary>
        [XmlAttribute]
        public bool MustMatch { get; set; }

        /// <summary>
        /// Invert the sense of the match.
        /// </summary>
        [XmlAttribute]
        public bool Negate { get; set; }
	}
}
