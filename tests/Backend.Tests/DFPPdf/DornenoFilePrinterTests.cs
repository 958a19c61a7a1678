/*
 * Drives DornenoFilePrinter over a temporary source folder and checks the PDFs it writes and the
 * events it raises. Each test instance gets its own root folder with a src subfolder; Dispose
 * deletes the whole root afterwards. PrintFolder creates a print job for the folder, starts it and
 * polls IsRunning every 200 ms until it ends. Events are collected as "type filename" strings so
 * their order can be compared.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using DFPPDF;
using Xunit;

namespace Backend.Tests.DFPPdf
{
    public class DornenoFilePrinterTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps parallel or repeated tests from sharing files.
        /// </summary>
        private readonly string m_sRoot = Path.Combine(Path.GetTempPath(), "dfppdf-test-" + Guid.NewGuid().ToString("N"));
        private readonly List<string> m_Events = new List<string>();

        private string Source => Path.Combine(m_sRoot, "src");
        private string Target => Path.Combine(m_sRoot, "tgt");

        public DornenoFilePrinterTests()
        {
            Directory.CreateDirectory(Source);
        }

        public void Dispose()
        {
            // Cleanup errors are ignored so they cannot fail a test.
            try { Directory.Delete(m_sRoot, true); } catch { }
        }

        private void PrintFolder(string sSeparator)
        {
            var printer = new DornenoFilePrinter(Source, Target, m_sRoot);
            printer.Printer = DornenoFilePrinter.GetDefaultPrinterType();
            printer.OriginalExtensionSeparator = sSeparator;
            // Events are added under a lock; the test reads m_Events only after printing has
            // finished.
            printer.OnPrinterEvent += (type, args) => { lock (m_Events) m_Events.Add(type + " " + args.Filename); };
            printer.CreatPrintingJob();
            printer.StartPrinting();
            while (printer.IsRunning())
                Thread.Sleep(200);
        }

        // J13
        [Fact]
        public void FolderIsPrintedToPdfAndEmptyFileIsReported()
        {
            File.WriteAllText(Path.Combine(Source, "page.html"), "<h1>Heading</h1><p>Text</p>");
            File.WriteAllText(Path.Combine(Source, "empty.txt"), "");

            // With "." the target name is the full source name plus .pdf, here page.html.pdf.
            PrintFolder(".");

            // the whole page, its first block too (poppler's pdftotext, .ci/services/poppler.sh)
            var pdftotext = Process.Start(new ProcessStartInfo("pdftotext", "\"" + Path.Combine(Target, "page.html.pdf") + "\" -") { UseShellExecute = false, RedirectStandardOutput = true });
            // pdftotext writes to stdout ("-"). Splitting on newlines and form feeds, dropping
            // empty entries and joining with spaces turns the page into "Heading Text".
            Assert.Equal("Heading Text", string.Join(" ", pdftotext.StandardOutput.ReadToEnd().Split(new[] { '\n', '\f' }, StringSplitOptions.RemoveEmptyEntries)));
            // The empty file is reported and deleted before the HTML page finishes converting.
            Assert.Equal(new[] { "EmptyFileDeleted empty.txt", "ConversionCompleted page.html" }, m_Events);
        }

        [Fact]
        public void SeparatorJoinsNameAndOriginalExtension()
        {
            File.WriteAllText(Path.Combine(Source, "page.html"), "<html><body><p>Page</p></body></html>");

            PrintFolder("_");

            // With "_" the original extension is joined to the name, so page.html becomes
            // page_html.pdf, the only file in the target.
            Assert.Equal(new[] { "page_html.pdf" }, Array.ConvertAll(Directory.GetFiles(Target), Path.GetFileName));
        }

        [Fact]
        public void MissingPrinterGivesConversionError()
        {
            string sNote = Path.Combine(Source, "note.txt");
            File.WriteAllText(sNote, "A short note to print.");
            var printer = new DornenoFilePrinter();
            // Points the printer at a path where no program exists.
            printer.Printer = Path.Combine(m_sRoot, "no-libreoffice");
            printer.OnPrinterEvent += (type, args) => m_Events.Add(type + " " + args.Filename);

            // No target folder was created, and SaveAsPDF must fail without writing note.pdf.
            bool bSaved = printer.SaveAsPDF(sNote, Path.Combine(Target, "note.pdf"));

            Assert.False(bSaved);
            Assert.Equal(new[] { "ConversionError note.txt" }, m_Events);
            Assert.False(File.Exists(Path.Combine(Target, "note.pdf")));
        }
    }
}
