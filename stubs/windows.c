/* libwindows.so: a stand-in for the Windows calls (user32, gdi32, dwmapi,
 * Magnification, powrprof, kernel32, ntdll) the program makes, for running it
 * under Mono off Windows, where Mono's dllmap sends those DLLs here.  It keeps
 * its own "system" state (display modes, gamma, colour effect, power plan,
 * mouse settings...) in the process; other processes' windows come from the
 * X server.  Every call that changes state logs one line to stderr. */
#include <X11/XKBlib.h>
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <X11/Xatom.h>
#include <X11/extensions/XRes.h>
#include <ctype.h>
#include <dlfcn.h>
#include <limits.h>
#include <poll.h>
#include <pthread.h>
#include <stdarg.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

typedef int32_t BOOL;
typedef uint16_t WCHAR;
#define TRUE 1
#define FALSE 0

static void say(const char *fmt, ...)
{
    va_list ap;
    va_start(ap, fmt);
    fputs("windows: ", stderr);
    vfprintf(stderr, fmt, ap);
    fputc('\n', stderr);
    va_end(ap);
}

/* ---- strings ---- */

static char *narrow(const WCHAR *w, char *out, size_t n)
{
    size_t o = 0;
    if (!w) {
        snprintf(out, n, "(null)");
        return out;
    }
    for (; *w && o + 5 < n; w++) {
        uint32_t c = *w;
        if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++w - 0xDC00);
        int extra = c < 0x80 ? 0 : c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;
        out[o++] = extra ? (0xFF00 >> (extra + 1) & 0xFF) | c >> 6 * extra : c;
        while (extra--)
            out[o++] = 0x80 | (c >> 6 * extra & 63);
    }
    out[o] = 0;
    return out;
}

/* UTF-8 -> UTF-16 into out[n] (NUL-terminated, truncated); returns the full
 * length in WCHARs without the NUL.  Bad bytes become U+FFFD. */
static size_t widen(const char *s, WCHAR *out, size_t n)
{
    const unsigned char *p = (const unsigned char *)s;
    size_t o = 0;
    while (*p) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (c >= 0x80 && !more)
            c = 0xFFFD;
        else if (more)
            c &= 0x3F >> more;
        for (; more; more--, p++) {
            if ((*p & 0xC0) != 0x80) {
                c = 0xFFFD;
                break;
            }
            c = c << 6 | (*p & 63);
        }
        if (c >= 0x10000) {
            if (o + 1 < n)
                out[o] = 0xD800 + ((c - 0x10000) >> 10);
            o++;
            c = 0xDC00 + (c & 0x3FF);
        }
        if (o + 1 < n)
            out[o] = c;
        o++;
    }
    if (n)
        out[o < n ? o : n - 1] = 0;
    return o;
}

static int wide_is(const WCHAR *w, const char *s)
{
    char buf[256];
    return w && strcasecmp(narrow(w, buf, sizeof buf), s) == 0;
}

/* ---- our own X connection (never Mono's) ---- */

static Display *xd;
static int xd_tried;
static pthread_mutex_t xlock = PTHREAD_MUTEX_INITIALIZER;
static XErrorHandler x_prev;

static int grab_refused;

/* Xlib's error handler is process-wide: swallow errors on our connection
 * (windows vanish under us), hand the rest to whoever had it (Mono). */
static int x_error(Display *d, XErrorEvent *e)
{
    if (d == xd && e->error_code == BadAccess) /* another program holds a key we grab */
        grab_refused = 1;
    return d == xd || !x_prev ? 0 : x_prev(d, e);
}

static Display *x_begin(void)
{
    pthread_mutex_lock(&xlock);
    if (!xd_tried) {
        xd_tried = 1;
        xd = XOpenDisplay(NULL);
    }
    if (!xd) {
        pthread_mutex_unlock(&xlock);
        return NULL;
    }
    x_prev = XSetErrorHandler(x_error);
    return xd;
}

static void x_end(void)
{
    XSync(xd, False);
    XSetErrorHandler(x_prev);
    pthread_mutex_unlock(&xlock);
}

/* ---- monitors and display modes ---- */

typedef struct {
    uint32_t w, h, bpp, hz, fixed;
} Mode;

typedef struct {
    char name[32];
    int32_t x, y;
    Mode own, cur, modes[96];
    int nmodes;
    WCHAR ramp[768];
} Monitor;

static Monitor mons[16];
static int nmons;

static void add_size(Monitor *m, uint32_t w, uint32_t h)
{
    static const uint32_t rates[] = { 60, 75, 120, 144 };
    for (int i = 0; i < 4; i++)
        m->modes[m->nmodes++] = (Mode){ w, h, 32, rates[i], 0 };
}

