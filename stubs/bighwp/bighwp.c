/*
 * Stand-in for the native HWP document engine (bighwp-engine/-render/-text/-pdf.dll), a separate
 * product that is not to be had here. One small library with the entry points that BigConvWorker's
 * BigHwpNative.cs declares, built with gcc and copied beside the worker under each of the four
 * names. It reads a document's paragraphs (.hwpx: the zip's Contents/section*.xml text runs,
 * inflated with zlib, outline headings from header.xml; .hwp: the compound file's PrvText
 * stream), lays the lines onto A4 pages at the layout dpi, and draws with cairo in NanumGothic.
 * Page sizes, hit tests, search and selection rectangles are in layout pixels.
 */
#include <cairo.h>
#include <cairo-pdf.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <zlib.h>

#define OK 0
#define E_LOAD -2
#define E_LAYOUT -4
#define E_RENDER -5
#define E_ARG -6
#define E_NOLAYOUT -7
#define E_NOFILE -8
#define E_RANGE -9
#define E_IO -11
#define E_SMALL -13
#define E_NONE -15
#define FONT "NanumGothic"

typedef struct { int para, start, count, page; float x, y, h, size; float *adv; } Line; /* adv: count+1 offsets */
typedef struct { char *text; int level; int nchars; int *byte_at; } Para;            /* byte_at: char → byte offset */
typedef struct {
    Para *paras; int npara;
    Line *lines; int nline;
    int pages, done, finished, seq, laid;
    float dpi, w, h;
} Doc;
typedef struct { int pageIndex, sectionIndex, paraIndex, charIndex, length; float x, y, width, height; } SearchResult;
typedef struct { int pageIndex; float x, y, width, height; } SelRect;

/* ---------- reading ---------- */

static char *read_file(const char *path, long *len)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    fseek(f, 0, SEEK_END); *len = ftell(f); fseek(f, 0, SEEK_SET);
    char *buf = malloc(*len + 1);
    if (buf && fread(buf, 1, *len, f) != (size_t)*len) { free(buf); buf = NULL; }
    fclose(f);
    if (buf) buf[*len] = 0;
    return buf;
}

static uint32_t u32(const unsigned char *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }
static uint16_t u16(const unsigned char *p) { return p[0] | p[1] << 8; }

/* One zip entry by name, inflated; NULL when absent. */
static char *zip_entry(const unsigned char *z, long len, const char *name, long *outlen)
{
    long eocd = -1;
    for (long i = len - 22; i >= 0 && i > len - 70000; i--) if (u32(z + i) == 0x06054b50) { eocd = i; break; }
    if (eocd < 0) return NULL;
    long cd = u32(z + eocd + 16), n = u16(z + eocd + 10);
    for (long k = 0; k < n && cd + 46 <= len; k++) {
        if (u32(z + cd) != 0x02014b50) return NULL;
        int method = u16(z + cd + 10), nl = u16(z + cd + 28), xl = u16(z + cd + 30), cl = u16(z + cd + 32);
        long csize = u32(z + cd + 20), usize = u32(z + cd + 24), local = u32(z + cd + 42);
        if ((int)strlen(name) == nl && memcmp(z + cd + 46, name, nl) == 0 && local + 30 <= len) {
            long data = local + 30 + u16(z + local + 26) + u16(z + local + 28);
            if (data + csize > len) return NULL;
            char *out = malloc(usize + 1);
            if (method == 0) memcpy(out, z + data, usize);
            else {
                z_stream s = {0};
                s.next_in = (unsigned char *)z + data; s.avail_in = csize;
                s.next_out = (unsigned char *)out; s.avail_out = usize;
                if (inflateInit2(&s, -MAX_WBITS) != Z_OK) { free(out); return NULL; }
                int rc = inflate(&s, Z_FINISH); inflateEnd(&s);
                if (rc != Z_STREAM_END) { free(out); return NULL; }
            }
            out[usize] = 0; *outlen = usize;
            return out;
        }
        cd += 46 + nl + xl + cl;
    }
    return NULL;
}

