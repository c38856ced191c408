using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Records
{
    /// <summary>One value an own record may set: the part it lives in (<c>item</c>, <c>setup</c>,
    /// <c>player</c>, <c>playerDmg</c>, <c>mag</c>, <c>effect</c>, <c>explosion</c>), its path there, its stored
    /// range, and a lock partner moved with it.</summary>
    public sealed class OwnFieldDef
    {
        public string Id;
        public string Rec;
        public string[] Path;
        /// <summary>The sheet group; <c>protection</c> gets its own.</summary>
        public string Group;
        public double Min, Max;
        /// <summary>How the value is shown: <c>rpm</c> (an interval shown as rounds per minute) or
        /// <c>cm</c> (centimetres shown as metres); null shows it as stored.</summary>
        public string Converter;
        public string LinkRec;
        public string[] LinkPath;
        public string LinkId;
        /// <summary>The partner keeps the same value rather than the same proportion.</summary>
        public bool LinkSame;
        /// <summary>A min/max pair: ValueMax moves with the value.</summary>
        public bool Pair;
        public string[] PairPath;

        public string Label(string lang) { return Strings.Get(lang, "own.f." + Id); }
    }

    /// <summary>The fields an own record may set, by class.</summary>
    public static class OwnFields
    {
        public static readonly string[] Protections = { "Burn", "Shock", "ChemicalBurn", "Radiation", "PSY", "Strike" };

        static readonly List<OwnFieldDef> All = new List<OwnFieldDef>
        {
            F("item.cost", "item", 0, 10000000, "Cost"),
            F("item.weight", "item", 0, 1000, "Weight"),
            F("item.durability", "item", 1, 100000, "MaxDurability"),
            F("weapon.damage", "playerDmg", 0, 10000, "BaseDamage"),
            F("weapon.armorPiercing", "playerDmg", 0, 100, "ArmorPiercing"),
            F("weapon.damageUI", "playerDmg", 0.05, 1, "DamageUI"),
            F("weapon.rateUI", "playerDmg", 0.05, 1, "RateOfFireUI"),
            new OwnFieldDef { Id = "weapon.rpm", Rec = "setup", Path = new[] { "FireInterval" }, Min = 0.005, Max = 60, Converter = "rpm" },
            F("weapon.recoil", "setup", 0, 1000, "Recoil"),
            F("weapon.spread", "setup", 0, 1000, "Dispersion"),
            F("weapon.wear", "setup", 0, 1000, "DurabilityDamagePerShot"),
            F("weapon.maxammo", "setup", 1, 1000, "MaxAmmo"),
            F("weapon.magazine", "mag", 1, 1000, "Magazine", "MaxAmmo"),
            F("ammo.damage", "item", 0, 10000, "Damage"),
            F("ammo.pierce", "item", 0, 100, "ArmorPiercing"),
            F("ammo.wear", "item", 0, 1000, "DurabilityDamage"),
            F("ammo.recoil", "item", 0, 1000, "Recoil"),
            F("ammo.spread", "item", 0, 1000, "Dispersion"),
            F("ammo.pack", "item", 1, 1000, "StackSize"),
            new OwnFieldDef { Id = "effect.value", Rec = "effect", Path = new[] { "ValueMin" }, Min = -100000, Max = 100000, Pair = true },
            F("effect.duration", "effect", 0, 100000, "Duration"),
            F("effect.charges", "effect", 0, 1000, "Charges"),
            new OwnFieldDef { Id = "explosion.radius", Rec = "explosion", Path = new[] { "Radius" }, Min = 0, Max = 100000, Converter = "cm" },
        };

        static OwnFieldDef F(string id, string rec, double min, double max, params string[] path)
        {
            return new OwnFieldDef { Id = id, Rec = rec, Path = path, Min = min, Max = max };
        }

        public static OwnFieldDef Get(string id)
        {
            if (id == null) return null;
            foreach (var d in All) if (d.Id == id) return d;
            const string prot = "armor.protection.";
            if (id.StartsWith(prot, StringComparison.Ordinal) && Array.IndexOf(Protections, id.Substring(prot.Length)) >= 0)
                return new OwnFieldDef { Id = id, Rec = "item", Group = "protection", Path = new[] { "Protection", id.Substring(prot.Length) }, Min = 0, Max = 100000 };
            return null;
        }

        /// <summary>The item's own fields a clone of this class shows (weapons and ammo have their own sheet).</summary>
        public static List<OwnFieldDef> ItemFieldsFor(string cls)
        {
            var list = new List<OwnFieldDef> { Get("item.cost"), Get("item.weight") };
            if (cls == "armour")
            {
                list.Add(Get("item.durability"));
                foreach (string p in Protections) list.Add(Get("armor.protection." + p));
            }
            return list;
        }

        public static List<OwnFieldDef> EffectFieldsFor(string cls)
        {
            var list = new List<OwnFieldDef>();
            if (cls == "consumable" || cls == "artifact")
                foreach (string id in new[] { "effect.value", "effect.duration", "effect.charges" }) list.Add(Get(id));
            return list;
        }

        public static List<OwnFieldDef> ExplosionFieldsFor(string cls)
        {
            var list = new List<OwnFieldDef>();
            if (cls == "grenade") list.Add(Get("explosion.radius"));
            return list;
        }

        /// <summary>The kind the value is written as: the donor's own, but a shown-converted whole number becomes a float.</summary>
        public static string KindFor(OwnFieldDef d, string vanilla)
        {
            string k = ValueLexer.KindOf(vanilla);
            return k == "int" && d != null && d.Converter != null ? "float" : k;
        }

        public static double ToDisplay(OwnFieldDef d, double stored)
        {
            return d.Converter == "cm" ? stored / 100 : NumberInput.ToDisplay(d.Converter, stored);
        }

        public static double FromDisplay(OwnFieldDef d, double shown)
        {
            return d.Converter == "cm" ? shown * 100 : NumberInput.FromDisplay(d.Converter, shown);
        }

        /// <summary>The stored range as shown, low to high (an interval shown as a rate turns over).</summary>
        public static void DisplayRange(OwnFieldDef d, out double lo, out double hi)
        {
            lo = ToDisplay(d, d.Min); hi = ToDisplay(d, d.Max);
            if (lo > hi) { double t = lo; lo = hi; hi = t; }
        }
    }
}
