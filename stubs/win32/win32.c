// Stand-in for the Windows API DLLs the add-in and the installer P/Invoke (user32, kernel32, gdi32,
// dwmapi, comctl32, oleacc, shcore, secur32, dcomp, d3d11, avrt), for Mono on Linux through a dllmap.
// It answers as a Windows machine with no Excel window would: no window found but the ones made here, no hook installed,
// no graphics device; and does the real thing where Linux has it (modules, ids, times, files,
// global memory, the clipboard). Only the entry points the code declares, under the names it uses.
// Strings the code marks CharSet.Unicode arrive as UTF-16; BOOL is int; a failing call that the
// code reads with GetLastWin32Error leaves a Windows error code in errno, where Mono reads it.
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <poll.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/resource.h>
#include <sys/syscall.h>
#include <sys/timerfd.h>
#include <time.h>
#include <unistd.h>

typedef int BOOL;
typedef uint16_t WCHAR;
typedef void *HANDLE;
typedef struct { int x, y; } POINT;
typedef struct { int l, t, r, b; } RECT;

#define E_FAIL ((int)0x80004005)
#define E_INVALIDARG ((int)0x80070057)
#define ERROR_INVALID_PARAMETER 87
#define ERROR_CALL_NOT_IMPLEMENTED 120
#define ERROR_MOD_NOT_FOUND 126
#define ERROR_INVALID_WINDOW_HANDLE 1400
#define ERROR_CLIPBOARD_NOT_OPEN 1418
#define FILETIME_UNIX_EPOCH 116444736000000000LL

static BOOL fail(int err) { errno = err; return 0; }

// ---- UTF-16 <-> UTF-8 ----
static char *utf8(const WCHAR *w)
{
    size_t n = 0; while (w[n]) n++;
    char *s = malloc(n * 3 + 1), *p = s;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 63); *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
    }
    *p = 0;
    return s;
}

// Copies a UTF-8 string into a UTF-16 buffer of max units, cut to fit; returns the units written.
static int utf16(const char *s, WCHAR *buf, int max)
{
    const unsigned char *p = (const unsigned char *)s;
    int n = 0;
    while (*p && n < max - 2) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- && *p) c = c << 6 | (*p++ & 63);
        if (c >= 0x10000) { buf[n++] = 0xD800 + ((c - 0x10000) >> 10); c = 0xDC00 + ((c - 0x10000) & 0x3FF); }
        buf[n++] = c;
    }
    if (max > 0) buf[n] = 0;
    return n;
}

static uint32_t ticks(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (uint32_t)(t.tv_sec * 1000 + t.tv_nsec / 1000000);
}

// ================= kernel32 =================

HANDLE LoadLibrary(const WCHAR *path)
{
    // Once loaded, a dlopen by the module's soname (Mono's DllImport of it) gets this same copy.
    char *p = utf8(path);
    void *h = dlopen(p, RTLD_NOW);
    free(p);
    if (!h) errno = ERROR_MOD_NOT_FOUND;
    return h;
}

int lstrlenA(const char *s) { return s ? (int)strlen(s) : 0; }

BOOL DeleteFileW(const WCHAR *path)
{
    char *p = utf8(path);
    int r = unlink(p) == 0 ? 0 : errno == ENOENT ? 2 : errno == ENOTDIR ? 3 : 5;
    free(p);
    // A "name:stream" path is an ordinary missing file here, so it fails with file-not-found.
    return r == 0 ? 1 : fail(r);
}

BOOL AttachConsole(int pid) { return fail(ERROR_INVALID_PARAMETER); }

unsigned GetCurrentThreadId(void) { return (unsigned)syscall(SYS_gettid); }
unsigned GetCurrentProcessId(void) { return (unsigned)getpid(); }
HANDLE GetCurrentProcess(void) { return (HANDLE)-1; }
HANDLE GetCurrentThread(void) { return (HANDLE)-2; }

int WerSetFlags(unsigned flags) { return 0; }

