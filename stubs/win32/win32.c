/* Stand-in for the Windows API entry points that AldeVel declares with [DllImport] (user32, kernel32, ole32,
 * shell32, shlwapi, dwmapi, sas, wtsapi32, advapi32, userenv): Mono on Linux has none of those DLLs. The build compiles
 * this file to bin/libaldevelwin32.so and the <dllmap> lines in the *.config files beside the programs
 * (stubs/win32/dllmap.config) send each DLL name here. Input goes to the X display through XTest, pointer,
 * focus, screen and clipboard questions are answered by Xlib, window messages go to Mono's own Windows Forms
 * (XplatUI) through the Mono runtime API. The installed host's session calls map to Unix: the signed-in user is the
 * owner of the X display, a token is a user id, a process started "as a user" is `mono AldeVel.exe ...` under that uid. What has no counterpart here answers what lets the caller go on:
 * success, an empty result, or the handle it was given. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <pwd.h>
#include <poll.h>
#include <signal.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/syscall.h>
#include <sys/un.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/keysym.h>
#include <X11/XF86keysym.h>
#include <X11/extensions/XTest.h>
#include <X11/extensions/Xfixes.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef int32_t HRESULT;
typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

#define S_OK 0
#define S_FALSE 1
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)

/* ---------------------------------------------------------------- X display (one connection, one lock) */

static pthread_mutex_t xlock = PTHREAD_MUTEX_INITIALIZER;
static Display *display;
static int fixes_event = -1;
static uint32_t clipboard_sequence = 1;

static Display *X(void) /* call with xlock held */
{
    if (!display && getenv("DISPLAY")) display = XOpenDisplay(NULL);
    return display;
}

/* ---------------------------------------------------------------- Mono's Windows Forms (XplatUI, Hwnd, Control) */

typedef struct _MonoObject MonoObject;
static void *(*mono_image_loaded_)(const char *);
static void *(*mono_class_from_name_)(void *, const char *, const char *);
static void *(*mono_class_get_method_from_name_)(void *, const char *, int);
static MonoObject *(*mono_runtime_invoke_)(void *, void *, void **, MonoObject **);
static void *(*mono_object_unbox_)(MonoObject *);
static void *(*mono_object_get_virtual_method_)(MonoObject *, void *);
static uint16_t *(*mono_string_chars_)(MonoObject *);
static void *(*mono_object_get_class_)(MonoObject *);
static int (*mono_class_is_subclass_of_)(void *, void *, int);
static int (*mono_string_length_)(MonoObject *);

static void *forms_class(const char *type)
{
    if (!mono_runtime_invoke_) {
        mono_image_loaded_ = dlsym(RTLD_DEFAULT, "mono_image_loaded");
        mono_class_from_name_ = dlsym(RTLD_DEFAULT, "mono_class_from_name");
        mono_class_get_method_from_name_ = dlsym(RTLD_DEFAULT, "mono_class_get_method_from_name");
        mono_object_unbox_ = dlsym(RTLD_DEFAULT, "mono_object_unbox");
        mono_object_get_virtual_method_ = dlsym(RTLD_DEFAULT, "mono_object_get_virtual_method");
        mono_string_chars_ = dlsym(RTLD_DEFAULT, "mono_string_chars");
        mono_string_length_ = dlsym(RTLD_DEFAULT, "mono_string_length");
        mono_object_get_class_ = dlsym(RTLD_DEFAULT, "mono_object_get_class");
        mono_class_is_subclass_of_ = dlsym(RTLD_DEFAULT, "mono_class_is_subclass_of");
        mono_runtime_invoke_ = dlsym(RTLD_DEFAULT, "mono_runtime_invoke");
    }
    if (!mono_runtime_invoke_ || !mono_image_loaded_) return NULL;
    void *image = mono_image_loaded_("System.Windows.Forms");
    return image ? mono_class_from_name_(image, "System.Windows.Forms", type) : NULL;
}

static void *forms_method(const char *type, const char *name, int args)
{
    void *klass = forms_class(type);
    return klass ? mono_class_get_method_from_name_(klass, name, args) : NULL;
}

/* Calls a static Windows Forms method; the boxed result (a value type) is copied to result. */
static int forms_call(const char *type, const char *name, int argc, void **args, void *result, size_t size)
{
    void *method = forms_method(type, name, argc);
    if (!method) return 0;
    MonoObject *error = NULL, *value = mono_runtime_invoke_(method, NULL, args, &error);
    if (error) return 0;
    if (result && value) memcpy(result, mono_object_unbox_(value), size);
    return 1;
}

static MonoObject *forms_control(intptr_t handle) /* Control.FromHandle */
{
    void *args[] = { &handle }, *from = forms_method("Control", "FromHandle", 1);
    MonoObject *error = NULL, *control = from ? mono_runtime_invoke_(from, NULL, args, &error) : NULL;
    return error ? NULL : control;
}

static intptr_t forms_handle_of(Window w) /* the Windows Forms handle of an X window, 0 if not one of ours */
{
    intptr_t window = (intptr_t)w, handle = 0;
    void *args[] = { &window };
    forms_call("Hwnd", "GetHandleFromWindow", 1, args, &handle, sizeof handle);
    return handle;
}

static intptr_t forms_parent(intptr_t handle, int owner)
{
    intptr_t parent = 0;
    uint8_t with_owner = (uint8_t)owner;
    void *args[] = { &handle, &with_owner };
    forms_call("XplatUI", "GetParent", 2, args, &parent, sizeof parent);
    return parent;
}

static intptr_t forms_root(intptr_t handle, int owner)
{
    for (intptr_t parent; handle && (parent = forms_parent(handle, owner)) != 0 && parent != handle; ) handle = parent;
    return handle;
}

/* The top-level X window (child of the root) that holds window w. */
static Window x_toplevel(Display *d, Window w)
{
    Window root, parent, *children;
    unsigned int count;
    while (w && XQueryTree(d, w, &root, &parent, &children, &count)) {
        if (children) XFree(children);
        if (parent == root || parent == 0) return w;
        w = parent;
    }
    return w;
}

/* The pointer's position, the window under it (child of the root) and the button/modifier state. */
static int x_pointer(Display *d, POINT *at, Window *under, unsigned *mask) /* call with xlock held */
{
    Window root, child;
    int x, y, wx, wy;
    unsigned state;
    if (!XQueryPointer(d, DefaultRootWindow(d), &root, &child, &x, &y, &wx, &wy, &state)) return 0;
    if (at) { at->x = x; at->y = y; }
    if (under) *under = child;
    if (mask) *mask = state;
    return 1;
}

/* ---------------------------------------------------------------- virtual keys <-> X key symbols */

