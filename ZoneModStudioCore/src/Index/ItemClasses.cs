using System;

namespace ZoneModStudio.Core.Index
{
    /// <summary>
    /// Item Browser type classification (web/11 section‑3.3): maps logic ids / item‑type
    /// onto classes + glyphs, independently of GameDB. Weapon class is derived from the id suffix.
    /// </summary>
    public static class ItemClasses
    {
        /// <summary>Weapon classes.</summary>
        public static readonly string[] WeaponClasses =
        {
            "pistol","shotgun","rifle","sniper","marksman","smg","mg","launcher"
        };

        /// <summary>Weapon class by the `_SUFFIX` at the end of the logic id, or null.</summary>
        public static string WeaponBySuffix(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            int u = key.LastIndexOf('_');
            // A trailing underscore leaves an empty suffix, so it is rejected here rather than
            // falling through to the switch; an id with no underscore has no suffix.
            if (u < 0 || u == key.Length - 1) return null;
            // The suffix is matched without regard to case, so "abc_ar" and "ABC_AR" both give
            // "rifle". Only the text after the last underscore counts, so "X_SG_MOD" yields null.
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

        /// <summary>Whether a logic‑id token is a weapon suffix (a range‑search hint, web/11 section‑4.2).</summary>
        public static bool IsWeaponSuffix(string token)
        {
            // The "x_" prefix makes the token the whole suffix, so the same table decides both
            // methods. A token that itself contains an underscore is judged only by its last part.
            return WeaponBySuffix("x_" + token) != null;
        }

        /// <summary>Class from the item type (EItemType/EConsumableType).</summary>
        public static string FromItemType(string type, string consumable)
        {
            switch (type)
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
                // Consumables are split further by the consumable type, and an unknown or null
                // consumable type stays "consumable".
                case "EItemType::Consumable":
                    if (consumable == "EConsumableType::Medicine") return "medicine";
                    if (consumable == "EConsumableType::Food") return "food";
                    return "consumable";
                default: return "other";
            }
        }

        /// <summary>Sub‑chip of the "Other" class (web/11 section‑3.3).</summary>
        public static string SubChip(string cls)
        {
            // This set must match the entries of SubChips other than "other"; every other class,
            // weapons included, lands in "other".
            if (cls == "ammo" || cls == "medicine" || cls == "food" || cls == "artifact" || cls == "attach" || cls == "grenade")
                return cls;
            return "other";
        }

        /// <summary>Placeholder glyph for the class (web/11 section‑3.4: missing asset is the brass glyph).</summary>
        public static string Glyph(string cls, string kind)
        {
            switch (cls)
            {
                case "pistol": return "K.Pistol";
                case "shotgun": return "K.Shotgun";
                case "rifle": case "smg": case "mg": case "launcher": return "K.Rifle";
                case "sniper": case "marksman": return "K.Sniper";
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
                // The kind is checked only when the class has no glyph of its own, so an unmatched
                // weapon class still gets the rifle glyph, and "K.Box" is the final fallback.
                default:
                    if (kind == "weapon") return "K.Rifle";
                    if (kind == "npc") return "K.Person";
                    if (kind == "trader") return "K.Trader";
                    return "K.Box";
            }
        }

        /// <summary>Sub‑chips of the "Other" class (web/11 section‑3.3).</summary>
        public static readonly string[] SubChips =
        {
            "ammo","medicine","food","artifact","attach","grenade","other"
        };
    }
}