BOOL GetThreadTimes(HANDLE h, int64_t *created, int64_t *exited, int64_t *kernel, int64_t *user)
{
    struct rusage u;
    *created = *exited = *kernel = *user = 0;
    if (h != (HANDLE)-2 || getrusage(RUSAGE_THREAD, &u) != 0) return fail(ERROR_INVALID_PARAMETER);
    *kernel = u.ru_stime.tv_sec * 10000000LL + u.ru_stime.tv_usec * 10;
    *user = u.ru_utime.tv_sec * 10000000LL + u.ru_utime.tv_usec * 10;
    return 1;
}

// A process handle: the pid, and a pidfd that becomes readable when the process ends.
typedef struct { int pid, fd; } Proc;

HANDLE OpenProcess(unsigned access, BOOL inherit, int pid)
{
    int fd = (int)syscall(SYS_pidfd_open, pid, 0);
    if (fd < 0) return fail(errno == ESRCH || errno == EINVAL ? ERROR_INVALID_PARAMETER : 5), NULL;
    Proc *p = malloc(sizeof *p);
    p->pid = pid; p->fd = fd;
    return p;
}

BOOL CloseHandle(HANDLE h)
{
    if (!h || h == (HANDLE)-1 || h == (HANDLE)-2) return 1;
    close(((Proc *)h)->fd);
    free(h);
    return 1;
}

unsigned WaitForSingleObject(HANDLE h, unsigned ms)
{
    struct pollfd p = { ((Proc *)h)->fd, POLLIN, 0 };
    int r = poll(&p, 1, ms == 0xFFFFFFFF ? -1 : (int)ms);
    return r > 0 ? 0 : r == 0 ? 258 /* WAIT_TIMEOUT */ : 0xFFFFFFFF;
}

// A waitable timer is a timerfd kept as a handle with no pid, so CloseHandle and the waits take it
// like a process handle; a wait that it satisfies reads it, which resets it as Windows does.
HANDLE CreateWaitableTimerExW(void *attributes, const WCHAR *name, unsigned flags, unsigned access)
{
    int fd = timerfd_create(CLOCK_MONOTONIC, TFD_NONBLOCK);
    if (fd < 0) return fail(ERROR_INVALID_PARAMETER), NULL;
    Proc *p = malloc(sizeof *p);
    p->pid = 0; p->fd = fd;
    return p;
}

// due: negative is relative, positive an absolute FILETIME; both in 100 ns units.
BOOL SetWaitableTimer(HANDLE h, int64_t *due, int period, void *completion, void *arg, BOOL resume)
{
    int64_t d = *due;
    if (d >= 0) {
        struct timespec now;
        clock_gettime(CLOCK_REALTIME, &now);
        d -= FILETIME_UNIX_EPOCH + now.tv_sec * 10000000LL + now.tv_nsec / 100;
        if (d < 1) d = 1;
    } else d = -d;
    struct itimerspec t = { { period / 1000, period % 1000 * 1000000L }, { d / 10000000, d % 10000000 * 100 } };
    return timerfd_settime(((Proc *)h)->fd, 0, &t, NULL) == 0 ? 1 : fail(ERROR_INVALID_PARAMETER);
}

unsigned WaitForMultipleObjects(unsigned count, HANDLE *handles, BOOL all, unsigned ms)
{
    if (all) {
        for (unsigned i = 0; i < count; i++)
            if (WaitForSingleObject(handles[i], ms) != 0) return 258;
        return 0;
    }
    struct pollfd p[64];
    if (count == 0 || count > 64) return fail(ERROR_INVALID_PARAMETER), 0xFFFFFFFF;
    for (unsigned i = 0; i < count; i++) p[i] = (struct pollfd){ ((Proc *)handles[i])->fd, POLLIN, 0 };
    int r = poll(p, count, ms == 0xFFFFFFFF ? -1 : (int)ms);
    if (r < 0) return 0xFFFFFFFF;
    for (unsigned i = 0; i < count && r > 0; i++)
        if (p[i].revents) {
            uint64_t fired;
            if (((Proc *)handles[i])->pid == 0 && read(p[i].fd, &fired, sizeof fired) < 0) continue;
            return i;
        }
    return 258;
}

