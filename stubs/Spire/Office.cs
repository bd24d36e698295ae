// Stand-in for the Spire libraries: the helpers their stand-in classes share. Rendering and
// office formats hand on to LibreOffice and poppler-utils; OOXML password containers are read by
// NPOI and written here.
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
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
                    string output = Path.Combine(dir, "out", "in." + fmt);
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
            // NPOI looks its agile reader up among the loaded assemblies: load NPOI.OOXML first.
            GC.KeepAlive(typeof(NPOI.POIFS.Crypt.Agile.AgileDecryptor));
            var fs = new POIFSFileSystem(new MemoryStream(data));
            Decryptor decryptor = Decryptor.GetInstance(new EncryptionInfo(fs));
            if (!decryptor.VerifyPassword(password)) throw wrongPassword("Invalid password");
            using Stream plain = decryptor.GetDataStream(fs);
            return ReadAll(plain);
        }

        /// <summary>
        /// Writes the OOXML bytes into an agile-encrypted password container (MS-OFFCRYPTO 2.3.4.10:
        /// AES-256, CBC, SHA-512). NPOI 2.7.2 decrypts such containers but cannot write them.
        /// </summary>
        public static byte[] Encrypt(byte[] ooxml, string password)
        {
            byte[] key = RandomNumberGenerator.GetBytes(32), keySalt = RandomNumberGenerator.GetBytes(16);
            byte[] passwordSalt = RandomNumberGenerator.GetBytes(16), verifier = RandomNumberGenerator.GetBytes(16);
            byte[] hash = SHA512.HashData(passwordSalt.Concat(Encoding.Unicode.GetBytes(password)).ToArray());
            for (int i = 0; i < 100000; i++) hash = SHA512.HashData(BitConverter.GetBytes(i).Concat(hash).ToArray());
            byte[] PasswordKey(params byte[] block) => SHA512.HashData(hash.Concat(block).ToArray()).Take(32).ToArray();
            byte[] Iv(params byte[] block) => SHA512.HashData(keySalt.Concat(block).ToArray()).Take(16).ToArray();

            // NPOI misreads a lone segment that does not fill whole AES blocks, so a short package
            // lengthens its zip comment (at the end of a zip) to fill them.
            int pad = (16 - ooxml.Length % 16) % 16;
            if (ooxml.Length < 4096 && pad > 0 && ooxml.Length >= 22 && BitConverter.ToUInt32(ooxml, ooxml.Length - 22) == 0x06054b50)
            {
                ooxml = ooxml.Concat(new byte[pad]).ToArray();
                ooxml[ooxml.Length - pad - 2] = (byte)pad;
            }
            var package = new MemoryStream();
            package.Write(BitConverter.GetBytes((long)ooxml.Length));
            for (int segment = 0; segment * 4096 < ooxml.Length; segment++)
            {
                byte[] chunk = ooxml.Skip(segment * 4096).Take(4096).ToArray();
                package.Write(Aes(key, Iv(BitConverter.GetBytes(segment)), chunk));
            }
            byte[] hmacKey = RandomNumberGenerator.GetBytes(64);
            byte[] hmac = HMACSHA512.HashData(hmacKey, package.ToArray());

            string keyParams = "saltSize=\"16\" blockSize=\"16\" keyBits=\"256\" hashSize=\"64\" cipherAlgorithm=\"AES\" cipherChaining=\"ChainingModeCBC\" hashAlgorithm=\"SHA512\"";
            string xml = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\r\n" +
                "<encryption xmlns=\"http://schemas.microsoft.com/office/2006/encryption\" xmlns:p=\"http://schemas.microsoft.com/office/2006/keyEncryptor/password\">" +
                $"<keyData {keyParams} saltValue=\"{B64(keySalt)}\"/>" +
                $"<dataIntegrity encryptedHmacKey=\"{B64(Aes(key, Iv(0x5f, 0xb2, 0xad, 0x01, 0x0c, 0xb9, 0xe1, 0xf6), hmacKey))}\" encryptedHmacValue=\"{B64(Aes(key, Iv(0xa0, 0x67, 0x7f, 0x02, 0xb2, 0x2c, 0x84, 0x33), hmac))}\"/>" +
                "<keyEncryptors><keyEncryptor uri=\"http://schemas.microsoft.com/office/2006/keyEncryptor/password\">" +
                $"<p:encryptedKey spinCount=\"100000\" {keyParams} saltValue=\"{B64(passwordSalt)}\"" +
                $" encryptedVerifierHashInput=\"{B64(Aes(PasswordKey(0xfe, 0xa7, 0xd2, 0x76, 0x3b, 0x4b, 0x9e, 0x79), passwordSalt, verifier))}\"" +
                $" encryptedVerifierHashValue=\"{B64(Aes(PasswordKey(0xd7, 0xaa, 0x0f, 0x6d, 0x30, 0x61, 0x34, 0x4e), passwordSalt, SHA512.HashData(verifier)))}\"" +
                $" encryptedKeyValue=\"{B64(Aes(PasswordKey(0x14, 0x6e, 0x0b, 0xe7, 0xab, 0xac, 0xd0, 0xd6), passwordSalt, key))}\"/>" +
                "</keyEncryptor></keyEncryptors></encryption>";
            byte[] info = new byte[] { 4, 0, 4, 0, 0x40, 0, 0, 0 }.Concat(Encoding.UTF8.GetBytes(xml)).ToArray();

            var fs = new POIFSFileSystem();
            fs.CreateDocument(new MemoryStream(info), "EncryptionInfo");
            fs.CreateDocument(new MemoryStream(package.ToArray()), "EncryptedPackage");
            var ms = new MemoryStream();
            fs.WriteFileSystem(ms);
            return ms.ToArray();
        }

        /// <summary>AES-CBC with the data padded with zeros to whole blocks.</summary>
        static byte[] Aes(byte[] key, byte[] iv, byte[] data)
        {
            using var aes = System.Security.Cryptography.Aes.Create();
            aes.Key = key;
            return aes.EncryptCbc(data.Concat(new byte[(16 - data.Length % 16) % 16]).ToArray(), iv, PaddingMode.None);
        }

        static string B64(byte[] data) => System.Convert.ToBase64String(data);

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
