/*
 * Holds one access-point BSS entry reported by the WLAN API, converted into managed types;
 * Network.GetAccessPoints sets the Network back-reference after FromWlanApi builds the entry.
 */
using System;
using System.Net.NetworkInformation;


namespace DALTALIX.DriverIO.WiFi.WLan
{
	public class AccessPoint
	{
		public string Ssid { get; set; }
		public int PhyId { get; set; }
		public PhysicalAddress MacAddress { get; set; }
		public BssType BssType { get; set; }
		public PhyType PhyType { get; set; }
		public int Rssi { get; set; }
		public int LinkQuality { get; set; }
		public bool InRegDomain { get; set; }

		public ushort BeaconPeriod { get; set; }
		public ulong Timestamp { get; set; }
		public DateTime HostTimestamp { get; set; }

		public ushort CapabilityInformation { get; set; }

		public int CenterFrequency { get; set; }
		/// <summary>
		/// Computed from CenterFrequency on every read rather than stored.
		/// </summary>
		public int Channel
		{
			get { return Converter.GetChannelFromFrequency (CenterFrequency); }
		}
		public double[] RateSetInMbps { get; set; }
		public object Geolocation { get; set; }
		public Network Network
		{
			get { return _network; }
			internal set { _network = value; }
		}

		private AccessPoint ()
		{ }

		/// <summary>
		/// HostTimestamp is read as a Windows FILETIME in UTC, while the 802.11 Timestamp is kept
		/// as the raw counter.
		/// </summary>
		internal static AccessPoint FromWlanApi (Api.WLAN_BSS_ENTRY original)
		{
			var ap = new AccessPoint
					 {
						 BeaconPeriod = original.usBeaconPeriod,
						 BssType = (BssType) original.dot11BssType,
						 CapabilityInformation = original.usCapabilityInformation,
						 CenterFrequency = original.ulChCenterFrequency,
						 HostTimestamp = DateTime.FromFileTimeUtc((long) original.ullHostTimestamp),
						 InRegDomain = original.bInRegDomain,
						 LinkQuality = original.uLinkQuality,
						 MacAddress = new PhysicalAddress (original.dot11Bssid),
						 PhyId = original.uPhyId,
						 PhyType = (PhyType) original.dot11BssPhyType,
						 Rssi = original.lRssi,
						 Ssid = original.dot11Ssid.SSID,
						 Timestamp = original.ullTimestamp,
						 RateSetInMbps = new double[original.wlanRateSet.uRateSetLength / sizeof (ushort)],
					 };

			// Bit 15 of each rate entry is masked off and the rest is halved to give Mbps, so
			// 0x8016 becomes 22 × 0.5 = 11. Only the entries covered by the uRateSetLength bytes are read.
			for (var i = 0; i < ap.RateSetInMbps.Length; i++)
				ap.RateSetInMbps [i] = (original.wlanRateSet.usRateSet [i] & 0x7fff) * 0.5;

			return ap;
		}
		private Network _network;
	}
}
