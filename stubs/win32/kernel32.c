/*
 * STAND-IN for kernel32.dll (Windows only), reached through the dllmaps of DALTALIX.dll.config.
 * - Devices: CreateFile answers every device or volume path (\\.\ZESFSMF, \\.\DaltalixFW,
 *   \\.\DaltalixWIFI, \\?\Volume{...}) with a handle; DeviceIoControl succeeds on such a handle,
 *   zero-fills the output buffer and reports it as written; the NDIS media-state query on an adapter
 *   (\\.\<interface>), and the firewall driver's one, answer Connected when that interface is up
 *   and running. CreateFileW takes the UTF-16 name of the CharSet.Unicode imports. When
 *   WIN32STUB_IOCTL_LOG names a file, each request is appended to it as one line
 *   "<device>\t<code hex>\t<input size>\t<input hex>".
 *   The file-system driver (\\.\ZESFSMF) holds no store: its store reads answer not found.
 *   Other paths are not found.
 * - Events never fire: WaitForSingleObjectEx sleeps out the timeout and reports WAIT_TIMEOUT.
 * - Version: Windows 10 workstation (10.0.19045); the tick count is the monotonic clock.
 * - Volumes: every path lies on one fixed NTFS volume, C:\ (\\?\Volume{00000000-0000-0000-0000-000000000001}\,
 *   \Device\HarddiskVolume1), the only logical drive; volume and mount point enumeration find
 *   nothing.
 * - Processes and files: no Toolhelp snapshot, no process can be opened, no session id, and
 *   FindFirstFile finds nothing; SystemTimeToFileTime converts as Windows does.
 * Strings are the runtime's ANSI (UTF-8) marshalling of CharSet.Auto.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>
#include <net/if.h>
#include <sys/ioctl.h>
#include <sys/socket.h>
#include "win32stub.h"

#define WAIT_TIMEOUT 0x102
#define INFINITE_WAIT -1
#define DRIVE_FIXED 3

static const char *SYSTEM_MOUNT_POINT = "C:\\";
static const char *SYSTEM_VOLUME_NAME = "\\\\?\\Volume{00000000-0000-0000-0000-000000000001}\\";
static const char *SYSTEM_DOS_DEVICE = "\\Device\\HarddiskVolume1";

/* Copies text into a buffer of size characters; FALSE when it does not fit. */
static int copy_string(char *buffer, int size, const char *text)
{
	size_t len = strlen(text);
	if (buffer == NULL || size <= 0 || len + 1 > (size_t)size)
	{
		return 0;
	}
	memcpy(buffer, text, len + 1);
	return 1;
}

/* ---- devices ---- */

intptr_t CreateFile(const char *fileName, uint32_t access, uint32_t share, void *security,
	uint32_t disposition, uint32_t flags, void *templateFile)
{
	(void)access; (void)share; (void)security; (void)disposition; (void)flags; (void)templateFile;
	if (fileName != NULL && (strncmp(fileName, "\\\\.\\", 4) == 0 || strncmp(fileName, "\\\\?\\", 4) == 0))
	{
		return win32stub_handle_new(fileName);
	}
	errno = WIN32STUB_ERROR_FILE_NOT_FOUND;
	return WIN32STUB_INVALID_HANDLE;
}

/* The same for the imports that marshal the name as UTF-16 (CharSet.Unicode): the name is narrowed. */
intptr_t CreateFileW(const uint16_t *fileName, uint32_t access, uint32_t share, void *security,
	uint32_t disposition, uint32_t flags, void *templateFile)
{
	char name[1024];
	size_t i;
	for (i = 0; fileName != NULL && fileName[i] != 0 && i < sizeof(name) - 1; i++)
	{
		name[i] = fileName[i] < 0x80 ? (char)fileName[i] : '?';
	}
	name[i] = '\0';
	return CreateFile(fileName != NULL ? name : NULL, access, share, security, disposition, flags, templateFile);
}

