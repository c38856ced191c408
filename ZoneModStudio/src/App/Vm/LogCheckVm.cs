/*
 * Turns one read of the game's log into the lines of a dialog. These are a headline verdict for
 * one installed mod (or for the first unproven attributed mod when none is named or matched),
 * follow-up notes, the raw log lines behind the verdict and the other mounted mods. A check either
 * reads the log when built or is built on a result that was already read, which ReadAsync can
 * produce on a worker thread. Read and Relocalize both rebuild every list through Fill, which
 * works from the State verdict and the Focus pick and raises every property at the end. The patch
 * log view is created on first use and dropped when the log is reread.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ZoneModStudio.Core.Check;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Install;
using ZoneModStudio.Core.Text;
using ZoneModStudio.App.Ui;
namespace ZoneModStudio.App.Vm {

/// <summary>
/// Tone is one of the words Fill uses to grade a line (good, info, caution or bad), Text is the
/// sentence and Sub is an optional second line.
/// </summary>
public sealed class LogLineVm : Bindable {
  public string Tone { get; set; }
  public string Text { get; set; }
  public string Sub { get; set; }
}

// "did the mounter pick it up, when, did anything refuse it?"
public sealed class LogCheckVm : Bindable, IRelocalize, IFocusFirst {
  readonly MainVm main;
  readonly string modName;           // null = whole log
  LogCheckResult result;
  public readonly ObservableCollection<LogLineVm> Lines = new ObservableCollection<LogLineVm>();
  public readonly ObservableCollection<string> RawLines = new ObservableCollection<string>();
  public readonly ObservableCollection<string> OtherLines = new ObservableCollection<string>();
  /// <summary>
  /// Confirmation text shown after a clipboard copy; only the two copy commands set it.
  /// </summary>
  string copied;

  public LogCheckVm(MainVm m, string modName) {
    main = m; this.modName = modName; Read();
  }
  // already looked at -- do not read the log again (someone can have it open)
  public LogCheckVm(MainVm m, string modName, LogCheckResult known) {
    main = m; this.modName = modName; result = known; Fill();
  }

  public string FocusId { get { return "LogClose"; } }

  public LogCheckResult Result { get { return result; } }

  /// <summary>Reads the game's log off the window's thread, for a check opened on what was read.</summary>
  public static Task<LogCheckResult> ReadAsync(MainVm m) {
    return Task.Run(() => InstalledMods.ReadLog(m));
  }

  public void Read() {
    result = InstalledMods.ReadLog(main);
    patch = null;   // the log has moved on
    Fill();
  }

  public static string When(DateTime? utc) {
    // A missing time shows as a question mark; a present one is taken as UTC and shown in local
    // time.
    return utc.HasValue ? Fmt.When(utc.Value.ToLocalTime()) : "?";
  }

  LogModResult Focus() {
    if (result == null) return null;
    // The mod is matched by the pak file recorded at install. If there is no name, no installed
    // record or no match, the first result mod whose Proof is false stands in.
    var mod = modName == null ? null : InstalledMods.Mod(main, modName);
    var pak = mod == null ? null : mod.Str("pakFile");
    var m = pak == null ? null : result.Mod(pak);
    if (m == null) m = result.Mods.FirstOrDefault(x => !x.Proof);   // any attribution at all
    return m;
  }

  public string State {
    get {
      if (result == null) return null;
      // Read-level states such as missing, locked or toolarge pass through unchanged; only ok and
      // nopaklines go on to a per-mod verdict.
      if (result.State != "ok" && result.State != "nopaklines") return result.State;
      var m = Focus();
      // With no mod to focus on, nopaklines stays as it is and ok becomes nomods.
      if (m == null) return result.State == "nopaklines" ? "nopaklines" : "nomods";
      // an order answer beats a mount answer: an older load decides nothing now
      if (m.OlderThanInstall) return "older";
      // Removal only outranks a status other than mounted, so a mod that was removed but is still
      // seen mounted reports mounted.
      if (m.RemovedBefore && m.Status != "mounted") return "removed";
      return m.Status;
    }
  }

  void Fill() {
    // All three lists are cleared first, so a reread or relocalize replaces the previous lines
    // instead of adding to them.
    Lines.Clear(); RawLines.Clear(); OtherLines.Clear();
    var state = State;
    var m = Focus();
    var title = m == null ? "" : Labels.Quoted(m.Title ?? m.PakFile);

    var mod = modName == null ? null : InstalledMods.Mod(main, modName);
    var installed = mod == null ? null : MainVm.ParseUtc(mod.Str("installedUtc"));
    // Each state maps to exactly one headline. Any non-null state not named in this chain falls
    // through to the final not-mounted line, and a null state adds no headline.
    if (state == "missing")
      Lines.Add(new LogLineVm { Tone = "caution", Text = Loc.Get("logcheck.missing"),
        Sub = Loc.Get("logcheck.missing.sub") });
    else if (state == "locked")
      Lines.Add(new LogLineVm { Tone = "caution", Text = Loc.Get("logcheck.locked") });
    else if (state == "toolarge")
      Lines.Add(new LogLineVm { Tone = "caution", Text = Loc.Get("logcheck.toolarge") });
    else if (state == "notalog" || state == "empty")
      Lines.Add(new LogLineVm { Tone = "caution", Text = Loc.Get("logcheck.notalog") });
    else if (state == "othergame")
      Lines.Add(new LogLineVm { Tone = "caution", Text = Loc.Get("logcheck.othergame") });
    else if (state == "nopaklines")
      Lines.Add(new LogLineVm { Tone = "caution", Text = Loc.Get("logcheck.nopaklines") });
    else if (state == "nomods")
      Lines.Add(new LogLineVm { Tone = "info", Text = Loc.Get("logcheck.nomods") });
    else if (state == "older")
      Lines.Add(new LogLineVm { Tone = "caution",
        Text = Loc.F("logcheck.older", When(result.SessionStartUtc), When(installed)),
        Sub = Loc.Get("logcheck.older.sub") });
    else if (state == "mounted") {
      // The sub line takes the open or closed session form depending on whether the log recorded
      // an end time; an unknown install time shows as a question mark.
      Lines.Add(new LogLineVm { Tone = "good",
        Text = Loc.F(m.Proof ? "logcheck.mounted.proof" : "logcheck.mounted", title),
        Sub = Loc.F(result.SessionEndUtc == null ? "logcheck.session.open" : "logcheck.session.closed",
            When(result.SessionStartUtc), !installed.HasValue ? "?" : When(installed),
            result.SessionEndUtc == null ? "" : When(result.SessionEndUtc)) });
      Lines.Add(new LogLineVm { Tone = "info", Text = Loc.Get("logcheck.provesonly") });
    }
    else if (state == "foundnotmounted")
      Lines.Add(new LogLineVm { Tone = "caution", Text = Loc.F("logcheck.found", title),
        Sub = m == null || m.Notes.Count == 0 ? null
          : string.Join("\n", m.Notes.Where(n => !n.StartsWith("renamed:", StringComparison.Ordinal)).ToArray()) });
    else if (state == "oddmount" || state == "elsewhere")
      Lines.Add(new LogLineVm { Tone = "caution", Text = Loc.F("logcheck." + state, title) });
    else if (state == "removed")
      Lines.Add(new LogLineVm { Tone = "info",
        Text = Loc.F("logcheck.removed", title, When(m.RemovedUtc)),
        Sub = Loc.F("logcheck.removed.sub", When(result.SessionStartUtc)) });
    else if (state != null)
      Lines.Add(new LogLineVm { Tone = "bad", Text = Loc.F("logcheck.notmounted", When(result.SessionStartUtc), title),
        Sub = Loc.Get("logcheck.notmounted.steps") });

    // Notes become separate lines only for a mounted verdict. A note starting with renamed:
    // becomes a rename line with its 8-character prefix cut off, and every other note is shown as
    // a problem. For foundnotmounted, the non-rename notes already went into the headline's Sub.
    if (m != null && state == "mounted" && m.Notes.Count > 0)
      foreach (var n in m.Notes)
        if (n.StartsWith("renamed:", StringComparison.Ordinal))
          Lines.Add(new LogLineVm { Tone = "info", Text = Loc.F("logcheck.renamed", n.Substring(8)) });
        else Lines.Add(new LogLineVm { Tone = "caution", Text = Loc.Get("logcheck.problem"), Sub = n });
    if (m != null && m.StillInGame)
      Lines.Add(new LogLineVm { Tone = "info", Text = Loc.Get("logcheck.wasingame") });
    // This is gated on the result's own ok state rather than the verdict, so nopaklines and read
    // failures never add the not-closed line.
    if (result != null && result.State == "ok" && !result.ClosedNormally)
      Lines.Add(new LogLineVm { Tone = "info", Text = Loc.Get("logcheck.notclosed") });
    if (result != null && result.SecondSession)
      Lines.Add(new LogLineVm { Tone = "info", Text = Loc.Get("logcheck.second") });

    if (m != null) foreach (var l in m.Lines) RawLines.Add(l);
    if (result != null) {
      // Other mounted mods show their title, or their pak file when there is no title. When not in
      // technical mode and a title exists, the pak file is appended after a dot.
      foreach (var other in result.Mods)
        if (!ReferenceEquals(other, m) && other.Status == "mounted")
          OtherLines.Add((other.Title ?? other.PakFile) +
              (main.Technical || other.Title == null ? "" : " · " + other.PakFile));
      foreach (var o in result.Others) OtherLines.Add(o);
    }
    // Refreshes every bound property at once, including the count headers and Has flags that
    // derive from the lists.
    RaiseAll();
  }

  public ObservableCollection<LogLineVm> LineList { get { return Lines; } }
  public ObservableCollection<string> RawList { get { return RawLines; } }
  public ObservableCollection<string> OtherList { get { return OtherLines; } }
  public bool HasRaw { get { return RawLines.Count > 0; } }

  public string IoStoreNote {
    get {
      var m = Focus();
      return m == null || !m.IoStorePair ? null : Loc.Get("logcheck.iostore");
    }
  }
  public bool HasIoStore { get { return IoStoreNote != null; } }
  public bool RawOpen { get { return main.Technical; } }   // raw evidence is for the experts
  public bool HasOthers { get { return OtherLines.Count > 0; } }
  public string RawHeader { get { return Loc.F("logcheck.lines", RawLines.Count); } }
  public string OthersHeader { get { return Loc.F("logcheck.others", OtherLines.Count); } }
  public string Title { get { return Loc.Get("logcheck.title"); } }
  public string Where { get { return Loc.Get("logcheck.where"); } }
  public string Copied {
    get { return copied; }
    set { Set(ref copied, value, "Copied"); }
  }

  public string ResultText() {
    var lines = new System.Collections.Generic.List<string> { Title };
    foreach (var l in Lines) lines.Add(l.Text + (l.Sub == null ? "" : "\n" + l.Sub));
    if (patch != null && patch.HasRows) lines.Add(patch.ResultText());
    // The copied text is the title, each line with its sub line, and the patch log's text when it
    // has rows, all passed through LogCheck.Redact and then Redactor.Clean.
    return Redactor.Clean(LogCheck.Redact(string.Join("\n", lines.ToArray())));
  }

  public ICommand CopyPathCmd { get { return new Cmd(() => {
    // Clipboard failures are swallowed, and Copied is set only after a successful SetText, so a
    // failed copy leaves the old confirmation in place.
    try { Clipboard.SetText(Loc.Get("logcheck.where.path"));
      Copied = Loc.Get("logcheck.copied.path"); } catch (Exception) {}
  }); } }
  public ICommand CopyCmd { get { return new Cmd(() => {
    try { Clipboard.SetText(ResultText()); Copied = Loc.Get("logcheck.copied"); }
    catch (Exception) {}
  }); } }
  /// <summary>
  /// A reread goes through Read, which drops the cached patch view and rebuilds every line.
  /// </summary>
  public ICommand AgainCmd { get { return new Cmd(Read); } }
  public ICommand CloseCmd { get { return new Cmd(() => { main.Dialog = null; }); } }

  public void Relocalize() { Fill(); }

  PatchLogVm patch;
  public PatchLogVm Patch { get {
    // Created on first use and kept until Read clears it; HasPatch reads Patch, so merely asking
    // for it creates the view.
    if (patch == null) patch = new PatchLogVm(main, modName);
    return patch; } }
  public bool HasPatch { get { return Patch.HasRows; } }
  /// <summary>
  /// Opens a new PatchLogVm as the main dialog, replacing this check rather than reusing the cached
  /// patch view.
  /// </summary>
  public ICommand PatchLogCmd { get { return new Cmd(() => { main.Dialog = new PatchLogVm(main, modName); }); } }
}

}
