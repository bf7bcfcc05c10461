/* Stand-in for VSImaging.dll, the native imaging library MiraTo calls, as
 * libVSImaging.so: only the Vsi* entry points the dialogs reach. Images are
 * kept as DIBs are: rows padded to 4 bytes, bottom row first (Origin
 * BottomLeft) unless asked otherwise, colour as B, G, R.
 * VsiSendImageToWinROOF stands for the host program: it writes the image it is
 * sent to the file named by VSI_HOST_IMAGE (PGM or PPM), else keeps a copy. */
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum { PF_GRAY8 = 1, PF_BGR24 = 2, PF_GRAY32 = 3 };
enum { ORG_TOPLEFT = 0, ORG_BOTTOMLEFT = 1 };

typedef struct { int32_t width, height, bpp, stride, origin, format; uint8_t *scan0; } ImageData;
typedef struct { int32_t x, y, w, h; } Rect;
typedef struct {
    uint32_t size; int32_t width, height; uint16_t planes, bits;
    uint32_t compression, image_size; int32_t xppm, yppm; uint32_t used, important;
} BIH;

#define LINE_COLOUR 0x00FF0000u   /* watershed lines, as 0x00RRGGBB */

static int bytes_for(int fmt) { return fmt == PF_GRAY8 ? 1 : fmt == PF_BGR24 ? 3 : fmt == PF_GRAY32 ? 4 : 0; }

ImageData *VsiAllocImageDataEx(int w, int h, int fmt, int origin, int memmode)
{
    (void)memmode;
    int bpp = bytes_for(fmt);
    if (w <= 0 || h <= 0 || !bpp) return NULL;
    ImageData *d = calloc(1, sizeof *d);
    d->width = w; d->height = h; d->bpp = bpp; d->format = fmt;
    d->origin = origin == ORG_TOPLEFT ? ORG_TOPLEFT : ORG_BOTTOMLEFT;
    d->stride = (w * bpp + 3) & ~3;
    d->scan0 = calloc((size_t)d->stride * h, 1);
    return d;
}

ImageData *VsiAllocImageData(int w, int h, int fmt) { return VsiAllocImageDataEx(w, h, fmt, ORG_BOTTOMLEFT, 0); }

void *VsiFreeImageData(ImageData *d) { if (d) { free(d->scan0); free(d); } return NULL; }

/* ---- pixels, y counted from the top ---------------------------------- */

static uint8_t *px(const ImageData *d, int x, int y)
{
    int row = d->origin == ORG_BOTTOMLEFT ? d->height - 1 - y : y;
    return d->scan0 + (size_t)d->stride * row + (size_t)x * d->bpp;
}

/* The stored value: a grey level, 0x00RRGGBB, or a 32-bit value. */
static uint32_t raw(const ImageData *d, int x, int y)
{
    const uint8_t *p = px(d, x, y);
    switch (d->format) {
    case PF_GRAY8: return p[0];
    case PF_BGR24: return (uint32_t)p[2] << 16 | (uint32_t)p[1] << 8 | p[0];
    default: { uint32_t v; memcpy(&v, p, 4); return v; }
    }
}

static uint32_t rgb(const ImageData *d, int x, int y)
{
    uint32_t v = raw(d, x, y);
    if (d->format == PF_GRAY8) return v << 16 | v << 8 | v;
    return v & 0xFFFFFF;
}

static int gray(const ImageData *d, int x, int y)
{
    if (d->format == PF_GRAY8) return px(d, x, y)[0];
    if (d->format == PF_GRAY32) { uint32_t v = raw(d, x, y); return v > 255 ? 255 : (int)v; }
    uint32_t c = rgb(d, x, y);
    return (int)((((c >> 16) & 255) * 299 + ((c >> 8) & 255) * 587 + (c & 255) * 114) / 1000);
}

static void put_raw(ImageData *d, int x, int y, uint32_t v)
{
    uint8_t *p = px(d, x, y);
    switch (d->format) {
    case PF_GRAY8: p[0] = v > 255 ? 255 : (uint8_t)v; break;
    case PF_BGR24: p[0] = v & 255; p[1] = (v >> 8) & 255; p[2] = (v >> 16) & 255; break;
    default: memcpy(p, &v, 4);
    }
}

static void put_rgb(ImageData *d, int x, int y, uint32_t c)
{
    if (d->format == PF_BGR24) put_raw(d, x, y, c);
    else put_raw(d, x, y, (((c >> 16) & 255) * 299 + ((c >> 8) & 255) * 587 + (c & 255) * 114) / 1000);
}

