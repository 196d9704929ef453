using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Linq;

namespace WelsaTec.OCR.Tests
{
    /// <summary>Makes the pages the tests recognize: black text in Noto Sans, the bundled font, on white.</summary>
    static class TestFiles
    {
        static readonly string Root = Path.Combine(Path.GetTempPath(), "welsatec-tests");

        /// <summary>The folders of the previous run are removed once, when the first test asks for a folder.</summary>
        static TestFiles() { try { Directory.Delete(Root, true); } catch { } }

        internal static string Folder()
        {
            string folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        internal static Bitmap Draw(int width, int height, params string[] lines)
        {
            var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            bitmap.SetResolution(150, 150);
            using (var g = Graphics.FromImage(bitmap))
            using (var font = new Font("Noto Sans", 32, GraphicsUnit.Pixel))
            {
                g.Clear(Color.White);
                g.TextRenderingHint = TextRenderingHint.AntiAlias;
                for (int i = 0; i < lines.Length; i++) g.DrawString(lines[i], font, Brushes.Black, 60, 80 + i * 70);
            }
            return bitmap;
        }

        /// <summary>A page saved as PNG, or as JPEG, with its faint compression noise, when the path ends in .jpg.</summary>
        internal static string Page(string path, params string[] lines)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var bitmap = Draw(1000, 600, lines)) bitmap.Save(path, path.EndsWith(".jpg") ? ImageFormat.Jpeg : ImageFormat.Png);
            return path;
        }

        /// <summary>One frame a page, each frame one line of text, joined by tiffcp (libtiff-tools).</summary>
        internal static string Tiff(string path, params string[] pages)
        {
            var frames = new List<string>();
            for (int i = 0; i < pages.Length; i++)
            {
                frames.Add(path + "-" + (i + 1) + ".tif");
                using (var bitmap = Draw(1000, 600, pages[i])) bitmap.Save(frames[i], ImageFormat.Tiff);
            }
            using (var process = System.Diagnostics.Process.Start("tiffcp", string.Join(" ", frames.Concat(new[] { path }).Select(f => "\"" + f + "\""))))
                process.WaitForExit();
            return path;
        }

        /// <summary>An image-only PDF, one page a line of text, each page 480 × 288 points.</summary>
        internal static string Pdf(string path, params string[] pages)
        {
            var list = new List<OcrPage>();
            for (int i = 0; i < pages.Length; i++)
                list.Add(new OcrPage { Number = i + 1, ImagePath = Page(path + "-" + (i + 1) + ".png", pages[i]), PageWidthPoints = 480, PageHeightPoints = 288 });
            SearchablePdfWriter.Save(path, list);
            return path;
        }
    }
}
