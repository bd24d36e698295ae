// Stand-in for Spire.Presentation: a deck is a list of slides, each held as its source deck and
// index; rendering and the .ppt format hand on to LibreOffice, password containers to NPOI.
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace Spire.Presentation
{
    public enum FileFormat { Auto, PDF, PPT }

    public interface ISlide { }

    internal class Slide : ISlide
    {
        internal Slide(Presentation source, int index)
        {
            Source = source;
            Index = index;
        }

        internal Presentation Source { get; }
        internal int Index { get; }
    }

    public class SlideCollection
    {
        internal readonly List<Slide> List = new List<Slide>();

        public int Count => List.Count;

        public ISlide this[int index] => List[index];

        public void Append(ISlide slide) => List.Add((Slide)slide);

        public void RemoveAt(int index) => List.RemoveAt(index);
    }

    public class Presentation : IDisposable
    {
        internal static readonly List<string> FontFolders = new List<string>();

        byte[] pptx = Array.Empty<byte>();
        string? password;
        Spire.Pdf.PdfDocument? rendered;

        public SlideCollection Slides { get; } = new SlideCollection();

        public void LoadFromFile(string path) => Load(File.ReadAllBytes(path), null);
        public void LoadFromFile(string path, string password) => Load(File.ReadAllBytes(path), password);
        public void LoadFromFile(string path, FileFormat format, string password) => Load(File.ReadAllBytes(path), password);
        public void LoadFromStream(Stream stream, FileFormat format) => Load(Office.ReadAll(stream), null);

        /// <summary>A .pptx or .ppt deck (.ppt turned into .pptx); a password container is decrypted.</summary>
        void Load(byte[] data, string? openPassword)
        {
            bool legacy = Office.IsOle2(data) && !Office.IsEncryptedContainer(data);
            pptx = legacy ? Office.Convert(data, "ppt", "pptx") : Office.Open(data, openPassword, message => new InvalidDataException(message));
            rendered = null;
            using var zip = new ZipArchive(new MemoryStream(pptx));
            using var reader = new StreamReader(zip.GetEntry("ppt/presentation.xml")!.Open());
            int count = Regex.Matches(reader.ReadToEnd(), "<p:sldId ").Count;
            Slides.List.Clear();
            for (int i = 0; i < count; i++) Slides.List.Add(new Slide(this, i));
        }

        public void SetCustomFontsFolder(string folder) => FontFolders.Add(folder);

        public void Encrypt(string openPassword) => password = openPassword;

        public void RemoveEncryption() => password = null;

        /// <summary>Renders each source deck once and takes its pages in slide order.</summary>
        public void SaveToFile(Stream stream, FileFormat format)
        {
            var pdf = new Spire.Pdf.PdfDocument();
            foreach (var slide in Slides.List)
            {
                slide.Source.rendered ??= new Spire.Pdf.PdfDocument(Office.Convert(slide.Source.pptx, "pptx", "pdf"));
                pdf.InsertPage(slide.Source.rendered, slide.Index);
            }
            pdf.SaveToStream(stream, Spire.Pdf.FileFormat.PDF);
        }

        /// <summary>Writes the whole loaded deck: .pptx as is, .ppt through LibreOffice; sealed with a password.</summary>
        public void SaveToFile(string path, FileFormat format)
        {
            bool legacy = format == FileFormat.PPT || (format == FileFormat.Auto && Office.Ext(path) == "ppt");
            byte[] bytes = !string.IsNullOrEmpty(password) || !legacy ? Office.Seal(pptx, password) : Office.Convert(pptx, "pptx", "ppt");
            File.WriteAllBytes(path, bytes);
        }

        /// <summary>Drops the deck, its slides and its rendering; a second call does nothing more.</summary>
        public void Dispose()
        {
            pptx = Array.Empty<byte>();
            Slides.List.Clear();
            rendered?.Dispose();
            rendered = null;
        }
    }
}

namespace Spire.Presentation.License
{
    public static class LicenseProvider
    {
        public static void SetLicense(Stream licenseStream) => Office.RefuseLicense();
    }
}
