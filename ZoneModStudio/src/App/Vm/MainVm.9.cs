/*
 * Holds the app's whole view state in one bindable model: the current page, dialog, drawer, busy
 * indicator, toasts and banners, along with the open project's install, queue, bisect and
 * linked-text state. Pages and commands read and change this object, and most setters raise change
 * notifications and call Cmd.Requery so command availability follows. A two-second dispatcher
 * timer polls whether the game runs. A mod operation started while the game runs is stored as the
 * single queued operation and resumed once the game closes and no dialog, busy state or unapplied
 * typed value blocks it. ProjectChanged and UpdateBanners are the hubs that most project work ends
 * in, and they fan out to the bisect and text-link handlers. Start shows either the welcome page
 * or, through StartFromSavedGame and EnterApp, the editor with the last project.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Build;
using ZoneModStudio.Core.Check;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Game;
using ZoneModStudio.Core.Import;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Install;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Patch;
using ZoneModStudio.Core.Proof;
using ZoneModStudio.Core.Share;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Vm
{
  /// <summary>
  /// The app's single data model: current page, dialog, busy state, side-effect
  /// messages. Every page observes this instead of owning its own state, so
  /// leaving and coming back cannot make the app forget a mod or an import.
  /// </summary>
  public sealed class MainVm : Bindable
  {
    /// <summary>
    /// The shared session: settings, game, index, open project and paths. Almost every member here
    /// reads or writes it instead of holding its own copy.
    /// </summary>
    public readonly Session S;
    public Window Owner;
    public Action FocusSearch;
    /// <summary>
    /// page is the main area's model and dialog the modal overlay on top of it. While dialog is
    /// non-null, navigation, build, install, drops and the resume of a queued operation are all
    /// held back.
    /// </summary>
    private object page, dialog;
    private BusyVm busy;
    private bool inApp;
    /// <summary>
    /// Status starts on the ready key; statusArgs stays null when a key has no arguments, so Status
    /// uses Loc.Get rather than Loc.F.
    /// </summary>
    private string statusKey = "ui.status.ready";
    private object[] statusArgs;
    public readonly ObservableCollection<BannerVm> Banners = new ObservableCollection<BannerVm>();
    private bool gameRunning;
    /// <summary>
    /// Checks every two seconds whether the game runs; it is created here but only started in
    /// Start.
    /// </summary>
    private readonly DispatcherTimer poll;
    private EditorVm editor;
    private ModsVm mods;
    private SettingsVm prefs;
    /// <summary>
    /// Local time of the last save, shown by SavedText; null until something is saved in this
    /// session.
    /// </summary>
    private DateTime? savedAt;
    /// <summary>
    /// A project named in the new-project dialog but not yet written; it is only remembered in the
    /// recent list once ProjectSaved sees it saved.
    /// </summary>
    private Project unsavedNew;
    /// <summary>
    /// The single operation waiting for the game to close; Queue replaces it and TryResumeQueued
    /// clears it before running it.
    /// </summary>
    private QueuedOp queued;
    /// <summary>
    /// True only while the deferred close in CloseNow runs, so ReadyToClose lets that close through
    /// without asking again.
    /// </summary>
    private bool closeConfirmed;
    /// <summary>
    /// Install time read from the registry entry for this project; null when the project is not
    /// installed in the current mods folder.
    /// </summary>
    private DateTime? installedAtUtc;
    /// <summary>Bumped whenever the app calls the player's attention to a
    /// result the player may not be looking at.</summary>
    public int Flashes;
    /// <summary>Set by the window host; CloseNow falls back to Owner.Close without it.</summary>
    public Action CloseWindow;
    /// <summary>
    /// Edits hash recorded in the registry at install; compared with the project's current hash by
    /// ProjectOutdatedInGame.
    /// </summary>
    private string installedEditsHash;
    /// <summary>
    /// True only when RefreshInstallState found a registry entry for this project in this mods
    /// folder whose pak file still exists.
    /// </summary>
    private bool installedHere;
    /// <summary>
    /// The last successful build result; null until BuildCore finishes a build.
    /// </summary>
    public BuildResult LastBuild;
    /// <summary>
    /// The running change search for the open project; null when none is running, and restored from
    /// its file when a project opens.
    /// </summary>
    public BisectState Bisect;
    public DateTime? BisectRemovedUtc;
    public LogCheckResult BisectLog;
    /// <summary>
    /// Snapshot hash taken right after the search configured the project; a different hash later
    /// means the mod was edited outside the search.
    /// </summary>
    private string bisectHash;
    /// <summary>
    /// Id of the project the bisect fields were loaded for; a change of id makes
    /// BisectProjectChanged reload from that project's file.
    /// </summary>
    private string bisectProject;
    /// <summary>
    /// Watches the directory of the linked text file; replaced on each StartTextWatch and disposed
    /// by StopTextWatch.
    /// </summary>
    private FileSystemWatcher textWatcher;
    /// <summary>
    /// Debounce timer for file events, created on first use on the dispatcher thread.
    /// </summary>
    private DispatcherTimer textTimer;
    /// <summary>
    /// Hash of the file text last read, written or adopted; a file whose hash still matches is
    /// taken as unchanged.
    /// </summary>
    private string textHash;
    /// <summary>
    /// Snapshot hash of the project at the last sync with the file; a different value means the mod
    /// changed since.
    /// </summary>
    private string textProjectHash;
    private string textProject;
    /// <summary>
    /// Null when no text banner shows; otherwise "changed" or "conflict", chosen by TextFileChanged
    /// or TextSyncWrite.
    /// </summary>
    private string textBanner;
    private int textBannerErrors;
    private int textBannerRemoved;
    /// <summary>
    /// Set around every write Studio makes to the linked file, so the watcher's echo of that write
    /// is ignored.
    /// </summary>
    private bool textWriting;
    /// <summary>
    /// Starts true so a project without a stored link is treated as in step with its file.
    /// </summary>
    private bool textSynced = true;

    /// <summary>
    /// Wires the polling timer, the language-change handler and the label providers; nothing runs
    /// until Start.
    /// </summary>
    public MainVm(Session s)
    {
      S = s;
      poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
      poll.Tick += delegate { PollGame(); };
      Loc.I.Changed += Relocalize;
      // Delegates, not values: Labels reads the session's index, technical mode and labels at each
      // call, so later changes need no rewiring.
      Labels.CurrentIndex = delegate { return S.Index; };
      Labels.CurrentTechnical = delegate { return Technical; };
      Labels.CurrentLabels = delegate { return S.Labels; };
    }

    /// <summary>Transient confirmations that open on their own and close on their
    /// own: saved, copied, switched off, installed. True normally and off under
    /// the smoke harness, which waits on a frame.</summary>
    public bool AutoHideToasts { get { return S.Args.Smoke == null; } }

    /// <summary>When the same message shows twice the older one closes; a fourth
    /// message closes the oldest instead of stacking up.</summary>
    public readonly ObservableCollection<ToastVm> Toasts = new ObservableCollection<ToastVm>();

    public ObservableCollection<ToastVm> ToastList { get { return Toasts; } }

    /// <summary>
    /// Builds a toast, ties an Undo action to the current history step, replaces any toast with the
    /// same id and keeps at most three on screen. Example: with A, B and C showing and a new D of
    /// another id, the loop closes A and the list becomes B, C, D.
    /// </summary>
    public ToastVm Toast(string kind, string key, object[] args = null,
      string actionKey = null, Action run = null, string id = null)
    {
      ToastVm t = new ToastVm(this);
      t.Kind = kind;
      t.TextKey = key;
      t.TextArgs = args;
      t.ActionKey = actionKey;
      t.Run = run;
      // Without an id the text key is the id, so repeating the same message replaces the older
      // toast instead of stacking it.
      t.Id = id ?? key;
      // Only a toast whose action is Undo is bound to the history; it stays ten seconds and
      // remembers which step it would undo.
      if (run != null && actionKey == "ui.act.undo")
      {
        t.Seconds = 10;
        ProjectHistory hx = Editor == null || S.Project == null ? null : Editor.History;
        HistoryAct cur = hx == null || !hx.CanUndo ? null : hx.Current;
        // Nothing undoable: the action is dropped and the toast keeps only its text.
        if (cur == null)
        {
          t.ActionKey = null; t.Run = null;
        }
        else
        {
          // Project and step number are captured now; Valid turns false as soon as another project
          // opens or any new step, undo or redo moves the history off this step.
          Project owner = S.Project; long seq = cur.Seq;
          t.UndoSeq = seq;
          t.Valid = delegate
          {
            return S.Project == owner && Editor != null && Editor.History != null
              && Editor.History.Current != null && Editor.History.Current.Seq == seq;
          };
          // An Undo toast for an older step is closed, since only the newest step can be undone
          // from a toast.
          foreach (ToastVm old in new System.Collections.Generic.List<ToastVm>(Toasts))
            if (old.UndoSeq.HasValue && old.UndoSeq.Value != seq) CloseToast(old);
        }
      }
      // Iterates over a copy because CloseToast removes from the collection being walked.
      foreach (ToastVm old in new System.Collections.Generic.List<ToastVm>(Toasts))
        if (old.Id == t.Id) CloseToast(old);
      while (Toasts.Count >= 3) CloseToast(Toasts[0]);
      Toasts.Add(t);
      // With auto-hide off, as under the smoke harness, the toast stays until closed.
      t.Start(AutoHideToasts);
      return t;
    }

    /// <summary>
    /// Every toast removal in this class goes through here, so each toast is stopped before it
    /// leaves the list.
    /// </summary>
    public void CloseToast(ToastVm t)
    {
      t.Stop();
      Toasts.Remove(t);
    }

    public void ClearToasts()
    {
      // Copies the list first because each CloseToast removes an item.
      foreach (ToastVm t in new System.Collections.Generic.List<ToastVm>(Toasts)) CloseToast(t);
    }

    /// <summary>Any change invalidates the Undo offer its toast carries; this
    /// closes those toasts on the gesture itself.</summary>
    public void CloseUndoToasts()
    {
      foreach (ToastVm t in new System.Collections.Generic.List<ToastVm>(Toasts))
        if (t.UndoSeq != null) CloseToast(t);
    }

    /// <summary>
    /// Stored in settings under "technicalNames", default false, and saved at once on change.
    /// </summary>
    public bool Technical
    {
      get { return S.Settings.Data.Bool("technicalNames", false); }
      set
      {
        // An unchanged value returns early, so no save, log line or refresh happens.
        if (value == Technical) return;
        S.Settings.Data["technicalNames"] = value;
        S.Save();
        Log.Info("technical names " + (value ? "on" : "off"));
        Raise("Technical");
        Raise("TechTip");
        if (Editor != null) Editor.TechnicalChanged();
        if (Prefs != null) Prefs.RaiseAll();
        // An open project panel is reloaded so its names switch between technical and display form
        // at once.
        ProjectPanelVm pv = dialog as ProjectPanelVm;
        if (pv != null) pv.Reload();
      }
    }
    public string TechTip
    {
      get { return Loc.Get(Technical ? "ui.tech.on.tip" : "ui.tech.off.tip"); }
    }
    /// <summary>
    /// Each read builds a new command that flips the current value through the setter.
    /// </summary>
    public ICommand TechCmd { get { return new Cmd(delegate { Technical = !Technical; }); } }

    public void MarkSaved()
    {
      // Local time, since SavedText shows it as a clock time.
      savedAt = DateTime.Now;
      RaiseBottom();
    }

    /// <summary>Re-raises everything the bottom area and the install tip show.</summary>
    public void RaiseBottom()
    {
      // The bottom area's texts and tones all depend on the same few values, so they are raised
      // together.
      RaiseMany(new string[] { "SavedText", "HasSaved", "SavedOld", "BottomNote",
        "HasBottomNote", "BottomTone", "PendingCount", "InstallTip" });
      Cmd.Requery();
    }

    public bool HasSaved
    {
      get
      {
        if (S.Project == null) return false;
        // Read-only projects always count as saved; otherwise there must be edits. Any value still
        // typed in a box hides it: three edits with one pending value give false.
        return (S.Project.ReadOnly || ChangesCount > 0) && PendingCount == 0;
      }
    }

    /// <summary>Typed values still waiting in the editable boxes.</summary>
    public int PendingCount { get { return Editor == null ? 0 : Editor.PendingCount; } }

    /// <summary>When a game start was last seen; persisted because Studio may
    /// open hours after the game.</summary>
    public DateTime? GameStartSeenUtc
    {
      get
      {
        // Stored as ISO text; missing or unparsable text gives null, and a value without zone is
        // read as UTC.
        string s = S.Settings.Data.Str("gameStartSeenUtc");
        DateTime dt;
        return s != null && DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
          System.Globalization.DateTimeStyles.AdjustToUniversal
          | System.Globalization.DateTimeStyles.AssumeUniversal, out dt) ? (DateTime?)dt : null;
      }
    }

    /// <summary>True when both times are known and the game start is strictly
    /// later than <paramref name="installedUtc"/>.</summary>
    public bool SeenAfter(DateTime? installedUtc)
    {
      DateTime? u = GameStartSeenUtc;
      // Equal instants give false, as does either side being null.
      return installedUtc != null && u != null && u.Value > installedUtc.Value;
    }

    public bool GameSeenAfterInstall
    {
      get { return SeenAfter(installedAtUtc); }
    }

    public string InstalledAtText
    {
      // Stored as UTC and shown in local time; empty text when nothing is installed.
      get { return installedAtUtc == null ? "" : Fmt.When(installedAtUtc.Value.ToLocalTime()); }
    }

    public string InstalledStateText
    {
      get
      {
        // Once a game start after the install has been seen, the note says the mod is in the game;
        // until then it shows the install time.
        return GameSeenAfterInstall
          ? Loc.Get("ui.state.ingame")
          : Loc.F("ui.state.installedat", InstalledAtText);
      }
    }

    /// <summary>One line below the work area says what is still missing.</summary>
    public string BottomNote
    {
      get
      {
        // The checks run in priority order and the first hit wins. Example: a project with five
        // edits installed under an older edits hash, nothing pending or queued, returns the "old
        // in game" text.
        int n = PendingCount;
        if (n > 0) return Loc.F("ui.bottom.pending", Fmt.CountOf(n, "ui.forms.value"));
        if (S.Project == null) return Loc.Get("ui.bottom.empty.nomod");
        // Read-only projects show no bottom note at all.
        if (S.Project.ReadOnly) return null;
        if (InstallWaits) return Loc.Get("ui.bottom.queued");
        if (ChangesCount == 0) return Loc.Get("ui.bottom.empty");
        if (ProjectOutdatedInGame) return Loc.Get("ui.saved.oldingame");
        if (!installedHere) return Loc.Get("ui.saved.notingame");
        return InstalledStateText;
      }
    }

    public bool HasBottomNote { get { return BottomNote != null; } }

    /// <summary>Tone class for the bottom note (caution/info/good).</summary>
    public string BottomTone
    {
      get
      {
        // Follows the same order as BottomNote, so the tone always matches the note shown.
        if (PendingCount > 0) return "caution";
        if (S.Project == null || ChangesCount == 0 || InstallWaits) return "info";
        if (!installedHere || ProjectOutdatedInGame) return "caution";
        return "good";
      }
    }

    public bool InstallWaits { get {
      // Only a queued install for the open project counts; a queued removal or another project's
      // install does not.
      return queued != null && queued.Install
        && S.Project != null && queued.ProjectId == S.Project.Id;
    } }

    public string SavedText
    {
      get
      {
        if (S.Project == null) return "";
        if (S.Project.ReadOnly) return Loc.Get("ui.saved.readonly");
        // Before any save in this session, a generic saved text shows instead of a time.
        return savedAt == null
          ? Loc.Get("ui.saved.project")
          : Loc.F("ui.saved.at", Fmt.Time(savedAt.Value));
      }
    }
    /// <summary>Only when the project is installed and its edits differ from what
    /// the game carries.</summary>
    public string SavedOld
    {
      // Null hides the line; ProjectOutdatedInGame already requires an install for this project.
      get { return ProjectOutdatedInGame ? Loc.Get("ui.saved.oldingame") : null; }
    }

    /// <summary>
    /// Counts active edits only; switched-off changes are not included.
    /// </summary>
    public int ChangesCount { get { return S.Project == null ? 0 : S.Project.Edits.Count; } }
    /// <summary>Zero means no badge - not a badge that says zero.</summary>
    public string ChangesCountText
    {
      get { return ChangesCount > 0 ? Fmt.Count(ChangesCount) : null; }
    }

    public string InstallTip
    {
      get
      {
        // Checked in order: read-only, nothing to install (no edits and no typed value), an
        // operation already waiting, then the game running.
        if (S.Project != null && S.Project.ReadOnly) return Loc.Get("ui.install.tip.readonly");
        if (ChangesCount == 0 && (Editor == null || !Editor.HasPendingInput))
          return Loc.Get("ui.install.tip.nochanges");
        if (queued != null) return Loc.Get("ui.install.tip.queued");
        if (gameRunning) return Loc.Get("ui.install.tip.running");
        return Loc.Get("ui.install.tip");
      }
    }

    public void RaiseProject()
    {
      // Raises the project-derived labels, then everything the bottom area shows.
      RaiseMany(new string[] { "ChangesCount", "ChangesCountText", "InstallLabel" });
      RaiseBottom();
    }

    /// <summary>Sun to switch to light, moon to switch to dark.</summary>
    public Geometry ThemeGlyph
    {
      get
      {
        // The glyph is the icon of the theme the button switches to; null when no WPF application
        // is running.
        if (System.Windows.Application.Current == null) return null;
        return System.Windows.Application.Current.TryFindResource(Program.IsDark ? "I.Sun" : "I.Moon") as Geometry;
      }
    }
    public string ThemeTip
    {
      get
      {
        // In high contrast the theme cannot be changed, so the tip says so instead of naming a
        // target theme.
        return Program.HighContrast ? Loc.Get("a11y.hc.themeoff")
          : Loc.Get(Program.IsDark ? "ui.theme.tolight" : "ui.theme.todark");
      }
    }

    /// <summary>Called when high contrast is switched on or off.</summary>
    public void ContrastChanged()
    {
      // ThemeCmd is raised too because its can-execute depends on high contrast.
      RaiseMany(new string[] { "ThemeGlyph", "ThemeTip", "ThemeCmd" });
      if (Editor != null) Editor.RaiseTheme();
      if (Prefs != null) Prefs.RaiseAll();
    }

    /// <summary>
    /// Keyboard navigation works only inside the app and never while a dialog is open; each read
    /// returns a new command.
    /// </summary>
    public ICommand Nav1Cmd { get { return new Cmd(GoEditor, delegate { return inApp && dialog == null; }); } }
    public ICommand Nav2Cmd { get { return new Cmd(GoMods, delegate { return inApp && dialog == null; }); } }
    public ICommand Nav3Cmd { get { return new Cmd(GoSettings, delegate { return inApp && dialog == null; }); } }
    public ICommand KeysCmd { get { return new Cmd(delegate { Dialog = new KeysVm(this); }, delegate { return dialog == null; }); } }
    public ICommand OpenBuildFolderCmd
    {
      get { return new Cmd(delegate {
        // Opens the built pak when one exists, else the project's build folder, else the general
        // builds folder.
        string built = S.Project == null ? null : S.BuiltPak(S.Project);
        ZoneModStudio.App.Ui.Native.ShowInExplorer(built != null ? built : (S.Project == null ? S.BuildsDir : S.BuildDir(S.Project))); },
        delegate { return S.Project != null; });
      }
    }
    public ICommand SaveCopyCmd
    {
      // Saving a copy reuses the project panel's command without showing the panel.
      get { return new Cmd(delegate { new ProjectPanelVm(this).SaveCopyCmd.Execute(null); },
        delegate { return S.Project != null; });
      }
    }

    public object Page
    {
      get { return page; }
      set
      {
        // The previous page is kept so a check wizard being left can be detached.
        object was = page;
        if (Set(ref page, value, "Page"))
        {
          CheckWizardVm old = was as CheckWizardVm;
          // Detach runs only when the page really changes, not when the same wizard is assigned
          // again.
          if (old != null && was != value) old.Detach();
          // The editor suggestion drawer does not survive leaving the editor.
          if (!(value is EditorVm)) Drawer = null;
          // The navigation flags and the bottom area depend on the page type, so they are raised
          // after each change.
          RaiseMany(new string[] { "IsEditor", "IsMods", "IsSettings", "ShowBottom" });
        }
      }
    }
    public object Dialog
    {
      get { return dialog; }
      set
      {
        if (Set(ref dialog, value, "Dialog"))
        {
          // Commands are requeried because most of them are disabled while a dialog is open.
          RaiseMany(new string[] { "HasDialog", "PageEnabled" });
          Cmd.Requery();
          // Only closing a dialog, and only with the game closed, leads to a resume attempt.
          if (value == null && queued != null && !gameRunning)
          {
            // A dialog may have been open when the game closed; once it is closed
            // the waiting operation gets its turn.
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(
              (Action)TryResumeQueued, System.Windows.Threading.DispatcherPriority.Background);
          }
        }
      }
    }
    public bool HasDialog { get { return dialog != null; } }
    /// <summary>The editor's slide-in drawer; cleared on leaving the editor or on escape.</summary>
    private object drawer;
    public object Drawer
    {
      get { return drawer; }
      // A drawer change can enable or disable Escape-related commands, hence the requery.
      set { if (Set(ref drawer, value, "Drawer")) { Raise("HasDrawer"); Cmd.Requery(); } }
    }
    public bool HasDrawer { get { return drawer != null; } }

    /// <summary>The history drawer: one press toggles it; needs a project and no dialog.</summary>
    public ICommand HistoryCmd
    {
      get { return new Cmd(ToggleHistory, delegate { return inApp && dialog == null && S.Project != null; }); }
    }

    /// <summary>Opening the drawer first commits the pending input.</summary>
    public void ToggleHistory()
    {
      // A second press closes the drawer without committing anything.
      if (drawer is HistoryVm) { Drawer = null; return; }
      // A typed value that cannot be committed keeps the drawer closed, so the history never opens
      // with an unapplied value.
      if (S.Project == null || Editor == null || !Editor.CommitPending()) return;
      // Flushed first so the drawer lists the latest steps.
      Editor.FlushHistory();
      Log.Info("history drawer opened");
      Drawer = new HistoryVm(this);
    }

    /// <summary>Called whenever something may have changed underneath an open
    /// history drawer.</summary>
    public void HistoryChanged()
    {
      // Only an open history drawer reloads; other drawers are left alone.
      HistoryVm h = drawer as HistoryVm;
      if (h != null) h.Reload();
    }

    /// <summary>Null when nothing is installed.</summary>
    public string InstalledEditsHash { get { return installedHere ? installedEditsHash : null; } }

    public void GatesChanged()
    {
      // Gate evidence from settings is applied to the index first, then every view that shows
      // locked values is refreshed.
      ZoneModStudio.Core.Proof.Evidence.Apply(S.Index, S.Settings.Data);
      if (Editor != null) Editor.GatesChanged();
      if (Prefs != null) Prefs.Checks.Reload();
      UpdateBanners();
      Cmd.Requery();
    }

    /// <summary>Share needs a real index and something to share.</summary>
    public ICommand ShareCmd
    {
      get { return new Cmd(delegate {
        // A typed value that fails to commit stops the share, so the shared code never omits it.
        if (!CommitPending() || S.Project == null) return;
        Log.Info("share dialog opened for " + S.Project.ModName);
        Dialog = new ShareExportVm(this);
      }, delegate {
        // Needs an index and at least one active or switched-off change.
        return inApp && dialog == null && S.Project != null && S.Index != null
          && (S.Project.EditCount > 0 || S.Project.DisabledCount > 0);
      });
      }
    }

    public ICommand OpenModCmd
    {
      get { return new Cmd(delegate {
        // The first filter entry lists every accepted extension; the others narrow to one type
        // each.
        string f = Native.PickFile(Owner, Loc.Get("imp.pick.file.title"),
          Loc.Get("imp.pick.file.filter") + "|*.zmsmod;*.pak;*.zip;*.cfg|Zone Mod Studio (*.zmsmod)|*.zmsmod|pak (*.pak)|*.pak|zip (*.zip)|*.zip|cfg (*.cfg)|*.cfg", null);
        // Cancelling the picker returns null and nothing opens.
        if (f != null) OpenModFile(f);
      }, delegate { return inApp && dialog == null && S.Index != null; });
      }
    }

    public ICommand PasteCmd
    {
      get { return new Cmd(delegate {
        // Clipboard text that does not look like a share code is ignored without a message.
        string text = Clip.Get();
        if (ModShare.LooksLikeCode(text)) OpenShareCode(text);
      }, delegate { return inApp && dialog == null && S.Index != null; });
      }
    }

    /// <summary>A drop is only taken while no dialog is open.</summary>
    public void DropFiles(string[] paths)
    {
      // Empty drops and drops outside the app, behind a dialog or without an index are ignored.
      if (paths == null || paths.Length == 0) return;
      if (!inApp || dialog != null || S.Index == null) return;
      // Only the first dropped path is used, even when several are dropped.
      string p = paths[0];
      string ext = Path.GetExtension(p).ToLowerInvariant();
      Log.Info("dropped onto the window: " + (Directory.Exists(p) ? "a folder" : ext));
      // The cfg import's own .cfg_patch_N parts are accepted too.
      bool part = p.IndexOf(".cfg_patch_", StringComparison.OrdinalIgnoreCase) >= 0;
      // Any other extension is ignored silently; a folder is accepted whatever its name.
      if (ext == ".zmsmod" || ext == ".pak" || ext == ".zip" || ext == ".cfg"
        || ext == ".7z" || ext == ".rar" || ext == ".utoc" || ext == ".ucas" || Directory.Exists(p) || part)
        OpenModFile(p);
    }

    public void OpenShareCode(string text)
    {
      try
      {
        // Parse and plan failures alike land in ShowError as an error card.
        var plan = ModShare.Plan(ModShare.ParseCode(text), S.Index);
        Log.Info("share code opened: " + plan.Changes.Count + " change(s), banner " + plan.Banner);
        Dialog = new ShareImportVm(this, plan);
      }
      catch (Exception e) { ShowError(e); }
    }

    /// <summary>
    /// Async void: every failure must be handled inside, which the catch at the end does by
    /// clearing Busy and showing the error.
    /// </summary>
    public async void OpenModFile(string path)
    {
      if (S.Index == null) return;
      // A typed value that cannot be committed stops the import.
      if (!CommitPending()) return;

      ImportReportVm rep = null;
      try
      {
        // A share file needs no background work; it is planned right away against the current
        // index.
        if (path.EndsWith(".zmsmod", StringComparison.OrdinalIgnoreCase))
        {
          var plan = ModShare.Plan(ModShare.ReadFile(path), S.Index);
          Log.Info("share file opened: " + Path.GetFileName(path) + ", "
            + plan.Changes.Count + " change(s), banner " + plan.Banner);
          Dialog = new ShareImportVm(this, plan);
        }
        else
        {
          Busy = new BusyVm("imp.busy");
          // Index, temp folder and Oodle path are read on the UI thread, so the background read
          // uses the values current at the start.
          GameIndex gi = S.Index;
          string tmp = Path.Combine(S.Roots.DataRoot, "tmp");
          string oodle = S.Settings.Oodle.Str("path");
          ImportResult res = await Task.Run<ImportResult>(delegate
          {
            // The Oodle handle lives only for the read and analysis and is disposed when the task
            // ends.
            using (var oo = LazyOodle.With(oodle))
            {
              ImportResult r = ModImport.Read(path, oo, tmp);
              ModImport.Analyze(r, gi, null);
              return r;
            }
          });
          Busy = null;
          Log.Info("import read " + res.SourceName + ": " + res.Edits.Count + " change(s), "
            + res.ForeignCount + " not taken over, " + res.AsInGame.Count + " already as in the game, "
            + res.Disabled.Count + " switched off");
          // A pak Studio built itself for a saved project: offer that project
          // instead of starting a second one for the same mod.
          if (res.OwnPak)
          {
            string existing = ProjectWithKey(res.OwnModKey);
            if (existing != null)
            {
              // The project is loaded only for its title in the message; opening it goes through
              // the editor.
              Project ep = ZoneModStudio.Core.Edit.Project.Load(existing);
              MessageVm m = new MessageVm
              {
                TitleKey = "imp.own.title", TextKey = "imp.own.text",
                TextArgs = new object[] { ProjectTitle(ep) }, Kind = "info"
              };
              m.Id = "ownpak";
              m.Actions.Add(new ActionVm("ui.act.cancel", delegate { Dialog = null; }, "OwnCancel"));
              m.Actions.Add(new ActionVm("imp.own.open", delegate {
                Dialog = null;
                Editor.OpenProjectFile(existing);
                GoEditor();
              }, "OwnOpen", "primary"));
              ShowMessage(m);
              // Returns without an import report: the message replaces it.
              return;
            }
          }
          rep = new ImportReportVm(this, res);
          // True when the file sits in the game's mods folder or below it.
          rep.InModsFolder = S.InstallRoot != null && ZoneModStudio.Core.Safety.PathRules.SameOrWithin(
            ZoneModStudio.Core.Safety.GameWriteGate.ModsDir(S.InstallRoot), Path.GetDirectoryName(Path.GetFullPath(path)));
          // Only for a pak Studio built that is not a proof pak and lies in the mods folder is the
          // same-mod option offered.
          if (res.OwnPak && !res.ProofPak && rep.InModsFolder)
          {
            // Same mod: registry by name, or build.json next to the pak it names.
            JObject entry = null;
            // A registry read failure is logged and counts as no entry.
            try { entry = S.MakeInstaller().RegistryEntry(res.OwnModName); } catch (Exception ex) { Log.Warn("registry: " + ex.Message); }
            string bj = Path.Combine(S.BuildsDir, res.OwnModName, "build.json");
            rep.SameModOffered = entry != null || File.Exists(bj);
            // An unreadable build.json leaves BuildJson null while SameModOffered can still be
            // true from the file's existence.
            if (File.Exists(bj)) { try { rep.BuildJson = Json.ReadFile(bj); } catch (Exception) { rep.BuildJson = null; } }
          }
          // Starts the report's own flow; the report decides what to show.
          rep.NextPick();
        }
      }
      catch (Exception e)
      {
        // Clearing Busy here also covers the share-file branch, where Busy was never set.
        Busy = null;
        ShowError(e);
      }
    }

    /// <summary>The recent project whose saved file carries this mod key.</summary>
    private string ProjectWithKey(string modKey)
    {
      // Each recent project is loaded in full; files that fail to load are skipped and the first
      // match wins.
      foreach (string path in S.RecentProjects())
      {
        try { if (Project.Load(path).ModKey == modKey) return path; } catch (Exception) { }
      }
      return null;
    }

    public bool PageEnabled { get { return dialog == null; } }

    public bool ProjectInstalled { get { return installedHere; } }
    public bool ProjectOutdatedInGame
    {
      // Compares the hash recorded at install with the current edits; false when not installed
      // here.
      get { return installedHere && S.Project != null && installedEditsHash != S.Project.EditsHash(); }
    }
    public string InstallLabel
    {
      // The install button reads "update in game" once the game carries an older state of this
      // project.
      get { return Loc.Get(ProjectOutdatedInGame ? "ui.act.updateingame" : "ui.act.install"); }
    }
    public void RefreshInstallState()
    {
      // Reset first, so any failure below leaves the project shown as not installed.
      installedHere = false;
      installedEditsHash = null;
      installedAtUtc = null;
      try
      {
        // Needs an open project and a game folder that passes the folder check.
        if (S.Project != null && S.InstallRoot != null
          && ZoneModStudio.Core.Game.GameLocator.FolderCheck(S.InstallRoot) != null)
        {
          Installer ins = S.MakeInstaller();
          JObject games = ins.LoadRegistry().Obj("games");
          if (games != null) foreach (string gk in games.Keys)
          {
            JObject g = games.Obj(gk);
            if (g == null || g.Arr("mods") == null) continue;
            // Registry groups for other mods folders are skipped; paths are compared in full form
            // without regard to case.
            if (!string.Equals(ZoneModStudio.Core.Safety.PathRules.Full(g.Str("modsDir") ?? ""), ZoneModStudio.Core.Safety.PathRules.Full(ins.ModsDir), StringComparison.OrdinalIgnoreCase)) continue;
            foreach (JObject m in g.Arr("mods"))
              if (m.Str("projectId") == S.Project.Id && m.Str("state") == "installed"
                && File.Exists(Path.Combine(ins.ModsDir, m.Str("pakFile") ?? "")))
              {
                installedHere = true;
                installedEditsHash = m.Str("editsHash");
                installedAtUtc = ParseUtc(m.Str("installedUtc"));
              }
          }
        }
      }
      catch (Exception e) { Log.Warn("install state: " + e.Message); }
      // Raised after the catch so the UI follows even when reading the registry failed.
      RaiseMany(new string[] { "ProjectInstalled", "ProjectOutdatedInGame", "InstallLabel",
        "GameSeenAfterInstall", "InstalledAtText" });
      RaiseProject();
      if (Editor != null) Editor.RaiseInstallState();
      // The history marks the point that matches the game; null when nothing is installed.
      if (Editor != null && S.Project != null && Editor.History != null)
        Editor.History.ProtectEditsHash = InstalledEditsHash;
      HistoryChanged();
    }

    /// <summary>"2026-07-14T12:34:56.789Z" -> UTC instant; null if not parseable.</summary>
    public static DateTime? ParseUtc(string s)
    {
      DateTime dt;
      // Null or empty text gives null; a string without zone is taken as UTC and any offset is
      // converted to UTC.
      return string.IsNullOrEmpty(s) ? null : (DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
        System.Globalization.DateTimeStyles.AdjustToUniversal
        | System.Globalization.DateTimeStyles.AssumeUniversal, out dt) ? (DateTime?)dt : null);
    }

    /// <summary>Busy state locks navigation and shows the progress bar.</summary>
    public BusyVm Busy
    {
      get { return busy; }
      set
      {
        // The requery disables the commands that check IsBusy while work runs.
        if (Set(ref busy, value, "Busy"))
        {
          Raise("IsBusy");
          Cmd.Requery();
        }
      }
    }
    public bool IsBusy { get { return busy != null; } }

    public bool InApp
    {
      get { return inApp; }
      // ShowBottom also depends on InApp, so it is raised with it.
      set { if (Set(ref inApp, value, "InApp")) Raise("ShowBottom"); }
    }
    public bool ShowBottom { get { return inApp && page is EditorVm; } }

    /// <summary>
    /// The three pages are built once per EnterApp and kept, so leaving a page does not lose its
    /// state.
    /// </summary>
    public EditorVm Editor { get { return editor; } private set { Set(ref editor, value, "Editor"); } }
    public ModsVm Mods { get { return mods; } private set { Set(ref mods, value, "Mods"); } }
    public SettingsVm Prefs { get { return prefs; } private set { Set(ref prefs, value, "Prefs"); } }

    public bool IsEditor
    {
      get { return inApp && page is EditorVm; }
      // Setting false does nothing; only true navigates, which suits radio-style bindings.
      set { if (value) GoEditor(); }
    }
    public bool IsMods
    {
      get { return inApp && (page is ModsVm || page is CheckWizardVm); }
      set { if (value) GoMods(); }
    }
    public bool IsSettings
    {
      get { return inApp && page is SettingsVm; }
      set { if (value) GoSettings(); }
    }
    public bool IsUk
    {
      get { return Loc.I.Lang == "uk"; }
      // Same pattern for languages: setting true switches, false is ignored.
      set { if (value) SetLanguage("uk"); }
    }
    public bool IsEn
    {
      get { return Loc.I.Lang == "en"; }
      set { if (value) SetLanguage("en"); }
    }

    public string Status
    {
      // Formats with arguments only when SetStatus received some.
      get { return statusArgs == null ? Loc.Get(statusKey) : Loc.F(statusKey, statusArgs); }
    }

    public bool GameRunning
    {
      get { return gameRunning; }
      // Private: only PollGame sets it from the process check.
      private set
      {
        if (Set(ref gameRunning, value, "GameRunning"))
        {
          // The banner list changes with the game state, so it is rebuilt on each change.
          RaiseMany(new string[] { "GameStateText", "GameChipTip", "InstallTip" });
          UpdateBanners();
        }
      }
    }
    public string GameStateText
    {
      get { return Loc.Get(gameRunning ? "ui.game.running" : "ui.game.closed"); }
    }
    public string GameChipTip
    {
      get
      {
        if (S.Game == null) return Loc.Get("ui.game.chip.tip");
        // Prefers the store build id; without it, the index's recorded project version is shown,
        // and without both no build line appears.
        string build = S.Game.SteamBuildId != null ? "build " + S.Game.SteamBuildId
          : S.Index != null && S.Index.Meta.Obj("game") != null ? S.Index.Meta.Obj("game").Str("projectVersion") : null;
        string tip = Shown.Text(S.Game.Root) + (build != null ? "\n" + build : "");
        // Technical mode adds the first twelve characters of the executable hash, or the whole
        // hash when it is shorter.
        if (Technical && S.Game.ExeSha256 != null)
          tip = tip + "\nexe " + S.Game.ExeSha256.Substring(0, Math.Min(12, S.Game.ExeSha256.Length));
        return tip + "\n" + Loc.Get(gameRunning ? "ui.game.running" : "ui.game.closed") + " · " + Loc.Get("ui.game.chip.tip");
      }
    }
    public string GameChip
    {
      get
      {
        if (S.Game == null) return Loc.Get("ui.game.none");
        // The store name comes from a key per store; a DLC flag adds a short suffix.
        return Loc.Get("ui.store.short." + S.Game.Store) + (S.Game.Dlc1 ? " · DLC1" : "");
      }
    }
    public string Title
    {
      // The mod name follows a separator only while a project is open; RaiseTitle and
      // ProjectChanged re-raise it.
      get { return "Zone Mod Studio 0.2.3-beta" + (S.Project != null ? " · " + S.Project.ModName : ""); }
    }
    public ObservableCollection<BannerVm> BannerList { get { return Banners; } }

    /// <summary>
    /// Unlike Nav1Cmd to Nav3Cmd these stay enabled while a dialog is open.
    /// </summary>
    public ICommand NavEditorCmd { get { return new Cmd(GoEditor, delegate { return inApp; }); } }
    public ICommand NavModsCmd { get { return new Cmd(GoMods, delegate { return inApp; }); } }
    public ICommand NavSettingsCmd { get { return new Cmd(GoSettings, delegate { return inApp; }); } }
    public ICommand ThemeCmd
    {
      // Disabled in high contrast, where the theme is fixed.
      get { return new Cmd(delegate { SetTheme(Program.IsDark ? "light" : "dark"); },
        delegate { return !Program.HighContrast; }); }
    }

    /// <summary>True while there is something the editor can build.</summary>
    public bool HasSomethingToBuild
    {
      // A typed value alone is enough, since build and install commit it first.
      get { return ChangesCount > 0 || (Editor != null && Editor.HasPendingInput); }
    }

    public ICommand BuildCmd
    {
      get { return new Cmd(delegate { BuildCurrent(); },
        delegate { return inApp && !IsBusy && dialog == null && HasSomethingToBuild && S.Index != null; }); }
    }
    public ICommand InstallCmd
    {
      get { return new Cmd(InstallCurrent,
        delegate { return inApp && !IsBusy && dialog == null && HasSomethingToBuild && S.Index != null; }); }
    }

    public bool CommitPending()
    {
      // True when there is no editor yet, so callers proceed; otherwise the editor decides and may
      // refuse.
      return Editor == null || Editor.CommitPending();
    }

    public ICommand WhatCmd
    {
      // The project panel opens only after the typed value is committed.
      get { return new Cmd(delegate { if (CommitPending()) ShowProjectPanel(); },
        delegate { return inApp && dialog == null && (S.Project != null || (Editor != null && Editor.HasPendingInput)); }); }
    }
    public ICommand UndoCmd
    {
      get { return new Cmd(delegate { if (Editor != null) Editor.Undo(); },
        delegate { return inApp && dialog == null && Editor != null && Editor.CanUndo; }); }
    }
    public ICommand RedoCmd
    {
      get { return new Cmd(delegate { if (Editor != null) Editor.Redo(); },
        delegate { return inApp && dialog == null && Editor != null && Editor.CanRedo; }); }
    }
    public ICommand FindCmd
    {
      // Always executable; it acts only inside the app and without a dialog, switching to the
      // editor before focusing search.
      get { return new Cmd(delegate {
        if (inApp && dialog == null)
        {
          GoEditor();
          if (FocusSearch != null) FocusSearch();
        }
      }); }
    }
    public ICommand EscapeCmd
    {
      get { return new Cmd(delegate {
        // Escape closes the innermost layer first: dialog, then drawer, then one step back inside
        // the editor.
        if (dialog != null) { Dialog = null; return; }
        if (drawer != null) { Drawer = null; return; }
        EditorVm ed = page as EditorVm;
        if (ed != null) ed.EscapeStep();
      }); }
    }
    public ICommand HintCmd
    {
      get { return new Cmd(delegate { if (Editor != null) Editor.ShowHint(); }); }
    }
    public ICommand CompareCardCmd
    {
      get { return new Cmd(delegate {
        CardVm card = Editor == null ? null : Editor.Card;
        // Executes only when the card can compare and its own command allows it.
        if (card != null && card.CanCompare && card.CompareCmd.CanExecute(null)) card.CompareCmd.Execute(null);
      }, delegate {
        return inApp && dialog == null && page is EditorVm && Editor != null && Editor.Card != null && Editor.Card.CanCompare;
      }); }
    }
    public ICommand EditorBackCmd
    {
      get { return new Cmd(delegate {
        // Going back first commits the typed value; a refused commit keeps the editor where it is.
        if (Editor != null && Editor.CommitPending()) Editor.Back();
      }, delegate {
        return inApp && dialog == null && page is EditorVm && Editor != null && Editor.HasBack;
      }); }
    }

    /// <summary>
    /// Updates the status line without a toast and without marking a save.
    /// </summary>
    public void SetStatusQuiet(string key, params object[] args)
    {
      statusKey = key;
      statusArgs = args != null && args.Length != 0 ? args : null;
      Raise("Status");
    }

    /// <summary>Records the status; anything but routine saves and builds also shows as a toast.</summary>
    public void SetStatus(string key, params object[] args)
    {
      statusKey = key;
      statusArgs = args != null && args.Length != 0 ? args : null;
      Raise("Status");
      // Saves, reset, undo, redo and going back to the game all move the saved time forward.
      if (key.StartsWith("ui.status.saved", StringComparison.Ordinal) || key == "ui.status.reset"
        || key == "ui.status.undone" || key == "ui.status.redone" || key == "ui.status.backtogame")
        MarkSaved();
      // Routine results update the status line only; everything else also shows as a toast.
      if (key.StartsWith("ui.status.saved", StringComparison.Ordinal) || key == "ui.status.ready" || key == "ui.status.reset"
        || key == "ui.status.built" || key == "ui.status.installed" || key == "ui.status.indexed")
        return;
      // Example: "ui.status.stale" gives a caution toast, "ui.status.uptodate" an info toast and
      // "ui.status.undone" a done toast; all use the id "status", so a new status replaces the
      // previous status toast.
      string kind = key == "ui.status.stale" ? "caution"
        : key == "ui.status.sameasgame" || key == "ui.status.uptodate" || key == "ui.status.oodlepicked"
          || key == "ui.status.queuecancelled" ? "info" : "done";
      Toast(kind, key, statusArgs, null, null, "status");
    }

    public void SetLanguage(string l)
    {
      // The session stores what Loc actually took, not the requested value; the language change
      // reaches Relocalize through Loc's Changed event.
      Loc.I.SetLang(l);
      S.Lang = Loc.I.Lang;
      S.Save();
    }

    public void SetTheme(string t)
    {
      // Saved before applying, then every surface that draws theme icons is raised.
      S.Theme = t;
      S.Save();
      Program.ApplyTheme(t);
      if (Prefs != null) Prefs.RaiseAll();
      RaiseMany(new string[] { "ThemeGlyph", "ThemeTip" });
      if (Editor != null) Editor.RaiseTheme();
      WelcomeVm w = page as WelcomeVm;
      if (w != null) w.RaiseAll();
    }

    /// <summary>Language changed: everything shown is re-read; nothing saved changes.</summary>
    public void Relocalize()
    {
      // This model first, then the page, drawer, dialog and their action buttons, because bindings
      // only re-read localized text when raised.
      RaiseAll();
      IRelocalize rp = page as IRelocalize;
      if (rp != null) rp.Relocalize();
      Bindable pb = page as Bindable;
      if (pb != null) pb.RaiseAll();
      IRelocalize rw = drawer as IRelocalize;
      if (rw != null) rw.Relocalize();
      IRelocalize rd = dialog as IRelocalize;
      if (rd != null) rd.Relocalize();
      Bindable db = dialog as Bindable;
      if (db != null)
      {
        db.RaiseAll();
        MessageVm mv = dialog as MessageVm;
        ErrorVm ev = dialog as ErrorVm;
        BuildCardVm bv = dialog as BuildCardVm;
        // Action buttons are separate bindables, so each dialog type's actions are raised one by
        // one.
        if (mv != null) { foreach (ActionVm a in mv.Actions) a.RaiseAll(); }
        else if (ev != null) { foreach (ActionVm a in ev.Actions) a.RaiseAll(); }
        else if (bv != null) { foreach (ActionVm a in bv.Actions) a.RaiseAll(); }
      }
      if (busy != null) busy.RaiseAll();
      foreach (ToastVm t in Toasts) t.RaiseAll();
      foreach (BannerVm b in Banners)
      {
        b.RaiseAll();
        foreach (ActionVm a in b.Actions) a.RaiseAll();
      }
      // Pages not shown are relocalized directly; the shown page was already handled above.
      if (editor != null && !(page is EditorVm)) editor.Relocalize();
      if (mods != null && !(page is ModsVm)) mods.Relocalize();
      if (prefs != null) prefs.RaiseAll();
      RaiseBottom();
    }

    public void Start()
    {
      // Command-line language and theme override the saved ones.
      Loc.I.SetLang(S.Args.Lang ?? S.Lang);
      Program.ApplyTheme(S.Args.Theme ?? S.Theme);
      // High-contrast changes call back into ContrastChanged.
      Program.AfterContrast = ContrastChanged;
      poll.Start();
      // Polls once now so the game state is known before the first page shows.
      PollGame();
      // Without a finished first run or a saved game folder, the welcome page starts the setup.
      if (!S.FirstRunDone || string.IsNullOrEmpty(S.Settings.GameRoot))
      {
        Page = new WelcomeVm(this);
        return;
      }
      StartFromSavedGame();
    }

    public async void StartFromSavedGame()
    {
      // Async void with its own catch: every failure ends on the find-game page with an error
      // card.
      Busy = new BusyVm("ui.busy.opening");
      try
      {
        // Inspecting the saved game folder runs off the UI thread; null means the saved folder no
        // longer holds a usable game.
        GameInstall g = await Task.Run<GameInstall>(delegate { return S.InspectSaved(); });
        if (g == null)
        {
          Busy = null;
          GoFindGame(false);
          return;
        }
        S.Game = g;
        // Uses the index built for this game, or the latest index when none matches.
        GameIndex gi = await Task.Run<GameIndex>(delegate { return S.LoadIndexFor(g) ?? S.LoadLatestIndex(); });
        Busy = null;
        if (gi == null)
        {
          // No index at all: indexing starts; EnterApp then runs from the indexing step, not here.
          StartIndex(g, false);
          return;
        }
        S.Index = gi;
        EnterApp();
      }
      catch (Exception e)
      {
        Busy = null;
        GoFindGame(false);
        ShowError(e);
      }
    }

    /// <summary>
    /// Leaving the app clears InApp, which disables navigation and empties the banners on their
    /// next rebuild.
    /// </summary>
    public void GoWelcome() { InApp = false; Page = new WelcomeVm(this); }

    public void GoFindGame(bool fromSettings)
    {
      InApp = false;
      Page = new FindGameVm(this, fromSettings);
    }

    /// <summary>Navigation plus an opener: the step builds a fresh IndexVm and starts it.</summary>
    public void StartIndex(GameInstall g, bool force)
    {
      InApp = false;
      // A fresh IndexVm per call; force is passed through to it.
      IndexVm iv = new IndexVm(this, g, force);
      Page = iv;
      iv.Run();
    }

    /// <summary>Entering the app: the pages are built here, and the last project is reopened.</summary>
    public void EnterApp()
    {
      // First run is marked done only on entering the app.
      S.FirstRunDone = true;
      S.Save();
      // Pages are rebuilt on every entry, so their state resets when the game or index changes.
      Editor = new EditorVm(this);
      Mods = new ModsVm(this);
      Prefs = new SettingsVm(this);
      InApp = true;
      string last = S.Settings.Data.Str("lastProject");
      // The last project reopens only when no project is open and its file exists; a failed open
      // is logged and the app starts empty.
      if (S.Project == null && last != null && File.Exists(last))
      {
        try { OpenProject(last, false); }
        catch (Exception e) { Log.Warn("last project not opened: " + e.Message); }
      }
      else if (S.Project != null) ProjectChanged();
      GoEditor();
      UpdateBanners();
      RefreshInstallState();
      // Reading the game log may move the seen game start forward before the install state is
      // shown.
      NoteGameLog();
      RaiseMany(new string[] { "GameChip", "Title" });
      // Runs last and in the background; its result only changes banners and the mods list.
      RecoverMods();
    }

    /// <summary>An install that never finished (crash, power loss) is finished on
    /// entering the app; while the game holds a file it waits for the game to close.</summary>
    private async void RecoverMods()
    {
      // Without a valid install folder there is nothing to recover.
      if (S.InstallRoot == null || GameLocator.FolderCheck(S.InstallRoot) == null) return;
      try
      {
        string done = await Task.Run<string>(delegate { return S.MakeInstaller().Recover(); });
        // recoverPending is cleared before checking, so a later E10 sets it again.
        bool wasPending = recoverPending;
        recoverPending = false;
        // A finished recovery sets LastRecover to its result; a success after an earlier wait
        // clears the notice.
        if (done != null) S.LastRecover = done;
        else if (wasPending) S.LastRecover = null;
        // Views are refreshed only when something actually changed.
        if (done != null || wasPending)
        {
          UpdateBanners();
          if (Mods != null) Mods.Refresh();
          RefreshInstallState();
        }
      }
      catch (ZmsException e) when (e.Code == "E10")
      {
        // The E10 case marks the recovery as waiting; PollGame retries it once the game is no
        // longer running.
        recoverPending = true;
        S.LastRecover = "pending";
        UpdateBanners();
        Log.Info("recover waits for the game to close: " + e.Detail);
      }
      catch (Exception e)
      {
        Log.Warn("recover: " + e.Message);
        // Any other failure leaves a "stuck" banner with a link to the mods page.
        S.LastRecover = "stuck";
        UpdateBanners();
      }
    }

    public void GoEditor()
    {
      // Outside the app or before EnterApp built the pages, navigation does nothing.
      if (!inApp || Editor == null) return;
      Page = Editor;
      // The editor relocalizes each time it is shown, since Relocalize skips it while another page
      // is shown only partly.
      Editor.Relocalize();
    }

    public void GoMods()
    {
      if (!inApp || Mods == null) return;
      Page = Mods;
      // The game log is read only while the game is closed.
      if (!gameRunning) NoteGameLog();
      Mods.Refresh();
    }

    public void GoSettings()
    {
      if (!inApp || Prefs == null) return;
      // Refreshed before being shown, so the page never appears with stale values.
      Prefs.Refresh();
      Page = Prefs;
    }

    public void PollGame()
    {
      try
      {
        // The guard lists running game processes; any entry counts as running.
        bool running = S.Guard.Running().Count > 0;
        if (running) NoteGameStart();
        // Computed before GameRunning changes, so it marks the running-to-closed transition only.
        bool closed = !running && gameRunning;
        if (running != gameRunning) Log.Info(running ? "the game is running" : "the game closed");
        GameRunning = running;
        if (closed) NoteGameLog();
        // A recovery that waited for the game runs once the game closes, the app is entered and
        // nothing is busy.
        if (!gameRunning && recoverPending && inApp && !IsBusy)
        {
          recoverPending = false;
          RecoverMods();
        }
        // Called on every tick while the game is closed; TryResumeQueued has its own guards.
        if (!gameRunning) TryResumeQueued();
      }
      catch (Exception) { }
    }

    public void NoteGameLog()
    {
      try
      {
        // The latest game start found in the game's log folder.
        var start = ZoneModStudio.Core.Game.GameLog.LatestStartUtc(S.GameLogDir);
        NoteStart(start, "game log");
      }
      catch (Exception e) { ZoneModStudio.Core.Diag.Log.Warn("game log not read: " + e.Message); }
    }

    private void NoteGameStart()
    {
      // The start time of the running game process.
      NoteStart(S.Guard.LatestStartUtc(), "process");
    }

    private void NoteStart(DateTime? started, string source)
    {
      // Null and times more than five minutes in the future are ignored.
      if (started == null || started.Value > DateTime.UtcNow.AddMinutes(5)) return;
      // Only a later start is stored: with 10:00:00 stored, 10:00:00.8 is ignored and 10:00:02 is
      // taken.
      if (GameStartSeenUtc != null && started.Value <= GameStartSeenUtc.Value.AddSeconds(1)) return;
      // Stored in round-trip format, which GameStartSeenUtc reads back as UTC.
      S.Settings.Data["gameStartSeenUtc"] = started.Value.ToString("o",
        System.Globalization.CultureInfo.InvariantCulture);
      S.Save();
      Log.Info("game start seen (" + source + "): " + started.Value.ToString("o",
        System.Globalization.CultureInfo.InvariantCulture));
      // The install state texts, the bottom note, the editor and the mods rows all show whether
      // the game has run since the install.
      RaiseMany(new string[] { "GameSeenAfterInstall", "InstalledStateText" });
      RaiseBottom();
      if (Editor != null) Editor.RaiseInstallState();
      if (Mods != null) Mods.RaiseRows();
    }

    // ONE OPERATION AT A TIME, AND THE QUEUE.

    public bool HasQueued { get { return queued != null; } }
    public QueuedOp Queued { get { return queued; } }

    /// <summary>One op may wait at a time: a new one replaces the queued one.
    /// The displaced one is logged, never described as done.</summary>
    public void Queue(QueuedOp op)
    {
      // The previous operation is kept for the log line and the toast.
      QueuedOp was = queued;
      // A new operation with the same key replaces the old one silently; a different one shows a
      // caution toast naming both.
      if (was != null && was.Key != op.Key)
      {
        Log.Info("waiting operation replaced: " + was.Describe() + " by " + op.Describe());
        Toast("caution", "ui.toast.queuereplaced", new object[] {
          (Func<string>)delegate { return was.What; }, (Func<string>)delegate { return op.What; } },
          null, null, "queue");
      }
      queued = op;
      // The log line names the running processes that made the operation wait.
      Log.Info("the game is running (" + string.Join(", ", S.Guard.Running().ToArray())
        + "); waiting for it to close: " + op.Describe());
      UpdateBanners();
      RaiseMany(new string[] { "HasQueued", "Queued", "InstallTip" });
      RaiseBottom();
    }

    public void CancelQueued(string why)
    {
      // Nothing waiting: nothing to cancel.
      if (queued == null) return;
      QueuedOp op = queued;
      Log.Info("waiting operation cancelled (" + why + "): " + op.Describe());
      queued = null;
      UpdateBanners();
      RaiseMany(new string[] { "HasQueued", "Queued", "InstallTip" });
      RaiseBottom();
      // Only a cancel by the player gets a status toast; others are logged.
      if (why == "player")
        SetStatus("ui.status.queuecancelled", (Func<string>)delegate { return op.What; });
    }

    /// <summary>Another project is about to open: its waiting install must not start
    /// the moment the game closes.</summary>
    public void LeavingProject(Project next)
    {
      // Only a waiting install is tied to a project; other queued operations survive a project
      // switch.
      if (queued == null || !queued.Install) return;
      // Reopening the same project keeps its waiting install.
      if (next != null && next.Id == queued.ProjectId) return;
      QueuedOp op = queued;
      CancelQueued("another mod opened");
      Toast("caution", "ui.toast.queuedropped.othermod", new object[] {
        (Func<string>)delegate { return op.What; } }, null, null, "queue");
    }

    private string QueuedBannerKey()
    {
      if (queued == null) return null;
      // "wait" while the game runs; after it closes, "ready-value" when an install is held by a
      // typed value, else "ready".
      if (gameRunning) return "wait";
      // An unapplied typed value keeps the install waiting until the player decides.
      return queued.Install && Editor != null && Editor.HasPendingInput ? "ready-value" : "ready";
    }

    private string queuedBanner;
    private bool resuming;

    public async void TryResumeQueued()
    {
      // The banner is rebuilt only when its state changed, such as a typed value being applied
      // while the game is closed.
      if (queued != null && QueuedBannerKey() != queuedBanner) UpdateBanners();
      // Every condition that can hold the operation back is checked here, since this is called
      // from the timer, dialog close and elsewhere.
      if (queued == null || resuming || gameRunning || IsBusy || dialog != null || !inApp) return;
      // An install never starts with an unapplied typed value; the banner asks the player to
      // decide.
      if (queued.Install && Editor != null && Editor.HasPendingInput) return;
      QueuedOp op = queued;
      // Cleared before running, so an operation that must wait again queues itself afresh.
      queued = null;
      // Guards against a second resume from the timer while this one is awaited.
      resuming = true;
      UpdateBanners();
      RaiseMany(new string[] { "HasQueued", "Queued", "InstallTip" });
      RaiseBottom();
      Log.Info("the game closed; the waiting operation runs now: " + op.Describe());
      try { await op.Resume(); }
      finally { resuming = false; }
    }


    /// <summary>Request the player's attention; the window may be minimised or
    /// covered by the game.</summary>
    public void Flash()
    {
      // Counts each call, then asks the window to flash.
      Flashes++;
      ZoneModStudio.App.Ui.Native.Flash(Owner);
    }

    private bool recoverPending;
    /// <summary>The player acknowledged the "other game version" banner.</summary>
    private bool otherBuildSeen;

    public void UpdateBanners()
    {
      // Rebuilt from scratch on each call; outside the app the list stays empty.
      Banners.Clear();
      if (!inApp) return;
      // A redirected install target shows a banner unless the public-display mode is on.
      if (S.InstallOverride != null && !Shown.Public)
        Banners.Add(new BannerVm { Id = "dev", Kind = "info", TextKey = "ui.banner.devtarget",
          TextArgs = new object[] { S.InstallOverride } });
      if (S.Stale)
      {
        BannerVm st = new BannerVm { Id = "stale", Kind = "warn", TextKey = "ui.banner.stale", SubKey = "ui.banner.stale.sub" };
        st.Actions.Add(new ActionVm("ui.act.reindex", delegate { StartIndex(S.Game, false); }, "BannerReindex", "primary"));
        Banners.Add(st);
      }
      // Stored so TryResumeQueued can tell when the queue banner's state changed.
      queuedBanner = QueuedBannerKey();
      if (queued != null)
      {
        QueuedOp op = queued;
        // A waiting banner is a warning; once the game closes it becomes information.
        bool ready = queuedBanner != "wait";
        BannerVm q = new BannerVm
        {
          Id = "queued", Kind = ready ? "info" : "warn",
          TextKey = ready ? "ui.banner.queued.ready" : "ui.banner.queued",
          TextArgs = new object[] { (Func<string>)delegate { return op.What; } },
          SubKey = ready ? null : op.Install ? "ui.banner.queued.sub" : "ui.banner.queued.mods.sub"
        };
        // A typed value holding an install gets a button that shows it.
        if (queuedBanner == "ready-value")
          q.Actions.Add(new ActionVm("ui.act.showvalue", delegate { if (Editor != null) Editor.ShowPending(); }, "QueueShowValue", "primary"));
        q.Actions.Add(new ActionVm("ui.act.cancel", delegate { CancelQueued("player"); }, "QueueCancel"));
        Banners.Add(q);
      }
      else if (gameRunning)
        Banners.Add(new BannerVm { Id = "running", Kind = "warn", TextKey = "ui.banner.running" });
      if (S.Project != null && S.Project.ReadOnly)
        Banners.Add(new BannerVm { Id = "readonly", Kind = "bad", TextKey = "ui.banner.readonly" });
      // Only projects with active edits and a different recorded build key are checked against
      // this game version.
      if (S.Project != null && S.Index != null && S.Project.Edits.Count > 0)
      {
        string buildKey = S.Project.Game.Str("buildKey");
        if (buildKey != null && buildKey != S.Index.BuildKey)
        {
          int changed = 0, missing = 0;
          var v = new GameIndexVanilla(S.Index);
          // Each edit is compared with this game's values: a changed original counts as changed, a
          // missing or moved field as missing.
          foreach (EditEntry e in S.Project.Edits)
          {
            RebaseResult r = Rebase.Check(e, v);
            if (r.State == "vanilla-changed") changed++;
            else if (r.State == "missing" || r.State == "moved") missing++;
          }
          // Nothing affected: an information banner shows until the player acknowledges it for
          // this session.
          if (changed == 0 && missing == 0)
          {
            if (!otherBuildSeen)
            {
              BannerVm ok = new BannerVm { Id = "otherbuild", Kind = "info", TextKey = "ui.banner.otherbuild.ok" };
              ok.Actions.Add(new ActionVm("ui.act.ok", delegate { otherBuildSeen = true; UpdateBanners(); }, "BannerOtherBuildOk"));
              Banners.Add(ok);
            }
          }
          else
          {
            // Missing fields make the banner bad, changed originals alone a warning. Example: two
            // changed and one missing give "bad" with both counts and a switch-off button for the
            // missing one.
            BannerVm ob = new BannerVm
            {
              Id = "otherbuild", Kind = missing > 0 ? "bad" : "warn",
              TextKey = "ui.banner.otherbuild", SubKey = "ui.banner.otherbuild.sub",
              SubArgs = new object[] { changed, missing }
            };
            ob.Actions.Add(new ActionVm("ui.act.whatwritten", delegate { ShowProjectPanel(); }, "BannerWhat"));
            // Switching off is offered only for an editable project.
            if (missing > 0 && !S.Project.ReadOnly)
              ob.Actions.Add(new ActionVm("off.act.missing", delegate { SwitchOffMissing(); }, "BannerOffMissing", "primary", missing));
            Banners.Add(ob);
          }
        }
      }
      // A waiting or stuck recovery links to the mods page; any other recorded result shows once
      // until acknowledged.
      if (S.LastRecover == "pending" || S.LastRecover == "stuck")
      {
        BannerVm rp = new BannerVm { Id = "recover", Kind = "warn",
          TextKey = S.LastRecover == "pending" ? "ui.banner.recoverpending" : "ui.banner.recoverstuck" };
        rp.Actions.Add(new ActionVm("ui.act.mymods", delegate { GoMods(); }, "BannerRecoverMods"));
        Banners.Add(rp);
      }
      else if (S.LastRecover != null)
      {
        BannerVm rd = new BannerVm { Id = "recover", Kind = "info", TextKey = "ui.banner.recover",
          TextArgs = new object[] { Loc.Get("ui.recover." + S.LastRecover) } };
        rd.Actions.Add(new ActionVm("ui.act.ok", delegate { S.LastRecover = null; UpdateBanners(); }, "BannerRecoverOk"));
        Banners.Add(rd);
      }
      // Bisect and text-link banners come last.
      AddR2Banners();
    }

    public void ShowMessage(MessageVm m) { Dialog = m; }

    /// <summary>Switches off every change whose field is gone in this game version.</summary>
    public void SwitchOffMissing()
    {
      if (S.Project == null || S.Index == null || Editor == null) return;
      // The same per-edit check as the banner, so the switched-off set matches the count shown.
      var v = new GameIndexVanilla(S.Index);
      List<string> keys = new List<string>();
      foreach (EditEntry e in S.Project.Edits)
      {
        RebaseResult r = Rebase.Check(e, v);
        if (r.State == "missing" || r.State == "moved") keys.Add(e.Key);
      }
      // Switched off under the reason "missing"; the result is how many were switched off.
      int n = Editor.SwitchKeys(keys, false, "missing", null, true);
      Log.Info("switched off " + n + " change(s) whose field is gone in this game version");
      // The banner is rebuilt, so it disappears once nothing is missing.
      UpdateBanners();
    }

    public void ShowHowToCheck()
    {
      Log.Info("how to check in game: opened");
      // An information message with a second line and a shortcut to the mods page.
      MessageVm m = new MessageVm { TitleKey = "gate.how.title", TextKey = "gate.how.text", Kind = "info", Id = "howtocheck" };
      m.Text2Key = "gate.how.text2";
      m.Text2Tone = "info";
      m.Actions.Add(new ActionVm("ui.act.close", delegate { Dialog = null; }, "HowClose"));
      m.Actions.Add(new ActionVm("ui.act.mymods", delegate { Dialog = null; GoMods(); }, "HowMods", "primary"));
      ShowMessage(m);
    }

    public void OpenLogCheck(string modName)
    {
      Log.Info("log check opened" + (modName != null ? " for " + modName : ""));
      Dialog = new LogCheckVm(this, modName);
    }

    public void OpenWizard(string modName)
    {
      // Opens only inside the app; any dialog is closed first.
      if (!inApp) return;
      Dialog = null;
      CheckWizardVm old = page as CheckWizardVm;
      // An open wizard is detached before a new one replaces it.
      if (old != null) old.Detach();
      Log.Info("check wizard opened for " + modName);
      Page = new CheckWizardVm(this, modName);
    }

    public List<EditEntry> LockedEdits(Project p, GameIndex gi)
    {
      // Edits that use values the game's gates lock; BuildCore refuses to build while any remain.
      return Gates.LockedEdits(p, gi);
    }

    /// <summary>One entry point into ErrorVm: every error card gets its next step here.</summary>
    public ErrorVm ShowError(Exception e, params ActionVm[] extra)
    {
      // The card is built from the exception; extra actions come before code-specific ones.
      ErrorVm vm = ErrorVm.From(e);
      foreach (ActionVm a in extra) vm.Actions.Add(a);
      switch (vm.Code)
      {
        case "E01":
          // The E01 case offers picking the game folder again, from settings when already in the
          // app.
          vm.Actions.Add(new ActionVm("ui.act.pickfolder",
            delegate { Dialog = null; GoFindGame(InApp); }, "ErrPickFolder"));
          break;
        // The E03 and E19 cases get an explanation and a picker for the compression library.
        case "E03": case "E19":
          vm.ExtraKey = "ui.oodle.why";
          vm.Actions.Add(new ActionVm("ui.act.pickdll", delegate {
            string dll = Native.PickFile(Owner, Loc.Get("ui.oodle.pick.title"),
              "oo2core / oo2ext (*.dll)|oo2core*.dll;oo2ext*.dll|DLL (*.dll)|*.dll", null);
            // Cancelling the picker keeps the card open.
            if (dll == null) return;
            Dialog = null;
            S.Settings.Data["oodlePick"] = dll;
            S.Save();
            // The picked file is saved, then used where it is needed: a rerun of indexing, the
            // find-game step, or a status message otherwise.
            if (page is IndexVm) ((IndexVm)page).Run();
            else if (page is FindGameVm) ((FindGameVm)page).UseDll(dll);
            else SetStatus("ui.status.oodlepicked");
          }, "ErrPickDll", "primary"));
          break;
        case "E05":
          // The E05 case offers reindexing the current game.
          vm.Actions.Add(new ActionVm("ui.act.reindex", delegate {
            Dialog = null;
            StartIndex(S.Game, false);
          }, "ErrReindex", "primary"));
          break;
        case "E11":
          // The E11 case opens the mods folder, only when an install folder is known.
          if (S.InstallRoot != null)
            vm.Actions.Add(new ActionVm("ui.act.openmods",
              delegate { Native.ShowInExplorer(ZoneModStudio.Core.Safety.GameWriteGate.ModsDir(S.InstallRoot)); },
              "ErrOpenMods"));
          break;
        case "E12":
          // The game already has the folder name the mod needs.
          if (S.Project != null)
          {
            // The E12 case offers renaming through the project panel's about tab, only with a
            // project open.
            vm.ExtraKey = "ui.err.rename.hint";
            vm.Actions.Add(new ActionVm("ui.act.rename", delegate {
              Dialog = null;
              ShowProjectPanel("about");
            }, "ErrRename", "primary"));
          }
          break;
        case "E17":
          // The E17 case links to settings.
          vm.Actions.Add(new ActionVm("ui.act.settings", delegate {
            Dialog = null;
            GoSettings();
          }, "ErrSettings", "primary"));
          break;
      }
      // Close is the primary button only when no other action was added, so each card has exactly
      // one primary choice.
      vm.Actions.Add(new ActionVm("ui.act.close", delegate { Dialog = null; },
        "ErrClose", vm.Actions.Count == 0 ? "primary" : "normal"));
      Dialog = vm;
      return vm;
    }

    /// <summary>
    /// The changes tab is the default.
    /// </summary>
    public void ShowProjectPanel() { ShowProjectPanel("changes"); }
    public void ShowProjectPanel(string tab)
    {
      // Without a project the panel does not open.
      if (S.Project == null) return;
      ProjectPanelVm pp = new ProjectPanelVm(this);
      pp.SetTab(true, tab);
      Dialog = pp;
    }
    /// <summary>A just-named project is only remembered once it is first saved.</summary>
    public void StartUnsaved(Project p) { unsavedNew = p; }
    /// <summary>
    /// Matches by reference, so only the exact project object that was started counts.
    /// </summary>
    public bool IsUnsavedNew { get { return unsavedNew != null && ReferenceEquals(unsavedNew, S.Project); } }
    public void DropUnsavedNew()
    {
      // A named project that was never written is only logged, then forgotten.
      if (unsavedNew != null && !File.Exists(unsavedNew.FilePath ?? ""))
        Log.Info("the named mod " + unsavedNew.ModName + " had no change and was not saved");
      unsavedNew = null;
    }

    public void ProjectSaved()
    {
      // Only the first save of the project started through StartUnsaved adds it to the recent list
      // and shows the created toast.
      if (unsavedNew == null || !ReferenceEquals(unsavedNew, S.Project)) return;
      unsavedNew = null;
      S.Remember(S.Project);
      Log.Info("project created: " + S.Project.ModName + " at " + S.Project.FilePath + " (with its first change)");
      Toast("done", "ui.status.projectcreated", new object[] { S.Project.ModName }, null, null, "created");
    }

    public void OpenProject(string path, bool remember = true)
    {
      // Loaded first, so a failing load throws before anything about the current project changes.
      Project p = Project.Load(path);
      DropUnsavedNew();
      // A waiting install of another project is dropped before the switch.
      LeavingProject(p);
      S.Project = p;
      Log.Info("project opened: " + p.ModName + " with " + p.Edits.Count + " change(s)");
      // Remembered when asked or when the loaded project has a file path.
      if (remember || p.FilePath != null) S.Remember(p);
      ProjectChanged();
      // May show the magazine question right after opening.
      MaybeMagazineNotice();
    }

    /// <summary>Asks once per project: weapon changes the game does not use can be
    /// moved to their magazine, or kept as they are.</summary>
    public bool MaybeMagazineNotice()
    {
      Project p = S.Project;
      GameIndex gi = S.Index;
      // Needs an editable project, an index and the editor; otherwise no question.
      if (p == null || p.ReadOnly || gi == null || Editor == null) return false;
      // Asked once per project and never over another dialog.
      if (Dialog != null || MagazineMove.Seen(S.Settings.Data, p)) return false;
      List<MagazineMoveItem> items;
      // A failed search is logged and counts as nothing to ask.
      try { items = MagazineMove.Find(p, gi); }
      catch (Exception e) { Log.Warn("magazine check of " + p.ModName + " failed: " + e.Message); return false; }
      if (items.Count == 0) return false;
      MessageVm m = new MessageVm
      {
        TitleKey = "mag.notice.title", TextKey = "mag.notice.text",
        TextArgs = new object[] { (Func<string>)delegate { return ProjectTitle(p); } },
        Kind = "warn", Id = "magnotice"
      };
      // Lines are produced on each read, so they follow the current language.
      m.ItemsSource = delegate { return MagazineNoticeLines(gi, items); };
      m.Relocalize();
      // Other visible weapons that use a magazine the move would change.
      List<Record> sharedWeapons = new List<Record>();
      foreach (MagazineMoveItem x in items) if (x.CanMove)
        foreach (Record w in Magazines.WeaponsUsing(gi, x.Magazine, false))
          if (!x.Weapons.Contains(w) && !w.Hidden && Labels.Display(w) != w.Key && !sharedWeapons.Contains(w))
            sharedWeapons.Add(w);
      if (sharedWeapons.Count > 0)
      {
        m.Text2Key = "mag.notice.shared";
        m.Text2Args = new object[] { (Func<string>)delegate { return SharedNames(sharedWeapons); } };
        m.Text2Tone = "link";
      }
      // Move is offered only when at least one change can be moved; otherwise Keep is the primary
      // button.
      bool any = items.Any(delegate (MagazineMoveItem x) { return x.CanMove; });
      m.Actions.Add(new ActionVm("mag.notice.keep", delegate {
        // Either answer is recorded per project, so the question does not come back.
        MagazineMove.MarkSeen(S.Settings.Data, p, "kept");
        S.Save();
        Dialog = null;
        Log.Info("magazine notice for " + p.ModName + ": kept as it is");
      }, "MagNoticeKeep", any ? null : "primary"));
      if (any) m.Actions.Add(new ActionVm("mag.notice.move", delegate {
        MagazineMove.MarkSeen(S.Settings.Data, p, "moved");
        S.Save();
        Dialog = null;
        Log.Info("magazine notice for " + p.ModName + ": move asked");
        // Only the edits are handed over; the editor performs the move.
        Editor.MoveToMagazine(items.Select(delegate (MagazineMoveItem x) { return x.Edit; }).ToList(), "notice");
      }, "MagNoticeMove", "primary"));
      // The log line lists root, value and state for every item found.
      Log.Info("magazine notice for " + p.ModName + ": " + items.Count + " weapon change(s) the game does not use ("
        + string.Join(", ", items.Select(delegate (MagazineMoveItem x) { return x.Edit.Root + "=" + x.Value + " " + x.State; }).ToArray()) + ")");
      ShowMessage(m);
      return true;
    }

    /// <summary>Lazy so Relocalize re-reads the current language.</summary>
    private static IEnumerable<string> MagazineNoticeLines(GameIndex gi, List<MagazineMoveItem> items)
    {
      foreach (MagazineMoveItem x in items)
      {
        string name = MagazineNoticeName(gi, x);
        // One line per item by state: move shows the value and the magazine's own value, same
        // shows the value, the conflicts name the other side, and anything else says there is no
        // field.
        if (x.State == "move")
          yield return Loc.F("mag.notice.item", name, Fmt.Raw(x.Value, "int"), Fmt.Raw(x.MagazineVanilla, "int"));
        else if (x.State == "same")
          yield return Loc.F("mag.notice.item.same", name, Fmt.Raw(x.Value, "int"));
        else if (x.State == "conflict-shared" && x.Other != null)
          yield return Loc.F("mag.notice.item.conflict.shared", MagazineNoticeName(gi, x, x.Other), Fmt.Raw(x.Value, "int"), MagazineNoticeName(gi, x.Other, x), Fmt.Raw(x.Other.Value, "int"));
        else if (x.State == "conflict-edited" && x.MagazineEdited != null)
          yield return Loc.F("mag.notice.item.conflict.edited", name, Fmt.Raw(x.Value, "int"), Fmt.Raw(x.MagazineEdited, "int"));
        else
          yield return Loc.F("mag.notice.item.nofield", name, Fmt.Raw(x.Value, "int"));
      }
    }

    /// <summary>Up to six distinct quoted names, then a "more" count.</summary>
    private static string SharedNames(List<Record> weapons)
    {
      var names = new List<string>();
      foreach (Record w in weapons)
      {
        // Duplicates are checked on the quoted display name, so two weapons showing the same name
        // count once.
        string q = Labels.Quoted(Labels.Display(w));
        if (!names.Contains(q)) names.Add(q);
      }
      // Example: eight distinct names give the first six joined by commas followed by a "more"
      // text for two.
      return string.Join(", ", names.Take(6).ToArray()) + (names.Count > 6 ? " " + Loc.F("ui.inherit.more", names.Count - 6) : "");
    }

    /// <summary>The weapon a line is about: a visible, named one first. Null only
    /// when nothing uses the record.</summary>
    private static Record NoticeWeapon(MagazineMoveItem x)
    {
      // Prefers a visible weapon with a name in either language; otherwise the first weapon, or
      // null when the list is empty.
      return x.Weapons.FirstOrDefault(delegate (Record w) { return !w.Hidden && (w.NameUk != null || w.NameEn != null); })
        ?? x.Weapons.FirstOrDefault();
    }

    public static string MagazineNoticeName(GameIndex gi, MagazineMoveItem x)
    {
      Record w = NoticeWeapon(x);
      // Without any weapon the edit's root stands in as the name.
      if (w == null) return x.Edit.Root;
      string q = Labels.Quoted(Labels.Display(w));
      return q;
    }

    /// <summary>When two lines name weapons with the same display name, the
    /// role of each is added so they can be told apart.</summary>
    public static string MagazineNoticeName(GameIndex gi, MagazineMoveItem x, MagazineMoveItem against)
    {
      Record w = NoticeWeapon(x);
      Record other = against == null ? null : NoticeWeapon(against);
      string name = MagazineNoticeName(gi, x);
      // Plain name when a side has no weapon, both are the same record, or their normalized
      // display names differ.
      if (gi == null || w == null || other == null || ReferenceEquals(w, other)
        || GameIndex.Normalize(Labels.Display(w)) != GameIndex.Normalize(Labels.Display(other)))
        return name;
      // The role is relative to a same-name ancestor of either weapon, or to the weapon itself
      // when neither has one.
      Record anc = gi.SameNameAncestor(w, Loc.I.Lang) ?? gi.SameNameAncestor(other, Loc.I.Lang) ?? w;
      return name + " (" + Labels.Role(gi, w, anc) + ")";
    }

    /// <summary>The mod name changed: the window title follows.</summary>
    public void RaiseTitle() { Raise("Title"); }

    public void ProjectChanged()
    {
      // Install state first, so the editor and banners below see the current one.
      RefreshInstallState();
      if (Editor != null) Editor.ProjectChanged();
      // Bisect and text-link state follow the project change here.
      ProjectChangedR2();
      RaiseMany(new string[] { "Title" });
      RaiseProject();
      UpdateBanners();
      Cmd.Requery();
    }

    public void NewProject(Action then)
    {
      // then runs after the new project is named.
      Dialog = new NewProjectVm(this, then);
    }

    /// <summary>Editor work is guaranteed a project first: if none is open, ask for
    /// a name, then run <paramref name="then"/>. Returns false when a dialog opened.</summary>
    public bool EnsureProject(Action then)
    {
      // Returns true at once with a project open; otherwise the naming dialog opens and then runs
      // later.
      if (S.Project != null) return true;
      NewProject(then);
      return false;
    }

    public List<string> LocalizedRebaseWarnings()
    {
      var w = new List<string>();
      // Empty without a project or index.
      if (S.Project == null || S.Index == null) return w;
      var v = new GameIndexVanilla(S.Index);
      foreach (EditEntry e in S.Project.Edits)
      {
        RebaseResult r = Rebase.Check(e, v);
        // Only edits whose original value changed get a line, naming the field, the old and new
        // original and the edit's value.
        if (r.State == "vanilla-changed")
          w.Add(Loc.F("ui.build.vanillachanged", new object[] {
            e.Root + " / " + e.PathText, e.Vanilla, r.CurrentVanilla, e.Value }));
      }
      // Weapon changes the game does not use get their own line before the build.
      try
      {
        foreach (MagazineMoveItem x in MagazineMove.Find(S.Project, S.Index))
          w.Add(Loc.F("mag.build.warn", MagazineNoticeName(S.Index, x), Fmt.Raw(x.Value, "int"), Fmt.Raw(x.MagazineEdited ?? x.MagazineVanilla ?? "?", "int")));
      }
      catch (Exception e) { Log.Warn("magazine check before the build failed: " + e.Message); }
      return w;
    }

    /// <summary>
    /// The card form: shows the build card or toast on success.
    /// </summary>
    public async void BuildCurrent() { await BuildCore(true); }
    /// <summary>Awaitable build; null on every path that did not produce a pak.</summary>
    public async Task<BuildResult> BuildCore(bool card)
    {
      // Every refusal returns null: typed value not committed, no project or index, stale index,
      // locked edits.
      if (!CommitPending()) return null;
      if (S.Project == null || S.Index == null) return null;
      // A stale index goes to the E05 card, which offers reindexing.
      if (S.Stale)
      {
        ShowError(new ZoneModStudio.Core.Diag.ZmsException("E05", "", null));
        return null;
      }
      // Project and index are captured, so the build uses the ones current when it started.
      Project p = S.Project;
      GameIndex gi = S.Index;
      // A saved value the game does not accept blocks the build before any write.
      List<EditEntry> locked = LockedEdits(p, gi);
      if (locked.Count > 0)
      {
        // The message names the gate of the first locked edit only.
        EditGate gate = Gates.GateOf(gi, p, locked[0]);
        string test = gate == null || gate.LockTest == null ? "?" : gate.LockTest;
        Log.Info("build blocked: " + locked.Count + " change(s) use what the game does not accept (check "
          + test + ", game " + gi.ProjectVersion + ")");
        ZoneModStudio.Core.Proof.GateTest gt = Gates.Test(test);
        MessageVm m = new MessageVm
        {
          TitleKey = "gate.blocked.title", TextKey = "gate.blocked.text", Kind = "warn", Id = "gateblocked",
          TextArgs = new object[] { (Func<string>)delegate { return Fmt.Count(locked.Count); },
            (Func<string>)delegate { return gt == null ? test : gt.Label(Loc.I.Lang); }, gi.ProjectVersion ?? "?" }
        };
        m.Text2Key = "gate.blocked.text2";
        m.Text2Tone = "info";
        // Up to eight locked edits are listed, then a "more" line: eleven give eight lines and "3
        // more".
        foreach (EditEntry e in locked.Take(8))
        {
          EditLineVm line = new EditLineVm { E = e, Owner = ProjectPanelVm.NamedOwner(gi, e), Technical = Technical };
          m.Items.Add(line.Name + " · " + line.FieldLabel
            + (Technical ? " (" + e.Root + "/" + e.PathText + ")" : ""));
        }
        if (locked.Count > 8)
          m.Items.Add(Loc.F("ui.inherit.more", locked.Count - 8));
        m.Actions.Add(new ActionVm("ui.act.whatwritten", delegate { Dialog = null; ShowProjectPanel(); }, "BlockedWhat"));
        m.Actions.Add(new ActionVm("ui.act.close", delegate { Dialog = null; }, "BlockedOk"));
        // Switch-off-and-build is offered only for an editable project with the editor present.
        if (!p.ReadOnly && Editor != null)
        {
          List<string> keys = locked.Select(delegate (EditEntry e) { return e.Key; }).ToList();
          m.Actions.Add(new ActionVm("gate.act.offbuild", async delegate {
            Dialog = null;
            // Switch off first, then build again.
            if (Editor.SwitchKeys(keys, false, "gate", test, false) > 0)
            {
              Log.Info("build: " + keys.Count + " locked change(s) switched off (check " + test + "); building again");
              await BuildCore(card);
            }
          }, "BlockedOffBuild", "primary", locked.Count));
        }
        ShowMessage(m);
        return null;
      }
      // Read on the UI thread before the background build starts.
      string outDir = S.BuildDir(p);
      Busy = new BusyVm("ui.busy.building");
      try
      {
        BuildResult r = await Task.Run<BuildResult>(delegate
        {
          try { return ModBuilder.Build(p, gi, outDir); }
          // A build folder that cannot be written is the same write-blocked family as install.
          catch (System.UnauthorizedAccessException ua)
          { throw new ZoneModStudio.Core.Diag.ZmsException(S.Roots.Mode == "user" ? "E17" : "E11", outDir, ua); }
        });
        Busy = null;
        Log.Info("built " + r.PakPath + " sha256 " + r.PakSha256);
        // The built status is routine, so it shows no toast of its own.
        SetStatus("ui.status.built", Path.GetFileName(r.PakPath));
        // Installs build without a card; their own result is shown later.
        if (card)
        {
          var bc = BuildCardVm.From(this, r, LocalizedRebaseWarnings());
          // An experimental build or any warning gets the full card; a clean build only gets a
          // toast.
          if (bc.Experimental || bc.Warnings.Count > 0) // otherwise a toast
            Dialog = bc;
          else
          {
            string pak = r.PakPath;
            Toast("done", "ui.toast.built", new object[] { Fmt.Bytes(r.PakBytes) },
              "ui.act.folder", delegate { Native.ShowInExplorer(pak); }, "built");
          }
        }
        LastBuild = r;
        // The mods page refreshes on its next showing.
        if (Mods != null) Mods.MarkDirty();
        return r;
      }
      catch (ZoneModStudio.Core.Diag.ZmsException ne) when (ne.Code == "E09")
      {
        Busy = null;
        Log.Info("build: nothing to build, the mod " + p.ModName + " has no changes");
        Dialog = BuildCardVm.NothingCard(this);
        return null;
      }
      catch (Exception e)
      {
        Busy = null;
        ShowError(e);
        return null;
      }
    }

    /// <summary>
    /// The direct form, not from the queue.
    /// </summary>
    public async void InstallCurrent() { await InstallCurrentCore(false); }

    /// <summary>Builds and installs the open project; while the game runs the
    /// install waits for it to close.</summary>
    public async Task InstallCurrentCore(bool fromQueue)
    {
      // A typed value that fails to commit stops the install.
      if (!CommitPending() || S.Project == null) return;
      if (S.Project.Edits.Count == 0)
      {
        Log.Info("install: the mod " + S.Project.ModName + " has no changes; nothing to install"
          + (fromQueue ? " (after waiting for the game)" : ""));
        // Only an install that waited gets a toast; a direct one just refreshes the bottom note.
        if (fromQueue)
        {
          string tit = ProjectTitle(S.Project);
          Toast("caution", "ui.toast.queuedropped.empty", new object[] {
            (Func<string>)delegate { return Labels.Quoted(tit); } }, null, null, "queue");
        }
        RaiseBottom();
        return;
      }
      // Checked before building, so nothing is built while the game runs; the install waits with a
      // resume bound to this project.
      if (S.Guard.Running().Count > 0)
      {
        Queue(new QueuedOp
        {
          BusyKey = "ui.busy.installing", Title = ProjectTitle(S.Project),
          Install = true, ProjectId = S.Project.Id,
          Resume = InstallResume()
        });
        return;
      }
      // Builds without a card; a null result means the build refused or failed and has already
      // shown why.
      BuildResult r = await BuildCore(false);
      if (r == null) return;
      // Read the project after the build.
      string projectId = S.Project.Id, modName = S.Project.ModName, pak = r.PakPath;
      JObject manifest = r.Manifest;
      // Kept before the install, so the result can tell a first install from an update.
      bool wasInstalled = ProjectInstalled;
      // Paks of this project's earlier names that could not be removed.
      List<string> leftovers = new List<string>();
      string title = ProjectTitle(S.Project);
      JObject co = S.Project.Imported == null ? null : S.Project.Imported.Obj("source");
      // A project imported as the same mod adopts the existing install.
      bool adopt = co != null && co.Bool("sameMod", false);
      await RunModOp("ui.busy.installing", delegate (Installer ins)
      {
        ModStatus res = ins.Install(pak, manifest, adopt, false);
        // Paks this project installed under earlier names are removed; those that fail to go are
        // listed as leftovers on the card.
        foreach (ModStatus st in ins.List())
          if (!st.Foreign && (st.State == "installed" || st.State == "newer" || st.State == "otherbuild")
            && !string.Equals(st.ModName, modName, StringComparison.OrdinalIgnoreCase)
            && RegistryProject(ins, st.ModName) == projectId)
          {
            try { ins.Remove(st.ModName); }
            catch (Exception e) { Log.Warn("old name " + st.ModName + " not removed: " + e.Message); leftovers.Add(st.PakFile); }
          }
        return res;
      }, delegate (ModStatus st)
      {
        SetStatus("ui.status.installed", st.PakFile);
        // The history marks the state the game now carries.
        MakeInstallPoint(st);
        InstalledVm card = new InstalledVm(this) { ModTitle = ProjectTitle(S.Project), ModName = modName,
          Changes = S.Project.Edits.Count,
          Leftovers = leftovers.Count > 0 ? string.Join(", ", leftovers.ToArray()) : null,
          Queued = fromQueue, Updated = wasInstalled };
        // A plain update is a toast; a first install, leftovers or a waited install get the card.
        if (!wasInstalled || leftovers.Count > 0 || fromQueue) Dialog = card;
        else Toast("done", "ui.toast.updated", new object[] { card.ModTitle },
          "ui.act.howcheck", delegate { OpenWizard(modName); }, "installed");
      }, InstallResume(), title, install: true, fromQueue: fromQueue, projectId: projectId);
    }
    /// <summary>History point at install: what the game now carries.</summary>
    private void MakeInstallPoint(ModStatus st)
    {
      try
      {
        ProjectHistory hist = Editor == null || S.Project == null ? null : Editor.History;
        // Without history or status there is nothing to mark.
        if (hist == null || st == null) return;
        JObject bot = new JObject();
        bot["pakSha256"] = st.Sha256;
        bot["modVersion"] = S.Project.ModVersion;
        // The protected hash is set to the current edits before the point is made.
        hist.ProtectEditsHash = S.Project.EditsHash();
        HistoryPoint _p = hist.Make("install", null, bot, PointNameVm.GameOf(this));
        Log.Info("checkpoint at install: " + (_p == null ? "-" : _p.Id));
        HistoryChanged();
      }
      catch (Exception e) { Log.Warn("install checkpoint not made: " + e.Message); }
    }

    /// <summary>The project id is captured now: a waiting install must not follow
    /// the player to another mod.</summary>
    private Func<Task> InstallResume()
    {
      string pid = S.Project == null ? null : S.Project.Id;
      string title = ProjectTitle(S.Project);
      return delegate
      {
        // When another project is open by then, the waiting install is skipped with a caution
        // toast and a completed task.
        if (S.Project == null || S.Project.Id != pid)
        {
          Log.Info("the waiting install belonged to another mod; skipped");
          Toast("caution", "ui.toast.queuedropped.othermod",
            new object[] { (Func<string>)delegate { return Loc.F("ui.queued.what.install", Labels.Quoted(title)); } },
            null, null, "queue");
          return System.Threading.Tasks.Task.FromResult(0);
        }
        // Reruns the whole install, with its checks, marked as from the queue.
        return InstallCurrentCore(true);
      };
    }

    /// <summary>
    /// Holds project id and edits hash pairs, so the close question about changes not in the game
    /// is asked once per saved state.
    /// </summary>
    private readonly HashSet<string> notInGameAsked = new HashSet<string>(StringComparer.Ordinal); // one question per saved state

    private string NotInGameKey()
    {
      // Example: project "a1" with edits hash "h9" gives "a1|h9"; any new edit changes the stamp
      // and the question can come again.
      return S.Project == null ? "" : S.Project.Id + "|" + S.Project.EditsHash();
    }

    /// <summary>Called before the window closes; false when a question was shown instead.</summary>
    public bool ReadyToClose()
    {
      if (Editor != null) Editor.FlushHistory();
      // The deferred close from CloseNow passes straight through.
      if (closeConfirmed) { Log.Info("Studio closed"); return true; }
      // A typed value that needs no question is applied before closing.
      if (Editor != null && Editor.HasPendingInput && S.Project != null
        && !Editor.PendingNeedsQuestion() && dialog == null)
        Editor.CommitPending();
      bool pending = Editor != null && Editor.HasPendingInput;
      QueuedOp waiting = queued;
      string stamp = NotInGameKey();
      // Asks when an editable project has edits the game does not carry, either not installed here
      // or outdated, and this state was not asked about yet.
      bool notIn = S.Project != null && !S.Project.ReadOnly
        && ChangesCount > 0 && (!installedHere || ProjectOutdatedInGame)
        && !notInGameAsked.Contains(stamp);
      // Nothing pending, nothing waiting, nothing to ask: the window closes.
      if (!pending && waiting == null && !notIn)
      {
        Log.Info("Studio closed");
        return true;
      }
      string lost = pending ? Editor.PendingDescription() : null;
      string tit = ProjectTitle(S.Project);
      // Closing anyway logs what is lost, cancels the waiting operation and closes without asking
      // again.
      Action closeAnyway = delegate
      {
        if (pending) Log.Info("Studio closed without the typed value: " + lost);
        if (waiting != null) CancelQueued("Studio closed");
        if (notIn) Log.Info("close: closed with changes that are not in the game");
        CloseNow(confirmed: true);
      };
      MessageVm m;
      // The unapplied value comes first; a waiting operation or changes not in the game are added
      // as a second line, the queue taking precedence.
      if (pending)
      {
        string[] shown = Editor.PendingShown();
        Log.Info("close: a typed value is not applied; asking: " + lost);
        m = new MessageVm { TitleKey = "ui.close.unapplied.title", TextKey = "ui.close.unapplied",
          TextArgs = new object[] { shown[0], shown[1] }, Kind = "warn", Id = "closeunapplied" };
        if (waiting != null)
        {
          m.Text2Key = "ui.close.also.queued";
          m.Text2Args = new object[] { (Func<string>)delegate { return waiting.What; } };
          m.Text2Tone = "caution";
        }
        else if (notIn)
        {
          m.Text2Key = "ui.close.also.notingame";
          m.Text2Args = new object[] { (Func<string>)delegate { return ProjectTitle(S.Project); } };
          m.Text2Tone = "caution";
        }
        m.Actions.Add(new ActionVm("ui.act.closewithout", closeAnyway, "CloseConfirm", "danger"));
        m.Actions.Add(new ActionVm("ui.act.apply", delegate {
          Dialog = null;
          Log.Info("close: the player applies the typed value first");
          // Closes only when the value applied without opening a dialog and nothing is left
          // pending.
          if (CommitPending() && dialog == null && (Editor == null || !Editor.HasPendingInput))
            CloseNow(false);
        }, "CloseApply"));
        m.Actions.Add(new ActionVm("ui.act.goback", delegate { Dialog = null; }, "CloseBack", "primary"));
      }
      else if (waiting != null)
      {
        Log.Info("close: an operation waits for the game; asking: " + waiting.Describe());
        m = new MessageVm { TitleKey = "ui.close.queued.title", TextKey = "ui.close.queued",
          TextArgs = new object[] { (Func<string>)delegate { return waiting.What; } },
          Kind = "warn", Id = "closequeued" };
        m.Actions.Add(new ActionVm("ui.act.closecancel", closeAnyway, "CloseConfirm", "danger"));
        m.Actions.Add(new ActionVm("ui.act.goback", delegate { Dialog = null; }, "CloseBack", "primary"));
      }
      else
      {
        // Stamped before showing, so a second close attempt in the same state closes without the
        // question.
        notInGameAsked.Add(stamp);
        Log.Info("close: the mod " + S.Project.ModName + " has changes that are not in the game; asking");
        m = new MessageVm { TitleKey = "ui.close.notingame.title", TextKey = "ui.close.notingame.text",
          TextArgs = new object[] { tit }, Kind = "warn", Id = "closenotingame" };
        m.Actions.Add(new ActionVm("ui.act.goback", delegate { Dialog = null; }, "CloseBack"));
        m.Actions.Add(new ActionVm("ui.act.closeanyway", closeAnyway, "CloseAnyway"));
        // The install button says update or install depending on what the game carries.
        m.Actions.Add(new ActionVm(ProjectOutdatedInGame ? "ui.act.updateingame" : "ui.act.installnow",
          delegate { Dialog = null; InstallCurrent(); }, "CloseInstall", "primary"));
      }
      Dialog = m;
      // False tells the window host to cancel this close.
      return false;
    }

    public void CloseNow(bool confirmed)
    {
      // The history is written out before the window goes.
      if (Editor != null) Editor.FlushHistory();
      Dialog = null;
      // The window host's close; Owner.Close is only the fallback.
      Action close = CloseWindow != null ? CloseWindow : new Action(delegate { if (Owner != null) Owner.Close(); });
      // Deferred one dispatcher pass.
      Application.Current?.Dispatcher.BeginInvoke((Action)delegate {
        closeConfirmed = confirmed; // the close passes through the window's Closing, which must not ask again
        try { close(); } finally { closeConfirmed = false; }
      });
    }

    /// <summary>Called when the window loses focus.</summary>
    public void WindowDeactivated()
    {
      if (!inApp || Editor == null || dialog != null || IsBusy) return;
      // Leaving the window applies the typed value as the editor decides, but never while a dialog
      // or busy state is showing.
      Editor.ApplyOnLeave();
    }

    /// <summary>Called when the window gets focus back.</summary>
    public void WindowActivated()
    {
      if (!inApp || Editor == null || dialog != null || IsBusy) return;
      // Coming back returns to the pending value under the same conditions.
      Editor.ReturnToPending();
    }

    /// <summary>The player's chosen language first; a mod titled only in the other
    /// language is shown in that one rather than falling back to the folder name.</summary>
    public static string ProjectTitle(Project p)
    {
      if (p == null) return "";
      // Example: with Ukrainian chosen and a title holding only English "X", the result is "X";
      // with no title at all it is ModName.
      JObject t = p.Data.Obj("title");
      string s = t == null ? null : t.Str(Loc.I.Lang);
      if (string.IsNullOrEmpty(s) && t != null)
        s = t.Str(Loc.I.Lang == "uk" ? "en" : "uk");
      return string.IsNullOrEmpty(s) ? p.ModName : s;
    }

    /// <summary>Whose project the registry has for this mod name in this game's mods folder.</summary>
    private static string RegistryProject(Installer ins, string modName)
    {
      // Without a "games" object there is no owner.
      JObject games = ins.LoadRegistry().Obj("games");
      if (games == null) return null;
      foreach (string gk in games.Keys)
      {
        List<object> mods = games.Obj(gk).Arr("mods");
        if (mods == null) continue;
        // A mod entry's own modsDir is used when present, else its game's; the first entry
        // matching name and folder decides.
        foreach (JObject m in mods)
          if (string.Equals(m.Str("modName"), modName, StringComparison.OrdinalIgnoreCase)
            && string.Equals(ZoneModStudio.Core.Safety.PathRules.Full(m.Str("modsDir") ?? games.Obj(gk).Str("modsDir") ?? ""),
              ZoneModStudio.Core.Safety.PathRules.Full(ins.ModsDir), StringComparison.OrdinalIgnoreCase))
            return m.Str("projectId");
      }
      return null;
    }

    // A mod operation started while the game runs waits for it instead of failing.

    public async System.Threading.Tasks.Task RunModOp(string busyKey, Func<Installer, ModStatus> op,
      Action<ModStatus> done, Func<System.Threading.Tasks.Task> resume = null,
      string title = null, bool install = false, bool fromQueue = false, string projectId = null)
    {
      // Without a resume from the caller, waiting reruns this same operation marked as from the
      // queue.
      Func<System.Threading.Tasks.Task> again = resume != null ? resume
        : new Func<System.Threading.Tasks.Task>(delegate { return RunModOp(busyKey, op, done, null, title, install, true, projectId); });
      // While the game runs the operation is queued, not started.
      if (S.Guard.Running().Count > 0) { Queue(new QueuedOp { BusyKey = busyKey, Title = title, Install = install, ProjectId = projectId, Resume = again }); return; }
      Log.Info("mod operation " + busyKey + " " + title + " starts; the game is not running"
        + (fromQueue ? " (it waited for the game to close)" : ""));
      Busy = new BusyVm(busyKey);
      try
      {
        // The installer is made on the background thread and the operation runs there.
        ModStatus st = await Task.Run<ModStatus>(delegate { return op(S.MakeInstaller()); });
        Busy = null;
        // The operation went through - a pending recover notice is stale.
        if (S.LastRecover == "pending" || S.LastRecover == "stuck") { S.LastRecover = null; recoverPending = false; UpdateBanners(); }
        if (Mods != null) Mods.Refresh();
        RefreshInstallState();
        // The caller's follow-up runs after views and install state are refreshed.
        if (done != null) done(st);
        // An operation that waited flashes the window, since the player may be in the game.
        if (fromQueue) Flash();
      }
      // A file in use: wait for the game if it runs again, otherwise explain.
      catch (ZoneModStudio.Core.Diag.ZmsException zq) when (zq.Code == "E10")
      {
        Busy = null;
        if (S.Guard.Running().Count > 0) { Queue(new QueuedOp { BusyKey = busyKey, Title = title, Install = install, ProjectId = projectId, Resume = again }); return; }
        Log.Info("mod operation " + busyKey + " " + title + " failed: the game is not running, but a file is in use by another program: " + zq.Detail);
        if (Mods != null) Mods.Refresh();
        RefreshInstallState();
        ShowError(new ZoneModStudio.Core.Diag.ZmsException("E25", zq.Detail, zq));
      }
      catch (Exception e)
      {
        // Any other failure refreshes the views and shows the error.
        Busy = null;
        Log.Info("mod operation " + busyKey + " failed: " + e.Message);
        if (Mods != null) Mods.Refresh();
        RefreshInstallState();
        ShowError(e);
      }
    }

    private string BisectFile
    {
      // The search's file sits next to a saved project; an unsaved project has none.
      get { return S.Project != null && S.Project.FilePath != null ? ZoneModStudio.Core.Edit.Bisect.FileFor(S.Project.FilePath) : null; }
    }

    /// <summary>Open the dialog for the open (or just-opened) project.</summary>
    public void StartBisect(string projectPath)
    {
      try
      {
        // A different project path opens that project first; any failure shows an error card.
        if (projectPath != null && (S.Project == null || !string.Equals(S.Project.FilePath, projectPath, StringComparison.OrdinalIgnoreCase)))
          Editor.OpenProjectFile(projectPath);
        GoEditor();
        Dialog = new BisectVm(this);
      }
      catch (Exception e) { ShowError(e); }
    }

    public void ResumeBisect()
    {
      Dialog = new BisectVm(this);
    }

    /// <summary>A name per switched change: record, and field when known.</summary>
    public string BisectName(string key)
    {
      string r, f;
      BisectNameParts(key, out r, out f);
      // Example: record "Rifle" and field "Damage" give "Rifle · Damage"; an unknown field gives
      // the record alone.
      return f == null ? r : r + " · " + f;
    }

    /// <summary>Same lookup as BisectName, with record and field apart.</summary>
    public void BisectNameParts(string key, out string record, out string field)
    {
      // Looks in active edits, then in switched-off ones; an unknown key becomes the record name
      // with no field.
      EditEntry e = S.Project == null ? null : S.Project.FindEdit(key)
        ?? S.Project.Disabled.FirstOrDefault(delegate (EditEntry x) { return x.Key == key; });
      if (e == null) { record = key; field = null; return; }
      Record gr = S.Index == null ? null : S.Index.Get(e.Layer, e.Group, e.Root);
      string fid = Owners.FieldOf(e);
      // The record shown is the owner that holds the field when it can be found, else the edited
      // record, else the root.
      Record rec = gr != null && fid != null ? Owners.Of(S.Index, gr, Loc.I.Lang, fid) : null;
      record = rec != null ? Labels.Display(rec) : gr != null ? Labels.Display(gr) : e.Root;
      field = EditNames.FieldLabel(fid ?? e.Raw.Str("fieldId"), e.Path);
    }

    /// <summary>A failed save is logged; the search keeps its state in memory.</summary>
    public void BisectSave()
    {
      string file = BisectFile;
      // Nothing to save without a search or a project file.
      if (Bisect == null || file == null) return;
      try
      {
        ZoneModStudio.Core.Edit.Bisect.Save(Bisect, file);
      }
      catch (Exception e) { Log.Warn("bisect.json not saved: " + e.Message); }
    }

    /// <summary>Sets up the current round: switches changes off, records one history
    /// step, then removes the mod (round 0) or installs the round's variant.</summary>
    public async System.Threading.Tasks.Task BisectConfigure(BisectVm vm)
    {
      if (Bisect == null || S.Project == null || Editor == null) return;
      // The snapshot before configuring lets the editor record the switch as one undoable step.
      Snapshot before = Snapshot.Of(S.Project);
      int n = ZoneModStudio.Core.Edit.Bisect.Configure(S.Project, Bisect);
      JObject bd = new JObject(); bd["round"] = Bisect.Round; bd["n"] = n;
      Editor.Commit(before, "bisect", bd, null);
      // Taken after the commit, so later edits outside the search make the hash differ.
      bisectHash = Snapshot.Of(S.Project).Hash;
      bisectProject = S.Project.Id;
      BisectSave();
      HistoryChanged();
      ProjectChanged();
      Log.Info("bisect round " + Bisect.Round + " (" + Bisect.Phase + "): " + Bisect.OffKeys().Count + " change(s) switched off");
      // Round zero tests without the mod, so an installed mod is removed; when none is installed,
      // the removal time is set at once.
      if (Bisect.Phase == "round0")
      {
        // The baseline is the mod's absence: remove it.
        string name = S.Project.ModName;
        JObject m0 = InstalledMods.Mod(this, name);
        if (m0 == null || m0.Str("state") != "installed") BisectRemovedUtc = DateTime.UtcNow;
        else await RunModOp("ui.busy.removing", delegate (Installer ins) { return ins.Remove(name); },
          delegate (ModStatus st) { BisectRemovedUtc = DateTime.UtcNow; SetStatus("ui.status.removed", name); },
          null, ProjectTitle(S.Project), install: false);
      }
      else
      {
        BisectRemovedUtc = null;
        // Later rounds install the project as now configured.
        await InstallCurrentCore(false);
      }
      // The log read for the previous round no longer applies.
      BisectLog = null;
      // An install card may have replaced the dialog, so the search dialog is shown again.
      if (!(Dialog is BisectVm)) Dialog = vm;
      vm.RaiseAll();
      UpdateBanners();
    }

    /// <summary>Reads the mod's log for the current step.</summary>
    public void BisectRefreshLog()
    {
      try { BisectLog = InstalledMods.ReadLog(this); }
      catch (Exception e) { Log.Warn("bisect log: " + e.Message); }
    }

    /// <summary>Keep the identified changes switched off, or put everything
    /// back the way it was.</summary>
    public void BisectFinish(bool keepOff)
    {
      if (Bisect == null || S.Project == null || Editor == null) return;
      BisectState bs = Bisect;
      // An empty culprit list is treated as nothing to keep off.
      List<string> culprit = keepOff ? ZoneModStudio.Core.Edit.Bisect.CulpritKeys(bs) : null;
      if (culprit != null && culprit.Count == 0) culprit = null;
      ProjectHistory hist = Editor.History;
      bool restored = false;
      // Restoring the checkpoint brings back the project as it was before the search; a failure is
      // logged and falls back to undoing by hand.
      if (bs.CheckpointId != null && hist != null)
        try { restored = hist.Restore(bs.CheckpointId) != null; if (restored) S.Project = hist.P; }
        catch (Exception e) { Log.Warn("bisect restore: " + e.Message); }
      if (!restored)
      {
        // Checkpoint lost: put the changes back by hand.
        Snapshot before = Snapshot.Of(S.Project);
        int m = ZoneModStudio.Core.Edit.Bisect.Unconfigure(S.Project, bs);
        JObject pr = new JObject(); pr["round"] = bs.Round; pr["n"] = m;
        Editor.Commit(before, "bisect", pr, null);
      }
      // Kept off: the culprit is switched off on top of the restored state.
      List<EditEntry> taken = new List<EditEntry>();
      int replaced = 0;
      if (culprit != null)
      {
        Snapshot beforeOff = Snapshot.Of(S.Project);
        // The culprit is switched off with a dated note; other switched-off variants it replaces
        // are collected in taken.
        replaced = Switches.Off(S.Project, culprit, "user",
          Loc.F("bisect.offnote", (DateTime.Now.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture))),
          taken);
        JObject bd = new JObject(); bd["n"] = replaced;
        Editor.Commit(beforeOff, "off", bd, null);
      }
      Log.Info("bisect finished: " + bs.Phase + (culprit != null ? ", the culprit stays off (" + culprit.Count + " change(s))" : ", everything as before")
        + (bs.Dirty ? ", the mod was edited during the search" : ""));
      // Finishing removes the working state.
      ZoneModStudio.Core.Edit.Bisect.Delete(BisectFile);
      Bisect = null;
      BisectRemovedUtc = null;
      bisectHash = null;
      Dialog = null;
      HistoryChanged();
      ProjectChanged();
      // When switching off replaced other variants, the toast names up to three with a "more"
      // count and offers undo.
      if (taken.Count > 0)
      {
        List<string> names = taken.Take(3).Select(delegate (EditEntry e) { return Editor.VariantName(e); }).ToList();
        string what = string.Join(", ", names.ToArray()) + (taken.Count > 3 ? " " + Loc.F("ui.inherit.more", taken.Count - 3) : "");
        Log.Info("bisect: switching the culprit off replaced " + taken.Count + " other switched-off variant(s)");
        Toast("caution", "off.toast.replaced", new object[] { replaced, what },
          "ui.act.undo", Editor.Undo, "bisect");
      }
      else Toast("done", culprit != null ? "bisect.toast.kept" : "bisect.toast.restored", null,
        "ui.act.install", delegate { InstallCurrent(); }, "bisect");
    }

    // ---------------------------------------------------------------------
    // Bisect.json lifecycle (project open/switch)
    // ---------------------------------------------------------------------

    private void BisectProjectChanged()
    {
      // No project: no search.
      if (S.Project == null)
      {
        Bisect = null;
        bisectProject = null;
        return;
      }
      // Another project: its own search file is loaded, and a finished search or one for another
      // id is ignored.
      if (bisectProject != S.Project.Id)
      {
        bisectProject = S.Project.Id;
        Bisect = null;
        bisectHash = null;
        try
        {
          BisectState bs = ZoneModStudio.Core.Edit.Bisect.Load(BisectFile);
          if (bs != null && bs.ProjectId == S.Project.Id && !bs.Finished)
          {
            Bisect = bs;
            bisectHash = Snapshot.Of(S.Project).Hash;
          }
        }
        catch (Exception e) { Log.Warn("bisect.json not read: " + e.Message); }
        return;
      }
      // Same project, changed outside the search: mark the search as dirty.
      if (Bisect != null && !Bisect.Finished && bisectHash != null
        && Snapshot.Of(S.Project).Hash != bisectHash && !Bisect.Dirty)
      {
        Bisect.Dirty = true;
        BisectSave();
        Log.Info("bisect: the mod was edited during the search");
      }
    }

    // ---------------------------------------------------------------------
    // Banners (outside the dialog only: the dialog itself shows its mode)
    // ---------------------------------------------------------------------

    private void AddBisectBanners()
    {
      // Only an unfinished search shows a banner, and none while its dialog is open.
      if (Bisect == null || Bisect.Finished) return;
      if (Dialog is BisectVm) return; // the dialog shows the same words itself
      // A dirty search puts Stop before Continue; a clean one offers Continue first.
      if (Bisect.Dirty)
      {
        BannerVm b = new BannerVm { Id = "bisectdirty", Kind = "warn", TextKey = "bisect.banner.dirty" };
        b.Actions.Add(new ActionVm("bisect.act.stop", delegate { BisectFinish(false); }, "BannerBisectStop"));
        b.Actions.Add(new ActionVm("bisect.act.continue", delegate { ResumeBisect(); }, "BannerBisectResume", "primary"));
        Banners.Add(b);
        return;
      }
      BannerVm r = new BannerVm { Id = "bisect", Kind = "info", TextKey = "bisect.banner.resume", TextArgs = new object[] { Bisect.Round } };
      r.Actions.Add(new ActionVm("bisect.act.continue", delegate { ResumeBisect(); }, "BannerBisectResume", "primary"));
      r.Actions.Add(new ActionVm("bisect.act.stop", delegate { BisectFinish(false); }, "BannerBisectStop"));
      Banners.Add(r);
    }

    // ---------------------------------------------------------------------
    // Mod text file: the mod linked to a text file, per project. The file is
    // never overwritten while it holds lines Studio has not applied.
    // ---------------------------------------------------------------------

    public bool TextApplying { get; set; }

    public string TextBanner { get { return textBanner; } }

    private JObject TextLinks
    {
      get
      {
        // Created in settings on first read; it is written to disk by the next save.
        JObject o = S.Settings.Data.Obj("modText");
        if (o == null) { o = new JObject(); S.Settings.Data["modText"] = o; }
        return o;
      }
    }

    /// <summary>
    /// One link per project id.
    /// </summary>
    private JObject CurrentLink { get { return S.Project == null ? null : TextLinks.Obj(S.Project.Id); } }
    public string TextLinkPath { get { JObject o = CurrentLink; return o == null ? null : o.Str("path"); } }
    public bool TextWatch
    {
      // A link without the flag is watched.
      get { JObject o = CurrentLink; return o != null && o.Bool("watch", true); }
      // Changing the flag saves and restarts or stops the watcher.
      set { JObject o = CurrentLink; if (o == null) return; o["watch"] = value; S.Save(); StartTextWatch(); }
    }

    public ICommand ModTextCmd
    {
      // A null text opens the dialog with the mod's own text.
      get { return new Cmd(delegate { Dialog = new ModTextDialogVm(this, null); },
        delegate { return S.Project != null && S.Index != null && Dialog == null; }); }
    }
    public ICommand BisectCmd
    {
      // A search needs a saved project file.
      get { return new Cmd(delegate { StartBisect(null); },
        delegate { return S.Project != null && S.Project.FilePath != null && Dialog == null; }); }
    }

    /// <summary>Link with path; writeText null means adopt the file's current
    /// state. watch keeps following the file.</summary>
    public void TextLink(string path, string writeText, bool watch)
    {
      if (S.Project == null) return;
      string full = Path.GetFullPath(path);
      string text = writeText;
      // Writing marks textWriting so the watcher's echo of this write is ignored.
      if (writeText != null)
      {
        textWriting = true;
        try { ModTextSync.WriteText(full, writeText); }
        finally { textWriting = false; }
      }
      else text = ModTextSync.ReadShared(full);
      textHash = ModText.Hash(text);
      // The file counts as in step only when an index exists and every line matches the project.
      textSynced = S.Index != null && ModText.InSync(text, S.Project, S.Index, Loc.I.Lang, delegate (Record rec, string f) { return S.LabelFor(rec, f); });
      textBanner = null;
      JObject link = new JObject();
      link["path"] = full; link["hash"] = textHash; link["synced"] = textSynced; link["watch"] = watch;
      TextLinks[S.Project.Id] = link;
      S.Save();
      // Taken now, so later edits to the mod can be told apart from edits to the file.
      textProjectHash = Snapshot.Of(S.Project).Hash;
      textProject = S.Project.Id;
      Log.Info("mod text linked to a file" + (watch ? ", watching it" : "") + (textSynced ? "" : "; the file has lines that are not applied yet"));
      StartTextWatch();
      UpdateBanners();
    }

    public void TextUnlink()
    {
      if (S.Project == null) return;
      TextLinks.Remove(S.Project.Id);
      S.Save();
      StopTextWatch();
      textBanner = null;
      UpdateBanners();
    }

    private void StopTextWatch()
    {
      // Events are switched off before disposing.
      if (textWatcher != null) { textWatcher.EnableRaisingEvents = false; textWatcher.Dispose(); textWatcher = null; }
    }

    private void StartTextWatch()
    {
      StopTextWatch();
      string path = TextLinkPath;
      // Watches only a linked, watched file, and under the smoke harness only in the "r2text" run.
      if (path == null || !TextWatch || (S.Args.Smoke != null && S.Args.Smoke != "r2text")) return;
      string dir = Path.GetDirectoryName(path);
      if (dir == null || !Directory.Exists(dir)) return;
      try
      {
        // The whole directory is watched, since editors often save by replacing the file;
        // QueueTextRead keeps only the linked path.
        textWatcher = new FileSystemWatcher(dir) { NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite, IncludeSubdirectories = false };
        FileSystemEventHandler h = delegate (object s, FileSystemEventArgs e) { QueueTextRead(e.FullPath); };
        textWatcher.Changed += h; textWatcher.Created += h;
        textWatcher.Renamed += delegate (object s, RenamedEventArgs e) { QueueTextRead(e.FullPath); };
        textWatcher.EnableRaisingEvents = true;
      }
      catch (Exception e) { Log.Warn("mod text watch: " + e.Message); }
    }

    private void QueueTextRead(string path)
    {
      string linked = TextLinkPath;
      // Events for other files in the directory are dropped.
      if (linked == null || !string.Equals(Path.GetFullPath(path), linked, StringComparison.OrdinalIgnoreCase)) return;
      if (textWriting) return; // our own write comes back through the watcher
      Application app = Application.Current;
      if (app == null) return;
      // Watcher events arrive off the UI thread, so the debounce runs on the dispatcher.
      app.Dispatcher.BeginInvoke((Action)delegate
      {
        // Each event restarts a 400 ms timer: three events within that time lead to one read.
        if (textTimer == null) { textTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) }; textTimer.Tick += delegate { textTimer.Stop(); TextFileChanged(); }; }
        textTimer.Stop(); textTimer.Start();
      });
    }

    /// <summary>A changed file is applied on its own only when it removes nothing
    /// and the mod did not change too; otherwise a banner waits for the player.</summary>
    public void TextFileChanged()
    {
      string path = TextLinkPath;
      // No link, project, index or file: nothing to read.
      if (path == null || S.Project == null || S.Index == null || !File.Exists(path)) return;
      string text;
      string now;
      try { text = ModTextSync.ReadShared(path); }
      catch (Exception e) { Log.Warn("mod text file not read: " + e.Message); return; }
      now = ModText.Hash(text);
      // An unchanged hash means nothing new, as after Studio's own write.
      if (now == textHash) return; // our own round trip or a save without changes
      // True when the mod changed since the last sync with the file.
      bool both = textProject == S.Project.Id && textProjectHash != null && Snapshot.Of(S.Project).Hash != textProjectHash;
      TextPlan plan;
      try { plan = ModText.Plan(ModText.Parse(text, S.Index, Loc.I.Lang, delegate (Record rec, string f) { return S.LabelFor(rec, f); }), S.Project, S.Index); }
      catch (Exception e) { Log.Warn("mod text file not understood: " + e.Message); textBanner = "changed"; textBannerErrors = 1; textBannerRemoved = 0; UpdateBanners(); return; }
      // When both sides changed, only an empty and valid plan passes; anything else waits as a
      // conflict.
      if (both && (!plan.Ok || !plan.Empty)) { textBanner = "conflict"; Log.Info("mod text: the file and the mod both changed; waiting for the player"); UpdateBanners(); return; }
      // A valid plan that removes nothing is applied automatically and the new state recorded.
      if (plan.Ok && !plan.HasRemovals)
      {
        textHash = now; textSynced = true; SaveTextHash(); textBanner = null;
        if (!plan.Empty && Editor != null) Editor.ApplyText(plan, true);
        textProjectHash = Snapshot.Of(S.Project).Hash;
        UpdateBanners();
        return;
      }
      // Otherwise the banner counts errors and removals, switched-off lines included.
      textBanner = "changed"; textBannerErrors = plan.Errors.Count; textBannerRemoved = plan.Count("removed") + plan.Count("off");
      Log.Info("mod text file changed: " + textBannerErrors + " error(s), " + textBannerRemoved + " removal(s); not applied automatically");
      UpdateBanners();
    }

    private void SaveTextHash()
    {
      JObject l = CurrentLink;
      // Saved only when the project has a link.
      if (l != null) { l["hash"] = textHash; l["synced"] = textSynced; S.Save(); }
    }

    /// <summary>Forward applied text to the linked file only if the file still
    /// holds what we know.</summary>
    public void TextApplied(string text, string origin)
    {
      string path = TextLinkPath;
      if (path == null || S.Project == null || S.Index == null) return;
      try
      {
        // Forwarding is considered only when the file exists and the applied text matches the
        // project.
        if (File.Exists(path) && ModText.InSync(text, S.Project, S.Index, Loc.I.Lang, delegate (Record rec, string f) { return S.LabelFor(rec, f); }))
        {
          string now = ModText.Hash(ModTextSync.ReadShared(path));
          string h = ModText.Hash(text);
          // origin: the text the editor showed before; the file may still hold it.
          if (now == h || (origin != null && now == origin))
          {
            // Written only when the file holds the older text.
            if (now != h)
            {
              textWriting = true;
              try { ModTextSync.WriteText(path, text); }
              finally { textWriting = false; }
              Log.Info("mod text: the applied text was written to its file");
            }
            textHash = h;
            textSynced = true;
            SaveTextHash();
            textProjectHash = Snapshot.Of(S.Project).Hash;
            textProject = S.Project.Id;
            textBanner = null;
            UpdateBanners();
            return;
          }
        }
      }
      catch (Exception e) { Log.Warn("mod text file not checked: " + e.Message); return; }
      // With no banner showing, the normal write-back handles the file.
      if (textBanner == null) TextSyncWrite();
    }

    /// <summary>Writes the mod's text to the linked file unless the file holds
    /// lines Studio has not applied.</summary>
    public void TextSyncWrite()
    {
      string path = TextLinkPath;
      // Skipped during Studio's own writes and while text is being applied.
      if (path == null || S.Project == null || S.Index == null || textWriting || TextApplying) return;
      try
      {
        bool exists = File.Exists(path);
        string file = exists ? ModTextSync.ReadShared(path) : "";
        // The sync decision compares the file with the last known hash and whether it was in step.
        TextSync sync = ModText.SyncBack(exists, file, textHash, textSynced, S.Project, S.Index, Loc.I.Lang,
          delegate (Record rec, string f) { return S.LabelFor(rec, f); });
        // Lines the player added to the file while the mod changed too wait for a decision.
        if (sync.Conflict)
        { textBanner = "conflict"; Log.Info("mod text: the file has lines Studio has not applied; the mod changed too; waiting for the player"); UpdateBanners(); return; }
        string text = sync.Text;
        string now = ModText.Hash(text);
        // Written only when the content differs, which avoids a pointless watcher echo.
        if (now != ModText.Hash(file))
        {
          textWriting = true;
          try { ModTextSync.WriteText(path, text); }
          finally { textWriting = false; }
        }
        textHash = now; textSynced = true;
        SaveTextHash();
        textProjectHash = Snapshot.Of(S.Project).Hash;
        textProject = S.Project.Id;
      }
      catch (Exception e) { Log.Warn("mod text file not updated: " + e.Message); }
    }

    /// <summary>Another project: its own link is picked up; the same project: the
    /// file follows the mod.</summary>
    private void TextProjectChanged()
    {
      // No project: watching stops.
      if (S.Project == null)
      {
        StopTextWatch();
        textProject = null;
        return;
      }
      // Another project: its stored hash and sync flag are loaded, watching restarts and the file
      // is checked once.
      if (textProject != S.Project.Id)
      {
        textProject = S.Project.Id;
        textBanner = null;
        JObject l = CurrentLink;
        textHash = l == null ? null : l.Str("hash");
        textSynced = l == null || l.Bool("synced", true);
        textProjectHash = Snapshot.Of(S.Project).Hash;
        StartTextWatch();
        if (l != null) TextFileChanged();
      }
      else if (TextLinkPath != null && textBanner == null && !TextApplying) TextSyncWrite();
    }

    public void TextTakeFile()
    {
      string path = TextLinkPath;
      // Without the file nothing opens.
      if (path == null || !File.Exists(path)) return;
      textBanner = null;
      UpdateBanners();
      // The dialog opens with the file's text, leaving the player to apply it.
      Dialog = new ModTextDialogVm(this, ModTextSync.ReadShared(path));
    }

    public void TextOverwriteFile()
    {
      string path = TextLinkPath;
      if (path == null || S.Project == null || S.Index == null) return;
      try
      {
        // The file is rewritten from the mod, replacing whatever it holds.
        string text = ModText.Write(S.Project, S.Index, Loc.I.Lang, delegate (Record rec, string f) { return S.LabelFor(rec, f); });
        textWriting = true;
        try { ModTextSync.WriteText(path, text); }
        finally { textWriting = false; }
        textHash = ModText.Hash(text); textSynced = true;
        SaveTextHash();
        textProjectHash = Snapshot.Of(S.Project).Hash;
        textBanner = null;
        Log.Info("mod text file rewritten from the mod");
        UpdateBanners();
      }
      catch (Exception e) { ShowError(e); }
    }

    private void AddTextBanners()
    {
      // Only with a banner state and a link.
      if (textBanner == null || TextLinkPath == null) return;
      string name = Path.GetFileName(TextLinkPath);
      if (textBanner == "conflict")
      {
        BannerVm c = new BannerVm { Id = "modtextconflict", Kind = "warn", TextKey = "modtext.banner.conflict", TextArgs = new object[] { name } };
        c.Actions.Add(new ActionVm("modtext.act.takefile", delegate { TextTakeFile(); }, "BannerTextTake", "primary"));
        c.Actions.Add(new ActionVm("modtext.act.overwrite", delegate { TextOverwriteFile(); }, "BannerTextOverwrite"));
        Banners.Add(c);
        return;
      }
      // Errors make the changed banner bad; removals alone keep it a warning.
      BannerVm b = new BannerVm { Id = "modtextchanged", Kind = textBannerErrors > 0 ? "bad" : "warn",
        TextKey = "modtext.banner.changed", TextArgs = new object[] { name, (Func<string>)delegate { return TextBannerWhat(); } } };
      b.Actions.Add(new ActionVm("modtext.act.show", delegate { TextTakeFile(); }, "BannerTextShow", "primary"));
      Banners.Add(b);
    }

    private string TextBannerWhat()
    {
      List<string> parts = new List<string>();
      // Example: two errors and three removals give the error count, a dot separator and the
      // removal text.
      if (textBannerErrors > 0) parts.Add(Fmt.CountOf(textBannerErrors, "modtext.forms.error"));
      if (textBannerRemoved > 0) parts.Add(Loc.F("modtext.banner.removed", Fmt.Changes(textBannerRemoved)));
      return string.Join(" · ", parts.ToArray());
    }

    // ---------------------------------------------------------------------
    // Composition points for ProjectChanged and UpdateBanners
    // ---------------------------------------------------------------------

    private void ProjectChangedR2() { BisectProjectChanged(); TextProjectChanged(); }
    private void AddR2Banners() { AddBisectBanners(); AddTextBanners(); }

    public void OpenRelations()
    {
      // Needs an index.
      if (S.Index == null) return;
      Log.Info("relations view opened (read only)");
      Dialog = new RelationsVm(this);
    }
  }
}
