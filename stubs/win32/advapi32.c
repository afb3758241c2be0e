/*
 * STAND-IN for the service control manager of advapi32.dll (Windows only), reached through the
 * dllmaps of DALTALIX.dll.config: the manager opens, but it holds no service, so OpenService
 * fails with ERROR_SERVICE_DOES_NOT_EXIST (1060) and no driver service counts as installed.
 * Account lookups: LookupAccountName answers any account with a machine-style SID
 * (S-1-5-21-a-b-c, the three numbers taken from the account name), in the two-call pattern of the
 * real call; ConvertSidToStringSid and ConvertStringSidToSid turn any SID to and from its text, and
 * LookupAccountSid names the well-known SIDs and the SIDs that LookupAccountName handed out.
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
#define MAX_SUB 15

int ConvertSidToStringSid(const uint8_t *sid, char **stringSid);
static void name_remember(const uint8_t *sid, const char *accountName);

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
	name_remember(sid, accountName ? accountName : "");
	memcpy(domainName, accountName ? accountName : "", domainLength + 1);
	*cbSid = SID_SIZE;
	*cbDomainName = domainLength;
	*use = 3;		/* SidTypeDomain */
	return 1;
}

int ConvertSidToStringSid(const uint8_t *sid, char **stringSid)
{
	uint32_t sub;
	char text[160];
	int i, length;
	if (sid == NULL || sid[0] != 1 || sid[1] > MAX_SUB)
	{
		errno = 87;
		return 0;
	}
	length = snprintf(text, sizeof(text), "S-1-%u", sid[7]);
	for (i = 0; i < sid[1]; i++)
	{
		memcpy(&sub, sid + 8 + 4 * i, sizeof(sub));
		length += snprintf(text + length, sizeof(text) - length, "-%u", sub);
	}
	*stringSid = strdup(text);
	return 1;
}

/* any SID text S-1-authority[-sub]... (well-known ones such as S-1-1-0 have one sub-authority) */
int ConvertStringSidToSid(const char *stringSid, void **sid)
{
	unsigned int authority;
	uint32_t sub[MAX_SUB];
	int count = 0, used = 0;
	uint8_t *binary;
	if (stringSid == NULL || sscanf(stringSid, "S-1-%u%n", &authority, &used) != 1)
	{
		errno = 1337;	/* ERROR_INVALID_SID */
		return 0;
	}
	for (stringSid += used; *stringSid == '-' && count < MAX_SUB; stringSid += used)
	{
		if (sscanf(stringSid, "-%u%n", &sub[count], &used) != 1)
		{
			break;
		}
		count++;
	}
	if (*stringSid != '\0')
	{
		errno = 1337;
		return 0;
	}
	binary = calloc(1, 8 + 4 * MAX_SUB);
	binary[0] = 1;
	binary[1] = (uint8_t)count;
	binary[7] = (uint8_t)authority;
	memcpy(binary + 8, sub, 4 * count);
	*sid = binary;
	return 1;
}

/*
 * LookupAccountSid: the well-known SIDs the code names (Everyone, SYSTEM, LOCAL SERVICE, SERVICE)
 * and the accounts that LookupAccountName answered in this process; any other SID is unmapped.
 */
#define ERROR_NONE_MAPPED 1332
#define MAX_NAMES 64

static struct { char sid[160]; char name[128]; char domain[128]; } s_names[MAX_NAMES] = {
	{ "S-1-1-0", "Everyone", "" },
	{ "S-1-5-6", "SERVICE", "NT AUTHORITY" },
	{ "S-1-5-18", "SYSTEM", "NT AUTHORITY" },
	{ "S-1-5-19", "LOCAL SERVICE", "NT AUTHORITY" },
};
static int s_nameCount = 4;

static void name_remember(const uint8_t *sid, const char *accountName)
{
	char *text;
	int i;
	if (!ConvertSidToStringSid(sid, &text))
	{
		return;
	}
	for (i = 0; i < s_nameCount && strcmp(s_names[i].sid, text) != 0; i++)
	{
	}
	if (i == s_nameCount && s_nameCount < MAX_NAMES)
	{
		snprintf(s_names[i].sid, sizeof(s_names[i].sid), "%s", text);
		snprintf(s_names[i].name, sizeof(s_names[i].name), "%s", accountName);
		snprintf(s_names[i].domain, sizeof(s_names[i].domain), "%s", accountName);
		s_nameCount++;
	}
	free(text);
}

int LookupAccountSid(const char *systemName, const uint8_t *sid, char *name, int *cbName,
	char *domainName, int *cbDomainName, int *use)
{
	char *text;
	int i, nameLength, domainLength;
	(void)systemName;
	if (!ConvertSidToStringSid(sid, &text))
	{
		return 0;
	}
	for (i = 0; i < s_nameCount && strcmp(s_names[i].sid, text) != 0; i++)
	{
	}
	free(text);
	if (i == s_nameCount)
	{
		errno = ERROR_NONE_MAPPED;
		return 0;
	}
	nameLength = (int)strlen(s_names[i].name);
	domainLength = (int)strlen(s_names[i].domain);
	if (name == NULL || *cbName <= nameLength || domainName == NULL || *cbDomainName <= domainLength)
	{
		*cbName = nameLength + 1;
		*cbDomainName = domainLength + 1;
		errno = ERROR_INSUFFICIENT_BUFFER;
		return 0;
	}
	memcpy(name, s_names[i].name, nameLength + 1);
	memcpy(domainName, s_names[i].domain, domainLength + 1);
	*cbName = nameLength;
	*cbDomainName = domainLength;
	*use = 5;		/* SidTypeWellKnownGroup */
	return 1;
}
