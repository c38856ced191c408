using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Edit
{
    /// <summary>
    /// Binary search for the one change that breaks the map.
    ///
    /// The search works on a list of UNITS, each a set of edit keys that are
    /// switched on and off together. Units switched off for a round are moved
    /// to disabledEdits with reason "bisect" and put back by Unconfigure. The
    /// state of a search is kept in bisect.json beside the project history.
    /// </summary>
    public static class Bisect
    {
        public const string ReasonBisect = "bisect";
        public const string FileName = "bisect.json";

        /// <summary>Halvings from units down to the single unit the search
        /// ends on.</summary>
        public static int Halvings(int units)
        {
            int n = 0, x = units;
            while (x > 1) { x = (x + 1) / 2; n++; }
            return n;
        }

        /// <summary>Expected number of game starts: the halvings, one
        /// confirming set, and round 0 unless roundZero is false.</summary>
        public static int EstimateStarts(int units, bool roundZero)
        {
            // An empty or negative unit count means no game starts at all, even with round zero
            // asked for.
            if (units <= 0) return 0;
            return Halvings(units) + 1 + (roundZero ? 1 : 0);
        }

        public static string FileFor(string projectFile)
        {
            return Path.Combine(ProjectHistory.DirFor(projectFile), FileName);
        }

        /// <summary>
        /// The units of a project's edits: one per independent change. An
        /// inheritor joins the unit of the entry it inherits from, a
        /// "bar-follow" entry joins the unit of its bar's BaseDamage entry,
        /// and entries sharing an origin "from" join one unit.
        /// </summary>
        public static List<List<string>> Units(Project p)
        {
            List<EditEntry> edits = p.Edits;
            // Maps each edit key to the index of the unit it joined, so later entries can find the
            // unit of an earlier key.
            Dictionary<string, int> of = new Dictionary<string, int>(StringComparer.Ordinal);
            List<List<string>> units = new List<List<string>>();
            // inheritor sources, by layer, group, root and path
            Dictionary<string, int> link = new Dictionary<string, int>(StringComparer.Ordinal);
            Dictionary<string, int> byFrom = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (EditEntry e in edits)
            {
                JObject origin = e.Raw.Obj("origin");
                string type = origin == null ? "user" : origin.Str("type") ?? "user";
                string from = origin == null ? null : origin.Str("from");
                int slot = -1;
                // An inheritor only joins its source when that source came earlier in the list;
                // otherwise it falls through and may start a unit of its own.
                if (type == "inheritor")
                {
                    // This key is built from "of" and the path, and must match the
                    // layer:group:root|path key written when a unit is opened below.
                    string key = origin.Str("of") + "|" + e.PathText;
                    int src;
                    if (link.TryGetValue(key, out src))
                    {
                        units[src].Add(e.Key);
                        of[e.Key] = src;
                        continue;
                    }
                }
                // A bar-follow entry is never grouped by its "from" value, only by its bar's
                // BaseDamage entry, so the else keeps it out of byFrom.
                if (from == "bar-follow")
                {
                    // The lookup goes into the key-to-unit map, so it hits only when an edit's key
                    // has exactly this pack|bin|root|BaseDamage form.
                    string key = e.Pack + "|" + e.Bin + "|" + e.Root + "|BaseDamage";
                    int bar;
                    if (of.TryGetValue(key, out bar))
                    {
                        units[bar].Add(e.Key);
                        of[e.Key] = bar;
                        continue;
                    }
                }
                else if (from != null && byFrom.TryGetValue(from, out slot))
                {
                    units[slot].Add(e.Key);
                    of[e.Key] = slot;
                    continue;
                }
                units.Add(new List<string> { e.Key });
                slot = units.Count - 1;
                of[e.Key] = slot;
                link[e.Layer + ":" + e.Group + ":" + e.Root + "|" + e.PathText] = slot;
                // The first entry with a given "from" owns the slot; later entries with the same
                // origin join it above.
                if (from != null && from != "bar-follow") byFrom[from] = slot;
            }
            // A second pass catches bar-follow entries that came before their bar's BaseDamage
            // entry in the list.
            foreach (EditEntry e in edits)
            {
                JObject origin = e.Raw.Obj("origin");
                if (origin == null || origin.Str("from") != "bar-follow"
                    || !of.ContainsKey(e.Key)) continue;
                string key = e.Pack + "|" + e.Bin + "|" + e.Root + "|BaseDamage";
                int col = of[e.Key];
                int bar;
                // a bar-follow entry left alone in its unit joins its bar's
                // unit once that unit exists
                if (of.TryGetValue(key, out bar) && bar != col && units[col].Count == 1)
                {
                    units[bar].Add(e.Key);
                    // The emptied unit is cleared, not removed, so the indices held in the key map
                    // stay valid until the final sweep.
                    units[col].Clear();
                    of[e.Key] = bar;
                }
            }
            // Removing empty units shifts indices, so the key map is stale after this and is not
            // returned.
            units.RemoveAll(delegate (List<string> x) { return x.Count == 0; });
            return units;
        }

        /// <summary>Begin a search over the project's current edits. Nothing is
        /// installed yet.</summary>
        public static BisectState Start(Project p, bool roundZero, string checkpointId, string note)
        {
            BisectState s = new BisectState
            {
                ProjectId = p.Id,
                StartedUtc = Switches.Now(),
                CheckpointId = checkpointId,
                Note = note
            };
            s.Units.AddRange(Units(p));
            Begin(s, roundZero);
            return s;
        }

        /// <summary>Begin over a fixed units list.</summary>
        public static BisectState FromUnits(List<List<string>> units, bool roundZero)
        {
            BisectState s = new BisectState();
            s.Units.AddRange(units);
            Begin(s, roundZero);
            return s;
        }

        private static void Begin(BisectState s, bool roundZero)
        {
            // Suspects are every unit not already excluded, in index order; Half relies on that
            // order staying stable.
            s.Suspects.Clear();
            for (int i = 0; i < s.Units.Count; i++)
            {
                if (!s.Excluded.Contains(i)) s.Suspects.Add(i);
            }
            // Round zero switches every suspect off at once to check that the fault lies in the
            // mod at all.
            if (roundZero) s.Phase = "round0";
            else if (s.Suspects.Count <= 1) s.Phase = "confirm";
            else s.Phase = "round";
            Plan(s);
        }

        /// <summary>The first half of the suspects.</summary>
        private static List<int> Half(BisectState s)
        {
            List<int> h = new List<int>();
            // The first half takes the larger share when odd: 5 suspects give 3 off.
            int n = (s.Suspects.Count + 1) / 2;
            for (int i = 0; i < n && i < s.Suspects.Count; i++) h.Add(s.Suspects[i]);
            return h;
        }

        /// <summary>Adds the units to the off set, each once.</summary>
        private static void AddOff(BisectState s, IEnumerable<int> units)
        {
            foreach (int u in units) if (!s.Off.Contains(u)) s.Off.Add(u);
        }

        /// <summary>Every unit not named in on.</summary>
        private static List<int> AllBut(BisectState s, ICollection<int> on)
        {
            List<int> rest = new List<int>();
            for (int i = 0; i < s.Units.Count; i++) if (!on.Contains(i)) rest.Add(i);
            return rest;
        }

        /// <summary>The off set for the current phase.</summary>
        public static void Plan(BisectState s)
        {
            s.Off.Clear();
            switch (s.Phase)
            {
                case "round0":
                case "confirm":
                    AddOff(s, s.Excluded);
                    AddOff(s, s.Suspects);
                    break;
                case "round":
                    AddOff(s, s.Excluded);
                    AddOff(s, Half(s));
                    break;
                case "rest0":
                    AddOff(s, s.Excluded);
                    break;
                case "onround":
                    // The on-search turns off everything except the half, so it tests whether the
                    // half alone brings the fault.
                    AddOff(s, AllBut(s, Half(s)));
                    break;
                case "onconfirm":
                    AddOff(s, AllBut(s, s.Suspects));
                    break;
            }
        }

        private static void Find(BisectState s, bool alone)
        {
            s.Phase = "found";
            // An empty suspects list leaves no culprit, marked by -1, and only the excluded units
            // stay off.
            s.Culprit = s.Suspects.Count > 0 ? s.Suspects[0] : -1;
            s.FoundAlone = alone;
            s.Off.Clear();
            AddOff(s, s.Excluded);
            if (s.Culprit >= 0) AddOff(s, new[] { s.Culprit });
        }

        private static void End(BisectState s, string phase)
        {
            s.Phase = phase;
            s.Off.Clear();
        }

        /// <summary>
        /// Names the most recent unit of the Found queue as the culprit; when
        /// the queue is empty there is nothing left to blame and the search
        /// ends.
        /// </summary>
        private static void Settle(BisectState s)
        {
            if (s.Found.Count == 0) { End(s, "done"); return; }
            // Found is used as a stack: the unit found last is settled first.
            s.Culprit = s.Found[s.Found.Count - 1];
            s.Found.RemoveAt(s.Found.Count - 1);
            s.FoundAlone = false;
            s.Phase = "found";
            s.Off.Clear();
            AddOff(s, s.Excluded);
        }

        /// <summary>
        /// Record one answer and move on. "stays" because the effect was
        /// still there, "works" because it was gone. "again" is recorded but
        /// makes no decision.
        /// </summary>
        public static void Answer(BisectState s, string answer, string installUtc, bool started)
        {
            if (s.Finished) return;
            s.Answers.Add(new BisectAnswer
            {
                Round = s.Round, Answer = answer, Utc = Switches.Now(),
                InstallUtc = installUtc, Started = started
            });
            // "again" is kept in Answers but changes neither the phase nor the round.
            if (answer == "again") return;
            bool stays = answer == "stays";
            switch (s.Phase)
            {
                case "round0":
                    // The fault with every suspect off means no unit of the mod causes it.
                    if (stays) { End(s, "notinmod"); return; }
                    if (s.Suspects.Count == 1) { Find(s, false); return; }
                    s.Phase = "round";
                    break;
                case "rest0":
                    if (stays)
                    {
                        s.Phase = s.Suspects.Count <= 1 ? "confirm" : "round";
                        break;
                    }
                    Settle(s);
                    return;
                case "round":
                {
                    List<int> half = Half(s);
                    // If the fault stays with the half off, the culprit is in the other half; if
                    // it goes, the half holds it.
                    if (stays) s.Suspects.RemoveAll(half.Contains);
                    else { s.Suspects.Clear(); s.Suspects.AddRange(half); }
                    // A single unit is named right away only when it was the only one switched off
                    // and the fault went with it; any other single suspect still needs a
                    // confirming run.
                    if (s.Suspects.Count == 1 && !stays && half.Count == 1)
                    {
                        Find(s, false);
                        return;
                    }
                    if (s.Suspects.Count > 1) break;
                    s.Phase = "confirm";
                    break;
                }
                case "confirm":
                    // The fault stays even with the last suspect off, so no single unit explains
                    // it.
                    if (stays) { s.Culprit = s.Suspects.Count > 0 ? s.Suspects[0] : -1; End(s, "several"); return; }
                    Find(s, false);
                    return;
                case "onround":
                {
                    List<int> half = Half(s);
                    // In the on-search the logic is reversed: the fault staying with only the half
                    // on puts the culprit in that half.
                    if (stays) { s.Suspects.Clear(); s.Suspects.AddRange(half); }
                    else s.Suspects.RemoveAll(half.Contains);
                    if (s.Suspects.Count == 1 && stays && half.Count == 1)
                    {
                        Find(s, true);
                        return;
                    }
                    if (s.Suspects.Count > 1) break;
                    s.Phase = "onconfirm";
                    break;
                }
                case "onconfirm":
                    if (stays) { Find(s, true); return; }
                    // The fault needs this unit together with others, since it does not appear
                    // alone.
                    End(s, "combo");
                    return;
            }
            // The round number moves on only after a decided answer that did not end the search.
            s.Round++;
            // An empty suspect list names the outcome according to which kind of search ran.
            if (s.Suspects.Count == 0) { End(s, s.OnSearch ? "combo" : "several"); return; }
            Plan(s);
        }

        /// <summary>
        /// The not-excluded units, for a search running on after its culprit
        /// was kept off.
        /// </summary>
        private static void Remaining(BisectState s)
        {
            s.Suspects.Clear();
            for (int i = 0; i < s.Units.Count; i++)
            {
                if (!s.Excluded.Contains(i)) s.Suspects.Add(i);
            }
        }

        /// <summary>Whether this search can go on past its current
        /// finding: several units together, or one unit found to break the
        /// game alone.</summary>
        public static bool CanContinue(BisectState s)
        {
            return s != null && (s.Phase == "several"
                || (s.Phase == "found" && s.FoundAlone));
        }

        /// <summary>
        /// Keep the culprit off and search the remaining units.
        /// </summary>
        public static void ContinueWithRest(BisectState s)
        {
            if (!CanContinue(s)) return;
            if (s.Phase == "found")
            {
                // The culprit is both remembered in Found and excluded, so the rest0 run tests the
                // other units with it off.
                if (s.Culprit >= 0 && !s.Found.Contains(s.Culprit)) s.Found.Add(s.Culprit);
                if (s.Culprit >= 0 && !s.Excluded.Contains(s.Culprit)) s.Excluded.Add(s.Culprit);
                s.Culprit = -1;
                s.FoundAlone = false;
                s.Round++;
                Remaining(s);
                // With nothing left to test, the last found unit is named as the culprit.
                if (s.Suspects.Count == 0) { Settle(s); return; }
                s.Phase = "rest0";
                Plan(s);
                return;
            }
            s.Culprit = -1;
            s.Round++;
            Remaining(s);
            if (s.Suspects.Count == 0) { End(s, "done"); return; }
            s.Phase = s.Suspects.Count == 1 ? "onconfirm" : "onround";
            Plan(s);
        }

        /// <summary>
        /// Search inside a culprit unit of more than one change: the culprit's
        /// changes become units of their own and the only suspects, and the
        /// other units are carried over as excluded.
        /// </summary>
        public static void SearchInside(BisectState s)
        {
            if (s.Phase != "found" || s.Culprit < 0 || s.Culprit >= s.Units.Count
                || s.Units[s.Culprit].Count < 2) return;
            bool alone = s.FoundAlone;
            List<string> parts = s.Units[s.Culprit];
            List<List<string>> next = new List<List<string>>();
            // Each change of the culprit becomes a unit of its own and takes the first indices, so
            // suspects are 0 to parts-1.
            foreach (string key in parts) next.Add(new List<string> { key });
            List<int> excluded = new List<int>(), found = new List<int>();
            for (int i = 0; i < s.Units.Count; i++)
            {
                if (i == s.Culprit) continue;
                // When the culprit did not break the game alone, only units already excluded are
                // carried over; other units are dropped.
                if (!alone && !s.Excluded.Contains(i)) continue;
                // Found indices are rewritten to the new positions because every unit index
                // changes here.
                if (s.Found.Contains(i)) found.Add(next.Count);
                excluded.Add(next.Count);
                next.Add(s.Units[i]);
            }
            s.Units.Clear();
            s.Units.AddRange(next);
            s.Excluded.Clear();
            s.Excluded.AddRange(excluded);
            s.Found.Clear();
            s.Found.AddRange(found);
            s.Culprit = -1;
            s.FoundAlone = false;
            s.Round++;
            s.Suspects.Clear();
            for (int i = 0; i < parts.Count; i++) s.Suspects.Add(i);
            if (alone) s.Phase = s.Suspects.Count == 1 ? "onconfirm" : "onround";
            else s.Phase = s.Suspects.Count == 1 ? "confirm" : "round";
            Plan(s);
        }

        public static void Save(BisectState s, string file)
        {
            // Writing to a temporary file first and then replacing means an interrupted save
            // leaves the old state file whole.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            string tmp = file + ".tmp";
            File.WriteAllBytes(tmp, Json.WriteBytes(s.ToJson()));
            if (File.Exists(file)) File.Replace(tmp, file, null);
            else File.Move(tmp, file);
        }

        public static BisectState Load(string file)
        {
            if (file == null || !File.Exists(file)) return null;
            return BisectState.FromJson(Json.ReadFile(file));
        }

        public static void Delete(string file)
        {
            try { if (file != null && File.Exists(file)) File.Delete(file); }
            catch (IOException e) { Log.Warn("bisect file not removed: " + e.Message); }
        }

        /// <summary>
        /// Put the disabled edits back as they were: every bisect-parked
        /// entry is switched on again, and every entry the search parked is
        /// returned to disabledEdits unless an entry with its key is already
        /// there.
        /// Returns how many entries went back on the map.
        /// </summary>
        public static int Unconfigure(Project p, BisectState s)
        {
            List<string> mine = new List<string>();
            foreach (EditEntry d in p.Disabled)
                if (Switches.ReasonOf(d) == ReasonBisect) mine.Add(d.Key);
            // Only entries parked with the bisect reason are switched back on; entries disabled
            // for other reasons stay off.
            int n = Switches.On(p, mine);
            foreach (KeyValuePair<string, JObject> kv in s.Parked)
            {
                // A parked entry is put back only when no disabled entry with its key is already
                // there, so no key appears twice.
                if (p.FindDisabled(kv.Key) != null) continue;
                p.ListRaw("disabledEdits", true)
                 .Add(Json.Parse(Json.Compact(kv.Value)));
                p.Invalidate();
            }
            s.Parked.Clear();
            return n;
        }

        /// <summary>
        /// Make the project match the state's off set. An entry already
        /// switched off for another reason is parked so Unconfigure can
        /// restore it.
        /// Returns how many entries left the map.
        /// </summary>
        public static int Configure(Project p, BisectState s)
        {
            // Undoing the previous round first means each round starts from the project as it was
            // before the search.
            Unconfigure(p, s);
            List<string> keys = s.OffKeys();
            foreach (string k in keys)
            {
                EditEntry d = p.FindDisabled(k);
                // Parking applies only to keys that are both switched off and still present among
                // the edits.
                if (d == null || p.FindEdit(k) == null) continue;
                if (Switches.ReasonOf(d) == ReasonBisect) continue;
                // The entry's raw form is saved before Switches.Off can overwrite it with the
                // bisect reason.
                s.Parked[k] = (JObject)Json.Parse(Json.Compact(d.Raw));
            }
            string note = string.Format(CultureInfo.InvariantCulture, "round {0}", s.Round);
            return Switches.Off(p, keys, ReasonBisect, note, null);
        }

        /// <summary>
        /// Every edit key inside the units the search decided on.
        /// </summary>
        public static List<string> CulpritKeys(BisectState s)
        {
            List<string> keys = new List<string>();
            foreach (int u in s.Culprits()) keys.AddRange(s.Units[u]);
            return keys;
        }
    }
}
