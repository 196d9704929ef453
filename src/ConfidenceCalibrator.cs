/*
 * Scores how sure the recognizer is of each word by comparing two passes over the same page.
 * CreateProbe writes an enhanced, grayscale, denoised copy of the page image. Assign matches each
 * primary word to the probe word whose box center is nearest, then blends how alike their texts
 * are with how close they sit. AssignFallback scores words from their text alone. Each method
 * writes Confidence and ConfidenceReason on the words it is given.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;

namespace WelsaTec.OCR
{
    internal static class ConfidenceCalibrator
    {
        /// <summary>
        /// Returns the path of the new PNG, named with a random GUID so probes sharing a cache
        /// folder cannot collide. Nothing here deletes the file, and the token is passed on to the
        /// preprocessor.
        /// </summary>
        internal static string CreateProbe(string imagePath, string cacheFolder, System.Threading.CancellationToken token)
        {
            string result = System.IO.Path.Combine(cacheFolder, "confidence-probe-" + Guid.NewGuid().ToString("N") + ".png");
            using (var source = new Bitmap(imagePath))
            using (var probe = OcrPreprocessor.Apply(source, new PreprocessOptions { AutoEnhance = true, Grayscale = true, Denoise = true }, token))
                probe.Save(result, ImageFormat.Png);
            return result;
        }

        internal static void Assign(IList<OcrWord> primary, IList<OcrWord> probe)
        {
            primary = primary ?? new List<OcrWord>();
            probe = probe ?? new List<OcrWord>();
            foreach (var word in primary)
            {
                // Each primary word picks its match independently, so one probe word can match
                // several primary words. OrderBy is stable, so ties on distance keep the probe
                // list's order.
                var match = probe.Where(p => p != null).OrderBy(p => Distance(word, p)).FirstOrDefault();
                double distance = match == null ? 9 : Distance(word, match);
                // Geometry falls linearly from 1 at the same center to 0 at 1.5 times the word's
                // larger side, with a floor of 12 on that scale. A 40 × 20 word with no match uses
                // distance 9, giving 1 − 9/60 = 0.85.
                double geometry = Math.Max(0, 1 - distance / Math.Max(12, Math.Max(word.Width, word.Height) * 1.5));
                double text = match == null ? 0 : Similarity(word.Text, match.Text);
                // Text similarity weighs most. An exact match at the same center gives 0.12 + 0.58
                // + 0.30 = 1.00, which is clamped to 0.99. No match leaves 0.12 + 0.30 × 0.85 =
                // 0.375 for the 40 × 20 word.
                double confidence = 0.12 + (0.58 * text) + (0.30 * geometry);
                if (string.IsNullOrWhiteSpace(word.Text)) confidence = 0;
                word.Confidence = Math.Max(0.01, Math.Min(0.99, confidence));
                word.ConfidenceReason = match == null ? "stability:no-probe-match" : "stability:text=" + text.ToString("0.00") + ";geometry=" + geometry.ToString("0.00") + ";probe=" + (match.Text ?? "");
            }
        }

        internal static void AssignFallback(IList<OcrWord> words)
        {
            foreach (var word in words ?? new List<OcrWord>())
            {
                string text = word.Text ?? "";
                // Blank text scores 0.05. Text containing a replacement character or a question
                // mark scores 0.25, a single symbol or punctuation mark 0.58, and any other word
                // 0.76. These values are not clamped.
                double confidence = string.IsNullOrWhiteSpace(text) ? 0.05 : (text.IndexOf('�') >= 0 || text.IndexOf('?') >= 0 ? 0.25 : (text.Length == 1 && !char.IsLetterOrDigit(text[0]) ? 0.58 : 0.76));
                word.Confidence = confidence;
                word.ConfidenceReason = "fallback:glyph-and-token-model";
            }
        }

        private static double Distance(OcrWord a, OcrWord b)
        {
            double ax = a.X + a.Width / 2d, ay = a.Y + a.Height / 2d;
            double bx = b.X + b.Width / 2d, by = b.Y + b.Height / 2d;
            return Math.Sqrt((ax - bx) * (ax - bx) + (ay - by) * (ay - by));
        }

        private static double Similarity(string a, string b)
        {
            a = (a ?? "").Trim().ToUpperInvariant(); b = (b ?? "").Trim().ToUpperInvariant();
            if (a == b) return 1;
            int d = Math.Max(a.Length, b.Length); if (d == 0) return 1;
            var grid = new int[a.Length + 1, b.Length + 1];
            for (int i = 0; i <= a.Length; i++) grid[i, 0] = i;
            for (int j = 0; j <= b.Length; j++) grid[0, j] = j;
            // Levenshtein table, where each cell takes the cheapest of a deletion, an insertion or
            // a substitution. "CAT" against "CAR" ends at 1, so Similarity is 1 − 1/3 ≈ 0.67.
            for (int i = 1; i <= a.Length; i++) for (int j = 1; j <= b.Length; j++)
                grid[i, j] = Math.Min(Math.Min(grid[i - 1, j] + 1, grid[i, j - 1] + 1), grid[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            return Math.Max(0, 1 - ((double)grid[a.Length, b.Length] / d));
        }
    }
}
