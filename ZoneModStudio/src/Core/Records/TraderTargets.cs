using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Install;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Present;

namespace ZoneModStudio.Core.Records {
    // Which traders carry an item, and how to say so. A trader's stock is an ItemGeneratorPrototypes
    // record it names, looked up in the trader's own layer first and then in the base.
    public static class TraderTargets {
        public const string TradeGroup = "TradePrototypes";
        public const string GenGroup = "ItemGeneratorPrototypes";

        // Every trader outside the edition layers.
        public static List<Record> All(GameIndex gi) {
            List<Record> outValue = new List<Record>();
            if (gi == null) return outValue;
            foreach (Record r in InGame.Traders(gi)) {
                if (!Packs.IsEdition(r.Layer)) outValue.Add(r);
            }
            return outValue;
        }

        // The trader a project names, resolved in the game as it stands.
        public static Record Trader(GameIndex gi, string pack, string key) {
            // A project without a pack names a base-game trader.
            return (gi == null || key == null) ? null
                : gi.Get(Packs.LayerOf(pack ?? "BaseGame"), TradeGroup, key);
        }

        // The generators a trader rolls his stock from, in the order he lists them.
        public static List<Record> Targets(GameIndex gi, Record trader) {
            List<Record> outValue = new List<Record>();
            CfgNode tree = trader == null ? null : gi.Tree(trader);
            CfgNode gens = tree == null ? null : tree.Child("TradeGenerators");
            if (gens == null || gens.Kids == null) return outValue;
            // Generators are deduplicated case-insensitively; the first listing fixes the
            // position.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (CfgNode g in gens.Kids) {
                string sid = g.Kids == null ? null : g.Leaf("ItemGeneratorPrototypeSID");
                if (string.IsNullOrEmpty(sid) || !seen.Add(sid)) continue;
                // The trader's own layer wins over base. A generator found in neither is skipped
                // silently.
                Record r = gi.Get(trader.Layer, GenGroup, sid) ?? gi.Get("base", GenGroup, sid);
                if (r != null) outValue.Add(r);
            }
            return outValue;
        }

        // A target the base never had.
        public static bool DlcOnly(GameIndex gi, Record r) {
            // The record must sit outside base and have no same group and key in base.
            return r != null && r.Layer != "base" && gi.Get("base", r.Group, r.Key) == null;
        }

        // The trader's own sell modifier, read from his `TradeGenerators` ranges.
        public static double? SellModifier(GameIndex gi, Record trader) {
            CfgNode tree = trader == null ? null : gi.Tree(trader);
            CfgNode gens = tree == null ? null : tree.Child("TradeGenerators");
            if (gens == null || gens.Kids == null) return null;
            CfgNode best = null;
            foreach (CfgNode range in gens.Kids) {
                string raw = range.Kids == null ? null : range.Leaf("SellModifier");
                if (raw == null) continue;
                // The ConstTrue range beats a conditional one; otherwise the first one stands.
                if (best == null || (range.Leaf("ConditionSID") == "ConstTrue"
                        && best.Leaf("ConditionSID") != "ConstTrue")) best = range;
            }
            // Only one range is read, so other ranges' modifiers never affect the price.
            return best == null ? (double?)null : ValueLexer.Scalar(best.Leaf("SellModifier"));
        }

        // What the trader sells it for, from his own sell modifier; null when he states none.
        public static double? Price(GameIndex gi, Record trader, double cost) {
            double? mod = SellModifier(gi, trader);
            // No stated modifier gives no price, not the bare cost.
            return mod == null ? (double?)null : InGame.TradePrice(cost, false, 1, mod.Value, 1, 0, 0);
        }

        // The trader's title, with his place appended unless the title already holds it.
        public static string Title(GameIndex gi, Record trader, string lang) {
            string name = TraderLabels.Title(gi, trader, lang);
            string place = TraderLabels.Place(trader, lang, false);
            // The match is culture-aware and case-insensitive. With no place, the name is returned
            // as is, even if null.
            return place == null || (name != null && name.IndexOf(place,
                       StringComparison.CurrentCultureIgnoreCase) >= 0) ? name
                : name + " \u00b7 " + place;
        }

        // True when a readable foreign pak replaces the generator's whole group, or the generator
        // itself, in the generator's pack.
        public static bool ReplacedByForeign(Record gen, IEnumerable<PakLeavesDetailed> foreign) {
            if (gen == null || foreign == null) return false;
            string pack = gen.Pack;
            foreach (PakLeavesDetailed f in foreign) {
                // Unreadable paks cannot say what they replace, so they never count.
                if (f == null || !f.Readable) continue;
                foreach (string gk in f.WholeGroups) {
                    // WholeGroups entries are "pack|group". Malformed ones, or ones for another
                    // pack, are ignored.
                    string[] p = gk.Split('|');
                    if (p.Length != 2 || !string.Equals(p[0], pack, StringComparison.OrdinalIgnoreCase)) continue;
                    if (SidUniverse.TypeOf(p[1]) == GenGroup) return true;
                }
                foreach (string lk in f.Roots) {
                    // Roots entries are "pack|group|key" and match only this generator's key.
                    string[] p = lk.Split('|');
                    if (p.Length != 3 || !string.Equals(p[0], pack, StringComparison.OrdinalIgnoreCase)) continue;
                    if (SidUniverse.TypeOf(p[1]) == GenGroup
                            && string.Equals(p[2], gen.Key, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            return false;
        }
    }
}