static void log_request(const char *device, uint32_t code, const unsigned char *in, int inSize)
{
	const char *path = getenv("WIN32STUB_IOCTL_LOG");
	FILE *out;
	int i;

	if (path == NULL || *path == '\0')
	{
		return;
	}
	out = fopen(path, "a");
	if (out == NULL)
	{
		return;
	}
	fprintf(out, "%s\t%08x\t%d\t", device, code, inSize);
	for (i = 0; in != NULL && i < inSize; i++)
	{
		fprintf(out, "%02x", in[i]);
	}
	fprintf(out, "\n");
	fclose(out);
}

/*
 * The NDIS media-state query on an adapter (\\.\<interface>) answers NdisMediaStateConnected (0)
 * for an interface of this machine that is up and running, NdisMediaStateDisconnected (1) otherwise.
 */
#define IOCTL_NDIS_QUERY_GLOBAL_STATS 0x170002
#define OID_GEN_MEDIA_CONNECT_STATUS 0x00010114
#define NDIS_MEDIA_STATE_CONNECTED 0
#define NDIS_MEDIA_STATE_DISCONNECTED 1
/*
 * The same through the firewall driver (\\.\DaltalixFW): its adapter-specifics request for the
 * media connect status (after the 40-byte authentication block: the function, then the UTF-16
 * device name \DEVICE\<interface>) answers the NDIS 6 MediaConnectStateConnected (1) or
 * MediaConnectStateDisconnected (2).
 */
#define FWD_GET_ADAPTER_SPECIFICS 0x22a064
#define FW_MEDIA_CONNECT_STATUS 0xfb02
#define FW_SPECIFICS_NAME_OFFSET 42
#define MEDIA_CONNECT_STATE_CONNECTED 1
#define MEDIA_CONNECT_STATE_DISCONNECTED 2

/*
 * The file-system filter driver (\\.\ZESFSMF) holds no secure store: its special file request
 * that reads an entry (after the 40-byte authentication block: the magic number, then the
 * operation) answers ERROR_FILE_NOT_FOUND, the status the store takes as an entry not found.
 */
#define FSFD_DEVICE "\\\\.\\ZESFSMF"
#define STFSFD_SPECIAL_FILE 0x93dea860
#define SPECIAL_FILE_OPERATION_OFFSET 44
#define SPECIAL_FILE_OP_READ 1

static int interface_running(const char *interfaceName)
{
	struct ifreq request;
	int sock = socket(AF_INET, SOCK_DGRAM, 0);
	int running = 0;
	if (sock < 0)
	{
		return 0;
	}
	memset(&request, 0, sizeof(request));
	strncpy(request.ifr_name, interfaceName, IFNAMSIZ - 1);
	if (ioctl(sock, SIOCGIFFLAGS, &request) == 0)
	{
		running = (request.ifr_flags & IFF_UP) && (request.ifr_flags & IFF_RUNNING);
	}
	close(sock);
	return running;
}

