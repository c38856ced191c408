/*
 * Implements the command-line "table" verb: Run dispatches on the first positional argument to
 * export, import or columns, and each path validates its arguments and returns one of the exit
 * codes declared here. Export loads the game index and, unless the project argument is "-", a
 * project. It builds rows and columns from a named set or a .zmscols preset, orders rows by the
 * preset's first sort key, and writes the file through TableExport. Import reads the file into a
 * TablePlan, applies the command-line choices and picks an exit code. It writes only outside a dry
 * run, when the code is Ok or Partial, and restores the project if applying throws. Results are
 * printed as localized text or, with --json, as the object built by PlanJson and CellJson.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Safety;
using ZoneModStudio.Core.Table;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Cli
{
    // Table export and import on the command line, and the single source of its exit codes.
    internal static class TableCmd
    {
        /// <summary>
        /// Usage means bad arguments, Refused means the input or project state stopped the command,
        /// Decision means import needs a choice flag, and Partial means import proceeded despite
        /// errors under --allow-errors.
        /// </summary>
        public const int Ok = 0, Usage = 1, Refused = 2, Decision = 4, Partial = 5;

        /// <summary>
        /// Every argument error goes to stderr and yields exit code 1, so callers can tell usage
        /// mistakes from refusals.
        /// </summary>
        static int Bad(string message) { Console.Error.WriteLine(message); return Usage; }

        public static int Run(Args a, DataRoots roots, string lang, Func<GameIndex> loadIndex, Action<string, string> refuseInsideGame)
        {
            // Pos[0] is the subcommand; a missing or unrecognised one gets the same usage message.
            if (a.Pos.Count == 0) return Bad("table: export, import or columns");
            switch (a.Pos[0])
            {
                // Only export receives refuseInsideGame, because it is the only path that writes a
                // file named on the command line.
                case "export": return Export(a, roots, lang, loadIndex, refuseInsideGame);
                case "import": return Import(a, roots, lang, loadIndex);
                case "columns": return Columns(a, lang, loadIndex);
                default: return Bad("table: export, import or columns");
            }
        }

        /// <summary>
        /// An explicit --format wins and must be listed in TableExport.Formats, otherwise null with
        /// no fallback to the extension; without it the lowercased extension decides, so "out.CSV"
        /// with lang "en" gives csv-en and with "uk" gives csv-uk. Null makes the caller print a
        /// usage error.
        /// </summary>
        static string FormatOf(Args a, string file, string lang)
        {
            var f = a.Get("--format");
            if (f != null) return Array.IndexOf(TableExport.Formats, f) >= 0 ? f : null;
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".xlsx": return "xlsx";
                case ".tsv":
                case ".txt": return "tsv";
                case ".csv": return lang == "uk" ? "csv-uk" : "csv-en";
            }
            return null;
        }

        static int Export(Args a, DataRoots roots, string lang, Func<GameIndex> loadIndex, Action<string, string> refuseInsideGame)
        {
            // Pos[1] is the project path or "-" for none, and Pos[2] is the output file.
            if (a.Pos.Count < 3) return Bad("usage: ZoneModStudio.exe cli table export PROJECT|- FILE --rows KIND[/CLASS]");
            var projPath = a.Pos[1];
            var file = Path.GetFullPath(a.Pos[2]);
            // A null RowSet from --rows is reported as a usage error listing the known kinds.
            var set = RowSet.Parse(a.Get("--rows"));
            if (set == null) return Bad("--rows KIND[/CLASS] with KIND one of " + string.Join(", ", RowSets.Kinds));
            var fmt = FormatOf(a, file, lang);
            if (fmt == null) return Bad("--format xlsx|csv-uk|csv-en|tsv (or a .xlsx, .csv or .tsv file name)");
            var decRaw = a.Get("--decimal");
            // Only "," or "." are accepted; the first character later becomes
            // ExportOptions.Decimal, and absence leaves it null.
            if (decRaw != null && decRaw != "," && decRaw != ".") return Bad("--decimal , or .");
            // --all-records switches off Regular for the row set.
            set.Regular = !a.Has("--all-records");
            // The guard gets the full output path, after all argument checks and before the index
            // is loaded.
            refuseInsideGame(file, "table export");

            var gi = loadIndex();
            Project p = null;
            // With "-" the project stays null, Placement is left as loaded, and history below is
            // null as well.
            if (projPath != "-")
            {
                p = Project.Load(Path.GetFullPath(projPath));
                gi.Placement = p.Placement;
            }
            // A class is checked against the classes the index knows for the kind, and the error
            // lists them.
            if (set.Class != null && !RowSets.Classes(gi, set.Kind).Contains(set.Class))
                return Bad("unknown class " + set.Class + " for " + set.Kind + "; known: " + string.Join(", ", RowSets.Classes(gi, set.Kind).ToArray()));

            // The rows are computed once and shared by the column set and the model.
            var rows = RowSets.Rows(gi, set, null, lang);
            var cache = new TreeCache(gi);
            var colArg = a.Get("--columns") ?? "main";
            List<TableColumn> cols;
            List<PresetSort> allSort = null;
            // The suffix test ignores case; any other value is treated as a column set name.
            if (colArg.EndsWith(".zmscols", StringComparison.OrdinalIgnoreCase))
            {
                ColumnPreset pre;
                try { pre = ColumnPresets.Read(Path.GetFullPath(colArg), gi); }
                catch (PresetException e) { Console.Error.WriteLine(PresetText(e.Code, lang)); return Refused; }
                cols = TableModel.ColumnsFromKeys(pre.Keys, null, set.Kind, out var skipped);
                // the preset's column widths win over the defaults
                for (int i = 0; i < cols.Count; i++)
                {
                    // Columns are matched to preset entries by the formatted key string, and only
                    // a preset width with a value replaces the default.
                    var want = pre.Columns.FirstOrDefault(x => x.Key.Format() == cols[i].Key.Format());
                    if (want != null && want.Width.HasValue) cols[i].Width = want.Width.Value;
                }
                allSort = pre.Sort;
                // Keys that produced no column and entries the preset dropped are reported
                // together as one count on stdout; export continues.
                if (skipped + pre.Dropped > 0)
                    Console.WriteLine(TableReport.F(lang, "tbl.cli.colskipped", skipped + pre.Dropped));
                // A preset that leaves no usable column stops the export with Refused.
                if (cols.Count == 0) { Console.Error.WriteLine(Strings.Get(lang, "cols.last")); return Refused; }
            }
            else
            {
                // "main" and "all" pass unchanged and any other name becomes a role set, so
                // "--columns foo" is checked as "role:foo".
                var set2 = colArg == "main" || colArg == "all" ? colArg : "role:" + colArg;
                if (!TableModel.KnownSet(set.Kind, set2))
                    return Bad("--columns main, all, " + string.Join(", ", TableModel.RolesForKind(set.Kind).ToArray()) + " or a .zmscols file");
                cols = TableModel.SetColumns(gi, rows, set.Kind, set2, cache);
            }

            var model = TableModel.ForRows(gi, rows, cols, cache, null);
            model.Set = set;
            var history = p == null ? null : ProjectHistory.Open(p);
            // ordered holds model row indices 0..n-1 and stays in that order unless a preset sort
            // applies.
            var ordered = Enumerable.Range(0, model.Rows.Count).ToList();
            if (allSort != null && allSort.Count > 0)
            {
                // Only the first sort key of the preset is used, and if its column is not in the
                // model the order is left as is.
                int c0 = model.ColumnIndex(allSort[0].Key);
                if (c0 >= 0)
                {
                    bool desc = allSort[0].Desc;
                    // Each row's value is computed once up front so the comparer does not call
                    // ValueOf again on every comparison.
                    var vals = ordered.ToDictionary(r => r, r => model.ValueOf(r, c0, p));
                    int Cmp(int x, int y)
                    {
                        var vx = vals[x]; var vy = vals[y];
                        // Rows without a value sort last in both directions; two of them keep row
                        // order. Values [3, null, 1] ascending give rows 2, 0, 1 and descending
                        // give 0, 2, 1.
                        if (vx == null || vy == null) return vx == null && vy == null ? x.CompareTo(y) : (vx == null ? 1 : -1);
                        int c = vx.Value.CompareTo(vy.Value);
                        // Equal values fall back to the row index, which makes the comparison a
                        // total order so List.Sort, which is not stable, still yields a repeatable
                        // result.
                        return c != 0 ? (desc ? -c : c) : x.CompareTo(y);
                    }
                    ordered.Sort(Cmp);
                }
            }
            // Game columns are on unless --no-game-columns is given, and --changed-only sets
            // OnlyChanged.
            var xo = new ExportOptions
            {
                Format = fmt,
                Decimal = decRaw == null ? (char?)null : decRaw[0],
                GameColumns = !a.Has("--no-game-columns"),
                OnlyChanged = a.Has("--changed-only"),
                Lang = lang,
                Rows = ordered
            };
            // The whole file is built in memory first, with the localized tbl.title as title, then
            // saved.
            var src = TableExport.Bytes(model, p, history, xo, Strings.Get(lang, "tbl.title"));
            try { TableExport.Save(file, src); }
            catch (TableFileException e)
            {
                // A "locked" save error gets its own message; every other code uses the generic
                // read error text.
                Console.Error.WriteLine(Strings.Get(lang, e.Code == "locked" ? "exp.locked" : "timp.err.read"));
                return Refused;
            }
            // With --changed-only the reported count is the rows RowChanged accepts, otherwise
            // every ordered row.
            int rowsOut = xo.OnlyChanged ? ordered.Count(r => TableExport.RowChanged(model, p, r)) : ordered.Count;
            Core.Diag.Log.Info("table export: " + Path.GetFileName(file) + " (" + fmt + ", " + rowsOut + " row(s), " + src.Length + " bytes)");
            Console.WriteLine("export: " + TableReport.F(lang, "tbl.cli.export", rowsOut, TableExport.ColumnsFor(model, xo).Count, fmt, file));
            return Ok;
        }

        /// <summary>
        /// Maps preset error codes to localized text; an unknown code is passed as the argument of
        /// preset.err.bad.
        /// </summary>
        static string PresetText(string code, string lang)
        {
            switch (code)
            {
                case "newer": return Strings.Get(lang, "timp.err.newer");
                case "toobig": return Strings.Get(lang, "preset.err.toobig");
                case "code": return Strings.Get(lang, "preset.err.code");
                case "busy": return Strings.Get(lang, "timp.err.busy");
                default: return TableReport.F(lang, "preset.err.bad", code);
            }
        }

        static int Import(Args a, DataRoots roots, string lang, Func<GameIndex> loadIndex)
        {
            if (a.Pos.Count < 3) return Bad("usage: ZoneModStudio.exe cli table import PROJECT FILE [--dry-run] [--json] [--inheritors only|also] [--patch apply|skip] [--conflicts file|studio] [--unsure apply|skip] [--allow-errors]");
            var proj = Path.GetFullPath(a.Pos[1]);
            var file = Path.GetFullPath(a.Pos[2]);
            var inh = a.Get("--inheritors");
            var guard = a.Get("--patch");
            var conflict = a.Get("--conflicts");
            var unsure = a.Get("--unsure");
            // Each choice flag is either absent or one of its two values; any invalid one gives a
            // single combined usage message.
            if ((inh != null && inh != "only" && inh != "also")
                || (guard != null && guard != "apply" && guard != "skip")
                || (conflict != null && conflict != "file" && conflict != "studio")
                || (unsure != null && unsure != "apply" && unsure != "skip"))
                return Bad("--inheritors only|also  --patch apply|skip  --conflicts file|studio  --unsure apply|skip");
            // Both the project and the table file must exist before the game index is loaded.
            if (!File.Exists(proj)) return Bad("no project: " + proj);
            if (!File.Exists(file)) return Bad("no file: " + file);
            bool dry = a.Has("--dry-run"), allowErr = a.Has("--allow-errors");

            var gi = loadIndex();
            var p = Project.Load(proj);
            gi.Placement = p.Placement;
            var fileName = Path.GetFileName(file);
            TableFile read;
            // Read failures of all three kinds print the reason on stderr, a refused line on
            // stdout, and return Refused.
            try { read = TableFile.Read(file); }
            catch (TableFileException e)
            {
                Console.Error.WriteLine(fileName + ": " + FileError(e, lang));
                Console.WriteLine("import: " + Strings.Get(lang, "timp.cli.refused"));
                return Refused;
            }
            catch (IOException e)
            {
                Console.Error.WriteLine(fileName + ": " + TableReport.F(lang, "timp.err.read", e.Message));
                Console.WriteLine("import: " + Strings.Get(lang, "timp.cli.refused"));
                return Refused;
            }
            catch (UnauthorizedAccessException e)
            {
                Console.Error.WriteLine(fileName + ": " + TableReport.F(lang, "timp.err.read", e.Message));
                Console.WriteLine("import: " + Strings.Get(lang, "timp.cli.refused"));
                return Refused;
            }

            var history = ProjectHistory.Open(p);
            var ctx = new TableContext { Gi = gi, P = p, History = history, Roots = roots, Lang = lang };
            var plan = TableImport.Plan(read, ctx);
            plan.Source = "cli";
            plan.FileName = fileName;
            // Choices given on the command line override what the plan set; absent flags leave the
            // plan's values.
            if (inh != null) plan.InheritChoice = inh;
            if (guard != null) plan.GuardChoice = guard;
            if (conflict != null) plan.ConflictChoice = conflict;
            if (unsure != null) plan.UnsureChoice = unsure;

            int code;
            string note;
            // The checks run in fixed precedence: a hard file error, a read-only project, a
            // pending choice, errors without --allow-errors, then success. A plan with both errors
            // and an open choice therefore exits with Decision, not Refused.
            if (plan.HardError != null)
            {
                code = Refused;
                note = Strings.Get(lang, plan.HardError == "newer" ? "timp.err.newer" : "timp.err.notable");
            }
            else if (p.ReadOnly)
            {
                code = Refused; note = Strings.Get(lang, "tbl.readonly");
            }
            else if (plan.NeedsChoice)
            {
                code = Decision; note = Strings.Get(lang, "timp.cli.decide");
            }
            else if (plan.Errors.Count > 0 && !allowErr)
            {
                code = Refused; note = Strings.Get(lang, "timp.cli.errors");
            }
            else
            {
                code = plan.Errors.Count > 0 ? Partial : Ok; note = null;
            }
            int count = plan.TotalChanges;
            // toState counts batch entries plus keys to reset; when it is zero nothing is written
            // even with exit code Ok.
            int toState = plan.ToBatch().Count + plan.ResetKeys.Count;
            bool written = !dry && (code == Ok || code == Partial) && toState > 0;
            if (written)
            {
                // before is a history step start or a plain snapshot; if applying, committing or
                // saving throws, it is restored into the project and the exception is rethrown.
                var before = history != null ? history.Begin() : Snapshot.Of(p);
                try
                {
                    var res = TablePlanner.Apply(p, gi, plan);
                    var d = new JObject();
                    // The history step records the source, the total change count and the file
                    // name.
                    d["source"] = "cli"; d["n"] = (long)count; d["file"] = fileName;
                    // With history the step is committed and flushed, otherwise the project is
                    // saved directly.
                    if (history != null) { history.Commit(before, "table", d); history.Flush(); }
                    else p.Save();
                    Core.Diag.Log.Info("table import from the command line «" + fileName + "»: "
                        + res.Stored + " stored, " + res.Removed + " back to the game, " + res.Refused + " refused; one history step");
                }
                catch (Exception) { before.RestoreInto(p); throw; }
            }

            // --json replaces the whole text report, including the per-error lines and the choice
            // hints.
            if (a.Has("--json"))
                Console.WriteLine(Json.Write(PlanJson(plan, lang, code, dry, written)));
            else
            {
                string sum = TableReport.F(lang, "timp.cli.sum", count, plan.Errors.Count, plan.SkippedTotal);
                // Dry run wins, then a completed write, then "nothing to apply" when there are no
                // changes and no note, else "not written".
                string how = dry ? Strings.Get(lang, "timp.cli.dry")
                    : written ? Strings.Get(lang, "timp.cli.applied")
                    : count == 0 && note == null ? Strings.Get(lang, "timp.apply.none")
                    : Strings.Get(lang, "timp.cli.notwritten");
                Console.WriteLine("import: " + sum + "; " + how + (note != null ? " (" + note + ")" : ""));
                foreach (var e in plan.Errors)
                {
                    // A location such as "file.csv:12:C" is printed when the error has a positive
                    // file row, with "?" for a missing column; otherwise "-:-".
                    var at = e.FileRow > 0 ? e.FileRow.ToString(CultureInfo.InvariantCulture) + ":" + (e.FileCol ?? "?") : "-:-";
                    // A PlanError carrying only the location fields is passed so Where formats
                    // just the record and column.
                    var where = TableReport.Where(new PlanError { RecordName = e.RecordName, ColumnLabel = e.ColumnLabel, Row = e.Row, Column = e.Column }, lang);
                    Console.WriteLine(fileName + ":" + at + ": " + (where.Length > 0 ? where + ": " : "") + TableReport.ErrorText(e, lang));
                }
                // For a pending decision, each group still lacking a choice is listed with its
                // flag and count so the command can be rerun with it.
                if (code == Decision)
                {
                    if (plan.Count("guard") > 0 && plan.GuardChoice == null)
                        Console.WriteLine("  --patch apply|skip: " + TableReport.F(lang, "timp.guard", plan.GuardFrom ?? "?", plan.GuardTo ?? "?", plan.Count("guard")));
                    if (plan.Count("conflict") > 0 && plan.ConflictChoice == null)
                        Console.WriteLine("  --conflicts file|studio: " + plan.Count("conflict").ToString(CultureInfo.InvariantCulture));
                    if (plan.Count("unsure") > 0 && plan.UnsureChoice == null)
                        Console.WriteLine("  --unsure apply|skip: " + plan.Count("unsure").ToString(CultureInfo.InvariantCulture));
                }
            }
            return code;
        }

        /// <summary>
        /// Maps table file error codes to localized text; an unknown code is passed as the argument
        /// of timp.err.read.
        /// </summary>
        static string FileError(TableFileException e, string lang)
        {
            switch (e.Code)
            {
                case "toobig": return TableReport.F(lang, "timp.err.toobig", e.Arg ?? "");
                case "format": return Strings.Get(lang, "timp.err.format");
                case "encoding": return Strings.Get(lang, "timp.err.encoding");
                case "onecol": return Strings.Get(lang, "timp.err.onecol");
                case "notable": return Strings.Get(lang, "timp.err.notable");
                case "newer": return Strings.Get(lang, "timp.err.newer");
                case "busy": return Strings.Get(lang, "timp.err.busy");
                default: return TableReport.F(lang, "timp.err.read", e.Code);
            }
        }

        /// <summary>
        /// Round-trip invariant formatting keeps numbers exact and culture-free, so 0.1 is always
        /// "0.1"; null stays null.
        /// </summary>
        static string Num(double? v) { return v == null ? null : v.Value.ToString("R", CultureInfo.InvariantCulture); }

        /// <summary>
        /// current and new are always present, possibly null, while base, gameThen and gameNow
        /// appear only when set; row falls back to the target reference when the cell has no table
        /// row.
        /// </summary>
        static JObject CellJson(PlanCell c, string lang)
        {
            var o = new JObject();
            o["record"] = c.Cell.Target.Ref;
            o["row"] = c.Row != null ? c.Row.Main.Ref : c.Cell.Target.Ref;
            o["column"] = c.Column == null ? null : c.Column.Key.Format();
            o["path"] = string.Join("/", c.Cell.Path.ToArray());
            o["fileRow"] = (long)c.FileRow;
            o["fileColumn"] = c.FileCol;
            o["current"] = Num(c.Current);
            o["new"] = Num(c.New);
            if (c.Base != null) o["base"] = Num(c.Base);
            if (c.GameThen != null) o["gameThen"] = Num(c.GameThen);
            if (c.GameNow != null) o["gameNow"] = Num(c.GameNow);
            return o;
        }

        /// <summary>
        /// Ok maps to "applied" when written, "nothing" when ApplyCount is 0, "dry-run" on a dry
        /// run and "ok" otherwise; Partial maps to "applied-with-errors" when written and
        /// "dry-run-with-errors" otherwise.
        /// </summary>
        static JObject PlanJson(TablePlan plan, string lang, int code, bool dry, bool written)
        {
            var o = new JObject();
            o["result"] = code == Ok ? (written ? "applied" : (plan.ApplyCount == 0 ? "nothing" : (dry ? "dry-run" : "ok")))
                : code == Partial ? (written ? "applied-with-errors" : "dry-run-with-errors")
                : code == Decision ? "decision" : "refused";
            o["exit"] = (long)code;
            o["dryRun"] = dry;
            o["written"] = written;
            var changes = new List<object>();
            foreach (var c in plan.Applied) changes.Add(CellJson(c, lang));
            o["changes"] = changes;
            var errors = new List<object>();
            foreach (var e in plan.Errors)
            {
                var b = new JObject();
                b["fileRow"] = (long)e.FileRow; b["fileColumn"] = e.FileCol; b["code"] = e.Code;
                b["message"] = TableReport.Line(e, lang);
                errors.Add(b);
            }
            o["errors"] = errors;
            // The guard object is always emitted with from, to, its cells and the count of
            // untouched changed values, even when the group is empty.
            var g = new JObject();
            g["from"] = plan.GuardFrom; g["to"] = plan.GuardTo;
            var gc = new List<object>();
            foreach (var c in plan.InGroup("guard")) gc.Add(CellJson(c, lang));
            g["cells"] = gc;
            g["untouchedChanged"] = (long)plan.GuardUntouched;
            o["guard"] = g;
            var conflicts = new List<object>();
            foreach (var c in plan.InGroup("conflict")) conflicts.Add(CellJson(c, lang));
            o["conflicts"] = conflicts;
            var unsure = new List<object>();
            foreach (var c in plan.InGroup("unsure")) unsure.Add(CellJson(c, lang));
            o["unsure"] = unsure;
            var inh = new JObject();
            // records counts the active inheritor records, descendants the plan's inheritor count,
            // next to the chosen mode.
            inh["records"] = (long)plan.ActiveInheritors.Count;
            inh["descendants"] = (long)plan.InheritorCount;
            inh["choice"] = plan.InheritChoice;
            o["inheritors"] = inh;
            o["skipped"] = (long)plan.SkippedTotal;
            return o;
        }

        // `table columns check|code PRESET`: validate a column preset, or print its short code.
        // Works without the game index too.
        static int Columns(Args a, string lang, Func<GameIndex> loadIndex)
        {
            // Pos[1] must be check or code and Pos[2] the preset path.
            if (a.Pos.Count < 3 || (a.Pos[1] != "check" && a.Pos[1] != "code"))
                return Bad("usage: ZoneModStudio.exe cli table columns check|code PRESET.zmscols");
            var file = Path.GetFullPath(a.Pos[2]);
            if (!File.Exists(file)) return Bad("no file: " + file);
            GameIndex gi = null;
            // Any failure loading the index is swallowed, and the preset is then read with a null
            // index.
            try { gi = loadIndex(); } catch (Exception) { gi = null; }
            ColumnPreset pre;
            try { pre = ColumnPresets.Read(file, gi); }
            catch (PresetException e)
            {
                Console.Error.WriteLine(Path.GetFileName(file) + ": " + PresetText(e.Code, lang));
                return Refused;
            }
            if (a.Pos[1] == "code")
            {
                var code = ColumnPresets.Code(pre);
                // A code longer than 1900 characters is refused and nothing is printed on stdout.
                if (code.Length > 1900)
                {
                    Console.Error.WriteLine(Strings.Get(lang, "preset.toolong"));
                    return Refused;
                }
                Console.WriteLine(code);
                return Ok;
            }
            // The check summary shows the preset name, its rows kind with optional class, and the
            // column count.
            var msg = "ok: «" + pre.Name(lang) + "» · " + pre.Rows + (pre.Class != null ? "/" + pre.Class : "")
                + " · " + TableReport.Count(pre.Columns.Count, "ui.forms.column", lang);
            if (pre.Dropped > 0) msg += " · " + TableReport.F(lang, "preset.cli.unknown", pre.Dropped);
            // The cut notice always shows the fixed limit 512, whatever pre.Cut holds.
            if (pre.Cut > 0) msg += " · " + TableReport.F(lang, "preset.cut", 512);
            if (pre.ClassIgnored) msg += " · " + Strings.Get(lang, "preset.cli.noclass");
            Console.WriteLine(msg);
            return Ok;
        }
    }
}
