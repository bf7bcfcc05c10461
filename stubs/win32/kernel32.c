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
 * (MAP_32BIT). Memory is fixed: a handle is its address, and GlobalLock hands
 * back whatever it is given, as Windows does for fixed memory. */
#include <string.h>
#include <sys/mman.h>

#define GMEM_ZEROINIT 0x40
#define GMAGIC 0x474d454du

void *GlobalAlloc(uint32_t flags, uint32_t bytes)
{
    size_t total = (size_t)bytes + 16;
    uint8_t *p = mmap(NULL, total, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS | MAP_32BIT, -1, 0);
    if (p == MAP_FAILED) return NULL;
    ((uint32_t *)p)[0] = GMAGIC; ((uint32_t *)p)[1] = bytes;
    if (!(flags & GMEM_ZEROINIT)) memset(p + 16, 0, bytes);   /* fresh pages are zero either way */
    return p + 16;
}

void *GlobalLock(void *h) { return h; }

int GlobalUnlock(void *h) { (void)h; return 0; }

void *GlobalFree(void *h)
{
    uint8_t *p = (uint8_t *)h - 16;
    if (!h || ((uint32_t *)p)[0] != GMAGIC) return h;
    munmap(p, (size_t)((uint32_t *)p)[1] + 16);
    return NULL;
}
