/*
 * Turns a filled TablePlan into a checked one and then writes it. Finish renders each cell's
 * literal, sets its flags and groups cells by record-field key. When cells on one field carry
 * equal values they collapse into the first; when they differ, all of them are rejected. Each
 * remaining cell goes through EditBatch.Check, failures are turned into PlanErrors and removed,
 * and Inheritors then gathers descendant records that still carry the game value. Apply removes
 * reset keys and parked copies first, then sends ToBatch items through EditBatch.Apply and counts
 * the outcomes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Table
{
    public static class TableKeys
    {
        /// <summary>
        /// Example: path ["a","b"] ends the key with "|a/b". Every plan, project and inheritor
        /// lookup matches on this format.
        /// </summary>
        public static string Of(Record r, IList<string> path)
        {
            return r.Pack + "|" + r.Bin + "|" + r.Key + "|" + string.Join("/", path.ToArray());
        }
    }

    /// <summary>
    /// Puts a spreadsheet back into something the editor will accept. Individually invalid rows are skipped with a reason instead of abandoning the whole build.
    /// Every value is validated by the same EditBatch checks a saved edit goes through.
    /// </summary>
    public static class TablePlanner
    {
        /// <summary>
        /// For a cell with a converter, the display value is converted back to the stored number
        /// before it is rendered for the cell's kind.
        /// </summary>
        public static string LiteralOf(TableCell cell, double display) { return ValueLexer.Render(cell.Kind, cell.Converter != null ? NumberInput.FromDisplay(cell.Converter, display) : display); }
        /// <summary>
        /// Returns null when the value is acceptable, "kind" for a missing literal, or the refusal
        /// reason, using "locked" when the refusal gives no reason. trees is passed to each check
        /// unchanged.
        /// </summary>
        public static string Validate(Index.GameIndex gi, TableCell cell, string literal, Dictionary<int, CfgNode> trees)
        {
            if (literal == null) return "kind";
            var item = new BatchItem { Record = cell.Target, Path = cell.Path, FieldId = cell.FieldId, Literal = literal };
            var outcome = EditBatch.Check(gi, item, trees);
            return outcome.Status == "refused" ? outcome.Reason ?? "locked" : null;
        }
        public static string Unusual(PlanCell c)
        {
            // Bool cells are never flagged. Otherwise the checks run in order and return the first
            // match: "range", "zero", "flip", "x2".
            if (c == null || c.Cell == null || c.Cell.Kind == "bool") return null;
            if (c.Cell.RangeMin.HasValue && c.Cell.RangeMax.HasValue)
            {
                double y = c.New;
                // For rpm cells the parsed literal is tested against the range instead of the
                // display value; if it does not parse, the display value is used.
                if (c.Cell.Converter == "rpm" && c.NewLiteral != null) { try { y = ValueLexer.Scalar(c.NewLiteral); } catch (FormatException) { y = c.New; } }
                var lo = (double)c.Cell.RangeMin; var hi = (double)c.Cell.RangeMax;
                // The tolerance is 0.01% of the range span, with a floor of 1e-9. For a range of
                // 0…100 the slop is 0.01, so 100.005 passes and 100.02 is "range".
                var slop = Math.Max(Math.Abs(hi - lo) * 0.0001, 1e-9);
                if (y < lo - slop || y > hi + slop) return "range";
            }
            if (!c.Current.HasValue) return null;
            double was = c.Current.Value;
            // Example with a current value of 10: a new 0 gives "zero", -10 gives "flip", 25
            // (ratio 2.5) and 5 (ratio 0.5) give "x2", and 15 gives null.
            if (was != 0 && c.New == 0) return "zero";
            if ((was > 0 && c.New < 0) || (was < 0 && c.New > 0)) return "flip";
            if (was != 0 && c.New != 0)
            {
                double ratio = Math.Abs(c.New / was);
                if (ratio >= 2 || ratio <= 0.5) return "x2";
            }
            return null;
        }

        /// <summary>
        /// Two missing values count as close; one missing and one present do not.
        /// </summary>
        public static bool Close(double? a, double? b, string kind) { if (!a.HasValue || !b.HasValue) return !a.HasValue && !b.HasValue; return CellText.SameNumber(a.Value, b.Value, kind); }

        public static void Finish(GameIndex gi, Project p, TablePlan plan, Func<Record, string, string> names, string lang)
        {
            var trees = new Dictionary<int, CfgNode>();
            var rows = new Dictionary<string, List<PlanCell>>(StringComparer.Ordinal);
            foreach (var c in plan.Cells)
            {
                // A literal is rendered only when none is set. A render failure leaves it null, so
                // the later validation reports "kind".
                if (c.NewLiteral == null) { try { c.NewLiteral = LiteralOf(c.Cell, c.New); } catch (Exception) { c.NewLiteral = null; } }
                // A cell is experimental if the cell itself is, or if its leaf column is tagged in
                // the game index's gate view.
                c.Experimental = c.Cell.Experimental || (gi != null && c.Column != null && c.Column.Kind == "leaf" && TableModel.ColumnTagged(gi.GateView, c.Column.Key));
                c.WasOff = p != null && p.FindDisabled(c.Key) != null;
                c.HadMine = p != null && p.FindEdit(c.Key) != null;
                var key = c.Key;
                List<PlanCell> list;
                // Grouping by record-field key finds sheet rows that write the same field of the
                // same record.
                if (!rows.TryGetValue(key, out list)) rows[key] = list = new List<PlanCell>();
                list.Add(c);
            }
            var bad = new HashSet<PlanCell>();
            foreach (var kv in rows)
                if (kv.Value.Count >= 2)
                {
                    // Every value is compared with the first one. A null or unparsable literal
                    // makes the whole group count as differing.
                    bool same; try { same = kv.Value.All(x => x.NewLiteral != null && kv.Value[0].NewLiteral != null && Close(ValueLexer.Scalar(x.NewLiteral), ValueLexer.Scalar(kv.Value[0].NewLiteral), x.Cell.Kind)); } catch (FormatException) { same = false; }
                    if (same)
                    {
                        // The first cell is kept and the rest become duplicates. SharedRows keeps
                        // the group size on the survivor.
                        for (int i = 1; i < kv.Value.Count; i++) kv.Value[i].Duplicate = true;
                        kv.Value[0].SharedRows = kv.Value.Count;
                    }
                    else
                    {
                        // The error argument lists each member's file row, or its row name when it
                        // has no file row. Every member gets an error and is rejected.
                        var sheets = string.Join(", ", kv.Value.Select(x => x.FileRow > 0 ? x.FileRow.ToString(System.Globalization.CultureInfo.InvariantCulture) : RowsName(x, lang)).ToArray());
                        foreach (var x in kv.Value) { plan.Errors.Add(new PlanError { FileRow = x.FileRow, FileCol = x.FileCol, RecordName = RowsName(x, lang), ColumnLabel = x.Column == null ? null : x.Column.Label(lang), Code = "shared", Arg = sheets, Row = x.Row, Column = x.Column }); bad.Add(x); }
                    }
                }
            foreach (var c in plan.Cells) if (!bad.Contains(c) && !c.Duplicate)
            {
                    var why = Validate(gi, c.Cell, c.NewLiteral, trees);
                    // Code mapping: "limit" stays "limit" and its argument is the allowed range
                    // text. "gate:", "kind:", "index-root" and "duplicate-root" become "locked".
                    // Anything else becomes "kind", with the raw reason as the argument.
                    if (why != null) { plan.Errors.Add(new PlanError { FileRow = c.FileRow, FileCol = c.FileCol, RecordName = RowsName(c, lang), ColumnLabel = c.Column == null ? null : c.Column.Label(lang), Row = c.Row, Column = c.Column, Code = why == "limit" ? "limit" : (why.StartsWith("gate:", StringComparison.Ordinal) || why == "index-root" || why == "duplicate-root" || why.StartsWith("kind:", StringComparison.Ordinal)) ? "locked" : "kind", Arg = why == "limit" ? LimitText(c.Cell) : why }); bad.Add(c); }
                }
            // Rejected cells are removed only after both passes; duplicates stay in the list,
            // marked.
            plan.Cells.RemoveAll(c => bad.Contains(c));
            Inheritors(gi, p, plan);
            // Finish adds cell flags and removes cells, so the Applied cache must be rebuilt.
            plan.Touch();
        }
        private static string RowsName(PlanCell c, string lang)
        {
            if (c.Row == null) return c.Cell.Target.Key;
            return c.Row.Name(lang);
        }

        public static string LimitText(TableCell cell)
        {
            FieldDef f = cell.Def;
            if (f == null) return "";
            double? lo = f.Min, hi = f.Max;
            // Rpm fields show 1…the rate the stored minimum allows (MaxRpm when there is none).
            if (f.Converter == "rpm") return "1…" + CellText.Plain(Relative.MaxRpmFor(lo));
            // An open bound leaves its side empty; for example, a Min of 0 with no Max gives "0…".
            return (lo.HasValue ? CellText.Plain(lo.Value) : "") + "…" + (hi.HasValue ? CellText.Plain(hi.Value) : "");
        }

        public static void Inheritors(GameIndex gi, Project p, TablePlan plan)
        {
            // The list is rebuilt from scratch on every call.
            plan.Inheritors.Clear();
            var have = new HashSet<string>(StringComparer.Ordinal);
            // Keys of all plan cells, duplicates included, so a descendant that has its own sheet
            // cell is never added as an inheritor.
            foreach (var c in plan.Cells) have.Add(c.Key);
            // Without a project, edition layers are included.
            bool edition = p == null || p.IncludeEditions;
            foreach (var c in plan.Cells)
            {
                if (c.Duplicate || c.NewLiteral == null) continue;
                var rec = c.Cell.Target;
                var inh = new PlanInheritor { Of = rec, Path = c.Cell.Path, FieldId = c.Cell.FieldId, Literal = c.NewLiteral };
                foreach (var d in gi.Descendants(rec))
                {
                    if (d.Group != rec.Group) continue;
                    // When editions are excluded, an edition-layer descendant is skipped unless
                    // the parent is itself on an edition layer.
                    if (!edition && Packs.IsEdition(d.Layer) && !Packs.IsEdition(rec.Layer)) continue;
                    CfgNode tree; try { tree = gi.Tree(d); } catch (Exception) { continue; }
                    if (tree == null) continue;
                    var path = c.Cell.Path;
                    // An anchor-based column path is resolved again in the descendant's tree; a
                    // descendant where it does not resolve is skipped.
                    if (c.Column != null && c.Column.Key != null && c.Column.Key.Path.Exists(s => s.Type == "anchor")) { string id; path = LeafPaths.Resolve(tree, c.Column.Key.Path, out id); if (path == null) continue; }
                    if (have.Contains(TableKeys.Of(d, path))) continue;
                    var existing = tree.Find(path);
                    // Only a leaf whose value still equals the parent cell's game value is kept,
                    // meaning the descendant has not changed that field itself.
                    if (existing == null || existing.Kids != null || existing.Value != c.Cell.Game) continue;
                    inh.Descendants.Add(d); inh.Paths.Add(path);
                }
                if (inh.Descendants.Count > 0) plan.Inheritors.Add(inh);
            }
        }

        /// <summary>
        /// Write the plan through the same batch pipe interactive saves use. Reset keys remove both active and disabled entries for that exact field.
        /// </summary>
        public static TableApplyResult Apply(Project p, GameIndex gi, TablePlan plan)
        {
            // The read-only check runs before anything is removed.
            if (p.ReadOnly) throw new ZmsException("E22", "project is read-only", null);
            var report = new TableApplyResult();
            if (plan.ResetKeys.Count > 0)
            {
                var drop = new HashSet<string>(plan.ResetKeys, StringComparer.Ordinal);
                // Reset counts entries removed from both the active and the disabled lists.
                report.Reset += p.RemoveMany("edits", drop);
                report.Reset += p.RemoveMany("disabledEdits", drop);
            }
            var items = plan.ToBatch();
            var keys = new HashSet<string>(StringComparer.Ordinal);
            // Applying over a parked row converts that exact row; do not leave the old parked copy beside the active value.
            foreach (var it in items)
            {
                var k = TableKeys.Of(it.Record, it.Path);
                if (p.FindDisabled(k) != null) keys.Add(k);
            }
            // Parked copies are removed before the batch runs, so the batch writes no active entry
            // while an old parked one sits beside it.
            if (keys.Count > 0) report.ParkedRemoved = p.RemoveMany("disabledEdits", keys);
            if (items.Count > 0)
            {
                var outcomes = EditBatch.Apply(p, gi, items);
                report.Outcomes.AddRange(outcomes);
                // Each outcome is counted at most once; any other status is counted nowhere.
                foreach (var o in outcomes) { if (o.Stored) report.Stored++; else if (o.Status == "removed-noop") report.Removed++; else if (o.Status == "refused") report.Refused++; }
            }
            else if (report.Reset > 0) p.StampGame(gi);
            return report;
        }
    }
}