static KeySym vk_keysym(unsigned vk)
{
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    if (vk >= '0' && vk <= '9') return XK_0 + (vk - '0');
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + (vk - 0x70);
    if (vk >= 0x60 && vk <= 0x69) return XK_KP_0 + (vk - 0x60);
    switch (vk) {
    case 0x08: return XK_BackSpace; case 0x09: return XK_Tab; case 0x0C: return XK_Clear; case 0x0D: return XK_Return;
    case 0x10: case 0xA0: return XK_Shift_L; case 0xA1: return XK_Shift_R;
    case 0x11: case 0xA2: return XK_Control_L; case 0xA3: return XK_Control_R;
    case 0x12: case 0xA4: return XK_Alt_L; case 0xA5: return XK_Alt_R;
    case 0x13: return XK_Pause; case 0x14: return XK_Caps_Lock; case 0x1B: return XK_Escape; case 0x20: return XK_space;
    case 0x21: return XK_Prior; case 0x22: return XK_Next; case 0x23: return XK_End; case 0x24: return XK_Home;
    case 0x25: return XK_Left; case 0x26: return XK_Up; case 0x27: return XK_Right; case 0x28: return XK_Down;
    case 0x2C: return XK_Print; case 0x2D: return XK_Insert; case 0x2E: return XK_Delete; case 0x2F: return XK_Help;
    case 0x5B: return XK_Super_L; case 0x5C: return XK_Super_R; case 0x5D: return XK_Menu;
    case 0x6A: return XK_KP_Multiply; case 0x6B: return XK_KP_Add; case 0x6C: return XK_KP_Separator;
    case 0x6D: return XK_KP_Subtract; case 0x6E: return XK_KP_Decimal; case 0x6F: return XK_KP_Divide;
    case 0x90: return XK_Num_Lock; case 0x91: return XK_Scroll_Lock;
    case 0xAD: return XF86XK_AudioMute; case 0xAE: return XF86XK_AudioLowerVolume; case 0xAF: return XF86XK_AudioRaiseVolume;
    case 0xBA: return XK_semicolon; case 0xBB: return XK_equal; case 0xBC: return XK_comma; case 0xBD: return XK_minus;
    case 0xBE: return XK_period; case 0xBF: return XK_slash; case 0xC0: return XK_grave; case 0xDB: return XK_bracketleft;
    case 0xDC: return XK_backslash; case 0xDD: return XK_bracketright; case 0xDE: return XK_apostrophe; case 0xE2: return XK_less;
    }
    return NoSymbol;
}

static int key_down(Display *d, const char *keys, KeySym sym)
{
    KeyCode code = sym == NoSymbol ? 0 : XKeysymToKeycode(d, sym);
    return code && (keys[code >> 3] & (1 << (code & 7)));
}

/* ---------------------------------------------------------------- user32: input */

typedef struct { int32_t dx, dy; uint32_t mouseData, dwFlags, time; uintptr_t dwExtraInfo; } MOUSEINPUT;
typedef struct { uint16_t wVk, wScan; uint32_t dwFlags, time; uintptr_t dwExtraInfo; } KEYBDINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;

static void click(Display *d, unsigned button, int times)
{
    for (int i = 0; i < times; i++) { XTestFakeButtonEvent(d, button, True, CurrentTime); XTestFakeButtonEvent(d, button, False, CurrentTime); }
}

/* Mouse and keyboard input for the X display, as Windows' SendInput does for the desktop. */
uint32_t SendInput(uint32_t count, INPUT *inputs, int size)
{
    if (size != (int)sizeof(INPUT) || !inputs) { errno = EINVAL; return 0; }
    pthread_mutex_lock(&xlock);
    Display *d = X();
    uint32_t sent = 0;
    for (; d && sent < count; sent++) {
        INPUT *in = &inputs[sent];
        if (in->type == 0) {
            MOUSEINPUT *m = &in->u.mi;
            if (m->dwFlags & 0x0001) {
                if (m->dwFlags & 0x8000) {
                    long x = (long)m->dx * DisplayWidth(d, DefaultScreen(d)) / 65536, y = (long)m->dy * DisplayHeight(d, DefaultScreen(d)) / 65536;
                    XTestFakeMotionEvent(d, DefaultScreen(d), (int)x, (int)y, CurrentTime);
                } else XTestFakeRelativeMotionEvent(d, m->dx, m->dy, CurrentTime);
            }
            static const uint32_t flag[] = { 0x2, 0x4, 0x8, 0x10, 0x20, 0x40 };
            static const unsigned button[] = { 1, 1, 3, 3, 2, 2 };
            for (int i = 0; i < 6; i++) if (m->dwFlags & flag[i]) XTestFakeButtonEvent(d, button[i], i % 2 == 0, CurrentTime);
            if (m->dwFlags & 0x180) XTestFakeButtonEvent(d, (m->mouseData & 2) ? 9 : 8, (m->dwFlags & 0x80) != 0, CurrentTime);
            int delta = (int32_t)m->mouseData, steps = (abs(delta) + 119) / 120;
            if (m->dwFlags & 0x0800) click(d, delta > 0 ? 4 : 5, steps);
            if (m->dwFlags & 0x1000) click(d, delta > 0 ? 7 : 6, steps);
        } else if (in->type == 1) {
            KEYBDINPUT *k = &in->u.ki;
            KeySym sym = (k->dwFlags & 0x4) ? (k->wScan < 0x100 ? k->wScan : 0x01000000 | k->wScan) : vk_keysym(k->wVk);
            KeyCode code = sym == NoSymbol ? 0 : XKeysymToKeycode(d, sym);
            if (code) XTestFakeKeyEvent(d, code, (k->dwFlags & 0x2) == 0, CurrentTime);
        }
    }
    if (d) XFlush(d);
    pthread_mutex_unlock(&xlock);
    if (!d) errno = EACCES;
    return sent;
}

/* The older keyboard entry point: one key event, as SendInput. */
void keybd_event(uint8_t vk, uint8_t scan, uint32_t flags, uintptr_t extra)
{
    INPUT input = { 1, { .ki = { vk, scan, flags, 0, extra } } };
    SendInput(1, &input, sizeof input);
}

BOOL GetCursorPos(POINT *point)
{
    pthread_mutex_lock(&xlock);
    Display *d = X();
    BOOL ok = d && point && x_pointer(d, point, NULL, NULL);
    pthread_mutex_unlock(&xlock);
    return ok;
}

short GetAsyncKeyState(int vk)
{
    int down = 0;
    unsigned mask;
    char keys[32];
    pthread_mutex_lock(&xlock);
    Display *d = X();
    if (d && (vk == 1 || vk == 2 || vk == 4)) {
        if (x_pointer(d, NULL, NULL, &mask))
            down = (mask & (vk == 1 ? Button1Mask : vk == 2 ? Button3Mask : Button2Mask)) != 0;
    } else if (d && XQueryKeymap(d, keys)) {
        down = key_down(d, keys, vk_keysym(vk));
        if (vk == 0x10) down |= key_down(d, keys, XK_Shift_R);
        if (vk == 0x11) down |= key_down(d, keys, XK_Control_R);
        if (vk == 0x12) down |= key_down(d, keys, XK_Alt_R);
    }
    pthread_mutex_unlock(&xlock);
    return down ? (short)0x8000 : 0;
}

/* Cursor handles are the IDC_* ordinals themselves; the shape comes from the X cursor's name. */
void *LoadCursor(void *instance, void *name) { return name; }

typedef struct { int32_t cbSize, flags; void *hCursor; POINT pt; } CURSORINFO;

BOOL GetCursorInfo(CURSORINFO *info)
{
    static const char *names[] = { "left_ptr", "xterm", "watch", "crosshair", "center_ptr", "bottom_right_corner", "bottom_left_corner",
        "sb_h_double_arrow", "sb_v_double_arrow", "fleur", "crossed_circle", "hand2", "left_ptr_watch", "question_arrow" };
    static const intptr_t ids[] = { 32512, 32513, 32514, 32515, 32516, 32642, 32643, 32644, 32645, 32646, 32648, 32649, 32650, 32651 };
    if (!info || !GetCursorPos(&info->pt)) return 0;
    info->flags = 1;
    info->hCursor = (void *)ids[0];
    pthread_mutex_lock(&xlock);
    int base, error;
    XFixesCursorImage *image = XFixesQueryExtension(display, &base, &error) ? XFixesGetCursorImage(display) : NULL;
    if (image) {
        for (size_t i = 0; image->name && i < sizeof ids / sizeof ids[0]; i++) if (!strcmp(image->name, names[i])) info->hCursor = (void *)ids[i];
        XFree(image);
    }
    pthread_mutex_unlock(&xlock);
    return 1;
}

