/* Stand-in for CtEumUtils.dll, the native display agent that drives the end-user message agent
 * (CtEumAgent), which is not had here. StartDisplayAgent returns at once; its threads read
 * the request db, call the display callback for each request on a worker thread, write each
 * answer into the response db, show a snoozed message again after its snoozedSecond, and call the
 * terminate callback when a message's time runs out. IsSessionLocked answers from the "sessions"
 * file of the stand-ins' data folder (stubdata.h).
 *
 * Request db: plain text, one request a line, read again every second for lines added since:
 *   template actionUid timeoutSeconds actionJson
 * (timeoutSeconds: how long a shown message may stay before it is terminated, 0 for no limit;
 * actionJson: the rest of the line, UTF-8). '#' starts a comment line.
 * Response db: one line per answer: template actionUid answerJson ('-' for an empty answer). */
#include <pthread.h>
#include <stdint.h>
#include <time.h>
#include <unistd.h>
#include "stubdata.h"

typedef uint16_t *(*display_callback)(const char *templateName, const char *actionUid, const uint16_t *actionJson);
typedef void (*terminate_callback)(const char *templateName, const char *actionUid);

typedef struct message {
    char templateName[64];
    char actionUid[256];
    long timeout;
    char *json;
    time_t deadline;   /* 0 while not shown or without a limit */
    struct message *next;
} message;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static char requestPath[4096], responsePath[4096], logPath[4096];
static display_callback displayMessage;
static terminate_callback terminateMessage;
static message *shown;   /* messages whose display callback has not returned yet */

static void agent_log(const char *format, const char *a, const char *b)
{
    pthread_mutex_lock(&lock);
    FILE *f = fopen(logPath, "a");
    if (f) {
        char stamp[32];
        time_t now = time(NULL);
        strftime(stamp, sizeof stamp, "%Y-%m-%dT%H:%M:%SZ", gmtime(&now));
        fprintf(f, "%s ", stamp);
        fprintf(f, format, a, b);
        fputc('\n', f);
        fclose(f);
    }
    pthread_mutex_unlock(&lock);
}

/* UTF-8 to a new NUL-terminated UTF-16 string, and back. */
static uint16_t *to_utf16(const char *s)
{
    size_t n = strlen(s), i = 0;
    uint16_t *out = malloc((n + 1) * sizeof *out);
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        uint32_t c = *p++;
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (extra) c &= 0x3F >> extra;
        for (; extra && (*p & 0xC0) == 0x80; extra--) c = (c << 6) | (*p++ & 0x3F);
        if (c >= 0x10000) {
            c -= 0x10000;
            out[i++] = (uint16_t)(0xD800 | (c >> 10));
            out[i++] = (uint16_t)(0xDC00 | (c & 0x3FF));
        } else {
            out[i++] = (uint16_t)c;
        }
    }
    out[i] = 0;
    return out;
}

