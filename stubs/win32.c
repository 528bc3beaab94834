/*
 * Stand-in for the Windows desktop that ZenreRel calls (user32.dll and dwmapi.dll), over X11, so
 * that the program runs under Mono on Linux. It is not Windows: a window handle is an X window id,
 * and only the calls that src/ declares and a job makes are here. Built as libuser32.so;
 * libdwmapi.so only links to it, so both share one connection and one error handler.
 * The DWM thumbnail is a thread that copies the source's pixels into the destination window a few
 * times a second; Composite's automatic redirection keeps covered windows readable.
 */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/XKBlib.h>
#include <X11/extensions/shape.h>
#include <X11/extensions/XRes.h>
#include <X11/extensions/Xcomposite.h>
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int BOOL;
typedef uint16_t WCHAR;
typedef struct { int L, T, R, B; } RECT;
typedef BOOL (*EnumProc)(Window h, intptr_t l);

#define GWL_EXSTYLE -20
#define WS_EX_TRANSPARENT 0x20
#define WS_EX_TOOLWINDOW 0x80
#define MOD_NOREPEAT 0x4000
#define WM_HOTKEY 0x312
#define E_HANDLE ((int)0x80070006)
#define E_INVALIDARG ((int)0x80070057)

static Display *dpy;            /* the stand-in's own connection, used under the lock */
static Display *mine[8];        /* connections whose errors are the stand-in's */
static int nmine, failed;
static XErrorHandler prev;
static pthread_mutex_t lock;    /* recursive: EnumWindows' callback calls back in */
static pthread_once_t once = PTHREAD_ONCE_INIT;

/* An error on one of the stand-in's connections makes its call fail; the rest go on to Mono's. */
static int trap(Display *d, XErrorEvent *e)
{
    for (int i = 0; i < nmine; i++) if (mine[i] == d) { failed = e->error_code; return 0; }
    return prev ? prev(d, e) : 0;
}

/* Put back first whenever another handler was set since. */
static void hook(void) { XErrorHandler h = XSetErrorHandler(trap); if (h != trap) prev = h; }

static Display *own(void)
{
    Display *d = nmine < 8 ? XOpenDisplay(NULL) : NULL;
    if (d) mine[nmine++] = d;
    return d;
}

static void init(void)
{
    pthread_mutexattr_t a;
    pthread_mutexattr_init(&a);
    pthread_mutexattr_settype(&a, PTHREAD_MUTEX_RECURSIVE);
    pthread_mutex_init(&lock, &a);
    hook();
    /* Each top-level window keeps its own pixels, so a covered window can still be read. */
    if ((dpy = own())) XCompositeRedirectSubwindows(dpy, DefaultRootWindow(dpy), CompositeRedirectAutomatic);
}

static Display *begin(void) { pthread_once(&once, init); pthread_mutex_lock(&lock); hook(); failed = 0; return dpy; }
static int end(int ok) { if (dpy) XSync(dpy, False); ok = ok && !failed; pthread_mutex_unlock(&lock); return ok; }

static Atom atom(const char *name) { return XInternAtom(dpy, name, False); }

/* A property's items, or NULL; XFree it. */
static void *prop(Window w, const char *name, Atom type, unsigned long *n)
{
    Atom t; int f; unsigned long after; unsigned char *data = NULL;
    *n = 0;
    if (XGetWindowProperty(dpy, w, atom(name), 0, 65536, False, type, &t, &f, n, &after, &data) != Success || t == None) {
        if (data) XFree(data);
        *n = 0;
        return NULL;
    }
    return data;
}

static int rect(Window h, RECT *r)
{
    XWindowAttributes a; Window c; int x, y;
    if (!h || !XGetWindowAttributes(dpy, h, &a) || !XTranslateCoordinates(dpy, h, a.root, 0, 0, &x, &y, &c)) return 0;
    r->L = x; r->T = y; r->R = x + a.width; r->B = y + a.height;
    return 1;
}

static int iconic(Window h)
{
    unsigned long n; long *s = prop(h, "WM_STATE", AnyPropertyType, &n);
    int r = s && n > 0 && s[0] == IconicState;
    if (s) XFree(s);
    return r;
}

