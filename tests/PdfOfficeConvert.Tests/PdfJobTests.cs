/*
 * Runs the PDF jobs (PdfConvert to PDF, PdfSplit, PdfAddStamp and PdfExImage) on small PDFs that
 * Fixtures builds in a per-test temp folder. Each result is checked by reading back page texts,
 * rendering pages to bitmaps and testing pixel colours, or decoding the written images. The jobs
 * return 0 on success and -1 on failure. Where a failure or progress line matters,
 * Fixtures.Capture collects the console output as well. An empty page list keeps all three pages
 * in these tests, and non-empty lists come from PdfUtil.GetPage.
 */
using System.Text;
using PdfSharp.Drawing;
using SkiaSharp;
using Xunit;
using FileFormat = Spire.Pdf.FileFormat;

namespace PdfOfficeConvert.Tests
{
    public class PdfJobTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test writes its fixed names such as
        /// "out.pdf" into its own folder.
        /// </summary>
        readonly string dir = Fixtures.TempDir();

        /// <summary>
        /// Each call rewrites "in.pdf" in this folder with the same three one-line pages, so
        /// calling it twice in a test returns the same path.
        /// </summary>
        string ThreePages() => Fixtures.MakePdf(dir, "in.pdf", "Page one", "Page two", "Page three");

        /// <summary>
        /// Matches neutral grey with equal channels strictly between 90 and 170. For example,
        /// (128,128,128) matches, while white (255) and black (0) do not.
        /// </summary>
        static bool IsHalfGrey(SKColor c) => c.Red > 90 && c.Red < 170 && c.Red == c.Green && c.Green == c.Blue;

        [Fact]
        public void Pdf2PdfWritesTheListedPagesInOrder()
        {
            string output = Path.Combine(dir, "out.pdf");
            // "3,1" parses to [3, 1], so the output holds page three and then page one.
            var (result, log) = Fixtures.Capture(() => new PdfConvert(ThreePages(), output, PdfUtil.GetPage("3,1"), "", "", "").Convert(FileFormat.PDF));
            Assert.Equal(0, result);
            Assert.Equal(new[] { "Page three", "Page one" }, Fixtures.PageTexts(output));
            // Both logged progress lines use the input's page count of 3 as the total, even though
            // only two pages are written.
            Assert.Contains("[jx_log]Convert Page:1/3", log);
            Assert.Contains("[jx_log]Convert Page:3/3", log);
        }

        [Fact]
        public void Pdf2PdfWatermarkIsTiledHalfTransparentOnEveryPage()
        {
            string output = Path.Combine(dir, "out.pdf");
            // Passing no pages keeps all three, and "CONFIDENTIAL" is the watermark text.
            Assert.Equal(0, new PdfConvert(ThreePages(), output, new List<int>(), "CONFIDENTIAL", "", "").Convert(FileFormat.PDF));
            for (int page = 0; page < 3; page++)
            {
                using var render = Fixtures.Render(output, page);
                // The lower half holds no text of the page: only the watermark marks it, grey, never black.
                var lower = Enumerable.Range(400, 380).SelectMany(y => Enumerable.Range(0, 600).Select(x => render.GetPixel(x, y))).ToList();
                // The band covers y 400 to 779 and x 0 to 599, which is 228,000 pixels, and more
                // than 500 of them must be the watermark's grey.
                Assert.True(lower.Count(IsHalfGrey) > 500);
                Assert.DoesNotContain(lower, c => c.Red < 60);
            }

            // A page larger than the one before it is tiled as it would be on its own.
            string large = Fixtures.MakePdf(dir, "large.pdf", "Page two");
            // Builds a two-page file: a 200 by 200 page followed by a default-size page. The
            // default-size page is also converted on its own below.
            var mixed = new PdfSharp.Pdf.PdfDocument();
            foreach (string part in new[] { Fixtures.MakePdf(dir, "small.pdf", 200, 200, "Page one"), large })
                foreach (var page in PdfSharp.Pdf.IO.PdfReader.Open(part, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import).Pages) mixed.AddPage(page);
            mixed.Save(Path.Combine(dir, "mixed.pdf"));
            Assert.Equal(0, new PdfConvert(Path.Combine(dir, "mixed.pdf"), output, new List<int>(), "CONFIDENTIAL", "", "").Convert(FileFormat.PDF));
            Assert.Equal(0, new PdfConvert(large, Path.Combine(dir, "alone.pdf"), new List<int>(), "CONFIDENTIAL", "", "").Convert(FileFormat.PDF));
            using var second = Fixtures.Render(output, 1);
            using var alone = Fixtures.Render(Path.Combine(dir, "alone.pdf"));
            // The second page must render byte for byte like the single-page file, so the
            // watermark's tile layout cannot depend on the smaller page before it.
            Assert.Equal(alone.Bytes, second.Bytes);
        }

