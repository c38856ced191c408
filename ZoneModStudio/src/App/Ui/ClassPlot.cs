using System;
using System.Collections.Generic;
using System.Linq;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Present;

namespace ZoneModStudio.App.Ui
{
    /// <summary>One record of the class on the plot: the game's values and the values with the
    /// project's edits, and how far each lies from the game's line.</summary>
    public sealed class PlotPoint
    {
        public Record Record;
        public double X, Y, XNow, YNow;
        /// <summary>The project edits one of the two values.</summary>
        public bool Changed;
        /// <summary>Above (+) or below (−) the game's line, on the plot's scale.</summary>
        public double Residual, ResidualNow;
        /// <summary>The distance from the line in standard deviations of the game's points.</summary>
        public double Z, ZNow;
        public bool Outlier, OutlierNow;
    }

    /// <summary>What the class plot shows: the points, the axes and the game's line y = Slope·x + Intercept
    /// (on log10 of an axis that is logarithmic).</summary>
    public sealed class PlotModel
    {
        public string Kind, Class;
        public FieldDef FieldX, FieldY;
        public bool LogX, LogY;
        public List<PlotPoint> Points = new List<PlotPoint>();
        /// <summary>How many records the class has, with or without both values.</summary>
        public int Population;
        public bool HasLine;
        public double Slope, Intercept;
    }

    /// <summary>
    /// Two numeric fields of one class against each other, with a straight line fitted through
    /// the game's own values: a record far from it is worth a look, and so is an edit that takes
    /// a record away from it.
    /// </summary>
    public static class ClassPlot
    {
        /// <summary>Standard deviations from the line at which a point counts as far.</summary>
        public const double Far = 2;
        /// <summary>Fewer points than this give no line.</summary>
        public const int MinForLine = 3;

        /// <summary>The fields a kind can be plotted on: plain numbers, one per record.</summary>
        public static List<FieldDef> Fields(string kind)
        {
            return FieldCatalog.All().Where(d => d.Cards.Contains(kind) && !d.IsElementField
                && (d.Kind == "int" || d.Kind == "float" || d.Kind == "percent")).ToList();
        }

        /// <summary>The classes that records of this kind fall into, in name order.</summary>
        public static List<string> ClassesWith(GameIndex gi, string kind)
        {
            var set = new SortedSet<string>(StringComparer.Ordinal);
            if (gi == null) return set.ToList();
            ClassStats cs = ClassStats.For(gi);
            foreach (Record r in gi.Records)
                if (r.Kind == kind && !r.Hidden) { string c = cs.ClassOf(r); if (c != null) set.Add(c); }
            return set.ToList();
        }

        /// <summary>The plot of fields fx (X) and fy (Y) over class cls. A null log choice takes a log
        /// axis when its values span more than fifty times.</summary>
        public static PlotModel Build(GameIndex gi, Project p, string kind, string cls, string fx, string fy, bool? logX, bool? logY)
        {
            var m = new PlotModel { Kind = kind, Class = cls, FieldX = fx == null ? null : FieldCatalog.Get(fx), FieldY = fy == null ? null : FieldCatalog.Get(fy) };
            if (gi == null || cls == null || m.FieldX == null || m.FieldY == null) return m;
            List<Record> pop = ClassStats.For(gi).Population(kind, cls);
            m.Population = pop.Count;
            Dictionary<string, EditEntry> edits = RecordCompare.EditMap(p);
            foreach (Record r in pop)
            {
                bool ex, ey;
                double? xNow, yNow;
                double? x = Value(gi, edits, r, m.FieldX, out xNow, out ex), y = Value(gi, edits, r, m.FieldY, out yNow, out ey);
                if (x == null || y == null) continue;
                m.Points.Add(new PlotPoint { Record = r, X = x.Value, Y = y.Value, Changed = ex || ey,
                    XNow = xNow ?? x.Value, YNow = yNow ?? y.Value });
            }
            m.LogX = logX ?? WantsLog(m.Points.Select(q => q.X));
            m.LogY = logY ?? WantsLog(m.Points.Select(q => q.Y));
            Fit(m);
            return m;
        }