/* UTF-8 to UTF-16, as Windows gives titles; a byte that is not UTF-8 stands for itself. */
static int utf16(const unsigned char *s, unsigned long len, WCHAR *out, int max)
{
    int n = 0; unsigned long i = 0, j, k;
    while (i < len && s[i]) {
        unsigned c = s[i];
        k = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        for (j = 1; j <= k; j++) if (i + j >= len || (s[i + j] & 0xC0) != 0x80) { k = 0; break; }
        if (k) { c &= 0x3F >> k; for (j = 1; j <= k; j++) c = c << 6 | (s[i + j] & 0x3F); }
        i += k + 1;
        if (c >= 0x10000) {
            if (n + 1 < max) { out[n] = 0xD800 + ((c - 0x10000) >> 10); out[n + 1] = 0xDC00 + (c & 0x3FF); }
            n += 2;
        } else {
            if (n < max) out[n] = c;
            n++;
        }
    }
    return n;
}

static int text(Window h, WCHAR *out, int max)
{
    unsigned long n; int r = 0;
    unsigned char *s = prop(h, "_NET_WM_NAME", atom("UTF8_STRING"), &n);
    if (!s) s = prop(h, "WM_NAME", AnyPropertyType, &n);
    if (s) { r = utf16(s, n, out, max); XFree(s); }
    return r;
}

/* The ancestor that is a child of the root: a window manager's frame, else the window itself. */
static Window top(Window h)
{
    Window r, p, *k; unsigned n;
    while (XQueryTree(dpy, h, &r, &p, &k, &n)) {
        if (k) XFree(k);
        if (!p || p == r) break;
        h = p;
    }
    return h;
}

/* Bits set by SetWindowLong, and WS_EX_TOOLWINDOW for windows that are not ordinary app windows. */
static int exstyle(Window h)
{
    XWindowAttributes a; unsigned long n, i; int ex = 0;
    long *set = prop(h, "_ZENREREL_EXSTYLE", XA_CARDINAL, &n);
    Atom *type;
    if (set) { ex = (int)set[0]; XFree(set); }
    if (XGetWindowAttributes(dpy, h, &a) && a.override_redirect) ex |= WS_EX_TOOLWINDOW;
    type = prop(h, "_NET_WM_WINDOW_TYPE", XA_ATOM, &n);
    for (i = 0; i < n; i++)
        if (type[i] != atom("_NET_WM_WINDOW_TYPE_NORMAL") && type[i] != atom("_NET_WM_WINDOW_TYPE_DIALOG")) ex |= WS_EX_TOOLWINDOW;
    if (type) XFree(type);
    return ex;
}

/* ---------- user32 ---------- */

BOOL EnumWindows(EnumProc f, intptr_t l)
{
    Window r, p, *kids = NULL, *list; unsigned int nk = 0; unsigned long n; long i;
    if (!begin()) return end(0);
    /* Both lists run from the bottom up; Windows gives the topmost first. */
    list = prop(DefaultRootWindow(dpy), "_NET_CLIENT_LIST_STACKING", XA_WINDOW, &n);
    if (!list && XQueryTree(dpy, DefaultRootWindow(dpy), &r, &p, &kids, &nk)) { list = kids; n = nk; }
    for (i = (long)n - 1; i >= 0; i--) if (!f(list[i], l)) break;
    if (list) XFree(list);
    return end(1);
}

BOOL IsWindow(Window h) { XWindowAttributes a; if (!begin()) return end(0); return end(h && XGetWindowAttributes(dpy, h, &a)); }

/* A minimized window is still visible to Windows, though X unmaps it. */
BOOL IsWindowVisible(Window h)
{
    XWindowAttributes a;
    if (!begin()) return end(0);
    return end(h && XGetWindowAttributes(dpy, h, &a) && (a.map_state == IsViewable || iconic(h)));
}

BOOL IsIconic(Window h) { if (!begin()) return end(0); return end(h && iconic(h)); }

int GetWindowTextLength(Window h) { int n; if (!begin()) return end(0); n = h ? text(h, NULL, 0) : 0; return end(1) ? n : 0; }

int GetWindowText(Window h, WCHAR *s, int max)
{
    int n = 0;
    if (max <= 0) return 0;
    if (begin() && h) n = text(h, s, max - 1);
    if (!end(1)) n = 0;
    else if (n > max - 1) n = max - 1;
    s[n] = 0;
    return n;
}

