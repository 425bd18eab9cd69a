/*
 * Stand-in for the Windows user32, shell32, kernel32 and gdi32 entry points that ScreenHelper
 * calls, for running it under Mono on Linux (mapped by dllmaps in ScreenHelper.exe.config).
 * Registrations succeed, no pointer or foreign windows are reported, and there is no display
 * device context, so Capture falls back to Graphics.CopyFromScreen. SHGetKnownFolderPath gives
 * $XDG_DOWNLOAD_DIR, else $HOME/Downloads, creating it.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef void *HANDLE;

int RegisterHotKey(HANDLE window, int id, unsigned modifiers, int key) { return 1; }
int UnregisterHotKey(HANDLE window, int id) { return 1; }
HANDLE SendMessage(HANDLE window, int message, HANDLE parameter, const void *text) { return 0; }
HANDLE SetWindowsHookEx(int id, void *proc, HANDLE module, unsigned thread) { return (HANDLE)1; }
int UnhookWindowsHookEx(HANDLE hook) { return 1; }
HANDLE CallNextHookEx(HANDLE hook, int code, HANDLE message, HANDLE data) { return 0; }
int PostMessage(HANDLE window, unsigned message, HANDLE w, HANDLE l) { return 1; }
unsigned SendInput(unsigned count, void *inputs, int size) { return count; }
short GetAsyncKeyState(int key) { return 0; }
int GetCursorInfo(void *info) { return 0; }
int GetIconInfo(HANDLE icon, void *info) { memset(info, 0, 32); return 0; }
int DrawIconEx(HANDLE dc, int x, int y, HANDLE icon, int width, int height, int step, HANDLE brush, int flags) { return 0; }
int SetWindowPos(HANDLE window, HANDLE after, int x, int y, int width, int height, unsigned flags) { return 0; }
int ShowWindow(HANDLE window, int command) { return 0; }
int EnumWindows(void *callback, HANDLE state) { return 1; }
int IsWindowVisible(HANDLE window) { return 0; }
unsigned GetWindowThreadProcessId(HANDLE window, unsigned *pid) { *pid = 0; return 0; }
int GetClassName(HANDLE window, void *text, int size) { return 0; }
HANDLE GetLastActivePopup(HANDLE window) { return window; }
int IsWindowEnabled(HANDLE window) { return 0; }

int AttachConsole(int process) { return 1; }
HANDLE GetModuleHandle(const void *name) { return (HANDLE)1; }

HANDLE CreateDC(const void *driver, const void *device, const void *output, HANDLE mode) { return 0; }
int DeleteDC(HANDLE dc) { return 1; }
int BitBlt(HANDLE target, int x, int y, int width, int height, HANDLE source, int sx, int sy, int operation) { return 0; }
int DeleteObject(HANDLE handle) { return 1; }

/* Only the Downloads folder is asked for; the text is UTF-16, freed by the caller with free(). */
int SHGetKnownFolderPath(const void *id, unsigned flags, HANDLE token, uint16_t **path)
{
    const char *dir = getenv("XDG_DOWNLOAD_DIR"), *home = getenv("HOME");
    char buffer[4096];
    if (dir == NULL || *dir == 0) { strcpy(buffer, home ? home : "/tmp"); strcat(buffer, "/Downloads"); dir = buffer; }
    mkdir(dir, 0755);
    size_t length = strlen(dir);
    *path = malloc((length + 1) * 2);
    for (size_t i = 0; i <= length; i++) (*path)[i] = (unsigned char)dir[i];
    return 0;
}
