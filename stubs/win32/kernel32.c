/* Stand-in for Windows' kernel32.dll under Mono on Linux: only the entry points
 * EdgeLink calls. Thread ids are the kernel's, matching user32's stand-in. */
#define _GNU_SOURCE
#include <stdint.h>
#include <unistd.h>
#include <sys/syscall.h>

uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }

/* The module handle is only passed back to SetWindowsHookEx, which ignores it. */
void *GetModuleHandle(const void *name) { (void)name; return (void *)0x400000; }
