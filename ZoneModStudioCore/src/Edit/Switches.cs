/*
 * Parks and restores edits by moving their raw entries between the project's "edits" and
 * "disabledEdits" lists. Mark stamps the time, reason and note on an entry, and Unmark removes
 * them. Off moves enabled entries into the parked list. On moves parked entries back, first
 * checking them against the index when one is given. Swap uses On to exchange the two entries for
 * one key. Every change calls Invalidate on the project.
 */
using System.Collections.Generic;
using System.Globalization;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Edit
{
    // On and off, as data rather than split objects: the parked entry keeps its anchor and origin, so
    // switching it back on restores the edit rather than reconstructing one from memory.
    public static class Switches
    {
        /// <summary>
        /// These codes are stored in disabledReason. ReasonMissing is also what Refusal answers
        /// when a key has no parked entry.
        /// </summary>
        public const string ReasonUser = "user";
        public const string ReasonRuleOff = "rule-off";
        public const string ReasonGate = "gate";
        public const string ReasonMissing = "missing";
        public const string ReasonPackAbsent = "pack-absent";
        public const string ReasonImport = "import";
        public const string ReasonShare = "share";
        public const string ReasonDuplicate = "duplicate-source";
        public const string ReasonAuthor = "author";

        public static string Now()
        {
            // The UTC time is written to the second with the invariant culture, for example
            // "2000-01-02T03:04:05Z".
            return System.DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        }

        public static void Mark(JObject raw, string reason, string note)
        {
            // No "old value" is kept: the parked anchor+value is the entry itself.
            raw["disabledUtc"] = Now();
            // A null reason is stored as ReasonUser, which matches how ReasonOf reads an entry
            // with no reason.
            raw["disabledReason"] = reason ?? ReasonUser;
            // Removing the old note means re-parking without a note does not keep an earlier note.
            if (note != null) raw["disabledNote"] = note; else raw.Remove("disabledNote");
        }

        public static void Unmark(JObject raw)
        {
            raw.Remove("disabledUtc");
            raw.Remove("disabledReason");
            raw.Remove("disabledNote");
        }

        public static int Off(Project p, IEnumerable<string> keys, string reason, string note = null, List<EditEntry> replaced = null)
        {
            int n = 0;
            // The keys are copied before the loop, so a sequence drawn from the project's own
            // lists is not walked while those lists change.
            foreach (string key in new List<string>(keys))
            {
                EditEntry e = p.FindEdit(key);
                // A key with no enabled edit is skipped and not counted in the result.
                if (e == null) continue;
                EditEntry same = p.FindDisabled(key);
                // The older parked entry for the key is handed to the caller through replaced,
                // then dropped in favour of the newly parked one.
                if (same != null && replaced != null) replaced.Add(same);
                p.RemoveFrom("edits", key);
                p.RemoveFrom("disabledEdits", key);
                Mark(e.Raw, reason, note);
                p.ListRaw("disabledEdits", true).Add(e.Raw);
                p.Invalidate();
                n++;
            }
            return n;
        }

        public static int On(Project p, IEnumerable<string> keys)
        {
            return On(p, keys, null, null);
        }

        // The condition a parked entry would be applied under; an entry that is not parked
        // answers ReasonMissing, and without an index there is nothing to check.
        public static string Refusal(Project p, GameIndex gi, string key)
        {
            EditEntry e = p.FindDisabled(key);
            if (e == null) return ReasonMissing;
            return gi == null ? null : EditBatch.Refusal(gi, e);
        }

        public static int On(Project p, IEnumerable<string> keys, GameIndex gi, Dictionary<string, string> refused)
        {
            int n = 0;
            foreach (string key in new List<string>(keys))
            {
                EditEntry e = p.FindDisabled(key);
                if (e == null) continue;
                // Without an index no condition is checked. A refused key is recorded with its
                // reason and stays parked.
                string why = gi == null ? null : EditBatch.Refusal(gi, e);
                if (why != null)
                {
                    if (refused != null) refused[key] = why;
                    continue;
                }
                EditEntry same = p.FindEdit(key);
                p.RemoveFrom("disabledEdits", key);
                // An enabled edit under the same key is parked with ReasonUser instead of being
                // lost, so turning one entry on swaps the two.
                if (same != null)
                {
                    p.RemoveFrom("edits", key);
                    Mark(same.Raw, ReasonUser, null);
                    p.ListRaw("disabledEdits", true).Add(same.Raw);
                }
                Unmark(e.Raw);
                p.ListRaw("edits", true).Add(e.Raw);
                p.Invalidate();
                n++;
            }
            return n;
        }

        public static bool Swap(Project p, string key)
        {
            string why;
            return Swap(p, key, null, out why);
        }

        // The refusal is the condition's answer, surfaced verbatim rather than as a generic failure.
        public static bool Swap(Project p, string key, GameIndex gi, out string refused)
        {
            refused = null;
            // Swap needs both an enabled and a parked entry for the key; otherwise it answers
            // false and changes nothing.
            if (p.FindDisabled(key) == null || p.FindEdit(key) == null) return false;
            Dictionary<string, string> refusals = new Dictionary<string, string>(System.StringComparer.Ordinal);
            bool ok = On(p, new string[] { key }, gi, refusals) == 1;
            // refused stays null when the swap went through, and holds EditBatch's reason when it
            // was refused.
            refusals.TryGetValue(key, out refused);
            return ok;
        }

        public static int ResetEnabled(Project p, IEnumerable<string> keys)
        {
            HashSet<string> s = new HashSet<string>(keys, System.StringComparer.Ordinal);
            // Only enabled edits with these keys are removed; parked entries are kept.
            return p.RemoveMany("edits", s);
        }

        public static int ResetAll(Project p, bool withParked)
        {
            // The count is taken before clearing. With withParked, the parked entries are added to
            // it and cleared too; otherwise they stay.
            int n = p.EditCount;
            List<object> l = p.ListRaw("edits", false);
            if (l != null) l.Clear();
            if (withParked)
            {
                List<object> d = p.ListRaw("disabledEdits", false);
                if (d != null) { n += d.Count; d.Clear(); }
            }
            p.Invalidate();
            return n;
        }

        public static string ReasonOf(EditEntry e)
        {
            // An entry with no stored reason reads as ReasonUser.
            return e == null ? null : e.Raw.Str("disabledReason") ?? ReasonUser;
        }
    }
}
