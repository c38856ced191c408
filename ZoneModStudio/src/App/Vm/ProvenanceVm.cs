using ZoneModStudio.Core;
using ZoneModStudio.Core.Index;
using System.Globalization;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Model;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Linq;
using System;
using System.Threading.Tasks;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Vm;

/// <summary>One step of where a value comes from, as a line in the list.</summary>
public sealed class ProvLineVm : Bindable
{
    public string? Number { get; set; }
    /// <summary>Short column word: game / unchecked / mine / pending / foreign / foreignSame.</summary>
    public string? Mark { get; set; }
    /// <summary>The mark written out for screen readers: the colour alone says nothing to the blind.</summary>
    public string? MarkWord { get; set; }
    public string? Text { get; set; }
    /// <summary>Second line. Empty when one line is enough.</summary>
    public string? Sub { get; set; }
    /// <summary>Right side: the value this step holds.</summary>
    public string? Value { get; set; }
    /// <summary>Technical caption (pak name, game file), small and grey.</summary>
    public string? Tech { get; set; }
    /// <summary>Jump: into the record it names, or to the mods or the project panel.</summary>
    public ICommand? OpenCmd { get; set; }
    public string? Kind { get; set; }
    /// <summary>Longer line for the tooltip: what this step means in one full sentence.</summary>
    public string? Tip { get; set; }
    /// <summary>Drawn grey.</summary>
    public bool Dim { get; set; }
    /// <summary>Marked "Wins": the mod step the report's verdict takes. Nothing that lost is marked.</summary>
    public bool Win { get; set; }
    /// <summary>Heading line above the mod steps.</summary>
    public bool IsHead { get; set; }
    public string WinText => Loc.Get("prov.win");
    public bool HasTip => !string.IsNullOrEmpty(Tip);
    public bool HasSub => !string.IsNullOrEmpty(Sub);
    public bool HasTech => !string.IsNullOrEmpty(Tech);
    /// <summary>The link only where there is somewhere to jump: a step that is the clicked field's own first home has no jump left in it.</summary>
    public bool HasOpen => OpenCmd != null;
    /// <summary>
    /// A heading is read out as its text alone. Other lines read the number only when they have
    /// one.
    /// </summary>
    public string? Automation => IsHead ? Text
        : (Number == null ? "" : Number + ", ") + MarkWord + ": " + Text
          + (string.IsNullOrEmpty(Value) ? "" : " " + Value)
          + (HasSub ? ". " + Sub : "")
          + (Win ? ". " + WinText : "");
    /// <summary>The step this line shows.</summary>
    public ProvStep? Step { get; set; }
}

