// Stand-in for Spire.Doc: a Word document held as its file's bytes; rendering and other formats
// hand on to LibreOffice, password containers to NPOI.
namespace Spire.Doc
{
    public enum FileFormat { Doc, PDF, Html }

    public class PasswordErrorException : Exception
    {
        public PasswordErrorException(string message) : base(message) { }
    }

    public class Document : IDisposable
    {
        internal static readonly List<string> FontFolders = new List<string>();

        byte[] data = Array.Empty<byte>();
        string ext = "docx";
        string? password;
        byte[]? pdf;

        public Document(string path) { Load(File.ReadAllBytes(path), Office.Ext(path), null); }
        public Document(string path, string password) { Load(File.ReadAllBytes(path), Office.Ext(path), password); }
        public Document(Stream stream) { Load(Office.ReadAll(stream), "", null); }

        public static void SetGlobalCustomFontsFolders(string folder) => FontFolders.Add(folder);

        /// <summary>A password container is decrypted with NPOI; a wrong or missing password throws.</summary>
        void Load(byte[] bytes, string fileExt, string? openPassword)
        {
            bool sealedFile = Office.IsEncryptedContainer(bytes);
            data = Office.Open(bytes, openPassword, message => new PasswordErrorException(message));
            bool zip = data.Length > 2 && data[0] == 'P' && data[1] == 'K';
            ext = sealedFile || (zip && fileExt == "") ? "docx" : Office.IsOle2(data) ? "doc" : fileExt == "" ? "docx" : fileExt;
        }

        /// <summary>The number of pages of the document as LibreOffice renders it.</summary>
        public int PageCount => new Spire.Pdf.PdfDocument(Pdf()).Pages.Count;

        byte[] Pdf() => pdf ??= Office.Convert(data, ext, "pdf");

        public void Encrypt(string openPassword) => password = openPassword;

        /// <summary>Drops the document's bytes and its rendering.</summary>
        public void Dispose()
        {
            data = Array.Empty<byte>();
            pdf = null;
        }

        public void SaveToFile(string path) => File.WriteAllBytes(path, Bytes(Office.Ext(path)));

        public void SaveToFile(string path, FileFormat format) => File.WriteAllBytes(path, Bytes(Ext(format)));

        public void SaveToFile(Stream stream, FileFormat format)
        {
            byte[] bytes = Bytes(Ext(format));
            stream.Write(bytes, 0, bytes.Length);
        }

        static string Ext(FileFormat format) => format == FileFormat.Doc ? "doc" : format == FileFormat.PDF ? "pdf" : "html";

        /// <summary>The document in the format of the extension target; with a password, its sealed .docx form.</summary>
        byte[] Bytes(string target)
        {
            if (!string.IsNullOrEmpty(password)) return Office.Encrypt(ext == "docx" ? data : Office.Convert(data, ext, "docx"), password);
            if (target == ext) return data;
            return target == "pdf" ? Pdf() : Office.Convert(data, ext, target);
        }
    }
}

namespace Spire.Doc.License
{
    public static class LicenseProvider
    {
        public static void SetLicense(Stream licenseStream) => Office.RefuseLicense();
    }
}
