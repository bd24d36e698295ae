// Stand-in for Spire.PDF: the PDF object model over PDFsharp, the words and images of a page over
// PdfPig, and conversions handed on to LibreOffice, pdftohtml and pdftocairo.
using System.Drawing;
using NPOI.XSSF.UserModel;
using PdfSharp.Drawing;
using PdfSharp.Pdf.IO;
using Spire.Pdf.Conversion;
using Spire.Pdf.Graphics;
using SharpDocument = PdfSharp.Pdf.PdfDocument;

namespace Spire.Pdf
{
    public enum FileFormat { PDF, DOC, DOCX, XLSX, PPTX, HTML, SVG }

    public enum PdfPageRotateAngle { RotateAngle0, RotateAngle90, RotateAngle180, RotateAngle270 }

    public interface IProgressNotifier
    {
        void Notify(float progress);
    }

    public class PdfPasswordSecurityPolicy
    {
        internal string UserPassword;
        internal string OwnerPassword;

        public PdfPasswordSecurityPolicy(string userPassword, string ownerPassword)
        {
            UserPassword = userPassword;
            OwnerPassword = ownerPassword;
        }
    }

    public class PdfConvertOptions
    {
        internal bool[] DocOptions = new bool[2];
        internal XlsxLineLayoutOptions? XlsxOptions;

        /// <summary>
        /// The two flags are stored but never read: SaveToStream always hands DOC and DOCX to the
        /// same LibreOffice PDF import. In Spire.PDF, these flags choose between fixed and flowing
        /// layout in the converted document.
        /// </summary>
        public void SetPdfToDocOptions(bool usePsMode, bool useFlowMode) => DocOptions = new[] { usePsMode, useFlowMode };

        /// <summary>
        /// The options are stored but never read: ToXlsx always makes one sheet per page with one
        /// cell per word, whatever the flags ask for. In Spire.PDF, these options control multiple
        /// sheets, rotated text, cell splitting and wrapping.
        /// </summary>
        public void SetPdfToXlsxOptions(XlsxLineLayoutOptions options) => XlsxOptions = options;
    }

    public class PdfPageSettings
    {
        public SizeF Size { get; set; }
        internal float[] Margins = new float[4];

        public void SetMargins(float left, float top, float right, float bottom) => Margins = new[] { left, top, right, bottom };
    }

    public class PdfDocument : IDisposable
    {
        internal static readonly List<string> FontFolders = new List<string>();

        // The document being built, the plain bytes last saved from it, and an Import-mode copy
        // of it that pages are taken from; the two copies are dropped whenever the document changes.
        internal SharpDocument Doc = new SharpDocument();
        byte[]? snapshot;
        SharpDocument? view;
        readonly List<PdfPageBase> pageObjects = new List<PdfPageBase>();
        string? loadPassword;
        bool encrypted;
        PdfPasswordSecurityPolicy? policy;
        IProgressNotifier? notifier;

        public PdfDocument() { Pages = new PdfPageCollection(this); }
        public PdfDocument(string path) : this() { LoadFromFile(path); }
        public PdfDocument(string path, string password) : this() { LoadFromFile(path, password); }
        public PdfDocument(Stream stream) : this() { LoadFromStream(stream); }
        public PdfDocument(byte[] data) : this() { Load(data, null); }

        public PdfPageCollection Pages { get; }
        public PdfConvertOptions ConvertOptions { get; } = new PdfConvertOptions();
        public PdfPageSettings PageSettings { get; } = new PdfPageSettings();
        public bool IsEncrypted => encrypted;

        /// <summary>
        /// The folders are only collected here and no conversion in this stub reads them, whereas
        /// Spire.PDF searches them for fonts when it renders.
        /// </summary>
        public static void LoadCustomFontFolder(string folder) => FontFolders.Add(folder);