int DeviceIoControl(intptr_t device, uint32_t code, void *inBuffer, int inSize, void *outBuffer, int outSize,
	int *bytesReturned, void *overlapped)
{
	const char *name = win32stub_handle_name(device);
	(void)overlapped;
	if (name == NULL)
	{
		errno = WIN32STUB_ERROR_INVALID_HANDLE;
		return 0;
	}
	log_request(name, code, (const unsigned char *)inBuffer, inSize);
	if (strcmp(name, FSFD_DEVICE) == 0 && code == STFSFD_SPECIAL_FILE && inSize >= SPECIAL_FILE_OPERATION_OFFSET + 4
		&& *(const uint32_t *)((const unsigned char *)inBuffer + SPECIAL_FILE_OPERATION_OFFSET) == SPECIAL_FILE_OP_READ)
	{
		errno = WIN32STUB_ERROR_FILE_NOT_FOUND;
		return 0;
	}
	if (outBuffer != NULL && outSize > 0)
	{
		memset(outBuffer, 0, (size_t)outSize);
	}
	if (bytesReturned != NULL)
	{
		*bytesReturned = outBuffer != NULL ? outSize : 0;
	}
	if (code == IOCTL_NDIS_QUERY_GLOBAL_STATS && inSize == 4 && *(const uint32_t *)inBuffer == OID_GEN_MEDIA_CONNECT_STATUS
		&& outBuffer != NULL && outSize >= 4)
	{
		*(uint32_t *)outBuffer = interface_running(name + 4) ? NDIS_MEDIA_STATE_CONNECTED : NDIS_MEDIA_STATE_DISCONNECTED;
		if (bytesReturned != NULL)
		{
			*bytesReturned = 4;
		}
	}
	if (code == FWD_GET_ADAPTER_SPECIFICS && inSize >= FW_SPECIFICS_NAME_OFFSET + 2 && outBuffer != NULL && outSize >= 4
		&& *(const uint16_t *)((const unsigned char *)inBuffer + FW_SPECIFICS_NAME_OFFSET - 2) == FW_MEDIA_CONNECT_STATUS)
	{
		char adapter[256];
		const uint16_t *wide = (const uint16_t *)((const unsigned char *)inBuffer + FW_SPECIFICS_NAME_OFFSET);
		const char *last;
		int i;
		for (i = 0; i < (inSize - FW_SPECIFICS_NAME_OFFSET) / 2 && i < (int)sizeof(adapter) - 1 && wide[i] != 0; i++)
		{
			adapter[i] = wide[i] < 0x80 ? (char)wide[i] : '?';
		}
		adapter[i] = '\0';
		last = strrchr(adapter, '\\');
		*(uint32_t *)outBuffer = interface_running(last != NULL ? last + 1 : adapter) ? MEDIA_CONNECT_STATE_CONNECTED : MEDIA_CONNECT_STATE_DISCONNECTED;
		if (bytesReturned != NULL)
		{
			*bytesReturned = 4;
		}
	}
	return 1;
}

int CloseHandle(intptr_t handle)
{
	if (!win32stub_handle_close(handle))
	{
		errno = WIN32STUB_ERROR_INVALID_HANDLE;
		return 0;
	}
	return 1;
}

intptr_t CreateEvent(void *security, int manualReset, int initialState, const char *name)
{
	(void)security; (void)manualReset; (void)initialState; (void)name;
	return win32stub_handle_new("event");
}

int WaitForSingleObjectEx(intptr_t handle, int milliseconds, int alertable)
{
	(void)handle; (void)alertable;
	if (milliseconds == INFINITE_WAIT)
	{
		for (;;)
		{
			sleep(3600);
		}
	}
	if (milliseconds > 0)
	{
		usleep((useconds_t)milliseconds * 1000);
	}
	return WAIT_TIMEOUT;
}

uint32_t SetErrorMode(uint32_t mode)
{
	(void)mode;
	return 0;
}

int SetThreadErrorMode(uint32_t mode, uint32_t *oldMode)
{
	(void)mode;
	if (oldMode != NULL)
	{
		*oldMode = 0;
	}
	return 1;
}

/* ---- version ---- */

typedef struct
{
	uint32_t dwOSVersionInfoSize;
	uint32_t dwMajorVersion;
	uint32_t dwMinorVersion;
	uint32_t dwBuildNumber;
	uint32_t dwPlatformId;
	char szCSDVersion[128];
	uint16_t wServicePackMajor;
	uint16_t wServicePackMinor;
	uint16_t wSuiteMask;
	uint8_t wProductType;
	uint8_t wReserved;
} OSVERSIONINFOEX;

int GetVersionEx(OSVERSIONINFOEX *info)
{
	if (info == NULL)
	{
		return 0;
	}
	info->dwMajorVersion = 10;
	info->dwMinorVersion = 0;
	info->dwBuildNumber = 19045;
	info->dwPlatformId = 2;           /* VER_PLATFORM_WIN32_NT */
	info->szCSDVersion[0] = '\0';
	info->wServicePackMajor = 0;
	info->wServicePackMinor = 0;
	info->wSuiteMask = 0x100;         /* VER_SUITE_SINGLEUSERTS */
	info->wProductType = 1;           /* VER_NT_WORKSTATION */
	info->wReserved = 0;
	return 1;
}

