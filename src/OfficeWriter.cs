/*
 * Writes recognized pages to Word and Excel files by building each part's XML as a string and
 * placing it in an Open Packaging Conventions package that writes to the stream AtomicFile.Write
 * provides. Both save methods create the parts and their relationships first, fill a
 * StringBuilder, then hand the text to Write, which stores it as UTF-8 without a byte order mark.
 * Text values pass through X for XML escaping, and numbers through N for culture-independent
 * formatting. Layout blocks come from LayoutAnalyzer.Analyze, called afresh for each page in both
 * formats.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Security;
using System.Text;

namespace WelsaTec.OCR
{
    /// <summary>Small native OOXML writer for Word and Excel.</summary>
    static class OfficeWriter
    {
        /// <summary>
        /// Lays out one section per page: a bold heading, the page image when its file exists, then
        /// the analyzed blocks, with a page break between pages but none after the last. The whole
        /// body is built in memory and written to the single document part at the end.
        /// </summary>
        internal static void SaveDocx(string path, IList<OcrPage> pages)
        {
            AtomicFile.Write(path, delegate(Stream stream)
            {
                using (Package package = Package.Open(stream, FileMode.Create, FileAccess.ReadWrite))
                {
                    Uri uri = new Uri("/word/document.xml", UriKind.Relative);
                    // The package-level relationship created next marks this part as the main
                    // document; without it Word cannot find the body.
                    PackagePart part = package.CreatePart(uri,
                        "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml",
                        CompressionOption.Maximum);
                    package.CreateRelationship(uri, TargetMode.Internal,
                        "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument");
                    StringBuilder body = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                        "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\" " +
                        "xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" " +
                        "xmlns:v=\"urn:schemas-microsoft-com:vml\"><w:body>");
                    for (int i = 0; i < pages.Count; i++)
                    {
                        OcrPage page = pages[i];
                        // w:sz is in half-points, so 32 gives a 16-point heading; the source path
                        // is cut to its file name and escaped.
                        body.Append("<w:p><w:r><w:rPr><w:b/><w:sz w:val=\"32\"/></w:rPr><w:t>Page ")
                            .Append(page.Number).Append(" — ").Append(X(Path.GetFileName(page.SourcePath))).Append("</w:t></w:r></w:p>");
                        // The 1-based position in the list, not page.Number, names the media part
                        // and relationship id, so they stay unique even if two pages share a
                        // number.
                        string relationship = AddPageImage(package, part, page, i + 1);
                        if (relationship != null)
                        {
                            double width = 468.0;
                            // Width is fixed at 468 points and height follows the pixel aspect
                            // ratio, capped at 620 points: a 2480×3508 scan gives 468×3508/2480 ≈
                            // 662, so 620 is used. A pixel width of zero or less falls back to 300
                            // points, which also avoids dividing by zero.
                            double height = page.PixelWidth <= 0 ? 300.0 : Math.Min(620.0, width * page.PixelHeight / page.PixelWidth);
                            body.Append("<w:p><w:r><w:pict><v:shape type=\"#_x0000_t75\" style=\"width:")
                                .Append(N(width)).Append("pt;height:").Append(N(height))
                                .Append("pt\"><v:imagedata r:id=\"").Append(relationship)
                                .Append("\"/></v:shape></w:pict></w:r></w:p>");
                        }
                        IList<LayoutBlock> blocks = LayoutAnalyzer.Analyze(page);
                        foreach (LayoutBlock block in blocks)
                        {
                            if (block.Type == "Table")
                            {
                                // Border w:sz is in eighths of a point, so 4 draws half-point
                                // lines around the table and between all cells.
                                body.Append("<w:tbl><w:tblPr><w:tblBorders><w:top w:val=\"single\" w:sz=\"4\"/><w:left w:val=\"single\" w:sz=\"4\"/>")
                                    .Append("<w:bottom w:val=\"single\" w:sz=\"4\"/><w:right w:val=\"single\" w:sz=\"4\"/>")
                                    .Append("<w:insideH w:val=\"single\" w:sz=\"4\"/><w:insideV w:val=\"single\" w:sz=\"4\"/></w:tblBorders></w:tblPr>");
                                // Each analyzed line becomes a table row and each of its words a
                                // cell, so rows can have different cell counts.
                                foreach (LayoutLine row in block.Lines)
                                {
                                    body.Append("<w:tr>");
                                    foreach (OcrWord cell in row.Words)
                                        body.Append("<w:tc><w:p><w:r><w:t xml:space=\"preserve\">")
                                            .Append(X(cell.Text)).Append("</w:t></w:r></w:p></w:tc>");
                                    body.Append("</w:tr>");
                                }
                                body.Append("</w:tbl>");
                            }
                            else
                            {
                                // Non-table blocks give one paragraph per line; only Heading
                                // blocks get bold 14-point text, and xml:space preserve keeps
                                // leading and trailing spaces.
                                foreach (LayoutLine line in block.Lines)
                                    body.Append("<w:p><w:r>")
                                        .Append(block.Type == "Heading" ? "<w:rPr><w:b/><w:sz w:val=\"28\"/></w:rPr>" : "")
                                        .Append("<w:t xml:space=\"preserve\">").Append(X(line.Text)).Append("</w:t></w:r></w:p>");
                            }
                        }
                        if (i + 1 < pages.Count)
                            body.Append("<w:p><w:r><w:br w:type=\"page\"/></w:r></w:p>");
                    }
                    // Page size 12240×15840 twips is 8.5×11 inches, and 1080-twip margins are
                    // three-quarter inches.
                    body.Append("<w:sectPr><w:pgSz w:w=\"12240\" w:h=\"15840\"/>")
                        .Append("<w:pgMar w:top=\"1080\" w:right=\"1080\" w:bottom=\"1080\" w:left=\"1080\"/></w:sectPr></w:body></w:document>");
                    Write(part, body.ToString());
                }
            });
        }

        static string AddPageImage(Package package, PackagePart document, OcrPage page, int number)
        {
            // Returning null makes SaveDocx skip the picture paragraph when the page has no
            // existing image file.
            if (page == null || string.IsNullOrEmpty(page.ImagePath) || !File.Exists(page.ImagePath)) return null;
            Uri uri = new Uri("/word/media/page-" + number + ".png", UriKind.Relative);
            PackagePart image = package.CreatePart(uri, "image/png", CompressionOption.Maximum);
            // The image is decoded with System.Drawing and re-encoded as PNG, so any format Bitmap
            // can read ends up matching the declared image/png content type.
            using (System.Drawing.Bitmap source = new System.Drawing.Bitmap(page.ImagePath))
            using (Stream stream = image.GetStream(FileMode.Create, FileAccess.Write))
                source.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
            string id = "rImg" + number;
            // The target is relative to the document part's folder, so media/page-N.png resolves
            // to the part created above; the returned id is what v:imagedata r:id must reference.
            document.CreateRelationship(new Uri("media/page-" + number + ".png", UriKind.Relative), TargetMode.Internal,
                "http://schemas.openxmlformats.org/officeDocument/2006/relationships/image", id);
            return id;
        }

        /// <summary>
        /// Produces three sheets: Pages with one row of full text per page, Words with one row per
        /// recognized word and its box, and Layout with one row per analyzed line, tagged with its
        /// block's reading order and type.
        /// </summary>
        internal static void SaveXlsx(string path, IList<OcrPage> pages)
        {
            AtomicFile.Write(path, delegate(Stream stream)
            {
                using (Package package = Package.Open(stream, FileMode.Create, FileAccess.ReadWrite))
                {
                    Uri workbook = new Uri("/xl/workbook.xml", UriKind.Relative);
                    Uri pagesSheet = new Uri("/xl/worksheets/sheet1.xml", UriKind.Relative);
                    Uri wordsSheet = new Uri("/xl/worksheets/sheet2.xml", UriKind.Relative);
                    Uri layoutSheet = new Uri("/xl/worksheets/sheet3.xml", UriKind.Relative);
                    PackagePart wb = package.CreatePart(workbook,
                        "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml", CompressionOption.Maximum);
                    package.CreateRelationship(workbook, TargetMode.Internal,
                        "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument");
                    PackagePart p1 = package.CreatePart(pagesSheet,
                        "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml", CompressionOption.Maximum);
                    PackagePart p2 = package.CreatePart(wordsSheet,
                        "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml", CompressionOption.Maximum);
                    PackagePart p3 = package.CreatePart(layoutSheet,
                        "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml", CompressionOption.Maximum);
                    // The ids rId1 to rId3 must match the r:id values in the workbook XML written
                    // next; changing one without the other leaves a sheet unresolved.
                    wb.CreateRelationship(new Uri("worksheets/sheet1.xml", UriKind.Relative), TargetMode.Internal,
                        "http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet", "rId1");
                    wb.CreateRelationship(new Uri("worksheets/sheet2.xml", UriKind.Relative), TargetMode.Internal,
                        "http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet", "rId2");
                    wb.CreateRelationship(new Uri("worksheets/sheet3.xml", UriKind.Relative), TargetMode.Internal,
                        "http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet", "rId3");
                    Write(wb, "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                        "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">" +
                        "<sheets><sheet name=\"Pages\" sheetId=\"1\" r:id=\"rId1\"/><sheet name=\"Words\" sheetId=\"2\" r:id=\"rId2\"/><sheet name=\"Layout\" sheetId=\"3\" r:id=\"rId3\"/></sheets></workbook>");
                    // One builder serves all three sheets, so the Clear after each Write is needed
                    // or the next sheet would begin with the previous sheet's XML.
                    StringBuilder content = new StringBuilder();
                    SheetStart(content);
                    Row(content, "Page", "Source", "Text");
                    foreach (OcrPage page in pages) Row(content, page.Number.ToString(), Path.GetFileName(page.SourcePath), page.Text);
                    SheetEnd(content);
                    Write(p1, content.ToString());
                    content.Clear();
                    SheetStart(content);
                    Row(content, "Page", "Line", "Word", "X", "Y", "Width", "Height");
                    // Coordinates pass through N and are then written as text cells, so the
                    // spreadsheet holds them as strings rather than numbers.
                    foreach (OcrPage page in pages)
                        foreach (OcrWord w in page.Words)
                            Row(content, page.Number.ToString(), w.Line.ToString(), w.Text, N(w.X), N(w.Y), N(w.Width), N(w.Height));
                    SheetEnd(content);
                    Write(p2, content.ToString());
                    content.Clear();
                    SheetStart(content);
                    Row(content, "Page", "ReadingOrder", "RegionType", "Line", "Text", "X", "Y", "Width", "Height");
                    foreach (OcrPage page in pages)
                        foreach (LayoutBlock block in LayoutAnalyzer.Analyze(page))
                            foreach (LayoutLine line in block.Lines)
                                Row(content, page.Number.ToString(), block.ReadingOrder.ToString(), block.Type, line.Number.ToString(), line.Text,
                                    N(line.X), N(line.Y), N(line.Width), N(line.Height));
                    SheetEnd(content);
                    Write(p3, content.ToString());
                }
            });
        }

        static void SheetStart(StringBuilder b)
        {
            b.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
        }
        static void SheetEnd(StringBuilder b) { b.Append("</sheetData></worksheet>"); }
        /// <summary>
        /// Cells carry no reference attribute, so each value lands in the next column in argument
        /// order; every value, numeric or not, is stored as an inline string.
        /// </summary>
        static void Row(StringBuilder b, params string[] values)
        {
            b.Append("<row>");
            foreach (string value in values)
                b.Append("<c t=\"inlineStr\"><is><t xml:space=\"preserve\">").Append(X(value)).Append("</t></is></c>");
            b.Append("</row>");
        }
        static void Write(PackagePart part, string value)
        {
            using (Stream stream = part.GetStream(FileMode.Create, FileAccess.Write))
            {
                // new UTF8Encoding(false) omits the byte order mark; FileMode.Create replaces any
                // content the part already had.
                byte[] bytes = new UTF8Encoding(false).GetBytes(value);
                stream.Write(bytes, 0, bytes.Length);
            }
        }
        /// <summary>
        /// SecurityElement.Escape replaces &lt;, &gt;, &amp;, quotes and apostrophes; null input
        /// becomes an empty string.
        /// </summary>
        static string X(string value) { return SecurityElement.Escape(value ?? "") ?? ""; }
        /// <summary>
        /// Invariant culture with at most three decimals: 12.34567 becomes 12.346 and 5.0 becomes
        /// 5, with a point separator regardless of the user's locale.
        /// </summary>
        static string N(double value) { return value.ToString("0.###", CultureInfo.InvariantCulture); }
    }
}
