/*
 * Lays the children out in one row at their natural sizes, or stacks them one per line when that
 * row would be wider than the space offered. MeasureOverride makes this choice and stores it in
 * Stacked. ArrangeOverride runs after it in the WPF layout pass and places the children according
 * to that stored choice.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ZoneModStudio.App.Ui
{
    /// <summary>
    /// A row of children with Gap between them that drops to one child per line when the row
    /// does not fit, as the About footer's name and note do. Stacked tells which it did.
    /// </summary>
    public sealed class SpreadPanel : Panel
    {
        /// <summary>
        /// Defaults to 12. AffectsMeasure makes a change re-run MeasureOverride, so the choice
        /// between row and stack is made again.
        /// </summary>
        public static readonly DependencyProperty GapProperty = DependencyProperty.Register(nameof(Gap), typeof(double),
            typeof(SpreadPanel), new FrameworkPropertyMetadata(12.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

        public double Gap { get { return (double)GetValue(GapProperty); } set { SetValue(GapProperty, value); } }

        public bool Stacked { get; private set; }

        protected override Size MeasureOverride(Size available)
        {
            // w is the row width including gaps, h is the height the stack would need, and tall is
            // the row height (the tallest child).
            double w = 0, h = 0, tall = 0;
            foreach (UIElement c in InternalChildren)
            {
                c.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                // The gap is added only once w is nonzero: children 100 and 80 wide with Gap 12
                // give 192.
                w += c.DesiredSize.Width + (w > 0 ? Gap : 0);
                h += c.DesiredSize.Height;
                tall = Math.Max(tall, c.DesiredSize.Height);
            }
            // With 192 needed and 150 offered, the panel stacks. An infinite available width never
            // stacks.
            Stacked = w > available.Width;
            if (!Stacked) return new Size(w, tall);
            double wide = 0;
            foreach (UIElement c in InternalChildren)
            {
                // Each child is measured again at the offered width so it can wrap there, and this
                // DesiredSize is what ArrangeOverride uses.
                c.Measure(new Size(available.Width, double.PositiveInfinity));
                wide = Math.Max(wide, c.DesiredSize.Width);
            }
            return new Size(wide, h);
        }

        protected override Size ArrangeOverride(Size final)
        {
            double x = 0, y = 0;
            foreach (UIElement c in InternalChildren)
            {
                Size s = c.DesiredSize;
                // A stacked child gets the full width, and a child in the row gets the full
                // height.
                if (Stacked) { c.Arrange(new Rect(0, y, final.Width, s.Height)); y += s.Height; }
                else { c.Arrange(new Rect(x, 0, s.Width, final.Height)); x += s.Width + Gap; }
            }
            return final;
        }
    }
}
