/* Stand-in for user32.dll's SendMessageTimeoutA, which the program calls in BroadcastChange.
 * Windows is not rebuilt here: this host keeps no top-level windows to notify, so the broadcast
 * reaches none, sets *lpdwResult and reports success. Built as libuser32.so beside CleanUp.exe. */
#include <stdint.h>

uint32_t SendMessageTimeoutA(uint32_t hWnd, uint32_t Msg, uint32_t wParam, const char *lParam,
                             uint32_t fuFlags, uint32_t uTimeout, uint32_t *lpdwResult)
{
    (void) hWnd; (void) Msg; (void) wParam; (void) lParam; (void) fuFlags; (void) uTimeout;
    if (lpdwResult)
        *lpdwResult = 0;
    return 1;
}
