/*
 * Stand-in for the Windows API that the launcher P/Invokes (kernel32, user32, crypt32, ole32), for
 * running it under Mono on Linux and X11; Mono's config maps those DLL names to this library.
 * - IsDebuggerPresent, CheckRemoteDebuggerPresent: a tracer (TracerPid) on this process, or on a
 *   process it started (Mono's process handles do not name a pid that native code can read).
 * - GetCursorPos, SetCursorPos: the X pointer (XQueryPointer, XWarpPointer); an inner cursor without X.
 * - SendInput (mouse): delivered as Windows delivers injected input: to every low-level mouse hook
 *   with LLMHF_INJECTED, as raw input with no device (hDevice 0) to the registered window, and to
 *   the X server through XTest when libXtst is there. Real input is not fed to the hooks.
 * - SetWindowsHookExW (WH_MOUSE_LL), CallNextHookEx, UnhookWindowsHookEx, CreateWindowExW
 *   (message-only windows), DestroyWindow, RegisterRawInputDevices, GetRawInputData, PeekMessageW,
 *   DispatchMessageW: one queue per thread; a hook runs inside PeekMessageW on the thread that set it.
 * - GetForegroundWindow, GetWindowThreadProcessId: the X focus window (the top window under the
 *   pointer when focus follows the pointer) and the pid of the client that made it (X-Resource).
 * - GetLastInputInfo: the X server's idle time (MIT-SCREEN-SAVER), or the last SendInput if later.
 * - ReleaseCapture, SendMessage(WM_NCLBUTTONDOWN, HTCAPTION): a window manager move (_NET_WM_MOVERESIZE).
 * - CryptProtectData, CryptUnprotectData, LocalFree: DPAPI for the current user as AES-256-GCM under
 *   a key made on first use in ~/.local/share/win32-stand-in/dpapi.key; data it did not write fails.
 * - CoCreateInstance: REGDB_E_CLASSNOTREG, there is no shell here.
 * Errors go to errno, which Mono hands to Marshal.GetLastWin32Error.
 */
#define _GNU_SOURCE
#define BOOL X_BOOL                         /* Xmd.h has its own BOOL */
#include <X11/Xlibint.h>
#include <X11/Xatom.h>
#include <X11/extensions/scrnsaver.h>
#include <X11/extensions/XResproto.h>
#undef BOOL
#include <openssl/evp.h>
#include <openssl/rand.h>
#include <dirent.h>
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define API __attribute__((visibility("default")))
typedef int BOOL;
typedef uint32_t DWORD, UINT;
typedef intptr_t HWND, WPARAM, LPARAM, LRESULT;
typedef struct { int32_t x, y; } POINT;
typedef struct { POINT pt; DWORD mouseData, flags, time; uintptr_t extra; } MSLLHOOKSTRUCT;
typedef struct { HWND hwnd; UINT message; WPARAM wParam; LPARAM lParam; DWORD time; POINT pt; DWORD priv; } MSG;
typedef struct { int32_t dx, dy; DWORD mouseData, flags, time; uintptr_t extra; } MOUSEINPUT;
typedef struct { DWORD type; union { MOUSEINPUT mi; uint8_t pad[32]; } u; } INPUT;
typedef struct { uint16_t page, usage; DWORD flags; HWND target; } RAWINPUTDEVICE;
typedef struct { DWORD type, size; intptr_t device; WPARAM wParam; } RAWINPUTHEADER;
typedef struct { uint16_t flags, pad, buttonFlags, buttonData; DWORD rawButtons; int32_t lastX, lastY; DWORD extra; } RAWMOUSE;
typedef struct { RAWINPUTHEADER h; RAWMOUSE m; } RAWINPUT;
typedef struct { DWORD cb; unsigned char *pb; } BLOB;
typedef LRESULT (*HOOKPROC)(int, WPARAM, LPARAM);

