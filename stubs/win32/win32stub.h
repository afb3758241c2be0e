/*
 * STAND-IN helpers shared by the kernel32/setupapi/... stand-ins of libwin32stub.so: a table of
 * the fake handles they hand out (device handles, events, device sets) and the Win32 error codes
 * they set. Mono reads errno as the last Win32 error of a SetLastError import, so the stand-ins
 * set errno to the Win32 code.
 */
#ifndef WIN32STUB_H
#define WIN32STUB_H

#include <stdint.h>

#define WIN32STUB_ERROR_FILE_NOT_FOUND 2
#define WIN32STUB_ERROR_INVALID_HANDLE 6
#define WIN32STUB_ERROR_NOT_SUPPORTED 50
#define WIN32STUB_ERROR_NO_MORE_ITEMS 259
#define WIN32STUB_ERROR_NO_MORE_FILES 18

#define WIN32STUB_INVALID_HANDLE ((intptr_t)-1)

intptr_t win32stub_handle_new(const char *name);
const char *win32stub_handle_name(intptr_t handle);
int win32stub_handle_close(intptr_t handle);

#endif
