/*
 * STAND-IN for SHGetFolderPath of shell32.dll (Windows only), reached through the dllmaps of
 * DALTALIX.dll.config: the desktop folders are $HOME/Desktop, as the desktop of this machine's
 * user; any other folder is not there (E_FAIL).
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

#define CSIDL_DESKTOP 0x0000
#define CSIDL_DESKTOPDIRECTORY 0x0010
#define CSIDL_FLAG_MASK 0xFF00
#define S_OK 0
#define E_FAIL ((int)0x80004005)
#define MAX_PATH 260

int SHGetFolderPath(intptr_t hwndOwner, int folder, intptr_t token, uint32_t flags, char *path)
{
	const char *home = getenv("HOME");
	int csidl = folder & ~CSIDL_FLAG_MASK;
	(void)hwndOwner; (void)token; (void)flags;
	if (path == NULL || home == NULL || (csidl != CSIDL_DESKTOP && csidl != CSIDL_DESKTOPDIRECTORY))
	{
		return E_FAIL;
	}
	if (snprintf(path, MAX_PATH, "%s/Desktop", home) >= MAX_PATH)
	{
		path[0] = '\0';
		return E_FAIL;
	}
	return S_OK;
}
