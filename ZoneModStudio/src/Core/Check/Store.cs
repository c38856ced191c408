/*
 * Keeps each mod's check answers in one JSON tree loaded from checks.json, and turns a plan's rows
 * into a plain-text report. Begin starts or resumes a mod's record for a pak hash. Apply then
 * copies stored answers onto the plan's rows, Answer records a new reply on both the row and the
 * record, and Set writes single fields. Apply, Answer and Set act only on an existing record, and
 * all edits stay in memory until Save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Check
{
    /// <summary>
    /// checks.json in the Studio data folder: one record per mod (keyed by its id), each
    /// the snapshot of one applied pak — pakSha256 and buildKey — carrying the answered
    /// settings and the Step-3 flags. A new pak resets the record, keeping the previous
    /// answers as history.
    /// </summary>
    public sealed class ChecksStore
    {
        public readonly string File;
        /// <summary>
        /// The whole parsed file, which every method edits in place; only Save writes it back.
        /// </summary>
        public readonly JObject Data;

        private ChecksStore(string file, JObject data) { File = file; Data = data; }

        public static ChecksStore Load(string dataRoot)
        {
            string file = Path.Combine(dataRoot, "checks.json");
            JObject data = null;
            // An unparsable file is logged and replaced by an empty store, which overwrites it at
            // the next Save.
            if (System.IO.File.Exists(file))
                try { data = Json.ReadFile(file); }
                catch (Exception e) { Log.Warn("checks.json unreadable, starting fresh: " + e.Message); }
            // A document without the "zms-checks" marker is discarded as well, so other JSON is
            // not edited in place.
            if (data == null || data.Str("format") != "zms-checks")
            {
                data = new JObject();
                data["format"] = "zms-checks";
                data["formatVersion"] = 1;
            }
            // Ensures the "mods" object exists before any record lookup.
            data.Ensure("mods");
            return new ChecksStore(file, data);
        }

        /// <summary>
        /// Apply, Answer and Set do nothing when this gives null, so Begin has to have created the
        /// record first.
        /// </summary>
        public JObject Mod(string id) { return Data.Ensure("mods").Obj(id); }

        /// <summary>
        /// The per-mod record for this plan, reset when the pak changed.
        /// The answers and seen values of the previous build are carried over marked as
        /// previous — history only; the current build starts with nothing checked.
        /// </summary>
        public JObject Begin(string id, CheckPlan plan)
        {
            JObject mods = Data.Ensure("mods");
            var prev = mods.Obj(id);
            // With the same pak hash, the stored record and its answers are returned unchanged, so
            // reopening a check resumes it.
            if (prev != null && prev.Str("pakSha256") == plan.PakSha256) return prev;
            var oldByKey = new Dictionary<string, JObject>(StringComparer.Ordinal);
            // Old answered rows are indexed by valueKey, not key, so an answer survives a rebuild
            // only where the new plan shows the same value. When valueKeys repeat, the later row
            // wins.
            if (prev != null) foreach (JObject o in prev.Arr("rows") ?? new List<object>())
                if (o.Str("valueKey") != null && o.Str("answer") != null)
                    oldByKey[o.Str("valueKey")] = o;
            var rec = new JObject();
            // Every top-level field except the per-build ones is copied across, so mod-wide flags
            // outlive a new pak.
            if (prev != null)
                foreach (string k in prev.Keys)
                    if (k != "rows" && k != "step" && k != "startConfirmed" && k != "log"
                        && k != "doneUtc" && k != "pakSha256" && k != "buildKey" && k != "modVersion")
                        rec[k] = prev[k];
            rec["pakSha256"] = plan.PakSha256;
            rec["buildKey"] = plan.BuildKey;
            rec["modVersion"] = plan.ModVersion;
            rec["step"] = 1;
            rec["startConfirmed"] = null;
            rec["log"] = null;
            var carried = new List<object>();
            foreach (CheckRow r in plan.Rows)
            {
                JObject o;
                // Plan rows with no old answer for their value get no row at all. Carried rows
                // take the new plan's key and are flagged previous.
                if (!oldByKey.TryGetValue(r.ValueKey, out o)) continue;
                var row = new JObject();
                row["key"] = r.Key;
                row["valueKey"] = r.ValueKey;
                row["field"] = r.Def == null ? null : r.Def.Id;
                row["family"] = r.Family;
                row["answer"] = o.Str("answer");
                row["seen"] = o.Str("seen");
                row["utc"] = o.Str("utc");
                row["previous"] = true;
                carried.Add(row);
            }
            rec["rows"] = carried;
            rec["doneUtc"] = null;
            // This replaces the record in memory only.
            mods[id] = rec;
            return rec;
        }

        /// <summary>The current build's state: answers, seen values and times only where
        ///  the stored row names the same value as the plan row.</summary>
        public void Apply(string id, CheckPlan plan)
        {
            JObject rec = Mod(id);
            if (rec == null) return;
            var byKey = new Dictionary<string, JObject>(StringComparer.Ordinal);
            foreach (JObject o in rec.Arr("rows") ?? new List<object>())
                if (o.Str("key") != null) byKey[o.Str("key")] = o;
            foreach (CheckRow r in plan.Rows)
            {
                JObject o;
                // A stored row applies only if it also names the plan row's current valueKey.
                // Otherwise the plan row keeps whatever Answer and Seen it already had.
                if (!byKey.TryGetValue(r.Key, out o) || o.Str("valueKey") != r.ValueKey) continue;
                r.Answer = o.Str("answer");
                r.Seen = o.Str("seen");
                r.Utc = o.Str("utc");
                // Rows carried by Begin also fill PrevAnswer and PrevUtc; Answer clears PrevAnswer
                // again.
                if (o.Bool("previous", false)) { r.PrevAnswer = r.Answer; r.PrevUtc = r.Utc; }
            }
        }

        public void Answer(string id, CheckRow r, string answer, string seen, DateTime utc)
        {
            JObject rec = Mod(id);
            if (rec == null) return;
            var rows = rec.Arr("rows");
            if (rows == null) { rows = new List<object>(); rec["rows"] = rows; }
            JObject o = null;
            // There is no break, so if two rows share a key, the last one is updated.
            foreach (JObject c in rows) if (c.Str("key") == r.Key) o = c;
            if (o == null) { o = new JObject(); o["key"] = r.Key; rows.Add(o); }
            o["valueKey"] = r.ValueKey;
            o["field"] = r.Def == null ? null : r.Def.Id;
            o["family"] = r.Family;
            o["answer"] = answer;
            o["seen"] = seen;
            // The Z is literal and the time is not converted, so callers pass a UTC DateTime.
            o["utc"] = utc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            // Dropping the flag makes this the build's own answer, so a later Apply leaves
            // PrevAnswer unset.
            o.Remove("previous");
            r.Answer = answer; r.Seen = seen;
            r.Utc = (string)o["utc"];
            r.PrevAnswer = null;   // this check's own answer
        }

        /// <summary>A single record field, for the Step-3 and log bookkeeping.</summary>
        public void Set(string id, string key, object value)
        {
            JObject rec = Mod(id);
            if (rec != null) rec[key] = value;
        }

        public void Save()
        {
            // The data goes to a .tmp file beside the target and is swapped in with Replace, or
            // Move on first save, so a failed write leaves the old checks.json whole.
            Directory.CreateDirectory(Path.GetDirectoryName(File));
            string tmp = File + ".tmp";
            System.IO.File.WriteAllBytes(tmp, Json.WriteBytes(Data));
            if (System.IO.File.Exists(File)) System.IO.File.Replace(tmp, File, null);
            else System.IO.File.Move(tmp, File);
        }
    }

    /// <summary>
    /// The report — plain text, one line per checked setting. Technical reports add each
    /// value's record key in brackets.
    /// </summary>
    public static class CheckReport
    {
        public static string Text(CheckPlan plan, IList<CheckRow> rows, string title,
            string projectVersion, LogCheckResult log, string lang, bool technical,
            Func<CheckRow, string> rowName)
        {
            var sb = new StringBuilder();
            sb.Append("Zone Mod Studio ").Append("0.3.1-beta").Append(" · ")
                .Append(Strings.Get(lang, "check.report.title")).Append('\n');
            sb.Append(Strings.Get(lang, "check.report.game")).Append(": ")
                .Append(projectVersion ?? "?");
            // Only the first 16 characters of the build key are shown; a shorter key prints in
            // full.
            if (plan.BuildKey != null)
                sb.Append(" · ").Append(plan.BuildKey.Substring(0, Math.Min(16, plan.BuildKey.Length)));
            sb.Append('\n');
            sb.Append(Strings.Get(lang, "check.report.mod")).Append(": ").Append(title)
                .Append(plan.ModVersion != null ? " (" + plan.ModVersion + ")" : "").Append('\n');
            LogModResult mine = log == null ? null : log.Mod(plan.PakFile);
            string logLine;
            // Order matters. An absent or missing log comes first, then a mount from the current
            // install (with the session start in local time), then a stale log. Anything else,
            // including a log that does not name the pak, counts as not mounted.
            if (log == null || log.State == "missing")
                logLine = Strings.Get(lang, "check.report.log.none");
            else if (mine != null && mine.Status == "mounted" && mine.OlderThanInstall == false)
                logLine = Strings.Get(lang, "check.report.log.mounted")
                    + (log.SessionStartUtc.HasValue
                        ? " (" + log.SessionStartUtc.Value.ToLocalTime()
                            .ToString("dd.MM HH:mm", CultureInfo.InvariantCulture) + ")" : "");
            else if (mine != null && mine.OlderThanInstall)
                logLine = Strings.Get(lang, "check.report.log.older");
            else logLine = Strings.Get(lang, "check.report.log.notmounted");
            sb.Append(Strings.Get(lang, "check.report.log")).Append(": ").Append(logLine).Append('\n');
            int n = 0;
            foreach (CheckRow r in rows)
            {
                n++;
                // Rows without a definition fall back to their record path joined with slashes,
                // e.g. a/b/c.
                string label = r.Def == null ? string.Join("/", r.Main.Path.ToArray()) : r.Def.Label(lang);
                sb.Append(n).Append(". ").Append(rowName == null ? "" : rowName(r))
                    .Append(" · ").Append(label).Append(": ")
                    .Append(CheckTexts.Shown(r.Def, r.Main.Value, lang));
                if (technical && r.Main.Record != null) sb.Append(" [").Append(r.Main.Record.Key).Append(']');
                sb.Append(" — ").Append(Strings.Get(lang, "check.answer." + (r.Answer ?? "none")));
                if (r.Answer == "no" && r.Seen != null)
                {
                    // The seen value is classed as in the diagnosis. A seen text that is not a
                    // number gives null and is reported as neither.
                    var s = CheckDiagnosis.SeenMatch(r, out var who);
                    sb.Append("; ").Append(Strings.Get(lang, "check.report.seen")).Append(": ");
                    sb.Append(s == "other"
                        ? string.Format(CultureInfo.InvariantCulture,
                            Strings.Get(lang, "check.report.seen.other"), who)
                        : Strings.Get(lang, "check.report.seen." + (s ?? "neither")));
                }
                sb.Append('\n');
            }
            // The whole text passes through Redactor.Clean before it is returned.
            return Redactor.Clean(sb.ToString());
        }
    }
}