// Creation time (FILETIME) and kernel/user time (100 ns units) from /proc/<pid>/stat.
BOOL GetProcessTimes(HANDLE h, int64_t *creation, int64_t *exited, int64_t *kernel, int64_t *user)
{
    char path[64], buf[1024];
    *creation = *exited = *kernel = *user = 0;
    int pid = h == (HANDLE)-1 ? getpid() : ((Proc *)h)->pid;
    snprintf(path, sizeof path, "/proc/%d/stat", pid);
    FILE *f = fopen(path, "r");
    size_t n = f ? fread(buf, 1, sizeof buf - 1, f) : 0;
    if (f) fclose(f);
    buf[n] = 0;
    char *s = strrchr(buf, ')');
    unsigned long long ut, st, start, btime = 0;
    if (!s || sscanf(s + 2, "%*c %*d %*d %*d %*d %*d %*u %*u %*u %*u %*u %llu %llu %*d %*d %*d %*d %*d %*d %llu",
                     &ut, &st, &start) != 3) return fail(ERROR_INVALID_PARAMETER);
    f = fopen("/proc/stat", "r");
    while (f && fgets(buf, sizeof buf, f) && sscanf(buf, "btime %llu", &btime) != 1) { }
    if (f) fclose(f);
    long hz = sysconf(_SC_CLK_TCK);
    *creation = FILETIME_UNIX_EPOCH + (int64_t)btime * 10000000LL + (int64_t)start * 10000000LL / hz;
    *kernel = (int64_t)st * 10000000LL / hz;
    *user = (int64_t)ut * 10000000LL / hz;
    return 1;
}

BOOL GetModuleHandleExW(unsigned flags, void *address, void **module)
{
    Dl_info d;
    *module = NULL;
    if (!(flags & 4 /* FROM_ADDRESS */) || !address || !dladdr(address, &d)) return fail(126);
    *module = d.dli_fbase;
    return 1;
}

int GetModuleFileNameW(void *module, WCHAR *buf, int size)
{
    Dl_info d;
    char self[4096];
    ssize_t n;
    if (!module) {
        if ((n = readlink("/proc/self/exe", self, sizeof self - 1)) < 0) return 0;
        self[n] = 0;
        return utf16(self, buf, size);
    }
    return dladdr(module, &d) && d.dli_fbase == module ? utf16(d.dli_fname, buf, size) : 0;
}

// Global memory: a handle is the block's header; the data follows it.
typedef struct { size_t size; int locks; int pad; } Global;

HANDLE GlobalAlloc(unsigned flags, size_t bytes)
{
    Global *g = flags & 0x40 /* GMEM_ZEROINIT */ ? calloc(1, sizeof *g + bytes) : malloc(sizeof *g + bytes);
    if (!g) return fail(8), NULL;
    g->size = bytes; g->locks = 0;
    return g;
}

void *GlobalLock(HANDLE h) { if (!h) return fail(6), NULL; ((Global *)h)->locks++; return (Global *)h + 1; }
BOOL GlobalUnlock(HANDLE h)
{
    Global *g = h;
    if (g->locks > 0 && --g->locks > 0) return 1;
    errno = 0;
    return 0;
}
size_t GlobalSize(HANDLE h) { return h ? ((Global *)h)->size : 0; }
HANDLE GlobalFree(HANDLE h) { free(h); return NULL; }

// ================= user32: windows =================
// The only windows are the ones this process creates itself (the clipboard owner, the host's stand-in Excel
// windows), each with its parent, style and screen rectangle as created.
typedef struct { WCHAR cls[64]; unsigned tid, style; HANDLE parent; RECT rc; } Window;
static Window windows[16];
static int nwindows;
#define HWND_OF(i) ((HANDLE)(intptr_t)(0x10010 + 2 * (i)))

static Window *own(HANDLE h)
{
    intptr_t i = ((intptr_t)h - 0x10010) / 2;
    return (intptr_t)h >= 0x10010 && ((intptr_t)h & 1) == 0 && i < nwindows ? &windows[i] : NULL;
}

