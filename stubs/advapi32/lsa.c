/*
 * Stand-in for the LSA policy functions of advapi32.dll, which are Windows itself and do not
 * exist under Mono. Built as libadvapi32.so beside the program, where Mono finds it for
 * DllImport("advapi32.dll"). The account rights are read from the stand-in computer's file that
 * the environment variable WINDOWS_STANDIN_COMPUTER names, one line per SID:
 * rights|S-1-...|SeServiceLogonRight,SeDeny...
 * Only the functions that AccountRight.GetPrivileges calls are here.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define STATUS_SUCCESS 0u
#define STATUS_OBJECT_NAME_NOT_FOUND 0xC0000034u

typedef struct
{
	uint16_t Length; /* in bytes, without a terminator */
	uint16_t MaximumLength;
	uint16_t *Buffer;
} LSA_UNICODE_STRING;

/* The policy handle is the open computer file. */
uint32_t LsaOpenPolicy(LSA_UNICODE_STRING *systemName, void *objectAttributes, uint32_t desiredAccess, void **policyHandle)
{
	const char *path = getenv("WINDOWS_STANDIN_COMPUTER");
	FILE *file = path ? fopen(path, "r") : NULL;
	*policyHandle = file;
	return file ? STATUS_SUCCESS : STATUS_OBJECT_NAME_NOT_FOUND;
}

uint32_t LsaClose(void *policyHandle)
{
	fclose(policyHandle);
	return STATUS_SUCCESS;
}

/* Writes a binary SID in its S-1-... form. */
static void SidString(const uint8_t *sid, char *text)
{
	uint64_t authority = 0;
	for (int i = 2; i < 8; i++)
		authority = (authority << 8) | sid[i];
	text += sprintf(text, "S-%u-%llu", sid[0], (unsigned long long)authority);
	for (int i = 0; i < sid[1]; i++)
	{
		const uint8_t *p = sid + 8 + 4 * i;
		text += sprintf(text, "-%u", p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24);
	}
}

/* Answers the rights listed for the SID as one block that LsaFreeMemory frees: the strings
 * follow the array of LSA_UNICODE_STRING. */
uint32_t LsaEnumerateAccountRights(void *policyHandle, const uint8_t *accountSid, LSA_UNICODE_STRING **userRights, uint32_t *countOfRights)
{
	char sid[200], line[4096];
	SidString(accountSid, sid);
	*userRights = NULL;
	*countOfRights = 0;
	rewind(policyHandle);
	while (fgets(line, sizeof line, policyHandle))
	{
		line[strcspn(line, "\r\n")] = 0;
		char *kind = strtok(line, "|"), *lineSid = strtok(NULL, "|");
		if (!kind || strcmp(kind, "rights") != 0 || !lineSid || strcasecmp(lineSid, sid) != 0)
			continue;
		char *names[64];
		size_t count = 0, chars = 0;
		for (char *name = strtok(NULL, ", "); name && count < 64; name = strtok(NULL, ", "))
		{
			names[count++] = name;
			chars += strlen(name);
		}
		if (count == 0)
			break;
		LSA_UNICODE_STRING *rights = malloc(count * sizeof *rights + chars * sizeof(uint16_t));
		uint16_t *text = (uint16_t *)(rights + count);
		for (size_t i = 0; i < count; i++)
		{
			size_t length = strlen(names[i]);
			rights[i].Buffer = text;
			rights[i].Length = rights[i].MaximumLength = (uint16_t)(length * sizeof(uint16_t));
			for (size_t j = 0; j < length; j++)
				*text++ = (uint8_t)names[i][j];
		}
		*userRights = rights;
		*countOfRights = (uint32_t)count;
		return STATUS_SUCCESS;
	}
	return STATUS_OBJECT_NAME_NOT_FOUND;
}

uint32_t LsaFreeMemory(void *buffer)
{
	free(buffer);
	return STATUS_SUCCESS;
}
