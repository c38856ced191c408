using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ZoneModStudio.App.Ui
{
    /// <summary>A TextBlock that can tell whether the platform cut its text short, so a check can
    /// find every trimmed label on a screen.</summary>
    public class TrackedText : TextBlock
    {
        public bool IsTrimmed
        {
            get
            {
                if (TextTrimming == TextTrimming.None || string.IsNullOrEmpty(Text) || ActualWidth <= 0) return false;
                var f = new FormattedText(Text, CultureInfo.CurrentUICulture, FlowDirection,
                    new Typeface(FontFamily, FontStyle, FontWeight, FontStretch), FontSize, Brushes.Black,
                    VisualTreeHelper.GetDpi(this).PixelsPerDip);
                double inner = ActualWidth - Padding.Left - Padding.Right;
                if (TextWrapping == TextWrapping.NoWrap) return f.WidthIncludingTrailingWhitespace > inner + 0.5;
                f.MaxTextWidth = Math.Max(1, inner);
                return f.Height > ActualHeight - Padding.Top - Padding.Bottom + 0.5;
            }
        }
    }
}
