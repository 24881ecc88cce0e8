/* Stand-in for LogServiceWrapper.dll, another product's native logging library (not had here).
 * Init names the log file; Log appends one line per message at or below the level in force.
 * aliases: libLogServiceWrapper.dll.so */
#include <pthread.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static char logPath[4096];
static char componentName[256];
static int level = 4;

static void make_parent_dirs(const char *path)
{
    char dir[4096];
    snprintf(dir, sizeof dir, "%s", path);
    for (char *p = dir + 1; *p; p++) {
        if (*p == '/') { *p = 0; mkdir(dir, 0755); *p = '/'; }
    }
}

int Init(const char *component, int logLevel, const char *localLogFilePath, int maxLogSize, int daysToPurge, int persistLogLevel)
{
    pthread_mutex_lock(&lock);
    snprintf(componentName, sizeof componentName, "%s", component ? component : "");
    snprintf(logPath, sizeof logPath, "%s", localLogFilePath ? localLogFilePath : "");
    level = logLevel;
    if (logPath[0]) make_parent_dirs(logPath);
    pthread_mutex_unlock(&lock);
    return 0;
}

int Log(int logLevel, const char *message)
{
    int result = 0;
    pthread_mutex_lock(&lock);
    if (logPath[0] && logLevel <= level) {
        FILE *f = fopen(logPath, "a");
        if (f) {
            char stamp[32];
            time_t now = time(NULL);
            strftime(stamp, sizeof stamp, "%Y-%m-%dT%H:%M:%SZ", gmtime(&now));
            fprintf(f, "%s [%s] %d %s\n", stamp, componentName, logLevel, message ? message : "");
            fclose(f);
        } else {
            result = -1;
        }
    }
    pthread_mutex_unlock(&lock);
    return result;
}

int SetLogLevel(int logLevel)
{
    level = logLevel;
    return 0;
}

int GetLogLevel(void)
{
    return level;
}
