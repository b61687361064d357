/* Stand-in for Windows' user32: the two calls the launcher's drag strip makes, doing nothing. */
#include <stdint.h>

int ReleaseCapture(void)
{
    return 1;
}

intptr_t SendMessage(intptr_t window, int message, intptr_t wParam, intptr_t lParam)
{
    (void)window;
    (void)message;
    (void)wParam;
    (void)lParam;
    return 0;
}