Window GetWindow(Window h, unsigned cmd)
{
    Window o = 0;
    if (!begin()) return end(0);
    if (cmd == 4 && (!h || !XGetTransientForHint(dpy, h, &o))) o = 0;     /* GW_OWNER */
    return end(1) ? o : 0;
}

/* The pid of the client that made the window; it stands for the thread id too. */
unsigned GetWindowThreadProcessId(Window h, int *pid)
{
    XResClientIdSpec spec = { h, XRES_CLIENT_ID_PID_MASK };
    XResClientIdValue *ids = NULL; long num = 0, i; int p = 0;
    if (begin() && h && XResQueryClientIds(dpy, 1, &spec, &num, &ids) == Success)
        for (i = 0; i < num; i++) if (XResGetClientPid(&ids[i]) > 0) p = XResGetClientPid(&ids[i]);
    if (ids) XResClientIdsDestroy(num, ids);
    if (!end(1)) p = 0;
    if (pid) *pid = p;
    return p;
}

BOOL GetWindowRect(Window h, RECT *r) { memset(r, 0, sizeof *r); if (!begin()) return end(0); return end(rect(h, r)); }

int GetWindowLong(Window h, int i) { int ex; if (!begin() || i != GWL_EXSTYLE || !h) return end(0); ex = exstyle(h); return end(1) ? ex : 0; }

/* Clicks pass through a window whose input shape is empty, and come back when it is reset. */
int SetWindowLong(Window h, int i, int v)
{
    int old; long l = v;
    if (!begin() || i != GWL_EXSTYLE || !h) return end(0);
    old = exstyle(h);
    XChangeProperty(dpy, h, atom("_ZENREREL_EXSTYLE"), XA_CARDINAL, 32, PropModeReplace, (unsigned char *)&l, 1);
    if (v & WS_EX_TRANSPARENT) XShapeCombineRectangles(dpy, top(h), ShapeInput, 0, 0, NULL, 0, ShapeSet, Unsorted);
    else XShapeCombineMask(dpy, top(h), ShapeInput, 0, 0, None, ShapeSet);
    return end(1) ? old : 0;
}

/* hdc is libgdiplus's GpGraphics, busy until ReleaseHdc: freed to draw, then marked busy again. */
BOOL PrintWindow(Window h, void *hdc, unsigned flags)
{
    static int (*release)(void *, void *), (*getdc)(void *, void **), (*dispose)(void *),
               (*frombits)(int, int, int, int, void *, void **), (*draw)(void *, void *, int, int, int, int);
    XWindowAttributes a; XImage *im = NULL; void *bmp = NULL, *again; int ok = 0, x, y;
    if (!release) {
        void *g = dlopen("libgdiplus.so.0", RTLD_LAZY);
        getdc = dlsym(g, "GdipGetDC"); dispose = dlsym(g, "GdipDisposeImage");
        frombits = dlsym(g, "GdipCreateBitmapFromScan0"); draw = dlsym(g, "GdipDrawImageRectI");
        release = dlsym(g, "GdipReleaseDC");
    }
    if (begin() && h && XGetWindowAttributes(dpy, h, &a)) im = XGetImage(dpy, h, 0, 0, a.width, a.height, AllPlanes, ZPixmap);
    if (!end(im != NULL) || !release || im->bits_per_pixel != 32) { if (im) XDestroyImage(im); return 0; }
    for (y = 0; y < im->height; y++)
        for (x = 0; x < im->width; x++) ((uint32_t *)(im->data + y * im->bytes_per_line))[x] |= 0xFF000000;   /* opaque */
    if (release(hdc, hdc) == 0) {
        if (frombits(im->width, im->height, im->bytes_per_line, 0x26200A, im->data, &bmp) == 0) {   /* 32bpp ARGB */
            ok = draw(hdc, bmp, 0, 0, im->width, im->height) == 0;
            dispose(bmp);
        }
        getdc(hdc, &again);
    }
    XDestroyImage(im);
    return ok;
}

BOOL ShowWindow(Window h, int cmd)
{
    XWindowAttributes a; int was;
    if (!begin() || !h) return end(0);
    was = XGetWindowAttributes(dpy, h, &a) && a.map_state == IsViewable;
    if (cmd == 4 || cmd == 9) XMapWindow(dpy, h);     /* SW_SHOWNOACTIVATE, SW_RESTORE: a map brings an iconic window back */
    end(1);
    return was;
}

