/*
 * Stand-in for the event-tracing (ETW) functions of advapi32.dll, for hosts that have no such
 * service. Mono loads it as libadvapi32.so in place of advapi32.dll.
 *
 * It does the work for real on this machine:
 * - Sessions are files under $ETW_STANDIN_DIR (else /tmp/etw-standin), one "<name>.session" text
 *   file each (name, id, log file, mode, sizes and one "provider" line per enabled GUID with its
 *   flags and level), so that a session started by one process is seen, enabled into, written to,
 *   listed and stopped by others. A lock file (flock) serialises every change. Session names
 *   compare without case.
 * - A session handle is (session id << 32); the handle a provider receives is (session id << 32 |
 *   sequence number of the enable), so GetTraceEnableFlags/Level find the enable it came from.
 *   When several sessions enable one GUID, the provider logs to the one that enabled it last.
 * - The log format is its own: a header (LOG_PREFIX: magic, event count, the TRACE_LOGFILE_HEADER
 *   values, logger and file names), then records (EVENT_TRACE_HEADER, processor number, data
 *   length, data). NEWFILE mode replaces %d in the log name by 1, 2, ... once MaximumFileSize MB is
 *   passed; CIRCULAR mode drops the oldest records; other modes lose events beyond the size.
 * - Registered providers are told about enables and disables at registration, right after a
 *   change made in this process, and by a background thread that polls the session files.
 * - Paths from C# may use backslashes and the wrong case: '\' becomes '/', and a path that does
 *   not exist as given is looked up component by component without case.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <pthread.h>
#include <sched.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <sys/syscall.h>
#include <time.h>
#include <unistd.h>

typedef uint32_t ULONG;
typedef uint16_t WCHAR;
typedef uint64_t TRACEHANDLE;

#define ERROR_PATH_NOT_FOUND 3
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_ALREADY_EXISTS 183
#define ERROR_MORE_DATA 234
#define ERROR_CANCELLED 1223
#define ERROR_WMI_INSTANCE_NOT_FOUND 4201

#define EVENT_TRACE_CONTROL_QUERY 0
#define EVENT_TRACE_CONTROL_STOP 1
#define WMI_ENABLE_EVENTS 4
#define WMI_DISABLE_EVENTS 5
#define WNODE_FLAG_TRACED_GUID 0x00020000
#define WNODE_FLAG_USE_MOF_PTR 0x00100000
#define EVENT_TRACE_FILE_MODE_CIRCULAR 0x2
#define EVENT_TRACE_FILE_MODE_APPEND 0x4
#define EVENT_TRACE_FILE_MODE_NEWFILE 0x8
#define EVENT_TRACE_REAL_TIME_MODE 0x100
#define INVALID_PROCESSTRACE_HANDLE ((TRACEHANDLE)-1)

#define MAX_PROVIDERS 64
#define EVENTS_PER_BUFFER 64
#define LOG_MAGIC "ETWSTDN1"

typedef struct
{
    uint32_t Data1;
    uint16_t Data2;
    uint16_t Data3;
    uint8_t Data4[8];
} GUID;

typedef struct
{
    ULONG BufferSize;
    ULONG ProviderId;
    uint64_t HistoricalContext;
    int64_t TimeStamp;
    GUID Guid;
    ULONG ClientContext;
    ULONG Flags;
} WNODE_HEADER;

typedef struct
{
    uint16_t Size;
    uint16_t FieldTypeFlags;
    uint8_t Type;
    uint8_t Level;
    uint16_t Version;
    ULONG ThreadId;
    ULONG ProcessId;
    int64_t TimeStamp;
    GUID Guid;
    ULONG ClientContext;
    ULONG Flags;
} EVENT_TRACE_HEADER;

typedef struct
{
    uint64_t DataPtr;
    ULONG Length;
    ULONG DataType;
} MOF_FIELD;

typedef struct
{
    WNODE_HEADER Wnode;
    ULONG BufferSize;
    ULONG MinimumBuffers;
    ULONG MaximumBuffers;
    ULONG MaximumFileSize;
    ULONG LogFileMode;
    ULONG FlushTimer;
    ULONG EnableFlags;
    int32_t AgeLimit;
    ULONG NumberOfBuffers;
    ULONG FreeBuffers;
    ULONG EventsLost;
    ULONG BuffersWritten;
    ULONG LogBuffersLost;
    ULONG RealTimeBuffersLost;
    uint64_t LoggerThreadId;
    ULONG LogFileNameOffset;
    ULONG LoggerNameOffset;
} EVENT_TRACE_PROPERTIES;

typedef struct
{
    uint16_t wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
} SYSTEMTIME;

typedef struct
{
    int32_t Bias;
    WCHAR StandardName[32];
    SYSTEMTIME StandardDate;
    int32_t StandardBias;
    WCHAR DaylightName[32];
    SYSTEMTIME DaylightDate;
    int32_t DaylightBias;
} TIME_ZONE_INFORMATION;

typedef struct
{
    ULONG BufferSize;
    ULONG Version;
    ULONG ProviderVersion;
    ULONG NumberOfProcessors;
    int64_t EndTime;
    ULONG TimerResolution;
    ULONG MaximumFileSize;
    ULONG LogFileMode;
    ULONG BuffersWritten;
    ULONG StartBuffers;
    ULONG PointerSize;
    ULONG EventsLost;
    ULONG CpuSpeedInMHz;
    uint64_t LoggerName;
    uint64_t LogFileName;
    TIME_ZONE_INFORMATION TimeZone;
    int64_t BootTime;
    int64_t PerfFreq;
    int64_t StartTime;
    ULONG ReservedFlags;
    ULONG BuffersLost;
} TRACE_LOGFILE_HEADER;

typedef struct
{
    EVENT_TRACE_HEADER Header;
    ULONG InstanceId;
    ULONG ParentInstanceId;
    GUID ParentGuid;
    void *MofData;
    ULONG MofLength;
    uint8_t ProcessorNumber;
    uint8_t Alignment;
    uint16_t LoggerId;
} EVENT_TRACE;

typedef struct EVENT_TRACE_LOGFILEW
{
    WCHAR *LogFileName;
    WCHAR *LoggerName;
    int64_t CurrentTime;
    ULONG BuffersRead;
    ULONG LogFileMode;
    EVENT_TRACE CurrentEvent;
    TRACE_LOGFILE_HEADER LogfileHeader;
    ULONG (*BufferCallback)(struct EVENT_TRACE_LOGFILEW *logfile);
    ULONG BufferSize;
    ULONG Filled;
    ULONG EventsLost;
    void (*EventCallback)(EVENT_TRACE *event);
    ULONG IsKernelTrace;
    void *Context;
} EVENT_TRACE_LOGFILEW;

typedef struct
{
    const GUID *Guid;
    void *RegHandle;
} TRACE_GUID_REGISTRATION;

typedef ULONG (*WMIDPREQUEST)(ULONG requestCode, void *context, ULONG *bufferSize, void *buffer);

_Static_assert(sizeof(WNODE_HEADER) == 48, "WNODE_HEADER");
_Static_assert(sizeof(EVENT_TRACE_HEADER) == 48, "EVENT_TRACE_HEADER");
_Static_assert(sizeof(EVENT_TRACE_PROPERTIES) == 120, "EVENT_TRACE_PROPERTIES");
_Static_assert(sizeof(TIME_ZONE_INFORMATION) == 172, "TIME_ZONE_INFORMATION");
_Static_assert(sizeof(TRACE_LOGFILE_HEADER) == 280, "TRACE_LOGFILE_HEADER");
_Static_assert(offsetof(TRACE_LOGFILE_HEADER, BootTime) == 248, "BootTime");
_Static_assert(sizeof(EVENT_TRACE) == 88, "EVENT_TRACE");
_Static_assert(offsetof(EVENT_TRACE_LOGFILEW, LogfileHeader) == 120, "LogfileHeader");
_Static_assert(offsetof(EVENT_TRACE_LOGFILEW, EventCallback) == 424, "EventCallback");
_Static_assert(sizeof(EVENT_TRACE_LOGFILEW) == 448, "EVENT_TRACE_LOGFILEW");

/* The head of a log file. */
typedef struct
{
    char Magic[8];
    ULONG Events;
    ULONG Reserved;
    TRACE_LOGFILE_HEADER Header;
    WCHAR LoggerName[256];
    WCHAR LogFileName[1024];
} LOG_PREFIX;

