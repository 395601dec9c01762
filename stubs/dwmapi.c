/* Stand-in for the Windows DLL dwmapi.dll, so Setup's window opens under Mono off Windows.
   There is no Desktop Window Manager here: every attribute request fails, and the window keeps
   its default frame, as it does on Windows when both attributes are refused. */
#include <stdint.h>

#define E_NOTIMPL ((int32_t)0x80004001)

int32_t DwmSetWindowAttribute(void *window, int32_t attribute, const void *value, int32_t size) {
    (void)window; (void)attribute; (void)value; (void)size;
    return E_NOTIMPL;
}
