/*
 * Native 802.11 layouts of the NDIS 5.1 wireless interface (ntddndis.h) that the Wi-Fi and
 * firewall drivers pass in their requests and replies: SSIDs, MAC addresses, the BSSID scan list
 * (a count followed by variable-length NDIS_WLAN_BSSID_EX entries, each followed by its
 * information elements) and the fixed information elements that open those elements.
 */
using System;
using System.Runtime.InteropServices;

namespace DALTALIX.Interfaces.Primitives
{
	public static class NDIS51
	{
		public const int NDIS_802_11_LENGTH_SSID = 32;
		public const int NDIS_802_11_LENGTH_RATES_EX = 16;

		public enum NETWORK_INFRASTRUCTURE
		{
			IBSS = 0,
			Infrastructure = 1,
			AutoUnknown = 2,
		}

		[StructLayout(LayoutKind.Sequential)]
		public class NDIS_802_11_MAC_ADDRESS
		{
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
			public byte[] addr = new byte[6];
		}

		/// <summary>
		/// An SSID: its length in bytes and up to 32 bytes of name.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public class NDIS_802_11_SSID
		{
			public uint SsidLength;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = NDIS_802_11_LENGTH_SSID)]
			public byte[] Ssid = new byte[NDIS_802_11_LENGTH_SSID];
		}

		/// <summary>
		/// Header of the scan list; NumberOfItems entries follow it.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public class NDIS_802_11_BSSID_LIST_EX
		{
			public uint NumberOfItems;
		}

		[StructLayout(LayoutKind.Sequential)]
		public class NDIS_802_11_CONFIGURATION_FH
		{
			public uint Length;
			public uint HopPattern;
			public uint HopSet;
			public uint DwellTime;
		}

		[StructLayout(LayoutKind.Sequential)]
		public class NDIS_802_11_CONFIGURATION
		{
			public uint Length;
			public uint BeaconPeriod;
			public uint ATIMWindow;
			public uint DSConfig;
			public NDIS_802_11_CONFIGURATION_FH FHConfig = new NDIS_802_11_CONFIGURATION_FH();
		}

		/// <summary>
		/// The fixed part of one scan list entry; Length is the size of the whole entry, and
		/// IELength bytes of information elements follow the fixed part.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public class NDIS_WLAN_BSSID_EX
		{
			public uint Length;
			public NDIS_802_11_MAC_ADDRESS MacAddress = new NDIS_802_11_MAC_ADDRESS();
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
			public byte[] Reserved = new byte[2];
			public NDIS_802_11_SSID Ssid = new NDIS_802_11_SSID();
			public uint Privacy;
			public int Rssi;
			public int NetworkTypeInUse;
			public NDIS_802_11_CONFIGURATION Configuration = new NDIS_802_11_CONFIGURATION();
			public NETWORK_INFRASTRUCTURE InfrastructureMode;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = NDIS_802_11_LENGTH_RATES_EX)]
			public byte[] SupportedRates = new byte[NDIS_802_11_LENGTH_RATES_EX];
			public uint IELength;
		}

		/// <summary>
		/// The fixed fields that open the information elements of a beacon.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public class NDIS_802_11_FIXED_IES
		{
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
			public byte[] Timestamp = new byte[8];
			public ushort BeaconInterval;
			public ushort Capabilities;
		}
	}
}
