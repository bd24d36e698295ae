// Stand-in for the native PdfLibH renderer that src/pdflibh.cs calls through DllImport:
// the six functions it declares, over Debian's poppler-cpp. Built into libPdfLibH.so by
// src/PdfOfficeConvert.csproj.
#include <poppler-document.h>
#include <poppler-global.h>
#include <poppler-image.h>
#include <poppler-page.h>
#include <poppler-page-renderer.h>
#include <cstdlib>
#include <cstring>
#include <memory>
#include <vector>

struct PdfImageH
{
    int width;
    int height;
    int linesize;
    void *data;
};

// A loaded document keeps its own copy of the raw bytes, since poppler reads them lazily.
struct PdfHandle
{
    std::vector<char> raw;
    std::unique_ptr<poppler::document> doc;
};

extern "C" {

void PDFHSetPopplerDataDir(const char *dir)
{
    poppler::set_data_dir(dir);
}

void PDFHLoadFromRaw(void **handle, const char *data, int len)
{
    *handle = nullptr;
    PdfHandle *h = new PdfHandle{std::vector<char>(data, data + len), nullptr};
    h->doc.reset(poppler::document::load_from_raw_data(h->raw.data(), len));
    if (!h->doc || h->doc->is_locked()) {
        delete h;
        return;
    }
    *handle = h;
}

int PDFHGetPageNum(void *handle)
{
    return static_cast<PdfHandle *>(handle)->doc->pages();
}

// Renders a page in poppler's ARGB32 (BGRA premultiplied in memory) into a malloc'd image.
void PDFHGetImage(void *handle, int pageindex, PdfImageH **image, int dpi)
{
    *image = static_cast<PdfImageH *>(calloc(1, sizeof(PdfImageH)));
    std::unique_ptr<poppler::page> page(static_cast<PdfHandle *>(handle)->doc->create_page(pageindex));
    if (!page) {
        return;
    }
    poppler::page_renderer renderer;
    renderer.set_render_hints(poppler::page_renderer::antialiasing | poppler::page_renderer::text_antialiasing);
    renderer.set_image_format(poppler::image::format_argb32);
    poppler::image img = renderer.render_page(page.get(), dpi, dpi);
    if (!img.is_valid()) {
        return;
    }
    size_t size = static_cast<size_t>(img.bytes_per_row()) * img.height();
    (*image)->width = img.width();
    (*image)->height = img.height();
    (*image)->linesize = img.bytes_per_row();
    (*image)->data = malloc(size);
    memcpy((*image)->data, img.const_data(), size);
}

void PDFHFreePdfImage(PdfImageH *image)
{
    if (image) {
        free(image->data);
        free(image);
    }
}

void PDFHFree(void *handle)
{
    delete static_cast<PdfHandle *>(handle);
}

}