BOOL SetForegroundWindow(Window h)
{
    XEvent e;
    if (!begin() || !h) return end(0);
    memset(&e, 0, sizeof e);
    e.xclient.type = ClientMessage; e.xclient.window = h; e.xclient.format = 32;
    e.xclient.message_type = atom("_NET_ACTIVE_WINDOW"); e.xclient.data.l[0] = 2;   /* asks a window manager */
    XSendEvent(dpy, DefaultRootWindow(dpy), False, SubstructureRedirectMask | SubstructureNotifyMask, &e);
    XRaiseWindow(dpy, h);                                                            /* and does it where none runs */
    XSetInputFocus(dpy, h, RevertToParent, CurrentTime);
    return end(1);
}

typedef struct { Display *d; Window to; int id, mods, vk; } Hotkey;

/* Each press of the grabbed key posts WM_HOTKEY to the window, through Mono's posted-message atom. */
static void *hotkeys(void *arg)
{
    Hotkey *k = arg; XEvent e, m; int down = 0;
    for (;;) {
        XNextEvent(k->d, &e);
        if (e.type == KeyRelease) down = 0;
        if (e.type != KeyPress || (down && (k->mods & MOD_NOREPEAT))) continue;
        down = 1;
        memset(&m, 0, sizeof m);
        m.xclient.type = ClientMessage; m.xclient.window = k->to; m.xclient.format = 32;
        m.xclient.message_type = XInternAtom(k->d, "_SWF_PostMessageAtom", False);
        m.xclient.data.l[0] = k->to; m.xclient.data.l[1] = WM_HOTKEY;
        m.xclient.data.l[2] = k->id; m.xclient.data.l[3] = (k->mods & 0xF) | k->vk << 16;
        XSendEvent(k->d, k->to, False, 0, &m);
        XFlush(k->d);
    }
    return NULL;
}

/* The key is grabbed on the root, with Caps Lock and Num Lock either way; false when another client holds it. */
BOOL RegisterHotKey(Window h, int id, int mods, int vk)
{
    static const unsigned locks[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };
    unsigned m = (mods & 1 ? Mod1Mask : 0) | (mods & 2 ? ControlMask : 0) | (mods & 4 ? ShiftMask : 0) | (mods & 8 ? Mod4Mask : 0);
    Hotkey *k = calloc(1, sizeof *k); KeyCode code = 0; pthread_t t; int i, ok;
    begin();
    k->to = h; k->id = id; k->mods = mods; k->vk = vk;
    if ((k->d = own())) {
        code = XKeysymToKeycode(k->d, vk);     /* virtual keys of letters and digits are their keysyms */
        for (i = 0; code && i < 4; i++) XGrabKey(k->d, code, m | locks[i], DefaultRootWindow(k->d), False, GrabModeAsync, GrabModeAsync);
        XSync(k->d, False);
    }
    ok = k->d && code && !failed;
    if (ok) {
        XkbSetDetectableAutoRepeat(k->d, True, NULL);
        pthread_create(&t, NULL, hotkeys, k);
        pthread_detach(t);
    } else {
        if (k->d) { nmine--; XCloseDisplay(k->d); }
        free(k);
    }
    return end(ok);
}

/* ---------- dwmapi ---------- */

typedef struct { int flags; RECT dst, src; unsigned char opacity; int visible, clientonly; } THUMBPROPS;
typedef struct { Window to, from; RECT dst, src; int visible, used; } Thumb;
static Thumb thumbs[64];

int DwmGetWindowAttribute(Window h, int attr, void *out, int size)
{
    RECT r;
    if (!begin()) return end(0), E_HANDLE;
    if (!end(rect(h, &r))) return E_HANDLE;
    if (attr == 9 && size >= (int)sizeof r) memcpy(out, &r, sizeof r);     /* DWMWA_EXTENDED_FRAME_BOUNDS */
    else if (attr == 14 && size >= 4) *(int *)out = 0;                     /* DWMWA_CLOAKED: nothing is */
    else return E_INVALIDARG;
    return 0;
}

