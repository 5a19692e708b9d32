/* Stand-in for Windows' user32.dll (built as libuser32.so for Mono): only the functions
 * Field Atlas calls, answering as a desktop where the running game is in front. While a process
 * named EliteDangerous64 (the game stand-in) runs, its window is the foreground window: the
 * handle is that process's id, GetWindowThreadProcessId gives that id, the client area is the
 * size of the X display's screen (DISPLAY) at screen origin (0,0), and it is never minimized.
 * With no game running there is no window in front and the window functions fail. */
#include <dirent.h>
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t x, y; } POINT;

/* Whether pid is a running process whose program is named EliteDangerous64. */
static int game(long pid)
{
    char path[64], name[4096] = "";
    snprintf(path, sizeof path, "/proc/%ld/cmdline", pid);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    size_t n = fread(name, 1, sizeof name - 1, f);
    fclose(f);
    name[n] = 0;
    const char *base = strrchr(name, '/');
    return n > 0 && strcmp(base ? base + 1 : name, "EliteDangerous64") == 0;
}

void *GetForegroundWindow(void)
{
    DIR *proc = opendir("/proc");
    struct dirent *entry;
    long found = 0;
    while (proc && !found && (entry = readdir(proc)))
    {
        char *end;
        long pid = strtol(entry->d_name, &end, 10);
        if (*end == 0 && pid > 0 && game(pid)) found = pid;
    }
    if (proc) closedir(proc);
    return (void *)(intptr_t)found;
}

static int window(void *h) { return h != NULL && game((long)(intptr_t)h); }

uint32_t GetWindowThreadProcessId(void *h, uint32_t *process)
{
    uint32_t pid = window(h) ? (uint32_t)(intptr_t)h : 0;
    if (process) *process = pid;
    return pid;
}

/* The X display's screen size, read once through the libX11 that Mono's WinForms loads too. */
int32_t GetClientRect(void *h, RECT *r)
{
    static int width, height;
    if (!window(h)) return 0;
    void *x11 = width > 0 ? NULL : dlopen("libX11.so.6", RTLD_LAZY);
    if (x11)
    {
        void *(*open)(const char *) = (void *(*)(const char *))dlsym(x11, "XOpenDisplay");
        int (*screen)(void *) = (int (*)(void *))dlsym(x11, "XDefaultScreen");
        int (*displayWidth)(void *, int) = (int (*)(void *, int))dlsym(x11, "XDisplayWidth");
        int (*displayHeight)(void *, int) = (int (*)(void *, int))dlsym(x11, "XDisplayHeight");
        int (*close)(void *) = (int (*)(void *))dlsym(x11, "XCloseDisplay");
        void *display = open && screen && displayWidth && displayHeight && close ? open(NULL) : NULL;
        if (display) { width = displayWidth(display, screen(display)); height = displayHeight(display, screen(display)); close(display); }
        dlclose(x11);
    }
    if (width <= 0 || height <= 0) return 0;
    r->left = r->top = 0;
    r->right = width;
    r->bottom = height;
    return 1;
}

int32_t ClientToScreen(void *h, POINT *p) { return window(h); }
int32_t IsIconic(void *h) { return 0; }
int32_t RegisterHotKey(void *h, int32_t id, uint32_t modifiers, uint32_t key) { return 0; }
int32_t UnregisterHotKey(void *h, int32_t id) { return 1; }
int32_t ReleaseCapture(void) { return 1; }
void *SendMessage(void *h, int32_t m, void *w, void *l) { return NULL; }
int32_t DestroyIcon(void *h) { return 1; }
