using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Model;

namespace ZoneModStudio.Core.Present
{
    /// <summary>What the preview is asked about on the trade side: which trader, which round,
    /// which stock row, which rank, and at what durability.</summary>
    public sealed class TradeChoice
    {
        public Record Trader;
        public Record Round;
        /// <summary>
        /// -1 means no stock row is chosen.
        /// </summary>
        public int Generator = -1;
        public string Rank = "newbie";
        public double Durability = 1;
    }

    /// <summary>One condition bar under the editor — its value now and where it stood before.
    /// A row that never moved is still shown rather than going dark.</summary>
    public sealed class BarRow
    {
        public string Id;
        public string Field;
        public double? Was, Now;

        public bool Changed
        {
            // Both values must be known. Differences within 1e-9 are float noise, not a change.
            get { return Was != null && Now != null && Math.Abs(Was.Value - Now.Value) > 1e-9; }
        }

        /// <summary>The value on the game's five-bar scale, to one decimal.</summary>
        public static double Number(double ui)
        {
            // 0.5 gives 2.5 and 0.62 gives 3.1. Halves round away from zero.
            return Math.Round(ui * 5, 1, MidpointRounding.AwayFromZero);
        }

        public static double Fill(double ui)
        {
            // Clamps to 0–1 for the bar's fill.
            return ui < 0 ? 0 : ui > 1 ? 1 : ui;
        }
    }

    /// <summary>One stock row of a trader that offers the item.</summary>
    public sealed class TradeGen
    {
        public int Index;
        public string Name;
        public string Condition;
    }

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
        public double WeightWas, WeightNow;

        // Condition bars — five of them when there are any.
        public readonly List<BarRow> Bars = new List<BarRow>();

        // Trader economy — null where no trader is chosen.
        public double? CostWas, CostNow;
        public Record Trader;
        public double? BuyModWas, BuyModNow, SellModWas, SellModNow;
        public double? MinDurability;
        public double? SellWas, SellNow, BuyWas, BuyNow;
        public double? RoundsSellWas, RoundsSellNow;   // the round boxes sell for, where there are any
        public bool WontBuy, Refuses;

        // Who would sell it, and at what: the ranks with their multipliers, and every stock row that
        // offers the item on that trader.
        public readonly List<Record> Rounds = new List<Record>();
        public readonly List<TradeGen> Generators = new List<TradeGen>();
        /// <summary>
        /// -1 means no stock row is chosen.
        /// </summary>
        public int Generator = -1;
        /// <summary>
        /// 1 is the neutral multiplier.
        /// </summary>
        public double RankBuyWas = 1, RankBuyNow = 1, RankSellWas = 1, RankSellNow = 1;
        public double Durability = 1;

        /// <summary>What the game will do other than sell it at that price. Said next to the number,
        /// not in another panel.</summary>
        public readonly List<string> Limitations = new List<string>();
        public readonly List<string> Notes = new List<string>();
        public string ItemType;

        public bool HasCondition { get { return IsWeapon || IsArmor; } }
        /// <summary>
        /// Bars only count when all five are present.
        /// </summary>
        public bool HasBars { get { return Bars.Count == 5; } }
        /// <summary>
        /// Differences under 0.0005 do not count as a change in weight.
        /// </summary>
        public bool WeightChanged { get { return Math.Abs(WeightWas - WeightNow) > 0.0005; } }
        /// <summary>
        /// A price needs the trader, the base cost, and at least one of the sell or buy figures.
        /// </summary>
        public bool HasPrice { get { return Trader != null && CostWas != null && (SellWas != null || BuyWas != null); } }
    }
}
