// Stand-in for the Spire libraries: the helpers their stand-in classes share. Rendering and
// office formats hand on to LibreOffice and poppler-utils; OOXML password containers to NPOI.
using System.Diagnostics;
using NPOI.POIFS.Crypt;
using NPOI.POIFS.FileSystem;

namespace Spire
{
    internal static class Office
    {
        static readonly object SofficeLock = new object();
        static readonly string Profile = Path.Combine(Path.GetTempPath(), "spire-stub-soffice-profile");

        /// <summary>
        /// Converts the bytes of a file of the extension ext with LibreOffice into the format fmt
        /// ("pdf", "docx", "xls" ...), one soffice at a time, and returns the converted bytes.
        /// </summary>
        public static byte[] Convert(byte[] data, string ext, string fmt, string? infilter = null)
        {
            lock (SofficeLock)
            {
                return WithTempDir(dir =>
                {
                    string input = Path.Combine(dir, "in." + ext);
                    File.WriteAllBytes(input, data);
                    var args = new List<string> { "-env:UserInstallation=file://" + Profile, "--headless" };
                    if (infilter != null) args.Add("--infilter=" + infilter);
                    args.AddRange(new[] { "--convert-to", fmt, "--outdir", Path.Combine(dir, "out"), input });
                    Run("soffice", args);
                    string output = Path.Combine(dir, "out", "in." + fmt.Split(':')[0]);
                    if (!File.Exists(output)) throw new InvalidOperationException("LibreOffice could not convert the file to " + fmt);
                    return File.ReadAllBytes(output);
                });
            }
        }

        /// <summary>Runs a tool on a scratch folder holding in.pdf and returns the file it wrote.</summary>
        public static byte[] PdfTool(byte[] pdf, string tool, string output, params string[] args)
        {
            return WithTempDir(dir =>
            {
                File.WriteAllBytes(Path.Combine(dir, "in.pdf"), pdf);
                Run(tool, args.Select(a => a.StartsWith("-") ? a : Path.Combine(dir, a)));
                return File.ReadAllBytes(Path.Combine(dir, output));
            });
        }

        static T WithTempDir<T>(Func<string, T> work)
        {
            string dir = Directory.CreateTempSubdirectory("spire-stub-").FullName;
            try { return work(dir); }
            finally { Directory.Delete(dir, true); }
        }

        static void Run(string tool, IEnumerable<string> args)
        {
            var info = new ProcessStartInfo(tool) { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string a in args) info.ArgumentList.Add(a);
            using Process process = Process.Start(info)!;
            var stdout = process.StandardOutput.ReadToEndAsync();
            string stderr = process.StandardError.ReadToEnd();
            process.WaitForExit();
            stdout.Wait();
            if (process.ExitCode != 0) throw new InvalidOperationException(tool + " failed: " + stderr);
        }

        public static byte[] ReadAll(Stream stream)
        {
            if (stream.CanSeek) stream.Position = 0;
            var ms = new MemoryStream();
            stream.CopyTo(ms);
            return ms.ToArray();
        }

        /// <summary>True for an OLE2 compound file: a legacy binary document or a password container.</summary>
        public static bool IsOle2(byte[] data) =>
            data.Length > 8 && data[0] == 0xD0 && data[1] == 0xCF && data[2] == 0x11 && data[3] == 0xE0;

        public static bool IsEncryptedContainer(byte[] data)
        {
            if (!IsOle2(data)) return false;
            var fs = new POIFSFileSystem(new MemoryStream(data));
            return fs.Root.HasEntry("EncryptionInfo");
        }

        /// <summary>Decrypts an OOXML password container; a wrong password throws wrongPassword's result.</summary>
        public static byte[] Decrypt(byte[] data, string password, Func<string, Exception> wrongPassword)
        {
            var fs = new POIFSFileSystem(new MemoryStream(data));
            Decryptor decryptor = Decryptor.GetInstance(new EncryptionInfo(fs));
            if (!decryptor.VerifyPassword(password)) throw wrongPassword("Invalid password");
            using Stream plain = decryptor.GetDataStream(fs);
            return ReadAll(plain);
        }

        /// <summary>Writes the OOXML bytes into an agile-encrypted password container.</summary>
        public static byte[] Encrypt(byte[] ooxml, string password)
        {
            var fs = new POIFSFileSystem();
            Encryptor encryptor = new EncryptionInfo(EncryptionMode.Agile).Encryptor;
            encryptor.ConfirmPassword(password);
            using (Stream os = encryptor.GetDataStream(fs))
            {
                os.Write(ooxml, 0, ooxml.Length);
            }
            var ms = new MemoryStream();
            fs.WriteFileSystem(ms);
            return ms.ToArray();
        }

        /// <summary>
        /// The bytes of a loaded document in their plain form: a password container is decrypted
        /// (a missing password counts as wrong).
        /// </summary>
        public static byte[] Open(byte[] data, string? password, Func<string, Exception> wrongPassword)
        {
            return IsEncryptedContainer(data) ? Decrypt(data, password ?? "", wrongPassword) : data;
        }

        /// <summary>Writes a document's OOXML bytes, in a password container when a password is set.</summary>
        public static byte[] Seal(byte[] ooxml, string? password) =>
            string.IsNullOrEmpty(password) ? ooxml : Encrypt(ooxml, password);

        public static string Ext(string path) => Path.GetExtension(path).TrimStart('.').ToLowerInvariant();

        /// <summary>Refuses every licence key: the licence check stays in force.</summary>
        public static void RefuseLicense() =>
            throw new InvalidOperationException("The Spire stand-in accepts no licence key.");
    }
}
