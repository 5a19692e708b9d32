/* Stand-in for Windows' user32.dll (built as libuser32.so for Mono): only the functions
 * Field Atlas calls, answering as a desktop with no game window in front. */
#include <stdint.h>
#include <stddef.h>

typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t x, y; } POINT;

void *GetForegroundWindow(void) { return NULL; }
uint32_t GetWindowThreadProcessId(void *h, uint32_t *process) { if (process) *process = 0; return 0; }
int32_t GetClientRect(void *h, RECT *r) { return 0; }
int32_t ClientToScreen(void *h, POINT *p) { return 0; }
int32_t IsIconic(void *h) { return 0; }
int32_t RegisterHotKey(void *h, int32_t id, uint32_t modifiers, uint32_t key) { return 0; }
int32_t UnregisterHotKey(void *h, int32_t id) { return 1; }
int32_t ReleaseCapture(void) { return 1; }
void *SendMessage(void *h, int32_t m, void *w, void *l) { return NULL; }
int32_t DestroyIcon(void *h) { return 1; }