/* ---------------------------------------------------------------- user32: windows (Windows Forms handles are X windows) */

void *WindowFromPoint(POINT p)
{
    Window w = 0, child;
    int x, y;
    pthread_mutex_lock(&xlock);
    Display *d = X();
    if (d) {
        Window root = DefaultRootWindow(d);
        for (w = root; XTranslateCoordinates(d, root, w, p.x, p.y, &x, &y, &child) && child; ) w = child;
        if (w == root) w = 0;
    }
    pthread_mutex_unlock(&xlock);
    intptr_t handle = w ? forms_handle_of(w) : 0;
    return (void *)(handle ? handle : (intptr_t)w);
}

void *GetAncestor(void *window, unsigned flags)
{
    intptr_t handle = (intptr_t)window;
    if (!handle) return NULL;
    if (flags == 1) return (void *)forms_parent(handle, 0);
    return (void *)forms_root(handle, flags == 3);
}

/* The top-level window that receives the keyboard: X input focus, or the window under the pointer when focus follows it. */
void *GetForegroundWindow(void)
{
    Window focus = 0, root, child;
    int revert;
    pthread_mutex_lock(&xlock);
    Display *d = X();
    if (d) {
        XGetInputFocus(d, &focus, &revert);
        if (focus == PointerRoot && x_pointer(d, NULL, &child, NULL)) focus = child;
        if (focus == PointerRoot || focus == DefaultRootWindow(d)) focus = 0;
        if (focus) focus = x_toplevel(d, focus);
    }
    pthread_mutex_unlock(&xlock);
    if (!focus) return NULL;
    Window inner = focus, *children = NULL;
    unsigned count = 0;
    intptr_t handle = forms_handle_of(focus);
    if (!handle) { /* Windows Forms keeps the form's handle on the client window inside the top-level frame */
        pthread_mutex_lock(&xlock);
        if (XQueryTree(display, focus, &root, &child, &children, &count) && count > 0) inner = children[count - 1];
        if (children) XFree(children);
        pthread_mutex_unlock(&xlock);
        handle = forms_handle_of(inner);
    }
    return (void *)(handle ? forms_root(handle, 0) : (intptr_t)focus);
}

BOOL SetForegroundWindow(void *window)
{
    intptr_t handle = forms_root((intptr_t)window, 0);
    pthread_mutex_lock(&xlock);
    Display *d = X();
    if (d && handle) {
        Window top = x_toplevel(d, (Window)handle);
        XRaiseWindow(d, top);
        XSetInputFocus(d, top, RevertToParent, CurrentTime);
        XSync(d, False);
    }
    pthread_mutex_unlock(&xlock);
    if (handle) { void *args[] = { &handle }; forms_call("XplatUI", "Activate", 1, args, NULL, 0); }
    return d && handle;
}

BOOL SetWindowPos(void *window, void *after, int x, int y, int cx, int cy, unsigned flags)
{
    intptr_t handle = (intptr_t)window, order = (intptr_t)after;
    if (order == -1 || order == -2) { /* HWND_TOPMOST / HWND_NOTOPMOST */
        uint8_t topmost = order == -1;
        void *args[] = { &handle, &topmost };
        forms_call("XplatUI", "SetTopmost", 2, args, NULL, 0);
    }
    return handle != 0;
}

uint32_t GetWindowThreadProcessId(void *window, uint32_t *process)
{
    if (!window || !forms_handle_of((Window)(intptr_t)window)) return 0;
    if (process) *process = (uint32_t)getpid();
    return (uint32_t)getpid(); /* Windows Forms windows belong to the main (UI) thread, whose id is the process id */
}

BOOL AttachThreadInput(uint32_t thread, uint32_t other, BOOL attach) { return 1; }

intptr_t SendMessage(void *window, uint32_t message, uintptr_t wparam, intptr_t lparam)
{
    intptr_t handle = (intptr_t)window, result = 0;
    int32_t msg = (int32_t)message;
    void *args[] = { &handle, &msg, &wparam, &lparam };
    forms_call("XplatUI", "SendMessage", 4, args, &result, sizeof result);
    return result;
}

int GetWindowText(void *window, uint16_t *text, int length)
{
    if (!text || length <= 0) return 0;
    text[0] = 0;
    MonoObject *error = NULL, *control = forms_control((intptr_t)window);
    void *getter = forms_method("Control", "get_Text", 0);
    MonoObject *value = control && getter ? mono_runtime_invoke_(mono_object_get_virtual_method_(control, getter), control, NULL, &error) : NULL;
    if (!value || error) return 0;
    int n = mono_string_length_(value);
    if (n > length - 1) n = length - 1;
    memcpy(text, mono_string_chars_(value), (size_t)n * 2);
    text[n] = 0;
    return n;
}

typedef struct { uint32_t cbSize, flags; void *active, *focus, *capture, *menuOwner, *moveSize, *caret; RECT caretRect; } GUITHREADINFO;

/* The foreground window's focus; a focused Windows Forms text box is where the caret is. */
BOOL GetGUIThreadInfo(uint32_t thread, GUITHREADINFO *info)
{
    if (!info || info->cbSize != sizeof *info) { errno = EINVAL; return 0; }
    memset(&info->flags, 0, sizeof *info - sizeof info->cbSize);
    info->active = GetForegroundWindow();
    intptr_t focus = 0;
    forms_call("XplatUI", "GetFocus", 0, NULL, &focus, sizeof focus);
    if (!focus || !info->active || forms_root(focus, 0) != (intptr_t)info->active) return 1;
    info->focus = (void *)focus;
    MonoObject *control = forms_control(focus);
    void *text = forms_class("TextBoxBase");
    if (control && text && mono_class_is_subclass_of_(mono_object_get_class_(control), text, 0)) { info->caret = (void *)focus; info->flags = 1; }
    return 1;
}

BOOL RedrawWindow(void *window, void *rect, void *region, unsigned flags) { return 1; }
BOOL DestroyIcon(void *icon) { return 1; }
BOOL RegisterHotKey(void *window, int id, unsigned modifiers, unsigned key) { return 1; }
BOOL UnregisterHotKey(void *window, int id) { return 1; }

/* ---------------------------------------------------------------- user32: screens */

typedef BOOL (*MONITORENUMPROC)(void *monitor, void *dc, RECT *rect, intptr_t data);

/* The rectangle of X screen `index` (the monitor handle is index + 1); 0 when there is no such screen. */
static int x_screen(int index, RECT *r)
{
    pthread_mutex_lock(&xlock);
    int found = X() && index >= 0 && index < ScreenCount(display);
    if (found) *r = (RECT){ 0, 0, DisplayWidth(display, index), DisplayHeight(display, index) };
    pthread_mutex_unlock(&xlock);
    return found;
}

BOOL EnumDisplayMonitors(void *dc, RECT *clip, MONITORENUMPROC callback, intptr_t data)
{
    int count = 0;
    for (RECT r; x_screen(count, &r); ) if (!callback((void *)(intptr_t)++count, dc, &r, data)) break;
    return count > 0;
}

