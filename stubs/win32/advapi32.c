/*
 * STAND-IN for the service control manager of advapi32.dll (Windows only), reached through the
 * dllmaps of DALTALIX.dll.config: the manager opens, but it holds no service, so OpenService
 * fails with ERROR_SERVICE_DOES_NOT_EXIST (1060) and no driver service counts as installed.
 * Account lookups: LookupAccountName answers any account with a machine-style SID
 * (S-1-5-21-a-b-c, the three numbers taken from the account name), in the two-call pattern of the
 * real call; ConvertSidToStringSid and ConvertStringSidToSid turn such a SID to and from its text.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <ctype.h>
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

#define ERROR_INSUFFICIENT_BUFFER 122
#define SID_SIZE 24

static void sid_fill(uint8_t *sid, const uint32_t sub[4])
{
	memset(sid, 0, SID_SIZE);
	sid[0] = 1;		/* revision */
	sid[1] = 4;		/* sub-authorities */
	sid[7] = 5;		/* NT authority */
	memcpy(sid + 8, sub, 4 * sizeof(uint32_t));
}

int LookupAccountName(const char *systemName, const char *accountName, void *sid, int *cbSid,
	char *domainName, int *cbDomainName, int *use)
{
	int domainLength = (int)strlen(accountName ? accountName : "");
	uint32_t sub[4] = { 21, 0, 0, 0 };
	uint32_t hash = 2166136261u;
	const char *c;
	(void)systemName;
	if (sid == NULL || *cbSid < SID_SIZE || domainName == NULL || *cbDomainName <= domainLength)
	{
		*cbSid = SID_SIZE;
		*cbDomainName = domainLength + 1;
		errno = ERROR_INSUFFICIENT_BUFFER;
		return 0;
	}
	for (c = accountName; c && *c; c++)
	{
		hash = (hash ^ (uint32_t)tolower((unsigned char)*c)) * 16777619u;
		sub[1 + (c - accountName) % 3] ^= hash;
	}
	sid_fill(sid, sub);
	memcpy(domainName, accountName ? accountName : "", domainLength + 1);
	*cbSid = SID_SIZE;
	*cbDomainName = domainLength;
	*use = 3;		/* SidTypeDomain */
	return 1;
}

int ConvertSidToStringSid(const uint8_t *sid, char **stringSid)
{
	uint32_t sub[4];
	char text[64];
	if (sid == NULL || sid[0] != 1 || sid[1] != 4)
	{
		errno = 87;
		return 0;
	}
	memcpy(sub, sid + 8, sizeof(sub));
	snprintf(text, sizeof(text), "S-1-%u-%u-%u-%u-%u", sid[7], sub[0], sub[1], sub[2], sub[3]);
	*stringSid = strdup(text);
	return 1;
}

int ConvertStringSidToSid(const char *stringSid, void **sid)
{
	unsigned int authority;
	uint32_t sub[4];
	if (stringSid == NULL || sscanf(stringSid, "S-1-%u-%u-%u-%u-%u", &authority, &sub[0], &sub[1], &sub[2], &sub[3]) != 5)
	{
		errno = 1337;	/* ERROR_INVALID_SID */
		return 0;
	}
	*sid = malloc(SID_SIZE);
	sid_fill(*sid, sub);
	((uint8_t *)*sid)[7] = (uint8_t)authority;
	return 1;
}
