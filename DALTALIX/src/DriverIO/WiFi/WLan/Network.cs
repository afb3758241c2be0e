/*
 * Represents one available network seen by a WLAN interface, copied from the API's
 * available-network record together with the interface GUID it was seen on. Listing access points,
 * reading, deleting or connecting by profile and fetching connection attributes each open a
 * short-lived Handler, call it with that GUID and dispose it, so a Network holds no open handle.
 * All fields are a snapshot taken when the list was fetched: IsConnected and HasProfile do not
 * refresh.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;

using static DALTALIX.DriverIO.WiFi.WLan.Api;

namespace DALTALIX.DriverIO.WiFi.WLan
{
	public class Network
	{
		/// <summary>
		/// Profile name associated with network if user profile exists
		/// </summary>
		public string ProfileName { get; set; }

		public string Ssid { get; set; }
		public BssType BssType { get; set; }
		public int NumberOfBssids { get; set; }
		public bool IsNetworkConnectable { get; set; }

		public long NotConnectableReason { get; set; }

		public int NumberOfPhyTypes { get; set; }
		public List<PhyType> PhyTypes { get; set; }

		public bool HasMorePhyTypes { get; set; }

		public int SignalQuality { get; set; }

		public bool IsSecurityEnabled { get; set; }
		public AuthenticationAlgorithm DefaultAuthenticationAlgorithm { get; set; }
		public CipherAlgorithm DefaultCipherAlgorithm { get; set; }

		public bool IsConnected { get; set; }

		public bool HasProfile { get; set; }

		private Network()
		{ }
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
        internal static Network FromWlanApi(Guid deviceGuid, WlanAvailableNetwork original)
		{
			var n = new Network
			{
				_deviceGuid = deviceGuid,
				BssType = (BssType) original.dot11BssType,
				DefaultAuthenticationAlgorithm = (AuthenticationAlgorithm) original.dot11DefaultAuthAlgorithm,
				DefaultCipherAlgorithm = (CipherAlgorithm) original.dot11DefaultCipherAlgorithm,
				HasMorePhyTypes = original.bMorePhyTypes != 0,
				IsNetworkConnectable = original.bNetworkConnectable != 0,
				IsSecurityEnabled = original.bSecurityEnabled != 0,
				IsConnected = (original.dwFlags & (uint) AvailableNetworkFlags.Connected) != 0,
				HasProfile = (original.dwFlags & (uint) AvailableNetworkFlags.HasProfile) != 0,
				NotConnectableReason = original.wlanNotConnectableReason,
				NumberOfBssids = original.uNumberOfBssids,
				NumberOfPhyTypes = original.uNumberOfPhyTypes,
				ProfileName = original.strProfileName,
				SignalQuality = original.wlanSignalQuality,
				Ssid = original.dot11Ssid.SSID
			};
			// Entries that are unknown or ANY are dropped, so PhyTypes can hold fewer items than
			// NumberOfPhyTypes.
			n.PhyTypes = new List<PhyType>();
			foreach (DOT11_PHY_TYPE pt in original.dot11PhyTypes)
			{
				if (pt != DOT11_PHY_TYPE.dot11_phy_type_unknown && pt != DOT11_PHY_TYPE.dot11_phy_type_ANY)
					n.PhyTypes.Add((PhyType) pt);
			}
			return n;
		}

		/// <summary>
		/// Requests the BSS entries that match this network's SSID, BSS type and security setting
		/// on its interface, then points each access point back at this Network.
		/// </summary>
		public List<AccessPoint> GetAccessPoints()
		{
			using (var client = new Handler())
			{
				var accessPoints = client.GetAccessPoints(_deviceGuid, Ssid, BssType, IsSecurityEnabled);
				accessPoints.ForEach(ap => ap.Network = this);
				return accessPoints;
			}
		}


		/// <summary>
		/// GetProfile, DeleteProfile and EditProfile all throw InvalidOperationException when
		/// HasProfile is false, before any handle is opened.
		/// </summary>
		public string GetProfile()
		{
			if (!HasProfile) throw new InvalidOperationException("This network does not have a profile.");
			string profile;
			using (var client = new Handler())
			{
				profile = client.GetProfile(_deviceGuid, ProfileName);
			}
			return profile;
		}

		public ConnectionAttributes GetConnectionAttributes()
		{
			using (var client = new Handler())
			{
				// IsConnected is the flag read when the list was fetched. A network that was not
				// connected then returns null, which is why WlanDriver.GetBSSID only calls this on
				// a connected network.
				if (IsConnected)
				{
					var ca = client.GetConnectionAttributes(_deviceGuid);
					ca.Network = this;
					return ca;
				}
				return null;
			}
		}

		public void Connect()
		{
			using (var client = new Handler())
			{
				// With a stored profile the connection is made by profile name. Otherwise the
				// SSID, BSS type and default authentication and cipher algorithms are passed
				// instead.
				if (HasProfile) client.ConnectByProfile(_deviceGuid, ProfileName);
				else
					client.Connect(_deviceGuid, Ssid, BssType, DefaultAuthenticationAlgorithm, DefaultCipherAlgorithm);
			}
		}

		public void DeleteProfile()
		{
			if (!HasProfile) throw new InvalidOperationException("This network does not have a profile.");
			using (var client = new Handler())
			{
				client.WlanDeleteProfile(_deviceGuid, ProfileName);
			}
		}

		public void EditProfile()
		{
			if (!HasProfile) throw new InvalidOperationException("This network does not have a profile.");
			Handler.WlanUIEditProfile(_deviceGuid, ProfileName);
		}


		public override int GetHashCode()
		{
			unchecked
			{
				int hash = _deviceGuid.GetHashCode();
				hash = hash * 31 + (Ssid == null ? 0 : Ssid.GetHashCode());
				hash = hash * 31 + BssType.GetHashCode();
				hash = hash * 31 + IsSecurityEnabled.GetHashCode();
				return hash;
			}
		}

		/// <summary>
		/// Two networks are equal when their interface GUID, SSID, BSS type, security flag,
		/// connectability and both default algorithms match; profile, signal and connected state
		/// are ignored. Anything that is not a Network, including null, falls through to reference
		/// equality and compares false.
		/// </summary>
		public override bool Equals(object obj)
		{
			var net = obj as Network;

			if (net != null)
			{
				return _deviceGuid == net._deviceGuid && BssType == net.BssType &&
					DefaultAuthenticationAlgorithm == net.DefaultAuthenticationAlgorithm &&
					DefaultCipherAlgorithm == net.DefaultCipherAlgorithm &&
					IsNetworkConnectable == net.IsNetworkConnectable && IsSecurityEnabled == net.IsSecurityEnabled &&
					Ssid == net.Ssid;
			}
			return base.Equals(obj);
		}

		#region Private Fields

		/// <summary>
		/// Set only by FromWlanApi; every Handler call this class makes targets this interface.
		/// </summary>
		private Guid _deviceGuid;

		#endregion // Private Fields
	}
}
