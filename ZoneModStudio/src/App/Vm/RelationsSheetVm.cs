/*
 * View models for three editing sheets: a grid of relation levels between groups, a sheet that
 * drafts a new group under a chosen parent, and the radio items of a scene sheet. The relations
 * sheet builds rows and columns from one group list, and its cells ask it for every level, block
 * and selection. Select and SetLevel write the pair into the record and then refresh every row.
 * NewGroupCmd opens a faction sheet with the relations sheet as its return target. When that sheet
 * closes, Back rebuilds the grid so a newly saved group appears.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Text;
using ZoneModStudio.Core.World;
using Diag = ZoneModStudio.Core.Diag;

namespace ZoneModStudio.App.Vm;

/// <summary>
/// One cell of the grid, between two groups. Diagonal is the group itself.
/// </summary>
public sealed class WRelCellVm : Bindable
{
    /// <summary>
    /// Row and column group names. Every comparison of them ignores case, so "player" and "Player"
    /// make a diagonal cell.
    /// </summary>
    public string A;
    public string B;
    public RelationsSheetVm Owner;

    public bool Self => string.Equals(A, B, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The diagonal is never blocked. Any other pair is blocked whenever RelOps.PairProblem reports
    /// a problem for it.
    /// </summary>
    public bool Blocked => !Self && Owner.PairBlocked(A, B);
    /// <summary>
    /// On the diagonal this is "self". Elsewhere it is the owner's resolved level: the project's
    /// own entry if there is one, otherwise the level of the in-game value.
    /// </summary>
    public string Level => Self ? "self" : Owner.LevelOf(A, B);
    /// <summary>
    /// True when the project stores an entry for this pair, in either order.
    /// </summary>
    public bool Changed => !Self && Owner.Mine(A, B) != null;

    /// <summary>
    /// Any level outside the four named ones, including "self", shows a dash.
    /// </summary>
    public string Symbol => Level switch
    {
        "enemy" => "✕",
        "dislike" => "▽",
        "neutral" => "○",
        "friend" => "▲",
        _ => "—",
    };

    /// <summary>
    /// Muted is checked before the level, so a blocked pair at "friend" still shows muted.
    /// </summary>
    public string Tone => (Self || Blocked) ? "muted"
        : Level switch { "enemy" => "bad", "dislike" => "caution", "friend" => "good", _ => "info" };

    public bool IsSelected => Owner.SelA == A && Owner.SelB == B;

    public string Tip
    {
        get
        {
            if (Self) return Loc.Get("rel.band.self");
            // The tip shows both the resolved level and the in-game value with its own level. A
            // changed pair can therefore read, for example, "friend" next to an in-game value that
            // resolves to "enemy".
            int value = Owner.GameValue(A, B);
            string line = Owner.Label(A) + " → " + Owner.Label(B) + ": "
                + Loc.Get("wrel." + Level) + ". "
                + Loc.F("wrel.ingame", Fmt.Count(value), Loc.Get("wrel." + RelLevels.Of(value)).ToLower(Loc.Culture));
            return Blocked ? line + " " + Loc.Get("wrel.no.ancestor") : line;
        }
    }

    public string AutoId => "RelCell:" + A + ":" + B;

    /// <summary>
    /// A new command is built on each read. It can run only for off-diagonal, unblocked cells.
    /// </summary>
    public System.Windows.Input.ICommand PickCmd => new Cmd(() => Owner.Select(A, B),
        () => !Self && !Blocked);

    /// <summary>
    /// Every property is computed from owner state, so the cell has nothing to store and only
    /// re-raises.
    /// </summary>
    public void Update() => RaiseAll();
}

public sealed class WRelRowVm : Bindable
{
    public string F;
    public RelationsSheetVm Owner;
    /// <summary>
    /// Filled by BuildGrid with one cell per column, in the same order as the columns.
    /// </summary>
    public readonly ObservableCollection<WRelCellVm> Cells = new();

    public string Label => Owner.Label(F);
    public bool Own => Owner.IsOwn(F);

    /// <summary>
    /// A bound property is what reaches the screen. A plain field and a raise
    /// would send nothing.
    /// </summary>
    public ObservableCollection<WRelCellVm> CellList => Cells;

    /// <summary>
    /// Cells are updated before the row so their state is fresh when the row re-raises.
    /// </summary>
    public void Update()
    {
        foreach (var cell in Cells) cell.Update();
        RaiseAll();
    }
}

public sealed class WRelColVm : Bindable
{
    public string F;
    public RelationsSheetVm Owner;
    public string Label => Owner.Short(F);
    public string Tip => Owner.Label(F);
}

/// <summary>
/// The table. One column per group, the rows the same.
/// </summary>
public sealed class RelationsSheetVm : WorldSheetVm
{
    /// <summary>
    /// Rows and columns share one group list and its order, rebuilt together by BuildGrid.
    /// </summary>
    public readonly ObservableCollection<WRelRowVm> Rows = new();
    public readonly ObservableCollection<WRelColVm> Cols = new();

    /// <summary>
    /// The selected pair in (row, column) order. Both stay null until Select is first called.
    /// </summary>
    public string SelA;
    public string SelB;

    public RelationsSheetVm(MainVm m, JObject existing)
        : base(m, existing, RelOps.NewRelations) => Start();

    public override string Kind => "relations";
    public override int Steps => 1;
    public override string Title => Loc.Get("wrel.title");

    protected override void AfterData()
    {
        // The grid is rebuilt on every data load, before the base step runs.
        BuildGrid();
        base.AfterData();
    }

    /// <summary>
    /// Player comes first. Stock parents follow, but only those present in world data, with repeats
    /// skipped. Then come the names of project faction records. Without world data, only Player and
    /// the project names remain.
    /// </summary>
    public List<string> Factions()
    {
        var list = new List<string> { "Player" };
        if (Wd != null)
            foreach (string f in RelOps.Parents)
                if (Wd.HasFaction(f) && !list.Contains(f)) list.Add(f);

        foreach (JObject r in P.RecordsOf("faction"))
        {
            string n = r.Str("name");
            if (n != null) list.Add(n);
        }
        return list;
    }

    /// <summary>
    /// For n groups this makes n columns and n rows of n cells. For example, 3 groups give 9 cells,
    /// 3 of them diagonal.
    /// </summary>
    public void BuildGrid()
    {
        Rows.Clear();
        Cols.Clear();
        var fs = Factions();
        foreach (string f in fs)
            Cols.Add(new WRelColVm { F = f, Owner = this });

        foreach (string x in fs)
        {
            var row = new WRelRowVm { F = x, Owner = this };
            foreach (string y in fs)
                row.Cells.Add(new WRelCellVm { A = x, B = y, Owner = this });
            Rows.Add(row);
        }
        Raise(nameof(RowList));
    }

    public ObservableCollection<WRelRowVm> RowList => Rows;
    public ObservableCollection<WRelColVm> ColList => Cols;

    public bool IsOwn(string f)
        => P.RecordsOf("faction").Any(x => string.Equals(x.Str("name"), f, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A project record supplies its label in the current language. Any other name falls back to
    /// RelationsWriter's stock label.
    /// </summary>
    public string Label(string f)
    {
        JObject rec = P.RecordsOf("faction")
            .FirstOrDefault(x => string.Equals(x.Str("name"), f, StringComparison.OrdinalIgnoreCase));
        return rec != null ? WorldTitle.Of(rec, "label", Loc.I.Lang)
                           : RelationsWriter.FactionLabel(f, Loc.I.Lang);
    }

    public string Short(string f)
    {
        string s = Label(f);
        // Labels up to 10 characters pass unchanged. Longer ones keep 9 characters plus an
        // ellipsis, so a 12-character label shows as 10.
        return s.Length <= 10 ? s : s.Substring(0, 9) + "…";
    }

    public RelEntry Mine(string a, string b)
    {
        // The first stored entry matching the pair in either direction wins. This means (a,b) and
        // (b,a) share one entry. A null result means the project leaves the pair as in game.
        foreach (RelEntry e in RelOps.Pairs(Rec))
            if ((string.Equals(e.A, a, StringComparison.OrdinalIgnoreCase) && string.Equals(e.B, b, StringComparison.OrdinalIgnoreCase))
                || (string.Equals(e.A, b, StringComparison.OrdinalIgnoreCase) && string.Equals(e.B, a, StringComparison.OrdinalIgnoreCase)))
                return e;
        return null;
    }

    public int GameValue(string a, string b) => WorldRel.Effective(Wd, P, a, b);

    /// <summary>What the pair resolves to when applied.</summary>
    public string LevelOf(string a, string b)
    {
        // With no entry, the level comes from the in-game value. With an entry, an exact value is
        // turned into a level, and otherwise the stored level name is used.
        RelEntry mine = Mine(a, b);
        if (mine == null) return RelLevels.Of(GameValue(a, b));
        return mine.Exact.HasValue ? RelLevels.Of(mine.Value) : mine.Level;
    }

    /// <summary>The pair cannot be given its own level.</summary>
    public bool PairBlocked(string a, string b) => RelOps.PairProblem(Wd, P, a, b) != null;

    public void Select(string a, string b)
    {
        SelA = a;
        SelB = b;
        // Every row is refreshed because every cell's IsSelected depends on the new pair, not just
        // the two cells involved.
        foreach (WRelRowVm r in Rows) r.Update();
        RaiseMany(nameof(HasSelection), nameof(SelectionLine),
            nameof(SelEnemy), nameof(SelDislike), nameof(SelNeutral), nameof(SelFriend));
    }

    public bool HasSelection => SelA != null && SelB != null;

    public string SelectionLine
        => HasSelection
            ? Loc.F("wrel.pair", Label(SelA), Label(SelB),
                Loc.F("wrel.ingame", Fmt.Count(GameValue(SelA, SelB)),
                    Loc.Get("wrel." + RelLevels.Of(GameValue(SelA, SelB))).ToLower(Loc.Culture)))
            : Loc.Get("wrel.pick");

    /// <summary>
    /// True only when the project has its own entry. An unchanged pair lights no level button, even
    /// though it resolves to a level.
    /// </summary>
    private bool Is(string level) => HasSelection && Mine(SelA, SelB) != null && LevelOf(SelA, SelB) == level;
    public bool SelEnemy => Is("enemy");
    public bool SelDislike => Is("dislike");
    public bool SelNeutral => Is("neutral");
    public bool SelFriend => Is("friend");

    /// <summary>
    /// A null level comes from ClearCmd and is logged as "as in game". Select is called again to
    /// redraw the grid and buttons with the new value before the counts and the sheet are
    /// refreshed. Nothing happens without a selection.
    /// </summary>
    public void SetLevel(string level)
    {
        if (!HasSelection) return;
        RelOps.SetPair(Rec, SelA, SelB, level);
        Diag.Log.Info("relations sheet: " + SelA + "<->" + SelB + " = " + (level ?? "as in game"));
        Select(SelA, SelB);
        RaiseMany(nameof(PairsLine), nameof(PlayerPair));
        Refresh();
    }

    /// <summary>
    /// The level name arrives as the command parameter.
    /// </summary>
    public System.Windows.Input.ICommand LevelCmd => new Cmd<object>(o => SetLevel(o as string),
        o => HasSelection);

    public System.Windows.Input.ICommand ClearCmd => new Cmd(() => SetLevel(null),
        () => HasSelection && Mine(SelA, SelB) != null);

    public string PairsLine => Loc.F("wrel.changed", Fmt.Count(RelOps.Pairs(Rec).Count));

    /// <summary>
    /// True when some stored entry names "Player", matched exactly, and the apply mode is not
    /// "new".
    /// </summary>
    public bool PlayerPair => RelOps.Pairs(Rec).Any(e => e.A == "Player" || e.B == "Player") && !ApplyNew;

    /// <summary>
    /// The three apply options act as a radio set. Setting one to false is ignored, so only the
    /// button being checked writes the "apply" field.
    /// </summary>
    public bool ApplyCurrent { get => Rec.Str("apply") == "current"; set => SetApply(value, "current"); }
    public bool ApplyNew { get => Rec.Str("apply") == "new"; set => SetApply(value, "new"); }
    public bool ApplyBoth { get => Rec.Str("apply") == "both"; set => SetApply(value, "both"); }

    /// <summary>
    /// Also true while "apply" is unset.
    /// </summary>
    public bool NotNewOnly => Rec.Str("apply") != "new";

    private void SetApply(bool on, string v)
    {
        if (!on) return;
        Rec["apply"] = v;
        RaiseMany(nameof(ApplyCurrent), nameof(ApplyNew), nameof(ApplyBoth), nameof(NotNewOnly));
        Refresh();
    }

    /// <summary>
    /// Opens the faction sheet with this sheet as its return target. It is allowed only while a
    /// project is open and writable.
    /// </summary>
    public System.Windows.Input.ICommand NewGroupCmd => new Cmd(
        () => main.OpenFaction(null, this),
        () => main.S.Project != null && !main.S.Project.ReadOnly);

    /// <summary>
    /// Called by FactionSheetVm when it closes. It rebuilds the grid so a group just saved shows
    /// up, then makes this sheet the current dialog again.
    /// </summary>
    public void Back()
    {
        BuildGrid();
        main.Dialog = this;
        Refresh();
    }

    protected override bool IgnoredWhile(string why)
        => base.IgnoredWhile(why) || why == "wrel.pairs.none";

    public override void Relocalize()
    {
        // Labels, short labels and tips all come from Loc, so rows and columns re-raise before the
        // base relocalizes.
        foreach (WRelRowVm r in Rows) r.Update();
        foreach (WRelColVm c in Cols) c.RaiseAll();
        base.Relocalize();
    }
}

public sealed class FacParentVm : Bindable
{
    public string F;
    public FactionSheetVm Owner;

    public string Label => Loc.F("wrel.like", RelationsWriter.FactionLabel(F, Loc.I.Lang));
    /// <summary>
    /// The parent is compared exactly. Unchecking is ignored, and checking goes through SetParent
    /// so disallowed pairs are cleared.
    /// </summary>
    public bool Selected { get => Owner.Rec.Str("parent") == F; set { if (value) Owner.SetParent(F); } }
    public string AutoId => "FacParent:" + F;
    public void Update() => RaiseAll();
}

/// <summary>
/// One other group, for the drafted group: its own level toward it, or the
/// one it takes over from its parent.
/// </summary>
public sealed class FacPairVm : Bindable
{
    public string B;
    public FactionSheetVm Owner;

    public string Label => RelationsWriter.FactionLabel(B, Loc.I.Lang);
    /// <summary>What it is as taken over from the parent.</summary>
    public string Inherited => Loc.F("wrel.inherit", Loc.Get("wrel." + RelLevels.Of(Owner.ParentValue(B))).ToLower(Loc.Culture));

    private string Level
    {
        get
        {
            // The first entry whose B matches, whatever its first group. SetLevel writes entries
            // with no first group. Null means the level is taken over from the parent.
            RelEntry e = RelOps.Pairs(Owner.Rec).FirstOrDefault(x => string.Equals(x.B, B, StringComparison.OrdinalIgnoreCase));
            return e?.Level;
        }
    }

    public bool Enemy { get => Level == "enemy"; set => SetLevel(value, "enemy"); }
    public bool Dislike { get => Level == "dislike"; set => SetLevel(value, "dislike"); }
    public bool Neutral { get => Level == "neutral"; set => SetLevel(value, "neutral"); }
    public bool Friend { get => Level == "friend"; set => SetLevel(value, "friend"); }
    /// <summary>
    /// AsParent is on while no entry exists. Choosing it passes a null level, the same value
    /// SetParent uses to clear pairs that are no longer allowed.
    /// </summary>
    public bool AsParent { get => Level == null; set => SetLevel(value, null); }

    private void SetLevel(bool on, string level)
    {
        // Only the button being checked acts.
        if (!on) return;
        RelOps.SetPair(Owner.Rec, null, B, level);
        RaiseAll();
        Owner.Refresh();
    }

    public string AutoId => "FacPair:" + B;

    /// <summary>A group along its own family line never gets its own rule.</summary>
    public bool Allowed => !RelOps.Chain(Owner.Wd, Owner.P, Owner.Rec.Str("parent"))
        .Any(x => string.Equals(x, B, StringComparison.OrdinalIgnoreCase));

    /// <summary>A parent and a level are separate questions: a parent is a single choice, groups to apply one to are several.</summary>
    public string Group => "facpair" + B;

    public void Update() => RaiseAll();
}

/// <summary>
/// A new group of yours next to the stock ones. It copies the chosen parent's
/// friends and enemies and may set itself apart toward single groups.
/// </summary>
public sealed class FactionSheetVm : WorldSheetVm
{
    public readonly ObservableCollection<FacParentVm> Parents = new();
    public readonly ObservableCollection<FacPairVm> PairRows = new();

    public FactionSheetVm(MainVm m, JObject existing, RelationsSheetVm from)
        : base(m, existing, RelOps.NewFaction)
    {
        back = from;
        Start();
    }

    private readonly RelationsSheetVm back;

    public override string Kind => "faction";
    public override int Steps => 3;

    /// <summary>
    /// Both lists are rebuilt on each data load and stay empty without world data. Parents are
    /// stock groups present in the world that do not descend from Mutant. Pair rows are Player,
    /// then the parents, then Mutant, with repeats skipped. Player is added without a world check.
    /// </summary>
    protected override void AfterData()
    {
        Parents.Clear();
        PairRows.Clear();
        if (Wd != null)
        {
            foreach (string p in RelOps.Parents)
                if (Wd.HasFaction(p) && !Wd.Descends(p, "Mutant"))
                    Parents.Add(new FacParentVm { F = p, Owner = this });

            foreach (string f in new[] { "Player" }.Concat(RelOps.Parents).Concat(new[] { "Mutant" }))
                if ((f == "Player" || Wd.HasFaction(f)) && !PairRows.Any(x => x.B == f))
                    PairRows.Add(new FacPairVm { B = f, Owner = this });
        }
        base.AfterData();
    }

    public ObservableCollection<FacParentVm> ParentList => Parents;
    public ObservableCollection<FacPairVm> PairList => PairRows;

    /// <summary>
    /// Uses the recorded parent, which is null until one is chosen.
    /// </summary>
    public int ParentValue(string b) => WorldRel.Effective(Wd, P, Rec.Str("parent"), b);

    public void SetParent(string f)
    {
        // After the parent changes, pairs now on its family line are reset to null before the
        // radios and the sheet are refreshed.
        Rec["parent"] = f;
        foreach (FacPairVm p in PairRows)
            if (!p.Allowed) RelOps.SetPair(Rec, null, p.B, null);
        foreach (FacParentVm r in Parents) r.Update();
        foreach (FacPairVm r in PairRows) r.Update();
        Refresh();
    }

    public string NameUk
    {
        get => WorldTitle.Raw(Rec, "label", "uk");
        set
        {
            // Each setter writes both languages, reading the other back, so editing one keeps the
            // other. A null value is stored as an empty string.
            WorldTitle.Set(Rec, "label", value ?? "", WorldTitle.Raw(Rec, "label", "en"));
            RaiseMany(nameof(NameProblem), nameof(CodeLine));
            Refresh();
        }
    }

    public string NameEn
    {
        get => WorldTitle.Raw(Rec, "label", "en");
        set
        {
            WorldTitle.Set(Rec, "label", WorldTitle.Raw(Rec, "label", "uk"), value ?? "");
            RaiseMany(nameof(NameProblem), nameof(CodeLine));
            Refresh();
        }
    }

    /// <summary>The code given, or the one built from the wording.</summary>
    public string CodeLine
    {
        get
        {
            // An explicit name wins. Otherwise the name is built from the wording, and "?" is
            // shown when building throws ZmsException.
            string given = Rec.Str("name");
            if (given != null) return given;
            try { return RelOps.FactionName(P, Rec, null); }
            catch (Diag.ZmsException) { return "?"; }
        }
    }

    /// <summary>Held until it is given, since the code is built from it.</summary>
    public string NameProblem => TitleProblem(Rec, "label", false);

    protected override bool CanNextAt(int s)
    {
        switch (s)
        {
            // Step 1 needs no title problem and a non-blank name in at least one language. Step 2
            // needs a parent known to world data, and an unset parent is tested as an empty
            // string. Any other step passes.
            case 1: return NameProblem == null && (NameUk.Trim().Length > 0 || NameEn.Trim().Length > 0);
            case 2: return Wd != null && Wd.HasFaction(Rec.Str("parent") ?? "");
            default: return true;
        }
    }

    protected override string Validate(Project p)
    {
        // The code is built on a copy, so a new group cannot come out unnamed.
        JObject probe = (JObject)Json.Parse(Json.Compact(Rec));
        if (probe.Str("name") == null)
            try { probe["name"] = RelOps.FactionName(p, probe, null); }
            catch (Diag.ZmsException) { return "err.E47.title"; }

        // Any problem from RelOps.Problem is returned before the stock-name check.
        string bad = RelOps.Problem(Wd, p, probe);
        if (bad != null) return bad;

        // A drafted group may not reuse a stock name.
        return Wd != null && Wd.HasFaction(probe.Str("name")) ? "err.E47.title" : null;
    }

    /// <summary>A drafted group may not reuse an installed or stock name.</summary>
    protected override System.Func<string, bool> FactionTaken()
    {
        SidUniverse named = null;
        // If the installed mods cannot be read, the failure is logged and only the world's names
        // are checked. The world data is captured once, when the check is built.
        try { named = OwnOps.Universe(main.S); }
        catch (Exception ex) when (ex is Diag.ZmsException || ex is System.IO.IOException)
        {
            Diag.Log.Warn("new group: the installed mods were not read: " + ex.Message);
        }
        WorldData wd = Wd;
        return n => (wd != null && wd.HasFaction(n)) || (named != null && named.Factions.ContainsKey(n));
    }

    protected override void Closed(bool saved)
    {
        // When opened from the relations sheet, control returns there through Back and the base
        // close is skipped.
        if (back != null) { back.Back(); return; }
        base.Closed(saved);
    }
}

/// <summary>
/// One preset, for the radio group.
/// </summary>
public sealed class ScenePresetVm : Bindable
{
    public string Id;
    public SceneSheetVm Owner;

    /// <summary>
    /// The id serves both as the suffix of the "scene." text key and as the value compared with
    /// SceneOps.Preset.
    /// </summary>
    public string Label => Loc.Get("scene." + Id);

    /// <summary>
    /// Unchecking is ignored, and checking hands the id to SetPreset.
    /// </summary>
    public bool Selected { get => SceneOps.Preset(Owner.Rec) == Id; set { if (value) Owner.SetPreset(Id); } }
    public string AutoId => "ScenePreset:" + Id;
    public void Update() => RaiseAll();
}

/// <summary>
/// One group, stock or your own, for the radio group.
/// </summary>
public sealed class SceneGroupVm : Bindable
{
    public string F;
    public SceneSheetVm Owner;

    /// <summary>A group of the project, so it has a display form and is picked by its code.</summary>
    public bool Own { get; set; }

    public string Label => Own
        ? WorldTitle.Of(Owner.P.RecordsOf("faction").First(x => x.Str("name") == F),
            "label", Loc.I.Lang)
        : RelationsWriter.FactionLabel(F, Loc.I.Lang);

    /// <summary>
    /// The group is compared exactly with SceneOps.Faction. Unchecking is ignored.
    /// </summary>
    public bool Selected { get => SceneOps.Faction(Owner.Rec) == F; set { if (value) Owner.SetGroup(F); } }
    public string AutoId => "SceneGroup:" + F;
    public void Update() => RaiseAll();
}
