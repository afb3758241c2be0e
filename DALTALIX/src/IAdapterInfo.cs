/*
 * Asks the network driver stack about one adapter (by device name): its burnt-in address, whether
 * its media is connected and what kind of medium it is. Each call returns 0 on success or an
 * error code. AdapterInfo.GetInterface hands out the firewall-driver or the direct implementation.
 */
using System;
using System.Net.NetworkInformation;
using DALTALIX.DriverIO.Firewall;

namespace DALTALIX
{
    public interface IAdapterInfo : IDisposable
    {
        int PermanentAddress(string id, out PhysicalAddress addr);
        int ConnectionStatus(string id, out CONST.NDIS_MEDIA_STATE state);
        int PhysicalMedium(string id, out CONST.NDIS_PHYSICAL_MEDIUM medium);
    }
}
