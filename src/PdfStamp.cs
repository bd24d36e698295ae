using SkiaSharp;
using Spire.Pdf;
using Spire.Pdf.Graphics;
using System.Drawing;

namespace PdfOfficeConvert
{
    /// <summary>
    /// Draws one watermark bitmap onto every page of a PDF. The bitmap comes from an image or from
    /// rendered text, and placement, rotation, flip, zoom and transparency are applied to it.
    /// </summary>
    public class PdfStamp
    {
        private SKColor m_colFont = SKColors.Black;

        public WaterSettingLocation m_eLocation = WaterSettingLocation.Tiled;

        public WaterSettingFlip m_eFlip;

        public int m_iRotate;

        public float m_fZoom = 1f;

        public float m_fTransparency = 0.3f;

        private SKBitmap m_bmpWaterPic;

        private string m_strText;

        private string m_strFont;

        private float m_fFontSize;

        private bool m_bBold;

        public PdfStamp(string text, string font, float fontsize, SKColor color, bool bold = false)
        {
            m_strText = text;
            m_strFont = font;
            m_fFontSize = fontsize;
            m_bmpWaterPic = null;
            m_colFont = color;
            m_bBold = bold;
        }

        public PdfStamp(SKBitmap image)
        {
            m_bmpWaterPic = image;
            m_strText = "";
            m_strFont = "";
        }

        /// <summary>
        /// Returns the watermark's top-left corner in 96-dpi pixels, where the free space is the
        /// page size minus the picture size. For example, a 816x1056 page with a 216x56 picture
        /// leaves 600x1000 free, so Center gives (300,500) and RightBottom gives (600,1000). The
        /// result is negative when the picture is larger than the page. Tiled matches no case and
        /// yields (0,0).
        /// </summary>
        private PointF DrawPoint(Size picsize, SizeF pagesize)
        {
            PointF result = default(PointF);
            PointF pointF = new PointF((pagesize - (SizeF)picsize).Width, (pagesize - (SizeF)picsize).Height);
            PointF pointF2 = new PointF(pointF.X / 2f, pointF.Y / 2f);
            switch (m_eLocation)
            {
                case WaterSettingLocation.LeftTop:
                    result.X = 0f;
                    result.Y = 0f;
                    break;
                case WaterSettingLocation.Top:
                    result.Y = 0f;
                    result.X = pointF2.X;
                    break;
                case WaterSettingLocation.RightTop:
                    result.Y = 0f;
                    result.X = pointF.X;
                    break;
                case WaterSettingLocation.Left:
                    result.Y = pointF2.Y;
                    result.X = 0f;
                    break;
                case WaterSettingLocation.Center:
                    result = pointF2;
                    break;
                case WaterSettingLocation.Right:
                    result.Y = pointF2.Y;
                    result.X = pointF.X;
                    break;
                case WaterSettingLocation.LeftBottom:
                    result.Y = pointF.Y;
                    result.X = 0f;
                    break;
                case WaterSettingLocation.Bottom:
                    result.Y = pointF.Y;
                    result.X = pointF2.X;
                    break;
                case WaterSettingLocation.RightBottom:
                    result = pointF;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Transforms run in a fixed order: rotate, flip, zoom, then place on each page. Each step
        /// replaces m_bmpWaterPic, so a second call applies them again to the already transformed
        /// bitmap.
        /// </summary>
        public void AddStamp(PdfDocument pdfDocument)
        {
            if (m_bmpWaterPic == null)
            {
                // A text stamp with empty text draws nothing and leaves the document untouched.
                if (m_strText == "")
                {
                    return;
                }
                m_bmpWaterPic = PdfUtil.TextToBmp(m_strFont, m_fFontSize, m_strText, m_colFont, m_bBold);
            }
            if (m_bmpWaterPic == null)
            {
                return;
            }
            if (m_iRotate != 0)
            {
                m_bmpWaterPic = PdfUtil.Rotate(m_bmpWaterPic, m_iRotate);
            }
            if (m_bmpWaterPic == null)
            {
                throw new ArgumentNullException("can't rotate watermark");
            }
            if ((m_eFlip & WaterSettingFlip.Horizontal) == WaterSettingFlip.Horizontal)
            {
                m_bmpWaterPic = PdfUtil.FilpImage(m_bmpWaterPic, isHorizontally: true, isVertically: false);
            }
            if ((m_eFlip & WaterSettingFlip.Vertical) == WaterSettingFlip.Vertical)
            {
                m_bmpWaterPic = PdfUtil.FilpImage(m_bmpWaterPic, isHorizontally: false, isVertically: true);
            }
            if ((double)m_fZoom != 1.0)
            {
                m_bmpWaterPic = PdfUtil.Scale(m_bmpWaterPic, m_fZoom);
            }
            for (int i = 0; i < pdfDocument.Pages.Count; i++)
            {
                PdfPageBase pdfPageBase = pdfDocument.Pages[i];
                PointF empty;
                // Converts points to pixels at 96 dpi. For example, a 612 pt wide page becomes 816
                // px.
                int num = (int)(pdfPageBase.Canvas.Size.Width * 96f / 72f);
                int num2 = (int)(pdfPageBase.Canvas.Size.Height * 96f / 72f);
                if (m_eLocation == WaterSettingLocation.Tiled)
                {
                    empty = new PointF(0f, 0f);
                    // The tiled result is written back to the field, so each following page starts
                    // from this bitmap.
                    m_bmpWaterPic = PdfUtil.GetTileImageWatermark(m_bmpWaterPic, new SKSize(num, num2));
                }
                else
                {
                    empty = DrawPoint(new Size(m_bmpWaterPic.Width, m_bmpWaterPic.Height), new SizeF(num, num2));
                }
                // Save and Restore keep the transparency and rotation changes to this page's
                // stamp.
                pdfPageBase.Canvas.Save();
                pdfPageBase.Canvas.SetTransparency(m_fTransparency);
                // Clears the page rotation and turns the canvas back by the same angle, so the
                // stamp is drawn in the page's unrotated frame.
                if (pdfPageBase.Rotation != 0)
                {
                    switch (pdfPageBase.Rotation)
                    {
                        case PdfPageRotateAngle.RotateAngle90:
                            pdfPageBase.Rotation = PdfPageRotateAngle.RotateAngle0;
                            pdfPageBase.Canvas.RotateTransform(-90f);
                            break;
                        case PdfPageRotateAngle.RotateAngle180:
                            pdfPageBase.Rotation = PdfPageRotateAngle.RotateAngle0;
                            pdfPageBase.Canvas.RotateTransform(-180f);
                            break;
                        case PdfPageRotateAngle.RotateAngle270:
                            pdfPageBase.Rotation = PdfPageRotateAngle.RotateAngle0;
                            pdfPageBase.Canvas.RotateTransform(-270f);
                            break;
                    }
                }
                MemoryStream memoryStream = new MemoryStream();
                PdfUtil.EncodeBitmap(m_bmpWaterPic, memoryStream, SKEncodedImageFormat.Png, 0);
                PdfImage image = PdfImage.FromStream(memoryStream);
                // Converts pixels back to points for drawing. For example, 300 px becomes 225 pt.
                empty.X = empty.X / 96f * 72f;
                empty.Y = empty.Y / 96f * 72f;
                pdfPageBase.Canvas.DrawImage(image, empty);
                pdfPageBase.Canvas.Restore();
            }
        }
    }
}
