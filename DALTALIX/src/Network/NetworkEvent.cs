/*
 * The data events NetworkInterfaceList posts when the adapter list is rebuilt; the numbers are
 * those of DataEvents (NetworkStatusChangeEvent, NetworkEnvChangeEvent).
 */
namespace DALTALIX.Network
{
    public enum NetworkEvent : ushort
    {
        /// <summary>DataEvents.NetworkStatusChangeEvent: adapter addresses changed.</summary>
        NetworkAddressChange = 40,
        /// <summary>DataEvents.NetworkEnvChangeEvent: the network environment changed.</summary>
        NetworkStateChange = 7
    }
}
