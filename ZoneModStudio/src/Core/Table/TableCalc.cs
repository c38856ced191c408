using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Table
{
    /// <summary>
    /// The computed columns: each reads two of the row's own field values, as the table shows
    /// them (a rate of fire in rounds per minute), and gives the same number as the export's
    /// formula for it (TableExport.FormulaFor).
    /// </summary>
    public static class TableCalc
    {
        // id, the first value, the second value (the divisor or factor, which must be positive)
        static readonly string[][] Calcs =
        {
            new[] { "dps", "weapon.damage", "weapon.rpm" },
            new[] { "magdamage", "weapon.damage", "weapon.magazine" },
            new[] { "priceperkg", "item.cost", "item.weight" },
        };

        static string[] Of(string calcId) { return Array.Find(Calcs, c => c[0] == calcId); }

        /// <summary>A computed column applies to a kind whose cards carry both of its fields.</summary>
        public static bool AppliesTo(string calcId, string kind)
        {
            string[] c = Of(calcId);
            if (c == null) return false;
            for (int i = 1; i < c.Length; i++)
            {
                FieldDef d = FieldCatalog.Get(c[i]);
                if (d == null || !d.Cards.Contains(kind)) return false;
            }
            return true;
        }

        /// <summary>The computed columns a kind offers, in their fixed order.</summary>
        public static List<string> For(string kind)
        {
            var res = new List<string>();
            foreach (string[] c in Calcs) if (AppliesTo(c[0], kind)) res.Add(c[0]);
            return res;
        }

        /// <summary>The column of a computed id; null for an id this build does not know.</summary>
        public static TableColumn Column(string calcId)
        {
            if (Of(calcId) == null) return null;
            return new TableColumn
            {
                Key = new ColumnKey { Kind = "c", CalcId = calcId }, Kind = "calc", CalcId = calcId,
                LabelUk = Strings.Get("uk", "calc." + calcId), LabelEn = Strings.Get("en", "calc." + calcId),
                ValueKind = "float", ReadOnly = true,
            };
        }

        /// <summary>
        /// The value for one row with the project's edits, rounded to 2 places; null with why
        /// "none" when a value is missing or the second one is not positive.
        /// </summary>
        public static double? Value(string calcId, CalcCache cache, Project p, TableRow row, out string why)
        {
            why = "none";
            string[] c = Of(calcId);
            if (c == null || row == null) return null;
            double? a = cache.Value(row, c[1], p), b = cache.Value(row, c[2], p);
            if (a == null || b == null || b.Value <= 0) return null;
            why = null;
            double v = calcId == "dps" ? a.Value * b.Value / 60 : calcId == "priceperkg" ? a.Value / b.Value : a.Value * b.Value;
            return Math.Round(v, 2, MidpointRounding.AwayFromZero);
        }
    }

    /// <summary>
    /// The cells a model's computed columns read, found once per row and field; their values are
    /// read with the project each time, so an edit shows at once.
    /// </summary>
    public sealed class CalcCache
    {
        readonly GameIndex gi;
        readonly TreeCache trees;
        readonly Dictionary<string, TableCell> cells = new Dictionary<string, TableCell>(StringComparer.Ordinal);

        public CalcCache(GameIndex gi, TreeCache trees) { this.gi = gi; this.trees = trees ?? new TreeCache(gi); }

        public double? Value(TableRow row, string fieldId, Project p)
        {
            string id = row.Main.Id + "|" + fieldId;
            TableCell cell;
            lock (cells)
                if (!cells.TryGetValue(id, out cell))
                {
                    FieldDef d = FieldCatalog.Get(fieldId);
                    cell = d == null ? null : TableModel.CellFor(gi, row, TableModel.FieldColumn(d), trees);
                    cells[id] = cell;
                }
            return cell == null ? null : cell.Display(TableModel.Current(cell, p));
        }
    }
}
