/*
 * Adapts the Native Wifi client, inherited from WLan.Handler, to the firewall's IWiFiDriver
 * interface, turning interfaces, available networks and their BSS entries into WiFiAdapterInfo and
 * BSSIDInfo records. Adapters are addressed by a device name of the form \DEVICE\{guid}; every
 * per-device call strips the first eight characters and parses the rest as the interface GUID. The
 * filtering, event-registration and disassociation members do nothing and report success. Events
 * come instead from the nested EventProducer, which polls adapters on a timer and posts add,
 * delete and connection-change events by comparing each poll with the one before.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DALTALIX.DriverIO.Firewall;
using DALTALIX.DriverIO.WiFi.WLan;
using DALTALIX.Event;
using DALTALIX.Log;
using DALTALIX.WiFi;
using System.Net.NetworkInformation;
using System.Timers;
using NDIS_MEDIA_STATE = DALTALIX.DriverIO.Firewall.CONST.NDIS_MEDIA_STATE;


namespace DALTALIX.DriverIO.WiFi
{
	/// <summary>
	/// Each instance keeps its own global flags and excluded MAC list in memory, and neither is
	/// passed to the WLAN API.
	/// </summary>
	public class WlanDriver : WLan.Handler, IWiFiDriver
	{
		public WlanDriver (string Description)
		{
            objectName = Description;
		}

		private string objectName;

		/// <summary>
		/// Returns true if OS wlan api is being used, otherwise legacy WiFi client is used.
		/// </summary>
		public static bool InUse { get { return WLan.Handler.ClientHandle.InUse; } }

		/// <summary>
		/// Appends one entry per WLAN interface and never clears the list first. The \DEVICE\ plus
		/// GUID name built here is the form the other members expect. FilterState carries the
		/// interface's NetworkState as a number, and the packet counters are always zero.
		/// </summary>
		public void WIFIAdapters (List<WiFiAdapterInfo> list)
		{
			var networkDevices = GetNetworkDevices ();
            foreach (var networkDevice in networkDevices)
			{
				var adapter = new WiFiAdapterInfo
				{
					AdapterId = networkDevice.DeviceGuid.ToString (),
					DeviceName = @"\DEVICE\" + networkDevice.DeviceGuid.ToString (),
					FilterState = (uint) networkDevice.State,
					FriendlyName = networkDevice.Description,
					PacketsReceived = 0,
					PacketsSent = 0
				};
				list.Add (adapter);
			}
		}

		public bool HasFilteredApList
		{
			get { return false; }
		}
		public void FilteredAPList (string deviceName, out List<BSSIDInfo> infoList)
		{
			UnfilteredAPList (deviceName, out infoList);
		}

		public int AdapterConnectionStatus (string deviceName, out NDIS_MEDIA_STATE state)
		{
			state = NDIS_MEDIA_STATE.Unknown;

			// \DEVICE\ is eight characters, so a name no longer than that has no GUID and the
			// state stays Unknown. A longer suffix that is not a GUID makes the Guid constructor
			// throw FormatException.
			if (deviceName.Length <= 8) return 0;
			var deviceGuid = new Guid (deviceName.Substring (8));
			var networks = GetAvailableNetworks (deviceGuid);

            // Reports Connected when any listed network on the adapter has the connected flag,
            // otherwise Disconnected. An adapter with no listed networks therefore reports
            // Disconnected.
            state = networks.Any(network => network.IsConnected) ? NDIS_MEDIA_STATE.Connected : NDIS_MEDIA_STATE.Disconnected;

			return 0;
		}


		public void GetSSID (string deviceName, out string ssid)
		{
			ssid = null;

			if (deviceName.Length <= 8) return;
			var deviceGuid = new Guid (deviceName.Substring (8));
			var networks = GetAvailableNetworks (deviceGuid);
			// Prefers the connected network's SSID and falls back to the first network listed. An
			// empty list gives an empty string; only a too-short device name leaves ssid null.
			var net = networks.FirstOrDefault (n => n.IsConnected) ?? networks.FirstOrDefault ();
			if (net != null) ssid = net.Ssid ?? "";
			else
				ssid = "";
		}

		public void GetBSSID (string deviceName, out PhysicalAddress address)
		{
			address = PhysicalAddress.None;
			if (deviceName.Length <= 8) return;
			var deviceGuid = new Guid (deviceName.Substring (8));
			// Only a connected network has connection attributes; their MacAddress is the BSSID of
			// the associated access point. In every other case the result stays
			// PhysicalAddress.None.
			var net = GetAvailableNetworks (deviceGuid).FirstOrDefault (n => n.IsConnected);
			if (net != null)
			{
				var ca = net.GetConnectionAttributes ();
				address = ca.MacAddress;
			}
			else
				address = PhysicalAddress.None;
		}

		public uint GetVersion ()
		{
			return 0;
		}

		public void UnfilteredAPList (string deviceName, out List<BSSIDInfo> infoList)
		{
			infoList = new List<BSSIDInfo> ();

			if (deviceName.Length <= 8) return;
			var deviceGuid = new Guid (deviceName.Substring (8));
			var networks = GetAvailableNetworks (deviceGuid);
			// Flattens every BSS entry of every network into one list, and each GetAccessPoints
			// call opens its own client handle. Both security levels are fixed at secure rather
			// than read from the network.
			foreach (var net in networks)
			{
				foreach (var ap in net.GetAccessPoints ())
				{
					var bi = new BSSIDInfo
					{
						// Network Attributes
						AdapterId = deviceName.Substring (8), // AP GUID
						infrastructure = (InfrastructureMode) net.BssType, // AP Infrastructure mode
						multicastSecurity = SecurityLevel.secure,
						unicastSecurity = SecurityLevel.secure,
						Privacy = net.IsSecurityEnabled, // AP Privacy Enabled?

						// Access Point Attributes
						RSSI = ap.Rssi,	// AP Signal strength
						SSID = ap.Ssid, // AP Name
						Timestamp = ap.HostTimestamp, // AP Beacon time
						mac = ap.MacAddress // AP identifer
					};


					// Don't return duplicates
					if (infoList.Find (i => i.mac.Equals (bi.mac)) == null) infoList.Add (bi);
				}
			}
		}

		public uint GetGlobalFlags ()
		{
			return flags;
		}
		public void SetGlobalFlags (uint Flags)
		{
			flags = Flags;
		}

		// Always return open so a disconnect firewall does not close (for now)
		public uint GetNDISVersion ()
		{
			return 0;
		}

		public int GetExtSTACapability (string deviceName, out EXTSTA_CAPABILITY capability)
		{
			capability = new EXTSTA_CAPABILITY ();
			return 0;
		}

		public int GetExcludedMacAddresses (
			string deviceName,
			out List<PhysicalAddress> macList)
		{
			// The list is copied in both directions, so later changes to the caller's list or to
			// the returned list never reach the stored one.
			macList = new List<PhysicalAddress>(excludedMacList);
			return 0;
		}

		public int SetExcludedMacAddresses (
			string deviceName,
			List<PhysicalAddress> macList)
		{
			excludedMacList = new List<PhysicalAddress>(macList);
			return 0;
		}

		public void GetAPFilter (string deviceName, out uint filterState, out uint connectState, out List<APFilter> filterList)
		{
			filterState = 0;
			connectState = 0;
			filterList = new List<APFilter> ();
		}

		public void SetAPFilter (string deviceName, uint filterState, uint connectState, List<APFilter> filterList)
		{
			//Unsupported legacy call
		}

		public int Disassociate (string deviceName)
		{
			// No requests to disconnect for now
			return 0;
		}

		public void RegisterEventHandler(EventHandlerDelegate handler) { }

		public void DeregisterEventHandler(EventHandlerDelegate handler) { }

		public void RegisterForEvents() { }

		public void DeregisterForEvents() { }

		public bool WaitForEvent(int timeout)
		{
			return false;
		}

		public void HandleEvents()
		{
		}

		/// <summary>
		/// Holds whatever SetGlobalFlags last stored, and is zero until then.
		/// </summary>
		private uint flags;

		private static EventProducer eventProducer;
		/// <summary>
		/// Runs once, before the first use of WlanDriver. The shared EventProducer is created only
		/// when Factory.WlanDriverRequired() returns true; otherwise eventProducer stays null and
		/// no polling happens.
		/// </summary>
		static WlanDriver()
		{
			// Initialise and start network monitoning for wifi events
			if (Factory.WlanDriverRequired())
			{
				eventProducer = new EventProducer();
			}
		}

		// The supplied mac addresses are ignored
		private List<PhysicalAddress> excludedMacList = new List<PhysicalAddress>();

		// This event producer provides the driver I'O functionality currently expected by the firewall:
		// - Generating events when events occur that that are ignored by the firewall
		// - Reading the network state when the current firewall open state is checked.
		internal class EventProducer : IEventProducer
		{
			/// <summary>
			/// The producer polls through its own WlanDriver instance, separate from any instance
			/// the firewall creates.
			/// </summary>
			private readonly WlanDriver driver = new WlanDriver("WlanDriver.EventProducer");

			public EventProducer()
			{
				// eventInterval is set by the static constructor, which runs before this
				// constructor. A value of zero creates no timer, so no events are ever posted.
				// Otherwise Elapsed is raised on thread-pool threads every eventInterval
				// milliseconds.
				if (eventInterval > 0)
				{
					timer = new Timer { AutoReset = true, Interval = eventInterval, Enabled = true };
					timer.Elapsed += SimulateEvents;
					timer.Start();
				}
			}

			// Send a trigger for any non-disconnected wifi adapter.
			private void WiFiFilterTrigger(WiFiAdapterInfo adapter)
			{
				// The root element carries the device name, the GUID after the eight-character
				// prefix and, when present, the friendly name. FILTER_TRIGGER_SUPRESSION and
				// loseToEarlierEvent are handed to PostEvent with the event.
				var xmlEvt = new XmlEvent((uint)XmlEvent.Tag.WiFiTrigger, eSensitivity.med);
				XmlHelper.CreateDocument("WiFiTigger", out var xDoc, out var xe);
				if (adapter.DeviceName.Length > 7)
				{
					XmlHelper.AddAttribute("Name", adapter.DeviceName, xe);
					XmlHelper.AddAttribute("ID", adapter.DeviceName.Substring(8), xe);
				}
				if (!string.IsNullOrEmpty(adapter.FriendlyName)) XmlHelper.AddAttribute("FriendlyName", adapter.FriendlyName, xe);
				xmlEvt.xml = xDoc.OuterXml;
				Service.Event.PostEvent(this, xmlEvt, FILTER_TRIGGER_SUPRESSION,
					EventSuppression.loseToEarlierEvent);
			}
			private void WiFiCheckConnectionEvent (WiFiAdapterInfo adapter, int eventType, int reason)
			{
				// Carries the same attributes as the trigger plus Reason and DriverEvent, which
				// take the REASON_ and EVENT_ codes from CONST. This event is posted without
				// suppression settings.
				var xmlEvt = new XmlEvent ((uint) XmlEvent.Tag.WiFiConnectionChanged, eSensitivity.med);
				XmlHelper.CreateDocument ("Adapter", out var xDoc, out var xe);
				if (adapter.DeviceName.Length > 7)
				{
					XmlHelper.AddAttribute ("Name", adapter.DeviceName, xe);
					XmlHelper.AddAttribute ("ID", adapter.DeviceName.Substring (8), xe);
				}
				if (!string.IsNullOrEmpty (adapter.FriendlyName)) XmlHelper.AddAttribute ("FriendlyName", adapter.FriendlyName, xe);
				XmlHelper.AddAttributeAsInt ("Reason", reason, xe);
				XmlHelper.AddAttributeAsInt ("DriverEvent", eventType, xe);
				xmlEvt.xml = xDoc.OuterXml;
				Service.Event.PostEvent (this, xmlEvt);
			}

			/// <summary>
			/// Each poll posts a trigger for every listed adapter, whatever its state, then
			/// compares each state with the previous poll's map, keyed by AdapterId. Example: the
			/// previous map is {A: Connected, B: Disconnected} and this poll lists A as
			/// Disconnected and a new C as Connected. A gets EVENT_CHECK_CONNECTION_INFO with
			/// REASON_DISCONNECT, C gets EVENT_ADD_ADAPTER, B gets EVENT_DELETE_ADAPTER, and the
			/// map becomes {A: Disconnected, C: Connected}.
			/// </summary>
			private void SimulateEvents (object sender, ElapsedEventArgs e)
			{
				var infoList = new List<WiFiAdapterInfo> ();
				driver.WIFIAdapters (infoList);
				var stateMap = new Dictionary<string, NDIS_MEDIA_STATE> (infoList.Count);

				foreach (var info in infoList)
				{
					// Provide a trigger
					WiFiFilterTrigger (info);

					driver.AdapterConnectionStatus (info.DeviceName, out var state);
					NDIS_MEDIA_STATE prevState;
					if (!adapterState.TryGetValue (info.AdapterId, out prevState))
					{
						// Newly seen WiFi adapter
						WiFiCheckConnectionEvent (info, CONST.EVENT_ADD_ADAPTER, CONST.REASON_CONNECT);
					}
					else
					{
						// Known adapter
						if (prevState != state)
						{
							// Update
							int reason = state == NDIS_MEDIA_STATE.Connected ? CONST.REASON_CONNECT : CONST.REASON_DISCONNECT;
							// A change to Connected is reported as EVENT_ALLOWED_CONNECT_REQUEST
							// with REASON_CONNECT. Any other change, including a change to
							// Unknown, is reported as EVENT_CHECK_CONNECTION_INFO with
							// REASON_DISCONNECT.
							int eventType = state == NDIS_MEDIA_STATE.Connected ? CONST.EVENT_ALLOWED_CONNECT_REQUEST : CONST.EVENT_CHECK_CONNECTION_INFO;
							WiFiCheckConnectionEvent (info, eventType, reason);
						}
					}
					stateMap[info.AdapterId] = state;
				}
				// Check for removal of adapters that were available in the last poll
				foreach (var st in adapterState)
				{
					if (!stateMap.TryGetValue (st.Key, out var prevState))
					{
						// Not found
						var missingAdapter = new WiFiAdapterInfo { AdapterId = st.Key, DeviceName = "\\device\\" + st.Key };
						// A removed adapter has no friendly name. Its rebuilt name uses a
						// lowercase \device\ prefix, also eight characters long, so the ID
						// attribute still receives the bare key.
						WiFiCheckConnectionEvent (missingAdapter,
							CONST.EVENT_DELETE_ADAPTER,
							CONST.REASON_DISCONNECT);
					}
				}
				// Replacing the map rather than updating it drops removed adapters, so each
				// removal is reported in only one poll.
				adapterState = stateMap;
			}

			private Dictionary<string, NDIS_MEDIA_STATE> adapterState = new Dictionary<string, NDIS_MEDIA_STATE>();

			public DALTALIXFeature Feature => DALTALIXFeature.WiFi;
			public LogCat LCat => LogCat.WiFi;
			public LogCat LCat2 => LogCat.Info;
			public eSensitivity Sensitivity => eSensitivity.med;

            public string ObjectName => "WLanDriver.EventProducer";

            /// <summary>
            /// The configured value is in milliseconds and defaults to 30000. Any non-zero value is
            /// raised to at least 30000, so 5000 or -1 both become 30000, while 0 leaves polling
            /// off.
            /// </summary>
            static EventProducer()
			{
				// Get the polling interval, which might be zero to turn off the behaviour
				eventInterval = ConfigStore.Instance.ConfigValue("Parameters", "WiFiCheckInterval", (long) minInterval);
				if (eventInterval != 0)
					eventInterval = Math.Max (minInterval, eventInterval);
			}

			// Minimum polling interval for the adapter status,
			// only used to generate supported but ignored driver events
			private const long minInterval = 30 * 1000; // 30 seconds

			private const int FILTER_TRIGGER_SUPRESSION = 5;

			private Timer timer;
			private static long eventInterval;
		}
	}
}
