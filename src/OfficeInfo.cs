/*
 * Opens Excel, Word and PowerPoint files, possibly password protected, to print their page counts,
 * and writes unprotected copies of PowerPoint and Excel files. Each public instance method logs
 * the count or does its save and returns 0. On any exception it logs the message at failure level
 * and returns -1. Counts are printed as Pagenum: followed by the number of worksheets, document
 * pages or slides. Word files go through OpenSpireDoc, which falls back to decrypting the file
 * with NPOI when Spire.Doc cannot open it.
 */
using Spire.Doc;
using System;
using System.IO;
using Spire.Presentation;

namespace PdfOfficeConvert
{
    public class OfficeInfo
    {
        public OfficeInfo() { }

        public int PrintExcelInfo(string input, string password)
        {
            try
            {
                JxLog.LogPrint(JxLog.LogType.JX_DEBUG, "Open Init");
                Spire.Xls.Workbook workbook = new Spire.Xls.Workbook();
                PdfUtil.InitExcelFonts(workbook);

                if (password.Length > 0)
                {
                    // OpenPassword is set before LoadFromFile because the load is what uses it.
                    workbook.OpenPassword = password;
                    workbook.LoadFromFile(input);
                }
                else
                {
                    workbook.LoadFromFile(input);
                }

                // For a workbook the reported page count is the number of worksheets, the same
                // unit that Excel2Pdf's page list selects.
                JxLog.LogPrint(JxLog.LogType.JX_LOG, "Pagenum:" + workbook.Worksheets.Count.ToString());
                return 0;

            }
            catch (Exception e)
            {
                JxLog.LogPrint(JxLog.LogType.JX_FAIL, e.Message);
                return -1;
            }
        }

        public int PrintWordInfo(string input, string password)
        {
            try
            {
                JxLog.LogPrint(JxLog.LogType.JX_DEBUG, "Open Init");

                Document doc = OpenSpireDoc(input, password);
                JxLog.LogPrint(JxLog.LogType.JX_LOG, "Pagenum:" + doc.PageCount.ToString());
                return 0;

            }
            catch (Exception e)
            {
                JxLog.LogPrint(JxLog.LogType.JX_FAIL, e.Message);
                return -1;
            }
        }

        /// <summary>
        /// Unlike the instance methods, this one returns a loaded Document or throws, leaving error
        /// handling to the caller.
        /// </summary>
        public static Document OpenSpireDoc(String path, String password)
        {
            try
            {
                if (password.Length == 0)
                {
                    return new Document(path);
                }
                else
                {
                    return new Document(path, password);
                }
            }
            catch (Spire.Doc.PasswordErrorException e)
            {
                // A wrong password that Spire.Doc itself detects is rethrown with the same
                // exception type, so it bypasses the NPOI fallback below.
                throw new Spire.Doc.PasswordErrorException(e.Message);
            }
            catch (Exception)
            {
                using Stream stream = new FileStream(path, FileMode.Open, FileAccess.Read);
                
                // Any other load failure leads here. A zero-length file is reported directly
                // instead of being handed to the compound-file parser.
                if (stream.Length == 0)
                    throw new Exception("empty file");

                // The file is read as an OLE compound file carrying encryption info and an
                // encrypted package, the container Office uses for password-protected OOXML files.
                NPOI.POIFS.FileSystem.POIFSFileSystem fileSystem = new NPOI.POIFS.FileSystem.POIFSFileSystem(stream);
                NPOI.POIFS.Crypt.EncryptionInfo encryptionInfo = new NPOI.POIFS.Crypt.EncryptionInfo(fileSystem);
                NPOI.POIFS.Crypt.Decryptor decryptor = NPOI.POIFS.Crypt.Decryptor.GetInstance(encryptionInfo);
                // This check runs even when password is empty, so an empty password is also tested
                // against the encryption info.
                if (decryptor.VerifyPassword(password))
                {
                    // The decrypted stream is parsed as a .docx package, so this path only yields
                    // OOXML Word documents.
                    NPOI.XWPF.UserModel.XWPFDocument doc = new NPOI.XWPF.UserModel.XWPFDocument(decryptor.GetDataStream(fileSystem));
                    MemoryStream memoryStream = new MemoryStream();
                    // The decrypted document is written back to memory so Spire.Doc can load it
                    // without the password. Write closes the stream and leaves it at its end, so
                    // its bytes are handed on in a fresh stream positioned at 0.
                    doc.Write(memoryStream);
                    return new Document(new MemoryStream(memoryStream.ToArray()));
                }
                else
                {
                    // A rejected password is reported as a plain Exception, unlike the Spire.Doc
                    // password error rethrown above.
                    throw new Exception("Invalid password");
                }
            }
        }

        public int PrintPPTInfo(string input, string password)
        {
            try
            {
                JxLog.LogPrint(JxLog.LogType.JX_DEBUG, "Open Init");
                Spire.Presentation.Presentation presentation = new Spire.Presentation.Presentation();
                PdfUtil.InitPptFonts(presentation);

                if (password.Length > 0)
                {
                    presentation.LoadFromFile(input, password);
                }
                else
                {
                    presentation.LoadFromFile(input);
                }

                JxLog.LogPrint(JxLog.LogType.JX_LOG, "Pagenum:" + presentation.Slides.Count.ToString());
                return 0;

            }
            catch (Exception e)
            {
                JxLog.LogPrint(JxLog.LogType.JX_FAIL, e.Message);
                return -1;
            }
        }

        /// <summary>
        /// Loads the presentation with its password if one is given, removes encryption and saves
        /// the result to output.
        /// </summary>
        public int DecryptPPT(string input, string output, string password)
        {
            try
            {
                JxLog.LogPrint(JxLog.LogType.JX_DEBUG, "Open Init");
                Presentation presentation = new Presentation();
                PdfUtil.InitPptFonts(presentation);

                if (password.Length > 0)
                {
                    presentation.LoadFromFile(input, password);
                }
                else
                {
                    presentation.LoadFromFile(input);
                }

                presentation.RemoveEncryption();
                // FileFormat.Auto leaves the output format to Spire.Presentation rather than
                // fixing it here.
                presentation.SaveToFile(output, Spire.Presentation.FileFormat.Auto);

                JxLog.LogPrint(JxLog.LogType.JX_DEBUG, "Decrypt Success");
                return 0;

            }
            catch (Exception e)
            {
                JxLog.LogPrint(JxLog.LogType.JX_FAIL, e.Message);
                return -1;
            }
        }

        /// <summary>
        /// Follows the same flow for workbooks: the password opens the file, and UnProtect is
        /// called before saving to output.
        /// </summary>
        public int DecryptExcel(string input, string output, string password)
        {
            try
            {
                JxLog.LogPrint(JxLog.LogType.JX_DEBUG, "Open Init");
                Spire.Xls.Workbook workbook = new Spire.Xls.Workbook();
                PdfUtil.InitExcelFonts(workbook);

                if (password.Length > 0)
                {
                    workbook.OpenPassword = password;
                    workbook.LoadFromFile(input);
                }
                else
                {
                    workbook.LoadFromFile(input);
                }

                workbook.UnProtect();
                workbook.SaveToFile(output);

                JxLog.LogPrint(JxLog.LogType.JX_DEBUG, "Decrypt Success");
                return 0;

            }
            catch (Exception e)
            {
                JxLog.LogPrint(JxLog.LogType.JX_FAIL, e.Message);
                return -1;
            }
        }
  

    }
}