enum { WM_INPUT = 0xFF, WM_MOUSEMOVE = 0x200, QN = 512, NQ = 16, NH = 8, NW = 16, NR = 256, WBASE = 0x10000 };
enum { E_BADARG = 87, E_BADDATA = 13, E_NOTSUP = 50, E_BADHOOK = 1404, E_HOOKID = 1426, E_GLOBALHOOK = 1429, E_BADHANDLE = 6, E_SMALL = 122, E_BADWND = 1400 };

/* ── time, last input ── */
/* GetTickCount: the clock Mono's Environment.TickCount reads */
static DWORD tick(void) {
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC_COARSE, &ts);
    return (DWORD)(ts.tv_sec * 1000 + ts.tv_nsec / 1000000);
}
static DWORD lastInput;
__attribute__((constructor)) static void init(void) { lastInput = tick(); }

/* ── X: one connection of our own, used under xmu ── */
static pthread_mutex_t xmu = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;
static int xtried, xerr;
static XErrorHandler prevEh;
static int (*fakeButton)(Display *, unsigned, Bool, unsigned long);
static POINT cursor;

static int onXError(Display *d, XErrorEvent *e) {
    if (d == dpy) { xerr = e->error_code; return 0; }
    return prevEh ? prevEh(d, e) : 0;   /* Mono's own connection keeps its handler */
}
static Display *X(void) {
    if (!xtried) {
        xtried = 1;
        if ((dpy = XOpenDisplay(NULL))) {
            prevEh = XSetErrorHandler(onXError);
            void *xt = dlopen("libXtst.so.6", RTLD_NOW);
            if (xt) fakeButton = (int (*)(Display *, unsigned, Bool, unsigned long))dlsym(xt, "XTestFakeButtonEvent");
        }
    }
    return dpy;
}
#define ROOT DefaultRootWindow(dpy)

/* ── kernel32: debuggers, LocalFree ── */
static int tracerOf(pid_t pid, pid_t *ppid) {
    char path[64], line[256];
    int t = 0;
    snprintf(path, sizeof path, "/proc/%d/status", (int)pid);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    while (fgets(line, sizeof line, f)) {
        sscanf(line, "TracerPid: %d", &t);
        if (ppid) sscanf(line, "PPid: %d", ppid);
    }
    fclose(f);
    return t;
}

API BOOL IsDebuggerPresent(void) { return tracerOf(getpid(), NULL) != 0; }

API BOOL CheckRemoteDebuggerPresent(void *process, BOOL *present) {
    if (!present) { errno = E_BADARG; return 0; }
    BOOL any = process == (void *)-1 && IsDebuggerPresent();   /* GetCurrentProcess() */
    DIR *d = process == (void *)-1 ? NULL : opendir("/proc");
    for (struct dirent *e; d && !any && (e = readdir(d));) {
        pid_t pid = atoi(e->d_name), pp = 0;
        if (pid > 0 && tracerOf(pid, &pp) && pp == getpid()) any = 1;
    }
    if (d) closedir(d);
    *present = any;
    return 1;
}

API void *LocalFree(void *p) { free(p); return NULL; }

/* ── user32: cursor, idle time, window moves ── */
API BOOL GetCursorPos(POINT *p) {
    if (!p) { errno = E_BADARG; return 0; }
    pthread_mutex_lock(&xmu);
    Window r, c;
    int rx, ry, wx, wy;
    unsigned m;
    if (X() && XQueryPointer(dpy, ROOT, &r, &c, &rx, &ry, &wx, &wy, &m)) cursor = (POINT){rx, ry};
    *p = cursor;
    pthread_mutex_unlock(&xmu);
    return 1;
}

API BOOL SetCursorPos(int x, int y) {
    pthread_mutex_lock(&xmu);
    cursor = (POINT){x, y};
    if (X()) {
        XWarpPointer(dpy, None, ROOT, 0, 0, 0, 0, x, y);
        XSync(dpy, False);   /* so a query on another connection already sees it */
    }
    pthread_mutex_unlock(&xmu);
    return 1;
}

