/* Stand-in for the Windows API that the launcher P/Invokes (user32.dll and
 * kernel32.dll).  Built twice from this one file: with -DWINAPI_KERNEL32 as
 * libkernel32.so and with -DWINAPI_USER32 as libuser32.so.
 * Window calls answer plainly (success / no window); the process-memory calls
 * really read and write the target process (handle = pid). */
#define _GNU_SOURCE
#include <errno.h>
#include <signal.h>
#include <stddef.h>
#include <stdint.h>
#include <sys/types.h>
#include <sys/uio.h>

#ifdef WINAPI_KERNEL32

void *GetConsoleWindow(void)
{
    return NULL;
}

void *OpenProcess(int desiredAccess, int inheritHandle, int processId)
{
    (void)desiredAccess;
    (void)inheritHandle;
    if (processId <= 0)
        return NULL;
    if (kill((pid_t)processId, 0) != 0 && errno != EPERM)
        return NULL;
    return (void *)(intptr_t)processId;
}

static int transfer(void *h, void *address, void *buffer, int size,
                    intptr_t *done, int write)
{
    pid_t pid = (pid_t)(intptr_t)h;
    ssize_t n = -1;
    if (pid > 0 && size >= 0 && buffer != NULL) {
        struct iovec local = { buffer, (size_t)size };
        struct iovec remote = { address, (size_t)size };
        n = write ? process_vm_writev(pid, &local, 1, &remote, 1, 0)
                  : process_vm_readv(pid, &local, 1, &remote, 1, 0);
    }
    if (n < 0)
        n = 0;
    if (done != NULL)
        *done = (intptr_t)n;
    return n == size ? 1 : 0;
}

int ReadProcessMemory(void *h, void *address, void *buffer, int size,
                      intptr_t *bytesRead)
{
    return transfer(h, address, buffer, size, bytesRead, 0);
}

int WriteProcessMemory(void *h, void *address, const void *buffer, int size,
                       intptr_t *bytesWritten)
{
    return transfer(h, address, (void *)buffer, size, bytesWritten, 1);
}

int CloseHandle(void *h)
{
    (void)h;
    return 1;
}

#endif /* WINAPI_KERNEL32 */

#ifdef WINAPI_USER32

static int cursor_count = 0;

int ShowWindow(void *hwnd, int cmd)
{
    (void)hwnd;
    (void)cmd;
    return 0;
}

int SetForegroundWindow(void *hwnd)
{
    (void)hwnd;
    return 1;
}

void *GetForegroundWindow(void)
{
    return NULL;
}

int IsIconic(void *hwnd)
{
    (void)hwnd;
    return 0;
}

int ReleaseCapture(void)
{
    return 1;
}

int ClipCursor(void *rect)
{
    (void)rect;
    return 1;
}

int ShowCursor(int show)
{
    if (show)
        cursor_count++;
    else
        cursor_count--;
    return cursor_count;
}

int SetWindowPos(void *hwnd, void *after, int x, int y, int cx, int cy,
                 unsigned flags)
{
    (void)hwnd; (void)after; (void)x; (void)y; (void)cx; (void)cy; (void)flags;
    return 1;
}

int RegisterHotKey(void *hwnd, int id, unsigned mods, unsigned vk)
{
    (void)hwnd; (void)id; (void)mods; (void)vk;
    return 1;
}

int UnregisterHotKey(void *hwnd, int id)
{
    (void)hwnd; (void)id;
    return 1;
}

#endif /* WINAPI_USER32 */
