/*
 * Stand-in for Windows' user32.dll under Mono, for the window framework (Mzi): the calls on
 * native window menus, the cursor and native window handles, and the client's search for
 * its splash screen's window. Under X11 the windows Mono makes
 * have no system menu and no native handles this library could look up, so each call answers as
 * Windows does when the window or menu is not there: no menu, no window, failure. Built by
 * Mzi.csproj into libuser32.so, which Mzi.dll.config and Lanralin.dll.config map
 * user32.dll to with a dllmap.
 */
#include <stddef.h>

typedef struct { int left, top, right, bottom; } RECT;
typedef struct { int x, y; } POINT;

/* The window has no system menu. */
void *GetSystemMenu(void *hWnd, int bRevert) { return NULL; }

/* There is no menu to change, so these fail. */
int AppendMenuW(void *hMenu, unsigned int uFlags, size_t uIDNewItem, const void *lpNewItem) { return 0; }
int AppendMenuA(void *hMenu, unsigned int uFlags, size_t uIDNewItem, const char *lpNewItem) { return 0; }
int AppendMenu(void *hMenu, unsigned int uFlags, size_t uIDNewItem, const void *lpNewItem) { return 0; }
int InsertMenuW(void *hMenu, unsigned int uPosition, unsigned int uFlags, size_t uIDNewItem, const void *lpNewItem) { return 0; }
int InsertMenuA(void *hMenu, unsigned int uPosition, unsigned int uFlags, size_t uIDNewItem, const char *lpNewItem) { return 0; }
int InsertMenu(void *hMenu, unsigned int uPosition, unsigned int uFlags, size_t uIDNewItem, const void *lpNewItem) { return 0; }
int RemoveMenu(void *hMenu, unsigned int uPosition, unsigned int uFlags) { return 0; }

/* The cursor cannot be confined. */
int ClipCursor(const RECT *lpRect) { return 0; }

/* No native window is known at any point, nor an ancestor of one. */
void *WindowFromPoint(POINT pt) { return NULL; }
void *GetAncestor(void *hWnd, unsigned int gaFlags) { return NULL; }

/* No native window of that class or title exists (the client's splash screen is never shown). */
void *FindWindowW(const void *lpClassName, const void *lpWindowName) { return NULL; }
void *FindWindowA(const char *lpClassName, const char *lpWindowName) { return NULL; }
void *FindWindow(const void *lpClassName, const void *lpWindowName) { return NULL; }
