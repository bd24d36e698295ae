/*
 * Stamps a watermark picture onto every page of a PDF document. The picture is either given as a
 * bitmap or rendered once from text. Public fields set placement, flip, rotation, zoom and
 * transparency before AddStamp runs. AddStamp builds one transformed copy of the picture, then for
 * each page works out the displayed page size in pixels. It either tiles the picture to that size
 * or asks DrawPoint for an edge, corner or centre spot, and draws the result through the page
 * canvas in points.
 */
using SkiaSharp;
using Spire.Pdf;
using Spire.Pdf.Graphics;
using System.Drawing;

namespace PdfOfficeConvert
{
    public class PdfStamp
    {
        /// <summary>
        /// Used only when the stamp is rendered from text; the image constructor leaves it black.
        /// </summary>
        private SKColor m_colFont = SKColors.Black;

        /// <summary>
        /// Tiled makes AddStamp fill the whole page with repeats of the picture; other values are
        /// placed by DrawPoint.
        /// </summary>
        public WaterSettingLocation m_eLocation = WaterSettingLocation.Tiled;

        /// <summary>
        /// Horizontal and Vertical are tested as separate bits, so setting both mirrors the picture
        /// one way and then the other.
        /// </summary>
        public WaterSettingFlip m_eFlip;

        /// <summary>
        /// Handed to PdfUtil.Rotate; 0 skips the rotation step.
        /// </summary>
        public int m_iRotate;

        /// <summary>
        /// Scale factor; exactly 1 skips PdfUtil.Scale.
        /// </summary>
        public float m_fZoom = 1f;

        /// <summary>
        /// Passed to SetTransparency for every page, inside the Save/Restore pair, so it does not
        /// outlive that page's stamp.
        /// </summary>
        public float m_fTransparency = 0.3f;

        /// <summary>
        /// For a text stamp this stays null until the first AddStamp call renders the text; from
        /// then on it holds the rendered picture.
        /// </summary>
        private SKBitmap m_bmpWaterPic;

        private string m_strText;

        private string m_strFont;

        private float m_fFontSize;

        private bool m_bBold;

        /// <summary>
        /// Leaves m_bmpWaterPic null, so AddStamp renders the text; an empty text makes AddStamp do
        /// nothing.
        /// </summary>
        public PdfStamp(string text, string font, float fontsize, SKColor color, bool bold = false)
        {
            m_strText = text;
            m_strFont = font;
            m_fFontSize = fontsize;
            m_bmpWaterPic = null;
            m_colFont = color;
            m_bBold = bold;
        }

        /// <summary>
        /// The empty text means that a null image makes AddStamp return without drawing.
        /// </summary>
        public PdfStamp(SKBitmap image)
        {
            m_bmpWaterPic = image;
            m_strText = "";
            m_strFont = "";
        }

