/* Stand-in for user32.dll: device notifications. RegisterDeviceNotification watches the bus
 * folder and posts WM_DEVICECHANGE to the window as Mono WinForms receives posted messages
 * (an X11 ClientMessage of type _SWF_PostMessageAtom). */
#include <X11/Xlib.h>
#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <unistd.h>
#include "win32.h"

#define WM_DEVICECHANGE 0x0219
#define DBT_DEVICEARRIVAL 0x8000
#define DBT_DEVICEREMOVECOMPLETE 0x8004

typedef struct {
    uint32_t dbcc_size, dbcc_devicetype, dbcc_reserved;
    GUID dbcc_classguid;
    uint16_t dbcc_name;
} DEV_BROADCAST_DEVICEINTERFACE;

/* lParam of every notification: it must outlive the message, so it is never freed, and it must
 * lie below 2 GiB, since a format-32 ClientMessage carries 32 bits a value through the X server. */
static DEV_BROADCAST_DEVICEINTERFACE *broadcast;

static DEV_BROADCAST_DEVICEINTERFACE *low_broadcast(void)
{
    for (uintptr_t hint = 0x10000000; hint < 0x80000000; hint += 0x10000000) {
        void *p = mmap((void *)hint, 4096, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS, -1, 0);
        if (p != MAP_FAILED && (uintptr_t)p < 0x80000000)
            return p;
        if (p != MAP_FAILED)
            munmap(p, 4096);
    }
    return NULL;
}

typedef struct {
    long hwnd;
    volatile int stop;
    pthread_t thread;
} Watcher;

static int contains(char names[][256], int n, const char *name)
{
    for (int i = 0; i < n; i++)
        if (strcmp(names[i], name) == 0)
            return 1;
    return 0;
}

static void post(Display *dpy, Atom atom, long hwnd, long wparam)
{
    XEvent ev;
    memset(&ev, 0, sizeof ev);
    ev.xclient.type = ClientMessage;
    ev.xclient.window = hwnd;
    ev.xclient.message_type = atom;
    ev.xclient.format = 32;
    ev.xclient.data.l[0] = hwnd;
    ev.xclient.data.l[1] = WM_DEVICECHANGE;
    ev.xclient.data.l[2] = wparam;
    ev.xclient.data.l[3] = (long)broadcast;
    XSendEvent(dpy, hwnd, False, 0, &ev);
    XFlush(dpy);
}

static void *watch(void *arg)
{
    Watcher *w = arg;
    static char before[MAX_DEVICES][256], now[MAX_DEVICES][256];
    Display *dpy = XOpenDisplay(NULL);
    if (!dpy)
        return NULL;
    Atom atom = XInternAtom(dpy, "_SWF_PostMessageAtom", False);
    int nbefore = usb_list(before);
    while (!w->stop) {
        usleep(200 * 1000);
        int nnow = usb_list(now);
        for (int i = 0; i < nnow; i++)
            if (!contains(before, nbefore, now[i]))
                post(dpy, atom, w->hwnd, DBT_DEVICEARRIVAL);
        for (int i = 0; i < nbefore; i++)
            if (!contains(now, nnow, before[i]))
                post(dpy, atom, w->hwnd, DBT_DEVICEREMOVECOMPLETE);
        memcpy(before, now, sizeof now);
        nbefore = nnow;
    }
    XCloseDisplay(dpy);
    return NULL;
}

HANDLE RegisterDeviceNotification(HANDLE hwnd, void *filter, unsigned flags)
{
    if (!broadcast && (broadcast = low_broadcast()) == NULL)
        return NULL;
    broadcast->dbcc_size = sizeof *broadcast;
    broadcast->dbcc_devicetype = 5; /* DBT_DEVTYP_DEVICEINTERFACE */
    broadcast->dbcc_classguid = usb_device_guid;
    Watcher *w = calloc(1, sizeof *w);
    w->hwnd = (long)hwnd;
    if (pthread_create(&w->thread, NULL, watch, w) != 0) {
        free(w);
        return NULL;
    }
    return w;
}

BOOL UnregisterDeviceNotification(HANDLE handle)
{
    Watcher *w = handle;
    if (!w)
        return 0;
    w->stop = 1;
    pthread_join(w->thread, NULL);
    free(w);
    return 1;
}

int ShowWindow(HANDLE hwnd, int cmd) { return 1; }
BOOL SetForegroundWindow(HANDLE hwnd) { return 1; }
