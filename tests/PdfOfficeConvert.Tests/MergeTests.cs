using BitMiracle.LibTiff.Classic;
using SkiaSharp;
using Xunit;

namespace PdfOfficeConvert.Tests
{
    public class MergeTests
    {
        readonly string dir = Fixtures.TempDir();

        (int Result, string Log, string Output) Merge(string watermark, params string[] lines)
        {
            // Each call gets its own pipe name, so one test never connects to a pipe left over
            // from another.
            string pipe = "merge" + Guid.NewGuid().ToString("N");
            string output = Path.Combine(dir, "merged.pdf");
            var server = Fixtures.ServePipe(pipe, lines);
            var (result, log) = Fixtures.Capture(() => new PdfMerge(pipe, output, watermark).Convert());
            // Waiting on the server task surfaces any pipe error, and it makes sure all lines were
            // written before the result is checked.
            server.Wait();
            return (result, log, output);
        }

        /// <summary>A 200x100 JPEG, red on its left half, whose EXIF orientation (6) turns it a quarter clockwise.</summary>
        string RotatedJpeg()
        {
            using var image = Fixtures.Solid(200, 100, SKColors.Blue);
            using (var canvas = new SKCanvas(image)) canvas.DrawRect(0, 0, 100, 100, new SKPaint { Color = SKColors.Red });
            byte[] jpeg = image.Encode(SKEncodedImageFormat.Jpeg, 95).ToArray();
            byte[] exif = { 0xFF, 0xE1, 0, 34, (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0, (byte)'I', (byte)'I', 42, 0, 8, 0, 0, 0,
                1, 0, 0x12, 0x01, 3, 0, 1, 0, 0, 0, 6, 0, 0, 0, 0, 0, 0, 0 };
            string path = Path.Combine(dir, "photo.jpg");
            // The APP1 segment goes right after the two-byte JPEG start marker, ahead of all image
            // data.
            File.WriteAllBytes(path, jpeg.Take(2).Concat(exif).Concat(jpeg.Skip(2)).ToArray());
            return path;
        }

        string Tiff()
        {
            string path = Path.Combine(dir, "scan.tif");
            using var tiff = BitMiracle.LibTiff.Classic.Tiff.Open(path, "w");
            tiff.SetField(TiffTag.IMAGEWIDTH, 80);
            tiff.SetField(TiffTag.IMAGELENGTH, 40);
            tiff.SetField(TiffTag.SAMPLESPERPIXEL, 3);
            tiff.SetField(TiffTag.BITSPERSAMPLE, 8);
            tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.RGB);
            tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
            byte[] row = Enumerable.Repeat(new byte[] { 0, 160, 0 }, 80).SelectMany(b => b).ToArray();
            for (int y = 0; y < 40; y++) tiff.WriteScanline(row, y);
            return path;
        }

        static float[] Size(Spire.Pdf.PdfPageBase page) => new[] { page.Size.Width, page.Size.Height };

        [Fact]
        public void MergesPdfPagesAndImages()
        {
            string pdf = Fixtures.MakePdf(dir, "two.pdf", "First page", "Second page");
            string png = Fixtures.SaveImage(Fixtures.Solid(960, 480, SKColors.Green), dir, "wide.png", SKEncodedImageFormat.Png);
            var (result, log, output) = Merge("WM", "0", "0", pdf, "", "2", png, "", "", RotatedJpeg(), "", "", Tiff(), "", "");
            Assert.Equal(0, result);
            Assert.Contains("[jx_log]Convert Page:4/4", log);
            var merged = new Spire.Pdf.PdfDocument(output);
            Assert.Equal(4, merged.Pages.Count);
            Assert.StartsWith("Second page", Fixtures.PageTexts(output)[0]);
            // The 960x480 pixel PNG gives a page of 960·72/96 = 720 by 480·72/96 = 360 points.
            Assert.Equal(new[] { 720f, 360f }, Size(merged.Pages[1]));
            // The JPEG stands upright: its red half is now on top.
            Assert.InRange(merged.Pages[2].Size.Width, 75, 77);
            Assert.InRange(merged.Pages[2].Size.Height, 150, 152);
            using (var photo = Fixtures.Render(output, 2))
            {
                // The render is one pixel per point, so y 30 lies in the top half and y 120 in the
                // bottom half of the 151-point-high page.
                Assert.True(photo.GetPixel(37, 30).Red > 200 && photo.GetPixel(37, 30).Blue < 100);
                Assert.True(photo.GetPixel(37, 120).Blue > 200 && photo.GetPixel(37, 120).Red < 100);
            }
            // The 80x40 TIFF gives 80·0.75 = 60 by 40·0.75 = 30 points.
            Assert.Equal(new[] { 60f, 30f }, Size(merged.Pages[3]));
            // The scan was written with green 160, and the range allows for re-encoding drift.
            using (var scan = Fixtures.Render(output, 3)) Assert.InRange(scan.GetPixel(5, 25).Green, 140, 180);
            // The watermark's tiles leave grey marks on the text page.
            using var first = Fixtures.Render(output, 0);
            // A pixel with equal red and blue below 200 is a grey mark, not white paper or black
            // text.
            Assert.Contains(Enumerable.Range(300, 400).Select(y => first.GetPixel(300, y)), c => c.Red < 200 && c.Red == c.Blue);
        }

