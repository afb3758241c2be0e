/*
 * STAND-IN for setupapi.dll (Windows only), reached through the dllmaps of DALTALIX.dll.config:
 * every device information set is empty. SetupDiGetClassDevs(Ex) returns a handle to an empty set,
 * the enumerations end at once with ERROR_NO_MORE_ITEMS and the set is destroyed without error.
 */
#include <errno.h>
#include <stdint.h>
#include "win32stub.h"

intptr_t SetupDiGetClassDevs(void *classGuid, uint32_t enumerator, void *hwndParent, uint32_t flags)
{
	(void)classGuid; (void)enumerator; (void)hwndParent; (void)flags;
	return win32stub_handle_new("device set");
}

intptr_t SetupDiGetClassDevsEx(void *classGuid, const char *enumerator, void *hwndParent, uint32_t flags,
	intptr_t deviceInfoSet, const char *machineName, void *reserved)
{
	(void)classGuid; (void)enumerator; (void)hwndParent; (void)flags; (void)deviceInfoSet; (void)machineName; (void)reserved;
	return win32stub_handle_new("device set");
}

int SetupDiEnumDeviceInfo(intptr_t deviceInfoSet, uint32_t index, void *deviceInfoData)
{
	(void)deviceInfoSet; (void)index; (void)deviceInfoData;
	errno = WIN32STUB_ERROR_NO_MORE_ITEMS;
	return 0;
}

int SetupDiEnumDeviceInterfaces(intptr_t deviceInfoSet, void *deviceInfoData, void *interfaceClassGuid,
	uint32_t index, void *deviceInterfaceData)
{
	(void)deviceInfoSet; (void)deviceInfoData; (void)interfaceClassGuid; (void)index; (void)deviceInterfaceData;
	errno = WIN32STUB_ERROR_NO_MORE_ITEMS;
	return 0;
}

int SetupDiDestroyDeviceInfoList(intptr_t deviceInfoSet)
{
	win32stub_handle_close(deviceInfoSet);
	return 1;
}
