/*
 * Builds an in-game preview of an item prototype. It compares each vanilla value from the game
 * index with the project's edited value at the same path, covering weight with loaded rounds,
 * magazine capacity, trader prices, rank discounts and buy limitations. Build drives this: it
 * reads leaves through Leaf and Text, overlays edits through Edited, and picks the magazine,
 * round, trader and generator with fallbacks. It then prices through TradePrice, which repeats
 * each step in half or single precision. OfferFor and StaleBar form a second path that proposes
 * rescaling or reverting the damage bar, with dismissed offers kept in the project's settings.
 * Ammo lookups are cached per GameIndex on the first RoundsFor call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Present
{
    public static class InGame
    {
        public const string Follow = "bar-follow";// origin "from" of a bar edit made to follow the damage
        /// <summary>
        /// Offer kinds for BarOffer.Kind; StaleBar sets revert when the damage edit was removed and
        /// switchoff when it was disabled.
        /// </summary>
        public const string OfferFollow = "follow";
        public const string OfferRevert = "revert";
        public const string OfferSwitchOff = "switchoff";

        /// <summary>
        /// BarIds and BarFields are parallel arrays: Build pairs index k of both, so they must keep
        /// the same length and order.
        /// </summary>
        public static readonly string[] BarIds ={ "damage", "accuracy", "rate", "range", "handling" };
        public static readonly string[] BarFields ={ "DamageUI", "AccuracyUI", "RateOfFireUI", "RangeUI", "HandlingUI" };
        public const string BarFieldId = "weapon.damageUI";
        /// <summary>
        /// DefaultTraderOf prefers this key, and only in the base layer.
        /// </summary>
        public const string DefaultTrader = "Trader_NewbeeVillage_TradePrototype";
        /// <summary>
        /// Rank maps every name here except newbie to a discount condition; newbie or any unknown
        /// name yields a modifier of 1.
        /// </summary>
        public static readonly string[] Ranks ={ "newbie", "experienced", "veteran", "master" };

        /// <summary>
        /// Plain double form of the offer, where durability only scales 90 percent of the cost:
        /// cost 1000, durability 0.5, modifier 0.4, rank 1 gives 1000 * 0.55 * 0.4 = 220.
        /// </summary>
        public static double Offer(double cost, double durability, double modifier, double rank) => cost * (0.1 + 0.9 * durability) * modifier * rank;

        /// <summary>
        /// Rounds to whole units with halves away from zero, so 2.5 becomes 3 and -2.5 becomes -3.
        /// </summary>
        public static double Price(double v) => Math.Round(v, 0, MidpointRounding.AwayFromZero);

        // float16 rounding, nearest even; the sign is kept and the magnitude rounded
        public static double Half(double v)
        {
            // Zero, NaN and infinities pass through unchanged. Otherwise the magnitude is
            // normalised to m in [1, 2) with exponent e, so 2^(e-10) is the spacing of a 10-bit
            // mantissa. For example, 0.3 gives e = -2 and step 2^-12, and 0.3 / step = 1228.8
            // rounds to 1229, giving 0.300048828125.
            if (v == 0 || double.IsNaN(v) || double.IsInfinity(v)) return v;
            double a = Math.Abs(v);
            int e = 0;
            double m = a;
            while (m >= 2) {m /= 2;e++;}
            while (m < 1) {m *= 2;e--;}
            if (e < -14) e = -14;// subnormal: the step is fixed at 2^-24
            double step = Math.Pow(2, e - 10);
            double q = Math.Round(a / step, MidpointRounding.ToEven) * step;
            if (q > 65504) q = 65504;// largest finite half
            return v < 0 ? -q : q;
        }

        /// <summary>
        /// The modifier is rounded to half precision first, then multiplied by the rank in single
        /// precision; modifier 0.3 with rank 1 gives about 0.30004883f.
        /// </summary>
        public static float Factor(double modifier, double rank) => (float)((float)Half(modifier) * (float)rank);

        /// <summary>
        /// Rounds toward zero: 2.7 becomes 2 and -2.7 becomes -2.
        /// </summary>
        public static double Trunc(double v) => v < 0 ? Math.Ceiling(v) : Math.Floor(v);

        /// <summary>
        /// Every intermediate is cast to float so results match single-precision arithmetic.
        /// Without condition, the price is trunc(trunc(cost) * factor). With condition, core =
        /// trunc(cost * factor) is scaled by 0.1 + 0.9 * durability before the rounds value is
        /// added, and only the sum is truncated. For example, cost 1000, modifier 0.3, rank 1,
        /// durability 0.5 and no rounds give core 300, then 0.55 * 300 = 165.
        /// </summary>
        public static double TradePrice(double cost, bool condition, double durability, double modifier, double rank, double rounds, double roundCost)
        {
            float f = Factor(modifier, rank);
            float c = (float)Trunc(cost);
            if (!condition) return Trunc((float)(f * c));
            float core = (float)Trunc((float)(c * f));
            // The rounds value is not truncated here and is not scaled by durability, so loaded
            // ammo keeps its full value on a worn weapon.
            float r = rounds > 0 ? (float)((float)rounds * (float)Trunc(roundCost) * f) : 0f;
            return Trunc((float)((float)((float)(0.1f + 0.9f * (float)durability) * core) + r));
        }

        /// <summary>
        /// Weights are kept to three decimals, with halves rounded away from zero.
        /// </summary>
        public static double Weight(double v) => Math.Round(v, 3, MidpointRounding.AwayFromZero);

        public static double FollowBar(double oldUi, double oldDamage, double newDamage)
        {// ui = round(oldUi * new/old, 2), clamped to the 0.05 floor and the 1 cap
            // Returns NaN instead of a value when old damage is zero or any input is NaN, and
            // callers treat NaN as no offer. For example, oldUi 0.5 with damage 40 changed to 50
            // gives 0.625, which rounds to 0.63.
            if (oldDamage == 0 || double.IsNaN(oldDamage) || double.IsNaN(newDamage) || double.IsNaN(oldUi)) return double.NaN;
            double r = Math.Round(oldUi * newDamage / oldDamage, 2, MidpointRounding.AwayFromZero);
            return r < 0.05 ? 0.05 : (r > 1 ? 1 : r);
        }

        // the node's numeric value or null
        public static double? Num(CfgNode n)
        {
            // Only a leaf (no Kids) whose text lexes as int, float or percent counts; a value that
            // still fails to parse yields null instead of throwing.
            if (n == null || n.Kids != null || n.Value == null) return null;
            string k = ValueLexer.KindOf(n.Value);
            if (k != "int" && k != "float" && k != "percent") return null;
            try {return ValueLexer.Scalar(n.Value);} catch (FormatException) {return null;}
        }

        // the edited value under the same path, else the vanilla one
        static double? Edited(Dictionary<string, EditEntry> edits, Record r, IList<string> path, double? vanilla)
        {
            // The edit is looked up by RecordCompare.KeyOf over the same record and path. If the
            // edited value does not parse as a number, the vanilla value is returned, so the field
            // reads as unedited.
            if (r == null || edits == null) return vanilla;
            if (!edits.TryGetValue(RecordCompare.KeyOf(r, path), out EditEntry e)) return vanilla;
            try {return e.NumericValue();} catch (FormatException) {return vanilla;}
        }

        /// <summary>
        /// Yields null when the record, its tree or the node at the path is missing, or when the
        /// node is not numeric.
        /// </summary>
        static double? Leaf(GameIndex gi, Record r, params string[] path)
        {
            if (r == null) return null;
            CfgNode t = gi.Tree(r);
            return t == null ? null : Num(t.Find(path));
        }

        static string Text(GameIndex gi, Record r, params string[] path)
        {// the leaf's text, untyped
            if (r == null) return null;
            CfgNode t = gi.Tree(r);
            CfgNode n = t == null ? null : t.Find(path);
            // A node with Kids is a block, not a leaf, so it yields null even when it carries a
            // value.
            return n != null && n.Kids == null ? n.Value : null;
        }

        // the settings record of a model: PlayerWeaponAttributes carries DefaultWeaponSettingsSID
        public static Record SettingsOf(GameIndex gi, Record item)
        {
            // The settings record is two links away, and a missing link at either hop gives null.
            if (gi == null || item == null || item.Group != "ItemPrototypes") return null;
            Record pwa = gi.Linked(item, "PlayerWeaponAttributes");
            return pwa == null ? null : gi.Linked(pwa, "DefaultWeaponSettingsSID");
        }

        // the ammo records of each caliber, built once per index

        sealed class AmmoTable {public readonly Dictionary<string, List<Record>> ByCaliber = new Dictionary<string, List<Record>>(StringComparer.Ordinal);}
        /// <summary>
        /// ConditionalWeakTable ties each cache to its GameIndex, so the table is dropped with the
        /// index. A new index gets a fresh table, but records later added to the same index are not
        /// picked up.
        /// </summary>
        static readonly ConditionalWeakTable<GameIndex, AmmoTable> Ammo = new ConditionalWeakTable<GameIndex, AmmoTable>();

        public static List<Record> RoundsFor(GameIndex gi, string caliber)
        {
            List<Record> output = new List<Record>();
            if (gi == null || string.IsNullOrEmpty(caliber)) return output;
            // Runs once per index. It collects visible ammo item prototypes grouped by their
            // Caliber text and keeps a single record for each key and layer pair.
            AmmoTable at = Ammo.GetValue(gi, x =>
            {
                AmmoTable t = new AmmoTable();
                foreach (Record r in x.Records)
                {
                    if (r.Group != "ItemPrototypes" || r.Type != "EItemType::Ammo" || r.Hidden) continue;
                    string c = Text(x, r, "Caliber");
                    if (c == null) continue;
                    if (!t.ByCaliber.TryGetValue(c, out List<Record> list)) t.ByCaliber[c] = list = new List<Record>();
                    if (!list.Exists(y => y.Key == r.Key && y.Layer == r.Layer)) list.Add(r);
                }
                return t;
            });
            if (!at.ByCaliber.TryGetValue(caliber, out List<Record> found)) return output;
            // A record from another layer is kept only when no base record shares its key, so base
            // records win over overrides with the same key.
            foreach (Record r in found) {if (r.Layer == "base" || !found.Exists(y => y.Key == r.Key && y.Layer == "base")) output.Add(r);}
            int def(Record r) => Text(gi, r, "AmmoType") == "EAmmoType::Default" ? 0 : 1;
            // Rounds of AmmoType EAmmoType::Default sort first, then by key in ordinal order, so
            // Build's fallback to Rounds[0] lands on a default round when one exists.
            output.Sort((a, b) =>
            {
                int c = def(a).CompareTo(def(b));
                return c != 0 ? c : string.CompareOrdinal(a.Key, b.Key);
            });
            return output;
        }

        // visible traders that have trade generators
        public static List<Record> Traders(GameIndex gi)
        {
            List<Record> output = new List<Record>();
            if (gi == null) return output;
            foreach (Record r in gi.Records)
            {
                // A trader counts only when it is visible and has a TradeGenerators block with at
                // least one child.
                if (r.Kind != "trader" || r.Hidden) continue;
                CfgNode t = gi.Tree(r);
                CfgNode gens = t == null ? null : t.Child("TradeGenerators");
                if (gens != null && gens.Kids != null && gens.Kids.Count != 0) output.Add(r);
            }
            return output;
        }

        public static Record DefaultTraderOf(GameIndex gi, List<Record> traders)
        {
            // Falls back to the first trader in the list, or null when the list is empty.
            foreach (Record r in traders) {if (r.Key == DefaultTrader && r.Layer == "base") return r;}
            return traders.Count > 0 ? traders[0] : null;
        }

        public static List<TradeGen> GeneratorsOf(GameIndex gi, Record trader)
        {
            List<TradeGen> output = new List<TradeGen>();
            CfgNode t = trader == null ? null : gi.Tree(trader);
            CfgNode lists = t == null ? null : t.Child("TradeGenerators");
            if (lists == null || lists.Kids == null) return output;
            // Index is the child's position among all TradeGenerators children, and leaf children
            // are skipped, so indices can have gaps. Build matches a choice on Index, not on list
            // position.
            for (int i = 0; i < lists.Kids.Count; i++)
            {
                CfgNode g = lists.Kids[i];
                if (g.Kids == null) continue;
                output.Add(new TradeGen {Index = i, Name = g.Name, Condition = g.Leaf("ConditionSID") ?? ""});
            }
            return output;
        }

        // the discount modifier of a player rank in a trader's list, 1 when there is none
        static double Rank(GameIndex gi, Record trader, string list, string rank, Dictionary<string, EditEntry> edits, bool now)
        {
            // The first discount entry whose ConditionSID matches the rank wins. When now is set,
            // an edited Modifier at the same list, entry and field path replaces it, and a missing
            // modifier counts as 1.
            string condition = rank == "experienced" ? "PlayerRankExperienced" : rank == "veteran" ? "PlayerRankVeteran" : rank == "master" ? "PlayerRankMaster" : null;
            if (condition == null) return 1;
            CfgNode t = gi.Tree(trader);
            CfgNode discounts = t == null ? null : t.Child(list);
            if (discounts == null || discounts.Kids == null) return 1;
            foreach (CfgNode d in discounts.Kids)
            {
                if (d.Kids == null || d.Leaf("ConditionSID") != condition) continue;
                double? m = Num(d.Child("Modifier"));
                if (now) m = Edited(edits, trader, new[] {list, d.Name, "Modifier"}, m);
                return m ?? 1;
            }
            return 1;
        }

        public static InGamePreview Build(GameIndex gi, Project p, Record item, TradeChoice choice)
        {
            InGamePreview pv = new InGamePreview {Item = item};
            if (gi == null || item == null || item.Group != "ItemPrototypes") return pv;
            // A null choice falls back to a default TradeChoice, so later reads of Round, Trader,
            // Generator, Rank and Durability need no null checks.
            choice = choice ?? new TradeChoice();
            Dictionary<string, EditEntry> edits = RecordCompare.EditMap(p);
            pv.IsWeapon = item.Kind == "weapon";
            pv.IsArmor = item.Kind == "armor";

            if (pv.IsWeapon)
            {
                Record settings = SettingsOf(gi, item);
                pv.Settings = settings;
                if (settings != null)
                {
                    List<BarRow> bars = new List<BarRow>();
                    for (int k = 0; k < BarFields.Length; k++)
                    {
                        double? was = Leaf(gi, settings, BarFields[k]);
                        // The bars are all or nothing: if any of the five fields lacks a numeric
                        // value, no bars are shown at all.
                        if (!was.HasValue) {bars.Clear();break;}
                        bars.Add(new BarRow {Id = BarIds[k], Field = BarFields[k], Was = was, Now = Edited(edits, settings, new[] {BarFields[k]}, was)});
                    }
                    pv.Bars.AddRange(bars);
                }
            }

            pv.ItemWeightWas = Leaf(gi, item, "Weight");
            pv.ItemWeightNow = Edited(edits, item, new[] {"Weight"}, pv.ItemWeightWas);
            pv.WeightWas = pv.ItemWeightWas.GetValueOrDefault();
            pv.WeightNow = pv.ItemWeightNow.GetValueOrDefault();

            if (pv.IsWeapon)
            {
                Record setup = gi.Linked(item, "GeneralWeaponSetup");
                MagazineSet mags = setup == null ? null : Magazines.OfSetup(gi, setup);
                // Capacity comes from the first default magazine when the setup has magazines,
                // otherwise from the setup's own capacity path. Twin is read only from a magazine.
                if (mags != null && mags.HasMagazine)
                {
                    Record mag = mags.Default[0];
                    pv.CapacityWas = Leaf(gi, mag, Magazines.CapacityPath);
                    pv.CapacityNow = Edited(edits, mag, Magazines.CapacityPath, pv.CapacityWas);
                    pv.Twin = Text(gi, mag, "Magazine", "IsTwinMagazine") == "true";
                }
                else if (setup != null)
                {
                    pv.CapacityWas = Leaf(gi, setup, Magazines.WeaponCapacityPath);
                    pv.CapacityNow = Edited(edits, setup, Magazines.WeaponCapacityPath, pv.CapacityWas);
                }
                CfgNode cal = setup == null ? null : Magazines.Inherited(gi, setup, new[] {"AmmoCaliber"});
                // A caliber that is a block rather than a leaf counts as absent, so RoundsFor
                // returns no rounds.
                string caliber = cal == null || cal.Kids != null ? null : cal.Value;
                pv.Rounds.AddRange(RoundsFor(gi, caliber));
                // A chosen round is kept only if it is among this weapon's candidates; otherwise
                // the first sorted candidate is used, or none.
                Record round = choice.Round != null && pv.Rounds.Contains(choice.Round) ? choice.Round : pv.Rounds.Count > 0 ? pv.Rounds[0] : null;
                pv.Round = round;
                if (round == null || !pv.CapacityWas.HasValue) pv.NoAmmo = true;
                else
                {
                    pv.RoundWas = Leaf(gi, round, "Weight");
                    pv.RoundNow = Edited(edits, round, new[] {"Weight"}, pv.RoundWas);
                    if (!pv.RoundWas.HasValue) pv.NoAmmo = true;
                    else
                    {
                        // Loaded weight is item weight plus capacity times round weight. For
                        // example, 3.2 + 30 * 0.01 = 3.5. The edited side falls back to vanilla
                        // capacity and round weight where an edited value is null.
                        pv.WeightWas = Weight(pv.WeightWas + pv.CapacityWas.Value * pv.RoundWas.Value);
                        pv.WeightNow = Weight(pv.WeightNow + (pv.CapacityNow ?? pv.CapacityWas.Value) * (pv.RoundNow ?? pv.RoundWas.Value));
                    }
                }
            }
            // Rounding here also covers non-weapons and weapons without ammo, whose weight never
            // went through the loaded sum.
            pv.WeightWas = Weight(pv.WeightWas);
            pv.WeightNow = Weight(pv.WeightNow);

            pv.CostWas = Leaf(gi, item, "Cost");
            pv.CostNow = Edited(edits, item, new[] {"Cost"}, pv.CostWas);
            pv.ItemType = Text(gi, item, "Type") ?? item.Type;
            // Durability matters only for items with condition. It is clamped to [0.1, 1], so 0.05
            // becomes 0.1, and items without condition always use 1.
            pv.Durability = !pv.HasCondition ? 1 : choice.Durability < 0.1 ? 0.1 : choice.Durability > 1 ? 1 : choice.Durability;

            double? roundCostWas = pv.Round != null ? Leaf(gi, pv.Round, "Cost") : null;
            double? roundCostNow = pv.Round != null ? Edited(edits, pv.Round, new[] {"Cost"}, roundCostWas) : null;
            // Rounds add to the price only when the weapon has ammo, a capacity and a round cost.
            // The edited count prefers the edited capacity.
            double roundsWas = pv.IsWeapon && !pv.NoAmmo && pv.CapacityWas.HasValue && roundCostWas.HasValue ? pv.CapacityWas.Value : 0;
            double roundsNow = !pv.IsWeapon || pv.NoAmmo || !roundCostWas.HasValue ? 0 : pv.CapacityNow ?? pv.CapacityWas.GetValueOrDefault();

            Record trader = choice.Trader ?? DefaultTraderOf(gi, Traders(gi));
            pv.Trader = trader;
            // Without any trader, the preview ends here with weight and cost filled in but no
            // prices, generators or discounts.
            if (trader == null) return pv;

            pv.Generators.AddRange(GeneratorsOf(gi, trader));
            int gen = choice.Generator;
            // A stale or unset generator choice falls back to the one whose condition is
            // ConstTrue, then to the first one. The result is -1 when the trader has no
            // generators.
            if (!pv.Generators.Exists(x => x.Index == gen))
            {
                TradeGen fallback = pv.Generators.Find(x => x.Condition == "ConstTrue") ?? (pv.Generators.Count > 0 ? pv.Generators[0] : null);
                gen = fallback == null ? -1 : fallback.Index;
            }
            pv.Generator = gen;
            if (gen >= 0)
            {
                string name = pv.Generators.Find(x => x.Index == gen).Name;
                pv.BuyModWas = Leaf(gi, trader, "TradeGenerators", name, "BuyModifier");
                pv.BuyModNow = Edited(edits, trader, new[] {"TradeGenerators", name, "BuyModifier"}, pv.BuyModWas);
                pv.SellModWas = Leaf(gi, trader, "TradeGenerators", name, "SellModifier");
                pv.SellModNow = Edited(edits, trader, new[] {"TradeGenerators", name, "SellModifier"}, pv.SellModWas);
                string minField = pv.IsWeapon ? "WeaponSellMinDurability" : pv.IsArmor ? "ArmorSellMinDurability" : null;
                // Only weapons and armor have a minimum sell durability field; other kinds leave
                // MinDurability null, so WontBuy stays false.
                if (minField != null) pv.MinDurability = Edited(edits, trader, new[] {"TradeGenerators", name, minField}, Leaf(gi, trader, "TradeGenerators", name, minField));
                CfgNode tree = gi.Tree(trader);
                CfgNode limits = tree == null ? null : tree.Find(new[] {"TradeGenerators", name, "BuyLimitations"});
                if (limits != null && limits.Kids != null)
                {
                    // Limitations are the trimmed values of the leaf children. Refuses holds only
                    // when one of them equals the item's type exactly, with ordinal comparison.
                    foreach (CfgNode l in limits.Kids) {if (l.Kids == null && !string.IsNullOrEmpty(l.Value)) pv.Limitations.Add(l.Value.Trim());}
                }
                pv.Refuses = pv.ItemType != null && pv.Limitations.Exists(x => string.Equals(x, pv.ItemType, StringComparison.Ordinal));
            }
            pv.RankBuyWas = Rank(gi, trader, "BuyDiscounts", choice.Rank, edits, false);
            pv.RankBuyNow = Rank(gi, trader, "BuyDiscounts", choice.Rank, edits, true);
            pv.RankSellWas = Rank(gi, trader, "SellDiscounts", choice.Rank, edits, false);
            pv.RankSellNow = Rank(gi, trader, "SellDiscounts", choice.Rank, edits, true);

            if (pv.CostWas.HasValue)
            {
                bool condition = pv.HasCondition;
                double costNow = pv.CostNow ?? pv.CostWas.Value;
                // The Sell figures are built from BuyModifier and the BuyDiscounts rank, and the
                // Buy figures below from SellModifier and SellDiscounts. The edited side falls
                // back to vanilla wherever an edit value is null.
                if (pv.BuyModWas.HasValue)
                {
                    double buyModNow = pv.BuyModNow ?? pv.BuyModWas.Value;
                    double roundCost = roundCostNow ?? roundCostWas.GetValueOrDefault();
                    pv.SellWas = TradePrice(pv.CostWas.Value, condition, pv.Durability, pv.BuyModWas.Value, pv.RankBuyWas, roundsWas, roundCostWas.GetValueOrDefault());
                    pv.SellNow = TradePrice(costNow, condition, pv.Durability, buyModNow, pv.RankBuyNow, roundsNow, roundCost);
                    if (roundsWas > 0)
                    {
                        // The rounds' share is also reported on its own, using the same Factor and
                        // truncation as the rounds value inside TradePrice.
                        pv.RoundsSellWas = Trunc(roundsWas * Trunc(roundCostWas.GetValueOrDefault()) * Factor(pv.BuyModWas.Value, pv.RankBuyWas));
                        pv.RoundsSellNow = Trunc(roundsNow * Trunc(roundCost) * Factor(buyModNow, pv.RankBuyNow));
                    }
                }
                if (pv.SellModWas.HasValue)
                {
                    // The Buy figures never include rounds, because both the count and the cost
                    // are passed as zero.
                    pv.BuyWas = TradePrice(pv.CostWas.Value, condition, pv.Durability, pv.SellModWas.Value, pv.RankSellWas, 0, 0);
                    pv.BuyNow = TradePrice(costNow, condition, pv.Durability, pv.SellModNow ?? pv.SellModWas.Value, pv.RankSellNow, 0, 0);
                }
            }
            // The 1e-9 margin keeps a durability that equals the minimum apart from float noise
            // from being refused.
            pv.WontBuy = pv.HasCondition && pv.MinDurability.HasValue && pv.Durability + 1e-9 < pv.MinDurability.Value;
            return pv;
        }

        public static List<string> Dismissed(Project p)
        {
            List<string> output = new List<string>();
            // Reads the string entries of the project's settings.dismissed array; entries of any
            // other type are skipped, and a missing object or array gives an empty list.
            JObject settings = p == null ? null : p.Data.Obj("settings");
            List<object> list = settings == null ? null : settings.Arr("dismissed");
            if (list == null) return output;
            foreach (object o in list) {if (o is string s) output.Add(s);}
            return output;
        }

        public static void Dismiss(Project p, string key)
        {
            // Creates the dismissed array when it is absent and adds the key only once.
            JObject settings = p.Data.Ensure("settings");
            List<object> list = settings.Arr("dismissed");
            if (list == null)
            {
                list = new List<object>();
                settings["dismissed"] = list;
            }
            if (!list.Contains(key)) list.Add(key);
        }

        /// <summary>
        /// The key includes the damage edit's value, so after a dismissal, a new damage value
        /// produces a new key and the offer comes back.
        /// </summary>
        public static string DismissKey(EditEntry damage) => "bar-follow:" + damage.Key + "=" + damage.Value;

        // the offer to let the damage bar follow an edited base damage
        public static BarOffer OfferFor(GameIndex gi, Project p, Record settings)
        {
            // Only weapon settings records get an offer.
            if (gi == null || p == null || settings == null || settings.Group != "WeaponData/CharacterWeaponSettingsPrototypes") return null;
            string dmgKey = RecordCompare.KeyOf(settings, new[] {"BaseDamage"});
            EditEntry damage = p.FindEdit(dmgKey);
            double? oldDamage = Leaf(gi, settings, "BaseDamage");
            double? oldUi = Leaf(gi, settings, "DamageUI");
            // Without a damage edit, the only possible offer is to undo a bar that followed an
            // earlier edit.
            if (damage == null) return StaleBar(p, settings, dmgKey, oldDamage, oldUi);
            if (!oldDamage.HasValue || !oldUi.HasValue || oldDamage.Value == 0) return null;
            double newDamage;
            try {newDamage = damage.NumericValue();} catch (FormatException) {return null;}
            string barKey = RecordCompare.KeyOf(settings, new[] {"DamageUI"});
            EditEntry bar = p.FindEdit(barKey);
            double newUi = FollowBar(oldUi.Value, oldDamage.Value, newDamage);
            if (double.IsNaN(newUi)) return null;
            bool again = false;
            if (bar != null)
            {
                JObject origin = bar.Raw.Obj("origin");
                // A bar edit not tagged by FollowOrigin belongs to the user, and no offer is made
                // over it.
                if (origin == null || origin.Str("from") != Follow) return null;
                double current;
                try {current = bar.NumericValue();} catch (FormatException) {return null;}
                // When the followed bar already holds the target value, there is nothing to offer;
                // otherwise Again marks this as a re-offer.
                if (Math.Abs(current - newUi) < 1e-9) return null;
                again = true;
            }
            // If rounding leaves the bar unchanged and no bar edit exists, there is no offer.
            if (Math.Abs(newUi - oldUi.Value) < 1e-9 && bar == null) return null;
            if (Dismissed(p).Contains(DismissKey(damage))) return null;
            // The unclamped ratio sets Full when the scaled bar reaches or passes the cap of 1.
            double raw = oldUi.Value * newDamage / oldDamage.Value;
            return new BarOffer
            {
                Settings = settings, OldDamage = oldDamage.Value, NewDamage = newDamage, OldUi = oldUi.Value, NewUi = newUi,
                Full = raw >= 1, DamageKey = dmgKey, BarKey = barKey, Again = again, DismissKey = DismissKey(damage)
            };
        }

        // a followed bar whose damage edit is gone or switched off
        static BarOffer StaleBar(Project p, Record settings, string dmgKey, double? oldDamage, double? oldUi)
        {
            string barKey = RecordCompare.KeyOf(settings, new[] {"DamageUI"});
            EditEntry bar = p.FindEdit(barKey);
            JObject origin = bar == null ? null : bar.Raw.Obj("origin");
            // Only a bar tagged as followed, on a record with a vanilla DamageUI, can be stale.
            if (bar == null || origin == null || origin.Str("from") != Follow || !oldUi.HasValue) return null;
            double current;
            try {current = bar.NumericValue();} catch (FormatException) {return null;}
            // A disabled damage edit gives switchoff and a removed one gives revert. The dismiss
            // key includes the bar value and this suffix, so each case is dismissed separately.
            bool off = p.FindDisabled(dmgKey) != null;
            string key = "bar-follow-stale:" + bar.Key + "=" + bar.Value + (off ? ":off" : ":back");
            if (Dismissed(p).Contains(key)) return null;
            return new BarOffer
            {
                Settings = settings, OldDamage = oldDamage.GetValueOrDefault(), NewDamage = oldDamage.GetValueOrDefault(), OldUi = current, NewUi = oldUi.Value,
                DamageKey = dmgKey, BarKey = barKey, Kind = off ? OfferSwitchOff : OfferRevert, DismissKey = key
            };
        }

        public static JObject FollowOrigin()
        {
            // The from tag on the user origin is what OfferFor and StaleBar check to recognise bar
            // edits they manage.
            JObject origin = EditEntry.UserOrigin();
            origin["from"] = Follow;
            return origin;
        }
    }
}