int GetProductInfo(int major, int minor, int spMajor, int spMinor, uint32_t *productType)
{
	(void)major; (void)minor; (void)spMajor; (void)spMinor;
	if (productType != NULL)
	{
		*productType = 0x30;          /* PRODUCT_PROFESSIONAL */
	}
	return 1;
}

int64_t GetTickCount64(void)
{
	struct timespec now;
	clock_gettime(CLOCK_MONOTONIC, &now);
	return (int64_t)now.tv_sec * 1000 + now.tv_nsec / 1000000;
}

/* ---- volumes ---- */

int GetVolumePathName(const char *fileName, char *volumePathName, int size)
{
	(void)fileName;
	return copy_string(volumePathName, size, SYSTEM_MOUNT_POINT);
}

int GetVolumeNameForVolumeMountPoint(const char *mountPoint, char *volumeName, int size)
{
	(void)mountPoint;
	return copy_string(volumeName, size, SYSTEM_VOLUME_NAME);
}

/* Returns the characters stored: the target, its NUL and the list's closing NUL. */
int QueryDosDevice(const char *deviceName, char *targetPath, int max)
{
	size_t len = strlen(SYSTEM_DOS_DEVICE);
	(void)deviceName;
	if (targetPath == NULL || max < 0 || len + 2 > (size_t)max)
	{
		errno = 122;                  /* ERROR_INSUFFICIENT_BUFFER */
		return 0;
	}
	memcpy(targetPath, SYSTEM_DOS_DEVICE, len + 1);
	targetPath[len + 1] = '\0';
	return (int)len + 2;
}

uint32_t GetDriveTypeW(const char *rootPathName)
{
	(void)rootPathName;
	return DRIVE_FIXED;
}

int GetVolumePathNamesForVolumeName(const char *volumeName, char *buffer, int size, int *returnLength)
{
	size_t len = strlen(SYSTEM_MOUNT_POINT);
	(void)volumeName;
	if (returnLength != NULL)
	{
		*returnLength = (int)len + 2;
	}
	if (buffer == NULL || size < 0 || len + 2 > (size_t)size)
	{
		errno = 234;                  /* ERROR_MORE_DATA */
		return 0;
	}
	memcpy(buffer, SYSTEM_MOUNT_POINT, len + 1);
	buffer[len + 1] = '\0';
	return 1;
}

intptr_t FindFirstVolume(char *volumeName, int size)
{
	(void)volumeName; (void)size;
	errno = WIN32STUB_ERROR_NO_MORE_FILES;
	return WIN32STUB_INVALID_HANDLE;
}

int FindNextVolume(intptr_t handle, char *volumeName, int size)
{
	(void)handle; (void)volumeName; (void)size;
	errno = WIN32STUB_ERROR_NO_MORE_FILES;
	return 0;
}

int FindVolumeClose(intptr_t handle)
{
	(void)handle;
	return 1;
}

intptr_t FindFirstVolumeMountPoint(const char *rootPath, char *mountPoint, int size)
{
	(void)rootPath; (void)mountPoint; (void)size;
	errno = WIN32STUB_ERROR_NO_MORE_FILES;
	return WIN32STUB_INVALID_HANDLE;
}

int FindNextVolumeMountPoint(intptr_t handle, char *mountPoint, int size)
{
	(void)handle; (void)mountPoint; (void)size;
	errno = WIN32STUB_ERROR_NO_MORE_FILES;
	return 0;
}

int FindVolumeMountPointClose(intptr_t handle)
{
	(void)handle;
	return 1;
}

/* Wide characters (CharSet.Unicode): "C:\", its NUL and the list's closing NUL; returns the
 * characters stored without the closing NUL. */
int GetLogicalDriveStrings(int size, uint16_t *buffer)
{
	static const char drives[] = "C:\\";
	int len = (int)sizeof(drives) - 1;
	int i;
	if (buffer == NULL || size < len + 2)
	{
		return len + 2;
	}
	for (i = 0; i < len; i++)
	{
		buffer[i] = (uint16_t)drives[i];
	}
	buffer[len] = 0;
	buffer[len + 1] = 0;
	return len + 1;
}