static void add_monitor(const char *name, int x, int y, uint32_t w, uint32_t h)
{
    static const uint16_t sizes[][2] = {
        { 640, 480 }, { 800, 600 }, { 1024, 768 }, { 1152, 864 }, { 1280, 720 },
        { 1280, 800 }, { 1280, 960 }, { 1280, 1024 }, { 1360, 768 }, { 1366, 768 },
        { 1440, 900 }, { 1600, 900 }, { 1600, 1200 }, { 1680, 1050 }, { 1920, 1080 },
        { 1920, 1200 }, { 2560, 1080 }, { 2560, 1440 }, { 3440, 1440 }, { 3840, 2160 },
    };
    Monitor *m = &mons[nmons++];
    int own_listed = 0;
    snprintf(m->name, sizeof m->name, "%s", name);
    m->x = x;
    m->y = y;
    m->own = m->cur = (Mode){ w, h, 32, 60, 0 };
    for (int i = 0; i < 20; i++) {
        uint32_t sw = sizes[i][0], sh = sizes[i][1];
        if (!own_listed && (w < sw || (w == sw && h <= sh)))
            add_size(m, w, h), own_listed = 1; /* keep the list sorted */
        if (sw <= w && sh <= h && !(sw == w && sh == h))
            add_size(m, sw, sh);
    }
    if (!own_listed)
        add_size(m, w, h);
    for (int i = 0; i < 256; i++)
        m->ramp[i] = m->ramp[256 + i] = m->ramp[512 + i] = i * 257;
}

typedef struct {
    int screen_number;
    short x_org, y_org, width, height;
} XineramaScreenInfo;

/* Mono's Screen.AllScreens: each Xinerama screen is "Display <n>"; without
 * Xinerama one "Mono MWF Primary Display" the size of the root window. */
static void add_x_monitors(Display *d)
{
    void *lib = dlopen("libXinerama.so.1", RTLD_LAZY);
    Bool (*active)(Display *) = lib ? dlsym(lib, "XineramaIsActive") : NULL;
    XineramaScreenInfo *(*query)(Display *, int *) = lib ? dlsym(lib, "XineramaQueryScreens") : NULL;
    XineramaScreenInfo *s = NULL;
    int n = 0;
    if (active && query && active(d))
        s = query(d, &n);
    for (int i = 0; i < n && i < 16; i++) {
        char name[32];
        snprintf(name, sizeof name, "Display %d", s[i].screen_number);
        add_monitor(name, s[i].x_org, s[i].y_org, s[i].width, s[i].height);
    }
    if (s)
        XFree(s);
    if (!nmons)
        add_monitor("Mono MWF Primary Display", 0, 0, DisplayWidth(d, DefaultScreen(d)),
                    DisplayHeight(d, DefaultScreen(d)));
}

static void monitors_probe(void)
{
    Display *d = x_begin();
    if (!d) {
        add_monitor("Display 0", 0, 0, 1920, 1080);
        return;
    }
    add_x_monitors(d);
    x_end();
}

static Monitor *monitor_named(const WCHAR *device)
{
    static pthread_once_t once = PTHREAD_ONCE_INIT;
    pthread_once(&once, monitors_probe);
    if (!device)
        return &mons[0];
    for (int i = 0; i < nmons; i++)
        if (wide_is(device, mons[i].name))
            return &mons[i];
    return NULL;
}

typedef struct {
    WCHAR dmDeviceName[32];
    uint16_t dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
    uint32_t dmFields;
    int32_t dmPositionX, dmPositionY;
    uint32_t dmDisplayOrientation, dmDisplayFixedOutput;
    int16_t dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
    WCHAR dmFormName[32];
    uint16_t dmLogPixels;
    uint32_t dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
    uint32_t dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2;
    uint32_t dmPanningWidth, dmPanningHeight;
} DEVMODEW;
_Static_assert(sizeof(DEVMODEW) == 220, "DEVMODEW is 220 bytes");
_Static_assert(offsetof(DEVMODEW, dmBitsPerPel) == 168, "DEVMODEW layout");
_Static_assert(offsetof(DEVMODEW, dmDisplayFrequency) == 184, "DEVMODEW layout");

#define DM_POSITION 0x20
#define DM_BITSPERPEL 0x40000
#define DM_PELSWIDTH 0x80000
#define DM_PELSHEIGHT 0x100000
#define DM_DISPLAYFREQUENCY 0x400000
#define DM_DISPLAYFIXEDOUTPUT 0x20000000
#define CDS_UPDATEREGISTRY 1
#define CDS_TEST 2
#define CDS_FULLSCREEN 4
#define DISP_CHANGE_BADMODE (-2)
#define DISP_CHANGE_BADPARAM (-5)

static const char *fixed_name(uint32_t f)
{
    return f == 1 ? "stretch" : f == 2 ? "center" : "default";
}

