/* Stand-in for Windows' user32.dll, so EdgeLink runs under Mono on Linux.
 * Only the entry points the code calls. Cursor position, screen size and key
 * state are plain state here; WIN32_SCREEN=WxH sets the screen (default
 * 1920x1080). Installed low-level hooks are kept, and StubMouseEvent /
 * StubKeyEvent play Windows' part of calling them. SendInput applies absolute
 * moves to the cursor and, when WIN32_INPUT_LOG names a file, appends one line
 * per injected event to it. */
#define _GNU_SOURCE
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <sys/syscall.h>

typedef intptr_t (*HookProc)(int code, intptr_t w, intptr_t l);

typedef struct { void *hwnd; uint32_t message; intptr_t w, l; uint32_t time; int32_t x, y; } MSG;
typedef struct { int32_t x, y; uint32_t data, flags, time; uintptr_t extra; } MSLLHOOKSTRUCT;
typedef struct { uint32_t vk, scan, flags, time; uintptr_t extra; } KBDLLHOOKSTRUCT;
typedef struct { int32_t dx, dy; uint32_t data, flags, time; uintptr_t extra; } MOUSEINPUT;
typedef struct { uint16_t vk, scan; uint32_t flags, time; uintptr_t extra; } KEYBDINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;

#define MAX_HOOKS 32
#define MAX_QUEUES 64
#define QLEN 256

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static struct { int kind; HookProc proc; } hooks[MAX_HOOKS];
static __thread int calling = -1;
static int cur_x = -1, cur_y = -1, scr_w, scr_h;
static unsigned char keystate[256];

static struct { uint32_t tid; MSG q[QLEN]; int head, count; pthread_cond_t cv; } queues[MAX_QUEUES];

static void screen(void)
{
    if (scr_w) return;
    const char *s = getenv("WIN32_SCREEN");
    if (!s || sscanf(s, "%dx%d", &scr_w, &scr_h) != 2 || scr_w <= 0 || scr_h <= 0) { scr_w = 1920; scr_h = 1080; }
    if (cur_x < 0) { cur_x = scr_w / 2; cur_y = scr_h / 2; }
}

static int clamp(int v, int lo, int hi) { return v < lo ? lo : (v > hi ? hi : v); }

int GetSystemMetrics(int i)
{
    screen();
    switch (i) {
    case 0: case 78: return scr_w;   /* SM_CXSCREEN, SM_CXVIRTUALSCREEN */
    case 1: case 79: return scr_h;   /* SM_CYSCREEN, SM_CYVIRTUALSCREEN */
    default: return 0;               /* SM_XVIRTUALSCREEN, SM_YVIRTUALSCREEN, the rest */
    }
}

int SetCursorPos(int x, int y)
{
    screen();
    cur_x = clamp(x, 0, scr_w - 1); cur_y = clamp(y, 0, scr_h - 1);
    return 1;
}

short GetAsyncKeyState(int vk) { return (vk >= 0 && vk < 256 && keystate[vk]) ? (short)0x8000 : 0; }

/* ---- hooks ---------------------------------------------------------- */

void *SetWindowsHookEx(int kind, HookProc proc, void *mod, uint32_t tid)
{
    (void)mod; (void)tid;
    if (kind != 13 && kind != 14) return NULL;
    pthread_mutex_lock(&mu);
    for (int i = 0; i < MAX_HOOKS; i++)
        if (!hooks[i].proc) { hooks[i].kind = kind; hooks[i].proc = proc; pthread_mutex_unlock(&mu); return (void *)(intptr_t)(i + 1); }
    pthread_mutex_unlock(&mu);
    return NULL;
}

int UnhookWindowsHookEx(void *h)
{
    intptr_t i = (intptr_t)h - 1;
    if (i < 0 || i >= MAX_HOOKS || !hooks[i].proc) return 0;
    pthread_mutex_lock(&mu);
    hooks[i].proc = NULL;
    pthread_mutex_unlock(&mu);
    return 1;
}

/* Newest hook first; each passes on through CallNextHookEx, as on Windows. */
static intptr_t call_from(int below, int kind, int code, intptr_t w, intptr_t l)
{
    for (int i = below - 1; i >= 0; i--) {
        HookProc p = hooks[i].proc;
        if (p && hooks[i].kind == kind) {
            int saved = calling;
            calling = i;
            intptr_t r = p(code, w, l);
            calling = saved;
            return r;
        }
    }
    return 0;
}

intptr_t CallNextHookEx(void *h, int code, intptr_t w, intptr_t l)
{
    (void)h;
    if (calling < 0) return 0;
    return call_from(calling, hooks[calling].kind, code, w, l);
}

static void track_button(int msg)
{
    switch (msg) {
    case 0x201: keystate[1] = 1; break; case 0x202: keystate[1] = 0; break;
    case 0x204: keystate[2] = 1; break; case 0x205: keystate[2] = 0; break;
    case 0x207: keystate[4] = 1; break; case 0x208: keystate[4] = 0; break;
    }
}