static void add_para(Doc *d, const char *text, int level)
{
    d->paras = realloc(d->paras, sizeof(Para) * (d->npara + 1));
    Para *p = &d->paras[d->npara++];
    p->text = strdup(text); p->level = level;
    int n = 0, len = strlen(text);
    p->byte_at = malloc(sizeof(int) * (len + 1));
    for (int i = 0; i < len; i++) if ((text[i] & 0xC0) != 0x80) p->byte_at[n++] = i;
    p->byte_at[n] = len; p->nchars = n;
}

/* Appends xml text between from and to, entities decoded. */
static void append_text(char **buf, int *len, const char *from, const char *to)
{
    static const char *ent[][2] = { {"&lt;", "<"}, {"&gt;", ">"}, {"&amp;", "&"}, {"&quot;", "\""}, {"&apos;", "'"} };
    *buf = realloc(*buf, *len + (to - from) + 1);
    while (from < to) {
        int hit = 0;
        for (int e = 0; e < 5 && *from == '&'; e++) {
            size_t el = strlen(ent[e][0]);
            if ((size_t)(to - from) >= el && memcmp(from, ent[e][0], el) == 0) { (*buf)[(*len)++] = ent[e][1][0]; from += el; hit = 1; break; }
        }
        if (!hit) (*buf)[(*len)++] = *from++;
    }
    (*buf)[*len] = 0;
}

/* paraPr id → outline level (1-based), from header.xml's <hh:heading type="OUTLINE" level="L"/>. */
static int outline_level(const char *header, const char *id)
{
    if (!header) return 0;
    char key[64]; snprintf(key, sizeof key, "<hh:paraPr id=\"%s\"", id);
    const char *p = strstr(header, key);
    if (!p) return 0;
    const char *end = strstr(p, "</hh:paraPr>");
    const char *h = strstr(p, "<hh:heading");
    if (!h || (end && h > end)) return 0;
    const char *close = strchr(h, '>');
    const char *t = strstr(h, "type=\"OUTLINE\"");
    if (!t || t > close) return 0;
    const char *l = strstr(h, "level=\"");
    return l && l < close ? atoi(l + 7) + 1 : 1;
}

static int load_hwpx(Doc *d, const unsigned char *z, long len)
{
    long hl = 0, sl = 0;
    char *header = zip_entry(z, len, "Contents/header.xml", &hl);
    int sections = 0;
    for (int s = 0; s < 100; s++) {
        char name[64]; snprintf(name, sizeof name, "Contents/section%d.xml", s);
        char *xml = zip_entry(z, len, name, &sl);
        if (!xml) break;
        sections++;
        for (const char *p = strstr(xml, "<hp:p "); p; p = strstr(p, "<hp:p ")) {
            const char *end = strstr(p, "</hp:p>");
            if (!end) break;
            int level = 0;
            const char *tagend = strchr(p, '>');
            const char *ref = strstr(p, "paraPrIDRef=\"");
            if (ref && ref < tagend) {
                char id[32] = {0}; int k = 0;
                for (const char *c = ref + 13; *c && *c != '"' && k < 31; c++) id[k++] = *c;
                level = outline_level(header, id);
            }
            char *text = NULL; int tl = 0;
            append_text(&text, &tl, "", "");
            for (const char *t = strstr(p, "<hp:t"); t && t < end; t = strstr(t + 1, "<hp:t")) {
                if (t[5] != '>' && t[5] != ' ') continue;
                const char *open = strchr(t, '>');
                if (!open || open[-1] == '/') continue;
                const char *close = strstr(open, "</hp:t>");
                if (!close || close > end) break;
                append_text(&text, &tl, open + 1, close);
            }
            add_para(d, text, level);
            free(text);
            p = end;
        }
        free(xml);
    }
    free(header);
    return sections > 0 ? OK : E_LOAD;
}

