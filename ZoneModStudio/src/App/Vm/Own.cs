using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Install;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Vm
{
    /// <summary>One trader row of the where-else list: the trader's name, the stock chance, the
    /// count and the ranks it appears at, and the trader's own price where one is known. A row
    /// whose trader has gone is kept anyway, named by its technical id and still removable.</summary>
    public sealed class WhereRowVm : Bindable
    {
        public WhereEntry Entry;
        public Record Trader;
        public WhereListVm Owner;
        public bool IsReplaced;

        /// <summary>
        /// An unresolved trader falls back to the entry's technical trader id.
        /// </summary>
        public string Title { get { return Trader != null ? TraderTargets.Title(Owner.Gi, Trader, Loc.I.Lang) : Entry.Trader; } }

        /// <summary>"Trader · chance · price · ranks" — one line, the stock fact first and the
        /// price after it.</summary>
        public string Line
        {
            get
            {
                // When min equals max, a single count is shown instead of a range.
                string stock = Entry.Min == Entry.Max
                    ? Loc.F("own.trader.chance.one", LootOdds.Percent(Entry.Chance, Loc.I.Lang), Entry.Min)
                    : Loc.F("own.trader.chance", LootOdds.Percent(Entry.Chance, Loc.I.Lang), Entry.Min, Entry.Max);
                // A price is shown only when the trader resolves and a price is known.
                double? price = Trader != null ? TraderTargets.Price(Owner.Gi, Trader, Owner.Cost()) : null;
                string s = price == null ? stock : stock + " · " + Loc.F("own.trader.price", NumFmt.Coupons(price.Value, Loc.I.Lang));
                // The rank suffix is left out when the entry covers all ranks.
                return Entry.AllRanks ? s : s + " · " + Loc.F("own.trader.ranks", TradeRanks.Line(Entry.Ranks, Loc.I.Lang));
            }
        }

        public bool IsDlc { get { return Entry.Layer == "dlc1"; } }

        /// <summary>The trader id and the entry's element, shown on request.</summary>
        public string Tech { get { return Entry.Trader + " · " + Entry.Elem; } }

        public bool Technical { get { return Owner.Main.Technical; } }
        public string Replaced { get { return IsReplaced ? Loc.Get("own.trader.replaced") : null; } }
        public string Automation { get { return Title + ". " + Line; } }

        public ICommand RemoveCmd { get { return new Cmd(() => Owner.Remove(this)); } }
    }

    /// <summary>The trader list of one marketplace line: who sells the item, and how often.</summary>
    public sealed class WhereListVm : Bindable
    {
        public readonly MainVm Main;
        public readonly GameIndex Gi;
        public readonly ObservableCollection<WhereRowVm> Rows = new ObservableCollection<WhereRowVm>();
        public ObservableCollection<WhereRowVm> RowList { get { return Rows; } }
        public bool HasRows { get { return Rows.Count > 0; } }
        public bool NoRows { get { return Rows.Count == 0; } }

        /// <summary>The line being edited.</summary>
        public JObject Rec;

        /// <summary>The project the line's entries are currently allocated in.</summary>
        public Project Allocated;

        /// <summary>The live project, re-read at every use, so a project created mid-edit is the
        /// one every pending edit lands in.</summary>
        public Project P { get { return project(); } }
        private readonly Func<Project> project;

        /// <summary>The cost the market is asked against.</summary>
        private readonly Func<double> cost;
        /// <summary>
        /// Without a cost source, the market is asked at cost 0.
        /// </summary>
        public double Cost() { return cost != null ? cost() : 0; }
        public object Back;
        public Action Changed;
        public bool Tagged { get { return OwnUi.Tagged(Main); } }

        public WhereListVm(MainVm m, JObject rec, Func<Project> project, Func<double> cost)
        {
            Main = m; Gi = m.S.Index; Rec = rec; this.project = project; this.cost = cost;
            // This records the project current at construction, which may be the scratch one until
            // Reallocate runs.
            Allocated = project();
            Refresh();
        }

        public void Refresh()
        {
            Rows.Clear();
            List<PakLeavesDetailed> foreign = null;

            // Read ONCE for the whole refresh, not per trader.
            foreach (WhereEntry e in WhereOps.Traders(Rec))
            {
                Record t = TraderTargets.Trader(Gi, e.Pack, e.Trader);

                // Only the products this trader names are checked against foreign work, and a
                // trader that cannot be resolved is not checked at all.
                bool replaced = false;
                if (t != null)
                {
                    // Foreign work is read at the first trader that resolves. It is never read
                    // when no trader resolves.
                    foreign = foreign ?? OwnUi.Foreign(Main);
                    foreach (Record target in TraderTargets.Targets(Gi, t))
                        replaced |= TraderTargets.ReplacedByForeign(target, foreign);
                }
                Rows.Add(new WhereRowVm { Entry = e, Trader = t, Owner = this, IsReplaced = replaced });
            }
            // These raises run once, after the whole rebuild, not per row.
            RaiseMany("HasRows", "NoRows", "Tagged");
        }

        public void Remove(WhereRowVm row)
        {
            WhereOps.Remove(Rec, row.Entry.Id);
            Log.Info("own items: trader " + row.Entry.Trader + " taken off");
            Refresh();
            if (Changed != null) Changed();
        }

        /// <summary>The add-a-trader affordance — a picker over every trader, each ticked
        /// trader carrying its own chance, count and ranks.</summary>
        public ICommand PickCmd { get { return new Cmd(() => Main.Dialog = new TraderPickerVm(Main, this, Main.Dialog), () => Gi != null); } }

        /// <summary>Re-allocates every entry of the line into <paramref name="real"/>, the
        /// project the edit is actually committed in.</summary>
        public void Reallocate(Project real)
        {
            // Nothing happens when the target is the project already allocated in, or when it is
            // null.
            if (ReferenceEquals(Allocated, real) || real == null) return;

            // Every entry of the line gets a new element, not only the trader entries.
            foreach (WhereEntry e in WhereOps.Entries(Rec)) e.Raw["elem"] = WhereOps.AllocElem(real);
            Allocated = real;
        }

        /// <summary>Refreshes every row's text after a language change.</summary>
        public void Relocalize() { foreach (WhereRowVm r in Rows) r.RaiseAll(); }
    }

    /// <summary>One trader in the picker. <see cref="Picked"/> is the tick; the chance, the
    /// count and the ranks are what it ticks the item in at.</summary>
    public sealed class TraderPickRowVm : Bindable
    {
        public Record T;
        public TraderPickerVm Owner;
        private string chance = "100";
        private string min = "1";
        private string max = "1";
        /// <summary>
        /// A new row defaults to a chance of 100, a count of 1 and all four ranks.
        /// </summary>
        private readonly bool[] ranks = { true, true, true, true };
        private bool picked;

        public string Name { get; set; }
        public string Meta { get; set; }

        public bool IsDlc { get { return T.Layer == "dlc1"; } }

        /// <summary>The internal name of the trader record itself, shown on request.</summary>
        public string Tech { get { return T.Key; } }
        public bool Picked
        {
            get { return picked; }
            // Ticking or unticking changes whether the row carries a problem, and it also changes
            // the picker's count.
            set { if (Set(ref picked, value)) { RaiseMany("Problem", "HasProblem"); Owner.PickedChanged(); } }
        }
        public string Chance { get { return chance; } set { if (Set(ref chance, value ?? "")) Validate(); } }
        public string Min { get { return min; } set { if (Set(ref min, value ?? "")) Validate(); } }
        public string Max { get { return max; } set { if (Set(ref max, value ?? "")) Validate(); } }
        public bool R0 { get { return ranks[0]; } set { SetRank(0, value); } }
        public bool R1 { get { return ranks[1]; } set { SetRank(1, value); } }
        public bool R2 { get { return ranks[2]; } set { SetRank(2, value); } }
        public bool R3 { get { return ranks[3]; } set { SetRank(3, value); } }
        public string RankLabel0 { get { return TradeRanks.Label(TradeRanks.All[0], Loc.I.Lang); } }
        public string RankLabel1 { get { return TradeRanks.Label(TradeRanks.All[1], Loc.I.Lang); } }
        public string RankLabel2 { get { return TradeRanks.Label(TradeRanks.All[2], Loc.I.Lang); } }
        public string RankLabel3 { get { return TradeRanks.Label(TradeRanks.All[3], Loc.I.Lang); } }
        /// <summary>
        /// This raises the matching flag, for example "R2", together with RanksLine.
        /// </summary>
        private void SetRank(int i, bool v) { if (ranks[i] == v) return; ranks[i] = v; RaiseMany("R" + i.ToString(CultureInfo.InvariantCulture), "RanksLine"); Validate(); }

        public List<string> Ranks
        {
            get
            {
                var o = new List<string>();
                // Ranks follow the order of TradeRanks.All, whatever order they were ticked in.
                for (int i = 0; i < 4; i++) if (ranks[i]) o.Add(TradeRanks.All[i]);
                return o;
            }
        }

        public string RanksLine { get { return Loc.F("own.trader.ranks", TradeRanks.Line(Ranks, Loc.I.Lang)); } }

        /// <summary>Load the ticked row's values from an existing entry.</summary>
        public void Load(WhereEntry e)
        {
            // This writes the backing fields directly, so no change events or PickedChanged calls
            // fire while the picker is still being built.
            picked = true;
            // Chance is stored as a fraction and shown as a percent to two places, so 0.12345
            // shows as 12.35.
            chance = Fmt.Grouped(Math.Round(e.Chance * 100, 2));
            min = e.Min.ToString(CultureInfo.InvariantCulture);
            max = e.Max.ToString(CultureInfo.InvariantCulture);
            for (int i = 0; i < 4; i++) ranks[i] = e.Ranks.Contains(TradeRanks.All[i]);
        }

        public bool Values(out double c, out int mn, out int mx)
        {
            bool o1, o2, o3;
            // The entered percent is turned back into a fraction, so "12.5" gives 0.125.
            c = OwnUi.ParseNumber(chance, out o1) / 100;
            mn = OwnUi.ParseInt(min, out o2);
            mx = OwnUi.ParseInt(max, out o3);
            // All three fields are parsed even after one fails. The result is true only when all
            // three parse.
            return o1 && o2 && o3;
        }

        /// <summary>Shown once the row IS ticked — an unticked row offers no fields, so it
        /// carries no problem either, which is what lets "every picked row is fine" be the gate.</summary>
        public string Problem
        {
            get
            {
                // An unticked row never reports a problem.
                if (!picked) return null;
                double c; int mn, mx;
                // The order of checks is parse failure, then the range check, then the need for at
                // least one rank.
                if (!Values(out c, out mn, out mx)) return Loc.Get("own.trader.badcount");
                string p = WhereOps.Problem(c, mn, mx);
                if (p != null) return Loc.Get(p);
                return Ranks.Count == 0 ? Loc.Get("own.trader.noranks") : null;
            }
        }

        public bool HasProblem { get { return Problem != null; } }

        private void Validate() { RaiseMany("Problem", "HasProblem"); Owner.PickedChanged(); }

        public string Automation { get { return Name + (string.IsNullOrEmpty(Meta) ? "" : ". " + Meta); } }
    }

    /// <summary>The trader picker: every trader with a stock to market from, ticked per item.
    /// "Done" ADDS the item to the ticked traders with the entered chance, count and ranks,
    /// and REMOVES it from every other trader — the list ends where the ticks do.</summary>
    public sealed class TraderPickerVm : Bindable, IRelocalize
    {
        private readonly MainVm main;
        private readonly WhereListVm owner;
        private readonly object back;
        public readonly List<TraderPickRowVm> All = new List<TraderPickRowVm>();
        public readonly ObservableCollection<TraderPickRowVm> Shown = new ObservableCollection<TraderPickRowVm>();

        private string query = "";

        public TraderPickerVm(MainVm m, WhereListVm owner, object back)
        {
            main = m; this.owner = owner; this.back = back;
            GameIndex gi = m.S.Index;
            List<WhereEntry> existing = WhereOps.Traders(owner.Rec);

            foreach (Record t in TraderTargets.All(gi))
            {
                // A trader with no stock is not offered at all — nothing of it can sell.
                if (TraderTargets.Targets(gi, t).Count == 0) continue;

                var row = new TraderPickRowVm { T = t, Owner = this,
                    Name = TraderLabels.Title(gi, t, Loc.I.Lang),
                    Meta = TraderLabels.Place(t, Loc.I.Lang, m.Technical) };

                // The match needs both key and layer, so the same key in another layer counts as a
                // different trader.
                WhereEntry e = existing.FirstOrDefault(x => x.Trader == t.Key && x.Layer == t.Layer);
                if (e != null) row.Load(e);
                All.Add(row);
            }

            // Ticked first, then by name — the rows already in, where the player looks first.
            All.Sort(delegate(TraderPickRowVm a, TraderPickRowVm b)
            {
                // Ticked rows sort before unticked ones, and within each group rows are ordered by
                // name ignoring case in the current culture.
                if (a.Picked != b.Picked) return a.Picked ? -1 : 1;
                return string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
            });
            Filter();
            Log.Info("trader picker opened: " + All.Count + " trader(s), " + existing.Count + " picked");
        }

        public string Title { get { return Loc.Get("own.trader.pick.title"); } }
        public bool Technical { get { return main.Technical; } }
        public bool Tagged { get { return OwnUi.Tagged(main); } }
        public string Query { get { return query; } set { if (Set(ref query, value ?? "")) Filter(); } }
        public ObservableCollection<TraderPickRowVm> ShownList { get { return Shown; } }

        private void Filter()
        {
            Shown.Clear();
            string q = GameIndex.Normalize(query.Trim());
            foreach (TraderPickRowVm row in All)
            {
                string hay = GameIndex.Normalize(row.Name + " " + row.Meta) + " " + row.T.Key.ToLowerInvariant();
                // A ticked row stays visible under a filter — hiding it would read as un-ticking it.
                if (q.Length == 0 || row.Picked || hay.IndexOf(q, StringComparison.Ordinal) >= 0) Shown.Add(row);
            }
        }

        /// <summary>
        /// Requery makes Done re-check CanDone after any tick or field change.
        /// </summary>
        public void PickedChanged() { RaiseMany("PickedLine", "CanDone"); Cmd.Requery(); }

        public string PickedLine { get { return Loc.F("own.trader.picked", All.Count(r => r.Picked)); } }

        /// <summary>Done closes only when every ticked row is filled in properly.</summary>
        public bool CanDone { get { return All.All(r => !r.Picked || !r.HasProblem); } }

        public ICommand DoneCmd
        {
            get
            {
                return new Cmd(() =>
                {
                    Project p = owner.P;
                    var keep = new HashSet<string>(StringComparer.Ordinal);

                    // Ticked traders: ADD the line, or re-enter one already there.
                    foreach (TraderPickRowVm row in All.Where(x => x.Picked))
                    {
                        double c; int mn, mx;
                        // The parse result can be ignored here because the command only runs when
                        // CanDone holds, and that requires every ticked row to parse.
                        row.Values(out c, out mn, out mx);
                        WhereEntry e = WhereOps.Traders(owner.Rec)
                            .FirstOrDefault(x => x.Trader == row.T.Key && x.Layer == row.T.Layer && !keep.Contains(x.Id));
                        if (e == null) e = WhereOps.AddTrader(p, owner.Rec, row.T, c, mn, mx, row.Ranks);
                        else WhereOps.Set(e, c, mn, mx, row.Ranks);
                        keep.Add(e.Id);
                    }

                    // Unticked traders: REMOVE the line — the list ends where the ticks do.
                    foreach (WhereEntry e in WhereOps.Traders(owner.Rec).ToList())
                        if (!keep.Contains(e.Id)) WhereOps.Remove(owner.Rec, e.Id);

                    Log.Info("trader picker: " + keep.Count + " trader(s) sell the item");
                    // The previous dialog is restored before the list refreshes and Changed fires.
                    main.Dialog = back;
                    owner.Refresh();
                    if (owner.Changed != null) owner.Changed();
                }, () => CanDone);
            }
        }
        public ICommand CancelCmd { get { return new Cmd(() => main.Dialog = back); } }

        /// <summary>Refills every row's name and place after a language change.</summary>
        public void Relocalize()
        {
            foreach (TraderPickRowVm row in All)
            {
                row.Name = TraderLabels.Title(main.S.Index, row.T, Loc.I.Lang);
                row.Meta = TraderLabels.Place(row.T, Loc.I.Lang, main.Technical);
                row.RaiseAll();
            }
            RaiseAll();
        }
    }

    /// <summary>The "Add where else spawns" sheet: edits a copy of the item's addition line and,
    /// on save, writes it into the project under one undoable change.</summary>
    public sealed class WhereSheetVm : Bindable, IRelocalize
    {
        private readonly MainVm main;
        public readonly Record Item;
        public WhereListVm Where { get; private set; }
        private readonly JObject work;
        private readonly bool existed;
        private readonly Project scratch;

        public string Title { get { return Loc.Get("own.where.vanilla"); } }

        /// <summary>The item the listings are edited for, with its id on request.</summary>
        public string ItemName { get { return Item.Display(Loc.I.Lang); } }
        public string Tech { get { return Item.Ref; } }
        public bool Technical { get { return main.Technical; } }
        public bool Tagged { get { return OwnUi.Tagged(main); } }

        /// <summary>Why the window cannot do its work on this item — null when it can.</summary>
        public string Refusal { get { string r = WhereOps.AdditionRefusal(main.S.Index, Item); return r == null ? null : Loc.Get(r); } }
        public bool CanSave
        {
            // Saving with no project is allowed, since Save creates one. A new addition needs at
            // least one row, while an existing one may be saved empty.
            get { return Refusal == null && (main.S.Project == null || !main.S.Project.ReadOnly) && (existed || Where.HasRows); }
        }

        public ICommand SaveCmd { get { return new Cmd(Save, () => CanSave); } }

        /// <summary>Stage the traders' edits into the project and close, committed as one change.</summary>
        public void Save()
        {
            // With no project yet, EnsureProject's callback puts this sheet back as the dialog and
            // runs Save again against the new project.
            if (main.S.Project == null) { WhereSheetVm keep = this; main.EnsureProject(() => { main.Dialog = keep; keep.Save(); }); return; }
            Project p = main.S.Project;
            if (p.ReadOnly || main.Editor == null) return;

            // Entries created against the scratch project get their elements from p before the
            // record is written into it.
            Where.Reallocate(p);
            var before = Snapshot.Of(p);
            if (!existed)
                // A new addition gets its record id only now, in the project it is saved into.
                work["id"] = p.ReserveRecordId();
            int n = WhereOps.Traders(work).Count;
            // A line left with no traders is removed rather than stored empty. CanSave allows this
            // only for an addition that already existed, which is how such a line is cleared.
            if (n == 0) p.RemoveRecord(work.Str("id")); else p.UpsertRecord(work);
            OwnEdit.Prepare(p, main.S.Index);

            var label = new JObject();
            label["name"] = Item.Display(Loc.I.Lang);
            main.Editor.Commit(before, "addwhere", label, null);
            Log.Info("where else: " + Item.Ref + " sold by " + n + " trader(s)");
            main.Dialog = null;
            main.Toast("done", n == 0 ? "own.where.cleared" : "own.where.added", new object[] { Item.Display(Loc.I.Lang), n }, null, null, "own");
            main.ProjectChanged();
        }

        public ICommand CancelCmd { get { return new Cmd(() => main.Dialog = null); } }

        /// <summary>Refills the list's text after a language change.</summary>
        public void Relocalize() { Where.Relocalize(); RaiseAll(); }

        public WhereSheetVm(MainVm m, Record item)
        {
            main = m; Item = item;
            JObject existing = WhereOps.FindAddition(m.S.Project, item);
            existed = existing != null;

            // Without a project yet, a scratch one holds the new addition until the first save.
            scratch = m.S.Project ?? Project.Create("OwnDraft", "", "", "");
            // An existing line is copied through compact JSON and parsed back, so edits stay off
            // the project's record until Save, and Cancel discards them.
            work = existing != null
                ? (JObject)Json.Parse(Json.Compact(existing))
                : WhereOps.NewAddition(scratch, item);

            // This returns the live project, falling back to the scratch one, so a project created
            // mid-edit takes over.
            Where = new WhereListVm(m, work, () => main.S.Project ?? scratch,
                () => WhereOps.CostOf(main.S.Index, work));
            Where.Changed = () => RaiseMany("CanSave");
            Where.Back = this;
            Log.Info("where-else sheet opened for " + item.Ref + (existed ? " (" + WhereOps.Traders(existing).Count + " trader(s))" : ""));
        }
    }

    /// <summary>The stash picker's pick. <c>S</c> null is the sentinel "New stash"; anything
    /// else is an existing stash.</summary>
    public sealed class StashChoiceVm : Bindable
    {
        public StashRecord S;
        public StashPickVm Owner;
        private bool selected;
        public string Name { get { return S != null ? Loc.F("stash.named", S.Title(Loc.I.Lang)) : Loc.Get("own.where.newstash"); } }
        public string Line { get { return S != null ? StashOps.Line(Owner.P, S, Loc.I.Lang) : Loc.Get("stash.tile.sub"); } }
        public bool Selected { get { return selected; } set { if (Set(ref selected, value) && value) Owner.Selected = this; } }
    }

    /// <summary>The stash picker: the project's existing stashes plus the sentinel, and the
    /// count.</summary>
    public sealed class StashPickVm : Bindable
    {
        private readonly MainVm main;
        private readonly OwnSheetVm sheet;
        private string count = "1";
        public StashChoiceVm Selected;
        public readonly ObservableCollection<StashChoiceVm> Choices = new ObservableCollection<StashChoiceVm>();
        public StashPickVm(MainVm m, OwnSheetVm sheet)
        {
            main = m; this.sheet = sheet;
            foreach (StashRecord s in StashOps.All(P))
                Choices.Add(new StashChoiceVm { S = s, Owner = this });
            Choices.Add(new StashChoiceVm { S = null, Owner = this });
            // The sentinel is always added, so Choices[0] exists. With no stashes, "New stash" is
            // the first choice and is preselected.
            Choices[0].Selected = true;
            // The sheet's last confirmed count survives the round trip — cancel restores it.
            if (sheet.PendingCount > 0) count = sheet.PendingCount.ToString(CultureInfo.InvariantCulture);
        }
        public Project P { get { return main.S.Project; } }
        public string Title { get { return Loc.Get("own.where.stashpick.title"); } }
        public ObservableCollection<StashChoiceVm> ChoiceList { get { return Choices; } }
        public string Count
        {
            get { return count; }
            set { if (Set(ref count, value ?? "")) { RaiseMany("Problem", "HasProblem"); Cmd.Requery(); } }
        }
        public string Problem
        {
            get
            {
                bool o;
                int n = OwnUi.ParseInt(count, out o);
                // A valid count is a whole number from 1 to 999.
                return !o || n < 1 || n > 999 ? Loc.Get("stash.count.bad") : null;
            }
        }
        public bool HasProblem { get { return Problem != null; } }
        public ICommand DoneCmd
        {
            get
            {
                return new Cmd(() =>
                {
                    bool o;
                    int n = OwnUi.ParseInt(count, out o);
                    // No selection, or the sentinel, is passed on as "new".
                    sheet.SetPending(Selected == null || Selected.S == null ? "new" : Selected.S.Id, n);
                    main.Dialog = sheet;
                }, () => !HasProblem && Selected != null);
            }
        }
        public ICommand CancelCmd { get { return new Cmd(() => main.Dialog = sheet); } }
    }

    /// <summary>The game-read half of the "Place in stash" window: the spawn positions, the known
    /// places and the container classes present — read from the game's packs once and kept per
    /// game index.</summary>
    public sealed class StashData
    {
        // Keyed per index — a swapped game would otherwise keep its old places for the session.
        // Weak keys, so a discarded index releases its entry.
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<GameIndex, StashData> Cache =
            new System.Runtime.CompilerServices.ConditionalWeakTable<GameIndex, StashData>();

        /// <summary>The read data for the game WITHOUT starting the read.</summary>
        public static StashData Cached(GameIndex gi)
        {
            StashData d;
            return gi != null && Cache.TryGetValue(gi, out d) ? d : null;
        }

        public static StashData Load(Session s)
        {
            GameIndex gi = s.Index;
            StashData hit = Cached(gi);
            if (hit != null) return hit;
            var d = new StashData();
            try
            {
                d.Spawns = SpawnPosIndex.Get(s.Game, gi, null);
                // The base-game markers are required, and a failure here abandons the rest of the
                // read. Only DLC1 is optional.
                var raws = new List<byte[]> { SideBins.Read(s.Game, gi, "BaseGame", "MarkerPrototypes") };
                if (gi.Layers().Contains("dlc1"))
                    try { raws.Add(SideBins.Read(s.Game, gi, "DLC1", "MarkerPrototypes")); }
                    // A failed optional layer is not the base game's failure.
                    catch (ZmsException ex) { Log.Info("stash: DLC1 markers not read: " + ex.Message); }
                // Places are read together with the spawn index read just above.
                d.Places = KnownPlaces.Read(raws, d.Spawns);
                d.Containers = StashContainers.Present(SideBins.Read(s.Game, gi, "BaseGame", "ItemContainerPrototypes"));
            }
            catch (Exception ex) when (ex is ZmsException || ex is System.IO.IOException || ex is UnauthorizedAccessException)
            {
                // Fields read before the failure are kept. Places and Containers keep their
                // defaults, so a failed read still offers "Backpack".
                d.Error = ex.Message;
                Log.Warn("stash: game positions not read: " + ex.Message);
            }
            // A second load that finished first keeps its stored entry, since
            // ConditionalWeakTable.Add throws on a key already present; this call still returns
            // its own result. A result carrying Error is cached as well, so a failed read is not
            // retried for this index.
            lock (Cache) { StashData other; if (!Cache.TryGetValue(gi, out other)) Cache.Add(gi, d); }
            return d;
        }

        public SpawnPosIndex Spawns;
        public List<KnownPlace> Places = new List<KnownPlace>();
        public List<string> Containers = new List<string> { "Backpack" };
        public string Error;
    }

    /// <summary>One container dot on the picker's map at its game position.</summary>
    public sealed class StashDotVm : Bindable
    {
        public double Left { get; set; }
        public double Top { get; set; }
        /// <summary>The dot's kind.</summary>
        public string Kind { get; set; }
        /// <summary>The container's own tooltip.</summary>
        public string Tip { get; set; }
    }
}
