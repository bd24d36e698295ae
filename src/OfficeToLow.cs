/*
 * Converts OOXML Office files to their older binary formats: .docx to .doc, .pptx to .ppt and
 * .xlsx to .xls. Each static method loads the input and saves it to output in the legacy format,
 * returning 0. On any exception it logs the message and returns -1 instead. The presentation and
 * workbook paths accept an open password and call RemoveEncryption or UnProtect before saving. The
 * Word path takes no password.
 */
using System;
using Spire.Doc;
using Spire.Presentation;
using Spire.Xls;

namespace PdfOfficeConvert
{
    public class OfficeToLow
    {
        public static int DocxToDoc(string input, string output)
        {
            try
            {
                JxLog.LogPrint(JxLog.LogType.JX_DEBUG, "Open Init");
                // No password is passed here, unlike the other two methods.
                Document document = new Document(input);
                document.SaveToFile(output, Spire.Doc.FileFormat.Doc);

                JxLog.LogPrint(JxLog.LogType.JX_DEBUG, "Convert Success");
                return 0;

            }
            catch (Exception e)
            {
                JxLog.LogPrint(JxLog.LogType.JX_FAIL, e.Message);
                return -1;
            }
        }


        public static int PptxToPpt(string input, string output, string password)
        {
            try
            {
                JxLog.LogPrint(JxLog.LogType.JX_DEBUG, "Open Init");
                Presentation presentation = new Presentation();
                // Fonts are set up before loading, as in OfficeInfo's PowerPoint methods.
                PdfUtil.InitPptFonts(presentation);

                if (password.Length > 0)
                {
                    presentation.LoadFromFile(input, password);
                }
                else
                {
                    presentation.LoadFromFile(input);
                }

                presentation.RemoveEncryption();
                presentation.SaveToFile(output, Spire.Presentation.FileFormat.PPT);

                JxLog.LogPrint(JxLog.LogType.JX_DEBUG, "Convert Success");
                return 0;

            }
            catch (Exception e)
            {
                JxLog.LogPrint(JxLog.LogType.JX_FAIL, e.Message);
                return -1;
            }
        }

        public static int XlsxToXls(string input, string output,string password)
        {
            try
            {
                JxLog.LogPrint(JxLog.LogType.JX_DEBUG, "Open Init");

                // The workbook is loaded without InitExcelFonts, unlike Excel2Pdf and OfficeInfo.
                Workbook document = new Workbook();
                if (password.Length > 0)
                {
                    document.OpenPassword = password;
                    document.LoadFromFile(input);
                }
                else
                {
                    document.LoadFromFile(input);
                }
                document.UnProtect();
                // Version97to2003 selects the binary .xls format.
                document.SaveToFile(output, Spire.Xls.FileFormat.Version97to2003);

                JxLog.LogPrint(JxLog.LogType.JX_DEBUG, "Convert Success");
                return 0;

            }
            catch (Exception e)
            {
                JxLog.LogPrint(JxLog.LogType.JX_FAIL, e.Message);
                return -1;
            }
        }
    }
}
