// Stands in for PDFium's public FPDF_* API (the subset the bridge uses), handing on to poppler-glib and cairo.
#include <poppler.h>
#include <cairo.h>
#include <math.h>

typedef struct { gunichar2 *s; glong n; } TextPage;
static unsigned long last_error;

void FPDF_InitLibrary(void) {}
void FPDF_DestroyLibrary(void) {}
unsigned long FPDF_GetLastError(void) { return last_error; }

void *FPDF_LoadMemDocument64(const void *data, size_t size, const char *password)
{
    GError *err = NULL;
    GBytes *bytes = g_bytes_new_static(data, size); /* caller keeps data alive until FPDF_CloseDocument, as PDFium requires */
    PopplerDocument *doc = poppler_document_new_from_bytes(bytes, password, &err);
    g_bytes_unref(bytes);
    last_error = 0; /* FPDF_ERR_SUCCESS */
    if (!doc) {
        /* FPDF_ERR_UNKNOWN 1, FILE 2, FORMAT 3, PASSWORD 4 */
        last_error = err && err->domain == POPPLER_ERROR
            ? (err->code == POPPLER_ERROR_ENCRYPTED ? 4 : err->code == POPPLER_ERROR_OPEN_FILE ? 2
               : err->code == POPPLER_ERROR_DAMAGED || err->code == POPPLER_ERROR_BAD_CATALOG ? 3 : 1) : 1;
        g_clear_error(&err);
    }
    return doc;
}

int FPDF_GetPageCount(void *doc) { return doc ? poppler_document_get_n_pages(doc) : 0; }
void FPDF_CloseDocument(void *doc) { if (doc) g_object_unref(doc); }

void *FPDF_LoadPage(void *doc, int index)
{
    return doc && index >= 0 && index < poppler_document_get_n_pages(doc) ? poppler_document_get_page(doc, index) : NULL;
}

static double page_size(void *page, int height)
{
    double w = 0, h = 0;
    if (page) poppler_page_get_size(page, &w, &h); /* points, crop box, page /Rotate applied */
    return height ? h : w;
}
float FPDF_GetPageWidthF(void *page) { return (float)page_size(page, 0); }
float FPDF_GetPageHeightF(void *page) { return (float)page_size(page, 1); }
void FPDF_ClosePage(void *page) { if (page) g_object_unref(page); }

void *FPDFText_LoadPage(void *page)
{
    if (!page) return NULL;
    TextPage *t = g_new0(TextPage, 1);
    char *utf8 = poppler_page_get_text(page);
    if (utf8) t->s = g_utf8_to_utf16(utf8, -1, NULL, &t->n, NULL);
    if (!t->s) t->n = 0;
    g_free(utf8);
    return t;
}

int FPDFText_CountChars(void *text) { return text ? (int)((TextPage *)text)->n : -1; }

/* Writes up to count UTF-16 units from start plus a NUL; returns units written including the NUL. */
int FPDFText_GetText(void *text, int start, int count, unsigned short *result)
{
    TextPage *t = text;
    if (!t || start < 0 || count < 0 || !result || t->n - start <= 0) return 0;
    if (count > t->n - start) count = (int)(t->n - start);
    memcpy(result, t->s + start, (size_t)count * 2);
    result[count] = 0;
    return count + 1;
}

void FPDFText_ClosePage(void *text) { if (text) { g_free(((TextPage *)text)->s); g_free(text); } }

/* A bitmap is a cairo image surface: ARGB32 is BGRA in memory on little-endian, 4 bytes a pixel, zero-filled. */
void *FPDFBitmap_Create(int width, int height, int alpha)
{
    if (width <= 0 || height <= 0) return NULL;
    cairo_surface_t *s = cairo_image_surface_create(alpha ? CAIRO_FORMAT_ARGB32 : CAIRO_FORMAT_RGB24, width, height);
    if (cairo_surface_status(s) == CAIRO_STATUS_SUCCESS) return s;
    cairo_surface_destroy(s);
    return NULL;
}

void FPDFBitmap_Destroy(void *bitmap) { if (bitmap) cairo_surface_destroy(bitmap); }
int FPDFBitmap_GetStride(void *bitmap) { return bitmap ? cairo_image_surface_get_stride(bitmap) : 0; }
void *FPDFBitmap_GetBuffer(void *bitmap)
{
    if (!bitmap) return NULL;
    cairo_surface_flush(bitmap);
    return cairo_image_surface_get_data(bitmap);
}

/* color is 0xAARRGGBB; the rectangle's pixels are replaced, not blended. */
void FPDFBitmap_FillRect(void *bitmap, int left, int top, int width, int height, unsigned long color)
{
    if (!bitmap) return;
    cairo_surface_mark_dirty(bitmap);
    cairo_t *cr = cairo_create(bitmap);
    cairo_set_operator(cr, CAIRO_OPERATOR_SOURCE);
    cairo_set_source_rgba(cr, (color >> 16 & 255) / 255.0, (color >> 8 & 255) / 255.0, (color & 255) / 255.0, (color >> 24 & 255) / 255.0);
    cairo_rectangle(cr, left, top, width, height);
    cairo_fill(cr);
    cairo_destroy(cr);
}

/* Draws the page into the box (x, y, w, h); rotate 0..3 = quarter turns clockwise; flag 0x800 = FPDF_PRINTING. */
void FPDF_RenderPageBitmap(void *bitmap, void *page, int x, int y, int w, int h, int rotate, int flags)
{
    double pw = page_size(page, 0), ph = page_size(page, 1);
    if (!bitmap || !page || pw <= 0 || ph <= 0) return;
    rotate &= 3;
    cairo_surface_mark_dirty(bitmap);
    cairo_t *cr = cairo_create(bitmap);
    cairo_translate(cr, x + (rotate == 1 || rotate == 2 ? w : 0), y + (rotate >= 2 ? h : 0));
    cairo_rotate(cr, rotate * M_PI / 2);
    if (rotate & 1) cairo_scale(cr, h / pw, w / ph); else cairo_scale(cr, w / pw, h / ph);
    if (flags & 0x800) poppler_page_render_for_printing(page, cr); else poppler_page_render(page, cr);
    cairo_destroy(cr);
    cairo_surface_flush(bitmap);
}
