/*
 * Stand-in for Windows' winspool.drv under Mono: libwinspool.drv.so.
 * It has exactly the entry points that src/RawPrinter.cs declares and hands each raw job
 * on to the CUPS queue of the same name (libcups). A queue that does not exist fails in
 * OpenPrinterW, as on Windows. Strings arrive as UTF-16 (CharSet.Unicode).
 */
#include <cups/cups.h>
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
    char name[256];
    int job;
} printer_t;

typedef struct {
    const uint16_t *doc_name;
    const uint16_t *output_file;
    const uint16_t *datatype;
} doc_info_1;

/* UTF-16 to UTF-8, cut to size */
static void to_utf8(const uint16_t *s, char *out, size_t size)
{
    size_t n = 0;
    for (; s && *s && n + 4 < size; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00);
            s++;
        }
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = 0xC0 | (c >> 6); out[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[n++] = 0xE0 | (c >> 12); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xF0 | (c >> 18); out[n++] = 0x80 | ((c >> 12) & 0x3F); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
}

int OpenPrinterW(const uint16_t *name, printer_t **handle, void *defaults)
{
    printer_t *p = calloc(1, sizeof(printer_t));
    cups_dest_t *dest;
    (void)defaults;
    to_utf8(name, p->name, sizeof(p->name));
    dest = cupsGetNamedDest(CUPS_HTTP_DEFAULT, p->name, NULL);
    if (dest == NULL) {
        free(p);
        *handle = NULL;
        errno = ENOENT;
        return 0;
    }
    cupsFreeDests(1, dest);
    *handle = p;
    return 1;
}

int StartDocPrinterW(printer_t *p, int level, const doc_info_1 *info)
{
    char title[256];
    (void)level;
    to_utf8(info->doc_name, title, sizeof(title));
    p->job = cupsCreateJob(CUPS_HTTP_DEFAULT, p->name, title, 0, NULL);
    if (p->job == 0) { errno = EIO; return 0; }
    if (cupsStartDocument(CUPS_HTTP_DEFAULT, p->name, p->job, title, CUPS_FORMAT_RAW, 1) != HTTP_STATUS_CONTINUE) {
        cupsCancelJob2(CUPS_HTTP_DEFAULT, p->name, p->job, 0);
        p->job = 0;
        errno = EIO;
        return 0;
    }
    return p->job;
}

int StartPagePrinter(printer_t *p)
{
    return p->job != 0;
}

int WritePrinter(printer_t *p, const void *data, int count, int *written)
{
    *written = 0;
    if (p->job == 0 || cupsWriteRequestData(CUPS_HTTP_DEFAULT, data, (size_t)count) != HTTP_STATUS_CONTINUE) {
        errno = EIO;
        return 0;
    }
    *written = count;
    return 1;
}

int EndPagePrinter(printer_t *p)
{
    return p->job != 0;
}

int EndDocPrinter(printer_t *p)
{
    int ok = p->job != 0 && cupsFinishDocument(CUPS_HTTP_DEFAULT, p->name) == IPP_STATUS_OK;
    p->job = 0;
    if (!ok) errno = EIO;
    return ok;
}

int ClosePrinter(printer_t *p)
{
    if (p == NULL) return 0;
    free(p);
    return 1;
}
