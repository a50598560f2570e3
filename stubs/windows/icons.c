/* Icons for the stand-ins of user32's CreateIconFromResourceEx/DestroyIcon and shell32's
   ExtractIconExW: an icon image (a 32-bpp DIB with doubled height and AND mask, or a PNG) becomes
   a libgdiplus GpBitmap, the icon handle Mono's Icon.FromHandle takes. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <sys/mman.h>
#include <unistd.h>
#include "common.h"

#define ARGB32 0x26200A
#define NOT_INITIALIZED 18
static int (*create_scan0)(int, int, int, int, void *, HANDLE *);
static int (*clone_area)(int, int, int, int, int, HANDLE, HANDLE *);
static int (*create_file)(const WCHAR *, HANDLE *);
static int (*dispose)(HANDLE);
static int (*startup)(uintptr_t *, const void *, void *);

static int gdiplus(void)
{
    void *library = dlopen("libgdiplus.so.0", RTLD_NOW);
    if (!library) library = dlopen("libgdiplus.so", RTLD_NOW);
    if (!library) return 0;
    create_scan0 = dlsym(library, "GdipCreateBitmapFromScan0");
    clone_area = dlsym(library, "GdipCloneBitmapAreaI");
    create_file = dlsym(library, "GdipCreateBitmapFromFile");
    dispose = dlsym(library, "GdipDisposeImage");
    startup = dlsym(library, "GdiplusStartup");
    return create_scan0 && clone_area && create_file && dispose && startup;
}

/* GDI+ may not be started yet when the first icon is made before System.Drawing runs. */
static int started(int status)
{
    struct { uint32_t version; void *debug; BOOL background, codecs; } input = { 1, NULL, 0, 0 };
    uintptr_t token;
    return status == NOT_INITIALIZED && startup(&token, &input, NULL) == 0;
}


HANDLE icon_from_image(const uint8_t *image, uint32_t size)
{
    HANDLE bitmap = NULL, icon = NULL;
    int status;
    if (!dispose && !gdiplus()) { errno = ERROR_MOD_NOT_FOUND; return NULL; }
    if (size >= 8 && !memcmp(image, "\x89PNG", 4)) {
        /* libgdiplus decodes images from files, so the PNG goes through an anonymous one. */
        char path[64];
        int file = memfd_create("icon", 0);
        if (file < 0 || write(file, image, size) != (ssize_t)size) { if (file >= 0) close(file); errno = ERROR_INVALID_DATA; return NULL; }
        snprintf(path, sizeof path, "/proc/self/fd/%d", file);
        WCHAR *name = utf16(path);
        if (started(status = create_file(name, &icon))) status = create_file(name, &icon);
        free(name);
        close(file);
        if (status) { errno = ERROR_INVALID_DATA; return NULL; }
        return icon;
    }
    int width = size >= 40 ? (int)u32(image + 4) : 0, height = size >= 40 ? (int)u32(image + 8) / 2 : 0;
    size_t stride = 4 * (size_t)width, mask = (width + 31) / 32 * 4;
    if (width <= 0 || height <= 0 || u32(image) != 40 || (image[14] | image[15] << 8) != 32
        || 40 + stride * height > size) { errno = ERROR_INVALID_DATA; return NULL; }
    uint8_t *pixels = malloc(stride * height), alpha = 0;
    const uint8_t *and = image + 40 + stride * height;
    /* DIB rows run bottom-up; GDI+ rows top-down, in the same BGRA byte order. */
    for (int y = 0; y < height; y++) memcpy(pixels + y * stride, image + 40 + (height - 1 - y) * stride, stride);
    for (size_t i = 3; i < stride * height; i += 4) alpha |= pixels[i];
    /* Without any alpha, the AND mask says which pixels are transparent. */
    if (!alpha && 40 + (stride + mask) * height <= size)
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                pixels[y * stride + 4 * x + 3] = and[(height - 1 - y) * mask + x / 8] & (0x80 >> x % 8) ? 0 : 255;
    if (started(status = create_scan0(width, height, stride, ARGB32, pixels, &bitmap)))
        status = create_scan0(width, height, stride, ARGB32, pixels, &bitmap);
    /* A bitmap made on pixels only borrows them, so the icon is a copy owning its own. */
    if (!status) status = clone_area(0, 0, width, height, ARGB32, bitmap, &icon);
    if (bitmap) dispose(bitmap);
    free(pixels);
    if (status) { errno = ERROR_INVALID_DATA; return NULL; }
    return icon;
}

BOOL icon_destroy(HANDLE icon)
{
    if (!icon || (!dispose && !gdiplus()) || dispose(icon)) { errno = ERROR_INVALID_HANDLE; return 0; }
    return 1;
}