typedef struct { UINT cbSize; DWORD dwTime; } LASTINPUTINFO;
API BOOL GetLastInputInfo(LASTINPUTINFO *li) {
    if (!li || li->cbSize != sizeof *li) { errno = E_BADARG; return 0; }
    DWORD now = tick(), t = lastInput;
    int ev, er;
    pthread_mutex_lock(&xmu);
    if (X() && XScreenSaverQueryExtension(dpy, &ev, &er)) {
        XScreenSaverInfo *i = XScreenSaverAllocInfo();
        if (i && XScreenSaverQueryInfo(dpy, ROOT, i) && (int32_t)(now - (DWORD)i->idle - t) > 0) t = now - (DWORD)i->idle;
        XFree(i);
    }
    pthread_mutex_unlock(&xmu);
    li->dwTime = (int32_t)(t - now) > 0 ? now : t;               /* never after the tick count */
    return 1;
}

API BOOL ReleaseCapture(void) {
    pthread_mutex_lock(&xmu);
    if (X()) { XUngrabPointer(dpy, CurrentTime); XFlush(dpy); }
    pthread_mutex_unlock(&xmu);
    return 1;
}

/* The window the window manager manages: the ancestor with WM_STATE, else the one below the root. */
static Window topOf(Window w) {
    Atom wmState = XInternAtom(dpy, "WM_STATE", False);
    for (xerr = 0; w && !xerr;) {
        Atom type = None;
        int fmt;
        unsigned long n, left;
        unsigned char *data = NULL;
        if (XGetWindowProperty(dpy, w, wmState, 0, 0, False, AnyPropertyType, &type, &fmt, &n, &left, &data) == Success && data) XFree(data);
        Window r, parent, *kids = NULL;
        unsigned nk;
        if (type != None || !XQueryTree(dpy, w, &r, &parent, &kids, &nk)) return type != None ? w : 0;
        if (kids) XFree(kids);
        if (parent == r) return w;
        w = parent;
    }
    return 0;
}

/* Only the caption drag (WM_NCLBUTTONDOWN with HTCAPTION) means something here: the window
 * manager is asked to move the window, as Windows runs its move loop. Other messages answer 0. */
API LRESULT SendMessage(HWND h, UINT msg, WPARAM w, LPARAM l) {
    (void)l;
    if (msg != 0xA1 || w != 2) return 0;
    pthread_mutex_lock(&xmu);
    Window top, r, c;
    int rx, ry, wx, wy;
    unsigned m;
    if (X() && (top = topOf((Window)h)) && XQueryPointer(dpy, ROOT, &r, &c, &rx, &ry, &wx, &wy, &m)) {
        XEvent e = {0};
        e.xclient.type = ClientMessage;
        e.xclient.window = top;
        e.xclient.message_type = XInternAtom(dpy, "_NET_WM_MOVERESIZE", False);
        e.xclient.format = 32;
        long v[5] = {rx, ry, 8 /* move */, Button1, 1};
        memcpy(e.xclient.data.l, v, sizeof v);
        XUngrabPointer(dpy, CurrentTime);
        XSendEvent(dpy, ROOT, False, SubstructureRedirectMask | SubstructureNotifyMask, &e);
        XSync(dpy, False);
    }
    pthread_mutex_unlock(&xmu);
    return 0;
}