/* One event in a log file; DataLength bytes of data follow. */
typedef struct
{
    EVENT_TRACE_HEADER Header;
    ULONG Processor;
    ULONG DataLength;
} RECORD;

typedef struct
{
    GUID guid;
    ULONG flags;
    ULONG level;
    ULONG seq;
} PROVIDER;

typedef struct
{
    char name[512];
    ULONG id;
    char log[PATH_MAX];
    ULONG mode, maxsize, filenum, buffersize, minbuf, maxbuf, flushtimer, enableflags;
    int64_t start;
    int nprov;
    PROVIDER prov[MAX_PROVIDERS];
} SESSION;

/* A provider registered by this process. */
typedef struct
{
    uint64_t handle;
    GUID guid;
    WMIDPREQUEST callback;
    void *context;
    uint64_t enabled;
    int active;
} REGISTRATION;

/* A log opened by OpenTrace in this process. */
typedef struct
{
    uint64_t handle;
    FILE *file;
    EVENT_TRACE_LOGFILEW logfile;
    WCHAR *logFileName;
    WCHAR *loggerName;
    RECORD next;
    void *data;
    size_t capacity;
    int hasNext;
    ULONG inBuffer;
    ULONG filled;
} READER;

static pthread_mutex_t reg_mutex = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;
static REGISTRATION **regs;
static int nregs;
static pthread_once_t poll_started = PTHREAD_ONCE_INIT;

static pthread_mutex_t reader_mutex = PTHREAD_MUTEX_INITIALIZER;
static READER **readers;
static int nreaders;
static uint64_t next_reader = 1;

/* ---- text, time and paths ---- */

static void utf16_to_utf8(const WCHAR *in, char *out, size_t size)
{
    size_t o = 0;
    for (size_t i = 0; in && in[i]; i++)
    {
        uint32_t c = in[i];
        if (c >= 0xD800 && c < 0xDC00 && in[i + 1] >= 0xDC00 && in[i + 1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (in[i + 1] - 0xDC00);
            i++;
        }
        char b[4];
        int n;
        if (c < 0x80) { b[0] = (char)c; n = 1; }
        else if (c < 0x800) { b[0] = (char)(0xC0 | (c >> 6)); b[1] = (char)(0x80 | (c & 0x3F)); n = 2; }
        else if (c < 0x10000) { b[0] = (char)(0xE0 | (c >> 12)); b[1] = (char)(0x80 | ((c >> 6) & 0x3F)); b[2] = (char)(0x80 | (c & 0x3F)); n = 3; }
        else { b[0] = (char)(0xF0 | (c >> 18)); b[1] = (char)(0x80 | ((c >> 12) & 0x3F)); b[2] = (char)(0x80 | ((c >> 6) & 0x3F)); b[3] = (char)(0x80 | (c & 0x3F)); n = 4; }
        if (o + n >= size)
            break;
        memcpy(out + o, b, n);
        o += n;
    }
    out[o] = 0;
}

/* Writes at most count units, the terminating zero included. */
static void utf8_to_utf16(const char *in, WCHAR *out, size_t count)
{
    const unsigned char *p = (const unsigned char *)in;
    size_t o = 0;
    while (p && *p)
    {
        uint32_t c;
        int n;
        if (*p < 0x80) { c = *p; n = 1; }
        else if ((*p & 0xE0) == 0xC0) { c = *p & 0x1F; n = 2; }
        else if ((*p & 0xF0) == 0xE0) { c = *p & 0x0F; n = 3; }
        else { c = *p & 0x07; n = 4; }
        for (int k = 1; k < n; k++)
        {
            if ((p[k] & 0xC0) != 0x80) { n = k; break; }
            c = (c << 6) | (p[k] & 0x3F);
        }
        p += n;
        if (c >= 0x10000)
        {
            if (o + 2 >= count)
                break;
            c -= 0x10000;
            out[o++] = (WCHAR)(0xD800 | (c >> 10));
            out[o++] = (WCHAR)(0xDC00 | (c & 0x3FF));
        }
        else
        {
            if (o + 1 >= count)
                break;
            out[o++] = (WCHAR)c;
        }
    }
    out[o] = 0;
}

static WCHAR *wdup(const WCHAR *s)
{
    size_t n = 0;
    while (s[n])
        n++;
    WCHAR *d = malloc((n + 1) * sizeof(WCHAR));
    memcpy(d, s, (n + 1) * sizeof(WCHAR));
    return d;
}

/* Now as a FILETIME: 100 ns units since 1601-01-01 UTC. */
static int64_t filetime_now(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_REALTIME, &ts);
    return ((int64_t)ts.tv_sec + 11644473600LL) * 10000000LL + ts.tv_nsec / 100;
}

