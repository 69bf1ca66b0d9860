/* Stand-in for Windows' window manager (user32.dll), which this machine lacks: only the four
   calls that ServiceMelletia 1 makes, for a desktop where no window is open. FindWindow finds
   nothing, so the others are never reached; they do nothing and return 0. */
#include <stddef.h>
#include <stdint.h>

void *FindWindow(const uint16_t *lpClassName, const uint16_t *lpWindowName) { return NULL; }
int IsIconic(void *hWnd) { return 0; }
int ShowWindow(void *hWnd, int nCmdShow) { return 0; }
int SetForegroundWindow(void *hWnd) { return 0; }
