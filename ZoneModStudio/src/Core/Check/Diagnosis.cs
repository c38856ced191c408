using System;
using System.Collections.Generic;
using System.Globalization;
using ZoneModStudio.Core.Install;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Check
{
    /// <summary>
    /// One diagnosis line. Pattern ids are stable; callers key on them, not on the wording.
    /// </summary>
    public sealed class DiagnosisLine
    {
        public string Pattern;            // P1 … P10
        public string Tone;               // good | caution | bad | info
        public string Key;                // string-table key
        public string[] Args = new string[0];
        public readonly List<string> Reasons = new List<string>();
        public readonly List<string> Actions = new List<string>();   // field | mods | settings | log | report | step2
        public CheckRow Row;              // the row behind the diagnosis, if any
        public string Family;             // section index when the line is about a section
        public string Section;            // the section of an unanswered guess
    }

    public sealed class DiagnosisInput
    {
        public bool StartConfirmed;
        public LogCheckResult Log;               // null when unread
        public string PakFile;                   // the reader's truth when a log exists
        public Func<CheckRow, string> RowName;   // the row's in-game name
        public Func<string, string> FamilyName;  // a section index's in-game name
        public string Lang;
    }

    /// <summary>
    /// The diagnosis rules. The all-good line comes first, then each "no" row's own line,
    /// then the mod-wide lines, then one line per section left with unverified guesses.
    /// </summary>
    public static class CheckDiagnosis
    {
        /// <summary>
        /// Tolerance is relative to b with a floor of 1e-6. For b = 1000 two values match within
        /// 0.001, and for b = 0 within 1e-6.
        /// </summary>
        private static bool Near(double a, double b)
        {
            return Math.Abs(a - b) <= Math.Max(1e-6, Math.Abs(b) * 1e-6);
        }

        /// <summary>Whose value the "I still see" number matches, for the report line.</summary>
        public static string SeenMatch(CheckRow r, out string otherMod)
        {
            // Returns null when nothing was typed or the text is not a number in invariant
            // culture. The report then prints it as "neither".
            otherMod = null;
            double seen;
            if (r.Seen == null || !double.TryParse(r.Seen, NumberStyles.Float,
                CultureInfo.InvariantCulture, out seen)) return null;
            var vanilla = CheckTexts.Display(r.Def, r.Main.Vanilla);
            var ours = CheckTexts.Display(r.Def, r.Main.Value);
            // Other mods are tried first, so a mod whose value equals the vanilla or new value is
            // still named as the source.
            foreach (var o in r.OtherMods)
            {
                // Entries have the form "mod=value". The split is at the last '=', so a mod name
                // may itself contain '='.
                var i = o.LastIndexOf('=');
                var v = CheckTexts.Display(r.Def, o.Substring(i + 1));
                if (v != null && Near(seen, v.Value)) { otherMod = o.Substring(0, i); return "other"; }
            }
            // Original is tested before new, so a setting whose new value equals vanilla reads as
            // "original".
            if (vanilla != null && Near(seen, vanilla.Value)) return "original";
            if (ours != null && Near(seen, ours.Value)) return "new";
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
                if (r.Answer == "yes") yes.Add(r);
                else if (r.Answer == "no") no.Add(r);
                else if (r.Answer == "unknown") unknown.Add(r);
            }
            // Rows whose answer is anything other than yes, no or unknown are ignored. With none
            // of those there are no lines, not even P10.
            if (yes.Count + no.Count + unknown.Count == 0) return lines;

            // Rule 1 — every checked setting sees the new values.
            if (no.Count == 0 && yes.Count > 0)
                lines.Add(new DiagnosisLine { Pattern = "P1", Tone = "good", Key = "check.p1" });

            // Row-level rules — whose value the "I still see" number of a "no" row matches.
            var firstAfter = new List<CheckRow>();
            foreach (var r in no)
            {
                var dark = SeenMatch(r, out var who);
                // Any "no" that got its own P7, P8 or P9 line is excluded from Rule 2. A seen
                // value matching the new value, or a missing one, gets no row line and is left to
                // Rule 2.
                if (dark == "other" || dark == "original" || dark == "neither") firstAfter.Add(r);
                // Without a RowName delegate the row name argument is empty rather than null.
                var shown = input.RowName == null ? "" : input.RowName(r);
                if (dark == "other")
                {
                    // "I still see" holds another mod's value.
                    lines.Add(new DiagnosisLine
                    {
                        Pattern = "P7", Tone = "caution", Key = "check.p7", Row = r,
                        Args = new[] { shown, who, CheckTexts.Shown(r.Def, r.Seen, input.Lang) },
                        Actions = { "mods" }
                    });
                    // P7 stands alone. Another mod's value explains the row, so no reasons are
                    // added.
                    continue;
                }
                if (dark == "original")
                {
                    var d = new DiagnosisLine
                    {
                        Pattern = "P8", Tone = "caution", Key = "check.p8", Row = r,
                        Args = new[] { shown, CheckTexts.Shown(r.Def, r.Seen, input.Lang) }
                    };
                    // The rule note, when there is one, comes before the generic reasons.
                    var note = CheckTexts.RuleKey(r, input.Lang);
                    if (note != null) d.Reasons.Add(note);
                    // A "yes" elsewhere shows the mod loaded, so the fallback reason is "look
                    // again" rather than "restart".
                    Reasons(d, r, input, yes.Count > 0);
                    d.Actions.Add("field");
                    lines.Add(d);
                    continue;
                }
                if (dark == "neither")
                {
                    // A third value: a mod Studio cannot see, or a file that never loaded.
                    lines.Add(new DiagnosisLine
                    {
                        Pattern = "P9", Tone = "caution", Key = "check.p9", Row = r,
                        Args = new[] { shown, CheckTexts.Shown(r.Def, r.Seen, input.Lang) },
                        Actions = { "field" }
                    });
                }
            }

            // Rules 3 to 6 — only "no" answers, none seen changed.
            if (no.Count > 0 && yes.Count == 0)
            {
                // mine stays null when the log was not read or the pak file name is unknown. Both
                // lead to P4 below, unless P3 applies first.
                LogModResult mine = input.Log == null || input.PakFile == null ? null
                    : input.Log.Mod(input.PakFile);
                bool older = mine != null && mine.OlderThanInstall;
                // The log can only be asked once the mod had a chance to mount: a restart
                // after the last change is itself the fix, whatever the log still said.
                if (!input.StartConfirmed || older)
                    lines.Add(new DiagnosisLine { Pattern = "P3", Tone = "caution", Key = "check.p3",
                        Actions = { "step2" } });
                else if (input.Log == null || input.Log.State != "ok" || mine == null)
                    lines.Add(new DiagnosisLine { Pattern = "P4", Tone = "info", Key = "check.p4",
                        Actions = { "log" } });
                else if (mine.Status == "mounted")
                    lines.Add(new DiagnosisLine { Pattern = "P6", Tone = "bad", Key = "check.p6",
                        Actions = { "report" } });
                else
                    lines.Add(new DiagnosisLine { Pattern = "P5", Tone = "bad", Key = "check.p5",
                        Reasons = { "check.p5.r1", "check.p5.r2", "check.p5.r3" },
                        Actions = { "settings", "mods" } });
            }
            else if (no.Count > 0)
            {
                // Rule 2 — the first remaining "no" of each section, beside at least one "yes".
                var done = new List<string>();
                foreach (var r in no)
                {
                    // Rows already given a P7, P8 or P9 line are not repeated here.
                    if (firstAfter.Contains(r)) continue;
                    // A null family is deduplicated as "". The section argument still receives the
                    // null.
                    var fam = r.Family ?? "";
                    if (done.Contains(fam)) continue;
                    done.Add(fam);
                    var section = input.FamilyName == null ? r.Family : input.FamilyName(r.Family);
                    string savedName = null;
                    // Naming the first "yes" from a different section shows that other sections
                    // changed. With none, the ".same" key is used and the second argument is
                    // empty.
                    foreach (var y in yes) if (y.Family != r.Family)
                        { savedName = input.FamilyName == null ? y.Family : input.FamilyName(y.Family); break; }
                    var d = new DiagnosisLine
                    {
                        Pattern = "P2", Tone = "caution", Row = r, Family = r.Family,
                        Key = savedName != null ? "check.p2" : "check.p2.same",
                        Args = new[] { section, savedName ?? "" }
                    };
                    // Rule 2 only runs beside a "yes", so the mod is known to have mounted.
                    Reasons(d, r, input, true);
                    d.Actions.Add("field");
                    d.Actions.Add("mods");
                    lines.Add(d);
                }
            }

            // Unverified guesses — one line per section where nothing was answered yes or no.
            var done2 = new List<string>();
            foreach (var r in unknown)
            {
                bool answered = false;
                // A section counts as answered if any row with the same VisibleWhen, in any
                // section, was answered yes or no.
                foreach (var o in rows)
                    answered |= o.VisibleWhen == r.VisibleWhen
                        && (o.Answer == "yes" || o.Answer == "no");
                if (answered || done2.Contains(r.VisibleWhen)) continue;
                // At most one P10 line per VisibleWhen value. The string-table key is built from
                // that value.
                done2.Add(r.VisibleWhen);
                lines.Add(new DiagnosisLine
                {
                    Pattern = "P10", Tone = "info", Key = "check.p10." + r.VisibleWhen,
                    Section = r.VisibleWhen
                });
            }
            return lines;
        }

        /// <summary>Why-it-did-not-change reasons for a row — copied list, tag, other mod.
        ///  Several can apply at once; with none, the row is to be looked at again or the
        ///  game restarted.</summary>
        private static void Reasons(DiagnosisLine d, CheckRow r, DiagnosisInput input, bool mounted)
        {
            // Reasons are cumulative. The lookagain or restart fallback is added only when no
            // specific reason applies.
            if (r.WontChange.Count > 0) d.Reasons.Add("check.reason.copy");
            if (r.Tagged) d.Reasons.Add("check.reason.experimental");
            if (r.OtherMods.Count > 0) d.Reasons.Add("check.reason.othermod");
            if (d.Reasons.Count == 0)
                d.Reasons.Add(mounted ? "check.reason.lookagain" : "check.reason.restart");
        }
    }
}