/* The local wall-clock time (in the offset before the change) at which the zone changes. */
static void transition_date(time_t t, long oldOffset, SYSTEMTIME *st)
{
    static const int mdays[] = { 31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31 };
    time_t local = t + oldOffset;
    struct tm tm;
    gmtime_r(&local, &tm);
    int y = tm.tm_year + 1900;
    int dim = mdays[tm.tm_mon] + (tm.tm_mon == 1 && ((y % 4 == 0 && y % 100 != 0) || y % 400 == 0));
    memset(st, 0, sizeof *st);
    st->wMonth = tm.tm_mon + 1;
    st->wDayOfWeek = tm.tm_wday;
    st->wDay = (tm.tm_mday + 7 > dim) ? 5 : (tm.tm_mday - 1) / 7 + 1;
    st->wHour = tm.tm_hour;
    st->wMinute = tm.tm_min;
    st->wSecond = tm.tm_sec;
}

/* The local time zone, with this year's daylight-saving changes as Windows rules. */
static void fill_time_zone(TIME_ZONE_INFORMATION *tz)
{
    memset(tz, 0, sizeof *tz);
    tzset();
    tz->Bias = (int32_t)(timezone / 60);
    utf8_to_utf16(tzname[0], tz->StandardName, 32);
    utf8_to_utf16(tzname[1], tz->DaylightName, 32);
    if (!daylight)
        return;
    time_t now = time(NULL);
    struct tm tm, jan, a, b;
    gmtime_r(&now, &tm);
    memset(&jan, 0, sizeof jan);
    jan.tm_year = tm.tm_year;
    jan.tm_mday = 1;
    time_t t = timegm(&jan);
    localtime_r(&t, &a);
    for (time_t end = t + 366 * 86400; t < end; t += 3600)
    {
        time_t next = t + 3600;
        localtime_r(&next, &b);
        if (b.tm_isdst != a.tm_isdst)
        {
            time_t lo = t, hi = next;
            while (hi - lo > 1)
            {
                time_t mid = lo + (hi - lo) / 2;
                struct tm m;
                localtime_r(&mid, &m);
                if (m.tm_isdst == a.tm_isdst)
                    lo = mid;
                else
                    hi = mid;
            }
            if (b.tm_isdst > 0)
            {
                transition_date(hi, a.tm_gmtoff, &tz->DaylightDate);
                tz->DaylightBias = -(int32_t)((b.tm_gmtoff - a.tm_gmtoff) / 60);
            }
            else
            {
                transition_date(hi, a.tm_gmtoff, &tz->StandardDate);
            }
        }
        a = b;
    }
}

/* '\' to '/'; a path that does not exist is looked up component by component without case. */
static void unix_path(const char *in, char *out)
{
    size_t i;
    for (i = 0; in[i] && i < PATH_MAX - 1; i++)
        out[i] = in[i] == '\\' ? '/' : in[i];
    out[i] = 0;
    struct stat st;
    if (!out[0] || stat(out, &st) == 0)
        return;

    char copy[PATH_MAX], res[PATH_MAX], cand[PATH_MAX + NAME_MAX + 2];
    strcpy(copy, out);
    strcpy(res, out[0] == '/' ? "/" : "");
    int matching = 1;
    char *save;
    for (char *comp = strtok_r(copy, "/", &save); comp; comp = strtok_r(NULL, "/", &save))
    {
        size_t n = strlen(res);
        const char *sep = (n && res[n - 1] != '/') ? "/" : "";
        snprintf(cand, sizeof cand, "%s%s%s", res, sep, comp);
        if (matching && lstat(cand, &st) != 0)
        {
            DIR *d = opendir(n ? res : ".");
            struct dirent *e;
            matching = 0;
            while (d && (e = readdir(d)) != NULL)
            {
                if (strcasecmp(e->d_name, comp) == 0)
                {
                    snprintf(cand, sizeof cand, "%s%s%s", res, sep, e->d_name);
                    matching = 1;
                    break;
                }
            }
            if (d)
                closedir(d);
        }
        if (strlen(cand) >= sizeof res)
            break;
        strcpy(res, cand);
    }
    strcpy(out, res);
}

static void format_guid(const GUID *g, char *out)
{
    sprintf(out, "%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x", g->Data1, g->Data2, g->Data3,
            g->Data4[0], g->Data4[1], g->Data4[2], g->Data4[3], g->Data4[4], g->Data4[5], g->Data4[6], g->Data4[7]);
}

static int parse_guid(const char *s, GUID *g)
{
    unsigned d1, d2, d3, b[8];
    if (sscanf(s, "%8x-%4x-%4x-%2x%2x-%2x%2x%2x%2x%2x%2x", &d1, &d2, &d3,
               &b[0], &b[1], &b[2], &b[3], &b[4], &b[5], &b[6], &b[7]) != 11)
        return 0;
    g->Data1 = d1;
    g->Data2 = (uint16_t)d2;
    g->Data3 = (uint16_t)d3;
    for (int i = 0; i < 8; i++)
        g->Data4[i] = (uint8_t)b[i];
    return 1;
}

/* ---- session state ---- */

static const char *state_dir(void)
{
    static __thread char dir[PATH_MAX];
    const char *env = getenv("ETW_STANDIN_DIR");
    snprintf(dir, sizeof dir, "%s", (env && *env) ? env : "/tmp/etw-standin");
    for (char *p = dir + 1; *p; p++)
    {
        if (*p == '/')
        {
            *p = 0;
            mkdir(dir, 0777);
            *p = '/';
        }
    }
    mkdir(dir, 0777);
    return dir;
}

static int state_lock(void)
{
    char path[PATH_MAX + 8];
    snprintf(path, sizeof path, "%s/.lock", state_dir());
    int fd = open(path, O_RDWR | O_CREAT | O_CLOEXEC, 0666);
    if (fd >= 0)
    {
        while (flock(fd, LOCK_EX) != 0 && errno == EINTR)
            ;
    }
    return fd;
}

