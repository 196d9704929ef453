/*
 * Runs whole recognition jobs end to end. Most tests draw pages with TestFiles, go through
 * CommandLine.Run, and read the written files back, using pdftotext for PDFs and the package
 * reader for DOCX and XLSX. One test drives OcrEngineBroker directly to check cancellation, and
 * another loads a saved project through ProjectStore. The assertions treat exit code 0 as success,
 * 2 as a bad option or an empty page selection, and 3 as a batch with failed items.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace WelsaTec.OCR.Tests
{
    /// <summary>The recognition jobs through CommandLine.Run, on the engine script found beside the exe.</summary>
    public class RecognitionTests
    {
        /// <summary>
        /// Reuses the console capture in CommandLineTests.
        /// </summary>
        static int Run(out string output, out string error, params string[] args) { return CommandLineTests.Run(out output, out error, args); }

        /// <summary>
        /// The - target sends the text to standard output. That output is read to the end before
        /// WaitForExit, so a full pipe cannot stall the child process. With -bbox the output
        /// carries the word boxes that OcrExportsEveryFormat parses.
        /// </summary>
        static string PdfText(string path, string mode = "-raw")
        {
            var psi = new ProcessStartInfo("pdftotext", mode + " \"" + path + "\" -") { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(psi)) { string text = process.StandardOutput.ReadToEnd(); process.WaitForExit(); return text; }
        }

        /// <summary>
        /// DOCX and XLSX files are OPC packages, and this reads a single part, such as the main
        /// document XML, as text.
        /// </summary>
        static string PartText(string path, string part)
        {
            using (var package = Package.Open(path, FileMode.Open, FileAccess.Read))
            using (var reader = new StreamReader(package.GetPart(new Uri(part, UriKind.Relative)).GetStream()))
                return reader.ReadToEnd();
        }

        [Fact]
        public void ListLanguagesPrintsEnglish()
        {
            string output, error;
            Assert.Equal(0, Run(out output, out error, "--list-languages"));
            // Each language line is a tag and a display name separated by a tab.
            Assert.Contains("en-US\tEnglish (United States)", output);
        }

        [Fact]
        public void OcrExportsEveryFormat()
        {
            string folder = TestFiles.Folder();
            string image = TestFiles.Page(Path.Combine(folder, "letter.png"), "Quarterly report", "Harbour warehouse");
            foreach (string format in ExportWriter.Formats)
            {
                // Slashes are removed from the format name to form a file name, and the extension
                // comes from ExportWriter.
                string target = Path.Combine(folder, "out-" + format.Replace("/", "") + ExportWriter.Extension(format)), output, error;
                Assert.Equal(0, Run(out output, out error, "--ocr", image, "--output", target, "--format", format));
                // Each format is read the way it stores text: the XML part for the Office
                // packages, pdftotext for any format with PDF at either end, and the raw file for
                // the rest.
                string text = format == "DOCX" ? PartText(target, "/word/document.xml") :
                    format == "XLSX" ? PartText(target, "/xl/worksheets/sheet1.xml") :
                    format.EndsWith("PDF") || format.StartsWith("PDF") ? PdfText(target) : File.ReadAllText(target);
                Assert.True(text.Contains("Quarterly") && text.Contains("warehouse"), format + ": " + text);
                // Only the PDF formats carry a positioned text layer whose word boxes can be
                // checked.
                if (!format.Contains("PDF")) continue;
                // The invisible words take their glyphs' widths, so each ends before the next begins.
                string boxes = PdfText(target, "-bbox");
                // Takes the xMin or xMax attribute just before the word's element in the -bbox
                // output and parses it with the invariant culture.
                Func<string, string, double> edge = (word, side) => double.Parse(System.Text.RegularExpressions.Regex.Match(boxes, side + "=\"([0-9.]+)\"[^>]*>" + word + "<").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                // Quarterly and report sit on the same line, so the first word's right edge must
                // come before the second word's left edge.
                Assert.True(edge("Quarterly", "xMax") < edge("report", "xMin"), format + ": " + boxes);
            }
        }

        [Fact]
        public void EnhanceFindsTheWordsOfASparsePage()
        {
            string folder = TestFiles.Folder(), output, error;
            string image = TestFiles.Page(Path.Combine(folder, "sparse.jpg"), "Invoice number 4711");
            // With --enhance, the plain-text output must still name the source file and contain
            // the whole line.
            Assert.Equal(0, Run(out output, out error, "--ocr", image, "--output", Path.Combine(folder, "sparse.txt"), "--enhance"));
            string text = File.ReadAllText(Path.Combine(folder, "sparse.txt"));
            Assert.Contains("sparse.jpg", text);
            Assert.Contains("Invoice number 4711", text);
        }

        [Fact]
        public void CleanPageWordsGetTheirConfidenceFromTheProbe()
        {
            string folder = TestFiles.Folder(), output, error;
            string image = TestFiles.Page(Path.Combine(folder, "clean.png"), "Delivery note", "Customer copy");
            Assert.Equal(0, Run(out output, out error, "--ocr", image, "--output", Path.Combine(folder, "clean.json"), "--format", "JSON"));
            var reasons = System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(Path.Combine(folder, "clean.json")), "\"ConfidenceReason\":\"([^\"]*)\"")
                .Cast<System.Text.RegularExpressions.Match>().Select(m => m.Groups[1].Value).ToList();
            // Two lines of two words each give four words. Each word must have matched a probe
            // word with identical text, which the reason shows as text=1.00.
            Assert.Equal(4, reasons.Count);
            Assert.All(reasons, r => Assert.StartsWith("stability:text=1.00", r));
        }

        [Fact]
        public void PagesSelectOneFrameOfTiffAndOnePageOfPdf()
        {
            string folder = TestFiles.Folder(), output, error;
            string tiff = TestFiles.Tiff(Path.Combine(folder, "scan.tif"), "Alpha page", "Bravo page", "Charlie page");
            // --pages 2 on a three-frame TIFF recognizes only the middle frame.
            Assert.Equal(0, Run(out output, out error, "--ocr", tiff, "--output", Path.Combine(folder, "tiff.txt"), "--pages", "2"));
            string text = File.ReadAllText(Path.Combine(folder, "tiff.txt"));
            Assert.Contains("Bravo", text);
            Assert.DoesNotContain("Alpha", text);
            Assert.DoesNotContain("Charlie", text);

            string pdf = TestFiles.Pdf(Path.Combine(folder, "scan.pdf"), "Alpha page", "Bravo page");
            // The range 2- is open at its end, so only the second of two PDF pages is exported.
            // The JSON keeps its original page number and the 480 × 288 point size that TestFiles
            // gives every PDF page.
            Assert.Equal(0, Run(out output, out error, "--ocr", pdf, "--output", Path.Combine(folder, "pdf.json"), "--format", "JSON", "--pages", "2-"));
            var pages = new JavaScriptSerializer().Deserialize<System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>>(File.ReadAllText(Path.Combine(folder, "pdf.json")));
            Assert.Single(pages);
            Assert.Equal(2, Convert.ToInt32(pages[0]["Number"]));
            Assert.Contains("Bravo", (string)pages[0]["Text"]);
            Assert.Equal(480.0, Convert.ToDouble(pages[0]["PageWidthPoints"]));
            Assert.Equal(288.0, Convert.ToDouble(pages[0]["PageHeightPoints"]));
            // A two-page PDF has no page 3, so the empty selection exits 2 with OCR-E104 on the
            // error stream.
            Assert.Equal(2, Run(out output, out error, "--ocr", pdf, "--output", Path.Combine(folder, "none.txt"), "--pages", "3"));
            Assert.Contains("OCR-E104", error);
        }

        // The window's Recognize and Cancel, on the broker with its session cache
        [Fact]
        public void CancelKeepsThePagesAlreadyRecognized()
        {
            string folder = TestFiles.Folder();
            var broker = new OcrEngineBroker();
            string tiff = TestFiles.Tiff(Path.Combine(folder, "scan.tif"), "Alpha page", "Bravo page");
            // A full run into a fresh cache folder returns both TIFF pages in order.
            Assert.Equal(new[] { 1, 2 }, broker.Recognize(tiff, "en-US", Path.Combine(folder, "new"), CancellationToken.None).Select(p => p.Page));
            using (var cancelled = new CancellationTokenSource())
            {
                cancelled.Cancel();
                // A token cancelled before the call makes Recognize throw with no partial pages.
                Assert.Empty(Assert.Throws<OcrCancelledException>(() => broker.Recognize(tiff, "en-US", folder, cancelled.Token)).PartialResults);
            }
            string pdf = TestFiles.Pdf(Path.Combine(folder, "scan.pdf"), "Alpha page", "Bravo page");
            var source = new CancellationTokenSource();
            // Cancels once the second page's cleaned image is written, while that page is recognized.
            System.Threading.Tasks.Task.Run(() => { while (!source.IsCancellationRequested) { if (Directory.GetFiles(folder, "enhanced-*").Length > 1) source.Cancel(); Thread.Sleep(10); } });
            // The finally block cancels the token in every case, which also ends the polling
            // task's loop.
            try
            {
                var partial = Assert.Throws<OcrCancelledException>(() => broker.Recognize(pdf, "en-US", folder, source.Token, new PreprocessOptions { Grayscale = true })).PartialResults;
                // Page 1 finished before the cancel, so it must appear in the partial results with
                // its text and the PDF as its source path.
                Assert.Contains(partial, p => p.Page == 1 && p.Text.Contains("Alpha") && p.SourcePath == pdf);
            }
            finally { source.Cancel(); }
        }

        [Fact]
        public void SavedProjectLoadsTheSamePages()
        {
            string folder = TestFiles.Folder(), output, error;
            string image = TestFiles.Page(Path.Combine(folder, "memo.png"), "Project memo");
            string project = Path.Combine(folder, "memo.uvocr");
            Assert.Equal(0, Run(out output, out error, "--ocr", image, "--output", Path.Combine(folder, "memo.txt"), "--save-project", project));
            // Loading needs a cache folder, where the page image is written back, and the project
            // holds exactly one page.
            var page = Assert.Single(ProjectStore.Load(project, Path.Combine(folder, "cache")));
            // The source path comes back as the bare file name.
            Assert.Equal("memo.png", page.SourcePath);
            Assert.Contains("memo", page.Text);
            // A page that was never edited has the same text as its original text.
            Assert.Equal(page.Text, page.OriginalText);
            Assert.Equal(new[] { "Project", "memo" }, page.Words.Select(w => w.Text));
            Assert.True(page.Words.All(w => w.Width > 0 && w.Line == 1));
            // The restored image matches the source byte for byte, and its pixel width is the 1000
            // that TestFiles draws.
            Assert.Equal(File.ReadAllBytes(image), File.ReadAllBytes(page.ImagePath));
            Assert.Equal(1000, page.PixelWidth);
        }

        [Fact]
        public void BatchFiltersResumesAndReportsFailures()
        {
            string folder = TestFiles.Folder(), input = Path.Combine(folder, "in"), target = Path.Combine(folder, "out"), progress = Path.Combine(folder, "log", "progress.jsonl"), output, error;
            TestFiles.Page(Path.Combine(input, "first.png"), "First letter");
            TestFiles.Page(Path.Combine(input, "nested", "second.png"), "Second letter");
            TestFiles.Page(Path.Combine(input, "draft-skip.png"), "Draft letter");
            File.WriteAllText(Path.Combine(input, "notes.jpg"), "not an image");
            // A recursive, PNG-only run that excludes names containing skip. notes.jpg is plain
            // text with an image extension, and the extension filter leaves it out of this run.
            string[] args = { "--batch", input, "--output-dir", target, "--recursive", "--include-ext", "png", "--exclude-contains", "skip", "--progress-jsonl", progress };
            Assert.Equal(0, Run(out output, out error, args));
            Assert.Contains("First", File.ReadAllText(Path.Combine(target, "first.txt")));
            // The output folder mirrors the input folder's subfolders.
            Assert.Contains("Second", File.ReadAllText(Path.Combine(target, "nested", "second.txt")));
            Assert.False(File.Exists(Path.Combine(target, "draft-skip.txt")));
            Assert.Contains("SUMMARY\tok=2\tfailed=0\ttotal=2", output);

            // With --resume, both finished files are reported on lines starting with SKIP and a
            // tab.
            Assert.Equal(0, Run(out output, out error, args.Concat(new[] { "--resume" }).ToArray()));
            Assert.Equal(2, output.Split('\n').Count(l => l.StartsWith("SKIP\t")));

            // Only notes.jpg is selected now. It cannot be recognized, so the run exits 3 and
            // writes FAIL to the error stream.
            Assert.Equal(3, Run(out output, out error, "--batch", input, "--output-dir", target, "--include-ext", "jpg", "--progress-jsonl", progress));
            Assert.Contains("FAIL\t", error);
            // The progress file is read after all three runs. It must hold a skip event and a
            // failure event naming notes.jpg.
            string[] events = File.ReadAllLines(progress);
            Assert.Contains(events, e => e.Contains("\"event\":\"item-skip\""));
            Assert.Contains(events, e => e.Contains("\"event\":\"item-failed\"") && e.Contains("notes.jpg"));
        }

        [Fact]
        public void WatchRecognizesNewFilesUntilTimeout()
        {
            string folder = TestFiles.Folder(), input = Path.Combine(folder, "in"), target = Path.Combine(folder, "out"), progress = Path.Combine(folder, "watch.jsonl"), output, error;
            TestFiles.Page(Path.Combine(input, "arrival.png"), "Parcel arrival");
            // The file is written before the watch starts and is still recognized, and the watch
            // ends after 2 seconds.
            Assert.Equal(0, Run(out output, out error, "--watch", input, "--output-dir", target, "--watch-seconds", "2", "--progress-jsonl", progress));
            Assert.Contains("Parcel", File.ReadAllText(Path.Combine(target, "arrival.txt")));
            // The last progress event is the stop, with timeout as its message.
            string last = File.ReadAllLines(progress).Last();
            Assert.Contains("\"event\":\"watch-stop\"", last);
            Assert.Contains("\"message\":\"timeout\"", last);
        }

        [Theory]
        [InlineData("OCR-E103", "--language", "xx-XX")]
        [InlineData("Unsupported output format", "--format", "PPTX")]
        [InlineData("OCR-E104", "--pages", "3-1")]
        public void BadOptionsExitTwo(string message, string option, string value)
        {
            string folder = TestFiles.Folder(), output, error;
            string image = TestFiles.Page(Path.Combine(folder, "page.png"), "Short note");
            // Each bad option exits 2, writes its message to the error stream and creates no
            // output file.
            Assert.Equal(2, Run(out output, out error, "--ocr", image, "--output", Path.Combine(folder, "page.txt"), option, value));
            Assert.Contains(message, error);
            Assert.False(File.Exists(Path.Combine(folder, "page.txt")));
        }
    }
}