BOOL GetMonitorInfo(void *monitor, uint8_t *info)
{
    int index = (int)(intptr_t)monitor - 1, size;
    RECT r;
    if (!x_screen(index, &r) || !info) return 0;
    memcpy(&size, info, 4);
    if (size < 40) return 0;
    uint32_t primary = index == 0;
    memcpy(info + 4, &r, 16); memcpy(info + 20, &r, 16); memcpy(info + 36, &primary, 4);
    char device[32];
    int n = snprintf(device, sizeof device, "\\\\.\\DISPLAY%d", index + 1);
    if (size >= 104) for (int i = 0; i <= n; i++) { uint16_t c = (uint8_t)device[i]; memcpy(info + 40 + 2 * i, &c, 2); }
    else if (size >= 72) memcpy(info + 40, device, (size_t)n + 1);
    return 1;
}

/* ---------------------------------------------------------------- user32: hooks and thread message queues */

typedef struct { void *hwnd; uint32_t message; uintptr_t wParam; intptr_t lParam; uint32_t time; POINT pt; uint32_t lPrivate; } MSG;
typedef struct Posted { struct Posted *next; uint32_t thread; MSG msg; } Posted;
static pthread_mutex_t queue_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t queue_signal = PTHREAD_COND_INITIALIZER;
static Posted *queue;
static intptr_t next_hook = 0x1000;

uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }

/* Low-level hooks install (X has no global hook); the callback is simply never called. */
void *SetWindowsHookEx(int type, void *callback, void *module, uint32_t thread)
{
    return (void *)__sync_add_and_fetch(&next_hook, 1);
}
BOOL UnhookWindowsHookEx(void *hook) { return hook != NULL; }
intptr_t CallNextHookEx(void *hook, int code, uintptr_t wparam, intptr_t lparam) { return 0; }

static int take(MSG *out, uint32_t min, uint32_t max, int remove) /* call with queue_lock held */
{
    uint32_t self = GetCurrentThreadId();
    for (Posted **p = &queue; *p; p = &(*p)->next) {
        if ((*p)->thread != self || ((min || max) && ((*p)->msg.message < min || (*p)->msg.message > max))) continue;
        *out = (*p)->msg;
        if (remove) { Posted *done = *p; *p = done->next; free(done); }
        return 1;
    }
    return 0;
}

BOOL PostThreadMessage(uint32_t thread, uint32_t message, uintptr_t wparam, intptr_t lparam)
{
    Posted *item = calloc(1, sizeof *item), **tail;
    if (!item || !thread) { free(item); errno = EINVAL; return 0; }
    item->thread = thread; item->msg.message = message; item->msg.wParam = wparam; item->msg.lParam = lparam;
    item->msg.time = (uint32_t)(clock() / (CLOCKS_PER_SEC / 1000));
    pthread_mutex_lock(&queue_lock);
    for (tail = &queue; *tail; tail = &(*tail)->next) { }
    *tail = item;
    pthread_cond_broadcast(&queue_signal);
    pthread_mutex_unlock(&queue_lock);
    return 1;
}

BOOL PeekMessage(MSG *out, void *window, uint32_t min, uint32_t max, uint32_t remove)
{
    pthread_mutex_lock(&queue_lock);
    int found = take(out, min, max, remove & 1);
    pthread_mutex_unlock(&queue_lock);
    return found;
}

int GetMessage(MSG *out, void *window, uint32_t min, uint32_t max)
{
    pthread_mutex_lock(&queue_lock);
    while (!take(out, min, max, 1)) pthread_cond_wait(&queue_signal, &queue_lock);
    pthread_mutex_unlock(&queue_lock);
    return out->message == 0x0012 ? 0 : 1; /* WM_QUIT */
}

/* ---------------------------------------------------------------- user32: clipboard sequence (X CLIPBOARD owner changes) */

/* Windows Forms sets the clipboard on its own X connection (XplatUIX11.DisplayHandle); flushed, its owner change is counted at once, as on Windows. */
static Display *forms_display(void)
{
    static Display *forms;
    void *klass = forms ? NULL : forms_class("XplatUIX11"), *(*field)(void *, const char *) = dlsym(RTLD_DEFAULT, "mono_class_get_field_from_name");
    void *(*vtable)(void *, void *) = dlsym(RTLD_DEFAULT, "mono_class_vtable"), *(*domain)(void) = dlsym(RTLD_DEFAULT, "mono_domain_get");
    void (*get)(void *, void *, void *) = dlsym(RTLD_DEFAULT, "mono_field_static_get_value");
    if (klass && field && vtable && domain && get) get(vtable(domain(), klass), field(klass, "DisplayHandle"), &forms);
    return forms;
}

HRESULT CoWaitForMultipleHandles(uint32_t flags, uint32_t milliseconds, uint32_t count, void **handles, uint32_t *index);

/* The program's timers ask this on its UI thread: there, as COM does in that thread's message loop, the OLE clipboard's
 * data object meanwhile answers one call of another process (CoWaitForMultipleHandles). */
uint32_t GetClipboardSequenceNumber(void)
{
    CoWaitForMultipleHandles(0, 0, 0, NULL, NULL);
    Display *forms = forms_display();
    if (forms) XFlush(forms);
    pthread_mutex_lock(&xlock);
    Display *d = X();
    if (d && fixes_event < 0) {
        int error;
        if (XFixesQueryExtension(d, &fixes_event, &error))
            XFixesSelectSelectionInput(d, DefaultRootWindow(d), XInternAtom(d, "CLIPBOARD", False), XFixesSetSelectionOwnerNotifyMask);
        else fixes_event = 0;
    }
    if (d) XSync(d, False);
    while (d && XPending(d)) {
        XEvent event;
        XNextEvent(d, &event);
        if (fixes_event > 0 && event.type == fixes_event + XFixesSelectionNotify) clipboard_sequence++;
    }
    uint32_t value = clipboard_sequence;
    pthread_mutex_unlock(&xlock);
    return value;
}

/* ---------------------------------------------------------------- dwmapi, sas */

HRESULT DwmSetWindowAttribute(void *window, uint32_t attribute, const void *value, uint32_t size) { return S_OK; }
HRESULT DwmFlush(void) { return S_OK; }

/* Secure attention: the Ctrl+Alt+Delete chord on the X display. */
void SendSAS(BOOL as_user)
{
    static const KeySym chord[] = { XK_Control_L, XK_Alt_L, XK_Delete };
    pthread_mutex_lock(&xlock);
    Display *d = X();
    for (int i = 0; d && i < 6; i++) {
        KeyCode code = XKeysymToKeycode(d, chord[i < 3 ? i : 5 - i]);
        if (code) XTestFakeKeyEvent(d, code, i < 3, CurrentTime);
    }
    if (d) XFlush(d);
    pthread_mutex_unlock(&xlock);
}

/* ---------------------------------------------------------------- kernel32 */

void *GetModuleHandle(const uint16_t *name)
{
    Dl_info info;
    return dladdr((void *)GetModuleHandle, &info) ? info.dli_fbase : (void *)1;
}

