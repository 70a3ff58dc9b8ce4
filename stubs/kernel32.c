/* Stand-in for the Windows host's kernel32.dll, for running DiskProbe under Mono on Linux.
 *
 * Mono resolves kernel32.dll calls inside its own process, where these functions do not exist.
 * Built as a shared library and loaded with LD_PRELOAD, this file answers them the way a Windows
 * machine without any physical drives would: nothing to keep awake, no device can be opened, and
 * no device I/O control succeeds. It emulates no drive.
 */
#include <stdint.h>

typedef uint32_t DWORD;
typedef int BOOL;

/* The machine is always "awake": report the previous state as ES_CONTINUOUS. */
DWORD SetThreadExecutionState(DWORD flags)
{
    (void)flags;
    return 0x80000000u;
}

/* No device or volume can be opened here: INVALID_HANDLE_VALUE. */
void *CreateFileW(const void *name, DWORD access, DWORD share, void *security,
                  DWORD disposition, DWORD flags, void *template_file)
{
    (void)name; (void)access; (void)share; (void)security;
    (void)disposition; (void)flags; (void)template_file;
    return (void *)(intptr_t)-1;
}

/* There is no device to ask: every request fails. */
BOOL DeviceIoControl(void *device, DWORD code, void *in, DWORD in_size,
                     void *out, DWORD out_size, DWORD *returned, void *overlapped)
{
    (void)device; (void)code; (void)in; (void)in_size;
    (void)out; (void)out_size; (void)overlapped;
    if (returned) *returned = 0;
    return 0;
}
