/*
 * Splits an OCR page's words into typed layout blocks with a reading order. Analyze groups words
 * into lines with BuildLines. If any region is marked as user-edited, it hands the lines to
 * FromEditedRegions. Otherwise it finds one table with DetectTable and StableColumns, stacks the
 * other lines into blocks with VerticalGap and HorizontalOverlap, and then numbers and labels the
 * blocks, using LooksLikeTable as one of the tests. CreateEditableRegions runs Analyze and turns
 * each block into an unedited region. Smaller Y values are nearer the top of the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelsaTec.OCR
{
    internal static class LayoutAnalyzer
    {
        public static IList<LayoutBlock> Analyze(OcrPage page)
        {
            // Null and blank words are dropped here, and where edited regions read page.Words
            // again, so no later step has to check word text.
            List<OcrWord> words = (page.Words ?? new List<OcrWord>()).Where(w => w != null && !string.IsNullOrWhiteSpace(w.Text)).ToList();
            // These lines are used only when edited regions take over; otherwise they are rebuilt
            // below without the table words.
            List<LayoutLine> allLines = BuildLines(words, true);
            if (page.Regions != null && page.Regions.Any(r => r != null && r.UserEdited))
            {
                return FromEditedRegions(page, allLines);
            }
            IList<LayoutLine> tableLines = DetectTable(words, page.PixelWidth, page.PixelHeight);
            HashSet<OcrWord> tableWords = new HashSet<OcrWord>(tableLines.SelectMany(x => x.Words));
            // Table words are removed before the lines are rebuilt, so a table row cannot also
            // join a text block.
            allLines = BuildLines(words.Where(w => !tableWords.Contains(w)).ToList(), true);

            List<LayoutBlock> blocks = new List<LayoutBlock>();
            foreach (LayoutLine line in allLines.OrderBy(x => x.Y).ThenBy(x => x.X))
            {
                // A line joins the most recently added block that is close enough below it and
                // overlaps it sideways; otherwise it starts a new block. For example, a block
                // averaging 20 px per line and a 24 px line allow a gap of max(10, 24 × 1.8) =
                // 43.2 px.
                LayoutBlock block = blocks.LastOrDefault(b => VerticalGap(b, line) <= Math.Max(10.0, Math.Max(b.Lines.Average(x => x.Height), line.Height) * 1.8) && HorizontalOverlap(b, line) >= 0.18);
                if (block == null)
                {
                    block = new LayoutBlock();
                    blocks.Add(block);
                }
                block.Lines.Add(line);
            }

            // DetectTable returns either no rows or at least three, so the table block is added
            // whenever rows were found.
            if (tableLines.Count >= 3)
            {
                LayoutBlock table = new LayoutBlock { Type = "Table" };
                table.Lines.AddRange(tableLines);
                blocks.Add(table);
            }

            // With no pixel height, the lowest block bottom serves as the page height, and it is
            // never below 1.
            double pageHeight = page.PixelHeight > 0 ? page.PixelHeight : Math.Max(1.0, blocks.Select(b => b.Y + b.Height).DefaultIfEmpty(1.0).Max());
            // Median line height of the non-table lines, taking the upper middle value for an even
            // count. For example, heights 10, 12 and 30 give 12, so a single-line heading must be
            // taller than 17.4.
            double typical = allLines.Count == 0 ? 1.0 : allLines.Select(x => x.Height).OrderBy(x => x).ElementAt(allLines.Count / 2);
            int order = 0;
            foreach (LayoutBlock block in blocks.OrderBy(b => b.Y).ThenBy(b => b.X))
            {
                block.ReadingOrder = ++order;
                // The order of these tests decides the type. A table or heading lying in the top
                // 8% or bottom 8% of the page is labelled Header or Footer; elsewhere the rows
                // that DetectTable found stay a Table.
                block.Type =
                    block.Y < pageHeight * 0.08 ? "Header" :
                    block.Y + block.Height > pageHeight * 0.92 ? "Footer" :
                    block.Type == "Table" || LooksLikeTable(block, typical) ? "Table" :
                    block.Lines.Count == 1 && block.Lines[0].Height > typical * 1.45 ? "Heading" :
                    "Text";
            }
            return blocks.OrderBy(b => b.ReadingOrder).ToList();
        }

        /// <summary>
        /// Because Analyze returns the edited regions when any region is user-edited, this then
        /// rebuilds those regions with UserEdited cleared.
        /// </summary>
        public static List<OcrRegion> CreateEditableRegions(OcrPage page)
        {
            return Analyze(page).Select(b => new OcrRegion
            {
                ReadingOrder = b.ReadingOrder,
                Type = b.Type,
                X = b.X,
                Y = b.Y,
                Width = b.Width,
                Height = b.Height,
                UserEdited = false
            }).ToList();
        }

        private static IList<LayoutBlock> FromEditedRegions(OcrPage page, IList<LayoutLine> lines)
        {
            List<LayoutBlock> blocks = new List<LayoutBlock>();
            HashSet<OcrWord> assigned = new HashSet<OcrWord>();
            foreach (OcrRegion region in page.Regions.Where(r => r != null).OrderBy(r => r.ReadingOrder))
            {
                LayoutBlock block = new LayoutBlock
                {
                    ReadingOrder = region.ReadingOrder,
                    Type = string.IsNullOrWhiteSpace(region.Type) ? "Text" : region.Type,
                    Region = region
                };
                // A word belongs to the region when its centre falls inside it, edges included.
                // Only Table regions use this list.
                List<OcrWord> selected = (page.Words ?? new List<OcrWord>()).Where(word =>
                    word != null && !string.IsNullOrWhiteSpace(word.Text) && word.X + word.Width / 2.0 >= region.X && word.X + word.Width / 2.0 <= region.X + region.Width &&
                    word.Y + word.Height / 2.0 >= region.Y && word.Y + word.Height / 2.0 <= region.Y + region.Height).ToList();
                if (string.Equals(block.Type, "Table", StringComparison.OrdinalIgnoreCase))
                {
                    // Table regions regroup their words purely by position and ignore native line
                    // numbers.
                    block.Lines.AddRange(BuildLines(selected, false));
                }
                else
                {
                    foreach (LayoutLine line in lines)
                    {
                        double centerX = line.X + line.Width / 2.0;
                        double centerY = line.Y + line.Height / 2.0;
                        // A line is taken by its centre, so overlapping regions can both receive
                        // the same line.
                        if (centerX >= region.X && centerX <= region.X + region.Width && centerY >= region.Y && centerY <= region.Y + region.Height)
                        {
                            block.Lines.Add(line);
                        }
                    }
                }
                foreach (OcrWord word in block.Lines.SelectMany(x => x.Words))
                {
                    assigned.Add(word);
                }
                blocks.Add(block);
            }
            // Words left over are grouped into lines and attached to the block whose centre is
            // nearest by summed X and Y distance. Ties go to the earliest block in reading order,
            // because OrderBy keeps the input order.
            foreach (LayoutLine orphan in BuildLines((page.Words ?? new List<OcrWord>()).Where(word => word != null && !string.IsNullOrWhiteSpace(word.Text) && !assigned.Contains(word)).ToList(), true))
            {
                LayoutBlock owner = blocks.OrderBy(b => Math.Abs((b.X + b.Width / 2.0) - (orphan.X + orphan.Width / 2.0)) + Math.Abs((b.Y + b.Height / 2.0) - (orphan.Y + orphan.Height / 2.0))).FirstOrDefault();
                if (owner != null)
                {
                    owner.Lines.Add(orphan);
                }
            }
            return blocks.OrderBy(b => b.ReadingOrder).ToList();
        }

        private static double VerticalGap(LayoutBlock block, LayoutLine line)
        {
            // The result is zero when the line starts above the block's bottom edge.
            return Math.Max(0.0, line.Y - (block.Y + block.Height));
        }

        private static double HorizontalOverlap(LayoutBlock block, LayoutLine line)
        {
            double overlap = Math.Max(0.0, Math.Min(block.X + block.Width, line.X + line.Width) - Math.Max(block.X, line.X));
            // The overlap is measured against the narrower of the two, with a divisor of at least
            // 1. For example, a block spanning 0–200 and a line spanning 150–400 give 50 / 200 =
            // 0.25, which passes the 0.18 test.
            return overlap / Math.Max(1.0, Math.Min(block.Width, line.Width));
        }

        private static bool LooksLikeTable(LayoutBlock block, double tolerance)
        {
            if (block.Lines.Count < 2 || block.Lines.Count(x => x.Words.Count >= 3) < 2) return false;
            // The first line with three or more words supplies the column positions. Skip(1) drops
            // the block's first line, which may not be the anchor line, so the anchor line can
            // count as a match for itself.
            LayoutLine anchors = block.Lines.First(x => x.Words.Count >= 3);
            int matches = 0;
            foreach (OcrWord anchor in anchors.Words)
            {
                // Each anchor word is counted as a column when enough later lines have a word
                // starting near the same X. With two lines, one match is enough; with more lines,
                // two are needed.
                if (block.Lines.Skip(1).Count(line => line.Words.Any(w => Math.Abs(w.X - anchor.X) <= Math.Max(6.0, tolerance))) >= Math.Min(2, block.Lines.Count - 1))
                {
                    matches++;
                }
            }
            return matches >= 3;
        }

        private static List<LayoutLine> BuildLines(IList<OcrWord> words, bool honorNativeLines)
        {
            List<LayoutLine> lines = new List<LayoutLine>();
            if (honorNativeLines && words.Any(w => w.Line > 0))
            {
                // Words without a positive Line value all fall into one group keyed int.MaxValue,
                // and that key becomes the line's Number.
                foreach (var group in words.GroupBy(w => w.Line > 0 ? w.Line : int.MaxValue).OrderBy(g => g.Min(w => w.Y)).ThenBy(g => g.Min(w => w.X)))
                {
                    LayoutLine line = new LayoutLine { Number = group.Key };
                    line.Words.AddRange(group.OrderBy(w => w.X));
                    lines.Add(line);
                }
                return lines.OrderBy(x => x.Y).ThenBy(x => x.X).ToList();
            }
            foreach (OcrWord word in words.OrderBy(w => w.Y + w.Height / 2.0).ThenBy(w => w.X))
            {
                double center = word.Y + word.Height / 2.0;
                // A word joins the nearest line whose vertical centre is within max(6, 0.65 × the
                // taller height). For example, a 20 px line centred at 110 takes a word centred at
                // 120, because 10 ≤ 13.
                LayoutLine line = lines.OrderBy(x => Math.Abs((x.Y + x.Height / 2.0) - center))
                    .FirstOrDefault(x => Math.Abs((x.Y + x.Height / 2.0) - center) <= Math.Max(6.0, Math.Max(x.Height, word.Height) * 0.65));
                if (line == null)
                {
                    // Numbers follow creation order, not the final top-to-bottom order.
                    line = new LayoutLine { Number = lines.Count + 1 };
                    lines.Add(line);
                }
                line.Words.Add(word);
                line.Words.Sort((a, b) => a.X.CompareTo(b.X));
            }
            return lines.OrderBy(x => x.Y).ThenBy(x => x.X).ToList();
        }

        private static IList<LayoutLine> DetectTable(IList<OcrWord> words, double pageWidth, double pageHeight)
        {
            List<LayoutLine> candidates = BuildLines(words, false).Where(x => x.Words.Count >= 3).OrderBy(x => x.Y).ToList();
            if (candidates.Count < 3) return new List<LayoutLine>();
            // Median word height of the page, used to scale both the column tolerance and the
            // allowed row gap.
            double typical = words.Count == 0 ? 1.0 : words.Select(x => x.Height).OrderBy(x => x).ElementAt(words.Count / 2);
            double width = pageWidth > 0 ? pageWidth : words.Select(x => x.X + x.Width).DefaultIfEmpty(1.0).Max();
            double height = pageHeight > 0 ? pageHeight : words.Select(x => x.Y + x.Height).DefaultIfEmpty(1.0).Max();
            // For example, a median of 12 px on a 2480 px wide page gives max(10, 19.2, 44.64) =
            // 44.64 px.
            double tolerance = Math.Max(10.0, Math.Max(typical * 1.6, width * 0.018));
            List<LayoutLine> best = null;
            foreach (LayoutLine baseLine in candidates)
            {
                // Every candidate is tried as the base row. It always matches itself, because it
                // has at least three words.
                List<LayoutLine> rows = candidates.Where(row => StableColumns(baseLine, row, tolerance) >= 3).OrderBy(row => row.Y).ToList();
                if (rows.Count < 3) continue;
                List<LayoutLine> current = new List<LayoutLine>();
                foreach (LayoutLine row in rows)
                {
                    // A gap larger than max(5.5 × median, 16% of the page height) splits the rows
                    // into separate runs. Only a strictly longer run replaces the best one, so on
                    // a tie the earlier run stays.
                    if (current.Count > 0 && row.Y - (current[current.Count - 1].Y + current[current.Count - 1].Height) > Math.Max(typical * 5.5, height * 0.16))
                    {
                        if (best == null || current.Count > best.Count) best = new List<LayoutLine>(current);
                        current.Clear();
                    }
                    current.Add(row);
                }
                if (best == null || current.Count > best.Count) best = new List<LayoutLine>(current);
            }
            if (best == null || best.Count < 3) return new List<LayoutLine>();
            // This renumbers the chosen LayoutLine objects themselves.
            for (int i = 0; i < best.Count; i++) best[i].Number = i + 1;
            return best;
        }

        private static int StableColumns(LayoutLine anchors, LayoutLine row, double tolerance)
        {
            int count = 0;
            HashSet<OcrWord> used = new HashSet<OcrWord>();
            foreach (OcrWord anchor in anchors.Words.OrderBy(x => x.X))
            {
                // Anchors are matched from left to right, and each row word can be matched only
                // once. A nearest word outside the tolerance stays free for later anchors.
                OcrWord match = row.Words.Where(x => !used.Contains(x)).OrderBy(x => Math.Abs(x.X - anchor.X)).FirstOrDefault();
                if (match != null && Math.Abs(match.X - anchor.X) <= tolerance)
                {
                    used.Add(match);
                    count++;
                }
            }
            return count;
        }
    }
}
