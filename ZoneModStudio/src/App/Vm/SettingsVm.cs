/*
 * Backs the settings screen by reading live state from the session held by the main view model and
 * turning it into localized text, tones and toggle flags for binding. The state covers file links,
 * kept game-number snapshots, access options, label packs, game and cache folders, backups,
 * diagnostics and statistics. Setters and commands write through to the session, save it, and then
 * raise change notices by property name so the view reads the values again. Slow work such as
 * snapshot counting and pruning, cache sizing, game rechecks and cache cleaning runs on Task.Run,
 * stores its results in private fields, and then raises. Refresh gathers everything when the
 * screen is entered, Relocalize re-raises all text after a language switch, and every command that
 * assigns main.Dialog is enabled only while main.Dialog is empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Input;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Text;
using ZoneModStudio.Core.Share;
using ZoneModStudio.Core.Game;
using ZoneModStudio.Stats;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Safety;
using ZoneModStudio.Core.Shell;

namespace ZoneModStudio.App.Vm
{
    /// <summary>
    /// Implements IRelocalize so a language switch can call Relocalize; apart from a few cached
    /// fields, all state lives in the session or in main.
    /// </summary>
    public sealed class SettingsVm : Bindable, IRelocalize
    {
        /// <summary>
        /// Allowed room for snapshots, in megabytes, checked by the NumbersKeep setter; both ends
        /// are accepted, so 5 and 2000 pass and 4 and 2001 do not.
        /// </summary>
        private const long NumbersKeepMinMB = 5, NumbersKeepMaxMB = 2000;
        /// <summary>
        /// Cached link state; the properties below test the values "on", "partial", "off" and
        /// "taken". Null means the state is read again on the next access.
        /// </summary>
        private string linksState;
        /// <summary>
        /// The comma-joined names that Register skipped, or null when nothing was skipped or after
        /// unregistering.
        /// </summary>
        private string linksSkipped;
        /// <summary>
        /// numbersCount stays at -1 until RaiseNumbers has finished once, which keeps NumbersLine
        /// null; numbersBytes holds the snapshot sizes plus the extra bytes.
        /// </summary>
        private int numbersCount = -1; private long numbersBytes;
        public string LinksState { get {
            // The state is read lazily and cached; any failure is logged and treated as "off" so
            // the screen still shows a state instead of an error.
            if (linksState == null) try {
                linksState = FileLinks.State(LinksReg.For(S), LinksReg.Exe());
            } catch (Exception ex) { Log.Warn("file links state: " + ex.Message); linksState = "off"; }
            return linksState; } }
        /// <summary>
        /// The two flags back a radio pair: only a true assignment acts, and only when the other
        /// state holds, so picking the current option again writes nothing. "partial" counts as on
        /// and "taken" counts as off.
        /// </summary>
        public bool IsLinksOn { get => LinksState == "on" || LinksState == "partial"; set { if (value && !IsLinksOn) SetLinks(true); } }
        public bool IsLinksOff { get => LinksState == "off" || LinksState == "taken"; set { if (value && !IsLinksOff) SetLinks(false); } }
        public string LinksLine => Loc.Get("links.state." + LinksState);
        /// <summary>
        /// Example: "on" gives "good" and "off" gives "none", while "partial" and "taken" both fall
        /// through to "caution".
        /// </summary>
        public string LinksTone => LinksState == "on" ? "good" : LinksState == "off" ? "none" : "caution";
        public string LinksSkippedLine => linksSkipped == null ? null : Loc.F("links.skipped", linksSkipped);
        public bool LinksIsTest => !LinksReg.UsesReal(S);
        /// <summary>
        /// Shown only when a test registry is in use and the build is not public.
        /// </summary>
        public string LinksTestLine => !LinksIsTest || Shown.Public ? null : Loc.Get("links.test");
        public void SetLinks(bool on)
        {
            try
            {
                // The registry depends on the session; Native.AssociationsChanged is only called
                // when it is the per-user registry.
                IClassesRegistry reg = LinksReg.For(S);
                if (on) { var skipped = FileLinks.Register(reg, LinksReg.Exe());
                    // Example: skipped items "a" and "b" become "a, b"; an empty list clears the
                    // line.
                    linksSkipped = skipped.Count == 0 ? null : string.Join(", ", skipped.ToArray()); }
                else { FileLinks.Unregister(reg); linksSkipped = null; }
                if (reg is UserClassesRegistry) Native.AssociationsChanged();
            }
            catch (Exception ex) { main.ShowError(ex); }
            // Runs after both success and failure, so LinksState reads the real state again and
            // the toggles snap to whatever the registry now holds, even when the call threw.
            linksState = null;
            RaiseMany("LinksState", "IsLinksOn", "IsLinksOff", "LinksLine", "LinksTone", "LinksSkippedLine");
        }
        // The room for old game numbers and what it holds. A value outside the range,
        // or "a lot", is refused, not clamped.
        public string NumbersLine
        {
            get
            {
                if (numbersCount < 0) return null;          // not counted yet
                // The cap is read from the saved settings each time, so it follows a change made
                // through NumbersKeep.
                long cap = NumberSnapshots.CapBytes(S.Settings.Data);
                // Zero snapshots give the "none" text; otherwise the line shows the count, the
                // bytes in use and the cap.
                return numbersCount == 0
                    ? Loc.Get("numbers.none")
                    : Loc.F("numbers.line", Fmt.CountOf(numbersCount, "ui.forms.version"),
                            Fmt.Bytes(numbersBytes), Fmt.Bytes(cap));
            }
        }
        /// <summary>
        /// Explains why a typed room was refused; it is cleared at the start of every NumbersKeep
        /// assignment.
        /// </summary>
        string numbersNote;
        public string NumbersNote => numbersNote;
        public string NumbersRange => Loc.F("numbers.range", Fmt.Count(NumbersKeepMinMB),
                                                             Fmt.Count(NumbersKeepMaxMB));
        public string NumbersKeep
        {
            // Shows the cap in whole megabytes: 524288000 bytes divided by 1048576 gives "500",
            // and integer division drops any remainder.
            get => (NumberSnapshots.CapBytes(S.Settings.Data) / 1048576).ToString(Loc.Culture);
            set
            {
                numbersNote = null;
                // Null becomes an empty string before the value is trimmed and parsed.
                string typed = (value ?? "").Trim();
                // Examples: "3", "5000" and "abc" all fail this test. A note is written only when
                // something non-blank was typed that differs from the shown value, so clearing the
                // box just snaps it back without a note.
                if (!long.TryParse(typed, out long mb)
                    || mb < NumbersKeepMinMB
                    || mb > NumbersKeepMaxMB)
                {
                    if (!string.IsNullOrWhiteSpace(value) && value.Trim() != NumbersKeep)
                    {
                        numbersNote = Loc.F("numbers.rejected", value.Trim(),
                            Fmt.Count(NumbersKeepMinMB), Fmt.Count(NumbersKeepMaxMB));
                        Log.Info("old game numbers: room " + value.Trim() + " refused (allowed "
                            + NumbersKeepMinMB + "-" + NumbersKeepMaxMB + " MB)");
                    }
                    // Raising NumbersKeep makes the box read the saved cap again, which undoes the
                    // rejected text.
                    RaiseMany("NumbersKeep", "NumbersNote");     // snap back to the real value
                    return;
                }
                // A room smaller than what the kept builds already use would drop some: ask first.
                List<string> drop = new List<string>();
                // Converts megabytes to bytes (100 becomes 104857600) and asks which kept builds
                // would be dropped, passing the loaded index's build key. If the check throws, the
                // list stays empty and the new cap is applied without asking.
                try { drop = NumberSnapshots.WouldDrop(S.Roots, mb * 1024L * 1024L, S.Index?.BuildKey); }
                catch (Exception ex) { Log.Warn("numbers prune check: " + ex.Message); }
                if (drop.Count == 0) { SetNumbersCap(mb); return; }
                // A copy of mb captured by the dialog's action lambdas.
                long keep = mb;
                var ask = new MessageVm
                {
                    TitleKey = "numbers.ask.title", TextKey = "numbers.ask.text",
                    TextArgs = new object[] { Fmt.Count(drop.Count), Fmt.Count(keep) },
                    Kind = "info", Id = "numbersask"
                };
                // Relocalize fills the title and text from the keys and arguments before the
                // message is shown.
                ask.Relocalize();
                // Cancel only closes the dialog and raises, so the box shows the saved value;
                // nothing is written.
                ask.Actions.Add(new ActionVm("ui.act.cancel", () => { main.Dialog = null;
                    Log.Info("old game numbers: smaller room cancelled; nothing dropped");
                    RaiseMany("NumbersKeep", "NumbersNote"); }, "NumbersAskCancel", "primary"));
                // Yes closes the dialog and applies the cap, which also prunes.
                ask.Actions.Add(new ActionVm("numbers.ask.yes", () => { main.Dialog = null; SetNumbersCap(keep); }, "NumbersAskYes", "danger"));
                main.ShowMessage(ask);
                // Raised at once so the box shows the saved value while the question is open; the
                // value changes only if Yes is chosen.
                RaiseMany("NumbersKeep", "NumbersNote");
            }
        }
        private void SetNumbersCap(long mb)
        {
            // Saved before pruning because PruneNumbers reads the cap back from the settings data.
            S.Settings.Data["numbersKeepMB"] = mb; S.Save();
            Log.Info("old game numbers: room set to " + mb + " MB");
            PruneNumbers();
            RaiseMany("NumbersKeep", "NumbersNote", "NumbersLine");
        }
        /// <summary>
        /// Started without being awaited. The cap and build key are read on the calling thread,
        /// pruning runs on a worker, and the snapshots are recounted afterwards even when pruning
        /// failed.
        /// </summary>
        private async void PruneNumbers()
        {
            long cap = NumberSnapshots.CapBytes(S.Settings.Data);
            string keep = S.Index?.BuildKey;
            try { await Task.Run(() => NumberSnapshots.Prune(S.Roots, cap, keep)); }
            catch (Exception ex) { Log.Warn("numbers prune: " + ex.Message); }
            RaiseNumbers();
        }
        /// <summary>
        /// Sums the listed snapshot sizes and the extra bytes on worker threads. On failure both
        /// fields are set to zero, so NumbersLine shows the "none" text instead of staying hidden.
        /// </summary>
        public async void RaiseNumbers()
        {
            try
            {
                var r = await Task.Run(() => NumberSnapshots.List(S.Roots));
                long b = 0; foreach (var x in r) b += x.Bytes;
                b += await Task.Run(() => NumberSnapshots.ExtraBytes(S.Roots));
                numbersCount = r.Count; numbersBytes = b;
            }
            catch (Exception ex) { Log.Warn("numbers list: " + ex.Message); numbersCount = 0; numbersBytes = 0; }
            RaiseMany("NumbersLine", "HasNumbersDiff");
        }
        /// <summary>
        /// A comparison needs at least two snapshots.
        /// </summary>
        public bool HasNumbersDiff => numbersCount >= 2;
        /// <summary>
        /// Every read returns a new Cmd; it is enabled only with no dialog open and an index
        /// loaded.
        /// </summary>
        public ICommand NumbersDiffCmd => new Cmd(
            () => main.OpenDiff(),
            () => main.Dialog == null && S.Index != null);
        public string LinksSiteText => Loc.F("links.text.site", "toolsite.example/open");

        /// <summary>
        /// Drops the cached link state and recounts snapshots; Refresh calls it each time the
        /// screen is entered.
        /// </summary>
        public void RefreshR3()
        {
            linksState = null;
            RaiseMany("LinksState", "IsLinksOn", "IsLinksOff", "LinksLine", "LinksTone",
                      "LinksSkippedLine", "LinksTestLine");
            RaiseNumbers();
        }

        /// <summary>
        /// Created on first use and shares main.
        /// </summary>
        public OwnChecksVm OwnChecks => ownChecks ?? (ownChecks = new OwnChecksVm(main));
        private OwnChecksVm ownChecks;

        // Choice sets for the two access settings; the text steps come from TextScaleMath.Steps.
        private ObservableCollection<ChoiceVm> textChoices;
        private ObservableCollection<ChoiceVm> motionChoices;
        public ObservableCollection<ChoiceVm> TextChoices
        {
            get
            {
                if (textChoices == null)
                {
                    // "auto" always comes first, followed by one choice for each entry of
                    // TextScaleMath.Steps in that order.
                    textChoices = new ObservableCollection<ChoiceVm>
                    {
                        new ChoiceVm("textauto", () => Loc.Get("a11y.text.auto"),
                            () => S.TextScaleSetting == "auto", () => PickText("auto"))
                    };
                    foreach (int step in TextScaleMath.Steps)
                    {
                        // The invariant culture keeps ids such as "100" (choice "text100")
                        // independent of the UI language, since the id is compared with and saved
                        // to S.TextScaleSetting.
                        string id = step.ToString(CultureInfo.InvariantCulture);
                        // Labels are lambdas, so calling RaiseAll on a choice reads its text again
                        // in the current language.
                        int pct = step;
                        textChoices.Add(new ChoiceVm("text" + id,
                            () => NumFmt.Percent(pct, Loc.I.Lang, 0),
                            () => S.TextScaleSetting == id,
                            () => PickText(id)));
                    }
                }
                return textChoices;
            }
        }
        /// <summary>
        /// Built lazily as a fixed pair, "auto" and "off".
        /// </summary>
        public ObservableCollection<ChoiceVm> MotionChoices => motionChoices ?? (motionChoices = new ObservableCollection<ChoiceVm>
        {
            new ChoiceVm("motionauto", () => Loc.Get("a11y.motion.auto"),
                () => S.MotionSetting == "auto", () => PickMotion("auto")),
            new ChoiceVm("motionoff", () => Loc.Get("a11y.motion.off"),
                () => S.MotionSetting == "off", () => PickMotion("off"))
        });
        /// <summary>A user's choice is saved directly and applied through Program.ApplyAccess;
        /// the editor is told to follow the new text size.</summary>
        private void PickText(string id)
        {
            // Saved first, then applied, then raised, so the raised lines read the state after the
            // change.
            S.TextScaleSetting = id; S.Save();
            Program.ApplyAccess(S);
            RaiseAccess();
            main.Editor?.RaiseScale();
        }
        private void PickMotion(string id)
        {
            S.MotionSetting = id; S.Save();
            Program.ApplyAccess(S);
            RaiseAccess();
        }
        /// <summary>Re-read every access string after a switch change.</summary>
        public void RaiseAccess()
        {
            // Reading TextChoices and MotionChoices here builds them if they do not exist yet.
            foreach (var c in TextChoices) c.RaiseAll();
            foreach (var c in MotionChoices) c.RaiseAll();
            RaiseMany("TextNowLine", "ContrastLine", "ContrastKind", "ThemeEditable", "ContrastNote");
        }
        /// <summary>Current scale and what Windows reports, with bare numbers (NumFmt).</summary>
        public string TextNowLine => Loc.F("a11y.text.now",
            NumFmt.Percent(TextScaleMath.Percent(TextScale.Current), Loc.I.Lang, 0),
            NumFmt.Percent(TextScaleMath.Percent(TextScale.Windows()), Loc.I.Lang, 0));
        public string ContrastLine => Loc.Get(Program.HighContrast ? "a11y.hc.on" : "a11y.hc.off");
        public string ContrastNote => Loc.Get(Program.HighContrast ? "a11y.hc.note.on" : "a11y.hc.note");
        /// <summary>When the own-labels file could not be loaded, says so and names the kept
        /// copy if there is one.</summary>
        public string LabelsProblem
        {
            get
            {
                var r = main.S.Labels;
                // Null when labels are not loaded or loaded without a problem. The problem text
                // passes through Redactor.Clean, and a kept copy is named by its file name only.
                if (r?.LoadProblem == null) return null;
                return r.BadCopy == null
                    ? Loc.F("labels.damaged", Redactor.Clean(r.LoadProblem))
                    : Loc.F("labels.damaged.saved", Path.GetFileName(r.BadCopy));
            }
        }
        public bool ThemeEditable => !Program.HighContrast;
        public StatusKind ContrastKind => Program.HighContrast ? StatusKind.Yes : StatusKind.NotYet;

        /// <summary>
        /// Counts the user's own labels; this and the lines below read main.S.Labels directly.
        /// </summary>
        public string MyLabelsLine => Loc.F("labels.mine.line", main.S.Labels.Mine.Labels.Count);
        private ObservableCollection<PackRowVm> packRows;
        public ObservableCollection<PackRowVm> PackRows
        {
            get
            {
                if (packRows == null)
                {
                    packRows = new ObservableCollection<PackRowVm>();
                    // Built once from the current packs; each row gets main and this so it can act
                    // back on the screen.
                    foreach (var p in main.S.Labels.Packs)
                        packRows.Add(new PackRowVm { Pack = p, Main = main, Owner = this });
                }
                return packRows;
            }
        }
        public bool HasPacks => main.S.Labels.Packs.Count > 0;
        public void RaiseLabels()
        {
            // Dropping the rows makes the next read of PackRows rebuild them from the current
            // packs.
            packRows = null;
            RaiseMany("MyLabelsLine", "PackRows", "HasPacks", "CanShareLabels", "LabelsProblem");
        }
        /// <summary>
        /// Sharing and listing own labels both need at least one label.
        /// </summary>
        public bool CanShareLabels => main.S.Labels.Mine.Labels.Count > 0;
        public ICommand ShareLabelsCmd => new Cmd(
            () => main.Dialog = new LabelsShareVm(main, this),
            () => CanShareLabels && main.Dialog == null);
        public ICommand OpenLabelsCmd => new Cmd(
            () => main.Dialog = new LabelsOpenVm(main, this),
            () => main.Dialog == null);
        public ICommand ShowMyLabelsCmd => new Cmd(
            () => main.Dialog = new LabelsListVm(main, main.S.Labels.Mine),
            () => CanShareLabels && main.Dialog == null);
        public ICommand PatchLogCmd => new Cmd(
            () => main.Dialog = new PatchLogVm(main, null),
            () => main.Dialog == null);
        private readonly MainVm main;
        public readonly GateCardVm Checks;
        /// <summary>
        /// The checks card is created here and shares the same main.
        /// </summary>
        public SettingsVm(MainVm m) { main = m; Checks = new GateCardVm(m); }
        /// <summary>The checks card, for the view to bind.</summary>
        public GateCardVm ChecksCard => Checks;

        // Technical-details switch.
        private Session S => main.S;
        /// <summary>
        /// Another radio pair: false assignments are ignored and only the chosen side writes.
        /// </summary>
        public bool IsTechOn { get => main.Technical; set { if (value) main.Technical = true; } }
        public bool IsTechOff { get => !main.Technical; set { if (value) main.Technical = false; } }
        public bool Technical => main.Technical;

        /// <summary>
        /// Example: a store name followed by " · DLC1" when the first DLC is present; no game gives
        /// the "none" text.
        /// </summary>
        public string GameTitle => S.Game == null
            ? Loc.Get("ui.game.none")
            : Loc.Get("ui.store.name." + S.Game.Store) + (S.Game.Dlc1 ? " · DLC1" : "");
        /// <summary>
        /// No game gives "none", a stale index gives "caution", anything else gives "good".
        /// </summary>
        public string GameTone => S.Game == null ? "none" : (S.Stale ? "caution" : "good");
        public string GameStateLine => S.Game == null ? "" : Loc.Get(S.Stale ? "ui.prefs.game.stale" : "ui.prefs.game.ok");
        public ICommand CopyGameCmd => new Cmd(() =>
        {
            // Copies the game root (empty when there is none), and the toast shows the display
            // form from GameRoot.
            try { System.Windows.Clipboard.SetText(S.Game?.Root ?? ""); main.Toast("done", "ui.toast.copied", new object[] { GameRoot }, null, null, "copied"); }
            catch (Exception) { }
        }, () => S.Game != null);
        public ICommand OpenGameCmd => new Cmd(() => Native.ShowInExplorer(S.Game.Root), () => S.Game != null);
        public string DataText => Loc.F("ui.prefs.data", Fmt.CountOf(caches, "ui.forms.version"), Fmt.Bytes(cacheBytes));
        public string VersionBadge => "0.3.1-beta".Replace("-", " ").ToUpperInvariant();
        public string KeepText => Loc.Get("ui.prefs.keep2");

        // Check the saved game again without the busy panel.
        bool rechecking;
        /// <summary>
        /// The flag stops overlapping rechecks, and a missing saved root means there is nothing to
        /// check. The game is replaced only when InspectSaved returns one, so a failed inspection
        /// keeps the old game; finally clears the flag even on error.
        /// </summary>
        public async void RecheckQuiet()
        {
            if (rechecking || string.IsNullOrEmpty(S.Settings.GameRoot)) return;
            rechecking = true;
            try
            {
                var g = await Task.Run(() => S.InspectSaved());
                if (g != null) S.Game = g;
                main.UpdateBanners();
                main.RaiseAll();
                RaiseAll();
            }
            catch (Exception ex) { Log.Warn("settings recheck: " + ex.Message); }
            finally { rechecking = false; }
        }

        public async void Refresh()
        {
            // Not awaited, so the recheck runs alongside the rest of Refresh.
            RecheckQuiet();
            Checks.Reload();
            OwnChecks.Reload();
            RefreshR3();
            string cache = S.Roots.CacheDir;
            // Counts cache subfolders and their total size on a worker thread.
            var r = await Task.Run(() =>
            {
                int n = 0; long b = 0;
                if (Directory.Exists(cache))
                    foreach (var d in Directory.GetDirectories(cache))
                    {
                        // ".tmp" folders are left out of both the count and the size. A folder
                        // whose files cannot be read still counts, and only the sizes summed
                        // before the failure are kept.
                        if (d.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) continue;
                        n++;
                        try { foreach (var f in Directory.GetFiles(d, "*", SearchOption.AllDirectories)) b += new FileInfo(f).Length; }
                        catch (Exception) { }
                    }
                // Both results come back in one long array; the count is cast back to int.
                return new long[] { n, b };
            });
            caches = (int)r[0]; cacheBytes = r[1];
            RaiseAll();
        }

        // Toggles: exactly one is always checked, selecting the other writes once.
        public bool IsUk { get => Loc.I.Lang == "uk"; set { if (value) main.SetLanguage("uk"); } }
        public bool IsEn { get => Loc.I.Lang == "en"; set { if (value) main.SetLanguage("en"); } }
        public bool IsDark { get => S.Theme == "dark"; set { if (value) main.SetTheme("dark"); } }
        public bool IsLight { get => S.Theme == "light"; set { if (value) main.SetTheme("light"); } }
        public bool IsSystem { get => S.Theme == "system"; set { if (value) main.SetTheme("system"); } }

        public string GameRoot => S.Game != null ? Shown.Text(S.Game.Root) : Loc.Get("ui.game.none");
        public string GameInfo
        {
            get
            {
                if (S.Game == null) return "";
                // projectVersion comes from the index meta's "game" object and is null when the
                // index or that object is missing.
                string pv = S.Index != null && S.Index.Meta.Obj("game") != null ? S.Index.Meta.Obj("game").Str("projectVersion") : null;
                var parts = new List<string>
                {
                    Loc.Get("ui.store.name." + S.Game.Store) + ": " + Strings.Get(Loc.I.Lang, "store." + S.Game.Store)
                };
                if (S.Game.SteamBuildId != null) parts.Add("build " + S.Game.SteamBuildId);
                if (pv != null) parts.Add("ProjectVersion " + pv);
                // The first 8 characters of the exe hash, or fewer if the hash is shorter.
                parts.Add("exe " + S.Game.ExeSha256.Substring(0, Math.Min(8, S.Game.ExeSha256.Length)));
                parts.Add("DLC1: " + Loc.Get(S.Game.Dlc1 ? "ui.yes" : "ui.no"));
                // Parts are joined with " · "; the build and ProjectVersion parts are left out
                // when unknown.
                return string.Join(" · ", parts.ToArray());
            }
        }
        /// <summary>
        /// Shown only when an install override is set and the build is not public.
        /// </summary>
        public string InstallTarget => S.InstallOverride != null && !Shown.Public
            ? Loc.F("ui.banner.devtarget", S.InstallOverride) : null;
        public bool HasInstallTarget => S.InstallOverride != null && !Shown.Public;

        public ICommand ChangeGameCmd => new Cmd(() => main.GoFindGame(true));
        /// <summary>
        /// The busy panel covers the check and is cleared on both paths before the status or error
        /// is shown.
        /// </summary>
        public ICommand RecheckCmd => new Cmd(async () =>
        {
            main.Busy = new BusyVm("ui.busy.checkgame");
            try
            {
                var g = await Task.Run(() => S.InspectSaved());
                if (g != null) S.Game = g;
                main.Busy = null; main.UpdateBanners(); main.RaiseAll();
                // The status reports either a stale index or an up-to-date one.
                main.SetStatus(S.Stale ? "ui.status.stale" : "ui.status.uptodate");
                RaiseAll();
            }
            catch (Exception ex) { main.Busy = null; main.ShowError(ex); }
        });
        /// <summary>
        /// Starts indexing the current game, passing true.
        /// </summary>
        public ICommand ReindexCmd => new Cmd(() => main.StartIndex(S.Game, true), () => S.Game != null);

        public string CacheText => Loc.F("ui.prefs.cache", caches, Fmt.Bytes(cacheBytes));
        public string CacheDir => Shown.Text(S.Roots.CacheDir);
        /// <summary>
        /// Opens the loaded index's folder, or the cache root when no index is loaded.
        /// </summary>
        public ICommand OpenCacheCmd => new Cmd(() => Native.ShowInExplorer(S.Index?.Dir ?? S.Roots.CacheDir));

        // Cleaning old cache folders asks first, and only when there is more than one.
        public bool ConfirmClean { get => confirmClean; set => Set(ref confirmClean, value); }
        bool confirmClean;
        /// <summary>
        /// Enabled only with more than one cache folder; it only raises the confirmation, and
        /// deleting happens in CleanYesCmd.
        /// </summary>
        public ICommand CleanCachesCmd => new Cmd(() => ConfirmClean = true, () => caches > 1);
        public ICommand CleanNoCmd => new Cmd(() => ConfirmClean = false);
        public ICommand CleanYesCmd => new Cmd(async () =>
        {
            ConfirmClean = false;
            // Captured on the calling thread before the worker starts: the loaded index's folder,
            // the cache root, the index itself and the cap.
            string keep = S.Index?.Dir, root = S.Roots.CacheDir;
            var current = S.Index;
            long cap = NumberSnapshots.CapBytes(S.Settings.Data);
            main.Busy = new BusyVm("ui.busy.cleaning");
            var failed = new List<string>();
            try
            {
                int n = await Task.Run(() =>
                {
                    // A cache whose numbers could not be saved is kept: it holds the only copy.
                    NumberSnapshots.Ensure(S.Roots, current, cap, failed);
                    int deleted = 0;
                    foreach (var d in Directory.GetDirectories(root))
                    {
                        // The loaded index's folder is never deleted; paths are compared in full
                        // form and case-insensitively.
                        if (keep != null && string.Equals(PathRules.Full(d), PathRules.Full(keep), StringComparison.OrdinalIgnoreCase)) continue;
                        if (failed.Exists(x => string.Equals(PathRules.Full(x), PathRules.Full(d), StringComparison.OrdinalIgnoreCase)))
                        { Log.Warn("cache " + Path.GetFileName(d) + " kept: its numbers could not be saved"); continue; }
                        // Folders that are not within the cache root are skipped.
                        if (!PathRules.Within(root, d)) continue;
                        // Deletes recursively. An exception here ends the loop and reaches the
                        // catch, and folders already deleted stay deleted.
                        Directory.Delete(d, true); deleted++;
                    }
                    return deleted;
                });
                main.SetStatus("ui.status.cleaned", n);
                // Reports how many caches were kept because their numbers could not be saved.
                if (failed.Count > 0) main.Toast("caution", "numbers.kept", new object[] { Fmt.Count(failed.Count) },
                    null, null, "numbers");
            }
            catch (Exception ex) { main.ShowError(ex); }
            finally { main.Busy = null; Refresh(); }
        });

        public string ProjectsDir => Shown.Text(S.ProjectsDir);
        public string BuildsDir => Shown.Text(S.BuildsDir);
        public ICommand OpenProjectsCmd => new Cmd(() => Native.ShowInExplorer(Directory.Exists(S.ProjectsDir) ? S.ProjectsDir : S.Roots.Workspace));
        public ICommand ChangeWorkspaceCmd => new Cmd(() =>
        {
            // Null means the picker was cancelled.
            string pick = Native.PickFolder(main.Owner, Loc.Get("ui.prefs.workspace.pick"));
            if (pick == null) return;
            // A workspace equal to or inside the game folder is refused with error E11.
            if (S.Game != null && PathRules.SameOrWithin(S.Game.Root, pick))
            { main.ShowError(new ZmsException("E11", Loc.Get("ui.prefs.workspace.ingame"), null)); return; }
            // Stored in the settings and applied to the roots before saving; recent projects are
            // then reloaded for the new place.
            S.Settings.Data["workspace"] = pick; S.Roots.Workspace = pick; S.Save();
            main.Editor?.LoadRecent();
            RaiseAll();
        });

        // Keep the last N backups (1 to 100).
        public string BackupsKeep
        {
            get => S.BackupsKeep.ToString(Loc.Culture);
            // Examples: " 12 " saves 12, while "0", "150" and "x" leave the value alone. Raise
            // runs in every case, so the box shows the stored number.
            set { if (int.TryParse((value ?? "").Trim(), out int n) && n >= 1 && n <= 100) { S.BackupsKeep = n; S.Save(); } Raise("BackupsKeep"); }
        }
        public string BackupsDir => Shown.Text(Path.Combine(S.Roots.DataRoot, "backups"));
        /// <summary>
        /// Opens the backups folder, or the data root if that folder does not exist.
        /// </summary>
        public ICommand OpenBackupsCmd => new Cmd(() =>
            Native.ShowInExplorer(Directory.Exists(Path.Combine(S.Roots.DataRoot, "backups")) ? Path.Combine(S.Roots.DataRoot, "backups") : S.Roots.DataRoot));

        // Diagnostics: open the logs, or copy a short report.
        public ICommand OpenLogsCmd => new Cmd(() => Native.ShowInExplorer(Path.Combine(S.Roots.DataRoot, "logs")));

        public string DiagCopied { get => diagCopied; set => Set(ref diagCopied, value); }
        private string diagCopied;

        /// <summary>
        /// Builds a plain text report with '\n' line ends: the app, OS and runtime, data mode and
        /// root, game, index, install target, project, statistics and recent log lines. The whole
        /// text passes through Redactor.Clean before it is returned.
        /// </summary>
        public string Diagnostics()
        {
            var sb = new StringBuilder();
            sb.Append("Zone Mod Studio ").Append("0.3.1-beta").Append('\n');
            sb.Append("OS: ").Append(Environment.OSVersion.VersionString)
              .Append(Environment.Is64BitOperatingSystem ? " x64" : "").Append('\n');
            sb.Append(".NET: ").Append(Environment.Version).Append('\n');
            sb.Append("data mode: ").Append(S.Roots.Mode).Append('\n');
            sb.Append("data root: ").Append(S.Roots.DataRoot).Append('\n');
            var game = S.Game;
            if (game != null)
            {
                sb.Append("game: ").Append(game.Store).Append(' ').Append(game.Platform).Append(' ').Append(game.Root).Append('\n');
                sb.Append("steam build: ").Append(game.SteamBuildId ?? "-").Append('\n');
                sb.Append("exe sha256: ").Append(game.ExeSha256).Append('\n');
                sb.Append("build key: ").Append(game.BuildKey).Append('\n');
                sb.Append("DLC1: ").Append(game.Dlc1).Append("; editions: ")
                  .Append(string.Join(",", game.Editions.ToArray())).Append('\n');
            }
            if (S.Index != null)
                sb.Append("index: ").Append(S.Index.Dir).Append(" (").Append(S.Index.Records.Count).Append(" records)")
                  .Append(S.Stale ? " STALE" : "").Append('\n');
            sb.Append("decoder: ").Append("zms-block-decoder 1.0").Append('\n');
            sb.Append("install target: ").Append(S.InstallRoot ?? "-")
              .Append(S.InstallOverride != null ? " (override " + S.InstallOverrideSource + ")" : "").Append('\n');
            sb.Append("project: ").Append(S.Project == null ? "-" : S.Project.ModName + " " + S.Project.FilePath).Append('\n');
            sb.Append(main.StatsDiagnostics()).Append('\n');
            sb.Append("-- recent log --\n");
            var recent = new List<string>();
            // If the recent log cannot be read, the report simply has no log lines.
            try { recent.AddRange(Log.Recent.ToArray()); }
            catch (Exception) { }
            // Keeps the last 40 lines: with 100 recent lines it starts at index 60, and with 10 it
            // starts at 0.
            for (int i = Math.Max(0, recent.Count - 40); i < recent.Count; i++)
                sb.Append(recent[i]).Append('\n');
            return Redactor.Clean(sb.ToString());
        }
        public ICommand CopyDiagCmd => new Cmd(() =>
        {
            // DiagCopied shows whether the copy worked.
            try { System.Windows.Clipboard.SetText(Diagnostics()); DiagCopied = Loc.Get("ui.err.copied"); }
            catch (Exception) { DiagCopied = Loc.Get("ui.err.copyfailed"); }
        });

        /// <summary>
        /// Public builds always name the "user" mode; other builds name the data mode.
        /// </summary>
        public string About => Loc.F("ui.prefs.about.text", "0.3.1-beta", Loc.Get("ui.prefs.mode." + (Shown.Public ? "user" : S.Roots.Mode)));
        public string DataRoot => Shown.Text(S.Roots.DataRoot);
        public string Author => "NORDVALE";
        public string Tester => "BX";
        public string AuthorLine => Loc.F("ui.prefs.credits.author.line", Author);
        public string TesterLine => Loc.F("ui.prefs.credits.testing.line", Tester);
        /// <summary>
        /// Re-raises everything, then the access and label lines, then reloads both check cards.
        /// </summary>
        public void Relocalize()
        {
            RaiseAll();
            RaiseAccess();
            RaiseLabels();
            Checks.Reload();
            OwnChecks.Reload();
        }

        // How many cache folders there are, and their size together.
        private int caches;
        private long cacheBytes;

        private StatsClient St => main.Stats;

        /// <summary>The sentence saying that sent statistics are kept while the switch is off.</summary>
        public static string Kept(StatsClient c)
        {
            // Null while statistics are on, when no id is held, or when nothing was ever sent
            // successfully.
            return c.On || c.Store.Id == null || c.Store.LastOkUtc == null ? null : Loc.Get("stats.kept");
        }

        public bool IsStatsOn
        {
            get => St.On;
            set
            {
                // Only switching on acts, and only when StatsCanSwitch allows it. When consent is
                // needed, the consent dialog opens only if no other dialog is showing; otherwise
                // St.Yes runs. RaiseStats always runs, so a refused switch snaps back.
                if (value && !St.On && StatsCanSwitch)
                {
                    if (St.NeedsAsk) { if (main.Dialog == null) main.Dialog = new StatsConsentVm(main); }
                    else St.Yes();
                }
                RaiseStats();
            }
        }
        public bool IsStatsOff
        {
            get => !St.On;
            set
            {
                // St.No runs only when statistics are on.
                if (value && St.On) St.No();
                RaiseStats();
            }
        }
        /// <summary>
        /// Switching is blocked while statistics are killed, while a forget request is running, or
        /// when an update is needed.
        /// </summary>
        public bool StatsCanSwitch => !St.Store.Killed && !St.Forgetting && !St.NeedsUpdate;
        /// <summary>
        /// Killed is checked before needs-update, so only one tip shows.
        /// </summary>
        public string StatsSwitchTip => St.Store.Killed ? Loc.Get("stats.killed.tip")
            : St.NeedsUpdate ? Loc.Get("stats.update.tip") : null;

        public string StatsLine => StatsText.Line(St);
        public string StatsTone => StatsText.Tone(St);
        /// <summary>
        /// Shows the last success date, else the deletion date, else the "none" text.
        /// </summary>
        public string StatsLastOkLine => St.Store.LastOkUtc != null
            ? Loc.F("stats.lastok", StatsText.Date(St.Store.LastOkUtc))
            : St.Store.DeletedUtc != null ? Loc.F("stats.lastok.deleted", StatsText.Date(St.Store.DeletedUtc))
            : Loc.Get("stats.lastok.none");
        public string StatsKeptLine => Kept(St);
        // When statistics are switched off from afar, forgetting is still offered if an id or a
        // pending request is held.
        public string StatsKilledForgetLine => !St.Store.Killed || St.Store.Id == null && St.Store.ForgetPending == null
            ? null : Loc.Get("stats.killed.forget");
        // A forget request that outlived its session and is not running now.
        public string StatsForgetPendingLine => St.Store.ForgetPending != null && !St.Forgetting
            ? Loc.Get("stats.forget.pending") : null;
        // A refused request that is not pending: the card shows the status (400 if unknown) and the ID.
        public string StatsRefusedLine => St.Store.ForgetRefused != null
            && St.Store.ForgetPending == null && !St.Forgetting
            ? Loc.F("stats.forget.refused.card", St.Store.ForgetRefusedStatus > 0 ? St.Store.ForgetRefusedStatus : 400,
                St.Store.ForgetRefused)
            : null;
        /// <summary>
        /// The copy button appears with a pending or a refused forget request.
        /// </summary>
        public bool StatsHasCopyId => StatsForgetPendingLine != null || StatsRefusedLine != null;
        public string StatsIdCopied
        {
            get => statsCopied;
            set => Set(ref statsCopied, value);
        }
        private string statsCopied;
        public ICommand StatsCopyIdCmd => new Cmd(() => {
            // Copies the pending request first, then the refused one, then the id.
            StatsIdCopied = Loc.Get(StatsText.Copy(St.Store.ForgetPending ?? St.Store.ForgetRefused ?? St.Store.Id) ? "ui.err.copied" : "ui.err.copyfailed");
        });
        public string StatsForgetTip => St.CanForget ? null : Loc.Get("stats.forget.none");
        public ICommand StatsWhatCmd => new Cmd(() => main.Dialog = new StatsSentVm(main), () => main.Dialog == null);
        public ICommand StatsForgetCmd => new Cmd(() => main.Dialog = new StatsForgetVm(main),
            () => main.Dialog == null && St.CanForget);
        public ICommand StatsPrivacyCmd => new Cmd(() => main.OpenPrivacy());
        /// <summary>The privacy page's address in the current language.</summary>
        public string StatsPrivacyUrl => StatsInfo.PrivacyUrl(Loc.I.Lang);
        /// <summary>
        /// Command names are raised too, so bindings fetch new Cmd instances whose enabled state
        /// matches the current statistics state.
        /// </summary>
        public void RaiseStats() => RaiseMany("IsStatsOn", "IsStatsOff", "StatsCanSwitch", "StatsSwitchTip", "StatsLine",
            "StatsTone", "StatsLastOkLine", "StatsKeptLine", "StatsKilledForgetLine", "StatsForgetPendingLine",
            "StatsRefusedLine", "StatsHasCopyId", "StatsForgetTip", "StatsWhatCmd", "StatsForgetCmd");
    }
}