        [Fact]
        public void Pdf2PdfPasswords()
        {
            // Protect writes a copy that needs "open" to be read.
            string locked = Fixtures.Protect(ThreePages(), "open");
            string output = Path.Combine(dir, "out.pdf");
            // The fifth argument is the input password, and the sixth is the output password.
            Assert.Equal(0, new PdfConvert(locked, output, PdfUtil.GetPage("2"), "", "open", "").Convert(FileFormat.PDF));
            Assert.Equal(new[] { "Page two" }, Fixtures.PageTexts(output));

            Assert.Equal(0, new PdfConvert(locked, output, new List<int>(), "", "open", "").Convert(FileFormat.PDF));
            Assert.Equal(3, Fixtures.PageTexts(output).Length);

            // A wrong input password is reported as -1 and a "[jx fail]" log line, with no
            // exception reaching the test.
            var (result, log) = Fixtures.Capture(() => new PdfConvert(locked, output, new List<int>(), "", "wrong", "").Convert(FileFormat.PDF));
            Assert.Equal(-1, result);
            Assert.Contains("[jx fail]", log);

            string sealedPdf = Path.Combine(dir, "sealed.pdf");
            // The sixth argument "secret" encrypts the output, so reading it fails without that
            // password and succeeds with it.
            Assert.Equal(0, new PdfConvert(ThreePages(), sealedPdf, PdfUtil.GetPage("1"), "", "", "secret").Convert(FileFormat.PDF));
            Assert.ThrowsAny<Exception>(() => Fixtures.PageTexts(sealedPdf));
            Assert.Equal(new[] { "Page one" }, Fixtures.PageTexts(sealedPdf, "secret"));
        }

        [Fact]
        public void PdfSplitWritesAFilePerItem()
        {
            string outDir = Directory.CreateDirectory(Path.Combine(dir, "split")).FullName;
            // PdfSplit takes the raw page string and names each written file after its comma item:
            // "1-2.pdf" and "3.pdf".
            Assert.Equal(0, new PdfSplit(ThreePages(), outDir, "1-2,3", "", "").Convert());
            Assert.Equal(new[] { "Page one", "Page two" }, Fixtures.PageTexts(Path.Combine(outDir, "1-2.pdf")));
            Assert.Equal(new[] { "Page three" }, Fixtures.PageTexts(Path.Combine(outDir, "3.pdf")));

            // Page 4 lies beyond the three pages and makes the whole split fail.
            Assert.Equal(-1, new PdfSplit(ThreePages(), outDir, "4", "", "").Convert());
            // A range with no end is passed over, and the items after it still split.
            Assert.Equal(0, new PdfSplit(ThreePages(), outDir, "3-,2", "", "").Convert());
            Assert.Equal(new[] { "Page two" }, Fixtures.PageTexts(Path.Combine(outDir, "2.pdf")));
        }

        /// <summary>
        /// Builds the stamp JSON with the text base64-encoded from UTF-8. Only location varies: 8
        /// lands bottom right in the stamp test, and 4 centres the image in the pipe test.
        /// </summary>
        static string TextStamp(string text, int location) =>
            "{\"isfont\":true,\"text\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(text)) +
            "\",\"fontname\":\"DejaVu Sans\",\"fontsize\":40,\"color\":4294901760,\"bold\":true,\"flip\":0,\"location\":" + location + ",\"rotate\":0,\"transparency\":0.5}";

        /// <summary>
        /// Returns the smallest box holding every pixel that matches.
        /// </summary>
        static (int Left, int Top, int Right, int Bottom) Bounds(SKBitmap render, Func<SKColor, bool> match)
        {
            // With no match the box stays (int.MaxValue, int.MaxValue, -1, -1), so the range
            // checks on it fail instead of throwing.
            int left = int.MaxValue, top = int.MaxValue, right = -1, bottom = -1;
            for (int y = 0; y < render.Height; y++)
                for (int x = 0; x < render.Width; x++)
                    if (match(render.GetPixel(x, y)))
                    {
                        left = Math.Min(left, x); top = Math.Min(top, y);
                        right = Math.Max(right, x); bottom = Math.Max(bottom, y);
                    }
            return (left, top, right, bottom);
        }

