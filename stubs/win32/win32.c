/*
 * Stand-in for the Win32 calls of DorvizoMusicroomHost (kernel32, user32, shell32), which do not
 * exist off Windows. Non-Windows builds compile it into libdorvizowin32.so and map the three DLL
 * names to it with Mono dllmap entries. The answers are plain: a non-zero handle is an enabled
 * window of this process and of the calling thread with no owner, there are no dialog windows,
 * nothing is in the foreground, and posting to a window fails.
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <sys/syscall.h>
#include <unistd.h>

typedef int (*window_callback)(void *window, void *parameter);

uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }
int SetProcessDpiAwarenessContext(void *value) { (void)value; return 1; }
int32_t SetCurrentProcessExplicitAppUserModelID(const uint16_t *value) { (void)value; return 0; }
int IsWindow(void *window) { return window != 0; }
int IsWindowEnabled(void *window) { return window != 0; }
void *GetWindow(void *window, uint32_t command) { (void)window; (void)command; return 0; }
void *GetForegroundWindow(void) { return 0; }

uint32_t GetWindowThreadProcessId(void *window, uint32_t *process)
{
    if (window == 0) return 0;
    if (process) *process = (uint32_t)getpid();
    return GetCurrentThreadId();
}

int EnumThreadWindows(uint32_t thread, window_callback callback, void *parameter)
{
    (void)thread; (void)callback; (void)parameter;
    return 0;
}

int GetClassNameW(void *window, uint16_t *name, int length)
{
    (void)window;
    if (name && length > 0) name[0] = 0;
    return 0;
}

int PostMessageW(void *window, uint32_t message, uintptr_t wparam, intptr_t lparam)
{
    (void)window; (void)message; (void)wparam; (void)lparam;
    return 0;
}
