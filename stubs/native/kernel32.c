/* Stand-in for the kernel32.dll functions that the tree calls and Mono's own kernel32 mapping
 * lacks. The boot time comes from /proc/uptime; the console session from the sessions file of
 * the stand-ins' data folder (see wtsapi32.c); the raw-disk and driver calls (CreateFile,
 * ReadFile, DeviceIoControl, CloseHandle) find no such device.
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

/* Raw disks and the encryption drivers' devices (\\.\PhysicalDrive0, \\.\truecrypt,
 * \\.\veracrypt, \\?\GLOBALROOT\Device\...): this machine has none of them, so opening one fails
 * with ERROR_FILE_NOT_FOUND, as Windows answers for a device that isn't there, and the calls on a
 * handle fail with ERROR_INVALID_HANDLE, as no handle is ever opened. */
#include <errno.h>

enum { ERROR_FILE_NOT_FOUND = 2, ERROR_INVALID_HANDLE = 6 };

intptr_t CreateFileA(const char *fileName, uint32_t desiredAccess, uint32_t shareMode, void *securityAttributes,
                     uint32_t creationDisposition, uint32_t flagsAndAttributes, void *templateFile)
{
    errno = ERROR_FILE_NOT_FOUND;
    return -1;
}

int ReadFile(intptr_t file, void *buffer, uint32_t toRead, uint32_t *read, void *overlapped)
{
    if (read) *read = 0;
    errno = ERROR_INVALID_HANDLE;
    return 0;
}

int DeviceIoControl(intptr_t device, uint32_t ioControlCode, void *inBuffer, uint32_t inBufferSize,
                    void *outBuffer, uint32_t outBufferSize, uint32_t *bytesReturned, void *overlapped)
{
    if (bytesReturned) *bytesReturned = 0;
    errno = ERROR_INVALID_HANDLE;
    return 0;
}

int CloseHandle(intptr_t handle)
{
    errno = ERROR_INVALID_HANDLE;
    return 0;
}
