/*
 * Turns a page-range expression into a sorted list of distinct page numbers within 1..total,
 * throwing ArgumentException with code OCR-E104 for malformed input.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelsaTec.OCR
{
    static class PageSelection
    {
        /// <summary>Returns unique, sorted 1-based page numbers from expressions such as 1-3,5,8- or all.</summary>
        public static IList<int> Select(string expression, int total)
        {
            // With no pages the expression is not checked at all and an empty list comes back.
            if (total < 1) return new List<int>();
            string value = (expression ?? "all").Trim();
            if (value.Length == 0 || value.Equals("all", StringComparison.OrdinalIgnoreCase))
                return Enumerable.Range(1, total).ToList();
            SortedSet<int> selected = new SortedSet<int>();
            // En and em dashes are accepted as range separators.
            string normalized = value.Replace('–', '-').Replace('—', '-');
            foreach (string part in normalized.Split(','))
            {
                string item = part.Trim();
                // Empty items, as in 1,,3 or a trailing comma, are rejected.
                if (item.Length == 0) throw Invalid();
                int dash = item.IndexOf('-');
                if (dash < 0)
                {
                    int number;
                    if (!int.TryParse(item, out number) || number < 1) throw Invalid();
                    // Single numbers above total are skipped rather than rejected.
                    if (number <= total) selected.Add(number);
                }
                else
                {
                    // A second dash, as in 1-2-3, is rejected.
                    if (item.IndexOf('-', dash + 1) >= 0) throw Invalid();
                    string left = item.Substring(0, dash).Trim();
                    string right = item.Substring(dash + 1).Trim();
                    // An open end defaults to 1 or total: with total 10, 8- gives 8 to 10 and -3
                    // gives 1 to 3.
                    int start = 1, end = total;
                    if (left.Length > 0 && (!int.TryParse(left, out start) || start < 1)) throw Invalid();
                    if (right.Length > 0 && (!int.TryParse(right, out end) || end < 1)) throw Invalid();
                    // A lone dash and reversed ranges such as 5-3 are rejected.
                    if ((left.Length == 0 && right.Length == 0) || start > end) throw Invalid();
                    // The loop stops at total, so 8-20 with total 10 adds 8, 9 and 10.
                    for (int number = Math.Max(1, start); number <= Math.Min(total, end); number++) selected.Add(number);
                }
            }
            // Well-formed input that selects nothing, such as 12 with total 10, throws
            // ArgumentOutOfRangeException instead.
            if (selected.Count == 0) throw new ArgumentOutOfRangeException("expression", "OCR-E104: The page range does not select a page in this document.");
            return selected.ToList();
        }

        static ArgumentException Invalid() { return new ArgumentException("OCR-E104: Use page numbers and ranges such as 1-3,5,8- or all."); }
    }
}