/* Global memory: the handle is the memory itself, with its size kept in front of it. */
void *GlobalAlloc(uint32_t flags, size_t bytes)
{
    size_t *block = calloc(1, sizeof(size_t) * 2 + bytes);
    if (!block) { errno = ENOMEM; return NULL; }
    block[0] = bytes;
    return block + 2;
}
void *GlobalLock(void *memory) { return memory; }
BOOL GlobalUnlock(void *memory) { errno = 0; return 0; }
void *GlobalFree(void *memory) { if (memory) free((size_t *)memory - 2); return NULL; }
size_t GlobalSize(void *memory) { return memory ? ((size_t *)memory)[-2] : 0; }

/* Only FSCTL_SET_SPARSE is asked for; every Linux file may hold holes already. */
BOOL DeviceIoControl(intptr_t file, uint32_t code, void *in, int in_size, void *out, int out_size, int *returned, void *overlapped)
{
    if (returned) *returned = 0;
    if (code == 0x000900C4) return 1;
    errno = ENOSYS;
    return 0;
}

uint32_t WTSGetActiveConsoleSessionId(void) { return 1; }

/* Mono's named pipes are Unix sockets: the peer process is the one at the other end of the socket. */
static BOOL pipe_peer(intptr_t pipe, uint32_t *process)
{
    struct ucred peer;
    socklen_t size = sizeof peer;
    if (!process || getsockopt((int)pipe, SOL_SOCKET, SO_PEERCRED, &peer, &size) != 0) return 0;
    *process = (uint32_t)peer.pid;
    return 1;
}
BOOL GetNamedPipeClientProcessId(intptr_t pipe, uint32_t *process) { return pipe_peer(pipe, process); }
BOOL GetNamedPipeServerProcessId(intptr_t pipe, uint32_t *process) { return pipe_peer(pipe, process); }

/* ---------------------------------------------------------------- ole32 / shell32 / shlwapi: the OLE clipboard and COM objects */

typedef struct { HRESULT (*QueryInterface)(void *, const GUID *, void **); uint32_t (*AddRef)(void *); uint32_t (*Release)(void *); } IUnknownVtbl;
#define UNKNOWN(p) (*(IUnknownVtbl **)(p))
/* Mono declares ComTypes.FORMATETC in this field order (Windows: cfFormat, ptd, dwAspect, lindex, tymed). */
typedef struct { uint16_t cfFormat; uint32_t dwAspect; int32_t lindex; void *ptd; uint32_t tymed; } FORMATETC;
/* Mono declares ComTypes.STGMEDIUM with pUnkForRelease first, so that is the layout its callers pass here. */
typedef struct { void *release; uint32_t tymed; void *handle; } STGMEDIUM;
/* The slots of Mono's ComTypes.IDataObject, whose methods are declared in alphabetical order. */
typedef struct { IUnknownVtbl unknown; void *DAdvise, *DUnadvise, *EnumDAdvise, *EnumFormatEtc, *GetCanonicalFormatEtc;
    HRESULT (*GetData)(void *, FORMATETC *, STGMEDIUM *); void *GetDataHere; HRESULT (*QueryGetData)(void *, FORMATETC *); void *SetData; } IDataObjectVtbl;

/* The clipboard belongs to the X display, as Windows' to the session. The process that sets it keeps the data object and
 * lists it at /tmp/.aldevel-ole-<uid>/<display>, a Unix socket; other processes (the Shell's stand-in, clipboard-shell-test.exe)
 * call QueryGetData/GetData through it. As in a COM apartment, their calls run on the thread that set the clipboard, while
 * it waits in CoWaitForMultipleHandles. Request: uint32 op ('Q' or 'G'), format, tymed, int32 lindex. Reply: int32 HRESULT; for
 * GetData then uint32 tymed and an HGLOBAL as uint64 size + bytes, or an IStream as uint32-sized chunks, 0, int32 HRESULT. */
static pthread_mutex_t ole_lock = PTHREAD_MUTEX_INITIALIZER;
static void *clipboard;
static int clipboard_listener = -1, clipboard_client = -1, clipboard_serving;
static uint32_t clipboard_thread;
static ino_t clipboard_node;

static int clipboard_path(struct sockaddr_un *address)
{
    const char *display_name = getenv("DISPLAY");
    struct stat info;
    memset(address, 0, sizeof *address);
    address->sun_family = AF_UNIX;
    int n = snprintf(address->sun_path, sizeof address->sun_path, "/tmp/.aldevel-ole-%u", (unsigned)getuid());
    if (mkdir(address->sun_path, 0700) != 0 && errno != EEXIST) return 0;
    if (lstat(address->sun_path, &info) != 0 || info.st_uid != getuid() || !S_ISDIR(info.st_mode)) return 0;
    snprintf(address->sun_path + n, sizeof address->sun_path - n, "/%s", display_name && *display_name ? display_name : "none");
    for (char *c = address->sun_path + n + 1; *c; c++) if (*c == '/') *c = '_';
    return 1;
}

static int clipboard_ours(void) /* no other process has set the clipboard of this display since */
{
    struct sockaddr_un address;
    struct stat info;
    return clipboard_listener < 0 || (clipboard_path(&address) && stat(address.sun_path, &info) == 0 && info.st_ino == clipboard_node);
}

static void clipboard_close(void) /* with ole_lock held */
{
    struct sockaddr_un address;
    if (clipboard_listener >= 0 && clipboard_ours() && clipboard_path(&address)) unlink(address.sun_path);
    if (clipboard_listener >= 0) close(clipboard_listener);
    if (clipboard_client >= 0 && !clipboard_serving) { close(clipboard_client); clipboard_client = -1; }
    clipboard_listener = -1;
}

static void clipboard_listen(void) /* with ole_lock held */
{
    struct sockaddr_un address;
    struct stat info;
    clipboard_close();
    if (!clipboard_path(&address)) return;
    unlink(address.sun_path);
    int fd = socket(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0);
    if (fd < 0) return;
    if (bind(fd, (struct sockaddr *)&address, sizeof address) != 0 || listen(fd, 4) != 0 || stat(address.sun_path, &info) != 0) { close(fd); return; }
    clipboard_listener = fd;
    clipboard_node = info.st_ino;
}

HRESULT OleSetClipboard(void *data)
{
    if (data) UNKNOWN(data)->AddRef(data);
    pthread_mutex_lock(&ole_lock);
    void *old = clipboard;
    clipboard = data;
    clipboard_thread = GetCurrentThreadId();
    if (data) clipboard_listen(); else clipboard_close();
    pthread_mutex_unlock(&ole_lock);
    if (old) UNKNOWN(old)->Release(old);
    pthread_mutex_lock(&xlock);
    clipboard_sequence++;
    pthread_mutex_unlock(&xlock);
    return S_OK;
}

HRESULT OleGetClipboard(void **data)
{
    if (!data) return E_POINTER;
    pthread_mutex_lock(&ole_lock);
    if ((*data = clipboard) != NULL) UNKNOWN(clipboard)->AddRef(clipboard);
    pthread_mutex_unlock(&ole_lock);
    return S_OK;
}

HRESULT OleIsCurrentClipboard(void *data)
{
    pthread_mutex_lock(&ole_lock);
    int current = data && data == clipboard && clipboard_ours();
    pthread_mutex_unlock(&ole_lock);
    return current ? S_OK : S_FALSE;
}

void ReleaseStgMedium(STGMEDIUM *medium)
{
    if (!medium) return;
    if (medium->tymed == 1) GlobalFree(medium->handle);                                      /* TYMED_HGLOBAL */
    else if ((medium->tymed == 4 || medium->tymed == 8) && medium->handle) UNKNOWN(medium->handle)->Release(medium->handle);
    if (medium->release) UNKNOWN(medium->release)->Release(medium->release);
    memset(medium, 0, sizeof *medium);
}

