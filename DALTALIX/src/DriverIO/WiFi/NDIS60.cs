/*
 * Native 802.11 layouts of the NDIS 6.0 native Wi-Fi interface (windot11.h) that the Wi-Fi
 * driver returns for its adapter OID requests: the BSS list (a byte array of DOT11_BSS_ENTRY
 * records, each followed by its information elements), the information element header and the
 * RSN and WPA elements the security is read from, SSIDs, MAC address lists and the extensible
 * station capabilities.
 */
using System;
using System.Runtime.InteropServices;

namespace DALTALIX.Interfaces.Primitives
{
	public static class NDIS60
	{
		public const int DOT11_SSID_MAX_LENGTH = 32;

		public enum DOT11_BSS_TYPE
		{
			infrastructure = 1,
			independent = 2,
			any = 3,
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct NDIS_OBJECT_HEADER
		{
			public byte Type;
			public byte Revision;
			public ushort Size;
		}

		[StructLayout(LayoutKind.Sequential)]
		public class DOT11_MAC_ADDRESS
		{
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
			public byte[] addr = new byte[6];
		}

		/// <summary>
		/// Header of a MAC address list; the addresses follow it.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public class DOT11_MAC_ADDRESS_LIST
		{
			public NDIS_OBJECT_HEADER Header;
			public uint uNumOfEntries;
			public uint uTotalNumOfEntries;
		}

		[StructLayout(LayoutKind.Sequential)]
		public class DOT11_SSID
		{
			public uint uSSIDLength;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = DOT11_SSID_MAX_LENGTH)]
			public byte[] ucSSID = new byte[DOT11_SSID_MAX_LENGTH];
		}

		/// <summary>
		/// Header of a byte array; uNumOfBytes bytes follow it.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public class DOT11_BYTE_ARRAY
		{
			public NDIS_OBJECT_HEADER Header;
			public uint uNumOfBytes;
			public uint uTotalNumOfBytes;
		}

		/// <summary>
		/// One BSS of the scan list; uBufferLength bytes of information elements follow it. The
		/// PHY specific part is the centre frequency (or the FHSS hop data) and is not read.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public class DOT11_BSS_ENTRY
		{
			public uint uPhyId;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
			public uint[] PhySpecificInfo = new uint[3];
			public DOT11_MAC_ADDRESS dot11BSSID = new DOT11_MAC_ADDRESS();
			public DOT11_BSS_TYPE dot11BSSType;
			public int lRSSI;
			public uint uLinkQuality;
			public byte bInRegDomain;
			public ushort usBeaconPeriod;
			public ulong ullTimestamp;
			public ulong ullHostTimestamp;
			public ushort usCapabilityInformation;
			public int uBufferLength;
		}

		/// <summary>
		/// Type and length of one information element; Length bytes of body follow.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public class DOT11_IETLV
		{
			public byte Type;
			public byte Length;
		}

		/// <summary>
		/// Start of the RSN element body: its version and the group cipher suite (OUI and type).
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public class DOT11_IE_RSN_HEADER
		{
			public ushort version;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
			public byte[] groupCipher = new byte[4];
		}

		/// <summary>
		/// Start of the WPA vendor element body (OUI 00-50-F2 type 1): version, multicast suite
		/// and the count of the unicast suites that follow.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public class DOT11_IE_211
		{
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
			public byte[] oui = new byte[4];
			public ushort version;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
			public byte[] multicast = new byte[4];
			public ushort unicastCount;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public class DOT11_IE_211_UNICAST
		{
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
			public byte[] oui = new byte[4];
		}

		[StructLayout(LayoutKind.Sequential)]
		public class DOT11_EXTSTA_CAPABILITY
		{
			public NDIS_OBJECT_HEADER Header;
			public uint uScanSSIDListSize;
			public uint uDesiredBSSIDListSize;
			public uint uDesiredSSIDListSize;
			public uint uExcludedMacAddressListSize;
			public uint uPrivacyExemptionListSize;
			public uint uKeyMappingTableSize;
			public uint uDefaultKeyTableSize;
			public uint uWEPKeyValueMaxLength;
			public uint uPMKIDCacheSize;
			public uint uMaxNumPerSTADefaultKeyTables;
		}
	}
}
