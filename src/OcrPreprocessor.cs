/*
 * Prepares a scanned page bitmap for text recognition through an optional chain of steps run by
 * Apply, in a fixed order: perspective correction, deskew, white-border crop, speckle removal,
 * contrast and color adjustment, then DPI downsampling. Each step works on a 24bpp RGB bitmap,
 * copies its raw bytes out through LockBits into a managed array and, for in-place steps, writes
 * them back. Steps that change geometry return a new bitmap, and Apply disposes the one it
 * replaces, so the caller gets a bitmap it owns and its own source is only read. Long loops poll
 * the cancellation token, which surfaces as an exception out of Apply.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;

namespace WelsaTec.OCR
{
    public static class OcrPreprocessor
    {
        /// <summary>
        /// Returns a new bitmap the caller must dispose; a null options object is replaced by a
        /// freshly constructed PreprocessOptions.
        /// </summary>
        public static Bitmap Apply(Bitmap source, PreprocessOptions options, CancellationToken token)
        {
            if (source == null) throw new ArgumentNullException("source");
            options = options ?? new PreprocessOptions();
            // Works on a 24bpp copy so the caller's bitmap is never changed and every later
            // LockBits call gets three bytes per pixel.
            var output = Clone24(source);
            try
            {
                if (options.Perspective)
                {
                    var corrected = CorrectPerspective(output, token);
                    output.Dispose();
                    output = corrected;
                }
                if (options.Deskew)
                {
                    var angle = EstimateSkew(output, token);
                    // Skew is estimated in 0.25° steps, so this threshold skips only a zero
                    // estimate; the rotation applied is the negated estimate.
                    if (Math.Abs(angle) >= 0.15)
                    {
                        var rotated = Rotate(output, -angle);
                        output.Dispose();
                        output = rotated;
                    }
                }
                if (options.CropWhite)
                {
                    var cropped = CropWhite(output);
                    output.Dispose();
                    output = cropped;
                }
                // Denoise and Adjust change the bitmap in place, so no replacement or disposal is
                // needed for them.
                if (options.Denoise) RemoveSpeckles(output, token);
                if (options.AutoEnhance || options.Grayscale || options.BlackWhite) Adjust(output, options, token);
                if (options.TargetDpi > 0)
                {
                    var resampled = DownsampleToDpi(output, options.TargetDpi);
                    // DownsampleToDpi returns its input when no resampling is needed; disposing it
                    // then would destroy the result.
                    if (!ReferenceEquals(resampled, output))
                    {
                        output.Dispose();
                        output = resampled;
                    }
                }
                return output;
            }
            catch
            {
                // On any failure, including cancellation, the current intermediate is disposed
                // before rethrowing; earlier intermediates were already disposed as they were
                // replaced.
                output.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Finds the document's four corners and resamples that quadrilateral into an upright
        /// rectangle; when no plausible outline is found it returns an unchanged 24bpp copy. Either
        /// way the result is a new bitmap owned by the caller.
        /// </summary>
        public static Bitmap CorrectPerspective(Bitmap source, CancellationToken token)
        {
            using (var owned = Clone24(source))
            {
                var data = owned.LockBits(new Rectangle(0, 0, owned.Width, owned.Height),
                    ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                // Rows can be padded beyond width × 3, so all indexing uses the stride for rows
                // and 3 bytes per pixel within a row.
                var stride = Math.Abs(data.Stride);
                var pixels = new byte[stride * owned.Height];
                try { Marshal.Copy(data.Scan0, pixels, 0, pixels.Length); }
                finally { owned.UnlockBits(data); }

                PointF tl, tr, br, bl;
                if (!TryFindDocumentCorners(pixels, stride, owned.Width, owned.Height, token,
                                            out tl, out tr, out br, out bl))
                    return Clone24(owned);

                // Output size takes the longer of each pair of opposite edges, with a floor of 8
                // pixels; e.g. tl (10,20) and tr (510,30) give a top edge of about 500.1, which
                // ceils to 501 when it is the longer one.
                var outWidth = Math.Max(8, (int)Math.Ceiling(Math.Max(Distance(tl, tr), Distance(bl, br))));
                var outHeight = Math.Max(8, (int)Math.Ceiling(Math.Max(Distance(tl, bl), Distance(tr, br))));
                var output = new Bitmap(outWidth, outHeight, PixelFormat.Format24bppRgb);
                output.SetResolution(SafeDpi(source.HorizontalResolution), SafeDpi(source.VerticalResolution));
                var outData = output.LockBits(new Rectangle(0, 0, outWidth, outHeight),
                    ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                var outStride = Math.Abs(outData.Stride);
                var target = new byte[outStride * outHeight];
                try
                {
                    for (var y = 0; y < outHeight; y++)
                    {
                        // Polls cancellation once every 32 rows to keep the check cheap.
                        if ((y & 31) == 0) token.ThrowIfCancellationRequested();
                        // u and v run from 0 to 1 across the output; the guards avoid dividing by
                        // zero for a one-pixel side.
                        var v = outHeight == 1 ? 0.0 : y / (double)(outHeight - 1);
                        for (var x = 0; x < outWidth; x++)
                        {
                            var u = outWidth == 1 ? 0.0 : x / (double)(outWidth - 1);
                            // Interpolates a point on the top edge and one on the bottom edge at
                            // u, then blends between them at v, which maps the quadrilateral
                            // bilinearly onto the rectangle.
                            var topX = tl.X + (tr.X - tl.X) * u;
                            var topY = tl.Y + (tr.Y - tl.Y) * u;
                            var bottomX = bl.X + (br.X - bl.X) * u;
                            var bottomY = bl.Y + (br.Y - bl.Y) * u;
                            var sourceX = topX + (bottomX - topX) * v;
                            var sourceY = topY + (bottomY - topY) * v;
                            // Bilinear writes the B, G and R bytes at this offset in the target
                            // buffer.
                            Bilinear(pixels, stride, owned.Width, owned.Height, sourceX, sourceY, target, y * outStride + x * 3);
                        }
                    }
                    Marshal.Copy(target, 0, outData.Scan0, target.Length);
                }
                catch
                {
                    // Unlocks here and nulls outData so the finally block does not unlock a second
                    // time on the disposed bitmap.
                    output.UnlockBits(outData);
                    outData = null;
                    output.Dispose();
                    throw;
                }
                finally { if (outData != null) output.UnlockBits(outData); }
                return output;
            }
        }

        /// <summary>
        /// Flood-fills each 8-connected region of pixels that differ from the corner-sampled
        /// background and keeps the region whose extreme points form the best-scoring plausible
        /// quadrilateral. Corners come from extremes of x+y and x−y: smallest sum is top-left,
        /// largest x−y top-right, largest sum bottom-right, smallest x−y bottom-left. Returns false
        /// when no region passes the filters.
        /// </summary>
        private static bool TryFindDocumentCorners(byte[] pixels, int stride, int width, int height,
                                                   CancellationToken token,
                                                   out PointF tl, out PointF tr, out PointF br, out PointF bl)
        {
            tl = tr = br = bl = new PointF();
            var background = BackgroundColor(pixels, stride, width, height);
            var total = width * height;
            // seen marks pixels already visited or rejected, so each pixel enters the queue at
            // most once and the queue can be sized to the pixel count.
            var seen = new byte[total];
            var queue = new int[total];
            var best = -1L;
            var bestTL = new PointF();
            var bestTR = new PointF();
            var bestBR = new PointF();
            var bestBL = new PointF();
            // Minimum region size scales with the image: a 3000×4000 page needs 1000 pixels, while
            // any image under 960000 pixels uses the floor of 80.
            var minArea = Math.Max(80, total / 12000);
            for (var y = 0; y < height; y++)
            {
                if ((y & 31) == 0) token.ThrowIfCancellationRequested();
                for (var x = 0; x < width; x++)
                {
                    var start = y * width + x;
                    // Background pixels and pixels already claimed by an earlier region are marked
                    // and skipped.
                    if (seen[start] != 0 || !Foreground(pixels, stride, x, y, background))
                    {
                        seen[start] = 1;
                        continue;
                    }
                    var head = 0;
                    var tail = 0;
                    var area = 0;
                    queue[tail++] = start;
                    seen[start] = 1;
                    long minSum = long.MaxValue, maxSum = long.MinValue;
                    long minDiff = long.MaxValue, maxDiff = long.MinValue;
                    var p1 = new PointF();
                    var p2 = new PointF();
                    var p3 = new PointF();
                    var p4 = new PointF();
                    while (head < tail)
                    {
                        var index = queue[head++];
                        var py = index / width;
                        var px = index - py * width;
                        area++;
                        // Ties keep the first pixel reached in breadth-first order because the
                        // comparisons are strict.
                        long sum = (long)px + py, diff = (long)px - py;
                        if (sum < minSum) { minSum = sum; p1 = new PointF(px, py); }
                        if (diff > maxDiff) { maxDiff = diff; p2 = new PointF(px, py); }
                        if (sum > maxSum) { maxSum = sum; p3 = new PointF(px, py); }
                        if (diff < minDiff) { minDiff = diff; p4 = new PointF(px, py); }
                        for (var yy = -1; yy <= 1; yy++)
                            for (var xx = -1; xx <= 1; xx++)
                            {
                                if (xx == 0 && yy == 0) continue;
                                var nx = px + xx;
                                var ny = py + yy;
                                if (nx < 0 || ny < 0 || nx >= width || ny >= height) continue;
                                var ni = ny * width + nx;
                                if (seen[ni] != 0) continue;
                                // Neighbors are marked seen when first examined, background
                                // included, so none is tested twice.
                                seen[ni] = 1;
                                if (Foreground(pixels, stride, nx, ny, background))
                                    queue[tail++] = ni;
                            }
                    }
                    // Regions survive only if their corner quad covers 12% to 105% of the image
                    // and its shortest side is at least 18% of the shorter image dimension.
                    if (area < minArea) continue;
                    var quadArea = QuadArea(p1, p2, p3, p4);
                    if (quadArea < total * 0.12 || quadArea > total * 1.05) continue;
                    var minSide = Math.Min(Math.Min(Distance(p1, p2), Distance(p2, p3)),
                                           Math.Min(Distance(p3, p4), Distance(p4, p1)));
                    if (minSide < Math.Min(width, height) * 0.18) continue;
                    // Score favors large quads backed by many pixels; e.g. a quad area of
                    // 6,000,000 with 250,000 region pixels scores 6,000,000 × 500 = 3,000,000,000.
                    var score = (long)(quadArea * Math.Sqrt(area));
                    if (score > best)
                    {
                        best = score;
                        bestTL = p1; bestTR = p2; bestBR = p3; bestBL = p4;
                    }
                }
            }
            if (best < 0) return false;
            tl = bestTL; tr = bestTR; br = bestBR; bl = bestBL;
            return true;
        }

        /// <summary>
        /// Averages B, G and R over four pixels inset two pixels from each image corner; the image
        /// needs at least three pixels on each side for all four points to lie inside it.
        /// </summary>
        private static int[] BackgroundColor(byte[] pixels, int stride, int width, int height)
        {
            var points = new[] { new Point(2, 2), new Point(Math.Max(0, width - 3), 2), new Point(2, Math.Max(0, height - 3)), new Point(Math.Max(0, width - 3), Math.Max(0, height - 3)) };
            var c = new int[3];
            foreach (var p in points)
            {
                var i = p.Y * stride + p.X * 3;
                c[0] += pixels[i]; c[1] += pixels[i + 1]; c[2] += pixels[i + 2];
            }
            for (var i = 0; i < 3; i++) c[i] /= points.Length;
            return c;
        }
        /// <summary>
        /// A pixel is foreground when any channel differs from the background by 20 or more.
        /// </summary>
        private static bool Foreground(byte[] pixels, int stride, int x, int y, int[] bg)
        {
            var i = y * stride + x * 3;
            var d = Math.Max(Math.Abs(pixels[i] - bg[0]), Math.Max(Math.Abs(pixels[i + 1] - bg[1]), Math.Abs(pixels[i + 2] - bg[2])));
            return d >= 20;
        }
        private static double Distance(PointF a, PointF b)
        {
            var dx = a.X - b.X;
            var dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }
        /// <summary>
        /// Shoelace formula over the four points in order; the absolute value makes the winding
        /// direction irrelevant.
        /// </summary>
        private static double QuadArea(PointF a, PointF b, PointF c, PointF d)
        {
            return Math.Abs(a.X * b.Y - a.Y * b.X + b.X * c.Y - b.Y * c.X + c.X * d.Y - c.Y * d.X + d.X * a.Y - d.Y * a.X) / 2.0;
        }
        private static int Lum(byte[] pixels, int stride, int x, int y)
        {
            var i = y * stride + x * 3;
            return (pixels[i + 2] * 299 + pixels[i + 1] * 587 + pixels[i] * 114) / 1000;
        }
        /// <summary>
        /// Coordinates are clamped to the image, so points past an edge repeat the edge pixels; tx
        /// and ty are the fractional parts, e.g. x = 10.25 gives x0 = 10, x1 = 11 and a 0.25 weight
        /// on x1.
        /// </summary>
        private static void Bilinear(byte[] source, int stride, int width, int height,
                                     double x, double y, byte[] target, int targetIndex)
        {
            var x0 = Math.Max(0, Math.Min(width - 1, (int)Math.Floor(x)));
            var y0 = Math.Max(0, Math.Min(height - 1, (int)Math.Floor(y)));
            var x1 = Math.Min(width - 1, x0 + 1);
            var y1 = Math.Min(height - 1, y0 + 1);
            var tx = x - Math.Floor(x);
            var ty = y - Math.Floor(y);
            var p00 = y0 * stride + x0 * 3;
            var p10 = y0 * stride + x1 * 3;
            var p01 = y1 * stride + x0 * 3;
            var p11 = y1 * stride + x1 * 3;
            for (var c = 0; c < 3; c++)
                target[targetIndex + c] = (byte)Mix(source[p00 + c], source[p10 + c], source[p01 + c], source[p11 + c], tx, ty);
        }
        /// <summary>
        /// Weights a, b along x on the upper row and c, d on the lower row, then blends the rows by
        /// y; rounding and Clamp keep a byte value.
        /// </summary>
        private static int Mix(int a, int b, int c, int d, double x, double y)
        {
            return Clamp((int)Math.Round((a * (1 - x) + b * x) * (1 - y) + (c * (1 - x) + d * x) * y));
        }

        /// <summary>
        /// Resamples only when the current horizontal DPI exceeds the target by more than 8%; e.g.
        /// 600 DPI against 300 halves both sides, while 320 DPI against 300 only relabels the
        /// resolution and returns the same bitmap.
        /// </summary>
        private static Bitmap DownsampleToDpi(Bitmap source, int target)
        {
            var current = SafeDpi(source.HorizontalResolution);
            if (target <= 0 || current <= target * 1.08f)
            {
                // Any failure while relabelling is swallowed and the bitmap is returned as it is.
                try { source.SetResolution(target > 0 ? target : current, target > 0 ? target : SafeDpi(source.VerticalResolution)); }
                catch { }
                return source;
            }
            // The horizontal DPI sets the ratio for both axes.
            var ratio = target / current;
            var width = Math.Max(1, (int)Math.Round(source.Width * ratio));
            var height = Math.Max(1, (int)Math.Round(source.Height * ratio));
            var output = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            output.SetResolution(target, target);
            using (var g = Graphics.FromImage(output))
            {
                // The white fill keeps any pixel the scaled draw leaves uncovered white.
                g.Clear(Color.White);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.DrawImage(source, 0, 0, width, height);
            }
            return output;
        }
        /// <summary>
        /// NaN, infinite or out-of-range resolutions, below 20 or above 2400, fall back to 300 DPI.
        /// </summary>
        private static float SafeDpi(float value)
        {
            return float.IsNaN(value) || float.IsInfinity(value) || value < 20f || value > 2400f ? 300f : value;
        }

        /// <summary>
        /// Returns the tilt in degrees, from −5 to +5 in 0.25° steps, as the angle whose projection
        /// of dark edge pixels gives the sharpest row profile. Each candidate slope shifts every
        /// edge pixel's row by slope × x, and the sum of squared bin counts peaks when text lines
        /// fall into few bins.
        /// </summary>
        public static double EstimateSkew(Bitmap source, CancellationToken token)
        {
            // Works on a copy whose longer side is at most 850; Downscale disposes the copy it
            // replaces, and the using disposes whichever bitmap remains.
            using (var gray = Downscale(Clone24(source), 850))
            {
                var data = gray.LockBits(new Rectangle(0, 0, gray.Width, gray.Height),
                    ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                var pixels = new byte[Math.Abs(data.Stride) * data.Height];
                try { Marshal.Copy(data.Scan0, pixels, 0, pixels.Length); }
                finally { gray.UnlockBits(data); }

                var best = 0.0;
                var bestScore = double.MinValue;
                var step = Math.Max(1, Math.Min(gray.Width, gray.Height) / 550);
                var stride = Math.Abs(data.Stride);
                for (var di = -20; di <= 20; di++)
                {
                    token.ThrowIfCancellationRequested();
                    var deg = di * 0.25;
                    var slope = Math.Tan(deg * Math.PI / 180.0);
                    // offset moves projected rows into a nonnegative range, and rows is sized for
                    // the full shift in both directions.
                    var offset = Math.Abs(slope) * gray.Width + 3;
                    var rows = new int[gray.Height + (int)offset * 2];
                    for (var y = 1; y < gray.Height; y += step)
                    {
                        for (var x = 1; x < gray.Width; x += step)
                        {
                            var i = y * stride + x * 3;
                            var up = (y - 1) * stride + x * 3;
                            var lum = (pixels[i] + pixels[i + 1] + pixels[i + 2]) / 3;
                            var prev = (pixels[up] + pixels[up + 1] + pixels[up + 2]) / 3;
                            // Counts only dark pixels, average below 180, that are more than 24
                            // levels darker than the pixel above, the top edges of strokes.
                            if (lum >= 180 || prev - lum <= 24) continue;
                            var projected = (int)Math.Round(y - slope * x + offset);
                            if (projected >= 0 && projected < rows.Length) rows[projected]++;
                        }
                    }
                    double score = 0;
                    // Squaring rewards concentration: 100 hits in one bin score 10000, while the
                    // same hits spread evenly over ten bins score 1000.
                    foreach (var value in rows) score += (double)value * value;
                    if (score > bestScore) { bestScore = score; best = deg; }
                }
                return best;
            }
        }

        /// <summary>
        /// Rewrites pixels in place: AutoEnhance stretches luma contrast, BlackWhite thresholds at
        /// 170 after any stretch, Grayscale or BlackWhite writes the luma to all channels, and
        /// AutoEnhance alone rescales each color channel by the luma change.
        /// </summary>
        private static void Adjust(Bitmap bitmap, PreprocessOptions options, CancellationToken token)
        {
            var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
            var stride = Math.Abs(data.Stride);
            var pixels = new byte[stride * data.Height];
            try
            {
                Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
                var histogram = new int[256];
                // The histogram samples every fourth pixel in each direction, and samples counts
                // the same grid, e.g. a 10×10 image gives 3 × 3 = 9.
                for (var y = 0; y < bitmap.Height; y += 4)
                    for (var x = 0; x < bitmap.Width; x += 4)
                    {
                        var i = y * stride + x * 3;
                        // Luma uses weights 299, 587 and 114 on R, G and B; the bytes are stored
                        // in B, G, R order.
                        histogram[(pixels[i + 2] * 299 + pixels[i + 1] * 587 + pixels[i] * 114) / 1000]++;
                    }
                var samples = Math.Max(1, ((bitmap.Width + 3) / 4) * ((bitmap.Height + 3) / 4));
                // Stretches so that up to 1.5% of pixels clip to black and 1.5% to white. On a page
                // whose dark pixels are fewer than 1.5%, both percentiles fall on the background,
                // so the stretch never narrows below 64 levels: the background and its faint
                // noise stay light, the letters turn dark, and the division cannot be by zero.
                var high = Math.Max(1, Percentile(histogram, samples, 0.985));
                var low = Math.Min(Percentile(histogram, samples, 0.015), high - 64);
                for (var y = 0; y < bitmap.Height; y++)
                {
                    if ((y & 63) == 0) token.ThrowIfCancellationRequested();
                    for (var x = 0; x < bitmap.Width; x++)
                    {
                        var i = y * stride + x * 3;
                        int b = pixels[i];
                        int g = pixels[i + 1];
                        int r = pixels[i + 2];
                        var value = (r * 299 + g * 587 + b * 114) / 1000;
                        // Example: low 40 and high 230 map a luma of 135 to 95 × 255 / 190 = 127.
                        if (options.AutoEnhance) value = Clamp((value - low) * 255 / (high - low));
                        if (options.BlackWhite) value = value < 170 ? 0 : 255;
                        if (options.Grayscale || options.BlackWhite) { b = g = r = value; }
                        else if (options.AutoEnhance)
                        {
                            // Scaling each channel by new luma over old luma keeps the channel
                            // ratios while applying the stretch; the floor of 1 avoids dividing by
                            // zero on pure black.
                            var original = Math.Max(1, (r * 299 + g * 587 + b * 114) / 1000);
                            r = Clamp(r * value / original);
                            g = Clamp(g * value / original);
                            b = Clamp(b * value / original);
                        }
                        pixels[i] = (byte)b;
                        pixels[i + 1] = (byte)g;
                        pixels[i + 2] = (byte)r;
                    }
                }
                Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
            }
            finally { bitmap.UnlockBits(data); }
        }

        /// <summary>
        /// Returns the first level at which the cumulative count reaches fraction × total; e.g.
        /// 10000 samples at 0.985 need 9850. When the target truncates to 0 it returns 0, and if
        /// the counts never reach it, 255.
        /// </summary>
        private static int Percentile(int[] histogram, int total, double fraction)
        {
            var target = (int)(total * fraction);
            var seen = 0;
            for (var i = 0; i < histogram.Length; i++)
            {
                seen += histogram[i];
                if (seen >= target) return i;
            }
            return 255;
        }

        /// <summary>
        /// Whitens isolated dark dots: a pixel with luma at most 110 with at least seven of its
        /// eight neighbors above 220. Tests read the original pixels and writes go to a copy, so a
        /// cleared pixel never changes a neighbor's test; the outermost rows and columns are left
        /// as they are.
        /// </summary>
        private static void RemoveSpeckles(Bitmap bitmap, CancellationToken token)
        {
            var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
            var stride = Math.Abs(data.Stride);
            var pixels = new byte[stride * data.Height];
            try
            {
                Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
                var copy = (byte[])pixels.Clone();
                for (var y = 1; y < bitmap.Height - 1; y++)
                {
                    if ((y & 63) == 0) token.ThrowIfCancellationRequested();
                    for (var x = 1; x < bitmap.Width - 1; x++)
                    {
                        var i = y * stride + x * 3;
                        var value = (pixels[i + 2] * 299 + pixels[i + 1] * 587 + pixels[i] * 114) / 1000;
                        if (value > 110) continue;
                        var lightNeighbors = 0;
                        for (var yy = -1; yy <= 1; yy++)
                            for (var xx = -1; xx <= 1; xx++)
                            {
                                if (xx == 0 && yy == 0) continue;
                                var ni = (y + yy) * stride + (x + xx) * 3;
                                var nv = (pixels[ni + 2] * 299 + pixels[ni + 1] * 587 + pixels[ni] * 114) / 1000;
                                if (nv > 220) lightNeighbors++;
                            }
                        if (lightNeighbors >= 7) copy[i] = copy[i + 1] = copy[i + 2] = 255;
                    }
                }
                Marshal.Copy(copy, 0, data.Scan0, copy.Length);
            }
            finally { bitmap.UnlockBits(data); }
        }

        /// <summary>
        /// Crops to the bounding box of all pixels with any channel below 245, padded by 12 pixels
        /// and clamped to the image. A blank page, or a box narrower than one eighth of the width
        /// or height, yields a full copy instead; e.g. on a 2400-pixel-wide page right minus left
        /// must be at least 300.
        /// </summary>
        private static Bitmap CropWhite(Bitmap source)
        {
            using (var input = Clone24(source))
            {
                var data = input.LockBits(new Rectangle(0, 0, input.Width, input.Height),
                    ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                var stride = Math.Abs(data.Stride);
                var pixels = new byte[stride * data.Height];
                try { Marshal.Copy(data.Scan0, pixels, 0, pixels.Length); }
                finally { input.UnlockBits(data); }

                var left = input.Width; var right = -1; var top = input.Height; var bottom = -1;
                for (var y = 0; y < input.Height; y++)
                    for (var x = 0; x < input.Width; x++)
                    {
                        var i = y * stride + x * 3;
                        if (pixels[i] >= 245 && pixels[i + 1] >= 245 && pixels[i + 2] >= 245) continue;
                        if (x < left) left = x;
                        if (x > right) right = x;
                        if (y < top) top = y;
                        if (y > bottom) bottom = y;
                    }
                if (right < left || bottom < top) return Clone24(input);
                left = Math.Max(0, left - 12);
                top = Math.Max(0, top - 12);
                right = Math.Min(input.Width - 1, right + 12);
                bottom = Math.Min(input.Height - 1, bottom + 12);
                if (right - left < input.Width / 8 || bottom - top < input.Height / 8) return Clone24(input);
                // Width and height add 1 because right and bottom are inclusive.
                return input.Clone(new Rectangle(left, top, right - left + 1, bottom - top + 1), PixelFormat.Format24bppRgb);
            }
        }

        /// <summary>
        /// Draws the source rotated about its center onto a white canvas sized to the rotated
        /// bounding box; e.g. 1000×1400 at 2° gives about 1048.3 by 1434.0, ceiled to 1049 by 1435.
        /// </summary>
        private static Bitmap Rotate(Bitmap source, double degrees)
        {
            // The canvas size uses the absolute angle, so either direction gives the same
            // dimensions.
            var radians = Math.Abs(degrees) * Math.PI / 180.0;
            var width = (int)Math.Ceiling(source.Width * Math.Cos(radians) + source.Height * Math.Sin(radians));
            var height = (int)Math.Ceiling(source.Width * Math.Sin(radians) + source.Height * Math.Cos(radians));
            var output = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            // The canvas takes the source's DPI, so the page keeps it and is drawn at its own size.
            output.SetResolution(SafeDpi(source.HorizontalResolution), SafeDpi(source.VerticalResolution));
            using (var g = Graphics.FromImage(output))
            {
                g.Clear(Color.White);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                // Moves the origin to the canvas center before rotating, so drawing the image
                // centered on the origin turns it in place.
                g.TranslateTransform(width / 2f, height / 2f);
                g.RotateTransform((float)degrees);
                g.DrawImage(source, -source.Width / 2f, -source.Height / 2f);
            }
            return output;
        }

        /// <summary>
        /// Copies onto a white 24bpp canvas, so transparent areas end up white and every LockBits
        /// call sees 3 bytes per pixel; the resolution goes through SafeDpi and a failure to set it
        /// is ignored.
        /// </summary>
        private static Bitmap Clone24(Bitmap source)
        {
            var output = new Bitmap(source.Width, source.Height, PixelFormat.Format24bppRgb);
            try { output.SetResolution(SafeDpi(source.HorizontalResolution), SafeDpi(source.VerticalResolution)); }
            catch { }
            using (var g = Graphics.FromImage(output))
            {
                g.Clear(Color.White);
                g.DrawImageUnscaled(source, 0, 0);
            }
            return output;
        }

        /// <summary>
        /// Takes ownership of source: returns the same bitmap when both sides fit within max,
        /// otherwise disposes it and returns a scaled one; e.g. 2550×3300 with max 850 gives ratio
        /// 850/3300 ≈ 0.2576 and 656×850.
        /// </summary>
        private static Bitmap Downscale(Bitmap source, int max)
        {
            if (source.Width <= max && source.Height <= max) return source;
            var ratio = Math.Min(max / (double)source.Width, max / (double)source.Height);
            var output = new Bitmap(Math.Max(1, (int)(source.Width * ratio)), Math.Max(1, (int)(source.Height * ratio)), PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(output))
                g.DrawImage(source, 0, 0, output.Width, output.Height);
            source.Dispose();
            return output;
        }

        private static int Clamp(int x) { return x < 0 ? 0 : (x > 255 ? 255 : x); }
    }
}