        public void LoadFromFile(string path) => Load(File.ReadAllBytes(path), null);
        public void LoadFromFile(string path, string password) => Load(File.ReadAllBytes(path), password);
        public void LoadFromStream(Stream stream) => Load(Office.ReadAll(stream), null);

        /// <summary>A user password opens a PDF only in Import mode, so every page is imported.</summary>
        void Load(byte[] data, string? password)
        {
            Import(data, password);
            // PDFsharp forgets the encryption of a file it opened; PdfPig reads it from the trailer.
            using (var reader = UglyToad.PdfPig.PdfDocument.Open(data, new UglyToad.PdfPig.ParsingOptions { Password = password ?? "" }))
            {
                encrypted = reader.IsEncrypted;
            }
            loadPassword = password;
        }

        /// <summary>Builds the document anew from the pages of the bytes.</summary>
        void Import(byte[] data, string? password)
        {
            SharpDocument source = PdfReader.Open(new MemoryStream(data), password ?? "", PdfDocumentOpenMode.Import);
            Doc = new SharpDocument();
            foreach (var page in source.Pages) Doc.AddPage(page);
            Touch();
            view = source;
        }

        internal void Touch()
        {
            snapshot = null;
            view = null;
        }

        /// <summary>
        /// The document's plain PDF bytes. PDFsharp saves a document once, so the saved bytes are
        /// imported again into a new document that later changes go to.
        /// </summary>
        internal byte[] Snapshot()
        {
            if (snapshot == null)
            {
                foreach (var page in pageObjects) page.Canvas.Flush();
                var ms = new MemoryStream();
                Doc.Save(ms, false);
                byte[] data = ms.ToArray();
                Import(data, null);
                snapshot = data;
            }
            return snapshot;
        }

        SharpDocument ImportView()
        {
            if (view == null) Snapshot();
            return view!;
        }

        internal PdfPageBase PageObject(int index)
        {
            while (pageObjects.Count <= index) pageObjects.Add(new PdfPageBase(this, pageObjects.Count));
            return pageObjects[index];
        }

        public void InsertPage(PdfDocument doc, int index)
        {
            Doc.AddPage(doc.ImportView().Pages[index]);
            Touch();
        }

        public void AppendPage(PdfDocument doc)
        {
            foreach (var page in doc.ImportView().Pages) Doc.AddPage(page);
            Touch();
        }

        public void Encrypt(PdfPasswordSecurityPolicy securityPolicy) => policy = securityPolicy;

        public void Decrypt() => encrypted = false;

        public void RegisterProgressNotifier(IProgressNotifier progressNotifier) => notifier = progressNotifier;

        public void SaveToFile(string path) => SaveToFile(path, FileFormat.PDF);

        public void SaveToFile(string path, FileFormat format)
        {
            var ms = new MemoryStream();
            SaveToStream(ms, format);
            File.WriteAllBytes(path, ms.ToArray());
        }

        public void SaveToStream(Stream stream, FileFormat format)
        {
            byte[] pdf = Snapshot();
            byte[] result = format switch
            {
                FileFormat.PDF => Secure(pdf),
                FileFormat.DOCX => Office.Convert(pdf, "pdf", "docx", "writer_pdf_import"),
                FileFormat.DOC => Office.Convert(pdf, "pdf", "doc", "writer_pdf_import"),
                FileFormat.PPTX => Office.Convert(pdf, "pdf", "pptx", "impress_pdf_import"),
                FileFormat.XLSX => ToXlsx(pdf),
                FileFormat.HTML => Office.PdfTool(pdf, "pdftohtml", "out.html", "-s", "-noframes", "-dataurls", "-q", "in.pdf", "out.html"),
                _ => Office.PdfTool(Stack(pdf), "pdftocairo", "out.svg", "-svg", "in.pdf", "out.svg"),
            };
            stream.Write(result, 0, result.Length);
            notifier?.Notify(100);
        }