static void state_unlock(int fd)
{
    if (fd >= 0)
    {
        flock(fd, LOCK_UN);
        close(fd);
    }
}

/* A number never handed out before in this state folder (session ids, enable sequence). */
static ULONG next_seq(void)
{
    char path[PATH_MAX + 8];
    snprintf(path, sizeof path, "%s/.seq", state_dir());
    ULONG n = 0;
    FILE *f = fopen(path, "r");
    if (f)
    {
        if (fscanf(f, "%u", &n) != 1)
            n = 0;
        fclose(f);
    }
    n++;
    f = fopen(path, "w");
    if (f)
    {
        fprintf(f, "%u\n", n);
        fclose(f);
    }
    return n;
}

static void session_file(const char *name, char *path)
{
    char key[512];
    size_t i;
    for (i = 0; name[i] && i < sizeof key - 1; i++)
        key[i] = name[i] == '/' ? '_' : (char)tolower((unsigned char)name[i]);
    key[i] = 0;
    snprintf(path, PATH_MAX, "%s/%s.session", state_dir(), key);
}

static int load_session(const char *path, SESSION *s)
{
    FILE *f = fopen(path, "r");
    if (!f)
        return 0;
    memset(s, 0, sizeof *s);
    char line[PATH_MAX + 64];
    while (fgets(line, sizeof line, f))
    {
        line[strcspn(line, "\n")] = 0;
        char *v = strchr(line, ' ');
        if (!v)
            continue;
        *v++ = 0;
#define NUM(key, field) else if (strcmp(line, key) == 0) s->field = (ULONG)strtoul(v, NULL, 0)
        if (strcmp(line, "name") == 0) snprintf(s->name, sizeof s->name, "%s", v);
        else if (strcmp(line, "log") == 0) snprintf(s->log, sizeof s->log, "%s", v);
        else if (strcmp(line, "start") == 0) s->start = strtoll(v, NULL, 10);
        NUM("id", id); NUM("mode", mode); NUM("maxsize", maxsize); NUM("filenum", filenum);
        NUM("buffersize", buffersize); NUM("minbuf", minbuf); NUM("maxbuf", maxbuf);
        NUM("flushtimer", flushtimer); NUM("enableflags", enableflags);
#undef NUM
        else if (strcmp(line, "provider") == 0 && s->nprov < MAX_PROVIDERS)
        {
            PROVIDER *p = &s->prov[s->nprov];
            if (strlen(v) > 36 && parse_guid(v, &p->guid) &&
                sscanf(v + 36, " flags=%x level=%u seq=%u", &p->flags, &p->level, &p->seq) == 3)
                s->nprov++;
        }
    }
    fclose(f);
    return s->id != 0;
}

static int save_session(const SESSION *s)
{
    char path[PATH_MAX], tmp[PATH_MAX + 8], g[40];
    session_file(s->name, path);
    snprintf(tmp, sizeof tmp, "%s.tmp", path);
    FILE *f = fopen(tmp, "w");
    if (!f)
        return 0;
    fprintf(f, "name %s\nid %u\nlog %s\nmode %u\nmaxsize %u\nfilenum %u\nbuffersize %u\nminbuf %u\n"
            "maxbuf %u\nflushtimer %u\nenableflags %u\nstart %lld\n",
            s->name, s->id, s->log, s->mode, s->maxsize, s->filenum, s->buffersize, s->minbuf,
            s->maxbuf, s->flushtimer, s->enableflags, (long long)s->start);
    for (int i = 0; i < s->nprov; i++)
    {
        format_guid(&s->prov[i].guid, g);
        fprintf(f, "provider %s flags=0x%08x level=%u seq=%u\n", g, s->prov[i].flags, s->prov[i].level, s->prov[i].seq);
    }
    int ok = !ferror(f);
    ok = (fclose(f) == 0) && ok;
    return ok && rename(tmp, path) == 0;
}

static int compare_id(const void *a, const void *b)
{
    ULONG x = ((const SESSION *)a)->id, y = ((const SESSION *)b)->id;
    return x < y ? -1 : x > y;
}

/* Every running session, by id; the caller frees *out. */
static int list_sessions(SESSION **out)
{
    int n = 0, cap = 0;
    SESSION *list = NULL;
    const char *dir = state_dir();
    DIR *d = opendir(dir);
    struct dirent *e;
    while (d && (e = readdir(d)) != NULL)
    {
        size_t len = strlen(e->d_name);
        if (len < 9 || strcmp(e->d_name + len - 8, ".session") != 0)
            continue;
        if (n == cap)
        {
            cap = cap ? cap * 2 : 8;
            list = realloc(list, cap * sizeof *list);
        }
        char path[PATH_MAX + NAME_MAX + 2];
        snprintf(path, sizeof path, "%s/%s", dir, e->d_name);
        if (load_session(path, &list[n]))
            n++;
    }
    if (d)
        closedir(d);
    if (n)
        qsort(list, n, sizeof *list, compare_id);
    *out = list;
    return n;
}

static int find_session_by_id(ULONG id, SESSION *s)
{
    SESSION *list;
    int n = list_sessions(&list), found = 0;
    for (int i = 0; i < n && !found; i++)
    {
        if (list[i].id == id)
        {
            *s = list[i];
            found = 1;
        }
    }
    free(list);
    return found;
}

static int find_session_by_name(const WCHAR *name, SESSION *s)
{
    char utf8[512], path[PATH_MAX];
    utf16_to_utf8(name, utf8, sizeof utf8);
    session_file(utf8, path);
    return load_session(path, s);
}

/* ---- log files ---- */

/* The file the session writes to now: %d replaced by the file number in NEWFILE mode. */
static void current_log(const SESSION *s, char *out)
{
    const char *p = (s->mode & EVENT_TRACE_FILE_MODE_NEWFILE) ? strstr(s->log, "%d") : NULL;
    if (p)
        snprintf(out, PATH_MAX, "%.*s%u%s", (int)(p - s->log), s->log, s->filenum, p + 2);
    else
        snprintf(out, PATH_MAX, "%s", s->log);
}

