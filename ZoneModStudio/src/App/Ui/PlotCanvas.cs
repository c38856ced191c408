using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Present;

namespace ZoneModStudio.App.Ui
{
    /// <summary>
    /// The class plot drawn: the game's line and a dot per record of its PlotVm. The dot under the
    /// pointer tells its record and values through a tip of its own, so the canvas itself carries
    /// no tooltip; a dot that moves or goes takes its open tip along or closes it.
    /// </summary>
    public sealed class PlotCanvas : FrameworkElement
    {
        const double Pad = 16, Dot = 4, Reach = 8;
        readonly HoverTipHost tips;
        PlotVm bound;

        public PlotCanvas()
        {
            tips = new HoverTipHost(this, "PlotTip");
            MinHeight = 240;
            DataContextChanged += (s, e) => Bind(DataContext as PlotVm);
            SizeChanged += (s, e) => Moved();
        }

        public HoverTipHost Tips => tips;
        PlotVm Vm => DataContext as PlotVm;
        public bool OnlyChanged => Vm != null && Vm.OnlyChanged;

        void Bind(PlotVm vm)
        {
            if (bound != null) bound.PropertyChanged -= Changed;
            bound = vm;
            if (bound != null) bound.PropertyChanged += Changed;
            Moved();
        }

        void Changed(object sender, PropertyChangedEventArgs e) { Moved(); }

        // The dots were redrawn: an open tip follows its dot, or closes when the dot is gone.
        void Moved()
        {
            InvalidateVisual();
            if (Vm == null || Vm.Model == null) { tips.Reset(); return; }
            Rect? span = Span();
            for (int i = 0; i < Vm.Model.Points.Count; i++)
            {
                PlotPoint p = Vm.Model.Points[i];
                tips.Follow(Key(i, p), Shown(p) ? PointRect(p, span) : Rect.Empty);
            }
        }

        bool Shown(PlotPoint p) => !OnlyChanged || p.Changed;

        string Key(int i, PlotPoint p) => HoverTip.CellKey("p", i, 0, Vm.TipFor(p));

        /// <summary>Where a record's dot sits on the canvas; NaN when it has no place on it.</summary>
        public Point PointAt(PlotPoint p) { return PointAt(p, Span()); }

        /// <summary>The dot's square, which its tip describes.</summary>
        public Rect PointRect(PlotPoint p) { return PointRect(p, Span()); }

        // The lowest and highest placed value on each axis, game and edited alike; null when none
        // has a place. Taken once per drawing or pointer move, not once per dot.
        Rect? Span()
        {
            PlotModel m = Vm?.Model;
            if (m == null) return null;
            var xs = m.Points.SelectMany(q => new[] { ClassPlot.Scale(q.X, m.LogX), ClassPlot.Scale(q.XNow, m.LogX) }).Where(v => !double.IsNaN(v)).ToList();
            var ys = m.Points.SelectMany(q => new[] { ClassPlot.Scale(q.Y, m.LogY), ClassPlot.Scale(q.YNow, m.LogY) }).Where(v => !double.IsNaN(v)).ToList();
            if (xs.Count == 0 || ys.Count == 0) return null;
            return new Rect(new Point(xs.Min(), ys.Min()), new Point(xs.Max(), ys.Max()));
        }

        Point PointAt(PlotPoint p, Rect? span)
        {
            PlotModel m = Vm?.Model;
            if (m == null || span == null || !Shown(p) || ActualWidth <= 2 * Pad || ActualHeight <= 2 * Pad) return new Point(double.NaN, double.NaN);
            double x = ClassPlot.Scale(p.XNow, m.LogX), y = ClassPlot.Scale(p.YNow, m.LogY);
            if (double.IsNaN(x) || double.IsNaN(y)) return new Point(double.NaN, double.NaN);
            Rect s = span.Value;
            double fx = s.Width > 0 ? (x - s.X) / s.Width : 0.5, fy = s.Height > 0 ? (y - s.Y) / s.Height : 0.5;
            return new Point(Pad + fx * (ActualWidth - 2 * Pad), ActualHeight - Pad - fy * (ActualHeight - 2 * Pad));
        }

        Rect PointRect(PlotPoint p, Rect? span)
        {
            Point c = PointAt(p, span);
            return double.IsNaN(c.X) ? Rect.Empty : new Rect(c.X - Dot, c.Y - Dot, 2 * Dot, 2 * Dot);
        }

        protected override void OnRender(DrawingContext dc)
        {
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
            PlotVm vm = Vm;
            if (vm == null || vm.Model == null) return;
            Brush dot = TryFindResource("Text") as Brush ?? Brushes.Gray;
            Brush far = TryFindResource("Caution") as Brush ?? Brushes.Orange;
            Rect? span = Span();
            foreach (PlotPoint p in vm.Model.Points)
            {
                Point c = PointAt(p, span);
                if (double.IsNaN(c.X)) continue;
                dc.DrawEllipse(p.Outlier || p.OutlierNow ? far : dot, null, c, Dot, Dot);
            }
        }

        void Hover(Point pt)
        {
            PlotVm vm = Vm;
            string key = null, text = null;
            Rect cell = Rect.Empty;
            if (vm != null && vm.Model != null)
            {
                int best = -1;
                double d = Reach;
                Rect? span = Span();
                for (int i = 0; i < vm.Model.Points.Count; i++)
                {
                    Point c = PointAt(vm.Model.Points[i], span);
                    if (double.IsNaN(c.X)) continue;
                    double l = (c - pt).Length;
                    if (l <= d) { d = l; best = i; }
                }
                if (best >= 0)
                {
                    PlotPoint p = vm.Model.Points[best];
                    text = vm.TipFor(p);
                    key = Key(best, p);
                    cell = PointRect(p, span);
                }
            }
            tips.Pointer(key, text, cell, pt, true);
        }

        public void SimHover(Point pt) { Hover(pt); }
        public void SimLeave() { tips.Leave(); }

        protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); Hover(e.GetPosition(this)); }
        protected override void OnMouseLeave(MouseEventArgs e) { base.OnMouseLeave(e); tips.Leave(); }
        protected override void OnPreviewMouseDown(MouseButtonEventArgs e) { base.OnPreviewMouseDown(e); tips.Press(); }
    }
}