        /// <summary>
        /// The pages one under the other on one page as wide as the widest, so that pdftocairo
        /// writes one plain SVG that browsers draw, not a set of SVG 1.2 pages.
        /// </summary>
        static byte[] Stack(byte[] pdf)
        {
            var form = XPdfForm.FromStream(new MemoryStream(pdf));
            var places = new List<XRect>();
            for (int n = 1; n <= form.PageCount; n++)
            {
                form.PageNumber = n;
                places.Add(new XRect(0, places.Sum(r => r.Height), form.PointWidth, form.PointHeight));
            }
            var stacked = new SharpDocument();
            var page = stacked.AddPage();
            page.Width = XUnit.FromPoint(places.Max(r => r.Width));
            page.Height = XUnit.FromPoint(places.Sum(r => r.Height));
            using (var gfx = XGraphics.FromPdfPage(page))
            {
                for (int n = 1; n <= places.Count; n++)
                {
                    form.PageNumber = n;
                    gfx.DrawImage(form, places[n - 1]);
                }
            }
            var ms = new MemoryStream();
            stacked.Save(ms, false);
            return ms.ToArray();
        }

        /// <summary>Applies the passwords of Encrypt, or keeps the loaded file's own password.</summary>
        byte[] Secure(byte[] pdf)
        {
            string? user = policy?.UserPassword ?? (encrypted ? loadPassword : null);
            if (string.IsNullOrEmpty(user)) return pdf;
            var secured = new SharpDocument();
            foreach (var page in PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import).Pages) secured.AddPage(page);
            secured.SecuritySettings.UserPassword = user;
            secured.SecuritySettings.OwnerPassword = string.IsNullOrEmpty(policy?.OwnerPassword) ? user : policy.OwnerPassword;
            var ms = new MemoryStream();
            secured.Save(ms, false);
            return ms.ToArray();
        }

        /// <summary>The words of each page grouped into lines: a sheet per page, a row per line, a cell per word.</summary>
        byte[] ToXlsx(byte[] pdf)
        {
            var workbook = new XSSFWorkbook();
            using (var reader = UglyToad.PdfPig.PdfDocument.Open(pdf))
            {
                foreach (var page in reader.GetPages())
                {
                    var sheet = workbook.CreateSheet("Sheet" + page.Number);
                    var lines = new List<List<UglyToad.PdfPig.Content.Word>>();
                    foreach (var word in page.GetWords().OrderByDescending(w => w.BoundingBox.Bottom))
                    {
                        var line = lines.LastOrDefault();
                        if (line != null && Math.Abs(line[0].BoundingBox.Bottom - word.BoundingBox.Bottom) <= word.BoundingBox.Height / 2) line.Add(word);
                        else lines.Add(new List<UglyToad.PdfPig.Content.Word> { word });
                    }
                    for (int r = 0; r < lines.Count; r++)
                    {
                        var row = sheet.CreateRow(r);
                        var words = lines[r].OrderBy(w => w.BoundingBox.Left).ToList();
                        for (int c = 0; c < words.Count; c++) row.CreateCell(c).SetCellValue(words[c].Text);
                    }
                    notifier?.Notify(100f * page.Number / reader.NumberOfPages);
                }
            }
            if (workbook.NumberOfSheets == 0) workbook.CreateSheet("Sheet1");
            var ms = new MemoryStream();
            workbook.Write(ms, true);
            return ms.ToArray();
        }

