/*
 * Converts a spreadsheet into one PDF file, optionally limited to chosen sheets and stamped with a
 * watermark. Convert loads the workbook with its open password when one is set. It then either
 * copies the requested sheets into a second workbook or uses the whole workbook, and hands the
 * result to ConvertProgress. That method renders each sheet to PDF on its own, logs progress after
 * each sheet, then appends all the resulting pages into one document and saves it to the output
 * path. Convert returns 0 on success; on any exception it logs the message and returns -1.
 */
using System;
using Spire.Pdf;
using Spire.Xls;
using System.Collections.Generic;
using System.IO;
using Spire.Pdf.Graphics;

namespace PdfOfficeConvert
{
    public class Excel2Pdf : PdfConvert
    {
        public Excel2Pdf(String input,String output,List<int> pages,
            String watermark, String password)
            : base(input,output,pages,watermark,password,"")
        {
        }
    
        /// <summary>
        /// Takes ownership of workbook and disposes it once every sheet is rendered, so the caller
        /// must not use it afterwards.
        /// </summary>
        public void ConvertProgress(Workbook workbook)
        {
            List<Stream> streams = new List<Stream>();
            for (int i = 0; i < workbook.Worksheets.Count; i++)
            {
                using Workbook sheetWorkbook = new Workbook();
                // Clearing first leaves the copied sheet as the only one in the temporary
                // workbook, so each stream holds just that sheet's pages.
                sheetWorkbook.Worksheets.Clear();
                sheetWorkbook.CreateEmptySheet().CopyFrom(workbook.Worksheets[i]);
                sheetWorkbook.ConverterSetting.SheetFitToPage = true;
                MemoryStream memoryStream = new MemoryStream();
                sheetWorkbook.SaveToStream(memoryStream, Spire.Xls.FileFormat.PDF);
                // ToArray copies the bytes into a new stream positioned at 0, ready for
                // LoadFromStream below.
                streams.Add(new MemoryStream(memoryStream.ToArray()));
                // Progress counts sheets, for example 2/5 after the second of five.
                JxLog.LogProgress(i + 1, workbook.Worksheets.Count);
            }
            workbook.Dispose();
            PdfDocument pdfDocument = new PdfDocument();
            List<PdfDocument> sheets = new List<PdfDocument>();
            for (int index = 0; index < streams.Count; ++index)
            {
                PdfDocument from = new PdfDocument();
                from.LoadFromStream(streams[index]);
                pdfDocument.AppendPage(from);
                sheets.Add(from);
            }
            if (m_strWaterMark.Length > 0)
                PdfConvert.AddWaterMark(pdfDocument, m_strWaterMark);
            pdfDocument.SaveToFile(this.m_strOutput);
            // The per-sheet documents are released once the output that takes their pages is saved.
            pdfDocument.Dispose();
            sheets.ForEach(sheet => sheet.Dispose());
        }

        public int Convert()
        {
            JxLog.LogPrint(JxLog.LogType.JX_DEBUG, "Convert Init");
            try
            {
                Workbook workbookAll = new Workbook();
                PdfUtil.InitExcelFonts(workbookAll);

                Workbook workbookSelect = new Workbook();
                PdfUtil.InitExcelFonts(workbookSelect);

                if (m_strPassword.Length > 0)
                {
                    workbookAll.OpenPassword = m_strPassword;
                    workbookAll.LoadFromFile(m_strInput);
                }
                else
                { 
                    workbookAll.LoadFromFile(m_strInput); 
                }

                if (m_vPages.Count > 0) 
                {
                    workbookSelect.Worksheets.Clear();
                    for (int i = 0; i < m_vPages.Count; i++)
                    {
                        // Page numbers are 1-based sheet positions: a list of 3,1 copies the third
                        // sheet then the first. The output follows the list's order and repeats
                        // any sheet that is listed twice.
                        workbookSelect.CreateEmptySheet().CopyFrom(workbookAll.Worksheets[m_vPages[i] - 1]);
                    }
                }
                else
                {
                    // With no page list the loaded workbook is converted as is, and
                    // ConvertProgress then disposes it.
                    workbookSelect = workbookAll;
                }

                this.ConvertProgress(workbookSelect);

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
