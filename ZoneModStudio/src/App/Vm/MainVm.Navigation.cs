using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Game;
using ZoneModStudio.Core.Import;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Install;
using ZoneModStudio.Core.Safety;
using ZoneModStudio.Core.Share;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Vm
{
    /// <summary>
    /// The one page swapper.
    /// </summary>
    public sealed partial class MainVm : Bindable
    {
        /// <summary>
        /// Opens a mod file picked by the player. A shared ".zmsmod" file goes straight to the
        /// share dialog. Any other file is read on a worker, then either offers an existing project
        /// with the same mod key or shows the import summary.
        /// </summary>
        private async Task OpenModFileCore(string path, bool fromOthers)
        {
            // With no game index there is nothing to compare the file against, so the open is
            // dropped without a message.
            if (S.Index == null) return;
            // When the editor's typed input isn't committed, the open stops here rather than run
            // over it.
            if (!CommitPending()) return;
            ImportResult r;
            ImportReportVm summary;
            try
            {
                // The extension check ignores case, so ".ZMSMOD" also opens as a share file; share
                // files never show the busy overlay.
                if (path.EndsWith(".zmsmod", StringComparison.OrdinalIgnoreCase))
                {
                    JObject doc = ModShare.ReadFile(path);
                    SharePlan plan = ModShare.Plan(doc, S.Index);
                    Log.Info("share file opened: " + Path.GetFileName(path) + ", " + plan.Changes.Count + " change(s), banner " + plan.Banner);
                    // Received models are checked before the dialog appears, so the dialog opens
                    // on the finished check.
                    await CheckReceivedModels(plan);
                    Dialog = new ShareImportVm(this, plan);
                    return;
                }
                Busy = new BusyVm("imp.busy");
                GameIndex gi = S.Index;
                string tmp = Path.Combine(S.Roots.DataRoot, "tmp");
                // The index and temp folder are taken into locals first, so the worker uses the
                // values from when the open started. The decoder set is disposed on the worker
                // before the result comes back.
                r = await Task.Run(() => { using (DecoderSet d = new DecoderSet()) { ImportResult v = ModImport.Read(path, d, tmp); ModImport.Analyze(v, gi, null); return v; } });
                // The catch below also clears the overlay, so a failed read never leaves it up.
                Busy = null;
                Log.Info("import read " + r.SourceName + ": " + r.Edits.Count + " change(s), " + r.ForeignCount + " not taken over, " + r.AsInGame.Count + " already as in the game, " + r.Disabled.Count + " switched off");
                // For a pak this app built, a recent project with the same mod key is opened
                // instead of importing a copy of it.
                if (r.OwnPak)
                {
                    string existing = ProjectWithKey(r.OwnModKey);
                    if (existing != null)
                    {
                        Project p = Project.Load(existing);
                        MessageVm ask = new MessageVm();
                        ask.TitleKey = "imp.own.title";
                        ask.TextKey = "imp.own.text";
                        ask.TextArgs = new object[] { ProjectTitle(p) };
                        ask.Kind = "info";
                        ask.Id = "ownpak";
                        MessageVm mb = ask;
                        mb.Actions.Add(new ActionVm("ui.act.cancel", () => { Dialog = null; }, "OwnCancel", null));
                        // The dialog is cleared before the project opens, because the page stays
                        // disabled while any dialog is up.
                        mb.Actions.Add(new ActionVm("imp.own.open", () => { Dialog = null; Editor.OpenProjectFile(existing); GoEditor(); }, "OwnOpen", "primary"));
                        ShowMessage(mb);
                        return;
                    }
                }
                summary = new ImportReportVm(this, r);
                // True when the file's own folder is the game's mods folder or lies inside it.
                // GetFullPath resolves a relative path first.
                summary.InModsFolder = S.InstallRoot != null && PathRules.SameOrWithin(GameWriteGate.ModsDir(S.InstallRoot), Path.GetDirectoryName(Path.GetFullPath(path)));
                // The same-mod offer only applies to an own, non-proof pak that sits in the mods
                // folder.
                if (r.OwnPak && !r.ProofPak && summary.InModsFolder)
                {
                    JObject entry = null;
                    // A registry read failure is only logged. The entry stays null, and the offer
                    // then rests on build.json alone.
                    try { Installer inst = S.MakeInstaller(); entry = inst.RegistryEntry(r.OwnModName); } catch (Exception reg) { Log.Warn("registry: " + reg.Message); }
                    string bld = Path.Combine(S.BuildsDir, r.OwnModName, "build.json");
                    summary.SameModOffered = entry != null || File.Exists(bld);
                    // An unreadable build.json leaves BuildJson null, even though SameModOffered
                    // can still be true because the file exists.
                    if (File.Exists(bld)) { try { summary.BuildJson = Json.ReadFile(bld); } catch (Exception) { summary.BuildJson = null; } }
                }
                if (r.OwnPak) summary.NextPick();
                else ShowSummary(r, summary, fromOthers);
            }
            catch (Exception ex) { Busy = null; ShowError(ex); }
        }
        /// <summary>A project in the recent list saved under this mod key, so an app's own pak offers to open it rather than rebuild a copy over it (null when there isn't one).</summary>
        private string ProjectWithKey(string modKey)
        {
            // The first recent project in list order whose key matches wins; recents that fail to
            // load are passed over.
            foreach (string file in S.RecentProjects()) { try { if (Project.Load(file).ModKey == modKey) return file; } catch (Exception) { /* skip unreadable recent */ } }
            return null;
        }

        public bool PageEnabled { get { return dialog == null; } }
        /// <summary>Whether the game's mods folder holds this project's own pak, as the install registry records it.</summary>
        public bool ProjectInstalled { get { return installedHere; } }
        /// <summary>
        /// Outdated when either stored hash differs from the project's. With no records, the
        /// project side is null, so an entry without a recordsHash still matches. Example:
        /// RecordCount 0 and no recordsHash in the registry gives null == null on that side.
        /// </summary>
        public bool ProjectOutdatedInGame { get { return installedHere && S.Project != null && (installedEditsHash != S.Project.EditsHash() || installedRecordsHash != (S.Project.RecordCount > 0 ? S.Project.RecordsHash() : null)); } }
        /// <summary>Install, or "Update in game" when the installed pak holds an older state of the project.</summary>
        public string InstallLabel { get { return Loc.Get(ProjectOutdatedInGame ? "ui.act.updateingame" : "ui.act.install"); } }
        /// <summary>Re-reads what the install in the game folder holds for the open project: the file can be touched from outside at any time.</summary>
        public void RefreshInstallState()
        {
            // All four fields are reset first, so a failure or no match leaves the "not installed"
            // state.
            installedHere = false;
            installedEditsHash = null;
            installedRecordsHash = null;
            installedAtUtc = null;
            try
            {
                if (S.Project != null && S.InstallRoot != null && GameLocator.FolderCheck(S.InstallRoot) != null)
                {
                    Installer inst = S.MakeInstaller();
                    JObject games = inst.LoadRegistry().Obj("games");
                    if (games != null)
                    {
                        foreach (string id in games.Keys)
                        {
                            JObject g = games.Obj(id);
                            // Only game entries whose modsDir is the same full path as the
                            // installer's count, compared without case.
                            if (g != null && g.Arr("mods") != null && string.Equals(PathRules.Full(g.Str("modsDir") ?? ""), PathRules.Full(inst.ModsDir), StringComparison.OrdinalIgnoreCase))
                                foreach (JObject e in g.Arr("mods"))
                                    if (e.Str("projectId") == S.Project.Id && e.Str("state") == "installed")
                                    {
                                        // The registry says the build is in; a pak removed by hand means it isn't
                                        if (!File.Exists(Path.Combine(inst.ModsDir, e.Str("pakFile") ?? "")))
                                            continue;
                                        // When several entries match, the last one read sets the
                                        // hashes and the time.
                                        installedHere = true;
                                        installedEditsHash = e.Str("editsHash");
                                        installedRecordsHash = e.Str("recordsHash");
                                        installedAtUtc = ParseUtc(e.Str("installedUtc"));
                                    }
                        }
                    }
                }
            }
            catch (Exception ex) { Log.Warn("install state: " + ex.Message); }
            // These are raised even after a failure, so the bindings show the reset state.
            RaiseMany("ProjectInstalled", "ProjectOutdatedInGame", "InstallLabel", "GameSeenAfterInstall", "InstalledAtText");
            RaiseProject();
            Editor?.RaiseInstallState();
            // The editor history gets the installed edits hash to protect.
            if (Editor != null && S.Project != null && Editor.History != null) Editor.History.ProtectEditsHash = InstalledEditsHash;
            HistoryChanged();
        }

        /// <summary>Reads a stamp written as a UTC date-time, or null when it's missing or unreadable.</summary>
        public static DateTime? ParseUtc(string s) { if (string.IsNullOrEmpty(s) || !DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out DateTime t)) return null; return t; }
        /// <summary>Overlay shown while a long operation runs. Null otherwise.</summary>
        public BusyVm Busy
        {
            get { return busy; }
            set
            {
                // Set reports a real change, so the side effects below run once per change, not on
                // every assignment.
                if (Set<BusyVm>(ref busy, value, "Busy"))
                {
                    Raise("IsBusy"); Cmd.Requery();
                    // Queued at Background priority, so the pending open runs after the current
                    // work and binding updates, not inside this setter.
                    if (value == null && pendingOpen != null && dialog == null) Application.Current?.Dispatcher.BeginInvoke(new Action(TakePendingOpen), DispatcherPriority.Background);
                }
            }
        }
        public bool IsBusy { get { return busy != null; } }
        /// <summary>True once the studio window is up (indexing done); navigation buttons are off before that.</summary>
        public bool InApp { get { return inApp; } set { if (Set<bool>(ref inApp, value, "InApp")) Raise("ShowBottom"); } }
        /// <summary>True in the editor, where the bottom bar shows.</summary>
        public bool ShowBottom { get { return inApp && page is EditorVm; } }
        /// <summary>The record editor page (created when the studio window opens).</summary>
        public EditorVm Editor { get { return editor; } private set { Set<EditorVm>(ref editor, value, "Editor"); } }
        /// <summary>The mods page (created when the studio window opens).</summary>
        public ModsVm Mods { get { return mods; } private set { Set<ModsVm>(ref mods, value, "Mods"); } }
        /// <summary>The settings page (created when the studio window opens).</summary>
        public SettingsVm Prefs { get { return prefs; } private set { Set<SettingsVm>(ref prefs, value, "Prefs"); } }
        /// <summary>
        /// Setting false does nothing; only true navigates. IsMods also holds on the check wizard
        /// page.
        /// </summary>
        public bool IsEditor { get => inApp && page is EditorVm; set { if (value) GoEditor(); } }
        public bool IsMods { get => inApp && (page is ModsVm || page is CheckWizardVm); set { if (value) GoMods(); } }
        public bool IsSettings { get => inApp && page is SettingsVm; set { if (value) GoSettings(); } }
        /// <summary>Whether the interface is in Ukrainian or English; setting one switches the language.</summary>
        public bool IsUk { get => Loc.I.Lang == "uk"; set { if (value) SetLanguage("uk"); } }
        /// <summary>
        /// Like IsUk, only a true value switches the language.
        /// </summary>
        public bool IsEn { get => Loc.I.Lang == "en"; set { if (value) SetLanguage("en"); } }
        /// <summary>Text of the status line, from the last key and arguments set.</summary>
        public string Status { get => statusArgs == null ? Loc.Get(statusKey) : Loc.F(statusKey, statusArgs); }
        /// <summary>Whether the game is running, as the guard's last poll saw it.</summary>
        public bool GameRunning
        {
            get { return gameRunning; }
            // Texts and banners are redrawn only when the running state actually flips.
            private set { if (Set<bool>(ref gameRunning, value, "GameRunning")) { RaiseMany("GameStateText", "GameChipTip", "InstallTip"); UpdateBanners(); } }
        }
        public string GameStateText { get { return Loc.Get(gameRunning ? "ui.game.running" : "ui.game.closed"); } }
        /// <summary>Tooltip of the game chip: folder, game build and running state.</summary>
        public string GameChipTip { get { if (S.Game == null) return Loc.Get("ui.game.chip.tip"); string v = S.Game.SteamBuildId != null ? "build " + S.Game.SteamBuildId : S.Index != null && S.Index.Meta.Obj("game") != null ? S.Index.Meta.Obj("game").Str("projectVersion") : null; return Shown.Text(S.Game.Root) + (v != null ? "\n" + v : "") + (Technical && S.Game.ExeSha256 != null ? "\nexe " + S.Game.ExeSha256.Substring(0, Math.Min(12, S.Game.ExeSha256.Length)) : "") + "\n" + Loc.Get(gameRunning ? "ui.game.running" : "ui.game.closed") + " · " + Loc.Get("ui.game.chip.tip"); } }
        /// <summary>Short label of the game chip: the store and whether DLC1 is there.</summary>
        public string GameChip { get { if (S.Game == null) return Loc.Get("ui.game.none"); string c = Loc.Get("ui.store.short." + S.Game.Store); return c + (S.Game.Dlc1 ? " · DLC1" : ""); } }
        public string Title { get { return "Zone Mod Studio 0.3.1-beta" + (S.Project != null ? " · " + S.Project.ModName : ""); } }
        public ObservableCollection<BannerVm> BannerList { get { return Banners; } }
        public ICommand NavEditorCmd { get { return new Cmd(GoEditor, () => inApp); } }
        public ICommand NavModsCmd { get { return new Cmd(GoMods, () => inApp); } }
        public ICommand NavSettingsCmd { get { return new Cmd(GoSettings, () => inApp); } }
        /// <summary>
        /// Off while the system is in high contrast.
        /// </summary>
        public ICommand ThemeCmd { get { return new Cmd(() => SetTheme(Program.IsDark ? "light" : "dark"), () => !Program.HighContrast); } }
        /// <summary>When there's something to install: a record edit, records in the collection, or a typed entry in the boxes.</summary>
        public bool HasSomethingToBuild { get { return ChangesCount > 0 || (S.Project != null && S.Project.RecordCount > 0) || (Editor != null && Editor.HasPendingInput); } }
        /// <summary>
        /// Build and Install share one gate: in the app, not busy, no dialog, something to build,
        /// and an index.
        /// </summary>
        public ICommand BuildCmd { get { return new Cmd(() => BuildCurrent(), () => inApp && !IsBusy && dialog == null && HasSomethingToBuild && S.Index != null); } }
        public ICommand InstallCmd { get { return new Cmd(InstallCurrent, () => inApp && !IsBusy && dialog == null && HasSomethingToBuild && S.Index != null); } }
        /// <summary>
        /// Without an editor there is nothing to commit, so this counts as committed.
        /// </summary>
        public bool CommitPending() { return Editor == null || Editor.CommitPending(); }
        public ICommand WhatCmd { get { return new Cmd(() => { if (CommitPending()) ShowProjectPanel(); }, () => inApp && dialog == null && (S.Project != null || (Editor != null && Editor.HasPendingInput))); } }
        public ICommand UndoCmd { get { return new Cmd(() => Editor?.Undo(), () => inApp && dialog == null && Editor != null && Editor.CanUndo); } }
        public ICommand RedoCmd { get { return new Cmd(() => Editor?.Redo(), () => inApp && dialog == null && Editor != null && Editor.CanRedo); } }
        /// <summary>Find: goes to the editor and puts keyboard focus in its Search box.</summary>
        public ICommand FindCmd { get { return new Cmd(() => { if (!inApp || dialog != null) return; GoEditor(); FocusSearch?.Invoke(); }, null); } }
        /// <summary>Escape means LEAVE, one step per press: an open dialog closes first, then a slide-in panel, then the editor steps back; at rest nothing happens.</summary>
        public ICommand EscapeCmd
        {
            get
            {
                return new Cmd(() =>
                {
                    // Order matters: a dialog's own escape handling comes first, then a message's
                    // OnEscape, then a plain close.
                    if (dialog is IEscape es) { es.Escape(); return; }
                    if (dialog is MessageVm ms && ms.OnEscape != null) { ms.OnEscape(); return; }
                    if (dialog != null) { Dialog = null; return; }
                    if (drawer != null) { Drawer = null; return; }
                    if (page is EditorVm ed) ed.EscapeStep();
                }, null);
            }
        }
        /// <summary>Shows the editor's hint.</summary>
        public ICommand HintCmd { get { return new Cmd(() => Editor?.ShowHint(), null); } }
        public ICommand CompareCardCmd { get { return new Cmd(() => { CardVm c = Editor == null ? null : Editor.Card; if (c != null && c.CanCompare && c.CompareCmd.CanExecute(null)) c.CompareCmd.Execute(null); }, () => inApp && dialog == null && page is EditorVm && Editor != null && Editor.Card != null && Editor.Card.CanCompare); } }
        public ICommand EditorBackCmd { get { return new Cmd(() => { if (Editor != null && Editor.CommitPending()) Editor.Back(); }, () => inApp && dialog == null && page is EditorVm && Editor != null && Editor.HasBack); } }
        /// <summary>Sets the status line without a toast.</summary>
        public void SetStatusQuiet(string key, params object[] args) { statusKey = key; statusArgs = args != null && args.Length > 0 ? args : null; Raise("Status"); }
        /// <summary>
        /// Some keys also mark the project saved, and some end states skip the toast. Example:
        /// "ui.status.reset" marks saved with no toast, while "ui.status.undone" marks saved and
        /// toasts "done".
        /// </summary>
        public void SetStatus(string key, params object[] args)
        {
            statusKey = key; statusArgs = args != null && args.Length > 0 ? args : null; Raise("Status");
            // StartsWith makes every "ui.status.saved…" variant count as saved.
            if (key.StartsWith("ui.status.saved", StringComparison.Ordinal) || key == "ui.status.reset" || key == "ui.status.undone" || key == "ui.status.redone" || key == "ui.status.backtogame") MarkSaved();
            if (key.StartsWith("ui.status.saved", StringComparison.Ordinal) || key == "ui.status.ready" || key == "ui.status.reset" || key == "ui.status.built" || key == "ui.status.installed" || key == "ui.status.indexed") return; // end states with their own places
            Toast(key == "ui.status.stale" ? "caution" : key == "ui.status.sameasgame" || key == "ui.status.uptodate" || key == "ui.status.queuecancelled" ? "info" : "done", key, statusArgs, null, null, "status");
        }

        /// <summary>Switches the interface language and remembers it.</summary>
        public void SetLanguage(string l) { Loc.I.SetLang(l); S.Lang = Loc.I.Lang; S.Save(); }
        /// <summary>Light or dark, remembered; the palette switches now.</summary>
        public void SetTheme(string t) { S.Theme = t; S.Save(); Program.ApplyTheme(t); Prefs?.RaiseAll(); RaiseMany("ThemeGlyph", "ThemeTip"); Editor?.RaiseTheme(); if (page is WelcomeVm w) w.RaiseAll(); }
        /// <summary>Every shown text re-reads from the catalog after a language switch.</summary>
        public void Relocalize()
        {
            RaiseAll();
            (page as IRelocalize)?.Relocalize();
            if (page is Bindable pb) pb.RaiseAll();
            (drawer as IRelocalize)?.Relocalize(); (dialog as IRelocalize)?.Relocalize();
            // Each dialog kind's action buttons are raised as well, so their labels change
            // language too.
            if (dialog is Bindable dg) { dg.RaiseAll();
                if (dg is MessageVm mm) foreach (ActionVm a in mm.Actions) a.RaiseAll();
                else if (dg is ErrorVm er) foreach (ActionVm a in er.Actions) a.RaiseAll();
                else if (dg is BuildCardVm cr) foreach (ActionVm a in cr.Actions) a.RaiseAll();
            }
            busy?.RaiseAll();
            foreach (ToastVm t in Toasts) t.RaiseAll();
            foreach (BannerVm b in Banners) { b.RaiseAll(); foreach (ActionVm a in b.Actions) a.RaiseAll(); }
            // The editor and mods pages are relocalized here only when they aren't the current
            // page, which was already handled above.
            if (editor != null && !(page is EditorVm)) editor.Relocalize();
            if (mods != null && !(page is ModsVm)) mods.Relocalize();
            prefs?.RaiseAll();
            RaiseBottom();
        }
        /// <summary>Opens the window: remembered language and theme, then either the welcome page or the saved game.</summary>
        public void Start()
        {
            // Command-line language and theme win over the remembered ones, but they aren't saved.
            Loc.I.SetLang(S.Args.Lang ?? S.Lang); Program.ApplyTheme(S.Args.Theme ?? S.Theme);
            Program.AfterContrast = ContrastChanged; // the system's high contrast comes back and goes away while the app runs
            // One poll runs right away, so the running state is known before the first timer tick.
            poll.Start(); PollGame();
            StartStats();
            // The welcome page shows until the first run is done and a game root is saved.
            if (!S.FirstRunDone || string.IsNullOrEmpty(S.Settings.GameRoot)) Page = new WelcomeVm(this);
            else StartFromSavedGame();
        }
        /// <summary>Opens the saved game: its index when one is there, otherwise indexes it; the pick page when the game can't be found.</summary>
        public async void StartFromSavedGame()
        {
            Busy = new BusyVm("ui.busy.opening");
            try
            {
                GameInstall g = await Task.Run(() => S.InspectSaved());
                // A saved game that can't be inspected sends the player to the pick page, with the
                // overlay cleared first.
                if (g == null) { Busy = null; GoFindGame(false); return; }
                S.Game = g;
                // Falls back to the newest index when none matches this install; with neither, the
                // game is indexed again.
                GameIndex i = await Task.Run(() => S.LoadIndexFor(g) ?? S.LoadLatestIndex());
                Busy = null;
                if (i == null) StartIndex(g, false);
                else { S.Index = i; EnterApp(); }
            }
            catch (Exception ex) { Busy = null; GoFindGame(false); ShowError(ex); }
        }
        public void GoWelcome() { InApp = false; Page = new WelcomeVm(this); }
        public void GoFindGame(bool fromSettings) { InApp = false; Page = new FindGameVm(this, fromSettings); }
        public void StartIndex(GameInstall g, bool force)
        {
            InApp = false;
            IndexVm v = new IndexVm(this, g, force);
            Page = v;
            v.Run();
        }

        public void EnterApp()
        {
            // Entering the app saves FirstRunDone, so the next start skips the welcome page.
            S.FirstRunDone = true; S.Save();
            // New page objects are made on each entry, so none carries state over from before.
            Editor = new EditorVm(this); Mods = new ModsVm(this); Prefs = new SettingsVm(this);
            InApp = true;
            string last = S.Settings.Data.Str("lastProject");
            // A last project that fails to open is only logged; the app still opens.
            if (S.Project == null && last != null && File.Exists(last)) { try { OpenProject(last, false); } catch (Exception ex) { Log.Warn("last project not opened: " + ex.Message); } }
            else if (S.Project != null) ProjectChanged(); // Editor is fresh: put the open project in View before the editor page is drawn
            GoEditor();
            UpdateBanners(); RefreshInstallState(); NoteGameLog();
            RaiseMany("GameChip", "Title");
            RecoverMods(); AskStats(); StartSnapshots(); StartRewards(); TakePendingOpen();
            StartupSession();
            CheckModelRebuild();
        }

        /// <summary>Restore the game's original mods folder if a previous session aborted mid-install; waits when the game holds the files.</summary>
        private async void RecoverMods()
        {
            if (S.InstallRoot == null || GameLocator.FolderCheck(S.InstallRoot) == null) return;
            try
            {
                string note = await Task.Run(() => S.MakeInstaller().Recover());
                // Whether an earlier run was waiting on the game decides below whether a "pending"
                // note gets cleared.
                bool was = recoverPending || S.LastRecover == "pending"; recoverPending = false;
                if (note != null) S.LastRecover = note;
                else if (was) S.LastRecover = null;
                // Banners, the mods list and install state are redrawn only when something was
                // recovered or a wait ended.
                if (note != null || was) { UpdateBanners(); Mods?.Refresh(); RefreshInstallState(); }
            }
            catch (ZmsException zx) when (zx.Code == "E10") { recoverPending = true; S.LastRecover = "pending"; UpdateBanners(); Log.Info("recover waits for the game to close: " + zx.Detail); }
            catch (Exception ex) { Log.Warn("recover: " + ex.Message); S.LastRecover = "stuck"; UpdateBanners(); }
        }

        public void GoEditor()
        {
            if (!inApp || Editor == null) return;
            Page = Editor; Editor.Relocalize();
        }
        public void GoMods()
        {
            if (!inApp || Mods == null) return;
            Page = Mods;
            if (!gameRunning) NoteGameLog(); // the game may have run while the app was away
            Mods.Refresh();
            CheckModelRebuild();
        }
        public void GoSettings() { if (!inApp || Prefs == null) return; Prefs.Refresh(); Page = Prefs; }

        public void PollGame()
        {
            try
            {
                bool running = S.Guard.Running().Count > 0;
                if (running) NoteGameStart();
                // True only on the poll where the state flips from running to closed.
                bool closed = !running && gameRunning;
                if (running != gameRunning) Log.Info(running ? "the game is running" : "the game closed");
                GameRunning = running; // raises the banner and the Install tip via the setter
                // The game's log is read on close, since the game has just written its start time.
                if (closed) { NoteGameLog(); GameClosed(); }
                // A recovery that waited for the game to close runs now.
                if (!gameRunning && recoverPending && inApp && !IsBusy) { recoverPending = false; RecoverMods(); }
                // Every poll with the game closed tries the waiting operation, which runs only
                // when its own conditions hold.
                if (!gameRunning) TryResumeQueued();
            }
            catch (Exception) { /* game files may be mid-install or the drive busy; keep polling */ }
        }
        /// <summary>The guard's start time of the newest game process.</summary>
        private void NoteGameStart()
        {
            NoteStart(S.Guard.LatestStartUtc(), "process");
        }

        /// <summary>The game's own log: the start time it records.</summary>
        public void NoteGameLog() { try { NoteStart(GameLog.LatestStartUtc(S.GameLogDir), "game log"); } catch (Exception ex) { Log.Warn("game log not read: " + ex.Message); } }

        private void NoteStart(DateTime? started, string source)
        {
            // Starts more than five minutes in the future are ignored as clock trouble.
            if (!started.HasValue || started.Value > DateTime.UtcNow.AddMinutes(5)) return;
            // A start within one second of the one already seen is ignored, so the process and the
            // game log don't note one launch twice. Example: seen at …:00.4, log says …:01.2, so
            // it is ignored.
            if (GameStartSeenUtc.HasValue && started.Value <= GameStartSeenUtc.Value.AddSeconds(1)) return;
            // Stored in round-trip "o" form, invariant culture, so ParseUtc reads it back.
            S.Settings.Data["gameStartSeenUtc"] = started.Value.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
            S.Save();
            Log.Info("game start seen (" + source + "): " + started.Value.ToString("o", System.Globalization.CultureInfo.InvariantCulture));
            RaiseMany("GameSeenAfterInstall", "InstalledStateText");
            RaiseBottom(); Editor?.RaiseInstallState(); Mods?.RaiseRows();
        }

        public bool HasQueued { get { return queued != null; } }
        public QueuedOp Queued { get { return queued; } }
        public void Queue(QueuedOp op)
        {
            QueuedOp old = queued;
            // Only a different key gets the replaced toast; the same key is replaced silently. The
            // names are passed as Func so they are read when the toast shows.
            if (old != null && old.Key != op.Key) { Log.Info("waiting operation replaced: " + old.Describe() + " by " + op.Describe()); Toast("caution", "ui.toast.queuereplaced", new object[] { new Func<string>(() => old.What), new Func<string>(() => op.What) }, null, null, "queue"); }
            queued = op;
            Log.Info("the game is running (" + string.Join(", ", S.Guard.Running().ToArray()) + "); waiting for it to close: " + op.Describe());
            UpdateBanners();
            RaiseMany("HasQueued", "Queued","InstallTip");
            RaiseBottom();
        }
        /// <summary>Drops the waiting operation: replaced by a newer one, the project closed, or the player said no.</summary>
        public void CancelQueued(string why)
        {
            if (queued == null) return;
            QueuedOp op = queued;
            Log.Info("waiting operation cancelled (" + why + "): " + op.Describe());
            queued = null;
            UpdateBanners();
            RaiseMany("HasQueued", "Queued","InstallTip");
            RaiseBottom();
            // Only a cancel by the player sets the status line.
            if (why == "player") SetStatus("ui.status.queuecancelled", new Func<string>(() => op.What));
        }
        /// <summary>The waiting install's project is being left (closed, replaced by another): cancel it with a note.</summary>
        public void LeavingProject(Project next)
        {
            // Only a waiting install is dropped. Reopening the same project id keeps it, and a
            // null next (a close) cancels it.
            if (queued == null || !queued.Install || (next != null && next.Id == queued.ProjectId)) return;
            QueuedOp op = queued;
            CancelQueued("another mod opened");
            Toast("caution", "ui.toast.queuedropped.othermod", new object[] { new Func<string>(() => op.What) }, null, null, "queue");
        }
        /// <summary>What kind of queue banner should show now (null = none), so it gets redrawn only when the wording ought to change.</summary>
        private string QueuedBannerKey() { if (queued == null) return null; return gameRunning ? "wait" : (!queued.Install || Editor == null || !Editor.HasPendingInput ? "ready" : "ready-value"); }
        /// <summary>Runs the waiting operation once the game is closed, nothing is busy and no dialog is open; a waiting install also waits for a value still being typed in the editor.</summary>
        public async void TryResumeQueued()
        {
            // The banner is redrawn only when its wording should change.
            if (queued != null && QueuedBannerKey() != queuedBanner) UpdateBanners();
            if (queued == null || resuming || gameRunning || IsBusy || dialog != null || !inApp || (queued.Install && Editor != null && Editor.HasPendingInput)) return;
            QueuedOp op = queued;
            // The operation is taken off the queue before the await, and resuming blocks a second
            // poll from running it meanwhile.
            queued = null;
            resuming = true;
            UpdateBanners();
            RaiseMany("HasQueued", "Queued", "InstallTip"); RaiseBottom();
            Log.Info("the game closed; the waiting operation runs now: " + op.Describe());
            // resuming is reset even when Resume throws, so later waits can still run.
            try { await op.Resume(); } finally { resuming = false; }
        }
        /// <summary>Flashes the window to catch the player's eye.</summary>
        public void Flash() { Flashes++; Native.Flash(Owner); }
    }
}