        /// <summary>Releases the PDFsharp documents; a second call does nothing more.</summary>
        public void Dispose()
        {
            Doc.Dispose();
            view?.Dispose();
        }
    }

    public class PdfPageCollection
    {
        readonly PdfDocument owner;

        internal PdfPageCollection(PdfDocument owner) { this.owner = owner; }

        public int Count => owner.Doc.PageCount;

        public PdfPageBase this[int index] => index >= 0 && index < Count ? owner.PageObject(index) : throw new ArgumentOutOfRangeException(nameof(index));

        /// <summary>
        /// The margins argument is ignored, so the canvas origin is the page's top left corner.
        /// Spire.PDF places the canvas inside the given margins.
        /// </summary>
        public PdfPageBase Add(SizeF size, PdfMargins margins)
        {
            var page = owner.Doc.AddPage();
            page.Width = XUnit.FromPoint(size.Width);
            page.Height = XUnit.FromPoint(size.Height);
            owner.Touch();
            return owner.PageObject(Count - 1);
        }
    }

    public class PdfPageBase
    {
        internal readonly PdfDocument Owner;
        internal readonly int Index;

        internal PdfPageBase(PdfDocument owner, int index)
        {
            Owner = owner;
            Index = index;
            Canvas = new PdfCanvas(this);
        }

        internal PdfSharp.Pdf.PdfPage Page => Owner.Doc.Pages[Index];

        public PdfCanvas Canvas { get; }

        public SizeF Size => new SizeF((float)Page.MediaBox.Width, (float)Page.MediaBox.Height);

        public SizeF ActualSize => Size;

        public PdfPageRotateAngle Rotation
        {
            get => (PdfPageRotateAngle)((Page.Rotate % 360 + 360) % 360 / 90);
            set
            {
                Page.Rotate = (int)value * 90;
                Owner.Touch();
            }
        }

        /// <summary>The page as a form that can be drawn onto another page.</summary>
        public PdfTemplate CreateTemplate()
        {
            var form = XPdfForm.FromStream(new MemoryStream(Owner.Snapshot()));
            form.PageNumber = Index + 1;
            return new PdfTemplate(form);
        }
    }
}

namespace Spire.Pdf.Graphics
{
    /// <summary>Page margins; the pages the program adds have none, so they are kept, not applied.</summary>
    public class PdfMargins
    {
        internal readonly float[] Margins;

        public PdfMargins(float margin) : this(margin, margin, margin, margin) { }

        public PdfMargins(float left, float top, float right, float bottom)
        {
            Margins = new[] { left, top, right, bottom };
        }
    }

    /// <summary>An image file's bytes; Width and Height are in pixels.</summary>
    public class PdfImage
    {
        internal readonly byte[] Data;

        internal PdfImage(byte[] data)
        {
            Data = data;
            using var codec = SkiaSharp.SKCodec.Create(new MemoryStream(data)) ?? throw new ArgumentException("Unsupported image format.");
            Width = codec.Info.Width;
            Height = codec.Info.Height;
        }

        public int Width { get; }
        public int Height { get; }

        public static PdfImage FromStream(Stream stream) => new PdfImage(Office.ReadAll(stream));
    }

    public class PdfBitmap : PdfImage
    {
        public PdfBitmap(Stream stream) : base(Office.ReadAll(stream)) { }
    }

    public class PdfTemplate
    {
        internal readonly XPdfForm Form;

        internal PdfTemplate(XPdfForm form) { Form = form; }

        public void Draw(PdfCanvas canvas) => canvas.Draw(Form, new XRect(0, 0, Form.PointWidth, Form.PointHeight));
    }

    /// <summary>
    /// Draws on a page in points from its top left. PDFsharp draws no image alpha, so the
    /// transparency is baked into the image before it is drawn.
    /// </summary>
    public class PdfCanvas
    {
        readonly PdfPageBase page;
        XGraphics? gfx;
        float transparency = 1f;
        readonly Stack<float> saved = new Stack<float>();

        internal PdfCanvas(PdfPageBase page) { this.page = page; }

        public SizeF Size => page.Size;

        XGraphics Graphics
        {
            get
            {
                page.Owner.Touch();
                return gfx ??= XGraphics.FromPdfPage(page.Page, XGraphicsPdfPageOptions.Append);
            }
        }

        internal void Flush()
        {
            gfx?.Dispose();
            gfx = null;
            saved.Clear();
        }

