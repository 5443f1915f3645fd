/*
 * Stand-in for user32.dll under Mono on Linux (not part of the product). Built by build.sh into
 * libuser32.so, which Mono finds through LD_LIBRARY_PATH for every [DllImport("user32.dll")].
 * It exports each user32 entry point the project imports and answers "nothing there": no hook, no
 * cursor, no input desktop, no display device, calls that change nothing return FALSE.
 *
 * Three answer from the X server named by DISPLAY (own connections; libX11 1.8 is thread-safe):
 * GetForegroundWindow and the clipboard format listeners, described where they stand.
 *
 * SendInput does work too: it appends one line per INPUT to the file named by the
 * environment variable CALVELOR_INPUT_LOG and returns the number of lines written (0, i.e. "no
 * input inserted", when the variable is unset, the file cannot be opened or cbSize is wrong):
 *     mouse <dx> <dy> <mouseData> <dwFlags>
 *     key <wVk> <wScan> <dwFlags>
 *     hardware <uMsg> <wParamL> <wParamH>
 * All numbers are decimal as the INPUT holds them (mouse dx/dy and mouseData signed; absolute
 * moves carry Windows' 0..65535 normalised coordinates).
 */
#include <errno.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>
#include <X11/Xlib.h>
#include <X11/extensions/Xfixes.h>

typedef int32_t BOOL;
typedef void *HANDLE;
typedef struct { int32_t x, y; } POINT;

typedef struct { int32_t dx, dy; uint32_t mouseData, dwFlags, time; uintptr_t dwExtraInfo; } MOUSEINPUT;
typedef struct { uint16_t wVk, wScan; uint32_t dwFlags, time; uintptr_t dwExtraInfo; } KEYBDINPUT;
typedef struct { uint32_t uMsg; uint16_t wParamL, wParamH; } HARDWAREINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mi; KEYBDINPUT ki; HARDWAREINPUT hi; } u; } INPUT;

uint32_t SendInput(uint32_t count, const INPUT *inputs, int32_t size)
{
    const char *path = getenv("CALVELOR_INPUT_LOG");
    FILE *log;
    uint32_t i;
    if (path == NULL || *path == 0 || inputs == NULL || size != (int32_t)sizeof(INPUT)) return 0;
    log = fopen(path, "a");
    if (log == NULL) return 0;
    for (i = 0; i < count; i++) {
        const INPUT *in = &inputs[i];
        if (in->type == 0)
            fprintf(log, "mouse %d %d %d %u\n", in->u.mi.dx, in->u.mi.dy, (int32_t)in->u.mi.mouseData, in->u.mi.dwFlags);
        else if (in->type == 1)
            fprintf(log, "key %u %u %u\n", in->u.ki.wVk, in->u.ki.wScan, in->u.ki.dwFlags);
        else
            fprintf(log, "hardware %u %u %u\n", in->u.hi.uMsg, in->u.hi.wParamL, in->u.hi.wParamH);
    }
    fclose(log);
    return count;
}

/* No input desktop can be opened (and not for lack of access), so none has a name. */
HANDLE OpenInputDesktop(uint32_t flags, BOOL inherit, uint32_t access)
{
    (void)flags; (void)inherit; (void)access;
    errno = 0;
    return NULL;
}
BOOL GetUserObjectInformationW(HANDLE object, int32_t index, void *info, uint32_t length, uint32_t *needed)
{
    (void)object; (void)index; (void)info; (void)length;
    if (needed != NULL) *needed = 0;
    return 0;
}
BOOL CloseDesktop(HANDLE desktop) { (void)desktop; return 0; }

/* Keyboard layout: no scan code is known for any key. */
uint32_t MapVirtualKeyW(uint32_t code, uint32_t mapType) { (void)code; (void)mapType; return 0; }

/*
 * The foreground window is the top-level X window that has the keyboard: the one holding the input
 * focus or, while the focus is PointerRoot or None (Mono never sets it when no window manager runs),
 * the one under the pointer. A Mono form's Handle is the X client window, the only child of its
 * top-level window, so the top-level window's first child is answered (the window itself when it
 * has none); NULL when no window qualifies.
 */
static pthread_mutex_t foreground_lock = PTHREAD_MUTEX_INITIALIZER;
static Display *foreground_display;

HANDLE GetForegroundWindow(void)
{
    Window root, parent, top = None, focus, *children;
    unsigned int count, mask;
    int revert, x, y;
    HANDLE result = NULL;
    pthread_mutex_lock(&foreground_lock);
    if (foreground_display == NULL) foreground_display = XOpenDisplay(NULL);
    if (foreground_display != NULL) {
        Display *display = foreground_display;
        root = DefaultRootWindow(display);
        XGetInputFocus(display, &focus, &revert);
        if (focus == None || focus == PointerRoot)
            XQueryPointer(display, root, &root, &top, &x, &y, &x, &y, &mask);
        else
            for (top = focus; top != None && XQueryTree(display, top, &root, &parent, &children, &count); top = parent) {
                if (children != NULL) XFree(children);
                if (parent == root) break;
            }
        if (top != None && top != root && XQueryTree(display, top, &root, &parent, &children, &count)) {
            result = (HANDLE)(uintptr_t)(count > 0 ? children[0] : top);
            if (children != NULL) XFree(children);
        }
    }
    pthread_mutex_unlock(&foreground_lock);
    return result;
}

