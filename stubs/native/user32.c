/* Stand-in for the user32.dll functions that tell which process owns the foreground window
 * (GetForegroundWindow, GetWindowThreadProcessId), which Linux lacks: the "focus" file of the
 * stand-ins' data folder (stubdata.h) names the process in focus by its pid, e.g. "4711"; no
 * file, or an empty one, means no window has the focus. The window handle is that pid.
 * aliases: libUser32.so libuser32.dll.so libUser32.dll.so */
#include <stdint.h>
#include "stubdata.h"

void *GetForegroundWindow(void)
{
    char line[256];
    char *f[STUB_MAX_FIELDS];
    uintptr_t pid = 0;
    FILE *file = stub_open("focus", "r");
    if (!file) return NULL;
    if (stub_next_record(file, line, sizeof line, f) > 0) pid = (uintptr_t)strtoul(f[0], NULL, 10);
    fclose(file);
    return (void *)pid;
}

uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *processId)
{
    if (!hwnd) return 0;
    if (processId) *processId = (uint32_t)(uintptr_t)hwnd;
    return (uint32_t)(uintptr_t)hwnd;
}
