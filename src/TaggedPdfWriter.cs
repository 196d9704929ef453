/*
 * Turns OCR pages into a tagged PDF in which each page image is embedded losslessly as RGB and
 * each recognised word is laid over it as invisible text, inside a marked-content span tied to a
 * structure tree. Save hands Write an output stream. Write reserves object numbers through
 * Builder, fills their bodies as it builds pages, structure elements, font and metadata, and then
 * WriteObjects serialises them with a cross-reference table. Text uses an embedded TrueType font
 * addressed by UTF-16 code units, so BuildToUnicode, BuildCidToGid and BuildWidths all take the
 * same character set and read the font through the table parsers at the end.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace WelsaTec.OCR
{
    internal static class TaggedPdfWriter
    {
        /// <summary>
        /// A null or empty page list throws before anything is written. Otherwise AtomicFile.Write
        /// gets a callback that streams the whole document.
        /// </summary>
        internal static void Save(string path, IList<OcrPage> pages)
        {
            if (pages == null || pages.Count == 0)
                throw new InvalidOperationException("No pages to export.");

            AtomicFile.Write(path, stream => Write(stream, pages));
        }

        /// <summary>
        /// One indirect object: Body is its dictionary text, and Stream, when not null, is written
        /// between stream and endstream after it.
        /// </summary>
        private sealed class PdfObject
        {
            public string Body;
            public byte[] Stream;
        }

        /// <summary>
        /// Hands out PDF object numbers as list indexes. Slot 0 holds null because object 0 is the
        /// free head of the cross-reference table, so the first Reserve returns 1. Reserving before
        /// filling lets objects refer to each other in any order, and WriteObjects throws if a
        /// reserved body is still blank.
        /// </summary>
        private sealed class Builder
        {
            public readonly List<PdfObject> Objects = new List<PdfObject> { null };
            public int Reserve()
            {
                Objects.Add(new PdfObject());
                return Objects.Count - 1;
            }
            public int Add(string body)
            {
                int id = Reserve();
                Set(id, body);
                return id;
            }
            public int AddStream(string dictionary, byte[] bytes)
            {
                int id = Reserve();
                Objects[id].Body = dictionary;
                Objects[id].Stream = bytes;
                return id;
            }
            public void Set(int id, string body)
            {
                Objects[id].Body = body;
            }
        }

        private static void Write(Stream output, IList<OcrPage> pages)
        {
            var b = new Builder();
            // Objects are written in reservation order, so the catalog becomes object 1. Structure
            // elements are reserved later, inside the page loop, and so get numbers after
            // document.
            int catalog = b.Reserve(), pagesParent = b.Reserve(), font = b.Reserve();
            int descendant = b.Reserve(), toUnicodeId = b.Reserve(), descriptor = b.Reserve();
            int fontFile = b.Reserve(), cidMap = b.Reserve();
            int[] pageIds = new int[pages.Count], contentIds = new int[pages.Count], imageIds = new int[pages.Count];
            for (int i = 0; i < pages.Count; i++) { pageIds[i] = b.Reserve(); contentIds[i] = b.Reserve(); imageIds[i] = b.Reserve(); }
            int info = b.Reserve(), xmp = b.Reserve(), icc = b.Reserve(), outputIntent = b.Reserve();
            int root = b.Reserve(), parentTree = b.Reserve(), document = b.Reserve();
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string fontPath = Path.Combine(baseDir, "assets", "fonts", "NotoSans-Regular.ttf");
            string profilePath = Path.Combine(baseDir, "assets", "color", "sRGB.icc");
            // Both resources come from the application's assets folder, and if either is absent no
            // output is produced.
            if (!File.Exists(fontPath) || !File.Exists(profilePath)) throw new FileNotFoundException("PDF/A resources are missing.");
            byte[] fontBytes = File.ReadAllBytes(fontPath);
            byte[] iccBytes = File.ReadAllBytes(profilePath);
            string created = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
            string pdfDate = DateTime.UtcNow.ToString("yyyyMMddHHmmss'Z'", System.Globalization.CultureInfo.InvariantCulture);
            // pageParts gathers each page's Part element. parentStreams holds, for each page, the
            // structure element of every MCID at the index equal to that MCID, and it later
            // becomes the parent tree.
            var pageParts = new List<int>();
            var parentStreams = new List<List<int>>();
            for (int i = 0; i < pages.Count; i++)
            {
                var page = pages[i];
                using (var bitmap = new Bitmap(page.ImagePath))
                {
                    // Without a stated size, pixels are converted at the bitmap's DPI, with any
                    // DPI below 72 treated as 72, and the result is clamped to 72–14400 points.
                    // For example, 2550 pixels at 300 DPI gives 612 points.
                    double width = page.PageWidthPoints > 0 ? page.PageWidthPoints : Math.Max(72d, Math.Min(14400d, bitmap.Width * 72d / Math.Max(72f, bitmap.HorizontalResolution)));
                    double height = page.PageHeightPoints > 0 ? page.PageHeightPoints : Math.Max(72d, Math.Min(14400d, bitmap.Height * 72d / Math.Max(72f, bitmap.VerticalResolution)));
                    // Points per pixel for mapping OCR coordinates, e.g. 612 / 2550 = 0.24.
                    double sx = width / bitmap.Width, sy = height / bitmap.Height;
                    byte[] imageBytes = LosslessRgb(bitmap);
                    b.Objects[imageIds[i]].Body = "<< /Type /XObject /Subtype /Image /Width " + bitmap.Width + " /Height " + bitmap.Height + " /ColorSpace [/ICCBased " + icc + " 0 R] /BitsPerComponent 8 /Filter /FlateDecode /Length " + imageBytes.Length + " >>";
                    b.Objects[imageIds[i]].Stream = imageBytes;
                    // The image XObject is a unit square, so the cm matrix stretches it to the
                    // full page. The Artifact marking keeps it out of the structure tree.
                    var content = new System.Text.StringBuilder("/Artifact BMC\nq\n" + F(width) + " 0 0 " + F(height) + " 0 0 cm\n/Im1 Do\nQ\nEMC\n");
                    var mcids = new List<int>();
                    // MCIDs restart at 0 on each page because each page has its own parent-tree
                    // entry, selected by its StructParents value.
                    int mcid = 0, pageStruct = b.Reserve();
                    pageParts.Add(pageStruct);
                    var blockRefs = new List<int>();
                    foreach (var block in LayoutAnalyzer.Analyze(page).OrderBy(x => x.ReadingOrder))
                    {
                        int blockRef = b.Reserve();
                        blockRefs.Add(blockRef);
                        // Each line becomes a TR row, ordered top to bottom and then left to
                        // right, and each word becomes a cell holding one Span. Cells in the first
                        // row are TH and all later cells are TD.
                        if (block.Type == "Table")
                        {
                            var rows = new List<int>(); int rowIndex = 0;
                            foreach (var line in block.Lines.OrderBy(x => x.Y).ThenBy(x => x.X))
                            {
                                int row = b.Reserve(); rows.Add(row); var cells = new List<int>();
                                foreach (var word in line.Words.OrderBy(x => x.X))
                                {
                                    // The MCID counter and mcids grow together, so each span's
                                    // position in mcids equals its MCID.
                                    int cell = b.Reserve(), span = b.Reserve(), id = mcid++;
                                    cells.Add(cell); mcids.Add(span);
                                    b.Set(span, "<< /Type /StructElem /S /Span /P " + cell + " 0 R /Pg " + pageIds[i] + " 0 R /K " + id + " >>");
                                    b.Set(cell, "<< /Type /StructElem /S /" + (rowIndex == 0 ? "TH" : "TD") + " /P " + row + " 0 R /Pg " + pageIds[i] + " 0 R /K " + span + " 0 R >>");
                                    AddWord(content, word, id, width, height, sx, sy);
                                }
                                b.Set(row, "<< /Type /StructElem /S /TR /P " + blockRef + " 0 R /Pg " + pageIds[i] + " 0 R /K [" + Refs(cells) + "] >>");
                                rowIndex++;
                            }
                            b.Set(blockRef, "<< /Type /StructElem /S /Table /P " + pageStruct + " 0 R /Pg " + pageIds[i] + " 0 R /K [" + Refs(rows) + "] >>");
                        }
                        else
                        {
                            var spans = new List<int>();
                            // Non-table blocks flatten their lines into one word sequence in the
                            // same top-to-bottom, left-to-right order, with one Span per word.
                            foreach (var word in block.Lines.OrderBy(x => x.Y).ThenBy(x => x.X).SelectMany(x => x.Words.OrderBy(y => y.X)))
                            {
                                int span = b.Reserve(), id = mcid++;
                                spans.Add(span); mcids.Add(span);
                                b.Set(span, "<< /Type /StructElem /S /Span /P " + blockRef + " 0 R /Pg " + pageIds[i] + " 0 R /K " + id + " >>");
                                AddWord(content, word, id, width, height, sx, sy);
                            }
                            // Header and Footer both become Sect, and any other type, including
                            // null, becomes P.
                            string role = block.Type == "Heading" ? "H1" : (block.Type == "Header" || block.Type == "Footer" ? "Sect" : (block.Type == "Image" ? "Figure" : "P"));
                            b.Set(blockRef, "<< /Type /StructElem /S /" + role + " /P " + pageStruct + " 0 R /Pg " + pageIds[i] + " 0 R /K [" + Refs(spans) + "] >>");
                        }
                    }
                    // The page's Part lists its blocks in ReadingOrder, because they were
                    // enumerated in that order.
                    b.Set(pageStruct, "<< /Type /StructElem /S /Part /P " + document + " 0 R /Pg " + pageIds[i] + " 0 R /K [" + Refs(blockRefs) + "] >>");
                    parentStreams.Add(mcids);
                    byte[] contentBytes = System.Text.Encoding.ASCII.GetBytes(content.ToString());
                    b.Objects[contentIds[i]].Body = "<< /Length " + contentBytes.Length + " >>";
                    b.Objects[contentIds[i]].Stream = contentBytes;
                    // /StructParents i links page i to key i of the parent tree, and /Tabs /S
                    // orders annotations by structure.
                    b.Set(pageIds[i], "<< /Type /Page /Parent " + pagesParent + " 0 R /MediaBox [0 0 " + F(width) + " " + F(height) + "] /Resources << /XObject << /Im1 " + imageIds[i] + " 0 R >> /Font << /F1 " + font + " 0 R >> >> /Contents " + contentIds[i] + " 0 R /StructParents " + i + " /Tabs /S >>");
                }
            }
            // The character set is every char of every word plus the space that follows each word,
            // matching the trailing space AddWord draws, deduplicated and sorted. Analyze runs a
            // second time on each page here.
            var text = pages.SelectMany(p => LayoutAnalyzer.Analyze(p).SelectMany(x => x.Lines).SelectMany(x => x.Words).SelectMany(x => (x.Text ?? "") + " ")).Distinct().OrderBy(x => x).ToArray();
            // Text is shown as UTF-16BE hex under Identity-H, so each CID is a UTF-16 code unit.
            // ToUnicode therefore maps every code to itself, and the CIDToGIDMap resolves each
            // code through the font's cmap.
            byte[] toUnicode = BuildToUnicode(text), cidMapData = BuildCidToGid(fontBytes, text);
            b.Objects[toUnicodeId].Body = "<< /Length " + toUnicode.Length + " >>";
            b.Objects[toUnicodeId].Stream = toUnicode;
            b.Objects[font].Body = "<< /Type /Font /Subtype /Type0 /BaseFont /NotoSans-Regular /Encoding /Identity-H /DescendantFonts [" + descendant + " 0 R] /ToUnicode " + toUnicodeId + " 0 R >>";
            b.Objects[descendant].Body = "<< /Type /Font /Subtype /CIDFontType2 /BaseFont /NotoSans-Regular /CIDSystemInfo << /Registry (Adobe) /Ordering (Identity) /Supplement 0 >> /FontDescriptor " + descriptor + " 0 R /CIDToGIDMap " + cidMap + " 0 R /DW 1000 /W " + BuildWidths(fontBytes, text) + " >>";
            b.Set(descriptor, "<< /Type /FontDescriptor /FontName /NotoSans-Regular /Flags 32 /FontBBox [-621 -389 2800 1067] /ItalicAngle 0 /Ascent 1069 /Descent -293 /CapHeight 714 /StemV 80 /FontFile2 " + fontFile + " 0 R >>");
            // The TrueType file is embedded whole and unfiltered, so Length1 (the unencoded font
            // length) equals Length.
            b.Objects[fontFile].Body = "<< /Length " + fontBytes.Length + " /Length1 " + fontBytes.Length + " >>";
            b.Objects[fontFile].Stream = fontBytes;
            b.Objects[cidMap].Body = "<< /Length " + cidMapData.Length + " >>";
            b.Objects[cidMap].Stream = cidMapData;
            string xmpText = "<?xpacket begin='\uFEFF' id='W5M0MpCehiHzreSzNTczkc9d'?><x:xmpmeta xmlns:x='adobe:ns:meta/'><rdf:RDF xmlns:rdf='http://www.w3.org/1999/02/22-rdf-syntax-ns#'><rdf:Description rdf:about='' xmlns:pdfaid='http://www.aiim.org/pdfa/ns/id/' pdfaid:part='3' pdfaid:conformance='U'/><rdf:Description rdf:about='' xmlns:dc='http://purl.org/dc/elements/1.1/'><dc:title><rdf:Alt><rdf:li xml:lang='x-default'>OCR document</rdf:li></rdf:Alt></dc:title><dc:language><rdf:Bag><rdf:li>en-US</rdf:li></rdf:Bag></dc:language></rdf:Description><rdf:Description rdf:about='' xmlns:xmp='http://ns.adobe.com/xap/1.0/' xmp:CreateDate='" + created + "' xmp:ModifyDate='" + created + "' xmp:MetadataDate='" + created + "'/><rdf:Description rdf:about='' xmlns:pdf='http://ns.adobe.com/pdf/1.3/' pdf:Producer='WelsaTec OCR'/></rdf:RDF></x:xmpmeta><?xpacket end='w'?>";
            // No BOM preamble is emitted, so the only BOM is the one inside the xpacket begin
            // attribute.
            byte[] xmpBytes = new System.Text.UTF8Encoding(false).GetBytes(xmpText);
            b.Objects[xmp].Body = "<< /Type /Metadata /Subtype /XML /Length " + xmpBytes.Length + " >>";
            b.Objects[xmp].Stream = xmpBytes;
            // /N 3 declares three colour components, matching the 8-bit RGB samples of every page
            // image that references this profile.
            b.Objects[icc].Body = "<< /N 3 /Alternate /DeviceRGB /Length " + iccBytes.Length + " >>";
            b.Objects[icc].Stream = iccBytes;
            b.Set(outputIntent, "<< /Type /OutputIntent /S /GTS_PDFA1 /OutputConditionIdentifier (sRGB IEC61966-2.1) /Info (sRGB IEC61966-2.1) /DestOutputProfile " + icc + " 0 R >>");
            // The flat number tree pairs each key with an array of element references. For
            // example, pages with 3 and 2 words give [0 [a b c] 1 [d e] ].
            var nums = new System.Text.StringBuilder("["); for (int i = 0; i < parentStreams.Count; i++) nums.Append(i).Append(" [").Append(Refs(parentStreams[i])).Append("] "); nums.Append(']');
            b.Set(parentTree, "<< /Nums " + nums + " >>");
            b.Set(document, "<< /Type /StructElem /S /Document /P " + root + " 0 R /K [" + Refs(pageParts) + "] >>");
            // Keys 0 to Count−1 are used, so the next free key is the page count.
            b.Set(root, "<< /Type /StructTreeRoot /K " + document + " 0 R /ParentTree " + parentTree + " 0 R /ParentTreeNextKey " + pages.Count + " >>");
            b.Set(pagesParent, "<< /Type /Pages /Count " + pages.Count + " /Kids [" + Refs(pageIds) + "] >>");
            b.Set(catalog, "<< /Type /Catalog /Pages " + pagesParent + " 0 R /Lang (en-US) /MarkInfo << /Marked true >> /StructTreeRoot " + root + " 0 R /Metadata " + xmp + " 0 R /OutputIntents [" + outputIntent + " 0 R] /ViewerPreferences << /DisplayDocTitle true >> >>");
            b.Set(info, "<< /Title (OCR document) /Creator (WelsaTec OCR) /Producer (WelsaTec OCR) /CreationDate (D:" + pdfDate + ") /ModDate (D:" + pdfDate + ") >>");
            WriteObjects(output, b.Objects, catalog, info);
        }

        /// <summary>
        /// OCR boxes are in pixels with a top-left origin, while PDF has a bottom-left origin. For
        /// example, with height 792, sy 0.24, Y 100 and Height 40, the baseline is 792 − 140 × 0.24
        /// = 758.4 and the font size is 40 × 0.24 × 0.9 = 8.64, never less than 4.
        /// </summary>
        private static void AddWord(System.Text.StringBuilder c, OcrWord word, int mcid, double pageWidth, double pageHeight, double sx, double sy)
        {
            // A null or blank word adds nothing to the content stream.
            if (word == null || string.IsNullOrWhiteSpace(word.Text)) return;
            double x = word.X * sx;
            double y = pageHeight - (word.Y + word.Height) * sy;
            double size = Math.Max(4, word.Height * sy * .9);
            // ActualText carries the bare word, while the shown string adds a space so extracted
            // text keeps words apart. Rendering mode 3 neither fills nor strokes, and the
            // translation-only Tm places the word at its box.
            c.Append("/Span <</MCID ").Append(mcid).Append(" /ActualText <FEFF").Append(Utf16(word.Text)).Append(">>> BDC\nBT /F1 ")
             .Append(F(size)).Append(" Tf 3 Tr 1 0 0 1 ").Append(F(x)).Append(' ').Append(F(y)).Append(" Tm <").Append(Utf16(word.Text + " ")).Append("> Tj ET\nEMC\n");
        }

        /// <summary>
        /// Offsets come from stream.Position, so the stream must report positions, and they count
        /// from the stream's start. Each object is written with generation 0.
        /// </summary>
        private static void WriteObjects(Stream stream, IList<PdfObject> objects, int catalog, int info)
        {
            // The second line's bytes above 127 mark the file as binary. A encodes through code
            // page 1252, so each escape becomes a single byte.
            A(stream, "%PDF-1.7\n%\xE2\xE3\xCF\xD3\n");
            long[] offsets = new long[objects.Count];
            for (int id = 1; id < objects.Count; id++)
            {
                var obj = objects[id];
                if (string.IsNullOrWhiteSpace(obj.Body)) throw new InvalidDataException("PDF object " + id + " was not initialized.");
                offsets[id] = stream.Position;
                A(stream, id + " 0 obj\n" + obj.Body + "\n");
                if (obj.Stream != null) { A(stream, "stream\n"); stream.Write(obj.Stream, 0, obj.Stream.Length); A(stream, "\nendstream\n"); }
                A(stream, "endobj\n");
            }
            long xref = stream.Position;
            // Each entry is exactly 20 bytes: a 10-digit offset, a space, a 5-digit generation, a
            // space, a type letter, a space and a newline.
            A(stream, "xref\n0 " + objects.Count + "\n0000000000 65535 f \n");
            for (int i = 1; i < objects.Count; i++) A(stream, offsets[i].ToString("0000000000", System.Globalization.CultureInfo.InvariantCulture) + " 00000 n \n");
            byte[] hash;
            // The file ID is the first 16 bytes of a SHA-256 over the current tick count and a
            // label, written as 32 hex digits and used for both ID elements.
            using (var sha = System.Security.Cryptography.SHA256.Create()) hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(DateTime.UtcNow.Ticks + ":WelsaTec OCR"));
            string idHex = BitConverter.ToString(hash, 0, 16).Replace("-", "");
            A(stream, "trailer\n<< /Size " + objects.Count + " /Root " + catalog + " 0 R /Info " + info + " 0 R /ID [<" + idHex + "><" + idHex + ">] >>\nstartxref\n" + xref + "\n%%EOF\n");
        }

        /// <summary>
        /// Produces zlib-wrapped deflate data of tightly packed RGB rows, which is what the image
        /// dictionary's FlateDecode, 8 bits and three components expect.
        /// </summary>
        private static byte[] LosslessRgb(Bitmap source)
        {
            // The canvas takes the source's DPI, so the image is drawn one to one and fills it.
            using (var clean = new Bitmap(source.Width, source.Height, PixelFormat.Format24bppRgb)) { clean.SetResolution(source.HorizontalResolution, source.VerticalResolution); using (var graphics = Graphics.FromImage(clean)) graphics.DrawImageUnscaled(source, 0, 0);
            // Locked 24bpp rows are stored BGR and padded to a multiple of 4 bytes, and the stride
            // can be negative. The row buffer holds |Stride| bytes but only Width × 3 are used,
            // e.g. 9 of 12 for a width of 3.
            var r = new Rectangle(0, 0, clean.Width, clean.Height); var data = clean.LockBits(r, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            // DeflateStream writes raw deflate, so the 78 9C header is written first and the
            // Adler-32 of the uncompressed bytes is appended big-endian once the deflater closes.
            // Here a starts at 1, c at 0, both modulo 65521. leaveOpen keeps ms usable after that
            // close.
            try { byte[] row = new byte[Math.Abs(data.Stride)]; byte[] rgb = new byte[clean.Width * 3]; using (var ms = new MemoryStream()) { ms.WriteByte(0x78); ms.WriteByte(0x9C); uint a = 1, c = 0; using (var deflate = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionMode.Compress, true)) { for (int y = 0; y < clean.Height; y++) { System.Runtime.InteropServices.Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), row, 0, row.Length); for (int x = 0; x < clean.Width; x++) { rgb[x * 3] = row[x * 3 + 2]; rgb[x * 3 + 1] = row[x * 3 + 1]; rgb[x * 3 + 2] = row[x * 3]; } for (int i = 0; i < rgb.Length; i++) { a = (a + rgb[i]) % 65521; c = (c + a) % 65521; } deflate.Write(rgb, 0, rgb.Length); } } uint adler = (c << 16) | a; ms.WriteByte((byte)(adler >> 24)); ms.WriteByte((byte)(adler >> 16)); ms.WriteByte((byte)(adler >> 8)); ms.WriteByte((byte)adler); return ms.ToArray(); } }
            finally { clean.UnlockBits(data); } }
        }

        /// <summary>
        /// The CMap has two-byte codes across the whole range and maps each code to the same
        /// Unicode value.
        /// </summary>
        private static byte[] BuildToUnicode(IEnumerable<char> characters)
        {
            var glyphs = characters.Distinct().OrderBy(x => x).ToArray();
            var sb = new System.Text.StringBuilder("/CIDInit /ProcSet findresource begin\n12 dict begin\nbegincmap\n/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\n/CMapName /WelsaTec-Identity-UCS def\n/CMapType 2 def\n1 begincodespacerange\n<0000> <FFFF>\nendcodespacerange\n");
            // Entries are emitted in blocks of at most 100, each with its own count, so 250
            // characters give blocks of 100, 100 and 50.
            for (int start = 0; start < glyphs.Length; start += 100)
            {
                int count = Math.Min(100, glyphs.Length - start);
                sb.Append(count).Append(" beginbfchar\n");
                for (int i = 0; i < count; i++)
                {
                    int code = glyphs[start + i]; sb.Append('<').Append(code.ToString("X4")).Append("> <").Append(code.ToString("X4")).Append(">\n");
                }
                sb.Append("endbfchar\n");
            }
            sb.Append("endcmap\nCMapName currentdict /CMap defineresource pop\nend\nend\n");
            return System.Text.Encoding.ASCII.GetBytes(sb.ToString());
        }

        /// <summary>
        /// The table has two big-endian bytes per code, indexed by code × 2, so 'A' (0x41) fills
        /// bytes 130 and 131. Codes not in the set stay glyph 0.
        /// </summary>
        private static byte[] BuildCidToGid(byte[] font, IEnumerable<char> characters)
        {
            byte[] map = new byte[65536 * 2];
            int cmap = TableOffset(font, "cmap"), table = FindUnicodeCmap(font, cmap);
            foreach (char c in characters.Distinct())
            {
                ushort glyph = Glyph(font, table, c);
                map[c * 2] = (byte)(glyph >> 8); map[c * 2 + 1] = (byte)glyph;
            }
            return map;
        }

        /// <summary>
        /// The /W array: each character's glyph advance in the font, in thousandths of an em.
        /// Glyphs past the last long metric take its advance.
        /// </summary>
        internal static string BuildWidths(byte[] font, IEnumerable<char> characters)
        {
            // Offset 18 of head is unitsPerEm and offset 34 of hhea is the number of long metrics.
            // Each hmtx entry is 4 bytes, starting with the advance.
            int table = FindUnicodeCmap(font, TableOffset(font, "cmap")), hmtx = TableOffset(font, "hmtx");
            int unitsPerEm = U16(font, TableOffset(font, "head") + 18), metrics = U16(font, TableOffset(font, "hhea") + 34);
            var sb = new System.Text.StringBuilder("[");
            // Each entry is "code [width]" with integer division, e.g. an advance of 1200 at 2048
            // units per em gives 1200 × 1000 / 2048 = 585.
            foreach (char c in characters.Distinct().OrderBy(x => x))
                sb.Append((int)c).Append(" [").Append(U16(font, hmtx + Math.Min((int)Glyph(font, table, c), metrics - 1) * 4) * 1000 / unitsPerEm).Append("] ");
            return sb.Append(']').ToString();
        }

        /// <summary>
        /// Reads the font's table directory: the table count is at offset 4, and 16-byte records
        /// start at 12, each holding a tag, a checksum, an offset at +8 and a length. A missing tag
        /// throws.
        /// </summary>
        private static int TableOffset(byte[] data, string name)
        {
            int count = U16(data, 4);
            for (int i = 0; i < count; i++)
            {
                int at = 12 + i * 16;
                if (at + 16 <= data.Length && System.Text.Encoding.ASCII.GetString(data, at, 4) == name) return (int)U32(data, at + 8);
            }
            throw new InvalidDataException("TrueType table is missing: " + name);
        }

        /// <summary>
        /// Looks only at format-4 subtables. Windows records with encoding 1 or 10, or any
        /// platform-0 record, qualify, and the last qualifying record wins. Subtable offsets are
        /// relative to the cmap table.
        /// </summary>
        private static int FindUnicodeCmap(byte[] data, int cmap)
        {
            int count = U16(data, cmap + 2), best = -1;
            for (int i = 0; i < count; i++)
            {
                int record = cmap + 4 + i * 8; int platform = U16(data, record), encoding = U16(data, record + 2), sub = cmap + (int)U32(data, record + 4);
                if (sub + 2 > data.Length || U16(data, sub) != 4) continue;
                if ((platform == 3 && (encoding == 1 || encoding == 10)) || platform == 0) best = sub;
            }
            if (best < 0) throw new InvalidDataException("A Unicode TrueType cmap was not found.");
            return best;
        }

        /// <summary>
        /// Anything other than format 4 and any uncovered code give glyph 0. Segments are sorted by
        /// end code, so the first one ending at or after the code decides.
        /// </summary>
        private static ushort Glyph(byte[] data, int table, int code)
        {
            if (U16(data, table) != 4) return 0;
            // After the 14-byte header come the end codes, a 2-byte pad, the start codes, the
            // deltas and the range offsets, each segments × 2 bytes long.
            int segments = U16(data, table + 6) / 2, end = table + 14, start = end + segments * 2 + 2, delta = start + segments * 2, offset = delta + segments * 2;
            for (int i = 0; i < segments; i++)
            {
                int endCode = U16(data, end + i * 2); if (code > endCode) continue;
                int startCode = U16(data, start + i * 2), idDelta = (short)U16(data, delta + i * 2), idOffset = U16(data, offset + i * 2);
                if (code < startCode) return 0;
                // The ushort cast wraps modulo 65536, e.g. code 65 with delta −29 gives 36.
                if (idOffset == 0) return (ushort)(code + idDelta);
                // The range offset is measured from its own slot, so the glyph index lies that
                // many bytes past it plus two bytes per code above startCode.
                int p = offset + i * 2 + idOffset + (code - startCode) * 2;
                if (p + 2 > data.Length) return 0; int g = U16(data, p); return g == 0 ? (ushort)0 : (ushort)(g + idDelta);
            }
            return 0;
        }

        /// <summary>
        /// Big-endian readers. Any read outside the buffer throws InvalidDataException rather than
        /// IndexOutOfRangeException.
        /// </summary>
        private static int U16(byte[] data, int at) { if (at < 0 || at + 2 > data.Length) throw new InvalidDataException("Invalid TrueType data."); return (data[at] << 8) | data[at + 1]; }
        private static uint U32(byte[] data, int at) { if (at < 0 || at + 4 > data.Length) throw new InvalidDataException("Invalid TrueType data."); return ((uint)data[at] << 24) | ((uint)data[at+1] << 16) | ((uint)data[at+2] << 8) | data[at+3]; }
        /// <summary>
        /// Formats ids as indirect references, e.g. 5 and 6 become "5 0 R 6 0 R".
        /// </summary>
        private static string Refs(IEnumerable<int> ids) { return string.Join(" ", ids.Select(x => x + " 0 R")); }
        /// <summary>
        /// Gives UTF-16BE as uppercase hex, e.g. "Hi" becomes 00480069. Null becomes an empty
        /// string.
        /// </summary>
        private static string Utf16(string s) { var sb = new System.Text.StringBuilder(); foreach (byte b in System.Text.Encoding.BigEndianUnicode.GetBytes(s ?? "")) sb.Append(b.ToString("X2")); return sb.ToString(); }
        private static void A(Stream s, string t) { byte[] b = System.Text.Encoding.GetEncoding(1252).GetBytes(t); s.Write(b, 0, b.Length); }
        /// <summary>
        /// Gives at most three decimals in invariant culture, e.g. 612 becomes "612" and 1/3
        /// becomes "0.333".
        /// </summary>
        private static string F(double d) { return d.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture); }
    }
}
