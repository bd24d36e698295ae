/*
 * Runs the program's entry point by reflection and checks exit codes and the console failure
 * markers for bad arguments. It also checks with a table of cases how PdfUtil.GetPage parses
 * page-list strings.
 */
using Xunit;

namespace PdfOfficeConvert.Tests
{
    public class ProgramTests
    {
        static (int Result, string Output) Main(params string[] args)
        {
            // An empty standard input means any read by the program ends at once instead of
            // waiting.
            Console.SetIn(new StringReader(""));
            // The entry point takes the argument array as its single parameter, and its boxed
            // return value is the exit code.
            return Fixtures.Capture(() => (int)typeof(Program).Assembly.EntryPoint!.Invoke(null, new object[] { args })!);
        }

        [Fact]
        public void UnknownModelFailsTheInit()
        {
            var (result, output) = Main("-m", "nosuch", "-i", "a", "-o", "b");
            Assert.Equal(-1, result);
            Assert.Contains("[jx fail]Init Fail,Check Model Args", output);
        }

        [Fact]
        public void MissingInputFailsToParse()
        {
            var (result, output) = Main("-m", "pdf2pdf", "-o", "b");
            Assert.Equal(-1, result);
            Assert.Contains("[jx fail]Failed to parse command line arguments.", output);
        }

        /// <summary>
        /// Cases cover reversed ranges counting upward, semicolons and full-width commas as
        /// separators, blank and non-numeric items dropped, duplicates kept, and open-ended ranges
        /// yielding nothing.
        /// </summary>
        [Theory]
        [InlineData("3,1", new[] { 3, 1 })]
        [InlineData("2-4", new[] { 2, 3, 4 })]
        [InlineData("7-5", new[] { 5, 6, 7 })]
        [InlineData("1;2，3", new[] { 1, 2, 3 })]
        [InlineData("1,,x,3", new[] { 1, 3 })]
        [InlineData("3,1-3", new[] { 3, 1, 2, 3 })]
        [InlineData("5-", new int[0])]
        [InlineData("", new int[0])]
        public void GetPageRules(string pages, int[] expected)
        {
            Assert.Equal(expected, PdfUtil.GetPage(pages));
        }
    }
}
