using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace WelsaTec.OCR
{
    /// <summary>
    /// Builds a second, enhanced copy of a page and scores each primary word by how well the
    /// recognition of that copy agrees with it.
    /// </summary>
    internal static class ConfidenceCalibrator
    {
        internal static string CreateProbe(string imagePath, string cacheFolder, System.Threading.CancellationToken token)
        {
            string result = System.IO.Path.Combine(cacheFolder, "confidence-probe-" + Guid.NewGuid().ToString("N") + ".png");
            using (var source = new Bitmap(imagePath))
            using (var probe = OcrPreprocessor.Apply(source, new PreprocessOptions { AutoEnhance = true, Grayscale = true, Denoise = true }, token))
                probe.Save(result, ImageFormat.Png);
            return result;
        }

        /// <summary>
        /// Changes each primary word in place. Each word is paired with the nearest probe word by
        /// centre distance, so one probe word can serve several primary words. A primary word 40
        /// wide and 20 high gets a scale of max(12, 40 × 1.5) = 60. If its match is 15 away,
        /// geometry is 1 − 15/60 = 0.75, and an exact text match gives 0.12 + 0.58 + 0.30 × 0.75 =
        /// 0.925.
        /// </summary>
        internal static void Assign(IList<OcrWord> primary, IList<OcrWord> probe)
        {
            primary = primary ?? new List<OcrWord>();
            probe = probe ?? new List<OcrWord>();
            foreach (var word in primary)
            {
                // Scans every probe word for each primary word, so the cost grows with primary
                // count times probe count.
                var match = probe.Where(p => p != null).OrderBy(p => Distance(word, p)).FirstOrDefault();
                // With no probe words, a distance of 9 is used, so geometry stays above zero. Text
                // similarity is zero in that case, and the reason string records the missing
                // match.
                double distance = match == null ? 9 : Distance(word, match);
                // The floor of 12 keeps very small words from dropping to zero geometry after a
                // few pixels of drift.
                double geometry = Math.Max(0, 1 - distance / Math.Max(12, Math.Max(word.Width, word.Height) * 1.5));
                double text = match == null ? 0 : Similarity(word.Text, match.Text);
                double confidence = 0.12 + (0.58 * text) + (0.30 * geometry);
                // Blank words are forced to the bottom. The clamp below then lifts them to 0.01,
                // so no word is ever stored at exactly 0 or 1.
                if (string.IsNullOrWhiteSpace(word.Text)) confidence = 0;
                word.Confidence = Math.Max(0.01, Math.Min(0.99, confidence));
                word.ConfidenceReason = match == null ? "stability:no-probe-match" : "stability:text=" + text.ToString("0.00") + ";geometry=" + geometry.ToString("0.00") + ";probe=" + (match.Text ?? "");
            }
        }

        /// <summary>
        /// Used when no probe pass is available. It sets a fixed tier by the look of the text:
        /// blank 0.05, a replacement or question mark 0.25, a lone symbol 0.58, otherwise 0.76.
        /// </summary>
        internal static void AssignFallback(IList<OcrWord> words)
        {
            foreach (var word in words ?? new List<OcrWord>())
            {
                string text = word.Text ?? "";
                double confidence = string.IsNullOrWhiteSpace(text) ? 0.05 : (text.IndexOf('�') >= 0 || text.IndexOf('?') >= 0 ? 0.25 : (text.Length == 1 && !char.IsLetterOrDigit(text[0]) ? 0.58 : 0.76));
                word.Confidence = confidence;
                word.ConfidenceReason = "fallback:glyph-and-token-model";
            }
        }

        private static double Distance(OcrWord a, OcrWord b)
        {
            // Compares box centres, so boxes of different size that share a centre count as
            // distance 0.
            double ax = a.X + a.Width / 2d, ay = a.Y + a.Height / 2d;
            double bx = b.X + b.Width / 2d, by = b.Y + b.Height / 2d;
            return Math.Sqrt((ax - bx) * (ax - bx) + (ay - by) * (ay - by));
        }

        /// <summary>
        /// Returns one minus the edit distance divided by the longer length, after trimming and
        /// ignoring case. For example, "cat" and "CAR" differ by one edit out of 3, giving about
        /// 0.667. Two empty strings count as identical.
        /// </summary>
        private static double Similarity(string a, string b)
        {
            a = (a ?? "").Trim().ToUpperInvariant(); b = (b ?? "").Trim().ToUpperInvariant();
            if (a == b) return 1;
            int d = Math.Max(a.Length, b.Length); if (d == 0) return 1;
            var grid = new int[a.Length + 1, b.Length + 1];
            for (int i = 0; i <= a.Length; i++) grid[i, 0] = i;
            for (int j = 0; j <= b.Length; j++) grid[0, j] = j;
            for (int i = 1; i <= a.Length; i++) for (int j = 1; j <= b.Length; j++)
                grid[i, j] = Math.Min(Math.Min(grid[i - 1, j] + 1, grid[i, j - 1] + 1), grid[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            return Math.Max(0, 1 - ((double)grid[a.Length, b.Length] / d));
        }
    }

    internal sealed class SearchHit { public OcrPage Page { get; set; } public int Start { get; set; } public int Length { get; set; } }

    internal static class DocumentSearch
    {
        /// <summary>
        /// Hits on a page never overlap, because the scan resumes after the end of each found
        /// match, even when that match was rejected as not a whole word.
        /// </summary>
        internal static List<SearchHit> Find(IEnumerable<OcrPage> pages, string query, bool matchCase, bool wholeWord)
        {
            var hits = new List<SearchHit>();
            if (string.IsNullOrEmpty(query) || pages == null) return hits;
            // Matching uses the current culture, so the match rules can differ from machine to
            // machine.
            var comparison = matchCase ? StringComparison.CurrentCulture : StringComparison.CurrentCultureIgnoreCase;
            foreach (var page in pages)
            {
                string text = page == null ? "" : (page.Text ?? "");
                int index = 0;
                while (index <= text.Length - query.Length)
                {
                    int found = text.IndexOf(query, index, comparison);
                    if (found < 0) break;
                    // The match can be longer or shorter than the query, as with a soft hyphen or
                    // a decomposed accent, so its length is the shortest text that compares equal.
                    int length = 1;
                    while (length < text.Length - found && string.Compare(text.Substring(found, length), query, comparison) != 0) length++;
                    if (!wholeWord || (Boundary(text, found - 1) && Boundary(text, found + length)))
                        hits.Add(new SearchHit { Page = page, Start = found, Length = length });
                    // The length is at least one, so this always moves forward by at least one
                    // character and the loop ends.
                    index = found + Math.Max(1, length);
                }
            }
            return hits;
        }

        /// <summary>
        /// Returns the number of replacements made, which equals the hit count from Find on the
        /// unmodified text.
        /// </summary>
        internal static int Replace(IEnumerable<OcrPage> pages, string query, string replacement, bool matchCase, bool wholeWord)
        {
            var hits = Find(pages, query, matchCase, wholeWord);
            var byPage = new Dictionary<OcrPage, List<SearchHit>>();
            foreach (var hit in hits) { List<SearchHit> list; if (!byPage.TryGetValue(hit.Page, out list)) byPage[hit.Page] = list = new List<SearchHit>(); list.Add(hit); }
            foreach (var pair in byPage)
            {
                string text = pair.Key.Text;
                // Works from the last hit back to the first, so each earlier Start still points at
                // the same characters after later hits change length.
                for (int i = pair.Value.Count - 1; i >= 0; i--) { var hit = pair.Value[i]; text = text.Remove(hit.Start, hit.Length).Insert(hit.Start, replacement ?? ""); }
                pair.Key.Text = text;
            }
            return hits.Count;
        }

        /// <summary>
        /// Positions before the start or past the end count as boundaries. Letters, digits and
        /// underscore count as word characters.
        /// </summary>
        private static bool Boundary(string text, int index) { if (index < 0 || index >= text.Length) return true; char ch = text[index]; return !char.IsLetterOrDigit(ch) && ch != '_'; }
    }

    internal static class ExportWriter
    {
        /// <summary>
        /// These names are matched by exact string in Extension, Save and Build, so renaming one
        /// here breaks its handling there.
        /// </summary>
        public static readonly string[] Formats = new[] { "TXT", "Markdown", "HTML", "CSV", "TSV", "JSON", "RTF", "DOCX", "XLSX", "hOCR", "ALTO XML", "Searchable PDF", "PDF/A-3u (Tagged)" };

        public static string Extension(string format)
        {
            switch (format)
            {
                case "Markdown": return ".md";
                case "HTML": case "hOCR": return ".html";
                case "CSV": return ".csv";
                case "TSV": return ".tsv";
                case "JSON": return ".json";
                case "RTF": return ".rtf";
                case "DOCX": return ".docx";
                case "XLSX": return ".xlsx";
                case "ALTO XML": return ".xml";
                case "Searchable PDF": case "PDF/A-3u (Tagged)": return ".pdf";
                default: return ".txt";
            }
        }

        /// <summary>
        /// Office and PDF formats have their own writers. Every other format is built as a string
        /// and written as UTF-8 without a byte order mark, through AtomicFile.
        /// </summary>
        public static void Save(string path, string format, IList<OcrPage> pages)
        {
            if (format == "Searchable PDF")
            {
                // Copies the original PDF unchanged when it already carries text. Otherwise a new
                // searchable PDF is generated.
                if (!TryPreserveDigitalPdf(path, pages)) SearchablePdfWriter.Save(path, pages);
                return;
            }
            if (format == "PDF/A-3u (Tagged)") { TaggedPdfWriter.Save(path, pages); return; }
            if (format == "DOCX") { OfficeWriter.SaveDocx(path, pages); return; }
            if (format == "XLSX") { OfficeWriter.SaveXlsx(path, pages); return; }
            string value = Build(format, pages);
            AtomicFile.Write(path, stream =>
            {
                byte[] bytes = new UTF8Encoding(false).GetBytes(value);
                stream.Write(bytes, 0, bytes.Length);
            });
        }

        public static string Build(string format, IList<OcrPage> pages)
        {
            if (format == "JSON")
                return new JavaScriptSerializer().Serialize(pages.Select(p => new
                {
                    p.Number,
                    source = Path.GetFileName(p.SourcePath),
                    p.PixelWidth,
                    p.PixelHeight,
                    p.PageWidthPoints,
                    p.PageHeightPoints,
                    p.Text,
                    layout = LayoutAnalyzer.Analyze(p).Select(block => new
                    {
                        reading_order = block.ReadingOrder, type = block.Type, x = block.X, y = block.Y,
                        width = block.Width, height = block.Height,
                        lines = block.Lines.Select(line => new { number = line.Number, text = line.Text, x = line.X, y = line.Y, width = line.Width, height = line.Height, words = line.Words })
                    })
                }).ToArray());
            if (format == "hOCR")
            {
                var h = new StringBuilder("<!doctype html><html><head><meta charset=\"utf-8\"><meta name=\"ocr-system\" content=\"WelsaTec OCR\"></head><body>");
                foreach (var p in pages)
                {
                    // hOCR boxes are written as left, top, right, bottom in whole pixels. ALTO
                    // below writes a position plus a width and height instead.
                    h.Append("<div class=\"ocr_page\" id=\"page_").Append(p.Number).Append("\" title=\"bbox 0 0 ").Append(p.PixelWidth).Append(' ').Append(p.PixelHeight).Append("\">");
                    // Line and word numbers restart on each page and run across blocks, so the
                    // page number in each id is what keeps ids unique in the document.
                    int lineNo = 0, wordNo = 0;
                    foreach (var block in LayoutAnalyzer.Analyze(p))
                    {
                        h.Append("<div class=\"ocr_carea\" id=\"block_").Append(p.Number).Append('_').Append(block.ReadingOrder).Append("\" data-region-type=\"").Append(block.Type).Append("\" title=\"bbox ").Append((int)block.X).Append(' ').Append((int)block.Y).Append(' ').Append((int)(block.X + block.Width)).Append(' ').Append((int)(block.Y + block.Height)).Append("\">");
                    foreach (var line in block.Lines)
                    {
                        h.Append("<span class=\"ocr_line\" id=\"line_").Append(p.Number).Append('_').Append(++lineNo).Append("\" title=\"bbox ").Append((int)line.X).Append(' ').Append((int)line.Y).Append(' ').Append((int)(line.X + line.Width)).Append(' ').Append((int)(line.Y + line.Height)).Append("\">");
                        foreach (var w in line.Words) h.Append("<span class=\"ocrx_word\" id=\"word_").Append(p.Number).Append('_').Append(++wordNo).Append("\" title=\"bbox ").Append((int)w.X).Append(' ').Append((int)w.Y).Append(' ').Append((int)(w.X + w.Width)).Append(' ').Append((int)(w.Y + w.Height)).Append("\">").Append(WebUtility.HtmlEncode(w.Text)).Append("</span> ");
                        h.Append("</span>");
                    }
                        h.Append("</div>");
                    }
                    h.Append("</div>");
                }
                return h.Append("</body></html>").ToString();
            }
            if (format == "ALTO XML")
            {
                var x = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?><alto xmlns=\"http://www.loc.gov/standards/alto/ns-v4#\"><Layout>");
                foreach (var p in pages)
                {
                    x.Append("<Page ID=\"P").Append(p.Number).Append("\" WIDTH=\"").Append(p.PixelWidth).Append("\" HEIGHT=\"").Append(p.PixelHeight).Append("\"><PrintSpace>");
                    int ln = 0, wn = 0;
                    foreach (var block in LayoutAnalyzer.Analyze(p))
                    {
                        // Block ids use the reading order, so two blocks with the same order on a
                        // page would share an id.
                        x.Append("<TextBlock ID=\"B").Append(p.Number).Append('_').Append(block.ReadingOrder).Append("\" TAGREFS=\"").Append(block.Type).Append("\" HPOS=\"").Append(F(block.X)).Append("\" VPOS=\"").Append(F(block.Y)).Append("\" WIDTH=\"").Append(F(block.Width)).Append("\" HEIGHT=\"").Append(F(block.Height)).Append("\">");
                    foreach (var line in block.Lines)
                    {
                        x.Append("<TextLine ID=\"L").Append(p.Number).Append('_').Append(++ln).Append("\" HPOS=\"").Append(F(line.X)).Append("\" VPOS=\"").Append(F(line.Y)).Append("\" WIDTH=\"").Append(F(line.Width)).Append("\" HEIGHT=\"").Append(F(line.Height)).Append("\">");
                        foreach (var w in line.Words) x.Append("<String ID=\"W").Append(p.Number).Append('_').Append(++wn).Append("\" CONTENT=\"").Append(WebUtility.HtmlEncode(w.Text)).Append("\" HPOS=\"").Append(F(w.X)).Append("\" VPOS=\"").Append(F(w.Y)).Append("\" WIDTH=\"").Append(F(w.Width)).Append("\" HEIGHT=\"").Append(F(w.Height)).Append("\"/>");
                        x.Append("</TextLine>");
                    }
                        x.Append("</TextBlock>");
                    }
                    x.Append("</PrintSpace></Page>");
                }
                return x.Append("</Layout></alto>").ToString();
            }
            if (format == "CSV" || format == "TSV")
            {
                char sep = format == "CSV" ? ',' : '\t';
                var b = new StringBuilder();
                b.Append("page").Append(sep).Append("source").Append(sep).Append("text\r\n");
                foreach (var p in pages) b.Append(p.Number).Append(sep).Append(Cell(Path.GetFileName(p.SourcePath), sep)).Append(sep).Append(Cell(p.Text, sep)).Append("\r\n");
                return b.ToString();
            }
            if (format == "HTML")
            {
                var b = new StringBuilder("<!doctype html><meta charset=\"utf-8\"><title>WelsaTec OCR export</title><style>body{font:18px/1.65 system-ui;max-width:900px;margin:40px auto;padding:0 24px;color:#14233c}article{margin:0 0 3rem;white-space:pre-wrap}h2{border-bottom:1px solid #dbe4ef;padding-bottom:.5rem}</style>");
                foreach (var p in pages) b.Append("<article><h2>Page ").Append(p.Number).Append(" — ").Append(WebUtility.HtmlEncode(Path.GetFileName(p.SourcePath))).Append("</h2>").Append(WebUtility.HtmlEncode(p.Text)).Append("</article>");
                return b.ToString();
            }
            if (format == "Markdown")
            {
                var b = new StringBuilder();
                foreach (var p in pages) b.Append("## Page ").Append(p.Number).Append(" — ").Append(Path.GetFileName(p.SourcePath).Replace("#", "\\#")).Append("\r\n\r\n").Append(p.Text).Append("\r\n\r\n");
                return b.ToString();
            }
            if (format == "RTF")
            {
                var b = new StringBuilder("{\\rtf1\\ansi\\ansicpg65001\\deff0{\\fonttbl{\\f0 Segoe UI;}}\\fs24 ");
                foreach (var p in pages) b.Append("\\b Page ").Append(p.Number).Append("\\b0\\par ").Append(Rtf(p.Text)).Append("\\par\\page ");
                return b.Append('}').ToString();
            }
            return string.Join("\r\n\r\n", pages.Select(p => "===== Page " + p.Number + " — " + Path.GetFileName(p.SourcePath) + " =====\r\n" + p.Text));
        }

        /// <summary>
        /// Copies the source only when every page comes from the same PDF and no page text has been
        /// edited, so that corrections are never lost. The check uses text markers found in the raw
        /// bytes.
        /// </summary>
        private static bool TryPreserveDigitalPdf(string destination, IList<OcrPage> pages)
        {
            if (pages == null || pages.Count == 0) return false;
            string source = pages[0].InputPath;
            if (string.IsNullOrWhiteSpace(source) || !Path.GetExtension(source).Equals(".pdf", StringComparison.OrdinalIgnoreCase)
                || !File.Exists(source) || pages.Any(p => !string.Equals(p.InputPath, source, StringComparison.OrdinalIgnoreCase) || !string.Equals(p.Text ?? "", p.OriginalText ?? "", StringComparison.Ordinal)))
                return false;
            byte[] bytes = File.ReadAllBytes(source);
            // Code page 1252 maps each byte to one character, so the ASCII markers can be searched
            // for without decoding the PDF.
            string text = Encoding.GetEncoding(1252).GetString(bytes);
            bool hasText = text.Contains("/Font") && (text.Contains("/BaseFont") || text.Contains("/ToUnicode"));
            bool imageOnly = text.Contains("/Subtype /Image") && !text.Contains("/ToUnicode") && !text.Contains("/Subtype /Type1") && !text.Contains("/Subtype /TrueType");
            if (!hasText || imageOnly) return false;
            AtomicFile.Write(destination, output => output.Write(bytes, 0, bytes.Length));
            return true;
        }

        /// <summary>
        /// Wraps a field in quotes and doubles any inner quotes only when the field holds the
        /// separator, a quote or a line break. For example, a"b becomes "a""b".
        /// </summary>
        private static string Cell(string value, char sep)
        {
            value = value ?? ""; if (value.IndexOfAny(new[] { sep, '"', '\r', '\n' }) < 0) return value;
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Escapes RTF control characters and turns each newline into a paragraph break. Carriage
        /// returns are dropped.
        /// </summary>
        private static string Rtf(string value)
        {
            var b = new StringBuilder(); foreach (char ch in value ?? "")
            {
                if (ch == '\\' || ch == '{' || ch == '}') b.Append('\\').Append(ch);
                else if (ch == '\n') b.Append("\\par "); else if (ch > 127) b.Append("\\u").Append((short)ch).Append('?'); else if (ch != '\r') b.Append(ch);
            }
            return b.ToString();
        }
        /// <summary>
        /// Uses the invariant culture so the decimal separator is always a point, whatever the
        /// locale.
        /// </summary>
        private static string F(double value) { return value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture); }

    }
    /// <summary>
    /// Bounds are recomputed from the words on every access. An empty line reports all zeros.
    /// </summary>
    internal sealed class LayoutLine
    {
        public int Number;
        public readonly List<OcrWord> Words = new List<OcrWord>();
        public double X { get { return Words.Count == 0 ? 0 : Words.Min(w => w.X); } }
        public double Y { get { return Words.Count == 0 ? 0 : Words.Min(w => w.Y); } }
        public double Width { get { return Words.Count == 0 ? 0 : Words.Max(w => w.X + w.Width) - X; } }
        public double Height { get { return Words.Count == 0 ? 0 : Words.Max(w => w.Y + w.Height) - Y; } }
        /// <summary>
        /// Words are joined in left-to-right order, whatever order they were added in.
        /// </summary>
        public string Text { get { return string.Join(" ", Words.OrderBy(w => w.X).Select(w => w.Text)); } }
    }
    internal sealed class LayoutBlock
    {
        public int ReadingOrder;
        public string Type;
        public OcrRegion Region;
        public readonly List<LayoutLine> Lines = new List<LayoutLine>();
        /// <summary>
        /// A block with a region takes that region's bounds. Without a region, the bounds are the
        /// union of its lines.
        /// </summary>
        public double X { get { return Region == null ? (Lines.Count == 0 ? 0 : Lines.Min(x => x.X)) : Region.X; } }
        public double Y { get { return Region == null ? (Lines.Count == 0 ? 0 : Lines.Min(x => x.Y)) : Region.Y; } }
        public double Width { get { return Region == null ? (Lines.Count == 0 ? 0 : Lines.Max(x => x.X + x.Width) - X) : Region.Width; } }
        public double Height { get { return Region == null ? (Lines.Count == 0 ? 0 : Lines.Max(x => x.Y + x.Height) - Y) : Region.Height; } }
    }
}
