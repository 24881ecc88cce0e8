/* Stand-in for the service control manager calls of advapi32.dll (OpenSCManager, OpenService,
 * QueryServiceStatus, StartService, EnumServicesStatusEx, QueryServiceConfig,
 * CloseServiceHandle), which Linux lacks. The services come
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
enum { ERROR_SERVICE_ALREADY_RUNNING = 1056, ERROR_SERVICE_DISABLED = 1058,
       ERROR_SERVICE_DOES_NOT_EXIST = 1060, ERROR_INVALID_HANDLE = 6,
       ERROR_INSUFFICIENT_BUFFER = 122, ERROR_INVALID_LEVEL = 124, ERROR_MORE_DATA = 234 };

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

/* SERVICE_STATUS_PROCESS: the SERVICE_STATUS fields, then the process id and flags. */
typedef struct {
    SERVICE_STATUS status;
    uint32_t dwProcessId;
    uint32_t dwServiceFlags;
} SERVICE_STATUS_PROCESS;

typedef struct {
    uint16_t *lpServiceName;
    uint16_t *lpDisplayName;
    SERVICE_STATUS_PROCESS ServiceStatusProcess;
} ENUM_SERVICE_STATUS_PROCESSW;

typedef struct {
    uint32_t dwServiceType;
    uint32_t dwStartType;
    uint32_t dwErrorControl;
    uint16_t *lpBinaryPathName;
    uint16_t *lpLoadOrderGroup;
    uint32_t dwTagId;
    uint16_t *lpDependencies;
    uint16_t *lpServiceStartName;
    uint16_t *lpDisplayName;
} QUERY_SERVICE_CONFIGW;

/* One line of the services file, the display name joined from the fields after the path. */
typedef struct {
    char name[256], state[32], start[32], type[32], path[1024], display[1024];
} service_line;

static int read_service(FILE *file, service_line *s)
{
    char line[4096];
    char *f[STUB_MAX_FIELDS];
    int n = stub_next_record(file, line, sizeof line, f);
    if (n < 0) return 0;
    memset(s, 0, sizeof *s);
    snprintf(s->name, sizeof s->name, "%s", f[0]);
    snprintf(s->state, sizeof s->state, "%s", n > 1 ? f[1] : "stopped");
    snprintf(s->start, sizeof s->start, "%s", n > 2 ? f[2] : "demand");
    snprintf(s->type, sizeof s->type, "%s", n > 3 ? f[3] : "own");
    if (n > 4) snprintf(s->path, sizeof s->path, "%s", f[4]);
    for (int i = 5; i < n; i++) {
        size_t used = strlen(s->display);
        snprintf(s->display + used, sizeof s->display - used, "%s%s", i > 5 ? " " : "", f[i]);
    }
    return 1;
}

static uint32_t start_value(const char *name)
{
    static const char *names[] = { "boot", "system", "auto", "demand", "disabled" };
    for (uint32_t i = 0; i < 5; i++) if (strcasecmp(names[i], name) == 0) return i;
    return 3;
}

/* Copies s as UTF-16 to *cursor (when it fits below end) and moves the cursor on; the size it
 * takes is added to *needed either way. */
static uint16_t *put_wide(const char *s, uint8_t **cursor, uint8_t *end, uint32_t *needed)
{
    size_t bytes = (strlen(s) + 1) * 2;
    uint16_t *out = (uint16_t *)*cursor;
    *needed += (uint32_t)bytes;
    if (*cursor + bytes > end) return NULL;
    for (size_t i = 0; i <= strlen(s); i++) out[i] = (uint8_t)s[i];
    *cursor += bytes;
    return out;
}

/* SC_ENUM_PROCESS_INFO (level 0) only. serviceType is a mask of the SERVICE_* type bits (own
 * 0x10, shared 0x20, kernel 0x01, file system 0x02); serviceState 1 active, 2 inactive, 3 all.
 * The entries come first in the buffer, their strings after them, as Windows lays them out. */
