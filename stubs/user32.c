/*
 * Stand-in for Windows' user32.dll, built as libuser32.dll.so. There is no Windows desktop here:
 * it hands out window handles and lets every call on them succeed, so that HelloHelper gets the
 * owner window that the Hello sheet needs.
 */
#include <stdint.h>

typedef uint16_t WCHAR; /* CharSet.Unicode strings arrive as UTF-16 */

static intptr_t windows;

void *CreateWindowExW(uint32_t ex, const WCHAR *cls, const WCHAR *name, uint32_t style,
    int x, int y, int w, int h, void *parent, void *menu, void *inst, void *param)
{
    return (void *)++windows;
}

int ShowWindow(void *h, int cmd) { return 1; }

int SetForegroundWindow(void *h) { return 1; }

int DestroyWindow(void *h) { return 1; }
