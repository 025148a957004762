/* Stand-in for the Windows host: the user32.dll calls that the three programs make, and
 * kernel32's GetModuleHandle, answered from the X server. Keys come from XQueryKeymap,
 * buttons from XQueryPointer, windows from the X window tree, and the FilterKeys shortcut
 * is XKB's AccessXKeys control. Load it as libuser32.so, and through LD_PRELOAD. */
#include <X11/XKBlib.h>
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/keysym.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

typedef intptr_t (*HookProc)(int code, intptr_t message, void *data);

typedef struct { uint32_t vk, scan, flags, time; uintptr_t extra; } KeyboardHookData;

typedef struct {
    uint32_t size, flags;
    uintptr_t active, focus, capture, menu, move, caret;
    int32_t rect[4];
} FocusInfo;

typedef struct { uint32_t size, flags, wait, delay, repeat, bounce; } FilterKeys;

static Display *display;
static pthread_once_t opened = PTHREAD_ONCE_INIT;
static pthread_t hookThread;
static HookProc hookProc;
static volatile int hooked;
static char module;

__attribute__((constructor)) static void start(void) { XInitThreads(); }

static void openDisplay(void) { display = XOpenDisplay(NULL); }

static Display *x(void) {
    pthread_once(&opened, openDisplay);
    return display;
}

/* The keysym of a virtual key; a generic modifier gives its left key here and its right key in
 * *other. 0 when the key is not in the table. */
static KeySym keysymOf(int vk, KeySym *other) {
    static const KeySym modifiers[] = { XK_Shift_L, XK_Shift_R, XK_Control_L, XK_Control_R,
        XK_Alt_L, XK_Alt_R };
    *other = 0;
    if (vk >= 0x10 && vk <= 0x12) {
        *other = modifiers[(vk - 0x10) * 2 + 1];
        return modifiers[(vk - 0x10) * 2];
    }
    if (vk >= 0xa0 && vk <= 0xa5) return modifiers[vk - 0xa0];
    if (vk >= 0x30 && vk <= 0x39) return XK_0 + (vk - 0x30);
    if (vk >= 0x41 && vk <= 0x5a) return XK_a + (vk - 0x41);
    if (vk >= 0x60 && vk <= 0x69) return XK_KP_0 + (vk - 0x60);
    if (vk >= 0x70 && vk <= 0x7b) return XK_F1 + (vk - 0x70);
    if (vk >= 0x25 && vk <= 0x28) return XK_Left + (vk - 0x25);
    switch (vk) {
    case 0x1b: return XK_Escape;
    case 0x0d: return XK_Return;
    case 0x20: return XK_space;
    case 0x09: return XK_Tab;
    }
    return 0;
}

static int keyDown(const char *keys, KeySym sym) {
    KeyCode code = sym ? XKeysymToKeycode(display, sym) : 0;
    return code && (keys[code / 8] >> (code % 8)) & 1;
}

short GetAsyncKeyState(int vk) {
    if (!x()) return 0;
    if (vk == 0x01 || vk == 0x02 || vk == 0x04) {
        Window root, child;
        int rootX, rootY, windowX, windowY;
        unsigned int mask;
        unsigned int button = vk == 0x01 ? Button1Mask : vk == 0x02 ? Button3Mask : Button2Mask;
        XQueryPointer(display, DefaultRootWindow(display), &root, &child, &rootX, &rootY,
            &windowX, &windowY, &mask);
        return mask & button ? (short)0x8000 : 0;
    }
    KeySym other, sym = keysymOf(vk, &other);
    if (!sym) return 0;
    char keys[32];
    XQueryKeymap(display, keys);
    return keyDown(keys, sym) || keyDown(keys, other) ? (short)0x8000 : 0;
}

/* The child of the root that holds window, or 0. */
static Window topLevel(Window window) {
    Window root, parent, *children;
    unsigned int count;
    while (window && XQueryTree(display, window, &root, &parent, &children, &count)) {
        if (children) XFree(children);
        if (parent == root) return window;
        window = parent;
    }
    return 0;
}

static Window focused(void) {
    Window focus;
    int revert;
    XGetInputFocus(display, &focus, &revert);
    return focus == PointerRoot || focus == DefaultRootWindow(display) ? None : focus;
}

void *GetForegroundWindow(void) {
    return x() ? (void *)topLevel(focused()) : NULL;
}

int GetGUIThreadInfo(uint32_t thread, FocusInfo *info) {
    Window focus;
    if (thread != 0 || !x() || !(focus = focused())) return 0;
    info->focus = focus;
    info->active = topLevel(focus);
    return 1;
}

