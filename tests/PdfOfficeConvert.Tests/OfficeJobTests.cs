using System.IO.Compression;
using System.Text.RegularExpressions;
using NPOI.SS.UserModel;
using NPOI.Util;
using NPOI.XSSF.UserModel;
using NPOI.XWPF.UserModel;
using SkiaSharp;
using Xunit;

namespace PdfOfficeConvert.Tests
{
    public class OfficeJobTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own temporary folder,
        /// and fixed file names such as "one.pdf" cannot clash between tests.
        /// </summary>
        readonly string dir = Fixtures.TempDir();
        static readonly string Deck = Path.Combine(AppContext.BaseDirectory, "data", "deck.pptx");

        /// <summary>A .docx of three pages, with page breaks between them and a red picture on page one.</summary>
        string Docx()
        {
            var document = new XWPFDocument();
            string[] pages = { "Page one", "Page two", "Page three" };
            for (int i = 0; i < pages.Length; i++)
            {
                var run = document.CreateParagraph().CreateRun();
                run.SetText(pages[i]);
                if (i == 0)
                {
                    using var red = File.OpenRead(Fixtures.SaveImage(Fixtures.Solid(100, 100, SKColors.Red), dir, "red.png", SKEncodedImageFormat.Png));
                    run.AddPicture(red, (int)NPOI.XWPF.UserModel.PictureType.PNG, "red.png", Units.ToEMU(100), Units.ToEMU(100));
                }
                // No break follows the last page, so the document has exactly three pages; a
                // trailing break would add a blank fourth page and break the "Pagenum:3" checks.
                if (i < pages.Length - 1) run.AddBreak(BreakType.PAGE);
            }
            return Save(document.Write, "three.docx");
        }

        /// <summary>A book of two sheets; the second is 30 columns wide.</summary>
        string Xlsx()
        {
            var book = new XSSFWorkbook();
            book.CreateSheet("First").CreateRow(0).CreateCell(0).SetCellValue("alpha");
            var wide = book.CreateSheet("Second").CreateRow(0);
            for (int c = 0; c < 30; c++) wide.CreateCell(c).SetCellValue("beta" + c);
            return Save(book.Write, "book.xlsx");
        }

        string Save(Action<Stream> write, string name)
        {
            string path = Path.Combine(dir, name);
            using (var file = File.Create(path)) write(file);
            return path;
        }

        /// <summary>The file with an open password, written as the program writes one.</summary>
        string Seal(string path, string password)
        {
            // Every call writes "locked" plus the source extension, so a second seal of the same
            // file type in one test overwrites the first.
            string locked = Out("locked" + Path.GetExtension(path));
            // Only the extension picks the branch, and anything that is neither .docx nor .xlsx is
            // handled as a presentation.
            if (path.EndsWith(".docx"))
            {
                var document = new Spire.Doc.Document(path);
                document.Encrypt(password);
                document.SaveToFile(locked);
            }
            else if (path.EndsWith(".xlsx"))
            {
                var book = new Spire.Xls.Workbook();
                book.LoadFromFile(path);
                book.OpenPassword = password;
                book.SaveToFile(locked);
            }
            else
            {
                var deck = new Spire.Presentation.Presentation();
                deck.LoadFromFile(path);
                deck.Encrypt(password);
                deck.SaveToFile(locked, Spire.Presentation.FileFormat.Auto);
            }
            return locked;
        }

        static int SlidesIn(string pptx)
        {
            using var zip = ZipFile.OpenRead(pptx);
            // The prefix counts slide parts only; "ppt/slides/_rels/..." does not start with
            // "ppt/slides/slide", so relationship entries are left out.
            return zip.Entries.Count(e => e.FullName.StartsWith("ppt/slides/slide"));
        }

        string Out(string name) => Path.Combine(dir, name);

        [Fact]
        public void Word2PdfWritesTheListedPages()
        {
            string docx = Docx();
            // A page list selects pages, and an empty list selects every page, as the next
            // conversion shows.
            Assert.Equal(0, new Word2PdfHtml(docx, Out("one.pdf"), PdfUtil.GetPage("2"), "", "").Convert(Spire.Doc.FileFormat.PDF));
            Assert.Equal(new[] { "Page two" }, Fixtures.PageTexts(Out("one.pdf")));
            Assert.Equal(0, new Word2PdfHtml(docx, Out("all.pdf"), new List<int>(), "WM", "").Convert(Spire.Doc.FileFormat.PDF));
            Assert.Equal(new[] { "Page one", "Page two", "Page three" }, Fixtures.PageTexts(Out("all.pdf")));
            using var render = Fixtures.Render(Out("all.pdf"));
            // A pixel whose red is below 200 and equals its blue is grey or dark, which the pure
            // red picture cannot give, so this finds the "WM" watermark in a column of page one.
            Assert.Contains(Enumerable.Range(300, 400).Select(y => render.GetPixel(300, y)), c => c.Red < 200 && c.Red == c.Blue);
        }

