using System.Drawing;
using System.Threading;
using Xunit;

namespace WelsaTec.OCR.Tests
{
    public class PreprocessorTests
    {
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
            using (var page = TestFiles.Draw(1000, 600, "One short line"))
            using (var enhanced = OcrPreprocessor.Apply(page, new PreprocessOptions { AutoEnhance = true }, CancellationToken.None))
            {
                Assert.Equal(Color.White.ToArgb(), enhanced.GetPixel(900, 500).ToArgb());
                int dark = DarkPixels(enhanced);
                Assert.InRange(dark, DarkPixels(page), 1000 * 600 / 50);
            }
        }
    }
}
