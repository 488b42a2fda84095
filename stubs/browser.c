/* Stand-in browser: not a real browser. The installer starts chrome.exe, msedge.exe, brave.exe
 * or launcher.exe with an extensions page as its one argument; each of those is this program built
 * under that name. It prints the URL, shows a top-level X window titled with it and carrying its
 * own _NET_WM_PID, and stays until the window is closed or the process is ended. */
#include <stdio.h>
#include <unistd.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>

int main(int argc, char **argv)
{
    const char *url = argc > 1 ? argv[1] : "about:blank";
    printf("%s opening %s\n", argv[0], url);
    fflush(stdout);
    Display *display = XOpenDisplay(NULL);
    if (display == NULL)
    {
        fprintf(stderr, "%s: cannot open display\n", argv[0]);
        return 1;
    }
    Window window = XCreateSimpleWindow(display, DefaultRootWindow(display), 100, 100, 640, 480, 1,
                                        BlackPixel(display, DefaultScreen(display)), WhitePixel(display, DefaultScreen(display)));
    XStoreName(display, window, url);
    unsigned long pid = (unsigned long)getpid();
    XChangeProperty(display, window, XInternAtom(display, "_NET_WM_PID", False), XA_CARDINAL, 32, PropModeReplace, (unsigned char *)&pid, 1);
    Atom deleteWindow = XInternAtom(display, "WM_DELETE_WINDOW", False);
    XSetWMProtocols(display, window, &deleteWindow, 1);
    XSelectInput(display, window, StructureNotifyMask);
    XMapWindow(display, window);
    for (;;)
    {
        XEvent event;
        XNextEvent(display, &event);
        if (event.type == DestroyNotify || (event.type == ClientMessage && (Atom)event.xclient.data.l[0] == deleteWindow))
        {
            break;
        }
    }
    XCloseDisplay(display);
    return 0;
}