        public void Save()
        {
            Graphics.Save();
            saved.Push(transparency);
        }

        public void Restore()
        {
            Graphics.Restore();
            transparency = saved.Count > 0 ? saved.Pop() : 1f;
        }

        public void SetTransparency(float alpha) => transparency = alpha;

        public void RotateTransform(float angle) => Graphics.RotateTransform(angle);

        public void ScaleTransform(float sx, float sy) => Graphics.ScaleTransform(sx, sy);

        public void TranslateTransform(float dx, float dy) => Graphics.TranslateTransform(dx, dy);

        public void DrawImage(PdfImage image, PointF point) => DrawImage(image, point.X, point.Y);

        public void DrawImage(PdfImage image, float x, float y) =>
            DrawImage(image, new PointF(x, y), new SizeF(image.Width * 72f / 96f, image.Height * 72f / 96f));

        public void DrawImage(PdfImage image, PointF point, SizeF size)
        {
            byte[] data = transparency < 1f ? Fade(image.Data, transparency) : image.Data;
            Draw(XImage.FromStream(new MemoryStream(data)), new XRect(point.X, point.Y, size.Width, size.Height));
        }

        internal void Draw(XImage image, XRect rect) => Graphics.DrawImage(image, rect);

        static byte[] Fade(byte[] data, float alpha)
        {
            using var source = SkiaSharp.SKBitmap.Decode(data);
            using var faded = new SkiaSharp.SKBitmap(source.Width, source.Height);
            using (var canvas = new SkiaSharp.SKCanvas(faded))
            using (var paint = new SkiaSharp.SKPaint { Color = SkiaSharp.SKColors.White.WithAlpha((byte)(alpha * 255)) })
            {
                canvas.Clear(SkiaSharp.SKColors.Transparent);
                canvas.DrawBitmap(source, 0, 0, paint);
            }
            return faded.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100).ToArray();
        }
    }
}

namespace Spire.Pdf.Conversion
{
    public class XlsxLineLayoutOptions
    {
        internal readonly bool[] Options;

        public XlsxLineLayoutOptions(bool convertToMultipleSheet, bool rotatedText, bool splitCell)
            : this(convertToMultipleSheet, rotatedText, splitCell, false) { }

        public XlsxLineLayoutOptions(bool convertToMultipleSheet, bool rotatedText, bool splitCell, bool wrapText)
        {
            Options = new[] { convertToMultipleSheet, rotatedText, splitCell, wrapText };
        }
    }
}

namespace Spire.Pdf.Utilities
{
    public class PdfImageInfo
    {
        internal PdfImageInfo(byte[] data) { Image = new MemoryStream(data); }

        /// <summary>The image as a PNG or JPEG stream.</summary>
        public Stream Image { get; }
    }

    public class PdfImageHelper
    {
        /// <summary>The page's embedded images, as PdfPig finds them.</summary>
        public PdfImageInfo[] GetImagesInfo(PdfPageBase page)
        {
            using var reader = UglyToad.PdfPig.PdfDocument.Open(page.Owner.Snapshot());
            var result = new List<PdfImageInfo>();
            foreach (var image in reader.GetPage(page.Index + 1).GetImages())
            {
                // An image that PdfPig can neither turn into PNG nor pass on as raw JPEG is left
                // out of the result. Spire.PDF returns every image on the page.
                if (image.TryGetPng(out byte[] png)) result.Add(new PdfImageInfo(png));
                else if (image.ImageDictionary.ToString().Contains("DCTDecode")) result.Add(new PdfImageInfo(image.RawBytes.ToArray()));
            }
            return result.ToArray();
        }
    }
}

namespace Spire.Pdf.License
{
    public static class LicenseProvider
    {
        /// <summary>
        /// This throws for every stream, whereas Spire.PDF accepts a valid licence.
        /// </summary>
        public static void SetLicense(Stream licenseStream) => Office.RefuseLicense();
    }
}
