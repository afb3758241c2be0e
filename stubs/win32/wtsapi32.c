/*
 * STAND-IN for wtsapi32.dll (Windows only), reached through the dllmaps of DALTALIX.dll.config:
 * there are no terminal sessions, so every session query fails and nothing is allocated.
 */
#include <errno.h>
#include <stdint.h>
#include "win32stub.h"

int WTSQuerySessionInformation(intptr_t server, int sessionId, int infoClass, void **buffer, int *bytesReturned)
{
	(void)server; (void)sessionId; (void)infoClass;
	if (buffer != 0)
	{
		*buffer = 0;
	}
	if (bytesReturned != 0)
	{
		*bytesReturned = 0;
	}
	errno = WIN32STUB_ERROR_NOT_SUPPORTED;
	return 0;
}

void WTSFreeMemory(void *memory)
{
	(void)memory;
}
