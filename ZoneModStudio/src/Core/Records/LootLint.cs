/*
 * Walks each category under an item generator and each entry in its PossibleItems, adding a tagged
 * message to the caller's problems list for every drafting rule an entry breaks. Categories and
 * entries with no children are skipped. Leaves are read through Value and compared as numbers
 * through Num, so a number that does not parse counts as 0.
 */
using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Cfg;

namespace ZoneModStudio.Core.Records
{
    // The drafting rules a loot table must hold to be more than a list of names
    // A chance preempts every weight after it, so
    // chances come first; AmmoMin/MaxCount replace Min/MaxCount outright; a
    // weight of 0 is refused; a sub-category names a generator, an item
    // category names an item.
    public static class LootLint
    {
        /// <summary>
        /// A null generator, or one without children, adds nothing. Each message gives where plus
        /// the category name as its location, so category X under root R is reported as R/X.
        /// </summary>
        public static void Check(PatchNode itemGenerator, string where, bool named, List<string> problems)
        {
            foreach (var cat in itemGenerator == null || itemGenerator.Kids == null
                                ? new List<PatchNode>() : itemGenerator.Kids)
            {
                if (cat.Kids == null) continue;
                var w = where + "/" + cat.Name;
                // Only a childless Category leaf counts, so a nested block with that name is never
                // taken as the category.
                var catInfo = cat.Kids.Find(k => k.Name == "Category" && k.Kids == null);
                var cname = catInfo == null ? null : LootCategory.Short(catInfo.Value);
                var sub = cname == "SubItemGenerator";
                // A sub-generator category passes even though it is not in LootCategory.Known. A
                // missing Category leaf is reported the same way as an unknown one.
                if (cname == null || (!sub && Array.IndexOf(LootCategory.Known, cname) < 0))
                    problems.Add("rule 10 L8: " + w + " has no known category");
                var pi = cat.Kids.Find(k => k.Name == "PossibleItems");
                // Once any entry has a positive chance, preempted stays set for the rest of the
                // category. So Chance 0.5 followed by Weight 3 is reported, but Weight 3 followed
                // by Chance 0.5 is not.
                bool preempted = false;
                foreach (var it in pi == null || pi.Kids == null ? new List<PatchNode>() : pi.Kids)
                {
                    if (it.Kids == null) continue;
                    var weight = Value(it, "Weight");
                    var chance = Value(it, "Chance");
                    // Because of the else, an entry with both a positive Chance and a positive
                    // Weight is never flagged by L1 itself.
                    if (chance != null && Num(chance) > 0) preempted = true;
                    else if (preempted && weight != null && Num(weight) > 0)
                        problems.Add("rule 10 L1: " + w + " has a weight entry after a chance entry");
                    // Num maps unparseable text to 0, so a Weight that does not parse is also
                    // reported as Weight = 0.
                    if (weight != null && Num(weight) == 0) problems.Add("rule 10 L2: " + w + " has Weight = 0");
                    if ((Value(it, "AmmoMinCount") != null || Value(it, "AmmoMaxCount") != null) &&
                        (Value(it, "MinCount") != null || Value(it, "MaxCount") != null))
                        problems.Add("rule 10 L3: " + w + " mixes AmmoMin/MaxCount with Min/MaxCount");
                    if (sub && Value(it, "ItemPrototypeSID") != null)
                        problems.Add("rule 10 L10: " + w + " lists an item in a sub-generator category");
                    // An empty ItemPrototypeSID counts as missing here, while the sub-generator
                    // check above reacts only to the leaf being present.
                    if (!sub && string.IsNullOrEmpty(Value(it, "ItemPrototypeSID")))
                        problems.Add("rule 10 L10: " + w + " has an entry without an item");
                }
            }
        }

        static string Value(PatchNode n, string name)
        {
            // Only childless nodes match, so a block with this name gives null. With duplicates,
            // the first match wins.
            var l = n.Kids.Find(k => k.Name == name && k.Kids == null);
            return l == null ? null : l.Value;
        }

        static double Num(string s)
        {
            double d;
            // A trailing f, as in 0.5f, is trimmed before parsing with the invariant culture.
            // Null, empty or unparseable text gives 0.
            return double.TryParse((s ?? "").TrimEnd('f'), System.Globalization.NumberStyles.Float,
                                   System.Globalization.CultureInfo.InvariantCulture, out d) ? d : 0;
        }
    }
}