/* .hwp: the compound file's PrvText stream (UTF-16LE), one paragraph a line. */
static int load_hwp(Doc *d, const unsigned char *f, long len)
{
    if (len < 512) return E_LOAD;
    long ss = 1L << u16(f + 30), mss = 1L << u16(f + 32);
    long nfat = u32(f + 44), dir = u32(f + 48), mini_cut = u32(f + 56), minifat = u32(f + 60);
    long nsec = (len - 512) / ss;
    uint32_t *fat = calloc(nfat * (ss / 4) + 1, 4);
    for (long i = 0; i < nfat && i < 109; i++) {
        long sec = u32(f + 76 + 4 * i), off = 512 + sec * ss;
        if (sec >= nsec || off + ss > len) { free(fat); return E_LOAD; }
        memcpy(fat + i * (ss / 4), f + off, ss);
    }
    long nfatent = nfat * (ss / 4);
    /* Reads a chain of big sectors into a buffer. */
    #define CHAIN(start, out, outlen) do { outlen = 0; out = NULL; long s_ = (start); int guard_ = 0; \
        while (s_ >= 0 && s_ < nsec && s_ < nfatent && guard_++ < 100000) { out = realloc(out, outlen + ss); \
            memcpy(out + outlen, f + 512 + s_ * ss, ss); outlen += ss; s_ = fat[s_]; if (s_ >= 0xFFFFFFF0L) break; } } while (0)
    unsigned char *dirs, *root = NULL, *mfat = NULL; long dl, rl = 0, ml = 0;
    CHAIN(dir, dirs, dl);
    if (!dirs) { free(fat); return E_LOAD; }
    if (minifat < nsec) CHAIN(minifat, mfat, ml);
    CHAIN(u32(dirs + 116), root, rl);
    int rc = E_LOAD;
    for (long e = 0; e + 128 <= dl; e += 128) {
        unsigned char *ent = dirs + e;
        static const char want[] = "PrvText";
        int nl = u16(ent + 64), match = nl == 16;
        for (int i = 0; match && i < 7; i++) match = u16(ent + 2 * i) == (unsigned char)want[i];
        if (!match) continue;
        long start = u32(ent + 116), size = u32(ent + 120);
        unsigned char *data = NULL; long got = 0;
        if (size < mini_cut) {
            data = malloc(size + 2); long s = start; int guard = 0;
            while (got < size && s >= 0 && s * 4 + 4 <= ml && (s + 1) * mss <= rl && guard++ < 100000) {
                long n = size - got < mss ? size - got : mss;
                memcpy(data + got, root + s * mss, n); got += n; s = u32(mfat + s * 4);
            }
        } else { CHAIN(start, data, got); }
        if (!data) break;
        if (got > size) got = size;
        char *line = malloc(got * 2 + 4); int ll = 0;
        for (long i = 0; i + 1 < got; i += 2) {
            uint32_t c = u16(data + i);
            if (c == '\r' || c == '\n' || c == 0) { if (c != '\n' || ll) { line[ll] = 0; if (ll || c == '\r') add_para(d, line, 0); ll = 0; } continue; }
            if (c < 0x80) line[ll++] = c;
            else if (c < 0x800) { line[ll++] = 0xC0 | c >> 6; line[ll++] = 0x80 | (c & 0x3F); }
            else { line[ll++] = 0xE0 | c >> 12; line[ll++] = 0x80 | (c >> 6 & 0x3F); line[ll++] = 0x80 | (c & 0x3F); }
        }
        line[ll] = 0; if (ll) add_para(d, line, 0);
        free(line); free(data);
        rc = OK;
        break;
    }
    free(dirs); free(root); free(mfat); free(fat);
    return rc;
}

/* ---------- layout ---------- */

static cairo_t *measure_cr(void)
{
    static cairo_surface_t *s; static cairo_t *cr;
    if (!cr) { s = cairo_image_surface_create(CAIRO_FORMAT_ARGB32, 1, 1); cr = cairo_create(s); cairo_select_font_face(cr, FONT, 0, 0); }
    return cr;
}

static float advance(const char *text, int bytes, float size)
{
    char *tmp = strndup(text, bytes);
    cairo_t *cr = measure_cr();
    cairo_set_font_size(cr, size);
    cairo_text_extents_t ext; cairo_text_extents(cr, tmp, &ext);
    free(tmp);
    return ext.x_advance;
}