/* pid of the X client that made window w, through X-Resource's QueryClientIds (libXRes spoken by hand). */
static DWORD clientPid(Window w) {
    int op, ev, er;
    DWORD pid = 0;
    if (!w || !XQueryExtension(dpy, "X-Resource", &op, &ev, &er)) return 0;
    xXResQueryClientIdsReq *req;
    xXResQueryClientIdsReply rep;
    LockDisplay(dpy);
    GetReq(XResQueryClientIds, req);
    req->reqType = op;
    req->XResReqType = X_XResQueryClientIds;
    req->numSpecs = 1;
    req->length += sz_xXResClientIdSpec / 4;
    xXResClientIdSpec spec = {(CARD32)w, X_XResLocalClientPIDMask};
    Data(dpy, (char *)&spec, sz_xXResClientIdSpec);
    if (_XReply(dpy, (xReply *)&rep, 0, xFalse)) {
        CARD32 left = rep.length * 4, v[3], val;
        for (CARD32 i = 0; i < rep.numIds && left >= 12; i++) {
            _XRead(dpy, (char *)v, 12);
            left -= 12;
            for (CARD32 k = 0; k < v[2] / 4 && left >= 4; k++, left -= 4) {
                _XRead(dpy, (char *)&val, 4);
                if (v[1] & X_XResLocalClientPIDMask) pid = val;
            }
        }
        if (left) _XEatDataWords(dpy, left / 4);
    }
    UnlockDisplay(dpy);
    SyncHandle();
    return pid;
}

/* ── user32: hooks, message-only windows, raw input, message queues ── */
typedef struct { int hook; MSG m; MSLLHOOKSTRUCT ll; } Item;   /* hook > 0: a call of that hook */
typedef struct { pid_t tid; int head, n; Item q[QN]; } Queue;
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static Queue queues[NQ];
static struct { HOOKPROC proc; pid_t tid; } hooks[NH];         /* HHOOK = index + 1 */
static pid_t wins[NW];                                          /* HWND = WBASE + index; owner thread */
static HWND rawTarget;
static struct { uint32_t id; RAWINPUT r; } raws[NR];            /* HRAWINPUT = id */
static uint32_t rawNext = 1;

static int alive(pid_t tid) {
    char p[64];
    snprintf(p, sizeof p, "/proc/self/task/%d", (int)tid);
    return access(p, F_OK) == 0;
}
static Queue *queueOf(pid_t tid, int make) {
    Queue *spare = NULL;
    for (int i = 0; i < NQ; i++) {
        if (queues[i].tid == tid) return &queues[i];
        if (!spare && (!queues[i].tid || !alive(queues[i].tid))) spare = &queues[i];
    }
    if (!make || !spare) return NULL;
    spare->tid = tid;
    spare->head = spare->n = 0;
    return spare;
}
static void push(pid_t tid, const Item *it) {
    Queue *q = queueOf(tid, 1);
    if (!q) return;
    if (q->n == QN) { q->head = (q->head + 1) % QN; q->n--; }   /* a thread that never pumps loses its oldest */
    q->q[(q->head + q->n++) % QN] = *it;
}
/* Drops the items of one hook or one window from a thread's queue. */
static void drop(pid_t tid, int hook, HWND wnd) {
    Queue *q = queueOf(tid, 0);
    if (!q) return;
    int n = 0;
    for (int i = 0; i < q->n; i++) {
        Item it = q->q[(q->head + i) % QN];
        if (hook ? it.hook != hook : (it.hook || it.m.hwnd != wnd)) q->q[(q->head + n++) % QN] = it;
    }
    q->n = n;
}
static int winIndex(HWND h) { return h >= WBASE && h < WBASE + NW && wins[h - WBASE] ? (int)(h - WBASE) : -1; }

API void *SetWindowsHookExW(int id, HOOKPROC proc, void *mod, DWORD thread) {
    (void)mod;
    if (id != 14) { errno = E_HOOKID; return NULL; }           /* WH_MOUSE_LL only */
    if (thread) { errno = E_GLOBALHOOK; return NULL; }
    if (!proc) { errno = E_BADARG; return NULL; }
    pthread_mutex_lock(&mu);
    int i = 0;
    while (i < NH && hooks[i].proc) i++;
    if (i < NH) { hooks[i].proc = proc; hooks[i].tid = gettid(); }
    pthread_mutex_unlock(&mu);
    if (i == NH) { errno = E_NOTSUP; return NULL; }
    return (void *)(intptr_t)(i + 1);
}

