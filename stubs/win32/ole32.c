/*
 * STAND-IN for COM object creation in ole32.dll (Windows only), reached through the dllmaps of
 * DALTALIX.dll.config: no COM class is registered off Windows, so CoCreateInstance answers
 * REGDB_E_CLASSNOTREG and hands out no object.
 */
#include <stdint.h>

#define REGDB_E_CLASSNOTREG ((int32_t)0x80040154)

int32_t CoCreateInstance(const void *clsid, void *outer, uint32_t context, const void *iid, void **object)
{
	(void)clsid; (void)outer; (void)context; (void)iid;
	if (object)
	{
		*object = 0;
	}
	return REGDB_E_CLASSNOTREG;
}
