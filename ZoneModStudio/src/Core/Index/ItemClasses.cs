/*
 * Turns catalog keys and item-type strings into the class names the browser uses, folds those
 * classes into a small set of chips, and picks a glyph resource name for each class. Weapon
 * classes come from the text after a key's last underscore, and other item classes come from
 * EItemType and EConsumableType strings. Glyph accepts a class from either source and falls back
 * on the row's kind.
 */
using System;

namespace ZoneModStudio.Core.Index
{
    /// <summary>
    /// Browser classes and glyph choice for catalog rows.
    /// </summary>
    public static class ItemClasses
    {
        /// <summary>
        /// Exactly the eight values WeaponBySuffix can return.
        /// </summary>
        public static readonly string[] WeaponClasses =
        {
            "pistol", "shotgun", "rifle", "sniper", "marksman", "smg", "mg", "launcher"
        };
        /// <summary>
        /// Exactly the values SubChip can return.
        /// </summary>
        public static readonly string[] SubChips =
        {
            "ammo", "medicine", "food", "artifact", "attach", "grenade", "other"
        };

        public static string WeaponBySuffix(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            // A key with no underscore, or one that ends in an underscore, has no suffix. Matching
            // ignores case, so "Gun_Mk2_dmr" gives "DMR" and then "marksman".
            int u = key.LastIndexOf('_');
            if (u < 0 || u == key.Length - 1) return null;
            switch (key.Substring(u + 1).ToUpperInvariant())
            {
                case "HG": return "pistol";
                case "SG": return "shotgun";
                case "ST": case "AR": return "rifle";
                case "SP": case "SR": return "sniper";
                case "DMR": return "marksman";
                case "PP": case "SMG": return "smg";
                case "MG": return "mg";
                case "GL": return "launcher";
                default: return null;
            }
        }

        /// <summary>
        /// The "x_" prefix makes the whole token count as the suffix, so "sr" gives true. A token
        /// that contains an underscore is judged only by its last part.
        /// </summary>
        public static bool IsWeaponSuffix(string token) { return WeaponBySuffix("x_" + token) != null; }

        public static string FromItemType(string type, string consumable)
        {
            switch (type ?? "")
            {
                case "EItemType::Ammo": return "ammo";
                case "EItemType::Artifact": return "artifact";
                case "EItemType::Attach": return "attach";
                case "EItemType::Grenade": return "grenade";
                case "EItemType::Info": return "info";
                case "EItemType::Detector": return "detector";
                case "EItemType::Binoculars": return "binoculars";
                case "EItemType::NightVisionGoggles": return "nvg";
                case "EItemType::MutantLoot": return "mutantloot";
                case "EItemType::Armor": return "armor";
                // The consumable argument is read only for this type. An unknown consumable type
                // stays the general "consumable".
                case "EItemType::Consumable":
                    if (consumable == "EConsumableType::Medicine") return "medicine";
                    if (consumable == "EConsumableType::Food") return "food";
                    return "consumable";
                default: return "other";
            }
        }

        public static string SubChip(string cls)
        {
            // Every other class, including weapons, armor and "consumable", falls into "other".
            return cls == "ammo" || cls == "medicine" || cls == "food" || cls == "artifact" ||
                   cls == "attach" || cls == "grenade" ? cls : "other";
        }

        public static string Glyph(string cls, string kind)
        {
            switch (cls)
            {
                case "pistol": return "K.Pistol";
                case "shotgun": return "K.Shotgun";
                case "sniper": case "marksman": return "K.Sniper";
                case "launcher": case "rifle": case "smg": case "mg": return "K.Rifle";
                case "armor": return "K.Armor";
                case "medicine": return "K.Medkit";
                case "food": return "K.Food";
                case "ammo": return "K.Ammo";
                case "artifact": return "K.Artefact";
                case "grenade": return "K.Grenade";
                case "attach": return "K.Scope";
                case "info": return "K.Document";
                case "npc": return "K.Person";
                case "trader": return "K.Trader";
                // An unmatched class such as "other" or "detector" falls back on kind, so a weapon
                // row with no class still shows the rifle glyph.
                default:
                    if (kind == "weapon") return "K.Rifle";
                    if (kind == "npc") return "K.Person";
                    if (kind == "trader") return "K.Trader";
                    return "K.Box";
            }
        }
    }
}
