/* Stand-in for Windows' kernel32.dll under Mono on Linux: only the entry points
 * EdgeLink calls. Thread ids are the kernel's, matching user32's stand-in. */
#define _GNU_SOURCE
#include <stdint.h>
#include <sys/types.h>
#include <unistd.h>
#include <sys/syscall.h>

uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }

/* The module handle is only passed back to SetWindowsHookEx, which ignores it. */
void *GetModuleHandle(const void *name) { (void)name; return (void *)0x400000; }

/* ---- global memory, for MiraTo ---------------------------------------------
 * Memory is fixed: a handle is its address, and GlobalLock hands back whatever
 * it is given, as Windows does for fixed memory. */
#include <stdlib.h>

void *GlobalAlloc(uint32_t flags, uint32_t bytes)
{
    (void)flags;   /* calloc zeroes, as GMEM_ZEROINIT asks */
    return calloc(bytes ? bytes : 1, 1);
}

void *GlobalFree(void *h) { free(h); return NULL; }

void *GlobalLock(void *h) { return h; }

int GlobalUnlock(void *h) { (void)h; return 0; }
