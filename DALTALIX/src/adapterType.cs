using System.Xml.Serialization;
namespace DALTALIX
{
	/// <summary>
	/// Enumerates the types of network adapters that can be managed
	/// </summary>
	public enum adapterType
	{
		/// <summary>
		/// All types of network adapters should be managed
		/// </summary>
		[XmlEnum("All")]
		all = 0,
		/// <summary>
		/// Only wireless network adapters should be managed
		/// </summary>
		[XmlEnum("Wireless")]
		wireless = 1, // WiFi
		/// <summary>
		/// Only wired network adapters should be managed
		/// </summary>
		[XmlEnum("Wired")]
		wired = 2, // 802.3
		/// <summary>
		/// Only analog modem adapters should be managed
		/// </summary>
		[XmlEnum("Dialup")]
		modem = 3, // Dialup
		/// <summary>
		/// No network adapter types should be managed
		/// </summary>
		[XmlEnum("None")]
		none = 4,
		/// <summary>
		/// Indicates that no adapter type was indicated in policy
		/// </summary>
		[XmlEnum("Unknown")]
		unknown = 5,
		/// <summary>
		/// Only virtual network adapters should be managed
		/// </summary>
		[XmlEnum("Virtual")]
		virtualAdapter = 6,

		// Other spellings of the same types, as policy and hardware code name them
		[XmlIgnore]
		ALL = all,
		[XmlIgnore]
		WIRELESS = wireless,
		[XmlIgnore]
		WIRED = wired,
		[XmlIgnore]
		DIALUP = modem,
		[XmlIgnore]
		dialup = modem,
		[XmlIgnore]
		UNKNOWN = unknown,
		[XmlIgnore]
		VIRTUAL = virtualAdapter,
		[XmlIgnore]
		virt = virtualAdapter,
	}
}
