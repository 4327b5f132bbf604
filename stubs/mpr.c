/*
 * Stand-in for mpr.dll's network connections, which this machine lacks. A machine's admin share
 * \\M\admin$ is the folder /M/admin$ here (Mono's MONO_IOMAP maps the backslashes of the
 * program's paths the same way), so connecting succeeds when that folder exists and fails with
 * ERROR_BAD_NETPATH (53) otherwise. Nothing stays connected, so cancelling always succeeds.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define ERROR_BAD_NETPATH 53

typedef struct
{
    uint32_t dwScope;
    uint32_t dwType;
    uint32_t dwDisplayType;
    uint32_t dwUsage;
    char *lpLocalName;
    char *lpRemoteName;
    char *lpComment;
    char *lpProvider;
} NETRESOURCE;

int32_t WNetAddConnection3(void *hWndOwner, NETRESOURCE *netResource, const char *password,
                           const char *userName, int32_t flags)
{
    struct stat st;
    char *path;
    char *p;
    int found;

    (void)hWndOwner; (void)password; (void)userName; (void)flags;
    if (netResource == NULL || netResource->lpRemoteName == NULL)
    {
        return ERROR_BAD_NETPATH;
    }
    path = strdup(netResource->lpRemoteName);
    for (p = path; *p; p++)
    {
        if (*p == '\\')
        {
            *p = '/';
        }
    }
    found = stat(path, &st) == 0 && S_ISDIR(st.st_mode);
    free(path);
    return found ? 0 : ERROR_BAD_NETPATH;
}

int32_t WNetCancelConnection2(const char *name, int32_t flags, int32_t force)
{
    (void)name; (void)flags; (void)force;
    return 0;
}
