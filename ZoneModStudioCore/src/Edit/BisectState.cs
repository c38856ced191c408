/*
 * Holds a saved bisect session and converts it to and from the JSON object written as bisect.json.
 * Units holds the lists of keys under test; Excluded, Off and Found refer to units by position,
 * and Culprit is one position, with -1 for none. Phase is one of the Phase* strings: Finished and
 * OnSearch group them, and RoundsLeft estimates the remaining work from Phase and Suspects. ToJson
 * and FromJson share key names, including "round" and "found" taken from the phase constants, so a
 * change on one side must be made on the other too.
 */
using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Edit
{
    /// <summary>
    /// One recorded answer of the session; Starts counts these, and ToJson writes each field under
    /// its own key.
    /// </summary>
    public sealed class BisectAnswer
    {
        public int Round;
        public string Answer;
        public string Utc;
        /// <summary>The stamped install in force at the answer (null = unstamped).</summary>
        public string InstallUtc;
        public bool Started;    // that round's deploy was attempted
    }

    /// <summary>
    /// The saved session, persisted as bisect.json.
    /// </summary>
    public sealed class BisectState
    {
        /// <summary>
        /// FromJson refuses any object whose format or formatVersion differs from these two values.
        /// </summary>
        public const string Format = "zms-bisect";
        public const int FormatVersion = 1;
        public const string PhaseRound0 = "round0";
        public const string PhaseRound = "round";
        public const string PhaseConfirm = "confirm";
        public const string PhaseFound = "found";
        public const string PhaseNotInMod = "notinmod";
        public const string PhaseSeveral = "several";
        public const string PhaseDone = "done";
        public const string PhaseOnRound = "onround";
        public const string PhaseOnConfirm = "onconfirm";
        public const string PhaseRest0 = "rest0";
        public const string PhaseCombo = "combo";
        public string ProjectId;
        public string StartedUtc;
        public string CheckpointId;
        public string Note;
        public bool Dirty;
        public bool FoundAlone;
        public string InstallUtc;
        /// <summary>
        /// True for the five end phases; RoundsLeft returns 0 for all of them.
        /// </summary>
        public bool Finished { get { return Phase == PhaseFound || Phase == PhaseNotInMod
            || Phase == PhaseSeveral || Phase == PhaseDone || Phase == PhaseCombo; } }
        public bool OnSearch { get { return Phase == PhaseOnRound || Phase == PhaseOnConfirm; } }
        /// <summary>Every culprit of a finished session: the isolated one plus companions.</summary>
        public List<int> Culprits()
        {
            // Found is copied, then Culprit is added only when it indexes a real unit and is not
            // already listed. Example: Found [2, 5] and Culprit 7 with 8 units gives [2, 5, 7];
            // Culprit -1 gives [2, 5].
            List<int> all = new List<int>(Found);
            if (Culprit >= 0 && Culprit < Units.Count && !all.Contains(Culprit)) all.Add(Culprit);
            return all;
        }

        /// <summary>
        /// Each unit is a list of keys; the integer lists and Culprit refer to units by their
        /// position here, so reordering Units changes what they mean.
        /// </summary>
        public readonly List<List<string>> Units = new List<List<string>>();
        public readonly List<int> Suspects = new List<int>();
        public readonly List<int> Excluded = new List<int>();
        public readonly List<int> Off = new List<int>();
        public readonly List<int> Found = new List<int>();
        public readonly List<BisectAnswer> Answers = new List<BisectAnswer>();
        /// <summary>
        /// Keys compare ordinally, so keys that differ only in case are separate entries.
        /// </summary>
        public readonly Dictionary<string, JObject> Parked = new Dictionary<string, JObject>(StringComparer.Ordinal);
        public int Round = 1;
        public string Phase = PhaseRound;
        public int Culprit = -1;

        public int Remaining
        {
            get
            {
                int n = 0;
                // Counts unit positions not in Excluded, so a repeated index in Excluded lowers
                // the count only once. Example: 6 units with Excluded [1, 4, 4] gives 4.
                for (int i = 0; i < Units.Count; i++) n += Excluded.Contains(i) ? 0 : 1;
                return n;
            }
        }

        public int Starts { get { return Answers.Count; } }

        public List<string> OffKeys()
        {
            List<string> keys = new List<string>();
            // Indices outside Units are skipped, keys come out in Off's order, and a repeated
            // index adds its keys again.
            foreach (int u in Off) if (u >= 0 && u < Units.Count) keys.AddRange(Units[u]);
            return keys;
        }

        public List<string> AllKeys()
        {
            List<string> keys = new List<string>();
            foreach (List<string> u in Units) keys.AddRange(u);
            return keys;
        }

        public int RoundsLeft
        {
            get
            {
                if (Finished) return 0;
                int n = Suspects.Count, left = 0;
                // Counts halvings, rounding up, until one suspect is left. Example: 5 suspects go
                // 5, 3, 2, 1, so left is 3 and the ordinary search phase returns 4.
                while (n > 1) { n = (n + 1) / 2; left++; }
                // Before the search, the estimate is one round, plus Bisect.Halvings of the
                // remaining units, plus one more.
                if (Phase == PhaseRound0 || Phase == PhaseRest0) return 1 + Bisect.Halvings(Remaining) + 1;
                // A confirm phase always reports exactly one round left.
                if (Phase == PhaseConfirm || Phase == PhaseOnConfirm) return 1;
                return left + 1;
            }
        }

        public JObject ToJson()
        {
            JObject o = new JObject();
            o["format"] = Format;
            o["formatVersion"] = FormatVersion;
            o["projectId"] = ProjectId;
            o["startedUtc"] = StartedUtc;
            o["checkpointId"] = CheckpointId;
            // A null note is written as an empty string, so it reads back as empty rather than
            // null.
            o["note"] = Note ?? "";
            List<object> units = new List<object>();
            foreach (List<string> u in Units) units.Add(new List<object>(u.ToArray()));
            o["units"] = units;
            o["suspects"] = Ints(Suspects);
            o["excluded"] = Ints(Excluded);
            // The round number is stored under "round", the text of PhaseRound; FromJson and each
            // answer object use the same key.
            o[PhaseRound] = Round;
            o["off"] = Ints(Off);
            List<object> answers = new List<object>();
            foreach (BisectAnswer a in Answers)
            {
                JObject ao = new JObject();
                ao[PhaseRound] = a.Round;
                ao["answer"] = a.Answer;
                ao["utc"] = a.Utc;
                ao["installUtc"] = a.InstallUtc;
                ao["started"] = a.Started;
                answers.Add(ao);
            }
            o["answers"] = answers;
            o["phase"] = Phase;
            o["dirty"] = Dirty;
            o["culprit"] = Culprit;
            o[PhaseFound] = Ints(Found);
            o["foundAlone"] = FoundAlone;
            o["installUtc"] = InstallUtc;
            JObject parked = new JObject();
            foreach (KeyValuePair<string, JObject> kv in Parked) parked[kv.Key] = kv.Value;
            o["parked"] = parked;
            return o;
        }

        private static List<object> Ints(List<int> l)
        {
            List<object> r = new List<object>();
            foreach (int i in l) r.Add(i);
            return r;
        }

        private static void ReadInts(List<object> a, List<int> into)
        {
            foreach (object x in a ?? new List<object>())
            {
                JNumber n = x as JNumber;
                long v;
                // Entries that are not a JNumber or fail TryLong are dropped instead of failing
                // the load.
                if (n != null && n.TryLong(out v)) into.Add((int)v);
            }
        }

        public static BisectState FromJson(JObject o)
        {
            // A null object, another format or a version other than 1 throws ZmsException E22; a
            // missing version reads as 0 and fails as well.
            if (o == null || o.Str("format") != Format || o.Long("formatVersion", 0) != FormatVersion)
                throw new ZmsException("E22", "bisect.json", null);
            BisectState s = new BisectState();
            s.ProjectId = o.Str("projectId");
            s.StartedUtc = o.Str("startedUtc");
            s.CheckpointId = o.Str("checkpointId");
            s.Note = o.Str("note");
            // Missing fields take the same defaults as a new session: round 1, phase round,
            // culprit -1.
            s.Round = (int)o.Long(PhaseRound, 1);
            s.Phase = o.Str("phase") ?? PhaseRound;
            s.Dirty = o.Bool("dirty", false);
            s.Culprit = (int)o.Long("culprit", -1);
            s.InstallUtc = o.Str("installUtc");
            s.FoundAlone = o.Bool("foundAlone", false);
            JObject parked = o.Obj("parked");
            // Only parked entries whose value is an object are kept; other values are skipped.
            if (parked != null) foreach (string k in parked.Keys)
            {
                JObject pe = parked.Obj(k);
                if (pe != null) s.Parked[k] = pe;
            }
            ReadInts(o.Arr(PhaseFound), s.Found);
            foreach (object u in o.Arr("units") ?? new List<object>())
            {
                List<string> keys = new List<string>();
                foreach (object k in (List<object>)u) keys.Add((string)k);
                s.Units.Add(keys);
            }
            ReadInts(o.Arr("suspects"), s.Suspects);
            ReadInts(o.Arr("excluded"), s.Excluded);
            ReadInts(o.Arr("off"), s.Off);
            // Missing answer fields fall back to round 0 and not started.
            foreach (JObject a in o.Arr("answers") ?? new List<object>())
                s.Answers.Add(new BisectAnswer { Round = (int)a.Long(PhaseRound, 0), Answer = a.Str("answer"),
                    Utc = a.Str("utc"), InstallUtc = a.Str("installUtc"), Started = a.Bool("started", false) });
            return s;
        }
    }
}
