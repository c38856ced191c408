/*
 * Turns an import plan into localised text. F formats a string resource in uk-UA for "uk" and
 * en-US otherwise. Value, Chip and ChipTone render numbers, flags, percents and the size of a
 * move. ErrorText and Where build an error line, joined by Line, and ChangeLine builds a change
 * line. Text assembles the whole report in a fixed order: errors, guard, conflicts, unsure,
 * changes, then one line of skip counts.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Table
{
    // The plan, in words: a short line for each error and change, and the whole text for the preview and
    // the copy buffer. Code switches on the stable Code, never on the sentence, so changing a wording cannot
    // change a branch.
    public static class TableReport
    {
        /// <summary>
        /// Any language other than "uk" gets en-US; a new CultureInfo is made on every call.
        /// </summary>
        private static CultureInfo C(string lang) { return new CultureInfo(lang == "uk" ? "uk-UA" : "en-US"); }

        /// <summary>
        /// Formatting with that culture lets numeric arguments take the language's own separators.
        /// </summary>
        public static string F(string lang, string key, params object[] args)
        {
            return string.Format(C(lang), Strings.Get(lang, key), args);
        }

        // "1 cell", "5 cells": the count word is chosen by Plural, and the number text comes from NumFmt.
        public static string Count(long n, string forms, string lang)
        {
            // The plural form is picked from the resource's list of forms by the count n.
            return Present.NumFmt.Number(n, lang, 6) + " " + Present.Plural.Pick(lang, n, Strings.Get(lang, forms));
        }

        public static string Value(double? v, TableCell cell, string lang)
        {
            // A missing value shows as an em dash.
            if (v == null) return "—";
            // For a flag, any nonzero value reads as yes.
            if (cell != null && cell.Kind == "bool") return Strings.Get(lang, v.Value != 0 ? "ui.yes" : "ui.no");
            string s = Present.NumFmt.Number(v.Value, lang, 6);
            // A negative value is written with the typographic minus sign.
            if (v.Value < 0) s = "−" + Present.NumFmt.Number(-v.Value, lang, 6);
            // Ukrainian puts a non-breaking space before the percent sign and English none: 12
            // shows as "12 %" and "12%".
            return cell != null && cell.Kind == "percent" ? (lang == "uk" ? s + "\u00A0%" : s + "%") : s;
        }

        public static string ErrorText(PlanError e, string lang)
        {
            // A plan error without a code is reported as "notnum".
            string code = e.Code ?? "notnum", k;
            switch (code)
            {
                case "E06.int": return Strings.Get(lang, "timp.err.whole");
                case "E06.ambiguous": return Strings.Get(lang, "timp.err.ambiguous");
                case "norecord":
                    k = F(lang, "timp.err.norecord", e.Arg);
                    // Arg2 adds a second clause: "nodlc" adds the no-DLC note, and "renamed:X"
                    // adds the renamed note with X.
                    if (e.Arg2 == "nodlc") k += "; " + Strings.Get(lang, "timp.err.nodlc");
                    else if (e.Arg2 != null && e.Arg2.StartsWith("renamed:", StringComparison.Ordinal))
                        k += "; " + F(lang, "timp.err.renamed", e.Arg2.Substring("renamed:".Length));
                    return k;
                case "dupcol":
                {
                    // Arg2 holds two names split by '|'; a missing half shows as "?".
                    string[] parts = (e.Arg2 ?? "?|?").Split('|');
                    return F(lang, "timp.err.dupcol", e.Arg, parts[0], parts.Length > 1 ? parts[1] : "?");
                }
                case "locked":
                    return F(lang, "timp.err.locked", LockText(e.Arg, lang));
                case "relconv":
                {
                    // Strips spaces, leading plus signs and a trailing percent, so " +25% "
                    // becomes "25".
                    string p = (e.Arg ?? "").Trim().TrimStart('+').TrimEnd('%').Trim();
                    return F(lang, "timp.err.relconv", p);
                }
                default:
                {
                    // Anything this table does not name still has a line of its own; never the key as-is.
                    string key = "timp.err." + code, s = Strings.Get(lang, key);
                    // Strings.Get evidently returns the key itself when no text exists. A found
                    // text takes Arg only if it has a {0} slot; a missing one falls back to the
                    // notnum wording.
                    return s != key ? (s.IndexOf("{0}", StringComparison.Ordinal) >= 0 ? F(lang, key, e.Arg ?? "") : s)
                                    : F(lang, "timp.err.notnum", e.Arg ?? "");
                }
            }
        }

        public static string LockText(string why, string lang)
        {
            if (why == null) return Strings.Get(lang, "ui.lock.kind");
            // A "gate:" reason passes the rest into the gate wording. A null or unrecognised
            // reason gets the generic lock text.
            return why.StartsWith("gate:", StringComparison.Ordinal) ? F(lang, "off.reason.gate", why.Substring(5))
                : why == "index-root" ? Strings.Get(lang, "ui.lock.indexroot")
                : why == "duplicate-root" ? Strings.Get(lang, "ui.lock.duplicate")
                : Strings.Get(lang, "ui.lock.kind");
        }

        // "row 1 (base) · 852 · WEAPON_ASSAULTRIFLE_AK47 · CarryCapacity"
        public static string Where(PlanError e, string lang)
        {
            StringBuilder w = new StringBuilder();
            // Only one position is shown: file row with column, else file row, else paste row.
            if (e.FileRow > 0 && e.FileCol != null) w.Append(F(lang, "timp.at", e.FileRow, e.FileCol));
            else if (e.FileRow > 0) w.Append(F(lang, "timp.at.row", e.FileRow));
            else if (e.PasteRow > 0) w.Append(F(lang, "timp.at.paste", e.PasteRow));
            // A known row's localised name is preferred over the stored record name, and the
            // column label over the stored label.
            string who = e.Row != null ? e.Row.Name(lang) : e.RecordName;
            string col = e.Column != null ? e.Column.Label(lang) : e.ColumnLabel;
            if (!string.IsNullOrEmpty(who)) w.Append((w.Length > 0 ? " · " : "") + who);
            if (!string.IsNullOrEmpty(col)) w.Append(" · " + col);
            return w.ToString();
        }

        public static string Line(PlanError e, string lang)
        {
            string where = Where(e, lang);
            // The colon appears only when there is a position or name to put before it.
            return (where.Length > 0 ? where + ": " : "") + ErrorText(e, lang);
        }

        // "WEAPON_ASSAULTRIFLE_AK47 · CarryCapacity   5 → 7.5   +50%"
        public static string ChangeLine(PlanCell c, string lang)
        {
            // Without a known row or column, the target's key and the cell path joined by "/"
            // stand in.
            string where = (c.Row != null ? c.Row.Name(lang) : c.Cell.Target.Key) + " · " + (c.Column != null ? c.Column.Label(lang) : string.Join("/", c.Cell.Path.ToArray()));
            string mid;
            switch (c.Group)
            {
                case "guard":
                    // A guard line shows the game value then, the game value now, and the new
                    // value.
                    mid = F(lang, "timp.guard.row", Value(c.GameThen, c.Cell, lang), Value(c.GameNow, c.Cell, lang), Value(c.New, c.Cell, lang));
                    break;
                case "conflict":
                    // A conflict line shows the new value, the current one and the base.
                    mid = F(lang, "timp.conflict.row", Value(c.New, c.Cell, lang), Value(c.Current, c.Cell, lang), Value(c.Base, c.Cell, lang));
                    break;
                default:
                    mid = Value(c.Current, c.Cell, lang) + " → " + Value(c.New, c.Cell, lang);
                    break;
            }
            // The chip measures Current → New. Guard rows, or rows without Current, measure from
            // GameNow instead. With neither there is no chip.
            string chip = c.Current != null && c.Group != "guard" ? Present.Diff.Text(c.Current.Value, c.New, lang)
                        : (c.GameNow != null ? Present.Diff.Text(c.GameNow.Value, c.New, lang) : null);
            return where + "   " + mid + (chip != null ? "   " + chip : "");
        }

        // The tone of a `cur → nv` move: "bad" when the value drops to zero, flips its sign, or grows or
        // shrinks by a factor of two or more; "caution" when it starts from zero or moves by a quarter or
        // more; otherwise "neutral".
        public static string ChipTone(double cur, double nv)
        {
            // With cur 4: 0 or −1 is bad, 8 or 2 (factor 2 or ½) is bad, 5 (a 25% move) is
            // caution, 4.5 is neutral. Any move from 0 is caution.
            if (cur == nv) return "neutral";
            if ((cur != 0 && nv == 0) || (cur > 0 && nv < 0) || (cur < 0 && nv > 0)) return "bad";
            if (cur == 0) return "caution";
            double f = Math.Abs(nv / cur);
            if (f >= 2.0 || f <= 0.5) return "bad";
            return Math.Abs(nv - cur) / Math.Abs(cur) >= 0.25 ? "caution" : "neutral";
        }

        // The change as a short text, or null for a flag or an unchanged percent. A percent is named in
        // percentage points with two fraction digits and an explicit sign.
        public static string Chip(double cur, double nv, TableCell cell, string lang)
        {
            // From 10 to 12.5 a percent gives "+" then 2.5 formatted with two fraction digits, a
            // non-breaking space and the points word.
            if (cell != null && cell.Kind == "bool") return null;
            if (cell != null && cell.Kind == "percent")
            {
                double pts = nv - cur;
                if (pts == 0) return null;
                string d = Present.NumFmt.Number(Math.Abs(pts), lang, 2);
                return (pts > 0 ? "+" : "−") + d + "\u00A0" + Strings.Get(lang, "timp.pp");
            }
            return Present.Diff.Text(cur, nv, lang);
        }

        /// <summary>
        /// Returns an empty string when nothing was skipped, which is how Text leaves out the
        /// skipped section.
        /// </summary>
        public static string SkipLines(TablePlan p, string lang)
        {
            var L = new System.Collections.Generic.List<string>();
            if (p.SkippedNoKey.Count > 0) L.Add(F(lang, "timp.skip.nokey", string.Join(", ", p.SkippedNoKey)));
            for (int i = 0; i < p.SkippedUnknown.Count; i++)
            {
                if (i < p.SkippedUnknownAt.Count)
                {
                    // An entry splits at its first '|' into place and name, matched to
                    // SkippedUnknown by position. Without a name part, the SkippedUnknown name is
                    // used.
                    string[] q = p.SkippedUnknownAt[i].Split(new char[] { '|' }, 2);
                    L.Add(F(lang, "timp.skip.unknown.at", q[0], q.Length > 1 ? q[1] : p.SkippedUnknown[i]));
                }
                else L.Add(F(lang, "timp.skip.unknown", p.SkippedUnknown[i]));
            }
            if (p.SkippedBlank > 0) L.Add(F(lang, "timp.skip.blank", p.SkippedBlank));
            if (p.SkippedReadonly > 0) L.Add(F(lang, "timp.skip.readonly", p.SkippedReadonly));
            if (p.DupSame > 0) L.Add(F(lang, "timp.skip.dupsame", p.DupSame));
            if (p.SkippedLocked > 0) L.Add(F(lang, "timp.skip.locked", p.SkippedLocked));
            if (p.SkippedMissing > 0) L.Add(F(lang, "timp.skip.missing", p.SkippedMissing));
            if (p.SkippedCut > 0) L.Add(F(lang, "tbl.paste.cut", p.SkippedCut));
            if (p.SkippedDefault > 0) L.Add(F(lang, "timp.skip.default", p.SkippedDefault));
            return string.Join(" · ", L.ToArray());
        }

        // The preview box and the copy buffer, both.
        public static string Text(TablePlan p, string lang)
        {
            StringBuilder s = new StringBuilder();
            s.AppendLine(Strings.Get(lang, "timp.title"));
            if (p.FileName != null) s.AppendLine(p.FileName);
            s.AppendLine(F(lang, "timp.sum", Count(p.ApplyCount, "ui.forms.cell", lang), Count(p.RecordCount, "ui.forms.recordloc", lang), p.Errors.Count, p.SkippedTotal));
            // Pairs of heading suffix and group code. The null code marks the errors group, which
            // reads p.Errors, not InGroup, and this order is the report's order.
            object[][] gs = new object[][] { new object[] { "errors", null }, new object[] { "guard", "guard" }, new object[] { "conflicts", "conflict" }, new object[] { "unsure", "unsure" }, new object[] { "changes", "change" } };
            foreach (object[] g in gs)
            {
                if ((string)g[1] == null)
                {
                    if (p.Errors.Count > 0)
                    {
                        s.AppendLine();
                        s.AppendLine(Strings.Get(lang, "timp.g." + (string)g[0]) + " · " + p.Errors.Count.ToString(CultureInfo.InvariantCulture));
                        foreach (PlanError e in p.Errors) s.AppendLine("  " + Line(e, lang));
                    }
                    continue;
                }
                var rows = p.InGroup((string)g[1]).ToList();
                // A group with no rows is left out together with its heading.
                if (rows.Count == 0) continue;
                s.AppendLine();
                s.AppendLine(Strings.Get(lang, "timp.g." + (string)g[0]) + " · " + rows.Count.ToString(CultureInfo.InvariantCulture));
                foreach (PlanCell c in rows) s.AppendLine("  " + ChangeLine(c, lang));
            }
            string skips = SkipLines(p, lang);
            if (skips.Length > 0)
            {
                s.AppendLine();
                s.AppendLine(Strings.Get(lang, "timp.g.skipped"));
                s.AppendLine("  " + skips);
            }
            return s.ToString();
        }
    }
}
