/*
 * Exercises the document jobs through the classes that do them: search and replace across page
 * texts, mapping edited text onto word boxes for the searchable PDF, block detection, word
 * confidence scoring, settings kept on disk, interface-language selection, page image cleanup and
 * project loading. Most tests build pages in memory from pixel-coordinate word boxes made by W and
 * assert exact outcomes. The PDF, image and project tests write files into folders from TestFiles.
 * The settings test reads and deletes the real settings file under the user's local application
 * data. The PDF test also needs pdftotext on the PATH.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace WelsaTec.OCR.Tests
{
    /// <summary>The window's jobs, through the classes its handlers call, as they call them.</summary>
    public class WindowJobTests
    {
        /// <summary>
        /// Builds a word box in page pixels; Line defaults to 0, so words built without it all
        /// share one line number.
        /// </summary>
        static OcrWord W(string text, double x, double y, double width, double height, int line = 0)
        {
            return new OcrWord { Text = text, X = x, Y = y, Width = width, Height = height, Line = line };
        }

        // FindHit, ReplaceDocument and UndoDocument
        [Fact]
        public void FindHonoursCaseAndWholeWordWithoutOverlaps()
        {
            var page = new OcrPage { Text = "Cat cat CAT concat cat_x cat. aaaa" };
            // The text has "Cat" at 0, "cat" at 4, "CAT" at 8, "cat" inside "concat" at 15,
            // "cat_x" at 19 and "cat." at 25, so the case-sensitive search, with whole words off,
            // keeps 4, 15, 19 and 25.
            Assert.Equal(new[] { 4, 15, 19, 25 }, DocumentSearch.Find(new[] { page }, "cat", true, false).Select(h => h.Start));
            // With case ignored and whole words off, all six positions 0, 4, 8, 15, 19 and 25
            // match.
            Assert.Equal(6, DocumentSearch.Find(new[] { page }, "cat", false, false).Count);
            // The whole-word search drops 15, which has "con" before it, and 19, which has "_"
            // after it, so an underscore counts as part of a word. The trailing "." at 25 does
            // not.
            Assert.Equal(new[] { 0, 4, 8, 25 }, DocumentSearch.Find(new[] { page }, "cat", false, true).Select(h => h.Start));
            // In "aaaa" at 30, the hits are 30 and 32, not 30, 31 and 32, so each search resumes
            // after the end of the previous hit.
            Assert.Equal(new[] { 30, 32 }, DocumentSearch.Find(new[] { page }, "aa", true, false).Select(h => h.Start));
        }

        [Fact]
        public void ReplaceCountsHitsOnEveryPageAndLeavesOthersAlone()
        {
            var first = new OcrPage { Text = "red fish, Red boat, redder" };
            var second = new OcrPage { Text = "blue" };
            var third = new OcrPage { Text = "red" };
            var outside = new OcrPage { Text = "red" };
            // With case ignored and whole words on, "red" and "Red" on the first page and "red" on
            // the third give 3; "redder" is not a whole-word match.
            Assert.Equal(3, DocumentSearch.Replace(new[] { first, second, third }, "red", "green", false, true));
            Assert.Equal("green fish, green boat, redder", first.Text);
            Assert.Equal("blue", second.Text);
            Assert.Equal("green", third.Text);
            // A page that is not in the array passed to Replace keeps its text.
            Assert.Equal("red", outside.Text);

            var accented = new OcrPage { Text = "cafe\u0301 au lait" };
            Assert.Equal(1, DocumentSearch.Replace(new[] { accented }, "caf\u00e9", "tea", false, true));
            Assert.Equal("tea au lait", accented.Text);
        }

        // EditorChanged, then Export to searchable PDF
        [Fact]
        public void ExportWordsKeepsReusesSpreadsOrStacksBoxes()
        {
            var words = new List<OcrWord> { W("alpha", 10, 20, 50, 12), W("beta", 70, 20, 40, 12), W("gamma", 130, 20, 60, 12) };
            var page = new OcrPage { Words = words, Text = "alpha beta gamma", OriginalText = "alpha beta gamma", PixelWidth = 400, PixelHeight = 300 };
            // When Text still equals OriginalText, the very same list instance comes back rather
            // than a copy.
            Assert.Same(words, SearchablePdfWriter.ExportWords(page));

            // The edit keeps three tokens for three boxes, so each token takes the box at its
            // index and the X positions stay 10, 70 and 130.
            page.Text = "alpha bet gamma";
            var same = SearchablePdfWriter.ExportWords(page);
            Assert.Equal(new[] { "alpha", "bet", "gamma" }, same.Select(w => w.Text));
            Assert.Equal(words.Select(w => w.X), same.Select(w => w.X));

            // Five tokens over three boxes: tokens 0, 2 and 4 are expected at the three box X
            // values 10, 70 and 130, so the run of boxes is shared out across the longer text.
            page.Text = "one two three four five";
            var spread = SearchablePdfWriter.ExportWords(page);
            Assert.Equal(5, spread.Count);
            Assert.Equal(10, spread[0].X);
            Assert.Equal(70, spread[2].X);
            Assert.Equal(130, spread[4].X);

            // With no boxes at all, each token is expected at X 8, with Y going from 8 to 83, a
            // step of 75 pixels, on this 400 × 300 page.
            page.Words = new List<OcrWord>();
            page.Text = "one two";
            var stacked = SearchablePdfWriter.ExportWords(page);
            Assert.Equal(new[] { 8.0, 8.0 }, stacked.Select(w => w.X));
            Assert.Equal(new[] { 8.0, 83.0 }, stacked.Select(w => w.Y));
        }

        [Fact]
        public void EditedTextReachesTheSearchablePdf()
        {
            string folder = TestFiles.Folder(), pdf = Path.Combine(folder, "edited.pdf");
            // The drawn image says "Helo world" and the boxes carry the recognised "Helo", while
            // Text holds the correction "Hello world"; only the text layer can supply "Hello".
            var page = new OcrPage { Number = 1, InputPath = TestFiles.Page(Path.Combine(folder, "page.png"), "Helo world"), PixelWidth = 1000, PixelHeight = 600,
                Words = new List<OcrWord> { W("Helo", 60, 85, 70, 30, 1), W("world", 140, 85, 80, 30, 1) }, OriginalText = "Helo world", Text = "Hello world" };
            // The export is given the same image that was drawn for input.
            page.ImagePath = page.InputPath;
            ExportWriter.Save(pdf, "Searchable PDF", new[] { page });
            // "-" makes pdftotext write the extracted text to standard output, which is read whole
            // before the assertion.
            var psi = new System.Diagnostics.ProcessStartInfo("pdftotext", "\"" + pdf + "\" -") { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = System.Diagnostics.Process.Start(psi)) Assert.Contains("Hello", process.StandardOutput.ReadToEnd());
        }

        // EditLayout, then Export
        [Fact]
        public void EditedRegionsTakeTheirWordsInReadingOrder()
        {
            var page = new OcrPage { PixelWidth = 1000, PixelHeight = 1000, Words = new List<OcrWord> {
                W("Top", 100, 100, 60, 20, 1), W("left", 170, 100, 60, 20, 1),
                W("Bottom", 100, 700, 80, 20, 2), W("right", 190, 700, 60, 20, 2),
                W("Stray", 100, 780, 60, 20, 3) } };
            // Both regions are flagged UserEdited. The "Text" region sits lower on the page but
            // has ReadingOrder 1, so the blocks are expected in ReadingOrder, not top-to-bottom.
            page.Regions = new List<OcrRegion> {
                new OcrRegion { ReadingOrder = 1, Type = "Text", X = 50, Y = 650, Width = 500, Height = 100, UserEdited = true },
                new OcrRegion { ReadingOrder = 2, Type = "Heading", X = 50, Y = 50, Width = 500, Height = 100, UserEdited = true } };
            var blocks = LayoutAnalyzer.Analyze(page);
            Assert.Equal(new[] { "Text", "Heading" }, blocks.Select(b => b.Type));
            // The stray word is expected in the nearer "Text" block, as its own line after "Bottom
            // right".
            Assert.Equal(new[] { "Bottom right", "Stray" }, blocks[0].Lines.Select(l => l.Text));
            Assert.Equal(new[] { "Top left" }, blocks[1].Lines.Select(l => l.Text));
        }

        [Fact]
        public void AutomaticLayoutFindsHeaderHeadingTextAndTable()
        {
            // "Company" at Y 20 is expected to become a header and "Overview", at twice the usual
            // 20-pixel height, a heading. "Plain text" is expected to become a body text block.
            var words = new List<OcrWord> { W("Company", 100, 20, 120, 20, 1), W("Overview", 100, 200, 200, 40, 2), W("Plain", 100, 400, 60, 20, 3), W("text", 170, 400, 50, 20, 3) };
            // The middle row's columns drift by more than a line height.
            for (int row = 0; row < 3; row++)
                foreach (int column in new[] { 100, 400, 700 })
                    words.Add(W("R" + row + "C" + column, column + (row == 1 ? 25 : 0), 550 + row * 50, 80, 20, 4 + row));
            // The nine grid cells sit at Y 550, 600 and 650 in three columns, and the middle row
            // is shifted 25 pixels, more than the 20-pixel height, yet the grid is still expected
            // to form one table.
            var blocks = LayoutAnalyzer.Analyze(new OcrPage { PixelWidth = 1000, PixelHeight = 1000, Words = words });
            Assert.Equal(new[] { "Header", "Heading", "Text", "Table" }, blocks.Select(b => b.Type));
            // Reading orders are numbered from 1 in the order the blocks are returned.
            Assert.Equal(new[] { 1, 2, 3, 4 }, blocks.Select(b => b.ReadingOrder));
            // Each of the three grid rows is expected to become one line of the table.
            Assert.Equal(3, blocks[3].Lines.Count);
        }

        // Review suspect words
        [Fact]
        public void AssignScoresByProbeTextAndDistance()
        {
            // Each word is paired with a probe word: the first at the same text shifted 15 pixels,
            // the second at the same place with "CAR", and the third is blank.
            var words = new List<OcrWord> { W("cat", 100, 100, 40, 20), W("cat", 400, 100, 40, 20), W(" ", 700, 100, 40, 20) };
            ConfidenceCalibrator.Assign(words, new List<OcrWord> { W("cat", 115, 100, 40, 20), W("CAR", 400, 100, 40, 20), W("x", 700, 100, 40, 20) });
            // 0.925 = 0.12 + 0.58 × 1.00 + 0.30 × 0.75, matching the text and geometry parts named
            // in the reason string.
            Assert.Equal(0.925, words[0].Confidence, 6);
            Assert.Equal("stability:text=1.00;geometry=0.75;probe=cat", words[0].ConfidenceReason);
            // "cat" against "CAR" gives a text part of 2/3, since two of three letters agree with
            // case ignored, and a geometry part of 1 at the same box.
            Assert.Equal(0.12 + 0.58 * (2.0 / 3) + 0.30, words[1].Confidence, 6);
            // The blank word is expected at 0.01, below any formula result.
            Assert.Equal(0.01, words[2].Confidence, 6);

            var lonely = new List<OcrWord> { W("cat", 100, 100, 40, 20) };
            ConfidenceCalibrator.Assign(lonely, new List<OcrWord>());
            // Without a probe match, the expected 0.12 + 0.30 × 0.85 has no text part and a
            // geometry part of 0.85.
            Assert.Equal(0.12 + 0.30 * 0.85, lonely[0].Confidence, 6);
            Assert.Equal("stability:no-probe-match", lonely[0].ConfidenceReason);
        }

        [Fact]
        public void FallbackTiersFollowTheLookOfTheText()
        {
            // The five texts are an empty one, one with "?", one with U+FFFD, a lone symbol and a
            // plain word, in ascending expected tiers.
            var words = new[] { "", "he?lo", "bad\uFFFD", "§", "word" }.Select(t => W(t, 0, 0, 10, 10)).ToList();
            ConfidenceCalibrator.AssignFallback(words);
            Assert.Equal(new[] { 0.05, 0.25, 0.25, 0.58, 0.76 }, words.Select(w => w.Confidence));
            Assert.All(words, w => Assert.Equal("fallback:glyph-and-token-model", w.ConfidenceReason));
        }

        // SaveProcessingSettings and the language and boxes choices, kept between runs
        static string SettingsFile { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelsaTec", "OCR", "settings.ini"); } }

        [Fact]
        public void SettingsSurviveSaveAndLoad()
        {
            // Removing the file first makes Load return the built-in defaults.
            if (File.Exists(SettingsFile)) File.Delete(SettingsFile);
            var defaults = AppSettings.Load();
            Assert.True(defaults.AutoEnhance && defaults.ShowWordBoxes);
            Assert.Equal("all", defaults.PageRange);
            Assert.Equal(300, defaults.TargetDpi);

            // Every saved value differs from its default, so each one read back proves the round
            // trip.
            new AppSettings { Language = "de", OcrLanguage = "en-US", PageRange = "2-", ShowWordBoxes = false, AutoEnhance = false, BlackWhite = true, TargetDpi = 150, JpegQuality = 75 }.Save();
            var loaded = AppSettings.Load();
            Assert.Equal(new object[] { "de", "en-US", "2-", false, false, true, 150, 75 },
                new object[] { loaded.Language, loaded.OcrLanguage, loaded.PageRange, loaded.ShowWordBoxes, loaded.AutoEnhance, loaded.BlackWhite, loaded.TargetDpi, loaded.JpegQuality });

            // The file includes a line without "=", which is expected to be skipped. It repeats
            // TargetDpi, where the later 150 is expected to win. It also has a value containing
            // "=", which is split only at the first "=" and keeps "C:\a=b".
            File.WriteAllText(SettingsFile, "Language=fr\nno separator here\nTargetDpi=600\nTargetDpi=150\nLastFolder=C:\\a=b\n");
            loaded = AppSettings.Load();
            Assert.Equal("fr", loaded.Language);
            Assert.Equal(150, loaded.TargetDpi);
            Assert.Equal("C:\\a=b", loaded.LastFolder);
            // Removing the file again leaves the defaults for the next run.
            File.Delete(SettingsFile);
        }

        // UiLanguageChanged
        [Fact]
        public void InterfaceLanguageMapsRegionsAndFallsBack()
        {
            try
            {
                // Each pair holds a culture name passed in and the language name expected back;
                // the last pair is a culture with no match.
                foreach (var pair in new[] { new[] { "de-AT", "de" }, new[] { "zh-HK", "zh-TW" }, new[] { "zh-SG", "zh-CN" }, new[] { "pt-PT", "pt-BR" }, new[] { "xx-YY", "en" } })
                {
                    L.Initialize(pair[0]);
                    Assert.Equal(pair[1], L.Language);
                }
                L.Use("de");
                Assert.Equal("Scans in geprüften, wiederverwendbaren Text verwandeln.", L.T("tagline"));
                Assert.Equal("WelsaTec OCR", L.T("app"));
                Assert.Equal("no_such_key", L.T("no_such_key"));
            }
            finally { L.Use("en"); }
        }

        // PreprocessPreviewDialog and Recognize with cleanup
        static Bitmap Turned(float degrees)
        {
            // The page is drawn, rotated about its centre (500, 300) onto a white 1000 × 600
            // canvas, and then disposed; the caller owns the returned bitmap, and the corners
            // rotated outside the canvas are lost.
            using (var page = TestFiles.Draw(1000, 600, "Invoice number 4711 from Welsatec", "Delivered to the harbour"))
            {
                var turned = new Bitmap(1000, 600, PixelFormat.Format24bppRgb);
                using (var g = Graphics.FromImage(turned))
                {
                    g.Clear(Color.White);
                    g.TranslateTransform(500, 300);
                    g.RotateTransform(degrees);
                    g.DrawImage(page, -500, -300, 1000, 600);
                }
                return turned;
            }
        }

        [Fact]
        public void DeskewStraightensATurnedPage()
        {
            using (var turned = Turned(3))
            {
                // The precision argument rounds both values to one decimal place, so the estimate
                // must round to 3.0.
                Assert.Equal(3, OcrPreprocessor.EstimateSkew(turned, CancellationToken.None), 1);
                using (var straight = OcrPreprocessor.Apply(turned, new PreprocessOptions { Deskew = true }, CancellationToken.None))
                    Assert.Equal(0, OcrPreprocessor.EstimateSkew(straight, CancellationToken.None), 1);
                // At 600 DPI with a 300 DPI target, the page is halved. The expected 516 × 326
                // exceeds half of 1000 × 600, which agrees with a canvas grown to hold the page
                // turned by 3° (about 1030 × 652) before halving.
                turned.SetResolution(600, 600);
                using (var halved = OcrPreprocessor.Apply(turned, new PreprocessOptions { Deskew = true, TargetDpi = 300 }, CancellationToken.None))
                    Assert.Equal(new Size(516, 326), halved.Size);
            }
        }

        [Fact]
        public void CropResampleAndBlackWhiteCleanThePage()
        {
            using (var page = TestFiles.Draw(1000, 600, "Invoice number 4711", "Delivered to the harbour", "Signed on arrival"))
            {
                using (var cropped = OcrPreprocessor.Apply(page, new PreprocessOptions { CropWhite = true }, CancellationToken.None))
                {
                    // The ranges allow for font metrics, while requiring that the white margins
                    // around the three drawn lines are removed.
                    Assert.InRange(cropped.Width, 300, 500);
                    Assert.InRange(cropped.Height, 180, 260);
                }
                page.SetResolution(600, 600);
                using (var resampled = OcrPreprocessor.Apply(page, new PreprocessOptions { TargetDpi = 300 }, CancellationToken.None))
                {
                    // 600 DPI to 300 DPI halves 1000 × 600 to 500 × 300, and the result records
                    // 300 DPI.
                    Assert.Equal(new Size(500, 300), resampled.Size);
                    Assert.Equal(300, resampled.HorizontalResolution);
                }
                // A page left as it is, with no document region and nothing to crop, keeps its DPI.
                foreach (var options in new[] { new PreprocessOptions { Perspective = true, TargetDpi = 300 }, new PreprocessOptions { CropWhite = true, TargetDpi = 300 } })
                    using (var blank = TestFiles.Draw(1000, 600))
                    {
                        blank.SetResolution(600, 600);
                        // Even when no document region or content is found, the target DPI still
                        // applies, so 1000 × 600 at 600 DPI becomes 500 × 300.
                        using (var resampled = OcrPreprocessor.Apply(blank, options, CancellationToken.None))
                            Assert.Equal(new Size(500, 300), resampled.Size);
                    }
                using (var bw = OcrPreprocessor.Apply(page, new PreprocessOptions { BlackWhite = true }, CancellationToken.None))
                {
                    var colours = new HashSet<int>();
                    // Sampling every second pixel in each direction reads a quarter of the image,
                    // enough to catch any grey left by the conversion.
                    for (int y = 0; y < bw.Height; y += 2) for (int x = 0; x < bw.Width; x += 2) colours.Add(bw.GetPixel(x, y).ToArgb());
                    // Exactly black and white are expected, both present and nothing else.
                    Assert.Equal(new[] { Color.Black.ToArgb(), Color.White.ToArgb() }.OrderBy(c => c), colours.OrderBy(c => c));
                }
            }
        }

        // OpenProject
        [Fact]
        public void OpenProjectRejectsForeignAndUnknownPackages()
        {
            string folder = TestFiles.Folder(), foreign = Path.Combine(folder, "foreign.uvocr"), future = Path.Combine(folder, "future.uvocr");
            // One package lacks "/project.json" entirely. The other has it, but with Version 3 and
            // an empty page list.
            foreach (var file in new[] { new[] { foreign, "/other.json", "{}" }, new[] { future, "/project.json", "{\"Version\":3,\"Pages\":[]}" } })
                using (var package = Package.Open(file[0], FileMode.Create))
                using (var stream = package.CreatePart(new Uri(file[1], UriKind.Relative), "application/json").GetStream())
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(file[2]);
                    stream.Write(bytes, 0, bytes.Length);
                }
            // Both rejections are expected as InvalidDataException, told apart by their message
            // text.
            Assert.Contains("not a WelsaTec OCR project", Assert.Throws<InvalidDataException>(() => ProjectStore.Load(foreign, folder)).Message);
            Assert.Contains("Unsupported OCR project version", Assert.Throws<InvalidDataException>(() => ProjectStore.Load(future, folder)).Message);
        }
    }
}
