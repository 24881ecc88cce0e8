/* Stand-in for the service control manager calls of advapi32.dll (OpenSCManager, OpenService,
 * QueryServiceStatus, StartService, EnumServicesStatusEx, CloseServiceHandle), which Linux lacks. The services come
 * from the "services" file of the stand-ins' data folder (stubdata.h), one service a line:
 *   name state start_type type binary_path display_name
 * e.g. "ccmexec stopped auto own C:\Windows\CCM\CcmExec.exe SMS Agent Host". StartService
 * writes the new state back into that file, so a later query sees the service running.
 * aliases: libAdvapi32.so libadvapi32.dll.so libAdvapi32.dll.so */
#include <errno.h>
#include <stdint.h>
#include "stubdata.h"

enum { SERVICE_STOPPED = 1, SERVICE_START_PENDING, SERVICE_STOP_PENDING, SERVICE_RUNNING,
       SERVICE_CONTINUE_PENDING, SERVICE_PAUSE_PENDING, SERVICE_PAUSED };
enum { ERROR_MORE_DATA = 234, ERROR_SERVICE_ALREADY_RUNNING = 1056, ERROR_SERVICE_DISABLED = 1058,
       ERROR_SERVICE_DOES_NOT_EXIST = 1060, ERROR_INVALID_HANDLE = 6 };

typedef struct {
    uint32_t dwServiceType;
    uint32_t dwCurrentState;
    uint32_t dwControlsAccepted;
    uint32_t dwWin32ExitCode;
    uint32_t dwServiceSpecificExitCode;
    uint32_t dwCheckPoint;
    uint32_t dwWaitHint;
} SERVICE_STATUS;

/* A handle: the manager (name empty) or one service by name. */
typedef struct {
    uint32_t magic;
    char name[256];
} stub_handle;
#define STUB_HANDLE_MAGIC 0x53435348u

static void narrow(const uint16_t *wide, char *out, size_t size)
{
    size_t i = 0;
    for (; wide && wide[i] && i + 1 < size; i++) out[i] = wide[i] < 128 ? (char)wide[i] : '?';
    out[i] = 0;
}

static int state_value(const char *name)
{
    static const char *names[] = { "stopped", "start_pending", "stop_pending", "running",
                                   "continue_pending", "pause_pending", "paused" };
    for (int i = 0; i < 7; i++) if (strcasecmp(names[i], name) == 0) return i + 1;
    return SERVICE_STOPPED;
}

static uint32_t type_value(const char *name)
{
    if (strcasecmp(name, "kernel") == 0) return 0x01;
    if (strcasecmp(name, "filesystem") == 0) return 0x02;
    if (strcasecmp(name, "shared") == 0) return 0x20;
    return 0x10;
}

/* Finds the service's record; fills state, start type and type. Returns 1 when found. */
static int find_service(const char *name, char *state, char *start, char *type)
{
    char line[4096];
    char *f[STUB_MAX_FIELDS];
    int n, found = 0;
    FILE *file = stub_open("services", "r");
    if (!file) return 0;
    while (!found && (n = stub_next_record(file, line, sizeof line, f)) >= 0) {
        if (strcasecmp(f[0], name) != 0) continue;
        snprintf(state, 32, "%s", n > 1 ? f[1] : "stopped");
        snprintf(start, 32, "%s", n > 2 ? f[2] : "demand");
        snprintf(type, 32, "%s", n > 3 ? f[3] : "own");
        found = 1;
    }
    fclose(file);
    return found;
}

/* Rewrites the state field of the service's line, leaving every other line as it is. */
static int set_service_state(const char *name, const char *state)
{
    char *text = NULL, line[4096];
    size_t size = 0, used = 0;
    FILE *file = stub_open("services", "r");
    if (!file) return 0;
    while (fgets(line, sizeof line, file)) {
        char copy[4096], rest[4096] = "";
        char first[256] = "", second[64] = "";
        int lead = 0, pos = 0;
        snprintf(copy, sizeof copy, "%s", line);
        if (copy[0] != '#' && sscanf(copy, " %n%255s %63s%n", &lead, first, second, &pos) == 2 &&
            strcasecmp(first, name) == 0) {
            snprintf(rest, sizeof rest, "%s", copy + pos);
            snprintf(line, sizeof line, "%s %s%s", first, state, rest);
        }
        size_t len = strlen(line);
        if (used + len + 1 > size) {
            size = (used + len + 1) * 2;
            text = realloc(text, size);
        }
        memcpy(text + used, line, len + 1);
        used += len;
    }
    fclose(file);
    file = stub_open("services", "w");
    if (file) {
        if (text) fputs(text, file);
        fclose(file);
    }
    free(text);
    return file != NULL;
}

/* The record of the service that a handle names; 0 with the Win32 error in errno when there is none. */
static int service_record(stub_handle *h, char *state, char *start, char *type)
{
    if (!h || h->magic != STUB_HANDLE_MAGIC || !h->name[0]) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    if (!find_service(h->name, state, start, type)) {
        errno = ERROR_SERVICE_DOES_NOT_EXIST;
        return 0;
    }
    return 1;
}

void *OpenSCManagerW(const uint16_t *machineName, const uint16_t *databaseName, uint32_t desiredAccess)
{
    stub_handle *h = calloc(1, sizeof *h);
    h->magic = STUB_HANDLE_MAGIC;
    return h;
}

void *OpenServiceW(void *manager, const uint16_t *serviceName, uint32_t desiredAccess)
{
    char name[256], state[32], start[32], type[32];
    if (!manager || ((stub_handle *)manager)->magic != STUB_HANDLE_MAGIC) {
        errno = ERROR_INVALID_HANDLE;
        return NULL;
    }
    narrow(serviceName, name, sizeof name);
    if (!find_service(name, state, start, type)) {
        errno = ERROR_SERVICE_DOES_NOT_EXIST;
        return NULL;
    }
    stub_handle *h = calloc(1, sizeof *h);
    h->magic = STUB_HANDLE_MAGIC;
    snprintf(h->name, sizeof h->name, "%s", name);
    return h;
}