static int read_prefix(int fd, LOG_PREFIX *p)
{
    return pread(fd, p, sizeof *p, 0) == (ssize_t)sizeof *p && memcmp(p->Magic, LOG_MAGIC, 8) == 0;
}

/* Writes a new log's header; with keep, an existing log is kept as it is. */
static ULONG create_log(const SESSION *s, const char *path, int keep)
{
    LOG_PREFIX p;
    int fd;
    if (keep && (fd = open(path, O_RDONLY | O_CLOEXEC)) >= 0)
    {
        int valid = read_prefix(fd, &p);
        close(fd);
        if (valid)
            return 0;
    }
    fd = open(path, O_RDWR | O_CREAT | O_TRUNC | O_CLOEXEC, 0644);
    if (fd < 0)
        return errno == EACCES ? ERROR_ACCESS_DENIED : ERROR_PATH_NOT_FOUND;

    memset(&p, 0, sizeof p);
    memcpy(p.Magic, LOG_MAGIC, 8);
    TRACE_LOGFILE_HEADER *h = &p.Header;
    struct timespec boot;
    clock_gettime(CLOCK_BOOTTIME, &boot);
    h->BufferSize = s->buffersize * 1024;
    h->Version = 10;
    h->NumberOfProcessors = (ULONG)sysconf(_SC_NPROCESSORS_ONLN);
    h->TimerResolution = 156250;
    h->MaximumFileSize = s->maxsize;
    h->LogFileMode = s->mode;
    h->StartBuffers = 1;
    h->PointerSize = sizeof(void *);
    fill_time_zone(&h->TimeZone);
    h->StartTime = filetime_now();
    h->BootTime = h->StartTime - ((int64_t)boot.tv_sec * 10000000LL + boot.tv_nsec / 100);
    h->PerfFreq = 10000000;
    h->ReservedFlags = 2; /* time stamps are system time (FILETIME) */
    utf8_to_utf16(s->name, p.LoggerName, 256);
    utf8_to_utf16(path, p.LogFileName, 1024);
    ULONG status = write(fd, &p, sizeof p) == (ssize_t)sizeof p ? 0 : ERROR_ACCESS_DENIED;
    close(fd);
    return status;
}

/* Writes the end time and the count into a log's header. */
static void finish_log(int fd, LOG_PREFIX *p)
{
    p->Header.EndTime = filetime_now();
    p->Header.BuffersWritten = p->Events;
    if (pwrite(fd, p, sizeof *p, 0) != (ssize_t)sizeof *p)
        return;
}

/* CIRCULAR mode: drops the oldest records until at most keep bytes of them remain. */
static off_t drop_oldest(int fd, LOG_PREFIX *p, off_t size, off_t keep)
{
    off_t o = sizeof *p;
    RECORD r;
    while (size - o > keep && pread(fd, &r, sizeof r, o) == (ssize_t)sizeof r)
    {
        o += sizeof r + r.DataLength;
        p->Events--;
    }
    if (o > size)
        o = size;
    size_t tail = (size_t)(size - o);
    char *buf = malloc(tail ? tail : 1);
    if (pread(fd, buf, tail, o) == (ssize_t)tail && pwrite(fd, buf, tail, sizeof *p) == (ssize_t)tail)
    {
        size = (off_t)(sizeof *p + tail);
        if (ftruncate(fd, size) != 0)
            size = lseek(fd, 0, SEEK_END);
    }
    free(buf);
    return size;
}

/* Appends one record to the session's log; the caller holds the state lock. */
static void append_record(SESSION *s, const RECORD *r)
{
    char path[PATH_MAX];
    LOG_PREFIX p;
    size_t len = sizeof *r + r->DataLength;
    current_log(s, path);
    int fd = open(path, O_RDWR | O_CLOEXEC);
    if (fd < 0)
        return;
    flock(fd, LOCK_EX);
    if (!read_prefix(fd, &p))
    {
        close(fd);
        return;
    }
    off_t size = lseek(fd, 0, SEEK_END);
    off_t max = (off_t)s->maxsize << 20;
    if (max && size + (off_t)len > max)
    {
        if (s->mode & EVENT_TRACE_FILE_MODE_NEWFILE)
        {
            finish_log(fd, &p);
            close(fd);
            s->filenum++;
            save_session(s);
            current_log(s, path);
            if (create_log(s, path, 0) != 0 || (fd = open(path, O_RDWR | O_CLOEXEC)) < 0)
                return;
            flock(fd, LOCK_EX);
            read_prefix(fd, &p);
            size = sizeof p;
        }
        else if (s->mode & EVENT_TRACE_FILE_MODE_CIRCULAR)
        {
            size = drop_oldest(fd, &p, size, max / 2 > (off_t)len ? max / 2 - (off_t)len : 0);
        }
        else
        {
            p.Header.EventsLost++;
            if (pwrite(fd, &p, sizeof p, 0) != (ssize_t)sizeof p)
                p.Events = 0;
            close(fd);
            return;
        }
    }
    if (pwrite(fd, r, len, size) == (ssize_t)len)
        p.Events++;
    if (pwrite(fd, &p, sizeof p, 0) != (ssize_t)sizeof p)
        p.Events = 0;
    close(fd);
}

/* ---- properties ---- */

static void put_name(EVENT_TRACE_PROPERTIES *p, ULONG offset, const char *utf8)
{
    if (offset < sizeof *p || offset + sizeof(WCHAR) > p->Wnode.BufferSize)
        return;
    size_t count = (p->Wnode.BufferSize - offset) / sizeof(WCHAR);
    WCHAR *tmp = malloc(count * sizeof(WCHAR));
    utf8_to_utf16(utf8, tmp, count);
    size_t n = 0;
    while (tmp[n])
        n++;
    memcpy((char *)p + offset, tmp, (n + 1) * sizeof(WCHAR));
    free(tmp);
}

