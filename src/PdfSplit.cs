/*
 * Splits one PDF into several PDFs, one per page group taken from a page list, with an optional
 * watermark on every page. The constructor parses the list into m_vvPages and counts the pages in
 * m_iPagenum. Convert loads the input, copies each non-empty group into a new document and passes
 * it with its group index to ConvertProgress. ConvertProgress rebuilds the pages and saves a file
 * named after the group. Any exception is logged and Convert returns -1.
 */
using Spire.Doc;
using Spire.Presentation;
using Spire.Xls;

using Spire.Pdf;
using Spire.Pdf.Conversion;
using SkiaSharp;
using System.Linq;
using NPOI.Util;
using System.IO;
using System.Security.Policy;
using FileFormat = Spire.Pdf.FileFormat;

namespace PdfOfficeConvert
{
    class PdfSplit
    {
        protected string m_strInput;
        protected string m_strOutputDir;
        /// <summary>
        /// One list of 1-based page numbers per output file; a group can be empty, which keeps each
        /// index aligned with the item it came from.
        /// </summary>
        protected List<List<int>> m_vvPages;
        protected string m_strWaterMark;
        protected string m_strPassword;
        private int m_iPagenum;
        private int m_iConvertNum;

        public PdfSplit(string input, string outputdir, string pagelist, string watermark, string password)
        {
            m_strInput = input;
            m_strOutputDir = outputdir;
            m_vvPages = GetPage(pagelist);
            m_strWaterMark = watermark;
            m_strPassword = password;
            m_iConvertNum = 0;
        }

        // 根据字符串获取要保留的页面;返回的结果同一内的数字是一个范围，范围和范围之间拆分不同文件
        private List<List<int>> GetPage(string pageRange)
        {
            List<List<int>> vPages = new List<List<int>>();
            List<int> pages = new List<int>();
            try
            {
                // Commas, semicolons and full-width commas separate items, and each item makes one
                // group: "1-3,5" gives [1,2,3] and [5].
                string[] items = pageRange.Split(new string[] { ",", ";", "，" }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < items.Length; i++)
                {
                    if (items[i].Contains("-"))
                    {
                        string[] pageRangeItem = items[i].Split(new string[] { "-" }, StringSplitOptions.RemoveEmptyEntries);
                        int first = 0;
                        int last = 0;

                        // An item with a bound missing, such as "5-", or unparsable adds no page,
                        // so it writes no file and the later items still split.
                        bool bounds = pageRangeItem.Length > 1 && int.TryParse(pageRangeItem[0], out first) && int.TryParse(pageRangeItem[1], out last);

                        // Reversed bounds are swapped, so "5-3" gives 3, 4 and 5.
                        if (first > last)
                        {
                            int temp = first;
                            first = last;
                            last = temp;
                        }
                        for (int j = first; bounds && j <= last; j++)
                        {
                            pages.Add(j);
                        }
                    }
                    else
                    {
                        int page = 0;
                        if (int.TryParse(items[i].Trim(), out page))
                        {
                            pages.Add(page);
                        }
                    }

                    // Each item's group is added even when empty, and its pages are added to the
                    // total used for progress.
                    m_iPagenum += pages.Count();
                    vPages.Add(pages.Copy());
                    pages.Clear();
                }
            }
            catch (Exception)
            {

            }
            return vPages;
        }

        public void ConvertProgress(PdfDocument pdf, int index)
        {
            List<Stream> contentStream = new List<Stream>();
            // spire.doc保存之前导入再保存的pdf 存在书签，保存之后打印整个书签列表，会存在两倍的书签，保存之前不会出现，因此手动去掉书签
            MemoryStream savedStream = new MemoryStream();
            pdf.SaveToStream(savedStream, FileFormat.PDF);
            pdf = new PdfDocument(savedStream);
            // Each page goes through its own one-page document so the watermark is stamped per
            // page, then all pages are appended back in order.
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
                contentStream.Add(new MemoryStream(memoryStream.ToArray()));
                memoryStream.Dispose();
                newdocument.Dispose();
                m_iConvertNum += 1;
                // m_iConvertNum keeps counting across groups, so progress spans all files: after a
                // first group of 3 out of 5 pages it reports 3 of 5.
                JxLog.LogProgress(m_iConvertNum, m_iPagenum);
            }

            PdfDocument document = new PdfDocument();
            for (int i = 0; i < contentStream.Count; i++)
            {
                PdfDocument pdfDocument = new PdfDocument(contentStream[i]);
                document.AppendPage(pdfDocument);
            }

            string filename;
            // A group of several pages is named by its first and last entry, such as 2-4.pdf for
            // 2, 3, 4; a single page gives 5.pdf.
            if (m_vvPages[index].Count > 1)
            {
                filename = m_vvPages[index].First().ToString() + "-" + m_vvPages[index].Last().ToString() + ".pdf";
            }
            else
            {
                filename = m_vvPages[index].First().ToString() + ".pdf";
            }
            var path = Path.Combine(m_strOutputDir, filename);
            document.SaveToFile(path, FileFormat.PDF);
            document.Dispose();
            pdf.Dispose();
        }

        public int Convert()
        {
            JxLog.LogPrint(JxLog.LogType.JX_DEBUG, "Convert Init");
            try
            {
                PdfDocument pdf = new PdfDocument();
                if (m_strPassword.Length > 0)
                {
                    pdf.LoadFromFile(m_strInput, m_strPassword);
                }
                else
                {
                    pdf.LoadFromFile(m_strInput);
                }

                // The group index is passed on so that the file name comes from the same group.
                for (int i = 0; i < m_vvPages.Count(); i++)
                {
                    List<int> pages = m_vvPages[i];
                    if (pages.Count > 0)
                    {
                        PdfDocument newDocument = new PdfDocument();
                        for (int j = 0; j < pages.Count; j++)
                        {
                            // Page 1 maps to index 0.
                            newDocument.InsertPage(pdf, pages[j] - 1);
                        }
                        ConvertProgress(newDocument, i);
                        newDocument.Dispose();
                    }
                }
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