static void put_gray(ImageData *d, int x, int y, int v)
{
    uint32_t g = (uint32_t)(v < 0 ? 0 : v > 255 ? 255 : v);
    put_raw(d, x, y, d->format == PF_BGR24 ? g << 16 | g << 8 | g : g);
}

static int same_size(const ImageData *a, const ImageData *b) { return a && b && a->width == b->width && a->height == b->height; }

/* ---- DIBs --------------------------------------------------------------- */

ImageData *VsiDibToImageData(const uint8_t *dib)
{
    if (!dib) return NULL;
    const BIH *h = (const BIH *)dib;
    int w = h->width, hh = abs(h->height), bits = h->bits;
    if (bits != 8 && bits != 24 && bits != 32) return NULL;
    int colours = h->used ? (int)h->used : (bits == 8 ? 256 : 0);
    const uint8_t *pal = dib + h->size, *bits0 = pal + colours * 4;
    int grey = bits == 8;
    for (int i = 0; grey && i < colours; i++) grey = pal[i * 4] == pal[i * 4 + 1] && pal[i * 4] == pal[i * 4 + 2];
    ImageData *d = VsiAllocImageData(w, hh, grey ? PF_GRAY8 : PF_BGR24);
    if (!d) return NULL;
    int sstride = (w * bits + 31) / 32 * 4;
    for (int y = 0; y < hh; y++) {
        const uint8_t *s = bits0 + (size_t)sstride * (h->height > 0 ? hh - 1 - y : y);
        for (int x = 0; x < w; x++) {
            if (bits == 8) {
                const uint8_t *c = pal + s[x] * 4;
                if (grey) put_raw(d, x, y, c[0]);
                else put_raw(d, x, y, (uint32_t)c[2] << 16 | (uint32_t)c[1] << 8 | c[0]);
            } else {
                const uint8_t *c = s + x * (bits / 8);
                put_raw(d, x, y, (uint32_t)c[2] << 16 | (uint32_t)c[1] << 8 | c[0]);
            }
        }
    }
    return d;
}

BIH *VsiAllocDibHeaderFromImageData(const ImageData *d)
{
    if (!d) return NULL;
    int colours = d->format == PF_GRAY8 ? 256 : 0;
    BIH *h = calloc(1, sizeof(BIH) + colours * 4);
    h->size = sizeof(BIH); h->width = d->width;
    h->height = d->origin == ORG_BOTTOMLEFT ? d->height : -d->height;
    h->planes = 1; h->bits = (uint16_t)(d->bpp * 8);
    h->image_size = (uint32_t)(d->stride * d->height);
    h->used = (uint32_t)colours;
    uint8_t *pal = (uint8_t *)(h + 1);
    for (int i = 0; i < colours; i++) pal[i * 4] = pal[i * 4 + 1] = pal[i * 4 + 2] = (uint8_t)i;
    return h;
}

void *VsiFreeDibHeader(void *h) { free(h); return NULL; }

/* The DIB bits are the image's own pixels, so what is drawn follows every change;
 * VsiFreeImageData frees them. */
void *VsiGetDibData(ImageData *d) { return d ? d->scan0 : NULL; }

int VsiFreeDibData(void *bits) { (void)bits; return 1; }

int VsiCopyImageData(const ImageData *s, ImageData *d)
{
    if (!same_size(s, d)) return 0;
    if (s->format == d->format && s->origin == d->origin) { memcpy(d->scan0, s->scan0, (size_t)s->stride * s->height); return 1; }
    for (int y = 0; y < s->height; y++)
        for (int x = 0; x < s->width; x++)
            if (s->format == d->format) put_raw(d, x, y, raw(s, x, y));
            else put_rgb(d, x, y, rgb(s, x, y));
    return 1;
}

/* ---- watershed ---------------------------------------------------------- */

static int root(int *parent, int p) { while (parent[p] != p) p = parent[p] = parent[parent[p]]; return p; }

/* Heights are the grey levels, inverted when borders are dark and capped at
 * `high`. The image is flooded from the lowest level up; where two basins
 * meet, the shallower one is merged into the other when it is less than `low`
 * deep there, else the meeting pixel becomes a line. So a higher low level
 * leaves fewer regions. Lines are written as LINE_COLOUR, the rest as 0. */
