/*
 * Stand-in for user32.dll and dwmapi.dll off Windows: the few calls the program makes, on Xlib.
 * Window handles are X window ids. Built by stubs/win32/win32.targets as libuser32.so and
 * libdwmapi.so beside the program and the tests; Mono finds them for DllImport("user32.dll").
 */
#include <X11/Xlib.h>
#include <pthread.h>

typedef struct { int x, y; } POINT;
typedef struct { int left, top, right, bottom; } RECT;
typedef struct { int cbSize, flags; void *hCursor; POINT ptScreenPos; } CURSORINFO;

#define GA_ROOT 2
#define E_FAIL ((int)0x80004005)

/* The recorder thread and the UI thread both call in: one connection, one caller at a time. */
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *display;
static XErrorHandler previous;

/* A window that is gone answers "no" instead of ending the process in Xlib's default handler. */
static int ignore_error(Display *d, XErrorEvent *e) { return 0; }

static Display *begin(void)
{
    pthread_mutex_lock(&lock);
    if (!display) display = XOpenDisplay(NULL);
    previous = XSetErrorHandler(ignore_error);
    return display;
}

static void end(void)
{
    if (display) XSync(display, False);
    XSetErrorHandler(previous);
    pthread_mutex_unlock(&lock);
}

/* Global hotkeys are accepted without effect: no key grab is made. */
int RegisterHotKey(unsigned long window, int id, unsigned int modifiers, unsigned int vk) { return 1; }
int UnregisterHotKey(unsigned long window, int id) { return 1; }

int IsWindow(unsigned long window)
{
    XWindowAttributes a;
    Display *d = begin();
    int ok = d && window && XGetWindowAttributes(d, window, &a);
    end();
    return ok;
}

/* Minimized windows are unmapped in X (or sit in an unmapped frame). */
int IsIconic(unsigned long window)
{
    XWindowAttributes a;
    Display *d = begin();
    int iconic = d && window && XGetWindowAttributes(d, window, &a) && a.map_state != IsViewable;
    end();
    return iconic;
}

int GetWindowRect(unsigned long window, RECT *rect)
{
    XWindowAttributes a;
    Window child;
    int x, y;
    Display *d = begin();
    int ok = d && window && XGetWindowAttributes(d, window, &a)
        && XTranslateCoordinates(d, window, a.root, 0, 0, &x, &y, &child);
    if (ok)
    {
        rect->left = x;
        rect->top = y;
        rect->right = x + a.width;
        rect->bottom = y + a.height;
    }
    end();
    return ok;
}

/* The innermost window under the point, as on Windows; the root window where there is none. */
unsigned long WindowFromPoint(POINT point)
{
    Window root, window, child;
    int x, y;
    Display *d = begin();
    if (!d) { end(); return 0; }
    root = window = DefaultRootWindow(d);
    while (XTranslateCoordinates(d, root, window, point.x, point.y, &x, &y, &child) && child != None)
        window = child;
    end();
    return window;
}

/* Only GA_ROOT is asked for: the top-level window, i.e. the ancestor whose parent is the root. */
unsigned long GetAncestor(unsigned long window, unsigned int flags)
{
    Window root, parent, *children;
    unsigned int count;
    Display *d = begin();
    while (d && flags == GA_ROOT && XQueryTree(d, window, &root, &parent, &children, &count))
    {
        if (children) XFree(children);
        if (parent == root || parent == None) break;
        window = parent;
    }
    end();
    return window;
}

/* No cursor is drawn into recordings here. */
int GetCursorInfo(CURSORINFO *info)
{
    info->flags = 0;
    info->hCursor = 0;
    return 1;
}

/* There is no compositor's frame size: callers fall back to GetWindowRect. */
int DwmGetWindowAttribute(unsigned long window, int attribute, void *value, int size) { return E_FAIL; }
