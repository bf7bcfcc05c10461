/* Stand-in for Windows' gdi32.dll under Mono on Linux, for MiraTo's ImagePanel:
 * memory DCs with bitmaps, solid brushes, StretchDIBits into them and BitBlt
 * out. A DC that isn't one of these is what Mono's Graphics.GetHdc hands out -
 * libgdiplus's own Graphics - so BitBlt onto it draws through libgdiplus.
 * Handles are small numbers, since callers keep some of them in an int. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

/* libgdiplus */
extern int GdipCreateBitmapFromScan0(int w, int h, int stride, int format, uint8_t *scan0, void **bitmap);
extern int GdipDrawImageRectI(void *graphics, void *image, int x, int y, int w, int h);
extern int GdipDisposeImage(void *image);
extern int GdipGetDC(void *graphics, void **hdc);
extern int GdipReleaseDC(void *graphics, void *hdc);
#define PixelFormat32bppARGB 0x0026200A
#define OPAQUE 0xFF000000u

enum { FREE, DC, BITMAP, BRUSH };
typedef struct { int kind; int w, h; uint32_t *px; uint32_t colour; int bitmap, brush; } Obj;

#define BASE 0x1000
#define MAX 4096
static Obj objs[MAX];

static intptr_t make(int kind)
{
    for (int i = 1; i < MAX; i++)
        if (objs[i].kind == FREE) { memset(&objs[i], 0, sizeof objs[i]); objs[i].kind = kind; return BASE + i; }
    return 0;
}

static Obj *get(intptr_t h, int kind)
{
    intptr_t i = h - BASE;
    return (i > 0 && i < MAX && objs[i].kind == kind) ? &objs[i] : NULL;
}

static intptr_t stock_bitmap, stock_brush;

intptr_t CreateCompatibleDC(intptr_t hdc)
{
    (void)hdc;
    if (!stock_bitmap) { stock_bitmap = make(BITMAP); Obj *b = get(stock_bitmap, BITMAP); b->w = b->h = 1; b->px = calloc(1, 4); }
    if (!stock_brush) { stock_brush = make(BRUSH); get(stock_brush, BRUSH)->colour = 0xFFFFFF; }
    intptr_t h = make(DC);
    if (h) { get(h, DC)->bitmap = (int)stock_bitmap; get(h, DC)->brush = (int)stock_brush; }
    return h;
}

intptr_t CreateCompatibleBitmap(intptr_t hdc, int w, int h)
{
    (void)hdc;
    if (w <= 0 || h <= 0) return 0;
    intptr_t b = make(BITMAP);
    if (b) {
        Obj *o = get(b, BITMAP);
        o->w = w; o->h = h; o->px = malloc((size_t)w * h * 4);
        for (int i = 0; i < w * h; i++) o->px[i] = OPAQUE;
    }
    return b;
}

int CreateSolidBrush(uint32_t colorref)
{
    intptr_t b = make(BRUSH);
    if (b) get(b, BRUSH)->colour = colorref;
    return (int)b;
}

intptr_t SelectObject(intptr_t hdc, intptr_t obj)
{
    Obj *dc = get(hdc, DC);
    if (!dc) return 0;
    intptr_t old = 0;
    if (get(obj, BITMAP)) { old = dc->bitmap; dc->bitmap = (int)obj; }
    else if (get(obj, BRUSH)) { old = dc->brush; dc->brush = (int)obj; }
    return old;
}

intptr_t DeleteObject(intptr_t h)
{
    Obj *o = get(h, BITMAP);
    if (!o) o = get(h, BRUSH);
    if (!o || h == stock_bitmap || h == stock_brush) return 0;
    free(o->px);
    o->kind = FREE;
    return 1;
}

intptr_t DeleteDC(intptr_t h) { Obj *o = get(h, DC); if (!o) return 0; o->kind = FREE; return 1; }

int SetStretchBltMode(intptr_t hdc, int mode) { (void)hdc; (void)mode; return 1; }

static Obj *target(intptr_t hdc)
{
    Obj *dc = get(hdc, DC);
    return dc ? get(dc->bitmap, BITMAP) : NULL;
}