HANDLE CreateWindowEx(unsigned exStyle, const WCHAR *cls, const WCHAR *name, unsigned style, int x, int y, int w, int h,
                      HANDLE parent, HANDLE menu, HANDLE instance, void *param)
{
    if (nwindows == 16) return fail(1406), NULL;
    Window *win = &windows[nwindows];
    int n = 0;
    while (cls[n] && n < 63) { win->cls[n] = cls[n]; n++; }
    win->cls[n] = 0;
    win->tid = GetCurrentThreadId();
    win->style = style;
    win->parent = parent;
    win->rc = (RECT){ x, y, x + w, y + h };
    return HWND_OF(nwindows++);
}

BOOL IsWindow(HANDLE h) { return own(h) != NULL; }

unsigned GetWindowThreadProcessId(HANDLE h, unsigned *pid)
{
    Window *w = own(h);
    if (pid) *pid = w ? GetCurrentProcessId() : 0;
    return w ? w->tid : 0;
}

int GetClassName(HANDLE h, WCHAR *buf, int max)
{
    Window *w = own(h);
    int n = 0;
    if (!w || max <= 0) return fail(ERROR_INVALID_WINDOW_HANDLE);
    while (w->cls[n] && n < max - 1) { buf[n] = w->cls[n]; n++; }
    buf[n] = 0;
    return n;
}

int GetWindowText(HANDLE h, WCHAR *buf, int max) { if (max > 0) buf[0] = 0; return 0; }

BOOL GetClientRect(HANDLE h, RECT *r)
{
    Window *w = own(h);
    memset(r, 0, sizeof *r);
    if (!w) return fail(ERROR_INVALID_WINDOW_HANDLE);
    r->r = w->rc.r - w->rc.l; r->b = w->rc.b - w->rc.t;
    return 1;
}
BOOL GetWindowRect(HANDLE h, RECT *r)
{
    Window *w = own(h);
    memset(r, 0, sizeof *r);
    if (!w) return fail(ERROR_INVALID_WINDOW_HANDLE);
    *r = w->rc;
    return 1;
}

// The next own window after `after` under `parent` whose class is `cls` (any when NULL); titles are not kept.
HANDLE FindWindowEx(HANDLE parent, HANDLE after, const WCHAR *cls, const WCHAR *title)
{
    int i = after && own(after) ? ((intptr_t)after - 0x10010) / 2 + 1 : 0;
    for (; i < nwindows; i++) {
        int n = 0;
        if (parent && windows[i].parent != parent) continue;
        while (cls && cls[n] && cls[n] == windows[i].cls[n]) n++;
        if (!cls || (!cls[n] && !windows[i].cls[n])) return HWND_OF(i);
    }
    return NULL;
}
BOOL EnumChildWindows(HANDLE parent, void *proc, intptr_t lParam) { return 0; }
HANDLE GetAncestor(HANDLE h, unsigned flags) { return NULL; }
HANDLE GetParent(HANDLE h) { Window *w = own(h); return w ? w->parent : NULL; }
HANDLE GetWindow(HANDLE h, unsigned cmd) { return NULL; }
HANDLE WindowFromPoint(POINT p) { return NULL; }
HANDLE GetForegroundWindow(void) { return NULL; }
HANDLE GetActiveWindow(void) { return NULL; }
HANDLE GetFocus(void) { return NULL; }
HANDLE GetCapture(void) { return NULL; }
BOOL ReleaseCapture(void) { return 1; }
BOOL SetForegroundWindow(HANDLE h) { return 0; }
BOOL IsWindowVisible(HANDLE h) { Window *w = own(h); return w && (w->style & 0x10000000); }
BOOL IsIconic(HANDLE h) { return 0; }
BOOL IsZoomed(HANDLE h) { return 0; }
BOOL IsChild(HANDLE parent, HANDLE h) { return 0; }
BOOL SetWindowPos(HANDLE h, HANDLE after, int x, int y, int cx, int cy, unsigned flags) { return fail(ERROR_INVALID_WINDOW_HANDLE); }
intptr_t GetWindowLongPtrW(HANDLE h, int index) { return fail(ERROR_INVALID_WINDOW_HANDLE); }
intptr_t SetWindowLongPtrW(HANDLE h, int index, intptr_t value) { return fail(ERROR_INVALID_WINDOW_HANDLE); }
int MapWindowPoints(HANDLE from, HANDLE to, POINT *points, unsigned count) { return fail(ERROR_INVALID_WINDOW_HANDLE); }
BOOL GetScrollInfo(HANDLE h, int bar, void *info) { return fail(ERROR_INVALID_WINDOW_HANDLE); }
unsigned GetDpiForWindow(HANDLE h) { return 0; }
intptr_t SendMessage(HANDLE h, int msg, intptr_t w, intptr_t l) { return 0; }
BOOL PostMessage(HANDLE h, unsigned msg, intptr_t w, intptr_t l) { return fail(ERROR_INVALID_WINDOW_HANDLE); }
intptr_t SendMessageTimeout(HANDLE h, unsigned msg, intptr_t w, intptr_t l, unsigned flags, unsigned ms, intptr_t *result)
{
    *result = 0;
    return fail(ERROR_INVALID_WINDOW_HANDLE);
}
HANDLE GetDC(HANDLE h) { return fail(ERROR_INVALID_WINDOW_HANDLE), NULL; }
int ReleaseDC(HANDLE h, HANDLE dc) { return 0; }
unsigned PrivateExtractIcons(const WCHAR *file, int index, int cx, int cy, HANDLE *icons, unsigned *ids, unsigned count, unsigned flags) { return 0; }
BOOL DestroyIcon(HANDLE icon) { return 0; }