        /// <summary>
        /// Returns the top-left pixel spot for the picture by giving it none, half or all of the
        /// free space on each axis. For a 200×100 picture on an 816×1056 page the free space is
        /// 616×956, so Center gives (308, 478) and RightBottom gives (616, 956). A picture larger
        /// than the page gives negative offsets, and any location not listed, Tiled included, gives
        /// (0, 0).
        /// </summary>
        private PointF DrawPoint(Size picsize, SizeF pagesize)
        {
            PointF result = default;
            PointF freeSpace = new PointF((pagesize - picsize).Width, (pagesize - picsize).Height);
            PointF halfSpace = new PointF(freeSpace.X / 2f, freeSpace.Y / 2f);
            switch (m_eLocation)
            {
                case WaterSettingLocation.LeftTop:
                    result.X = 0f;
                    result.Y = 0f;
                    break;
                case WaterSettingLocation.Top:
                    result.Y = 0f;
                    result.X = halfSpace.X;
                    break;
                case WaterSettingLocation.RightTop:
                    result.Y = 0f;
                    result.X = freeSpace.X;
                    break;
                case WaterSettingLocation.Left:
                    result.Y = halfSpace.Y;
                    result.X = 0f;
                    break;
                case WaterSettingLocation.Center:
                    result = halfSpace;
                    break;
                case WaterSettingLocation.Right:
                    result.Y = halfSpace.Y;
                    result.X = freeSpace.X;
                    break;
                case WaterSettingLocation.LeftBottom:
                    result.Y = freeSpace.Y;
                    result.X = 0f;
                    break;
                case WaterSettingLocation.Bottom:
                    result.Y = freeSpace.Y;
                    result.X = halfSpace.X;
                    break;
                case WaterSettingLocation.RightBottom:
                    result = freeSpace;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Transforms run in a fixed order: rotate, flip, zoom, then place on each page. They work
        /// on a copy, so m_bmpWaterPic keeps the untransformed picture and a second call starts
        /// from it again.
        /// </summary>
        public void AddStamp(PdfDocument pdfDocument)
        {
            if (m_bmpWaterPic == null)
            {
                if (m_strText == "")
                {
                    return;
                }
                // The rendered text is stored back into the field, so later calls reuse it instead
                // of rendering again.
                m_bmpWaterPic = PdfUtil.TextToBmp(m_strFont, m_fFontSize, m_strText, m_colFont, m_bBold);
            }
            if (m_bmpWaterPic == null)
            {
                return;
            }
            SKBitmap waterPic = m_bmpWaterPic;
            if (m_iRotate != 0)
            {
                waterPic = PdfUtil.Rotate(waterPic, m_iRotate);
            }
            if (waterPic == null)
            {
                throw new ArgumentNullException("can't rotate watermark");
            }
            // Flips run after rotation, so they mirror the already rotated picture.
            if ((m_eFlip & WaterSettingFlip.Horizontal) == WaterSettingFlip.Horizontal)
            {
                waterPic = PdfUtil.FlipImage(waterPic, isHorizontally: true, isVertically: false);
            }
            if ((m_eFlip & WaterSettingFlip.Vertical) == WaterSettingFlip.Vertical)
            {
                waterPic = PdfUtil.FlipImage(waterPic, isHorizontally: false, isVertically: true);
            }
            // Zoom comes last, so DrawPoint and the tiler both see the final stamp size.
            if (m_fZoom != 1f)
            {
                waterPic = PdfUtil.Scale(waterPic, m_fZoom);
            }
            for (int i = 0; i < pdfDocument.Pages.Count; i++)
            {
                PdfPageBase pdfPageBase = pdfDocument.Pages[i];
                PointF position;
                SKBitmap pagePic = waterPic;
                // Converts points to pixels at 96 dpi. For example, a 612 pt wide page becomes 816
                // px. A page turned 90 or 270 degrees is shown with its width and height swapped.
                int pageWidth = (int)(pdfPageBase.Canvas.Size.Width * 96f / 72f);
                int pageHeight = (int)(pdfPageBase.Canvas.Size.Height * 96f / 72f);
                if (pdfPageBase.Rotation == PdfPageRotateAngle.RotateAngle90 || pdfPageBase.Rotation == PdfPageRotateAngle.RotateAngle270)
                {
                    (pageWidth, pageHeight) = (pageHeight, pageWidth);
                }
                if (m_eLocation == WaterSettingLocation.Tiled)
                {
                    position = new PointF(0f, 0f);
                    // Each page is tiled afresh from the stamp, to that page's own size.
                    pagePic = PdfUtil.GetTileImageWatermark(waterPic, new SKSize(pageWidth, pageHeight));
                }
                else
                {
                    // Uses the displayed, possibly swapped, page size, so the spot matches the
                    // page as it is viewed.
                    position = DrawPoint(new Size(waterPic.Width, waterPic.Height), new SizeF(pageWidth, pageHeight));
                }
                // Save and Restore bracket the transparency and the rotation transforms, so
                // neither carries over to later drawing on this page.
                pdfPageBase.Canvas.Save();
                pdfPageBase.Canvas.SetTransparency(m_fTransparency);
                // Clears the page rotation and turns the canvas back by the same angle about the
                // corner that was shown top left, so the stamp is drawn in the page's frame as it
                // was shown.
                if (pdfPageBase.Rotation != 0)
                {
                    switch (pdfPageBase.Rotation)
                    {
                        case PdfPageRotateAngle.RotateAngle90:
                            pdfPageBase.Rotation = PdfPageRotateAngle.RotateAngle0;
                            pdfPageBase.Canvas.TranslateTransform(0f, pdfPageBase.Canvas.Size.Height);
                            pdfPageBase.Canvas.RotateTransform(-90f);
                            break;
                        case PdfPageRotateAngle.RotateAngle180:
                            pdfPageBase.Rotation = PdfPageRotateAngle.RotateAngle0;
                            pdfPageBase.Canvas.TranslateTransform(pdfPageBase.Canvas.Size.Width, pdfPageBase.Canvas.Size.Height);
                            pdfPageBase.Canvas.RotateTransform(-180f);
                            break;
                        case PdfPageRotateAngle.RotateAngle270:
                            pdfPageBase.Rotation = PdfPageRotateAngle.RotateAngle0;
                            pdfPageBase.Canvas.TranslateTransform(pdfPageBase.Canvas.Size.Width, 0f);
                            pdfPageBase.Canvas.RotateTransform(-270f);
                            break;
                    }
                }
                MemoryStream memoryStream = new MemoryStream();
                // The bitmap reaches the PDF by encoding it to PNG in memory and loading that
                // stream as a PdfImage.
                PdfUtil.EncodeBitmap(pagePic, memoryStream, SKEncodedImageFormat.Png, 0);
                PdfImage image = PdfImage.FromStream(memoryStream);
                // Converts from pixels back to points: a Center spot of (308, 478) px is drawn at
                // (231, 358.5) pt.
                position.X = position.X / 96f * 72f;
                position.Y = position.Y / 96f * 72f;
                pdfPageBase.Canvas.DrawImage(image, position);
                pdfPageBase.Canvas.Restore();
            }
        }
    }
}
