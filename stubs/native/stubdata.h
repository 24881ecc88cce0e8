/* Shared by the native stand-ins: the data folder that SECURITY_STUB_DATA names holds plain
 * text files, one record a line, fields split by tabs or spaces, '#' starting a comment line,
 * and '-' for an empty field. */
#ifndef STUBDATA_H
#define STUBDATA_H
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define STUB_MAX_FIELDS 16

static inline FILE *stub_open(const char *name, const char *mode)
{
    char path[4096];
    const char *dir = getenv("SECURITY_STUB_DATA");
    if (!dir || !*dir) return NULL;
    snprintf(path, sizeof path, "%s/%s", dir, name);
    return fopen(path, mode);
}

/* Reads the next record of f into fields; returns the field count, or -1 at the end. */
static inline int stub_next_record(FILE *f, char *line, size_t size, char **fields)
{
    while (fgets(line, (int)size, f)) {
        int n = 0;
        line[strcspn(line, "\r\n")] = 0;
        if (line[0] == '#' || line[0] == 0) continue;
        for (char *tok = strtok(line, "\t "); tok && n < STUB_MAX_FIELDS; tok = strtok(NULL, "\t ")) {
            fields[n++] = strcmp(tok, "-") == 0 ? "" : tok;
        }
        if (n > 0) return n;
    }
    return -1;
}

/* The sessions file: id state lock remote user domain winstation, e.g.
 *   1 active unlocked local alice WORKGROUP Console
 * state is one of the WTS_CONNECTSTATE_CLASS names less "WTS" (active, connected, connectquery,
 * shadow, disconnected, idle, listen, reset, down, init). */
typedef struct {
    unsigned id;
    int state;
    int unlocked;
    int remote;
    char user[64];
    char domain[64];
    char winstation[64];
} stub_session;

static inline int stub_state_value(const char *name)
{
    static const char *names[] = { "active", "connected", "connectquery", "shadow", "disconnected",
                                   "idle", "listen", "reset", "down", "init" };
    for (int i = 0; i < 10; i++) if (strcasecmp(names[i], name) == 0) return i;
    return 8;
}

/* Loads up to max sessions; returns how many. */
static inline int stub_load_sessions(stub_session *out, int max)
{
    char line[1024];
    char *f[STUB_MAX_FIELDS];
    int count = 0, n;
    FILE *file = stub_open("sessions", "r");
    if (!file) return 0;
    while (count < max && (n = stub_next_record(file, line, sizeof line, f)) >= 0) {
        stub_session *s = &out[count];
        memset(s, 0, sizeof *s);
        s->id = (unsigned)strtoul(f[0], NULL, 10);
        s->state = n > 1 ? stub_state_value(f[1]) : 0;
        s->unlocked = n > 2 ? strcasecmp(f[2], "locked") != 0 : 1;
        s->remote = n > 3 ? strcasecmp(f[3], "remote") == 0 : 0;
        if (n > 4) snprintf(s->user, sizeof s->user, "%s", f[4]);
        if (n > 5) snprintf(s->domain, sizeof s->domain, "%s", f[5]);
        if (n > 6) snprintf(s->winstation, sizeof s->winstation, "%s", f[6]);
        count++;
    }
    fclose(file);
    return count;
}

/* The first active session, or 0xFFFFFFFF when none is, as Windows answers without one. */
static inline unsigned stub_active_console_session(void)
{
    stub_session sessions[64];
    int n = stub_load_sessions(sessions, 64);
    for (int i = 0; i < n; i++) if (sessions[i].state == 0 && !sessions[i].remote) return sessions[i].id;
    return 0xFFFFFFFFu;
}
#endif
