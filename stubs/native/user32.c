/* Stand-in for the three user32.dll functions LauncherWindow calls, built as libuser32.so for Mono.
   There is no Windows window manager here: windows are never maximised and have no rectangle, so
   LauncherWindow.WndProc leaves hit testing to the base class; SetWindowPos has nothing to do. */
#include <stdint.h>

typedef struct { int32_t left, top, right, bottom; } window_rectangle;

int32_t IsZoomed(void *window) { (void)window; return 0; }

int32_t GetWindowRect(void *window, window_rectangle *rect)
{
    (void)window; (void)rect;
    return 0;
}

int32_t SetWindowPos(void *window, void *insert_after, int32_t x, int32_t y, int32_t width, int32_t height, uint32_t flags)
{
    (void)window; (void)insert_after; (void)x; (void)y; (void)width; (void)height; (void)flags;
    return 1;
}
