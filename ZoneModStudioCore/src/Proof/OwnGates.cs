using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Proof
{
    /// <summary>One in-game check of a layer the Studio writes itself (own items, world, weapons,
    /// models): gates.json "own", "world", "weapon" and "model", each a list of
    /// {id, label {uk, en}, mechanisms [..]}. Its result is read from the game's view like any test.</summary>
    public sealed class OwnGateTest
    {
        public string Id;
        public string LabelUk, LabelEn;
        public readonly List<string> Mechanisms = new List<string>();

        public string Label(string lang) { return (lang == "uk" ? LabelUk ?? LabelEn : LabelEn ?? LabelUk) ?? Id; }

        // The sections as read, by name: gates.json is loaded once, so each is read once.
        static readonly Dictionary<string, List<OwnGateTest>> sections = new Dictionary<string, List<OwnGateTest>>();

        internal static List<OwnGateTest> Read(string section)
        {
            lock (sections)
                if (sections.TryGetValue(section, out var read)) return read;
            var list = new List<OwnGateTest>();
            foreach (object o in Gates.Data.Arr(section) ?? new List<object>())
            {
                var t = o as JObject;
                if (t == null || t.Str("id") == null) continue;
                var lb = t.Obj("label");
                var g = new OwnGateTest { Id = t.Str("id"), LabelUk = lb?.Str("uk"), LabelEn = lb?.Str("en") };
                foreach (object m in t.Arr("mechanisms") ?? new List<object>()) if (m is string) g.Mechanisms.Add((string)m);
                list.Add(g);
            }
            lock (sections) sections[section] = list;
            return list;
        }

        /// A pass of any test carrying the mechanism proves it; else a fail fails it; else nothing is known.
        internal static GateState StateOf(GateView v, List<OwnGateTest> tests, string mechanism)
        {
            bool failed = false;
            if (v != null)
                foreach (var t in tests)
                {
                    if (!t.Mechanisms.Contains(mechanism)) continue;
                    string r = v.ResultOf(t.Id);
                    if (r == "pass") return GateState.Proven;
                    if (r == "fail") failed = true;
                }
            return failed ? GateState.Failed : GateState.Experimental;
        }

        /// The layer is marked experimental while any of its checks has not passed (or none exists).
        internal static bool Tagged(GateView v, List<OwnGateTest> tests, Func<OwnGateTest, bool> only)
        {
            bool any = false;
            foreach (var t in tests)
            {
                if (only != null && !only(t)) continue;
                any = true;
                if (v == null || v.ResultOf(t.Id) != "pass") return true;
            }
            return !any;
        }
    }

    /// The own-item layer's checks.
    public static class OwnGates
    {
        public static List<OwnGateTest> Tests { get { return OwnGateTest.Read("own"); } }
        public static bool Tagged(GateView v) { return OwnGateTest.Tagged(v, Tests, null); }
    }

    /// The world layer's checks (guide points, zones, relations …).
    public static class WorldGates
    {
        /// The psy area's gate name: a psy area waits until it is proven.
        public const string PsyArea = "spawn:Radiation:psy";

        public static List<OwnGateTest> Tests { get { return OwnGateTest.Read("world"); } }

        public static MechState State(GateView v, string mechanism)
        {
            var s = OwnGateTest.StateOf(v, Tests, mechanism);
            return s == GateState.Proven ? MechState.Proven : s == GateState.Failed ? MechState.Failed : MechState.Unknown;
        }

        public static bool PsyAreaOpen(GateView v) { return State(v, PsyArea) == MechState.Proven; }

        /// A kind is marked while a check of its mechanisms ("kind:…") has not passed.
        public static bool Tagged(GateView v, string kind)
        {
            return OwnGateTest.Tagged(v, Tests, t => kind == null || t.Mechanisms.Exists(m => m.StartsWith(kind + ":", StringComparison.Ordinal)));
        }
    }

    /// The weapon and ammo layer's checks.
    public static class WeaponGates
    {
        public const string Incendiary = "ammo:type:Incendiary";

        public static List<OwnGateTest> Tests { get { return OwnGateTest.Read("weapon"); } }

        public static GateState State(GateView v, string mechanism) { return OwnGateTest.StateOf(v, Tests, mechanism); }

        public static bool Tagged(GateView v) { return OwnGateTest.Tagged(v, Tests, null); }

        public static bool IncendiaryChecked(GateView v) { return State(v, Incendiary) == GateState.Proven; }

        /// Every mechanism a weapon or ammo record writes.
        public static List<string> MechanismsOf(OwnRecord r)
        {
            var m = new List<string>();
            if (WeaponSpec.IsWeapon(r))
            {
                m.Add("weapon:clone");
                if (WeaponSpec.Caliber(r) != null) m.Add("weapon:caliber");
                if (WeaponSpec.AmmoTypes(r) != null) m.Add("weapon:ammo");
                if (WeaponSpec.MagMode(r) != "base") m.Add("weapon:magazine:" + WeaponSpec.MagMode(r));
                if (WeaponSpec.Builtins(r).Count > 0) m.Add("weapon:builtin");
                if (WeaponSpec.PreUpgrades(r).Count > 0) m.Add("weapon:preupgrade");
                if (r.ModelAssetId != null) m.Add("weapon:model");
            }
            else if (WeaponSpec.IsAmmo(r))
            {
                m.Add("ammo:clone");
                if (WeaponSpec.AmmoType(r) != null) m.Add("ammo:type:" + WeaponSpec.AmmoType(r));
                if (WeaponSpec.FitsVanilla(r)) m.Add("ammo:vanilla");
            }
            return m;
        }
    }

    /// The own-model layer's checks.
    public static class ModelGates
    {
        public static List<OwnGateTest> Tests { get { return OwnGateTest.Read("model"); } }
        public static bool Tagged(GateView v) { return OwnGateTest.Tagged(v, Tests, null); }
    }
}
