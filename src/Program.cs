/*
 * Entry point of a command-line tool that runs one document conversion or query, chosen by the
 * model option. Main registers macOS system fonts when needed and checks that logging works. It
 * then parses the options, rejects unknown models, parses the page list and sets the library
 * license from one stream. Finally it builds the matching converter and returns that converter's
 * result as the exit code. Failures before dispatch return -1, or -10086 when the first log call
 * throws.
 */
using CommandLine;
using Spire.Doc;
using System.Runtime.InteropServices;

namespace PdfOfficeConvert
{
    class Program
    {
        static int Main(string[] args)
        {
            int iRet = 0;
            // On platforms other than macOS, when arguments are given, up to 1000 lines of
            // standard input are read and discarded before anything else runs; each ReadLine waits
            // for input until the stream ends.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX) && args.Length != 0)
            {
                for (int i = 0; i < 1000; i++)
                { Console.ReadLine(); }
            }
            // On macOS the system font folder is registered for both the PDF and the Word library,
            // so converted text can find its fonts.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                var fontFolder = "/System/Library/Fonts";
                Spire.Pdf.PdfDocument.LoadCustomFontFolder(fontFolder);
                Document.SetGlobalCustomFontsFolders(fontFolder);
            }
            Options opts = new Options();
            bool bInit = false;
            try
            {
                // The first log call also serves as a check that logging works here; if it throws,
                // Main stops with -10086 before parsing.
                JxLog.LogPrint(JxLog.LogType.JX_DEBUG, DateTime.UtcNow.ToString());
            }
            catch (Exception)
            {
                JxLog.LogPrint(JxLog.LogType.JX_FAIL, "win7 without kb2731771");
                return -10086;
            }
            // bInit turns true only in the parsed branch, so a parse failure leaves it false and
            // Main returns -1.
            Parser.Default.ParseArguments<Options>(args)
                   .WithParsed<Options>(o =>
                   {
                       opts = o;
                       bInit = true;
                   })
                   .WithNotParsed(errors =>
                   {
                       JxLog.LogPrint(JxLog.LogType.JX_FAIL, "Failed to parse command line arguments.");
                   });
            if (!bInit) return -1;
            //先检查
            switch (opts.Model)
            {
                // Model names are matched case-sensitively, and this list must hold the same names
                // as the dispatch switch below. A name missing here is rejected with -1, while a
                // name accepted here but not handled below sets nothing and returns 0.
                case "pdf2excel":
                case "word2html":
                case "excel2pdf":
                case "excelinfo":
                case "docxtodoc":
                case "pptxtoppt":
                case "xlsxtoxls":
                case "pdf2ppt":
                case "pdf2pdf":
                case "ppt2pdf":
                case "pptinfo":
                case "pdf2html":
                case "pdf2word":
                case "word2pdf":
                case "wordinfo":
                case "exceldec":
                case "pdfsplit":
                case "pdfmerge":
                case "pdfstamp":
                case "pptdec":
                case "pdfeximage":
                    break;
                default:
                    JxLog.LogPrint(JxLog.LogType.JX_FAIL, "Init Fail,Check Model Args");
                    return -1;
            }