/* Other windows: no window lies under any point. */
HANDLE WindowFromPoint(POINT point) { (void)point; return NULL; }
HANDLE GetAncestor(HANDLE window, uint32_t flags) { (void)window; (void)flags; return NULL; }
BOOL IsChild(HANDLE parent, HANDLE child) { (void)parent; (void)child; return 0; }
int32_t GetClassNameW(HANDLE window, uint16_t *name, int32_t count)
{
    (void)window;
    if (name != NULL && count > 0) name[0] = 0;
    return 0;
}
intptr_t SendMessageW(HANDLE window, int32_t message, intptr_t wParam, const uint16_t *text)
{
    (void)window; (void)message; (void)wParam; (void)text;
    return 0;
}

/* DPI awareness cannot be changed. */
BOOL SetProcessDpiAwarenessContext(HANDLE context) { (void)context; return 0; }
BOOL SetProcessDPIAware(void) { return 0; }

/*
 * Each listener has its own X connection and thread, which watches the owner of the CLIPBOARD
 * selection (XFixes) and posts WM_CLIPBOARDUPDATE to the window on each change: Mono's X11 driver
 * turns a ClientMessage of type _SWF_PostMessageAtom (l[0] window, l[1] message, l[2] wParam,
 * l[3] lParam) into a posted message on the window's thread. Removing a listener ends its thread
 * before it returns, so nothing is posted to a window after it was unregistered.
 */
typedef struct listener {
    HANDLE window;
    Display *display;
    int event_base;
    int wake[2];
    pthread_t thread;
    struct listener *next;
} listener;
static pthread_mutex_t listener_lock = PTHREAD_MUTEX_INITIALIZER;
static listener *listeners;

static void *watch_clipboard(void *argument)
{
    listener *self = argument;
    Display *display = self->display;
    XEvent event, post = { 0 };
    post.xclient.type = ClientMessage;
    post.xclient.window = (Window)(uintptr_t)self->window;
    post.xclient.message_type = XInternAtom(display, "_SWF_PostMessageAtom", False);
    post.xclient.format = 32;
    post.xclient.data.l[0] = (long)(uintptr_t)self->window;
    post.xclient.data.l[1] = 0x031D; /* WM_CLIPBOARDUPDATE */
    for (;;) {
        struct pollfd wait[2] = { { ConnectionNumber(display), POLLIN, 0 }, { self->wake[0], POLLIN, 0 } };
        while (XPending(display)) {
            XNextEvent(display, &event);
            if (event.type == self->event_base + XFixesSelectionNotify) {
                XSendEvent(display, post.xclient.window, False, NoEventMask, &post);
                XFlush(display);
            }
        }
        if ((poll(wait, 2, -1) < 0 && errno != EINTR) || wait[1].revents != 0) break;
    }
    return NULL;
}

BOOL AddClipboardFormatListener(HANDLE window)
{
    int error_base;
    listener *added = calloc(1, sizeof(listener));
    if (added == NULL) return 0;
    added->window = window;
    added->display = XOpenDisplay(NULL);
    if (added->display == NULL || !XFixesQueryExtension(added->display, &added->event_base, &error_base) || pipe(added->wake) != 0) {
        if (added->display != NULL) XCloseDisplay(added->display);
        free(added);
        return 0;
    }
    XFixesSelectSelectionInput(added->display, DefaultRootWindow(added->display),
        XInternAtom(added->display, "CLIPBOARD", False), XFixesSetSelectionOwnerNotifyMask
        | XFixesSelectionWindowDestroyNotifyMask | XFixesSelectionClientCloseNotifyMask);
    XFlush(added->display);
    if (pthread_create(&added->thread, NULL, watch_clipboard, added) != 0) {
        XCloseDisplay(added->display);
        close(added->wake[0]);
        close(added->wake[1]);
        free(added);
        return 0;
    }
    pthread_mutex_lock(&listener_lock);
    added->next = listeners;
    listeners = added;
    pthread_mutex_unlock(&listener_lock);
    return 1;
}

BOOL RemoveClipboardFormatListener(HANDLE window)
{
    listener **link, *removed = NULL;
    pthread_mutex_lock(&listener_lock);
    for (link = &listeners; *link != NULL; link = &(*link)->next)
        if ((*link)->window == window) {
            removed = *link;
            *link = removed->next;
            break;
        }
    pthread_mutex_unlock(&listener_lock);
    if (removed == NULL) return 0;
    if (write(removed->wake[1], "", 1) != 1) return 0;
    pthread_join(removed->thread, NULL);
    XCloseDisplay(removed->display);
    close(removed->wake[0]);
    close(removed->wake[1]);
    free(removed);
    return 1;
}

/* No hooks can be set. */
HANDLE SetWindowsHookExW(int32_t id, void *callback, HANDLE module, uint32_t thread)
{
    (void)id; (void)callback; (void)module; (void)thread;
    return NULL;
}
intptr_t CallNextHookEx(HANDLE hook, int32_t code, intptr_t wParam, intptr_t lParam)
{
    (void)hook; (void)code; (void)wParam; (void)lParam;
    return 0;
}
BOOL UnhookWindowsHookEx(HANDLE hook) { (void)hook; return 0; }

/* No system cursor is known. */
BOOL GetCursorInfo(void *info) { (void)info; return 0; }
HANDLE LoadCursorW(HANDLE instance, intptr_t id) { (void)instance; (void)id; return NULL; }

/* No display devices are listed. */
BOOL EnumDisplayDevicesW(const uint16_t *device, uint32_t index, void *info, uint32_t flags)
{
    (void)device; (void)index; (void)info; (void)flags;
    return 0;
}