int EnumServicesStatusExW(void *manager, uint32_t infoLevel, uint32_t serviceType, uint32_t serviceState,
                          uint8_t *services, uint32_t bufSize, uint32_t *bytesNeeded, uint32_t *servicesReturned,
                          uint32_t *resumeHandle, const uint16_t *groupName)
{
    service_line s, *list = NULL;
    uint32_t count = 0, skip = resumeHandle ? *resumeHandle : 0, needed = 0;
    if (!manager || ((stub_handle *)manager)->magic != STUB_HANDLE_MAGIC) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    if (infoLevel != 0) {
        errno = ERROR_INVALID_LEVEL;
        return 0;
    }
    FILE *file = stub_open("services", "r");
    while (file && read_service(file, &s)) {
        int running = state_value(s.state) != SERVICE_STOPPED;
        if (!(type_value(s.type) & serviceType) || !((running ? 1 : 2) & serviceState)) continue;
        if (skip) { skip--; continue; }
        list = realloc(list, (count + 1) * sizeof *list);
        list[count++] = s;
    }
    if (file) fclose(file);
    uint8_t *end = services ? services + bufSize : NULL;
    uint8_t *cursor = services ? services + count * sizeof(ENUM_SERVICE_STATUS_PROCESSW) : NULL;
    needed = count * (uint32_t)sizeof(ENUM_SERVICE_STATUS_PROCESSW);
    int fits = services && needed <= bufSize;
    for (uint32_t i = 0; i < count; i++) {
        ENUM_SERVICE_STATUS_PROCESSW entry = { 0 };
        entry.lpServiceName = fits ? put_wide(list[i].name, &cursor, end, &needed) : (put_wide(list[i].name, &cursor, NULL, &needed), NULL);
        entry.lpDisplayName = fits ? put_wide(list[i].display, &cursor, end, &needed) : (put_wide(list[i].display, &cursor, NULL, &needed), NULL);
        entry.ServiceStatusProcess.status.dwServiceType = type_value(list[i].type);
        entry.ServiceStatusProcess.status.dwCurrentState = (uint32_t)state_value(list[i].state);
        if (fits && entry.lpServiceName && entry.lpDisplayName) memcpy(services + i * sizeof entry, &entry, sizeof entry);
        else fits = 0;
    }
    free(list);
    *bytesNeeded = needed;
    if (!fits) {
        *servicesReturned = 0;
        errno = ERROR_MORE_DATA;
        return 0;
    }
    *servicesReturned = count;
    *bytesNeeded = 0;
    if (resumeHandle) *resumeHandle = 0;
    return 1;
}

/* The configuration of the service that the handle names; the strings follow the structure. */
int QueryServiceConfigW(void *service, QUERY_SERVICE_CONFIGW *config, uint32_t bufSize, uint32_t *bytesNeeded)
{
    service_line s;
    int found = 0;
    stub_handle *h = service;
    if (!h || h->magic != STUB_HANDLE_MAGIC || !h->name[0]) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    FILE *file = stub_open("services", "r");
    while (file && !found && read_service(file, &s)) found = strcasecmp(s.name, h->name) == 0;
    if (file) fclose(file);
    if (!found) {
        errno = ERROR_SERVICE_DOES_NOT_EXIST;
        return 0;
    }
    uint32_t needed = (uint32_t)sizeof *config;
    uint8_t *cursor = (uint8_t *)(config + 1), *end = (uint8_t *)config + bufSize;
    int fits = config && needed <= bufSize;
    QUERY_SERVICE_CONFIGW out = { 0 };
    out.dwServiceType = type_value(s.type);
    out.dwStartType = start_value(s.start);
    out.dwErrorControl = 1;
    const char *texts[] = { s.path, "", "", "", s.display };
    uint16_t **fields[] = { &out.lpBinaryPathName, &out.lpLoadOrderGroup, &out.lpDependencies,
                            &out.lpServiceStartName, &out.lpDisplayName };
    for (int i = 0; i < 5; i++) {
        *fields[i] = put_wide(texts[i], &cursor, fits ? end : NULL, &needed);
        if (!*fields[i]) fits = 0;
    }
    *bytesNeeded = needed;
    if (!fits) {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    memcpy(config, &out, sizeof out);
    return 1;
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
