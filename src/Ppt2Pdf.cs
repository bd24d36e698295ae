/*
 * Converts a presentation, or a chosen set of its slides, into one PDF. Convert loads the file and
 * gathers the wanted slides. ConvertProgress then saves each slide on its own to an in-memory PDF,
 * logging progress as it goes. It joins those PDFs in slide order into the output and adds the
 * watermark when one is set.
 */
using Spire.Pdf;
using Spire.Presentation;


namespace PdfOfficeConvert
{

    public class Ppt2Pdf : PdfConvert
    {

        public Ppt2Pdf(string input, string output, List<int> pages, string watermark, string password) : base(input, output, pages,
            watermark, password, "")
        {
        }
        public void ConvertProgress(Presentation ppt)
        {
            List<Stream> vStream = new List<Stream>();
            Presentation pdfppt = new Presentation();
            PdfUtil.InitPptFonts(pdfppt);
            for (int i = 0; i < ppt.Slides.Count; i++)
            {
                // Empties the scratch presentation before each slide, so every saved PDF holds
                // only the slide appended next.
                while (pdfppt.Slides.Count > 0)
                {
                    pdfppt.Slides.RemoveAt(pdfppt.Slides.Count - 1);
                }
                pdfppt.Slides.Append(ppt.Slides[i]);
                MemoryStream slideStream = new MemoryStream();
                pdfppt.SaveToFile(slideStream, Spire.Presentation.FileFormat.PDF);
                // Copying the bytes gives a stream that starts at position zero, ready for
                // LoadFromStream later.
                MemoryStream item = new MemoryStream(slideStream.ToArray());
                slideStream.Dispose();
                vStream.Add(item);
                // Reports slides done out of the total, for example 3 of 10 after the third slide.
                JxLog.LogProgress(i + 1, ppt.Slides.Count);
            }
            ppt.Dispose();
            pdfppt.Dispose();

            PdfDocument pdfDocument = new PdfDocument();
            List<PdfDocument> slides = new List<PdfDocument>();
            for (int j = 0; j < vStream.Count; j++)
            {
                PdfDocument slideDocument = new PdfDocument();
                slideDocument.LoadFromStream(vStream[j]);
                pdfDocument.AppendPage(slideDocument);
                slides.Add(slideDocument);
            }
            if (m_strWaterMark.Length != 0)
            {
                AddWaterMark(pdfDocument, m_strWaterMark);
            }
            pdfDocument.SaveToFile(m_strOutput);
            // The per-slide documents are released once the output that takes their pages is saved.
            pdfDocument.Dispose();
            slides.ForEach(slide => slide.Dispose());
        }

        public int Convert()
        {
            JxLog.LogPrint(JxLog.LogType.JX_DEBUG, "Convert Init");
            try
            {
                using Presentation pptFile = new Presentation();
                PdfUtil.InitPptFonts(pptFile);
                Presentation pdfppt = new Presentation();
                PdfUtil.InitPptFonts(pdfppt);

                // A non-empty password loads the file with format detection and that password;
                // otherwise the file is opened without one.
                if (m_strPassword.Length != 0)
                {
                    pptFile.LoadFromFile(m_strInput, Spire.Presentation.FileFormat.Auto, m_strPassword);

                }
                else
                {
                    pptFile.LoadFromFile(m_strInput);
                }

                if (m_vPages.Count != 0)
                {
                    while (pdfppt.Slides.Count > 0)
                    {
                        pdfppt.Slides.RemoveAt(pdfppt.Slides.Count - 1);
                    }
                    // Page numbers are 1-based, so page 3 selects Slides[2]; slides follow list
                    // order, so repeats or reordering carry into the PDF.
                    for (int i = 0; i < m_vPages.Count; i++)
                    {
                        pdfppt.Slides.Append(pptFile.Slides[m_vPages[i] - 1]);
                    }
                }
                else
                {
                    // With no page list every slide is wanted, so the loaded file itself is
                    // converted and the empty scratch presentation is dropped.
                    pdfppt.Dispose();
                    pdfppt = pptFile;
                }
                ConvertProgress(pdfppt);
                JxLog.LogPrint(JxLog.LogType.JX_DEBUG, "Convert Success");
                return 0;
            }
            catch (Exception e)
            {
                // Any exception during loading, selection or conversion is logged and reported as
                // -1; success returns 0.
                JxLog.LogPrint(JxLog.LogType.JX_FAIL, e.Message);
                return -1;
            }
        }
    }

}