        [Fact]
        public void Word2HtmlHoldsTheText()
        {
            Assert.Equal(0, new Word2PdfHtml(Docx(), Out("doc.html"), PdfUtil.GetPage("1,3"), "", "").Convert(Spire.Doc.FileFormat.Html));
            string html = File.ReadAllText(Out("doc.html"));
            // The replace turns plain spaces into the entity, so the check passes whether the
            // writer used a plain space or a non-breaking one.
            Assert.Contains("Page&#160;one", html.Replace("Page one", "Page&#160;one"));
            Assert.Contains("Page&#160;three", html.Replace("Page three", "Page&#160;three"));
            // Page two was not selected, and no other "two" may appear anywhere in the markup.
            Assert.DoesNotContain("two", html);
            var images = Regex.Matches(html, "<img [^>]*>");
            Assert.NotEmpty(images);
            // Pictures must be embedded as data URIs, so the HTML needs no side files.
            Assert.All(images, image => Assert.Contains("src=\"data:", image.Value));
        }

        [Fact]
        public void DocxToDocWritesALegacyFileThatWord2PdfReads()
        {
            Assert.Equal(0, OfficeToLow.DocxToDoc(Docx(), Out("three.doc")));
            Assert.True(Fixtures.IsOle2(Out("three.doc")));
            Assert.Equal(0, new Word2PdfHtml(Out("three.doc"), Out("doc.pdf"), PdfUtil.GetPage("3"), "", "").Convert(Spire.Doc.FileFormat.PDF));
            Assert.Equal(new[] { "Page three" }, Fixtures.PageTexts(Out("doc.pdf")));
        }

        [Fact]
        public void Excel2PdfWritesAFittedPagePerListedSheet()
        {
            // Pages follow the order of the list, so the second sheet comes first; both its first
            // and its 30th column land on one page.
            Assert.Equal(0, new Excel2Pdf(Xlsx(), Out("book.pdf"), PdfUtil.GetPage("2,1"), "", "").Convert());
            string[] pages = Fixtures.PageTexts(Out("book.pdf"));
            Assert.Equal(2, pages.Length);
            Assert.Contains("beta0", pages[0]);
            Assert.Contains("beta29", pages[0]);
            Assert.Contains("alpha", pages[1]);
            // The book has only two sheets, so asking for sheet 3 fails with -1.
            Assert.Equal(-1, new Excel2Pdf(Xlsx(), Out("bad.pdf"), PdfUtil.GetPage("3"), "", "").Convert());
        }

        [Fact]
        public void XlsxToXlsWritesALegacyBookThatExcel2PdfReads()
        {
            string locked = Seal(Xlsx(), "pw");
            // The sealed input is read with its password, and the legacy book is written without
            // one: it opens below with no password.
            Assert.Equal(0, OfficeToLow.XlsxToXls(locked, Out("book.xls"), "pw"));
            Assert.True(Fixtures.IsOle2(Out("book.xls")));
            using (var book = WorkbookFactory.Create(Out("book.xls")))
            {
                Assert.Equal("alpha", book.GetSheetAt(0).GetRow(0).GetCell(0).StringCellValue);
                Assert.Equal("beta29", book.GetSheetAt(1).GetRow(0).GetCell(29).StringCellValue);
            }
            // The empty list converts every sheet, one page each.
            Assert.Equal(0, new Excel2Pdf(Out("book.xls"), Out("xls.pdf"), new List<int>(), "", "").Convert());
            Assert.Equal(2, Fixtures.PageTexts(Out("xls.pdf")).Length);
        }

        [Fact]
        public void Ppt2PdfWritesTheListedSlides()
        {
            Assert.Equal(0, new Ppt2Pdf(Deck, Out("deck.pdf"), PdfUtil.GetPage("3,1"), "", "").Convert());
            Assert.Equal(new[] { "Slide three", "Slide one" }, Fixtures.PageTexts(Out("deck.pdf")));
            Assert.Equal(0, new Ppt2Pdf(Deck, Out("all.pdf"), new List<int>(), "", "").Convert());
            Assert.Equal(3, Fixtures.PageTexts(Out("all.pdf")).Length);
        }

