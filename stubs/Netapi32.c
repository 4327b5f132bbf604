/*
 * Stand-in for Netapi32.dll's share information, which this machine lacks. The share NAME on
 * machine M is the folder /M/NAME here (see mpr.c), so NetShareGetInfo at level 2 answers with that
 * folder as the share's local path. Strings are UTF-16, as on Windows.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define NERR_Success 0
#define ERROR_INVALID_LEVEL 124
#define NERR_NetNameNotFound 2310

typedef uint16_t WCHAR;

typedef struct
{
    WCHAR *shi2_netname;
    uint32_t shi2_type;
    WCHAR *shi2_remark;
    uint32_t shi2_permissions;
    uint32_t shi2_max_uses;
    uint32_t shi2_current_uses;
    WCHAR *shi2_path;
    WCHAR *shi2_passwd;
} SHARE_INFO_2;

static size_t wide_length(const WCHAR *text)
{
    size_t n = 0;
    while (text[n])
    {
        n++;
    }
    return n;
}

int32_t NetShareGetInfo(const WCHAR *serverName, const WCHAR *netName, int32_t level, void **bufPtr)
{
    size_t serverLength;
    size_t nameLength;
    size_t pathLength;
    size_t i;
    char *path;
    struct stat st;
    SHARE_INFO_2 *info;
    WCHAR *strings;

    *bufPtr = NULL;
    if (level != 2)
    {
        return ERROR_INVALID_LEVEL;
    }
    while (*serverName == '\\')
    {
        serverName++;
    }
    serverLength = wide_length(serverName);
    nameLength = wide_length(netName);
    /* "/" server "/" name */
    pathLength = 1 + serverLength + 1 + nameLength;

    path = malloc(pathLength + 1);
    path[0] = '/';
    for (i = 0; i < serverLength; i++)
    {
        path[1 + i] = (char)serverName[i];
    }
    path[1 + serverLength] = '/';
    for (i = 0; i < nameLength; i++)
    {
        path[2 + serverLength + i] = (char)netName[i];
    }
    path[pathLength] = 0;
    if (stat(path, &st) != 0 || !S_ISDIR(st.st_mode))
    {
        free(path);
        return NERR_NetNameNotFound;
    }

    /* One block: the structure, then the share name, then the path (NetApiBufferFree frees it). */
    info = calloc(1, sizeof(SHARE_INFO_2) + (nameLength + 1 + pathLength + 1) * sizeof(WCHAR));
    strings = (WCHAR *)(info + 1);
    memcpy(strings, netName, nameLength * sizeof(WCHAR));
    info->shi2_netname = strings;
    strings += nameLength + 1;
    for (i = 0; i < pathLength; i++)
    {
        strings[i] = (unsigned char)path[i];
    }
    info->shi2_path = strings;
    info->shi2_max_uses = (uint32_t)-1;
    free(path);
    *bufPtr = info;
    return NERR_Success;
}

int32_t NetApiBufferFree(void *buffer)
{
    free(buffer);
    return NERR_Success;
}
