/*
 * Chooses the Wi-Fi driver interface for a caller: the product's Wi-Fi filter driver when it
 * answers, otherwise the operating system's WLAN client.
 */
namespace DALTALIX.DriverIO.WiFi
{
    public static class Factory
    {
        /// <summary>
        /// True when the Wi-Fi filter driver does not answer, so the WLAN client must be used.
        /// </summary>
        public static bool WlanDriverRequired()
        {
            return !WiFiDriver.IsResponding;
        }

        public static IWiFiDriver Create(ContinueOnBusyDelegate continueOnBusy, string description)
        {
            if (WlanDriverRequired())
            {
                return new WlanDriver(description);
            }
            return new WiFiDriver(continueOnBusy, description);
        }
    }
}