        [Fact]
        public void GreyJpegKeepsItsShade()
        {
            using var grey = new SKBitmap(new SKImageInfo(40, 40, SKColorType.Gray8));
            grey.Erase(new SKColor(128, 128, 128));
            var (result, _, output) = Merge("", "0", "0", Fixtures.SaveImage(grey, dir, "grey.jpg", SKEncodedImageFormat.Jpeg), "", "");
            Assert.Equal(0, result);
            using var page = Fixtures.Render(output);
            // Both sample points must stay near the source value of 128, and the range allows for
            // JPEG rounding.
            Assert.All(new[] { page.GetPixel(15, 5), page.GetPixel(15, 25) }, c => Assert.InRange(c.Red, 118, 138));
        }

        [Fact]
        public void FixWidthScalesEveryPageToTheWidest()
        {
            string pdf = Fixtures.MakePdf(dir, "two.pdf", "First page", "Second page");
            string png = Fixtures.SaveImage(Fixtures.Solid(960, 480, SKColors.Green), dir, "wide.png", SKEncodedImageFormat.Png);
            var (result, _, output) = Merge("", "0", "1", pdf, "", "", png, "", "");
            Assert.Equal(0, result);
            var merged = new Spire.Pdf.PdfDocument(output);
            Assert.Equal(3, merged.Pages.Count);
            Assert.Equal(720f, merged.Pages[0].Size.Width);
            // A 612x792 letter page scaled to the widest width of 720 becomes 792·720/612 ≈ 931.8
            // points high.
            Assert.Equal(792f * 720 / 612, merged.Pages[0].Size.Height, 0.5f);
            Assert.Equal(new[] { 720f, 360f }, Size(merged.Pages[2]));
            Assert.StartsWith("Second page", Fixtures.PageTexts(output)[1]);
        }

        [Fact]
        public void RasteriseTurnsEveryPageIntoOneImage()
        {
            string pdf = Fixtures.MakePdf(dir, "two.pdf", "First page", "Second page");
            var (result, _, output) = Merge("", "1", "0", pdf, "", "");
            Assert.Equal(0, result);
            using var reader = UglyToad.PdfPig.PdfDocument.Open(output);
            Assert.Equal(2, reader.NumberOfPages);
            foreach (var page in reader.GetPages())
            {
                Assert.Equal("", page.Text);
                Assert.Single(page.GetImages());
                // Rasterising keeps the page size: 612 points wide, as MakePdf gives by default.
                Assert.Equal(612, page.Width);
            }
            // The text survives as pixels.
            using var render = Fixtures.Render(output);
            // The first line is set in 20-point text at x 40, 60 points below the top, so its
            // glyphs fall inside rows 20–59 and columns 40–139.
            Assert.Contains(Enumerable.Range(20, 40).SelectMany(y => Enumerable.Range(40, 100).Select(x => render.GetPixel(x, y))), c => c.Red < 80);
        }

        [Fact]
        public void RendererRefusesWhatIsNoPdf()
        {
            byte[] data = System.Text.Encoding.ASCII.GetBytes("no pdf here");
            Assert.Equal("Failed to load PDF.", Assert.Throws<Exception>(() => new PdfLibH().LoadFromRaw(data, data.Length)).Message);
        }

        [Fact]
        public void ProtectedPdfNeedsItsPassword()
        {
            string locked = Fixtures.Protect(Fixtures.MakePdf(dir, "two.pdf", "First page", "Second page"), "pw");
            Assert.Equal(0, Merge("", "0", "0", locked, "pw", "1").Result);
            var (result, log, _) = Merge("", "0", "0", locked, "bad", "1");
            // A wrong password gives -1 and a failure tag in the log rather than an exception.
            Assert.Equal(-1, result);
            Assert.Contains("[jx fail]", log);
        }
    }
}
