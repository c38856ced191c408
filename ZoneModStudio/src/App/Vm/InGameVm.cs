using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Present;

namespace ZoneModStudio.App.Vm
{
    /// <summary>
    /// "In Game" on an item card: the real numbers behind what an item is worth,
    /// worked out from condition, trader rank, durability and rounds, read-only.
    /// </summary>
    public sealed class InGameVm : Bindable, IRelocalize, IStepper
    {
        readonly CardVm card;
        readonly Record item;
        InGamePreview pv;
        bool howOpen;

        /// <summary>
        /// This cache is static and shared by every card. It is keyed on the identity of the game
        /// index, so switching to a different index object rebuilds it once.
        /// </summary>
        static List<Record> traderCache;
        static GameIndex traderIndex;
        readonly List<Record> traders;

        public PickerVm TraderPicker { get; private set; }
        public PickerVm RankPicker { get; private set; }
        public PickerVm GenPicker { get; private set; }
        public PickerVm RoundPicker { get; private set; }

        readonly TradeChoice choice = new TradeChoice();

        string durability = "100";

        public InGameVm(CardVm card, Record item)
        {
            this.card = card;
            this.item = item;

            // The trader list never depends on the project, so it's built once
            // per game index and every card asking for it is handed the same list.
            if (traderIndex != card.Ed.Gi)
            {
                traderCache = InGame.Traders(card.Ed.Gi);
                traderIndex = card.Ed.Gi;
            }
            // Every card gets the same list instance, so it must not be modified here.
            traders = traderCache;

            TraderPicker = new PickerVm("InGameTrader", () => Loc.Get("ingame.trader"),
                id =>
                {
                    choice.Trader = traders.FirstOrDefault(t => t.Ref == id);
                    // Condition sets come from the chosen trader, so the old index means nothing
                    // for a new trader. The value -1 leaves the choice to the preview.
                    choice.Generator = -1;
                    Rebuild();
                });
            foreach (var t in traders)
            {
                // Each label lambda holds its own trader, so a later relocalize reads the right
                // name.
                var tr = t;
                TraderPicker.Add(t.Ref, () => Labels.Display(tr));
            }

            RankPicker = new PickerVm("InGameRank", () => Loc.Get("ingame.rank"),
                id =>
                {
                    choice.Rank = id;
                    Rebuild();
                });
            foreach (var k in InGame.Ranks)
            {
                var r = k;
                RankPicker.Add(r, () => Loc.Get("ingame.rank." + r));
            }
            RankPicker.SetQuiet(choice.Rank);

            GenPicker = new PickerVm("InGameCondition", () => Loc.Get("ingame.condition"),
                id =>
                {
                    int i;
                    // An id that isn't an integer falls back to -1, the same as "no choice".
                    choice.Generator = int.TryParse(id, NumberStyles.Integer,
                                                    CultureInfo.InvariantCulture, out i) ? i : -1;
                    Rebuild();
                });

            RoundPicker = new PickerVm("InGameRound", () => Loc.Get("ingame.round"),
                id =>
                {
                    // The round is looked up among the rounds of the current preview. Before the
                    // first preview exists, the choice is null.
                    choice.Round = pv == null ? null : pv.Rounds.FirstOrDefault(r => r.Ref == id);
                    Rebuild();
                });

            Rebuild();
        }

        /// <summary>
        /// Recounts the whole finder after anything changes - a different
        /// condition or round, the durability, the trader's rank - which is also
        /// what keeps this honest after a revert, because it asks the lab again
        /// instead of the card saying what it thought the number was.
        /// </summary>
        public void Rebuild()
        {
            try
            {
                // Build sees the current choice on every call. Every picker callback writes into
                // the choice first and then lands here.
                pv = InGame.Build(card.Ed.Gi, card.Ed.P, item, choice);
            }
            catch (Exception ex)
            {
                Core.Diag.Log.Warn("in-game preview: " + ex.Message);
                // After a failure the preview carries only the item. The pickers and properties
                // below still have an object to read, and a bad item logs a warning instead of
                // breaking the card.
                pv = new InGamePreview { Item = item };
            }

            // This reflects the trader the preview actually used back into the picker. The picker
            // is set quietly, so this doesn't call back into Rebuild.
            if (pv.Trader != null) TraderPicker.SetQuiet(pv.Trader.Ref);

            // The condition and round options depend on the trader and the item, so they are
            // rebuilt from scratch each time instead of being patched.
            GenPicker.Options.Clear();
            foreach (var g in pv.Generators)
            {
                var gen = g;
                GenPicker.Add(g.Index.ToString(CultureInfo.InvariantCulture),
                              () => ConditionName(gen));
            }
            GenPicker.SetQuiet(pv.Generator.ToString(CultureInfo.InvariantCulture));

            RoundPicker.Options.Clear();
            foreach (var r in pv.Rounds)
            {
                var round = r;
                RoundPicker.Add(r.Ref, () => Labels.Display(round));
            }
            RoundPicker.SetQuiet(pv.Round == null ? null : pv.Round.Ref);

            // Dropping the cached bar rows makes the next read of Bars wrap the new preview's
            // rows.
            bars = null;
            RaiseAll();
            // These two pickers had their options replaced, so they are raised as well as this
            // object.
            GenPicker.RaiseAll();
            RoundPicker.RaiseAll();
        }

