/*
 * Checks that automatic enhancement of a JPEG page keeps the background white and the text dark.
 */
using System.Drawing;
using System.Threading;
using Xunit;

namespace WelsaTec.OCR.Tests
{
    public class PreprocessorTests
    {
        /// <summary>
        /// Counts the pixels whose HSB brightness is below 0.25.
        /// </summary>
        static int DarkPixels(Bitmap bitmap)
        {
            int dark = 0;
            for (int y = 0; y < bitmap.Height; y++)
                for (int x = 0; x < bitmap.Width; x++)
                    if (bitmap.GetPixel(x, y).GetBrightness() < 0.25f) dark++;
            return dark;
        }

        [Fact]
        public void AutoEnhanceKeepsSparsePageWhiteAndTextDark()
        {
            string path = TestFiles.Page(System.IO.Path.Combine(TestFiles.Folder(), "sparse.jpg"), "One short line");
            using (var page = new Bitmap(path))
            using (var enhanced = OcrPreprocessor.Apply(page, new PreprocessOptions { AutoEnhance = true }, CancellationToken.None))
            {
                // The point (900, 500) lies right of and below the single text line drawn at (60,
                // 80), so it must be pure background.
                Assert.Equal(Color.White.ToArgb(), enhanced.GetPixel(900, 500).ToArgb());
                // The letters stay as dark, without the JPEG halo around them growing them into blobs.
                int drawn = DarkPixels(page);
                // The enhanced page must have at least as many dark pixels as the source, and at
                // most twice as many.
                Assert.InRange(DarkPixels(enhanced), drawn, 2 * drawn);
            }
        }
    }
}
