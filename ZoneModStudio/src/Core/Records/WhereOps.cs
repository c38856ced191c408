/*
 * Reads and edits the `where` list of a project record. WhereEntry wraps one raw JSON entry and
 * reads its fields with defaults: pack BaseGame, chance 1, min and max 1, and every rank when no
 * list is given. WhereOps lists, adds, updates and removes entries, and checks the numbers with
 * Problem before it writes anything. AddTrader builds a new entry and then fills it through Set,
 * so both paths get the same checks. WhereOps also creates and finds `addition` records that point
 * at a game item, decides whether an item may be added, and reads an item's cost.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Records {
    // One `where` entry: where the item turns up, and how often.
    public sealed class WhereEntry {
        /// <summary>
        /// Raw is the same object that sits in the record's `where` list, so Set's writes through
        /// it change the project record directly.
        /// </summary>
        public readonly JObject Raw;
        public WhereEntry(JObject raw) { Raw = raw; }

        public string Id { get { return Raw.Str("id"); } }
        public string Kind { get { return Raw.Str("kind"); } }
        public string Trader { get { return Raw.Str("trader"); } }
        public string Pack { get { return Raw.Str("pack") ?? "BaseGame"; } }
        public string Layer { get { return Packs.LayerOf(Pack); } }
        /// <summary>
        /// A missing or unparsable chance counts as 1, a sure hit, and parsing uses the invariant
        /// culture so a dot is always the decimal separator.
        /// </summary>
        public double Chance { get {
            double v; string s = Raw.Str("chance");
            return s != null && double.TryParse(s, System.Globalization.NumberStyles.Float,
                CultureInfo.InvariantCulture, out v) ? v : 1; } }
        public int Min { get { return (int)Raw.Long("min", 1); } }
        public int Max { get { return (int)Raw.Long("max", 1); } }
        /// <summary>
        /// This compares counts after normalization, which drops duplicates and unknown names, so a
        /// count of four means each rank is present.
        /// </summary>
        public bool AllRanks { get { return Ranks.Count == TradeRanks.All.Length; } }
        public List<string> Ranks {
            get {
                // With no ranks list, every rank is returned. Otherwise non-string elements are
                // skipped and the rest normalized, so ["Master","Newbie","Master"] gives Newbie,
                // Master.
                if (Raw.Arr("ranks") == null) return new List<string>(TradeRanks.All);
                List<string> given = new List<string>();
                foreach (object o in Raw.Arr("ranks")) {
                    string s = o as string;
                    if (s != null) given.Add(s);
                }
                return TradeRanks.Normalize(given);
            }
        }
        public string Elem { get { return Raw.Str("elem"); } }
    }

    // Reading and editing the `where` entries of a project record.
    public static class WhereOps {
        /// <summary>
        /// Problem tests against a bound just below this, so 0.01 read back with float error is
        /// still accepted.
        /// </summary>
        public const double MinChance = 0.01;
        public const int MaxCount = 99;

        public static List<WhereEntry> Entries(JObject rec) {
            List<WhereEntry> outValue = new List<WhereEntry>();
            List<object> items = rec == null ? new List<object>() : (rec.Arr("where") ?? new List<object>());
            foreach (object o in items) {
                JObject j = o as JObject;
                if (j != null) outValue.Add(new WhereEntry(j));
            }
            return outValue;
        }

        public static List<WhereEntry> Traders(JObject rec) {
            return Entries(rec).FindAll(e => e.Kind == "trader");
        }

        // The string key of what is wrong with the numbers, or null when they are fine.
        public static string Problem(double chance, int min, int max) {
            // NaN fails every comparison, so it is tested on its own. The slack on both bounds
            // lets values such as 1.0000000001 pass.
            if (double.IsNaN(chance) || chance < 0.009999999 || chance > 1.000000001)
                return "own.trader.badchance";
            // Counts must satisfy 1 ≤ min ≤ max ≤ 99, so min 0, max 100, or min 3 with max 2 each
            // give badcount.
            if (min < 1 || max < min || max > MaxCount) return "own.trader.badcount";
            return null;
        }

        /// <summary>
        /// The element name is "Z", then Hex6 of the project id, then "_" and the project's next
        /// `elem` counter value.
        /// </summary>
        public static string AllocElem(Project p) {
            return "Z" + OwnSid.Hex6(p.Id) + "_"
                + p.NextCounter("elem").ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Takes the highest number among ids of the form "w&lt;n&gt;" and adds one, ignoring ids
        /// of any other form. For example, w1, w3 and x9 give w4, and an empty list gives w1.
        /// </summary>
        static string NextId(JObject rec) {
            int top = 0;
            foreach (WhereEntry e in Entries(rec)) {
                int n;
                if (e.Id != null && e.Id.StartsWith("w", StringComparison.Ordinal)
                        && int.TryParse(e.Id.Substring(1), NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out n) && n > top) top = n;
            }
            return "w" + (top + 1).ToString(CultureInfo.InvariantCulture);
        }

        public static WhereEntry AddTrader(Project p, JObject rec, Record trader, double chance,
                int min, int max, IList<string> ranks) {
            // Bad chance or counts throw here, before an element name is allocated or anything is
            // added to the record.
            string problem = Problem(chance, min, max);
            if (problem != null) throw new ZmsException("E21", problem, null);
            JObject entry = new JObject();
            entry["id"] = NextId(rec);
            entry["kind"] = "trader";
            entry["trader"] = trader.Key;
            entry["pack"] = trader.Pack;
            entry["elem"] = AllocElem(p);
            Set(new WhereEntry(entry), chance, min, max, ranks);
            // A record without a `where` list gets one here, so the first entry can be appended.
            List<object> where = rec.Arr("where");
            if (where == null) {
                where = new List<object>();
                rec["where"] = where;
            }
            where.Add(entry);
            return new WhereEntry(entry);
        }

        public static void Set(WhereEntry e, double chance, int min, int max, IList<string> ranks) {
            string problem = Problem(chance, min, max);
            if (problem != null) throw new ZmsException("E21", problem, null);
            // A null ranks list normalizes to every rank. A list holding only unknown names
            // normalizes to nothing and throws noranks.
            List<string> kept = TradeRanks.Normalize(ranks);
            if (kept.Count == 0) throw new ZmsException("E21", "own.trader.noranks", null);
            e.Raw["chance"] = EditEntry.Canonical("float", Math.Round(chance, 4));
            e.Raw["min"] = (long)min;
            e.Raw["max"] = (long)max;
            // The full set is stored as the string "all", and any partial set as a list in
            // canonical order.
            if (kept.Count == TradeRanks.All.Length) {
                e.Raw["ranks"] = "all";
                return;
            }
            e.Raw["ranks"] = new List<object>(kept);
        }

        /// <summary>
        /// Removes only the first entry whose id matches. It returns false when there is no list or
        /// no match.
        /// </summary>
        public static bool Remove(JObject rec, string id) {
            List<object> where = rec.Arr("where");
            if (where == null) return false;
            for (int i = 0; i < where.Count; i++) {
                JObject j = where[i] as JObject;
                if (j != null && j.Str("id") == id) {
                    where.RemoveAt(i);
                    return true;
                }
            }
            return false;
        }

        // The string key of why an item cannot be added to trader stock, or null when it can.
        public static string AdditionRefusal(GameIndex gi, Record r) {
            // Checks run in this order: wrong group, edition layer, hidden or index or template
            // key, unreadable tree, quest item, and finally no category from LootCategory.ForItem.
            if (r == null || r.Group != "ItemPrototypes") return "own.refuse.kind";
            if (Packs.IsEdition(r.Layer)) return "own.refuse.edition";
            if (r.Hidden || GameIndex.IsIndexKey(r.Key)
                    || r.Key.IndexOf("Template", StringComparison.OrdinalIgnoreCase) >= 0)
                return "own.refuse.template";
            CfgNode tree;
            try { tree = gi.Tree(r); } catch (ZmsException) { return "own.refuse.kind"; }
            string quest = tree == null ? null : tree.Leaf("IsQuestItem");
            if (quest != null && string.Equals(quest.Trim(), "true", StringComparison.OrdinalIgnoreCase))
                return "own.refuse.quest";
            return LootCategory.ForItem(gi, r) != null ? null : "own.refuse.kind";
        }

        /// <summary>
        /// Builds an addition record with a reserved id, a target naming the item's pack, group and
        /// key, and an empty `where` list.
        /// </summary>
        public static JObject NewAddition(Project p, Record item) {
            JObject rec = new JObject();
            rec["id"] = p.ReserveRecordId();
            rec["kind"] = "addition";
            JObject target = new JObject();
            target["pack"] = item.Pack;
            target["group"] = item.Group;
            target["root"] = item.Key;
            rec["item"] = target;
            rec["where"] = new List<object>();
            return rec;
        }

        public static Record AdditionItem(GameIndex gi, JObject rec) {
            JObject target = rec == null ? null : rec.Obj("item");
            if (target == null || gi == null) return null;
            // A missing pack falls back to BaseGame and a missing group to ItemPrototypes,
            // matching what NewAddition writes.
            return gi.Get(Packs.LayerOf(target.Str("pack") ?? "BaseGame"),
                target.Str("group") ?? "ItemPrototypes", target.Str("root") ?? "");
        }

        public static JObject FindAddition(Project p, Record item) {
            if (p == null || item == null) return null;
            foreach (JObject rec in p.Records) {
                JObject target = rec.Obj("item");
                // Matches on key and on layer rather than on the pack name, so different pack
                // names that map to the same layer are found. The key comparison is
                // case-sensitive.
                if (rec.Str("kind") == "addition" && target != null && target.Str("root") == item.Key
                        && Packs.LayerOf(target.Str("pack") ?? "BaseGame") == item.Layer)
                    return rec;
            }
            return null;
        }

        // The item's cost: a clone's current edited value, an addition's value in the game.
        public static double CostOf(GameIndex gi, JObject rec) {
            // A clone's cost is its current edited `Cost` value, or 0 when there is none.
            if (rec.Str("kind") == "clone") {
                string current = OwnEdit.Current(gi, new OwnRecord(rec), "item", new string[] { "Cost" });
                return current != null ? ValueLexer.Scalar(current) : 0;
            }
            Record item = AdditionItem(gi, rec);
            // An addition's cost is the `Cost` leaf of the game item. A missing item or leaf gives
            // 0, while a ZmsException from gi.Tree is not caught here.
            CfgNode tree = item == null ? null : gi.Tree(item);
            string cost = tree == null ? null : tree.Leaf("Cost");
            return cost != null ? ValueLexer.Scalar(cost) : 0;
        }
    }
}