        /// <summary>
        /// Red at half transparency over white blends to about (255,128,128), which matches here.
        /// White, grey and blue do not match.
        /// </summary>
        static bool Pink(SKColor c) => c.Red > 200 && c.Green > 90 && c.Green < 170 && c.Blue > 90 && c.Blue < 170;

        [Fact]
        public void PdfStampPutsATextStampBottomRightOnTheListedPages()
        {
            string output = Path.Combine(dir, "out.pdf");
            // "WM" is the watermark argument, and page "2" keeps only that page in the output.
            var stamp = new PdfAddStamp(ThreePages(), output, PdfUtil.GetPage("2"), "WM", "", TextStamp("APPROVED", 8));
            Assert.Equal(0, stamp.Convert());
            Assert.Equal(new[] { "Page two" }, Fixtures.PageTexts(output));
            using var render = Fixtures.Render(output);
            // Red text at half transparency shows pink on white, in the bottom right corner.
            var box = Bounds(render, Pink);
            Assert.True(box.Right > 560 && box.Bottom > 760 && box.Left > 300 && box.Top > 700, box.ToString());
            // The grey "WM" watermark reaches the top of the page, away from the corner stamp.
            Assert.True(Bounds(render, IsHalfGrey).Top < 100);

            // On a page shown turned a quarter, the stamp keeps to the corner as shown: the unturned page's top right.
            var turned = PdfSharp.Pdf.IO.PdfReader.Open(ThreePages(), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify);
            turned.Pages[0].Rotate = 90;
            turned.Save(Path.Combine(dir, "turned.pdf"));
            Assert.Equal(0, new PdfAddStamp(Path.Combine(dir, "turned.pdf"), output, PdfUtil.GetPage("1"), "", "", TextStamp("APPROVED", 8)).Convert());
            using var turnedRender = Fixtures.Render(output);
            var corner = Bounds(turnedRender, Pink);
            // In the turned render the stamp reaches the right edge near the top and is taller
            // than it is wide, so the text runs along the shown page's side.
            Assert.True(corner.Right > 560 && corner.Top < 60 && corner.Bottom - corner.Top > corner.Right - corner.Left, corner.ToString());
        }

        [Fact]
        public void PdfStampImageFromThePipeIsCentredRotatedFlippedAndZoomed()
        {
            // A 200x100 picture, red in its top left quadrant, blue elsewhere.
            using var picture = Fixtures.Solid(200, 100, SKColors.Blue);
            using (var canvas = new SKCanvas(picture)) canvas.DrawRect(0, 0, 100, 50, new SKPaint { Color = SKColors.Red });
            // A fresh pipe name on each run keeps runs from meeting a pipe left by another.
            string pipe = "stamp" + Guid.NewGuid().ToString("N");
            // The stamp JSON's "path" holds this pipe name, and the server sends the PNG as base64
            // text.
            var server = Fixtures.ServePipe(pipe, Convert.ToBase64String(picture.Encode(SKEncodedImageFormat.Png, 100).ToArray()));
            // The picture is halved in size, flipped with code 3, centred with location 4, turned
            // 90 degrees and drawn at half transparency.
            string json = "{\"isfont\":false,\"path\":\"" + pipe + "\",\"scale\":0.5,\"flip\":3,\"location\":4,\"rotate\":90,\"transparency\":0.5}";
            string output = Path.Combine(dir, "out.pdf");
            var stamp = new PdfAddStamp(ThreePages(), output, new List<int>(), "", "", json);
            server.Wait();
            Assert.Equal(0, stamp.Convert());

            using var render = Fixtures.Render(output, 2);
            // Zoomed to 100x50 pixels and turned upright: about 38 by 75 points around the centre.
            var box = Bounds(render, c => c.Blue > 200 && c.Red < 200 && c.Green < 200);
            Assert.InRange(box.Right - box.Left, 34, 42);
            Assert.InRange(box.Bottom - box.Top, 70, 80);
            Assert.InRange((box.Left + box.Right) / 2, 300, 312);
            Assert.InRange((box.Top + box.Bottom) / 2, 390, 402);
            // Turned 90 degrees, the red quadrant stands top right; flipped both ways, bottom left.
            Assert.True(Pink(render.GetPixel(box.Left + 9, box.Bottom - 18)));
            Assert.False(Pink(render.GetPixel(box.Right - 9, box.Top + 18)));
            Assert.False(Pink(render.GetPixel(box.Right - 9, box.Bottom - 18)));
            Assert.False(Pink(render.GetPixel(box.Left + 9, box.Top + 18)));
        }