            // The page list is parsed once for the converters that take page numbers; pdfsplit
            // receives the raw PageList string instead.
            List<int> iPages = PdfUtil.GetPage(opts.PageList);
            // One license stream is set on the PDF, spreadsheet, Word and presentation libraries
            // before any of them is used.
            MemoryStream licStream = new MemoryStream(Convert.FromBase64String("<SPIRE_LICENSE_BASE64>"));
            Spire.Pdf.License.LicenseProvider.SetLicense(licStream);
            Spire.Xls.License.LicenseProvider.SetLicense(licStream);
            Spire.Doc.License.LicenseProvider.SetLicense(licStream);
            Spire.Presentation.License.LicenseProvider.SetLicense(licStream);
            switch (opts.Model)
            {
                case "excel2pdf":
                    Excel2Pdf excel2PdfConvert = new Excel2Pdf(opts.Input, opts.Output, iPages, opts.WaterMark, opts.DecryptPassword);
                    iRet = excel2PdfConvert.Convert();
                    break;
                case "word2pdf":
                    Word2PdfHtml word2PdfConvert = new Word2PdfHtml(opts.Input, opts.Output, iPages, opts.WaterMark, opts.DecryptPassword);
                    // FileFormat here resolves to Spire.Doc.FileFormat through the using
                    // directive; the PDF formats below are named in full.
                    iRet = word2PdfConvert.Convert(FileFormat.PDF);
                    break;
                case "word2html":
                    Word2PdfHtml word2HtmlConvert = new Word2PdfHtml(opts.Input, opts.Output, iPages, opts.WaterMark, opts.DecryptPassword);
                    iRet = word2HtmlConvert.Convert(FileFormat.Html);
                    break;
                case "ppt2pdf":
                    Ppt2Pdf ppt2PdfConvert = new Ppt2Pdf(opts.Input, opts.Output, iPages, opts.WaterMark, opts.DecryptPassword);
                    iRet = ppt2PdfConvert.Convert();
                    break;
                case "pdf2excel":
                case "pdf2html":
                case "pdf2word":
                case "pdf2pdf":
                case "pdf2ppt":
                    // All PDF source models share one converter built with both passwords; only
                    // the target format and the extra flag differ.
                    var pdfConvert = new PdfConvert(opts.Input, opts.Output, iPages, opts.WaterMark, opts.DecryptPassword, opts.EncryptPassword);
                    if (opts.Model.Equals("pdf2excel"))
                    {
                        // The flag is true when the output extension is .xls in any letter case,
                        // for example Report.XLS gives true.
                        iRet = pdfConvert.Convert(Spire.Pdf.FileFormat.XLSX, System.IO.Path.GetExtension(opts.Output.ToLower()) == ".xls");
                    }
                    else if (opts.Model.Equals("pdf2ppt"))
                    {
                        iRet = pdfConvert.Convert(Spire.Pdf.FileFormat.PPTX, System.IO.Path.GetExtension(opts.Output.ToLower()) == ".ppt");
                    }
                    else if (opts.Model.Equals("pdf2html"))
                    {
                        // HTML output is produced through the SVG format.
                        iRet = pdfConvert.Convert(Spire.Pdf.FileFormat.SVG);
                    }
                    else if (opts.Model.Equals("pdf2pdf"))
                    {
                        iRet = pdfConvert.Convert(Spire.Pdf.FileFormat.PDF);
                    }
                    else if (opts.Model.Equals("pdf2word"))
                    {
                        // Only a .docx extension yields DOCX; any other extension, or none,
                        // produces DOC.
                        if (System.IO.Path.GetExtension(opts.Output.ToLower()) == ".docx")
                        {
                            iRet = pdfConvert.Convert(Spire.Pdf.FileFormat.DOCX);
                        }
                        else
                        {
                            iRet = pdfConvert.Convert(Spire.Pdf.FileFormat.DOC);
                        }
                    }
                    break;
                case "excelinfo":
                case "wordinfo":
                case "exceldec":
                case "pptinfo":
                case "pptdec":
                    // The info models take only the input and its password, while the decrypt
                    // models also write to Output.
                    OfficeInfo officeInfo = new OfficeInfo();
                    switch (opts.Model)
                    {
                        case "excelinfo":

                            iRet = officeInfo.PrintExcelInfo(opts.Input, opts.DecryptPassword);
                            break;
                        case "wordinfo":
                            iRet = officeInfo.PrintWordInfo(opts.Input, opts.DecryptPassword);
                            break;
                        case "pptinfo":
                            iRet = officeInfo.PrintPPTInfo(opts.Input, opts.DecryptPassword);
                            break;
                        case "exceldec":
                            iRet = officeInfo.DecryptExcel(opts.Input, opts.Output, opts.DecryptPassword);
                            break;
                        case "pptdec":
                            iRet = officeInfo.DecryptPPT(opts.Input, opts.Output, opts.DecryptPassword);
                            break;
                    }
                    break;
                case "docxtodoc":
                    iRet = OfficeToLow.DocxToDoc(opts.Input, opts.Output);
                    break;
                case "pptxtoppt":
                    iRet = OfficeToLow.PptxToPpt(opts.Input, opts.Output, opts.DecryptPassword);
                    break;
                case "xlsxtoxls":
                    iRet = OfficeToLow.XlsxToXls(opts.Input, opts.Output, opts.DecryptPassword);
                    break;
                case "pdfsplit":
                    PdfSplit pdfSplit = new PdfSplit(opts.Input, opts.Output, opts.PageList, opts.WaterMark, opts.DecryptPassword);
                    iRet = pdfSplit.Convert();
                    break;
                case "pdfmerge":
                    // For pdfmerge a non-empty AddOption sets the Poppler data folder before
                    // merging.
                    if (opts.AddOption != "")
                    {
                        PdfLibH.SetPopplerDataDir(opts.AddOption);
                    }
                    PdfMerge pdfMerge = new PdfMerge(opts.Input, opts.Output, opts.WaterMark);
                    iRet = pdfMerge.Convert();
                    break;
                case "pdfeximage":
                    // bImage is true unless Output names an existing folder, for example out.png
                    // gives true and an existing folder gives false.
                    bool bImage = !System.IO.Directory.Exists(opts.Output);
                    PdfExImage pdfExImage = new PdfExImage(opts.Input, opts.Output, iPages, opts.WaterMark, opts.DecryptPassword, opts.EncryptPassword, bImage);
                    iRet = pdfExImage.Convert();
                    break;
                case "pdfstamp":
                    // Here AddOption is passed to the stamper as its extra setting.
                    PdfAddStamp pdfStamp = new PdfAddStamp(opts.Input, opts.Output, iPages, opts.WaterMark, opts.DecryptPassword, opts.AddOption);
                    iRet = pdfStamp.Convert();
                    break;
            }
            // Each converter's return value becomes the process exit code.
            return iRet;
        }
    }
}
