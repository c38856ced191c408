/*
 * Builds the plain-text summary of a check. It writes a header, then the game version with at most
 * the first 16 characters of the build key, then the mod title and version. Next come one line on
 * what the log showed and one numbered line per row with its value, answer and, for a No, how the
 * reported value matched. The finished text passes through Redactor.Clean before it is returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Text;
using Z = ZoneModStudio.Core.Text.Strings;

namespace ZoneModStudio.Core.Check
{
    // The text brought back: short, one answer per line, and redacted.
    public static class CheckReport
    {
        public static string Text(CheckPlan plan, IList<CheckRow> rows, string title, string projectVersion,
                                  LogCheckResult log, string lang, bool technical, Func<CheckRow, string> rowName)
        {
            var sb = new StringBuilder();
            sb.Append("Zone Mod Studio ").Append("0.2.3-beta").Append(" · ")
              .Append(Z.Get(lang, "check.report.title")).Append('\n');
            sb.Append(Z.Get(lang, "check.report.game")).Append(": ").Append(projectVersion ?? "?");
            if (plan.BuildKey != null) sb.Append(" · ").Append(plan.BuildKey.Substring(0, Math.Min(16, plan.BuildKey.Length)));
            sb.Append('\n');
            sb.Append(Z.Get(lang, "check.report.mod")).Append(": ").Append(title)
              .Append(plan.ModVersion != null ? " (" + plan.ModVersion + ")" : "").Append('\n');
            string line;
            var m = log == null ? null : log.Mod(plan.PakFile);
            // The log line is chosen in order: no log or a missing one, mounted in a session newer
            // than the install with its start in local time, an older session, otherwise not
            // mounted; a mounted mod with an older session reports as older.
            if (log == null || log.State == "missing") line = Z.Get(lang, "check.report.log.none");
            else if (m != null && m.Status == "mounted" && !m.OlderThanInstall)
                line = Z.Get(lang, "check.report.log.mounted")
                       + (log.SessionStartUtc.HasValue ? " (" + log.SessionStartUtc.Value.ToLocalTime().ToString("dd.MM HH:mm", CultureInfo.InvariantCulture) + ")" : "");
            else if (m != null && m.OlderThanInstall) line = Z.Get(lang, "check.report.log.older");
            else line = Z.Get(lang, "check.report.log.notmounted");
            sb.Append(Z.Get(lang, "check.report.log")).Append(": ").Append(line).Append('\n');
            int n = 0;
            foreach (var r in rows)
            {
                n++;
                // Rows without a field definition fall back to their record path joined with '/'.
                var label = r.Def == null ? string.Join("/", r.Main.Path.ToArray()) : r.Def.Label(lang);
                sb.Append(n).Append(". ").Append(rowName == null ? "" : rowName(r)).Append(" · ").Append(label)
                  .Append(": ").Append(CheckTexts.Shown(r.Def, r.Main.Value, lang));
                if (technical && r.Main.Record != null)
                    sb.Append(" [").Append(r.Main.Record.Key).Append(']');
                // A null answer is read through the check.answer.none key.
                sb.Append(" — ").Append(Z.Get(lang, "check.answer." + (r.Answer ?? "none")));
                if (r.Answer == "no" && r.Seen != null)
                {
                    string other;
                    var sm = CheckDiagnosis.SeenMatch(r, out other);
                    sb.Append("; ").Append(Z.Get(lang, "check.report.seen")).Append(": ");
                    // A null SeenMatch, meaning the reported value wasn't a number, is shown as
                    // neither.
                    sb.Append(sm == "other"
                        ? string.Format(CultureInfo.InvariantCulture, Z.Get(lang, "check.report.seen.other"), other)
                        : Z.Get(lang, "check.report.seen." + (sm ?? "neither")));
                }
                sb.Append('\n');
            }
            return Redactor.Clean(sb.ToString());
        }
    }
}