BOOL EnumDisplaySettingsW(const WCHAR *device, int32_t mode, DEVMODEW *dm)
{
    Monitor *m = monitor_named(device);
    const Mode *md = NULL;
    if (!m || !dm)
        return FALSE;
    if (mode == -1) /* ENUM_CURRENT_SETTINGS */
        md = &m->cur;
    else if (mode == -2) /* ENUM_REGISTRY_SETTINGS */
        md = &m->own;
    else if (mode >= 0 && mode < m->nmodes)
        md = &m->modes[mode];
    if (!md)
        return FALSE;
    memset(dm, 0, sizeof *dm);
    widen(m->name, dm->dmDeviceName, 32);
    dm->dmSpecVersion = 0x0401;
    dm->dmSize = sizeof *dm;
    dm->dmFields = DM_BITSPERPEL | DM_PELSWIDTH | DM_PELSHEIGHT | DM_DISPLAYFREQUENCY |
                   DM_POSITION | DM_DISPLAYFIXEDOUTPUT;
    dm->dmPositionX = m->x;
    dm->dmPositionY = m->y;
    dm->dmDisplayFixedOutput = md->fixed;
    dm->dmBitsPerPel = md->bpp;
    dm->dmPelsWidth = md->w;
    dm->dmPelsHeight = md->h;
    dm->dmDisplayFrequency = md->hz;
    return TRUE;
}

static int driver_has(const Monitor *m, const Mode *want)
{
    for (int i = 0; i < m->nmodes; i++) {
        const Mode *md = &m->modes[i];
        if (md->w == want->w && md->h == want->h && md->bpp == want->bpp && md->hz == want->hz)
            return 1;
    }
    return 0;
}

int32_t ChangeDisplaySettingsExW(const WCHAR *device, const DEVMODEW *dm, void *hwnd,
                                 uint32_t flags, void *param)
{
    Monitor *m = monitor_named(device);
    if (!m)
        return DISP_CHANGE_BADPARAM;
    Mode want = dm ? m->cur : m->own;
    uint32_t f = dm ? dm->dmFields : 0;
    if (f & DM_PELSWIDTH)
        want.w = dm->dmPelsWidth;
    if (f & DM_PELSHEIGHT)
        want.h = dm->dmPelsHeight;
    if (f & DM_BITSPERPEL)
        want.bpp = dm->dmBitsPerPel;
    if ((f & DM_DISPLAYFREQUENCY) && dm->dmDisplayFrequency > 1) /* 0, 1: "default rate" */
        want.hz = dm->dmDisplayFrequency;
    if (f & DM_DISPLAYFIXEDOUTPUT)
        want.fixed = dm->dmDisplayFixedOutput;
    if (!driver_has(m, &want) || want.fixed > 2)
        return DISP_CHANGE_BADMODE;
    if (flags & CDS_TEST)
        return 0;
    m->cur = want;
    if (dm && (flags & CDS_UPDATEREGISTRY))
        m->own = want;
    say("ChangeDisplaySettingsEx %s -> %ux%u@%u %ubpp %s%s", m->name, want.w, want.h, want.hz,
        want.bpp, fixed_name(want.fixed),
        !dm ? " (registry mode back)" : flags & CDS_UPDATEREGISTRY ? " (saved)"
                                      : flags & CDS_FULLSCREEN ? " (fullscreen)" : "");
    return 0;
}

/* ---- gdi32: display DCs and gamma ramps ---- */

typedef struct {
    int used;
    Monitor *mon;
} DC;

static DC dcs[4096];

static Monitor *dc_monitor(void *hdc)
{
    uintptr_t off = (uintptr_t)hdc - (uintptr_t)dcs;
    if ((uintptr_t)hdc < (uintptr_t)dcs || off >= sizeof dcs || off % sizeof *dcs)
        return NULL;
    return ((DC *)hdc)->used ? ((DC *)hdc)->mon : NULL;
}

void *CreateDCW(const WCHAR *driver, const WCHAR *device, const WCHAR *output, void *init)
{
    if (driver && !wide_is(driver, "DISPLAY")) /* printers and such */
        return NULL;
    Monitor *m = device || driver ? monitor_named(device) : NULL;
    for (int i = 0; m && i < 4096; i++) {
        if (!dcs[i].used) {
            dcs[i] = (DC){ 1, m };
            say("CreateDC %s -> dc %d", m->name, i);
            return &dcs[i];
        }
    }
    return NULL;
}

BOOL DeleteDC(void *hdc)
{
    if (!dc_monitor(hdc))
        return FALSE;
    ((DC *)hdc)->used = 0;
    say("DeleteDC dc %td", (DC *)hdc - dcs);
    return TRUE;
}

BOOL SetDeviceGammaRamp(void *hdc, const uint16_t *ramp)
{
    Monitor *m = dc_monitor(hdc);
    if (!m || !ramp)
        return FALSE;
    memcpy(m->ramp, ramp, sizeof m->ramp);
    say("SetDeviceGammaRamp %s (r/g/b at 128: %u %u %u)", m->name, ramp[128], ramp[384], ramp[640]);
    return TRUE;
}

BOOL GetDeviceGammaRamp(void *hdc, uint16_t *ramp)
{
    Monitor *m = dc_monitor(hdc);
    if (!m || !ramp)
        return FALSE;
    memcpy(ramp, m->ramp, sizeof m->ramp);
    return TRUE;
}

/* ---- user32: messages, system parameters ---- */

/* Windows keeps registered names in a table every process shares, so two programs that register
 * one name get one number. Here each process works the number out from the name (case ignored,
 * as Windows does), which gives every process the same one. */
