/*
 * Edits one camp-scene record through a four-step sheet built on WorldSheetVm: the constructor
 * builds the place picker and preset rows, and AfterData rebuilds the faction group list from
 * world data. Each setter writes into Rec, raises the properties that read from it, and calls
 * Refresh. Refresh redraws the preview dots, refills notes from SceneCheck, re-raises WillRenew
 * and then runs the base refresh. Seat and member counts are clamped on every change.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Text;
using ZoneModStudio.Core.World;

namespace ZoneModStudio.App.Vm;

/// <summary>A camp scene.</summary>
public sealed class SceneSheetVm : WorldSheetVm
{
    public const double PreviewW = 320, PreviewH = 200, PreviewScale = 10;

    public readonly ObservableCollection<ScenePresetVm> Presets = new();
    public readonly ObservableCollection<SceneGroupVm> Groups = new();
    public readonly ObservableCollection<StashDotVm> Preview = new();

    /// <summary>
    /// Start is called last, so the place picker and preset rows already exist when it runs.
    /// </summary>
    public SceneSheetVm(MainVm m, JObject? existing) : base(m, existing, SceneOps.New)
    {
        Place = new WorldPlaceVm(this, "ca", yaw: true);
        foreach (string p in SceneOps.Presets) Presets.Add(new ScenePresetVm { Id = p, Owner = this });
        Start();
    }

    public override string Kind => "scene";
    public override int Steps => 4;

    protected override void AfterData()
    {
        // The list is cleared first, so repeated AfterData calls do not add duplicates; with no
        // world data it stays empty.
        Groups.Clear();
        if (Wd != null)
        {
            // Parent factions from RelOps.Parents come first and are listed only if the world has
            // a lair for them. Project faction records follow, flagged Own, and only when they
            // have a name that SceneOps.LairFaction maps to a lair.
            foreach (string f in RelOps.Parents)
                if (Wd.LairFor(f) != null) Groups.Add(new SceneGroupVm { F = f, Owner = this });
            foreach (JObject f in P.RecordsOf("faction"))
                if (f.Str("name") != null && SceneOps.LairFaction(Wd, P, f.Str("name")!) != null)
                    Groups.Add(new SceneGroupVm { F = f.Str("name")!, Own = true, Owner = this });
        }
        base.AfterData();
    }
    public ObservableCollection<ScenePresetVm> PresetList => Presets;
    public ObservableCollection<SceneGroupVm> GroupList => Groups;
    public ObservableCollection<StashDotVm> PreviewList => Preview;

    public void SetPreset(string id)
    {
        Rec["preset"] = id;
        // The stored seat count is pulled into the new preset's range: with a range of 2 to 4 and
        // 6 seats stored, Min gives 4 and Max keeps 4.
        SceneOps.SeatRange(id, out int lo, out int hi);
        Rec["seats"] = (long)Math.Max(lo, Math.Min(hi, SceneOps.Seats(Rec)));
        foreach (ScenePresetVm p in Presets) p.Update();
        // These properties all read the preset or extras from Rec, so they are raised by hand
        // after the preset changes.
        RaiseMany(nameof(IsCampfire), nameof(SeatsText), nameof(Watcher), nameof(Guard), nameof(Props));
        Refresh();
    }

    public bool IsCampfire => SceneOps.Preset(Rec) == "campfire";
    public string SeatsText => Fmt.Count(SceneOps.Seats(Rec));
    public ICommand SeatsMinusCmd => new Cmd(() => AddSeats(-1));
    public ICommand SeatsPlusCmd => new Cmd(() => AddSeats(1));
    private void AddSeats(int d)
    {
        SceneOps.SeatRange(SceneOps.Preset(Rec), out int lo, out int hi);
        // The clamp uses the current preset's range, so pressing plus at the upper bound leaves
        // the count unchanged.
        Rec["seats"] = (long)Math.Max(lo, Math.Min(hi, SceneOps.Seats(Rec) + d));
        Raise(nameof(SeatsText));
        Refresh();
    }

    private bool HasExtra(string x) => SceneOps.ExtrasOf(Rec).Contains(x);
    private void SetExtra(string x, bool on)
    {
        // Removing before the optional Add means switching on an extra that is already present
        // still leaves a single entry for it. The result is written back as a new list.
        var xs = SceneOps.ExtrasOf(Rec);
        xs.Remove(x);
        if (on) xs.Add(x);
        Rec["extras"] = new System.Collections.Generic.List<object?>(xs.Cast<object?>());
        Refresh();
    }

    public bool Watcher { get => HasExtra("watcher"); set { SetExtra("watcher", value); Raise(nameof(Watcher)); } }
    public bool Guard { get => HasExtra("guard"); set { SetExtra("guard", value); Raise(nameof(Guard)); } }
    /// <summary>
    /// Props counts as on when the record has no "props" value.
    /// </summary>
    public bool Props { get => Rec.Bool("props", true); set { Rec["props"] = value; Raise(nameof(Props)); Refresh(); } }

    public void SetGroup(string f)
    {
        // The faction is written into the "who" sub-object, and every group row is updated so its
        // selection mark follows.
        Rec.Obj("who")!["faction"] = f;
        foreach (SceneGroupVm g in Groups) g.Update();
        Refresh();
    }

    public string CountText => Fmt.Count(SceneOps.Count(Rec));
    public ICommand CountMinusCmd => new Cmd(() => AddCount(-1));
    public ICommand CountPlusCmd => new Cmd(() => AddCount(1));
    private void AddCount(int d)
    {
        // The member count stays between 1 and 6: at 6, plus keeps 6, and at 1, minus keeps 1.
        Rec.Obj("who")!["count"] = (long)Math.Max(1, Math.Min(6, SceneOps.Count(Rec) + d));
        Raise(nameof(CountText));
        Refresh();
    }

    /// <summary>
    /// WorldTitle.Set takes both languages, so each setter passes the other language's current raw
    /// text to keep it unchanged. A null input is stored as an empty string.
    /// </summary>
    public string NameUk { get => WorldTitle.Raw(Rec, "title", "uk"); set { WorldTitle.Set(Rec, "title", value ?? "", WorldTitle.Raw(Rec, "title", "en")); Raise(nameof(NameProblem)); Refresh(); } }
    public string NameEn { get => WorldTitle.Raw(Rec, "title", "en"); set { WorldTitle.Set(Rec, "title", WorldTitle.Raw(Rec, "title", "uk"), value ?? ""); Raise(nameof(NameProblem)); Refresh(); } }
    public string? NameProblem => TitleProblem(Rec, "title", false);

    public bool WillRenew
    {
        get
        {
            // True only for a record that is not new and has a stored sids key that differs from
            // SceneOps.ContentKey of the current record.
            JObject? s = Rec.Obj("sids");
            return !isNew && s != null && s.Str("key") != null
                   && s.Str("key") != SceneOps.ContentKey(Rec);
        }
    }

    /// <summary>
    /// Draws nothing unless the place is complete. Each seat is offset from the camp at 0.4 pixels
    /// per unit and shifted by 5 to centre a 10-pixel dot, then clamped inside the canvas. A seat
    /// 20 units east of the camp gives 160 + 8 − 5 = 163.
    /// </summary>
    private void Draw()
    {
        Preview.Clear();
        WPlace? camp = WPlace.Of(Rec);
        if (camp == null || !camp.Complete) return;
        double s = 0.4;
        foreach (SeatSpot sp in SceneOps.Layout(Rec))
        {
            double l = PreviewW / 2 + (sp.X - camp.X) * s - 5, t = PreviewH / 2 + (sp.Y - camp.Y) * s - 5;
            Preview.Add(new StashDotVm
            {
                Left = Math.Max(0, Math.Min(PreviewW - 10, l)), Top = Math.Max(0, Math.Min(PreviewH - 10, t)),
                Kind = sp.Role, Tip = sp.Blueprint,
            });
        }
        // The centre dot is 12 pixels wide and is drawn last. It shows as a pit when the scene has
        // props and as the player otherwise.
        Preview.Add(new StashDotVm
        {
            Left = PreviewW / 2 - 6, Top = PreviewH / 2 - 6,
            Kind = SceneOps.PropCount(Rec) > 0 ? "pit" : "you",
            Tip = Loc.Get(SceneOps.PropCount(Rec) > 0 ? "scene.props" : "stash.schema.you"),
        });
    }

    /// <summary>
    /// SceneCheck.Refusal is consulted only when base validation returns no message.
    /// </summary>
    protected override string? Validate(Project p) =>
        base.Validate(p) ?? SceneCheck.Refusal(Spawns, Rec);

    /// <summary>
    /// Step 1 needs a complete place and a valid name, step 3 needs a lair for the chosen faction,
    /// and every other step may always advance.
    /// </summary>
    protected override bool CanNextAt(int s) => s switch
    {
        1 => Place.Complete && NameProblem == null,
        3 => SceneOps.LairFaction(Wd, P, SceneOps.Faction(Rec)) != null,
        _ => true,
    };

    public override void Refresh()
    {
        Draw();
        FillNotes(SceneCheck.Notes(Spawns, Wd, P, Rec));
        RaiseMany(nameof(WillRenew));
        base.Refresh();
    }

    /// <summary>
    /// Rebuilds the preset and group row texts for the new language before the base relocalizes.
    /// </summary>
    public override void Relocalize()
    {
        foreach (ScenePresetVm p in Presets) p.Update();
        foreach (SceneGroupVm g in Groups) g.Update();
        base.Relocalize();
    }
}