        /// <summary>Furthest from the line first, now or in the game.</summary>
        public static List<PlotPoint> ByDistance(PlotModel m)
        {
            return m.Points.OrderByDescending(q => Math.Max(q.Z, q.ZNow)).ToList();
        }

        static bool WantsLog(IEnumerable<double> values)
        {
            List<double> v = values.Where(d => d > 0).ToList();
            return v.Count > 0 && RangeMath.UseLog(v.Min(), v.Max());
        }

        /// <summary>A value on the plot's scale: log10 on a logarithmic axis, NaN where that has no place.</summary>
        internal static double Scale(double v, bool log) { return !log ? v : v > 0 ? Math.Log10(v) : double.NaN; }

        // Least squares through the game's values; points a log axis cannot place stay off the fit.
        static void Fit(PlotModel m)
        {
            var on = m.Points.Where(q => !double.IsNaN(Scale(q.X, m.LogX)) && !double.IsNaN(Scale(q.Y, m.LogY))).ToList();
            int n = on.Count;
            if (n < MinForLine) return;
            double mx = on.Average(q => Scale(q.X, m.LogX)), my = on.Average(q => Scale(q.Y, m.LogY));
            double sxx = on.Sum(q => Math.Pow(Scale(q.X, m.LogX) - mx, 2));
            if (sxx <= 0) return;
            m.Slope = on.Sum(q => (Scale(q.X, m.LogX) - mx) * (Scale(q.Y, m.LogY) - my)) / sxx;
            m.Intercept = my - m.Slope * mx;
            m.HasLine = true;
            foreach (PlotPoint q in m.Points)
            {
                q.Residual = Scale(q.Y, m.LogY) - (m.Slope * Scale(q.X, m.LogX) + m.Intercept);
                q.ResidualNow = Scale(q.YNow, m.LogY) - (m.Slope * Scale(q.XNow, m.LogX) + m.Intercept);
            }
            double sigma = n > 2 ? Math.Sqrt(on.Sum(q => q.Residual * q.Residual) / (n - 2)) : 0;
            foreach (PlotPoint q in m.Points)
            {
                q.Z = sigma > 0 && !double.IsNaN(q.Residual) ? Math.Abs(q.Residual) / sigma : 0;
                q.ZNow = sigma > 0 && !double.IsNaN(q.ResidualNow) ? Math.Abs(q.ResidualNow) / sigma : 0;
                q.Outlier = q.Z >= Far;
                q.OutlierNow = q.ZNow >= Far;
            }
        }

        // The record's first value of the field as the reader sees it (rpm as shots a minute), read
        // from one walk of the record's tree: the game's value, and as now the value with the
        // project's edit at that place (null when the edit is no number); edited tells whether
        // there is one.
        static double? Value(GameIndex gi, Dictionary<string, EditEntry> edits, Record r, FieldDef def, out double? now, out bool edited)
        {
            now = null;
            edited = false;
            foreach (KeyValuePair<Record, FieldDef> t in CardLinks.TargetsOf(gi, r, def))
            {
                CfgNode tree;
                try { tree = gi.Tree(t.Key); } catch (Exception) { tree = null; }
                CfgNode node = tree == null ? null : tree.Find(t.Value.Path);
                if (node == null || node.Kids != null) continue;
                EditEntry e;
                edited = edits.TryGetValue(RecordCompare.KeyOf(t.Key, t.Value.Path), out e);
                double? game = Number(node.Value, def);
                now = edited ? Number(e.Value, def) : game;
                return game;
            }
            return null;
        }

        // A stored value as the reader sees it; null when it is no number.
        static double? Number(string raw, FieldDef def)
        {
            string k = raw == null ? null : ValueLexer.KindOf(raw);
            if (k != "int" && k != "float" && k != "percent") return null;
            double v;
            try { v = ValueLexer.Scalar(raw); } catch (FormatException) { return null; }
            if (def.Converter == "rpm") return v > 0 ? NumberInput.ToDisplay("rpm", v) : (double?)null;
            return v;
        }
    }
}