// ================= user32: hooks, input, messages =================
// No hook or event hook is installed; there is no input and no message for this process.
HANDLE SetWindowsHookEx(int id, void *proc, HANDLE module, unsigned tid) { return fail(ERROR_CALL_NOT_IMPLEMENTED), NULL; }
BOOL UnhookWindowsHookEx(HANDLE hook) { return 0; }
intptr_t CallNextHookEx(HANDLE hook, int code, intptr_t w, intptr_t l) { return 0; }
HANDLE SetWinEventHook(unsigned min, unsigned max, HANDLE module, void *proc, unsigned pid, unsigned tid, unsigned flags) { return NULL; }
BOOL UnhookWinEvent(HANDLE hook) { return 0; }

short GetKeyState(int vk) { return 0; }
short GetAsyncKeyState(int vk) { return 0; }
unsigned GetQueueStatus(unsigned flags) { return 0; }
int GetMessageTime(void) { return 0; }
unsigned GetDoubleClickTime(void) { return 500; }
BOOL PeekMessage(void *msg, HANDLE h, unsigned min, unsigned max, unsigned remove) { memset(msg, 0, 48); return 0; }
BOOL GetCursorPos(POINT *p) { p->x = p->y = 0; return fail(ERROR_CALL_NOT_IMPLEMENTED); }
BOOL GetGUIThreadInfo(unsigned tid, void *info) { return fail(ERROR_INVALID_PARAMETER); }

// No input has arrived since this process loaded the library.
static uint32_t loaded_at;
__attribute__((constructor)) static void on_load(void) { loaded_at = ticks(); }
BOOL GetLastInputInfo(uint32_t *info)
{
    if (info[0] != 8) return fail(ERROR_INVALID_PARAMETER);
    info[1] = loaded_at;
    return 1;
}

// ================= user32: metrics, DPI, monitors =================
// System metrics are the Windows defaults at 96 dpi; there is no monitor.
int GetSystemMetrics(int index)
{
    switch (index) {
    case 2: case 3: return 17;   // SM_CXVSCROLL, SM_CYHSCROLL
    case 36: case 37: return 4;  // SM_CXDOUBLECLK, SM_CYDOUBLECLK
    default: return 0;           // SM_SWAPBUTTON and the rest
    }
}
int GetSystemMetricsForDpi(int index, unsigned dpi) { return GetSystemMetrics(index) * (int)dpi / 96; }

