/*
 * An event of the Wi-Fi driver as WiFiDriver.GetEvent hands it to the registered handlers, with
 * the SSID decoded to text in currentSid.
 */
using System;
using DALTALIX.DriverIO.Firewall;

namespace DALTALIX.DriverIO.WiFi
{
    public class WiFiEvent
    {
        public uint eventType;
        public string DeviceName;
        public string FriendlyName;
        public UInt16 Port;
        public PortType PortType;
        public uint Reason;
        public UInt32 RequiredKeyLength;
        public UInt32 SpecifiedKeyLength;
        public string currentSid;
    }
}
