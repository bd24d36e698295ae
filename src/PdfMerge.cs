/*
 * Merges several PDFs and image files into one PDF. Each input can first be reduced to selected
 * pages, and each page can be watermarked, scaled to one common width or rasterized. Convert reads
 * the job description from PdfUtil.GetPipeString, loads each input into m_vPdfPages and counts its
 * pages. ConvertProgress then builds and saves the result. m_iConvertNum and m_iPagenum are shared
 * by both passes of ConvertProgress and by PrintProgress to report progress. Any exception is
 * logged and turns into a return value of -1.
 */
using Spire.Doc;
using Spire.Presentation;
using Spire.Xls;

using Spire.Pdf;
using Spire.Pdf.Conversion;
using SkiaSharp;
using System.Drawing;
using System.Linq;
using NPOI.Util;
using System.IO;
using System.Security.Policy;
using Spire.Pdf.Graphics;
using FileFormat = Spire.Pdf.FileFormat;

namespace PdfOfficeConvert
{
    class PdfMerge
    {
        protected string m_strInputFifo;
        protected string m_strOutput;
        protected List<PdfDocument> m_vPdfPages;
        protected string m_strWaterMark;
        /// <summary>
        /// Total page count of all inputs after page selection, used as the progress denominator.
        /// </summary>
        private int m_iPagenum;
        /// <summary>
        /// Counts steps done: one per page when split apart, and one more per page when rasterized.
        /// </summary>
        private int m_iConvertNum;
        private bool m_bToPic;
        private bool m_bFixPage;

        public PdfMerge(string inputfifo, string output, string watermark)
        {
            m_strInputFifo = inputfifo;
            m_strOutput = output;
            m_strWaterMark = watermark;
            m_iConvertNum = 0;
            m_vPdfPages = new List<PdfDocument>();
        }

        public int Convert()
        {
            try
            {
                List<string> fifoList = PdfUtil.GetPipeString(m_strInputFifo);
                // The first two entries are flags compared with "1"; the rest come in triples of
                // input path, password and page list.
                m_bToPic = fifoList[0] == "1";

                // 固定页面大小
                m_bFixPage = fifoList[1] == "1";

                fifoList.RemoveRange(0, 2);

                // Integer division drops a trailing incomplete triple: with 7 entries left, 2
                // inputs are read and the last entry is ignored.
                for (int i = 0; i < fifoList.Count() / 3; i++)
                {
                    string input = fifoList[i * 3];
                    string password = fifoList[i * 3 + 1];
                    string pagelist = fifoList[i * 3 + 2];

                    PdfDocument pdfDocument;
                    // Anything not ending in .pdf, in any letter case, is treated as an image and
                    // placed on a one-page PDF of its own.
                    if (Path.GetExtension(input).ToLower() != ".pdf")
                    {
                        pdfDocument = new PdfDocument();
                        // 需要先转rgb w 再loadstream
                        var bitmap = PdfUtil.LoadBitmapAndExif(input);
                        MemoryStream outStream = new MemoryStream();
                        PdfUtil.EncodeBitmap(bitmap, outStream, SKEncodedImageFormat.Bmp);
                        Spire.Pdf.Graphics.PdfImage image = Spire.Pdf.Graphics.PdfImage.FromStream(outStream);
                        // Pixels are taken at 96 per inch and converted to 72 points per inch, so
                        // a 960 by 1280 image gives a 720 by 960 point page with no margin.
                        pdfDocument.PageSettings.Size = new SizeF(image.Width * 72 / 96, image.Height * 72 / 96);
                        pdfDocument.PageSettings.SetMargins(0, 0, 0, 0);
                        PdfPageBase page = pdfDocument.Pages.Add(new SizeF(image.Width * 72 / 96, image.Height * 72 / 96), new Spire.Pdf.Graphics.PdfMargins(0));
                        page.Canvas.DrawImage(image, 0, 0);
                    }
                    else if (password.Length > 0)
                    {
                        pdfDocument = new PdfDocument(input, password);
                    }
                    else
                    {
                        pdfDocument = new PdfDocument(input);
                    }

                    // 是否有转换的页面选定
                    if (pagelist.Length > 0)
                    {
                        // Selected pages, 1-based, are copied in list order; an empty result keeps
                        // the whole input.
                        List<int> pages = PdfUtil.GetPage(pagelist);

                        if (pages.Count > 0)
                        {
                            PdfDocument newdocument = new PdfDocument();
                            for (int j = 0; j < pages.Count; j++)
                            {
                                newdocument.InsertPage(pdfDocument, pages[j] - 1);
                            }

                            // The selection is saved to memory and reloaded from those bytes, and
                            // the reloaded document is what gets merged.
                            MemoryStream memoryStream = new MemoryStream();
                            newdocument.SaveToStream(memoryStream, FileFormat.PDF);

                            pdfDocument = new PdfDocument(memoryStream.ToArray());
                        }
                    }

                    m_iPagenum += pdfDocument.Pages.Count;
                    m_vPdfPages.Add(pdfDocument);
                }

                JxLog.LogPrint(JxLog.LogType.JX_DEBUG, "Convert Init");
                ConvertProgress();
                JxLog.LogPrint(JxLog.LogType.JX_DEBUG, "Convert Success");
                return 0;
            }
            catch (Exception ex)
            {
                JxLog.LogPrint(JxLog.LogType.JX_FAIL, ex.Message);
                return -1;
            }
        }

        protected void PrintProgress()
        {
            if (m_bToPic)
            {
                // In picture mode each page is counted twice, so with 3 pages m_iConvertNum
                // reaches 6 and the halved value reports 3 of 3.
                JxLog.LogProgress(m_iConvertNum / 2, m_iPagenum);
            }
            else
            {
                JxLog.LogProgress(m_iConvertNum, m_iPagenum);
            }
        }