API BOOL UnhookWindowsHookEx(void *h) {
    int i = (int)(intptr_t)h - 1;
    pthread_mutex_lock(&mu);
    BOOL ok = i >= 0 && i < NH && hooks[i].proc;
    if (ok) { drop(hooks[i].tid, i + 1, 0); hooks[i].proc = NULL; hooks[i].tid = 0; }
    pthread_mutex_unlock(&mu);
    if (!ok) errno = E_BADHOOK;
    return ok;
}

/* Every hook gets each event on its own thread, so there is no next hook to call. */
API LRESULT CallNextHookEx(void *h, int code, WPARAM w, LPARAM l) { (void)h; (void)code; (void)w; (void)l; return 0; }

API HWND CreateWindowExW(DWORD ex, const void *cls, const void *name, DWORD style, int x, int y, int w, int h,
                         HWND parent, void *menu, void *inst, void *param) {
    (void)ex; (void)cls; (void)name; (void)style; (void)x; (void)y; (void)w; (void)h; (void)menu; (void)inst; (void)param;
    if (parent != -3) { errno = E_NOTSUP; return 0; }          /* HWND_MESSAGE only: the UI windows are Mono's */
    pthread_mutex_lock(&mu);
    int i = 0;
    while (i < NW && wins[i]) i++;
    if (i < NW) wins[i] = gettid();
    pthread_mutex_unlock(&mu);
    if (i == NW) { errno = E_NOTSUP; return 0; }
    return WBASE + i;
}

API BOOL DestroyWindow(HWND h) {
    pthread_mutex_lock(&mu);
    int i = winIndex(h);
    if (i >= 0) {
        drop(wins[i], 0, h);
        wins[i] = 0;
        if (rawTarget == h) rawTarget = 0;
    }
    pthread_mutex_unlock(&mu);
    if (i < 0) errno = E_BADWND;
    return i >= 0;
}

API BOOL RegisterRawInputDevices(const RAWINPUTDEVICE *d, UINT n, UINT cb) {
    if (!d || cb != sizeof *d) { errno = E_BADARG; return 0; }
    pthread_mutex_lock(&mu);
    BOOL ok = 1;
    for (UINT i = 0; i < n && ok; i++) {
        if (d[i].page != 1 || d[i].usage != 2) continue;        /* only the mouse has input here */
        if (d[i].flags & 1) rawTarget = 0;                       /* RIDEV_REMOVE */
        else if ((d[i].flags & 0x100) && winIndex(d[i].target) < 0) ok = 0;   /* INPUTSINK needs a window */
        else rawTarget = d[i].target;
    }
    pthread_mutex_unlock(&mu);
    if (!ok) errno = E_BADARG;
    return ok;
}

API UINT GetRawInputData(uintptr_t h, UINT cmd, void *data, UINT *size, UINT hdr) {
    if (!size || hdr != sizeof(RAWINPUTHEADER) || (cmd != 0x10000003 && cmd != 0x10000005)) { errno = E_BADARG; return (UINT)-1; }
    UINT need = cmd == 0x10000005 ? sizeof(RAWINPUTHEADER) : sizeof(RAWINPUT);
    pthread_mutex_lock(&mu);
    UINT r = (UINT)-1;
    if (!h || raws[h % NR].id != h) errno = E_BADHANDLE;
    else if (!data) { *size = need; r = 0; }
    else if (*size < need) { *size = need; errno = E_SMALL; }
    else { memcpy(data, &raws[h % NR].r, need); r = need; }
    pthread_mutex_unlock(&mu);
    return r;
}