        /// <summary>
        /// What a condition set is, said in the game's own words rather than as
        /// its index in the lab.
        /// </summary>
        string ConditionName(TradeGen g)
        {
            string c = g.Condition ?? "";
            string name;
            switch (c)
            {
                case "": case "ConstTrue":
                    name = Loc.Get("ingame.cond.always");
                    break;
                case "PlayerRankExperienced":
                    name = Loc.F("ingame.cond.rank", Loc.Get("ingame.rank.experienced"));
                    break;
                case "PlayerRankVeteran":
                    name = Loc.F("ingame.cond.rank", Loc.Get("ingame.rank.veteran"));
                    break;
                case "PlayerRankMaster":
                    name = Loc.F("ingame.cond.rank", Loc.Get("ingame.rank.master"));
                    break;
                default:
                    // Unnamed sets are numbered from 1 for display. Index 0 shows as 1.
                    name = Loc.F("ingame.cond.set", g.Index + 1);
                    break;
            }
            // In technical mode the raw condition name is appended. An empty condition gets no
            // suffix, even though it shows as "always".
            return card.Ed.Main.Technical && c.Length > 0 ? name + " · " + c : name;
        }

        public bool Open
        {
            get { return card.Ed.Main.S.InGameOpen; }
            set
            {
                // Settings are saved only on a real change, so re-binding the same value doesn't
                // write the file.
                if (card.Ed.Main.S.InGameOpen != value)
                {
                    card.Ed.Main.S.InGameOpen = value;
                    card.Ed.Main.S.Save();
                    RaiseMany("Open", "ToggleTip");
                }
            }
        }

        /// <summary>
        /// The whole of it on one line, end to end - the damage, the weight, and
        /// what it sells for - so folding it closed doesn't hide any of them.
        /// </summary>
        public string Summary
        {
            get
            {
                var l = new List<string>();
                var cur = Loc.I.Lang;
                if (pv.HasBars)
                {
                    var b = pv.Bars[0];
                    // The new value is used when there is one, otherwise the old. A missing old
                    // value reads as 0.
                    string n = "≈ " + NumFmt.Number(BarRow.Number(b.Now ?? b.Was.GetValueOrDefault()), cur, 6);
                    l.Add(Loc.F("ingame.sum.damage", n));
                }
                if (pv.ItemWeightWas.HasValue)
                    l.Add(Loc.F(pv.IsWeapon && !pv.NoAmmo ? "ingame.sum.weight.rounds" : "ingame.sum.weight",
                                Kg(pv.WeightNow)));
                if (pv.HasPrice)
                    l.Add(Loc.F("ingame.sum.sell",
                                pv.Refuses || pv.WontBuy ? Loc.Get("ingame.sum.nosale")
                                : Fmt.CountOf((long)(pv.SellNow ?? pv.SellWas.GetValueOrDefault()), "ingame.forms.coupon")));
                // The trailing glyph is the fold marker on the visible line. SummaryAutomation
                // strips it again.
                return string.Join(" · ", l.ToArray()) + "  ˅";
            }
        }

        public string SummaryAutomation
        {
            get
            {
                // For screen readers, the marker and its padding are trimmed and the action name
                // is spoken instead.
                return Loc.Get("ingame.title") + ": " + Summary.TrimEnd(' ', '˅') + ". "
                     + Loc.Get("ingame.show");
            }
        }

        /// <summary>
        /// A new command is built on each read. It toggles Open, which saves the setting.
        /// </summary>
        public ICommand ToggleCmd { get { return new Cmd(() => Open = !Open); } }
        public string ToggleTip { get { return Loc.Get(Open ? "ingame.hide" : "ingame.show"); } }

        /// <summary>
        /// Whether there's anything to open at all - false on an item with none of
        /// these numbers, which keeps such a card from growing an empty section.
        /// </summary>
        public bool Shown { get { return pv != null && (pv.HasBars || pv.ItemWeightWas.HasValue || pv.HasPrice); } }

        List<BarVm> bars;
        public List<BarVm> Bars
        {
            get { return bars ?? (bars = pv.Bars.Select(b => new BarVm { Row = b }).ToList()); }
        }

        public bool HasBars { get { return pv.HasBars; } }