uint32_t RegisterWindowMessageW(const WCHAR *name)
{
    char buf[256];
    uint32_t hash = 2166136261u;
    if (!name || !*name)
        return 0;
    narrow(name, buf, sizeof buf);
    for (const char *c = buf; *c; c++)
        hash = (hash ^ (unsigned char)tolower(*c)) * 16777619u;
    say("RegisterWindowMessage \"%s\" -> 0x%X", buf, 0xC000 + hash % 0x4000);
    return 0xC000 + hash % 0x4000;
}

intptr_t SendMessageW(void *hwnd, int32_t msg, intptr_t wparam, const WCHAR *lparam)
{
    char buf[256];
    say("SendMessage hwnd %p msg 0x%X wParam %td lParam \"%s\" (not delivered)", hwnd, msg,
        wparam, narrow(lparam, buf, sizeof buf));
    return 0;
}

static int32_t mouse[3] = { 6, 10, 1 };
static BOOL client_area_animation = TRUE;

BOOL SystemParametersInfo(int32_t action, int32_t param, void *pv, int32_t win_ini)
{
    if (!pv)
        return FALSE;
    switch (action) {
    case 3: /* SPI_GETMOUSE */
        memcpy(pv, mouse, sizeof mouse);
        return TRUE;
    case 4: /* SPI_SETMOUSE */
        memcpy(mouse, pv, sizeof mouse);
        say("SystemParametersInfo SPI_SETMOUSE {%d, %d, %d} winIni %d", mouse[0], mouse[1],
            mouse[2], win_ini);
        return TRUE;
    case 0x1042: /* SPI_GETCLIENTAREAANIMATION */
        *(BOOL *)pv = client_area_animation;
        return TRUE;
    }
    return FALSE;
}

/* ---- user32: windows of all processes, from the X server ---- */

static Window toplevel(Display *d, Window w)
{
    for (;;) {
        Window root, parent, *kids;
        unsigned n;
        if (!XQueryTree(d, w, &root, &parent, &kids, &n))
            return None;
        if (kids)
            XFree(kids);
        if (w == root || parent == root)
            return w == root ? None : w;
        w = parent;
    }
}

/* Under a window manager a program's window sits in the manager's frame. Windows has no such
 * frames: the program's own window, the one the manager gave WM_STATE, stands for it. */
static Window find_client(Display *d, Window w, int depth)
{
    Atom type = None;
    int format;
    unsigned long count, left;
    unsigned char *prop = NULL;
    Window root, parent, *kids = NULL, found = None;
    unsigned n = 0;
    XGetWindowProperty(d, w, XInternAtom(d, "WM_STATE", False), 0, 0, False, AnyPropertyType,
                       &type, &format, &count, &left, &prop);
    if (prop)
        XFree(prop);
    if (type != None)
        return w;
    if (depth > 0 && XQueryTree(d, w, &root, &parent, &kids, &n))
        for (unsigned i = 0; i < n && found == None; i++)
            found = find_client(d, kids[i], depth - 1);
    if (kids)
        XFree(kids);
    return found;
}

static Window client(Display *d, Window top)
{
    Window c = top == None ? None : find_client(d, top, 2);
    return c != None ? c : top;
}

BOOL EnumWindows(BOOL (*cb)(void *, intptr_t), intptr_t lparam)
{
    Window *list = NULL;
    size_t n = 0;
    Display *d = cb ? x_begin() : NULL;
    if (!d)
        return FALSE;
    for (int s = 0; s < ScreenCount(d); s++) {
        Window root, parent, *kids;
        unsigned k;
        if (!XQueryTree(d, RootWindow(d, s), &root, &parent, &kids, &k) || !k)
            continue;
        list = realloc(list, (n + k) * sizeof *list);
        while (k) /* XQueryTree lists bottom first; Windows goes top first */
            list[n++] = client(d, kids[--k]);
        XFree(kids);
    }
    x_end();
    BOOL go = TRUE;
    for (size_t i = 0; i < n && go; i++) /* unlocked: the callback may call us */
        go = cb((void *)list[i], lparam) != 0;
    free(list);
    return go;
}

/* Mono posts a message to one of its windows as a client message of its own type to that
 * window, carrying the control's handle (the window inside it), the message and its two
 * parameters: other programs' Mono windows are reached the same way. */
static void post(Display *d, Window to, Window handle, uint32_t msg, uintptr_t wparam,
                 intptr_t lparam)
{
    XClientMessageEvent e = { ClientMessage };
    e.window = to;
    e.message_type = XInternAtom(d, "_SWF_PostMessageAtom", False);
    e.format = 32;
    e.data.l[0] = handle;
    e.data.l[1] = msg;
    e.data.l[2] = wparam;
    e.data.l[3] = lparam;
    XSendEvent(d, to, False, NoEventMask, (XEvent *)&e);
}

/* A message posted to HWND_BROADCAST (0xFFFF) goes to every top-level window. A message to one
 * window is not delivered. */
