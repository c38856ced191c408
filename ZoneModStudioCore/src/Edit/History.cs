using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Edit {

    // What one recorded act captured. `Before`/`After` are the element as JSON on that side – null on the
    // side the element did not exist on (an add has no before, a remove has no after). `I` is the
    // element's position in its list.
    public sealed class HistoryDelta {
        public string List;
        public string Key;
        public int I;
        public JObject Before, After;

        public JObject ToJson() {
            return new JObject {
                ["list"] = List, ["key"] = Key, ["i"] = I, ["before"] = Before, ["after"] = After,
            };
        }
        public static HistoryDelta From(JObject o) {
            // The index is stored as a number and narrowed to int here.
            return new HistoryDelta {
                List = o.Str("list"), Key = o.Str("key"), I = (int)o.Long("i"), Before = o.Obj("before"), After = o.Obj("after"),
            };
        }
    }

    // One recorded step: the element deltas it made, the edits hash on either side of it, and what is
    // needed to describe it. `MergeKey`, when present, lets a continuing drag of one thing extend the
    // step it started rather than pile up many near-identical steps.
    public sealed class HistoryAct {
        public long Seq;
        public string Utc;
        public string Type;
        public string H0, H1;                  // edits hash before/after the act
        public string MergeKey;                // consecutive same-key acts fold into one step (a drag)
        public DateTime LastAt;                // when the newest act of a folded run happened (UTC)
        public bool FromLog;
        public JObject Args = new JObject();

        public List<HistoryDelta> Deltas = new List<HistoryDelta>();

        /// <summary>
        /// A missing or unparseable Utc reads as DateTime.MinValue and never throws.
        /// </summary>
        public DateTime When {
            get { DateTime t; return DateTime.TryParse(Utc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out t) ? t : DateTime.MinValue; }
        }
        // Distinct elements this act touches.
        public int Changed {
            get {
                var set = new HashSet<string>(StringComparer.Ordinal);
                foreach (HistoryDelta d in Deltas) set.Add(d.List + "|" + d.Key);
                return set.Count;
            }
        }
    }

    // A full copy of the edit lists – the unit a snapshot is made of and a step is taken between.
    // `Items` keeps, per list, each item's identity key alongside its JSON.
    public sealed class Snapshot {

        // Which lists a snapshot covers.
        public static readonly string[] Lists = { "edits", "disabledEdits", "rules" };

        public readonly Dictionary<string, List<KeyValuePair<string, string>>> Items =
            new Dictionary<string, List<KeyValuePair<string, string>>>(StringComparer.Ordinal);

        // The identity of one item: a rule is identified by its id, anything else by Project.KeyOf.
        public static string ItemKey(string list, JObject o) {
            // Any element that is not a JObject gets the empty key, so all such elements share one
            // identity.
            if (o == null) return "";
            return list == "rules" ? "rule:" + o.Str("id") : Project.KeyOf(o);
        }

        public static Snapshot Of(Func<string, List<object>> lists) {
            var s = new Snapshot();
            foreach (string name in Lists) {
                var items = new List<KeyValuePair<string, string>>();
                List<object> got = lists(name);
                // Each element is stored as compact JSON, so the snapshot keeps no reference to
                // the live objects.
                if (got != null) foreach (object e in got) items.Add(new KeyValuePair<string, string>(ItemKey(name, e as JObject), Json.Compact(e)));
                s.Items[name] = items;
            }
            return s;
        }
        public static Snapshot Of(Project p) { return Of(l => p.Data.Arr(l)); }

        string hash;

        // A SHA-256 over every item's list name and compact JSON, sorted, so item order does not matter.
        public string Hash {
            get {
                // The hash is computed once and cached, so it reflects Items as they were at the
                // first read.
                if (hash == null) {
                    var all = new List<string>();
                    foreach (KeyValuePair<string, List<KeyValuePair<string, string>>> L in Items)
                        foreach (KeyValuePair<string, string> it in L.Value) all.Add(L.Key + "\t" + it.Value);
                    all.Sort(StringComparer.Ordinal);
                    // The fixed prefix is part of the hashed text, so changing it changes every
                    // stored hash.
                    hash = Hex.Sha256(Encoding.UTF8.GetBytes("zms-state-v1\n" + string.Join("\n", all.ToArray())));
                }
                return hash;
            }
        }

        public int Count {
            get {
                int n = 0;
                foreach (KeyValuePair<string, List<KeyValuePair<string, string>>> L in Items) n += L.Value.Count;
                return n;
            }
        }
        public int CountOf(string list) { List<KeyValuePair<string, string>> l; return Items.TryGetValue(list, out l) ? l.Count : 0; }

        // The saved list — as JObjects, exactly as they were when the snapshot was taken.
        public List<object> Rebuild(string list) {
            var r = new List<object>();
            List<KeyValuePair<string, string>> items;
            if (Items.TryGetValue(list, out items)) foreach (KeyValuePair<string, string> x in items) r.Add(Json.Parse(x.Value));
            return r;
        }

        // Make the project's edits exactly these edits.
        public void RestoreInto(Project p) {
            foreach (string name in Lists) {
                List<object> items = Rebuild(name);
                if (items.Count > 0 || p.Data.Has(name)) p.Data[name] = items;   // an absent old edits list is not invented as empty
            }
            // Data has just been replaced, so anything the project derived from the old lists is
            // invalidated.
            p.Invalidate();
        }

        // What stepping from `a` to `b` changes, as element deltas: removals (from the back) followed by
        // additions. Items present unchanged on both sides produce no delta, as long as they keep the same
        // relative order; otherwise every item is reported by position.
        public static List<HistoryDelta> Diff(Snapshot a, Snapshot b) {
            var deltas = new List<HistoryDelta>();
            foreach (string list in Lists) {
                // Both snapshots must hold every name in Lists. Of always stores each one, empty
                // when the source list is missing.
                List<KeyValuePair<string, string>> A = a.Items[list], B = b.Items[list];
                var bKeys = new Dictionary<string, string>(StringComparer.Ordinal);   // item identity -> compact JSON (first occurrence)
                // Only the first item with a given key counts, so a duplicate key later in the
                // list matches only if its JSON equals that first one.
                foreach (KeyValuePair<string, string> x in B) if (!bKeys.ContainsKey(x.Key)) bKeys[x.Key] = x.Value;
                var aKeys = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (KeyValuePair<string, string> x in A) if (!aKeys.ContainsKey(x.Key)) aKeys[x.Key] = x.Value;

                // 1) Mark the items the other side holds with the same identity and the same JSON.
                var matchA = new List<string>();
                var matchB = new List<string>();
                var aHas = new bool[A.Count];
                var bHas = new bool[B.Count];
                for (int i = 0; i < A.Count; i++) {
                    string avB;
                    aHas[i] = bKeys.TryGetValue(A[i].Key, out avB) && avB == A[i].Value;
                    if (aHas[i]) matchA.Add(A[i].Key + "\n" + A[i].Value);
                }
                for (int i = 0; i < B.Count; i++) {
                    string avA;
                    bHas[i] = aKeys.TryGetValue(B[i].Key, out avA) && avA == B[i].Value;
                    if (bHas[i]) matchB.Add(B[i].Key + "\n" + B[i].Value);
                }
                // 2) If the matched items do not appear in the same order on both sides, nothing is treated
                //    as unchanged – every item shows per position, a plain positional diff.
                bool stable = matchA.Count == matchB.Count;
                for (int i = 0; i < matchA.Count && stable; i++) stable = matchA[i] == matchB[i];
                if (!stable) { for (int i = 0; i < A.Count; i++) aHas[i] = false; for (int i = 0; i < B.Count; i++) bHas[i] = false; }

                // Removals run from the highest index down, so applying them in order leaves every
                // lower index still pointing at its item. For A = [p, q, r] losing q and r, r goes
                // at 2 and then q at 1.
                for (int i = A.Count - 1; i >= 0; i--) {           // removed
                    if (aHas[i]) continue;
                    deltas.Add(new HistoryDelta { List = list, Key = A[i].Key, I = i, Before = (JObject)Json.Parse(A[i].Value) });
                }
                // Additions run upward with their index in B, so inserting them in order lands
                // each at its final position once the removals have been applied.
                for (int i = 0; i < B.Count; i++) {                // added
                    if (bHas[i]) continue;
                    deltas.Add(new HistoryDelta { List = list, Key = B[i].Key, I = i, After = (JObject)Json.Parse(B[i].Value) });
                }
            }
            return deltas;
        }
    }

    // A named restore point: the edits as they were at a moment, together with the install it was made
    // against.
    public sealed class HistoryPoint {
        public string Id;
        public string Label, Reason, Utc;
        public string StateHash, EditsHash;
        public long AtSeq;                      // position of the newest act incorporated
        public JObject Install;                 // the game install the mod edits
        public JObject Game;                    // verification signals about the game
        public string StudioVersion;
        public int Edits, Disabled;             // enabled + disabled, for the panel row

        public bool Manual { get { return Reason == "manual"; } }
        /// <summary>
        /// A missing or unparseable Utc reads as DateTime.MinValue, as in HistoryAct.When.
        /// </summary>
        public DateTime When {
            get { DateTime t; return DateTime.TryParse(Utc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out t) ? t : DateTime.MinValue; }
        }
        public JObject ToJson() {
            var r = new JObject {
                ["id"] = Id, ["label"] = Label, ["reason"] = Reason, ["utc"] = Utc,
                ["stateHash"] = StateHash, ["editsHash"] = EditsHash, ["atSeq"] = AtSeq,
                ["edits"] = Edits, ["disabled"] = Disabled, ["studioVersion"] = StudioVersion,
            };
            if (Game != null) r["game"] = Game;
            if (Install != null) r["install"] = Install;
            return r;
        }
        public static HistoryPoint From(JObject o) {
            // A point without atSeq reads as 0.
            return new HistoryPoint {
                Id = o.Str("id"), Label = o.Str("label"), Reason = o.Str("reason"), Utc = o.Str("utc"),
                StateHash = o.Str("stateHash"), EditsHash = o.Str("editsHash"), AtSeq = o.Long("atSeq", 0),
                Edits = (int)o.Long("edits"), Disabled = (int)o.Long("disabled"), Game = o.Obj("game"),
                Install = o.Obj("install"), StudioVersion = o.Str("studioVersion"),
            };
        }
    }

    // One element that differs between a restore point and the mod as it stands now. Then/Now are the
    // element as JSON on either side – null on the side where it does not exist (added since / removed
    // since, respectively) – and Key identifies it across that (see ItemKey).
    public sealed class PointDiff {
        public string Group;                     // "edited" | "removed" | "added"
        public string List, Key;
        public JObject Then, Now;
    }
}