        [Fact]
        public void PdfStampKeepsTheInputPasswordWhenItKeepsEveryPage()
        {
            string locked = Fixtures.Protect(ThreePages(), "open");
            string output = Path.Combine(dir, "out.pdf");
            // With an empty page list every page is kept, so the output keeps the input password
            // "open".
            Assert.Equal(0, new PdfAddStamp(locked, output, new List<int>(), "", "open", TextStamp("OK", 4)).Convert());
            Assert.ThrowsAny<Exception>(() => Fixtures.PageTexts(output));
            Assert.Equal(3, Fixtures.PageTexts(output, "open").Length);
        }

        [Fact]
        public void PdfStampRejectsEmptyJson()
        {
            // Assert.Throws needs the exact Exception type, so the constructor must throw a plain
            // Exception with this exact message.
            var error = Assert.Throws<Exception>(() => new PdfAddStamp(ThreePages(), "out.pdf", new List<int>(), "", "", ""));
            Assert.Equal("json格式错误", error.Message);
        }

        /// <summary>Two images on page 1 and one on page 2.</summary>
        string PdfWithImages()
        {
            var document = new PdfSharp.Pdf.PdfDocument();
            // Page 1 gets images of 40x30 and 50x20, and page 2 gets one of 60x10.
            var sizes = new[] { new[] { (40, 30), (50, 20) }, new[] { (60, 10) } };
            foreach (var pageSizes in sizes)
            {
                using var gfx = XGraphics.FromPdfPage(document.AddPage());
                int y = 10;
                foreach (var (w, h) in pageSizes)
                {
                    using var image = Fixtures.Solid(w, h, SKColors.Orange);
                    // Adding 50 before each draw places each page's images at y 60 and then y 110,
                    // at x 10.
                    gfx.DrawImage(XImage.FromStream(new MemoryStream(image.Encode(SKEncodedImageFormat.Png, 100).ToArray())), 10, y += 50);
                }
            }
            string path = Path.Combine(dir, "images.pdf");
            document.Save(path);
            return path;
        }

        [Theory]
        [InlineData("png")]
        [InlineData("jpg")]
        [InlineData("bmp")]
        public void PdfExImageWritesNumberedFilesIntoAFolder(string format)
        {
            string outDir = Directory.CreateDirectory(Path.Combine(dir, "images")).FullName;
            // The folder was just created, so the last argument is false, which selects one
            // numbered file per image. Files run from 1 across pages in page order and keep each
            // image's pixel size.
            Assert.Equal(0, new PdfExImage(PdfWithImages(), outDir, new List<int>(), "", "", format, !Directory.Exists(outDir)).Convert());
            var expected = new[] { (40, 30), (50, 20), (60, 10) };
            for (int i = 0; i < 3; i++)
            {
                using var image = SKBitmap.Decode(Path.Combine(outDir, (i + 1) + "." + format));
                Assert.Equal(expected[i], (image.Width, image.Height));
            }
        }

        [Fact]
        public void PdfExImageCombinesIntoOneFileWithTheWatermark()
        {
            string output = Path.Combine(dir, "all.png");
            // "all.png" does not exist yet, so the last argument is true, which selects one
            // combined file.
            Assert.Equal(0, new PdfExImage(PdfWithImages(), output, new List<int>(), "W", "", "png", !Directory.Exists(output)).Convert());
            using var image = SKBitmap.Decode(output);
            // 60x60 fits the images stacked one under another: the widest is 60, and the heights
            // add up to 30+20+10.
            Assert.Equal((60, 60), (image.Width, image.Height));
            // The watermark text darkens some of the orange pixels of the first image.
            Assert.Contains(Enumerable.Range(0, 30).SelectMany(y => Enumerable.Range(0, 40).Select(x => image.GetPixel(x, y))), c => c != SKColors.Orange);
        }

        [Fact]
        public void PdfExImageFailsWithoutImages()
        {
            // ThreePages holds only text, so there is nothing to export and the job returns -1
            // with this log line.
            var (result, log) = Fixtures.Capture(() => new PdfExImage(ThreePages(), dir, new List<int>(), "", "", "png", false).Convert());
            Assert.Equal(-1, result);
            Assert.Contains("No image selected. Unable to export.", log);
        }
    }
}
