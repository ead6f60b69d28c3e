/*
 * Stand-in for Windows' kernel32.dll, built as libkernel32.dll.so. It gives HelloHelper the
 * module handle it passes on to CreateWindowExW.
 */
#include <stdint.h>

typedef uint16_t WCHAR; /* CharSet.Unicode strings arrive as UTF-16 */

static char module;

void *GetModuleHandleW(const WCHAR *name) { return &module; }