/* rcSource of the source, scaled into rcDestination of the destination; outside the source stays black. */
static void paint(Thumb *t)
{
    XWindowAttributes fa, ta; XImage *in, *out; GC gc; int x, y, sx, sy;
    int sw = t->src.R - t->src.L, sh = t->src.B - t->src.T, dw = t->dst.R - t->dst.L, dh = t->dst.B - t->dst.T;
    int x0 = t->src.L > 0 ? t->src.L : 0, y0 = t->src.T > 0 ? t->src.T : 0, x1 = t->src.R, y1 = t->src.B;
    if (sw <= 0 || sh <= 0 || dw <= 0 || dh <= 0) return;
    if (!XGetWindowAttributes(dpy, t->from, &fa) || !XGetWindowAttributes(dpy, t->to, &ta)) return;
    if (fa.map_state != IsViewable || ta.map_state != IsViewable) return;
    if (x1 > fa.width) x1 = fa.width;
    if (y1 > fa.height) y1 = fa.height;
    if (x1 <= x0 || y1 <= y0 || !(in = XGetImage(dpy, t->from, x0, y0, x1 - x0, y1 - y0, AllPlanes, ZPixmap))) return;
    out = XCreateImage(dpy, ta.visual, ta.depth, ZPixmap, 0, calloc((size_t)dw * dh, 4), dw, dh, 32, 0);
    if (out && in->bits_per_pixel == 32 && out->bits_per_pixel == 32) {
        for (y = 0; y < dh; y++) {
            sy = t->src.T + (int)((long)y * sh / dh) - y0;
            for (x = 0; sy >= 0 && sy < y1 - y0 && x < dw; x++) {
                sx = t->src.L + (int)((long)x * sw / dw) - x0;
                if (sx >= 0 && sx < x1 - x0)
                    ((uint32_t *)(out->data + y * out->bytes_per_line))[x] = ((uint32_t *)(in->data + sy * in->bytes_per_line))[sx];
            }
        }
        gc = XCreateGC(dpy, t->to, 0, NULL);
        XPutImage(dpy, t->to, gc, out, 0, 0, t->dst.L, t->dst.T, dw, dh);
        XFreeGC(dpy, gc);
    }
    if (out) XDestroyImage(out);
    XDestroyImage(in);
}

static void *painter(void *unused)
{
    for (;;) {
        usleep(200000);
        begin();
        for (int i = 0; i < 64; i++) if (thumbs[i].used && thumbs[i].visible) paint(&thumbs[i]);
        end(1);
    }
    return NULL;
}

static Thumb *thumb(intptr_t t) { return t > 0 && t <= 64 && thumbs[t - 1].used ? &thumbs[t - 1] : NULL; }

int DwmRegisterThumbnail(Window to, Window from, intptr_t *t)
{
    static pthread_t p;
    XWindowAttributes a; int i = 0;
    *t = 0;
    if (begin() && to && from && XGetWindowAttributes(dpy, to, &a) && XGetWindowAttributes(dpy, from, &a)) {
        XSync(dpy, False);
        for (i = 0; i < 64 && thumbs[i].used; i++);
        if (!failed && i < 64) {
            memset(&thumbs[i], 0, sizeof thumbs[i]);
            thumbs[i].to = to; thumbs[i].from = from; thumbs[i].used = 1;
            *t = i + 1;
            if (!p) pthread_create(&p, NULL, painter, NULL);
        }
    }
    end(1);
    return *t ? 0 : E_INVALIDARG;
}

int DwmUnregisterThumbnail(intptr_t t)
{
    Thumb *k;
    begin();
    if ((k = thumb(t))) k->used = 0;
    end(1);
    return k ? 0 : E_HANDLE;
}

int DwmQueryThumbnailSourceSize(intptr_t t, int *size)
{
    Thumb *k; RECT r = { 0 }; int ok;
    begin();
    ok = (k = thumb(t)) && rect(k->from, &r);
    size[0] = r.R - r.L; size[1] = r.B - r.T;
    return end(ok) ? 0 : E_HANDLE;
}

int DwmUpdateThumbnailProperties(intptr_t t, const THUMBPROPS *p)
{
    Thumb *k;
    begin();
    if ((k = thumb(t))) {
        if (p->flags & 1) k->dst = p->dst;          /* TP_RECTDESTINATION */
        if (p->flags & 2) k->src = p->src;          /* TP_RECTSOURCE */
        if (p->flags & 8) k->visible = p->visible;  /* TP_VISIBLE */
        if (k->visible) paint(k);
    }
    end(1);
    return k ? 0 : E_HANDLE;
}
