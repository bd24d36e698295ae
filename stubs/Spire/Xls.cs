// Stand-in for Spire.XLS: a workbook held as an NPOI workbook; rendering and format changes hand
// on to LibreOffice, password containers to NPOI.
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace Spire.Xls
{
    public enum FileFormat { PDF, Version97to2003 }

    public class ConverterSetting
    {
        public bool SheetFitToPage { get; set; }
    }

    public class Workbook : IDisposable
    {
        // A new workbook takes the kind (.xls or .xlsx) of the first sheet copied into it.
        internal IWorkbook? Book;

        /// <summary>
        /// A new workbook here holds no sheets and no NPOI book until one is loaded or a sheet is
        /// copied in. A new Spire.XLS workbook starts with three sheets.
        /// </summary>
        public Workbook() { Worksheets = new WorksheetsCollection(this); }

        public WorksheetsCollection Worksheets { get; }
        public ConverterSetting ConverterSetting { get; } = new ConverterSetting();
        public string? OpenPassword { get; set; }
        /// <summary>
        /// This stub never reads these folders, whereas Spire.XLS looks up fonts in them when
        /// rendering.
        /// </summary>
        public string[]? CustomFontFileDirectory { get; set; }

        public void LoadFromFile(string path) => Load(File.ReadAllBytes(path));

        public void LoadFromStream(Stream stream) => Load(Office.ReadAll(stream));

        /// <summary>OpenPassword opens an encrypted book; a wrong or missing one throws.</summary>
        void Load(byte[] data)
        {
            Book = WorkbookFactory.Create(new MemoryStream(data), OpenPassword, false);
            Worksheets.Reset();
        }

        internal IWorkbook EnsureBook(IWorkbook kind) => Book ??= kind is HSSFWorkbook ? new HSSFWorkbook() : new XSSFWorkbook();

        public Worksheet CreateEmptySheet() => Worksheets.Add();

        /// <summary>Drops the open password and the sheets' protection.</summary>
        public void UnProtect()
        {
            OpenPassword = null;
            foreach (var sheet in Worksheets.Sheets) if (sheet.Protect) sheet.ProtectSheet(null);
        }

        public void SaveToStream(Stream stream, FileFormat format)
        {
            if (ConverterSetting.SheetFitToPage)
            {
                foreach (var sheet in Worksheets.Sheets)
                {
                    sheet.FitToPage = true;
                    sheet.PrintSetup.FitWidth = 1;
                    sheet.PrintSetup.FitHeight = 1;
                }
            }
            byte[] bytes = format == FileFormat.PDF ? Office.Convert(Native(), NativeExt, "pdf") : Legacy();
            stream.Write(bytes, 0, bytes.Length);
        }

        public void SaveToFile(string path) => Write(path, Office.Ext(path) == "xls");

        public void SaveToFile(string path, FileFormat format) => Write(path, format == FileFormat.Version97to2003);

        /// <summary>With an open password the book is written as a sealed .xlsx, whatever the format.</summary>
        void Write(string path, bool legacy)
        {
            if (!string.IsNullOrEmpty(OpenPassword)) File.WriteAllBytes(path, Office.Encrypt(Ooxml(), OpenPassword));
            else File.WriteAllBytes(path, legacy ? Legacy() : Ooxml());
        }

        string NativeExt => Book is HSSFWorkbook ? "xls" : "xlsx";

        byte[] Native()
        {
            var ms = new MemoryStream();
            Book!.Write(ms, true);
            return ms.ToArray();
        }

        byte[] Ooxml() => NativeExt == "xlsx" ? Native() : Office.Convert(Native(), "xls", "xlsx");

        byte[] Legacy() => NativeExt == "xls" ? Native() : Office.Convert(Native(), "xlsx", "xls");

        public void Dispose() => Book?.Close();
    }

    public class WorksheetsCollection
    {
        readonly Workbook owner;
        readonly List<Worksheet> list = new List<Worksheet>();

        internal WorksheetsCollection(Workbook owner) { this.owner = owner; }

        public int Count => list.Count;

        public Worksheet this[int index] => list[index];

        internal IEnumerable<ISheet> Sheets => list.Where(w => w.Sheet != null).Select(w => w.Sheet!);

        internal void Reset()
        {
            list.Clear();
            for (int i = 0; i < owner.Book!.NumberOfSheets; i++) list.Add(new Worksheet(owner, owner.Book.GetSheetAt(i)));
        }

        internal Worksheet Add()
        {
            ISheet? sheet = owner.Book?.CreateSheet(UniqueName(owner.Book, "Sheet" + (list.Count + 1)));
            var worksheet = new Worksheet(owner, sheet);
            list.Add(worksheet);
            return worksheet;
        }

        public void Clear()
        {
            while (owner.Book != null && owner.Book.NumberOfSheets > 0) owner.Book.RemoveSheetAt(0);
            list.Clear();
        }

        internal static string UniqueName(IWorkbook book, string name)
        {
            string unique = name;
            for (int n = 2; book.GetSheet(unique) != null; n++) unique = name + " (" + n + ")";
            return unique;
        }
    }

    public class Worksheet
    {
        readonly Workbook owner;
        internal ISheet? Sheet;

        internal Worksheet(Workbook owner, ISheet? sheet)
        {
            this.owner = owner;
            Sheet = sheet;
        }

        /// <summary>Replaces this sheet with a copy of the source sheet, in the same place.</summary>
        public void CopyFrom(Worksheet source)
        {
            IWorkbook book = owner.EnsureBook(source.Sheet!.Workbook);
            int index = book.NumberOfSheets;
            if (Sheet != null)
            {
                index = book.GetSheetIndex(Sheet);
                book.RemoveSheetAt(index);
            }
            string name = WorksheetsCollection.UniqueName(book, source.Sheet.SheetName);
            source.Sheet.CopyTo(book, name, true, true);
            book.SetSheetOrder(name, index);
            Sheet = book.GetSheet(name);
        }
    }
}

namespace Spire.Xls.License
{
    public static class LicenseProvider
    {
        public static void SetLicense(Stream licenseStream) => Office.RefuseLicense();
    }
}
