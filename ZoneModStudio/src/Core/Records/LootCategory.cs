using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;

namespace ZoneModStudio.Core.Records {
    public static class LootCategory {
        public const string Prefix = "EItemGenerationCategory::";

        // The categories `MostCommon` may answer with.
        public static readonly string[] Known = {
            "Ammo", "Artifact", "Attach", "BodyArmor", "Consumable", "Detector", "Head",
            "Junk", "Mask", "WeaponPistol", "WeaponPrimary", "WeaponSecondary", "MutantLoot",
            "NightVision"
        };

        /// <summary>
        /// Keyed weakly by index instance: one table per GameIndex, built once and never rebuilt.
        /// </summary>
        static readonly ConditionalWeakTable<GameIndex, Dictionary<string, Dictionary<string, int>>>
            Tables = new ConditionalWeakTable<GameIndex, Dictionary<string, Dictionary<string, int>>>();

        // Item key → category → how many of the traders' generators list it under that category.
        public static Dictionary<string, Dictionary<string, int>> Table(GameIndex gi) {
            // The lock keeps concurrent callers from building and adding the same index twice.
            lock (Tables) {
                Dictionary<string, Dictionary<string, int>> cached;
                if (Tables.TryGetValue(gi, out cached)) return cached;
                Dictionary<string, Dictionary<string, int>> t = Build(gi);
                Tables.Add(gi, t);
                return t;
            }
        }
        static Dictionary<string, Dictionary<string, int>> Build(GameIndex gi) {
            Dictionary<string, Dictionary<string, int>> tally =
                new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> done = new HashSet<string>(StringComparer.Ordinal);
            foreach (Record t in TraderTargets.All(gi)) {
                foreach (Record gen in TraderTargets.Targets(gi, t)) {
                    // Each listing counts. An item listed under Ammo in two generators gets
                    // {"Ammo": 2}.
                    if (!done.Add(gen.Ref)) continue;     // a generator shared by traders counts once
                    CfgNode tree = null;
                    // An unreadable generator is treated as no tree and lists nothing.
                    try { tree = gi.Tree(gen); } catch (ZmsException) { }
                    CfgNode ig = tree == null ? null : tree.Child("ItemGenerator");
                    foreach (CfgNode cat in ig == null || ig.Kids == null
                            ? new List<CfgNode>() : ig.Kids) {
                        string c = Short(cat.Leaf("Category"));
                        CfgNode src = cat.Child("PossibleItems");
                        if (c == null || src == null || src.Kids == null) continue;
                        foreach (CfgNode n in src.Kids) {
                            string item = n.Leaf("ItemPrototypeSID");
                            if (string.IsNullOrEmpty(item)) continue;
                            Dictionary<string, int> mine;
                            if (!tally.TryGetValue(item, out mine)) {
                                mine = new Dictionary<string, int>(StringComparer.Ordinal);
                                tally[item] = mine;
                            }
                            int c0;
                            mine.TryGetValue(c, out c0);
                            mine[c] = c0 + 1;
                        }
                    }
                }
            }
            return tally;
        }

        // `EItemGenerationCategory::Rare` → `Rare`. An unqualified value passes through untouched.
        public static string Short(string category) {
            if (string.IsNullOrEmpty(category)) return null;
            // Trimmed first, so whitespace alone yields "" rather than null.
            string c = category.Trim();
            int i = c.IndexOf("::", StringComparison.Ordinal);
            return i < 0 ? c : c.Substring(i + 2);
        }

        public static Dictionary<string, int> Counts(GameIndex gi, string itemKey) {
            Dictionary<string, int> row;
            // The row returned is the cached one, so changing it changes the table. Unknown or
            // null keys get a fresh empty row.
            return Table(gi).TryGetValue(itemKey ?? "", out row) ? row : new Dictionary<string, int>();
        }

        // The known category most generators list the item under; ties break in ordinal order.
        public static string MostCommon(GameIndex gi, string itemKey) {
            string best = null; int bestN = 0;
            foreach (KeyValuePair<string, int> c in Counts(gi, itemKey)) {
                // Categories outside Known never win, however often they are listed.
                if (Array.IndexOf(Known, c.Key) < 0) continue;
                // bestN starts at 0, so only listed categories qualify. A tie of {Junk:2, Ammo:2}
                // yields Ammo whatever the dictionary order.
                if (c.Value > bestN || (c.Value == bestN && string.CompareOrdinal(c.Key, best) < 0)) {
                    best = c.Key; bestN = c.Value;
                }
            }
            return best;
        }

        // The category an item class defaults to; null when the class has none.
        public static string ClassDefault(string cls) {
            switch (cls) {
                case "consumable": return "Consumable";
                case "artifact":
                // Grenades share the Artifact category.
                case "grenade":    return "Artifact";
                case "armour":     return "BodyArmor";
                case "ammo":       return "Ammo";
                default:           return null;
            }
        }

        // The class of an item tree; ammo is recognised by its type.
        public static string KindOf(CfgNode tree) {
            string cls = OwnDonors.ClassOfTree(tree);
            return cls != null ? cls
                : tree != null && tree.Leaf("Type") == "EItemType::Ammo" ? "ammo" : null;
        }

        // A weapon's category follows its slot.
        public static string BySlot(CfgNode tree) {
            if (tree == null || tree.Leaf("Type") != "EItemType::Weapon") return null;
            string slot = WeaponKinds.Short(tree.Leaf("ItemSlotType"));
            // Only Pistol and PrimaryWeapon slots decide; other weapons fall through to the
            // tallies.
            return slot == "Pistol" ? "WeaponPistol"
                : slot == "PrimaryWeapon" ? "WeaponPrimary" : null;
        }

        // What an item should be filed under: a weapon's slot, else the most common category,
        // else its class default.
        public static string ForItem(GameIndex gi, Record item) {
            if (gi == null || item == null) return null;
            string bySlot = BySlot(WeaponKinds.Tree(gi, item));
            if (bySlot != null) return bySlot;
            string row = MostCommon(gi, item.Key);
            if (row != null) return row;
            CfgNode tree;
            // An unreadable tree leaves the item unfiled.
            try { tree = gi.Tree(item); } catch (ZmsException) { return null; }
            return ClassDefault(KindOf(tree));
        }

        // For the stash: ammo in `Ammo`, consumables in `Consumable`, any other classed item as
        // ForItem files it.
        public static string ForStash(GameIndex gi, Record item) {
            CfgNode tree = null;
            // An unreadable tree is treated as no tree, so the item gets no class.
            try { tree = item == null ? null : gi.Tree(item); } catch (ZmsException) { }
            string kind = KindOf(tree);
            return kind == "ammo" ? "Ammo"
                : kind == "consumable" ? "Consumable"
                : (kind == null ? null : ForItem(gi, item));
        }
    }
}