/* Runs the pending hook calls of this thread, then hands out its next message. */
API BOOL PeekMessageW(MSG *out, HWND hwnd, UINT lo, UINT hi, UINT remove) {
    pid_t me = gettid();
    for (;;) {
        pthread_mutex_lock(&mu);
        Queue *q = queueOf(me, 0);
        if (!q || !q->n) { pthread_mutex_unlock(&mu); return 0; }
        Item it = q->q[q->head];
        if (it.hook) {
            q->head = (q->head + 1) % QN;
            q->n--;
            HOOKPROC p = hooks[it.hook - 1].tid == me ? hooks[it.hook - 1].proc : NULL;
            pthread_mutex_unlock(&mu);
            if (p) p(0 /* HC_ACTION */, it.m.message, (LPARAM)&it.ll);
            continue;
        }
        BOOL ok = (!hwnd || hwnd == it.m.hwnd) && ((!lo && !hi) || (it.m.message >= lo && it.m.message <= hi));
        if (ok) {
            *out = it.m;
            if (remove & 1) { q->head = (q->head + 1) % QN; q->n--; }
        }
        pthread_mutex_unlock(&mu);
        return ok;
    }
}

/* A message-only window's procedure is DefWindowProc; for WM_INPUT that frees the raw input. */
API LRESULT DispatchMessageW(const MSG *m) {
    if (m && m->message == WM_INPUT) {
        pthread_mutex_lock(&mu);
        uint32_t id = (uint32_t)m->lParam;
        if (id && raws[id % NR].id == id) raws[id % NR].id = 0;
        pthread_mutex_unlock(&mu);
    }
    return 0;
}

API HWND GetForegroundWindow(void) {
    Window f = 0, r, c = 0;
    int rev, rx, ry, wx, wy;
    unsigned m;
    pthread_mutex_lock(&xmu);
    if (X()) {
        XGetInputFocus(dpy, &f, &rev);
        /* focus that follows the pointer belongs to the top window under it */
        if ((f == None || f == PointerRoot || f == ROOT) && XQueryPointer(dpy, ROOT, &r, &c, &rx, &ry, &wx, &wy, &m)) f = c;
    }
    pthread_mutex_unlock(&xmu);
    return (HWND)f;
}

/* The thread id is the client's main thread, whose id is its pid on Linux. */
API DWORD GetWindowThreadProcessId(HWND h, DWORD *pid) {
    DWORD p = 0;
    pthread_mutex_lock(&mu);
    if (winIndex(h) >= 0) p = getpid();
    pthread_mutex_unlock(&mu);
    if (!p && h) {
        pthread_mutex_lock(&xmu);
        if (X()) p = clientPid((Window)h);
        pthread_mutex_unlock(&xmu);
    }
    if (pid) *pid = p;
    if (!p) errno = E_BADWND;
    return p;
}

/* One MOUSEINPUT: the pointer moves, then each button or wheel flag becomes one hook call; the
 * whole input is one raw input record. */
