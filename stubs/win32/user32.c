/*
 * Stand-in for user32.dll under Mono on Linux (not part of the product). Built by build.sh into
 * libuser32.so, which Mono finds through LD_LIBRARY_PATH for every [DllImport("user32.dll")].
 * It exports each user32 entry point the project imports and answers "nothing there": no window,
 * no hook, no cursor, no input desktop, no display device, calls that change nothing return FALSE.
 *
 * SendInput is the one that does work: it appends one line per INPUT to the file named by the
 * environment variable CALVELOR_INPUT_LOG and returns the number of lines written (0, i.e. "no
 * input inserted", when the variable is unset, the file cannot be opened or cbSize is wrong):
 *     mouse <dx> <dy> <mouseData> <dwFlags>
 *     key <wVk> <wScan> <dwFlags>
 *     hardware <uMsg> <wParamL> <wParamH>
 * All numbers are decimal as the INPUT holds them (mouse dx/dy and mouseData signed; absolute
 * moves carry Windows' 0..65535 normalised coordinates).
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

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

/* Keyboard layout: no scan code is known for any key. */
uint32_t MapVirtualKeyW(uint32_t code, uint32_t mapType) { (void)code; (void)mapType; return 0; }

/* Windows and focus: there is no foreground window and no window under any point. */
HANDLE GetForegroundWindow(void) { return NULL; }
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

/* No clipboard notifications. */
BOOL AddClipboardFormatListener(HANDLE window) { (void)window; return 0; }
BOOL RemoveClipboardFormatListener(HANDLE window) { (void)window; return 0; }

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