static void fill_props(const SESSION *s, EVENT_TRACE_PROPERTIES *p)
{
    char path[PATH_MAX];
    LOG_PREFIX lp;
    current_log(s, path);
    int fd = s->log[0] ? open(path, O_RDONLY | O_CLOEXEC) : -1;
    int valid = fd >= 0 && read_prefix(fd, &lp);
    if (fd >= 0)
        close(fd);
    p->Wnode.HistoricalContext = (uint64_t)s->id << 32;
    p->Wnode.Flags |= WNODE_FLAG_TRACED_GUID;
    p->BufferSize = s->buffersize;
    p->MinimumBuffers = s->minbuf;
    p->MaximumBuffers = s->maxbuf;
    p->MaximumFileSize = s->maxsize;
    p->LogFileMode = s->mode;
    p->FlushTimer = s->flushtimer;
    p->EnableFlags = s->enableflags;
    p->NumberOfBuffers = s->minbuf;
    p->FreeBuffers = s->minbuf;
    p->EventsLost = valid ? lp.Header.EventsLost : 0;
    p->BuffersWritten = valid ? lp.Events : 0;
    p->LogBuffersLost = 0;
    p->RealTimeBuffersLost = 0;
    p->LoggerThreadId = 0;
    put_name(p, p->LoggerNameOffset, s->name);
    if (s->log[0])
        put_name(p, p->LogFileNameOffset, path);
}

/* ---- providers registered in this process ---- */

/* Tells each registration of this process which session now enables its GUID, if that changed. */
static void notify_registrations(void)
{
    pthread_mutex_lock(&reg_mutex);
    int any = 0;
    for (int i = 0; i < nregs; i++)
        any |= regs[i]->active;
    if (any)
    {
        SESSION *list;
        int fd = state_lock();
        int n = list_sessions(&list);
        state_unlock(fd);
        for (int i = 0; i < nregs; i++)
        {
            REGISTRATION *r = regs[i];
            if (!r->active)
                continue;
            uint64_t best = 0;
            ULONG bestSeq = 0;
            for (int j = 0; j < n; j++)
            {
                for (int k = 0; k < list[j].nprov; k++)
                {
                    PROVIDER *p = &list[j].prov[k];
                    if (memcmp(&p->guid, &r->guid, sizeof(GUID)) == 0 && p->seq > bestSeq)
                    {
                        bestSeq = p->seq;
                        best = ((uint64_t)list[j].id << 32) | p->seq;
                    }
                }
            }
            if (best != r->enabled)
            {
                WNODE_HEADER w;
                ULONG size = sizeof w;
                memset(&w, 0, sizeof w);
                w.BufferSize = sizeof w;
                w.HistoricalContext = best ? best : r->enabled;
                w.TimeStamp = filetime_now();
                w.Guid = r->guid;
                w.Flags = WNODE_FLAG_TRACED_GUID;
                r->enabled = best;
                r->callback(best ? WMI_ENABLE_EVENTS : WMI_DISABLE_EVENTS, r->context, &size, &w);
            }
        }
        free(list);
    }
    pthread_mutex_unlock(&reg_mutex);
}

/* Sees enables and stops made by other processes. */
static void *poll_thread(void *arg)
{
    (void)arg;
    for (;;)
    {
        usleep(250000);
        notify_registrations();
    }
    return NULL;
}

static void start_poll_thread(void)
{
    pthread_t t;
    pthread_attr_t attr;
    pthread_attr_init(&attr);
    pthread_attr_setdetachstate(&attr, PTHREAD_CREATE_DETACHED);
    pthread_create(&t, &attr, poll_thread, NULL);
    pthread_attr_destroy(&attr);
}

/* ---- controller ---- */

ULONG StartTraceW(TRACEHANDLE *handle, const WCHAR *name, EVENT_TRACE_PROPERTIES *props)
{
    if (!handle || !name || !name[0] || !props || props->Wnode.BufferSize < sizeof *props)
        return ERROR_INVALID_PARAMETER;
    SESSION *s = calloc(1, sizeof *s);
    utf16_to_utf8(name, s->name, sizeof s->name);
    if (props->LogFileNameOffset >= sizeof *props && props->LogFileNameOffset < props->Wnode.BufferSize)
    {
        char raw[PATH_MAX];
        utf16_to_utf8((const WCHAR *)((const char *)props + props->LogFileNameOffset), raw, sizeof raw);
        unix_path(raw, s->log);
    }
    if ((!s->log[0] && !(props->LogFileMode & EVENT_TRACE_REAL_TIME_MODE)) ||
        ((props->LogFileMode & EVENT_TRACE_FILE_MODE_NEWFILE) && (!strstr(s->log, "%d") || props->MaximumFileSize == 0)))
    {
        free(s);
        return ERROR_INVALID_PARAMETER;
    }
    s->mode = props->LogFileMode;
    s->maxsize = props->MaximumFileSize;
    s->filenum = 1;
    s->buffersize = props->BufferSize ? props->BufferSize : 64;
    s->minbuf = props->MinimumBuffers;
    s->maxbuf = props->MaximumBuffers;
    s->flushtimer = props->FlushTimer;
    s->enableflags = props->EnableFlags;
    s->start = filetime_now();

    char path[PATH_MAX];
    SESSION *old = malloc(sizeof *old);
    ULONG status = 0;
    int fd = state_lock();
    session_file(s->name, path);
    if (load_session(path, old))
    {
        status = ERROR_ALREADY_EXISTS;
    }
    else
    {
        s->id = next_seq();
        if (s->log[0])
        {
            char log[PATH_MAX];
            current_log(s, log);
            status = create_log(s, log, s->mode & EVENT_TRACE_FILE_MODE_APPEND);
        }
        if (status == 0 && !save_session(s))
            status = ERROR_ACCESS_DENIED;
    }
    state_unlock(fd);
    if (status == 0)
    {
        *handle = (uint64_t)s->id << 32;
        fill_props(s, props);
    }
    free(old);
    free(s);
    return status;
}

ULONG ControlTraceW(TRACEHANDLE handle, const WCHAR *name, EVENT_TRACE_PROPERTIES *props, ULONG code)
{
    if (!props || props->Wnode.BufferSize < sizeof *props ||
        (code != EVENT_TRACE_CONTROL_QUERY && code != EVENT_TRACE_CONTROL_STOP))
        return ERROR_INVALID_PARAMETER;
    SESSION *s = malloc(sizeof *s);
    int fd = state_lock();
    int found = handle ? find_session_by_id((ULONG)(handle >> 32), s) : (name && find_session_by_name(name, s));
    if (found && code == EVENT_TRACE_CONTROL_STOP)
    {
        char path[PATH_MAX];
        LOG_PREFIX p;
        current_log(s, path);
        int log = s->log[0] ? open(path, O_RDWR | O_CLOEXEC) : -1;
        if (log >= 0)
        {
            flock(log, LOCK_EX);
            if (read_prefix(log, &p))
                finish_log(log, &p);
            close(log);
        }
        session_file(s->name, path);
        unlink(path);
    }
    state_unlock(fd);
    if (found)
        fill_props(s, props);
    free(s);
    if (found && code == EVENT_TRACE_CONTROL_STOP)
        notify_registrations();
    return found ? 0 : ERROR_WMI_INSTANCE_NOT_FOUND;
}

