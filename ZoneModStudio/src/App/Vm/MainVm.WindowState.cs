/*
 * Holds the window-level state of the main view model: toasts, the bottom status strip,
 * page/dialog/drawer switching, the commands bound to navigation and opening mods, and the summary
 * shown after an import. ShowSummary reads the game registry and the other .pak files in the mods
 * folder off the UI thread, within limits on count, bytes and time, then opens a ModSummaryVm.
 * Closing a dialog (setting Dialog to null) queues follow-up work on the dispatcher at Background
 * priority: resuming a queued install, taking a pending open, or asking the next trial question.
 * Most properties here are computed from S.Project, Editor, queued and installedHere, so
 * RaiseBottom and RaiseProject must be called after those change for bindings to refresh.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Check;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Game;
using ZoneModStudio.Core.Import;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Install;
using ZoneModStudio.Core.Proof;
using ZoneModStudio.Core.Safety;
using ZoneModStudio.Core.Share;
using ZoneModStudio.Core.Table;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Vm
{
    public sealed partial class MainVm : Bindable
    {
        /// <summary>
        /// Trial prompts still to show; while any remain, closing a dialog schedules NextTrial
        /// unless the closed dialog was the "trialask" message.
        /// </summary>
        readonly Queue<TrialAsk> trialQueue = new Queue<TrialAsk>();
        public readonly ObservableCollection<BannerVm> Banners = new ObservableCollection<BannerVm>();
        string statusKey = "ui.status.ready";
        readonly HashSet<string> notInGameAsked = new HashSet<string>(StringComparer.Ordinal);
        public readonly ObservableCollection<ToastVm> Toasts = new ObservableCollection<ToastVm>();
        bool textSynced = true;
        DateTime lastKeyUtc = DateTime.MinValue;

        /// <summary>
        /// The poll timer is created with a two-second interval but not started here. The Labels
        /// delegates read S on each call, so they follow later changes to the index, the technical
        /// flag and the labels instead of capturing values now.
        /// </summary>
        public MainVm(Session s)
        {
            S = s;
            poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            poll.Tick += (o, e) => PollGame();
            Loc.I.Changed += Relocalize;
            Labels.CurrentIndex = () => S.Index;
            Labels.CurrentTechnical = () => Technical;
            Labels.CurrentLabels = () => S.Labels;
        }

        /// <summary>
        /// The installer is built only when an install root is set and passes FolderCheck; if that
        /// fails, a warning is logged and the summary still runs with empty installed and foreign
        /// lists. Busy is cleared on both the success and the error path, and exceptions from the
        /// worker reach ShowError here because the method is async void.
        /// </summary>
        public async void ShowSummary(ImportResult r, ImportReportVm next, bool fromOthers = false)
        {
            var root = S.InstallRoot;
            Installer ins = null;
            try { ins = root != null && GameLocator.FolderCheck(root) != null ? S.MakeInstaller() : null; }
            catch (Exception e) { Log.Warn("summary: registry not read: " + e.Message); }
            Busy = new BusyVm("imp.busy");
            ModSummaryResult res;
            try
            {
                // A registry read failure inside the worker is logged rather than thrown, so
                // ModSummary.Of still runs with whatever lists were filled before the failure.
                res = await Task.Run(delegate
                {
                    var installed = new List<JObject>();
                    var foreign = new List<PakLeaves>();
                    int skipped = 0;
                    try
                    {
                        if (ins != null)
                        {
                            var game = ins.GameRegistry();
                            installed = AfterSession.Installed(game);
                            foreign = ForeignLeaves(root, game, r.SourcePath, out skipped);
                        }
                    }
                    catch (Exception e) { Log.Warn("summary: registry not read: " + e.Message); }
                    return ModSummary.Of(r, installed, foreign, skipped);
                });
            }
            catch (Exception e)
            {
                Busy = null;
                ShowError(e);
                return;
            }
            Busy = null;
            Log.Info(res.Describe());
            Dialog = new ModSummaryVm(this, r, res, next) { FromOthers = fromOthers };
        }

        /// <summary>
        /// Reads the leaves of each .pak in the mods folder that is neither named as a pakFile in
        /// the registry's "mods" entries (case-insensitive) nor the imported source itself. After
        /// the file-count, byte or time limit is reached, each later unknown file is only counted
        /// in skipped: with a limit of 3 files and 5 unknown paks, 3 are read and skipped ends at
        /// 2.
        /// </summary>
        static List<PakLeaves> ForeignLeaves(string installRoot, JObject game, string source, out int skipped)
        {
            skipped = 0;
            var outList = new List<PakLeaves>();
            var dir = GameWriteGate.ModsDir(installRoot);
            if (!Directory.Exists(dir)) return outList;
            var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in (game == null ? null : game.Arr("mods")) ?? new List<object>())
                if (item is JObject m && m.Str("pakFile") != null) known.Add(m.Str("pakFile"));
            string src = null;
            // GetFullPath can throw on a malformed path; src then stays null and no file is
            // excluded as the source.
            try { src = source == null ? null : Path.GetFullPath(source); } catch (Exception) { }
            // The decoder set is created on the first read and disposed in finally, so nothing is
            // allocated when no file is read.
            DecoderSet ds = null;
            long bytes = 0;
            var clock = Stopwatch.StartNew();
            bool capped = false;
            try
            {
                foreach (var p in Directory.GetFiles(dir, "*.pak"))
                {
                    if (known.Contains(Path.GetFileName(p))) continue;
                    if (string.Equals(Path.GetFullPath(p), src, StringComparison.OrdinalIgnoreCase)) continue;
                    long n = new FileInfo(p).Length;
                    // The byte check includes the file about to be read: with 900 bytes read, a
                    // 200-byte file and a cap of 1000, the file is skipped. Once capped stays
                    // true, later smaller files are skipped too, so the result never depends on
                    // file order beyond the first overflow.
                    if (capped || outList.Count >= SummaryForeignMax || bytes + n > SummaryForeignBytesMax ||
                        clock.Elapsed > SummaryForeignTime)
                    {
                        if (!capped) Log.Info("summary: other mods read: " + outList.Count + " (" + bytes + " bytes); the rest is not compared");
                        capped = true;
                        skipped++;
                        continue;
                    }
                    ds = ds ?? new DecoderSet();
                    bytes += n;
                    outList.Add(ModLeaves.ReadAll(p, ds));
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Log.Warn("summary: mods folder not read: " + e.Message);
            }
            finally { ds?.Dispose(); }
            return outList;
        }

        public ObservableCollection<ToastVm> ToastList { get { return Toasts; } }
        /// <summary>
        /// Toasts hide on their own unless the app was started with a smoke argument.
        /// </summary>
        public bool AutoHideToasts { get { return S.Args.Smoke == null; } }

        /// <summary>
        /// A new toast replaces any toast with the same Id (the key when no id is given), and the
        /// oldest are closed until fewer than three remain, so at most three are shown. Undo toasts
        /// last 10 seconds; except for the "status" one, they bind to the current history entry's
        /// Seq, lose their action when nothing can be undone, and close undo toasts for other
        /// entries. Valid stays true only while the same project is open and that entry is still
        /// current.
        /// </summary>
        public ToastVm Toast(string kind, string key, object[] args = null, string actionKey = null, Action run = null, string id = null)
        {
            var t = new ToastVm(this) { Kind = kind, TextKey = key, TextArgs = args, ActionKey = actionKey, Run = run, Id = id ?? key };
            // The "status" undo toast gets the longer timeout but no history binding or validity
            // check.
            if (run != null && actionKey == "ui.act.undo" && id == "status") t.Seconds = 10;
            else if (run != null && actionKey == "ui.act.undo")
            {
                t.Seconds = 10;
                var history = Editor == null || S.Project == null ? null : Editor.History;
                var act = history == null || !history.CanUndo ? null : history.Current;
                if (act == null)
                {
                    t.ActionKey = null;
                    t.Run = null;
                }
                else
                {
                    var owner = S.Project;
                    long seq = act.Seq;
                    t.UndoSeq = seq;
                    t.Valid = () => ReferenceEquals(S.Project, owner) && Editor != null && Editor.History != null &&
                                    Editor.History.Current != null && Editor.History.Current.Seq == seq;
                    foreach (var old in Toasts.ToList())
                        if (old.UndoSeq.HasValue && old.UndoSeq.Value != seq) CloseToast(old);
                }
            }
            foreach (var same in Toasts.ToList())
                if (same.Id == t.Id) CloseToast(same);
            while (Toasts.Count >= 3) CloseToast(Toasts[0]);
            Toasts.Add(t);
            // A toast with the "session" id never starts its auto-hide countdown.
            t.Start(AutoHideToasts && t.Id != "session");
            return t;
        }

        public void CloseToast(ToastVm t)
        {
            // The toast is stopped before removal so its timer cannot fire for a toast no longer
            // in the list.
            t.Stop();
            Toasts.Remove(t);
        }

        public void ClearToasts()
        {
            foreach (var t in Toasts.ToList()) CloseToast(t);
        }

        public void CloseUndoToasts()
        {
            foreach (var t in Toasts.ToList())
                if (t.UndoSeq.HasValue) CloseToast(t);
        }

        /// <summary>
        /// Stored as "technicalNames" in settings, false when absent; the setter saves at once and
        /// then refreshes every view that shows names. A ProjectPanelVm dialog is reloaded fully,
        /// while any other Bindable dialog only re-raises its properties.
        /// </summary>
        public bool Technical
        {
            get { return S.Settings.Data.Bool("technicalNames", false); }
            set
            {
                // Returning early when unchanged avoids a settings save and a round of refreshes.
                if (value == Technical) return;
                S.Settings.Data["technicalNames"] = value;
                S.Save();
                Log.Info("technical names " + (value ? "on" : "off"));
                Raise("Technical");
                Raise("TechTip");
                Editor?.TechnicalChanged();
                Prefs?.RaiseAll();
                if (dialog is ProjectPanelVm panel) panel.Reload();
                else if (dialog is Bindable b) b.RaiseAll();
                if (Prefs != null) Prefs.OwnChecks.Reload();
            }
        }

        public string TechTip { get { return Loc.Get(Technical ? "ui.tech.on.tip" : "ui.tech.off.tip"); } }
        public ICommand TechCmd { get { return new Cmd(() => { Technical = !Technical; }, null); } }

        public void MarkSaved()
        {
            // savedAt is local time, and RaiseBottom refreshes the saved text and note that depend
            // on it.
            savedAt = DateTime.Now;
            RaiseBottom();
        }

        public void RaiseBottom()
        {
            // These properties are all derived from project and editor state and do not raise
            // themselves; Cmd.Requery re-evaluates CanExecute for the commands.
            RaiseMany(new[] { "SavedText", "HasSaved", "SavedOld", "BottomNote", "HasBottomNote", "BottomTone", "PendingCount", "InstallTip" });
            Cmd.Requery();
        }

        /// <summary>
        /// True for a read-only project or one with at least one edit, and only when no typed
        /// values are still pending in the editor.
        /// </summary>
        public bool HasSaved { get { return S.Project != null && (S.Project.ReadOnly || ChangesCount > 0) && PendingCount == 0; } }
        public int PendingCount { get { return Editor != null ? Editor.PendingCount : 0; } }

        public DateTime? GameStartSeenUtc
        {
            get
            {
                // The stored value is parsed with the invariant culture and treated as UTC; a
                // missing or unparsable value gives null.
                var s = S.Settings.Data.Str("gameStartSeenUtc");
                DateTime t;
                if (s == null || !DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out t))
                    return null;
                return t;
            }
        }

        /// <summary>
        /// Requires both times and a strictly later start: installed at 10:00 and seen at 10:05
        /// gives true, while seen at exactly 10:00 gives false.
        /// </summary>
        public bool SeenAfter(DateTime? installedUtc)
        {
            var seen = GameStartSeenUtc;
            return installedUtc.HasValue && seen.HasValue && seen.Value > installedUtc.Value;
        }

        public bool GameSeenAfterInstall { get { return SeenAfter(installedAtUtc); } }
        public string InstalledAtText { get { return installedAtUtc.HasValue ? Fmt.When(installedAtUtc.Value.ToLocalTime()) : ""; } }
        public string InstalledStateText { get { return GameSeenAfterInstall ? Loc.Get("ui.state.ingame") : Loc.F("ui.state.installedat", InstalledAtText); } }

        /// <summary>
        /// Checks run in priority order: pending values, no project, read-only (null hides the
        /// note), queued install, empty project, outdated build in game, not installed here, then
        /// the installed state. For example, a project with edits installed here and a game start
        /// seen after the install shows "ui.state.ingame".
        /// </summary>
        public string BottomNote
        {
            get
            {
                int pending = PendingCount;
                if (pending > 0) return Loc.F("ui.bottom.pending", Fmt.CountOf(pending, "ui.forms.value"));
                if (S.Project == null) return Loc.Get("ui.bottom.empty.nomod");
                if (S.Project.ReadOnly) return null;
                if (InstallWaits) return Loc.Get("ui.bottom.queued");
                if (ChangesCount == 0 && S.Project.RecordCount == 0) return Loc.Get("ui.bottom.empty");
                if (ProjectOutdatedInGame) return Loc.Get("ui.saved.oldingame");
                if (!installedHere) return Loc.Get("ui.saved.notingame");
                return InstalledStateText;
            }
        }

        public bool HasBottomNote { get { return BottomNote != null; } }

        /// <summary>
        /// Follows the same order as BottomNote; &amp;&amp; binds tighter than ||, so the "info"
        /// case is no project, an empty project, or a queued install.
        /// </summary>
        public string BottomTone
        {
            get
            {
                if (PendingCount > 0) return "caution";
                if (S.Project == null || ChangesCount == 0 && S.Project.RecordCount == 0 || InstallWaits) return "info";
                if (!installedHere || ProjectOutdatedInGame) return "caution";
                return "good";
            }
        }

        /// <summary>
        /// A queued install counts only when it targets the project open now, matched by Id.
        /// </summary>
        public bool InstallWaits { get { return queued != null && queued.Install && S.Project != null && queued.ProjectId == S.Project.Id; } }

        public string SavedText
        {
            get
            {
                if (S.Project == null) return "";
                if (S.Project.ReadOnly) return Loc.Get("ui.saved.readonly");
                if (!savedAt.HasValue) return Loc.Get("ui.saved.project");
                return Loc.F("ui.saved.at", Fmt.Time(savedAt.Value));
            }
        }

        public string SavedOld { get { return ProjectOutdatedInGame ? Loc.Get("ui.saved.oldingame") : null; } }
        public int ChangesCount { get { return S.Project != null ? S.Project.Edits.Count : 0; } }
        public string ChangesCountText { get { return ChangesCount > 0 ? Fmt.Count(ChangesCount) : null; } }

        /// <summary>
        /// Typed but uncommitted input counts as a change here, so the tip does not say "no
        /// changes" while the editor holds pending input.
        /// </summary>
        public string InstallTip
        {
            get
            {
                if (S.Project != null && S.Project.ReadOnly) return Loc.Get("ui.install.tip.readonly");
                if (ChangesCount == 0 && (Editor == null || !Editor.HasPendingInput)) return Loc.Get("ui.install.tip.nochanges");
                if (queued != null) return Loc.Get("ui.install.tip.queued");
                if (gameRunning) return Loc.Get("ui.install.tip.running");
                return Loc.Get("ui.install.tip");
            }
        }

        public void RaiseProject()
        {
            // InstallLabel is raised here but not by RaiseBottom, so project changes must go
            // through this method.
            RaiseMany(new[] { "ChangesCount", "ChangesCountText", "InstallLabel" });
            RaiseBottom();
        }

        public Geometry ThemeGlyph
        {
            get
            {
                // The glyph shows the theme to switch to (sun while dark); it is null when there
                // is no running Application or the resource is missing.
                return Application.Current != null
                    ? Application.Current.TryFindResource(Program.IsDark ? "I.Sun" : "I.Moon") as Geometry
                    : null;
            }
        }

        public string ThemeTip
        {
            get
            {
                // In high contrast, the tip explains that the theme switch is off, whatever the
                // dark setting.
                return Program.HighContrast
                    ? Loc.Get("a11y.hc.themeoff")
                    : Loc.Get(Program.IsDark ? "ui.theme.tolight" : "ui.theme.todark");
            }
        }

        public void ContrastChanged()
        {
            RaiseMany(new[] { "ThemeGlyph", "ThemeTip", "ThemeCmd" });
            Editor?.RaiseTheme();
            Prefs?.RaiseAll();
        }

        /// <summary>
        /// The navigation commands are enabled only inside the app and with no dialog open; each
        /// getter builds a new Cmd.
        /// </summary>
        public ICommand Nav1Cmd { get { return new Cmd(GoEditor, () => inApp && dialog == null); } }

        public ICommand OpenTableCmd
        {
            get
            {
                return new Cmd(() =>
                {
                    GoEditor();
                    // The table opens with null arguments only when none is open yet, so an open
                    // table is left as it is.
                    if (Editor != null && Editor.Table == null) Editor.OpenTable(null, null);
                }, () => inApp && dialog == null && Editor != null && Editor.Gi != null);
            }
        }

        public ICommand Nav2Cmd { get { return new Cmd(GoMods, () => inApp && dialog == null); } }
        public ICommand Nav3Cmd { get { return new Cmd(GoSettings, () => inApp && dialog == null); } }
        public ICommand KeysCmd { get { return new Cmd(() => { Dialog = new KeysVm(this); }, () => dialog == null); } }

        public ICommand OpenBuildFolderCmd
        {
            get
            {
                return new Cmd(() =>
                {
                    // Prefers the built pak file; without one it falls back to the project's build
                    // folder, or to the builds folder when no project is open.
                    var path = S.Project == null ? null : S.BuiltPak(S.Project);
                    if (path == null) path = S.Project == null ? S.BuildsDir : S.BuildDir(S.Project);
                    Native.ShowInExplorer(path);
                }, () => S.Project != null);
            }
        }

        public ICommand SaveCopyCmd
        {
            // Delegates to the command of a temporary ProjectPanelVm, which is never shown.
            get { return new Cmd(() => new ProjectPanelVm(this).SaveCopyCmd.Execute(null), () => S.Project != null); }
        }

        public object Page
        {
            get { return page; }
            set
            {
                var old = page;
                if (!Set(ref page, value, "Page")) return;
                // A check wizard being left is detached; leaving the editor also closes the
                // drawer.
                if (old is CheckWizardVm wizard && old != value) wizard.Detach();
                if (!(value is EditorVm)) Drawer = null;
                RaiseMany(new[] { "IsEditor", "IsMods", "IsSettings", "ShowBottom" });
            }
        }

        public object Dialog
        {
            get { return dialog; }
            set
            {
                var old = dialog;
                // Set returns false for an unchanged value, so none of the follow-ups below run
                // twice.
                if (!Set(ref dialog, value, "Dialog")) return;
                RaiseMany(new[] { "HasDialog", "PageEnabled" });
                Cmd.Requery();
                // Follow-ups are queued at Background priority so they run after the close
                // finishes updating bindings; a queued install resumes only while the game is not
                // running.
                if (value == null && queued != null && !gameRunning)
                    Application.Current?.Dispatcher.BeginInvoke(new Action(TryResumeQueued), DispatcherPriority.Background);
                if (value == null && pendingOpen != null)
                    Application.Current?.Dispatcher.BeginInvoke(new Action(TakePendingOpen), DispatcherPriority.Background);
                // These hooks run on every change, opening as well as closing, and receive both
                // the old and the new dialog.
                DialogClosedForStats(old, value);
                TrialClosed(old, value);
                ReturnDialog(old, value);
                if (value == null && trialQueue.Count > 0)
                {
                    var msg = old as MessageVm;
                    // No next trial is scheduled when the dialog just closed was the trial
                    // question itself.
                    if (msg == null || msg.Id != "trialask")
                        Application.Current?.Dispatcher.BeginInvoke(new Action(NextTrial), DispatcherPriority.Background);
                }
            }
        }

        public bool HasDialog { get { return dialog != null; } }

        public object Drawer
        {
            get { return drawer; }
            set
            {
                if (!Set(ref drawer, value, "Drawer")) return;
                Raise("HasDrawer");
                Cmd.Requery();
            }
        }

        public bool HasDrawer { get { return drawer != null; } }

        public ICommand HistoryCmd { get { return new Cmd(ToggleHistory, () => inApp && dialog == null && S.Project != null); } }

        public void ToggleHistory()
        {
            // Acts as a toggle: an open history drawer is closed without committing anything.
            if (drawer is HistoryVm)
            {
                Drawer = null;
                return;
            }
            // Pending input must commit first; if it cannot, the drawer stays closed. FlushHistory
            // runs before the view model is built so the drawer lists the latest entries.
            if (S.Project == null || Editor == null || !Editor.CommitPending()) return;
            Editor.FlushHistory();
            Log.Info("history drawer opened");
            Drawer = new HistoryVm(this);
        }

        public void HistoryChanged()
        {
            (drawer as HistoryVm)?.Reload();
        }

        /// <summary>
        /// The hash is reported only when the project is installed here, otherwise null.
        /// </summary>
        public string InstalledEditsHash { get { return installedHere ? installedEditsHash : null; } }

        public void GatesChanged()
        {
            // The evidence is applied to the index first so the editor, checks and banners reload
            // against the updated gates.
            Evidence.Apply(S.Index, S.Settings.Data);
            Editor?.GatesChanged();
            Prefs?.Checks.Reload();
            UpdateBanners();
            Cmd.Requery();
        }

        public ICommand ShareCmd
        {
            get
            {
                return new Cmd(() =>
                {
                    // Pending input is committed before sharing; a failed commit keeps the dialog
                    // closed. The command is enabled only when the project has edits, disabled
                    // entries or records.
                    if (!CommitPending() || S.Project == null) return;
                    Log.Info("share dialog opened for " + S.Project.ModName);
                    Dialog = new ShareExportVm(this);
                }, () => inApp && dialog == null && S.Project != null && S.Index != null &&
                         (S.Project.EditCount > 0 || S.Project.DisabledCount > 0 || S.Project.RecordCount > 0));
            }
        }

        public ICommand OpenModCmd
        {
            get
            {
                return new Cmd(() =>
                {
                    // The first filter entry combines all accepted mod types; the others narrow to
                    // one type each.
                    var path = Native.PickFile(Owner, Loc.Get("imp.pick.file.title"),
                        Loc.Get("imp.pick.file.filter") + "|*.zmsmod;*.pak;*.zip;*.cfg|Zone Mod Studio (*.zmsmod)|*.zmsmod|pak (*.pak)|*.pak|zip (*.zip)|*.zip|cfg (*.cfg)|*.cfg", null);
                    if (path != null) OpenModFile(path);
                }, () => inApp && dialog == null && S.Index != null);
            }
        }

        public ICommand PasteCmd
        {
            get
            {
                return new Cmd(() =>
                {
                    // Share codes are tried first, then column-preset codes; any other clipboard
                    // text is ignored.
                    var text = Clip.Get();
                    if (ModShare.LooksLikeCode(text))
                    {
                        OpenShareCode(text);
                        return;
                    }
                    if (ColumnPresets.LooksLikeCode(text)) OpenPresetCode(text);
                }, () => inApp && dialog == null && S.Index != null);
            }
        }

        public void DropFiles(string[] paths)
        {
            // Only the first dropped path is used, and drops are ignored while a dialog is open or
            // before an index exists.
            if (paths == null || paths.Length == 0 || !inApp || dialog != null || S.Index == null) return;
            var path = paths[0];
            var ext = Path.GetExtension(path).ToLowerInvariant();
            Log.Info("dropped onto the window: " + (Directory.Exists(path) ? "a folder" : ext));
            // Table and preset files need an editor; without one they fall through, and since
            // these extensions are not in the mod list below, nothing opens.
            if ((ext == ".xlsx" || ext == ".csv" || ext == ".tsv") && Editor != null)
            {
                GoEditor();
                Editor.ImportFile(path);
                return;
            }
            if (ext == ".zmscols" && Editor != null)
            {
                GoEditor();
                OpenPresetFile(path);
                return;
            }
            // Besides the listed extensions, any folder and any path containing ".cfg_patch_" is
            // treated as a mod.
            if (ext == ".zmsmod" || ext == ".pak" || ext == ".zip" || ext == ".cfg" || ext == ".7z" || ext == ".rar" ||
                ext == ".utoc" || ext == ".ucas" || Directory.Exists(path) ||
                path.IndexOf(".cfg_patch_", StringComparison.OrdinalIgnoreCase) >= 0)
                OpenModFile(path);
        }

        public void OpenPresetCode(string text)
        {
            try
            {
                // Columns unknown to the current index are counted as Dropped and reported in the
                // log.
                var preset = ColumnPresets.ParseCode(text, S.Index);
                Log.Info("column set code opened: " + preset.Columns.Count + " column(s), " + preset.Dropped + " unknown");
                GoEditor();
                Dialog = new PresetSheetVm(Editor, preset);
            }
            catch (PresetException e)
            {
                // A bad code becomes a caution toast with the "tablepreset" id, replacing an
                // earlier one; other exceptions are not caught here.
                Toast("caution", "tbl.edit.error", new object[] { PresetSheetVm.ErrorText(e.Code) }, null, null, "tablepreset");
            }
        }

        public void OpenPresetFile(string path)
        {
            try
            {
                // Unlike the code path, this does not switch to the editor, and any other failure
                // is shown through ShowError.
                var preset = ColumnPresets.Read(path, S.Index);
                Log.Info("column set file opened: " + Path.GetFileName(path) + ", " + preset.Columns.Count + " column(s), " + preset.Dropped + " unknown");
                Dialog = new PresetSheetVm(Editor, preset);
            }
            catch (PresetException e)
            {
                Toast("caution", "tbl.edit.error", new object[] { PresetSheetVm.ErrorText(e.Code) }, null, null, "tablepreset");
            }
            catch (Exception e)
            {
                ShowError(e);
            }
        }

        public async void OpenShareCode(string text)
        {
            try
            {
                // Parsing, planning and the model check all run inside the try, so any failure is
                // shown as an error and no import dialog opens.
                var code = ModShare.ParseCode(text);
                var plan = ModShare.Plan(code, S.Index);
                Log.Info("share code opened: " + plan.Changes.Count + " change(s), banner " + plan.Banner);
                await CheckReceivedModels(plan);
                Dialog = new ShareImportVm(this, plan);
            }
            catch (Exception e)
            {
                ShowError(e);
            }
        }

        Task CheckReceivedModels(SharePlan plan)
        {
            // When no asset is "ready", a completed task is returned and no busy indicator is
            // shown.
            if (!plan.Assets.Any(a => a.State == "ready")) return Task.FromResult(0);
            return CheckReceivedCore(plan);
        }

        async Task CheckReceivedCore(SharePlan plan)
        {
            Busy = new BusyVm("rights.receiving");
            try
            {
                var tmpRoot = Path.Combine(S.Roots.DataRoot, "tmp");
                // The comparison runs off the UI thread, using a "tmp" folder under the data root;
                // only the refused count is logged here.
                int refused = await Task.Run(() => ShareAssets.CheckAgainstGame(plan.Share, plan.Assets, RightsIndex(), tmpRoot));
                Log.Info("share: " + refused + " received model(s) refused after the comparison with the game");
            }
            finally { Busy = null; }
        }

        /// <summary>
        /// Opening a chosen file and opening another mod share one core and differ only in the flag
        /// passed.
        /// </summary>
        public async void OpenModFile(string path)
        {
            await OpenModFileCore(path, false);
        }

        public async void OpenOtherMod(string path)
        {
            await OpenModFileCore(path, true);
        }
    }
}