BOOL SystemParametersInfo(unsigned action, unsigned param, void *value, unsigned winIni)
{
    if (action == 0x1042) { *(BOOL *)value = 1; return 1; }                  // SPI_GETCLIENTAREAANIMATION
    if (action == 0x0042) { ((uint32_t *)value)[1] = 0; return 1; }         // SPI_GETHIGHCONTRAST: off
    return fail(ERROR_INVALID_PARAMETER);
}

// The thread's DPI awareness context is kept per thread; -1 .. -5 are the valid contexts.
static __thread intptr_t dpi_context = -1;
HANDLE SetThreadDpiAwarenessContext(HANDLE context)
{
    intptr_t c = (intptr_t)context, prev = dpi_context;
    if (c > -1 || c < -5) return fail(ERROR_INVALID_PARAMETER), NULL;
    dpi_context = c;
    return (HANDLE)prev;
}

HANDLE MonitorFromWindow(HANDLE h, unsigned flags) { return NULL; }
HANDLE MonitorFromRect(RECT *r, unsigned flags) { return NULL; }
BOOL GetMonitorInfo(HANDLE monitor, void *info) { return 0; }
BOOL GetMonitorInfoW(HANDLE monitor, void *info) { return 0; }
BOOL EnumDisplaySettingsW(const WCHAR *device, int mode, void *dm) { return 0; }

// ================= user32: the clipboard, kept in this process =================
#define MAX_FORMATS 64
static struct { unsigned format; HANDLE data; } clip[MAX_FORMATS];
static int nclip, clip_open;
static HANDLE clip_owner, clip_opener;
static unsigned clip_seq = 1;

BOOL OpenClipboard(HANDLE owner)
{
    if (clip_open) return fail(5);
    clip_open = 1;
    clip_opener = owner;
    return 1;
}

BOOL CloseClipboard(void)
{
    if (!clip_open) return fail(ERROR_CLIPBOARD_NOT_OPEN);
    clip_open = 0;
    return 1;
}

BOOL EmptyClipboard(void)
{
    if (!clip_open) return fail(ERROR_CLIPBOARD_NOT_OPEN);
    for (int i = 0; i < nclip; i++) GlobalFree(clip[i].data);
    nclip = 0;
    clip_owner = clip_opener;
    clip_seq++;
    return 1;
}

HANDLE SetClipboardData(unsigned format, HANDLE data)
{
    // As on Windows, setting needs the clipboard open and owned (emptied by a window of ours).
    if (!clip_open || !clip_owner) return fail(ERROR_CLIPBOARD_NOT_OPEN), NULL;
    int i = 0;
    while (i < nclip && clip[i].format != format) i++;
    if (i == MAX_FORMATS) return fail(8), NULL;
    if (i < nclip) GlobalFree(clip[i].data); else nclip++;
    clip[i].format = format;
    clip[i].data = data;
    clip_seq++;
    return data;
}

HANDLE GetClipboardData(unsigned format)
{
    if (!clip_open) return fail(ERROR_CLIPBOARD_NOT_OPEN), NULL;
    for (int i = 0; i < nclip; i++) if (clip[i].format == format) return clip[i].data;
    return fail(0), NULL;
}

unsigned EnumClipboardFormats(unsigned format)
{
    if (!clip_open) return fail(ERROR_CLIPBOARD_NOT_OPEN);
    int i = 0;
    if (format) { while (i < nclip && clip[i].format != format) i++; i++; }
    errno = 0;
    return i < nclip ? clip[i].format : 0;
}

int CountClipboardFormats(void) { return nclip; }
HANDLE GetClipboardOwner(void) { return clip_owner; }
unsigned GetClipboardSequenceNumber(void) { return clip_seq; }
// No format is registered by name in this process.
int GetClipboardFormatName(unsigned format, WCHAR *name, int max) { return fail(ERROR_INVALID_PARAMETER); }
// Update messages would go to a window of the Windows message loop, and there is none.
BOOL AddClipboardFormatListener(HANDLE h) { return fail(ERROR_INVALID_WINDOW_HANDLE); }
BOOL RemoveClipboardFormatListener(HANDLE h) { return fail(ERROR_INVALID_WINDOW_HANDLE); }

