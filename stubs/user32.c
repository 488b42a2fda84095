/* Stand-in for the five Windows user32.dll window calls that the installer makes (EnumWindows,
 * IsWindowVisible, GetWindowThreadProcessId, SetWindowPos, ShowWindow), done over Xlib. Built as
 * libuser32.so, which Mono loads for "user32.dll". A window handle is an X window id. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>

typedef int (*EnumWindowsCallback)(void *window, void *state);

static Display *display;
static int failed;

static int RecordError(Display *d, XErrorEvent *e)
{
    (void)d; (void)e;
    failed = 1;
    return 0;
}

/* X errors (a window gone meanwhile, say) are caught here, not by the process's own handler. */
static int (*Begin(void))(Display *, XErrorEvent *)
{
    if (display == NULL)
    {
        display = XOpenDisplay(NULL);
    }
    failed = 0;
    return XSetErrorHandler(RecordError);
}

static int End(int (*previous)(Display *, XErrorEvent *))
{
    if (display != NULL)
    {
        XSync(display, False);
    }
    XSetErrorHandler(previous);
    return display != NULL && !failed;
}

int EnumWindows(EnumWindowsCallback callback, void *state)
{
    Window root, parent, *children = NULL;
    unsigned int count = 0, i;
    int (*previous)(Display *, XErrorEvent *) = Begin();
    int ok = display != NULL && XQueryTree(display, DefaultRootWindow(display), &root, &parent, &children, &count);
    End(previous);
    for (i = 0; ok && i < count; i++)
    {
        if (!callback((void *)children[i], state))
        {
            break;
        }
    }
    if (children != NULL)
    {
        XFree(children);
    }
    return ok;
}

int IsWindowVisible(void *window)
{
    XWindowAttributes attributes;
    int (*previous)(Display *, XErrorEvent *) = Begin();
    int found = display != NULL && XGetWindowAttributes(display, (Window)window, &attributes);
    return End(previous) && found && attributes.map_state == IsViewable;
}

unsigned int GetWindowThreadProcessId(void *window, unsigned int *processId)
{
    Atom type;
    int format;
    unsigned long items, after;
    unsigned char *data = NULL;
    unsigned int pid = 0;
    int (*previous)(Display *, XErrorEvent *) = Begin();
    if (display != NULL
        && XGetWindowProperty(display, (Window)window, XInternAtom(display, "_NET_WM_PID", False), 0, 1, False, XA_CARDINAL,
                              &type, &format, &items, &after, &data) == Success
        && data != NULL && items == 1 && format == 32)
    {
        pid = (unsigned int)*(unsigned long *)data;
    }
    if (data != NULL)
    {
        XFree(data);
    }
    End(previous);
    if (processId != NULL)
    {
        *processId = pid;
    }
    /* On Linux a process's first thread has the process's id. */
    return pid;
}

int SetWindowPos(void *window, void *insertAfter, int x, int y, int width, int height, unsigned int flags)
{
    (void)insertAfter;
    int (*previous)(Display *, XErrorEvent *) = Begin();
    if (display != NULL)
    {
        XMoveResizeWindow(display, (Window)window, x, y, (unsigned int)width, (unsigned int)height);
        if (flags & 0x0040)
        {
            XMapRaised(display, (Window)window);
        }
    }
    return End(previous);
}

int ShowWindow(void *window, int command)
{
    (void)command;
    int wasVisible = IsWindowVisible(window);
    int (*previous)(Display *, XErrorEvent *) = Begin();
    if (display != NULL)
    {
        XMapRaised(display, (Window)window);
    }
    End(previous);
    return wasVisible;
}
