/*
 * STAND-IN for the service control manager of advapi32.dll (Windows only), reached through the
 * dllmaps of DALTALIX.dll.config: the manager opens, but it holds no service, so OpenService
 * fails with ERROR_SERVICE_DOES_NOT_EXIST (1060) and no driver service counts as installed.
 */
#include <errno.h>
#include <stdint.h>
#include "win32stub.h"

#define ERROR_SERVICE_DOES_NOT_EXIST 1060

intptr_t OpenSCManager(const char *machineName, const char *databaseName, uint32_t access)
{
	(void)machineName; (void)databaseName; (void)access;
	return win32stub_handle_new("service manager");
}

intptr_t OpenService(intptr_t manager, const char *serviceName, uint32_t access)
{
	(void)manager; (void)serviceName; (void)access;
	errno = ERROR_SERVICE_DOES_NOT_EXIST;
	return 0;
}

int CloseServiceHandle(intptr_t handle)
{
	return win32stub_handle_close(handle);
}
