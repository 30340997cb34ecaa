/* Stand-in for the user32.dll and gdi32.dll calls of the setup window, which Mono lacks.
 * Just the functions the code imports. A window handle is the X window id, a bitmap is the
 * libgdiplus bitmap that Bitmap.GetHbitmap returns, and a DC only remembers its bitmap.
 * UpdateLayeredWindow puts that bitmap onto the window; dragging and DPI calls do nothing. */
#include <stdint.h>
#include <stdlib.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>

typedef struct { uint32_t width, height; int32_t stride, format; void *scan0; uintptr_t reserved; } BitmapData;
typedef struct { int x, y, w, h; } GpRect;
int GdipBitmapLockBits(void *bmp, const GpRect *r, unsigned flags, int format, BitmapData *d);
int GdipBitmapUnlockBits(void *bmp, BitmapData *d);
int GdipDisposeImage(void *img);
int GdipGetImageWidth(void *img, unsigned *w);
int GdipGetImageHeight(void *img, unsigned *h);

typedef struct { void *bitmap; } Dc;
static Display *dpy;

void *GetDC(void *hwnd) { static Dc screen; return &screen; }
int ReleaseDC(void *hwnd, void *dc) { return 1; }
int ReleaseCapture(void) { return 1; }
intptr_t SendMessage(void *hwnd, int msg, intptr_t w, intptr_t l) { return 0; }
int SetProcessDPIAware(void) { return 1; }

void *CreateCompatibleDC(void *dc) { return calloc(1, sizeof(Dc)); }
int DeleteDC(void *dc) { free(dc); return 1; }
void *SelectObject(void *dc, void *obj) { void *old = ((Dc *)dc)->bitmap; ((Dc *)dc)->bitmap = obj; return old; }
int DeleteObject(void *obj) { return obj && GdipDisposeImage(obj) == 0; }

int UpdateLayeredWindow(uintptr_t hwnd, void *dst, void *ptDst, void *size, void *src, void *ptSrc,
                        int key, void *blend, int flags) {
    void *bmp = ((Dc *)src)->bitmap;
    unsigned w, h;
    BitmapData d;
    if (!bmp || (!dpy && !(dpy = XOpenDisplay(NULL)))) return 0;
    GdipGetImageWidth(bmp, &w); GdipGetImageHeight(bmp, &h);
    GpRect r = { 0, 0, (int)w, (int)h };
    if (GdipBitmapLockBits(bmp, &r, 1, 0x26200A, &d) != 0) return 0;
    int s = DefaultScreen(dpy);
    XImage *img = XCreateImage(dpy, DefaultVisual(dpy, s), DefaultDepth(dpy, s), ZPixmap, 0,
                               d.scan0, w, h, 32, d.stride);
    XPutImage(dpy, (Window)hwnd, DefaultGC(dpy, s), img, 0, 0, 0, 0, w, h);
    XFlush(dpy);
    img->data = NULL;
    XDestroyImage(img);
    GdipBitmapUnlockBits(bmp, &d);
    return 1;
}
