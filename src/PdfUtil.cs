/*
 * Helpers for a document conversion tool: they parse page ranges, read lines from a named pipe, do
 * SkiaSharp bitmap work for watermarks and images, and set font folders for Spire presentations
 * and workbooks on macOS. Each bitmap method returns a new bitmap and leaves its input unchanged,
 * so the caller owns and disposes both. The drawing methods fit together: TextToBmp's output can
 * be turned by Rotate and then passed to GetTileImageWatermark or AddImageWatermark. Loading an
 * image decodes it with Skia or falls back to LibTiff, then uses FlipImage and Rotate to undo the
 * stored EXIF orientation. Some methods swallow errors and return null, so callers must check the
 * result.
 */
using PdfOfficeConvert;
using SkiaSharp;
using Spire.Presentation;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Status = System.Threading.Tasks.TaskStatus;

namespace PdfOfficeConvert
{
    /// <summary>
    /// Stateless static helpers: no state is shared between calls, so they can be called in any
    /// order.
    /// </summary>
    class PdfUtil
    {
        /// <summary>
        /// 活动页数，从范围中取页数
        /// </summary>
        /// <param name="pageRange"></param>
        /// <returns></returns>
        public static List<int> GetPage(string pageRange)
        {
            // Entries are split on an ASCII comma, a semicolon or a full-width comma. Each entry
            // is either a single page or a dash range expanded inclusively, and the results keep
            // input order, duplicates included. Example: "1-3,5;2" gives [1,2,3,5,2]. A null range
            // throws inside the try and yields an empty list, and so does a string with no
            // parsable entry.
            List<int> pagelist = new List<int>();
            try
            {
                string[] pageranges = pageRange.Split(new string[] { ",", ";", "，" }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < pageranges.Length; i++)
                {
                    if (pageranges[i].Contains("-"))
                    {
                        // A leading minus sign is split off like a range dash, so "-3" has one
                        // part and is skipped instead of being read as a negative page.
                        string[] page = pageranges[i].Split(new string[] { "-" }, StringSplitOptions.RemoveEmptyEntries);

                        int first = 0;
                        int last = 0;
                        // An entry with a number on one side of the dash only, such as "5-", is
                        // skipped like an unparsable entry. A part that fails to parse counts as 0.
                        if (page.Length < 2)
                        {
                            continue;
                        }
                        int.TryParse(page[0], out first); int.TryParse(page[1], out last);
                        // Reversed ranges are swapped, so "5-3" gives [3,4,5]. A part that fails
                        // to parse becomes 0, so "x-2" gives [0,1,2].
                        if (first > last)
                        {
                            int temp = first;
                            first = last;
                            last = temp;
                        }
                        for (int j = first; j <= last; j++)
                        {
                            pagelist.Add(j);
                        }
                    }
                    else
                    {
                        int pagenb = 0;
                        // int.TryParse already accepts surrounding spaces. Entries that are not
                        // whole numbers, such as "2.5", are dropped without notice.
                        if (int.TryParse(pageranges[i].Trim(), out pagenb))
                        {
                            pagelist.Add(pagenb);
                        }
                    }
                }
            }
            catch (Exception) { }
            return pagelist;
        }

