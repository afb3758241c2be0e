/*
 * STAND-IN handle table for libwin32stub.so (no Windows counterpart of its own): the handles that
 * the kernel32 and setupapi stand-ins return are numbers from 0x40000000 upward, never real file
 * descriptors, so a runtime that closes one itself touches nothing. Each remembers the name it
 * was opened with (a device path, or a label such as "event"). Device handles are closed by the
 * runtime, which never tells the table, so when the table is full the oldest slot is reused.
 */
#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include "win32stub.h"

#define WIN32STUB_HANDLE_BASE 0x40000000
#define WIN32STUB_HANDLE_MAX 4096

static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static char *g_names[WIN32STUB_HANDLE_MAX];
static int g_next;

intptr_t win32stub_handle_new(const char *name)
{
	intptr_t handle = WIN32STUB_INVALID_HANDLE;
	int i;

	pthread_mutex_lock(&g_lock);
	for (i = 0; i < WIN32STUB_HANDLE_MAX; i++)
	{
		int slot = (g_next + i) % WIN32STUB_HANDLE_MAX;
		if (g_names[slot] == NULL)
		{
			g_names[slot] = strdup(name != NULL ? name : "");
			g_next = slot + 1;
			handle = WIN32STUB_HANDLE_BASE + slot;
			break;
		}
	}
	if (handle == WIN32STUB_INVALID_HANDLE)
	{
		int slot = g_next % WIN32STUB_HANDLE_MAX;
		free(g_names[slot]);
		g_names[slot] = strdup(name != NULL ? name : "");
		g_next = slot + 1;
		handle = WIN32STUB_HANDLE_BASE + slot;
	}
	pthread_mutex_unlock(&g_lock);
	return handle;
}

const char *win32stub_handle_name(intptr_t handle)
{
	intptr_t slot = handle - WIN32STUB_HANDLE_BASE;
	if (slot < 0 || slot >= WIN32STUB_HANDLE_MAX)
	{
		return NULL;
	}
	return g_names[slot];
}

int win32stub_handle_close(intptr_t handle)
{
	intptr_t slot = handle - WIN32STUB_HANDLE_BASE;
	int closed = 0;

	if (slot < 0 || slot >= WIN32STUB_HANDLE_MAX)
	{
		return 0;
	}
	pthread_mutex_lock(&g_lock);
	if (g_names[slot] != NULL)
	{
		free(g_names[slot]);
		g_names[slot] = NULL;
		closed = 1;
	}
	pthread_mutex_unlock(&g_lock);
	return closed;
}
