/*
 * Data holders for the trading view: a trade selection, a stat bar that compares a value before
 * and after, and an article's generator.
 */
using System;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Loc;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Present
{
    public sealed class TradeChoice
    {
        public Record Trader;
        public Record Round;
        /// <summary>
        /// -1 until a generator is chosen.
        /// </summary>
        public int Generator = -1;
        public string Rank = "newbie";
        public double Durability = 1;
    }

    public sealed class BarRow
    {
        public string Id;
        public string Field;
        public double? Was, Now;
        /// <summary>
        /// Needs both values, with a tolerance so float noise does not count as a change.
        /// </summary>
        public bool Changed { get { return Was != null && Now != null && Math.Abs(Was.Value - Now.Value) > 1e-9; } }

        /// <summary>
        /// Scales to a 0 to 5 figure with one decimal: 0.5 gives 2.5, and 1 gives 5.
        /// </summary>
        public static double Number(double ui) { return Math.Round(ui * 5, 1, MidpointRounding.AwayFromZero); }
        /// <summary>
        /// Clamps to 0 to 1, so 1.3 fills fully.
        /// </summary>
        public static double Fill(double ui) { return ui < 0 ? 0 : (ui > 1 ? 1 : ui); }
    }

    // Which generator an article trades at.
    public sealed class TradeGen
    {
        // -1 is an article not traded by any of this trader's generators.
        public int Index;
        public string Name;
        public string Condition;
    }
}
