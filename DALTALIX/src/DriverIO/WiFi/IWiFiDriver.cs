/*
 * Controls a Wi-Fi driver through disposable per-adapter calls. It lists adapters and reads the
 * SSID, BSSID, connection state, capability and the filtered or unfiltered access-point lists. It
 * also manages the global flags, excluded MAC addresses and the access-point filter, and can
 * disassociate an adapter. Event members work at two levels: EventHandlerDelegate callbacks are
 * added and removed, while RegisterForEvents, WaitForEvent, HandleEvents and DeregisterForEvents
 * manage the event source. ContinueOnBusyDelegate lets a caller decide from the ioctl name, try
 * count and completion flag whether to keep going.
 */
using System;
using System.Collections; // ArrayList
using System.Collections.Generic; // List<T>
using System.Net.NetworkInformation; // PhysicalAddress
using Microsoft.Win32.SafeHandles;
using DALTALIX.WiFi;
using DALTALIX.Primitives;
using NDIS_MEDIA_STATE = DALTALIX.DriverIO.Firewall.CONST.NDIS_MEDIA_STATE;
using prim = DALTALIX.Primitives;

namespace DALTALIX.DriverIO.WiFi
{
    public delegate void EventHandlerDelegate( WiFiEvent wifiEvent );

    public interface IWiFiDriver: IDisposable
    {
        /// <summary>
        /// Takes a caller-supplied list instead of returning one.
        /// </summary>
        void WIFIAdapters(List<WiFiAdapterInfo> list);
        bool HasFilteredApList { get; }
        void FilteredAPList(string deviceName, out List<BSSIDInfo> infoList);
        int AdapterConnectionStatus(string deviceName, out NDIS_MEDIA_STATE state);
        void GetSSID(string deviceName, out String ssid);
        void GetBSSID(string deviceName, out PhysicalAddress address);
        void UnfilteredAPList(string deviceName, out List<BSSIDInfo> infoList);
        UInt32 GetVersion();
        UInt32 GetGlobalFlags();
        void SetGlobalFlags(UInt32 flags);
        UInt32 GetNDISVersion();
        int GetExtSTACapability(string deviceName, out EXTSTA_CAPABILITY capability);
        int GetExcludedMacAddresses(string deviceName, out List<PhysicalAddress> macList);
        int SetExcludedMacAddresses(string deviceName, List<PhysicalAddress> macList);
        /// <summary>
        /// GetAPFilter and SetAPFilter take the same filter state, connect state and filter list,
        /// so values read here can be changed and written back.
        /// </summary>
        void GetAPFilter(
            string deviceName,
            out UInt32 filterState,
            out UInt32 connectState, 
            out List<APFilter> filterList);
        void SetAPFilter(
            string deviceName, 
            UInt32 filterState, 
            UInt32 connectState, 
            List<APFilter> filterList);
        int Disassociate(string deviceName);

        void RegisterEventHandler( EventHandlerDelegate handler );
        void DeregisterEventHandler( EventHandlerDelegate handler );

        // Event manipulation
        void RegisterForEvents();
        void DeregisterForEvents();
        bool WaitForEvent(int timeout);
        void HandleEvents();
    }

    public delegate bool ContinueOnBusyDelegate(string ioctlName, int tryCount, bool complete);
}
