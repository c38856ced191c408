using System;
using System.Collections.Generic;

namespace ZoneModStudio.Core.Proof
{
    /// One game test of the proof table (gates.json "tests"): what it ran and what it proves.
    public sealed class GateTest
    {
        public string Id;
        public string Source;
        /// The label this test decides (a label test proves no mechanism); null for a mechanism test.
        public string Decides;
        public bool Blames;
        public string LabelUk, LabelEn;
        /// Why the test is off for good on this game I/O version; null while it counts.
        public string VoidUk, VoidEn;
        public readonly List<GateEditKey> Edits = new List<GateEditKey>();
        public readonly List<string> Semantic = new List<string>();
        public readonly List<string> Mechanisms = new List<string>();

        public bool Void { get { return VoidUk != null || VoidEn != null; } }
        public string Label(string lang) { return (lang == "uk" ? LabelUk ?? LabelEn : LabelEn ?? LabelUk) ?? Id; }
        public string VoidText(string lang) { return lang == "uk" ? VoidUk ?? VoidEn : VoidEn ?? VoidUk; }
    }

    /// A shipped version family (gates.json "families"): the mechanisms it covers and the tests that check it.
    public sealed class GateFamily
    {
        public string Id;
        public string LabelUk, LabelEn;
        /// Marked with the core when the core is recommended against.
        public bool Strip;
        /// Shown on the proof page only.
        public bool Page;
        public readonly List<string> Mechanisms = new List<string>();
        public readonly List<string> Checks = new List<string>();

        public string Label(string lang) { return (lang == "uk" ? LabelUk ?? LabelEn : LabelEn ?? LabelUk) ?? Id; }

        /// Does the family cover this mechanism (its patterns, "src:*" for any source mechanism)?
        public bool Covers(string mechanism)
        {
            foreach (string p in Mechanisms) if (Gates.Matches(p, mechanism)) return true;
            return false;
        }
    }

    /// The shape of one edit, as far as the proof cares: where it lands and what it writes.
    public sealed class GateEditKey
    {
        public string Pack;
        public string Group;
        public string Kind;
        public string FieldId;
        public bool SrcTop;
        public string Placement;
        public bool RootKey;
        public List<string> Path = new List<string>();

        public static GateEditKey Of(Model.Record r, IList<string> path, string kind, string fieldId, string placement)
        {
            return new GateEditKey { Pack = r.Pack, Group = r.Group, Kind = kind, FieldId = fieldId, Placement = placement,
                SrcTop = Gates.IsTopSrc(r.Pack, r.Group, r.Src), RootKey = r.Sid != null && r.Sid != r.Key,
                Path = new List<string>(path ?? new List<string>()) };
        }
    }

    /// The judgement of one edit in one game's view.
    public sealed class EditGate
    {
        public readonly List<string> Mechanisms = new List<string>();
        public readonly List<string> Families = new List<string>();
        /// The weakest state of its mechanisms.
        public GateState State = GateState.Proven;
        public bool Locked;
        public string LockTest;
        public string LockMechanism;
        public bool Inferred;
        public bool Tag;
        public readonly List<string> TagFamilies = new List<string>();
    }

    /// How one family reads on the proof page.
    public sealed class FamilyLook
    {
        public GateState State;
        public readonly List<string> Failed = new List<string>();
        public readonly List<string> BlamedBy = new List<string>();
        /// Only some of the family's source mechanisms failed.
        public bool Partial;
        /// "top" or "nested": the source placement that failed when Partial.
        public string FailedSrc;
    }

    /// The state of a mechanism of the own layers (world, weapon, model, own items).
    public enum MechState
    {
        Failed,
        Unknown,
        Proven
    }

    /// Thresholds of a family's look, on the GateState scale a look holds: Unknown is a locked
    /// family, Consistent one that needs no further check.
    public enum LookState
    {
        Unknown = GateState.Failed,
        Consistent = GateState.Inferred
    }
}