BOOL PostMessage(void *hwnd, uint32_t msg, uintptr_t wparam, intptr_t lparam)
{
    Window root, parent, *kids, *inner, top;
    unsigned k = 0, n;
    Display *d = (uintptr_t)hwnd == 0xFFFF ? x_begin() : NULL;
    if (!d)
        return TRUE;
    if (XQueryTree(d, DefaultRootWindow(d), &root, &parent, &kids, &k)) {
        for (unsigned i = 0; i < k; i++) {
            top = client(d, kids[i]);
            if (!XQueryTree(d, top, &root, &parent, &inner, &n))
                continue;
            post(d, top, n ? inner[0] : top, msg, wparam, lparam);
            if (inner)
                XFree(inner);
        }
        if (kids)
            XFree(kids);
    }
    say("PostMessage HWND_BROADCAST msg 0x%X to %u windows", msg, k);
    x_end();
    return TRUE;
}

/* ---- user32: hotkeys, grabbed on the X server ---- */

/* Windows delivers a registered hotkey whichever window is in front: WM_HOTKEY, with the id in
 * wParam and the modifiers and key in lParam, posted to the window that registered it. Here the
 * key is grabbed on the root window, also with Caps Lock and Num Lock (Mod2) on, and a thread
 * posts the message when it is pressed. A hotkey ends with its window, as on Windows. */
#define MOD_ALT 1
#define MOD_CONTROL 2
#define MOD_SHIFT 4
#define MOD_WIN 8
#define MOD_NOREPEAT 0x4000
#define WM_HOTKEY 0x312

typedef struct {
    Window hwnd;
    int32_t id, mods, vk, down;
    KeyCode code;
    unsigned state;
} Hotkey;

static Hotkey hotkeys[32];
static int nhotkeys;

static void hotkey_grab(Display *d, int i, Bool grab)
{
    static const unsigned locks[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };
    for (int l = 0; l < 4; l++) {
        if (grab)
            XGrabKey(d, hotkeys[i].code, hotkeys[i].state | locks[l], DefaultRootWindow(d), False,
                     GrabModeAsync, GrabModeAsync);
        else
            XUngrabKey(d, hotkeys[i].code, hotkeys[i].state | locks[l], DefaultRootWindow(d));
    }
}

/* With our connection held: a key press posts its WM_HOTKEY (once while held, for
 * MOD_NOREPEAT), a window's end drops its hotkeys. */
static void hotkey_events(Display *d)
{
    XEvent e;
    while (XPending(d)) {
        XNextEvent(d, &e);
        for (int i = 0; i < nhotkeys; i++) {
            if (e.type == DestroyNotify && e.xdestroywindow.window == hotkeys[i].hwnd) {
                hotkey_grab(d, i, False);
                hotkeys[i--] = hotkeys[--nhotkeys];
            } else if (e.type == KeyRelease && e.xkey.keycode == hotkeys[i].code) {
                hotkeys[i].down = 0;
            } else if (e.type == KeyPress && e.xkey.keycode == hotkeys[i].code &&
                       (e.xkey.state & (ShiftMask | ControlMask | Mod1Mask | Mod4Mask)) ==
                           hotkeys[i].state &&
                       !(hotkeys[i].down++ && (hotkeys[i].mods & MOD_NOREPEAT))) {
                post(d, hotkeys[i].hwnd, hotkeys[i].hwnd, WM_HOTKEY, hotkeys[i].id,
                     (hotkeys[i].vk << 16) | (hotkeys[i].mods & 0xF));
                say("WM_HOTKEY id %d to hwnd %p", hotkeys[i].id, (void *)hotkeys[i].hwnd);
            }
        }
    }
}

static void *hotkey_thread(void *unused)
{
    struct pollfd p = { ConnectionNumber(xd), POLLIN };
    for (;;) {
        poll(&p, 1, 100); /* also wakes for events another call has already read */
        if (x_begin()) {
            hotkey_events(xd);
            x_end();
        }
    }
    return NULL;
}

/* Only the function keys, which are what the program registers. */
BOOL RegisterHotKey(void *hwnd, int32_t id, int32_t mods, int32_t vk)
{
    static pthread_t thread;
    Display *d = vk >= 0x70 && vk <= 0x87 && nhotkeys < 32 ? x_begin() : NULL;
    if (!d)
        return FALSE;
    XSync(d, False);
    hotkey_events(d); /* windows that have ended give their keys back first */
    Hotkey *h = &hotkeys[nhotkeys];
    *h = (Hotkey){ (Window)hwnd, id, mods, vk, 0, XKeysymToKeycode(d, XK_F1 + vk - 0x70),
                   (mods & MOD_ALT ? Mod1Mask : 0) | (mods & MOD_CONTROL ? ControlMask : 0) |
                       (mods & MOD_SHIFT ? ShiftMask : 0) | (mods & MOD_WIN ? Mod4Mask : 0) };
    BOOL ok = h->code != 0;
    for (Hotkey *had = hotkeys; had < h; had++) /* this program has the keys already */
        ok &= had->code != h->code || had->state != h->state;
    if (ok) {
        grab_refused = 0;
        hotkey_grab(d, nhotkeys, True);
        XSync(d, False);
        ok = !grab_refused;
    }
    if (ok) {
        XSelectInput(d, (Window)hwnd, StructureNotifyMask);
        if (!nhotkeys++) {
            XkbSetDetectableAutoRepeat(d, True, NULL);
            pthread_create(&thread, NULL, hotkey_thread, NULL);
        }
    } else if (grab_refused) {
        hotkey_grab(d, nhotkeys, False);
    }
    say("RegisterHotKey hwnd %p id %d mods 0x%X vk 0x%X%s", hwnd, id, mods, vk,
        ok ? "" : " (refused: the keys are taken)");
    x_end();
    return ok;
}