/// <summary>Where a field's value comes from: the steps, the verdict and the value's history across builds.</summary>
public sealed class ProvenanceVm : Bindable, IRelocalize, IFocusFirst
{
	private readonly MainVm main;
	private readonly FieldRowVm row;
	private ProvResult? result;
	private bool loading = true;
	/// <summary>What the field held under each build.</summary>
    private List<NumberPoint> history = [];
    public readonly ObservableCollection<ProvLineVm> Lines = [];
	public ProvenanceVm(MainVm main, FieldRowVm row)
	{
		this.main = main;
		this.row = row;
		try
		{
			// If the history can't be read, it stays empty. HasHistory is then false and no
			// restore is offered.
			history = NumberHistory.For(main.S.Roots, row.F.Record.Ref, row.F.Path);
		}
		catch (Exception ex)
		{
			Log.Warn($"number history not read: {ex.Message}");
		}
		Load();
	}
    public FieldRowVm Row => row;
    public ProvResult? Result => result;
    /// <summary>
    /// Focus goes to the first step only once loading is done and that step can be opened.
    /// Otherwise it goes to Close.
    /// </summary>
    public string FocusId => loading || Lines.Count <= 0 || !Lines[0].HasOpen ? "ProvClose" : "ProvStep";
	private async void Load()
	{
        // Everything the worker touches is read on this side.
        Core.Index.GameIndex gi = main.S.Index;
		Record r = row.F.Record;
		// The path is copied into a new list, so the worker does not share the row's list.
		List<string> path = [.. row.F.Path];
		string? v = row.F.Vanilla;
        Core.Text.JObject? anchor = row.F.Anchor;
        Project? p = main.S.Project;
        try
        {
            ProvenanceSources src = await main.ProvSourcesAsync();
            result = await Task.Run(() => Provenance.Of(gi, r, path, v, anchor, src, p));
		    Log.Info($"provenance {r.Ref}/" + string.Join("/", path.ToArray()) + $": {result.Kinds} -> {(result.Verdict == null ? "-" : result.Verdict.Kind)}" + (result.Unchecked.Count > 0 ? $", not checked {result.Unchecked.Count}" : ""));
        }
        catch (Exception ex)
        {
            Log.Warn($"provenance not built: {ex.Message}");
            // If building the steps fails, the dialog still shows one origin step with the game's
            // value and an unknown verdict. That verdict also shows the report link.
            result = new ProvResult();
            result.Steps.Add(new ProvStep { Kind = "origin", Record = r, Value = v });
            result.Verdict = new ProvStep { Kind = "v.unknown" };
        }
		// Loading is cleared before Fill so that FocusId looks at the new lines when RefocusDialog
		// runs.
		loading = false;
        Fill();
        main.RefocusDialog?.Invoke();
    }
    /// <summary>A record as the tables name it, with its role when others share the name, and its key when the technical names are on.</summary>
    private string Name(Record? r)
    {
        if (r == null)
        {
            return "?";
        }
        string s = Labels.Display(r);
        GameIndex? gi = main.S.Index;
        // The role suffix is added only when the record has a translated name and it is shown
        // instead of the key.
        if (gi != null && s != r.Key && (r.NameUk != null || r.NameEn != null))
        {
            Record? own = gi.SameNameAncestor(r, Loc.I.Lang);
            bool same = own != null || gi.SameNameInheritors(r, Loc.I.Lang).Count > 0;
            if (same)
            {
                s += $" ({Labels.Role(gi, r, own ?? r)})";
            }
        }
        // The key is added only in technical mode, and only when the displayed name isn't already
        // the key, so "x · x" never appears.
        return main.Technical && !string.Equals(Labels.Display(r), r.Key, StringComparison.Ordinal)
            ? s + " · " + r.Key
            : s;
    }
    private string ValueText(string? raw)
    {
        if (raw == null)
        {
            return "";
        }
        string shown = row.Show(raw);
        string? unit = row.Unit;
        return string.IsNullOrEmpty(unit) ? shown : $"{shown} {unit}";
    }
	/// <summary>Who a mod step is shown under: the title given in the studio, else the mod's name, or the pak name when the technical names are on.</summary>
	private string ModName(ProvStep s) => s.Studio ? (s.ModTitle ?? s.Mod) : (main.Technical ? s.Pak : s.Mod);
    private ICommand? Open(Record? r) => r == null ? null : new Cmd(() => { main.Dialog = null; main.Editor?.Open(r); });
    private ICommand ToMods(string id, string? name) => new Cmd(() => { main.Dialog = null; main.RevealInMods(id, name); });
    private void Fill()
	{
        Lines.Clear();
        if (result == null)
        {
            RaiseAll();
            return;
        }
        int n = 0;
        ProvStep? verdict = result.Verdict;
        bool report = verdict?.Kind != null && verdict.Kind.StartsWith("v.report", StringComparison.Ordinal);
        // Mod steps are counted over all steps before the loop, so the heading and win rules know
        // the total while looking at the first one.
        int mods = result.Steps.Count(s => s.IsMod);
        bool head = false;
        foreach (ProvStep s in result.Steps)
        {
        ProvLineVm l = new() { Kind = s.Kind, Step = s };
        switch (s.Kind)
        {
          case "template": l.Text = main.Technical ? Loc.F("prov.template", Name(s.Record)) : Loc.Get("prov.template.plain");
                l.Tip = main.Technical ? null : Loc.F("prov.template", Name(s.Record)); l.Value = ValueText(s.Value); l.Mark = "game"; l.OpenCmd = Open(s.Record); break;
          case "origin": l.Text = Loc.F("prov.origin", Name(s.Record)); l.Value = ValueText(s.Value);
                // The clicked field's own record gets no jump, so HasOpen is false and FocusId
                // falls back to the close button.
                l.Mark = "game"; l.OpenCmd = ReferenceEquals(s.Record, row.F.Record) ? null : Open(s.Record); break;
          case "own": l.Text = Loc.F("prov.own", Name(s.Record)); l.Value = ValueText(s.Value); l.Mark = "game"; break;
          case "inherits":
            if (s.Records.Count == 1)
            {
                l.Text = Loc.F("prov.inherits", Name(s.Records[0]));
            }
            else
            {
                // At most three names are listed, then a "more" count. With five records, three
                // names are shown plus a count of 2.
                List<string> names = s.Records.Take(3).Select(Name).ToList();
                if (s.Records.Count > 3)
                {
                    names.Add(Loc.F("ui.inherit.more", s.Records.Count - 3));
                }
                l.Text = Loc.F("prov.inherits.many", string.Join(", ", names.ToArray()));
            }
            l.Value = ValueText(s.Value); l.Mark = "game";
            break;
          case "parentmissing":
            l.Text = Loc.F("prov.parentmissing", Name(s.Record), s.RefKey!);
            l.Mark = "unchecked";
            break;
          case "copyEffective":
          case "copy":
            string layer = s.Record.Layer == "base" ? Loc.Get("ui.layer.base") : Labels.LayerTag(s.Record.Layer);
            l.Text = s.Kind == "copyEffective" ? Loc.F("prov.copy.effective", layer)
              : s.Missing ? Loc.F("prov.copy.nofield", layer) : Loc.F("prov.copy.other", layer);
            l.Value = ValueText(s.Value); l.Mark = "game"; l.OpenCmd = Open(s.Record);
            break;
          case "foreignLeaf":
            l.Text = Loc.F("prov.foreign.leaf", ModName(s));
            l.Value = ValueText(s.Value);
            break;
          case "foreignBlock":
            l.Text = Loc.F("prov.foreign.block", ModName(s), s.Block!);
            // A step missing the field shows no value. The second line names the parent reference
            // when there is one, else says the field is missing.
            l.Value = s.Missing ? "" : ValueText(s.Value); 
            l.Sub = !s.Missing ? null : (s.RefKey != null ? Loc.F("prov.foreign.parent", s.RefKey) : Loc.Get("prov.foreign.missing"));
            break;
          case "foreignRecord":
            l.Text = Loc.F("prov.foreign.record", ModName(s));
            l.Value = s.Missing ? "" : ValueText(s.Value);
            l.Sub = !s.Missing ? null : (s.RefKey != null ? Loc.F("prov.foreign.parent", s.RefKey) : Loc.Get("prov.foreign.missing"));
            break;
          case "foreignRemoved": l.Text = Loc.F("prov.foreign.removed", ModName(s), s.Block!);
                l.Sub = Loc.Get("prov.foreign.removed.sub"); break;
          case "foreignWhole": l.Text = Loc.F("prov.foreign.whole", ModName(s), FileWord(s.GameFile)); break;
          case "mine": l.Text = Loc.F("prov.mine", ModName(s)); l.Value = ValueText(s.Value);
                l.Mark = "mine";
                l.OpenCmd = ToMods("ModRow", ModName(s)); break;
          case "minePending": l.Text = Loc.F("prov.mine.pending", ModName(s)); l.Value = ValueText(s.Value);
                l.Mark = "pending"; l.OpenCmd = new Cmd(() => { main.Dialog = null; main.ShowProjectPanel(); }); break;
          // Kinds not listed here add no line and take no number.
          default: continue;
        }
        if (s.Kind.StartsWith("foreign", StringComparison.Ordinal))
        {
          // Its own mark when its value agrees with the game's.
          l.Mark = s.Value != null && Num.Same(s.Value, row.F.Vanilla) ? "foreignSame" : "foreign";
          l.OpenCmd = ToMods("OthersExpander", null);
          if (main.Technical && s.GameFile != null)
          {
            l.Tech = s.Pak + " · GameData/" + s.GameFile;
          }
        }
        // Every kind that reaches here has set a mark. The screen reader gets the same word for
        // foreignSame as for foreign, because only the colour differs.
        l.MarkWord = Loc.Get("prov.mark." + (l.Mark == "foreignSame" ? "foreign" : l.Mark!));
        if (s.IsMod)
        {
			// The heading goes in once, just above the first mod step, and only when there are at
			// least two mod steps whose order matters.
			if (mods >= 2 && !head)
            {
                Lines.Add(new() { IsHead = true, Kind = "head",
                    Text = Loc.Get(report ? "prov.order.report" : "prov.order.unknown") });
				head = true;
			}
			// With a single mod step, or a verdict that isn't from the report, nothing is marked
			// as winning or greyed.
			if (report && mods >= 2)
            {
				// Only steps that set the value and share the verdict's pak, compared ignoring
				// case, are marked as winning. Every other mod step is greyed. This is safe to
				// dereference because report is only true when the verdict and its kind are
				// non-null.
				l.Win = s.SetsValue && string.Equals(s.Pak, verdict!.Pak, StringComparison.OrdinalIgnoreCase);
				l.Dim = !l.Win;
            }
        }
        else if (s.Context)
        {
			l.Dim = true;
			l.Sub ??= Loc.Get("prov.context");
        }
        else
        {
          // Only game steps that are neither mods nor context are numbered, as two digits: 1 gives
          // "01" and 12 gives "12".
          n++;
          l.Number = n.ToString("00", CultureInfo.InvariantCulture);
        }
		Lines.Add(l);
        }
        RaiseAll();
    }
    private static string FileWord(string? group)
    {
        string g = group ?? "";
        int i = g.LastIndexOf('/');
        // Keeps the last path segment: "a/b/c" gives "c.cfg", and a null group gives ".cfg".
        return (i < 0 ? g : g.Substring(i + 1)) + ".cfg";
    }
    public ObservableCollection<ProvLineVm> LineList => Lines;
    public bool Loading => loading;
    public string Title => Loc.Get("prov.title") + " · " + row.Label;
    /// <summary>Set when the card shows a record other than the one the value is read from.</summary>
    public string? InRecord => row.Card?.Rec is { } card && !ReferenceEquals(card, row.F.Record) ? Loc.F("prov.inrecord", Name(row.F.Record)) : null;
    public bool HasInRecord => InRecord != null;
    /// <summary>Set when another record shadows the clicked field.</summary>
    public string? ShadowText => row.F.Shadowed && row.F.ShadowedBy is { } sb ? Loc.F("prov.shadow", Name(sb)) : null;
    public bool HasShadow => ShadowText != null;
    public ICommand? ShadowCmd => Open(row.F.ShadowedBy);
    public string? Verdict
    {
        get
        {
            ProvStep? v = result?.Verdict;
            if (v == null)
            {
                return null;
            }
            bool partial = result!.Unchecked.Count > 0;
            return v.Kind switch
            {
            "v.nomods" => Loc.F(partial ? "prov.v.nomods.partial" : "prov.v.nomods", ValueText(v.Value)),
            "v.one" => Loc.F(partial ? "prov.v.one.partial" : "prov.v.one", ValueText(v.Value)),
                "v.one.missing" => Loc.Get("prov.v.one.missing"),
                "v.one.parent" => Loc.F("prov.v.one.parent", v.RefKey!),
                "v.same" => Loc.F(partial ? "prov.v.same.partial" : "prov.v.same", ValueText(v.Value)),
            "v.whole" => Loc.F("prov.v.whole", ModName(v)),
            "v.report" => Loc.F("prov.v.report", ReportWhen(v.ReportUtc), ModName(v), ValueText(v.Value)),
            "v.report.missing" => Loc.F("prov.v.report.missing", ReportWhen(v.ReportUtc), ModName(v)),
            "v.report.parent" => Loc.F("prov.v.report.parent", ReportWhen(v.ReportUtc), ModName(v), v.RefKey!),
            "v.stale" => Loc.Get("prov.v.stale"),
            "v.newer" => Loc.F("prov.v.newer", ModName(v), ReportWhen(v.ReportUtc)),
            "v.norow" => Loc.Get("prov.v.norow"),
            "v.unclear" => Loc.Get("prov.v.unclear"),
                "v.copy" or "v.copy.nofield" => (v.Record == null ? "DLC1" : v.Record.Layer == "base" ? Loc.Get("ui.layer.base") : Labels.LayerTag(v.Record.Layer)) is var lay
                    ? (v.Kind == "v.copy" ? Loc.F("prov.v.copy", lay, ValueText(v.Value)) : Loc.F("prov.v.copy.nofield", lay)) : null,
                _ => Loc.Get("prov.v.unknown"),
            };
        }
    }
    /// <summary>
    /// Report times are kept in UTC and shown in local time. A missing time shows "?".
    /// </summary>
    private static string ReportWhen(DateTime? utc) => utc.HasValue ? Fmt.When(utc.Value.ToLocalTime()) : "?";
    public string? VerdictKind => result?.Verdict?.Kind;
    /// <summary>
    /// Caution only when the report's verdict comes from a mod other than a studio one while one of
    /// my own mods also sets the field. A result with no mods, or with agreeing mods, reads as
    /// good.
    /// </summary>
    public string VerdictTone => VerdictKind switch
    {
        "v.report" when result!.Steps.Exists(s => s.Kind == "mine")
                        && !result.Verdict!.Studio => "caution",
        "v.nomods" or "v.same" => "good",
        _ => "info",
    };
    /// <summary>Non-null when the game's own answer is partial: the file the records come from has parts this port cannot check.</summary>
    public string? VerdictSub => result == null || result.Unchecked.Count == 0 || VerdictKind is not
        ("v.one" or "v.same" or "v.nomods" or "v.one.missing" or "v.one.parent" or "v.whole")
        ? null : Loc.F("prov.v.butunchecked", UncheckedNames);
    public bool HasReportLink => VerdictKind is { } vk
        && (vk.StartsWith("v.report", StringComparison.Ordinal) || vk is "v.stale" or "v.unknown" or "v.newer" or "v.norow" or "v.unclear");
    /// <summary>Reveals the game report in the mods view.</summary>
    public ICommand ReportCmd => ToMods("GameReport", null);
    /// <summary>
    /// Several unchecked entries for the same mod collapse to one name.
    /// </summary>
    private string UncheckedNames => result == null ? ""
        : string.Join(", ", result.Unchecked.Select(s => main.Technical ? s.Pak : s.Mod).Distinct().ToArray());
    /// <summary>The mods whose files could not be checked, each with the reason.</summary>
    public string? UncheckedText => result is { Unchecked.Count: > 0 }
        ? Loc.F("prov.unchecked", string.Join(", ", result.Unchecked.Select(s => $"{(main.Technical ? s.Pak : s.Mod)} ({Loc.Get("prov.why." + s.Why)})").Distinct().ToArray()))
        : null;
    /// <summary>The same names for a hint, one per line with the reason.</summary>
    public string? UncheckedTip => result == null ? null : string.Join("\n",
        result.Unchecked.Select(s => (main.Technical ? s.Pak : s.Mod) + ": " + Loc.Get("prov.why." + s.Why)).Distinct().ToArray());
    public bool HasUnchecked => UncheckedText != null;
    /// <summary>Opens the mods view on the other mods' group.</summary>
    public ICommand? UncheckedCmd => ToMods("OthersExpander", null);
    public bool NoModsFolder => result is { NoModsFolder: true };
    /// <summary>At least two builds to compare.</summary>
    public bool HasHistory => history.Count >= 2;
    /// <summary>The value under each build, oldest first, by the build's label.</summary>
    public string? HistoryLine
    {
        get
        {
            if (!HasHistory)
            {
                return null;
            }
            List<NumberPoint> builds = Builds;
            return string.Join(" → ", history.Select(p => Loc.F("prov.hist.point", DiffLabels.Label(p, builds, Loc.I.Lang), ValueText(p.Literal))).ToArray());
        }
    }
    /// <summary>The builds the labels are read against: the index's when it has any, else the history itself.</summary>
    private List<NumberPoint> Builds => NumberHistory.Current(main.S.Roots) is { Builds.Count: > 0 } hi ? hi.Builds : history;
    public string? HistoryStart
    {
        get
        {
            HistoryIndex? hi = NumberHistory.Current(main.S.Roots);
            // The start label names the first build the index knows, else the first build in this
            // field's history.
            string? s = hi is { Builds.Count: > 0 } ? hi.Builds[0].Version : (history.Count > 0 ? history[0].Version : null);
            return s == null ? null : Loc.F("diff.start", s);
        }
    }
    /// <summary>What the field held under the build before the last one.</summary>
    private NumberPoint? Before => history.Count >= 2 ? history[history.Count - 2] : null;
    /// <summary>Hidden when the earlier value is the game's current one or what the edit already holds.</summary>
    public bool ShowRestore => Before is { } b && !Num.Same(b.Literal, row.F.Vanilla)
        && (row.Edit == null || !Num.Same(row.Edit.Value, b.Literal));
    public string? RestoreLabel => Before is { } b ? Loc.F("prov.hist.restore", ValueText(b.Literal)) : null;
    /// <summary>
    /// Without a project, restoring is still allowed. The tip then says a new project will be made.
    /// </summary>
    public bool CanRestore => row.F.Editable && main.S.Project is not { ReadOnly: true };
    public string RestoreTip
    {
        get
        {
            if (!row.F.Editable)
            {
                return row.LockReason;
            }
            string tag = Before is { } b ? DiffLabels.Label(b, Builds, Loc.I.Lang) : "?";
            string val = Before is { } v ? ValueText(v.Literal) : "?";
            Project? pr = main.S.Project;
            return pr != null ? Loc.F("diff.restore.tip", tag, val, MainVm.ProjectTitle(pr))
                : Loc.F("diff.restore.tip.new", tag, val);
        }
    }
    /// <summary>
    /// Before is checked again at run time, because the command can run after the history or edit
    /// has changed.
    /// </summary>
    public ICommand RestoreCmd => new Cmd(() =>
    {
        if (Before is not { } b)
        {
            return;
        }
        // The dialog is closed before the edit is applied.
        main.Dialog = null;
        main.Editor?.ApplyPrepatch(row.F.Record, [.. row.F.Path], row.F.Def?.Id, b.Literal,
            DiffLabels.Label(b, Builds, Loc.I.Lang), b.Key16, row, row.Label, row.Show(row.CurrentRaw), row.Show(b.Literal));
    }, () => CanRestore && ShowRestore);
    public string ReadOnlyText => Loc.Get("prov.readonly");
    public ICommand CloseCmd => new Cmd(() => main.Dialog = null);
    public void Relocalize() => Fill();
}

