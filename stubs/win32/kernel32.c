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
 * Callers keep these addresses in an int, so they come from the low 2 GB
 * (MAP_32BIT). Memory is fixed and never freed here (nothing calls GlobalFree):
 * a handle is its address, and GlobalLock hands
 * back whatever it is given, as Windows does for fixed memory. */
#include <sys/mman.h>


void *GlobalAlloc(uint32_t flags, uint32_t bytes)
{
    (void)flags;   /* fresh pages are zero, as GMEM_ZEROINIT asks */
    void *p = mmap(NULL, bytes ? bytes : 1, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS | MAP_32BIT, -1, 0);
    return p == MAP_FAILED ? NULL : p;
}

void *GlobalLock(void *h) { return h; }

int GlobalUnlock(void *h) { (void)h; return 0; }
