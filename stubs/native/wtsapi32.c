/* Stand-in for wtsapi32.dll (Windows Terminal Services sessions), which Linux lacks: the sessions
 * come from the "sessions" file of the stand-ins' data folder (stubdata.h), so a try or a test
 * sets which users are logged on and whether their sessions are locked.
 * aliases: libWtsapi32.so libwtsapi32.dll.so libWtsapi32.dll.so */
#include <stdint.h>
#include <sys/stat.h>
#include "stubdata.h"

typedef struct {
    int32_t SessionID;
    char *pWinStationName;
    int32_t State;
} WTS_SESSION_INFO;

typedef struct {
    uint32_t Level;
    uint32_t Reserved;
    uint32_t SessionId;
    int32_t SessionState;
    int32_t SessionFlags;
    char WinStationName[32];
    char UserName[20];
    char DomainName[17];
    uint64_t LogonTime;
    uint64_t ConnectTime;
    uint64_t DisconnectTime;
    uint64_t LastInputTime;
    uint64_t CurrentTime;
} WTSINFOEX;

enum { WTSUserName = 5, WTSDomainName = 7, WTSSessionInfoEx = 25, WTSIsRemoteSession = 29 };

int WTSEnumerateSessions(void *server, uint32_t reserved, uint32_t version, WTS_SESSION_INFO **sessions, uint32_t *count)
{
    stub_session loaded[64];
    int n = stub_load_sessions(loaded, 64);
    /* One block: the array, then the station names it points at. */
    WTS_SESSION_INFO *info = calloc(1, sizeof(WTS_SESSION_INFO) * (n ? n : 1) + 64 * (n ? n : 1));
    char *names = (char *)(info + (n ? n : 1));
    for (int i = 0; i < n; i++) {
        info[i].SessionID = (int32_t)loaded[i].id;
        info[i].State = loaded[i].state;
        info[i].pWinStationName = names + 64 * i;
        snprintf(info[i].pWinStationName, 64, "%s", loaded[i].winstation);
    }
    *sessions = info;
    *count = (uint32_t)n;
    return 1;
}

/* A session with a user is logged on since the sessions file last changed, as a FILETIME (100 ns
 * steps since 1601). */
static uint64_t logon_time(const stub_session *s)
{
    char path[4096];
    struct stat st;
    const char *dir = getenv("SECURITY_STUB_DATA");
    if (!s->user[0] || !dir) return 0;
    snprintf(path, sizeof path, "%s/sessions", dir);
    if (stat(path, &st) != 0) return 0;
    return ((uint64_t)st.st_mtime + 11644473600ULL) * 10000000ULL;
}

static char *copy_string(const char *s, uint32_t *bytes)
{
    *bytes = (uint32_t)strlen(s) + 1;
    char *out = malloc(*bytes);
    memcpy(out, s, *bytes);
    return out;
}

int WTSQuerySessionInformation(void *server, uint32_t sessionId, int infoClass, void **buffer, uint32_t *bytesReturned)
{
    stub_session loaded[64];
    int n = stub_load_sessions(loaded, 64);
    *buffer = NULL;
    *bytesReturned = 0;
    for (int i = 0; i < n; i++) {
        stub_session *s = &loaded[i];
        if (s->id != sessionId) continue;
        switch (infoClass) {
        case WTSUserName:
            *buffer = copy_string(s->user, bytesReturned);
            return 1;
        case WTSDomainName:
            *buffer = copy_string(s->domain, bytesReturned);
            return 1;
        case WTSIsRemoteSession: {
            int32_t *remote = malloc(sizeof *remote);
            *remote = s->remote;
            *buffer = remote;
            *bytesReturned = sizeof *remote;
            return 1;
        }
        case WTSSessionInfoEx: {
            WTSINFOEX *ex = calloc(1, sizeof *ex);
            ex->Level = 1;
            ex->SessionId = s->id;
            ex->SessionState = s->state;
            ex->SessionFlags = s->unlocked ? 1 : 0;
            strncpy(ex->WinStationName, s->winstation, sizeof ex->WinStationName - 1);
            strncpy(ex->UserName, s->user, sizeof ex->UserName - 1);
            strncpy(ex->DomainName, s->domain, sizeof ex->DomainName - 1);
            ex->LogonTime = logon_time(s);
            *buffer = ex;
            *bytesReturned = sizeof *ex;
            return 1;
        }
        default:
            return 0;
        }
    }
    return 0;
}

void WTSFreeMemory(void *memory)
{
    free(memory);
}

int WTSFreeMemoryEx(int typeClass, void *memory, uint32_t count)
{
    free(memory);
    return 1;
}