        /// <summary>
        /// 从命名管道读取所有文本行
        /// </summary>
        /// <param name="pipename"></param>
        /// <returns></returns>
        public static List<String> GetPipeString(string pipename)
        {
            List<String> result = new List<String>();
            // Connects as a client to a pipe on the local machine. The server must already be
            // listening, or Connect throws a TimeoutException after 3000 ms. No exception is
            // caught in this method.
            using (NamedPipeClientStream pipeStream = new NamedPipeClientStream(".", pipename, PipeDirection.InOut))
            {
                // 连接服务端管道（带超时控制）
                pipeStream.Connect(1000 * 3);
                using (StreamReader reader = new StreamReader(pipeStream, Encoding.UTF8))
                {
                    string? line;
                    // Reading stops only at end of stream, which comes when the server closes or
                    // disconnects its end, so the call blocks until then.
                    while ((line = reader.ReadLine()) != null)
                    {
                        result.Add(line);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// 旋转图片
        /// </summary>
        /// <param name="bmp">要旋转的原始图片</param>
        /// <param name="angle">旋转角度</param>
        /// <returns>旋转后的图片</returns>
        public static SKBitmap Rotate(SKBitmap bmp, float angle)
        {
            try
            {
                // The source is copied into a bitmap one pixel larger on every side, with a
                // transparent border, so the rotated edges blend into transparency and the output
                // is 2 pixels larger. For example, a 100×50 image turned 90 degrees comes out
                // 52×102.
                int wid = bmp.Width + 2;
                int hei = bmp.Height + 2;
                float dx = bmp.Width / 2f;
                float dy = bmp.Height / 2f;
                //旋转画布  
                SKBitmap padded = new SKBitmap(wid, hei, false);
                using (SKCanvas paddedCanvas = new SKCanvas(padded))
                {
                    paddedCanvas.Clear(SKColors.Transparent);
                    paddedCanvas.DrawBitmap(bmp, 1, 1, null);
                }

                // The rotation pivots on the centre of the unpadded image (dx, dy). Mapping the
                // padded rectangle gives the axis-aligned box that holds every rotated corner, and
                // that box, truncated to whole pixels, sets the result size.
                SKMatrix matrix = SKMatrix.CreateRotationDegrees(angle, dx, dy);
                SKRect rotatedBounds = new SKRect(0, 0, wid, hei);
                rotatedBounds = matrix.MapRect(rotatedBounds);
                SKBitmap result = new SKBitmap((int)rotatedBounds.Width, (int)rotatedBounds.Height);

                // After rotation the pivot still sits at (dx, dy), and the two offsets below move
                // it to the middle of the new canvas. In the 100×50 case at 90 degrees, TransX
                // gains 26 - 50 = -24 and TransY gains 51 - 25 = 26.
                using (SKCanvas canvas = new SKCanvas(result))
                {
                    // 清空画布为透明色
                    canvas.Clear(SKColors.Transparent);
                    // 调整矩阵以考虑新的画布大小
                    matrix.TransX += (rotatedBounds.Width / 2 - dx); // 分别把x和y圆心位移到新画布中心
                    matrix.TransY += (rotatedBounds.Height / 2 - dy);
                    canvas.SetMatrix(matrix);
                    SKPaint paint = new SKPaint();
                    paint.IsAntialias = true; // 设置抗锯齿让原本模糊图片变更加清晰
                    paint.FilterQuality = SKFilterQuality.High;// 设置高质量
                    canvas.DrawBitmap(padded, 0, 0, paint);
                }
                padded.Dispose();
                return result;
            }
            catch (Exception)
            {
                // Any failure, including a null source, returns null. LoadBitmapAndExif turns this
                // into an exception, and other callers must check for it.
                return null;
            }
        }

        /// <summary>
        /// 文本转Bitmap
        /// </summary>
        /// <param name="strfont"></param>
        /// <param name="fontsize"></param>
        /// <param name="strtext"></param>
        /// <param name="color"></param>
        /// <param name="bold"></param>
        /// <returns></returns>
        public static SKBitmap TextToBmp(string strfont, float fontsize,
                            string strtext, SKColor color, bool bold)
        {
            using (SKPaint paint = new SKPaint())
            {
                paint.TextSize = fontsize;
                paint.IsAntialias = true;
                paint.Color = color;
                paint.IsStroke = false;
                paint.Typeface = SKTypeface.FromFamilyName(strfont, bold ? SKFontStyle.Bold : SKFontStyle.Normal);
                var font = new SKFont(paint.Typeface, fontsize);
                SKRect rect = new SKRect();
                // MeasureText fills rect with the ink bounds relative to the baseline origin, so
                // Top is negative for glyphs above the baseline and Left can be non-zero.
                paint.MeasureText(strtext, ref rect);
                /* 水印四周预留1/3像素 */
                int padding = 2 * (int)fontsize / 6;
                // The font size is cast to int before the arithmetic. At size 30 the padding is 2
                // * 30 / 6 = 10, which is 5 pixels per side, and below size 3 it is 0.
                int nWidth = (int)rect.Width + padding;
                int nHeight = (int)rect.Height + padding;
                SKBitmap bitmap = new SKBitmap(nWidth, nHeight, false);
                using (SKCanvas canvas = new SKCanvas(bitmap))
                {
                    canvas.Clear(SKColors.Transparent);
                    // Subtracting rect.Left and rect.Top moves the measured box to the bitmap's
                    // top-left corner, and padding / 2 then centres it in the padded area.
                    canvas.DrawText(strtext, -rect.Left + padding / 2, -rect.Top + padding / 2, font, paint);
                }
                return bitmap;
            }
        }

        /// <summary>
        /// 获取平铺水印
        /// </summary>
        /// <param name="bitmap"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        public static SKBitmap GetTileImageWatermark(SKBitmap bitmap, SKSize size)
        {
            try
            {
                // A fractional size is truncated to whole pixels.
                SKBitmap result = new SKBitmap((int)size.Width, (int)size.Height, false);
                using (SKCanvas canvas = new SKCanvas(result))
                {
                    canvas.Clear(SKColors.Transparent);
                    using (SKPaint paint = new SKPaint())
                    {
                        paint.IsAntialias = true;
                        paint.IsDither = true;
                        paint.FilterQuality = SKFilterQuality.High;
                        // The shader repeats the tile from the canvas origin, so one tile starts
                        // at (0,0) and partial tiles are cut off at the right and bottom edges.
                        paint.Shader = SKShader.CreateBitmap(bitmap, SKShaderTileMode.Repeat, SKShaderTileMode.Repeat);
                        // 用平铺纹理填充整个画布
                        canvas.DrawPaint(paint);
                    }
                }
                return result;
            }
            catch (Exception)
            {
                // Any failure, such as a null tile or a zero size, returns null instead of
                // throwing.
                return null;
            }
        }

        /// <summary>
        /// 图片水印
        /// </summary>
        /// <param name="bitmap"></param>
        /// <param name="watermark"></param>
        /// <param name="rectX"></param>
        /// <param name="rectY"></param>
        /// <returns></returns>
        public static SKBitmap AddImageWatermark(SKBitmap bitmap, SKBitmap watermark, float rectX, float rectY)
        {
            try
            {
                // The result keeps the page bitmap's size, and the watermark is drawn over it with
                // its top-left corner at (rectX, rectY). Anything outside the bounds is clipped,
                // neither input is changed, and null is returned on failure.
                SKBitmap result = new SKBitmap(bitmap.Width, bitmap.Height, false);
                using (SKCanvas canvas = new SKCanvas(result))
                {
                    canvas.Clear(SKColors.Transparent);
                    // 在画布上绘制原始图像
                    canvas.DrawBitmap(bitmap, 0, 0);
                    canvas.DrawBitmap(watermark, rectX, rectY);
                }
                return result;
            }
            catch (Exception)
            {
                return null;
            }
        }


        /// <summary>
        /// 合并图片
        /// </summary>
        /// <param name="images">合成图片数组</param>
        /// <param name="background">背景色，建议透明</param>
        /// <param name="vertical">是否纵向拼接</param>
        /// <param name="space">图片间隔大小，间隔部分为透明</param>
        /// <returns></returns>
        public static SKBitmap CombineImages(IEnumerable<SKBitmap> images, SKColor background, bool vertical = true,
            int space = 0)
        {
            try
            {
                int totalWidth, totalHeight;
                // The sequence is enumerated several times (Count, Max, Sum and the drawing loop),
                // so it must yield the same bitmaps in the same order each time. Example, vertical
                // with space 10 and images 100×50 and 80×30: the result is 100×90, the second
                // image is drawn at y = 60, and the background shows to the right of the narrower
                // image.
                int spaceTotalNbs = space * (images.Count() - 1);
                if (vertical)//纵向
                {
                    totalWidth = images.Max(x => x.Width);
                    totalHeight = images.Sum(x => x.Height) + spaceTotalNbs;
                }
                else
                {
                    totalWidth = images.Sum(x => x.Width) + spaceTotalNbs;
                    totalHeight = images.Max(x => x.Height);
                }
                SKBitmap result = new SKBitmap(totalWidth, totalHeight, false);
                using (SKCanvas canvas = new SKCanvas(result))
                {
                    canvas.Clear(background);
                    int offsetNbs = 0;
                    foreach (SKBitmap img in images)
                    {
                        if (vertical)
                        {
                            canvas.DrawBitmap(img, new SKPoint(0, offsetNbs));
                            offsetNbs += img.Height + space;
                        }
                        else
                        {
                            canvas.DrawBitmap(img, new SKPoint(offsetNbs, 0));
                            offsetNbs += img.Width + space;
                        }
                    }
                }
                return result;
            }
            catch (Exception)
            {
                // Every failure, whatever its cause, is rethrown as a plain Exception with this
                // fixed message, and the original exception is not attached.
                throw new Exception("合并图片太大,内存不足!");
            }
        }

        /// <summary>
        /// 加载图片，遵循规则类似手机的拍照图片
        /// </summary>
        /// <param name="imagePath"></param>
        /// <returns></returns>
        public static SKBitmap LoadBitmapAndExif(string imagePath)
        {

            using SKCodec codec = SKCodec.Create(imagePath);
            // SKCodec.Create returns null for data Skia cannot decode, and only then is the file
            // opened as TIFF. If LibTiff cannot open it either, an exception is thrown.
            if (codec == null)
            {
                using (BitMiracle.LibTiff.Classic.Tiff tiff = BitMiracle.LibTiff.Classic.Tiff.Open(imagePath, "r") ?? throw new Exception("Failed to load image."))
                {
                    int width = tiff.GetField(BitMiracle.LibTiff.Classic.TiffTag.IMAGEWIDTH)[0].ToInt();
                    int height = tiff.GetField(BitMiracle.LibTiff.Classic.TiffTag.IMAGELENGTH)[0].ToInt();
                    int[] raster = new int[width * height];
                    // The raster is read with rows ordered from the top, so it can be installed
                    // directly as a top-down Rgba8888 bitmap with width * 4 bytes per row. Each
                    // int fills one 4-byte pixel.
                    tiff.ReadRGBAImageOriented(width, height, raster, BitMiracle.LibTiff.Classic.Orientation.TOPLEFT);
                    SKBitmap bitmap = new SKBitmap();
                    var imageInfo = new SKImageInfo(width, height, SKColorType.Rgba8888);
                    // The pixel buffer is allocated with AllocHGlobal and given to the bitmap,
                    // which frees it when the bitmap is released.
                    IntPtr unsafePtr = Marshal.AllocHGlobal(raster.Length * 4);
                    Marshal.Copy(raster, 0, unsafePtr, raster.Length);
                    bitmap.InstallPixels(imageInfo, unsafePtr, imageInfo.RowBytes, (address, context) => Marshal.FreeHGlobal(address));
                    return bitmap;
                }
            }
            // The pixels are decoded into the bitmap's own 32-bit format, whatever the file's
            // colour type (a grey JPEG, a 16-bit PNG).
            SKImageInfo info = new SKImageInfo(codec.Info.Width, codec.Info.Height);
            SKBitmap src = new SKBitmap(info.Width, info.Height);
            codec.GetPixels(info, src.GetPixels());

            /* EncodedOrigin拿到的是采集时设备角度信息，无法读取已修改后的信息。 */
            switch (codec.EncodedOrigin)
            {
                // Each case undoes the EXIF orientation. Skia's positive angles turn clockwise on
                // screen, so RightTop is turned 90 degrees clockwise. Every Rotate call adds its
                // 1-pixel transparent border, so a 4000×3000 RightTop image comes out 3002×4002.
                case SKEncodedOrigin.TopRight:
                    src = FlipImage(src, true, false);
                    break;
                case SKEncodedOrigin.BottomRight:
                    src = Rotate(src, 180);
                    break;
                case SKEncodedOrigin.BottomLeft:
                    src = FlipImage(src, false, true);
                    break;
                case SKEncodedOrigin.LeftTop:
                    // The mirrored-and-turned origins are handled as a horizontal flip followed by
                    // a quarter turn. The order matters, because flipping after turning would give
                    // the other transposed orientation.
                    src = Rotate(FlipImage(src, true, false), -90);
                    break;
                case SKEncodedOrigin.RightTop:
                    src = Rotate(src, 90);
                    break;
                case SKEncodedOrigin.RightBottom:
                    src = Rotate(FlipImage(src, true, false), 90);
                    break;
                case SKEncodedOrigin.LeftBottom:
                    src = Rotate(src, -90);
                    break;
                // TopLeft and any other value keep the decoded bitmap as it is.
                default:
                    break;
            }
            // Rotate returns null on failure, and that null becomes an exception here. FlipImage
            // does not return null.
            return src ?? throw new Exception("can't rotate image");
        }

        /// <summary>
        /// 图片缩放
        /// </summary>
        /// <param name="bitmap"></param>
        /// <param name="scaleFactor"></param>
        /// <returns></returns>
        public static SKBitmap Scale(SKBitmap bitmap, float scaleFactor)
        {
            // Sizes are truncated, so a 101-pixel side at a factor of 0.5 becomes 50. The whole
            // source is stretched into the new rectangle with high-quality filtering.
            int newWidth = (int)(bitmap.Width * scaleFactor);
            int newHeight = (int)(bitmap.Height * scaleFactor);
            SKBitmap result = new SKBitmap(newWidth, newHeight);
            using (SKCanvas canvas = new SKCanvas(result))
            {
                canvas.Clear(SKColors.Transparent);
                SKPaint paint = new SKPaint()
                {
                    IsAntialias = true,
                    FilterQuality = SKFilterQuality.High
                };
                SKRect destRect = new SKRect(0, 0, newWidth, newHeight);
                canvas.DrawBitmap(bitmap, destRect, paint);
            }
            return result;
        }

        /// <summary>
        /// 水平和垂直翻转图像
        /// </summary>
        /// <param name="bitmap"></param>
        /// <param name="isHorizontally"></param>
        /// <param name="isVertically"></param>
        /// <returns></returns>
        public static SKBitmap FlipImage(SKBitmap bitmap, bool isHorizontally, bool isVertically)
        {
            SKBitmap result = new SKBitmap(bitmap.Width, bitmap.Height);
            // With a scale of -1 and a translation equal to the width, x maps to width - x, so in
            // a 100-pixel-wide image a pixel at x = 10 lands at 90. The vertical flip works the
            // same way with the height, and with both flags false the result is a plain copy.
            SKMatrix matrix = new SKMatrix();
            // 创建仿射变换矩阵以翻转图像
            matrix.SetScaleTranslate(
                isHorizontally ? -1 : 1, isVertically ? -1 : 1, // 分别用 -1 和 1 表示水平和垂直翻转
                isHorizontally ? bitmap.Width : 0, isVertically ? bitmap.Height : 0); // 分别将图像右对齐和底对齐
            using SKCanvas canvas = new SKCanvas(result);
            canvas.Clear(SKColors.Transparent);
            canvas.SetMatrix(matrix);
            // 填充图像
            canvas.DrawBitmap(bitmap, 0, 0);
            return result;
        }



        /// <summary>
        /// 在macOS下设置系统字体目录
        /// </summary>
        /// <param name="ppt"></param>
        public static void InitPptFonts(Presentation ppt)
        {
            // Nothing changes on other systems.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                ppt.SetCustomFontsFolder("/System/Library/Fonts");
            }
        }

        /// <summary>
        /// 在macOS下设置系统字体目录
        /// </summary>
        /// <param name="wb"></param>
        public static void InitExcelFonts(Spire.Xls.Workbook wb)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                string fontDirectory = "/System/Library/Fonts";
                // The system folder is appended to any existing folders, not put in their place,
                // so calling this twice on one workbook lists it twice.
                List<string> fontDirectorys = wb.CustomFontFileDirectory != null
                    ? wb.CustomFontFileDirectory.ToList() : new List<string>();
                fontDirectorys.Add(fontDirectory);
                wb.CustomFontFileDirectory = fontDirectorys.ToArray();
            }
        }

        /// <summary>
        /// 转化图像类型
        /// </summary>
        /// <param name="bitmap"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public static SKBitmap ConvertBitmap(SKBitmap bitmap, SKColorType type)
        {
            // The new bitmap has the same size but the requested colour type, and drawing the
            // source through a canvas converts the pixels into that format.
            var result = new SKBitmap(new SKImageInfo(bitmap.Width, bitmap.Height, type));
            using var canvas = new SKCanvas(result);
            canvas.DrawBitmap(bitmap, 0, 0);
            return result;
        }

        /// <summary>
        /// 编码图像；Skia 不编码 BMP，BMP 在此写为 24 位
        /// </summary>
        /// <param name="bitmap"></param>
        /// <param name="stream"></param>
        /// <param name="format"></param>
        /// <param name="quality"></param>
        public static void EncodeBitmap(SKBitmap bitmap, Stream stream, SKEncodedImageFormat format, int quality = 100)
        {
            // Other formats go straight to Skia's encoder at the given quality, and its success
            // flag is not checked.
            if (format != SKEncodedImageFormat.Bmp)
            {
                bitmap.Encode(stream, format, quality);
                return;
            }
            using SKBitmap bgra = ConvertBitmap(bitmap, SKColorType.Bgra8888);
            // Each 24-bit row is padded to a multiple of 4 bytes, so width 5 gives 15 bytes
            // rounded up to 18. The writer leaves the stream open and flushes when it is disposed
            // at the end.
            int rowSize = (bgra.Width * 3 + 3) / 4 * 4;
            using BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true);
            // BITMAPFILEHEADER and BITMAPINFOHEADER, then the rows bottom-up, each padded to 4 bytes.
            writer.Write((byte)'B');
            writer.Write((byte)'M');
            // These are the file size, a reserved zero, the pixel offset 54 (a 14-byte file header
            // plus a 40-byte info header), and then the info header size 40.
            writer.Write(54 + rowSize * bgra.Height);
            writer.Write(0);
            writer.Write(54);
            writer.Write(40);
            writer.Write(bgra.Width);
            // A positive height marks the rows as stored bottom-up, which is why the loop below
            // starts from the last row.
            writer.Write(bgra.Height);
            writer.Write((short)1);
            writer.Write((short)24);
            // Compression 0 means uncompressed BI_RGB, and 3780 pixels per metre is about 96 DPI.
            // The final 8 zero bytes are the colours-used and important-colours counts.
            writer.Write(0);
            writer.Write(rowSize * bgra.Height);
            writer.Write(3780);
            writer.Write(3780);
            writer.Write(0L);
            byte[] pixels = bgra.Bytes;
            byte[] row = new byte[rowSize];
            for (int y = bgra.Height - 1; y >= 0; y--)
            {
                for (int x = 0; x < bgra.Width; x++)
                {
                    // Bgra8888 stores B, G, R, A, which is BMP's byte order, so the first three
                    // bytes of each pixel are copied and alpha is dropped. The row buffer is
                    // reused and its padding bytes are never written, so they stay zero.
                    Array.Copy(pixels, (y * bgra.Width + x) * 4, row, x * 3, 3);
                }
                writer.Write(row);
            }
        }

    }
}
