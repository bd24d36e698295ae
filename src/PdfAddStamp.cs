/*
 * Builds a PDF stamp from a JSON settings string and applies it to a PDF file. The constructor
 * makes a PdfStamp in one of two ways. A text stamp uses base64 UTF-8 text, a font, a size, a
 * color and a bold flag. An image stamp uses a base64 image and a scale. Flip, location, rotation
 * and transparency are then set on either kind. Convert loads the input, can narrow it to chosen
 * pages, applies the stamp and then an optional watermark, saves the output, and returns 0 on
 * success or -1 on failure.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text;
using Spire.Pdf;
using static PdfOfficeConvert.PdfStamp;
using Spire.Doc;
using SkiaSharp;
using Spire.Pdf.Graphics;


namespace PdfOfficeConvert
{
    public class PdfAddStamp : PdfConvert
    {
        private PdfStamp m_cStamp;

        /// <summary>
        /// 添加印章
        /// </summary>
        /// <param name="input"></param>
        /// <param name="output"></param>
        /// <param name="pages"></param>
        /// <param name="watermark"></param>
        /// <param name="password"></param>
        /// <param name="json"></param>
        /// <exception cref="Exception"></exception>
        public PdfAddStamp(string input, string output, List<int> pages, string watermark, string password,string json) :
            base(input, output, pages, watermark, password,"")
        {
            // Fields are read dynamically, so a missing isfont or a value that cannot convert to
            // the target type throws out of the constructor.
            dynamic obj = JsonConvert.DeserializeObject(json);
            if (obj != null)
            {
                if ((bool)obj.isfont)
                {
                    string text = obj.text;
                    // The stamp text arrives base64 encoded, and its decoded bytes are read as
                    // UTF-8.
                    byte[] bytes = System.Convert.FromBase64String(text);
                    text = Encoding.UTF8.GetString(bytes);


                    string fontname = obj.fontname;
                    int fontsize = obj.fontsize;
                    // SKColor takes this as a packed ARGB value, so 0xFFFF0000 is opaque red.
                    uint color = obj.color;
                    bool bold = obj.bold;

                    m_cStamp = new PdfStamp(text, fontname, fontsize, new SKColor(color), bold);
                }
                else
                {
                    string path = obj.path;

                    // Only the first element returned by GetPipeString is decoded as the image.
                    string image = PdfUtil.GetPipeString(path)[0];

                    m_cStamp = new PdfStamp(SKBitmap.Decode(System.Convert.FromBase64String(image)));
                    m_cStamp.m_fZoom = obj.scale;
                }

                // Flip and location arrive as integers and are cast to the enums without a range
                // check.
                m_cStamp.m_eFlip = (WaterSettingFlip)(int)obj.flip;
                m_cStamp.m_eLocation = (WaterSettingLocation)(int)obj.location;

                m_cStamp.m_iRotate = obj.rotate;
                m_cStamp.m_fTransparency = obj.transparency;

            }
            else
            {
                throw new Exception("json格式错误");
            }
        }

        /// <summary>
        /// 转换
        /// </summary>
        /// <returns></returns>
        public int Convert()
        {
            //参数列表
            JxLog.LogPrint(JxLog.LogType.JX_DEBUG, "Convert Init");

            try
            {
                //pdf对象
                Spire.Pdf.PdfDocument document = new Spire.Pdf.PdfDocument();
                // The loaded document is released when the conversion ends, also when document is
                // replaced by a selection of its pages or an error is thrown.
                using Spire.Pdf.PdfDocument loaded = document;
                // An empty password means the file is opened without one.
                if (m_strPassword.Length > 0)
                {
                    document.LoadFromFile(m_strInput, m_strPassword);
                }
                else
                {
                    document.LoadFromFile(m_strInput);
                }
                JxLog.LogProgress(1, 4);

                // An empty page list keeps every page of the input.
                if (m_vPages.Count > 0)
                {
                    Spire.Pdf.PdfDocument pageDocument = new Spire.Pdf.PdfDocument();
                    for (int i = 0; i < m_vPages.Count; i++)
                    {
                        // Page numbers are 1-based, so page 3 becomes index 2. The list order is
                        // kept, and a duplicate number inserts that page twice.
                        pageDocument.InsertPage(document, m_vPages[i] - 1);
                    }
                    // The full document stays referenced by loaded and is disposed when the using
                    // scope ends.
                    document = pageDocument;
                }

                // The stamp is drawn before the watermark, so the watermark is added on top of it.
                m_cStamp.AddStamp(document);
                if (m_strWaterMark.Length > 0)
                {
                    //加水印
                    PdfConvert.AddWaterMark(document, m_strWaterMark);
                }

                JxLog.LogProgress(2, 4);
                //输出文件
                document.SaveToFile(m_strOutput);
                document.Dispose();
                JxLog.LogProgress(4, 4);

                //输出结果
                JxLog.LogPrint(JxLog.LogType.JX_DEBUG, "Convert Success");
                return 0;
            }
            catch (Exception ex)
            {
                JxLog.LogPrint(JxLog.LogType.JX_FAIL, ex.Message);
                // Every exception is logged and reported as -1, so callers get no other error
                // detail.
                return -1;
            }

        }





    }
}