static int layout(Doc *d, float dpi)
{
    if (dpi <= 0) return E_ARG;
    for (int i = 0; i < d->nline; i++) free(d->lines[i].adv);
    free(d->lines); d->lines = NULL; d->nline = 0;
    d->dpi = dpi; d->w = 8.27f * dpi; d->h = 11.69f * dpi;
    float margin = dpi, width = d->w - 2 * margin, y = margin;
    int page = 0;
    for (int p = 0; p < d->npara; p++) {
        Para *pa = &d->paras[p];
        float size = (pa->level ? 16.0f : 12.0f) * dpi / 72.0f, lh = size * 1.6f;
        int start = 0;
        do {
            int n = 0, lastspace = -1;
            while (start + n < pa->nchars) {
                float w = advance(pa->text + pa->byte_at[start], pa->byte_at[start + n + 1] - pa->byte_at[start], size);
                if (w > width && n > 0) break;
                if (pa->text[pa->byte_at[start + n]] == ' ') lastspace = n;
                n++;
            }
            if (start + n < pa->nchars && lastspace > 0) n = lastspace + 1;
            if (y + lh > d->h - margin) { page++; y = margin; }
            d->lines = realloc(d->lines, sizeof(Line) * (d->nline + 1));
            Line *l = &d->lines[d->nline++];
            l->para = p; l->start = start; l->count = n; l->page = page; l->x = margin; l->y = y; l->h = lh; l->size = size;
            l->adv = malloc(sizeof(float) * (n + 1));
            for (int k = 0; k <= n; k++)
                l->adv[k] = k ? advance(pa->text + pa->byte_at[start], pa->byte_at[start + k] - pa->byte_at[start], size) : 0;
            y += lh; start += n;
        } while (start < pa->nchars);
    }
    d->pages = page + 1; d->laid = 1;
    return OK;
}

/* ---------- engine ---------- */

uint32_t BigHwp_GetEngineFeatures(void) { return 1u | 2u; }
int BigHwp_Init(void) { return OK; }
void BigHwp_Shutdown(void) {}
void BigHwp_SetGuiMode(int enabled) { (void)enabled; }
void BigHwp_ResetCaches(void) {}
const char *BigHwp_GetVersion(void) { return "bighwp stand-in 1.0 (cairo)"; }
void BigHwp_FreeString(char *s) { free(s); }
int BigHwp_Pdf_RegisterAll(void) { return OK; }

int BigHwp_LoadDocument(const char *path, Doc **out)
{
    *out = NULL;
    long len = 0;
    FILE *probe = fopen(path, "rb");
    if (!probe) return E_NOFILE;
    fclose(probe);
    unsigned char *data = (unsigned char *)read_file(path, &len);
    if (!data) return E_IO;
    Doc *d = calloc(1, sizeof(Doc));
    int rc = len > 4 && data[0] == 'P' && data[1] == 'K' ? load_hwpx(d, data, len)
           : len > 8 && u32(data) == 0xE011CFD0 ? load_hwp(d, data, len) : E_LOAD;
    free(data);
    if (rc != OK) { for (int i = 0; i < d->npara; i++) { free(d->paras[i].text); free(d->paras[i].byte_at); } free(d->paras); free(d); return rc; }
    *out = d;
    return OK;
}

void BigHwp_CloseDocument(Doc *d)
{
    if (!d) return;
    for (int i = 0; i < d->npara; i++) { free(d->paras[i].text); free(d->paras[i].byte_at); }
    for (int i = 0; i < d->nline; i++) free(d->lines[i].adv);
    free(d->paras); free(d->lines); free(d);
}

int BigHwp_CalculateLayout(Doc *d, float dpi)
{
    int rc = layout(d, dpi);
    if (rc == OK) { d->done = d->pages; d->finished = 1; d->seq++; }
    return rc;
}

int BigHwp_CalculateFirstPage(Doc *d, float dpi)
{
    int rc = layout(d, dpi);
    if (rc == OK) { d->done = 1; d->finished = d->pages == 1; d->seq++; }
    return rc;
}

/* Stepping lays the whole document at once and hands its pages out a step at a time. */
int BigHwp_LayoutBegin(Doc *d, float dpi)
{
    int rc = layout(d, dpi);
    if (rc == OK) { d->done = 0; d->finished = 0; }
    return rc;
}

