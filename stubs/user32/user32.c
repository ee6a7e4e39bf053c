/*
 * Host stand-in for Windows' User32.dll: only GetLastInputInfo, for IdleTimeLookUp. Mono loads it
 * as libUser32.so from the .exe's folder. The last input tick is now, on Mono's
 * Environment.TickCount clock (CLOCK_MONOTONIC in milliseconds), less the X server's idle time.
 */
#include <stdint.h>
#include <time.h>
#include <X11/Xlib.h>
#include <X11/extensions/scrnsaver.h>

typedef struct {
    uint32_t cbSize;
    uint32_t dwTime;
} LASTINPUTINFO;

int GetLastInputInfo(LASTINPUTINFO *plii)
{
    Display *display = XOpenDisplay(NULL);
    if (display == NULL) {
        return 0;
    }
    int ok = 0;
    XScreenSaverInfo *info = XScreenSaverAllocInfo();
    if (info != NULL && XScreenSaverQueryInfo(display, DefaultRootWindow(display), info)) {
        struct timespec now;
        clock_gettime(CLOCK_MONOTONIC, &now);
        uint64_t nowMs = (uint64_t)now.tv_sec * 1000 + now.tv_nsec / 1000000;
        plii->dwTime = (uint32_t)(nowMs - info->idle);
        ok = 1;
    }
    XFree(info);
    XCloseDisplay(display);
    return ok;
}
