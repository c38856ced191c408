/*
 * Works out how an exported table's metadata relates to the current project and returns an
 * ExportState. BaseCase names the match, and when the export's base can be rebuilt, Edits holds
 * the edit values it was based on. The short project tag and the edits-hash prefix are compared
 * first. Failing an exact hash match, the recorded history sequence is used to replay act deltas
 * on deep copies of the project's lists, moving back or forward to that point. The rebuilt edits
 * are then checked against the recorded hash.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Table {
    public static class TableBase {
        public static string Proj(Project p) {
            if (p == null || p.Id == null) return "-";
            // Dashes are stripped and up to eight characters are kept in lowercase, so
            // "AB12-CD34-EF" gives "ab12cd34".
            string in16 = p.Id.Replace("-", "");
            int n = Math.Min(8, in16.Length);
            return in16.Substring(0, n).ToLowerInvariant();
        }
        public static string EditsHash(Project p) {
            if (p == null) return "-";
            // Lowercased twelve-character prefix of the edits hash, the same form the "eh" meta
            // value is compared in.
            return p.EditsHash().Substring(0, 12).ToLowerInvariant();
        }
        /// <summary>0 at origin, else the current act's sequence.</summary>
        public static long Seq(ProjectHistory h) {
            if (h == null || !h.Started) return 0L;
            HistoryAct c = h.Current;
            return c == null ? 0L : c.Seq;
        }
        static Dictionary<string, string> EditsOf(List<object> edits) {
            var o = new Dictionary<string, string>(StringComparer.Ordinal);
            if (edits == null) return o;
            foreach (object e in edits) {
                JObject j = e as JObject;
                if (j == null) continue;
                string k = Project.KeyOf(j);
                // The first entry for a key wins, and entries that are not JObjects or have no key
                // are skipped.
                if (k != null && !o.ContainsKey(k)) o[k] = j.Str("value");
            }
            return o;
        }
        public static ExportState At(Dictionary<string, string> meta, Project p, ProjectHistory h) {
            var st = new ExportState { BaseCase = "game" };
            if (meta == null || p == null) { st.BaseCase = meta == null ? "nometa" : "game"; return st; }
            string mp = Meta.Get(meta, "proj");
            if (mp == null || mp != Proj(p)) { st.BaseCase = "foreign"; return st; }
            string me = Meta.Get(meta, "eh");
            // The hash is unchanged since export, so the current edits are the base.
            if (me != null && me == EditsHash(p)) { st.BaseCase = "same"; st.Edits = EditsOf(p.Data.Arr("edits")); return st; }
            string ms = Meta.Get(meta, "seq");
            long seq;
            if (h == null || !h.Started || ms == null || !long.TryParse(ms, NumberStyles.None, CultureInfo.InvariantCulture, out seq)) {
                st.BaseCase = "unknown"; return st; }
            // A sequence of 0 means origin, so a target of -1 replays to before the first act.
            int target = seq == 0 ? -1 : h.IndexOfSeq(seq);
            if (seq != 0 && target < 0) { st.BaseCase = "unknown"; return st; }
            var lists = new Dictionary<string, List<object>>(StringComparer.Ordinal);
            foreach (string l in Snapshot.Lists) {
                List<object> src = p.Data.Arr(l);
                var copy = new List<object>();
                // The compact-JSON round trip gives independent copies, so applying deltas leaves
                // the live project data untouched.
                if (src != null) foreach (object v in src) copy.Add(Json.Parse(Json.Compact(v)));
                lists[l] = copy;
            }
            int position = h.Position;
            IList<HistoryAct> acts = h.Acts;
            try {
                // If the target lies before the current position, acts are undone from position-1
                // down to target+1; otherwise they are redone from position through target. For
                // example, position 5 and target 2 undo acts 4 and 3.
                if (target + 1 <= position)
                    for (int i = position - 1; i > target; i--)
                        ProjectHistory.Apply(x => lists[x], acts[i].Deltas, false);
                else
                    for (int i = position; i <= target; i++)
                        ProjectHistory.Apply(x => lists[x], acts[i].Deltas, true);
            } catch (Exception) { st.BaseCase = "unknown"; return st; }
            // This copy of the project carries the replayed edits and exists only to recompute the
            // hash.
            var proto = new Project { Data = (JObject)Json.Parse(Json.Compact(p.Data)) };
            proto.Data["edits"] = lists["edits"];
            // A recorded hash must match the rebuilt edits, but an absent hash is accepted.
            if (me != null && proto.EditsHash().Substring(0, 12).ToLowerInvariant() != me) {
                st.BaseCase = "unknown"; return st; }
            st.BaseCase = "history";
            st.Edits = EditsOf(lists["edits"]);
            return st;
        }
    }
}
