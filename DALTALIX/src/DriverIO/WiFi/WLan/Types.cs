/*
 * The managed names of the WLAN API values that Network, AccessPoint, NetworkDevice and
 * ConnectionAttributes expose. Each enum has the values of the API enum it is cast from, so a
 * cast keeps the meaning; Converter turns them into the display text and a centre frequency into
 * its channel number.
 */
using System;

namespace DALTALIX.DriverIO.WiFi.WLan
{
	public enum BssType
	{
		Infrastructure = Api.DOT11_BSS_TYPE.dot11_BSS_type_infrastructure,
		Independent = Api.DOT11_BSS_TYPE.dot11_BSS_type_independent,
		Any = Api.DOT11_BSS_TYPE.dot11_BSS_type_any,
	}

	public enum PhyType
	{
		Unknown = Api.DOT11_PHY_TYPE.dot11_phy_type_unknown,
		Fhss = Api.DOT11_PHY_TYPE.dot11_phy_type_fhss,
		Dsss = Api.DOT11_PHY_TYPE.dot11_phy_type_dsss,
		IrBaseband = Api.DOT11_PHY_TYPE.dot11_phy_type_irbaseband,
		Ofdm = Api.DOT11_PHY_TYPE.dot11_phy_type_ofdm,
		HrDsss = Api.DOT11_PHY_TYPE.dot11_phy_type_hrdsss,
		Erp = Api.DOT11_PHY_TYPE.dot11_phy_type_erp,
	}

	public enum AuthenticationAlgorithm
	{
		Open = Api.Dot11AuthenticationAlgorithm._80211_OPEN,
		SharedKey = Api.Dot11AuthenticationAlgorithm._80211_SHARED_KEY,
		WPA = Api.Dot11AuthenticationAlgorithm.WPA,
		WPA_PSK = Api.Dot11AuthenticationAlgorithm.WPA_PSK,
		WPA_NONE = Api.Dot11AuthenticationAlgorithm.WPA_NONE,
		RSNA = Api.Dot11AuthenticationAlgorithm.RSNA,
		RSNA_PSK = Api.Dot11AuthenticationAlgorithm.RSNA_PSK,
	}

	public enum CipherAlgorithm
	{
		None = Api.Dot11CipherAlgorithm.NONE,
		WEP40 = Api.Dot11CipherAlgorithm.WEP40,
		TKIP = Api.Dot11CipherAlgorithm.TKIP,
		CCMP = Api.Dot11CipherAlgorithm.CCMP,
		WEP104 = Api.Dot11CipherAlgorithm.WEP104,
		UseGroup = Api.Dot11CipherAlgorithm.WPA_USE_GROUP,
		WEP = Api.Dot11CipherAlgorithm.WEP,
	}

	public enum ConnectionMode
	{
		Profile = Api.WLAN_CONNECTION_MODE.wlan_connection_mode_profile,
		TemporaryProfile = Api.WLAN_CONNECTION_MODE.wlan_connection_mode_temporary_profile,
		DiscoverySecure = Api.WLAN_CONNECTION_MODE.wlan_connection_mode_discovery_secure,
		DiscoveryUnsecure = Api.WLAN_CONNECTION_MODE.wlan_connection_mode_discovery_unsecure,
		Auto = Api.WLAN_CONNECTION_MODE.wlan_connection_mode_auto,
		Invalid = Api.WLAN_CONNECTION_MODE.wlan_connection_mode_invalid,
	}

	public enum NetworkState
	{
		NotReady = Api.WLAN_INTERFACE_STATE.wlan_interface_state_not_ready,
		Connected = Api.WLAN_INTERFACE_STATE.wlan_interface_state_connected,
		AdHocNetworkFormed = Api.WLAN_INTERFACE_STATE.wlan_interface_state_ad_hoc_network_formed,
		Disconnecting = Api.WLAN_INTERFACE_STATE.wlan_interface_state_disconnecting,
		Disconnected = Api.WLAN_INTERFACE_STATE.wlan_interface_state_disconnected,
		Associating = Api.WLAN_INTERFACE_STATE.wlan_interface_state_associating,
		Discovering = Api.WLAN_INTERFACE_STATE.wlan_interface_state_discovering,
		Authenticating = Api.WLAN_INTERFACE_STATE.wlan_interface_state_authenticating,
	}

	/// <summary>
	/// dwFlags bits of an available network.
	/// </summary>
	[Flags]
	public enum AvailableNetworkFlags : uint
	{
		Connected = Api.WLAN_AVAILABLE_NETWORK_CONNECTED,
		HasProfile = Api.WLAN_AVAILABLE_NETWORK_HAS_PROFILE,
	}

	public static class Converter
	{
		public static string GetAuthentication(AuthenticationAlgorithm algorithm)
		{
			switch (algorithm)
			{
				case AuthenticationAlgorithm.Open: return "Open";
				case AuthenticationAlgorithm.SharedKey: return "Shared";
				case AuthenticationAlgorithm.WPA: return "WPA-Enterprise";
				case AuthenticationAlgorithm.WPA_PSK: return "WPA-Personal";
				case AuthenticationAlgorithm.WPA_NONE: return "WPA-None";
				case AuthenticationAlgorithm.RSNA: return "WPA2-Enterprise";
				case AuthenticationAlgorithm.RSNA_PSK: return "WPA2-Personal";
				default: return algorithm.ToString();
			}
		}

		public static string GetEncryption(CipherAlgorithm algorithm)
		{
			switch (algorithm)
			{
				case CipherAlgorithm.None: return "None";
				case CipherAlgorithm.WEP40:
				case CipherAlgorithm.WEP104:
				case CipherAlgorithm.WEP: return "WEP";
				case CipherAlgorithm.TKIP: return "TKIP";
				case CipherAlgorithm.CCMP: return "AES";
				default: return algorithm.ToString();
			}
		}

		/// <summary>
		/// The centre frequency is in kHz: 2412000 to 2472000 are channels 1 to 13 (5 MHz apart),
		/// 2484000 is channel 14, and the 5 GHz band counts 5 MHz steps from 5000 MHz. Anything
		/// else gives 0.
		/// </summary>
		public static int GetChannelFromFrequency(int frequency)
		{
			int mhz = frequency / 1000;
			if (mhz == 2484)
			{
				return 14;
			}
			if (mhz >= 2412 && mhz <= 2472)
			{
				return (mhz - 2407) / 5;
			}
			if (mhz >= 5000 && mhz <= 5900)
			{
				return (mhz - 5000) / 5;
			}
			return 0;
		}
	}
}
