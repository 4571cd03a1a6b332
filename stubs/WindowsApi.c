/*
 * Stand-in for the few Windows API functions that the controller imports with DllImport. One
 * file, built with gcc under each name the code imports (user32.dll, kernel32.dll, advapi32.dll,
 * shell32.dll), exporting only those functions. Library loading maps onto dlopen, dlsym and
 * dlclose; MoveFileEx renames; GetSystemFirmwareTable reports no table, so the installation ID
 * comes from the registry's MachineGuid; the token calls succeed and leave the last error 0.
 * Hotkeys, icons and mouse capture have no Windows desktop behind them here, so those calls report
 * success and do nothing; the one window message the code sends, a press on the caption, moves the
 * window with the pointer through the X server until the button is released, as Windows does.
 * Strings come as UTF-16.
 */
#include <X11/Xlib.h>
#include <dlfcn.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

typedef int32_t BOOL;
typedef uint16_t wchar;

/* UTF-16 to UTF-8, for the file system. */
static char *narrow(const wchar *text)
{
    if (text == NULL) return NULL;
    size_t length = 0;
    while (text[length]) length++;
    char *out = malloc(length * 3 + 1), *at = out;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length) { c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00); }
        if (c < 0x80) *at++ = (char)c;
        else if (c < 0x800) { *at++ = (char)(0xC0 | c >> 6); *at++ = (char)(0x80 | (c & 63)); }
        else if (c < 0x10000) { *at++ = (char)(0xE0 | c >> 12); *at++ = (char)(0x80 | (c >> 6 & 63)); *at++ = (char)(0x80 | (c & 63)); }
        else { *at++ = (char)(0xF0 | c >> 18); *at++ = (char)(0x80 | (c >> 12 & 63)); *at++ = (char)(0x80 | (c >> 6 & 63)); *at++ = (char)(0x80 | (c & 63)); }
    }
    *at = 0;
    return out;
}

/* kernel32 */
void *LoadLibraryEx(const wchar *path, void *file, uint32_t flags)
{
    (void)file; (void)flags;
    char *name = narrow(path);
    void *module = dlopen(name, RTLD_NOW | RTLD_LOCAL);
    if (module == NULL) errno = 126; /* ERROR_MOD_NOT_FOUND */
    free(name);
    return module;
}
void *GetProcAddress(void *module, const char *name)
{
    void *entry = dlsym(module, name);
    if (entry == NULL) errno = 127; /* ERROR_PROC_NOT_FOUND */
    return entry;
}
BOOL FreeLibrary(void *module) { return dlclose(module) == 0; }
/* With no replacement, Windows deletes the file at the next restart, which never comes here. */
BOOL MoveFileEx(const wchar *existing, const wchar *replacement, int32_t flags)
{
    (void)flags;
    if (replacement == NULL) return 1;
    char *from = narrow(existing), *to = narrow(replacement);
    int result = rename(from, to);
    free(from); free(to);
    return result == 0;
}
uint32_t GetSystemFirmwareTable(uint32_t provider, uint32_t table, uint8_t *buffer, uint32_t size)
{
    (void)provider; (void)table; (void)buffer; (void)size;
    errno = 2; /* ERROR_FILE_NOT_FOUND */
    return 0;
}
BOOL CloseHandle(void *handle) { (void)handle; return 1; }

/* advapi32 */
BOOL OpenProcessToken(void *process, uint32_t access, void **token) { (void)access; *token = process; errno = 0; return 1; }
BOOL LookupPrivilegeValue(const wchar *system, const wchar *name, int64_t *luid)
{
    (void)system;
    int64_t hash = 0;
    for (const wchar *c = name; c && *c; c++) hash = hash * 31 + *c;
    *luid = hash;
    errno = 0;
    return 1;
}
BOOL AdjustTokenPrivileges(void *token, BOOL disable, void *privileges, uint32_t size, void *old, void *needed)
{
    (void)token; (void)disable; (void)privileges; (void)size; (void)old; (void)needed;
    errno = 0;
    return 1;
}

/* user32 */
BOOL RegisterHotKey(void *window, int32_t id, uint32_t modifiers, uint32_t key) { (void)window; (void)id; (void)modifiers; (void)key; return 1; }
BOOL UnregisterHotKey(void *window, int32_t id) { (void)window; (void)id; return 1; }
BOOL DestroyIcon(void *icon) { (void)icon; return 1; }
BOOL ReleaseCapture(void) { return 1; }
static int ignore_error(Display *display, XErrorEvent *error) { (void)display; (void)error; return 0; }
/* WM_NCLBUTTONDOWN on HTCAPTION: the window's top-level X window follows the pointer while the
   left button is held. */
intptr_t SendMessage(void *window, int32_t message, intptr_t w, intptr_t l)
{
    (void)l;
    Display *display;
    if (message != 0xA1 || w != 2 || (display = XOpenDisplay(NULL)) == NULL) return 0;
    XSetErrorHandler(ignore_error);
    Window top = (Window)window, root, parent, child, *children;
    unsigned count, mask;
    while (XQueryTree(display, top, &root, &parent, &children, &count)) {
        if (children) XFree(children);
        if (parent == root) break;
        top = parent;
    }
    XWindowAttributes start;
    int x, y, window_x, window_y;
    if (XGetWindowAttributes(display, top, &start) &&
        XQueryPointer(display, root, &root, &child, &x, &y, &window_x, &window_y, &mask)) {
        int from_x = x, from_y = y;
        while (XQueryPointer(display, root, &root, &child, &x, &y, &window_x, &window_y, &mask) && (mask & Button1Mask)) {
            XMoveWindow(display, top, start.x + x - from_x, start.y + y - from_y);
            XFlush(display);
            usleep(10000);
        }
    }
    XCloseDisplay(display);
    return 0;
}
int16_t GetAsyncKeyState(int32_t key) { (void)key; return 0; }
/* There are no GDI or USER objects to count. */
int32_t GetGuiResources(void *process, int32_t flags) { (void)process; (void)flags; return 0; }

/* shell32 */
void SHChangeNotify(uint32_t action, uint32_t flags, const wchar *path, void *other) { (void)action; (void)flags; (void)path; (void)other; }
