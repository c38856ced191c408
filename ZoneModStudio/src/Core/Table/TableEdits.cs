/*
 * Plans table edits without applying them: paste, bulk arithmetic, fill-down, taking source values
 * and reset. Each planner maps grid positions to model cells and tallies read-only, missing,
 * locked or otherwise unusable cells in their own counters. Apart from Reset, the planners compare
 * each new display value with the current one through TablePlanner.Close, keep only cells that
 * would change, and then hand the plan to TablePlanner.Finish. Reset only collects the keys of
 * edited or disabled cells. Paste first settles which decimal separator the clipboard block uses,
 * then reads each value with it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Model;

namespace ZoneModStudio.Core.Table
{
    /// <summary>Pure edit planners over the live grid. No WPF, no IO. Each returns a
    /// TablePlan the shell applies or previews. They work on display values, not raw ones.</summary>
    public static class TableEdits
    {
        // ---- Paste: a 1x1 block over a selection fills it; a cell that is locked, in a
        // read-only column or missing is not a plan entry but lands in its own counter. ----
        public static TablePlan Positional(TableModel m, Project p, IList<int> rowOrder, IList<int> colOrder,
            int focusRow, int focusCol, TableFile block, IList<CellPos> selection,
            char dec, string lang, Func<Record, string, string> names)
        {
            var plan = new TablePlan { Source = "paste", Format = "clip" };
            var targets = new List<KeyValuePair<CellPos, string>>();
            // Fill mode needs a single-cell block and more than one selected cell; for example,
            // copying "5" over four selected cells gives four targets that all hold "5", and
            // PasteRows becomes 1.
            bool fill = block.Rows.Count == 1 && block.Rows[0].Count == 1
                        && selection != null && selection.Count > 1;
            plan.PasteRows = fill ? 1 : block.Rows.Count;
            if (fill)
            {
                string v = block.Rows[0][0].Text;
                foreach (var pos in selection) targets.Add(new KeyValuePair<CellPos, string>(pos, v));
            }
            else for (int r = 0; r < block.Rows.Count; r++)
                for (int c = 0; c < block.Rows[r].Count; c++)
                {
                    // Block cells land relative to the focus cell in view coordinates, so vr and
                    // vc index rowOrder and colOrder rather than file rows and columns.
                    int vr = focusRow + r, vc = focusCol + c;
                    if (vr >= rowOrder.Count || vc >= colOrder.Count)
                    {
                        // Overhang past the last visible row or column is dropped, and only
                        // non-empty overhang is counted, so blank spill-over goes unreported.
                        if (!string.IsNullOrEmpty(block.Rows[r][c].Text)) plan.SkippedCut++;
                        continue;
                    }
                    targets.Add(new KeyValuePair<CellPos, string>(new CellPos(vr, vc), block.Rows[r][c].Text));
                }

            // decide the block's decimal separator: values with an unmistakable mark vote first;
            // without any, the other separator wins only if it alone reads every value.
            char other = dec == ',' ? '.' : ',';
            // Tallies for the separator vote, taken only over targets that have a model cell and a
            // non-blank value.
            int readWithDec = 0, readWithOther = 0;
            int commas = 0, dots = 0;
            int targeted = 0;
            foreach (var t in targets)
            {
                // Targets hold view positions, and rowOrder and colOrder translate them to file
                // row and column.
                var cell = m.Cell(rowOrder[t.Key.Row], colOrder[t.Key.Col]);
                if (cell != null && !string.IsNullOrWhiteSpace(t.Value))
                {
                    targeted++;
                    // Relative expressions take no part in the vote, but they are still counted in
                    // targeted and in both read tallies.
                    if (!IsRelative(t.Value))
                    {
                        char? g = TableImport.Decisive(t.Value);
                        if (g == ',') commas++;
                        else if (g == '.') dots++;
                    }
                    // A value counts as readable with a separator only if it parses with it and
                    // does not decisively use the other mark.
                    if (CellText.Read(t.Value, cell.Kind, dec).Ok && !Contradicts(t.Value, dec)) readWithDec++;
                    if (CellText.Read(t.Value, cell.Kind, other).Ok && !Contradicts(t.Value, other)) readWithOther++;
                }
            }
            char sep = dec;
            // Decisive marks win by majority and a tie keeps the current separator; for example,
            // two values decisive for '.' and one for ',' make sep '.'.
            if (commas + dots > 0) sep = commas > dots ? ',' : dots > commas ? '.' : dec;
            else if (targeted > 0 && readWithDec == 0 && readWithOther == targeted) sep = other;
            if (sep != dec)
            {
                // The flag names the separator that won the fallback, since sep can only differ
                // from dec by being the other mark.
                if (other == '.') plan.DotFallback = true; else plan.CommaFallback = true;
            }
            foreach (var t in targets)
            {
                int fileRow = rowOrder[t.Key.Row], fileCol = colOrder[t.Key.Col];
                TableColumn col = m.Columns[fileCol];
                TableRow row = m.Rows[fileRow];
                TableCell cell = m.Cell(fileRow, fileCol);
                // Blank values leave the cell as it is and are not counted anywhere; this check
                // comes before the skip counters, so a blank never counts as skipped.
                if (string.IsNullOrWhiteSpace(t.Value)) continue;           // Excel: blank leaves
                if (col.ReadOnly) { plan.SkippedReadonly++; continue; }
                if (cell == null) { plan.SkippedMissing++; continue; }
                if (!cell.Editable) { plan.SkippedLocked++; continue; }
                string cur = TableModel.Current(cell, p);
                double? curD = cell.Display(cur);
                // FileRow 0 and FileCol null mark an entry that comes from the clipboard. PasteRow
                // is the 1-based row within the block, and in fill mode it is always 1.
                var e = new PlanError { FileRow = 0, FileCol = null, PasteRow = fill ? 1 : t.Key.Row - focusRow + 1,
                                        RecordName = row.Name(lang), ColumnLabel = col.Label(lang), Row = row, Column = col };
                // a value that clearly uses the other separator is an error
                if (cell.Kind != "bool" && Contradicts(t.Value, sep)) { e.Code = "decimal"; e.Arg = t.Value.Trim(); plan.Errors.Add(e); continue; }
                // ...and so is a comma-grouped number when '.' is the separator and no value used '.'
                if (cell.Kind != "bool" && sep == '.' && dots == 0 && CommaGroups.IsMatch(CellText.Clean(t.Value)))
                {
                    // Example: with sep '.' and no value voting for '.', "1,234" matches
                    // CommaGroups and could be a grouped thousand or a decimal, so it is reported
                    // instead of being read.
                    e.Code = "E06.ambiguous"; e.Arg = t.Value.Trim(); plan.Errors.Add(e); continue;
                }
                var read = CellText.Read(t.Value, cell.Kind, sep);
                double value;
                if (read.Relative != null)
                {
                    var op = read.Relative;
                    // A relative op is applied to the base taken from the stored current value,
                    // within the definition's Min and Max when a definition exists; any limit
                    // error reports the cell's limit text.
                    var lim = Relative.Apply(op, Relative.BaseOf(cur, cell.Converter), cell.Kind, cell.Converter,
                        cell.Def != null ? cell.Def.Min : (double?)null, cell.Def != null ? cell.Def.Max : (double?)null);
                    if (lim.Error != null) { e.Code = "limit"; e.Arg = TablePlanner.LimitText(cell); plan.Errors.Add(e); continue; }
                    value = lim.Display;
                }
                else if (!read.Ok)
                {
                    // Read errors that start with "rel:" are reported as "notnum", other codes
                    // pass through unchanged, and a missing code also becomes "notnum".
                    e.Code = read.Error != null && read.Error.StartsWith("rel:", StringComparison.Ordinal) ? "notnum" : (read.Error ?? "notnum");
                    e.Arg = t.Value.Trim(); plan.Errors.Add(e); continue;
                }
                else value = read.Value;
                // Values that Close judges equal to the current display value produce no entry.
                if (!TablePlanner.Close(value, curD, cell.Kind))
                {
                    // a retyped shown number that lands only a rounding step off
                    if (curD != null && read.Relative == null && cell.Kind != "bool" && LooksRounded(t.Value, sep, curD.Value, value)) plan.RoundedLike++;
                    // File and New both hold the pasted value, since the clipboard is the file for
                    // this plan.
                    plan.Cells.Add(new PlanCell { Cell = cell, Row = row, Column = col, FileRow = 0, FileCol = null,
                        PasteRow = fill ? 1 : t.Key.Row - focusRow + 1, Current = curD, File = value, New = value, GameNow = cell.GameDisplay });
                }
            }
            TablePlanner.Finish(m.Gi, p, plan, names, lang);
            return plan;
        }

        /// <summary>
        /// Matches a number that starts with digits 1 to 9, has one to three leading digits, and
        /// has one or more ",ddd" groups; "12,345" and "-1,000,000" match, while "0,123" and
        /// "1234,567" do not.
        /// </summary>
        static readonly Regex CommaGroups = new Regex(@"^[+-]?[1-9][0-9]{0,2}(,[0-9]{3})+$", RegexOptions.CultureInvariant);

        /// <summary>True when the typed number carries at most 6 decimals, the current value is
        /// not already that round, and the typed value equals the current one rounded to that
        /// many decimals.</summary>
        public static bool LooksRounded(string text, char dec, double current, double v)
        {
            string clean = CellText.Clean(text);
            int at = clean.LastIndexOf(dec);
            // The number of decimals is the count of characters after the last separator, so
            // "2.35" with '.' gives 2 and a value without the separator gives 0.
            int frac = at < 0 ? 0 : clean.Length - at - 1;
            // Rejects typed values with more than 6 decimals, and current values that are already
            // exact at that many decimals, because retyping them is not a rounding.
            if (frac > 6 || current == Math.Round(current, frac)) return false;
            // Both midpoint modes are tried, so a current 0.125 typed as "0.13" (away from zero)
            // or "0.12" (to even) both count as rounded.
            return CellText.SameNumber(Math.Round(current, frac, MidpointRounding.AwayFromZero), v, "float")
                || CellText.SameNumber(Math.Round(current, frac, MidpointRounding.ToEven), v, "float");
        }

        /// <summary>
        /// The relative markers include a Latin and a Cyrillic x alongside ×, *, / and ÷.
        /// </summary>
        static bool IsRelative(string text) => CellText.Clean(text).IndexOfAny(new[] { '×', '*', '/', '÷', 'x', 'х' }) >= 0;

        /// <summary>A non-relative value whose separator is decisively the other mark.</summary>
        static bool Contradicts(string text, char dec)
        {
            char? g = TableImport.Decisive(text);
            // Both undecided values and relative expressions count as not contradicting.
            return g != null && g.Value != dec && !IsRelative(text);
        }

        // ---- Own step of a column: 1 for an int column, otherwise 10^-n for the most
        // decimals shown (at most 2); bool cells are ignored. ----
        public static decimal OwnStep(TableModel m, Project p, int col)
        {
            int depth = 0;
            bool any = false;
            for (int r = 0; r < m.Rows.Count; r++)
            {
                var c = m.Cell(r, col);
                if (c == null || c.Kind == "bool") continue;
                // A single int cell settles the column at step 1, no matter what the other cells
                // hold.
                if (c.Kind == "int") return 1m;
                var d = c.Display(TableModel.Current(c, p));
                if (d == null) continue;
                any = true;
                string txt = CellText.Plain(d.Value);
                int at = txt.IndexOf('.');
                // Decimals are counted after '.' in the Plain text and capped at 2; for example,
                // values 1.5 and 2.125 give a depth of 2.
                depth = Math.Max(depth, Math.Min(2, at < 0 ? 0 : txt.Length - at - 1));
            }
            // A column with no displayable non-bool value falls back to step 1.
            if (!any) return 1m;
            decimal step = 1m;
            // Decimal division keeps the steps exact, so a depth of 2 yields exactly 0.01.
            for (int i = 0; i < depth; i++) step /= 10m;
            return step;
        }

        public static TablePlan Bulk(TableModel m, Project p, IList<CellPos> cells, string op, decimal operand,
            decimal step, bool clamp, string lang, Func<Record, string, string> names)
        {
            // Uses no per-column steps, so every cell steps by the dialog's step.
            return Bulk(m, p, cells, op, operand, step, clamp, lang, names, null);
        }

        /// <summary>Bulk with a per-column step: a column in <paramref name="colSteps"/> steps
        /// by its own step instead of the dialog's; everything else stays the same.</summary>
        public static TablePlan Bulk(TableModel m, Project p, IList<CellPos> cells, string op, decimal operand,
            decimal step, bool clamp, string lang, Func<Record, string, string> names,
            IDictionary<int, decimal> colSteps)
        {
            var plan = new TablePlan { Source = "bulk", Op = op, Operand = operand.ToString(CultureInfo.InvariantCulture) };
            // Later positions that reach an already-seen cell key only raise SharedRows on the
            // first entry and are not recomputed.
            var byKey = new Dictionary<string, PlanCell>(StringComparer.Ordinal);   // a cell shared by several rows counts once
            foreach (var pos in cells)
            {
                var col = m.Columns[pos.Col];
                var cell = m.Cell(pos.Row, pos.Col);
                if (col.ReadOnly) { plan.SkippedReadonly++; continue; }
                if (cell == null) { plan.SkippedMissing++; continue; }
                // Bool cells accept only "set"; other ops on them count as locked, because &&
                // binds tighter than || here.
                if (!cell.Editable || cell.Kind == "bool" && op != "set") { plan.SkippedLocked++; continue; }
                PlanCell seen;
                if (byKey.TryGetValue(cell.Key, out seen)) { seen.SharedRows++; continue; }
                string cur = TableModel.Current(cell, p);
                double? curD = cell.Display(cur);
                decimal lstep = step;
                decimal cs;
                // A column step replaces the dialog step only when it is present and positive.
                if (colSteps != null && colSteps.TryGetValue(pos.Col, out cs) && cs > 0m) lstep = cs;
                var r = Relative.ApplyOp(op, operand, lstep, Relative.BaseOf(cur, cell.Converter),
                    cell.Kind, cell.Converter,
                    cell.Def != null ? cell.Def.Min : (double?)null, cell.Def != null ? cell.Def.Max : (double?)null, clamp);
                // Limit failures are tallied both in total and per limit text in LimitSkips.
                if (r.Error != null) { plan.SkippedLimit++; var lr = TablePlanner.LimitText(cell); int c0; plan.LimitSkips.TryGetValue(lr, out c0); plan.LimitSkips[lr] = c0 + 1; continue; }
                // A set on a bool cell that yields anything other than 0 or 1 counts as a limit
                // skip.
                if (cell.Kind == "bool" && r.Display != 0 && r.Display != 1) { plan.SkippedLimit++; continue; }
                if (r.Clamped) plan.ClampedCount++;
                if (r.Rounded) plan.IntsRounded++;
                var pc = new PlanCell { Cell = cell, Row = m.Rows[pos.Row], Column = col, Current = curD, New = r.Display,
                                        GameNow = cell.GameDisplay, Clamped = r.Clamped, Rounded = r.Rounded };
                // The cell is remembered even when it is unchanged, so duplicates of an unchanged
                // cell still only add to SharedRows.
                byKey[cell.Key] = pc;
                if (!TablePlanner.Close(r.Display, curD, cell.Kind)) plan.Cells.Add(pc);
            }
            TablePlanner.Finish(m.Gi, p, plan, names, lang);
            foreach (var pc in plan.Applied)
            {
                // For each cell that Finish left in Applied, SharedRows minus one is added, and
                // the Drastic class is counted for it.
                plan.SharedDup += pc.SharedRows - 1;
                string dr = Drastic(pc);
                if (dr == "zero") plan.BulkZero++; else if (dr == "flip") plan.BulkFlip++; else if (dr == "half") plan.BulkHalf++;
            }
            return plan;
        }

        public static string Drastic(PlanCell c)
        {
            // There is no class for bool cells or for cells without a current value; the checks
            // run in the order zero, flip, half.
            if (c.Current == null || c.Cell == null || c.Cell.Kind == "bool") return null;
            double a = c.Current.Value, b = c.New;
            if (a != 0 && b == 0) return "zero";
            if (a > 0 && b < 0 || a < 0 && b > 0) return "flip";
            // Example: 10 going to 4 gives "half" because 4 is below 5; 10 going to -1 gives
            // "flip" before the half check is reached.
            if (a != 0 && Math.Abs(b) < Math.Abs(a) * 0.5) return "half";
            return null;
        }

        // ---- Fill: per column, the topmost selected value (in row order) goes down
        // into the other selected cells. ----
        public static TablePlan Fill(TableModel m, Project p, IList<CellPos> cells, IList<int> rowOrder,
            string lang, Func<Record, string, string> names)
        {
            var plan = new TablePlan { Source = "fill" };
            var pos = new Dictionary<int, int>();
            // Maps each file row to its position in view order; selected rows that are not in the
            // order are dropped.
            for (int i = 0; i < rowOrder.Count; i++) pos[rowOrder[i]] = i;
            foreach (var g in cells.GroupBy(c => c.Col))     // per column, down the order
            {
                // The topmost selected cell in view order is the source for its column, and a
                // column with fewer than two usable rows is skipped.
                var col = g.Where(c => pos.ContainsKey(c.Row)).OrderBy(c => pos[c.Row]).ToList();
                if (col.Count < 2) continue;
                var first = m.Cell(col[0].Row, g.Key);
                if (first == null) continue;
                var fd = first.Display(TableModel.Current(first, p));
                // When the source cell is missing or has no display value, the whole column is
                // skipped without being counted.
                if (fd == null) continue;
                for (int i = 1; i < col.Count; i++)
                {
                    var cell = m.Cell(col[i].Row, g.Key);
                    // The read-only check runs for each target, so every target cell in a
                    // read-only column adds to the count.
                    if (m.Columns[g.Key].ReadOnly) { plan.SkippedReadonly++; continue; }
                    if (cell == null) { plan.SkippedMissing++; continue; }
                    if (!cell.Editable) { plan.SkippedLocked++; continue; }
                    // Targets that share the source's key already hold its value and are skipped
                    // silently.
                    if (cell.Key == first.Key) continue;
                    var cd = cell.Display(TableModel.Current(cell, p));
                    if (TablePlanner.Close(fd.Value, cd, cell.Kind)) continue;
                    plan.Cells.Add(new PlanCell { Cell = cell, Row = m.Rows[col[i].Row], Column = m.Columns[g.Key],
                        Current = cd, New = fd.Value, GameNow = cell.GameDisplay });
                }
            }
            TablePlanner.Finish(m.Gi, p, plan, names, lang);
            return plan;
        }

        // ---- Take: the selected source-column cells' values move into the matching
        // live columns; only cells whose value would change become plan entries. ----
        public static TablePlan Take(TableModel m, Project p, IList<CellPos> cells, string lang,
            Func<Record, string, string> names)
        {
            var plan = new TablePlan { Source = "take" };
            var srcs = new List<string>();
            // A single TreeCache serves every CellFor lookup in this pass.
            var grp = new TreeCache(m.Gi);
            // Caches the live column resolved for each source column index; a null from FromKey is
            // cached too and then counts as missing for every row.
            var sel = new Dictionary<int, TableColumn>();
            foreach (var pos in cells)
            {
                var hc = m.Columns[pos.Col];
                // Selected cells outside source columns are ignored without being counted.
                if (!hc.IsSource) continue;
                var g = m.Cell(pos.Row, pos.Col);
                if (g == null) { plan.SkippedMissing++; continue; }
                if (g.Src == null || !g.Src.Takeable)
                {
                    // untouched source cells are not counted as skipped
                    if (g.Src == null || g.Src.Note != "untouched") plan.SkippedDefault++;
                    continue;
                }
                // The title falls back to the key's SourceArg; the titles stay distinct in
                // first-seen order and are joined into From.
                string srcT = hc.SourceTitle ?? hc.Key.SourceArg;
                if (!srcs.Contains(srcT)) srcs.Add(srcT);
                TableColumn c;
                if (!sel.TryGetValue(pos.Col, out c)) { c = TableModel.FromKey(hc.Key.Mine); sel[pos.Col] = c; }
                var tr = m.Rows[pos.Row];
                var cell = c == null ? null : TableModel.CellFor(m.Gi, tr, c, grp);
                if (cell == null) { plan.SkippedMissing++; continue; }
                if (!cell.Editable) { plan.SkippedLocked++; continue; }
                // The source literal is read through the target cell's Display, and a literal it
                // cannot show counts as SkippedDefault.
                double? nv = cell.Display(g.Src.Literal);
                if (nv == null) { plan.SkippedDefault++; continue; }
                double? cur2 = cell.Display(TableModel.Current(cell, p));
                if (TablePlanner.Close(nv.Value, cur2, cell.Kind)) continue;
                plan.Cells.Add(new PlanCell { Cell = cell, Row = tr, Column = c,
                    Current = cur2, File = nv, New = nv.Value, GameNow = cell.GameDisplay });
            }
            plan.From = string.Join(", ", srcs.ToArray());
            TablePlanner.Finish(m.Gi, p, plan, names, lang);
            return plan;
        }

        // ---- Reset: back to the file's own value for every selected cell that has an
        // edit or a disabled entry. ----
        public static TablePlan Reset(TableModel m, Project p, IList<CellPos> cells)
        {
            // Reset plans carry only keys and do not go through TablePlanner.Finish.
            var plan = new TablePlan { Source = "reset" };
            var seen = new HashSet<string>(StringComparer.Ordinal);   // each cell key once
            foreach (var pos in cells)
            {
                var c = m.Cell(pos.Row, pos.Col);
                // Without a project nothing can have an edit, so a null project leaves the plan
                // empty.
                if (c == null || m.Columns[pos.Col].ReadOnly || !c.Editable || p == null) continue;
                // Only cells that have an edit or a disabled entry are reset; the rest are skipped
                // without being counted.
                bool had = p.FindEdit(c.Key) != null || p.FindDisabled(c.Key) != null;
                if (!had) continue;
                if (seen.Add(c.Key)) plan.ResetKeys.Add(c.Key);
            }
            return plan;
        }
    }

    /// <summary>Options for a table export.</summary>
    public sealed class ExportOptions
    {
        /// <summary>
        /// The comment allows xlsx or tsv, and xlsx is the default.
        /// </summary>
        public string Format = "xlsx";     // xlsx | tsv
        public bool GameColumns = true;
        public char? Decimal;
        public bool OnlyChanged;
        /// <summary>
        /// Rows and Columns are file indices, and null selects the whole table.
        /// </summary>
        public IList<int> Rows;       // file rows; null = the whole table
        public IList<int> Columns;    // file cols; null = the whole table
        public string Lang = "uk";
        public DateTime? Utc;
    }
}
