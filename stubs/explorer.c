/* Stand-in for an Explorer window: a top-level X window of the frame class (CabinetWClass by
 * default; Progman makes the desktop) with its _NET_WM_PID set, whose file view, a child of the
 * view class (DirectUIHWND; SysListView32 on the desktop), holds the keyboard focus.
 * Usage: explorer [frame-class [view-class]] */
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <unistd.h>

static Window create(Display *display, Window parent, char *cls) {
    XClassHint hint = { "explorer", cls };
    Window window = XCreateSimpleWindow(display, parent, 0, 0, 400, 300, 0, 0, 0xffffff);
    XSetClassHint(display, window, &hint);
    XSelectInput(display, window, StructureNotifyMask);
    XMapWindow(display, window);
    return window;
}

int main(int argc, char **argv) {
    Display *display = XOpenDisplay(NULL);
    if (!display) return 1;
    Window frame = create(display, DefaultRootWindow(display),
        argc > 1 ? argv[1] : "CabinetWClass");
    unsigned long pid = getpid();
    XChangeProperty(display, frame, XInternAtom(display, "_NET_WM_PID", False), XA_CARDINAL, 32,
        PropModeReplace, (unsigned char *)&pid, 1);
    Window view = create(display, frame, argc > 2 ? argv[2] : "DirectUIHWND");
    for (XEvent event;;) {
        XNextEvent(display, &event);
        if (event.type == MapNotify && event.xmap.window == view)
            XSetInputFocus(display, view, RevertToParent, CurrentTime);
    }
}
