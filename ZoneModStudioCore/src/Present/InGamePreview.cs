/*
 * Plain data holders with no logic beyond a few derived flags: InGamePreview pairs each value as
 * it was with its value now, for an item's weight, capacity, rounds and trade prices, and BarOffer
 * carries old and new damage and UI figures. All fields are public and set by callers; the
 * properties only read them.
 */
using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Model;

namespace ZoneModStudio.Core.Present
{
    public sealed class InGamePreview
    {
        public Record Item;
        public bool IsWeapon, IsArmor;
        public Record Settings;

        public double? ItemWeightWas, ItemWeightNow;
        public double? CapacityWas, CapacityNow;
        public Record Round;
        public double? RoundWas, RoundNow;
        public bool Twin, NoAmmo;

        public bool HasCondition => IsWeapon || IsArmor;
        public readonly List<BarRow> Bars = new List<BarRow>();
        public readonly List<Record> Rounds = new List<Record>();
        public int Generator = -1;
        public readonly List<TradeGen> Generators = new List<TradeGen>();

        public double WeightWas, WeightNow;
        public double? CostWas, CostNow;
        public Record Trader;
        public double? BuyModWas, BuyModNow, SellModWas, SellModNow;
        public double RankBuyWas = 1, RankBuyNow = 1, RankSellWas = 1, RankSellNow = 1;
        public double? MinDurability;
        public double Durability = 1;
        public double? SellWas, SellNow, BuyWas, BuyNow;
        public double? RoundsSellWas, RoundsSellNow;
        public bool WontBuy, Refuses;

        public readonly List<string> Limitations = new List<string>();
        public readonly List<string> Notes = new List<string>();

        public string ItemType;

        /// <summary>
        /// Differences of 0.0005 or less count as no change, so 1.2 to 1.2004 is unchanged while
        /// 1.2 to 1.201 is changed.
        /// </summary>
        public bool WeightChanged => Math.Abs(WeightWas - WeightNow) > 0.0005;
        /// <summary>
        /// True only at exactly five rows; four or six rows both give false.
        /// </summary>
        public bool HasBars => Bars.Count == 5;
        /// <summary>
        /// Needs a trader, an old cost and at least one old sell or buy price; the Now values are
        /// not checked here.
        /// </summary>
        public bool HasPrice => Trader != null && CostWas.HasValue && (SellWas.HasValue || BuyWas.HasValue);
    }

    public sealed class BarOffer
    {
        public Record Settings;
        public double OldDamage, NewDamage, OldUi, NewUi;
        public bool Full;
        public string DamageKey, BarKey;
        public string Kind = "follow";
        public bool Again;
        public string DismissKey;
    }
}
