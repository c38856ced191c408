/*
 * Turns a TablePlan into the lines of an import preview: errors, unusual changes, guard,
 * conflicts, unsure, ordinary changes and skipped rows, each group under a header, and exposes the
 * texts, choices and commands around them. Build collects lightweight Entry records in display
 * order and caches one normalized search text per distinct row and column key. Filter then walks
 * those entries against the normalized query and creates each SheetLineVm only when it is first
 * shown, up to MaxShown. Group choices and per-line choices change the plan and go through
 * RefreshChoices, which re-raises the dependent properties and rebuilds the entries when the set
 * of lines depends on the choice.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Table;

namespace ZoneModStudio.App.Vm
{
    /// <summary>Preview before applying. The lines are data classes, not FrameworkElements, and the filter runs on
    /// normalized texts.</summary>
    public sealed class ImportPreviewVm : Bindable, IRelocalize
    {
        /// <summary>
        /// The editor supplies the game index for record names, the project's read-only flag, the
        /// dialog host and the apply step.
        /// </summary>
        private readonly EditorVm ed;
        private readonly TablePlan plan;
        /// <summary>
        /// Shown as an extra note; together with the rounded flag it decides ExtraTone.
        /// </summary>
        private readonly string extraNote;
        private readonly bool rounded;
        private bool only, bigFirst, summaryOpen;
        /// <summary>
        /// Milliseconds of the last Build and Filter runs; LastBuildMs is read before Build calls
        /// Filter, so it excludes filtering time.
        /// </summary>
        public long LastBuildMs, LastFilterMs;
        public ImportPreviewVm(EditorVm ed, TablePlan plan, string note) : this(ed, plan, note, false) { }

        public ImportPreviewVm(EditorVm ed, TablePlan plan, string note, bool rounded)
        {
            this.ed = ed;
            this.plan = plan;
            this.extraNote = note;
            this.rounded = rounded;

            // Each choice gets an id, a label function, an is-selected function and an action;
            // labels are functions, so the guard skip count is re-read whenever the label is shown
            // or re-raised.
            GuardChoices.Add(new ChoiceVm("ImpGuardApply", () => Loc.Get("timp.guard.apply"), () => plan.GuardChoice == "apply", () => Choose(() => plan.SetGroupChoice("guard", "apply"))));
            GuardChoices.Add(new ChoiceVm("ImpGuardSkip", () => Loc.F("timp.guard.skip", Fmt.Grouped(plan.Count("guard"))), () => plan.GuardChoice == "skip", () => Choose(() => plan.SetGroupChoice("guard", "skip"))));
            ConflictChoices.Add(new ChoiceVm("ImpConflictFile", () => Loc.Get("timp.conflict.file"), () => plan.ConflictChoice == "file", () => Choose(() => plan.SetGroupChoice("conflict", "file"))));
            ConflictChoices.Add(new ChoiceVm("ImpConflictStudio", () => Loc.Get("timp.conflict.studio"), () => plan.ConflictChoice == "studio", () => Choose(() => plan.SetGroupChoice("conflict", "studio"))));
            UnsureChoices.Add(new ChoiceVm("ImpUnsureApply", () => Loc.Get("timp.unsure.apply"), () => plan.UnsureChoice == "apply", () => Choose(() => plan.SetGroupChoice("unsure", "apply"))));
            UnsureChoices.Add(new ChoiceVm("ImpUnsureSkip", () => Loc.Get("timp.unsure.skip"), () => plan.UnsureChoice == "skip", () => Choose(() => plan.SetGroupChoice("unsure", "skip"))));
            // Inherit choices set the plan value directly and ask for a rebuild, because
            // AddInheritors adds descendant lines only when the choice is "also".
            InheritChoices.Add(new ChoiceVm("ImpInheritOnly", () => Loc.Get("timp.inherit.only"), () => plan.InheritChoice == "only", () => Choose(() => plan.InheritChoice = "only", rebuild: true)));
            InheritChoices.Add(new ChoiceVm("ImpInheritAlso", () => Loc.Get("timp.inherit.also"), () => plan.InheritChoice == "also", () => Choose(() => plan.InheritChoice = "also", rebuild: true)));

            // Build runs last, once the choice lists exist; it reads the plan's inherit choice and
            // the current ordering flag.
            Build();
        }

        public TablePlan Plan => plan;
        public ObservableCollection<ChoiceVm> GuardChoices { get; } = new ObservableCollection<ChoiceVm>();
        public ObservableCollection<ChoiceVm> ConflictChoices { get; } = new ObservableCollection<ChoiceVm>();
        public ObservableCollection<ChoiceVm> UnsureChoices { get; } = new ObservableCollection<ChoiceVm>();
        public ObservableCollection<ChoiceVm> InheritChoices { get; } = new ObservableCollection<ChoiceVm>();
        public ObservableCollection<string> Summary { get; } = new ObservableCollection<string>();

        /// <summary>
        /// Runs the change first, so the refresh that follows reads the new plan state; rebuild is
        /// set only where the choice changes which lines exist.
        /// </summary>
        private void Choose(Action a, bool rebuild = false)
        {
            a();
            RefreshChoices(rebuild);
        }

        private void RefreshChoices(bool rebuild)
        {
            // Per-line choices are re-raised only on lines already made, because a line made later
            // reads the current choice when it is created. This happens before the optional
            // rebuild, which replaces the entries and drops those lines.
            foreach (var l in new[] { GuardChoices, ConflictChoices, UnsureChoices, InheritChoices })
                foreach (var c in l) c.RaiseAll();
            foreach (var l in entries.Where(x => x.Made != null).Select(x => x.Made))
                if (l.Choices != null) foreach (var c in l.Choices) c.RaiseAll();
            if (rebuild) Build();
            // These summary properties are computed from the plan and raise nothing by themselves;
            // Cmd.Requery makes the apply button re-check CanApply.
            RaiseMany("Sum", "ApplyText", "ApplyTip", "HasApplyTip", "CanApply", "HasInherit", "InheritText", "InheritList", "Experimental",
                "HasExperimental", "GuardText", "ConflictText", "UnsureText");
            Cmd.Requery();
        }

        /// <summary>
        /// Current language code, passed to every name, label and report lookup.
        /// </summary>
        private string L => Loc.I.Lang;

        // ---------- line groups ----------

        private sealed class Entry
        {
            /// <summary>
            /// Fixed holds lines built up front (headers, the skipped text, the overflow line for
            /// descendants); Make returns it unchanged and Matches handles it separately.
            /// </summary>
            public SheetLineVm Fixed, Made;     // Made is built only when first shown
            public PlanCell Cell;
            public PlanError Error;
            public string Group;
            /// <summary>
            /// -1 when the key was null, and for descendant entries; header entries keep 0, which
            /// Matches never reads for them.
            /// </summary>
            public int Row, Col;                // indexes into the normalized texts
            public bool Sub;                    // descendant — the filter follows the parent cell
            public PlanCell Parent;
            public Record Descendant;
        }

        /// <summary>
        /// Replaced as a whole by Build, never edited in place, so Filter always sees one complete
        /// build.
        /// </summary>
        private List<Entry> entries = new List<Entry>();
        /// <summary>
        /// One normalized search text per distinct row or column key, indexed by the number stored
        /// in Entry.Row and Entry.Col. They are kept across Build calls, so a key seen before keeps
        /// its index and its text is not computed again.
        /// </summary>
        private readonly List<string> rowNorm = new List<string>(), colNorm = new List<string>();
        private readonly Dictionary<object, int> rowIds = new Dictionary<object, int>(), colIds = new Dictionary<object, int>();

        /// <summary>
        /// Gives each distinct key the next free index, and only then calls name and normalizes it;
        /// a null name becomes "". For keys A, B, A the results are 0, 1, 0, with the text of A
        /// computed once.
        /// </summary>
        private int RowId(object key, Func<string> name)
        {
            if (key == null) return -1;
            if (!rowIds.TryGetValue(key, out var i)) { i = rowNorm.Count; rowIds[key] = i; rowNorm.Add(GameIndex.Normalize(name() ?? "")); }
            return i;
        }
        /// <summary>
        /// Same scheme as RowId, with its own table, so row and column indexes are independent.
        /// </summary>
        private int ColId(object key, Func<string> name)
        {
            if (key == null) return -1;
            if (!colIds.TryGetValue(key, out var i)) { i = colNorm.Count; colIds[key] = i; colNorm.Add(GameIndex.Normalize(name() ?? "")); }
            return i;
        }

        /// <summary>
        /// No header for an empty group; the title is the localized group name upper-cased in the
        /// UI culture, followed by the grouped count.
        /// </summary>
        private void Header(List<Entry> into, string g, int n)
        {
            if (n <= 0) return;
            into.Add(new Entry { Group = g, Fixed = new SheetLineVm { IsHeader = true, Name = Loc.Get("timp.g." + g).ToUpper(Loc.Culture) + " · " + Fmt.Grouped(n), Group = g } });
        }

        /// <summary>
        /// Relative size of a change, |New − Current| / |Current|, e.g. 50 → 75 gives 0.5. No
        /// current value gives 0, 0 → 0 gives 0, and 0 → anything else gives 1e9, so it sorts first
        /// under "biggest first".
        /// </summary>
        private static double Size(PlanCell c) =>
            !c.Current.HasValue ? 0 : (c.Current.Value == 0 ? (c.New == 0 ? 0 : 1e9) : Math.Abs(c.New - c.Current.Value) / Math.Abs(c.Current.Value));

        private Entry CellEntry(PlanCell c, string group)
        {
            // The row key is the row object or else the cell's target, and the column key is the
            // column object or else the cell key. MatchesCell must use the same rule to find these
            // texts again.
            var row = c.Row;
            var col = c.Column;
            return new Entry
            {
                Cell = c,
                Group = group,
                Row = RowId(row ?? (object)c.Cell.Target, () => row != null ? row.Name("uk") + " " + row.Name("en") + " " + row.Main.Key : c.Cell.Target.Key),
                Col = ColId(col ?? (object)c.Cell.Key, () => col != null ? col.Label("uk") + " " + col.Label("en") : string.Join("/", c.Cell.Path.ToArray())),
            };
        }

        /// <summary>Fills the line list from the plan. At most <see cref="MaxShown"/> items are shown, and the
        /// filter runs on normalized texts.</summary>
        private void Build()
        {
            // Stopwatch for LastBuildMs.
            var sw = Stopwatch.StartNew();
            // Capacity covers every cell and error plus a few header and skipped lines.
            var all = new List<Entry>(plan.Cells.Count + plan.Errors.Count + 16);

            Header(all, "errors", plan.Errors.Count);
            foreach (var e in plan.Errors)
            {
                var ent = new Entry { Error = e, Group = "errors" };
                // Without a row or column object, the record name and column label strings become
                // the keys, so errors naming the same text share one index.
                ent.Row = RowId(e.Row ?? (object)e.RecordName, () => e.Row != null ? e.Row.Name("uk") + " " + e.Row.Name("en") : e.RecordName);
                ent.Col = ColId(e.Column ?? (object)e.ColumnLabel, () => e.Column != null ? e.Column.Label("uk") + " " + e.Column.Label("en") : e.ColumnLabel);
                all.Add(ent);
            }

            // Unusual changes come right after the errors, so they are not lost among the ordinary changes; they are left out of the other groups.
            var unusual = new List<PlanCell>();
            var isUnusual = new HashSet<PlanCell>();
            // Only non-duplicate cells in the change or unsure groups with a reason from
            // TablePlanner.Unusual are unusual; isUnusual keeps them out of their own groups
            // later, so no cell is listed twice.
            foreach (var c in plan.Cells) if (!c.Duplicate && (c.Group == "change" || c.Group == "unsure") && TablePlanner.Unusual(c) != null) { unusual.Add(c); isUnusual.Add(c); }
            UnusualCount = unusual.Count;
            Header(all, "unusual", unusual.Count);
            // Each cell is followed directly by its descendant lines, when there are any.
            foreach (var c in Ordered(unusual)) { all.Add(CellEntry(c, "unusual")); AddInheritors(all, c, "unusual"); }

            // Each pair is the display group name, used for the header key and Entry.Group, and
            // the plan group key passed to InGroup. Filter's OnlyIssues drops lines by the display
            // name "changes".
            foreach (var grp in new[] { new[] { "guard", "guard" }, new[] { "conflicts", "conflict" }, new[] { "unsure", "unsure" }, new[] { "changes", "change" } })
            {
                var cells = plan.InGroup(grp[1]).Where(c => !isUnusual.Contains(c)).ToList();
                Header(all, grp[0], cells.Count);
                foreach (var c in Ordered(cells)) { all.Add(CellEntry(c, grp[0])); AddInheritors(all, c, grp[0]); }
            }

            // The skipped section is built by hand rather than through Header, because its count
            // is plan.SkippedTotal and it depends on the report text being non-empty.
            var skip = TableReport.SkipLines(plan, L);
            if (skip.Length > 0)
            {
                all.Add(new Entry { Group = "skipped", Fixed = new SheetLineVm { IsHeader = true, Name = Loc.Get("timp.g.skipped").ToUpper(Loc.Culture) + " · " + Fmt.Grouped(plan.SkippedTotal), Group = "skipped" } });
                // Search carries the normalized text so a query can match the skipped line; other
                // fixed non-header lines have no Search.
                all.Add(new Entry { Group = "skipped", Fixed = new SheetLineVm { Name = skip, Group = "skipped", Search = GameIndex.Normalize(skip) } });
            }

            // Entries are set before Filter reads them; BuildSummary works only from the plan.
            entries = all;
            BuildSummary();
            LastBuildMs = sw.ElapsedMilliseconds;
            Filter();
        }

        /// <summary>
        /// Filter replaces this collection instead of changing it and raises "Lines", so the view
        /// rebinds to a fresh list.
        /// </summary>
        public ObservableCollection<SheetLineVm> Lines => lines;

        /// <summary>Bigger changes come first ("biggest first"); otherwise the row order of the table stays.</summary>
        private IEnumerable<PlanCell> Ordered(IEnumerable<PlanCell> cells) => bigFirst ? cells.OrderByDescending(Size) : cells;

        private void AddInheritors(List<Entry> list, PlanCell c, string group)
        {
            // Descendants are listed only under "also" and only for cells the plan takes, which is
            // why a per-line choice triggers a rebuild in that mode.
            if (plan.InheritChoice != "also" || !plan.Takes(c)) return;
            // Descendants are matched by the cell's target and path.
            foreach (var i in plan.Inheritors)
            {
                if (!ReferenceEquals(i.Of, c.Cell.Target) || string.Join("/", i.Path.ToArray()) != string.Join("/", c.Cell.Path.ToArray())) continue;
                // At most 20 descendant lines per inheritor. With 27 descendants there are 20
                // lines plus one summary line for the other 7.
                foreach (var r in i.Descendants.Take(20)) list.Add(new Entry { Group = group, Sub = true, Parent = c, Descendant = r, Row = -1, Col = -1 });
                if (i.Descendants.Count > 20)
                    // one line sums up the remaining descendants
                    list.Add(new Entry { Group = group, Sub = true, Fixed = new SheetLineVm { Name = "↳ " + Loc.F("bulk.more", Fmt.Grouped(i.Descendants.Count - 20)), Group = group, IsSub = true } });
            }
        }

        //=============================================================================================
        // items
        //=============================================================================================

        private SheetLineVm Make(Entry e)
        {
            // Made is cached on the entry, so later filters reuse the same line object and its
            // choice bindings.
            if (e.Fixed != null) return e.Fixed;
            if (e.Made != null) return e.Made;

            if (e.Error != null)
            {
                var er = e.Error;
                var rec = er.Row != null ? er.Row.Name(L) : er.RecordName;
                var col = er.Column != null ? er.Column.Label(L) : er.ColumnLabel;
                e.Made = new SheetLineVm
                {
                    Where = Position(er),
                    Name = rec == null ? (col ?? "") : (col == null ? rec : rec + " · " + col),
                    Body = TableReport.ErrorText(er, L),
                    IsError = true,
                    Group = "errors",
                };
            }
            else if (e.Descendant != null)
            {
                // A descendant line shows the parent cell's game value and new value, formatted by
                // the parent cell.
                var c = e.Parent;
                e.Made = new SheetLineVm
                {
                    Name = "↳ " + TableSheets.RecordName(ed.Gi, e.Descendant) + " · " + c.Column?.Label(L),
                    Body = TableSheets.Num(c.Cell.GameDisplay, c.Cell) + " → " + TableSheets.Num(c.New, c.Cell),
                    Group = e.Group,
                    IsSub = true,
                };
            }
            else e.Made = Line(e.Cell, e.Group);

            return e.Made;
        }

        private bool Matches(Entry e, string q)
        {
            // The query is already normalized and trimmed by Filter; an empty query lets every
            // entry through.
            if (q.Length == 0) return true;
            // Headers always match, so a group header can show with no lines under it. Fixed lines
            // without Search, such as the descendant overflow line, are hidden by any non-empty
            // query.
            if (e.Fixed != null) return e.Fixed.IsHeader || (e.Fixed.Search != null && e.Fixed.Search.IndexOf(q, StringComparison.Ordinal) >= 0);
            // Descendants follow the parent cell: they show exactly when the parent's row or
            // column matches.
            if (e.Sub) return e.Parent != null && MatchesCell(e.Parent, q);
            var r = e.Row >= 0 ? rowNorm[e.Row] : "";
            var k = e.Col >= 0 ? colNorm[e.Col] : "";
            if (r.IndexOf(q, StringComparison.Ordinal) >= 0 || k.IndexOf(q, StringComparison.Ordinal) >= 0) return true;
            // the same text would be normalized again on every character typed — when it matches the row,
            // it need not be built at all
            return e.Error != null && GameIndex.Normalize(TableReport.ErrorText(e.Error, L)).IndexOf(q, StringComparison.Ordinal) >= 0;
        }

        // A descendant carries no texts of its own — so the filter compares the row and column of the parent cell
        private bool MatchesCell(PlanCell c, string q)
        {
            // Uses the same key rule as CellEntry; a key that was never registered gives "", which
            // cannot match a non-empty query.
            var row = rowIds.TryGetValue(c.Row ?? (object)c.Cell.Target, out var i) ? rowNorm[i] : "";
            var col = colIds.TryGetValue(c.Column ?? (object)c.Cell.Key, out var j) ? colNorm[j] : "";
            return row.IndexOf(q, StringComparison.Ordinal) >= 0 || col.IndexOf(q, StringComparison.Ordinal) >= 0;
        }

        private string Position(PlanError e)
        {
            // Preference: file row with column, then file row alone, then paste row; zero or
            // negative rows count as absent, and the result is then null.
            if (e.FileRow > 0 && e.FileCol != null) return Loc.F("timp.at", e.FileRow, e.FileCol);
            if (e.FileRow > 0) return Loc.F("timp.at.row", e.FileRow);
            return e.PasteRow > 0 ? Loc.F("timp.at.paste", e.PasteRow) : null;
        }

        /// <summary>Summary by column across the whole plan, for information only: the number of changes and the range in percent.</summary>
        private void BuildSummary()
        {
            Summary.Clear();
            // Non-duplicate cells grouped by column label in the current language ("" without a
            // column), the 40 columns with the most changes first.
            foreach (var g in plan.Cells.Where(c => !c.Duplicate).GroupBy(c => c.Column == null ? "" : c.Column.Label(L)).OrderByDescending(g => g.Count()).Take(40))
            {
                // Percentages only for cells with a non-zero current value: 200 → 150 gives −25. A
                // column with none of those gets no range part.
                var pcts = g.Where(c => c.Current.HasValue && c.Current.Value != 0).Select(c => (c.New - c.Current.Value) / Math.Abs(c.Current.Value) * 100).ToList();
                var rng = pcts.Count == 0 ? "" : ", " + Loc.F("timp.sumcol.range", Pct(pcts.Min()), Pct(pcts.Max()));
                Summary.Add(Loc.F("timp.sumcol", g.Key, Fmt.CountOf(g.Count(), "ui.forms.change")) + rng);
            }
            // HasSummary is computed from the collection, so it is raised by hand after the
            // rebuild.
            Raise("HasSummary");
        }

        private string Pct(double v)
        {
            // The number is rounded to one decimal and formatted without its sign. The sign comes
            // from the unrounded value with a ±0.05 dead zone, so −0.04 gets no sign. The minus is
            // U+2212, and Ukrainian puts a non-breaking space before %.
            var n = NumFmt.Number(Math.Abs(Math.Round(v, 1)), L, 1);
            return (v > 0.05 ? "+" : v < -0.05 ? "−" : "") + n + (L == "uk" ? "\u00A0%" : "%");
        }

        private SheetLineVm Line(PlanCell c, string group)
        {
            // Default body for plain changes and unsure cells: current value → new value.
            var what = TableSheets.Num(c.Current, c.Cell) + " → " + TableSheets.Num(c.New, c.Cell);
            string name = (c.Row != null ? c.Row.Name(L) : c.Cell.Target.Key) + " · " + c.Column?.Label(L), body, chip;
            string tone = "neutral";
            ObservableCollection<ChoiceVm> choices = null;

            if (c.Group == "guard")
            {
                // A guard line shows the game value at the time of the file, the value now and the
                // new value; the chip compares the value now with the new one.
                body = Loc.F("timp.guard.row", TableSheets.Num(c.GameThen, c.Cell), TableSheets.Num(c.GameNow, c.Cell), TableSheets.Num(c.New, c.Cell));
                chip = c.GameNow == null ? null : TableReport.Chip(c.GameNow.Value, c.New, c.Cell, L);
                tone = c.GameNow == null ? "neutral" : TableReport.ChipTone(c.GameNow.Value, c.New);
                choices = LineChoices(c, "apply", "timp.line.apply", "skip", "timp.line.skip");
            }
            else if (c.Group == "conflict")
            {
                // A conflict line shows the file value, the studio's current value and the base
                // value, with no chip and a neutral tone.
                body = Loc.F("timp.conflict.row", TableSheets.Num(c.New, c.Cell), TableSheets.Num(c.Current, c.Cell), TableSheets.Num(c.Base, c.Cell));
                chip = null;
                choices = LineChoices(c, "file", "timp.line.file", "studio", "timp.line.studio");
            }
            else
            {
                body = what;
                chip = c.Current == null ? null : TableReport.Chip(c.Current.Value, c.New, c.Cell, L);
                tone = c.Current == null ? "neutral" : TableReport.ChipTone(c.Current.Value, c.New);
                if (c.Group == "unsure")
                    choices = LineChoices(c, "apply", "timp.line.apply", "skip", "timp.line.skip");
            }

            // An unusual line explains by itself why it ended up here.
            var notes = new List<string>();
            // The reason is looked up only for lines in the unusual group.
            var why = group == "unusual" ? TablePlanner.Unusual(c) : null;
            // The range note needs both bounds. If either is missing, the generic
            // "timp.unusual.range" text from the next branch is used; both branches set the tone
            // to bad, over the chip's tone.
            if (why == "range" && c.Cell.RangeMin != null && c.Cell.RangeMax != null)
            {
                // Bounds go through their exact invariant text and the cell's display conversion
                // before formatting, like any other value of that cell.
                notes.Add(Loc.F("timp.unusual.range", TableSheets.Num(c.Cell.Display(Plain(c.Cell.RangeMin.Value)), c.Cell), TableSheets.Num(c.Cell.Display(Plain(c.Cell.RangeMax.Value)), c.Cell)));
                tone = "bad";
            }
            else if (why != null) { notes.Add(Loc.Get("timp.unusual." + why)); tone = "bad"; }
            if (c.WasOff) notes.Add(Loc.Get("timp.off"));
            if (c.SharedRows > 1)
                // Without this note, 19 rows with 'agressive_speed_scale: 23.7' would sound like 19 identical errors
                notes.Add(Loc.F("timp.shared", Fmt.CountOf(c.SharedRows, "ui.forms.rowgen")));
            if (c.Experimental) notes.Add(Loc.Get("tbl.cell.experimental"));
            // The file position comes first; a paste row is shown only when the paste had more
            // than one row.
            var loc = c.FileRow > 0 ? Loc.F("timp.at", c.FileRow, c.FileCol) : (c.PasteRow > 0 && plan.PasteRows > 1 ? Loc.F("timp.at.paste", c.PasteRow) : null);
            return new SheetLineVm { Name = name, Body = body, Chip = chip, ChipTone = tone, Note = notes.Count == 0 ? null : string.Join(" · ", notes), Mine = c.HadMine, Group = group, Where = loc, Choices = choices, Size = Size(c) };
        }

        /// <summary>The exact, culture-independent notation of a bound.</summary>
        private static string Plain(double v) => v.ToString("R", CultureInfo.InvariantCulture);

        /// <summary>The choice for one line, right beside it; the shared choice stays in the summary at the top.</summary>
        private ObservableCollection<ChoiceVm> LineChoices(PlanCell c, string a, string aKey, string b, string bKey) =>
            new ObservableCollection<ChoiceVm>
            {
                new ChoiceVm("ImpLine_" + a, () => Loc.Get(aKey), () => plan.ChoiceOf(c) == a, () => { c.Choice = a; plan.Touch(); RefreshChoices(plan.InheritChoice == "also"); }),
                new ChoiceVm("ImpLine_" + b, () => Loc.Get(bKey), () => plan.ChoiceOf(c) == b, () => { c.Choice = b; plan.Touch(); RefreshChoices(plan.InheritChoice == "also"); }),
            };

        /// <summary>
        /// Set by Build; it counts unusual cells, not their descendant lines.
        /// </summary>
        public int UnusualCount { get; private set; }

        private string query = "";
        public string Query
        {
            get => query;
            // Null becomes ""; Filter runs only when Set reports a real change.
            set { if (Set(ref query, value ?? "")) Filter(); }
        }

        public bool OnlyIssues
        {
            get => only;
            // Only filters; the entries stay the same.
            set { if (Set(ref only, value)) Filter(); }
        }

        /// <summary>A bigger change before a smaller one; when off, the table's order is kept.</summary>
        public bool BigFirst
        {
            get => bigFirst;
            // Order is fixed when the entries are built, so a change here needs a full Build.
            set { if (Set(ref bigFirst, value)) Build(); }
        }

        public bool SummaryOpen
        {
            get => summaryOpen;
            // View state only; no lines depend on it.
            set { Set(ref summaryOpen, value); }
        }

        public bool HasSummary => Summary.Count > 0;

        /// <summary>
        /// Matching non-header lines left out by the MaxShown cap during the last Filter.
        /// </summary>
        public int Hidden { get; private set; }

        private ObservableCollection<SheetLineVm> lines = new ObservableCollection<SheetLineVm>();

        /// <summary>
        /// Counts only non-header lines; headers are always added.
        /// </summary>
        public const int MaxShown = 600;

        private void Filter()
        {
            var sw = Stopwatch.StartNew();
            // The query goes through the same normalization as the cached texts, so ordinal
            // IndexOf is enough.
            var q = GameIndex.Normalize(query.Trim());
            var list = new List<SheetLineVm>(Math.Min(entries.Count, MaxShown + 8));
            int hidden = 0, shown = 0;
            foreach (var e in entries)
            {
                // OnlyIssues drops the ordinary changes and the skipped section, headers included;
                // errors, unusual, guard, conflicts and unsure stay.
                if (only && (e.Group == "changes" || e.Group == "skipped")) continue;
                if (!Matches(e, q)) continue;
                var head = e.Fixed != null && e.Fixed.IsHeader;
                // Beyond the cap, lines are counted but not made, while headers still pass. With
                // 650 matching lines, 600 show, Hidden is 50 and one "more" line follows.
                if (!head && shown >= MaxShown) { hidden++; continue; }
                list.Add(Make(e));
                if (!head) shown++;
            }
            Hidden = hidden;
            if (hidden > 0) list.Add(new SheetLineVm { Name = Loc.F("timp.more", Fmt.Grouped(hidden)), Group = "more" });
            lines = new ObservableCollection<SheetLineVm>(list);
            LastFilterMs = sw.ElapsedMilliseconds;
            Raise("Lines");
        }

        public bool HasExtraNote => !string.IsNullOrEmpty(extraNote);
        public string ExtraNote => extraNote;
        /// <summary>
        /// Caution tone for rounded values, or for a bulk plan marked drastic; info otherwise.
        /// </summary>
        public string ExtraTone => rounded || (plan.Source == "bulk" && plan.Drastic) ? "caution" : "info";

        /// <summary>
        /// Apply needs no hard error, no pending choice and at least one change to apply; a missing
        /// project does not block it.
        /// </summary>
        public bool CanApply => plan.HardError == null && !plan.NeedsChoice && plan.ApplyCount > 0 && (ed.P == null || !ed.P.ReadOnly);

        public string ApplyText
        {
            get
            {
                // The button text counts TotalChanges, while CanApply looks at ApplyCount.
                int n = plan.TotalChanges;
                // The waiting text shows only without a hard error; with one, the counts below are
                // shown instead.
                if (plan.NeedsChoice && plan.HardError == null) return Loc.Get("timp.apply.waiting");
                if (n == 0) return Loc.Get(plan.Source == "file" ? "timp.apply.none" : "timp.apply.nothing");
                return plan.Errors.Count > 0 ? Loc.F("timp.apply.errors", Fmt.CountOf(n, "ui.forms.changeacc"), Fmt.Grouped(plan.Errors.Count)) : Loc.F("timp.apply", Fmt.CountOf(n, "ui.forms.changeacc"));
            }
        }

        /// <summary>Why the button is inactive, right beside it.</summary>
        public string ApplyTip
        {
            get
            {
                // Reasons in priority order: read-only project, pending choice, nothing to apply.
                if (ed.P != null && ed.P.ReadOnly) return Loc.Get("tbl.readonly");
                if (plan.NeedsChoice) return Loc.Get("timp.apply.choose");
                if (plan.ApplyCount == 0)
                {
                    var t = Loc.Get(plan.Source == "file" ? "timp.apply.none" : "timp.apply.nothing");
                    // the same text is not repeated under the button
                    return ApplyText == t ? null : t;
                }
                return null;
            }
        }

        public bool HasApplyTip => ApplyTip != null;

        /// <summary>
        /// Each read creates a new command. The dialog closes before the table is applied, the file
        /// name is passed only for a file import, and then the grid gets focus back.
        /// </summary>
        public ICommand ApplyCmd => new Cmd(() => { ed.Main.Dialog = null; ed.ApplyTable(plan, plan.Source == "file" ? plan.FileName : null); ed.Table?.RequestGridFocus(); }, () => CanApply);
        /// <summary>
        /// Copies the plain-text report in the current language, then shows a confirmation toast.
        /// </summary>
        public ICommand CopyCmd => new Cmd(() => { Clip.Set(TableReport.Text(plan, L)); ed.Main.Toast("done", "timp.copied", null, null, null, "tablereport"); });
        public ICommand CloseCmd => new Cmd(() => { ed.Main.Dialog = null; ed.Table?.RequestGridFocus(); });
        public void Relocalize()
        {
            // Build throws away every made line, so all lines are built again in the new language;
            // the choices and all properties are then re-raised.
            Build();
            foreach (var l in new[] { GuardChoices, ConflictChoices, UnsureChoices, InheritChoices })
                foreach (var c in l) c.RaiseAll();
            RaiseAll();
        }

        public string Title => Loc.Get("timp.title");

        public string FormatLabel
        {
            get
            {
                // Only spreadsheet and text formats get a label; any other format, the clipboard
                // included, gives null.
                switch (plan.Format)
                {
                    case "xlsx": return Loc.Get("exp.xlsx");
                    case "tsv": return "TSV";
                    case "csv": return "CSV";
                    default: return null;
                }
            }
        }

        /// <summary>
        /// Clipboard format or paste source both count as a paste, so neither a file name nor a
        /// format is shown.
        /// </summary>
        private bool IsPaste => plan.Format == "clip" || plan.Source == "paste";

        /// <summary>Header: source, format and time from the file's stamp.</summary>
        public string Head
        {
            get
            {
                // Bulk, fill and take plans have fixed titles and ignore file and meta data.
                if (plan.Source == "bulk") return Loc.Get("bulk.title");
                if (plan.Source == "fill" || plan.Source == "take") return Loc.Get(plan.Source == "fill" ? "tbl.menu.fill" : "tbl.menu.take");
                var src = IsPaste ? Loc.Get("timp.head.paste") : (plan.FileName ?? Loc.Get("timp.head.paste"));
                var fmt = IsPaste ? null : FormatLabel;
                var from = fmt == null ? src : src + " · " + fmt;
                // Without meta, a paste shows its source alone and a file gets the no-stamp text.
                if (plan.Meta == null) return IsPaste ? from : Loc.F("timp.head.nometa", src, fmt ?? "");
                var stamp = Meta.Get(plan.Meta, "t");
                // The "t" stamp is parsed as invariant UTC and shown in local time as "dd.MM
                // HH:mm"; a missing or unreadable stamp shows "?".
                var when = stamp != null && DateTime.TryParse(stamp, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt) ? dt.ToLocalTime().ToString("dd.MM HH:mm", CultureInfo.InvariantCulture) : "?";
                return Loc.F(IsPaste ? "timp.head.clip" : "timp.head.when", from, when, Meta.Get(plan.Meta, "game") ?? "?");
            }
        }

        /// <summary>
        /// Noted only for a named encoding other than exactly "UTF-8".
        /// </summary>
        public string Encoding => plan.EncodingName != null && plan.EncodingName != "UTF-8" ? Loc.F("timp.encoding", plan.EncodingName) : null;
        public bool HasEncoding => Encoding != null;

        public string Sum
        {
            get
            {
                string core = Loc.F("timp.sum", Fmt.CountOf(plan.TotalChanges, "ui.forms.cell"), Fmt.CountOf(plan.RecordCount, "ui.forms.recordloc"), Fmt.Grouped(plan.Errors.Count), Fmt.Grouped(plan.SkippedTotal));
                var waiting = plan.WaitingCount;
                // The waiting count is appended only when positive.
                return waiting <= 0 ? core : core + " · " + Loc.F("timp.waiting", Fmt.Grouped(waiting));
            }
        }

        /// <summary>
        /// "newer" has its own text; any other hard error shows the no-table text.
        /// </summary>
        public string Hard => plan.HardError == null ? null : (plan.HardError == "newer" ? Loc.Get("timp.err.newer") : Loc.Get("timp.err.notable"));
        public bool HasHard => Hard != null;

        public bool HasGuard => plan.Count("guard") > 0;
        /// <summary>
        /// Missing guard versions show as "?".
        /// </summary>
        public string GuardText => Loc.F("timp.guard", plan.GuardFrom ?? "?", plan.GuardTo ?? "?", Fmt.CountOf(plan.Count("guard"), "ui.forms.cellacc"));

        /// <summary>The number of cells the guard left untouched; they cannot be selected.</summary>
        public string GuardUntouched => plan.GuardUntouched <= 0 ? null : Loc.F("timp.guard.untouched", Fmt.Grouped(plan.GuardUntouched));
        public bool HasGuardUntouched => GuardUntouched != null;

        /// <summary>A note on the guard: an ignored build, a file without a stamp, or a missing snapshot.</summary>
        public string GuardNote
        {
            get
            {
                // Only one note shows: an ignored build first, then a file without a stamp, then a
                // missing snapshot.
                if (plan.BuildIgnored) return Loc.Get("timp.badbuild");
                if (plan.GuardNoMeta && plan.Source == "file") return Loc.Get("timp.guard.nometa");
                return plan.GuardNoSnap ? Loc.F("timp.guard.nosnap", plan.GuardFrom ?? "?") : null;
            }
        }

        public bool HasGuardNote => GuardNote != null;
        public bool HasConflicts => plan.Count("conflict") > 0;
        public string ConflictText => Loc.F("timp.conflict", Fmt.CountOf(plan.Count("conflict"), "ui.forms.cell"));
        public bool HasUnsure => plan.Count("unsure") > 0;
        public string UnsureText => Loc.F("timp.unsure", Fmt.CountOf(plan.Count("unsure"), "ui.forms.cellacc"));

        public bool HasInherit => plan.Inheritors.Count > 0;
        /// <summary>
        /// Active inheritors against the total number of inheritors.
        /// </summary>
        public string InheritText => Loc.F("timp.inherit", Fmt.Grouped(plan.ActiveInheritors.Count), Fmt.Grouped(plan.InheritorCount));
        public string InheritList
        {
            get
            {
                // Descendants are merged across all active inheritors and duplicates dropped; with
                // 11 names, 8 are listed and "3 more" is added.
                var names = plan.ActiveInheritors.SelectMany(i => i.Descendants).Distinct().ToList();
                return string.Join(", ", names.Take(8).Select(r => TableSheets.RecordName(ed.Gi, r)).ToArray())
                       + (names.Count > 8 ? " " + Loc.F("tbl.cell.more", names.Count - 8) : "");
            }
        }

        /// <summary>
        /// Null, and hidden, when there are no experimental changes.
        /// </summary>
        public string Experimental => plan.ExperimentalCount <= 0 ? null : Loc.F("timp.experimental", Fmt.CountOf(plan.ExperimentalCount, "ui.forms.change"));
        public bool HasExperimental => Experimental != null;

        public bool Foreign => plan.Foreign;
        public string ForeignText => Loc.Get("timp.foreign");
        public string FirstSheet => plan.FirstSheet ? Loc.Get("timp.firstsheet") : null;
        public bool HasFirstSheet => plan.FirstSheet;

        /// <summary>A note about deleted rows, only for an import from a file.</summary>
        public string Deleted => plan.Source == "file" ? Loc.Get("timp.deleted") : null;
    }
}