/* A physical mouse event: the hooks see it first; unless one consumed it, it moves the cursor. */
intptr_t StubMouseEvent(int msg, int x, int y, uint32_t data, uint32_t flags)
{
    MSLLHOOKSTRUCT s = { x, y, data, flags, 0, 0 };
    intptr_t r = call_from(MAX_HOOKS, 14, 0, msg, (intptr_t)&s);
    if (r == 0) { if (msg == 0x200) SetCursorPos(x, y); track_button(msg); }
    return r;
}

intptr_t StubKeyEvent(int msg, int vk, int scan, uint32_t flags)
{
    KBDLLHOOKSTRUCT s = { (uint32_t)vk, (uint32_t)scan, flags, 0, 0 };
    intptr_t r = call_from(MAX_HOOKS, 13, 0, msg, (intptr_t)&s);
    if (r == 0 && vk >= 0 && vk < 256) keystate[vk] = (msg == 0x100 || msg == 0x104);
    return r;
}

/* ---- thread message queues ----------------------------------------- */

static int queue_for(uint32_t tid)
{
    for (int i = 0; i < MAX_QUEUES; i++) if (queues[i].tid == tid) return i;
    for (int i = 0; i < MAX_QUEUES; i++)
        if (!queues[i].tid) { queues[i].tid = tid; pthread_cond_init(&queues[i].cv, NULL); return i; }
    return -1;
}

int PostThreadMessage(uint32_t tid, uint32_t msg, intptr_t w, intptr_t l)
{
    pthread_mutex_lock(&mu);
    int i = queue_for(tid);
    if (i < 0 || queues[i].count == QLEN) { pthread_mutex_unlock(&mu); return 0; }
    MSG *m = &queues[i].q[(queues[i].head + queues[i].count++) % QLEN];
    memset(m, 0, sizeof *m);
    m->message = msg; m->w = w; m->l = l;
    pthread_cond_signal(&queues[i].cv);
    pthread_mutex_unlock(&mu);
    return 1;
}

/* Waits for a posted message; 0 for WM_QUIT. */
int GetMessage(MSG *out, void *hwnd, uint32_t min, uint32_t max)
{
    (void)hwnd; (void)min; (void)max;
    pthread_mutex_lock(&mu);
    int i = queue_for((uint32_t)syscall(SYS_gettid));
    if (i < 0) { pthread_mutex_unlock(&mu); return -1; }
    while (queues[i].count == 0) pthread_cond_wait(&queues[i].cv, &mu);
    *out = queues[i].q[queues[i].head];
    queues[i].head = (queues[i].head + 1) % QLEN; queues[i].count--;
    pthread_mutex_unlock(&mu);
    return out->message == 0x12 ? 0 : 1;
}

int TranslateMessage(const MSG *m) { (void)m; return 0; }
intptr_t DispatchMessage(const MSG *m) { (void)m; return 0; }

/* ---- input injection ------------------------------------------------ */

uint32_t SendInput(uint32_t n, INPUT *in, int size)
{
    (void)size;
    const char *path = getenv("WIN32_INPUT_LOG");
    FILE *f = path ? fopen(path, "a") : NULL;
    screen();
    for (uint32_t k = 0; k < n; k++) {
        if (in[k].type == 0) {
            MOUSEINPUT *m = &in[k].u.mi;
            /* MOUSEEVENTF_MOVE | MOUSEEVENTF_ABSOLUTE: 0..65535 over the screen */
            if ((m->flags & 0x8001) == 0x8001)
                SetCursorPos((int)(((int64_t)m->dx * (scr_w - 1) + 32767) / 65535), (int)(((int64_t)m->dy * (scr_h - 1) + 32767) / 65535));
            if (f) fprintf(f, "mouse %d %d %d 0x%x cursor %d %d\n", m->dx, m->dy, (int32_t)m->data, m->flags, cur_x, cur_y);
        } else if (in[k].type == 1) {
            KEYBDINPUT *kb = &in[k].u.ki;
            if (f) fprintf(f, "key %u %u 0x%x\n", kb->vk, kb->scan, kb->flags);
        }
    }
    if (f) fclose(f);
    return n;
}

/* ---- window and cursor odds and ends -------------------------------- */

int AddClipboardFormatListener(void *hwnd) { (void)hwnd; return 1; }
int RemoveClipboardFormatListener(void *hwnd) { (void)hwnd; return 1; }

/* No cursor can be made here: NULL, as CreateCursor gives when it fails, and
 * callers keep the default cursor. Setting a NULL cursor fails in turn. */
void *CreateCursor(void *inst, int hx, int hy, int w, int h, const void *and_plane, const void *xor_plane)
{
    (void)inst; (void)hx; (void)hy; (void)w; (void)h; (void)and_plane; (void)xor_plane;
    return NULL;
}

int SetSystemCursor(void *cursor, uint32_t id) { (void)id; return cursor != NULL; }
int SystemParametersInfo(uint32_t action, uint32_t param, void *pv, uint32_t ini)
{
    (void)action; (void)param; (void)pv; (void)ini;
    return 1;
}

/* EM_SETCUEBANNER and the like: no window here acts on them. */
intptr_t SendMessage(void *hwnd, uint32_t msg, intptr_t w, const void *l) { (void)hwnd; (void)msg; (void)w; (void)l; return 0; }