static void mouse(const MOUSEINPUT *mi) {
    static const struct { DWORD flag; UINT msg; uint16_t raw; int button; } map[] = {
        {0x2, 0x201, 0x1, 1}, {0x4, 0x202, 0x2, -1}, {0x8, 0x204, 0x4, 3}, {0x10, 0x205, 0x8, -3},
        {0x20, 0x207, 0x10, 2}, {0x40, 0x208, 0x20, -2}, {0x80, 0x20B, 0x40, 8}, {0x100, 0x20C, 0x80, -8},
        {0x800, 0x20A, 0x400, 4}, {0x1000, 0x20E, 0x800, 6}};
    DWORD t = mi->time ? mi->time : tick();
    POINT p;
    GetCursorPos(&p);
    if (mi->flags & 0x1) {                                       /* MOUSEEVENTF_MOVE */
        int w = 65536, h = 65536;
        pthread_mutex_lock(&xmu);
        if (X()) { w = DisplayWidth(dpy, DefaultScreen(dpy)); h = DisplayHeight(dpy, DefaultScreen(dpy)); }
        pthread_mutex_unlock(&xmu);
        if (mi->flags & 0x8000) { p.x = (int)((int64_t)mi->dx * w / 65536); p.y = (int)((int64_t)mi->dy * h / 65536); }
        else { p.x += mi->dx; p.y += mi->dy; }
        SetCursorPos(p.x, p.y);
        GetCursorPos(&p);
    }
    RAWINPUT raw = {{0, sizeof(RAWINPUT), 0, 0}, {0}};
    raw.m.flags = mi->flags & 0x8000 ? 1 : 0;
    raw.m.lastX = mi->flags & 0x1 ? mi->dx : 0;
    raw.m.lastY = mi->flags & 0x1 ? mi->dy : 0;
    raw.m.extra = (DWORD)mi->extra;
    Item calls[11];
    int n = 0;
    if (mi->flags & 0x1) calls[n++] = (Item){0, {0, WM_MOUSEMOVE, 0, 0, 0, {0, 0}, 0}, {p, 0, 1, t, mi->extra}};
    for (size_t i = 0; i < sizeof map / sizeof *map; i++) {
        if (!(mi->flags & map[i].flag)) continue;
        int xb = mi->mouseData == 2, wheel = map[i].flag >= 0x800, neg = (int16_t)mi->mouseData < 0;   /* xb: XBUTTON2 */
        DWORD data = wheel || (map[i].flag & 0x180) ? mi->mouseData << 16 : 0;
        calls[n++] = (Item){0, {0, map[i].msg, 0, 0, 0, {0, 0}, 0}, {p, data, 1 /* LLMHF_INJECTED */, t, mi->extra}};
        raw.m.buttonFlags |= map[i].flag & 0x180 ? map[i].raw << (xb * 2) : map[i].raw;
        if (wheel) raw.m.buttonData = (uint16_t)mi->mouseData;
        int b = map[i].button;
        pthread_mutex_lock(&xmu);
        if (X() && fakeButton) {
            if (wheel) {                                         /* a wheel notch is a press and release of 4/5 or 6/7 */
                int xbtn = b == 4 ? 4 + neg : 7 - neg;
                fakeButton(dpy, xbtn, True, 0);
                fakeButton(dpy, xbtn, False, 0);
            } else fakeButton(dpy, (b < 0 ? -b : b) + (abs(b) == 8 ? xb : 0), b > 0, 0);
            XFlush(dpy);
        }
        pthread_mutex_unlock(&xmu);
    }
    pthread_mutex_lock(&mu);
    lastInput = tick();
    for (int h = 0; h < NH; h++)
        for (int i = 0; hooks[h].proc && i < n; i++) { calls[i].hook = h + 1; push(hooks[h].tid, &calls[i]); }
    int w = winIndex(rawTarget);
    if (w >= 0) {
        uint32_t id = rawNext++;
        if (!id) id = rawNext++;
        raws[id % NR].id = id;
        raws[id % NR].r = raw;
        Item it = {0, {rawTarget, WM_INPUT, 0 /* RIM_INPUT */, id, t, p, 0}, {{0, 0}, 0, 0, 0, 0}};
        push(wins[w], &it);
    }
    pthread_mutex_unlock(&mu);
}

API UINT SendInput(UINT n, const INPUT *in, int cb) {
    if (!in || cb != sizeof(INPUT)) { errno = E_BADARG; return 0; }
    UINT done = 0;
    for (; done < n && in[done].type == 0; done++) mouse(&in[done].u.mi);
    if (done < n) errno = E_NOTSUP;                              /* keyboard and hardware input are not delivered */
    return done;
}

/* ── crypt32: DPAPI for the current user ── */
static const unsigned char MAGIC[4] = {'W', 'D', 'P', '1'};
enum { HEAD = 4 + 12 + 16 };                                     /* magic, nonce, tag, then the ciphertext */