/* COLORREF is 0x00BBGGRR; the bitmaps hold opaque 0xFFRRGGBB. */
static uint32_t from_colorref(uint32_t c) { return OPAQUE | (c & 0xFF) << 16 | (c & 0xFF00) | (c >> 16 & 0xFF); }

int Rectangle(intptr_t hdc, int x1, int y1, int x2, int y2)
{
    Obj *b = target(hdc), *dc = get(hdc, DC);
    if (!b) return 0;
    uint32_t c = from_colorref(get(dc->brush, BRUSH) ? get(dc->brush, BRUSH)->colour : 0xFFFFFF);
    for (int y = y1 < 0 ? 0 : y1; y < y2 && y < b->h; y++)
        for (int x = x1 < 0 ? 0 : x1; x < x2 && x < b->w; x++) b->px[y * b->w + x] = c;
    return 1;
}

typedef struct {
    uint32_t size; int32_t width, height; uint16_t planes, bits;
    uint32_t compression, image_size; int32_t xppm, yppm; uint32_t used, important;
} BIH;

/* Nearest-neighbour scaling; ys counts from the bottom for a bottom-up DIB, as on Windows. */
int StretchDIBits(intptr_t hdc, int xd, int yd, int wd, int hd, int xs, int ys, int ws, int hs,
                  const uint8_t *bits, const BIH *bmi, unsigned usage, unsigned rop)
{
    (void)usage; (void)rop;
    Obj *b = target(hdc);
    if (!b || !bits || !bmi || wd <= 0 || hd <= 0 || ws <= 0 || hs <= 0) return 0;
    int w = bmi->width, h = bmi->height < 0 ? -bmi->height : bmi->height, bpp = bmi->bits / 8;
    int stride = (w * bmi->bits + 31) / 32 * 4, bottom_up = bmi->height > 0;
    const uint8_t *pal = (const uint8_t *)bmi + bmi->size;
    for (int j = 0; j < hd; j++) {
        int dy = yd + j;
        if (dy < 0 || dy >= b->h) continue;
        int sy = bottom_up ? ys + hs - 1 - (int)((int64_t)j * hs / hd) : ys + (int)((int64_t)j * hs / hd);
        if (sy < 0 || sy >= h) continue;
        const uint8_t *row = bits + (size_t)stride * sy;
        for (int i = 0; i < wd; i++) {
            int dx = xd + i, sx = xs + (int)((int64_t)i * ws / wd);
            if (dx < 0 || dx >= b->w || sx < 0 || sx >= w) continue;
            const uint8_t *p = row + sx * bpp;
            if (bpp == 1) p = pal + p[0] * 4;
            b->px[dy * b->w + dx] = OPAQUE | (uint32_t)p[2] << 16 | (uint32_t)p[1] << 8 | p[0];
        }
    }
    return hs;
}

int BitBlt(intptr_t hdest, int x, int y, int w, int h, intptr_t hsrc, int xs, int ys, int rop)
{
    (void)rop;
    Obj *s = target(hsrc);
    if (!s || w <= 0 || h <= 0) return 0;
    Obj *d = target(hdest);
    if (d) {
        for (int j = 0; j < h; j++)
            for (int i = 0; i < w; i++)
                if (x + i >= 0 && x + i < d->w && y + j >= 0 && y + j < d->h && xs + i >= 0 && xs + i < s->w && ys + j >= 0 && ys + j < s->h)
                    d->px[(y + j) * d->w + x + i] = s->px[(ys + j) * s->w + xs + i];
        return 1;
    }
    /* Not ours: libgdiplus's Graphics. */
    if (xs < 0 || ys < 0 || xs + w > s->w || ys + h > s->h) return 0;
    void *img = NULL;
    if (GdipCreateBitmapFromScan0(w, h, s->w * 4, PixelFormat32bppARGB, (uint8_t *)(s->px + ys * s->w + xs), &img) != 0) return 0;
    /* The Graphics refuses to draw while its DC is handed out; it is taken back
     * for the draw and handed out again, so the caller's ReleaseHdc still fits. */
    void *g = (void *)hdest, *again = NULL;
    GdipReleaseDC(g, g);
    int ok = GdipDrawImageRectI(g, img, x, y, w, h) == 0;
    GdipGetDC(g, &again);
    GdipDisposeImage(img);
    return ok;
}
