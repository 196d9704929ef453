/*
 * Writes a searchable PDF 1.7 by hand: each page is its OCR image with an invisible text layer
 * placed over the recognized words. Write numbers the objects in advance. Objects 1–7 are the
 * catalog, page tree, a Type0 font, its CID font, its ToUnicode map, its descriptor and the
 * embedded font file. Each page then takes three numbers starting at 8, and the info dictionary
 * comes last. Obj and StreamObj record each object's byte offset as it is written, and the
 * cross-reference table is built from those offsets at the end. ExportWords decides where the text
 * goes, and LosslessRgb turns each image into a zlib stream.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace WelsaTec.OCR
{
    internal static class SearchablePdfWriter
    {
        public static void Save(string path, IList<OcrPage> pages)
        {
            // Checked before the output is started, so an empty export produces no file.
            if (pages == null || pages.Count == 0) throw new InvalidOperationException("No pages to export.");
            AtomicFile.Write(path, delegate(Stream stream) { Write(stream, pages); });
        }

        static void Write(Stream stream, IList<OcrPage> pages)
        {
            string fontPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "fonts", "NotoSans-Regular.ttf");
            // The font is checked before any byte is written to the stream.
            if (!File.Exists(fontPath)) throw new FileNotFoundException("The bundled Noto Sans font is missing.", fontPath);
            byte[] font = File.ReadAllBytes(fontPath);
            // Object numbers follow 8 + 3n. With two pages, pages are 8 and 11, contents 9 and 12,
            // images 10 and 13, and info is 14. The offsets array has count + 1 entries because
            // index 0 is the free xref entry.
            int info = 8 + pages.Count * 3, count = info;
            long[] offsets = new long[count + 1];
            // The four characters above 127 on the comment line each become one byte through code
            // page 1252. By PDF convention, this marks the file as binary.
            A(stream, "%PDF-1.7\n%\u00e2\u00e3\u00cf\u00d3\n");
            Obj(stream, offsets, 1, "<< /Type /Catalog /Pages 2 0 R /Lang (en-US) >>");
            string kids = string.Join(" ", Enumerable.Range(0, pages.Count).Select(i => (8 + i * 3) + " 0 R"));
            Obj(stream, offsets, 2, "<< /Type /Pages /Count " + pages.Count + " /Kids [ " + kids + " ] >>");
            Obj(stream, offsets, 3, "<< /Type /Font /Subtype /Type0 /BaseFont /NotoSans-Regular /Encoding /Identity-H /DescendantFonts [4 0 R] /ToUnicode 5 0 R >>");
            // The width table is built from the same strings later drawn: every exported word plus
            // a trailing space. ExportWords reads only the page, so this call and the later
            // per-page call yield the same words.
            Obj(stream, offsets, 4, "<< /Type /Font /Subtype /CIDFontType2 /BaseFont /NotoSans-Regular /CIDSystemInfo << /Registry (Adobe) /Ordering (Identity) /Supplement 0 >> /FontDescriptor 6 0 R /CIDToGIDMap /Identity /DW 1000 /W " + TaggedPdfWriter.BuildWidths(font, pages.SelectMany(p => ExportWords(p)).SelectMany(w => (w.Text ?? "") + " ")) + " >>");
            // Identity-H with this single bfrange maps each two-byte code back to the same UTF-16
            // value. Text copied or searched in the PDF therefore comes back as the code units
            // written by Utf16.
            byte[] cmap = Encoding.ASCII.GetBytes("/CIDInit /ProcSet findresource begin\n12 dict begin\nbegincmap\n/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\n/CMapName /Adobe-Identity-UCS def\n/CMapType 2 def\n1 begincodespacerange\n<0000> <FFFF>\nendcodespacerange\n1 beginbfrange\n<0000> <FFFF> <0000>\nendbfrange\nendcmap\nCMapName currentdict /CMap defineresource pop\nend\nend\n");
            StreamObj(stream, offsets, 5, "<< /Length " + cmap.Length + " >>", cmap);
            Obj(stream, offsets, 6, "<< /Type /FontDescriptor /FontName /NotoSans-Regular /Flags 32 /FontBBox [-621 -389 2800 1067] /ItalicAngle 0 /Ascent 1069 /Descent -293 /CapHeight 714 /StemV 80 /FontFile2 7 0 R >>");
            StreamObj(stream, offsets, 7, "<< /Length " + font.Length + " /Length1 " + font.Length + " >>", font);
            for (int i = 0; i < pages.Count; i++)
            {
                // Each page's objects are written in the order page, contents, image. Order does
                // not matter to the xref, which is indexed by object number.
                int p = 8 + i * 3, c = p + 1, im = p + 2;
                using (Bitmap bitmap = new Bitmap(pages[i].ImagePath))
                {
                    byte[] imageData = LosslessRgb(bitmap);
                    // When no page size was recorded, 150 DPI is assumed and the result is clamped
                    // to 72–14400 points. A 1275-pixel width gives 1275 × 72 / 150 = 612 points.
                    double width = pages[i].PageWidthPoints > 0 ? pages[i].PageWidthPoints : Math.Max(72, Math.Min(14400, bitmap.Width * 72.0 / 150));
                    double height = pages[i].PageHeightPoints > 0 ? pages[i].PageHeightPoints : Math.Max(72, Math.Min(14400, bitmap.Height * 72.0 / 150));
                    // Scale factors from image pixels to points; word geometry is in pixels with a
                    // top-left origin.
                    double sx = width / bitmap.Width, sy = height / bitmap.Height;
                    Obj(stream, offsets, p, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + F(width) + " " + F(height) + "] /Resources << /XObject << /Im1 " + im + " 0 R >> /Font << /F1 3 0 R >> >> /Contents " + c + " 0 R >>");
                    // The cm operator stretches the image's unit square to the full MediaBox.
                    StringBuilder draw = new StringBuilder("q\n" + F(width) + " 0 0 " + F(height) + " 0 0 cm\n/Im1 Do\nQ\n");
                    foreach (OcrWord word in ExportWords(pages[i]))
                    {
                        if (string.IsNullOrWhiteSpace(word.Text)) continue;
                        // PDF's origin is bottom-left, so y is taken from the word's bottom edge.
                        // For a 792-point page at scale 1, a word at Y 100 with height 20 gets y
                        // 672.
                        double x = word.X * sx, y = height - (word.Y + word.Height) * sy;
                        // Font size is 90% of the word's height in points, never below 4.
                        double size = Math.Max(4, word.Height * sy * 0.9);
                        // Render mode 3 draws the text invisibly, so it can be selected and
                        // searched but does not cover the image.
                        draw.Append("BT /F1 ").Append(F(size)).Append(" Tf 3 Tr 1 0 0 1 ").Append(F(x)).Append(' ').Append(F(y)).Append(" Tm <").Append(Utf16(word.Text + " ")).Append("> Tj ET\n");
                    }
                    byte[] content = Encoding.ASCII.GetBytes(draw.ToString());
                    StreamObj(stream, offsets, c, "<< /Length " + content.Length + " >>", content);
                    StreamObj(stream, offsets, im, "<< /Type /XObject /Subtype /Image /Width " + bitmap.Width + " /Height " + bitmap.Height + " /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /FlateDecode /Length " + imageData.Length + " >>", imageData);
                }
            }
            string creationDateText = DateTime.UtcNow.ToString("yyyyMMddHHmmss'Z'", CultureInfo.InvariantCulture);
            Obj(stream, offsets, info, "<< /Title (OCR document) /Creator (WelsaTec OCR) /Producer (WelsaTec OCR) /CreationDate (D:" + creationDateText + ") >>");
            long xref = stream.Position;
            // Each xref entry is exactly 20 bytes: a 10-digit offset, a 5-digit generation, a type
            // letter, a space and a newline. The free entry 0 uses generation 65535.
            A(stream, "xref\n0 " + (count + 1) + "\n0000000000 65535 f \n");
            for (int i = 1; i <= count; i++) A(stream, offsets[i].ToString("0000000000", CultureInfo.InvariantCulture) + " 00000 n \n");
            A(stream, "trailer\n<< /Size " + (count + 1) + " /Root 1 0 R /Info " + info + " 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
        }

        static byte[] LosslessRgb(Bitmap source)
        {
            using (Bitmap rgb = new Bitmap(source.Width, source.Height, PixelFormat.Format24bppRgb))
            {
                // The canvas takes the source's DPI, so the image is drawn one to one and fills it.
                rgb.SetResolution(source.HorizontalResolution, source.VerticalResolution);
                using (Graphics g = Graphics.FromImage(rgb)) g.DrawImageUnscaled(source, 0, 0);
                Rectangle area = new Rectangle(0, 0, rgb.Width, rgb.Height);
                BitmapData data = rgb.LockBits(area, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                try
                {
                    // The row buffer holds the full stride, including padding; only the first
                    // Width × 3 bytes are used.
                    byte[] row = new byte[Math.Abs(data.Stride)], pixels = new byte[rgb.Width * 3];
                    using (MemoryStream compressed = new MemoryStream())
                    {
                        // A zlib header is written by hand because DeflateStream emits raw
                        // deflate. The Adler-32 of the uncompressed bytes is appended below.
                        compressed.WriteByte(0x78); compressed.WriteByte(0x9c);
                        uint a = 1, b = 0;
                        // leaveOpen keeps the memory stream usable. Disposing the deflater flushes
                        // its last block before the checksum bytes are added.
                        using (DeflateStream deflate = new DeflateStream(compressed, CompressionMode.Compress, true))
                        {
                            for (int y = 0; y < rgb.Height; y++)
                            {
                                // Offsetting by y × Stride reads the right row even when the
                                // stride is negative.
                                Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), row, 0, row.Length);
                                // 24bpp bitmaps store each pixel as B, G, R in memory; PDF's
                                // DeviceRGB needs R, G, B.
                                for (int x = 0; x < rgb.Width; x++) { pixels[x * 3] = row[x * 3 + 2]; pixels[x * 3 + 1] = row[x * 3 + 1]; pixels[x * 3 + 2] = row[x * 3]; }
                                // Adler-32 runs over the swapped bytes, the same bytes that are
                                // compressed, with both sums kept modulo 65521.
                                for (int i = 0; i < pixels.Length; i++) { a = (a + pixels[i]) % 65521; b = (b + a) % 65521; }
                                deflate.Write(pixels, 0, pixels.Length);
                            }
                        }
                        // Adler-32 is stored big-endian, with sum b in the high 16 bits.
                        uint adler = (b << 16) | a;
                        compressed.WriteByte((byte)(adler >> 24));
                        compressed.WriteByte((byte)(adler >> 16));
                        compressed.WriteByte((byte)(adler >> 8));
                        compressed.WriteByte((byte)adler);
                        return compressed.ToArray();
                    }
                }
                finally { rgb.UnlockBits(data); }
            }
        }

        /// <summary>Builds the invisible text layer drawn over the page image.  The recognized word
        /// geometry is kept when the text is unchanged or has the same number of words.  Otherwise the
        /// edited words are spread across the recognized layout, or stacked in rows when there is none.</summary>
        internal static IList<OcrWord> ExportWords(OcrPage page)
        {
            IList<OcrWord> source = page.Words ?? new List<OcrWord>();
            // Equal texts return the recognized list itself, not a copy. A null Text and a null
            // OriginalText count as equal.
            if (string.Equals(page.Text ?? "", page.OriginalText ?? "", StringComparison.Ordinal))
                return source;
            // Trim and the empty filter stop an empty or padded text from producing empty words.
            string[] words = Regex.Split((page.Text ?? "").Trim(), @"\s+").Where(x => x.Length > 0).ToArray();
            if (words.Length == source.Count)
            {
                List<OcrWord> same = new List<OcrWord>();
                for (int i = 0; i < source.Count; i++) same.Add(new OcrWord { Text = words[i], X = source[i].X, Y = source[i].Y, Width = source[i].Width, Height = source[i].Height });
                return same;
            }
            List<OcrWord> result = new List<OcrWord>();
            if (words.Length == 0) return result;
            if (source.Count == 0)
            {
                // With no recognized layout, the page height is split into words + 2 rows of at
                // least 18 pixels. For example, 1000 pixels and 3 words give rows of 200.
                double rowHeight = Math.Max(18, page.PixelHeight / Math.Max(1.0, words.Length + 2));
                for (int i = 0; i < words.Length; i++) result.Add(new OcrWord { Text = words[i], X = 8, Y = 8 + i * rowHeight, Width = Math.Max(20, page.PixelWidth - 16), Height = rowHeight });
                return result;
            }
            for (int i = 0; i < words.Length; i++)
            {
                // Maps the word index linearly onto the recognized word range. For 4 new words
                // over 3 old ones, positions are 0, 0.667, 1.333 and 2. The last position is
                // exactly Count − 1, so before never passes the end.
                double position = words.Length == 1 ? 0 : i * (source.Count - 1.0) / (words.Length - 1.0);
                int before = (int)Math.Floor(position), after = Math.Min(source.Count - 1, before + 1);
                double fraction = position - before;
                OcrWord left = source[before], right = source[after];
                // Width blends the two neighbours and then scales by the new word's length over
                // the left word's text length, limited to 0.55–2.5 and at least 8 pixels.
                double width = Math.Max(8, (left.Width * (1 - fraction) + right.Width * fraction) * Math.Max(0.55, Math.Min(2.5, words[i].Length / Math.Max(1.0, left.Text == null ? 1 : left.Text.Length))));
                result.Add(new OcrWord { Text = words[i], X = left.X * (1 - fraction) + right.X * fraction, Y = left.Y * (1 - fraction) + right.Y * fraction, Width = width, Height = Math.Max(8, left.Height * (1 - fraction) + right.Height * fraction) });
            }
            return result;
        }
        /// <summary>
        /// Hex of the UTF-16 big-endian bytes; "A" becomes "0041". This matches the two-byte codes
        /// Identity-H expects.
        /// </summary>
        static string Utf16(string s) { StringBuilder b = new StringBuilder(); foreach (byte v in Encoding.BigEndianUnicode.GetBytes(s)) b.Append(v.ToString("X2")); return b.ToString(); }
        /// <summary>
        /// The offset is recorded before the header is written, because the xref must point at the
        /// "id 0 obj" line.
        /// </summary>
        static void Obj(Stream s, long[] o, int id, string body) { o[id] = s.Position; A(s, id + " 0 obj\n" + body + "\nendobj\n"); }
        static void StreamObj(Stream s, long[] o, int id, string d, byte[] b) { o[id] = s.Position; A(s, id + " 0 obj\n" + d + "\nstream\n"); s.Write(b, 0, b.Length); A(s, "\nendstream\nendobj\n"); }
        /// <summary>
        /// Code page 1252 writes one byte per character. The header's high characters therefore
        /// stay single bytes, and every other string written here is ASCII.
        /// </summary>
        static void A(Stream s, string t) { byte[] b = Encoding.GetEncoding(1252).GetBytes(t); s.Write(b, 0, b.Length); }
        /// <summary>
        /// Invariant culture always gives a '.' decimal point, as PDF requires. Trailing zeros are
        /// dropped, so 612.0 becomes "612" and 1.23456 becomes "1.235".
        /// </summary>
        static string F(double d) { return d.ToString("0.###", CultureInfo.InvariantCulture); }
    }
}
