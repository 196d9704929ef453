/*
 * Describes a page's layout as lines of words and blocks of lines. A line's box is the union of
 * its words' boxes. A block's box is its region's box when Region is set, and otherwise the union
 * of its lines' boxes. Every box value is recomputed on each read, and empty collections give
 * zeros.
 */
using System.Collections.Generic;
using System.Linq;

namespace WelsaTec.OCR
{
    internal sealed class LayoutLine
    {
        public int Number;
        public readonly List<OcrWord> Words = new List<OcrWord>();
        public double X { get { return Words.Count == 0 ? 0 : Words.Min(w => w.X); } }
        public double Y { get { return Words.Count == 0 ? 0 : Words.Min(w => w.Y); } }
        public double Width { get { return Words.Count == 0 ? 0 : Words.Max(w => w.X + w.Width) - X; } }
        public double Height { get { return Words.Count == 0 ? 0 : Words.Max(w => w.Y + w.Height) - Y; } }
        /// <summary>
        /// Words are joined left to right by X, whatever order they were added in.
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
        /// A set Region takes precedence over the lines, even if the lines reach outside it.
        /// </summary>
        public double X { get { return Region == null ? (Lines.Count == 0 ? 0 : Lines.Min(x => x.X)) : Region.X; } }
        public double Y { get { return Region == null ? (Lines.Count == 0 ? 0 : Lines.Min(x => x.Y)) : Region.Y; } }
        public double Width { get { return Region == null ? (Lines.Count == 0 ? 0 : Lines.Max(x => x.X + x.Width) - X) : Region.Width; } }
        public double Height { get { return Region == null ? (Lines.Count == 0 ? 0 : Lines.Max(x => x.Y + x.Height) - Y) : Region.Height; } }
    }
}