        public bool HasWeight { get { return pv.ItemWeightWas.HasValue; } }
        public string WeightKicker
        {
            get
            {
                return Loc.Get(pv.IsWeapon && !pv.NoAmmo ? "ingame.weight.rounds" : "ingame.weight");
            }
        }

        string Kg(double v) { return NumFmt.Number(v, Loc.I.Lang, 6) + " " + Loc.Get("ingame.kg"); }

        public string WeightWas { get { return Kg(pv.WeightWas); } }
        public string WeightNow { get { return Kg(pv.WeightNow); } }
        public bool WeightChanged { get { return pv.WeightChanged; } }

        /// <summary>"item + capacity × round", substituted, so a changed tank says
        /// what it came out as rather than making anyone redo the arithmetic.</summary>
        public string WeightFormula
        {
            get
            {
                if (!pv.IsWeapon || pv.NoAmmo || pv.ItemWeightNow == null) return null;
                var cur = Loc.I.Lang;
                // Each factor prefers the modded value and falls back to the original. A missing
                // original reads as 0. For example, 3.5 + 30 × 0.01 reads "3.5 + 30 × 0.01".
                double cap = pv.CapacityNow ?? pv.CapacityWas.GetValueOrDefault(),
                       rnd = pv.RoundNow ?? pv.RoundWas.GetValueOrDefault();
                return NumFmt.Number(pv.ItemWeightNow.Value, cur, 6) + " + "
                     + NumFmt.Number(cap, cur, 6) + " × " + NumFmt.Number(rnd, cur, 6)
                     + (pv.Twin ? " · " + Loc.Get("ingame.approx") : "");
            }
        }

        /// <summary>
        /// A weapon with nothing in its magazine.
        /// </summary>
        public bool NoAmmo { get { return pv.IsWeapon && pv.NoAmmo; } }
        public bool HasRounds { get { return pv.IsWeapon && pv.Rounds.Count > 0; } }

        public bool HasPrice { get { return pv.HasPrice; } }

        /// <summary>A condition picker only means something when the item can spawn
        /// in more than one way.</summary>
        public bool HasGenerators { get { return pv.Generators.Count > 1; } }

        /// <summary>
        /// Kept as the user typed it, so the field isn't reformatted out from
        /// underneath them.
        /// </summary>
        public string Durability
        {
            get { return durability; }
            set
            {
                var v = value ?? "";
                if (Set(ref durability, v))
                {
                    double d;
                    string err;
                    if (NumberInput.TryParse(durability.Replace("%", "").Trim(), "float",
                                             Loc.I.Lang, out d, out err))
                    {
                        // 10-100.
                        double c = d < 10 ? 10 : (d > 100 ? 100 : d);
                        // The preview takes durability as a fraction, so 100 becomes 1.0.
                        choice.Durability = c / 100.0;
                        Rebuild();
                    }
                }
            }
        }

        public ICommand DurUpCmd { get { return new Cmd(() => StepBy(10)); } }
        public ICommand DurDownCmd { get { return new Cmd(() => StepBy(-10)); } }

        /// <summary>
        /// Up and Down step the reading by ten points, the same step the
        /// arrows use.
        /// </summary>
        public void Step(int times) { StepBy(times * 10); }

        void StepBy(int by)
        {
            // Snaps to a multiple of ten first, so a free-typed "63" steps
            // to a round value.
            int n = (int)Math.Round(choice.Durability * 100);
            // Truncating to a multiple of ten before adding the step makes uneven values land on
            // round ones. For example, 63 goes to 70 on Up and to 50 on Down. The result is
            // clamped to 10-100, so Up at 100 and Down at 10 leave it where it is.
            int v = Math.Max(10, Math.Min(100, n / 10 * 10 + by));
            Durability = v.ToString(CultureInfo.InvariantCulture);
        }

        string Coupons(double? was, double? now)
        {
            if (was == null) return Loc.Get("ingame.nodata");
            // One figure when it didn't move, rather than dressing it up as a
            // difference there is none of.
            if (now != null && Math.Abs(now.Value - was.Value) > 0.5)
                return Fmt.Grouped(was.Value) + " → " + Fmt.CountOf((long)now.Value, "ingame.forms.coupon");
            return Fmt.CountOf((long)was.Value, "ingame.forms.coupon");
        }

        public bool HasCondition { get { return pv.HasCondition; } }
        public bool Refuses { get { return pv.Refuses; } }

        public string SellText
        {
            get
            {
                if (pv.Refuses) return Loc.Get("ingame.refuses");
                if (pv.WontBuy) return Loc.F("ingame.wontbuy",
                    NumFmt.Percent(Math.Round(pv.MinDurability.GetValueOrDefault() * 100), Loc.I.Lang, 0));
                return Coupons(pv.SellWas, pv.SellNow);
            }
        }

