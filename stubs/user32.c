/*
 * Stand-in for Windows' user32.dll, built into libuser32.so beside CursorCat.exe so that Mono
 * finds it for DllImport("user32.dll"). It holds only the entry points that CursorCat calls.
 * The pointer comes from the X display; each window's extended style is kept here, and the
 * topmost order only sets or clears WS_EX_TOPMOST in it. Global hotkeys belong to Windows and
 * are not available.
 */
#include <X11/Xlib.h>
#include <dlfcn.h>
#include <stdint.h>

typedef int BOOL;
typedef struct { int32_t x, y; } POINT;

#define GWL_EXSTYLE (-20)
#define WS_EX_TOPMOST 0x8
#define HWND_TOPMOST ((intptr_t)-1)
#define HWND_NOTOPMOST ((intptr_t)-2)
#define MAX_WINDOWS 64

static Display *display;
static struct { void *window; intptr_t style; } styles[MAX_WINDOWS];

/* The slot of a window, or a free slot when create is set and the window has none yet. */
static intptr_t *style_of(void *window, int create)
{
    int i, free_slot = -1;
    for (i = 0; i < MAX_WINDOWS; i++)
    {
        if (styles[i].window == window) return &styles[i].style;
        if (styles[i].window == NULL && free_slot < 0) free_slot = i;
    }
    if (!create || free_slot < 0) return NULL;
    styles[free_slot].window = window;
    styles[free_slot].style = 0;
    return &styles[free_slot].style;
}

BOOL GetCursorPos(POINT *point)
{
    Window root, child;
    int root_x, root_y, window_x, window_y;
    unsigned int mask;
    if (display == NULL) display = XOpenDisplay(NULL);
    if (display == NULL || point == NULL) return 0;
    if (!XQueryPointer(display, DefaultRootWindow(display), &root, &child, &root_x, &root_y,
                       &window_x, &window_y, &mask)) return 0;
    point->x = root_x;
    point->y = root_y;
    return 1;
}

intptr_t GetWindowLongPtr(void *window, int index)
{
    intptr_t *style = index == GWL_EXSTYLE ? style_of(window, 0) : NULL;
    return style == NULL ? 0 : *style;
}

int32_t GetWindowLong(void *window, int index)
{
    return (int32_t)GetWindowLongPtr(window, index);
}

/* Returns the previous value, as Windows does. */
intptr_t SetWindowLongPtr(void *window, int index, intptr_t value)
{
    intptr_t *style = index == GWL_EXSTYLE ? style_of(window, 1) : NULL;
    intptr_t previous;
    if (style == NULL) return 0;
    previous = *style;
    *style = value;
    return previous;
}

int32_t SetWindowLong(void *window, int index, int32_t value)
{
    return (int32_t)SetWindowLongPtr(window, index, value);
}

/* Moving and sizing stay with Windows Forms. */
BOOL SetWindowPos(void *window, intptr_t after, int x, int y, int width, int height, unsigned int flags)
{
    intptr_t *style = style_of(window, 1);
    if (style == NULL) return 0;
    if (after == HWND_TOPMOST) *style |= WS_EX_TOPMOST;
    if (after == HWND_NOTOPMOST) *style &= ~(intptr_t)WS_EX_TOPMOST;
    return 1;
}

/* Under Mono the HICON of Bitmap.GetHicon is a libgdiplus image. */
BOOL DestroyIcon(void *icon)
{
    static int (*dispose)(void *);
    if (dispose == NULL)
    {
        void *gdiplus = dlopen("libgdiplus.so.0", RTLD_LAZY);
        if (gdiplus != NULL) dispose = (int (*)(void *))dlsym(gdiplus, "GdipDisposeImage");
    }
    return dispose != NULL && icon != NULL && dispose(icon) == 0;
}

BOOL RegisterHotKey(void *window, int id, unsigned int modifiers, unsigned int key)
{
    return 0;
}

BOOL UnregisterHotKey(void *window, int id)
{
    return 0;
}

BOOL SetProcessDPIAware(void)
{
    return 1;
}
