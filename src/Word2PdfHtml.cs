/*
 * Converts a Word document to PDF or HTML through Spire. Convert opens the input with the stored
 * password and hands it to ConvertProgress, which renders the whole document to PDF in memory,
 * keeps the selected pages, adds the watermark text if there is any, and writes the output file.
 * Progress is logged in three steps, and any failure becomes a -1 return code.
 */
namespace PdfOfficeConvert
{
    using Spire.Doc;
    using Spire.Pdf;
    public class Word2PdfHtml : PdfConvert
    {
        public Word2PdfHtml(String input, string output, List<int> pages, string watermark, string password)
                : base(input, output, pages, watermark, password, "")
        {
        }

        public void ConvertProgress(Document document, Spire.Doc.FileFormat format = Spire.Doc.FileFormat.PDF)
        {
            MemoryStream stream = new MemoryStream();
            JxLog.LogProgress(1, 3);
            //spire.doc doc转docx文件较大，且存在自动调整尺寸情况，默认格式转pdf
            document.SaveToFile(stream, Spire.Doc.FileFormat.PDF);
            JxLog.LogProgress(2, 3);
            PdfDocument doc = new PdfDocument(stream.ToArray());

            PdfDocument pageDocument = new PdfDocument();
            if (m_vPages.Count == 0)
            {
                pageDocument = doc;
            }
            else
            {
                for (int i = 0; i < m_vPages.Count; i++)
                {
                    // Pages are copied in list order and converted from 1-based to 0-based, so [3,
                    // 1] gives page 3 and then page 1. An empty list keeps every page.
                    pageDocument.InsertPage(doc, m_vPages[i] - 1);
                }
            }

            if (m_strWaterMark.Length != 0)
            {
                AddWaterMark(pageDocument, m_strWaterMark);
            }
            // Only PDF and HTML write a file. Any other format still logs full progress but writes
            // nothing.
            if (Spire.Doc.FileFormat.PDF == format)
            {
                pageDocument.SaveToFile(m_strOutput, Spire.Pdf.FileFormat.PDF);
            }
            else if (Spire.Doc.FileFormat.Html == format)
            {
                pageDocument.SaveToFile(m_strOutput, Spire.Pdf.FileFormat.HTML);
            }
            pageDocument.Dispose();
            doc.Dispose();
            JxLog.LogProgress(3, 3);
        }
        public int Convert(Spire.Doc.FileFormat format = Spire.Doc.FileFormat.PDF)
        {
            JxLog.LogPrint(JxLog.LogType.JX_DEBUG, "Convert Init");
            try
            {
                using Document doc = OfficeInfo.OpenSpireDoc(m_strInput, m_strPassword);
                ConvertProgress(doc, format);
            }
            catch (Exception e)
            {
                JxLog.LogPrint(JxLog.LogType.JX_FAIL, e.Message);
                // Every exception, whether from opening, converting or saving, is logged and
                // reported as -1, and success returns 0.
                return -1;
            }

            JxLog.LogPrint(JxLog.LogType.JX_DEBUG, "Convert Success");
            return 0;
        }
    }
}
