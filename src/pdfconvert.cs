/*
 * Converts a PDF, or selected pages of it, into formats such as DOC, DOCX, XLSX, PPTX, HTML or
 * PDF, with an optional tiled watermark and output password. Convert loads the input, narrows it
 * to the chosen pages and passes it to ConvertProgressCallBack. That method sets format options,
 * registers this object for progress reports and writes the file. Output that needs a password is
 * routed through the Word, PowerPoint or Excel library. ConvertProgress is a second route that
 * converts page by page and merges the parts. AddWaterMark is static and shared with the merge and
 * split code.
 */
using Spire.Doc;
using Spire.Presentation;
using Spire.Xls;
using System.Runtime.InteropServices;

using Spire.Pdf;
using Spire.Pdf.Conversion;
using SkiaSharp;
using System.Linq;
using System.Security.Policy;
using System.Collections.Generic;
using FileFormat = Spire.Pdf.FileFormat;

namespace PdfOfficeConvert
{
    public class PdfConvert : IProgressNotifier
    {
        protected string m_strInput;
        protected string m_strOutput;
        protected List<int> m_vPages;
        protected string m_strWaterMark;
        protected string m_strPassword;
        /// <summary>
        /// Password for the output file; empty leaves it unprotected.
        /// </summary>
        protected string m_strEncrypt;
        //显示当前转换进度
        public void Notify(float progress)
        {
            // The notifier's value is cast to an int and reported out of 100, so 42.7 logs as 42.
            JxLog.LogProgress((int)progress, 100);
        }
        public PdfConvert(string input, string output, List<int> pages, string watermark, string password, string encrypt)
        {
            m_strInput = input;
            m_strOutput = output;
            m_vPages = pages;
            m_strWaterMark = watermark;
            m_strPassword = password;
            m_strEncrypt = encrypt;
        }

        /// <summary>
        /// Stamps the text tiled over the document at 315 degrees, size 28 and half transparency;
        /// macOS uses a different font name.
        /// </summary>
        public static void AddWaterMark(PdfDocument pdfDocument, string watermark)
        {
            string fontName = "simsun";
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                fontName = "STSong";
            }
            PdfStamp stamp = new PdfStamp(watermark, fontName, 28, SKColors.Black, false);
            stamp.m_iRotate = 315;
            stamp.m_fTransparency = 0.5f;
            stamp.m_eLocation = WaterSettingLocation.Tiled;
            stamp.AddStamp(pdfDocument);
        }