int VsiWatershedSegmentation(const ImageData *src, ImageData *dst, int low, int high, int bright)
{
    if (!same_size(src, dst)) return 0;
    enum { UNSEEN = -2, LINE = -1 };
    int w = src->width, h = src->height, n = w * h;
    uint8_t *hgt = malloc(n);
    int *parent = malloc(sizeof(int) * n), *minh = malloc(sizeof(int) * n), *order = malloc(sizeof(int) * n);
    int start[257] = { 0 };
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++) {
            int v = gray(src, x, y);
            if (!bright) v = 255 - v;
            if (v > high) v = high < 0 ? 0 : high;
            hgt[y * w + x] = (uint8_t)v; parent[y * w + x] = UNSEEN; start[v + 1]++;
        }
    for (int v = 0; v < 256; v++) start[v + 1] += start[v];
    for (int i = 0; i < n; i++) order[start[hgt[i]]++] = i;   /* start[v] now ends level v */
    for (int k = 0; k < n; k++) {
        int p = order[k], x = p % w, y = p / w, v = hgt[p], roots[4], nr = 0;
        int nb[4] = { x > 0 ? p - 1 : -1, x < w - 1 ? p + 1 : -1, y > 0 ? p - w : -1, y < h - 1 ? p + w : -1 };
        for (int j = 0; j < 4; j++) {
            if (nb[j] < 0 || parent[nb[j]] < 0) continue;
            int r = root(parent, nb[j]), dup = 0;
            for (int i = 0; i < nr; i++) dup |= roots[i] == r;
            if (!dup) roots[nr++] = r;
        }
        if (nr == 0) { parent[p] = p; minh[p] = v; continue; }
        for (int i = 1; i < nr; i++)   /* deepest basin first */
            for (int j = i; j > 0 && minh[roots[j]] < minh[roots[j - 1]]; j--) { int t = roots[j]; roots[j] = roots[j - 1]; roots[j - 1] = t; }
        int line = 0;
        for (int i = 1; i < nr; i++)
            if (v - minh[roots[i]] < low) parent[roots[i]] = roots[0];
            else line = 1;
        parent[p] = line ? LINE : roots[0];
    }
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++) {
            int line = parent[y * w + x] == LINE;
            put_raw(dst, x, y, !line ? 0 : dst->format == PF_GRAY8 ? 255 : LINE_COLOUR);
        }
    free(hgt); free(parent); free(minh); free(order);
    return 1;
}

int VsiWatershedOverlayToBinary(const ImageData *seg, ImageData *dst)
{
    if (!same_size(seg, dst)) return 0;
    for (int y = 0; y < seg->height; y++)
        for (int x = 0; x < seg->width; x++) put_gray(dst, x, y, raw(seg, x, y) ? 255 : 0);
    return 1;
}

/* top over bottom into dst; with trans on, top pixels whose stored value is
 * `transparent` let the bottom through. */
int VsiLayerBlend(const ImageData *top, const ImageData *bottom, ImageData *dst, double opacity, int trans, int transparent, Rect r)
{
    if (!same_size(top, bottom) || !same_size(top, dst)) return 0;
    if (opacity < 0) opacity = 0;
    if (opacity > 1) opacity = 1;
    for (int y = r.y < 0 ? 0 : r.y; y < r.y + r.h && y < dst->height; y++)
        for (int x = r.x < 0 ? 0 : r.x; x < r.x + r.w && x < dst->width; x++) {
            uint32_t b = rgb(bottom, x, y), out = b;
            if (!trans || raw(top, x, y) != (uint32_t)transparent) {
                uint32_t t = rgb(top, x, y);
                out = 0;
                for (int sh = 0; sh <= 16; sh += 8) {
                    double v = ((t >> sh) & 255) * opacity + ((b >> sh) & 255) * (1 - opacity);
                    out |= (uint32_t)(v + 0.5) << sh;
                }
            }
            put_rgb(dst, x, y, out);
        }
    return 1;
}

/* ---- edge link ("circuit simulation") filter ------------------------------ */

/* A block's span counts as at least this, so flat blocks keep their noise low. */
#define MIN_SPAN 48

/* Inside rect: the gradient is taken and stretched to full contrast by the
 * span of the pixel's block (with its frame around it), so flat areas stay
 * flat across block borders. It is passed through a response curve centred on
 * the inflection point and the low/high table, broken edges are joined once
 * per repeat, and the result is inverted when asked. */