ULONG EnableTrace(ULONG enable, ULONG enableFlag, ULONG enableLevel, const GUID *controlGuid, TRACEHANDLE handle)
{
    if (!controlGuid)
        return ERROR_INVALID_PARAMETER;
    SESSION *s = malloc(sizeof *s);
    ULONG status = 0;
    int fd = state_lock();
    if (!find_session_by_id((ULONG)(handle >> 32), s))
    {
        status = ERROR_INVALID_HANDLE;
    }
    else
    {
        int i;
        for (i = 0; i < s->nprov && memcmp(&s->prov[i].guid, controlGuid, sizeof(GUID)) != 0; i++)
            ;
        if (enable)
        {
            if (i == MAX_PROVIDERS)
            {
                status = ERROR_INVALID_PARAMETER;
            }
            else
            {
                if (i == s->nprov)
                    s->nprov++;
                s->prov[i].guid = *controlGuid;
                s->prov[i].flags = enableFlag;
                s->prov[i].level = enableLevel & 0xFF;
                s->prov[i].seq = next_seq();
            }
        }
        else if (i < s->nprov)
        {
            s->prov[i] = s->prov[--s->nprov];
        }
        if (status == 0 && !save_session(s))
            status = ERROR_ACCESS_DENIED;
    }
    state_unlock(fd);
    free(s);
    if (status == 0)
        notify_registrations();
    return status;
}

ULONG QueryAllTracesW(EVENT_TRACE_PROPERTIES **propertyArray, ULONG propertyArrayCount, ULONG *loggerCount)
{
    if (!propertyArray || !loggerCount)
        return ERROR_INVALID_PARAMETER;
    SESSION *list;
    int fd = state_lock();
    int n = list_sessions(&list);
    state_unlock(fd);
    ULONG filled = (ULONG)n < propertyArrayCount ? (ULONG)n : propertyArrayCount;
    for (ULONG i = 0; i < filled; i++)
    {
        if (propertyArray[i])
            fill_props(&list[i], propertyArray[i]);
    }
    free(list);
    *loggerCount = filled;
    return (ULONG)n > propertyArrayCount ? ERROR_MORE_DATA : 0;
}

/* ---- provider ---- */

ULONG RegisterTraceGuidsW(WMIDPREQUEST callback, void *context, const GUID *controlGuid, ULONG guidCount,
                          TRACE_GUID_REGISTRATION *guidReg, const WCHAR *mofImagePath,
                          const WCHAR *mofResourceName, TRACEHANDLE *regHandle)
{
    (void)mofImagePath;
    (void)mofResourceName;
    if (!callback || !controlGuid || !regHandle)
        return ERROR_INVALID_PARAMETER;
    REGISTRATION *r = calloc(1, sizeof *r);
    r->guid = *controlGuid;
    r->callback = callback;
    r->context = context;
    r->active = 1;
    pthread_mutex_lock(&reg_mutex);
    regs = realloc(regs, (nregs + 1) * sizeof *regs);
    regs[nregs++] = r;
    r->handle = (uint64_t)nregs;
    pthread_mutex_unlock(&reg_mutex);
    for (ULONG i = 0; guidReg && i < guidCount; i++)
        guidReg[i].RegHandle = (void *)(uintptr_t)r->handle;
    *regHandle = r->handle;
    pthread_once(&poll_started, start_poll_thread);
    notify_registrations();
    return 0;
}

ULONG UnregisterTraceGuids(TRACEHANDLE regHandle)
{
    ULONG status = ERROR_INVALID_PARAMETER;
    pthread_mutex_lock(&reg_mutex);
    if (regHandle >= 1 && regHandle <= (uint64_t)nregs && regs[regHandle - 1]->active)
    {
        regs[regHandle - 1]->active = 0;
        status = 0;
    }
    pthread_mutex_unlock(&reg_mutex);
    return status;
}

static int find_provider(TRACEHANDLE handle, PROVIDER *out)
{
    SESSION *s = malloc(sizeof *s);
    int found = 0;
    int fd = state_lock();
    if (find_session_by_id((ULONG)(handle >> 32), s))
    {
        for (int i = 0; i < s->nprov && !found; i++)
        {
            if (s->prov[i].seq == (ULONG)handle)
            {
                *out = s->prov[i];
                found = 1;
            }
        }
    }
    state_unlock(fd);
    free(s);
    return found;
}

ULONG GetTraceEnableFlags(TRACEHANDLE handle)
{
    PROVIDER p;
    return find_provider(handle, &p) ? p.flags : 0;
}

uint8_t GetTraceEnableLevel(TRACEHANDLE handle)
{
    PROVIDER p;
    return find_provider(handle, &p) ? (uint8_t)p.level : 0;
}

ULONG TraceEvent(TRACEHANDLE handle, const EVENT_TRACE_HEADER *event)
{
    if (!event || event->Size < sizeof *event)
        return ERROR_INVALID_PARAMETER;
    ULONG length = 0;
    const MOF_FIELD *mof = (const MOF_FIELD *)(event + 1);
    int nmof = (event->Size - sizeof *event) / sizeof(MOF_FIELD);
    if (event->Flags & WNODE_FLAG_USE_MOF_PTR)
    {
        for (int i = 0; i < nmof; i++)
            length += mof[i].Length;
    }
    else
    {
        length = event->Size - sizeof *event;
    }

    RECORD *r = malloc(sizeof *r + length);
    char *data = (char *)(r + 1);
    if (event->Flags & WNODE_FLAG_USE_MOF_PTR)
    {
        for (int i = 0; i < nmof; i++)
        {
            memcpy(data, (const void *)(uintptr_t)mof[i].DataPtr, mof[i].Length);
            data += mof[i].Length;
        }
    }
    else
    {
        memcpy(data, event + 1, length);
    }
    int cpu = sched_getcpu();
    r->Header = *event;
    r->Header.Size = (uint16_t)(sizeof *event + length > 0xFFFF ? 0xFFFF : sizeof *event + length);
    r->Header.Flags &= ~WNODE_FLAG_USE_MOF_PTR;
    r->Header.ThreadId = (ULONG)syscall(SYS_gettid);
    r->Header.ProcessId = (ULONG)getpid();
    r->Processor = cpu < 0 ? 0 : (ULONG)cpu;
    r->DataLength = length;

    SESSION *s = malloc(sizeof *s);
    ULONG status = 0;
    int fd = state_lock();
    if (!find_session_by_id((ULONG)(handle >> 32), s))
    {
        status = ERROR_INVALID_HANDLE;
    }
    else if (s->log[0])
    {
        r->Header.TimeStamp = filetime_now();
        append_record(s, r);
    }
    state_unlock(fd);
    free(s);
    free(r);
    return status;
}