        protected void ConvertProgress()
        {
            // First pass: each page becomes its own watermarked one-page PDF held as bytes, and
            // the widest displayed page width is recorded.
            List<Stream> contentStream = new List<Stream>();
            float maxWidth = 0;
            for (int j = 0; j < m_vPdfPages.Count; j++)
            {
                PdfDocument pdf = m_vPdfPages[j];
                for (int i = 0; i < pdf.Pages.Count; i++)
                {
                    MemoryStream memoryStream = new MemoryStream();
                    PdfDocument newdocument = new PdfDocument();
                    newdocument.InsertPage(pdf, i);

                    if (m_strWaterMark.Length > 0)
                    {
                        PdfConvert.AddWaterMark(newdocument, m_strWaterMark);
                    }
                    newdocument.SaveToStream(memoryStream, FileFormat.PDF);
                    // ToArray copies the bytes into a fresh stream at position 0, which stays
                    // valid after memoryStream is disposed.
                    contentStream.Add(new MemoryStream(memoryStream.ToArray()));
                    memoryStream.Dispose();
                    newdocument.Dispose();
                    m_iConvertNum += 1;
                    PrintProgress();

                    float tmpWidth = pdf.Pages[i].Size.Width;
                    // For any rotation other than 0 or 180 the page is shown on its side, so its
                    // height is the displayed width.
                    if (pdf.Pages[i].Rotation != PdfPageRotateAngle.RotateAngle180
                        && pdf.Pages[i].Rotation != PdfPageRotateAngle.RotateAngle0)
                    {
                        tmpWidth = pdf.Pages[i].Size.Height;
                    }
                    if (tmpWidth > maxWidth)
                    {
                        maxWidth = tmpWidth;
                    }
                }
            }

            PdfDocument document = new PdfDocument();
            for (int i = 0; i < contentStream.Count; i++)
            {
                PdfDocument pdfDocument = new PdfDocument(contentStream[i]);
                // Fixed size: the page is redrawn onto a new page maxWidth wide with the same
                // aspect ratio; with maxWidth 600, a 300 by 400 page becomes 600 by 800 at scale
                // 2.
                if (m_bFixPage)
                {
                    PdfDocument tmpDocument = new PdfDocument();
                    float width = pdfDocument.Pages[0].Size.Width;
                    float height = pdfDocument.Pages[0].Size.Height;
                    // Width and height are swapped for pages turned by 90 or 270 degrees so the
                    // ratio matches what is displayed.
                    if (pdfDocument.Pages[0].Rotation == PdfPageRotateAngle.RotateAngle90
                        || pdfDocument.Pages[0].Rotation == PdfPageRotateAngle.RotateAngle270)
                    {
                        width = pdfDocument.Pages[0].Size.Height;
                        height = pdfDocument.Pages[0].Size.Width;
                    }
                    PdfPageBase pdfPageBase = tmpDocument.Pages.Add(new SizeF(maxWidth, maxWidth * height / width), new Spire.Pdf.Graphics.PdfMargins(0));
                    pdfPageBase.Canvas.ScaleTransform(pdfPageBase.ActualSize.Width / width,
                        pdfPageBase.ActualSize.Height / height);
                    PdfTemplate template = pdfDocument.Pages[0].CreateTemplate();
                    template.Draw(pdfPageBase.Canvas);
                    pdfDocument = tmpDocument;
                }
                // Picture mode: the page is rendered to a bitmap and drawn onto a new page, so the
                // output holds images in place of page content.
                if (m_bToPic)
                {
                    m_iConvertNum += 1;
                    PrintProgress();

                    PdfPageBase pdfPageBase = null;
                    // The output page takes the displayed orientation, swapping width and height
                    // for 90 and 270 degree rotations.
                    if (pdfDocument.Pages[0].Rotation == PdfPageRotateAngle.RotateAngle0
                        || pdfDocument.Pages[0].Rotation == PdfPageRotateAngle.RotateAngle180) {
                        pdfPageBase = document.Pages.Add(pdfDocument.Pages[0].ActualSize, new Spire.Pdf.Graphics.PdfMargins(0, 0, 0, 0));
                    }
                    else
                    {
                        pdfPageBase = document.Pages.Add(new SizeF(pdfDocument.Pages[0].ActualSize.Height, pdfDocument.Pages[0].ActualSize.Width), new Spire.Pdf.Graphics.PdfMargins(0, 0, 0, 0));
                    }

                    MemoryStream memoryStream = new MemoryStream();
                    pdfDocument.SaveToStream(memoryStream, FileFormat.PDF);
                    // spire.pdf对于旋转页面保存为图片存在问题，因此使用 pdfpicture 保存图片
                    var pdfLibH = new PdfLibH();
                    byte[] data = memoryStream.ToArray();
                    // GetImage(0) renders the only page of this one-page PDF at its default of 200
                    // dpi, and the result is encoded as PNG and drawn at the page's size.
                    pdfLibH.LoadFromRaw(data, data.Length);
                    MemoryStream outstream = new MemoryStream();
                    PdfUtil.EncodeBitmap(pdfLibH.GetImage(0), outstream, SKEncodedImageFormat.Png, 96);
                    pdfPageBase.Canvas.DrawImage(new PdfBitmap(outstream), new PointF(0, 0), pdfDocument.Pages[0].ActualSize);
                }
                else
                {
                    // Without picture mode the page is appended with its content as it is.
                    document.AppendPage(pdfDocument);
                }
            }
            // The output is written only after every input page has gone through both passes.
            document.SaveToFile(m_strOutput, FileFormat.PDF);
        }
    }
}
