using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Index;
using M = ZoneModStudio.Core.Model;

namespace ZoneModStudio.Core.World
{
    /// <summary>The effect kinds a technician can give, drawn from EffectPrototypes.cfg: every donor record of an allowed Type and ValueMin leaf already seen on upgrades, with the range of ValueMin seen across donors of that Type.</summary>
    public static class UpgEffects
    {
        public static readonly string[] WeaponTypes =
            { "WeaponItemWeight", "Recoil", "Dispersion", "AimingTime", "ArmorPiercing",
              "CoverPiercing", "MinBulletDistanceDamage", "MaxDurability" };
        public static readonly string[] ArmourTypes =
            { "ArmorItemWeight", "ProtectionBurn", "ProtectionShock", "ProtectionStrike",
              "ProtectionChemical", "ProtectionRadiation", "ProtectionPSY", "RegenStamina",
              "ArtifactSlots", "MaxDurability" };

        /// <summary>At most one EffectKind per allowed Type, in the order of the allowed list; the first donor in ordinal order gives the literal.</summary>
        public static List<UpgEffectKind> Catalog(GameIndex gi, bool armour)
        {
            var list = new List<UpgEffectKind>();
            var allowed = new List<string>(armour ? ArmourTypes : WeaponTypes);
            var first = new Dictionary<string, UpgEffectKind>(StringComparer.Ordinal);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // This first pass gathers every effect SID that any UpgradePrototypes record lists.
            // Only those SIDs become donor candidates, and the set keeps each one once.
            foreach (M.Record r in gi.Records)
            {
                if (r.Group != "UpgradePrototypes") continue;
                CfgNode tree = UpgradeGrid.Tree(gi, r);
                CfgNode effects = tree == null ? null : tree.Child("EffectPrototypeSIDs");
                foreach (CfgNode e in effects == null || effects.Kids == null ? new List<CfgNode>() : effects.Kids)
                {
                    if (!string.IsNullOrEmpty(e.Value)) seen.Add(e.Value);
                }
            }
            var keys = new List<string>(seen);
            // The ordinal sort makes "first donor" the same on every run, whatever order the index
            // yields records in.
            keys.Sort(StringComparer.Ordinal);
            foreach (string key in keys)
            {
                M.Record r = gi.Get("base", "EffectPrototypes", key);
                CfgNode t = UpgradeGrid.Tree(gi, r);
                string type = UpgradeGrid.Short(t == null ? null : t.Leaf("Type"));
                string literal = t == null ? null : t.Leaf("ValueMin");
                // A donor with no Type, with a Type outside the allowed list, or with no ValueMin
                // is skipped.
                if (type == null || !allowed.Contains(type) || literal == null) continue;
                double v;
                // A ValueMin the lexer cannot read as a scalar drops that donor rather than
                // failing the whole catalogue.
                try { v = ValueLexer.Scalar(literal); }
                catch (FormatException) { continue; }
                UpgEffectKind k;
                if (!first.TryGetValue(type, out k))
                {
                    k = new UpgEffectKind { Type = type, Donor = key, Literal = literal, Min = v, Max = v, Armour = armour, Label = "upg.eff." + type };
                    first[type] = k;
                    continue;
                }
                // A second donor of the same Type widens the range only, first donor wins the literal.
                if (v < k.Min) k.Min = v;
                if (v > k.Max) k.Max = v;
            }
            // The output follows the allowed-list order, not the donor order. A Type with no
            // usable donor is absent, so the list can be empty.
            foreach (string type in allowed)
            {
                UpgEffectKind k;
                if (first.TryGetValue(type, out k)) list.Add(k);
            }
            return list;
        }

        /// <summary>Renders a value in the literal kind of its donor: a fractional value over an integer donor renders as a float, and any kind other than percent, int or float renders as a float.</summary>
        public static string Render(string donorLiteral, double value)
        {
            string kind = ValueLexer.KindOf(donorLiteral);
            // For example, an integer donor literal with the value 2.5 renders as a float, so the
            // fraction is kept.
            if (kind == "int" && value != Math.Floor(value)) kind = "float";
            return ValueLexer.Render(kind == "percent" || kind == "int" || kind == "float" ? kind : "float", value);
        }
    }
}