static int put(int fd, const void *data, size_t size)
{
    for (ssize_t n; size > 0; data = (const char *)data + n, size -= (size_t)n)
        if ((n = send(fd, data, size, MSG_NOSIGNAL)) <= 0) return 0;
    return 1;
}

/* Answers one request of the connected process; 0 when it has gone. */
static int clipboard_serve(int fd, void *data)
{
    static char buffer[65536];
    uint32_t request[4];
    if (recv(fd, request, sizeof request, MSG_WAITALL) != (ssize_t)sizeof request) return 0;
    FORMATETC format = { (uint16_t)request[1], 1 /* DVASPECT_CONTENT */, (int32_t)request[3], NULL, request[2] };
    STGMEDIUM medium = { NULL, 0, NULL };
    IDataObjectVtbl *vt = *(IDataObjectVtbl **)data;
    HRESULT hr = request[0] == 'Q' ? vt->QueryGetData(data, &format) : request[0] == 'G' ? vt->GetData(data, &format, &medium) : E_NOTIMPL;
    if (hr >= 0 && request[0] == 'G' && medium.tymed != 1 && medium.tymed != 4) { ReleaseStgMedium(&medium); hr = (HRESULT)0x80040069; } /* DV_E_TYMED */
    int ok = put(fd, &hr, sizeof hr);
    if (hr >= 0 && request[0] == 'G') {
        ok = ok && put(fd, &medium.tymed, sizeof medium.tymed);
        if (medium.tymed == 1) {
            uint64_t size = GlobalSize(medium.handle);
            ok = ok && put(fd, &size, sizeof size) && put(fd, GlobalLock(medium.handle), (size_t)size);
        } else {
            typedef HRESULT (*Read)(void *, void *, uint32_t, uint32_t *);
            Read read_from = (Read)(*(void ***)medium.handle)[3]; /* IStream::Read */
            uint32_t n = 0;
            while (ok && (hr = read_from(medium.handle, buffer, sizeof buffer, &n)) >= 0 && n > 0) ok = put(fd, &n, sizeof n) && put(fd, buffer, n);
            n = 0;
            ok = ok && put(fd, &n, sizeof n) && put(fd, &hr, sizeof hr);
        }
        ReleaseStgMedium(&medium);
    }
    return ok;
}

/* Waits the time given (Mono's wait handles are not native handles, and callers pump in a loop); on the thread that set the
 * clipboard it meanwhile answers other processes' calls to the clipboard's data object. */
HRESULT CoWaitForMultipleHandles(uint32_t flags, uint32_t milliseconds, uint32_t count, void **handles, uint32_t *index)
{
    struct timespec now, end;
    if (index) *index = 0;
    clock_gettime(CLOCK_MONOTONIC, &end);
    int64_t until = end.tv_sec * 1000LL + end.tv_nsec / 1000000 + (milliseconds > 100 ? 100 : milliseconds), left;
    do {
        pthread_mutex_lock(&ole_lock);
        int serve = clipboard && !clipboard_serving && clipboard_thread == GetCurrentThreadId(), connected = clipboard_client >= 0;
        int fd = connected ? clipboard_client : clipboard_listener;
        void *data = clipboard;
        pthread_mutex_unlock(&ole_lock);
        clock_gettime(CLOCK_MONOTONIC, &now);
        left = until - (now.tv_sec * 1000LL + now.tv_nsec / 1000000);
        struct pollfd ready = { fd, POLLIN, 0 };
        if (!serve || fd < 0) { if (left > 0) usleep((useconds_t)left * 1000); break; }
        if (poll(&ready, 1, left > 0 ? (int)left : 0) <= 0) continue;
        if (!connected) { clipboard_client = accept4(fd, NULL, NULL, SOCK_CLOEXEC); continue; }
        UNKNOWN(data)->AddRef(data);
        clipboard_serving = 1;
        int alive = clipboard_serve(fd, data);
        pthread_mutex_lock(&ole_lock);
        clipboard_serving = 0;
        if (!alive || clipboard != data) { close(fd); clipboard_client = -1; }
        pthread_mutex_unlock(&ole_lock);
        UNKNOWN(data)->Release(data);
    } while (left > 0);
    return (HRESULT)0x80010115; /* RPC_S_CALLPENDING */
}

/* A drag with no drop target on this display: ask the source until it drops or cancels, nothing takes the data. */
typedef struct { IUnknownVtbl unknown; HRESULT (*QueryContinueDrag)(void *, BOOL, uint32_t); HRESULT (*GiveFeedback)(void *, uint32_t); } IDropSourceVtbl;

HRESULT DoDragDrop(void *data, void *source, uint32_t allowed, uint32_t *effect)
{
    IDropSourceVtbl *vt = *(IDropSourceVtbl **)source;
    if (effect) *effect = 0;
    for (;;) {
        int escape = 0;
        unsigned mask = 0, keys = 0;
        char map[32];
        pthread_mutex_lock(&xlock);
        Display *d = X();
        if (d && x_pointer(d, NULL, NULL, &mask) && XQueryKeymap(d, map)) escape = key_down(d, map, XK_Escape);
        pthread_mutex_unlock(&xlock);
        keys = ((mask & Button1Mask) ? 1 : 0) | ((mask & Button3Mask) ? 2 : 0) | ((mask & ShiftMask) ? 4 : 0)
            | ((mask & ControlMask) ? 8 : 0) | ((mask & Button2Mask) ? 0x10 : 0) | ((mask & Mod1Mask) ? 0x20 : 0);
        HRESULT state = vt->QueryContinueDrag(source, escape, keys);
        if (state != S_OK) return state; /* DRAGDROP_S_DROP, DRAGDROP_S_CANCEL or an error */
        vt->GiveFeedback(source, 0);
        usleep(10000);
    }
}