// ================= gdi32 =================
// No display device context exists. An enhanced metafile is kept as its bytes, in a global block.
HANDLE CreateCompatibleDC(HANDLE dc) { return NULL; }
HANDLE CreateDIBSection(HANDLE dc, void *bi, unsigned usage, void **bits, HANDLE section, unsigned offset) { *bits = NULL; return fail(ERROR_INVALID_PARAMETER), NULL; }
HANDLE SelectObject(HANDLE dc, HANDLE obj) { return NULL; }
BOOL DeleteObject(HANDLE obj) { return 0; }
BOOL DeleteDC(HANDLE dc) { return 0; }
BOOL BitBlt(HANDLE dst, int x, int y, int w, int h, HANDLE src, int sx, int sy, int rop) { return fail(6); }
BOOL GdiFlush(void) { return 1; }

HANDLE SetEnhMetaFileBits(unsigned size, const void *bits)
{
    HANDLE h = GlobalAlloc(0, size);
    if (h) memcpy(GlobalLock(h), bits, size), GlobalUnlock(h);
    return h;
}
unsigned GetEnhMetaFileBits(HANDLE h, unsigned size, void *bits)
{
    unsigned n = (unsigned)GlobalSize(h);
    if (!bits) return n;
    if (size < n) return 0;
    memcpy(bits, (Global *)h + 1, n);
    return n;
}
BOOL DeleteEnhMetaFile(HANDLE h) { GlobalFree(h); return 1; }

// ================= comctl32, dwmapi, oleacc, shcore, secur32, dcomp, d3d11, avrt =================
// No window to subclass, no desktop composition, no accessible window, no monitor, no domain
// account and no Direct3D device on this machine.
BOOL SetWindowSubclass(HANDLE h, void *proc, uintptr_t id, uintptr_t data) { return fail(ERROR_INVALID_WINDOW_HANDLE); }
BOOL RemoveWindowSubclass(HANDLE h, void *proc, uintptr_t id) { return 0; }
intptr_t DefSubclassProc(HANDLE h, int msg, intptr_t w, intptr_t l) { return 0; }

int DwmFlush(void) { return E_FAIL; }
int DwmGetCompositionTimingInfo(HANDLE h, void *info) { return E_FAIL; }
int DwmGetWindowAttribute(HANDLE h, int attr, RECT *r, int size) { memset(r, 0, sizeof *r); return E_FAIL; }
int DwmSetWindowAttribute(HANDLE h, int attr, int *value, int size) { return E_FAIL; }
int DwmExtendFrameIntoClientArea(HANDLE h, void *margins) { return E_FAIL; }

int AccessibleObjectFromWindow(HANDLE h, unsigned id, void *iid, void **accessible) { *accessible = NULL; return E_FAIL; }
int AccessibleChildren(void *container, int start, int count, void *children, int *obtained) { *obtained = 0; return E_FAIL; }

int GetDpiForMonitor(HANDLE monitor, int type, unsigned *x, unsigned *y) { *x = *y = 0; return E_INVALIDARG; }

// ERROR_NONE_MAPPED: this machine has no domain account, so no UPN is mapped.
BOOL GetUserNameExW(int format, WCHAR *buf, unsigned *size) { return fail(1332); }

int DCompositionCreateDevice(void *dxgi, void *iid, void **device) { *device = NULL; return E_FAIL; }
int D3D11CreateDevice(void *adapter, int type, void *software, unsigned flags, void *levels, unsigned nlevels,
                      unsigned sdk, void **device, int *level, void **context)
{
    *device = *context = NULL;
    *level = 0;
    return E_FAIL;
}
int CreateDirect3D11DeviceFromDXGIDevice(void *dxgi, void **device) { *device = NULL; return E_FAIL; }

HANDLE AvSetMmThreadCharacteristicsW(const WCHAR *task, unsigned *index) { *index = 0; return fail(ERROR_CALL_NOT_IMPLEMENTED), NULL; }