/// <summary>One query word shown as a chip; removable when it has a source.</summary>
public sealed class QueryChipVm : Bindable
{
    private readonly EditorVm ed;
    private readonly QueryChip chip;
    public QueryChipVm(EditorVm ed, QueryChip chip) { this.ed = ed; this.chip = chip; }
    public string Text => chip.Text;
    public bool Caution => chip.Caution;
    /// <summary>Non-empty when the chip can be removed.</summary>
    public string Source => chip.Source;
    /// <summary>
    /// The same check gates RemoveCmd, so a chip without a source can't be removed.
    /// </summary>
    public bool CanRemove => !string.IsNullOrEmpty(chip.Source);
    public string RemoveName => Loc.Get("query.chip.remove") + ": " + Text;
    public ICommand RemoveCmd => new Cmd(() => ed.RemoveChip(this), () => CanRemove);
}

/// <summary>One line of the query cheat sheet: an example and its meaning.</summary>
public sealed class CheatLineVm : Bindable
{
    public string? Example { get; set; }
    public string? Meaning { get; set; }
    /// <summary>The example cut where " · " divides it; with no divider the line stays whole.</summary>
    public string[] Parts => (Example ?? "").Split(new[] { " · " }, StringSplitOptions.RemoveEmptyEntries);
}

/// <summary>The query cheat sheet: example lines with their meanings.</summary>
public sealed class CheatSheetVm : Bindable, IRelocalize, IFocusFirst
{
    /// <summary>Number of example lines.</summary>
    public const int Count = 13;
    private readonly MainVm main;
    public readonly ObservableCollection<CheatLineVm> Lines = [];
    public CheatSheetVm(MainVm m) { main = m; Fill(); }
    private void Fill()
    {
        Lines.Clear();
        // Resource keys run from 1 to Count, so Count has to match the number of example lines in
        // the tables.
        for (int i = 1; i <= Count; i++)
        {
            Lines.Add(new CheatLineVm { Example = Loc.Get("query.cheat.ex" + i), Meaning = Loc.Get("query.cheat.m" + i) });
        }
    }
    public ObservableCollection<CheatLineVm> LineList => Lines;
    public string FocusId => "CheatClose";
    public ICommand CloseCmd => new Cmd(() => main.Dialog = null);
    public void Relocalize()
    {
        Fill();
        RaiseAll();
    }
}