static char *from_utf16(const uint16_t *s)
{
    size_t n = 0, i = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1);
    for (size_t k = 0; k < n; k++) {
        uint32_t c = s[k];
        if (c >= 0xD800 && c < 0xDC00 && s[k + 1] >= 0xDC00 && s[k + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++k] - 0xDC00);
        if (c < 0x80) out[i++] = (char)c;
        else if (c < 0x800) { out[i++] = (char)(0xC0 | c >> 6); out[i++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[i++] = (char)(0xE0 | c >> 12); out[i++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[i++] = (char)(0x80 | (c & 0x3F)); }
        else { out[i++] = (char)(0xF0 | c >> 18); out[i++] = (char)(0x80 | ((c >> 12) & 0x3F)); out[i++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[i++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[i] = 0;
    return out;
}

/* The number after "name": in json, or -1. */
static long json_number(const char *json, const char *name)
{
    char key[64];
    snprintf(key, sizeof key, "\"%s\"", name);
    const char *p = strstr(json, key);
    if (!p) return -1;
    p += strlen(key);
    while (*p == ' ' || *p == ':') p++;
    return strtol(p, NULL, 10);
}

static void write_answer(message *m, const char *answer)
{
    pthread_mutex_lock(&lock);
    FILE *f = fopen(responsePath, "a");
    if (f) {
        fprintf(f, "%s %s %s\n", m->templateName, m->actionUid, *answer ? answer : "-");
        fclose(f);
    }
    pthread_mutex_unlock(&lock);
}

static void set_shown(message *m, int on)
{
    pthread_mutex_lock(&lock);
    if (on) {
        m->deadline = m->timeout > 0 ? time(NULL) + m->timeout : 0;
        m->next = shown;
        shown = m;
    } else {
        for (message **p = &shown; *p; p = &(*p)->next) {
            if (*p == m) { *p = m->next; break; }
        }
    }
    pthread_mutex_unlock(&lock);
}

/* Shows one message until it is answered with anything but a snooze. */
static void *worker(void *arg)
{
    message *m = arg;
    for (;;) {
        uint16_t *json = to_utf16(m->json);
        set_shown(m, 1);
        agent_log("display %s %s", m->templateName, m->actionUid);
        uint16_t *result = displayMessage(m->templateName, m->actionUid, json);
        set_shown(m, 0);
        free(json);
        char *answer = result ? from_utf16(result) : strdup("");
        free(result);
        write_answer(m, answer);
        long snoozed = json_number(answer, "snoozedSecond");
        if (json_number(answer, "eum_internal_state") != 2 || snoozed < 0) {
            free(answer);
            break;
        }
        char seconds[32];
        snprintf(seconds, sizeof seconds, "%ld", snoozed);
        agent_log("snoozed %s for %s s", m->actionUid, seconds);
        free(m->json);
        m->json = answer;
        sleep((unsigned)snoozed);
    }
    free(m->json);
    free(m);
    return NULL;
}

static void start_request(char *line)
{
    message *m = calloc(1, sizeof *m);
    int offset = 0;
    if (sscanf(line, "%63s %255s %ld %n", m->templateName, m->actionUid, &m->timeout, &offset) < 3 || !offset) {
        agent_log("bad request line: %s%s", line, "");
        free(m);
        return;
    }
    m->json = strdup(line + offset);
    pthread_t thread;
    pthread_create(&thread, NULL, worker, m);
    pthread_detach(thread);
}

/* Reads requests added to the request db and terminates messages whose time has run out. */
static void *dispatcher(void *arg)
{
    long done = 0;
    for (;;) {
        FILE *f = fopen(requestPath, "r");
        if (f && fseek(f, done, SEEK_SET) == 0) {
            char *line = NULL;
            size_t size = 0;
            ssize_t n;
            while ((n = getline(&line, &size, f)) > 0 && line[n - 1] == '\n') {
                done += n;
                line[strcspn(line, "\r\n")] = 0;
                if (line[0] && line[0] != '#') start_request(line);
            }
            free(line);
        }
        if (f) fclose(f);

        for (;;) {
            char templateName[64] = "", actionUid[256] = "";
            pthread_mutex_lock(&lock);
            for (message *m = shown; m; m = m->next) {
                if (m->deadline && m->deadline <= time(NULL)) {
                    m->deadline = 0;
                    strcpy(templateName, m->templateName);
                    strcpy(actionUid, m->actionUid);
                    break;
                }
            }
            pthread_mutex_unlock(&lock);
            if (!actionUid[0]) break;
            agent_log("terminate %s %s", templateName, actionUid);
            terminateMessage(templateName, actionUid);
        }
        sleep(1);
    }
    return NULL;
}

void StartDisplayAgent(const char *requestDbFile, const char *responseDbFile, const char *logFile,
                       display_callback callbackDisplay, terminate_callback callbackTerminate)
{
    snprintf(requestPath, sizeof requestPath, "%s", requestDbFile);
    snprintf(responsePath, sizeof responsePath, "%s", responseDbFile);
    snprintf(logPath, sizeof logPath, "%s", logFile);
    displayMessage = callbackDisplay;
    terminateMessage = callbackTerminate;
    agent_log("display agent started, requests %s, responses %s", requestPath, responsePath);
    pthread_t thread;
    pthread_create(&thread, NULL, dispatcher, NULL);
    pthread_detach(thread);
}

/* The console session (the first active local one) is locked. */
int8_t IsSessionLocked(void)
{
    stub_session sessions[64];
    int n = stub_load_sessions(sessions, 64);
    for (int i = 0; i < n; i++) {
        if (sessions[i].state == 0 && !sessions[i].remote) return !sessions[i].unlocked;
    }
    return 0;
}