/* ---- consumer ---- */

TRACEHANDLE OpenTraceW(EVENT_TRACE_LOGFILEW *logfile)
{
    if (!logfile || !logfile->LogFileName)
        return INVALID_PROCESSTRACE_HANDLE;
    char raw[PATH_MAX], path[PATH_MAX];
    LOG_PREFIX p;
    utf16_to_utf8(logfile->LogFileName, raw, sizeof raw);
    unix_path(raw, path);
    FILE *f = fopen(path, "rb");
    if (!f)
        return INVALID_PROCESSTRACE_HANDLE;
    if (fread(&p, sizeof p, 1, f) != 1 || memcmp(p.Magic, LOG_MAGIC, 8) != 0)
    {
        fclose(f);
        return INVALID_PROCESSTRACE_HANDLE;
    }
    READER *r = calloc(1, sizeof *r);
    r->file = f;
    r->logFileName = wdup(logfile->LogFileName);
    r->loggerName = wdup(p.LoggerName);
    logfile->LogfileHeader = p.Header;
    logfile->LogfileHeader.LoggerName = (uint64_t)(uintptr_t)r->loggerName;
    logfile->LogfileHeader.LogFileName = (uint64_t)(uintptr_t)r->logFileName;
    logfile->CurrentTime = 0;
    logfile->BuffersRead = 0;
    r->logfile = *logfile;
    r->logfile.LogFileName = r->logFileName;
    r->logfile.LoggerName = r->loggerName;
    pthread_mutex_lock(&reader_mutex);
    r->handle = next_reader++;
    readers = realloc(readers, (nreaders + 1) * sizeof *readers);
    readers[nreaders++] = r;
    pthread_mutex_unlock(&reader_mutex);
    return r->handle;
}

static READER *find_reader(TRACEHANDLE handle, int remove)
{
    READER *found = NULL;
    pthread_mutex_lock(&reader_mutex);
    for (int i = 0; i < nreaders && !found; i++)
    {
        if (readers[i]->handle == handle)
        {
            found = readers[i];
            if (remove)
                readers[i] = readers[--nreaders];
        }
    }
    pthread_mutex_unlock(&reader_mutex);
    return found;
}

/* Loads the reader's next record; 0 at the end (or at a record still being written). */
static int read_next(READER *r)
{
    r->hasNext = 0;
    if (fread(&r->next, sizeof r->next, 1, r->file) != 1)
        return 0;
    if (r->next.DataLength > r->capacity)
    {
        r->capacity = r->next.DataLength;
        r->data = realloc(r->data, r->capacity);
    }
    if (r->next.DataLength && fread(r->data, 1, r->next.DataLength, r->file) != r->next.DataLength)
        return 0;
    r->hasNext = 1;
    return 1;
}

/* A buffer's worth of events was delivered; 0 when the consumer asks to stop. */
static ULONG buffer_done(READER *r)
{
    r->logfile.BuffersRead++;
    r->logfile.Filled = r->filled;
    r->logfile.BufferSize = r->logfile.LogfileHeader.BufferSize;
    r->logfile.EventsLost = r->logfile.LogfileHeader.EventsLost;
    r->inBuffer = 0;
    r->filled = 0;
    return r->logfile.BufferCallback ? r->logfile.BufferCallback(&r->logfile) : 1;
}

ULONG ProcessTrace(const TRACEHANDLE *handles, ULONG count, const int64_t *startTime, const int64_t *endTime)
{
    if (!handles || count == 0)
        return ERROR_INVALID_PARAMETER;
    READER **rs = calloc(count, sizeof *rs);
    ULONG status = 0;
    for (ULONG i = 0; i < count; i++)
    {
        if (!(rs[i] = find_reader(handles[i], 0)))
            status = ERROR_INVALID_HANDLE;
    }
    for (ULONG i = 0; i < count && status == 0; i++)
    {
        if (!read_next(rs[i]) && !buffer_done(rs[i]))
            status = ERROR_CANCELLED;
    }
    while (status == 0)
    {
        READER *r = NULL;
        for (ULONG i = 0; i < count; i++)
        {
            if (rs[i]->hasNext && (!r || rs[i]->next.Header.TimeStamp < r->next.Header.TimeStamp))
                r = rs[i];
        }
        if (!r || (endTime && r->next.Header.TimeStamp > *endTime))
            break;
        if (!startTime || r->next.Header.TimeStamp >= *startTime)
        {
            EVENT_TRACE *e = &r->logfile.CurrentEvent;
            memset(e, 0, sizeof *e);
            e->Header = r->next.Header;
            e->MofData = r->next.DataLength ? r->data : NULL;
            e->MofLength = r->next.DataLength;
            e->ProcessorNumber = (uint8_t)r->next.Processor;
            r->logfile.CurrentTime = r->next.Header.TimeStamp;
            if (r->logfile.EventCallback)
                r->logfile.EventCallback(e);
        }
        r->inBuffer++;
        r->filled += sizeof r->next + r->next.DataLength;
        int more = read_next(r);
        if ((r->inBuffer == EVENTS_PER_BUFFER || !more) && !buffer_done(r))
            status = ERROR_CANCELLED;
    }
    free(rs);
    return status;
}

ULONG CloseTrace(TRACEHANDLE handle)
{
    READER *r = find_reader(handle, 1);
    if (!r)
        return ERROR_INVALID_HANDLE;
    fclose(r->file);
    free(r->logFileName);
    free(r->loggerName);
    free(r->data);
    free(r);
    return 0;
}