static const GUID IID_IUnknown = { 0, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IEnumFORMATETC = { 0x103, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IStream = { 0xC, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_ISequentialStream = { 0x0c733a30, 0x2a1c, 0x11ce, { 0xad, 0xe5, 0x00, 0xaa, 0x00, 0x44, 0x77, 0x3d } };

typedef struct FormatList { void **vtable; int refs; uint32_t count, position; FORMATETC items[]; } FormatList;

static HRESULT object_query(void *self, const GUID *iid, void **out, const GUID *own, const GUID *also)
{
    if (!out) return E_POINTER;
    if (memcmp(iid, &IID_IUnknown, sizeof(GUID)) && memcmp(iid, own, sizeof(GUID)) && (!also || memcmp(iid, also, sizeof(GUID)))) { *out = NULL; return E_NOINTERFACE; }
    *out = self;
    UNKNOWN(self)->AddRef(self);
    return S_OK;
}

static FormatList *format_list(uint32_t count, const FORMATETC *items, uint32_t position);
static HRESULT format_query(void *self, const GUID *iid, void **out) { return object_query(self, iid, out, &IID_IEnumFORMATETC, NULL); }
static uint32_t format_addref(FormatList *self) { return (uint32_t)__sync_add_and_fetch(&self->refs, 1); }
static uint32_t format_release(FormatList *self)
{
    int left = __sync_sub_and_fetch(&self->refs, 1);
    if (left == 0) free(self);
    return (uint32_t)left;
}
static HRESULT format_next(FormatList *self, uint32_t count, FORMATETC *out, uint32_t *fetched)
{
    uint32_t n = 0;
    for (; n < count && self->position < self->count; n++) out[n] = self->items[self->position++];
    if (fetched) *fetched = n;
    return n == count ? S_OK : S_FALSE;
}
static HRESULT format_skip(FormatList *self, uint32_t count)
{
    uint32_t left = self->count - self->position;
    self->position += count < left ? count : left;
    return count <= left ? S_OK : S_FALSE;
}
static HRESULT format_reset(FormatList *self) { self->position = 0; return S_OK; }
static HRESULT format_clone(FormatList *self, void **out)
{
    return (*out = format_list(self->count, self->items, self->position)) != NULL ? S_OK : E_OUTOFMEMORY;
}

/* the slots of Mono's ComTypes.IEnumFORMATETC, whose methods are declared Clone, Next, Reset, Skip */
static void *format_vtable[] = { format_query, format_addref, format_release, format_clone, format_next, format_reset, format_skip };

static FormatList *format_list(uint32_t count, const FORMATETC *items, uint32_t position)
{
    FormatList *list = calloc(1, sizeof *list + count * sizeof(FORMATETC));
    if (!list) return NULL;
    list->vtable = format_vtable; list->refs = 1; list->count = count; list->position = position;
    for (uint32_t i = 0; i < count; i++) { list->items[i] = items[i]; list->items[i].ptd = NULL; }
    return list;
}

HRESULT SHCreateStdEnumFmtEtc(uint32_t count, const FORMATETC *formats, void **result)
{
    if (!result || (count && !formats)) return E_POINTER;
    return (*result = format_list(count, formats, 0)) != NULL ? S_OK : E_OUTOFMEMORY;
}

static char *utf8(const uint16_t *text) /* UTF-16 -> malloc'd UTF-8 */
{
    size_t n = 0;
    while (text && text[n]) n++;
    char *out = malloc(3 * n + 1), *p = out;
    for (size_t i = 0; out && i < n; i++) {
        uint32_t u = text[i];
        if (u >= 0xD800 && u < 0xDC00 && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000) u = 0x10000 + ((u - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (u < 0x80) *p++ = (char)u;
        else if (u < 0x800) { *p++ = (char)(0xC0 | u >> 6); *p++ = (char)(0x80 | (u & 0x3F)); }
        else if (u < 0x10000) { *p++ = (char)(0xE0 | u >> 12); *p++ = (char)(0x80 | (u >> 6 & 0x3F)); *p++ = (char)(0x80 | (u & 0x3F)); }
        else { *p++ = (char)(0xF0 | u >> 18); *p++ = (char)(0x80 | (u >> 12 & 0x3F)); *p++ = (char)(0x80 | (u >> 6 & 0x3F)); *p++ = (char)(0x80 | (u & 0x3F)); }
    }
    if (out) *p = 0;
    return out;
}

/* A read-only IStream over a file (the only use: handing a staged file to an OLE clipboard reader). */
typedef struct FileStream { void **vtable; int refs, fd; } FileStream;
#define STG_E_ACCESSDENIED ((HRESULT)0x80030005)
#define STG_E_INVALIDFUNCTION ((HRESULT)0x80030001)

static HRESULT stream_query(void *self, const GUID *iid, void **out) { return object_query(self, iid, out, &IID_IStream, &IID_ISequentialStream); }
static uint32_t stream_addref(FileStream *self) { return (uint32_t)__sync_add_and_fetch(&self->refs, 1); }
static uint32_t stream_release(FileStream *self)
{
    int left = __sync_sub_and_fetch(&self->refs, 1);
    if (left == 0) { close(self->fd); free(self); }
    return (uint32_t)left;
}
static HRESULT stream_read(FileStream *self, void *buffer, uint32_t size, uint32_t *done)
{
    ssize_t n = read(self->fd, buffer, size);
    if (done) *done = n > 0 ? (uint32_t)n : 0;
    return n < 0 ? (HRESULT)0x80030103 /* STG_E_READFAULT */ : (uint32_t)n == size ? S_OK : S_FALSE;
}
static HRESULT stream_denied(void) { return STG_E_ACCESSDENIED; }
static HRESULT stream_seek(FileStream *self, int64_t move, uint32_t origin, uint64_t *position)
{
    off_t at = lseek(self->fd, move, origin == 0 ? SEEK_SET : origin == 1 ? SEEK_CUR : SEEK_END);
    if (at < 0) return STG_E_INVALIDFUNCTION;
    if (position) *position = (uint64_t)at;
    return S_OK;
}
static HRESULT stream_ok(void) { return S_OK; }
static HRESULT stream_unsupported(void) { return STG_E_INVALIDFUNCTION; }
typedef struct { uint16_t *name; uint32_t type; uint64_t size; uint64_t mtime, ctime, atime; uint32_t mode, locks; GUID clsid; uint32_t state, reserved; } STATSTG;
static HRESULT stream_stat(FileStream *self, STATSTG *stat, uint32_t flags)
{
    struct stat info;
    if (!stat || fstat(self->fd, &info) != 0) return STG_E_ACCESSDENIED;
    memset(stat, 0, sizeof *stat);
    stat->type = 2; /* STGTY_STREAM */
    stat->size = (uint64_t)info.st_size;
    stat->mtime = ((uint64_t)info.st_mtime + 11644473600ULL) * 10000000ULL; /* FILETIME */
    stat->ctime = stat->atime = stat->mtime;
    return S_OK;
}
static HRESULT stream_copy(FileStream *self, void *target, uint64_t size, uint64_t *read_bytes, uint64_t *written)
{
    typedef HRESULT (*Write)(void *, const void *, uint32_t, uint32_t *);
    Write write_to = (Write)(*(void ***)target)[4];
    char buffer[65536];
    uint64_t total = 0, put = 0;
    while (total < size) {
        ssize_t n = read(self->fd, buffer, size - total < sizeof buffer ? (size_t)(size - total) : sizeof buffer);
        if (n <= 0) break;
        uint32_t done = 0;
        total += (uint64_t)n;
        HRESULT hr = write_to(target, buffer, (uint32_t)n, &done);
        put += done;
        if (hr < 0) return hr;
    }
    if (read_bytes) *read_bytes = total;
    if (written) *written = put;
    return S_OK;
}

static void *stream_vtable[] = { stream_query, stream_addref, stream_release, stream_read, stream_denied, stream_seek, stream_denied, stream_copy,
    stream_ok, stream_ok, stream_unsupported, stream_unsupported, stream_stat, stream_unsupported };

HRESULT SHCreateStreamOnFileEx(const uint16_t *path, uint32_t mode, uint32_t attributes, BOOL create, void *template_, void **result)
{
    if (!result || !path) return E_POINTER;
    *result = NULL;
    if (mode & 3) return STG_E_ACCESSDENIED; /* writing is never asked for */
    char *name = utf8(path);
    if (!name) return E_OUTOFMEMORY;
    int fd = open(name, O_RDONLY | O_CLOEXEC), error = errno;
    free(name);
    if (fd < 0) return error == ENOENT ? (HRESULT)0x80070002 : STG_E_ACCESSDENIED;
    FileStream *stream = calloc(1, sizeof *stream);
    if (!stream) { close(fd); return E_OUTOFMEMORY; }
    stream->vtable = stream_vtable; stream->refs = 1; stream->fd = fd;
    *result = stream;
    return S_OK;
}

/* ---------------------------------------------------------------- sessions, tokens, desktops, processes (installed host) */

typedef struct { uint32_t magic, kind; uid_t uid; pid_t pid; int exited; } Object;
enum { TOKEN = 1, PROCESS, DESKTOP };
#define OBJECT_MAGIC 0x41564c44u

static Object *object(uint32_t kind, uid_t uid, pid_t pid)
{
    Object *o = calloc(1, sizeof *o);
    if (o) { o->magic = OBJECT_MAGIC; o->kind = kind; o->uid = uid; o->pid = pid; }
    else errno = ENOMEM;
    return o;
}
static Object *as(void *handle, uint32_t kind)
{
    Object *o = handle;
    return o && o != (void *)-1 && o->magic == OBJECT_MAGIC && o->kind == kind ? o : NULL;
}

BOOL CloseHandle(void *handle)
{
    Object *o = handle;
    if (o && o != (void *)-1 && o->magic == OBJECT_MAGIC) { o->magic = 0; free(o); }
    return 1;
}
void *GetCurrentProcess(void) { return (void *)-1; }

/* The user signed in to the console session is the owner of the X display. */
BOOL WTSQueryUserToken(uint32_t session, void **token)
{
    const char *name = getenv("DISPLAY"), *colon = name ? strchr(name, ':') : NULL;
    char socket_path[64];
    struct stat info;
    if (!token || !colon) { errno = ENOENT; return 0; }
    snprintf(socket_path, sizeof socket_path, "/tmp/.X11-unix/X%d", atoi(colon + 1));
    if (stat(socket_path, &info) != 0) { errno = ENOENT; return 0; }
    return (*token = object(TOKEN, info.st_uid, 0)) != NULL;
}
BOOL OpenProcessToken(void *process, uint32_t access, void **token) { return token && (*token = object(TOKEN, geteuid(), 0)) != NULL; }
BOOL DuplicateTokenEx(void *token, uint32_t access, void *attributes, int level, int type, void **duplicate)
{
    Object *t = as(token, TOKEN);
    if (!t || !duplicate) { errno = EINVAL; return 0; }
    return (*duplicate = object(TOKEN, t->uid, 0)) != NULL;
}
BOOL SetTokenInformation(void *token, int type, void *value, uint32_t length) { return as(token, TOKEN) != NULL; }

/* TokenUser: TOKEN_USER followed by the SID, S-1-5-18 (LocalSystem) for root, S-1-5-21-0-0-0-<uid> for a user. */
BOOL GetTokenInformation(void *token, int type, uint8_t *buffer, uint32_t length, uint32_t *returned)
{
    Object *t = as(token, TOKEN);
    if (!t || type != 1) { errno = EINVAL; return 0; }
    uint32_t sub[5] = { 18 }, count = 1;
    if (t->uid != 0) { sub[0] = 21; sub[1] = sub[2] = sub[3] = 0; sub[4] = (uint32_t)t->uid; count = 5; }
    uint32_t header = 2 * sizeof(void *), size = header + 8 + 4 * count;
    if (returned) *returned = size;
    if (!buffer || length < size) { errno = ENOBUFS; return 0; } /* ERROR_INSUFFICIENT_BUFFER */
    memset(buffer, 0, size);
    uint8_t *sid = buffer + header;
    *(uint8_t **)buffer = sid;
    sid[0] = 1; sid[1] = (uint8_t)count; sid[7] = 5; /* revision, sub-authority count, SECURITY_NT_AUTHORITY */
    memcpy(sid + 8, sub, 4 * count);
    return 1;
}

BOOL CreateEnvironmentBlock(void **environment, void *token, BOOL inherit) { if (environment) *environment = NULL; return 1; }
BOOL DestroyEnvironmentBlock(void *environment) { return 1; }

typedef struct { void *process, *thread; uint32_t processId, threadId; } PROCESS_INFORMATION;

/* Starts the managed program `application` with the command line's arguments as `mono application args` under the token's user. */
BOOL CreateProcessAsUserW(void *token, const uint16_t *application, uint16_t *command_line, void *pa, void *ta, BOOL inherit,
    uint32_t flags, void *environment, const uint16_t *directory, void *startup, PROCESS_INFORMATION *information)
{
    Object *t = as(token, TOKEN);
    char *app = utf8(application), *line = utf8(command_line), *dir = utf8(directory), *argv[34] = { "mono", app };
    int argc = 2;
    struct passwd *user = t ? getpwuid(t->uid) : NULL;
    char home[512] = "";
    if (user) snprintf(home, sizeof home, "%s", user->pw_dir);
    char *rest = line;
    if (rest && *rest == '"') { rest = strchr(rest + 1, '"'); rest = rest ? rest + 1 : NULL; }
    else if (rest) rest = strchr(rest, ' ');
    for (char *arg = rest ? strtok(rest, " ") : NULL; arg && argc < 33; arg = strtok(NULL, " ")) argv[argc++] = arg;
    argv[argc] = NULL;
    pid_t pid = t && app && information ? fork() : -1;
    if (pid == 0) {
        if (geteuid() == 0 && t->uid != 0 && user) {
            if (setgid(user->pw_gid) != 0 || setuid(t->uid) != 0) _exit(126);
            setenv("HOME", home, 1);
        }
        if (dir && *dir && chdir(dir) != 0) _exit(126);
        execvp("mono", argv);
        _exit(127);
    }
    free(app); free(line); free(dir);
    if (pid < 0) { errno = errno ? errno : EINVAL; return 0; }
    information->process = object(PROCESS, t->uid, pid);
    information->thread = object(PROCESS, t->uid, pid);
    information->processId = information->threadId = (uint32_t)pid;
    return 1;
}

uint32_t WaitForSingleObject(void *handle, uint32_t milliseconds)
{
    Object *p = as(handle, PROCESS);
    if (!p) return 0;
    for (uint32_t waited = 0; !p->exited; waited += 10) {
        int status;
        pid_t done = waitpid(p->pid, &status, WNOHANG);
        if (done == p->pid || (done < 0 && errno == ECHILD)) { p->exited = 1; break; }
        if (waited >= milliseconds) return 0x102; /* WAIT_TIMEOUT */
        usleep(10000);
    }
    return 0;
}

BOOL TerminateProcess(void *process, uint32_t code)
{
    Object *p = as(process, PROCESS);
    return p && (p->exited || kill(p->pid, SIGKILL) == 0);
}

/* The X display is the one desktop, always the normal ("Default") one; without a display there is none. */
void *OpenInputDesktop(uint32_t flags, BOOL inherit, uint32_t access)
{
    pthread_mutex_lock(&xlock);
    Display *d = X();
    pthread_mutex_unlock(&xlock);
    if (!d) { errno = ENOENT; return NULL; }
    return object(DESKTOP, geteuid(), 0);
}
BOOL GetUserObjectInformationW(void *handle, int index, uint16_t *information, uint32_t length, uint32_t *needed)
{
    static const uint16_t name[] = { 'D', 'e', 'f', 'a', 'u', 'l', 't', 0 };
    if (!as(handle, DESKTOP) || index != 2) { errno = EINVAL; return 0; }
    if (needed) *needed = sizeof name;
    if (!information || length < sizeof name) { errno = ENOBUFS; return 0; }
    memcpy(information, name, sizeof name);
    return 1;
}
BOOL SetThreadDesktop(void *desktop) { return as(desktop, DESKTOP) != NULL; }
BOOL CloseDesktop(void *desktop) { return CloseHandle(desktop); }
