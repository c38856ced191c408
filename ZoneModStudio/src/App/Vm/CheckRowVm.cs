/*
 * Wraps one CheckRow for the check wizard: it turns the row, the game index and the current
 * language into the texts a row shows (name, change, instruction, notes on related records and
 * other mods) and hands answers and the typed seen value to the owning CheckWizardVm. Most
 * properties are computed on each read, so a language switch or a new answer shows once they are
 * raised. RaiseAnswer re-raises the answer-bound properties, for use after Row.Answer changes.
 * CheckSectionVm gathers these rows under one section header.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using ZoneModStudio.Core.Check;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Proof;
using ZoneModStudio.App.Ui;
namespace ZoneModStudio.App.Vm {

public sealed class CheckRowVm : Bindable {
  readonly CheckWizardVm w;
  public readonly CheckRow Row;
  /// <summary>
  /// The seen box's text as typed: it starts as the formatted Row.Seen and changes only through
  /// SeenText or FormatSeen.
  /// </summary>
  string seenText = "";

  public CheckRowVm(CheckWizardVm w, CheckRow row) {
    this.w = w; Row = row;
    if (row.Seen != null) seenText = CheckTexts.SeenInput(row.Def, row.Seen, Loc.I.Lang);
  }

  /// <summary>
  /// Replaces the typed text with the formatted form of Row.Seen; it raises only when that form is
  /// non-empty and differs, so an empty format keeps the user's text.
  /// </summary>
  public void FormatSeen() {
    if (Row.Seen == null) return;
    var shown = CheckTexts.SeenInput(Row.Def, Row.Seen, Loc.I.Lang);
    if (shown.Length > 0 && shown != seenText) { seenText = shown; Raise("SeenText"); }
  }
  public ICommand FormatSeenCmd { get { return new Cmd(FormatSeen); } }

  GameIndex Gi { get { return w.Main.S.Index; } }

  public string Name {
    get {
      // A merged row stands for several records, so the name is the field label with a count
      // rather than one owner.
      if (Row.Merged > 1) return Loc.F("check.row.merged", Label, Fmt.CountOf(Row.Merged, "ui.forms.item"));
      // an ingredient can sit under a station -- say whose table it is
      var name = Row.Owner == null ? Row.Main.Root : Labels.Display(Row.Owner);
      if (Row.StockItem != null) name = Labels.Display(Row.StockItem) + " · " + name;
      // When an ancestor shares the owner's name in this language, the owner's role is added so
      // the two can be told apart.
      if (Row.Owner != null && Gi != null) {
        var ancestor = Gi.SameNameAncestor(Row.Owner, Loc.I.Lang);
        if (ancestor != null) name += " (" + Labels.Role(Gi, Row.Owner, ancestor) + ")";
      }
      return name + " · " + Label;
    }
  }
  public string ShortName { get {   // name without the field, for the summary
    var name = Row.Owner == null ? Row.Main.Root : Labels.Display(Row.Owner);
    if (Row.StockItem == null) return name;
    return Labels.Display(Row.StockItem) + " · " + name;
  } }
  public string Label { get {
    return Row.Def != null ? Row.Def.Label(Loc.I.Lang) : string.Join("/", Row.Main.Path.ToArray());
  } }
  public string Glyph { get {
    return Row.Owner == null || Gi == null ? "K.Box" : ItemClasses.Glyph(Gi.ClassOf(Row.Owner), Row.Owner.Kind);
  } }

  public string Change {
    get {
      var unit = Row.Def == null ? null : Row.Def.Unit(Loc.I.Lang);
      var shownNow = CheckTexts.Shown(Row.Def, Row.Main.Value, Loc.I.Lang);
      return CheckTexts.Shown(Row.Def, Row.Main.Vanilla, Loc.I.Lang) + " → " + shownNow
        + (string.IsNullOrEmpty(unit) ? "" : " " + unit);
    }
  }
  public string Instruction {
    get {
      if (Row.Merged > 1)
        return Loc.F("check.row.examples",
          string.Join(", ", Row.Examples.Take(3).Select(r => Labels.Display(r)).ToArray()));
      var vendor = Row.Owner != null && Row.Owner.Kind == "trader" ? Labels.Display(Row.Owner) : null;
      var item = Row.StockItem != null ? Labels.Display(Row.StockItem)
        : (Row.Owner == null ? Row.Main.Root : Labels.Display(Row.Owner));
      string cMin = null, cMax = null;
      // Only stock fields fetch the MinCount and MaxCount siblings, for the count range in the
      // instruction.
      if (Row.Def != null && Row.Def.Id.StartsWith("stock.", System.StringComparison.Ordinal)) {
        cMin = Sibling("MinCount"); cMax = Sibling("MaxCount");
      }
      return CheckTexts.Instruction(Row, Loc.I.Lang, item, vendor, cMin, cMax);
    }
  }
  /// <summary>
  /// Swaps the last path step for leaf (a/b/MinCount becomes a/b/MaxCount), looks first among every
  /// plan row's leaves with the same root and group, then in the record's vanilla tree, and returns
  /// null when neither has it.
  /// </summary>
  string Sibling(string leaf) {
    var path = new System.Collections.Generic.List<string>(Row.Main.Path);
    path[path.Count - 1] = leaf;
    foreach (var l in w.Plan.Rows.SelectMany(r => r.Leaves))
      if (l.Root == Row.Main.Root && l.Group == Row.Main.Group
          && string.Join("/", l.Path.ToArray()) == string.Join("/", path.ToArray()))
        return CheckTexts.Shown(null, l.Value, Loc.I.Lang);
    if (Row.Main.Record != null && Gi != null) {
      // the sibling may simply be unchanged, so it sits in the vanilla tree
      var tree = Gi.Tree(Row.Main.Record);
      var n = tree == null ? null : tree.Find(path);
      return n == null ? null : CheckTexts.Shown(null, n.Value, Loc.I.Lang);
    }
    return null;
  }
  /// <summary>
  /// Up to max labels joined by commas, each with its role when a same-named ancestor exists; with
  /// 5 records and max 3 it gives three names and a "more" text for 2.
  /// </summary>
  string Names(System.Collections.Generic.List<Record> list, int max) {
    var parts = new System.Collections.Generic.List<string>();
    foreach (var r in list.Take(max)) {
      var ancestor = Gi == null ? null : Gi.SameNameAncestor(r, Loc.I.Lang);
      var s = Labels.Display(r);
      if (ancestor != null) s += " (" + Labels.Role(Gi, r, ancestor) + ")";
      parts.Add(s);
    }
    var more = string.Join(", ", parts.ToArray());
    if (list.Count > max) more += " " + Loc.F("ui.inherit.more", list.Count - max);
    return more;
  }
  public string AlsoText {
    get { return Row.AlsoChanges.Count == 0 ? null : Loc.F("check.row.also", Names(Row.AlsoChanges, 3)); }
  }
  public string WontText {
    get { return Row.WontChange.Count == 0 ? null : Loc.F("check.row.wont", Names(Row.WontChange, 3)); }
  }
  public string OtherText {
    get {
      if (Row.OtherMods.Count == 0) return null;
      // Only the first other mod is shown; the entry is split at its last '=' into the mod's name
      // and its value.
      var p = Row.OtherMods[0];
      var i = p.LastIndexOf('=');
      return Loc.F("check.row.othermod", Labels.Quoted(p.Substring(0, i)),
        CheckTexts.Shown(Row.Def, p.Substring(i + 1), Loc.I.Lang));
    }
  }
  public string TagText {
    get {
      // A locked row names the test that blocks it, or "?" when none is set; otherwise a tagged
      // row shows the tip for its tag families.
      if (Row.Locked) return Loc.F("check.row.blocked", Row.LockTest ?? "?");
      return Row.Tagged ? SectionVm.FamilyTip(TagGate()) : null;
    }
  }
  EditGate TagGate() {
    var gate = new EditGate { Tag = true };
    gate.TagFamilies.AddRange(Row.TagFamilies);
    return gate;
  }
  public bool HasAlso { get { return AlsoText != null; } }
  public bool HasWont { get { return WontText != null; } }
  public bool HasOther { get { return OtherText != null; } }
  public bool HasTag { get { return TagText != null; } }
  public string PrevText {
    get {
      return Row.PrevAnswer == null ? null
        : Loc.F("check.row.prev", Loc.Get("check.answer.short." + Row.PrevAnswer),
          Fmt.LocalTime(Row.PrevUtc).Split(' ')[0]);
    }
  }
  public bool HasPrev { get { return PrevText != null; } }

  /// <summary>
  /// Setting false is ignored: a radio button that unchecks reports false, and only the newly
  /// checked one passes its answer to the wizard.
  /// </summary>
  public bool Yes { get { return Row.Answer == "yes"; } set { if (value) w.Answer(this, "yes"); } }
  public bool No { get { return Row.Answer == "no"; } set { if (value) w.Answer(this, "no"); } }
  public bool Unknown { get { return Row.Answer == "unknown"; } set { if (value) w.Answer(this, "unknown"); } }
  /// <summary>
  /// The seen box shows only for a "no" answer on a field that is not a bool.
  /// </summary>
  public bool ShowSeen { get { return Row.Answer == "no" && Row.Def != null && Row.Def.Kind != "bool"; } }
  public string SeenText {
    get { return seenText; }
    // Every edit is parsed and passed to the wizard at once; null becomes the empty string.
    set { seenText = value ?? "";
      w.Seen(this, CheckTexts.ParseSeen(seenText, Loc.I.Lang)); Raise("SeenText"); }
  }
  public string SeenUnit { get { return Row.Def == null ? null : Row.Def.Unit(Loc.I.Lang); } }
  public string DecName { get { return Loc.F("ui.field.dec", Label); } }
  public string IncName { get { return Loc.F("ui.field.inc", Label); } }
  public string AnswerName { get { return Loc.F("check.answer.name", Name); } }
  public string AutoId { get { return "CheckRow:" + Row.Key; } }
  public string Automation {
    get {
      return Name + ". " + Change + ". " + Instruction;
    }
  }

  /// <summary>
  /// Re-raises every property that depends on Row.Answer, so all three radio buttons and the seen
  /// box follow one change.
  /// </summary>
  public void RaiseAnswer() { RaiseMany("Yes", "No", "Unknown", "ShowSeen", "PrevText", "HasPrev"); }
}

/// <summary>
/// A section of the check: its header text is looked up from Key, and RowList exposes the Rows
/// field as a property, since WPF bindings read properties and not fields.
/// </summary>
public sealed class CheckSectionVm : Bindable {
  public string Key;
  public string Header { get { return Loc.Get("check.section." + Key); } }
  public ObservableCollection<CheckRowVm> RowList { get { return Rows; } }
  public readonly ObservableCollection<CheckRowVm> Rows = new ObservableCollection<CheckRowVm>();
}

}