int GetVolumeInformation(const char *rootPath, char *volumeName, int volumeNameSize, uint32_t *serialNumber,
	uint32_t *maxComponentLength, uint32_t *fileSystemFlags, char *fileSystemName, int fileSystemNameSize)
{
	(void)rootPath;
	if (serialNumber != NULL)
	{
		*serialNumber = 0x12345678;
	}
	if (maxComponentLength != NULL)
	{
		*maxComponentLength = 255;
	}
	if (fileSystemFlags != NULL)
	{
		*fileSystemFlags = 0;
	}
	copy_string(volumeName, volumeNameSize, "");
	copy_string(fileSystemName, fileSystemNameSize, "NTFS");
	return 1;
}

uint32_t GetLogicalDrives(void)
{
	return 1u << 2;                   /* C: */
}

/* FILETIME (100 ns since 1601-01-01 UTC) of a SYSTEMTIME (year, month, day of week, day, hour,
 * minute, second, milliseconds as 16-bit values). */
int SystemTimeToFileTime(const uint16_t *systemTime, int64_t *fileTime)
{
	int64_t y, m, d, era, yoe, doy, doe, days;
	if (systemTime == NULL || fileTime == NULL || systemTime[1] < 1 || systemTime[1] > 12)
	{
		errno = 87;                   /* ERROR_INVALID_PARAMETER */
		return 0;
	}
	y = systemTime[0];
	m = systemTime[1];
	d = systemTime[3];
	/* days from 1970-01-01 of the civil date */
	y -= m <= 2;
	era = (y >= 0 ? y : y - 399) / 400;
	yoe = y - era * 400;
	doy = (153 * (m + (m > 2 ? -3 : 9)) + 2) / 5 + d - 1;
	doe = yoe * 365 + yoe / 4 - yoe / 100 + doy;
	days = era * 146097 + doe - 719468;
	*fileTime = ((days + 134774) * 86400 + systemTime[4] * 3600 + systemTime[5] * 60 + systemTime[6]) * 10000000
		+ (int64_t)systemTime[7] * 10000;
	return 1;
}

/* ---- processes and sessions ---- */

intptr_t CreateToolhelp32Snapshot(uint32_t flags, int processId)
{
	(void)flags; (void)processId;
	errno = WIN32STUB_ERROR_NOT_SUPPORTED;
	return WIN32STUB_INVALID_HANDLE;
}

int Process32First(intptr_t snapshot, void *entry)
{
	(void)snapshot; (void)entry;
	errno = WIN32STUB_ERROR_NO_MORE_FILES;
	return 0;
}

int Process32Next(intptr_t snapshot, void *entry)
{
	(void)snapshot; (void)entry;
	errno = WIN32STUB_ERROR_NO_MORE_FILES;
	return 0;
}

int Module32First(intptr_t snapshot, void *entry)
{
	(void)snapshot; (void)entry;
	errno = WIN32STUB_ERROR_NO_MORE_FILES;
	return 0;
}

intptr_t OpenProcess(uint32_t access, int inherit, int processId)
{
	(void)access; (void)inherit; (void)processId;
	errno = 5;                        /* ERROR_ACCESS_DENIED */
	return 0;
}

int TerminateProcess(intptr_t process, uint32_t exitCode)
{
	(void)process; (void)exitCode;
	errno = WIN32STUB_ERROR_INVALID_HANDLE;
	return 0;
}

intptr_t FindFirstFile(const char *fileName, void *findData)
{
	(void)fileName; (void)findData;
	errno = WIN32STUB_ERROR_FILE_NOT_FOUND;
	return WIN32STUB_INVALID_HANDLE;
}

int FindClose(intptr_t handle)
{
	(void)handle;
	return 1;
}

int ProcessIdToSessionId(int processId, int *sessionId)
{
	(void)processId; (void)sessionId;
	errno = WIN32STUB_ERROR_NOT_SUPPORTED;
	return 0;
}

uint32_t WTSGetActiveConsoleSessionId(void)
{
	return 0xFFFFFFFFu;               /* no session attached to the console */
}