int BigHwp_LayoutStep(Doc *d, int maxPages, int budgetMs, int *outDone, int *outFinished)
{
    (void)budgetMs;
    if (!d->laid) return E_NOLAYOUT;
    int add = maxPages > 0 ? maxPages : d->pages;
    if (d->done < d->pages) { d->done = d->done + add > d->pages ? d->pages : d->done + add; d->seq++; }
    d->finished = d->done >= d->pages;
    *outDone = d->done; *outFinished = d->finished;
    return OK;
}

int BigHwp_GetPageFlags(Doc *d, int page)
{
    if (page < 0 || page >= d->pages) return E_RANGE;
    return page < d->done ? 0 : 1; /* PROVISIONAL until laid out */
}

int BigHwp_MarkPageSent(Doc *d, int page) { return page < 0 || page >= d->pages ? E_RANGE : OK; }

/* No page changes after it is laid out, so the list of changed pages stays empty. */
int BigHwp_GetChangedPages(Doc *d, int sinceSeq, int *buf, int cap, int *outCount, int *outSeq)
{
    (void)sinceSeq; (void)buf; (void)cap;
    *outCount = 0; *outSeq = d->finished ? d->seq : 0;
    return OK;
}

int BigHwp_GetPageCount(Doc *d) { return d && d->laid ? d->done : E_NOLAYOUT; }

int BigHwp_GetPageSize(Doc *d, int page, float *w, float *h)
{
    if (!d->laid) return E_NOLAYOUT;
    if (page < 0 || page >= d->pages) return E_RANGE;
    *w = d->w; *h = d->h;
    return OK;
}

const char *BigHwp_GetLastError(Doc *d) { (void)d; return ""; }

/* ---------- drawing ---------- */

static void draw_page(Doc *d, int page, cairo_t *cr, double scale)
{
    cairo_set_source_rgb(cr, 1, 1, 1); cairo_paint(cr);
    cairo_set_source_rgb(cr, 0, 0, 0);
    cairo_select_font_face(cr, FONT, 0, 0);
    for (int i = 0; i < d->nline; i++) {
        Line *l = &d->lines[i];
        if (l->page != page || l->count == 0) continue;
        Para *p = &d->paras[l->para];
        char *text = strndup(p->text + p->byte_at[l->start], p->byte_at[l->start + l->count] - p->byte_at[l->start]);
        cairo_set_font_size(cr, l->size * scale);
        cairo_move_to(cr, l->x * scale, (l->y + l->size * 1.1) * scale);
        cairo_show_text(cr, text);
        free(text);
    }
}

int BigHwp_RenderPageToBuffer(Doc *d, int page, unsigned char *buf, int size, int *outW, int *outH, float scale)
{
    if (!d->laid) return E_NOLAYOUT;
    if (page < 0 || page >= d->done) return E_RANGE;
    if (scale <= 0) return E_ARG;
    int w = (int)(d->w * scale + 0.5f), h = (int)(d->h * scale + 0.5f);
    *outW = w; *outH = h;
    if (!buf || (long)size < (long)w * h * 4) return E_SMALL;
    cairo_surface_t *s = cairo_image_surface_create_for_data(buf, CAIRO_FORMAT_ARGB32, w, h, w * 4);
    cairo_t *cr = cairo_create(s);
    draw_page(d, page, cr, scale);
    cairo_destroy(cr);
    cairo_surface_flush(s);
    int rc = cairo_surface_status(s) == CAIRO_STATUS_SUCCESS ? OK : E_RENDER;
    cairo_surface_destroy(s);
    return rc;
}

int BigHwp_GetLastRenderFlags(Doc *d) { (void)d; return 0; }

