/*
 * STAND-IN for kernel32.dll MoveFileEx (Windows only), reached through the dllmap in
 * AgentCleanup.exe.config. It moves nothing: it records each request, as Windows records a
 * delete-at-reboot in PendingFileRenameOperations, by appending one line
 * "<existing>\t<new name or empty>\t<flags>" to the file named by WIN32STUB_MOVEFILE_LOG,
 * or to stderr when that variable is unset. Returns TRUE.
 */
#include <stdio.h>
#include <stdlib.h>

int MoveFileEx(const char *existing, const char *newName, unsigned int flags)
{
	const char *path = getenv("WIN32STUB_MOVEFILE_LOG");
	FILE *out = path != NULL && *path != '\0' ? fopen(path, "a") : stderr;
	if (out == NULL)
	{
		return 0;
	}
	fprintf(out, "%s\t%s\t%u\n", existing ? existing : "", newName ? newName : "", flags);
	if (out != stderr)
	{
		fclose(out);
	}
	return 1;
}
