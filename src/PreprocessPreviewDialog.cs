/*
 * Shows a window comparing a page image before and after cleanup. The constructor runs
 * OcrPreprocessor.Apply once, saves the result as a uniquely named PNG in the cache folder,
 * measures its size when encoded as JPEG, and shows both images side by side under a one-line
 * summary. The PNG lives only as long as the window: the Closed handler deletes it.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WelsaTec.OCR
{
    sealed class PreprocessPreviewDialog : Window
    {
        /// <summary>
        /// Path of the cleaned PNG, made unique with a GUID so two previews do not share a file.
        /// </summary>
        readonly string temporary;
        internal PreprocessPreviewDialog(Window owner, string path, PreprocessOptions options, string cacheFolder)
        {
            Owner = owner; Title = L.T("preview_cleanup"); Width = 1180; Height = 760; MinWidth = 760; MinHeight = 520;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FontFamily = owner.FontFamily; FontSize = 16;
            temporary = Path.Combine(cacheFolder, "cleanup-preview-" + Guid.NewGuid().ToString("N") + ".png");
            int beforeWidth, beforeHeight, afterWidth, afterHeight;
            float beforeDpi, afterDpi;
            long estimate;
            // Both bitmaps are disposed before the UI is built; only their sizes, resolutions and
            // the JPEG estimate are kept.
            using (Bitmap source = new Bitmap(path))
            {
                // Safe replaces implausible resolutions with 300 so the summary shows a usable DPI
                // figure.
                beforeWidth = source.Width; beforeHeight = source.Height; beforeDpi = Safe(source.HorizontalResolution);
                using (Bitmap preview = OcrPreprocessor.Apply(source, options, CancellationToken.None))
                {
                    afterWidth = preview.Width; afterHeight = preview.Height; afterDpi = Safe(preview.HorizontalResolution);
                    preview.Save(temporary, System.Drawing.Imaging.ImageFormat.Png);
                    estimate = EstimateJpeg(preview, options.JpegQuality);
                }
            }
            // Row 0 holds the summary, row 1 the stretching comparison and row 2 the close button.
            Grid root = new Grid { Margin = new Thickness(18) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition());
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Content = root;
            TextBlock summary = new TextBlock { Text = BuildSummary(beforeWidth, beforeHeight, beforeDpi, afterWidth, afterHeight, afterDpi, Math.Max(60, Math.Min(100, options.JpegQuality)), estimate), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
            root.Children.Add(summary);
            Grid compare = new Grid();
            compare.ColumnDefinitions.Add(new ColumnDefinition());
            compare.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            compare.ColumnDefinitions.Add(new ColumnDefinition());
            // Before is read from the original path and After from the temporary PNG; the 14-pixel
            // middle column is only a gap.
            compare.Children.Add(Card(L.T("before"), path));
            Border after = Card(L.T("after"), temporary);
            Grid.SetColumn(after, 2); compare.Children.Add(after);
            Grid.SetRow(compare, 1); root.Children.Add(compare);
            // IsDefault and IsCancel are both set, so Enter and Escape both close the window.
            Button close = new Button { Content = L.T("close"), IsDefault = true, IsCancel = true, MinWidth = 110, MinHeight = 42, Padding = new Thickness(14,5,14,5), HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0,14,0,0), FontSize = 15 };
            AutomationProperties.SetName(close, L.T("close"));
            close.Click += (_, __) => Close();
            Grid.SetRow(close, 2); root.Children.Add(close);
            // Errors from the delete are swallowed so closing does not fail when the file is
            // locked or already gone.
            Closed += (_, __) => { try { File.Delete(temporary); } catch {} };
        }
        /// <summary>
        /// Integer division by 1024 drops the remainder and Math.Max keeps the figure at least 1:
        /// 250000 bytes shows 244 KB and 800 bytes shows 1 KB.
        /// </summary>
        internal static string BuildSummary(int beforeWidth, int beforeHeight, float beforeDpi, int afterWidth, int afterHeight, float afterDpi, int quality, long estimatedBytes)
        {
            return L.T("preview_summary") + "  " +
                   beforeWidth + "×" + beforeHeight + " @ " + beforeDpi.ToString("0") + " DPI  →  " +
                   afterWidth + "×" + afterHeight + " @ " + afterDpi.ToString("0") + " DPI  ·  JPEG " +
                   quality + "% ≈ " + Math.Max(1, estimatedBytes / 1024) + " KB";
        }
        static Border Card(string title, string path)
        {
            Grid g = new Grid();
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            g.RowDefinitions.Add(new RowDefinition());
            g.Children.Add(new TextBlock { Text = title, FontSize = 19, FontWeight = FontWeights.SemiBold, Margin = new Thickness(12) });
            System.Windows.Controls.Image image = new System.Windows.Controls.Image { Source = Load(path), Stretch = Stretch.Uniform, Margin = new Thickness(12) };
            ScrollViewer viewer = new ScrollViewer { Content = image, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            Grid.SetRow(viewer, 1); g.Children.Add(viewer);
            return new Border { Child = g, BorderThickness = new Thickness(1), BorderBrush = System.Windows.Media.Brushes.SlateGray, CornerRadius = new CornerRadius(8) };
        }
        /// <summary>
        /// OnLoad reads the whole file during EndInit and releases it, which lets the Closed
        /// handler delete the temporary PNG; Freeze makes the image read-only and usable across
        /// threads.
        /// </summary>
        static BitmapImage Load(string path)
        {
            BitmapImage image = new BitmapImage(); image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad;
            image.UriSource = new Uri(path); image.EndInit(); image.Freeze(); return image;
        }
        /// <summary>
        /// Encodes into memory only to count bytes; First throws if no JPEG encoder is installed.
        /// </summary>
        static long EstimateJpeg(Bitmap bitmap, int quality)
        {
            using (MemoryStream s = new MemoryStream())
            {
                System.Drawing.Imaging.ImageCodecInfo codec = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().First(x => x.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
                using (System.Drawing.Imaging.EncoderParameters p = new System.Drawing.Imaging.EncoderParameters(1))
                {
                    // Quality is clamped to 60..100 for the estimate, and the summary shows the
                    // clamped value.
                    p.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)Math.Max(60, Math.Min(100, quality)));
                    bitmap.Save(s, codec, p);
                }
                return s.Length;
            }
        }
        /// <summary>
        /// NaN and resolutions outside 20..2400 DPI become 300: 96 stays 96, 5000 becomes 300.
        /// </summary>
        static float Safe(float value) { return float.IsNaN(value) || value < 20 || value > 2400 ? 300 : value; }
    }
}