        private void ConvertProgressCallBack(PdfDocument pdf, FileFormat format, bool islower = false)
        {
            // PDF output reports fixed steps, 1 of 3 here and 3 of 3 after saving, since the
            // notifier is registered only for other formats.
            if (format == FileFormat.PDF)
            {
                JxLog.LogProgress(1, 3);
            }
            if (m_strWaterMark.Length > 0)
            {
                AddWaterMark(pdf, m_strWaterMark);
            }
            //转换为pdf不需要这个回调，只有其他格式的时候才要添加这个回调
            if (format != FileFormat.PDF)
            {
                pdf.RegisterProgressNotifier(this);
            }

            //doc设置断行连接段落；其他格式设置了反而会出现问题
            if (format == FileFormat.DOCX || format == FileFormat.DOC)
            {
                // DOC and DOCX get their conversion options and XLSX its line layout options;
                // other formats keep the defaults.
                pdf.ConvertOptions.SetPdfToDocOptions(true, true);
            }
            else if (format == FileFormat.XLSX)
            {
                pdf.ConvertOptions.SetPdfToXlsxOptions(new XlsxLineLayoutOptions(true, true, false, true));
            }

            // The converted bytes are saved to memory and reloaded by the matching office library,
            // since encryption is applied there. Formats other than DOC, DOCX, PPTX and XLSX hold
            // no password and are written as converted.
            if (((m_strEncrypt.Length > 0) || islower) && format != FileFormat.PDF)
            {
                MemoryStream stream = new MemoryStream();
                pdf.SaveToStream(stream, format);
                if (format == FileFormat.DOCX || format == FileFormat.DOC)
                {
                    Spire.Doc.Document document = new Spire.Doc.Document(new MemoryStream(stream.ToArray()));
                    if (m_strEncrypt.Length > 0)
                    {
                        document.Encrypt(m_strEncrypt);
                    }
                    document.SaveToFile(m_strOutput);
                }
                else if (format == FileFormat.PPTX)
                {
                    Presentation presentation = new Presentation();
                    PdfUtil.InitPptFonts(presentation);
                    presentation.LoadFromStream(new MemoryStream(stream.ToArray()), Spire.Presentation.FileFormat.Auto);
                    if (m_strEncrypt.Length > 0)
                    {
                        presentation.Encrypt(m_strEncrypt);
                    }
                    presentation.SaveToFile(m_strOutput, Spire.Presentation.FileFormat.Auto);
                }
                else if (format == FileFormat.XLSX)
                {
                    Workbook workbook = new Spire.Xls.Workbook();
                    PdfUtil.InitExcelFonts(workbook);
                    workbook.LoadFromStream(new MemoryStream(stream.ToArray()));
                    if (m_strEncrypt.Length > 0)
                    {
                        // The workbook gets a password for opening, while DOC, DOCX and PPTX use
                        // the library's Encrypt.
                        workbook.OpenPassword = m_strEncrypt;
                    }
                    workbook.SaveToFile(m_strOutput);
                }
                else
                {
                    File.WriteAllBytes(m_strOutput, stream.ToArray());
                }
            }
            else
            {
                // Only PDF output reaches this with a password set, because other formats with a
                // password take the branch above; the first argument is m_strEncrypt and the
                // second is empty.
                if (m_strEncrypt.Length > 0)
                {
                    pdf.Encrypt(new PdfPasswordSecurityPolicy(m_strEncrypt, ""));
                }
                else
                {
                    // Decryption is tried only when the input was opened with a password, and any
                    // failure is ignored; the IsEncrypted check below decides what follows.
                    if (m_strPassword.Length > 0)
                    {
                        try
                        {
                            pdf.Decrypt();//解密
                        }
                        catch (Exception)
                        {

                        }
                    }
                    if (pdf.IsEncrypted)
                    {
                        // manually decryption or encryption required, because of save auth Exception
                        // save document auth attributes in dictionary is not allowed if SecurityPolicy is empty;
                        // so we must copy page into a new pdf
                        PdfDocument document = new PdfDocument();
                        document.AppendPage(pdf);
                        pdf = document;
                    }
                }
                pdf.SaveToFile(m_strOutput, format);
                if (format == FileFormat.PDF)
                {
                    JxLog.LogProgress(3, 3);
                }
            }
        }

