/* Stand-in for Windows' window manager (user32.dll), so that AppAudioCapture's --hwnd runs under
 * Mono on Linux. The desktop's windows are the text file named by the environment variable
 * STANDIN_WINDOWS, one line per window: "HWND PID PARENT", HWND and PARENT in hex, PARENT 0 for a
 * top-level window. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

typedef struct { uintptr_t hwnd; unsigned pid; uintptr_t parent; } Window;

/* Reads the windows file; the caller frees the list. */
static int LoadWindows(Window **windows)
{
    const char *path = getenv("STANDIN_WINDOWS");
    FILE *f = path != NULL ? fopen(path, "r") : NULL;
    int count = 0;
    Window w;
    *windows = NULL;
    while (f != NULL && fscanf(f, "%lx %u %lx", &w.hwnd, &w.pid, &w.parent) == 3)
    {
        *windows = realloc(*windows, (count + 1) * sizeof(Window));
        (*windows)[count++] = w;
    }
    if (f != NULL)
    {
        fclose(f);
    }
    return count;
}

static const Window *Find(const Window *windows, int count, uintptr_t hwnd)
{
    for (int i = 0; i < count; i++)
    {
        if (windows[i].hwnd == hwnd)
        {
            return &windows[i];
        }
    }
    return NULL;
}

unsigned GetWindowThreadProcessId(uintptr_t hwnd, unsigned *processId)
{
    Window *windows;
    int count = LoadWindows(&windows);
    const Window *w = Find(windows, count, hwnd);
    *processId = w != NULL ? w->pid : 0;
    free(windows);
    /* The thread id is the owner's main thread, whose id on Linux is the pid. */
    return *processId;
}

/* Calls back for every descendant of parent, in the file's order, until the callback returns 0. */
int EnumChildWindows(uintptr_t parent, int (*callback)(uintptr_t hwnd, intptr_t lParam), intptr_t lParam)
{
    Window *windows;
    int count = LoadWindows(&windows);
    for (int i = 0; i < count; i++)
    {
        const Window *up = &windows[i];
        /* Walks up at most count levels, so that a cycle in the file ends. */
        for (int depth = 0; up != NULL && up->parent != parent && depth < count; depth++)
        {
            up = Find(windows, count, up->parent);
        }
        if (up != NULL && up->parent == parent && !callback(windows[i].hwnd, lParam))
        {
            break;
        }
    }
    free(windows);
    return 1;
}
