/* Stand-in for user32.dll under Mono on X: a window handle is an X window id. */
#include <stdint.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>

typedef struct { int left, top, right, bottom; } Rect;

/* libgdiplus, whose graphics object is the device context that Mono's Graphics.GetHdc hands out */
int GdipCreateFromHDC(void *context, void **graphics);
int GdipCreateBitmapFromScan0(int width, int height, int stride, int format, void *scan0, void **bitmap);
int GdipDrawImageI(void *graphics, void *image, int x, int y);
int GdipDisposeImage(void *image);
int GdipDeleteGraphics(void *graphics);

static Display *display;

/* A window that has gone makes an X error, which must not end the process */
static int Ignore(Display *display, XErrorEvent *error) { return 0; }

static Display *Open(void) {
	if (!display) {
		XInitThreads();
		XSetErrorHandler(Ignore);
		display = XOpenDisplay(NULL);
	}
	return display;
}

int GetWindowRect(Window window, Rect *rect) {
	XWindowAttributes seen;
	Window child;
	if (!Open() || !XGetWindowAttributes(display, window, &seen)) return 0;
	XTranslateCoordinates(display, window, seen.root, 0, 0, &rect->left, &rect->top, &child);
	rect->right = rect->left + seen.width;
	rect->bottom = rect->top + seen.height;
	return 1;
}

int PrintWindow(Window window, void *context, unsigned flags) {
	XWindowAttributes seen;
	XImage *image;
	void *graphics = 0, *bitmap = 0;
	int drawn = 0;
	if (!Open() || !XGetWindowAttributes(display, window, &seen)) return 0;
	image = XGetImage(display, window, 0, 0, seen.width, seen.height, AllPlanes, ZPixmap);
	if (!image) return 0;
	/* 0x22009 is GDI+'s 32 bits a pixel RGB, laid out as a 24-bit-deep X image */
	if (image->bits_per_pixel == 32 && !GdipCreateFromHDC(context, &graphics)
		&& !GdipCreateBitmapFromScan0(image->width, image->height, image->bytes_per_line, 0x22009, image->data, &bitmap))
		drawn = !GdipDrawImageI(graphics, bitmap, 0, 0);
	if (bitmap) GdipDisposeImage(bitmap);
	if (graphics) GdipDeleteGraphics(graphics);
	XDestroyImage(image);
	return drawn;
}
