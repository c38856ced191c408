/*
 * View models for the rows of the upgrade sheet: wheel cells grouped into sections with a top and
 * a bottom row, effect rows with their kind options, technology entries and target search hits.
 * Each row keeps a reference to its UpgradeSheetVm and passes reads and changes through it. Update
 * calls RaiseAll, so bindings re-read the derived texts after the owner's data changes.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.World;

namespace ZoneModStudio.App.Vm;

/// <summary>One slot of the upgrade wheel.</summary>
public sealed class UpgCellVm : Bindable
{
    public UpgCell C = null!;
    public UpgradeSheetVm Owner = null!;

    /// <summary>
    /// Checks run in a fixed order: the record's own cell, then a Taken entry, then a Mod without
    /// the "self:" prefix. Any other cell with a Mod is taken, and a cell without one is free. A
    /// cell whose Mod is "self:x" and has no Taken entry is therefore taken.
    /// </summary>
    public string State
    {
        get
        {
            UpgCell? mine = UpgradeOps.Cell(Owner.Rec);
            if (mine != null && mine.Key == C.Key) return "mine";
            if (C.Taken != null) return "taken";
            if (C.Mod != null && !C.Mod.StartsWith("self:", StringComparison.Ordinal)) return "mod";
            return C.Mod == null ? "free" : "taken";
        }
    }

    public string Text => State switch
    {
        "mine" => Loc.Get("upg.cell.yours"),
        "taken" => Owner.UpgradeName(C.Taken ?? C.Mod),
        "mod" => "▲",
        _ => "+",
    };

    public string Tip => State switch
    {
        "taken" => Loc.F("upg.cell.taken", Owner.UpgradeName(C.Taken ?? C.Mod)),
        "mod" => Loc.F("upg.cell.mod", C.Mod),
        "mine" => Loc.Get("upg.cell.yours"),
        _ => Loc.F("upg.cell.free", Loc.Get("upg.sec." + C.Section), (C.Column + 1).ToString(CultureInfo.InvariantCulture), Loc.Get("upg.row." + C.Row)),
    };

    public string AutoId => "UpgCell:" + C.Key;
    /// <summary>
    /// The command can run only for a free cell or the record's own cell.
    /// </summary>
    public ICommand PickCmd => new Cmd(() => Owner.PickCell(this),
        () => State is "free" or "mine");
    public void Update() => RaiseAll();
}

public sealed class UpgSectionVm : Bindable
{
    public string Section = null!;
    public UpgradeSheetVm Owner = null!;
    public readonly ObservableCollection<UpgCellVm> Top = new();
    public readonly ObservableCollection<UpgCellVm> Down = new();
    public string Label => Loc.Get("upg.sec." + Section);
    public ObservableCollection<UpgCellVm> TopList => Top;
    public ObservableCollection<UpgCellVm> DownList => Down;
    /// <summary>
    /// All top cells are refreshed, then the bottom cells, then the section itself.
    /// </summary>
    public void Update() { foreach (UpgCellVm c in Top.Concat(Down)) c.Update(); RaiseAll(); }
}

// =====================================================================================
// The effects a new upgrade gives. A row is one effect.
// =====================================================================================

public sealed class UpgEffectRowVm : Bindable
{
    public UpgEffectRowVm(UpgradeSheetVm o, string donor, string value)
    { Owner = o; this.donor = donor; this.value = value; }

    public UpgradeSheetVm Owner;
    private string donor, value;
    private bool picking;
    public readonly ObservableCollection<WorldChoiceVm> Choices = new();

    public string Donor => donor;
    public string Value => value;

    public UpgEffectOption? KindRow
    {
        // Finds the option whose donor matches the row. The setter ignores null and an option with
        // the same donor; otherwise it switches the donor and tells the owner that effects
        // changed.
        get => Owner.Options.FirstOrDefault(k => k.Effect.Donor == donor);
        set { if (value != null && value.Effect.Donor != donor) { donor = value.Effect.Donor; RaiseAll(); Owner.EffectsChanged(); } }
    }

    private UpgEffectKind? Kind => Owner.Catalog.FirstOrDefault(k => k.Donor == donor);
    public string KindText => Kind is { } k ? Loc.Get(k.Label) : donor;
    public bool Picking => picking;
    public ObservableCollection<WorldChoiceVm> ChoiceList => Choices;

    /// <summary>
    /// Toggles the choice list: opening fills one choice per owner option, and closing leaves it
    /// empty.
    /// </summary>
    public ICommand PickKindCmd => new Cmd(() =>
    {
        picking = !picking;
        Choices.Clear();
        if (picking) foreach (UpgEffectOption k in Owner.Options)
                Choices.Add(new WorldChoiceVm { Key = k.Effect.Donor, Group = "UpgEffectChoice", Label = k.Text, Current = () => donor, Pick = PickKind });
        RaiseMany(nameof(Picking), nameof(ChoiceList));
    });

    private void PickKind(string k) { donor = k; picking = false; Choices.Clear(); RaiseAll(); Owner.EffectsChanged(); }

    public string ValueText
    {
        get => value;
        // The text is trimmed and commas become dots, so "1,5" is stored as "1.5" and parses under
        // the invariant culture. Problem is raised, but ValueText itself is not.
        set { this.value = (value ?? "").Trim().Replace(',', '.'); Raise(nameof(Problem)); Owner.EffectsChanged(); }
    }

    public string Unit
    {
        // The percent sign appears only when ValueLexer classifies the kind's literal as
        // "percent".
        get => Kind is { } k && ValueLexer.KindOf(k.Literal) == "percent" ? "%" : "";
    }

    public string? Range => Kind is { } k ? Loc.F("upg.range", Fmt.Grouped(k.Min), Fmt.Grouped(k.Max), Unit) : null;

    /// <summary>
    /// No problem only when the value parses as a number whose absolute value is at most 100000. An
    /// empty value or "2e5" gets the message.
    /// </summary>
    public string? Problem => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
                              && Math.Abs(v) <= 1e5 ? null : Loc.Get("own.f.bad.short");

    public ICommand RemoveCmd => new Cmd(() => Owner.RemoveEffect(this));
    /// <summary>
    /// The id comes from the row's position in the owner's effect rows, so it shifts when an
    /// earlier row is removed, and it is -1 for a row not in the list.
    /// </summary>
    public string AutoId => "UpgEffect:" + Owner.EffectRows.IndexOf(this).ToString(CultureInfo.InvariantCulture);
}

/// <summary>One effect the game carries.</summary>
public sealed class UpgEffectOption
{
    public UpgEffectKind Effect = null!;
    /// <summary>The game's own words.</summary>
    public string Text => Loc.Get(Effect.Label);
    public override string ToString() => Text;
}

// =====================================================================================
// The technology you can take.
// =====================================================================================

public sealed class UpgTechVm : Bindable
{
    public Record R = null!;
    public UpgradeSheetVm Owner = null!;
    public string Name => Owner.TechName(R);
    public bool Dlc => R.Layer == "dlc1";
    /// <summary>
    /// Both reading and writing go through the owner, which holds the selection state.
    /// </summary>
    public bool Picked { get => Owner.TechPicked(R); set => Owner.SetTech(R, value); }
    public string AutoId => "UpgTech:" + R.Key;
    public void Update() => RaiseAll();
}

public sealed class UpgTargetHitVm : Bindable
{
    public Record R = null!;
    public string Kind = null!, Id = null!;
    public string Name { get; set; }
    public string Line { get; set; }
    public bool Refused { get; set; }
    public UpgradeSheetVm Owner = null!;
    public string? OwnId;
    /// <summary>
    /// The command is disabled for a refused hit.
    /// </summary>
    public ICommand PickCmd => new Cmd(() => Owner.PickTarget(this), () => !Refused);
}
