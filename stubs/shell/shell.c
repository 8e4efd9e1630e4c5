/* Stand-in for the Windows shell32.dll and user32.dll calls of LocalTTSStudio.exe under Mono, which
   has neither. Built twice, as libshell32.so and libuser32.so beside the exe. Like the shell, it keeps
   the process's AppUserModelID and each window's small and large icons, so that they can be read back. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define WM_GETICON 0x7F
#define WM_SETICON 0x80
#define MAX_WINDOWS 256

static uint16_t *app_id;
static struct { intptr_t window, icons[2]; } windows[MAX_WINDOWS];

static uint16_t *copy_wide(const uint16_t *text) {
    size_t length = 0;
    while (text[length]) length++;
    uint16_t *copy = malloc((length + 1) * sizeof *copy);
    if (copy) memcpy(copy, text, (length + 1) * sizeof *copy);
    return copy;
}

int SetCurrentProcessExplicitAppUserModelID(const uint16_t *id) {
    uint16_t *copy = copy_wide(id);
    if (!copy) return (int)0x8007000E; /* E_OUTOFMEMORY */
    free(app_id);
    app_id = copy;
    return 0;
}

/* The caller frees the copy with CoTaskMemFree, which is free() under Mono. */
int GetCurrentProcessExplicitAppUserModelID(uint16_t **id) {
    *id = app_id ? copy_wide(app_id) : NULL;
    return *id ? 0 : (int)0x80004005; /* E_FAIL */
}

intptr_t SendMessage(intptr_t window, uint32_t message, intptr_t kind, intptr_t value) {
    int i = 0;
    while (i < MAX_WINDOWS && windows[i].window && windows[i].window != window) i++;
    if (i == MAX_WINDOWS || kind < 0 || kind > 1) return 0;
    if (message == WM_GETICON) return windows[i].window == window ? windows[i].icons[kind] : 0;
    if (message != WM_SETICON) return 0;
    windows[i].window = window;
    intptr_t previous = windows[i].icons[kind];
    windows[i].icons[kind] = value;
    return previous;
}
