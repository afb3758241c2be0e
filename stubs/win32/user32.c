/*
 * STAND-IN for user32.dll (Windows only), reached through the dllmaps of DALTALIX.dll.config:
 * every system metric is 0 (so no Server 2003 R2), and there is no active window.
 */
#include <stdint.h>

int GetSystemMetrics(int index)
{
	(void)index;
	return 0;
}

intptr_t GetActiveWindow(void)
{
	return 0;
}
