/*
 * Describes one WLAN interface by GUID, description and state, and offers scan, network listing
 * and disconnect, each opening and disposing its own Handler.
 */
using System;
using System.Collections.Generic;

namespace DALTALIX.DriverIO.WiFi.WLan
{
	public class NetworkDevice
	{
		public Guid DeviceGuid { get; set; }
		public string Description { get; set; }
		/// <summary>
		/// The API interface state cast to NetworkState; WlanDriver.WIFIAdapters copies it into
		/// FilterState as a number.
		/// </summary>
		public NetworkState State { get; set; }

		private NetworkDevice()
		{ }

		internal static NetworkDevice FromWlanApi(Api.WlanInterfaceInfo original)
		{
			return new NetworkDevice
				   {
					   DeviceGuid = original.InterfaceGuid,
					   Description = original.strInterfaceDescription,
					   State = (NetworkState) original.isState
				   };
		}

		public void Scan()
		{
			using (var client = new Handler())
			{
				client.Scan(DeviceGuid);
			}
		}

		public List<Network> GetAvailableNetworks()
		{
			using (var client = new Handler())
			{
				return client.GetAvailableNetworks(DeviceGuid);
			}
		}

		public void Disconnect()
		{
			using (var client = new Handler())
			{
				client.Disconnect(DeviceGuid);
			}
		}
	}
}