/* The class part of WM_CLASS into buffer, as UTF-16. */
int GetClassName(void *window, uint16_t *buffer, int length) {
    XClassHint hint;
    int count = 0;
    if (!window || !x() || length < 1 || !XGetClassHint(display, (Window)window, &hint)) return 0;
    for (; hint.res_class[count] && count < length - 1; count++)
        buffer[count] = (unsigned char)hint.res_class[count];
    buffer[count] = 0;
    XFree(hint.res_name);
    XFree(hint.res_class);
    return count;
}

void *FindWindow(const uint16_t *cls, const uint16_t *title) {
    Window root, parent, *children, found = 0;
    unsigned int count;
    if (!x() || !XQueryTree(display, DefaultRootWindow(display), &root, &parent, &children, &count))
        return NULL;
    for (unsigned int i = 0; i < count && !found; i++) {
        uint16_t name[256];
        int length = GetClassName((void *)children[i], name, 256), same = 1;
        for (int j = 0; j <= length && same; j++) same = name[j] == cls[j];
        if (length && same) found = children[i];
    }
    if (children) XFree(children);
    return (void *)found;
}

uint32_t GetWindowThreadProcessId(void *window, uint32_t *process) {
    Atom type;
    int format;
    unsigned long count, left;
    unsigned char *data = NULL;
    *process = 0;
    if (window && x() && XGetWindowProperty(display, (Window)window,
            XInternAtom(display, "_NET_WM_PID", False), 0, 1, False, XA_CARDINAL, &type,
            &format, &count, &left, &data) == Success && data && count)
        *process = (uint32_t)*(unsigned long *)data;
    if (data) XFree(data);
    return *process;
}

/* The low-level keyboard hook: each change of the keymap goes to the hook procedure, with the
 * left and right codes for modifiers. */
static void *watchKeys(void *unused) {
    int vkOf[256] = { 0 };
    char before[32], now[32];
    for (int vk = 0xfe; vk > 0; vk--) {
        KeySym other, sym = keysymOf(vk, &other);
        KeyCode code = sym && !other ? XKeysymToKeycode(display, sym) : 0;
        if (code) vkOf[code] = vk;
    }
    XQueryKeymap(display, before);
    while (hooked) {
        usleep(5000);
        XQueryKeymap(display, now);
        for (int code = 8; code < 256; code++) {
            int down = (now[code / 8] >> (code % 8)) & 1;
            if (!vkOf[code] || down == ((before[code / 8] >> (code % 8)) & 1)) continue;
            KeyboardHookData data = { vkOf[code], code - 8, down ? 0 : 0x80, 0, 0 };
            if (hookProc(0, down ? 0x100 : 0x101, &data) && down)
                fprintf(stderr, "user32 stand-in: key 0x%02x kept from the focused window\n",
                    vkOf[code]);
        }
        memcpy(before, now, sizeof now);
    }
    return unused;
}

void *SetWindowsHookEx(int type, HookProc proc, void *module, uint32_t thread) {
    if (type != 13 || hooked || !x()) return NULL;
    hookProc = proc;
    hooked = 1;
    if (pthread_create(&hookThread, NULL, watchKeys, NULL)) return hooked = 0, NULL;
    return &hookThread;
}

int UnhookWindowsHookEx(void *handle) {
    if (handle != &hookThread || !hooked) return 0;
    hooked = 0;
    return !pthread_join(hookThread, NULL);
}

intptr_t CallNextHookEx(void *handle, int code, intptr_t message, void *data) { return 0; }

void *GetModuleHandle(const uint16_t *name) { return &module; }

/* FilterKeys: only the shortcut flag (0x4), kept as XKB's AccessXKeys control. */
int SystemParametersInfo(uint32_t action, uint32_t param, FilterKeys *keys, uint32_t flags) {
    if ((action != 0x32 && action != 0x33) || keys->size != sizeof *keys || !x()) return 0;
    if (action == 0x33) {
        XkbChangeEnabledControls(display, XkbUseCoreKbd, XkbAccessXKeysMask,
            keys->flags & 0x4 ? XkbAccessXKeysMask : 0);
        XSync(display, False);
        return 1;
    }
    XkbDescPtr keyboard = XkbGetMap(display, 0, XkbUseCoreKbd);
    if (!keyboard) return 0;
    if (XkbGetControls(display, XkbAllControlsMask, keyboard) != Success) {
        XkbFreeKeyboard(keyboard, 0, True);
        return 0;
    }
    memset(keys, 0, sizeof *keys);
    keys->size = sizeof *keys;
    keys->flags = keyboard->ctrls->enabled_ctrls & XkbAccessXKeysMask ? 0x4 : 0;
    XkbFreeKeyboard(keyboard, 0, True);
    return 1;
}
