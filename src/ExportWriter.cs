/*
 * Turns a list of OCR pages into an export file in one of the listed formats. Save sends the PDF,
 * DOCX and XLSX formats to their own writers. Every other format is built as one string by Build
 * and written through AtomicFile as UTF-8. For "Searchable PDF", Save first tries to copy the
 * input PDF unchanged and renders a new PDF only when that attempt declines. The JSON, hOCR and
 * ALTO outputs call LayoutAnalyzer on each page to get its blocks, lines and words, so the same
 * layout drives all three.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace WelsaTec.OCR
{
    internal static class ExportWriter
    {
        /// <summary>
        /// These names are the keys that Extension, Save and Build test with exact, case-sensitive
        /// equality, so a renamed entry silently falls through to plain text.
        /// </summary>
        public static readonly string[] Formats = new[] { "TXT", "Markdown", "HTML", "CSV", "TSV", "JSON", "RTF", "DOCX", "XLSX", "hOCR", "ALTO XML", "Searchable PDF", "PDF/A-3u (Tagged)" };

        /// <summary>
        /// "TXT" and any unrecognised name give ".txt", which matches Build's plain-text fallback
        /// for those same names.
        /// </summary>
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
        /// The binary formats return early because Build has no branch for them; for those names it
        /// would produce the plain-text layout.
        /// </summary>
        public static void Save(string path, string format, IList<OcrPage> pages)
        {
            if (format == "Searchable PDF")
            {
                // A false result means the input was not reused, so the page images and text are
                // rendered into a new searchable PDF instead.
                if (!TryPreserveDigitalPdf(path, pages)) SearchablePdfWriter.Save(path, pages);
                return;
            }
            if (format == "PDF/A-3u (Tagged)") { TaggedPdfWriter.Save(path, pages); return; }
            if (format == "DOCX") { OfficeWriter.SaveDocx(path, pages); return; }
            if (format == "XLSX") { OfficeWriter.SaveXlsx(path, pages); return; }
            string value = Build(format, pages);
            AtomicFile.Write(path, stream =>
            {
                // UTF8Encoding(false) leaves out the byte-order mark, so the file starts directly
                // with the first character, such as "<" or "{".
                byte[] bytes = new UTF8Encoding(false).GetBytes(value);
                stream.Write(bytes, 0, bytes.Length);
            });
        }

        /// <summary>
        /// Returns the whole export as one string; any format not matched below, including "TXT",
        /// ends in the page-separated plain text at the bottom.
        /// </summary>
        public static string Build(string format, IList<OcrPage> pages)
        {
            // Page members keep their C# names as JSON keys, while layout fields use snake_case;
            // each line's Words collection is serialised as it stands.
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
                // hOCR boxes are whole pixels: each cast truncates toward zero, so X 10.7 with
                // Width 5.6 gives "bbox 10 … 16" (16.3 truncated).
                var h = new StringBuilder("<!doctype html><html><head><meta charset=\"utf-8\"><meta name=\"ocr-system\" content=\"WelsaTec OCR\"></head><body>");
                foreach (var p in pages)
                {
                    h.Append("<div class=\"ocr_page\" id=\"page_").Append(p.Number).Append("\" title=\"bbox 0 0 ").Append(p.PixelWidth).Append(' ').Append(p.PixelHeight).Append("\">");
                    // Line and word counters restart on each page but keep counting across blocks,
                    // so ids such as line_2_5 are unique within a page and carry its number.
                    int lineNo = 0, wordNo = 0;
                    foreach (var block in LayoutAnalyzer.Analyze(p))
                    {
                        // Block ids use the analyzer's ReadingOrder, and the region type goes into
                        // a data attribute unescaped.
                        h.Append("<div class=\"ocr_carea\" id=\"block_").Append(p.Number).Append('_').Append(block.ReadingOrder).Append("\" data-region-type=\"").Append(block.Type).Append("\" title=\"bbox ").Append((int)block.X).Append(' ').Append((int)block.Y).Append(' ').Append((int)(block.X + block.Width)).Append(' ').Append((int)(block.Y + block.Height)).Append("\">");
                    foreach (var line in block.Lines)
                    {
                        h.Append("<span class=\"ocr_line\" id=\"line_").Append(p.Number).Append('_').Append(++lineNo).Append("\" title=\"bbox ").Append((int)line.X).Append(' ').Append((int)line.Y).Append(' ').Append((int)(line.X + line.Width)).Append(' ').Append((int)(line.Y + line.Height)).Append("\">");
                        // Word text is HTML-encoded, and each word span is followed by a space so
                        // the words stay separated when the page is read as plain text.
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
                // Unlike hOCR, ALTO coordinates keep up to three decimals through F.
                var x = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?><alto xmlns=\"http://www.loc.gov/standards/alto/ns-v4#\"><Layout>");
                foreach (var p in pages)
                {
                    x.Append("<Page ID=\"P").Append(p.Number).Append("\" WIDTH=\"").Append(p.PixelWidth).Append("\" HEIGHT=\"").Append(p.PixelHeight).Append("\"><PrintSpace>");
                    // As in hOCR, the line and word numbers run on across blocks and restart for
                    // each page.
                    int ln = 0, wn = 0;
                    foreach (var block in LayoutAnalyzer.Analyze(p))
                    {
                        x.Append("<TextBlock ID=\"B").Append(p.Number).Append('_').Append(block.ReadingOrder).Append("\" TAGREFS=\"").Append(block.Type).Append("\" HPOS=\"").Append(F(block.X)).Append("\" VPOS=\"").Append(F(block.Y)).Append("\" WIDTH=\"").Append(F(block.Width)).Append("\" HEIGHT=\"").Append(F(block.Height)).Append("\">");
                    foreach (var line in block.Lines)
                    {
                        x.Append("<TextLine ID=\"L").Append(p.Number).Append('_').Append(++ln).Append("\" HPOS=\"").Append(F(line.X)).Append("\" VPOS=\"").Append(F(line.Y)).Append("\" WIDTH=\"").Append(F(line.Width)).Append("\" HEIGHT=\"").Append(F(line.Height)).Append("\">");
                        // HtmlEncode escapes quotes as well as <, > and &, which keeps the CONTENT
                        // attribute well-formed.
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
                // Rows end in CRLF, and the header row has three columns.
                b.Append("page").Append(sep).Append("source").Append(sep).Append("text\r\n");
                // The page number is written bare; the file name and text go through Cell, which
                // quotes them only when needed.
                foreach (var p in pages) b.Append(p.Number).Append(sep).Append(Cell(Path.GetFileName(p.SourcePath), sep)).Append(sep).Append(Cell(p.Text, sep)).Append("\r\n");
                return b.ToString();
            }
            if (format == "HTML")
            {
                var b = new StringBuilder("<!doctype html><meta charset=\"utf-8\"><title>WelsaTec OCR export</title><style>body{font:18px/1.65 system-ui;max-width:900px;margin:40px auto;padding:0 24px;color:#14233c}article{margin:0 0 3rem;white-space:pre-wrap}h2{border-bottom:1px solid #dbe4ef;padding-bottom:.5rem}</style>");
                // The text is encoded but not split into paragraphs; the pre-wrap style in the
                // header keeps its original line breaks.
                foreach (var p in pages) b.Append("<article><h2>Page ").Append(p.Number).Append(" — ").Append(WebUtility.HtmlEncode(Path.GetFileName(p.SourcePath))).Append("</h2>").Append(WebUtility.HtmlEncode(p.Text)).Append("</article>");
                return b.ToString();
            }
            if (format == "Markdown")
            {
                var b = new StringBuilder();
                // Only '#' in the file name is escaped; page text is inserted as raw Markdown.
                foreach (var p in pages) b.Append("## Page ").Append(p.Number).Append(" — ").Append(Path.GetFileName(p.SourcePath).Replace("#", "\\#")).Append("\r\n\r\n").Append(p.Text).Append("\r\n\r\n");
                return b.ToString();
            }
            if (format == "RTF")
            {
                var b = new StringBuilder("{\\rtf1\\ansi\\ansicpg65001\\deff0{\\fonttbl{\\f0 Segoe UI;}}\\fs24 ");
                // Each page gets a bold heading, then its text, then a \page break.
                foreach (var p in pages) b.Append("\\b Page ").Append(p.Number).Append("\\b0\\par ").Append(Rtf(p.Text)).Append("\\par\\page ");
                return b.Append('}').ToString();
            }
            return string.Join("\r\n\r\n", pages.Select(p => "===== Page " + p.Number + " — " + Path.GetFileName(p.SourcePath) + " =====\r\n" + p.Text));
        }

        /// <summary>
        /// Returns true only after writing the input PDF's bytes unchanged to the destination; any
        /// false result leaves the destination untouched.
        /// </summary>
        private static bool TryPreserveDigitalPdf(string destination, IList<OcrPage> pages)
        {
            if (pages == null || pages.Count == 0) return false;
            // Every page must come from this same file (path compared case-insensitively) and have
            // Text equal to OriginalText, with null counted as empty. So any page with edited text
            // forces a new render.
            string source = pages[0].InputPath;
            if (string.IsNullOrWhiteSpace(source) || !Path.GetExtension(source).Equals(".pdf", StringComparison.OrdinalIgnoreCase)
                || !File.Exists(source) || pages.Any(p => !string.Equals(p.InputPath, source, StringComparison.OrdinalIgnoreCase) || !string.Equals(p.Text ?? "", p.OriginalText ?? "", StringComparison.Ordinal)))
                return false;
            byte[] bytes = File.ReadAllBytes(source);
            // Code page 1252 turns each byte into one character, so the ASCII PDF keywords can be
            // searched in the raw bytes.
            string text = Encoding.GetEncoding(1252).GetString(bytes);
            // Keyword tests: a font with a base font or ToUnicode map counts as text. Image
            // content with no ToUnicode, Type1 or TrueType font counts as image-only.
            bool hasText = text.Contains("/Font") && (text.Contains("/BaseFont") || text.Contains("/ToUnicode"));
            bool imageOnly = text.Contains("/Subtype /Image") && !text.Contains("/ToUnicode") && !text.Contains("/Subtype /Type1") && !text.Contains("/Subtype /TrueType");
            if (!hasText || imageOnly) return false;
            AtomicFile.Write(destination, output => output.Write(bytes, 0, bytes.Length));
            return true;
        }

        /// <summary>
        /// Quotes the value only if it contains the separator, a quote, CR or LF, doubling any
        /// inner quotes: a"b,c becomes "a""b,c". A null value becomes an empty cell.
        /// </summary>
        private static string Cell(string value, char sep)
        {
            value = value ?? ""; if (value.IndexOfAny(new[] { sep, '"', '\r', '\n' }) < 0) return value;
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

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
        /// Uses invariant culture, so the decimal point is always '.': 12.34567 gives "12.346" and
        /// 5.0 gives "5".
        /// </summary>
        private static string F(double value) { return value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture); }

    }
}
