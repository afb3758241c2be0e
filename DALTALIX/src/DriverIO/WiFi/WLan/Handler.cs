/*
 * A client session of the Windows WLAN service (wlanapi.dll): it opens a client handle on
 * construction and closes it on Dispose. Each query copies the API's reply out of the memory the
 * API allocated, frees that memory, and returns managed objects (NetworkDevice, Network,
 * AccessPoint, ConnectionAttributes). A failing call throws Win32Exception with the API's code.
 * ClientHandle.InUse records whether the WLAN service has answered in this process, which tells
 * callers that the operating system's WLAN client is the one in use.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace DALTALIX.DriverIO.WiFi.WLan
{
	public class Handler : IDisposable
	{
		/// <summary>
		/// The native client handle of one Handler.
		/// </summary>
		public sealed class ClientHandle : IDisposable
		{
			private IntPtr m_handle;

			/// <summary>
			/// True once any handle has been opened in this process.
			/// </summary>
			public static bool InUse { get; private set; }

			public ClientHandle()
			{
				int negotiatedVersion;
				uint ret = Api.WlanOpenHandle(Api.WLAN_API_VERSION, 0, out negotiatedVersion, out m_handle);
				if (ret != 0)
				{
					throw new Win32Exception((int)ret, "WlanOpenHandle");
				}
				InUse = true;
			}

			public IntPtr Handle { get { return m_handle; } }

			public void Dispose()
			{
				if (m_handle != IntPtr.Zero)
				{
					Api.WlanCloseHandle(m_handle, 0);
					m_handle = IntPtr.Zero;
				}
			}
		}

		private ClientHandle m_client;

		public Handler()
		{
			m_client = new ClientHandle();
		}

		public virtual void Dispose()
		{
			if (m_client != null)
			{
				m_client.Dispose();
				m_client = null;
			}
		}

		private static void Check(uint ret, string call)
		{
			if (ret != 0)
			{
				throw new Win32Exception((int)ret, call);
			}
		}

		/// <summary>
		/// Reads count records of type T that follow a header of headerSize bytes, then frees the
		/// API's memory.
		/// </summary>
		private static List<T> ReadList<T>(IntPtr list, int headerSize, int count)
		{
			List<T> result = new List<T>();
			try
			{
				int size = Marshal.SizeOf(typeof(T));
				for (int i = 0; i < count; i++)
				{
					result.Add((T)Marshal.PtrToStructure(IntPtr.Add(list, headerSize + i * size), typeof(T)));
				}
			}
			finally
			{
				Api.WlanFreeMemory(list);
			}
			return result;
		}

		public List<NetworkDevice> GetNetworkDevices()
		{
			IntPtr list;
			Check(Api.WlanEnumInterfaces(m_client.Handle, 0, out list), "WlanEnumInterfaces");
			int count = Marshal.ReadInt32(list);
			List<NetworkDevice> devices = new List<NetworkDevice>();
			foreach (Api.WlanInterfaceInfo info in ReadList<Api.WlanInterfaceInfo>(list, 2 * sizeof(int), count))
			{
				devices.Add(NetworkDevice.FromWlanApi(info));
			}
			return devices;
		}

		public List<Network> GetAvailableNetworks(Guid deviceGuid)
		{
			IntPtr list;
			Check(Api.WlanGetAvailableNetworkList(m_client.Handle, ref deviceGuid, 0, 0, out list), "WlanGetAvailableNetworkList");
			int count = Marshal.ReadInt32(list);
			List<Network> networks = new List<Network>();
			foreach (Api.WlanAvailableNetwork network in ReadList<Api.WlanAvailableNetwork>(list, 2 * sizeof(int), count))
			{
				networks.Add(Network.FromWlanApi(deviceGuid, network));
			}
			return networks;
		}

		/// <summary>
		/// The BSS entries of one network, given by its SSID and BSS type.
		/// </summary>
		public List<AccessPoint> GetAccessPoints(Guid deviceGuid, string ssid, BssType bssType, bool securityEnabled)
		{
			Api.DOT11_SSID dot11Ssid = new Api.DOT11_SSID();
			dot11Ssid.SSID = ssid ?? string.Empty;
			dot11Ssid.SSIDLength = dot11Ssid.SSID.Length;
			IntPtr pSsid = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Api.DOT11_SSID)));
			try
			{
				Marshal.StructureToPtr(dot11Ssid, pSsid, false);
				IntPtr list;
				Check(Api.WlanGetNetworkBssList(m_client.Handle, ref deviceGuid, pSsid, (Api.DOT11_BSS_TYPE)bssType, securityEnabled, 0, out list),
					"WlanGetNetworkBssList");
				int count = Marshal.ReadInt32(list, sizeof(uint));
				List<AccessPoint> accessPoints = new List<AccessPoint>();
				foreach (Api.WLAN_BSS_ENTRY entry in ReadList<Api.WLAN_BSS_ENTRY>(list, 2 * sizeof(uint), count))
				{
					accessPoints.Add(AccessPoint.FromWlanApi(entry));
				}
				return accessPoints;
			}
			finally
			{
				Marshal.FreeHGlobal(pSsid);
			}
		}

		public ConnectionAttributes GetConnectionAttributes(Guid deviceGuid)
		{
			int size;
			IntPtr data = IntPtr.Zero;
			Check(Api.WlanQueryInterface(m_client.Handle, ref deviceGuid, Api.WLAN_INTF_OPCODE.wlan_intf_opcode_current_connection,
				IntPtr.Zero, out size, ref data, IntPtr.Zero), "WlanQueryInterface");
			try
			{
				return ConnectionAttributes.FromWlanApi((Api.WLAN_CONNECTION_ATTRIBUTES)Marshal.PtrToStructure(data, typeof(Api.WLAN_CONNECTION_ATTRIBUTES)));
			}
			finally
			{
				Api.WlanFreeMemory(data);
			}
		}

		public void Scan(Guid deviceGuid)
		{
			IntPtr rawData;
			Check(Api.WlanScan(m_client.Handle, ref deviceGuid, IntPtr.Zero, out rawData, 0), "WlanScan");
		}

		public void Disconnect(Guid deviceGuid)
		{
			Check(Api.WlanDisconnect(m_client.Handle, ref deviceGuid, 0), "WlanDisconnect");
		}

		/// <summary>
		/// Connects by discovery, without a profile: secure discovery unless the network is open
		/// and unencrypted.
		/// </summary>
		public void Connect(Guid deviceGuid, string ssid, BssType bssType, AuthenticationAlgorithm authentication, CipherAlgorithm cipher)
		{
			Api.DOT11_SSID dot11Ssid = new Api.DOT11_SSID();
			dot11Ssid.SSID = ssid ?? string.Empty;
			dot11Ssid.SSIDLength = dot11Ssid.SSID.Length;
			IntPtr pSsid = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Api.DOT11_SSID)));
			try
			{
				Marshal.StructureToPtr(dot11Ssid, pSsid, false);
				bool secure = authentication != AuthenticationAlgorithm.Open || cipher != CipherAlgorithm.None;
				Api.WLAN_CONNECTION_PARAMETERS parameters = new Api.WLAN_CONNECTION_PARAMETERS
				{
					wlanConnectionMode = secure ? Api.WLAN_CONNECTION_MODE.wlan_connection_mode_discovery_secure
						: Api.WLAN_CONNECTION_MODE.wlan_connection_mode_discovery_unsecure,
					strProfile = null,
					pDot11Ssid = pSsid,
					pDesiredBssidList = IntPtr.Zero,
					dot11BssType = (Api.DOT11_BSS_TYPE)bssType,
					dwFlags = 0,
				};
				Check(Api.WlanConnect(m_client.Handle, ref deviceGuid, ref parameters, IntPtr.Zero), "WlanConnect");
			}
			finally
			{
				Marshal.FreeHGlobal(pSsid);
			}
		}

		public void ConnectByProfile(Guid deviceGuid, string profileName)
		{
			Api.WLAN_CONNECTION_PARAMETERS parameters = new Api.WLAN_CONNECTION_PARAMETERS
			{
				wlanConnectionMode = Api.WLAN_CONNECTION_MODE.wlan_connection_mode_profile,
				strProfile = profileName,
				pDot11Ssid = IntPtr.Zero,
				pDesiredBssidList = IntPtr.Zero,
				dot11BssType = Api.DOT11_BSS_TYPE.dot11_BSS_type_any,
				dwFlags = 0,
			};
			Check(Api.WlanConnect(m_client.Handle, ref deviceGuid, ref parameters, IntPtr.Zero), "WlanConnect");
		}

		/// <summary>
		/// The profile's XML.
		/// </summary>
		public string GetProfile(Guid deviceGuid, string profileName)
		{
			IntPtr xml;
			uint flags = 0;
			uint access = 0;
			Check(Api.WlanGetProfile(m_client.Handle, ref deviceGuid, profileName, IntPtr.Zero, out xml, ref flags, ref access), "WlanGetProfile");
			try
			{
				return Marshal.PtrToStringUni(xml);
			}
			finally
			{
				Api.WlanFreeMemory(xml);
			}
		}

		public void WlanDeleteProfile(Guid deviceGuid, string profileName)
		{
			Check(Api.WlanDeleteProfile(m_client.Handle, ref deviceGuid, profileName, IntPtr.Zero), "WlanDeleteProfile");
		}

		/// <summary>
		/// Shows the Windows dialog that edits the profile, on its connection page.
		/// </summary>
		public static void WlanUIEditProfile(Guid deviceGuid, string profileName)
		{
			int reason = 0;
			Check(Api.WlanUIEditProfile(Api.WLAN_API_VERSION, profileName, ref deviceGuid, IntPtr.Zero,
				Api.WL_DISPLAY_PAGES.WLConnectionPage, IntPtr.Zero, ref reason), "WlanUIEditProfile");
		}
	}
}
