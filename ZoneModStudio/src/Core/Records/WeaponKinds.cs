using System.Collections.Generic;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Records
{
    // The game's closed vocabulary of calibers, ammo kinds and weapon record groups.
    public static class WeaponKinds
    {
        public const string SetupGroup = "WeaponData/WeaponGeneralSetupPrototypes";
        public const string AttrGroup = "WeaponData/WeaponAttributesPrototypes";
        public const string DmgGroup = "WeaponData/CharacterWeaponSettingsPrototypes";
        public const string Items = "ItemPrototypes";
        public const string CaliberPrefix = "EAmmoCaliber::";
        public const string TypePrefix = "EAmmoType::";
        public const string SlotPrefix = "EAttachSlot::";

        // The game's stock vocabulary.
        public static readonly string[] Calibers = { "A918", "A919", "A045", "A545", "A556", "A762", "A762NATO", "A762Sniper", "A939", "A012" };
        public static readonly string[] Types = { "Default", "ArmorPiercing", "Supersonic", "Expanding", "Incendiary" };

        // The planned record classes.
        public static readonly string[] Classes = { "weapon", "ammo" };

        // The five slots a buildable part can mount in.
        public static readonly string[] BuiltinSlots = { "Scope", "Barrel", "Handguard", "Lasersight", "Flashlight" };

        // The forks that get a fresh mod-keyed form: the setup, the player attributes and damage records,
        // and the magazine item.
        public static readonly string[] ForkKeys = { "setup", "player", "playerDmg", "mag" };
        public static bool IsWeaponFork(string key) { return key != null && System.Array.IndexOf(ForkKeys, key) >= 0; }

        /// <summary>
        /// Any key not listed, known or not, falls to EffectPrototypes.
        /// </summary>
        public static string GroupOf(string forkKey)
        {
            switch (forkKey)
            {
                case "setup": return SetupGroup;
                case "player": return AttrGroup;
                case "playerDmg": return DmgGroup;
                case "mag": return Items;
                case "explosion": return "ExplosionPrototypes";
                default: return "EffectPrototypes";
            }
        }

        // The mod-keyed SIDs; the two player records share theirs.
        public static string ForkSid(string sid, string key)
        {
            switch (key)
            {
                case "setup": return sid + "_GS";
                case "mag": return sid + "_Mag";
                default: return sid + "_Player";
            }
        }

        // The short form of a game enum value: the part after "::", or the value itself.
        public static string Short(string v)
        {
            if (v == null) return null;
            int i = v.IndexOf("::", System.StringComparison.Ordinal);
            // Only the first "::" splits, and the result is trimmed: " EAmmoType::Default " gives
            // "Default".
            return (i >= 0 ? v.Substring(i + 2) : v).Trim();
        }

        /// <summary>
        /// Counts written into ammo and magazine records are checked against this bound.
        /// </summary>
        public const int MaxAmmoByte = 255;
        public const int MaxBuiltins = 16;
        public const int MaxPreUpgrades = 16;
        public const int StashMax = 5;

        public static bool IsCaliber(string c) { return c != null && System.Array.IndexOf(Calibers, c) >= 0; }
        public static bool IsType(string t) { return t != null && System.Array.IndexOf(Types, t) >= 0; }

        /// <summary>
        /// An unknown kind gets the Default label.
        /// </summary>
        public static string TypeKey(string t)
        {
            switch (t)
            {
                case "Default": return "ammo.t.default";
                case "ArmorPiercing": return "ammo.t.ap";
                case "Supersonic": return "ammo.t.supersonic";
                case "Expanding": return "ammo.t.expanding";
                case "Incendiary": return "ammo.t.incendiary";
                default: return "ammo.t.default";
            }
        }

        public static string CaliberLabel(string cal, string lang)
        {
            return cal == null ? "" : Strings.Get(lang, "cal." + cal);
        }

        // "A762|ArmorPiercing" as a caliber and kind together with the stock label.
        public static string PairLabel(string pair, string lang)
        {
            // Anything not split into exactly two parts is returned unchanged, null included.
            string[] parts = (pair ?? "").Split('|');
            return parts.Length == 2 ? CaliberLabel(parts[0], lang) + ", " + Strings.Get(lang, TypeKey(parts[1])) : pair;
        }

        // The label key of a buildable slot; an unknown slot gets the scope's.
        public static string SlotKey(string slot)
        {
            switch (slot)
            {
                case "Scope": return "wpn.slot.scope";
                case "Barrel": return "wpn.slot.barrel";
                case "Handguard": return "wpn.slot.handguard";
                case "Lasersight": return "wpn.slot.laser";
                case "Flashlight": return "wpn.slot.flashlight";
                default: return "wpn.slot.scope";
            }
        }

        // A container's contents in stated order, or nothing where the record has none.
        public static List<CfgNode> Kids(CfgNode t, string name)
        {
            CfgNode k = t == null ? null : t.Child(name);
            return k != null && k.Kids != null ? k.Kids : new List<CfgNode>();
        }

        /// <summary>
        /// Only ZmsException is turned into null; other exceptions reach the caller.
        /// </summary>
        public static CfgNode Tree(GameIndex gi, Record r)
        {
            try
            {
                return r == null || gi == null ? null : gi.Tree(r);
            }
            catch (ZmsException)
            {
                return null;
            }
        }

        // True when the record comes only from the DLC overlay.
        public static bool DlcOnly(GameIndex gi, Record r)
        {
            return r != null && r.Layer == "dlc1" && gi.Get("base", r.Group, r.Key) == null;
        }

        // A record of this group by SID: in the given layer first, then the base layer, then the
        // link target; never a record of an edition.
        public static Record Find(GameIndex gi, string layer, string group, string sid)
        {
            // Empty SIDs and the "empty", "Empty" and "None" placeholders resolve to nothing.
            if (gi == null || string.IsNullOrEmpty(sid) || sid == "empty" || sid == "None" || sid == "Empty")
                return null;
            Record r = gi.Get(layer, group, sid);
            if (r == null && layer != "base")
                r = gi.Get("base", group, sid);
            if (r == null)
                r = gi.FindLinkTarget(layer, group, sid);
            // A record found in the given layer is still rejected when that layer is an edition.
            return r == null || Packs.IsEdition(r.Layer) ? null : r;
        }
    }
}