static uint32_t xres_pid(Display *d, Window w)
{
    static int have = -1;
    XResClientIdSpec spec = { w, XRES_CLIENT_ID_PID_MASK };
    XResClientIdValue *ids = NULL;
    long n = 0;
    pid_t pid = 0;
    if (have < 0) {
        int ev, err, major = 0, minor = 0;
        have = XResQueryExtension(d, &ev, &err) && XResQueryVersion(d, &major, &minor) &&
               (major > 1 || (major == 1 && minor >= 2));
    }
    if (!have || XResQueryClientIds(d, 1, &spec, &n, &ids) != Success)
        return 0;
    for (long i = 0; i < n && pid <= 0; i++)
        pid = XResGetClientPid(&ids[i]);
    XResClientIdsDestroy(n, ids);
    return pid > 0 ? pid : 0;
}

static uint32_t net_wm_pid(Display *d, Window w)
{
    Atom type;
    int format;
    unsigned long count, left;
    unsigned char *prop = NULL;
    uint32_t pid = 0;
    if (XGetWindowProperty(d, w, XInternAtom(d, "_NET_WM_PID", False), 0, 1, False, XA_CARDINAL,
                           &type, &format, &count, &left, &prop) == Success &&
        prop && count == 1 && format == 32)
        pid = *(unsigned long *)prop;
    if (prop)
        XFree(prop);
    return pid;
}

uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *pid)
{
    XWindowAttributes a;
    uint32_t p = 0;
    Display *d = x_begin();
    if (d) {
        if (hwnd && XGetWindowAttributes(d, (Window)hwnd, &a)) /* XRes answers dead ids too */
            if (!(p = xres_pid(d, (Window)hwnd)))
                p = net_wm_pid(d, (Window)hwnd);
        x_end();
    }
    if (pid)
        *pid = p;
    return p; /* X has no threads to name: the pid stands in for the thread id */
}

BOOL IsWindowVisible(void *hwnd)
{
    XWindowAttributes a;
    BOOL visible = FALSE;
    Display *d = x_begin();
    if (d) {
        visible = hwnd && XGetWindowAttributes(d, (Window)hwnd, &a) && a.map_state == IsViewable;
        x_end();
    }
    return visible;
}

void *GetForegroundWindow(void)
{
    Window focus = None, top = None;
    int revert;
    Display *d = x_begin();
    if (!d)
        return NULL;
    XGetInputFocus(d, &focus, &revert);
    if (focus != None && focus != PointerRoot)
        top = client(d, toplevel(d, focus));
    x_end();
    return (void *)top;
}

/* ---- dwmapi ---- */

int32_t DwmSetWindowAttribute(void *hwnd, uint32_t attr, const void *value, uint32_t size)
{
    say("DwmSetWindowAttribute hwnd %p attr %u value %d (no DWM here)", hwnd, attr,
        value && size == 4 ? *(const int32_t *)value : 0);
    return 0;
}

/* ---- Magnification ---- */

static BOOL mag_ready;
static float effect[25] = { 1, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 1 };

BOOL MagInitialize(void)
{
    mag_ready = TRUE;
    say("MagInitialize");
    return TRUE;
}

BOOL MagUninitialize(void)
{
    for (int i = 0; i < 25; i++)
        effect[i] = i % 6 == 0;
    mag_ready = FALSE;
    say("MagUninitialize (colour effect back to identity)");
    return TRUE;
}

BOOL MagSetFullscreenColorEffect(const float *m)
{
    if (!mag_ready || !m)
        return FALSE;
    memcpy(effect, m, sizeof effect);
    say("MagSetFullscreenColorEffect diagonal %g %g %g, offsets %g %g %g", m[0], m[6], m[12],
        m[20], m[21], m[22]);
    return TRUE;
}

BOOL MagGetFullscreenColorEffect(float *m)
{
    if (!m)
        return FALSE;
    memcpy(m, effect, sizeof effect);
    return TRUE;
}

/* ---- powrprof ---- */

typedef struct {
    uint32_t d1;
    uint16_t d2, d3;
    uint8_t d4[8];
} GUID;

