/*
 * Holds the command-line options parsed by the CommandLine library. These are the operation to run
 * (Model), the input and output paths, and an optional page list, watermark text, passwords and an
 * extra option string.
 */
using CommandLine;

namespace PdfOfficeConvert
{
    public class Options
    {
        /// <summary>
        /// Every property starts as an empty string rather than null.
        /// </summary>
        public Options()
        {
            this.Model = "";
            this.Input = "";
            this.Output = "";
            this.PageList = "";
            this.WaterMark = "";
            this.DecryptPassword = "";
            this.EncryptPassword = "";
            this.AddOption = "";
        }

        /// <summary>
        /// Model defaults to pdf2excel when -m is not given, and the help text lists the model
        /// names.
        /// </summary>
        [Option('m', "model", Required = false, Default = "pdf2excel",
            HelpText = "Model(pdf2excel or pdf2ppt or pdf2html or pdf2pdf " +
            "or word2pdf or word2html or excel2pdf or ppt2pdf or excelinfo " +
            "or wordinfo or pptinfo or pptdec or exceldec or docxtodoc or " +
            "pptxtoppt or xlsxtoxls or pdfsplit or pdfmerge or pdfeximage or pdfstamp)")]
        public string Model { get; set; }

        [Option('i', "input", Required = true, HelpText = "Intput File Name")]
        public string Input { get; set; }

        [Option('o', "output", Required = true, HelpText = "Output File Name")]
        public string Output { get; set; }

        [Option('p', "pagenum", Required = false, HelpText = "Page list")]
        public string PageList { get; set; }

        [Option('w', "watermark", Required = false, HelpText = "Water Mark Text")]
        public string WaterMark { get; set; }

        /// <summary>
        /// The long names are spelled decrpty and encrpty, so those spellings are what the command
        /// line must use.
        /// </summary>
        [Option('d', "decrpty", Required = false, HelpText = "Decrpty Password")]
        public string DecryptPassword { get; set; }

        [Option('e', "encrpty", Required = false, HelpText = "Encrpty Password")]
        public string EncryptPassword { get; set; }

        [Option('a', "addopt", Required = false, HelpText = "Add Option")]
        public string AddOption { get; set; }

    }
}
