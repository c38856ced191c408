/*
 * Turns a table already read into rows of cells into a plan of changes. It validates the header
 * cell A1, then maps each header to a column key: from the last bracketed part, the file's rename
 * map or a field label. It drops duplicated columns and infers the decimal separator. Next it
 * picks the base the file is compared with, and arms a build guard when the file came from another
 * game build. Each data row is then matched to a game record by column A, and each filled cell
 * becomes an error, a skip counter or a grouped PlanCell. TablePlanner.Finish completes the plan.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Safety;

namespace ZoneModStudio.Core.Table
{
    /// <summary>
    /// Import of an already parsed table (file/clipboard): matching the columns and building the plan of changes, without writes.
    /// </summary>
    public static class TableImport
    {
        /// <summary>
        /// Numeric day.month with an optional 2–4 digit year, for example "12.03" or "1/2/24";
        /// LooksLikeDate only trusts it under a decimal comma.
        /// </summary>
        private static readonly Regex DateRx = new Regex(@"^\d{1,2}[./-]\d{1,2}([./-]\d{2,4})?$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Anchored at both ends: a day followed by a month word (for example "5 бер" or "5-mar."),
        /// or a month word followed by up to four digits (for example "jan15"); IgnoreCase covers
        /// both alphabets.
        /// </summary>
        private static readonly Regex MonthRx = new Regex(
            @"^(\d{1,2}[.\-/ ]?(січ|лют|бер|кві|тра|чер|лип|сер|вер|жов|лис|гру|jan|feb|mar|apr|may|jun|jul|aug|sep|oct|nov|dec)\p{L}*\.?"
            + @"|(січ|лют|бер|кві|тра|чер|лип|сер|вер|жов|лис|гру|jan|feb|mar|apr|may|jun|jul|aug|sep|oct|nov|dec)\p{L}*[.\-/ ]?\d{1,4})$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>Whether a cell's text looks like a date: a month as a word, or dd.mm[.yyyy] when the decimal separator is a comma.</summary>
        public static bool LooksLikeDate(string text, char dec)
        {
            // Null counts as empty text, which matches neither pattern.
            string s = (text ?? "").Trim();
            if (MonthRx.IsMatch(s)) return true;
            // Under a decimal dot, "12.03" is an ordinary number, so the numeric pattern applies
            // only when the separator is a comma.
            return dec == ',' && DateRx.IsMatch(s);
        }

        /// <summary>Which decimal separator the cell is marked with, or null if ambiguous.</summary>
        public static char? Decisive(string text)
        {
            string s = CellText.Clean(text);
            // Only the last comma and the last dot matter; the later one is taken as the decimal
            // mark.
            int comma = s.LastIndexOf(',');
            int dot = s.LastIndexOf('.');
            // Both present: "1.234,5" gives ',' and "1,234.5" gives '.'.
            if (comma >= 0 && dot >= 0) return comma > dot ? (char?)',' : '.';
            int at = Math.Max(comma, dot);
            if (at < 0) return null;
            char candidate = s[at];
            // The same mark appearing twice must be a thousands separator, so the decimal is the
            // other one: "1,234,567" gives '.'.
            if (s.IndexOf(candidate) != at) return candidate == ',' ? (char?)'.' : ',';
            int after = 0;
            for (int t = at + 1; t < s.Length && char.IsDigit(s[t]); t++) after++;
            // Exactly three digits after the only mark, ending the text ("1,234"), reads as either
            // a thousands group or a decimal, so the result is null; "1,5" gives ','.
            if (after == 3 && at + 4 == s.Length) return null;
            return candidate;
        }

        // ---- PLAN (no writes) ----
        public static TablePlan Plan(TableFile file, TableContext ctx)
        {
            // The clipboard format "clip" is reported as a paste; every other format as a file.
            var plan = new TablePlan { Source = file.Format == "clip" ? "paste" : "file", FileName = file.FileName, Format = file.Format, EncodingName = file.EncodingName, FirstSheet = file.FirstSheetOnly };
            var gi = ctx.Gi;
            string lang = ctx.Lang;

            // An empty table, or one whose first row has no cells, stops the plan before any
            // header is read.
            if (file.Rows.Count == 0 || file.Rows[0].Count == 0) { plan.HardError = "notable"; return plan; }
            string header0 = file.Rows[0][0].Text;
            var meta = Meta.Parse(header0);
            // A metadata block in A1 with any version other than "1" is rejected as newer.
            if (meta != null) { if (Meta.Version(meta) != "1") { plan.HardError = "newer"; return plan; } }
            else
            {
                // Without metadata the first column must be ours («row»); a foreign file — stop.
                string last = ColumnKey.LastBracket(header0);
                // For example, a header "Name [row]" passes this check, while a plain "Name" stops
                // the import.
                if (last == null || last.Trim() != "row") { plan.HardError = "notable"; return plan; }
            }
            plan.Meta = meta;

            var header = file.Rows[0];
            var mapped = new List<Mapped>();
            var seenCol = new Dictionary<string, int>(StringComparer.Ordinal);
            var dupCols = new HashSet<int>();
            // Column 0 holds the record name, so header mapping starts at the second column.
            for (int i = 1; i < header.Count; i++)
            {
                string h = header[i].Text ?? "";
                if (h.Trim().Length == 0) continue;
                string key = ColumnKey.LastBracket(h);
                if (key == null)
                {
                    string byRename;
                    // The rename map is looked up by the exact trimmed header; label matching is
                    // only the fallback.
                    if (file.ZmsMap.TryGetValue(h.Trim(), out byRename)) key = byRename;
                    else key = ByLabel(h);
                    // A header with no usable key is listed for the user, cut to 40 characters
                    // when long.
                    if (key == null) { plan.SkippedNoKey.Add(h.Trim().Length > 40 ? h.Trim().Substring(0, 40) + "…" : h.Trim() + " (" + TableFile.Letter(i) + ")"); continue; }
                }
                // The key text is cut to 60 characters, and the column letter plus its label part
                // are kept so the column can be pointed at.
                if (!ColumnKey.TryParse(key, out ColumnKey ck)) { plan.SkippedUnknown.Add(key.Length > 60 ? key.Substring(0, 60) + "…" : key); plan.SkippedUnknownAt.Add(TableFile.Letter(i) + "|" + LabelPart(h, key)); continue; }
                if (ck.Kind == "name" || ck.Kind == "row" || ck.Kind == "c") continue; // our service columns
                // A comparison column resolves to the same TableColumn as its own counterpart
                // through ck.Mine; its comparison kind stays in Key.
                TableColumn col = TableModel.FromKey(ck.IsMine ? ck : ck.Mine);
                if (col == null) { plan.SkippedUnknown.Add(ck.Format()); plan.SkippedUnknownAt.Add(TableFile.Letter(i) + "|" + LabelPart(h, ck.Format())); continue; }
                string colKeyId = ck.Format();
                // Duplicates are detected by the formatted key. With three copies, each later copy
                // is reported against the first one.
                if (seenCol.TryGetValue(colKeyId, out int firstIdx))
                {
                    plan.Errors.Add(new PlanError { FileRow = 1, FileCol = TableFile.Letter(firstIdx), Code = "dupcol", Arg = col.Label(lang), Arg2 = TableFile.Letter(firstIdx) + "|" + TableFile.Letter(i) });
                    plan.Errors.Add(new PlanError { FileRow = 1, FileCol = TableFile.Letter(i), Code = "dupcol", Arg = col.Label(lang), Arg2 = TableFile.Letter(firstIdx) + "|" + TableFile.Letter(i) });
                    // Both indexes are remembered so that the copy already in mapped is removed
                    // after the loop; no copy of a duplicated column is imported.
                    dupCols.Add(firstIdx); dupCols.Add(i);
                    continue;
                }
                seenCol[colKeyId] = i;
                mapped.Add(new Mapped { Index = i, Key = ck, Column = col });
            }
            mapped.RemoveAll(m => dupCols.Contains(m.Index));

            // The separator must be known before any text cell is read as a number, and it depends
            // only on the mapped columns.
            char dec = InferDecimal(file, mapped, meta, plan);

            var tb = TableBase.At(meta, ctx.P, ctx.History);
            plan.BaseCase = tb.BaseCase;
            plan.Foreign = tb.BaseCase == "foreign";

            // Game guard: the file was made on another build — take the values of that time from the snapshot.
            string build = Meta.Get(meta, "build");
            // A malformed build key in the metadata is not used, and the guard then stays off.
            if (build != null && !IsBuild16(build)) { plan.BuildIgnored = true; build = null; }
            // The current build key is cut to 16 characters to compare with the 16-character key
            // in the metadata.
            string now16 = gi.BuildKey == null ? null : gi.BuildKey.Substring(0, Math.Min(16, gi.BuildKey.Length));
            if (now16 != null && !IsBuild16(now16)) now16 = null;
            NumberSet thenSet = null;
            if (meta == null)
            {
                plan.GuardNoMeta = true;
            }
            else if (build != null && now16 != null && build != now16)
            {
                plan.GuardActive = true;
                plan.GuardFrom = Meta.Get(meta, "game") ?? build;
                plan.GuardTo = gi.ProjectVersion ?? now16;
                if (ctx.Roots != null)
                {
                    // Snapshot files are named by the build key with "0" appended. A missing or
                    // unreadable snapshot leaves thenSet null, and GameThen falls back to the twin
                    // column.
                    string f = NumberSnapshots.FileFor(ctx.Roots, build + "0");
                    try { if (File.Exists(f)) thenSet = NumberSnapshots.Load(f); } catch (Exception) { thenSet = null; }
                }
            }
            // A rename lookup given by the caller wins; otherwise one is built from the two
            // builds' snapshots, only while the guard is active.
            Func<string, string> renamedTo = ctx.RenamedTo ?? (plan.GuardActive ? RenamedFrom(ctx.Roots, build, now16) : null);

            // Data rows: A = the record's name; everything else is the row.
            var dataIndex = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            var names = new List<string>();
            for (int r = 1; r < file.Rows.Count; r++)
            {
                var row = file.Rows[r];
                // Names are compared ordinally after StripQuote and trimming, so case differences
                // make separate records.
                string name = row.Count > 0 ? TableFile.StripQuote(row[0].Text ?? "").Trim() : "";
                if (name.Length == 0) { plan.SkippedBlank++; continue; }
                if (!dataIndex.TryGetValue(name, out List<int> rows))
                {
                    rows = new List<int>();
                    dataIndex[name] = rows;
                    // names keeps the order of first appearance, so records are planned in file
                    // order.
                    names.Add(name);
                }
                rows.Add(r);
            }

            // One cache is shared by every cell of this import.
            var cache = new TreeCache(gi);
            foreach (string nm in names)
            {
                ctx.Cancel.ThrowIfCancellationRequested();
                List<int> occurrences = dataIndex[nm];
                int fileRow = occurrences[0];
                if (occurrences.Count > 1)
                {
                    bool same = true;
                    foreach (int occ in occurrences.Skip(1))
                        foreach (Mapped m in mapped)
                        {
                            string a = TextOf(file.At(fileRow, m.Index));
                            string b = TextOf(file.At(occ, m.Index));
                            // This is true exactly when the cleaned texts differ, including when
                            // one is empty and the other is not.
                            if ((a.Length > 0 && b.Length > 0 && a != b) || (a.Length == 0) != (b.Length == 0)) { same = false; break; }
                        }
                    if (!same)
                    {
                        foreach (int occ in occurrences)
                            plan.Errors.Add(new PlanError { FileRow = occ + 1, FileCol = "A", RecordName = nm, Code = "duprow", Arg = string.Join(", ", occurrences.Select(x => (x + 1).ToString(CultureInfo.InvariantCulture)).ToArray()) });
                        continue;
                    }
                    // Identical copies are counted, and only the first copy is used.
                    plan.DupSame += occurrences.Count - 1;
                }
                Record rec = ParseRef(gi, nm);
                if (rec == null)
                {
                    DiffRow.Split(nm, out string layer, out string section, out string path);
                    // A reference that cannot be split into layer and section is malformed, not
                    // just unknown.
                    if (layer == null || section == null) { plan.Errors.Add(new PlanError { FileRow = fileRow + 1, FileCol = "A", RecordName = nm, Code = "badkey", Arg = nm }); }
                    else
                    {
                        var perr = new PlanError { FileRow = fileRow + 1, FileCol = "A", RecordName = nm, Code = "norecord", Arg = path };
                        // Layer "base" is never treated as missing; another layer absent from the
                        // index gives "nodlc", and otherwise a rename hint is looked for.
                        if (layer != "base" && !gi.Layers().Contains(layer)) perr.Arg2 = "nodlc";
                        else if (renamedTo != null) { string to = renamedTo(nm); if (to != null) { Record nr = gi.Get(to); perr.Arg2 = "renamed:" + (nr != null ? RowSets.NameOf(gi, nr, lang, ctx.Names) : to); } }
                        plan.Errors.Add(perr);
                    }
                    continue;
                }

                TableRow dataRow = RowSets.RowOf(gi, rec, ctx.Names);
                foreach (Mapped m in mapped)
                {
                    FileCell fc = file.At(fileRow, m.Index);
                    // Empty cells, blank text and a lone dash carry no value and are left alone
                    // without any error.
                    if (fc == null || fc.IsEmpty) continue;
                    if (fc.Type == "text" && CellText.Clean(fc.Text).Length == 0) continue;
                    if (fc.Type == "text" && CellText.Clean(fc.Text) == "—") continue;
                    string addr = TableFile.Letter(m.Index);
                    // A per-cell error template; Err fills in its code and argument, and each path
                    // calls Err at most once before moving on.
                    var at = new PlanError { FileRow = fileRow + 1, FileCol = addr, RecordName = dataRow.Name(lang), ColumnLabel = m.Column.Label(lang), Row = dataRow, Column = m.Column };

                    TableCell cell = TableModel.CellFor(gi, dataRow, m.Column, cache);
                    // Comparison columns are never written; they only add to the read-only skip
                    // count when the file's value differs from the value compared with.
                    if (!m.Key.IsMine)
                    {
                        // A comparison column, not ours: count the skipped ones and go on.
                        if (cell != null && m.Key.Source == "game")
                        {
                            double? then = GameThen(cell, rec, build, now16, null, thenSet, dec, file, fileRow, -1);
                            // For the "game" source the file value is compared with the game's
                            // value at the time the file was made.
                            if (TryValue(fc, cell.Kind, dec, out double ff, out _) && then.HasValue && !TablePlanner.Close(ff, then, cell.Kind)) plan.SkippedReadonly++;
                        }
                        else if (cell != null && ctx.Sources != null && ctx.Sources.Has(m.Key.Source, m.Key.SourceArg))
                        {
                            SourceValue sv = ctx.Sources.Value(m.Key.Source, m.Key.SourceArg, cell.Target, cell.Path);
                            // An untouched source value means the game's own text; a source
                            // without a number leaves nothing to compare.
                            string text = sv.Note == "untouched" ? cell.Game : (sv.HasNumber ? sv.Literal : null);
                            double? then = cell.Display(text);
                            if (then.HasValue && TryValue(fc, cell.Kind, dec, out double f, out _) && !TablePlanner.Close(f, then, cell.Kind)) plan.SkippedReadonly++;
                        }
                        else if (cell == null) plan.SkippedReadonly++;
                        continue;
                    }
                    if (cell == null) { Err(plan, at, "missing", null); continue; }

                    string currentText = TableModel.Current(cell, ctx.P);
                    double? current = cell.Display(currentText);
                    if (!cell.Editable)
                    {
                        // A locked cell raises an error only when its file value fails to parse or
                        // differs from the current value.
                        if (!TryValue(fc, cell.Kind, dec, out double ln, out _) || !TablePlanner.Close(ln, current, cell.Kind)) Err(plan, at, "locked", cell.Lock);
                        continue;
                    }
                    // Text starting with "=" is a formula that was saved as text and is rejected
                    // instead of being read as a value.
                    if (fc.Type == "text" && TableFile.StripQuote(fc.Text).TrimStart().StartsWith("=", StringComparison.Ordinal)) { Err(plan, at, "formulatext", null); continue; }
                    if (fc.Type == "text" && LooksLikeDate(fc.Text, dec)) { Err(plan, at, "date", fc.Text.Trim()); continue; }
                    if (fc.Type == "text" && cell.Kind != "bool")
                    {
                        var d = Decisive(fc.Text);
                        // Under a decimal comma, "1.5" is marked with '.', so it is rejected. Text
                        // containing ×, *, /, ÷ or an x is skipped by this check, since
                        // CellText.Read handles it.
                        if (d.HasValue && d.Value != dec && CellText.Clean(fc.Text).IndexOfAny(new[] { '×', '*', '/', '÷', 'x', 'х' }) < 0) { Err(plan, at, "decimal", Short(fc.Text)); continue; }
                    }
                    CellRead rd = fc.Type == "text" ? CellText.Read(fc.Text, cell.Kind, dec) : null;
                    double newDisplay;
                    if (rd != null && rd.Relative != null)
                    {
                        // A relative entry is applied to the current value through the cell's
                        // converter and checked against the field's Min and Max.
                        var rr = Relative.Apply(rd.Relative, Relative.BaseOf(currentText, cell.Converter), cell.Kind, cell.Converter, cell.Def?.Min, cell.Def?.Max);
                        if (rr.Error != null) { Err(plan, at, "limit", TablePlanner.LimitText(cell)); continue; }
                        newDisplay = rr.Display;
                    }
                    else if (!TryValue(fc, cell.Kind, dec, out newDisplay, out string err))
                    {
                        if (err == "date-style") { Err(plan, at, "date", fc.Text); continue; }
                        // The raw cell text goes into the message only for error cells and for the
                        // codes notnum, relconv and decimal.
                        Err(plan, at, err, fc.Type == "error" || err == "notnum" || err == "relconv" || err == "decimal" ? Short(fc.Text) : null);
                        continue;
                    }
                    double? gameThen = GameThen(cell, rec, build, now16, m, thenSet, dec, file, fileRow, IndexOfTwin(mapped, m));
                    double? gameNow = cell.GameDisplay;
                    double? yourBase;
                    // An unknown base leaves yourBase null, which sends a changed cell to
                    // "unsure".
                    if (tb.BaseCase == "unknown") yourBase = null;
                    else if (tb.Edits != null && tb.Edits.TryGetValue(cell.Key, out string ec)) yourBase = cell.Display(ec);
                    else yourBase = gameThen;
                    var pc = new PlanCell { Cell = cell, Row = dataRow, Column = m.Column, FileRow = fileRow + 1, FileCol = addr, Base = yourBase, File = newDisplay, Current = current, GameThen = gameThen, GameNow = gameNow, New = newDisplay };
                    // The guard flags a cell when the game value itself moved between the file's
                    // build and the current one.
                    bool guardDrift = plan.GuardActive && gameThen.HasValue && gameNow.HasValue && !TablePlanner.Close(gameThen, gameNow, cell.Kind);
                    // A file value equal to the base means the user did not touch it; no change is
                    // planned, and game drift is only counted.
                    if (yourBase.HasValue && TablePlanner.Close(newDisplay, yourBase, cell.Kind))
                    {
                        if (guardDrift) plan.GuardUntouched++;
                    }
                    else if (!yourBase.HasValue)
                    {
                        if (plan.GuardActive && !gameThen.HasValue) plan.GuardNoSnap = true;
                        // Without a base, only values that differ from the current value are
                        // offered, in the "unsure" group.
                        if (!TablePlanner.Close(newDisplay, current, cell.Kind)) { pc.Group = "unsure"; plan.Cells.Add(pc); }
                    }
                    else if (guardDrift) { pc.Group = "guard"; plan.Cells.Add(pc); }
                    else
                    {
                        if (plan.GuardActive && !gameThen.HasValue) plan.GuardNoSnap = true;
                        // With base 10: current 10 and file 12 is a change; current 12 and file 12
                        // is skipped as already applied; current 11 and file 12 is a conflict.
                        if (TablePlanner.Close(current, yourBase, cell.Kind)) pc.Group = "change";
                        else if (TablePlanner.Close(current, newDisplay, cell.Kind)) continue;
                        else pc.Group = "conflict";
                        plan.Cells.Add(pc);
                    }
                }
            }
            // Finish receives the filled plan; nothing above writes to the project.
            TablePlanner.Finish(gi, ctx.P, plan, ctx.Names, lang);
            return plan;
        }

        /// <summary>The game build's key: 16 characters, without «0» at the end.</summary>
        public static bool IsBuild16(string s) { return s != null && s.Length == 16 && NumberSnapshots.IsKey(s); }

        /// <summary>A map «old record name → new» from comparing the snapshots of two builds; null if there are no snapshots.</summary>
        public static Func<string, string> RenamedFrom(DataRoots roots, string old16, string new16)
        {
            // Null is returned when a build key is malformed or both keys are equal, so no rename
            // hints are given.
            if (roots == null || !IsBuild16(old16) || !IsBuild16(new16) || old16 == new16) return null;
            try
            {
                string a = NumberSnapshots.FileFor(roots, old16 + "0"), b = NumberSnapshots.FileFor(roots, new16 + "0");
                // Both builds' snapshot files must exist before a diff is asked for.
                if (!File.Exists(a) || !File.Exists(b)) return null;
                DiffResult d = DiffCache.Get(roots, NumberSnapshots.ReadInfo(a), NumberSnapshots.ReadInfo(b));
                if (d == null) return null;
                var map = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (DiffRow r in d.Rows)
                    if ((r.Kind == "renamed" || r.Kind == "moved") && r.Ref != null && r.NewRef != null && !map.ContainsKey(r.Ref)) map[r.Ref] = r.NewRef;
                return x => x != null && map.TryGetValue(x, out string to) ? to : null;
            }
            catch (Exception) { return null; }
        }

        private static int IndexOfTwin(List<Mapped> mapped, Mapped m)
        {
            // The twin is the same key with source "game" and no source argument; -1 means the
            // file has no such column.
            string game = m.Key.WithSource("game", null).Format();
            var twin = mapped.FirstOrDefault(x => x.Key.Format() == game);
            return twin != null ? twin.Index : -1;
        }

        private static string LabelPart(string header, string fallback)
        {
            string h = (header ?? "").Trim();
            int i = h.LastIndexOf('[');
            // The text before the last '['; a '[' at position 0 gives empty text, and a header
            // with no '[' is kept whole. For example, "Damage [f:dmg]" gives "Damage".
            string s = (i > 0 ? h.Substring(0, i) : i == 0 ? "" : h).Trim();
            // An empty label falls back to the key text, and the result is cut to 60 characters.
            if (s.Length == 0) s = fallback ?? "";
            return s.Length > 60 ? s.Substring(0, 60) + "…" : s;
        }

        private static string Short(string s)
        {
            s = (s ?? "").Trim();
            // Message excerpts are cut to 40 characters.
            return s.Length > 40 ? s.Substring(0, 40) + "…" : s;
        }

        private static void Err(TablePlan plan, PlanError at, string code, string arg) { at.Code = code; at.Arg = arg; plan.Errors.Add(at); }
        private static string TextOf(FileCell c) { return c == null ? "" : CellText.Clean(c.Text ?? ""); }

        /// <summary>Finds the game record by the reference in column A; null if the reference is incomplete or there is no such record.</summary>
        public static Record ParseRef(GameIndex gi, string reference)
        {
            DiffRow.Split(reference, out string layer, out string section, out string path);
            // An empty path also counts as incomplete.
            if (layer == null || section == null || string.IsNullOrEmpty(path)) return null;
            return gi.Get(layer, section, path);
        }

        private static string ByLabel(string header)
        {
            string h = header.Trim();
            foreach (FieldDef d in FieldCatalog.All())
                foreach (string lang in new[] { "uk", "en" })
                {
                    string lab = d.Label(lang);
                    // Fields are tried in catalog order, Ukrainian before English, with the label
                    // alone or with its unit, ignoring case; the first match becomes an "f:" key.
                    if (!string.IsNullOrEmpty(lab) && (string.Equals(h, lab, StringComparison.CurrentCultureIgnoreCase) || string.Equals(h, d.LabelWithUnit(lang), StringComparison.CurrentCultureIgnoreCase))) return "f:" + d.Id;
                }
            return null;
        }

        /// <summary>A number from a file's cell; a cell in percent format is multiplied by 100.</summary>
        public static bool TryValue(FileCell fc, string kind, char dec, out double value, out string error)
        {
            value = 0;
            error = null;
            switch (fc.Type)
            {
                // Spreadsheet error and formula cells never give a value.
                case "error": error = "excel"; return false;
                case "formula": error = "formula"; return false;
                // A boolean cell is 1 only for the text "1"; any other text is 0.
                case "bool": value = fc.Text == "1" ? 1 : 0; return true;
                // Only number cells go on to the invariant parse below; text cells return from the
                // default branch.
                case "number": if (fc.DateStyle) { error = "date-style"; return false; } break; // a date, not a number
                default:
                {
                    CellRead c = CellText.Read(fc.Text, kind, dec);
                    if (c.Ok && c.Relative == null) { value = c.Value; return true; }
                    error = c.Error ?? "notnum";
                    // A relative expression is not a plain value here: it fails as "notnum", as do
                    // "rel:" errors.
                    if (error.StartsWith("rel:", StringComparison.Ordinal)) error = "notnum";
                    return false;
                }
            }
            if (!double.TryParse(fc.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) || double.IsNaN(d) || double.IsInfinity(d)) { error = "notnum"; return false; }
            // A percent-formatted number is allowed only in a percent column: 0.25 becomes 25.
            if (fc.Percent) { if (kind != "percent") { error = "percent"; return false; } d *= 100.0; }
            d = CellText.Denoise(d, kind);
            // After denoising, integer columns need a whole number (3.5 fails with "E06.int"), and
            // boolean columns need 0 or 1.
            if (kind == "int" && d != Math.Floor(d)) { error = "E06.int"; return false; }
            if (kind == "bool" && d != 0 && d != 1) { error = "notnum"; return false; }
            value = d;
            return true;
        }

        /// <summary>The game's value at the time the file was made: from that build's snapshot, otherwise from the twin column «game», otherwise null.</summary>
        private static double? GameThen(TableCell cell, Record rec, string build, string now16, Mapped m, NumberSet thenSet, char dec, TableFile file, int row, int twinCol)
        {
            // With the same build, or an unknown one, the current game value is the value from
            // that time.
            if (build == null || now16 == null || build == now16) return cell.GameDisplay;
            if (thenSet != null)
            {
                // The snapshot key is the cell path joined with slashes, for example ["a","b"]
                // gives "/a/b".
                string key = "/" + string.Join("/", cell.Path.ToArray());
                if (m != null && m.Key.Path.Exists(s => s.Type == "anchor"))
                {
                    // Anchored segments can point to different list indexes in the old build, so
                    // the path is remapped through the old snapshot's anchors.
                    string old = OldPath(thenSet.AnchorsOf(cell.Target.Ref), m.Key.Path, cell.Path);
                    if (old != null) key = old;
                }
                string snap = thenSet.Value(cell.Target.Ref, key);
                if (snap != null) return cell.Display(snap);
            }
            // The fallback reads the twin "game" column in the same file row; a missing or
            // unparsable twin gives null.
            if (twinCol >= 0) { FileCell twin = file.At(row, twinCol); if (twin != null && !twin.IsEmpty && TryValue(twin, cell.Kind, dec, out double tv, out _)) return tv; }
            return null;
        }

        /// <summary>A path in the old snapshot: each anchor part is looked up by the anchor's value among the index nodes.</summary>
        public static string OldPath(Dictionary<string, string> anchors, IList<KeySegment> segs, IList<string> current)
        {
            // Every key segment must line up with one part of the current path.
            if (anchors == null || segs.Count != current.Count) return null;
            string path = "";
            for (int i = 0; i < segs.Count; i++)
            {
                KeySegment seg = segs[i];
                // Ordinary segments copy the current part; path is built up so that each anchor is
                // searched under its parent.
                if (seg.Type != "anchor") { path += "/" + current[i]; continue; }
                // The anchor value is percent-escaped for %, & and = so that it compares with the
                // stored "key=value" form.
                string want = seg.AnchorKey + "=" + seg.AnchorValue.Replace("%", "%25").Replace("&", "%26").Replace("=", "%3D");
                var hits = new List<KeyValuePair<int, string>>();
                foreach (var kv in anchors)
                {
                    int slash = kv.Key.LastIndexOf('/');
                    if (slash < 0 || kv.Key.Substring(0, slash) != path) continue;
                    string last = kv.Key.Substring(slash + 1);
                    if (!GameIndex.IsIndexKey(last)) continue;
                    // The last part of the key, without its first and last characters, must be a
                    // non-negative integer; it orders the hits.
                    if (!int.TryParse(last.Substring(1, last.Length - 2), NumberStyles.None, CultureInfo.InvariantCulture, out int n)) continue;
                    string[] parts = kv.Value.Split('&');
                    string first = null; foreach (string p in parts) if (p.Length > 0) { first = p; break; }
                    // Only the first non-empty &-separated pair of an anchor node identifies it.
                    if (first != want) continue;
                    hits.Add(new KeyValuePair<int, string>(n, kv.Key));
                }
                hits.Sort((a, b) => a.Key.CompareTo(b.Key));
                int want0 = seg.Occurrence == 0 ? 0 : seg.Occurrence - 1;
                // Occurrence 0 requires exactly one hit; occurrence k takes the k-th hit by index,
                // and too few hits give null.
                if ((seg.Occurrence == 0 && hits.Count != 1) || want0 >= hits.Count) return null;
                // The matched anchor key already holds the full path, so it replaces the prefix
                // built so far.
                path = hits[want0].Value;
            }
            return path;
        }

        /// <summary>The file's decimal separator: by the unambiguous cells, then by the metadata, then by the field separator.</summary>
        private static char InferDecimal(TableFile file, List<Mapped> mapped, Dictionary<string, string> meta, TablePlan plan)
        {
            int comma = 0, dot = 0;
            for (int r = 1; r < file.Rows.Count; r++)
                foreach (Mapped m in mapped)
                {
                    FileCell fc = file.At(r, m.Index);
                    // Month-word dates are skipped so that their dots do not count as decimal
                    // marks.
                    if (fc == null || fc.Type != "text" || string.IsNullOrEmpty(fc.Text) || MonthRx.IsMatch(fc.Text.Trim())) continue;
                    var d = Decisive(fc.Text);
                    if (d == ',') comma++; else if (d == '.') dot++;
                }
            string forFile = Meta.Get(meta, "dec");
            // Ties go to the comma, for example 3 comma cells against 3 dot cells give ','.
            if (comma > 0 && comma >= dot) return ',';
            if (dot > 0 && dot > comma) return '.';
            if (forFile == "," || forFile == ".") return forFile[0];
            // Without any evidence, a field separator other than ',' (for example ';') implies a
            // decimal comma; otherwise, or with no dialect, a dot.
            return file.Dialect != null && file.Dialect.Separator != ',' ? ',' : '.';
        }

        /// <summary>
        /// One accepted header column: its 0-based file index, the parsed key and the table column
        /// it resolves to.
        /// </summary>
        private sealed class Mapped
        {
            public int Index;
            public ColumnKey Key;
            public TableColumn Column;
        }
    }
}
