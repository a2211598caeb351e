/* Plain stand-in for the user32.dll calls of src/Native.cs, used only off Windows (UseStubs):
   the exe's config maps Mono's user32.dll to this library. There are no Windows windows here, so
   every call but RegisterWindowMessage reports that it could not be carried out. */
#include <stdint.h>

/* The same string gives the same number in every process, in Windows' registered range. */
static int registered(const uint16_t *name)
{
    uint32_t hash = 2166136261u;
    for (; name && *name; name++) hash = (hash ^ *name) * 16777619u;
    return 0xC000 + (int)(hash % 0x4000);
}

int RegisterWindowMessage(const uint16_t *name) { return registered(name); }
int RegisterWindowMessageW(const uint16_t *name) { return registered(name); }

int PostMessage(void *hwnd, int msg, void *wparam, void *lparam) { return 0; }
int RegisterHotKey(void *hwnd, int id, int modifiers, int vk) { return 0; }
int UnregisterHotKey(void *hwnd, int id) { return 0; }
void *GetSystemMenu(void *hwnd, int revert) { return 0; }
int AppendMenu(void *menu, int flags, void *id, const uint16_t *text) { return 0; }
int AppendMenuW(void *menu, int flags, void *id, const uint16_t *text) { return 0; }
int SetForegroundWindow(void *hwnd) { return 0; }
int GetLastInputInfo(void *info) { return 0; }
int FlashWindowEx(void *info) { return 0; }
