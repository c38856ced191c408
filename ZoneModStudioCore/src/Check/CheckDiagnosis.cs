/*
 * Turns the player's yes/no/unknown answers about each changed value into an ordered list of
 * diagnosis lines, each with a pattern code, tone, text key, arguments, reasons and actions. Run
 * sorts rows by answer and gives each No row whose reported value can be matched its own line. It
 * then adds one overall verdict, based on whether any Yes exists and on the log result in
 * DiagnosisInput. Last, it flags sections the user left unanswered. SeenMatch is shared with the
 * report text, so both describe a reported value the same way.
 */
using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Check
{
    /// <summary>
    /// Context for one diagnosis run; either name callback may be null, in which case rows get an
    /// empty name and families show their raw key.
    /// </summary>
    public sealed class DiagnosisInput
    {
        public string Lang = "uk";
        /// <summary>
        /// When false, an all-No result gets the launch-again verdict (P3) before the log is even
        /// looked at.
        /// </summary>
        public bool StartConfirmed;
        public LogCheckResult Log;
        public string PakFile;
        public Func<string, string> FamilyName;     // label of a pak family
        public Func<CheckRow, string> RowName;      // takes the display name
    }

    public static class CheckDiagnosis
    {
        /// <summary>
        /// Equality with a tolerance of one millionth of b, floored at 1e-6: for b = 1000 values
        /// within 0.001 match, for b = 0.5 only within 0.000001.
        /// </summary>
        static bool Near(double a, double b)
        {
            return Math.Abs(a - b) <= Math.Max(1e-6, Math.Abs(b) * 1e-6);
        }

        // "original" | "new" | "other" | "neither" — what the player saw.
        public static string SeenMatch(CheckRow r, out string otherMod)
        {
            otherMod = null;
            double s;
            // Returns null when nothing usable was reported; parsing uses the invariant culture,
            // so "1.5" parses but "1,5" doesn't.
            if (r.Seen == null || !double.TryParse(r.Seen, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out s))
                return null;
            var og = CheckTexts.Display(r.Def, r.Main.Vanilla);
            var nw = CheckTexts.Display(r.Def, r.Main.Value);
            // Other mods are tested first, so a value equal to both another mod's value and the
            // original is put down to the other mod; each entry is split at its last '=' into mod
            // name and value.
            foreach (var o in r.OtherMods)
            {
                var eq = o.LastIndexOf('=');
                var ov = CheckTexts.Display(r.Def, o.Substring(eq + 1));
                if (ov.HasValue && Near(s, ov.Value)) { otherMod = o.Substring(0, eq); return "other"; }
            }
            // Original is tested before new, so when the two are equal the result is "original".
            if (og.HasValue && Near(s, og.Value)) return "original";
            if (nw.HasValue && Near(s, nw.Value)) return "new";
            return "neither";
        }

        public static List<DiagnosisLine> Run(IList<CheckRow> rows, DiagnosisInput input)
        {
            var lines = new List<DiagnosisLine>();
            var yes = new List<CheckRow>();
            var no = new List<CheckRow>();
            var unknown = new List<CheckRow>();
            foreach (var r in rows)
            {
                // Rows with any other answer, such as null, go into no bucket.
                if (r.Answer == "yes") yes.Add(r);
                else if (r.Answer == "no") no.Add(r);
                else if (r.Answer == "unknown") unknown.Add(r);
            }
            // With no answered row there is nothing to diagnose, so an empty list is returned,
            // without even P10 lines.
            if (yes.Count + no.Count + unknown.Count == 0) return lines;

            // P1 — every change checked out: nothing to fix.
            if (no.Count == 0 && yes.Count > 0)
                lines.Add(new DiagnosisLine { Pattern = "P1", Tone = "good", Key = "check.p1" });

            // No rows already explained by their own P7, P8 or P9 line, which the mixed case below
            // skips; rows matching the new value, or with no usable value, aren't added.
            var said = new List<CheckRow>();
            foreach (var r in no)
            {
                string other;
                var sm = SeenMatch(r, out other);
                if (sm == "other" || sm == "original" || sm == "neither")
                    said.Add(r);
                var rn = input.RowName == null ? "" : input.RowName(r);
                if (sm == "other")
                {
                    var d = new DiagnosisLine { Pattern = "P7", Tone = "caution", Key = "check.p7", Row = r,
                        Args = new[] { rn, other, CheckTexts.Shown(r.Def, r.Seen, input.Lang) } };
                    d.Actions.Add("mods");
                    lines.Add(d);
                }
                else if (sm == "original")
                {
                    var d = new DiagnosisLine { Pattern = "P8", Tone = "caution", Key = "check.p8", Row = r,
                        Args = new[] { rn, CheckTexts.Shown(r.Def, r.Seen, input.Lang) } };
                    var rule = CheckTexts.RuleKey(r, input.Lang);
                    if (rule != null) d.Reasons.Add(rule);
                    Reasons(d, r, input, yes.Count > 0);
                    d.Actions.Add("field");
                    lines.Add(d);
                }
                else if (sm == "neither")
                {
                    var d = new DiagnosisLine { Pattern = "P9", Tone = "caution", Key = "check.p9", Row = r,
                        Args = new[] { rn, CheckTexts.Shown(r.Def, r.Seen, input.Lang) } };
                    d.Actions.Add("field");
                    lines.Add(d);
                }
            }
            // Every answer is No: the verdict is picked in order: not launched or log older than
            // the install, then no readable log or no entry for this pak, then mounted, else not
            // mounted.
            if (no.Count > 0 && yes.Count == 0)
            {
                var m = input.Log == null || input.PakFile == null ? null : input.Log.Mod(input.PakFile);
                var older = m != null && m.OlderThanInstall;
                if (!input.StartConfirmed || older)
                    // P3 — no session you launched after the change.
                    lines.Add(new DiagnosisLine { Pattern = "P3", Tone = "caution", Key = "check.p3", Actions = { "step2" } });
                else if (input.Log == null || input.Log.State != "ok" || m == null)
                    // P4 — no log to read.
                    lines.Add(new DiagnosisLine { Pattern = "P4", Tone = "info", Key = "check.p4", Actions = { "log" } });
                else if (m.Status == "mounted")
                    // P6 — the mod was mounted, and the game still doesn't show the change.
                    lines.Add(new DiagnosisLine { Pattern = "P6", Tone = "bad", Key = "check.p6", Actions = { "report" } });
                else
                    // P5 — the log doesn't show the mod mounted.
                    lines.Add(new DiagnosisLine { Pattern = "P5", Tone = "bad", Key = "check.p5",
                        Reasons = { "check.p5.r1", "check.p5.r2", "check.p5.r3" },
                        Actions = { "settings", "mods" } });
            }
            else if (no.Count > 0)
            {
                // Some Yes and some No: one P2 line per family among the remaining No rows; a null
                // family counts as the empty key, so all such rows share one line.
                var done = new List<string>();
                foreach (var r in no)
                {
                    if (said.Contains(r)) continue;     // named on its own, above
                    if (done.Contains(r.Family ?? "")) continue;
                    done.Add(r.Family ?? "");
                    var fam = input.FamilyName == null ? r.Family : input.FamilyName(r.Family);
                    // A family of another answered Yes.
                    string other = null;
                    // Takes the first Yes row of a different family; when every Yes shares this
                    // family, the .same text key is used.
                    foreach (var y in yes)
                        if (y.Family != r.Family) { other = input.FamilyName == null ? y.Family : input.FamilyName(y.Family); break; }
                    var d = new DiagnosisLine { Pattern = "P2", Tone = "caution",
                        Key = other != null ? "check.p2" : "check.p2.same", Row = r, Family = r.Family,
                        Args = new[] { fam, other ?? "" } };
                    Reasons(d, r, input, true);
                    d.Actions.Add("field");
                    d.Actions.Add("mods");
                    lines.Add(d);
                }
            }
            // P10 — a section the user stepped over.
            var unansweredFams = new List<string>();
            // One P10 line per VisibleWhen section whose rows are all unknown; a single yes or no
            // in the section, or a line already added for it, suppresses it.
            foreach (var r in unknown)
            {
                var any = false;
                foreach (var y in rows) any |= y.VisibleWhen == r.VisibleWhen && (y.Answer == "yes" || y.Answer == "no");
                if (any || unansweredFams.Contains(r.VisibleWhen)) continue;
                unansweredFams.Add(r.VisibleWhen);
                lines.Add(new DiagnosisLine { Pattern = "P10", Tone = "info", Key = "check.p10." + r.VisibleWhen, Section = r.VisibleWhen });
            }
            return lines;
        }

        /// <summary>
        /// Adds one reason per cause found on the row; only when none applies does it fall back to
        /// look-again if the mod is taken as mounted, else restart. P8 passes whether any Yes
        /// exists, P2 always passes true.
        /// </summary>
        static void Reasons(DiagnosisLine d, CheckRow r, DiagnosisInput input, bool mounted)
        {
            if (r.WontChange.Count > 0) d.Reasons.Add("check.reason.copy");
            if (r.Tagged) d.Reasons.Add("check.reason.experimental");
            if (r.OtherMods.Count > 0) d.Reasons.Add("check.reason.othermod");
            if (d.Reasons.Count == 0)
                d.Reasons.Add(mounted ? "check.reason.lookagain" : "check.reason.restart");
        }
    }
}
