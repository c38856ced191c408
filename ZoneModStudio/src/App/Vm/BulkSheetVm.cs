/*
 * Lets the user change a table selection in one step, by multiplying, adding, setting, taking a
 * percent or rounding, and shows the result before it is applied. Editing the operand, the step or
 * a per-column step box calls Schedule. Changing the operator, the per-column switch or the clamp
 * calls Recompute directly. Recompute parses the input, asks TableEdits.Bulk for a TablePlan and
 * fills the example lines. All the text properties read the shared plan and parseError fields, so
 * they are only meaningful after Recompute has run. ApplyCmd sends a drastic plan to
 * ImportPreviewVm and applies any other plan at once.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using System.Windows.Threading;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Table;

using static ZoneModStudio.App.Ui.Fmt;

namespace ZoneModStudio.App.Vm
{
    /// <summary>
    /// The table's group-bulk operation: multiply / add / set to / percent of the SELECTED cells, or round them to a step.
    /// Optional clamp. A plan with drastic results goes through the Import preview sheet before it is applied.
    /// </summary>
    public sealed class BulkSheetVm : Bindable, IRelocalize, IFocusFirst
    {
        public string FocusId => "BulkOperand";

        /// <summary>Preset steps of the round-to grid, finest last.</summary>
        public static readonly string[] Steps = new[] { "100", "10", "5", "1", "0.5", "0.1", "0.05", "0.01" };

        /// <summary>
        /// Maps an operator id to the symbol shown before its label. Any id not listed, including
        /// "round", gets "≈".
        /// </summary>
        private static string OpSign(string o)
        {
            switch (o)
            {
                case "mul":
                    return "×";
                case "add":
                    return "+";
                case "pct":
                    return "%";
                case "set":
                    return "=";
                default:
                    return "≈";
            }
        }

        readonly TableVm t;
        /// <summary>
        /// Holds the caller's selection list as passed. Recompute hands TableEdits.Bulk its own
        /// copy of it.
        /// </summary>
        readonly List<CellPos> cells;
        /// <summary>
        /// Multiply is the starting operator, and the operand starts empty. So the first Recompute
        /// builds no plan and shows no error text.
        /// </summary>
        string op = "mul";
        string operand = "";
        string step = "1";
        bool clamp;
        bool perColumn;

        public ObservableCollection<ChoiceVm> Ops { get; } = new ObservableCollection<ChoiceVm>();
        public ObservableCollection<ChoiceVm> InheritChoices { get; } = new ObservableCollection<ChoiceVm>();
        public ObservableCollection<SheetLineVm> Examples { get; } = new ObservableCollection<SheetLineVm>();
        public ObservableCollection<StepColumnVm> ColumnSteps { get; } = new ObservableCollection<StepColumnVm>();

        public BulkSheetVm(TableVm table, List<CellPos> selected)
        {
            t = table;
            cells = selected;
            // Copying c into id gives each choice's lambdas their own operator id to capture.
            foreach (var c in new[] { "mul", "add", "pct", "set", "round" })
            {
                var id = c;
                // Each choice gets an id, a label factory, a test for "selected" and an action
                // that selects it through the Op setter.
                Ops.Add(new ChoiceVm("Bulk_" + id, () => OpSign(id) + " " + Loc.Get("bulk.op." + id), () => op == id, () => Op = id));
            }
            // Both inherit choices read plan only when evaluated, so they show as unselected while
            // there is no plan. SetInherit ignores clicks in that state.
            InheritChoices.Add(new ChoiceVm("BulkInheritOnly", () => Loc.Get("timp.inherit.only"), () => plan != null && plan.InheritChoice == "only", () => SetInherit("only")));
            InheritChoices.Add(new ChoiceVm("BulkInheritAlso", () => Loc.Get("timp.inherit.also"), () => plan != null && plan.InheritChoice == "also", () => SetInherit("also")));
            // Own step per distinct editable column in the selection (bounded).
            foreach (var col in selected.Select(x => x.Col).Distinct().Take(24))
            {
                // The selection's column index is looked up in Model.Columns. Non-editable columns
                // get no box, so there can be fewer than 24 boxes, and fewer boxes than distinct
                // columns.
                var tc = t.Model.Columns[col];
                if (!tc.Editable)
                    continue;
                // Each box starts at that column's own step. Its callback debounces like the
                // operand box does.
                var own = TableEdits.OwnStep(t.Model, t.P, col);
                ColumnSteps.Add(new StepColumnVm(col, tc.Label(Loc.I.Lang), StepText(own), () => Schedule()));
            }
            // Tick stops the timer first, so each burst of edits ends in a single Recompute, 150
            // ms after the last one.
            timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                Recompute();
            };
            // Computing here means plan and Examples are ready before the first binding reads
            // them.
            Recompute();
        }

        /// <summary>A step in invariant form, with ',' as the decimal separator in the uk display.</summary>
        private static string StepText(decimal d)
        {
            // For example, 0.5m gives "0.5", and in uk it is shown as "0,5".
            var s = d.ToString(CultureInfo.InvariantCulture);
            return Loc.I.Lang == "uk" ? s.Replace('.', ',') : s;
        }

        public string Title => Loc.Get("bulk.title");

        public string Head
        {
            get
            {
                // Each column by name with its cell count, at most four named.
                var parts = cells.GroupBy(c => c.Col).Select(g => t.Model.Columns[g.Key].Label(Loc.I.Lang) + " (" + Grouped(g.Count()) + ")").ToList();
                // With six columns, four are named and the "more" text reports the other 2.
                return Loc.F("bulk.head", CountOf(cells.Count, "ui.forms.cellacc"), CountOf(parts.Count, "ui.forms.columnloc"), string.Join(", ", parts.Take(4).ToArray()) + (parts.Count > 4 ? " " + Loc.F("tbl.cell.more", parts.Count - 4) : ""));
            }
        }

        public string Op
        {
            get { return op; }
            set
            {
                // Re-selecting the current operator neither re-raises nor recomputes anything.
                if (value == op)
                    return;
                op = value;
                // Every choice is re-raised, so both the old and the new operator update their
                // checked state.
                foreach (var x in Ops)
                    x.RaiseAll();
                // These properties all derive from op. The operand text is kept across operator
                // switches and is parsed again for the new one.
                RaiseMany("IsRound", "OperandLabel", "Hint", "HasHint", "OperandEnabled", "ShowPerColumn", "ShowColumnSteps", "ShowGlobalStep");
                Recompute();
            }
        }

        public bool IsRound => op == "round";

        /// <summary>The per-column step surface is offered only when round has more than ONE column to give different steps.</summary>
        public bool ShowPerColumn => op == "round" && ColumnSteps.Count > 1;

        public bool PerColumn
        {
            get { return perColumn; }
            set
            {
                // Set returns false when the value is unchanged, and then nothing else is raised.
                if (!Set(ref perColumn, value))
                    return;
                RaiseMany("ShowColumnSteps", "ShowGlobalStep");
                Recompute();
            }
        }

        /// <summary>The per-column step boxes (round only).</summary>
        public bool ShowColumnSteps => op == "round" && perColumn && ColumnSteps.Count > 0;

        /// <summary>The single global step of round, when the per-column steps are not shown.</summary>
        public bool ShowGlobalStep => op == "round" && !ShowColumnSteps;
        /// <summary>
        /// While rounding, the operand box is disabled, and its text is kept but ignored.
        /// </summary>
        public bool OperandEnabled => op != "round";
        public string OperandLabel => Loc.Get(op == "set" ? "bulk.to" : "bulk.by");

        /// <summary>A usage hint for the multiply and percent operators.</summary>
        public string Hint
        {
            get
            {
                if (op == "pct")
                    return Loc.Get("bulk.pct.hint");
                if (op == "mul")
                    return Loc.Get("bulk.mul.hint");
                return null;
            }
        }

        public bool HasHint => Hint != null;

        public string Operand
        {
            get { return operand; }
            set
            {
                // Null becomes "", so the Trim in Recompute never sees null. Typing goes through
                // Schedule so it can be debounced.
                if (Set(ref operand, value ?? ""))
                    Schedule();
            }
        }

        /// <summary>The round grid step. Recompute debounces past 2k cells.</summary>
        public string Step
        {
            get { return step; }
            set
            {
                // A null step is stored as "" and then fails ParseStep with the "bad" error.
                if (Set(ref step, value ?? ""))
                    Schedule();
            }
        }

        /// <summary>
        /// Joins the preset steps, e.g. "100 · 10 · 5 · 1 · 0.5 · 0.1 · 0.05 · 0.01", with commas
        /// in uk.
        /// </summary>
        public string StepHint => string.Join(" · ", StepList.ToArray());
        public IEnumerable<string> StepList => Steps.Select(s => Loc.I.Lang == "uk" ? s.Replace('.', ',') : s);

        public bool Clamp
        {
            get { return clamp; }
            set
            {
                // Clamp recomputes immediately, even for large selections, because it is a single
                // toggle rather than typing.
                if (Set(ref clamp, value))
                    Recompute();
            }
        }

        // Debounce the recompute past the bulk threshold; below it, live.
        private void Schedule()
        {
            // Above 2000 cells, each change restarts the timer, so only a 150 ms pause triggers
            // Recompute. At or below that count, every change recomputes at once.
            if (cells.Count > 2000)
            {
                timer.Stop();
                timer.Start();
            }
            else
                Recompute();
        }

        /// <summary>The operand, symbol-tolerant: a leading × * x X х for multiply (÷ / to divide), a trailing % for
        /// percent, an optional sign — parsed to the magnitude here and negated separately.</summary>
        private bool ParseNumber(string text, out decimal value)
        {
            value = 0;
            // Turns the '−' sign into '-' and removes spaces before any symbol is looked at.
            var s = (text ?? "").Trim().Replace('−', '-').Replace(" ", "").Replace(" ", "");
            var divide = false;
            // Prefix symbols are recognised only for multiply. Each listed character counts as
            // "times", and ÷ or / marks a divisor.
            if (op == "mul" && s.Length > 0 && "×*xXхХ".IndexOf(s[0]) >= 0)
                s = s.Substring(1);
            else if (op == "mul" && s.Length > 0 && "÷/".IndexOf(s[0]) >= 0)
            {
                s = s.Substring(1);
                divide = true;
            }
            // Only the percent operator drops trailing '%' characters, and it drops all of them.
            if (op == "pct")
                s = s.TrimEnd('%');
            // A single leading sign is taken off here and applied after parsing.
            var neg = s.StartsWith("-", StringComparison.Ordinal);
            if (s.StartsWith("+", StringComparison.Ordinal) || neg)
                s = s.Substring(1);
            double d;
            string why;
            // A bare symbol such as "×" leaves nothing to parse and is rejected. NumberInput
            // parses with the current language's number format.
            if (s.Length == 0 || !NumberInput.TryParse(s, "float", Loc.I.Lang, out d, out why))
                return false;
            var v = (decimal)d;
            if (neg)
                v = -v;
            // For example, "/4" parses to 4 and becomes 0.25, and "÷-2" becomes -0.5. "/0" is
            // rejected instead of dividing.
            if (divide)
            {
                if (v == 0)
                    return false;
                v = 1 / v;
            }
            value = v;
            return true;
        }

        private static bool ParseStep(string text, out decimal st)
        {
            st = 0;
            double d;
            string why;
            // A step must be greater than zero. Symbols and signs are not stripped here the way
            // they are for the operand.
            if (!NumberInput.TryParse((text ?? "").Trim(), "float", Loc.I.Lang, out d, out why) || d <= 0)
                return false;
            st = (decimal)d;
            return true;
        }

        private void SetInherit(string v)
        {
            // There are no inheritors to choose for until a plan exists.
            if (plan == null)
                return;
            // The choice is written into the current plan without recomputing it. A later
            // Recompute builds a new plan and this choice is not carried over.
            plan.InheritChoice = v;
            foreach (var x in InheritChoices)
                x.RaiseAll();
            RaiseMany("ApplyText");
        }

        string parseError;
        TablePlan plan;
        readonly DispatcherTimer timer;

        public void Recompute()
        {
            decimal v = 0, st = 0;
            // Both fields are reset every time, so a failed parse leaves no stale plan for Apply
            // to use.
            parseError = null;
            plan = null;
            Dictionary<int, decimal> steps = null;
            if (op != "round")
            {
                if (!ParseNumber(operand, out v))
                    parseError = operand.Trim().Length == 0 ? "" : Loc.Get("bulk.bad");
            }
            else if (ShowColumnSteps) // round each column by its own step
            {
                // Every box must parse. The first bad one stops the loop, sets the error, and no
                // plan is built.
                steps = new Dictionary<int, decimal>();
                foreach (var cs in ColumnSteps)
                {
                    decimal sv;
                    if (!ParseStep(cs.Step, out sv))
                    {
                        parseError = Loc.Get("bulk.bad");
                        break;
                    }
                    steps[cs.Col] = sv;
                }
                // The global step goes in as 1 here, and each column's own step travels in the
                // steps dictionary.
                st = 1;
            }
            else if (!ParseStep(step, out st))
                parseError = Loc.Get("bulk.bad");
            if (parseError == null)
                plan = TableEdits.Bulk(t.Model, t.P, cells.Select(c => c).ToList(), op, v, st, clamp, Loc.I.Lang, t.Names, steps);
            Examples.Clear();
            if (plan != null)
            {
                // One example per column first, preferring a drastic one; then drastic cells, then the rest, up to six lines.
                var shown = new HashSet<PlanCell>();
                foreach (var pick in plan.Applied.GroupBy(c => c.Column))
                {
                    // If column B has a drastic cell, that cell stands for B. Otherwise B's first
                    // applied cell does. This first pass is not capped, so it adds one line for
                    // every column.
                    var dd = pick.FirstOrDefault(x => TableEdits.Drastic(x) != null) ?? pick.First();
                    shown.Add(dd);
                    Examples.Add(Line(dd));
                }
                // Drastic cells come first, then all the cells. The shown set skips duplicates,
                // and this pass stops once six lines exist.
                foreach (var e in plan.Applied.Where(x => TableEdits.Drastic(x) != null).Concat(plan.Applied))
                {
                    if (Examples.Count >= 6)
                        break;
                    if (shown.Add(e))
                        Examples.Add(Line(e));
                }
                // and say how many cells are not on the sheet.
                var more = plan.Applied.Count - Examples.Count;
                if (more > 0)
                    Examples.Add(new SheetLineVm { Name = Loc.F("bulk.more", Grouped(more)) });
            }
            foreach (var x in InheritChoices)
                x.RaiseAll();
            RaiseMany("Preview", "Skipped", "HasSkipped", "Ints", "HasInts", "ApplyText", "HasExamples", "Error", "HasError", "HasInherit", "InheritText", "Drastic", "HasDrastic", "SharedNote", "HasSharedNote");
            // Requery makes ApplyCmd re-check whether it can run against the new plan.
            Cmd.Requery();
        }

        /// <summary>One example line — the same <c>{chip}</c> format the Import sheet uses (one place to keep it consistent).</summary>
        private SheetLineVm Line(PlanCell c)
        {
            var title = c.Row.Name(Loc.I.Lang) + " · " + c.Column.Label(Loc.I.Lang);
            var body = TableSheets.Num(c.Current, c.Cell) + " → " + TableSheets.Num(c.New, c.Cell);
            string chip = null;
            if (c.Current.HasValue)
                chip = TableReport.Chip(c.Current.Value, c.New, c.Cell, Loc.I.Lang);
            var tone = !c.Current.HasValue ? "neutral" : TableReport.ChipTone(c.Current.Value, c.New);
            // The shared-rows note appears only when the cell stands for more than one row.
            return new SheetLineVm { Name = title, Body = body, Chip = chip, ChipTone = tone, Note = c.SharedRows > 1 ? Loc.F("bulk.sharedrows", CountOf(c.SharedRows, "ui.forms.rowgen")) : null };
        }

        public TablePlan Plan => plan;
        /// <summary>
        /// An empty parseError, meaning an empty operand, is reported as no error.
        /// </summary>
        public string Error => !string.IsNullOrEmpty(parseError) ? parseError : null;
        public bool HasError => Error != null;
        public bool HasExamples => Examples.Count > 0;

        public string Preview
        {
            get
            {
                if (plan == null)
                    return Loc.Get("bulk.none");
                return plan.ApplyCount == 0 ? Loc.Get("bulk.none") : Loc.F("bulk.preview", CountOf(plan.ApplyCount, "ui.forms.cell"));
            }
        }

        /// <summary>Drastic-result callout: the zeroed / negated / halved counts, separately — never silent.</summary>
        public string Drastic
        {
            get
            {
                // Only the counts that are above zero are listed, followed by the request to
                // review.
                if (plan == null || !plan.Drastic)
                    return null;
                var parts = new List<string>();
                if (plan.BulkZero > 0) parts.Add(Loc.F("bulk.warn.zero", CountOf(plan.BulkZero, "ui.forms.cell")));
                if (plan.BulkFlip > 0) parts.Add(Loc.F("bulk.warn.flip", CountOf(plan.BulkFlip, "ui.forms.cell")));
                if (plan.BulkHalf > 0) parts.Add(Loc.F("bulk.warn.half", CountOf(plan.BulkHalf, "ui.forms.cell")));
                return string.Join(" · ", parts.ToArray()) + ". " + Loc.Get("bulk.warn.review");
            }
        }

        public bool HasDrastic => Drastic != null;

        /// <summary>A note on the plan's duplicate cells of shared rows.</summary>
        public string SharedNote => plan != null && plan.SharedDup > 0 ? Loc.F("bulk.dedup", CountOf(plan.SharedDup, "ui.forms.cell")) : null;

        public bool HasSharedNote => SharedNote != null;

        public string Skipped
        {
            get
            {
                if (plan == null)
                    return null;
                var reasons = new List<KeyValuePair<string, int>>();
                if (plan.SkippedMissing > 0) reasons.Add(new KeyValuePair<string, int>(Loc.Get("bulk.why.missing"), plan.SkippedMissing));
                if (plan.SkippedLocked > 0) reasons.Add(new KeyValuePair<string, int>(Loc.Get("bulk.why.locked"), plan.SkippedLocked));
                if (plan.SkippedReadonly > 0) reasons.Add(new KeyValuePair<string, int>(Loc.Get("bulk.why.readonly"), plan.SkippedReadonly));
                foreach (var lv in plan.LimitSkips)
                    reasons.Add(new KeyValuePair<string, int>(Loc.F("bulk.why.limit", lv.Key.Replace(".", Loc.I.Lang == "uk" ? "," : ".").Replace(",…", "…")), lv.Value));
                // The total uses SkippedLimit, while the reasons list one entry for each key in
                // LimitSkips.
                var skipped = plan.SkippedLocked + plan.SkippedMissing + plan.SkippedReadonly + plan.SkippedLimit;
                var clamped = plan.ClampedCount > 0 ? Loc.F("bulk.clamped", Grouped(plan.ClampedCount)) : null;
                if (reasons.Count == 0)
                    return clamped;
                // A single reason is shown without its count, because the skipped total already
                // says it. Two or more reasons each carry their own count.
                var why = reasons.Count == 1 ? reasons[0].Key : string.Join(", ", reasons.Select(p => Loc.F("bulk.why.n", p.Key, Grouped(p.Value))).ToArray());
                var cut = Loc.F("bulk.skipped", CountOf(skipped, "ui.forms.cellacc"), why);
                // The clamped note, when there is one, follows the skip sentence. With no skips it
                // stands alone.
                return clamped != null ? cut + " " + clamped : cut;
            }
        }

        public bool HasSkipped => Skipped != null;

        public string Ints
        {
            get
            {
                if (plan == null || plan.IntsRounded <= 0)
                    return null;
                return Loc.F("bulk.ints", Grouped(plan.IntsRounded));
            }
        }

        public bool HasInts => Ints != null;

        public bool HasInherit => plan != null && plan.HasInheritors;

        /// <summary>How many inheritors are active, of how many in all — both counts at once.</summary>
        public string InheritText => plan == null ? null : Loc.F("timp.inherit", Grouped(plan.ActiveInheritors.Count), Grouped(plan.InheritorCount));

        public string ApplyText
        {
            get
            {
                if (plan == null || plan.ApplyCount == 0)
                    return Loc.Get("bulk.none");
                // A drastic plan's button says "review", because applying it opens the preview
                // instead.
                return plan.Drastic ? Loc.Get("bulk.review") : Loc.F("bulk.apply", CountOf(plan.TotalChanges, "ui.forms.cellacc"));
            }
        }

        /// <summary>
        /// Each read builds a new Cmd. It can run only with a plan that applies to at least one
        /// cell, and only outside a read-only project.
        /// </summary>
        public ICommand ApplyCmd => new Cmd(() =>
        {
            var p = plan;
            if (p.Drastic) // drastic results go through the preview sheet, with the callout as its note
            {
                Core.Diag.Log.Info("bulk change with drastic results (" + p.BulkZero + " to zero, " + p.BulkFlip + " sign flips, " + p.BulkHalf + " halved): preview");
                // The preview shows the current drastic callout as its note, and the grid keeps no
                // focus request here.
                t.Ed.Main.Dialog = new ImportPreviewVm(t.Ed, p, Drastic);
            }
            else
            {
                // The dialog is closed before applying, and afterwards the grid is asked to take
                // focus.
                t.Ed.Main.Dialog = null;
                t.Ed.ApplyTable(p, null);
                t.RequestGridFocus();
            }
        }, () => plan != null && plan.ApplyCount > 0 && !t.ReadOnlyProject);

        public ICommand CloseCmd => new Cmd(() =>
        {
            t.Ed.Main.Dialog = null;
            t.RequestGridFocus(); // the grid takes the focus back
        }, null);

        /// <summary>
        /// Labels and number parsing depend on the language, so the plan is rebuilt and then every
        /// binding is re-raised.
        /// </summary>
        public void Relocalize()
        {
            foreach (var c in Ops)
                c.RaiseAll();
            Recompute();
            RaiseAll();
        }
    }
}
