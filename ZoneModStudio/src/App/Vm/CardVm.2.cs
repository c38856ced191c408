/*
 * Backs the editor card for one record and the linked records that `RecordCard.Build` gathers
 * around it. The constructor builds one section per card record, plus stat tiles, jump and link
 * actions, and notes. Field rows are sorted by element, and shadowed rows are kept aside so
 * `SyncShadows` can add or remove them later. The raw tree is built only when `EnsureRaw` is first
 * called, and its selected leaf is edited through `SelSink`. The description, in-game block and
 * offer are computed lazily. `Refresh` runs after edits and `Relocalize` after a language change,
 * and both push change notifications to the bound views.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Share;
using ZoneModStudio.Core.Diag;
using System.Windows;
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using UiCmd = ZoneModStudio.App.Ui.Cmd;
using UiFmt = ZoneModStudio.App.Ui.Fmt;
using ZoneModStudio.Core.Proof;
using ZoneModStudio.Core.Present;

namespace ZoneModStudio.App.Vm {
  public sealed class CardVm : Bindable, IRelocalize {
    public readonly EditorVm Ed;
    public readonly Record Rec;
    public readonly RecordCard Card;
    public readonly ObservableCollection<SectionVm> Sections = new ObservableCollection<SectionVm>();
    public readonly ObservableCollection<NoteVm> Notes = new ObservableCollection<NoteVm>();
    public readonly ObservableCollection<TreeNodeVm> Raw = new ObservableCollection<TreeNodeVm>();
    public readonly ObservableCollection<ActionVm> Jumps = new ObservableCollection<ActionVm>();
    public readonly ObservableCollection<ActionVm> Links = new ObservableCollection<ActionVm>();
    public readonly ObservableCollection<StatVm> Stats = new ObservableCollection<StatVm>();
    /// <summary>
    /// Stays null until `EnsureRaw` runs, so it also acts as the "raw tree built" flag; `Raw` holds
    /// only the headers that the current filter lets through.
    /// </summary>
    List<TreeNodeVm> rawAll;
    /// <summary>
    /// Holds every shadowed row the constructor made, including those hidden at build time, so
    /// `SyncShadows` can insert or remove them as `ShowShadow` changes.
    /// </summary>
    readonly List<FieldRowVm> shadows = new List<FieldRowVm>();
    string rawFilter = "";
    bool compact, onlyChanged;
    TreeNodeVm selNode;
    string selInput = "";
    string selError;
    public FieldRowVm FocusedRow;
    bool headerCollapsed;
    bool narrow;
    public bool HeaderCollapsed { get { return headerCollapsed; } set { if (Set(ref headerCollapsed, value, "HeaderCollapsed")) RaiseHeader(); } }
    public bool HeaderExpanded { get { return !headerCollapsed; } }
    /// <summary>
    /// Stats are hidden when the header is collapsed or when the editor shows the all-records tab.
    /// </summary>
    public bool ShowStats { get { return HasStats && !headerCollapsed && !Ed.IsAllTab; } }
    public bool ShowJumpRow { get { return !headerCollapsed && (HasJumps || HasLinks); } }
    public void RaiseHeader() {
      RaiseMany("HeaderCollapsed", "HeaderExpanded", "ShowStats", "ShowJumpRow");
    }
    /// <summary>
    /// Every row is told to re-read its compact state, and `BarStacked` depends on `Compact` as
    /// well.
    /// </summary>
    public bool Compact { get { return compact; } set { if (Set(ref compact, value, "Compact")) { Raise("BarStacked"); foreach (FieldRowVm f in AllRows()) f.RaiseCompact(); } } }
    public bool Narrow { get { return narrow; } set { if (Set(ref narrow, value, "Narrow")) Raise("StatColumns"); } }
    /// <summary>
    /// On a narrow card with three or four stats this gives 2 columns. Otherwise it is the stat
    /// count with a floor of 2: three stats on a wide card give 3, and zero or one give 2.
    /// </summary>
    public int StatColumns { get { return narrow && Stats.Count > 2 ? 2 : Math.Max(2, Stats.Count); } }
    public string Title { get { return Labels.Display(Rec); } }
    public string Other {
      get {
        string o=Labels.Other(Rec);
        // An alternate name equal to the display title adds nothing, so it is dropped.
        if (o!=null && o==Title) o=null;
        string spot=Rec.Kind=="trader"?Labels.Spot(Rec):null;
        // For a trader with spot "S" and other name "O" this yields "S · O"; with only one of
        // them, that one; with neither, null, which makes `HasOther` false.
        return spot!=null?(o!=null?spot+" · "+o:spot):o;
      }
    }
    public bool HasOther { get { return Other != null; } }
    public string Kicker {
      get {
        // `family` equals `Rec` unless an ancestor shares its name in the current language.
        Record family = Ed.Gi.SameNameAncestor(Rec, Loc.I.Lang) ?? Rec;
        string k = Labels.Kind(Rec.Kind);
        // Weapons, armor, and records with a same-name ancestor or same-name inheritors show a
        // role suffix; other items show their class; all remaining kinds show only the kind label.
        if (Rec.Kind == "weapon" || Rec.Kind == "armor" || family != Rec
            || Ed.Gi.SameNameInheritors(Rec, Loc.I.Lang).Count > 0)
          return k + " · " + Labels.Role(Ed.Gi, Rec, family);
        if (Rec.Kind == "item") return k + " · " + Loc.Get("ui.class." + Ed.Gi.ClassOf(Rec));
        return k;
      }
    }
    public string Glyph { get { return ItemClasses.Glyph(Ed.Gi.ClassOf(Rec), Rec.Kind); } }
    /// <summary>
    /// Null outside technical mode, so the bound element has no text; falls back to the key when
    /// the record has no SID.
    /// </summary>
    public string Sid { get { return Ed.Main.Technical ? (Rec.Sid ?? Rec.Key) : null; } }
    public ICommand CopySidCmd {
      get {
        return new UiCmd(delegate {
          // A clipboard failure is swallowed, and the toast appears only if `SetText` returned
          // normally.
          try { System.Windows.Clipboard.SetText(Rec.Sid ?? Rec.Key);
            Ed.Main.Toast("done", "ui.toast.copied", new object[] { Rec.Sid ?? Rec.Key }, null, null, "copied"); } catch (System.Exception) { }
        });
      }
    }
    public string Subtitle {
      get {
        string t = Loc.Get("kind." + Rec.Kind) + " · SID " + (Rec.Sid ?? Rec.Key);
        if (Rec.NameKey == null && Rec.Kind != "trader") t += " · " + Loc.Get("label.noname");
        return t;
      }
    }
    public string Layer { get { return Labels.LayerTag(Rec.Layer); } }
    public bool HasLayer { get { return Rec.Layer != "base"; } }
    public string LinkedText {
      get {
        List<string> roles = new List<string>();
        foreach (CardRecord cr in Card.Records) roles.Add(Loc.Get("ui.role." + cr.Role));
        return Loc.F("ui.card.records", Card.Records.Count) + ": " + string.Join(" · ", roles.ToArray());
      }
    }
    public FieldRowVm PendingRow() {
      // The focused row wins if it is dirty; otherwise the first dirty row in section order is
      // returned, or null when nothing is pending.
      if (FocusedRow != null && FocusedRow.Dirty) return FocusedRow;
      foreach (FieldRowVm fr in AllRows()) if (fr.Dirty) return fr;
      return null;
    }
    public bool SelDirty {
      get {
        // Blank input never counts as dirty, and input that differs from the node's current
        // default only by surrounding spaces also does not.
        return SelNotBool && selInput.Trim().Length > 0
          && selInput.Trim() != (selNode.InputDefault() ?? "").Trim();
      }
    }
    public void ApplySel() {
      // The `SelSink` routes the outcome of `Apply` back into `selError`, `selNote` and `selInput`
      // on this card, not onto a field row.
      if (SelNotBool) Ed.Apply(selNode.Rec, selNode.Path, null, selInput, new SelSink(this), selNode.PathText, Fmt.Raw(selNode.Field.Vanilla, selNode.Field.Kind));
    }
    public int ChangedCount {
      get {
        int n = 0;
        foreach (CardRecord cr in Card.Records) {
          // Edit keys start with "Pack|Bin|Key|". The trailing bar keeps record key "A1" from
          // matching edits of "A10": prefix "p|b|A1|" does not match "p|b|A10|x". Each matching
          // key adds one to the count.
          string pre = cr.Record.Pack + "|" + cr.Record.Bin + "|" + cr.Record.Key + "|";
          foreach (string k in Ed.EditsByKey.Keys) if (k.StartsWith(pre, StringComparison.Ordinal)) n++;
        }
        return n;
      }
    }
    public string ChangedText { get { return Loc.F("ui.card.changed", UiFmt.Count(ChangedCount)); } }
    public string ChangedCountText { get { return UiFmt.Count(ChangedCount); } }
    public bool HasChanged { get { return ChangedCount > 0; } }
    public ICommand ResetRecordCmd {
      get {
        // Gathers the same key set as `CardKeys` and resets them in one `ResetKeys` call; the
        // command is enabled only while the card has changes.
        return new UiCmd(delegate {
          List<string> ks = new List<string>();
          foreach (CardRecord cr in Card.Records) {
            string pre = cr.Record.Pack + "|" + cr.Record.Bin + "|" + cr.Record.Key + "|";
            foreach (string k in Ed.EditsByKey.Keys) if (k.StartsWith(pre, StringComparison.Ordinal)) ks.Add(k);
          }
          Ed.ResetKeys(ks, null, null);
        }, delegate { return HasChanged; });
      }
    }
    public List<string> CardKeys() {
      List<string> ks = new List<string>();
      foreach (CardRecord cr in Card.Records) {
        string pre = cr.Record.Pack + "|" + cr.Record.Bin + "|" + cr.Record.Key + "|";
        foreach (string k in Ed.EditsByKey.Keys) if (k.StartsWith(pre, StringComparison.Ordinal)) ks.Add(k);
      }
      return ks;
    }
    public ICommand SwitchOffCardCmd {
      // Switching off is allowed only with an open, writable project and at least one changed key
      // on the card.
      get { return new UiCmd(delegate { Ed.SwitchKeys(CardKeys(), false, "user", null, true); }, delegate { return HasChanged && Ed.P != null && !Ed.P.ReadOnly; }); }
    }
    /// <summary>
    /// `RefreshR2` runs first so the offer is recomputed on its next read. `SyncShadows` runs
    /// before the row loop so newly inserted shadow rows are refreshed too. The raw list is
    /// re-filtered only in changed-only mode, because only there do edits change which nodes are
    /// visible.
    /// </summary>
    public void Refresh() {
      RefreshR2();
      SyncShadows();
      foreach (FieldRowVm fr in AllRows()) fr.Refresh();
      foreach (StatVm s in Stats) s.RaiseAll();
      if (rawAll != null) { foreach (TreeNodeVm n in rawAll) n.RefreshDeep(); if (onlyChanged) ApplyRawFilter(); RaiseSel(); }
      RaiseMany("ChangedCount", "ChangedText", "ChangedCountText", "HasChanged");
    }
    void SyncShadows() {
      // A row without a section is skipped. A shown shadow goes to the top of its section. A
      // hidden one is removed, refreshed, and dropped from focus so `PendingRow` no longer returns
      // it.
      foreach (FieldRowVm fr in shadows) {
        SectionVm s = fr.Section;
        if (s == null) continue;
        bool present = s.Fields.Contains(fr);
        if (fr.ShowShadow && !present) s.Fields.Insert(0, fr);
        else if (!fr.ShowShadow && present) s.Fields.Remove(fr);
        if (!fr.ShowShadow) { fr.Refresh(); if (FocusedRow == fr) FocusedRow = null; }
      }
    }
    /// <summary>
    /// Runs once; later calls return at once. Card records whose tree is null get no header, and
    /// each header starts expanded.
    /// </summary>
    public void EnsureRaw() {
      if (rawAll != null) return;
      rawAll = new List<TreeNodeVm>();
      foreach (CardRecord cr in Card.Records) {
        CfgNode n = Ed.Gi.Tree(cr.Record);
        if (n == null) continue;
        // The parent's flattened values go to the header, which receives the same map the
        // constructor gives each section's field rows.
        Dictionary<string, string> fe = ParentValues(cr.Record);
        TreeNodeVm t = TreeNodeVm.Header(this, cr, n, fe);
        t.IsExpanded = true;
        rawAll.Add(t);
      }
      ApplyRawFilter();
    }
    public List<TreeNodeVm> RawAll { get { return rawAll; } }
    public string RawFilter { get { return rawFilter; } set { if (Set(ref rawFilter, value ?? "", "RawFilter")) ApplyRawFilter(); } }
    public bool OnlyChanged { get { return onlyChanged; } set { if (Set(ref onlyChanged, value, "OnlyChanged")) ApplyRawFilter(); } }
    public bool NoRawRows { get { return rawAll != null && Raw.Count == 0; } }
    public string NoRawText { get { return Loc.F("ui.tree.none", rawFilter.Trim()); } }
    private void ApplyRawFilter() {
      Raw.Clear();
      if (rawAll == null) return;
      string f = rawFilter.Trim();
      foreach (TreeNodeVm n in rawAll) {
        n.ApplyFilter(f, onlyChanged);
        // With no text filter and changed-only off, every header is listed whatever its `Visible`
        // state; otherwise only headers that report visible after filtering.
        if ((f.Length == 0 && !onlyChanged) || n.Visible) Raw.Add(n);
      }
      // A selection that the filter now hides is cleared together with its input, error and
      // notification, so the editor never shows a node missing from the list.
      if (selNode != null && !IsShown(selNode)) { selNode.IsSelected = false; selNode = null; selInput = ""; selError = null; RaiseSel(); }
      RaiseMany("NoRawRows", "NoRawText");
    }
    bool IsShown(TreeNodeVm n) {
      // Checks the listed headers and, through `ContainsShown`, their shown descendants.
      foreach (TreeNodeVm r in Raw) if (r == n || r.ContainsShown(n)) return true;
      return false;
    }
    public TreeNodeVm SelectedNode {
      get { return selNode; }
      set {
        if (selNode == value) return;
        selNode = value;
        // Only a leaf gets an input value; selecting a branch leaves the editor empty. Error and
        // note are cleared because they belonged to the previous node.
        selInput = value != null && value.IsLeaf ? value.InputDefault() : "";
        selError = null;
        selNote = null;
        RaiseSel();
      }
    }
    public void RaiseSel() {
      RaiseMany("SelectedNode", "HasSel", "SelPath", "SelInput", "SelEditable", "SelLocked", "SelLockText", "SelGame", "SelPreview", "SelError", "HasSelError", "SelChanged", "SelBool", "SelIsBool", "SelNotBool", "SelNote", "HasSelNote");
      UiCmd.Requery();
    }
    public TreeNodeVm SelNode { get { return selNode; } }
    public bool HasSel { get { return selNode != null && selNode.IsLeaf; } }
    public string SelPath {
      get {
        if (selNode == null) return "";
        // In plain mode, role "damage" and path "A/B" become the localized role label, then " › A
        // › B"; technical mode shows the record reference and raw path.
        if (!Ed.Main.Technical) return Loc.Get("ui.role." + selNode.Cr.Role) + " › " + selNode.PathText.Replace("/", " › ");
        return selNode.RecordRef + " / " + selNode.PathText;
      }
    }
    public bool SelEditable { get { return HasSel && selNode.Field.Editable; } }
    public bool SelLocked { get { return HasSel && !selNode.Field.Editable; } }
    /// <summary>
    /// Bool fields are edited through the `SelBool` toggle, and all other editable fields through
    /// the text input and `ApplySel`.
    /// </summary>
    public bool SelIsBool { get { return SelEditable && selNode.Field.Kind == "bool"; } }
    public bool SelNotBool { get { return SelEditable && selNode.Field.Kind != "bool"; } }
    public string SelLockText { get { return HasSel ? FieldRowVm.LockText(selNode.Field.Lock) : null; } }
    public string SelGame { get { return HasSel ? Fmt.Raw(selNode.Field.Vanilla, selNode.Field.Kind) : null; } }
    public bool SelChanged { get { return HasSel && selNode.IsChanged; } }
    public bool SelBool {
      get { return HasSel && selNode.Current == "true"; }
      // Flipping the toggle applies "true" or "false" at once, with no pending input step.
      set { if (SelIsBool) Ed.Apply(selNode.Rec, selNode.Path, null, value ? "true" : "false", new SelSink(this)); }
    }
    public string SelInput {
      get { return selInput; }
      set {
        // Every assignment clears the error and note and raises, even when the text is unchanged,
        // so the preview and command states always follow the latest keystroke.
        selInput = value ?? "";
        selError = null;
        selNote = null;
        RaiseMany("SelInput", "SelPreview", "SelError", "HasSelError", "SelNote", "HasSelNote");
        UiCmd.Requery();
        Ed.Main.RaiseBottom();
      }
    }
    public string SelPreview {
      get {
        if (!SelEditable) return null;
        double v; string e;
        // Parsing uses the field kind and current language. Blank input yields no preview. A parse
        // failure, or an `ArgumentException` from `ValueLexer.Render`, becomes the error text in
        // place of the preview.
        if (!NumberInput.TryParse(selInput, selNode.Field.Kind, Loc.I.Lang, out v, out e))
          return selInput.Trim().Length == 0 ? null : EditorVm.ValueErrorText(e);
        try { return Loc.Get("label.written_as") + " " + ValueLexer.Render(selNode.Field.Kind, v); }
        catch (ArgumentException ex) { return EditorVm.ValueErrorText(ex.Message); }
      }
    }
    public string SelError { get { return selError; } }
    public bool HasSelError { get { return selError != null; } }
    public ICommand ApplySelCmd { get { return new UiCmd(ApplySel, delegate { return SelNotBool; }); } }
    public ICommand RevertSelCmd {
      get {
        return new UiCmd(delegate {
          // Restores the input to the node's current default without writing anything.
          if (selNode != null) { selInput = selNode.InputDefault(); selError = null; RaiseSel(); Ed.Main.RaiseBottom(); }
        });
      }
    }
    public ICommand ResetSelCmd {
      get {
        return new UiCmd(delegate {
          // Resets the single edit key for the selected node; enabled only when the node is
          // changed.
          Ed.ResetKeys(new List<string>(new string[] { EditorVm.Key(selNode.Rec, selNode.Path) }), selNode.PathText, Fmt.Raw(selNode.Field.Vanilla, selNode.Field.Kind));
        }, delegate { return SelChanged; });
      }
    }
    string selNote;
    public string SelNote { get { return selNote; } }
    public bool HasSelNote { get { return selNote != null; } }
    /// <summary>
    /// Receives results of edits started from the raw tree. `FieldError(null)` means the edit
    /// succeeded, so the input is reloaded from the node's new default.
    /// </summary>
    sealed class SelSink : IFieldSink {
      readonly CardVm c;
      public SelSink(CardVm c) { this.c = c; }
      public void FieldError(string text) {
        c.selError = text; c.selNote = null;
        if (text == null && c.selNode != null) c.selInput = c.selNode.InputDefault();
        c.RaiseSel(); c.Ed.Main.RaiseBottom();
      }
      /// <summary>
      /// A note replaces any earlier one but leaves the error as it is.
      /// </summary>
      public void FieldNote(string text) { c.selNote = text; c.RaiseSel(); }
    }
    /// <summary>
    /// Weapon with two same-name inheritors gives "ui.note.inheritors.same"; an npc with none gives
    /// "ui.note.inheritors.record".
    /// </summary>
    public static string InheritorsKey(Record r, int same) {
      bool named = r.Kind == "weapon" || r.Kind == "armor" || r.Kind == "item";
      return "ui.note.inheritors" + (same > 0 ? ".same" : "") + (named ? "" : ".record");
    }
    public ICommand CompareCmd { get { return new UiCmd(delegate { OpenPicker(false); }, delegate { return Ed.Main.Dialog == null; }); } }
    public ICommand MakeLikeCmd { get { return new UiCmd(delegate { OpenPicker(true); }, delegate { return Ed.Main.Dialog == null && (Ed.P == null || !Ed.P.ReadOnly); }); } }
    void OpenPicker(bool makeLike) {
      // If a pending edit cannot be committed, the picker does not open.
      if (!Ed.CommitPending()) return;
      Log.Info("compare picker for " + Rec.Ref + (makeLike ? " (make like)" : ""));
      Ed.Main.Dialog = new ComparePickerVm(Ed, Rec, makeLike);
    }
    public bool CanCompare {
      get { return Rec.Kind == "weapon" || Rec.Kind == "armor" || Rec.Kind == "item"
            || Rec.Kind == "npc" || Rec.Kind == "trader"; }
    }
    /// <summary>
    /// Each card record becomes a section. Rows are placed per element in first-seen order, and
    /// then stats and notes are derived from the finished rows.
    /// </summary>
    public CardVm(EditorVm ed, Record r) {
      Ed = ed;
      Rec = r;
      Card = RecordCard.Build(ed.Gi, r);
      foreach (CardRecord cr in Card.Records) {
        SectionVm s = new SectionVm { Cr = cr, Main = r, Card = this };
        s.Also.AddRange(cr.SharedWith);
        // The inheritors note goes on the main record's section; the damage section of a weapon
        // gets its own note.
        if (cr.Record == r && Card.Inheritors.Count > 0) {
          int same = ed.Gi.SameNameInheritors(r, Loc.I.Lang).Count;
          s.NoteKey = InheritorsKey(r, same);
          s.NoteArgs = new object[] { Card.Inheritors.Count, same };
        } else if (cr.Role == "damage" && r.Kind == "weapon") s.NoteKey = "ui.section.damage.note";

        Dictionary<string, string> fe = ParentValues(cr.Record);
        List<FieldRowVm> rows = new List<FieldRowVm>();
        var order = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (CardField f in Card.Fields) {
          if (f.Record != cr.Record) continue;
          // Shadowed fields are always tracked for `SyncShadows`. A hidden one is skipped here,
          // but a shown one still claims its element's order slot.
          if (f.Shadowed) {
            FieldRowVm sh = new FieldRowVm(this, f, cr, fe, s);
            shadows.Add(sh);
            if (!sh.ShowShadow) continue;
            rows.Add(sh);
            if (!order.ContainsKey(f.Element ?? "")) order[f.Element ?? ""] = order.Count;
            continue;
          }
          string el = f.Element ?? "";
          // Each element name, with null as "", gets the index of its first appearance.
          if (!order.ContainsKey(el)) order[el] = order.Count;
          rows.Add(new FieldRowVm(this, f, cr, fe, s));
        }
        var ordered = new List<KeyValuePair<int, FieldRowVm>>();
        for (int i = 0; i < rows.Count; i++)
          ordered.Add(new KeyValuePair<int, FieldRowVm>(order[rows[i].F.Element ?? ""] * 100000 + i, rows[i]));
        ordered.Sort(delegate(KeyValuePair<int, FieldRowVm> x, KeyValuePair<int, FieldRowVm> y) { return x.Key.CompareTo(y.Key); });
        foreach (var p in ordered) s.Fields.Add(p.Value);
        s.BuildLines();
        // Sections with no rows are dropped. `sc` gives the jump delegate its own reference, and
        // the automation id uses the count after the add, so the first jump is "Jump1".
        if (s.Fields.Count > 0) { Sections.Add(s); SectionVm sc = s; Jumps.Add(new ActionVm("ui.role." + cr.Role, delegate { Ed.RequestScroll(sc); }, "Jump" + Sections.Count, null)); }
        if (cr.Record != r) {
          // A linked trader, reached through a trader or npc-prototype role, gets an open link.
          if ((cr.Role == "trader" || cr.Role == "npc-prototype") && cr.Record.Kind == "trader") {
            Record tr = cr.Record;
            Links.Add(new ActionVm("ui.card.opentrader", delegate { Ed.Open(tr); }, "JumpTrader"));
          }
        }
      }
      if (r.Kind == "trader") {
        foreach (Record npc in ed.Gi.LinkedFrom(r)) {
          // The cap of four counts every link already added, including trader links from the
          // sections.
          if (npc.Group != "ObjPrototypes" || npc.Kind != "npc" || npc.Hidden || Links.Count >= 4) continue;
          Record np = npc;
          Links.Add(new ActionVm("ui.card.opennpc", delegate { Ed.Open(np); }, "JumpNpc", null, new Func<string>(delegate { return Labels.Display(np); })));
        }
      }
      // Definitions with a positive stat rank for the card kind, in rank order; each takes the
      // first editable, non-shadowed row with its id, up to four stats.
      foreach (FieldDef d in FieldCatalog.All().Where(x => x.StatFor(Card.Kind) > 0).OrderBy(x => x.StatFor(Card.Kind))) {
        FieldRowVm s = AllRows().FirstOrDefault(x => x.F.Def != null && x.F.Def.Id == d.Id && x.F.Editable && !x.F.Shadowed);
        if (s != null && Stats.Count < 4) Stats.Add(new StatVm { Row = s, Card = this });
      }
      Record ancestor = ed.Gi.SameNameAncestor(r, Loc.I.Lang);
      if (ancestor != null) {
        Record target = ancestor;
        // The arguments are delegates so the role and name are evaluated again when the note's
        // text is raised after a language change.
        Notes.Add(new NoteVm { Kind = "info", TextKey = "ui.note.copy", Args = new object[] {
          new Func<string>(delegate { return Labels.Role(ed.Gi, r, target); }), new Func<string>(delegate { return Labels.Display(target); }) } });
        Links.Add(new ActionVm("ui.card.openparent", delegate { Ed.Open(target); }, "JumpParent"));
      }
      if (r.Sid != null && r.Sid != r.Key)
        Notes.Add(new NoteVm { Kind = "caution", TextKey = "ui.note.rootkey", Args = new object[] { r.Key, r.Sid }, TechOnly = true });
      List<Record> copies = ed.Gi.Copies(r.Group, r.Key);
      // With more than one copy across layers, the note lists their layer tags. It turns into a
      // caution if any copy's hash differs from this record's.
      if (copies.Count > 1) {
        List<string> tags = new List<string>();
        bool differ = false;
        foreach (Record c in copies) {
          tags.Add(c.Layer == "base" ? Loc.Get("ui.layer.base") : Labels.LayerTag(c.Layer));
          differ = differ || c.Hash != r.Hash;
        }
        Notes.Add(new NoteVm { Kind = differ ? "caution" : "layers", TextKey = differ ? "ui.note.copies.differ" : "ui.note.copies",
          Args = new object[] { string.Join(", ", tags.ToArray()) } });
      }
      GateView gv = ed.Gi.GateView;
      // At most one of the dlc and edition notes is added.
      if (r.Layer == "dlc1" && gv.FamilyTagged("dlc1"))
        Notes.Add(new NoteVm { Kind = "flask", TextKey = "ui.note.dlc" });
      else if (Packs.IsEdition(r.Layer) && gv.FamilyTagged("edition"))
        Notes.Add(new NoteVm { Kind = "flask", TextKey = "ui.note.edition" });
      // The note quotes the lock test of the first locked row, or "?" when it has none.
      if (AllRows().Any(x => x.F.Gate != null && x.F.Gate.Locked))
        Notes.Add(new NoteVm { Kind = "bad", TextKey = "gate.locked.note",
          Args = new object[] { AllRows().First(x => x.F.Gate != null && x.F.Gate.Locked).F.Gate.LockTest ?? "?",
            ed.Gi.ProjectVersion ?? "?" } });
      // This fallback avoids a second inheritors note when a section already carries one.
      if (Card.Inheritors.Count > 0 && !Sections.Any(x => x.HasNote)) {
        int same = ed.Gi.SameNameInheritors(r, Loc.I.Lang).Count;
        Notes.Add(new NoteVm { Kind = "layers", TextKey = InheritorsKey(r, same), Args = new object[] { Card.Inheritors.Count, same } });
      }
      if (Sections.Count == 0) Notes.Add(new NoteVm { Kind = "info", TextKey = "ui.note.nofields" });
      string klass = ed.Gi.ClassOf(r);
      if (klass == "medicine" || klass == "food" || klass == "artifact" || klass == "consumable")
        Notes.Add(new NoteVm { Kind = "info", TextKey = "ui.note.effects" });
      if (r.Kind == "npc") Notes.Add(new NoteVm { Kind = "info", TextKey = "ui.note.npc" });
      if (r.Kind == "armor" && Magazines.Inherited(ed.Gi, r, "ProtectionNPC") != null && AllRows().Any(x => x.F.Def != null && x.F.Def.Id.StartsWith("armor.protection.", StringComparison.Ordinal)))
        Notes.Add(new NoteVm { Kind = "info", TextKey = "ui.note.armor.npc" });
      if (r.Kind == "trader" && gv.FamilyTagged("trader.stock"))
        Notes.Add(new NoteVm { Kind = "flask", TextKey = "ui.note.stock" });
    }
    /// <summary>
    /// Lazy and live: it reads the sections' current `Fields`, so a section's fields must not
    /// change while a caller is iterating.
    /// </summary>
    public IEnumerable<FieldRowVm> AllRows() {
      foreach (SectionVm s in Sections) foreach (FieldRowVm f in s.Fields) yield return f;
    }
    Dictionary<string, string> ParentValues(Record r) {
      Dictionary<string, string> outp = new Dictionary<string, string>(StringComparer.Ordinal);
      if (r.ParentId < 0) return outp;
      Record par = Ed.Gi.Records[r.ParentId];
      if (par.Group != r.Group) return outp;
      CfgNode parsed = Ed.Gi.Tree(par);
      if (parsed != null) Flatten(parsed, "", outp);
      outp["@parent"] = par.Key;
      return outp;
    }
    /// <summary>
    /// A node with null `Kids` is a leaf. Tree A{B=1, C{D=2}} flattens to "A/B"=1 and "A/C/D"=2. A
    /// child with an empty, non-null `Kids` list adds no entry.
    /// </summary>
    public static void Flatten(CfgNode n, string pre, Dictionary<string, string> into) {
      if (n.Kids == null) return;
      foreach (CfgNode c in n.Kids) {
        string p = pre.Length == 0 ? c.Name : pre + "/" + c.Name;
        if (c.Kids == null) into[p] = c.Value; else Flatten(c, p, into);
      }
    }
    public ObservableCollection<SectionVm> SectionList { get { return Sections; } }
    public ObservableCollection<NoteVm> NoteList {
      // Outside technical mode a new filtered collection is built on every read, which is why
      // `Relocalize` raises "NoteList".
      get { if (Ed.Main.Technical) return Notes;
        ObservableCollection<NoteVm> v = new ObservableCollection<NoteVm>();
        foreach (NoteVm n in Notes) if (!n.TechOnly) v.Add(n);
        return v; }
    }
    public ObservableCollection<TreeNodeVm> RawList { get { return Raw; } }
    public ObservableCollection<ActionVm> JumpList { get { return Jumps; } }
    public ObservableCollection<ActionVm> LinkList { get { return Links; } }
    public ObservableCollection<StatVm> StatList { get { return Stats; } }
    /// <summary>
    /// A single section needs no jump row, so at least two jumps are required.
    /// </summary>
    public bool HasJumps { get { return Jumps.Count > 1; } }
    public bool HasLinks { get { return Links.Count > 0; } }
    public bool HasStats { get { return Stats.Count >= 2; } }
    public void Relocalize() {
      // Drops the cached description and offer so the next reads rebuild them in the new language.
      ResetR2();
      RaiseAll(); Raise("NoteList");
      foreach (NoteVm n in Notes) n.RaiseAll();
      foreach (ActionVm a in Jumps) a.RaiseAll();
      foreach (ActionVm a in Links) a.RaiseAll();
      foreach (StatVm s in Stats) s.RaiseAll();
      foreach (SectionVm s in Sections) { s.RaiseAll(); foreach (FieldRowVm f in s.Fields) f.Relocalize(); foreach (StockLineVm l in s.Lines) l.RaiseAll(); }
      // Tree nodes are refreshed only if the raw tree was ever built.
      if (rawAll != null) foreach (TreeNodeVm n in rawAll) n.RefreshDeep();
    }
    void ResetR2() {
      descLoaded = false;
      desc = null;
      if (inGame != null) inGame.Relocalize();
      offerMade = false;
    }
    void RefreshR2() {
      // Only the offer is reset; the in-game block is rebuilt in place rather than recreated.
      offerMade = false;
      if (inGame != null) inGame.Rebuild();
      Raise("Offer");
    }
    DescText desc;
    bool descLoaded;
    bool descPending;
    /// <summary>
    /// The first read loads the description; later reads use the cached value until `ResetR2` or
    /// the async continuation clears `descLoaded`.
    /// </summary>
    DescText Desc { get { if (!descLoaded) LoadDesc(); return desc; } }
    void LoadDesc() {
      GameIndex gi = Ed.Gi;
      if (gi == null) { descLoaded = true; return; }
      // Once descriptions are ready or known to be unavailable, the lookup runs synchronously. Any
      // exception is logged and treated as no description.
      if (Descriptions.Ready(gi) || Descriptions.Unavailable(gi)) {
        descLoaded = true;
        try { desc = Descriptions.For(gi, Rec, Loc.I.Lang); }
        catch (Exception e) { Log.Warn("description: " + e.Message); desc = null; }
        return;
      }
      // Otherwise one background load is started. With no WPF application, nothing starts and the
      // value stays unloaded.
      if (descPending || Application.Current == null) return;
      descPending = true;
      Descriptions.EnsureAsync(gi).ContinueWith(delegate {
        // The continuation runs on the UI context, clears the flags and raises the description
        // properties, so the next read of `Desc` loads it synchronously.
        descPending = false; descLoaded = false; RaiseDesc();
      }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
    }
    public void RaiseDesc() {
      RaiseMany("Description", "HasDescription", "DescFallback", "DescLangTag",
        "DescriptionKey", "DescMaxHeight", "DescToggleText", "ShowDescToggle", "DescAutomation");
    }
    public string Description { get { return Desc == null ? null : Desc.Text; } }
    public static bool HideGameText;
    public bool HasDescription { get { return !HideGameText && Desc != null && !string.IsNullOrEmpty(Desc.Text); } }
    public bool DescFallback { get { return Desc != null && Desc.IsFallback; } }
    /// <summary>
    /// Descriptions in "uk" are tagged "UA"; every other language is tagged "EN".
    /// </summary>
    public string DescLangTag { get { return Desc == null ? null : Desc.Lang == "uk" ? "UA" : "EN"; } }
    public string DescFallbackTip { get { return Loc.Get("desc.fallback.tip"); } }
    public string DescriptionKey { get { return Desc == null || !Ed.Main.Technical ? null : Desc.Key; } }
    public string DescAutomation { get { return Desc == null ? null : Loc.Get("desc.automation") + ": " + Desc.Text; } }
    bool descOpen;
    bool descLong;
    public bool DescOpen { get { return descOpen; } set { if (Set(ref descOpen, value, "DescOpen")) RaiseMany("DescMaxHeight", "DescToggleText"); } }
    public bool DescLong { get { return descLong; } set { if (Set(ref descLong, value, "DescLong")) Raise("ShowDescToggle"); } }
    public bool ShowDescToggle { get { return descLong || descOpen; } }
    /// <summary>
    /// Collapsed height is three lines of base size 19 at the current text scale, plus one;
    /// expanded has no limit.
    /// </summary>
    public double DescMaxHeight { get { return descOpen ? double.PositiveInfinity : TextScaleMath.Size(19, TextScale.Current) * 3 + 1; } }
    public string DescToggleText { get { return Loc.Get(descOpen ? "desc.less" : "desc.more"); } }
    public ICommand DescToggleCmd { get { return new UiCmd(delegate { DescOpen = !DescOpen; }); } }
    InGameVm inGame;
    bool inGameMade;
    public bool IsLabelled { get { return Labels.IsLabelled(Rec); } }
    public string LabelTip { get { return Labels.LabelTip(Rec); } }
    public bool CanLabel { get { return RecordLabels.Labelable(Rec); } }
    public bool ShowLabelButton { get { return CanLabel && !IsLabelled; } }
    public string LabelMenuText { get { return Loc.Get(IsLabelled ? "labels.menu.edit" : "labels.menu.add"); } }
    public ICommand LabelCmd { get { return new UiCmd(delegate { Ed.Main.Dialog = new LabelNameVm(Ed.Main, Rec); },
        delegate { return CanLabel && Ed.Main.Dialog == null; }); } }
    public void RaiseLabels() { RaiseMany("Title", "Other", "HasOther", "IsLabelled", "LabelTip", "ShowLabelButton", "LabelMenuText"); }
    public InGameVm InGame {
      get {
        // Built once. Only item-prototype weapons, armor and items qualify, and a block with
        // nothing to show, or one whose constructor throws, is stored as null.
        if (!inGameMade) { inGameMade = true;
          if (Rec.Group == "ItemPrototypes" && (Rec.Kind == "weapon" || Rec.Kind == "armor" || Rec.Kind == "item")) {
            try { InGameVm v = new InGameVm(this, Rec); inGame = v.Shown ? v : null; }
            catch (Exception e) { Log.Warn("in-game block: " + e.Message); inGame = null; } } }
        return inGame;
      }
    }
    public bool HasInGame { get { return InGame != null; } }
    BarOfferVm offer;
    bool offerMade;
    public BarOfferVm Offer {
      get {
        // Computed until reset by `RefreshR2` or `ResetR2`. Only weapons with an open project and
        // a settings record get an offer.
        if (!offerMade) { offerMade = true; offer = null;
          if (Rec.Kind == "weapon" && Ed.P != null) {
            Record s = ZoneModStudio.Core.Present.InGame.SettingsOf(Ed.Gi, Rec);
            BarOffer o = s == null ? null : ZoneModStudio.Core.Present.InGame.OfferFor(Ed.Gi, Ed.P, s);
            offer = o == null ? null : new BarOfferVm { Offer = o, Card = this }; } }
        return offer;
      }
    }
    /// <summary>
    /// Bars stack only in compact mode at text scale 1.25 or above.
    /// </summary>
    public bool BarStacked { get { return Compact && TextScale.Current >= 1.25; } }
    /// <summary>
    /// Plotting needs a weapon, armor or item kind with at least two plottable fields.
    /// </summary>
    public bool CanPlot { get { return (Rec.Kind == "weapon" || Rec.Kind == "armor" || Rec.Kind == "item") && ClassPlot.Fields(Rec.Kind).Count >= 2; } }
    public ICommand PlotCmd { get { return new UiCmd(delegate { Ed.Main.Dialog = new PlotVm(Ed.Main, Rec, null); }, delegate { return CanPlot && Ed.Main.Dialog == null; }); } }
  }
}
