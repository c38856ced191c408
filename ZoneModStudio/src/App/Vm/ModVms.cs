/*
 * View models and helpers for the installed-mod dialog, the shortcut list, the busy window and
 * inline banners. CheckLines turns the project's recorded edits into grouped risk-check lines, a
 * note about copied records that still hold vanilla values, and a check for Zone Cheats files.
 * InstalledVm pulls all three into its Lines and Notes when it is constructed and again on every
 * relocalize. Display text is looked up through Loc when a property is read, so a language switch
 * only needs properties re-raised or lists rebuilt.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Safety;

namespace ZoneModStudio.App.Vm {
  // one risk-check line: where, and the field names there
  public sealed class CheckLineVm : Bindable {
    public string Where { get; set; }
    public string Fields { get; set; }
    /// <summary>
    /// Fields come first, so a line reads like "weight, cost — check text".
    /// </summary>
    public string Text { get { return Fields + " — " + Where; } }
  }

  public static class CheckLines {
    // preset card and Mods both show the same edit-risk lines
    public static List<CheckLineVm> For(Project p) {
      // The line order follows the order in which each check text first appears among the edits,
      // independent of dictionary order.
      var order = new List<string>();
      var fieldsOf = new Dictionary<string, List<string>>(System.StringComparer.Ordinal);
      if (p == null) return new List<CheckLineVm>();
      foreach (var e in p.Edits) {
        var fd = FieldOf(e);
        // An edit with no catalog field, or a field with no check text in the current language,
        // goes under the generic check text. A field with no catalog entry is shown by its raw
        // path text.
        var where = fd == null
          ? Loc.Get("ui.check.generic")
          : (fd.Check(Loc.I.Lang) ?? Loc.Get("ui.check.generic"));
        var field = fd == null ? e.PathText : fd.Label(Loc.I.Lang);
        List<string> lst;
        if (!fieldsOf.TryGetValue(where, out lst)) {
          lst = new List<string>(); fieldsOf[where] = lst; order.Add(where);
        }
        // Repeated fields collapse. For edits weight→X, cost→X, weight→X, the result is the single
        // line "weight, cost — X".
        if (!lst.Contains(field)) lst.Add(field);
      }
      var lines = new List<CheckLineVm>();
      foreach (var where in order)
        lines.Add(new CheckLineVm { Where = where, Fields = string.Join(", ", fieldsOf[where].ToArray()) });
      return lines;
    }
    // copies that still carry the vanilla value: descendants of an
    // edited record in the same group, minus the ones carrying the
    // edit explicitly
    public static string UnchangedCopies(Project p, GameIndex gi) {
      // Returns null when there is nothing to report, so callers add no note.
      if (p == null || gi == null) return null;
      var edited = new HashSet<string>(System.StringComparer.Ordinal);
      // Keys include the path, so a descendant is skipped only when that same path is edited on
      // it. Edits on other paths of that descendant do not exempt it.
      foreach (var e in p.Edits) edited.Add(e.Key); // pack|bin|key|path
      // Ids are added only when a record is counted, so a record matching under several edits is
      // counted once.
      var seen = new HashSet<int>();
      var order = new List<string>();     // name|role, first seen first
      var counts = new Dictionary<string, int>(System.StringComparer.Ordinal); // per pair
      var names = new Dictionary<string, string[]>(System.StringComparer.Ordinal);
      int total = 0, looked = 0;
      foreach (var e in p.Edits) {
        var o = e.Raw.Obj("origin");
        if (o != null && o.Str("type") == "inheritor") continue; // unedited-by-design
        // Once more than 200 edits have been looked at, the remaining non-inheritor edits are
        // skipped, which caps the descendant walks.
        if (++looked > 200) continue; // report stays instant
        var root = gi.Get(e.Layer, e.Group, e.Root);
        if (root == null) continue;
        foreach (var r in gi.Descendants(root)) {
          // Descendants are counted only within the root's own group.
          if (r.Group != root.Group || seen.Contains(r.Id)) continue;
          if (edited.Contains(r.Pack + "|" + r.Bin + "|" + r.Key + "|" + e.PathText)) continue;
          var tree = gi.Tree(r);
          var node = tree == null ? null : tree.Find(e.Path);
          // A record is skipped when the path is missing there, when it points at a container
          // node, or when its value differs from the edit's vanilla value.
          if (node == null || node.Kids != null || node.Value != e.Vanilla) continue;
          seen.Add(r.Id); total++;
          // This name feeds only the role lookup; the displayed name comes from the record itself.
          var name = gi.SameNameAncestor(r, Loc.I.Lang) ?? root;
          var name2 = Labels.Quoted(Labels.Display(r));
          var role = Labels.Role(gi, r, name);
          // Records are counted per display name and role pair, so same-named copies in the same
          // role add up.
          var key = name2 + "|" + role;
          int c;
          if (counts.TryGetValue(key, out c)) counts[key] = c + 1;
          else { counts[key] = 1; order.Add(key); names[key] = new[] { name2, role }; }
        }
      }
      if (total == 0) return null;
      var listed = new List<string>();
      int shown = 0;
      // Only the first three pairs are spelled out, and a count is appended only above one. With
      // pairs A(2), B(1), C(1), D(3), total is 7 and shown is 4. The result lists A with its
      // count, then B and C, plus a "more" remark for 3.
      foreach (var key in order.Take(3)) {
        var p2 = names[key];
        listed.Add(p2[0] + " (" + p2[1] + (counts[key] > 1 ? ", " + Fmt.Count(counts[key]) : "") + ")");
        shown += counts[key];
      }
      var s = string.Join(", ", listed.ToArray());
      return total > shown ? s + " " + Loc.F("ui.inherit.more", total - shown) : s;
    }
    // zone cheats in the mods folder or in game files change what
    // every edited value shows, and a clean install can undo an
    // edit that looks applied
    public static readonly string[] ZoneCheatsFields = {
      "item.weight", "item.cost", "weapon.magazine", "trader.buy",
      "trader.sell", "stock.min", "stock.max", "stock.chance",
    };
    /// <summary>
    /// Looks for "ZoneCheats*" in the mods folder first, then "ZoneCheats*.addon*" under
    /// Stalker2/Binaries/Win64. An empty root or any exception during the lookup gives false.
    /// </summary>
    public static bool ZoneCheatsPresent(string gameRoot) {
      if (string.IsNullOrEmpty(gameRoot)) return false;
      try {
        var mods = GameWriteGate.ModsDir(gameRoot);
        if (System.IO.Directory.Exists(mods)
            && System.IO.Directory.GetFiles(mods, "ZoneCheats*").Length > 0) return true;
        var win64 = System.IO.Path.Combine(gameRoot, "Stalker2", "Binaries", "Win64");
        return System.IO.Directory.Exists(win64)
          && System.IO.Directory.GetFiles(win64, "ZoneCheats*.addon*").Length > 0;
      } catch (System.Exception) { return false; }
    }
    // the notice belongs under lists that feature items, gear,
    // traders or stock, not under lists out of the cheats' reach
    public static bool ZoneCheatsMatters(Project p, string gameRoot) {
      // The folders are checked only after at least one edit maps to a catalog field listed in
      // ZoneCheatsFields, because && short-circuits.
      if (p == null) return false;
      var any = false;
      foreach (var e in p.Edits) {
        var fd = FieldOf(e);
        if (fd != null && System.Array.IndexOf(ZoneCheatsFields, fd.Id) >= 0) any = true;
      }
      return any && ZoneCheatsPresent(gameRoot);
    }
    // the catalog line for a recorded edit: fieldId first (exact
    // two-path fields), then the generic path, else null
    public static FieldDef FieldOf(EditEntry e) {
      // A stored fieldId wins over the path lookup, and a fieldId unknown to the catalog falls
      // back to the path.
      var fid = e.Raw.Str("fieldId");
      var fd = fid == null ? null : FieldCatalog.Get(fid, e.Group);
      return fd ?? FieldCatalog.ByPath(e.Group, e.Path);
    }
  }

  // one installed-mod entry
  public sealed class InstalledVm : Bindable, IRelocalize {
    private readonly MainVm main;
    public string ModTitle;
    public string ModName;
    public int Changes;
    public string Leftovers;
    public ObservableCollection<CheckLineVm> LineList { get { return Lines; } }
    public readonly ObservableCollection<CheckLineVm> Lines = new ObservableCollection<CheckLineVm>();
    public ObservableCollection<NoteVm> NoteList { get { return Notes; } }
    public readonly ObservableCollection<NoteVm> Notes = new ObservableCollection<NoteVm>();
    public bool HasNotes { get { return Notes.Count > 0; } }
    /// <summary>
    /// Rebuilds both lists from main.S each time, so it reflects the current project and index
    /// rather than a snapshot.
    /// </summary>
    public void Reload() {
      Lines.Clear();
      foreach (var l in CheckLines.For(main.S.Project)) Lines.Add(l);
      Notes.Clear();
      var copies = CheckLines.UnchangedCopies(main.S.Project, main.S.Index);
      if (copies != null) {
        Notes.Add(new NoteVm { Kind = "layers", TextKey = "ui.installed.copies", Args = new object[]{copies} });
      }
      // warn when the mods folder or the game files carry Zone
      // Cheats at all
      if (CheckLines.ZoneCheatsMatters(main.S.Project, main.S.InstallRoot))
        Notes.Add(new NoteVm { Kind = "caution", TextKey = "ui.installed.zonecheats" });
    }
    public bool CanCheck { get { return ModName != null; } }
    public ICommand CheckCmd {
      get {
        // The command stays disabled without a mod name, matching CanCheck.
        return new Cmd(() => main.OpenWizard(ModName),
          () => ModName != null);
      }
    }
    /// <summary>
    /// Reload runs in the constructor, so main.S.Project, Index and InstallRoot must already be
    /// readable here.
    /// </summary>
    public InstalledVm(MainVm m) { main = m; Reload(); }
    public bool Updated;
    public bool Queued;
    public string Title { get { return Loc.Get(Updated ? "ui.installed.title.updated" : "ui.installed.title"); } }
    // the committed mod nudges a restart back toward clean saves
    public string Restart { get { return Loc.Get("ui.installed.restart"); } }
    public string SaveTip { get { return Loc.Get("ui.installed.save"); } }
    public string Unverified { get { return Loc.Get("ui.installed.unverified"); } }
    /// <summary>
    /// Joins the unverified text and the save tip on two lines under the restart text.
    /// </summary>
    public string RestartSub { get { return Unverified + "\n" + SaveTip; } }
    public string QueuedText { get { return Queued ? Loc.Get("ui.installed.queued") : null; } }
    public bool HasQueued { get { return Queued; } }
    public string Sub {
      get {
        return Loc.F("ui.installed.sub", ModTitle, Fmt.Changes(Changes));
      }
    }
    public bool HasLeftovers { get { return !string.IsNullOrEmpty(Leftovers); } }
    public string LeftoversText {
      get { return HasLeftovers ? Loc.F("ui.installed.oldname", Leftovers) : null; }
    }
    public ICommand ModsCmd {
      // The dialog is cleared before navigating, so the Mods page is not shown under this card.
      get { return new Cmd(() => { main.Dialog = null; main.GoMods(); }); }
    }
    public ICommand OkCmd {
      get { return new Cmd(() => { main.Dialog = null; }); }
    }
    /// <summary>
    /// The lines and notes hold text resolved in the old language, so they are rebuilt before every
    /// property is re-raised.
    /// </summary>
    public void Relocalize() {
      Reload();
      RaiseAll();
    }
  }

  // keyboard shortcuts
  public sealed class KeyRowVm : Bindable {
    public string[] Caps;
    public string ActionKey;
    public string[] CapList { get { return Caps; } }
    public string Action { get { return Loc.Get(ActionKey); } }
  }
  public sealed class KeysVm : Bindable, IRelocalize, IFocusFirst {
    private readonly MainVm main;
    public readonly ObservableCollection<KeyRowVm> Rows = new ObservableCollection<KeyRowVm>();
    public ObservableCollection<KeyRowVm> RowList { get { return Rows; } }
    /// <summary>
    /// The name of the control that gets focus when the dialog opens.
    /// </summary>
    public string FocusId { get { return "KeysClose"; } }
    /// <summary>
    /// Each row pairs a localization key with the key caps shown in order.
    /// </summary>
    void Add(string key, params string[] caps) {
      Rows.Add(new KeyRowVm { ActionKey = key, Caps = caps });
    }
    public KeysVm(MainVm m) {
      main = m;
      Add("ui.keys.find", "Ctrl", "F");
      Add("ui.keys.results", "↓", "Enter");
      Add("ui.keys.groups", "→", "←");
      Add("ui.keys.apply", "Enter");
      Add("ui.keys.step", "↑", "↓");
      Add("ui.keys.step10", "Shift", "↑ ↓");
      // One action with three alternative inputs, each shown as its own cap.
      Add("ui.keys.relative", "×2", "/2", "−10%");
      Add("ui.keys.wheel", "Ctrl");
      Add("ui.keys.esc", "Esc");
      Add("ui.keys.back", "Alt", "←");
      Add("ui.keys.compare", "Ctrl", "Shift", "C");
      Add("ui.keys.undo", "Ctrl", "Z");
      Add("ui.keys.redo", "Ctrl", "Y");
      Add("ui.keys.history", "Ctrl", "H");
      Add("ui.keys.paste", "Ctrl", "V");
      Add("ui.keys.install", "Ctrl", "Shift", "I");
      Add("ui.keys.build", "Ctrl", "B");
      Add("ui.keys.tech", "Ctrl", "Shift", "T");
      Add("ui.keys.pages", "Ctrl", "1 2 3");
      Add("ui.keys.help", "F1");
    }
    public ICommand CloseCmd {
      get { return new Cmd(() => { main.Dialog = null; }); }
    }
    /// <summary>
    /// Rows resolve Action at read time, so re-raising them is enough; the cap labels are fixed
    /// text.
    /// </summary>
    public void Relocalize() {
      foreach (var r in Rows) r.RaiseAll();
    }
  }

  // busy window
  public sealed class BusyVm : Bindable {
    private readonly string key;
    public BusyVm(string key) { this.key = key; }
    /// <summary>
    /// The key is fixed at construction; the text is resolved each time it is read.
    /// </summary>
    public string Text { get { return Loc.Get(key); } }
  }

  // an inline banner
  public sealed class BannerVm : Bindable {
    public string Id; public string Kind = "info";
    public string TextKey; public object[] TextArgs;
    public string SubKey; public object[] SubArgs;
    /// <summary>
    /// TextArgs picks between the plain and the formatted lookup, and the same pattern applies to
    /// Sub.
    /// </summary>
    public string Text {
      get { return TextArgs == null ? Loc.Get(TextKey) : Loc.F(TextKey, TextArgs); }
    }
    public string Sub {
      get {
        if (SubKey == null) return null;
        return SubArgs == null ? Loc.Get(SubKey) : Loc.F(SubKey, SubArgs);
      }
    }
    public bool HasSub { get { return SubKey != null; } }
    public bool IsWarn { get { return Kind == "warn"; } }
    public bool IsBad { get { return Kind == "bad"; } }
    public readonly ObservableCollection<ActionVm> Actions = new ObservableCollection<ActionVm>();
    public ObservableCollection<ActionVm> ActionList { get { return Actions; } }
  }
}