        private void ConvertProgress(PdfDocument pdf, FileFormat format)
        {
            List<Stream> contentStream = new List<Stream>();
            // HTML, DOC and DOCX are converted in one call on the whole document, with only fixed
            // progress steps.
            if (format == FileFormat.HTML || format == FileFormat.DOCX || format == FileFormat.DOC)
            {
                JxLog.LogProgress(1, 3);
                if (m_strWaterMark.Length > 0)
                {
                    AddWaterMark(pdf, m_strWaterMark);
                }
                if (format == FileFormat.DOCX || format == FileFormat.DOC)
                {
                    pdf.ConvertOptions.SetPdfToDocOptions(true, true);
                }
                pdf.SaveToFile(m_strOutput, format);

                JxLog.LogProgress(3, 3);

                return;
            }

            // Other formats convert each page separately into a one-page file of the target
            // format, kept as bytes for merging below.
            for (int i = 0; i < pdf.Pages.Count; i++)
            {
                MemoryStream memoryStream = new MemoryStream();
                PdfDocument newdocument = new PdfDocument();
                newdocument.InsertPage(pdf, i);
                if (m_strWaterMark.Length > 0)
                {
                    AddWaterMark(newdocument, m_strWaterMark);
                }
                if (format == FileFormat.XLSX)
                {
                    // excel需要考虑横向文本
                    newdocument.ConvertOptions.SetPdfToXlsxOptions(
                        new XlsxLineLayoutOptions(false, true, false));
                }
                newdocument.SaveToStream(memoryStream, format);
                // ToArray copies the bytes into a new stream at position 0 that outlives the
                // disposed memoryStream.
                contentStream.Add(new MemoryStream(memoryStream.ToArray()));
                memoryStream.Dispose();
                newdocument.Dispose();
                JxLog.LogProgress(i + 1, pdf.Pages.Count);
            }
            // The source document is disposed here, after all its pages are copied and before
            // merging.
            pdf.Dispose();
            if (format == FileFormat.XLSX)
            {
                Workbook mergerWorkbook = null;
                for (int i = 0; i < contentStream.Count; i++)
                {
                    Workbook workbook = new Workbook();
                    PdfUtil.InitExcelFonts(workbook);
                    workbook.LoadFromStream(contentStream[i]);
                    // The first page's workbook becomes the result, and each later one adds its
                    // first sheet copied into a new empty sheet, so 3 pages give the first
                    // workbook's sheets plus 2.
                    if (mergerWorkbook == null)
                    {
                        mergerWorkbook = workbook;
                    }
                    else
                    {
                        mergerWorkbook.CreateEmptySheet().CopyFrom(workbook.Worksheets[0]);
                    }
                }
                // With no pages nothing is written.
                if (mergerWorkbook == null)
                {
                    return;
                }
                if (m_strEncrypt.Length > 0)
                {
                    mergerWorkbook.OpenPassword = m_strEncrypt;
                }
                mergerWorkbook.SaveToFile(m_strOutput);
                return;
            }
            if (format == FileFormat.PPTX)
            {
                Presentation pptPresentation = null;
                for (int i = 0; i < contentStream.Count; i++)
                {
                    Presentation presentation = new Presentation();
                    PdfUtil.InitPptFonts(presentation);
                    presentation.LoadFromStream(contentStream[i], Spire.Presentation.FileFormat.Auto);
                    // Slides of later pages are appended in order to the presentation made from
                    // the first page.
                    if (pptPresentation == null)
                    {
                        pptPresentation = presentation;
                    }
                    else
                    {
                        for (int j = 0; j < presentation.Slides.Count; j++)
                        {
                            pptPresentation.Slides.Append(presentation.Slides[j]);
                        }
                    }
                }
                if (m_strEncrypt.Length > 0)
                {
                    pptPresentation.Encrypt(m_strEncrypt);
                }
                pptPresentation.SaveToFile(m_strOutput, Spire.Presentation.FileFormat.Auto);

                return;
            }
            // Formats other than XLSX, PPTX and PDF stop here after the per-page conversion, and
            // no output file is written.
            if (format != FileFormat.PDF)
            {
                return;
            }

            // PDF output reassembles the one-page documents in order, with the same password rule
            // as the other route.
            PdfDocument document = new PdfDocument();
            for (int i = 0; i < contentStream.Count; i++)
            {
                PdfDocument pdfDocument = new PdfDocument(contentStream[i]);
                document.AppendPage(pdfDocument);
            }
            if (m_strEncrypt.Length > 0)
            {
                document.Encrypt(new PdfPasswordSecurityPolicy(m_strEncrypt, ""));
            }
            document.SaveToFile(m_strOutput, FileFormat.PDF);
            return;
        }

        public int Convert(FileFormat format, bool islower = false)
        {
            JxLog.LogPrint(JxLog.LogType.JX_DEBUG, "Convert Init");
            try
            {
                PdfDocument pdf = new PdfDocument();
                // The loaded document is released when the conversion ends, also when pdf is
                // replaced by a selection of its pages.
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
                    // Selected 1-based page numbers are copied in list order, so page 1 maps to
                    // index 0 and a repeated number repeats the page.
                    PdfDocument newDocument = new PdfDocument();
                    for (int i = 0; i < m_vPages.Count; i++)
                    {
                        newDocument.InsertPage(pdf, m_vPages[i] - 1);
                    }

                    pdf = newDocument;
                }

                // Exceptions from the conversion reach the catch below, which logs the message and
                // returns -1.
                ConvertProgressCallBack(pdf, format, islower);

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
