/*
 * STAND-IN for iphlpapi.dll (Windows only), reached through the dllmap of DALTALIX.dll.config.
 * ResolveIpNetEntry2 (the neighbor table lookup NetworkEnv.GetMacFromIP uses to learn the hardware
 * address of a gateway, DHCP or WINS server) resolves nothing: it leaves the row untouched and
 * returns ERROR_NOT_SUPPORTED, which the caller caches as an unresolved address
 * (PhysicalAddress.None).
 */
#include "win32stub.h"

int ResolveIpNetEntry2(void *row, const void *sourceAddress)
{
	(void)row;
	(void)sourceAddress;
	return WIN32STUB_ERROR_NOT_SUPPORTED;
}