/* PNG only: cairo writes no JPEG. */
int BigHwp_RenderPage(Doc *d, int page, const char *path, const char *format, int quality)
{
    (void)quality;
    if (!d->laid) return E_NOLAYOUT;
    if (page < 0 || page >= d->done) return E_RANGE;
    if (!format || strcmp(format, "png") != 0) return E_ARG;
    cairo_surface_t *s = cairo_image_surface_create(CAIRO_FORMAT_ARGB32, (int)d->w, (int)d->h);
    cairo_t *cr = cairo_create(s);
    draw_page(d, page, cr, 1.0);
    cairo_destroy(cr);
    int rc = cairo_surface_write_to_png(s, path) == CAIRO_STATUS_SUCCESS ? OK : E_IO;
    cairo_surface_destroy(s);
    return rc;
}

int BigHwp_RenderPdf(Doc *d, const uint16_t *pathW)
{
    if (!d->laid) return E_NOLAYOUT;
    char path[4096]; int o = 0;
    for (; *pathW && o < 4090; pathW++) {
        uint32_t c = *pathW;
        if (c >= 0xD800 && c < 0xDC00 && pathW[1]) { c = 0x10000 + ((c - 0xD800) << 10) + (pathW[1] - 0xDC00); pathW++; }
        if (c < 0x80) path[o++] = c;
        else if (c < 0x800) { path[o++] = 0xC0 | c >> 6; path[o++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { path[o++] = 0xE0 | c >> 12; path[o++] = 0x80 | (c >> 6 & 0x3F); path[o++] = 0x80 | (c & 0x3F); }
        else { path[o++] = 0xF0 | c >> 18; path[o++] = 0x80 | (c >> 12 & 0x3F); path[o++] = 0x80 | (c >> 6 & 0x3F); path[o++] = 0x80 | (c & 0x3F); }
    }
    path[o] = 0;
    double scale = 72.0 / d->dpi;
    cairo_surface_t *s = cairo_pdf_surface_create(path, d->w * scale, d->h * scale);
    if (cairo_surface_status(s) != CAIRO_STATUS_SUCCESS) { cairo_surface_destroy(s); return E_IO; }
    cairo_t *cr = cairo_create(s);
    for (int p = 0; p < d->pages; p++) { draw_page(d, p, cr, scale); cairo_show_page(cr); }
    cairo_destroy(cr);
    cairo_surface_finish(s);
    int rc = cairo_surface_status(s) == CAIRO_STATUS_SUCCESS ? OK : E_IO;
    cairo_surface_destroy(s);
    return rc;
}

/* ---------- text ---------- */

int BigHwp_Export_ToText(Doc *d, const char *path, const char *options)
{
    (void)options;
    FILE *f = fopen(path, "wb");
    if (!f) return E_IO;
    for (int i = 0; i < d->npara; i++) fprintf(f, "%s\n", d->paras[i].text);
    return fclose(f) == 0 ? OK : E_IO;
}

/* The line holding a paragraph's character. */
static Line *line_of(Doc *d, int para, int ch)
{
    for (int i = 0; i < d->nline; i++) {
        Line *l = &d->lines[i];
        if (l->para == para && ch >= l->start && (ch < l->start + l->count || (l->count == 0 && ch == l->start))) return l;
    }
    return NULL;
}

int BigHwp_Search(Doc *d, const char *query, int flags, SearchResult **out, int *count)
{
    (void)flags;
    *out = NULL; *count = 0;
    if (!d->laid) return E_NOLAYOUT;
    if (!query || !*query) return E_ARG;
    int qchars = 0;
    for (const char *c = query; *c; c++) if ((*c & 0xC0) != 0x80) qchars++;
    for (int p = 0; p < d->npara; p++) {
        Para *pa = &d->paras[p];
        for (const char *hit = strstr(pa->text, query); hit; hit = strstr(hit + 1, query)) {
            int ch = 0;
            while (pa->byte_at[ch] < hit - pa->text) ch++;
            Line *l = line_of(d, p, ch);
            if (!l) continue;
            int endk = ch + qchars - l->start; if (endk > l->count) endk = l->count;
            *out = realloc(*out, sizeof(SearchResult) * (*count + 1));
            SearchResult *r = &(*out)[(*count)++];
            r->pageIndex = l->page; r->sectionIndex = 0; r->paraIndex = p; r->charIndex = ch; r->length = qchars;
            r->x = l->x + l->adv[ch - l->start]; r->y = l->y; r->width = l->adv[endk] - l->adv[ch - l->start]; r->height = l->h;
        }
    }
    return *count ? OK : E_NONE;
}

void BigHwp_FreeSearchResults(SearchResult *r) { free(r); }

/* JSON: [{"level":L,"pageIndex":P,"title":"..."}] for the outline headings. */
char *BigHwp_GetTableOfContents(Doc *d)
{
    size_t cap = 64, len = 1; char *json = malloc(cap); strcpy(json, "[");
    int first = 1;
    for (int p = 0; p < d->npara; p++) {
        if (!d->paras[p].level) continue;
        Line *l = line_of(d, p, 0);
        const char *t = d->paras[p].text;
        size_t need = len + strlen(t) * 6 + 64;
        if (need > cap) { cap = need * 2; json = realloc(json, cap); }
        len += sprintf(json + len, "%s{\"level\":%d,\"pageIndex\":%d,\"title\":\"", first ? "" : ",", d->paras[p].level, l ? l->page : -1);
        for (; *t; t++) {
            if (*t == '"' || *t == '\\') { json[len++] = '\\'; json[len++] = *t; }
            else if ((unsigned char)*t < 0x20) len += sprintf(json + len, "\\u%04x", *t);
            else json[len++] = *t;
        }
        len += sprintf(json + len, "\"}");
        first = 0;
    }
    if (len + 2 > cap) json = realloc(json, len + 2);
    strcpy(json + len, "]");
    return json;
}

int BigHwp_HitTest(Doc *d, int page, float x, float y, int *sec, int *para, int *ch)
{
    if (!d->laid) return E_NOLAYOUT;
    for (int i = 0; i < d->nline; i++) {
        Line *l = &d->lines[i];
        if (l->page != page || y < l->y || y >= l->y + l->h || x < l->x || x > l->x + l->adv[l->count]) continue;
        int k = 0;
        while (k < l->count - 1 && x >= l->x + l->adv[k + 1]) k++;
        *sec = 0; *para = l->para; *ch = l->start + k;
        return OK;
    }
    return E_NONE;
}

char *BigHwp_ExtractTextMulti(Doc *d, int s0, int p0, int c0, int s1, int p1, int c1)
{
    (void)s0; (void)s1;
    size_t cap = 16, len = 0; char *out = malloc(cap); out[0] = 0;
    for (int p = p0; p <= p1 && p < d->npara; p++) {
        if (p < 0) continue;
        Para *pa = &d->paras[p];
        int from = p == p0 ? c0 : 0, to = p == p1 ? c1 + 1 : pa->nchars;
        if (from < 0) from = 0;
        if (to > pa->nchars) to = pa->nchars;
        size_t n = to > from ? (size_t)(pa->byte_at[to] - pa->byte_at[from]) : 0;
        if (len + n + 2 > cap) { cap = (len + n + 2) * 2; out = realloc(out, cap); }
        memcpy(out + len, pa->text + (n ? pa->byte_at[from] : 0), n); len += n;
        if (p < p1) out[len++] = '\n';
        out[len] = 0;
    }
    return out;
}

int BigHwp_GetSelectionRectsMulti(Doc *d, int s0, int p0, int c0, int s1, int p1, int c1, SelRect **out, int *count)
{
    (void)s0; (void)s1;
    *out = NULL; *count = 0;
    for (int i = 0; i < d->nline; i++) {
        Line *l = &d->lines[i];
        int a = l->start, b = l->start + l->count;            /* [a, b) */
        if (l->para < p0 || l->para > p1) continue;
        if (l->para == p0 && c0 > a) a = c0;
        if (l->para == p1 && c1 + 1 < b) b = c1 + 1;
        if (b <= a) continue;
        *out = realloc(*out, sizeof(SelRect) * (*count + 1));
        SelRect *r = &(*out)[(*count)++];
        r->pageIndex = l->page; r->x = l->x + l->adv[a - l->start]; r->y = l->y;
        r->width = l->adv[b - l->start] - l->adv[a - l->start]; r->height = l->h;
    }
    return OK;
}

void BigHwp_FreeSelectionRects(SelRect *r) { free(r); }
