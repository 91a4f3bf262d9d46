/* Stand-in for dwmapi.dll's DwmSetWindowAttribute, built as libdwmapi.so for Mono. There is no
   desktop window manager to colour a border here, so the call succeeds and changes nothing. */
#include <stdint.h>

int32_t DwmSetWindowAttribute(void *window, int32_t attribute, const void *value, int32_t size)
{
    (void)window; (void)attribute; (void)value; (void)size;
    return 0;
}
