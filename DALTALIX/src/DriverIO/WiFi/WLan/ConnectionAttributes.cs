/*
 * Snapshot of an interface's current association, copied from WLAN_CONNECTION_ATTRIBUTES: state
 * and mode, the associated SSID and BSSID, radio type, signal quality, receive and transmit rates,
 * and security settings. The constructor is private, so instances come only from FromWlanApi, and
 * Network.GetConnectionAttributes links each one to the network it was requested through.
 */
using System.Net.NetworkInformation;

namespace DALTALIX.DriverIO.WiFi.WLan
{
	public class ConnectionAttributes
	{
		public NetworkState State { get; set; }
		public ConnectionMode Mode { get; set; }
		public string ProfileName { get; set; }
		public string Ssid { get; set; }
		public BssType BssType { get; set; }
		/// <summary>
		/// The BSSID of the access point the interface is associated with; WlanDriver.GetBSSID
		/// reports this value.
		/// </summary>
		public PhysicalAddress MacAddress { get; set; }
		public PhyType PhyType { get; set; }
		public int PhyIndex { get; set; }
		public int SignalQuality { get; set; }
		public int ulRxRate { get; set; }
		public int ulTxRate { get; set; }
		public bool IsSecurityEnabled { get; set; }
		public AuthenticationAlgorithm DefaultAuthenticationAlgorithm { get; set; }
		public CipherAlgorithm DefaultCipherAlgorithm { get; set; }

		public Network Network
		{
			get { return _network; }
			internal set { _network = value; }
		}
		/// <summary>
		/// Both string forms are recomputed through Converter on every read, from the enum values.
		/// </summary>
		public string DefaultAuthenticationAlgorithmString
		{
			get
			{
				return Converter.GetAuthentication(DefaultAuthenticationAlgorithm);
			}
		}
		public string DefaultCipherAlgorithmString
		{
			get
			{
				return Converter.GetEncryption(DefaultCipherAlgorithm);
			}
		}

		private ConnectionAttributes()
		{ }

		/// <summary>
		/// IsSecurityEnabled is a nonzero test on bSecurityEnabled. Every enum field is a direct
		/// cast, so a value the managed enum does not name is kept as its number.
		/// </summary>
		internal static ConnectionAttributes FromWlanApi(Api.WLAN_CONNECTION_ATTRIBUTES original)
		{
			return new ConnectionAttributes
				   {
					   State = (NetworkState) original.isState,
					   Mode = (ConnectionMode) original.wlanConnectionMode,
					   ProfileName = original.strProfileName,
					   Ssid = original.wlanAssociationAttributes.dot11Ssid.SSID,
					   BssType = (BssType) original.wlanAssociationAttributes.dot11BssType,
					   MacAddress = new PhysicalAddress (original.wlanAssociationAttributes.dot11Bssid),
					   PhyType = (PhyType) original.wlanAssociationAttributes.dot11PhyType,
					   PhyIndex = original.wlanAssociationAttributes.uDot11PhyIndex,
					   SignalQuality = original.wlanAssociationAttributes.wlanSignalQuality,
					   ulRxRate = original.wlanAssociationAttributes.ulRxRate,
					   ulTxRate = original.wlanAssociationAttributes.ulTxRate,
					   IsSecurityEnabled = original.wlanSecurityAttributes.bSecurityEnabled != 0,
					   DefaultAuthenticationAlgorithm = (AuthenticationAlgorithm) original.wlanSecurityAttributes.dot11DefaultAuthAlgorithm,
					   DefaultCipherAlgorithm = (CipherAlgorithm) original.wlanSecurityAttributes.dot11DefaultCipherAlgorithm
                   };
        }

        private Network _network;
	}
}