int VsiCircuitSimulationFilter(const ImageData *src, ImageData *dst, Rect r, int block, int frame, int inflection, int tl, int th, int loops, int invert)
{
    if (!same_size(src, dst)) return 0;
    if (r.x < 0) { r.w += r.x; r.x = 0; }
    if (r.y < 0) { r.h += r.y; r.y = 0; }
    if (r.x + r.w > src->width) r.w = src->width - r.x;
    if (r.y + r.h > src->height) r.h = src->height - r.y;
    if (r.w < 3 || r.h < 3) return 0;
    if (block < 1) block = 1;
    if (frame < 0) frame = 0;
    int w = r.w, h = r.h, n = w * h;
    int *g = malloc(sizeof(int) * n), *s = malloc(sizeof(int) * n), *v = malloc(sizeof(int) * n), *t = malloc(sizeof(int) * n);
    for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) g[y * w + x] = gray(src, r.x + x, r.y + y);
    for (int by = 0; by < h; by += block)
        for (int bx = 0; bx < w; bx += block) {
            int lo = 255, hi = 0;
            for (int y = by - frame; y < by + block + frame; y++)
                for (int x = bx - frame; x < bx + block + frame; x++)
                    if (x >= 0 && y >= 0 && x < w && y < h) { int c = g[y * w + x]; if (c < lo) lo = c; if (c > hi) hi = c; }
            for (int y = by; y < by + block && y < h; y++)
                for (int x = bx; x < bx + block && x < w; x++) s[y * w + x] = hi - lo < MIN_SPAN ? MIN_SPAN : hi - lo;
        }
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++) {
            int xl = x > 0 ? x - 1 : x, xr = x < w - 1 ? x + 1 : x, yu = y > 0 ? y - 1 : y, yd = y < h - 1 ? y + 1 : y;
            int gx = g[yu * w + xr] + 2 * g[y * w + xr] + g[yd * w + xr] - g[yu * w + xl] - 2 * g[y * w + xl] - g[yd * w + xl];
            int gy = g[yd * w + xl] + 2 * g[yd * w + x] + g[yd * w + xr] - g[yu * w + xl] - 2 * g[yu * w + x] - g[yu * w + xr];
            double m = (abs(gx) + abs(gy)) / 8.0 * 255.0 / s[y * w + x];
            double c = 255.0 / (1.0 + exp(-(m - inflection) / 8.0));
            int o = tl >= th ? (c >= tl ? 255 : 0) : (int)((c - tl) * 255.0 / (th - tl));
            v[y * w + x] = o < 0 ? 0 : o > 255 ? 255 : o;
        }
    static const int dx[4] = { 1, 0, 1, 1 }, dy[4] = { 0, 1, 1, -1 };
    for (int k = 0; k < loops; k++) {
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++) {
                int best = v[y * w + x];
                for (int d = 0; d < 4; d++) {
                    int x1 = x - dx[d], y1 = y - dy[d], x2 = x + dx[d], y2 = y + dy[d];
                    if (x1 < 0 || y1 < 0 || x2 < 0 || y2 < 0 || x1 >= w || x2 >= w || y1 >= h || y2 >= h) continue;
                    int a = v[y1 * w + x1], b = v[y2 * w + x2], m = a < b ? a : b;
                    if (m > best) best = m;
                }
                t[y * w + x] = best;
            }
        memcpy(v, t, sizeof(int) * n);
    }
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++) put_gray(dst, r.x + x, r.y + y, invert ? 255 - v[y * w + x] : v[y * w + x]);
    free(g); free(s); free(v); free(t);
    return 1;
}

/* ---- the host's side ------------------------------------------------------ */

static ImageData *kept;

int VsiSendImageToWinROOF(const ImageData *d)
{
    if (!d) return 0;
    const char *path = getenv("VSI_HOST_IMAGE");
    if (!path || !*path) {
        VsiFreeImageData(kept);
        kept = VsiAllocImageDataEx(d->width, d->height, d->format, d->origin, 0);
        return kept && VsiCopyImageData(d, kept);
    }
    FILE *f = fopen(path, "wb");
    if (!f) return 0;
    int colour = d->format == PF_BGR24;
    fprintf(f, "P%d\n%d %d\n255\n", colour ? 6 : 5, d->width, d->height);
    for (int y = 0; y < d->height; y++)
        for (int x = 0; x < d->width; x++) {
            if (colour) { uint32_t c = rgb(d, x, y); fputc((c >> 16) & 255, f); fputc((c >> 8) & 255, f); fputc(c & 255, f); }
            else fputc(gray(d, x, y), f);
        }
    return fclose(f) == 0;
}
