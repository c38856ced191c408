using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZoneModStudio.App.Ui
{
    /// <summary>Renders pages to PNG and checks their text for clipping and trimming. Used by the screenshots tooling and the UI smoke.</summary>
    public static class Shots
    {
        /// <summary>Lays the element out at the given size, renders it at the given scale, fails on a transparent corner, and writes it as PNG.</summary>
        public static void Render(FrameworkElement root, string png, int w, int h, double scale = 2.0)
        {
            root.Width = w; root.Height = h;
            root.Measure(new Size(w, h));
            root.Arrange(new Rect(0, 0, w, h));
            root.UpdateLayout();

            // At scale 2.0 a 640x400 page gives a 1280x800 bitmap at 192 dpi, so the layout size
            // stays in device-independent units.
            int cw = (int)Math.Round(w * scale), ch = (int)Math.Round(h * scale);
            var rtb = new RenderTargetBitmap(cw, ch, 96 * scale, 96 * scale, PixelFormats.Pbgra32);
            rtb.Render(root);
            // A transparent corner means the page was not drawn over the whole frame.
            foreach (int[] c in new[] { new[]{0,0}, new[]{cw-1,0}, new[]{0,ch-1}, new[]{cw-1,ch-1} })
            {
                var px = new byte[4];
                // One pixel is read per corner; with Pbgra32 byte 3 is alpha.
                rtb.CopyPixels(new Int32Rect(c[0], c[1], 1, 1), px, 4, 0);
                if (px[3] == 0) throw new InvalidOperationException("transparent corner (" + c[0] + "," + c[1] + ") in " + Path.GetFileName(png) + ": the page was not drawn at (0,0)");
            }

            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(rtb));
            // The output folder is created so a new screenshot path needs no setup.
            Directory.CreateDirectory(Path.GetDirectoryName(png));
            using (var fs = File.Create(png)) enc.Save(fs);
        }

        /// <summary>Text cut without an ellipsis: a TrackedText the platform trimmed, or a TextBlock that neither wraps nor trims and is wider than its box or its parent's clip.</summary>
        public static List<string> Clipped(DependencyObject root)
        {
            var res = new List<string>();
            Walk(root, res);
            return res;
        }

        /// <summary>TextBlocks with trimming on whose text does not fit: wider than the box on one line, or taller than the box when wrapped under a maximum height.</summary>
        public static List<string> Trimmed(DependencyObject root)
        {
            var res = new List<string>();
            WalkTrimmed(root, res);
            return res;
        }

        private static void WalkTrimmed(DependencyObject d, List<string> res)
        {
            if (d is TextBlock tb && tb.IsVisible && tb.TextTrimming != TextTrimming.None
                && !string.IsNullOrEmpty(tb.Text) && tb.ActualWidth > 0)
            {
                var probe = new FormattedText(tb.Text, System.Globalization.CultureInfo.CurrentUICulture, tb.FlowDirection,
                    new Typeface(tb.FontFamily, tb.FontStyle, tb.FontWeight, tb.FontStretch), tb.FontSize, Brushes.Black, 1.0);
                // Padding is added because ActualWidth includes it while the formatted text width
                // does not.
                double need = probe.WidthIncludingTrailingWhitespace + tb.Padding.Left + tb.Padding.Right;
                // NoWrap: compared by width. Wrapped: measured at the box's width and compared by height.
                if (tb.TextWrapping == TextWrapping.NoWrap && need > tb.ActualWidth + 1)
                    res.Add(Short(tb.Text) + " (" + Math.Round(need) + ">" + Math.Round(tb.ActualWidth) + ")");
                else if (tb.TextWrapping != TextWrapping.NoWrap && !double.IsInfinity(tb.MaxHeight))
                {
                    // The width is kept at least 1 so a box narrower than its padding still gives
                    // a valid wrap width.
                    probe.MaxTextWidth = Math.Max(1, tb.ActualWidth - tb.Padding.Left - tb.Padding.Right);
                    if (probe.Height > tb.ActualHeight + 1)
                        res.Add(Short(tb.Text) + " (cut at " + Math.Round(tb.ActualHeight) + " px)");
                }
            }
            for (int i = 0, n = VisualTreeHelper.GetChildrenCount(d); i < n; i++)
                WalkTrimmed(VisualTreeHelper.GetChild(d, i), res);
        }

        private static void Walk(DependencyObject d, List<string> res)
        {
            // A TrackedText the platform trimmed, unless it is tagged as allowed to be.
            if (d is TrackedText tt && tt.IsVisible && tt.IsTrimmed && !"trim-ok".Equals(tt.Tag))
                res.Add(Short(tt.Text ?? "") + " (trimmed)");
            if (d is TextBlock tb && tb.IsVisible && tb.TextTrimming == TextTrimming.None
                && tb.TextWrapping == TextWrapping.NoWrap
                && !string.IsNullOrEmpty(tb.Text) && tb.ActualWidth > 0)
            {
                // The width of the text at its own font: if it is more than the box it is in, it is clipped.
                var probe = new FormattedText(tb.Text, System.Globalization.CultureInfo.CurrentUICulture, tb.FlowDirection,
                    new Typeface(tb.FontFamily, tb.FontStyle, tb.FontWeight, tb.FontStretch), tb.FontSize, Brushes.Black, 1.0);
                double need = probe.WidthIncludingTrailingWhitespace + tb.Padding.Left + tb.Padding.Right;
                // Text with tabular figures is given more slack than other text.
                double slop = TabularAligned(tb) ? 3.0 : 1.0;
                // Text of several runs can mix fonts that the single-font probe does not measure;
                // such text is only checked against its parents.
                if (need > tb.ActualWidth + slop && tb.Inlines.Count <= 1) // Only text of at most one run is compared by width.
                    res.Add(Short(tb.Text) + " (" + Math.Round(need) + ">" + Math.Round(tb.ActualWidth) + ")");
                else if (IsClippedByParent(tb))
                    res.Add(Short(tb.Text) + " (outside parent)");
            }
            for (int i = 0, n = VisualTreeHelper.GetChildrenCount(d); i < n; i++)
                Walk(VisualTreeHelper.GetChild(d, i), res);
        }

        /// <summary>True if the text uses tabular figures.</summary>
        private static bool TabularAligned(TextBlock tb)
        {
            return System.Windows.Documents.Typography.GetNumeralAlignment(tb) == FontNumeralAlignment.Tabular;
        }

        /// <summary>True if the text's right edge lies past its direct parent's box or past an ancestor's layout clip.</summary>
        private static bool IsClippedByParent(TextBlock tb)
        {
            DependencyObject p = VisualTreeHelper.GetParent(tb);
            int steps = 0;
            try
            {
                // The walk stops after 60 ancestors so a deep or cyclic tree cannot keep it
                // running.
                while (p != null && steps < 60)
                {
                    steps++;
                    if (!(p is FrameworkElement fe)) { p = VisualTreeHelper.GetParent(p); continue; }
                    // Scrolling, canvas, popup and window hosts let content go past their bounds
                    // on purpose, and the root has no parent to clip it; any of these ends the
                    // check with no clip.
                    if (fe is ScrollContentPresenter || fe is Canvas || fe is System.Windows.Controls.Primitives.Popup || fe is Window || VisualTreeHelper.GetParent(fe) == null) return false;
                    if (fe.ActualWidth > 0)
                    {
                        Point x = tb.TranslatePoint(new Point(tb.ActualWidth, 0), fe);
                        // Only the direct parent's own box is checked; higher ancestors count only
                        // through their layout clip. Both allow 2 px.
                        if (steps == 1 && x.X > fe.ActualWidth + 2) return true;
                        var clip = System.Windows.Controls.Primitives.LayoutInformation.GetLayoutClip(fe);
                        if (clip != null && !clip.Bounds.IsEmpty && x.X > clip.Bounds.Right + 2) return true;
                    }
                    p = VisualTreeHelper.GetParent(fe);
                }
            }
            catch (InvalidOperationException) { return false; }
            return false;
        }

        /// <summary>
        /// Line breaks become spaces and the text is cut to 50 characters so each finding stays on
        /// one line.
        /// </summary>
        private static string Short(string s) { s = s.Replace("\n", " "); return s.Length <= 50 ? s : s.Substring(0, 50) + "..."; }
    }

}
