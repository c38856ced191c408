using System;
using System.Collections.Generic;
using System.Globalization;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Proof
{
    /// <summary>The player's own test results, kept in the settings ("gateEvidence": a list of
    /// {projectVersion, test, result, exe, source, confirmedUtc}), one per test and game version.
    /// They join the shipped results in the game's view (proof scope 10).</summary>
    public static class Evidence
    {
        public const string Key = "gateEvidence";

        /// The stored results, or null when there are none.
        public static List<object> Effective(JObject settings)
        {
            var list = settings == null ? null : settings.Arr(Key);
            return list == null || list.Count == 0 ? null : list;
        }

        public static JObject Find(JObject settings, string test, string version)
        {
            foreach (object o in Effective(settings) ?? new List<object>())
            {
                var e = o as JObject;
                if (e != null && e.Str("test") == test && e.Str("projectVersion") == version) return e;
            }
            return null;
        }

        public static void Set(JObject settings, string test, string result, string version, string exe, string source)
        {
            Reset(settings, test, version);
            var list = settings.Arr(Key);
            if (list == null) { list = new List<object>(); settings[Key] = list; }
            list.Add(Entry(test, result, version, exe, source));
        }

        /// Forgets the result of one test for one version; true when one was stored.
        public static bool Reset(JObject settings, string test, string version)
        {
            var list = settings == null ? null : settings.Arr(Key);
            var e = Find(settings, test, version);
            return e != null && list.Remove(e);
        }

        /// The stored results as they would be with this one set (a null result: forgotten); nothing is written.
        public static List<object> With(JObject settings, string test, string result, string version)
        {
            return WithAll(settings, new[] { new KeyValuePair<string, string>(test, result) }, version);
        }

        static List<object> WithAll(JObject settings, IEnumerable<KeyValuePair<string, string>> changes, string version)
        {
            var list = new List<object>();
            var changed = new HashSet<string>(StringComparer.Ordinal);
            foreach (var c in changes) changed.Add(c.Key);
            foreach (object o in Effective(settings) ?? new List<object>())
            {
                var e = o as JObject;
                if (e != null && e.Str("projectVersion") == version && changed.Contains(e.Str("test"))) continue;
                list.Add(o);
            }
            foreach (var c in changes) if (c.Value != null) list.Add(Entry(c.Key, c.Value, version, null, "manual"));
            return list;
        }

        static JObject Entry(string test, string result, string version, string exe, string source)
        {
            var e = new JObject();
            e["projectVersion"] = version; e["test"] = test; e["result"] = result;
            if (exe != null) e["exe"] = exe;
            e["source"] = source;
            e["confirmedUtc"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            return e;
        }

        /// The game exe's hash, shortened to 16 hex digits.
        public static string Exe16(string sha256)
        {
            return sha256 == null ? null : sha256.Length <= 16 ? sha256 : sha256.Substring(0, 16);
        }

        /// The index's view, rebuilt with the stored results.
        public static void Apply(GameIndex gi, JObject settings)
        {
            if (gi == null) return;
            gi.GateView = Gates.For(gi.ProjectVersion, "top", Effective(settings));
        }

        /// Edits switched off by a gate that the game's view no longer locks.
        public static List<EditEntry> Reenable(GameIndex gi, Project p)
        {
            var list = new List<EditEntry>();
            if (gi == null || p == null) return list;
            foreach (var e in p.Disabled)
            {
                if (Switches.ReasonOf(e) != Switches.ReasonGate) continue;
                var g = Gates.GateOf(gi, p, e);
                if (g != null && !g.Locked) list.Add(e);
            }
            return list;
        }

        /// What recording these results (test → result, null to forget) would change; nothing is written.
        public static EvidenceEffect Effect(GameIndex gi, JObject settings, List<KeyValuePair<string, string>> changes, Project p)
        {
            string version = gi.ProjectVersion;
            var before = Gates.For(version, "top", Effective(settings));
            var after = Gates.For(version, "top", WithAll(settings, changes, version));
            var r = new EvidenceEffect { StripBefore = before.CoreStrip, StripAfter = after.CoreStrip,
                PlacementHint = after.PlacementHint && !before.PlacementHint };
            r.StripWaits.AddRange(after.CoreWaiting());
            foreach (var f in Gates.Families)
            {
                var c = new EvidenceEffect.FamilyChange { Family = f.Id, Before = before.FamilyState(f.Id), After = after.FamilyState(f.Id),
                    BeforeLook = before.Look(f.Id), AfterLook = after.Look(f.Id), TagBefore = before.FamilyTagged(f.Id), TagAfter = after.FamilyTagged(f.Id) };
                // Listed when the family's row state or its tag changes: a family that only comes
                // to work in part keeps its state and is left out.
                if (c.TagBefore != c.TagAfter || c.BeforeLook.State != c.AfterLook.State)
                    r.Families.Add(c);
            }
            if (p == null) return r;
            string placement = p.Placement;
            foreach (var e in p.Edits)
                if (Locked(gi, after, placement, e) && !Locked(gi, before, placement, e)) r.LockedEdits.Add(e);
            foreach (var e in p.Disabled)
                if (Switches.ReasonOf(e) == Switches.ReasonGate && gi.Get(e.Layer, e.Group, e.Root) != null && !Locked(gi, after, placement, e)) r.Unlocked++;
            return r;
        }

        static bool Locked(GameIndex gi, GateView v, string placement, EditEntry e)
        {
            var rec = gi.Get(e.Layer, e.Group, e.Root);
            if (rec == null) return false;
            string fid = e.Raw.Str("fieldId");
            return v.Placed(placement).Of(rec, e.Path, e.Kind, fid == null ? null : FieldCatalog.Get(fid, e.Group)).Locked;
        }
    }

    /// What a change of the player's results would do (the confirmation's preview).
    public sealed class EvidenceEffect
    {
        public sealed class FamilyChange
        {
            public string Family;
            public GateState Before, After;
            public FamilyLook BeforeLook, AfterLook;
            public bool TagBefore, TagAfter;
        }

        public readonly List<FamilyChange> Families = new List<FamilyChange>();
        public bool StripBefore, StripAfter;
        /// The tests the core still waits for afterwards.
        public readonly List<string> StripWaits = new List<string>();
        /// Edits that would become locked.
        public readonly List<EditEntry> LockedEdits = new List<EditEntry>();
        /// Gate-switched-off edits that could come back on.
        public int Unlocked;
        public bool PlacementHint;
    }
}
