using System.IO.Pipes;
using System.Text;
using PdfOfficeConvert;
using SkiaSharp;
using Xunit;

// The console is captured per test and LibreOffice runs one at a time, so tests run in sequence.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PdfOfficeConvert.Tests
{
    static class Fixtures
    {
        public static string TempDir() => Directory.CreateTempSubdirectory("pdfoffice-test-").FullName;

        /// <summary>A PDF of Helvetica text, a page per string, lines split at '\n'.</summary>
        public static string MakePdf(string dir, string name, float width, float height, params string[] pages)
        {
            var objects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [" + string.Join(" ", pages.Select((_, i) => (4 + 2 * i) + " 0 R")) + "] /Count " + pages.Length + " >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            };
            for (int i = 0; i < pages.Length; i++)
            {
                // The text starts 40 points from the left edge and 60 below the top, and each
                // further line moves 30 points down.
                string content = "BT /F1 20 Tf 40 " + (height - 60) + " Td " + string.Join(" 0 -30 Td ", pages[i].Split('\n').Select(l => "(" + l + ") Tj")) + " ET";
                objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {width} {height}] /Resources << /Font << /F1 3 0 R >> >> /Contents {5 + 2 * i} 0 R >>");
                // Length counts chars, which matches the stream's byte length because the file is
                // written as ASCII, one byte per char.
                objects.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
            }
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                // The char position is the byte offset for the same reason, and the xref table
                // below must hold exact byte offsets.
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            // Entry 0 is the free-list head, so the table and Size count one more than the
            // objects. Every entry is exactly 20 bytes: a ten-digit offset, space, five-digit
            // generation, space, flag, space, newline.
            pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (int offset in offsets) pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, pdf.ToString(), Encoding.ASCII);
            return path;
        }

        public static string MakePdf(string dir, string name, params string[] pages) => MakePdf(dir, name, 612, 792, pages);

        /// <summary>The same PDF with a user password.</summary>
        public static string Protect(string path, string password)
        {
            var source = PdfSharp.Pdf.IO.PdfReader.Open(path, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
            var target = new PdfSharp.Pdf.PdfDocument();
            foreach (var page in source.Pages) target.AddPage(page);
            target.SecuritySettings.UserPassword = password;
            string result = Path.ChangeExtension(path, ".locked.pdf");
            target.Save(result);
            return result;
        }

        /// <summary>The text of each page.</summary>
        public static string[] PageTexts(string path, string password = "")
        {
            using var pdf = UglyToad.PdfPig.PdfDocument.Open(path, new UglyToad.PdfPig.ParsingOptions { Password = password });
            return pdf.GetPages().Select(p => p.Text).ToArray();
        }

        /// <summary>True for a legacy binary (OLE2) office file.</summary>
        public static bool IsOle2(string path) => File.ReadAllBytes(path).Take(4).SequenceEqual(new byte[] { 0xD0, 0xCF, 0x11, 0xE0 });

        public static SKBitmap Solid(int width, int height, SKColor color)
        {
            var bitmap = new SKBitmap(width, height);
            bitmap.Erase(color);
            return bitmap;
        }

        public static string SaveImage(SKBitmap bitmap, string dir, string name, SKEncodedImageFormat format)
        {
            string path = Path.Combine(dir, name);
            using var file = File.Create(path);
            bitmap.Encode(file, format, 90);
            return path;
        }

        /// <summary>Renders a page through PdfLibH at 72 dpi, one pixel a point.</summary>
        public static SKBitmap Render(string path, int page = 0)
        {
            var renderer = new PdfLibH();
            byte[] data = File.ReadAllBytes(path);
            renderer.LoadFromRaw(data, data.Length);
            return renderer.GetImage(page, 72);
        }

        /// <summary>Runs work with the console captured, returning its result and what it printed.</summary>
        public static (int Result, string Output) Capture(Func<int> work)
        {
            var previous = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            // work() runs before writer.ToString(), since tuple elements are evaluated left to
            // right, so the output holds everything it printed. The console is restored even if
            // work throws.
            try { return (work(), writer.ToString()); }
            finally { Console.SetOut(previous); }
        }

        /// <summary>Plays the desktop program's side of a named pipe: writes the lines and closes.</summary>
        public static Task ServePipe(string name, params string[] lines) => Task.Run(() =>
        {
            // The server serves one connection. Disposing the writer flushes the lines and then
            // closes the pipe, which ends the stream for the reader.
            using var server = new NamedPipeServerStream(name, PipeDirection.InOut);
            server.WaitForConnection();
            using var writer = new StreamWriter(server);
            foreach (string line in lines) writer.WriteLine(line);
        });
    }
}
