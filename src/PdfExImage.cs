/*
 * Extracts the images embedded in a PDF, or in chosen pages of it, and writes them as image files,
 * with optional tiled text watermark. Convert loads the input, builds a document of the selected
 * pages and passes it to ConvertProgress. ConvertProgress decodes each image, applies the
 * watermark, and either writes the image at once or keeps it in m_vBitmaps for one combined file.
 * Convert turns any exception into a logged failure and a return value of -1, including the one
 * raised when no image was found; success returns 0.
 */
using Spire.Doc;
using Spire.Presentation;
using Spire.Xls;
using System.Runtime.InteropServices;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Spire.Pdf;
using SkiaSharp;
using Spire.Pdf.Utilities;

namespace PdfOfficeConvert
{
    class PdfExImage
    {
        protected string m_strInput;
        /// <summary>
        /// A directory when images are written one by one, but the path of the single combined file
        /// when m_bNeedMerge is set.
        /// </summary>
        protected string m_strOutput;
        /// <summary>
        /// 1-based page numbers; an empty list keeps every page.
        /// </summary>
        protected List<int> m_vPages;
        protected string m_strWaterMark;
        protected string m_strPassword;
        protected string m_strFmt;
        protected bool m_bNeedMerge;
        /// <summary>
        /// Filled only in merge mode, with decoded and watermarked bitmaps that are combined after
        /// all pages are read.
        /// </summary>
        protected List<SKBitmap> m_vBitmaps;

        public PdfExImage(string input, string output, List<int> pages, string watermark, string password, string format, bool merge)
        {
            m_strInput = input;
            m_strOutput = output;
            m_vPages = pages;
            m_strWaterMark = watermark;
            m_strPassword = password;
            m_strFmt = format;
            m_bNeedMerge = merge;
            m_vBitmaps = new List<SKBitmap>();
        }

        public void ConvertProgress(PdfDocument pdf)
        {
            bool bAddImage = false;
            SKBitmap markBmp = null;
            // The watermark text is rendered once and rotated by 325 degrees, then tiled to each
            // image's size below; macOS uses a different font name.
            if (m_strWaterMark.Length > 0)
            {
                string fontName = "simsun";
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    fontName = "STSong";
                }
                markBmp = PdfUtil.TextToBmp(fontName, 24, m_strWaterMark, SKColors.Black, false);
                markBmp = PdfUtil.Rotate(markBmp, 325);
            }

            PdfImageHelper imageHelper = new PdfImageHelper();
            int index = 0;
            SKEncodedImageFormat fmt = SKEncodedImageFormat.Png;
            // Any format string other than jpeg, jpg or bmp encodes PNG, while the file name still
            // ends with m_strFmt.
            if (m_strFmt == "jpeg" || m_strFmt == "jpg")
            {
                fmt = SKEncodedImageFormat.Jpeg;
            }
            else if (m_strFmt == "bmp")
            {
                fmt = SKEncodedImageFormat.Bmp;
            }

            for (int i = 0; i < pdf.Pages.Count; i++)
            {
                try
                {
                    PdfImageInfo[] imageInfo = imageHelper.GetImagesInfo(pdf.Pages[i]);
                    for (int j = 0; j < imageInfo.Length; j++)
                    {
                        // index runs across all pages, so two images on page 1 and one on page 2
                        // are written as 1, 2 and 3.
                        index++;
                        SKBitmap bmp = SKBitmap.Decode(imageInfo[j].Image);
                        // The using declarations release the decoded bitmap and the tile when this
                        // block ends; bmp then holds what AddImageWatermark returned.
                        if (markBmp != null)
                        {
                            using SKBitmap decoded = bmp;
                            using SKBitmap tile = PdfUtil.GetTileImageWatermark(markBmp, new SKSize(bmp.Width, bmp.Height));
                            bmp = PdfUtil.AddImageWatermark(bmp, tile, 0, 0);
                        }
                        if (m_bNeedMerge) 
                        {
                            // combining image will be done later
                            m_vBitmaps.Add(bmp);
                        }
                        else
                        {
                            string fileName = index.ToString() + "." + m_strFmt;
                            using var fileStream = new FileStream(Path.Combine(m_strOutput, fileName), System.IO.FileMode.Create);
                            PdfUtil.EncodeBitmap(bmp, fileStream, fmt, 0);
                            bmp.Dispose();
                        }

                        bAddImage = true;
                    }
                }
                catch (Exception)
                {

                }
                // A page whose images fail to extract or decode is passed over, and progress still
                // counts it.
                JxLog.LogProgress(i + 1, pdf.Pages.Count);
            }

            // The combined image is laid out by PdfUtil.CombineImages on a transparent background
            // and written to m_strOutput itself.
            if (m_vBitmaps.Count > 0)
            {
                using var outputStream = new FileStream(m_strOutput, System.IO.FileMode.Create);
                var outputBitmap = PdfUtil.CombineImages(m_vBitmaps, SKColors.Transparent);
                PdfUtil.EncodeBitmap(outputBitmap, outputStream, fmt, 0);
            }

            // With no image on any selected page nothing is written, and Convert logs this message
            // and returns -1.
            if (!bAddImage)
            {
                throw new Exception("No image selected. Unable to export.");
            }
        }

        public int Convert()
        {
            JxLog.LogPrint(JxLog.LogType.JX_DEBUG, "Convert Init");
            try
            {
                PdfDocument pdf = new PdfDocument();
                // The loaded document is released when the export ends, also when pdf is replaced
                // by a selection of its pages or an error is thrown.
                using PdfDocument loaded = pdf;
                if (m_strPassword.Length > 0)
                {
                    pdf.LoadFromFile(m_strInput, m_strPassword);
                }
                else
                {
                    pdf.LoadFromFile(m_strInput);
                }

                if (m_vPages.Count > 0)
                {
                    PdfDocument newDocument = new PdfDocument();
                    for (int i = 0; i < m_vPages.Count; i++)
                    {
                        // Page numbers are 1-based, so page 1 maps to index 0; the new document
                        // holds pages in list order, repeats included.
                        newDocument.InsertPage(pdf, m_vPages[i] - 1);
                    }

                    pdf = newDocument;
                }

                ConvertProgress(pdf);

                pdf.Dispose();
                JxLog.LogPrint(JxLog.LogType.JX_DEBUG, "Convert Success");
                return 0;
            }
            catch (Exception ex)
            {
                JxLog.LogPrint(JxLog.LogType.JX_FAIL, ex.Message);
                return -1;
            }
        }
    }
}
