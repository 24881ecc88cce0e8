/* Stand-in for the kernel32.dll functions that the tree calls and Mono's own kernel32 mapping
 * lacks. The boot time comes from /proc/uptime; the console session from the sessions file of
 * the stand-ins' data folder (see wtsapi32.c).
 * aliases: libKernel32.so libkernel32.dll.so libKernel32.dll.so */
#include <stdint.h>
#include <stdio.h>

uint64_t GetTickCount64(void)
{
    double uptime = 0;
    FILE *f = fopen("/proc/uptime", "r");
    if (f) {
        if (fscanf(f, "%lf", &uptime) != 1) uptime = 0;
        fclose(f);
    }
    return (uint64_t)(uptime * 1000.0);
}

#include "stubdata.h"

uint32_t WTSGetActiveConsoleSessionId(void)
{
    return stub_active_console_session();
}
