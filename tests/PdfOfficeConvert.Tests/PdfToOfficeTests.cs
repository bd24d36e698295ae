/*
 * Converts a three-page PDF through PdfConvert into Word, Excel, PowerPoint, SVG written to an
 * .html file, and the older binary Office formats. It then opens each result to check which page
 * texts were kept and in what order. Word and PowerPoint packages are read as zip archives, and
 * workbooks through NPOI. Password-protected outputs are opened with NPOI's decryptor.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using NPOI.POIFS.Crypt;
using NPOI.POIFS.FileSystem;
using NPOI.SS.UserModel;
using Xunit;
using FileFormat = Spire.Pdf.FileFormat;

namespace PdfOfficeConvert.Tests
{
    public class PdfToOfficeTests
    {
        readonly string dir = Fixtures.TempDir();

        /// <summary>
        /// Page 1 holds two lines, so the Excel test expects "Alpha" and "beta" as two cells in row
        /// 0 and "Gamma" in row 1.
        /// </summary>
        string Pdf() => Fixtures.MakePdf(dir, "in.pdf", "Alpha beta\nGamma", "Delta", "Epsilon");

        string Out(string name) => Path.Combine(dir, name);

        (int Result, string Log) Convert(string output, string pages, FileFormat format, bool islower = false, string encrypt = "") =>
            Fixtures.Capture(() => new PdfConvert(Pdf(), output, PdfUtil.GetPage(pages), "", "", encrypt).Convert(format, islower));

        /// <summary>
        /// Joins every entry whose path starts with the prefix, in archive order.
        /// "ppt/slides/slide" matches slide1.xml, slide2.xml and so on, but not the
        /// "ppt/slides/_rels" entries.
        /// </summary>
        static string ZipText(byte[] zip, string prefix)
        {
            using var archive = new ZipArchive(new MemoryStream(zip));
            return string.Concat(archive.Entries.Where(e => e.FullName.StartsWith(prefix)).Select(e => new StreamReader(e.Open()).ReadToEnd()));
        }

        /// <summary>The package inside a password container, or null when the password is wrong.</summary>
        static byte[]? Unseal(string path, string password)
        {
            GC.KeepAlive(typeof(NPOI.POIFS.Crypt.Agile.AgileDecryptor));
            var fs = new POIFSFileSystem(File.OpenRead(path));
            var decryptor = Decryptor.GetInstance(new EncryptionInfo(fs));
            // A wrong password returns null, which the password tests assert, rather than
            // throwing.
            if (!decryptor.VerifyPassword(password)) return null;
            var plain = new MemoryStream();
            // The decrypted stream is the plain zip package, ready for ZipText.
            decryptor.GetDataStream(fs).CopyTo(plain);
            return plain.ToArray();
        }

        [Fact]
        public void Pdf2WordHoldsTheSelectedText()
        {
            // "2,1" must put Delta before Alpha in the document XML.
            var (result, log) = Convert(Out("out.docx"), "2,1", FileFormat.DOCX);
            Assert.Equal(0, result);
            string xml = ZipText(File.ReadAllBytes(Out("out.docx")), "word/document.xml");
            Assert.True(xml.IndexOf("Delta") >= 0 && xml.IndexOf("Delta") < xml.IndexOf("Alpha"));
            Assert.DoesNotContain("Epsilon", xml);
            // Word conversion logs its progress as 100 out of 100 rather than per page.
            Assert.Contains("[jx_log]Convert Page:100/100", log);
        }

        [Fact]
        public void Pdf2ExcelWritesARowPerLineAndASheetPerPage()
        {
            // "1-2" makes two sheets, one per page, and splits each line's words into cells.
            Assert.Equal(0, Convert(Out("out.xlsx"), "1-2", FileFormat.XLSX).Result);
            using var book = WorkbookFactory.Create(Out("out.xlsx"));
            Assert.Equal(2, book.NumberOfSheets);
            var first = book.GetSheetAt(0);
            Assert.Equal(new[] { "Alpha", "beta" }, first.GetRow(0).Cells.Select(c => c.StringCellValue));
            Assert.Equal("Gamma", first.GetRow(1).GetCell(0).StringCellValue);
            Assert.Equal("Delta", book.GetSheetAt(1).GetRow(0).GetCell(0).StringCellValue);
        }

        [Fact]
        public void Pdf2PptWritesASlidePerPage()
        {
            Assert.Equal(0, Convert(Out("out.pptx"), "3,1", FileFormat.PPTX).Result);
            string slides = ZipText(File.ReadAllBytes(Out("out.pptx")), "ppt/slides/slide");
            // Each slide file has one "<p:sld " root, so the count equals the number of slides
            // written.
            Assert.Equal(2, Regex.Matches(slides, "<p:sld ").Count);
            Assert.Contains("Epsilon", slides);
            Assert.DoesNotContain("Delta", slides);
        }

        [Fact]
        public void Pdf2HtmlDrawsAnSvgPagePerSelectedPage()
        {
            Assert.Equal(0, Convert(Out("out.html"), "1,3", FileFormat.SVG).Result);
            string svg = File.ReadAllText(Out("out.html"));
            // The output must not contain a pageSet element.
            Assert.DoesNotContain("<pageSet>", svg);
            Assert.Equal("1584", Regex.Match(svg, "<svg [^>]*height=\"([0-9.]+)pt\"").Groups[1].Value);

            // An output password, which SVG cannot hold, still leaves the pages written.
            File.Delete(Out("out.html"));
            // The job still returns 0 with the password set, and the pages are written
            // unprotected.
            Assert.Equal(0, Convert(Out("out.html"), "1,3", FileFormat.SVG, encrypt: "pw").Result);
            Assert.Contains("<svg", File.ReadAllText(Out("out.html")));
        }

        [Fact]
        public void OutputPasswords()
        {
            Assert.Equal(0, Convert(Out("out.docx"), "1", FileFormat.DOCX, encrypt: "pw").Result);
            Assert.Null(Unseal(Out("out.docx"), "bad"));
            Assert.Contains("Alpha", ZipText(Unseal(Out("out.docx"), "pw")!, "word/document.xml"));

            Assert.Equal(0, Convert(Out("out.xlsx"), "2", FileFormat.XLSX, encrypt: "pw").Result);
            // The encrypted workbook cannot be opened without its password.
            Assert.ThrowsAny<Exception>(() => WorkbookFactory.Create(Out("out.xlsx")));
            using (var book = WorkbookFactory.Create(Out("out.xlsx"), "pw"))
                Assert.Equal("Delta", book.GetSheetAt(0).GetRow(0).GetCell(0).StringCellValue);

            Assert.Equal(0, Convert(Out("out.pptx"), "3", FileFormat.PPTX, encrypt: "pw").Result);
            Assert.Null(Unseal(Out("out.pptx"), "bad"));
            Assert.Contains("Epsilon", ZipText(Unseal(Out("out.pptx"), "pw")!, "ppt/slides/slide"));
        }

        [Fact]
        public void OlderFormats()
        {
            Assert.Equal(0, Convert(Out("out.doc"), "1", FileFormat.DOC).Result);
            Assert.True(Fixtures.IsOle2(Out("out.doc")));

            // XLSX with islower set writes a legacy .xls, which NPOI opens as an HSSFWorkbook.
            Assert.Equal(0, Convert(Out("out.xls"), "1-2", FileFormat.XLSX, islower: true).Result);
            using (var book = WorkbookFactory.Create(Out("out.xls")))
            {
                Assert.IsType<NPOI.HSSF.UserModel.HSSFWorkbook>(book);
                Assert.Equal("Gamma", book.GetSheetAt(0).GetRow(1).GetCell(0).StringCellValue);
            }

            // PPTX with islower set writes a legacy .ppt, and OfficeInfo then reports its single
            // selected page.
            Assert.Equal(0, Convert(Out("out.ppt"), "2", FileFormat.PPTX, islower: true).Result);
            Assert.True(Fixtures.IsOle2(Out("out.ppt")));
            Assert.Contains("[jx_log]Pagenum:1", Fixtures.Capture(() => new OfficeInfo().PrintPPTInfo(Out("out.ppt"), "")).Output);
        }
    }
}
