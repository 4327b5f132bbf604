/*
 * Stand-in for user32.dll's hotkey and message functions, which Mono lacks. KeyboardHook calls
 * RegisterHotKey, UnregisterHotKey and PostMessage. No global hotkey reaches a program on this
 * machine, so registering and unregistering succeed and do nothing, and no message is posted.
 */
#include <stdint.h>

typedef int32_t BOOL;

BOOL RegisterHotKey(void *hWnd, int32_t id, uint32_t fsModifiers, uint32_t vk)
{
    (void)hWnd; (void)id; (void)fsModifiers; (void)vk;
    return 1;
}

BOOL UnregisterHotKey(void *hWnd, int32_t id)
{
    (void)hWnd; (void)id;
    return 1;
}

void *PostMessage(void *hWnd, uint32_t msg, void *wParam, void *lParam)
{
    (void)hWnd; (void)msg; (void)wParam; (void)lParam;
    return 0;
}
