/* Stand-in for Windows' user32.dll GetLastInputInfo, which Mono lacks. Mono loads it as
 * libuser32.so from the program's folder. It gives the time of the last user input in the clock of
 * Mono's Environment.TickCount (CLOCK_MONOTONIC milliseconds), read from the X server's idle time
 * (MIT-SCREEN-SAVER). Where there is no display it still succeeds, reporting no input since the
 * program started. */
#include <pthread.h>
#include <stdint.h>
#include <time.h>
#include <X11/Xlib.h>
#include <X11/extensions/scrnsaver.h>

typedef struct { uint32_t cbSize; uint32_t dwTime; } LASTINPUTINFO;

static pthread_mutex_t mutex = PTHREAD_MUTEX_INITIALIZER;
static Display *display;
static int display_tried;
static uint32_t start_ticks;

static uint32_t ticks(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (uint32_t)((uint64_t)now.tv_sec * 1000 + now.tv_nsec / 1000000);
}

__attribute__((constructor)) static void on_load(void) { start_ticks = ticks(); }

int GetLastInputInfo(LASTINPUTINFO *info)
{
    int event_base, error_base;
    uint32_t last_input = start_ticks;

    pthread_mutex_lock(&mutex);
    if (!display_tried) {
        display_tried = 1;
        display = XOpenDisplay(NULL);
        if (display && !XScreenSaverQueryExtension(display, &event_base, &error_base)) {
            XCloseDisplay(display);
            display = NULL;
        }
    }
    if (display) {
        XScreenSaverInfo *saver = XScreenSaverAllocInfo();
        if (saver && XScreenSaverQueryInfo(display, DefaultRootWindow(display), saver))
            last_input = ticks() - (uint32_t)saver->idle;
        XFree(saver);
    }
    pthread_mutex_unlock(&mutex);

    info->dwTime = last_input;
    return 1;
}
