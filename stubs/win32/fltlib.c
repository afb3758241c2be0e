/*
 * STAND-IN for the volume walk of fltlib.dll, the filter manager library (Windows only), reached
 * through the dllmaps of DALTALIX.dll.config: no volume has the filter manager here, so the walk
 * ends at once with HRESULT_FROM_WIN32(ERROR_NO_MORE_ITEMS) and hands out no iterator.
 */
#include <stdint.h>
#include "win32stub.h"

#define S_OK 0
#define HRESULT_NO_MORE_ITEMS ((int)(0x80070000 | WIN32STUB_ERROR_NO_MORE_ITEMS))

int FilterVolumeFindFirst(int informationClass, void *buffer, int bufferSize, int *bytesReturned, intptr_t *volumeIterator)
{
	(void)informationClass; (void)buffer; (void)bufferSize;
	*bytesReturned = 0;
	*volumeIterator = 0;
	return HRESULT_NO_MORE_ITEMS;
}

int FilterVolumeFindNext(intptr_t volumeIterator, int informationClass, void *buffer, int bufferSize, int *bytesReturned)
{
	(void)volumeIterator; (void)informationClass; (void)buffer; (void)bufferSize;
	*bytesReturned = 0;
	return HRESULT_NO_MORE_ITEMS;
}

int FilterVolumeFindClose(intptr_t volumeIterator)
{
	(void)volumeIterator;
	return S_OK;
}