int QueryServiceStatus(void *service, SERVICE_STATUS *status)
{
    char state[32], start[32], type[32];
    stub_handle *h = service;
    if (!service_record(h, state, start, type)) return 0;
    memset(status, 0, sizeof *status);
    status->dwServiceType = type_value(type);
    status->dwCurrentState = (uint32_t)state_value(state);
    status->dwControlsAccepted = status->dwCurrentState == SERVICE_RUNNING ? 1 : 0;
    return 1;
}

int StartServiceW(void *service, uint32_t numServiceArgs, const uint16_t **serviceArgVectors)
{
    char state[32], start[32], type[32];
    stub_handle *h = service;
    if (!service_record(h, state, start, type)) return 0;
    if (strcasecmp(start, "disabled") == 0) {
        errno = ERROR_SERVICE_DISABLED;
        return 0;
    }
    if (state_value(state) != SERVICE_STOPPED) {
        errno = ERROR_SERVICE_ALREADY_RUNNING;
        return 0;
    }
    return set_service_state(h->name, "running");
}

int CloseServiceHandle(void *handle)
{
    stub_handle *h = handle;
    if (!h || h->magic != STUB_HANDLE_MAGIC) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    h->magic = 0;
    free(h);
    return 1;
}

typedef struct {
    uint32_t dwServiceType;
    uint32_t dwCurrentState;
    uint32_t dwControlsAccepted;
    uint32_t dwWin32ExitCode;
    uint32_t dwServiceSpecificExitCode;
    uint32_t dwCheckPoint;
    uint32_t dwWaitHint;
    uint32_t dwProcessId;
    uint32_t dwServiceFlags;
} SERVICE_STATUS_PROCESS;

typedef struct {
    uint16_t *lpServiceName;
    uint16_t *lpDisplayName;
    SERVICE_STATUS_PROCESS ServiceStatusProcess;
} ENUM_SERVICE_STATUS_PROCESSW;

/* Copies text as UTF-16 to *end and moves *end past it. */
static uint16_t *widen(const char *text, uint8_t **end)
{
    uint16_t *out = (uint16_t *)*end;
    size_t i = 0;
    for (; text[i]; i++) out[i] = (unsigned char)text[i];
    out[i] = 0;
    *end += (i + 1) * sizeof(uint16_t);
    return out;
}

/* Lists the services whose type is in serviceType (SERVICE_WIN32 0x30, SERVICE_DRIVER 0x0B) and
 * whose state is in serviceState (1 active, 2 inactive, 3 all). Information level 0
 * (SC_ENUM_PROCESS_INFO) only; the names follow the records in the buffer. A buffer too small
 * fails with ERROR_MORE_DATA and the size needed, as Windows does. */
int EnumServicesStatusExW(void *manager, int infoLevel, uint32_t serviceType, uint32_t serviceState,
                          uint8_t *services, uint32_t bufSize, uint32_t *bytesNeeded,
                          uint32_t *servicesReturned, uint32_t *resumeHandle, const uint16_t *groupName)
{
    char line[4096], display[4096];
    char *f[STUB_MAX_FIELDS];
    size_t total = 0, size = 0;
    uint8_t *end = NULL;
    if (!manager || ((stub_handle *)manager)->magic != STUB_HANDLE_MAGIC || infoLevel != 0) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    *servicesReturned = 0;
    if (resumeHandle) *resumeHandle = 0;
    /* The first pass counts and sizes; the second, when the buffer holds them, fills it. */
    for (int pass = 0; pass < 2; pass++) {
        size_t count = 0;
        int n;
        FILE *file = stub_open("services", "r");
        if (!file) break;
        while ((n = stub_next_record(file, line, sizeof line, f)) >= 0) {
            int state = state_value(n > 1 ? f[1] : "stopped");
            uint32_t type = type_value(n > 3 ? f[3] : "own");
            if (!(type & serviceType) || !((state == SERVICE_STOPPED ? 2 : 1) & serviceState)) continue;
            display[0] = 0;
            for (int i = 5; i < n; i++) {
                size_t used = strlen(display);
                snprintf(display + used, sizeof display - used, "%s%s", i > 5 ? " " : "", f[i]);
            }
            if (!display[0]) snprintf(display, sizeof display, "%s", f[0]);
            if (pass == 0) {
                size += sizeof(ENUM_SERVICE_STATUS_PROCESSW) + (strlen(f[0]) + strlen(display) + 2) * sizeof(uint16_t);
            } else {
                ENUM_SERVICE_STATUS_PROCESSW *e = (ENUM_SERVICE_STATUS_PROCESSW *)services + count;
                memset(e, 0, sizeof *e);
                e->lpServiceName = widen(f[0], &end);
                e->lpDisplayName = widen(display, &end);
                e->ServiceStatusProcess.dwServiceType = type;
                e->ServiceStatusProcess.dwCurrentState = (uint32_t)state;
            }
            count++;
        }
        fclose(file);
        if (pass == 0) {
            total = count;
            if (size > bufSize || !services) {
                *bytesNeeded = (uint32_t)size;
                if (size == 0) return 1;
                errno = ERROR_MORE_DATA;
                return 0;
            }
            end = services + total * sizeof(ENUM_SERVICE_STATUS_PROCESSW);
        } else {
            *servicesReturned = (uint32_t)count;
        }
    }
    *bytesNeeded = 0;
    return 1;
}
