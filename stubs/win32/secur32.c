/*
 * STAND-IN for the LSA logon session calls of secur32.dll (Windows only), reached through the
 * dllmaps of DALTALIX.dll.config: the machine has no logon session, so the enumeration succeeds
 * with none and there is nothing to free.
 */
#include <stdint.h>

int LsaEnumerateLogonSessions(uint64_t *count, void **list)
{
	if (count != 0)
	{
		*count = 0;
	}
	if (list != 0)
	{
		*list = 0;
	}
	return 0;                         /* STATUS_SUCCESS */
}

int LsaGetLogonSessionData(void *luid, void **data)
{
	(void)luid;
	if (data != 0)
	{
		*data = 0;
	}
	return (int)0xC000005F;           /* STATUS_NO_SUCH_LOGON_SESSION */
}

int LsaFreeReturnBuffer(void *buffer)
{
	(void)buffer;
	return 0;
}
