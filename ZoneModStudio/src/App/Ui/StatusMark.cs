using System;
using System.Windows;
using System.Windows.Media;
using ZoneModStudio.Core.Present;

namespace ZoneModStudio.App.Ui
{
    /// <summary>
    /// A small mark for a state: a shape per kind and the kind's tone from the theme, so colour
    /// is never the only difference. Idle draws nothing.
    /// </summary>
    public sealed class StatusMark : FrameworkElement
    {
        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(nameof(Kind), typeof(StatusKind),
            typeof(StatusMark), new FrameworkPropertyMetadata(StatusKind.Idle, FrameworkPropertyMetadataOptions.AffectsRender));

        public StatusKind Kind { get { return (StatusKind)GetValue(KindProperty); } set { SetValue(KindProperty, value); } }

        /// <summary>Ten units square unless a style or the layout sizes it.</summary>
        protected override Size MeasureOverride(Size available) { return new Size(10, 10); }

        protected override void OnRender(DrawingContext dc)
        {
            StatusKind k = Kind;
            if (k == StatusKind.Idle) return;
            // The plot's kinds borrow the verdicts' looks: far from the line as a caution,
            // yours as your own, the game's as a plain dot.
            StatusKind look = k == StatusKind.Attention ? StatusKind.Caution : k == StatusKind.Yours ? StatusKind.Mine : k;
            string shape = k == StatusKind.StockOf ? "dot" : StatusKinds.Shape(look);
            string tone = StatusKinds.Tone(look);
            Brush b = TryFindResource(tone.Substring(0, 1).ToUpperInvariant() + tone.Substring(1)) as Brush ?? Brushes.Gray;
            double w = ActualWidth, h = ActualHeight, r = Math.Min(w, h) / 2 - 1;
            if (r <= 0) return;
            Point c = new Point(w / 2, h / 2);
            Pen pen = new Pen(b, 1.5);
            switch (shape)
            {
                case "dot": dc.DrawEllipse(b, null, c, r, r); break;
                case "ring": dc.DrawEllipse(null, pen, c, r - 0.5, r - 0.5); break;
                case "half":
                    dc.DrawEllipse(null, pen, c, r - 0.5, r - 0.5);
                    dc.DrawGeometry(b, null, Geometry.Parse(FormattableString.Invariant(
                        $"M {c.X},{c.Y - r} A {r},{r} 0 0 0 {c.X},{c.Y + r} Z")));
                    break;
                case "cross":
                    dc.DrawLine(pen, new Point(c.X - r, c.Y - r), new Point(c.X + r, c.Y + r));
                    dc.DrawLine(pen, new Point(c.X - r, c.Y + r), new Point(c.X + r, c.Y - r));
                    break;
                case "triangle": dc.DrawGeometry(b, null, Poly(new Point(c.X, c.Y - r), new Point(c.X + r, c.Y + r), new Point(c.X - r, c.Y + r))); break;
                case "diamond": dc.DrawGeometry(b, null, Poly(new Point(c.X, c.Y - r), new Point(c.X + r, c.Y), new Point(c.X, c.Y + r), new Point(c.X - r, c.Y))); break;
                default: dc.DrawLine(pen, new Point(c.X - r, c.Y), new Point(c.X + r, c.Y)); break;
            }
        }

        static Geometry Poly(params Point[] pts)
        {
            var g = new StreamGeometry();
            using (StreamGeometryContext s = g.Open())
            {
                s.BeginFigure(pts[0], true, true);
                for (int i = 1; i < pts.Length; i++) s.LineTo(pts[i], false, false);
            }
            return g;
        }
    }
}