static const struct {
    GUID id;
    const char *name;
} plans[] = {
    { { 0x381b4222, 0xf694, 0x41f0, { 0x96, 0x85, 0xff, 0x5b, 0xb2, 0x60, 0xdf, 0x2e } }, "Balanced" },
    { { 0x8c5e7fda, 0xe8bf, 0x4a96, { 0x9a, 0x85, 0xa6, 0xe2, 0x3a, 0x8c, 0x63, 0x5c } }, "High performance" },
    { { 0xa1841308, 0x3541, 0x4fab, { 0xbc, 0x81, 0xf7, 0x15, 0x56, 0xf2, 0x0b, 0x4a } }, "Power saver" },
    { { 0x5f3c2a71, 0x8d4e, 0x4b9a, { 0xa6, 0x1c, 0x2e, 0x7f, 0x90, 0xb3, 0x4d, 0x58 } }, "My gaming plan" },
};
static int active_plan; /* Balanced */

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_PARAMETER 87
#define ERROR_MORE_DATA 234

static int plan_index(const GUID *g)
{
    for (int i = 0; g && i < 4; i++)
        if (memcmp(g, &plans[i].id, sizeof *g) == 0)
            return i;
    return -1;
}

uint32_t PowerGetActiveScheme(void *root, GUID **active)
{
    if (!active || !(*active = malloc(sizeof **active)))
        return ERROR_INVALID_PARAMETER;
    **active = plans[active_plan].id;
    return 0;
}

uint32_t PowerSetActiveScheme(void *root, const GUID *scheme)
{
    int i = plan_index(scheme);
    if (i < 0)
        return ERROR_FILE_NOT_FOUND;
    active_plan = i;
    const GUID *g = &plans[i].id;
    say("PowerSetActiveScheme %08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x (%s)", g->d1, g->d2,
        g->d3, g->d4[0], g->d4[1], g->d4[2], g->d4[3], g->d4[4], g->d4[5], g->d4[6], g->d4[7],
        plans[i].name);
    return 0;
}

uint32_t PowerReadFriendlyName(void *root, const GUID *scheme, const GUID *sub,
                               const GUID *setting, uint8_t *buffer, uint32_t *size)
{
    int i = plan_index(scheme);
    WCHAR name[32];
    if (!size)
        return ERROR_INVALID_PARAMETER;
    if (i < 0 || sub || setting) /* the plans here have no subgroups or settings */
        return ERROR_FILE_NOT_FOUND;
    uint32_t need = (widen(plans[i].name, name, 32) + 1) * sizeof(WCHAR), have = *size;
    *size = need;
    if (buffer && have < need)
        return ERROR_MORE_DATA;
    if (buffer)
        memcpy(buffer, name, need);
    return 0;
}

/* ---- kernel32 ---- */

void *LocalFree(void *p)
{
    free(p);
    return NULL;
}

#define ROOT_DEVICE "\\Device\\HarddiskVolume1"

uint32_t QueryDosDeviceW(const WCHAR *name, WCHAR *target, uint32_t max)
{
    size_t n = strlen(ROOT_DEVICE);
    if (!(wide_is(name, "/") || wide_is(name, "C:")) || !target || max < n + 2)
        return 0;
    widen(ROOT_DEVICE, target, n + 1);
    target[n + 1] = 0; /* a multi-string: ends with a second NUL */
    return n + 2;
}

/* The whole file, with a NUL after it. */
static uint8_t *slurp(const char *path, size_t *len)
{
    FILE *f = fopen(path, "rb");
    uint8_t *buf = NULL;
    size_t cap = 0, n = 0, got;
    if (!f)
        return NULL;
    do {
        if (n + 1 >= cap)
            buf = realloc(buf, cap = cap ? cap * 2 : 4096);
        n += got = fread(buf + n, 1, cap - n - 1, f);
    } while (got);
    fclose(f);
    buf[n] = 0;
    *len = n;
    return buf;
}

/* Minimal SMBIOS: type 1 (System Information) carrying the machine-id as
 * its UUID, then type 127 (end of table), each with its double NUL. */
static uint8_t *smbios_minimal(size_t *len)
{
    uint8_t *t = calloc(1, 35);
    size_t idlen = 0;
    char *id = (char *)slurp("/etc/machine-id", &idlen);
    unsigned byte;
    t[0] = 1, t[1] = 0x1B, t[2] = 0x01;
    for (int i = 0; id && idlen >= 32 && i < 16; i++)
        if (sscanf(id + 2 * i, "%2x", &byte) == 1)
            t[8 + i] = byte;
    free(id);
    t[24] = 6; /* wake-up type: power switch */
    t[29] = 127, t[30] = 4, t[31] = 0x02;
    *len = 35;
    return t;
}