static int userKey(unsigned char k[32]) {
    char path[600];
    const char *home = getenv("HOME");
    snprintf(path, sizeof path, "%s/.local/share/win32-stand-in/dpapi.key", home && *home ? home : "/tmp");
    for (int tries = 0; tries < 2; tries++) {
        int fd = open(path, O_RDONLY);
        if (fd >= 0) { int ok = read(fd, k, 32) == 32; close(fd); return ok; }
        for (char *s = strchr(path + 1, '/'); s; s = strchr(s + 1, '/')) { *s = 0; mkdir(path, 0700); *s = '/'; }
        if ((fd = open(path, O_WRONLY | O_CREAT | O_EXCL, 0600)) < 0) continue;   /* made by another process just now */
        int ok = RAND_bytes(k, 32) == 1 && write(fd, k, 32) == 32;
        close(fd);
        return ok;
    }
    return 0;
}

static BOOL gcm(int enc, const BLOB *in, const BLOB *entropy, BLOB *out) {
    unsigned char key[32];
    if (!in || !out || (!in->pb && in->cb)) { errno = E_BADARG; return 0; }
    if (!enc && (in->cb < HEAD || memcmp(in->pb, MAGIC, 4))) { errno = E_BADDATA; return 0; }
    if (!userKey(key)) { errno = E_BADDATA; return 0; }
    size_t n = enc ? in->cb : in->cb - HEAD;
    unsigned char *o = malloc((enc ? n + HEAD : n) + 1), *iv, *tag, *dst;
    const unsigned char *src;
    if (enc) { memcpy(o, MAGIC, 4); RAND_priv_bytes(o + 4, 12); iv = o + 4; tag = o + 16; src = in->pb; dst = o + HEAD; }
    else { iv = in->pb + 4; tag = in->pb + 16; src = in->pb + HEAD; dst = o; }
    EVP_CIPHER_CTX *c = EVP_CIPHER_CTX_new();
    int len, ok = c && EVP_CipherInit_ex(c, EVP_aes_256_gcm(), NULL, key, iv, enc)
        && EVP_CipherUpdate(c, NULL, &len, MAGIC, 4)
        && (!entropy || !entropy->cb || EVP_CipherUpdate(c, NULL, &len, entropy->pb, (int)entropy->cb))
        && (!n || EVP_CipherUpdate(c, dst, &len, src, (int)n))
        && (enc || EVP_CIPHER_CTX_ctrl(c, EVP_CTRL_GCM_SET_TAG, 16, tag))
        && EVP_CipherFinal_ex(c, dst + n, &len)
        && (!enc || EVP_CIPHER_CTX_ctrl(c, EVP_CTRL_GCM_GET_TAG, 16, tag));
    EVP_CIPHER_CTX_free(c);
    OPENSSL_cleanse(key, sizeof key);
    if (!ok) { free(o); errno = E_BADDATA; return 0; }
    out->cb = (DWORD)(enc ? n + HEAD : n);
    out->pb = o;
    return 1;
}

/* The description is not kept; the output is freed with LocalFree. */
API BOOL CryptProtectData(const BLOB *in, const void *desc, const BLOB *entropy, void *r, void *prompt, DWORD flags, BLOB *out) {
    (void)desc; (void)r; (void)prompt; (void)flags;
    return gcm(1, in, entropy, out);
}

API BOOL CryptUnprotectData(const BLOB *in, void **desc, const BLOB *entropy, void *r, void *prompt, DWORD flags, BLOB *out) {
    (void)r; (void)prompt; (void)flags;
    if (desc) *desc = NULL;
    return gcm(0, in, entropy, out);
}

/* ── ole32 ── Mono's __ComObject passes the GUIDs by value, so no argument is read. */
API int32_t CoCreateInstance(void) { return (int32_t)0x80040154; }   /* REGDB_E_CLASSNOTREG */