        /// <summary>
        /// The rounds' own share of what the item is sold for, as a second figure.
        /// Null when there's nothing to sell it or when the lab doesn't carry its number.
        /// </summary>
        public string RoundsLine
        {
            get
            {
                // This is null whenever the trader won't take the item, and also when the rounds
                // are worth nothing or aren't known.
                if (pv.Refuses || pv.WontBuy || pv.RoundsSellWas == null || pv.RoundsSellWas <= 0) return null;
                double w = pv.RoundsSellNow ?? pv.RoundsSellWas.Value;
                // This uses the same half-coupon threshold as Coupons, so the two lines agree on
                // whether something changed.
                string n = Math.Abs(w - pv.RoundsSellWas.Value) > 0.5
                    ? Fmt.Grouped(pv.RoundsSellWas.Value) + " → " + Fmt.Grouped(w)
                    : Fmt.Grouped(w);
                return Loc.F("ingame.rounds.part", n);
            }
        }

        public bool SellChanged
        {
            get
            {
                // This is false when there is no sale at all, so a refusal is never highlighted as
                // a price change.
                return !pv.WontBuy && !pv.Refuses && pv.SellWas != null && pv.SellNow != null
                    && Math.Abs(pv.SellNow.Value - pv.SellWas.Value) > 0.5;
            }
        }

        public string BuyText { get { return Coupons(pv.BuyWas, pv.BuyNow); } }
        public bool BuyChanged
        {
            get { return pv.BuyWas != null && pv.BuyNow != null
                      && Math.Abs(pv.BuyNow.Value - pv.BuyWas.Value) > 0.5; }
        }
        public bool WontBuy { get { return pv.WontBuy; } }

        public bool HowOpen { get { return howOpen; } set { Set(ref howOpen, value); } }

        public string HowText
        {
            get
            {
                var l = new List<string>();
                if (pv.HasBars) l.Add(Loc.Get("ingame.how.bars"));
                if (pv.IsWeapon) l.Add(Loc.Get("ingame.how.weight"));
                // A weapon's text takes precedence over the condition wording.
                l.Add(Loc.Get(pv.IsWeapon ? "ingame.how.sell.weapon"
                            : pv.HasCondition ? "ingame.how.sell" : "ingame.how.sell.plain"));
                l.Add(Loc.Get(pv.HasCondition ? "ingame.how.buy" : "ingame.how.buy.plain"));
                l.Add(Loc.Get("ingame.how.exact"));
                l.Add(Loc.Get("ingame.how.limits"));
                l.Add(Loc.Get("ingame.how.notincluded"));
                // File paths are listed only in technical mode.
                if (card.Ed.Main.Technical) l.Add(Loc.Get("ingame.how.paths"));
                return string.Join("\n", l.ToArray());
            }
        }

        public string Automation { get { return Loc.Get("ingame.title"); } }

        public void Relocalize()
        {
            // Labels depend on the language, so the bar rows are rebuilt on the next read.
            bars = null;
            RaiseAll();
            TraderPicker.Relocalize();
            RankPicker.Relocalize();
            GenPicker.Relocalize();
            RoundPicker.Relocalize();
        }
    }

    public sealed class BarOfferVm : Bindable
    {
        public BarOffer Offer;
        public CardVm Card;

        public string Text
        {
            get
            {
                // Kind is compared as a plain string. Any value other than these two gets the
                // ordinary offer text.
                if (Offer.Kind == "revert") return Loc.Get("ingame.offer.revert");
                if (Offer.Kind == "switchoff") return Loc.Get("ingame.offer.switchoff");
                return Loc.Get(Offer.Again ? "ingame.offer.again" : "ingame.offer.text");
            }
        }
        public string ApplyText
        {
            get
            {
                if (Offer.Kind == "revert") return Loc.Get("ingame.offer.apply.revert");
                return Loc.Get(Offer.Kind == "switchoff" ? "ingame.offer.apply.off" : "ingame.offer.apply");
            }
        }
        public string ValueLine
        {
            get
            {
                var cur = Loc.I.Lang;
                // A full offer shows only the old value, while a change shows old and new.
                return Offer.Full
                    ? Loc.F("ingame.offer.full", NumFmt.Number(Offer.OldUi, cur, 6))
                    : Loc.F("ingame.offer.change", NumFmt.Number(Offer.OldUi, cur, 6),
                            NumFmt.Number(Offer.NewUi, cur, 6));
            }
        }

        public ICommand ApplyCmd
        {
            // Both actions are disabled when no project is open or when it is read-only.
            get { return new Cmd(() => Card.Ed.ApplyBarFollow(Offer),
                                 () => Card.Ed.P != null && !Card.Ed.P.ReadOnly); }
        }
        public ICommand DismissCmd
        {
            get { return new Cmd(() => Card.Ed.DismissBarFollow(Offer),
                                 () => Card.Ed.P != null && !Card.Ed.P.ReadOnly); }
        }
    }
}
