/*
 * Keeps per-mod check answers in one JSON document under the data root, keyed by mod id under
 * "mods". Load reads or creates the document, and Begin starts a new session when the pak's hash
 * differs from the stored one. Apply copies stored answers onto freshly built rows, Answer records
 * one reply in both the document and the row, and Set writes any other field. Every change stays
 * in memory until Save writes the whole document.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Check
{
    // checks.json — the stored answers, one entry per mod.
    public sealed class ChecksStore
    {
        public readonly string File;
        public readonly JObject Data;

        /// <summary>
        /// Private, so Load is the only way to get a store.
        /// </summary>
        ChecksStore(string file, JObject data) { File = file; Data = data; }

        public static ChecksStore Load(string dataRoot)
        {
            var file = Path.Combine(dataRoot, "checks.json");
            JObject d = null;
            if (System.IO.File.Exists(file))
            {
                try { d = Json.ReadFile(file); }
                catch (Exception e) { Log.Warn("checks.json unreadable, starting fresh: " + e.Message); }
            }
            // A file that can't be read or lacks the format tag is replaced by an empty document
            // at format version 1, which the next Save writes over the old file.
            if (d == null || d.Str("format") != "zms-checks")
            {
                d = new JObject();
                d["format"] = "zms-checks";
                d["formatVersion"] = 1;
            }
            d.Ensure("mods");
            return new ChecksStore(file, d);
        }

        /// <summary>
        /// The callers below check the result for null and then do nothing.
        /// </summary>
        public JObject Mod(string id) { return Data.Ensure("mods").Obj(id); }

        // A new pak puts every value back in question: stored answers for the same value
        // are carried over, flagged `previous`, which the UI names next to the new ask.
        public JObject Begin(string id, CheckPlan plan)
        {
            var mods = Data.Ensure("mods");
            var m = mods.Obj(id);
            // Same pak hash: the session in progress is kept as it is.
            if (m != null && m.Str("pakSha256") == plan.PakSha256) return m;
            // Answered rows indexed by valueKey; if two share a valueKey, the later one wins.
            var prev = new Dictionary<string, JObject>(StringComparer.Ordinal);
            if (m != null)
                foreach (JObject r in m.Arr("rows") ?? new List<object>())
                    if (r.Str("valueKey") != null && r.Str("answer") != null)
                        prev[r.Str("valueKey")] = r;
            // Copies every mod-level field except the session ones listed, which are reset just
            // below.
            var keep = new JObject();
            if (m != null)
                foreach (var k in m.Keys)
                    if (k != "rows" && k != "step" && k != "startConfirmed" && k != "log"
                        && k != "doneUtc" && k != "pakSha256" && k != "buildKey" && k != "modVersion")
                        keep[k] = m[k];
            keep["pakSha256"] = plan.PakSha256;
            keep["buildKey"] = plan.BuildKey;
            keep["modVersion"] = plan.ModVersion;
            keep["step"] = 1;
            keep["startConfirmed"] = null;
            keep["log"] = null;
            var rows = new List<object>();
            // Only rows of the new plan whose value already had an answer are written, marked
            // previous; the rest start unanswered.
            foreach (var r in plan.Rows)
            {
                JObject p;
                if (!prev.TryGetValue(r.ValueKey, out p)) continue;
                var x = new JObject();
                x["key"] = r.Key;
                x["valueKey"] = r.ValueKey;
                x["field"] = r.Def == null ? null : r.Def.Id;
                x["family"] = r.Family;
                x["answer"] = p.Str("answer");
                x["seen"] = p.Str("seen");
                x["utc"] = p.Str("utc");
                x["previous"] = true;
                rows.Add(x);
            }
            keep["rows"] = rows;
            keep["doneUtc"] = null;
            mods[id] = keep;
            return keep;
        }

        // Apply the stored answers onto freshly built rows. Answers are only read back for
        // the same value — a stored answer for the wrong value is another version's answer.
        public void Apply(string id, CheckPlan plan)
        {
            var m = Mod(id);
            if (m == null) return;
            var by = new Dictionary<string, JObject>(StringComparer.Ordinal);
            foreach (JObject r in m.Arr("rows") ?? new List<object>())
                if (r.Str("key") != null) by[r.Str("key")] = r;
            foreach (var r in plan.Rows)
            {
                JObject p;
                if (!by.TryGetValue(r.Key, out p) || p.Str("valueKey") != r.ValueKey) continue;
                r.Answer = p.Str("answer");
                r.Seen = p.Str("seen");
                r.Utc = p.Str("utc");
                // Carried-over answers are also copied into PrevAnswer and PrevUtc for display.
                if (p.Bool("previous", false))
                {
                    r.PrevAnswer = r.Answer;
                    r.PrevUtc = r.Utc;
                }
            }
        }

        public void Answer(string id, CheckRow r, string answer, string seen, DateTime utc)
        {
            var m = Mod(id);
            if (m == null) return;
            var rows = m.Arr("rows");
            if (rows == null) { rows = new List<object>(); m["rows"] = rows; }
            JObject o = null;
            // If several stored rows share the key, the last one is updated.
            foreach (JObject x in rows) if (x.Str("key") == r.Key) o = x;
            if (o == null) { o = new JObject(); o["key"] = r.Key; rows.Add(o); }
            o["valueKey"] = r.ValueKey;
            o["field"] = r.Def == null ? null : r.Def.Id;
            o["family"] = r.Family;
            o["answer"] = answer;
            o["seen"] = seen;
            // The Z is literal text, so utc must already be in UTC; the row gets back the same
            // string.
            o["utc"] = utc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            // A fresh reply drops the carried-over flag, and PrevAnswer is cleared to match.
            o.Remove("previous");
            r.Answer = answer;
            r.Seen = seen;
            r.Utc = (string)o["utc"];
            r.PrevAnswer = null;
        }

        public void Set(string id, string key, object value)
        {
            var m = Mod(id);
            if (m != null) m[key] = value;
        }

        public void Save()
        {
            // The document is written to a .tmp file first, then swapped in with File.Replace, or
            // moved into place when no file exists yet, so the target never holds a half-written
            // document.
            Directory.CreateDirectory(Path.GetDirectoryName(File));
            var tmp = File + ".tmp";
            System.IO.File.WriteAllBytes(tmp, Json.WriteBytes(Data));
            if (System.IO.File.Exists(File)) System.IO.File.Replace(tmp, File, null);
            else System.IO.File.Move(tmp, File);
        }
    }
}