        [Fact]
        public void PptxToPptWritesALegacyDeckThatPpt2PdfReads()
        {
            Assert.Equal(0, OfficeToLow.PptxToPpt(Seal(Deck, "pw"), Out("deck.ppt"), "pw"));
            Assert.True(Fixtures.IsOle2(Out("deck.ppt")));
            Assert.Equal(0, new Ppt2Pdf(Out("deck.ppt"), Out("ppt.pdf"), PdfUtil.GetPage("2"), "", "").Convert());
            Assert.Equal(new[] { "Slide two" }, Fixtures.PageTexts(Out("ppt.pdf")));
        }

        [Fact]
        public void InfoPrintsPagesSheetsAndSlides()
        {
            var info = new OfficeInfo();
            // "Pagenum" counts pages for Word, sheets for Excel and slides for PowerPoint.
            Assert.Contains("[jx_log]Pagenum:3", Fixtures.Capture(() => info.PrintWordInfo(Docx(), "")).Output);
            Assert.Contains("[jx_log]Pagenum:2", Fixtures.Capture(() => info.PrintExcelInfo(Xlsx(), "")).Output);
            Assert.Contains("[jx_log]Pagenum:3", Fixtures.Capture(() => info.PrintPPTInfo(Deck, "")).Output);
        }

        [Fact]
        public void DecryptWritesFilesThatOpenWithoutPassword()
        {
            var info = new OfficeInfo();
            Assert.Equal(0, info.DecryptExcel(Seal(Xlsx(), "pw"), Out("plain.xlsx"), "pw"));
            using (var book = WorkbookFactory.Create(Out("plain.xlsx")))
            {
                Assert.Equal("beta0", book.GetSheet("Second").GetRow(0).GetCell(0).StringCellValue);
            }
            Assert.Equal(0, info.DecryptPPT(Seal(Deck, "pw"), Out("plain.pptx"), "pw"));
            Assert.Equal(3, SlidesIn(Out("plain.pptx")));
        }

        [Fact]
        public void PasswordBranches()
        {
            var info = new OfficeInfo();
            string docx = Seal(Docx(), "pw");
            Assert.Equal(0, new Word2PdfHtml(docx, Out("w.pdf"), PdfUtil.GetPage("1"), "", "pw").Convert(Spire.Doc.FileFormat.PDF));
            Assert.Equal(new[] { "Page one" }, Fixtures.PageTexts(Out("w.pdf")));
            // The wrong password and no password both end in -1.
            Assert.Equal(-1, Fixtures.Capture(() => new Word2PdfHtml(docx, Out("w.pdf"), new List<int>(), "", "bad").Convert(Spire.Doc.FileFormat.PDF)).Result);
            Assert.Equal(-1, Fixtures.Capture(() => info.PrintWordInfo(docx, "")).Result);

            string xlsx = Seal(Xlsx(), "pw");
            Assert.Equal(0, new Excel2Pdf(xlsx, Out("x.pdf"), PdfUtil.GetPage("1"), "", "pw").Convert());
            Assert.Contains("alpha", Fixtures.PageTexts(Out("x.pdf"))[0]);
            Assert.Equal(-1, Fixtures.Capture(() => info.PrintExcelInfo(xlsx, "bad")).Result);
            Assert.Equal(-1, Fixtures.Capture(() => info.PrintExcelInfo(xlsx, "")).Result);

            string pptx = Seal(Deck, "pw");
            Assert.Equal(0, new Ppt2Pdf(pptx, Out("p.pdf"), PdfUtil.GetPage("1"), "", "pw").Convert());
            Assert.Equal(new[] { "Slide one" }, Fixtures.PageTexts(Out("p.pdf")));
            Assert.Equal(-1, Fixtures.Capture(() => info.PrintPPTInfo(pptx, "bad")).Result);
            Assert.Equal(-1, Fixtures.Capture(() => info.PrintPPTInfo(pptx, "")).Result);

            // A password given for a file that needs none is not in the way.
            Assert.Contains("[jx_log]Pagenum:3", Fixtures.Capture(() => info.PrintPPTInfo(Deck, "pw")).Output);
        }
    }
}
