/*
 * Searches page texts for a query with culture-aware comparison, optionally case-sensitive and
 * limited to whole words, and records each hit as a page, start and length. Replace runs the same
 * search, groups the hits by page and rewrites each page's text, returning the number of hits.
 * Null pages and null texts count as empty, and an empty query finds nothing.
 */
using System;
using System.Collections.Generic;

namespace WelsaTec.OCR
{
    internal sealed class SearchHit { public OcrPage Page { get; set; } public int Start { get; set; } public int Length { get; set; } }

    internal static class DocumentSearch
    {
        internal static List<SearchHit> Find(IEnumerable<OcrPage> pages, string query, bool matchCase, bool wholeWord)
        {
            var hits = new List<SearchHit>();
            if (string.IsNullOrEmpty(query) || pages == null) return hits;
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
                    // A whole-word hit needs a non-word character or an edge of the text on both
                    // sides of the match.
                    if (!wholeWord || (Boundary(text, found - 1) && Boundary(text, found + length)))
                        hits.Add(new SearchHit { Page = page, Start = found, Length = length });
                    // The length is at least one, so this always moves forward by at least one
                    // character and the loop ends.
                    index = found + Math.Max(1, length);
                }
            }
            return hits;
        }

        internal static int Replace(IEnumerable<OcrPage> pages, string query, string replacement, bool matchCase, bool wholeWord)
        {
            // Only pages with at least one hit are rewritten. Those pages have non-null text,
            // because empty text never yields a hit for a non-empty query.
            var hits = Find(pages, query, matchCase, wholeWord);
            var byPage = new Dictionary<OcrPage, List<SearchHit>>();
            foreach (var hit in hits) { List<SearchHit> list; if (!byPage.TryGetValue(hit.Page, out list)) byPage[hit.Page] = list = new List<SearchHit>(); list.Add(hit); }
            foreach (var pair in byPage)
            {
                string text = pair.Key.Text;
                // Hits are stored in ascending order, so replacing from the last one back keeps
                // the earlier starts valid when the replacement's length differs from the match. A
                // null replacement deletes the match.
                for (int i = pair.Value.Count - 1; i >= 0; i--) { var hit = pair.Value[i]; text = text.Remove(hit.Start, hit.Length).Insert(hit.Start, replacement ?? ""); }
                pair.Key.Text = text;
            }
            return hits.Count;
        }

        /// <summary>
        /// Positions outside the text count as boundaries. Letters, digits and the underscore are
        /// word characters.
        /// </summary>
        private static bool Boundary(string text, int index) { if (index < 0 || index >= text.Length) return true; char ch = text[index]; return !char.IsLetterOrDigit(ch) && ch != '_'; }
    }
}