uint32_t GetSystemFirmwareTable(uint32_t provider, uint32_t id, void *buf, uint32_t size)
{
    size_t len = 0, elen = 0;
    uint8_t hdr[8] = { 0, 2, 8, 0 }; /* the minimal table claims SMBIOS 2.8 */
    if (provider != 0x52534D42) /* 'RSMB' */
        return 0;
    uint8_t *table = slurp("/sys/firmware/dmi/tables/DMI", &len);
    uint8_t *entry = table ? slurp("/sys/firmware/dmi/tables/smbios_entry_point", &elen) : NULL;
    if (entry && elen >= 10 && memcmp(entry, "_SM3_", 5) == 0) {
        hdr[1] = entry[7], hdr[2] = entry[8], hdr[3] = entry[9];
    } else if (entry && elen >= 8 && memcmp(entry, "_SM_", 4) == 0) {
        hdr[1] = entry[6], hdr[2] = entry[7];
    } else {
        free(table);
        table = smbios_minimal(&len);
    }
    free(entry);
    memcpy(hdr + 4, &(uint32_t){ len }, 4);
    if (buf && size >= 8 + len) {
        memcpy(buf, hdr, 8);
        memcpy((uint8_t *)buf + 8, table, len);
    }
    free(table);
    return 8 + len;
}

/* ---- ntdll ---- */

typedef struct {
    void *ProcessId;
    uint16_t Length, MaximumLength;
    WCHAR *Buffer;
} SYSTEM_PROCESS_ID_INFORMATION;
_Static_assert(sizeof(SYSTEM_PROCESS_ID_INFORMATION) == 24, "x64 layout");

#define STATUS_INVALID_INFO_CLASS ((int32_t)0xC0000003)
#define STATUS_INFO_LENGTH_MISMATCH ((int32_t)0xC0000004)
#define STATUS_INVALID_CID ((int32_t)0xC000000B)

/* Lexically drop "//", "/./" and "/x/.." as Path.GetFullPath does. */
static void normalize(char *p)
{
    char *src = p, *dst = p;
    while (*src) {
        while (*src == '/')
            src++;
        char *seg = src;
        while (*src && *src != '/')
            src++;
        size_t n = src - seg;
        if (n == 0 || (n == 1 && seg[0] == '.'))
            continue;
        if (n == 2 && seg[0] == '.' && seg[1] == '.') {
            while (dst > p && *--dst != '/')
                ;
            continue;
        }
        *dst++ = '/';
        memmove(dst, seg, n);
        dst += n;
    }
    if (dst == p)
        *dst++ = '/';
    *dst = 0;
}

/* Under Mono the program is the first ".exe" argument, not the runtime. */
static void mono_program(long pid, char *path)
{
    char file[64], cwd[PATH_MAX] = "", full[PATH_MAX];
    size_t len = 0;
    snprintf(file, sizeof file, "/proc/%ld/cmdline", pid);
    char *args = (char *)slurp(file, &len);
    for (size_t i = args ? strlen(args) + 1 : 0; i < len; i += strlen(args + i) + 1) {
        char *a = args + i;
        size_t n = strlen(a);
        if (n < 4 || strcasecmp(a + n - 4, ".exe"))
            continue;
        snprintf(file, sizeof file, "/proc/%ld/cwd", pid);
        ssize_t c = a[0] == '/' ? 0 : readlink(file, cwd, sizeof cwd - 1);
        if (c >= 0 && (cwd[c] = 0, snprintf(full, sizeof full, "%s/%s", cwd, a) < PATH_MAX)) {
            normalize(full);
            strcpy(path, full);
        }
        break;
    }
    free(args);
}

/* The process's image as a Linux path ("" when unreadable); 0 if no process. */
static int image_path(uintptr_t id, char *path)
{
    char file[64];
    if (id == 0 || id > INT_MAX)
        return 0;
    snprintf(file, sizeof file, "/proc/%ld", (long)id);
    if (access(file, F_OK))
        return 0;
    snprintf(file, sizeof file, "/proc/%ld/exe", (long)id);
    ssize_t n = readlink(file, path, PATH_MAX - 1);
    path[n > 0 ? n : 0] = 0;
    const char *base = strrchr(path, '/');
    if (base && strncmp(base + 1, "mono", 4) == 0)
        mono_program(id, path);
    return 1;
}

int32_t NtQuerySystemInformation(int32_t cls, void *info, uint32_t len, uint32_t *retlen)
{
    SYSTEM_PROCESS_ID_INFORMATION *s = info;
    char path[PATH_MAX], nt[PATH_MAX + 32] = "";
    if (cls != 88) /* SystemProcessIdInformation */
        return STATUS_INVALID_INFO_CLASS;
    if (retlen)
        *retlen = sizeof *s;
    if (!s || len < sizeof *s)
        return STATUS_INFO_LENGTH_MISMATCH;
    if (!image_path((uintptr_t)s->ProcessId, path))
        return STATUS_INVALID_CID;
    if (path[0] == '/') /* as the C# side does: device + "\" + path.Substring(1) */
        snprintf(nt, sizeof nt, "%s\\%s", ROOT_DEVICE, path + 1);
    size_t units = widen(nt, NULL, 0);
    uint32_t need = (units + 1) * sizeof(WCHAR);
    if (need > 0xFFFF || !s->Buffer || s->MaximumLength < need) {
        s->MaximumLength = need > 0xFFFF ? 0xFFFF : need;
        return STATUS_INFO_LENGTH_MISMATCH;
    }
    widen(nt, s->Buffer, s->MaximumLength / sizeof(WCHAR));
    s->Length = units * sizeof(WCHAR);
    return 0;
}
