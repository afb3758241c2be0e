/*
 * STAND-IN for NetWkstaGetInfo of netapi32.dll (Windows only), reached through the dllmaps of
 * DALTALIX.dll.config: the workstation service is not there (NERR_WkstaNotStarted), so the
 * machine has no domain or workgroup name and nothing is allocated.
 */
#include <stdint.h>

#define NERR_WkstaNotStarted 2138

int NetWkstaGetInfo(const uint16_t *serverName, int level, void **buffer)
{
	(void)serverName; (void)level;
	if (buffer != 0)
	{
		*buffer = 0;
	}
	return NERR_WkstaNotStarted;
}

int NetApiBufferFree(void *buffer)
{
	(void)buffer;
	return 0;
}
