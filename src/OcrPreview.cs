/*
 * Displays an OCR page image scaled to fit the control, overlays a box for each recognized word
 * and lets a left click select a word. The Page setter loads the image and clears the selection;
 * OnRender computes the fit and stores its offset and scale, which the mouse handler reuses to map
 * clicks back into image pixel coordinates, the same space the word boxes use. Selecting a word
 * redraws the control and raises WordSelected.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WelsaTec.OCR
{
    internal sealed class OcrPreview : FrameworkElement
    {
        private OcrPage page;
        private BitmapImage image;
        private double imageX;
        private double imageY;
        private double imageScale;

        public OcrWord SelectedWord { get; set; }
        public event Action<OcrWord> WordSelected;
        public bool ShowBoxes { get; set; }

        public OcrPreview()
        {
            ShowBoxes = true;
        }
        public OcrPage Page
        {
            get { return page; }
            set
            {
                page = value;
                image = null;
                imageScale = 0;
                SelectedWord = null;
                // OnLoad caching reads the whole file at EndInit, so the file is not kept open;
                // Freeze makes the image immutable.
                if (page != null && !string.IsNullOrEmpty(page.ImagePath) && System.IO.File.Exists(page.ImagePath))
                {
                    image = new BitmapImage();
                    image.BeginInit();
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.UriSource = new Uri(page.ImagePath);
                    image.EndInit();
                    image.Freeze();
                }
                InvalidateVisual();
            }
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // Falls back to 800×700 when the layout offers unlimited space.
            return new Size(double.IsInfinity(availableSize.Width) ? 800 : availableSize.Width,
                            double.IsInfinity(availableSize.Height) ? 700 : availableSize.Height);
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(241, 245, 249)), null, new Rect(RenderSize));
            if (image == null) return;
            // Fits inside a 20-pixel margin on each side; e.g. an 840×740 control with a 2000×3000
            // image gives min(0.4, 0.233) = 0.233, a 467×700 image drawn at (187, 20).
            var scale = Math.Min((RenderSize.Width - 40) / image.PixelWidth,
                                 (RenderSize.Height - 40) / image.PixelHeight);
            scale = Math.Max(0.01, scale);
            var width = image.PixelWidth * scale;
            var height = image.PixelHeight * scale;
            var x = (RenderSize.Width - width) / 2;
            var y = (RenderSize.Height - height) / 2;
            imageX = x;
            imageY = y;
            imageScale = scale;
            var dest = new Rect(x, y, width, height);
            dc.DrawRectangle(Brushes.White, new Pen(new SolidColorBrush(Color.FromRgb(203, 213, 225)), 1), new Rect(x - 1, y - 1, width + 2, height + 2));
            dc.DrawImage(image, dest);
            if (!ShowBoxes || page == null) return;
            var fill = new SolidColorBrush(Color.FromArgb(34, 13, 148, 136));
            var stroke = new Pen(new SolidColorBrush(Color.FromArgb(205, 13, 148, 136)), 1.3);
            var weakFill = new SolidColorBrush(Color.FromArgb(56, 220, 38, 38));
            var weakStroke = new Pen(new SolidColorBrush(Color.FromArgb(225, 185, 28, 28)), 1.7);
            foreach (var word in page.Words)
            {
                var selected = ReferenceEquals(word, SelectedWord);
                // A confidence of 0 counts as unknown rather than weak; scores between 0 and 0.72
                // are drawn red.
                var weakConfidence = word.Confidence > 0 && word.Confidence < 0.72;
                // Boxes are at least 2 pixels on each side so tiny words stay visible.
                dc.DrawRectangle(
                    selected ? new SolidColorBrush(Color.FromArgb(85, 37, 99, 235))
                       : weakConfidence ? weakFill : fill,
                    selected ? new Pen(new SolidColorBrush(Color.FromRgb(37, 99, 235)), 2.4)
                       : weakConfidence ? weakStroke : stroke,
                    new Rect(x + word.X * scale, y + word.Y * scale,
                             Math.Max(2, word.Width * scale), Math.Max(2, word.Height * scale)));
            }
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            Focus();
            // imageScale is zero until the first render with an image of this page, so clicks before
            // then are ignored.
            if (page == null || imageScale <= 0) return;
            var p = e.GetPosition(this);
            var px = (p.X - imageX) / imageScale;
            var py = (p.Y - imageY) / imageScale;
            OcrWord best = null;
            double bestArea = double.MaxValue;
            // When boxes overlap, the smallest containing box wins, so a word nested inside a
            // larger box can still be picked.
            foreach (var word in page.Words)
            {
                if (px >= word.X && px <= word.X + word.Width && py >= word.Y && py <= word.Y + word.Height)
                {
                    var area = word.Width * word.Height;
                    if (area < bestArea) { best = word; bestArea = area; }
                }
            }
            if (best == null) return;
            SelectedWord = best;
            InvalidateVisual();
            // Copies the event to a local before the null check so the handler tested is the one
            // invoked.
            var selected = WordSelected;
            if (selected != null) selected(best);
            e.Handled = true;
        }
    }
}
