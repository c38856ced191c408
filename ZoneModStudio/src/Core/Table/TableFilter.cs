/*
 * Holds what a table shows: search words, a layer choice, a changed-only flag and numeric
 * conditions. It turns these into the indices of the rows that pass. Apply prepares the search
 * words and resolves each condition's column once. It then walks the rows in order, testing layer,
 * then search words, then RowChanged, then every Condition. ToJson and FromJson store and restore
 * the filter. FromJson drops unknown layers and ops, unreadable or non-finite values and
 * conditions past the sixteenth, and cuts the search to 200 characters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Table
{
    // A numeric or not-blank condition on one of the ten fixed columns or on any available value. A blank
    // value never matches a numeric condition: a value that cannot be read is not "less than" anything.
    public sealed class Condition
    {
        /// <summary>
        /// The accepted op codes; FromJson skips a stored condition whose op is not listed here.
        /// </summary>
        public static readonly string[] Ops = new string[] { "gt", "ge", "lt", "le", "eq", "ne", "empty" };
        public ColumnKey Key;
        public string Op = "gt";
        public double Value;

        /// <summary>
        /// Each comparison also asks CellText.SameNumber, for the cell kind, whether the two
        /// numbers count as the same. If it judges v and Value the same, "gt" and "lt" fail while
        /// "ge", "le" and "eq" pass, even when the raw doubles differ slightly.
        /// </summary>
        public bool Test(double? v, string kind)
        {
            if (Op == "empty") return v == null;
            if (v == null) return false;
            switch (Op)
            {
                case "gt": return v.Value > Value && !CellText.SameNumber(v.Value, Value, kind);
                case "ge": return v.Value >= Value || CellText.SameNumber(v.Value, Value, kind);
                case "lt": return v.Value < Value && !CellText.SameNumber(v.Value, Value, kind);
                case "le": return v.Value <= Value || CellText.SameNumber(v.Value, Value, kind);
                case "eq": return CellText.SameNumber(v.Value, Value, kind);
                case "ne": return !CellText.SameNumber(v.Value, Value, kind);
            }
            // An op outside the switch lets every value pass.
            return true;
        }

        /// <summary>
        /// Maps an op to its display symbol; "empty" and any unknown op both show ∅.
        /// </summary>
        public static string Sign(string op)
        {
            switch (op)
            {
                case "gt": return ">";
                case "ge": return "≥";
                case "lt": return "<";
                case "le": return "≤";
                case "eq": return "=";
                case "ne": return "≠";
                default: return "∅";
            }
        }
    }

    // What is shown of a table. `Changed` is "modified, or disabled", read from the open project.
    public sealed class TableFilter
    {
        /// <summary>
        /// FromJson accepts only these layer names; any other stored layer falls back to "all".
        /// </summary>
        public static readonly string[] Layers = new string[] { "all", "base", "dlc1", "editions" };
        public string Search = "";
        public string Layer = "all";
        public bool Changed;
        public readonly List<Condition> Conditions = new List<Condition>();

        /// <summary>
        /// Whitespace-only search counts as blank, so a filter holding only spaces still reads as
        /// default.
        /// </summary>
        public bool IsDefault
        {
            get { return string.IsNullOrWhiteSpace(Search) && Layer == "all" && !Changed && Conditions.Count == 0; }
        }

        /// <summary>
        /// "dlc1" accepts any layer starting with "dlc", not only dlc1. "all" and any unrecognised
        /// filter accept every row, including one with a null layer.
        /// </summary>
        public static bool LayerMatches(string filter, string layer)
        {
            switch (filter)
            {
                case "base": return layer == "base";
                case "dlc1": return layer != null && layer.StartsWith("dlc", StringComparison.Ordinal);
                case "editions": return layer != null && Model.Packs.IsEdition(layer);
                default: return true;
            }
        }

        // Whitespace separates words and every word must match, so "ak 47" finds "WEAPON_ASSAULTRIFLE_AK47".
        public static string[] Words(string search)
        {
            var words = new List<string>();
            // Splits on spaces and tabs only. A word that normalises to nothing is dropped, and an
            // empty result means Apply skips the search test entirely.
            foreach (string raw in (search ?? "").Trim().Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string n = Index.GameIndex.Normalize(raw);
                if (n.Length > 0) words.Add(n);
            }
            return words.ToArray();
        }

        public static string Haystack(TableRow row)
        {
            // Words are normalised the same way before matching, so search words and haystack
            // compare in one form.
            return Index.GameIndex.Normalize(row.NameUk) + " " + Index.GameIndex.Normalize(row.NameEn) + " " + Index.GameIndex.Normalize(row.Main.Key);
        }

        // Filtering preserves package order; it never reorders. The search haystack is a delegate so the
        // host can memoise it; without one the row's own names are used.
        public List<int> Apply(TableModel m, Project p, IList<int> visibleCols, Func<int, string> haystack = null)
        {
            var hits = new List<int>(m.Rows.Count);
            string[] words = Words(Search);
            var conds = new List<KeyValuePair<Condition, int>>();
            foreach (Condition c in Conditions)
            {
                // Columns are resolved once per Apply rather than per row; a condition with a null
                // key gets -1.
                int ci = c.Key != null ? m.ColumnIndex(c.Key) : -1;
                conds.Add(new KeyValuePair<Condition, int>(c, ci));
            }
            for (int r = 0; r < m.Rows.Count; r++)
            {
                TableRow row = m.Rows[r];
                // The cheap layer test runs first, so the haystack is built only for rows in the
                // chosen layer.
                if (!LayerMatches(Layer, row.Main.Layer)) continue;
                if (words.Length > 0)
                {
                    string text = haystack != null ? haystack(r) : Haystack(row);
                    bool all = true;
                    // Each word is an ordinal substring found anywhere, in any order, so "47 ak"
                    // matches as well as "ak 47".
                    foreach (string w in words) if (text.IndexOf(w, StringComparison.Ordinal) < 0) { all = false; break; }
                    if (!all) continue;
                }
                // Only the visible columns are checked here; RowChanged checks every column only
                // when given null.
                if (Changed && !RowChanged(m, p, r, visibleCols)) continue;
                bool pass = true;
                foreach (var pair in conds)
                {
                    // Conditions are combined with AND; the first failing one, including an
                    // unresolved column, rejects the row.
                    if (pair.Value < 0) { pass = false; break; }
                    TableCell cell = m.Cell(r, pair.Value);
                    // The cell's own kind wins over the column's ValueKind, and it decides how
                    // SameNumber compares inside Test.
                    string kind = cell != null ? cell.Kind : m.Columns[pair.Value].ValueKind;
                    if (!pair.Key.Test(m.ValueOf(r, pair.Value, p), kind)) { pass = false; break; }
                }
                if (pass) hits.Add(r);
            }
            return hits;
        }

        // A row counts as changed when any of its editable cells has a pending edit or a disable in the open
        // project. Without a column list every column is checked.
        public static bool RowChanged(TableModel m, Project p, int r, IList<int> cols)
        {
            // With no project open nothing counts as changed, so a changed-only filter then shows
            // no rows.
            if (p == null) return false;
            foreach (int c in cols ?? RangeOf(m.Columns.Count))
            {
                if (!m.Columns[c].Editable) continue;
                TableCell cell = m.Cell(r, c);
                if (cell != null && (p.FindEdit(cell.Key) != null || p.FindDisabled(cell.Key) != null)) return true;
            }
            return false;
        }

        private static List<int> RangeOf(int n)
        {
            var r = new List<int>(n);
            for (int i = 0; i < n; i++) r.Add(i);
            return r;
        }

        // --- the stored form. A condition whose column no longer exists simply matches nothing.

        public JObject ToJson()
        {
            var o = new JObject();
            o["layer"] = Layer;
            o["changed"] = Changed;
            o["search"] = Search ?? "";
            var cs = new List<object>();
            foreach (Condition c in Conditions)
            {
                var co = new JObject();
                co["key"] = c.Key.Format();
                co["op"] = c.Op;
                // The "R" format with the invariant culture writes a number that FromJson's
                // invariant parse reads back to the same double.
                co["value"] = new JNumber(c.Value.ToString("R", CultureInfo.InvariantCulture));
                cs.Add(co);
            }
            o["conditions"] = cs;
            return o;
        }

        public static TableFilter FromJson(JObject o)
        {
            var f = new TableFilter();
            if (o == null) return f;
            string layer = o.Str("layer");
            f.Layer = Array.IndexOf(Layers, layer) >= 0 ? layer : "all";
            f.Changed = o.Bool("changed", false);
            string search = o.Str("search") ?? "";
            f.Search = search.Length > 200 ? search.Substring(0, 200) : search;
            var conds = o.Arr("conditions") ?? new List<object>();
            foreach (object x in conds)
            {
                JObject co = x as JObject;
                ColumnKey key;
                // The cap is checked before adding, so the first 16 valid conditions are kept and
                // later ones are ignored.
                if (co == null || !ColumnKey.TryParse(co.Str("key"), out key) || f.Conditions.Count >= 16) continue;
                string op = co.Str("op");
                if (Array.IndexOf(Condition.Ops, op) < 0) continue;
                double v = 0;
                string raw = co.Str("value");
                // An "empty" condition needs no value and keeps 0. Any other op needs a finite
                // number, or the condition is dropped.
                if (op != "empty" && (raw == null || !double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out v) || double.IsNaN(v) || double.IsInfinity(v))) continue;
                f.Conditions.Add(new Condition { Key = key, Op = op, Value = v });
            }
            return f;
        }
    }
}
