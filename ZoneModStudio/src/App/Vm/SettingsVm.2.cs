/*
 * Backs the settings page: text-scale and motion choices, language and theme radios, the game
 * install's status, the Oodle location, index cache housekeeping, workspace and backup settings,
 * shared labels and a copyable diagnostics report. Most values read straight through to the
 * session (main.S) and the main view model. Each change writes the setting, calls S.Save, then
 * raises property changes so bound controls reread. Refresh rechecks the saved game and recounts
 * caches off the UI thread, while RaiseAccess, RaiseLabels and Relocalize fan out notifications.
 * Commands are built anew on each read, and most refuse to run while a dialog is open.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Game;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Text;
using IO = System.IO;
using Diag = ZoneModStudio.Core.Diag;
using Safety = ZoneModStudio.Core.Safety;

namespace ZoneModStudio.App.Vm;

public sealed class SettingsVm : Bindable, IRelocalize
{
    /// <summary>
    /// Built on first read of TextChoices and kept for the page's lifetime.
    /// </summary>
    ObservableCollection<ChoiceVm> textChoices;
    ObservableCollection<ChoiceVm> motionChoices;
    readonly MainVm main;
    /// <summary>
    /// Number of cache folders found by the last Refresh; 0 until one finishes.
    /// </summary>
    int caches;
    long cacheBytes;
    /// <summary>
    /// Shows the "are you sure" prompt before caches are deleted.
    /// </summary>
    bool confirmClean;
    public readonly GateCardVm Checks;

    // One button per number the scale can take. This reads the same list the
    // scale snaps to, and follows it if that list ever moves.
    public ObservableCollection<ChoiceVm> TextChoices
    {
        get
        {
            // Labels and checked state are lambdas evaluated on each read, so a built list still
            // follows a later language or setting change.
            if (textChoices == null)
            {
                textChoices = new ObservableCollection<ChoiceVm>();
                // The automatic choice always comes first, ahead of the numeric steps.
                textChoices.Add(new ChoiceVm("textauto", () => Loc.Get("a11y.text.auto"),
                    () => S.TextScaleSetting == "auto", () => PickText("auto")));
                // Each step's id is its number in invariant culture, so the stored setting is the
                // same in every language; step 125 gives id "125", key "text125" and checked state
                // S.TextScaleSetting == "125".
                foreach (int p in TextScaleMath.Steps)
                {
                    string id = p.ToString(CultureInfo.InvariantCulture);
                    textChoices.Add(new ChoiceVm("text" + id,
                        () => NumFmt.Percent(p, Loc.I.Lang, 0), () => S.TextScaleSetting == id,
                        () => PickText(id)));
                }
            }
            return textChoices;
        }
    }

    /// <summary>
    /// Only two motion choices exist, "auto" and "off", built once like TextChoices.
    /// </summary>
    public ObservableCollection<ChoiceVm> MotionChoices => motionChoices ??= new()
    {
        new ChoiceVm("motionauto", () => Loc.Get("a11y.motion.auto"),
            () => S.MotionSetting == "auto", () => PickMotion("auto")),
        new ChoiceVm("motionoff", () => Loc.Get("a11y.motion.off"),
            () => S.MotionSetting == "off", () => PickMotion("off")),
    };

    /// <summary>
    /// Order matters: store and persist, apply to the running app, then raise so each radio
    /// recomputes its checked state against the new value.
    /// </summary>
    void PickText(string id)
    {
        S.TextScaleSetting = id;
        S.Save();
        Program.ApplyAccess(S);
        RaiseAccess();
        // An open editor has text laid out at the size it was opened at.
        main.Editor?.RaiseScale();
    }
    void PickMotion(string id)
    {
        S.MotionSetting = id;
        S.Save();
        Program.ApplyAccess(S);
        RaiseAccess();
    }
    /// <summary>
    /// Rereads every choice and the lines that depend on the applied scale or high contrast, which
    /// PickText and PickMotion may both have changed.
    /// </summary>
    public void RaiseAccess()
    {
        foreach (ChoiceVm c in TextChoices) c.RaiseAll();
        foreach (ChoiceVm c in MotionChoices) c.RaiseAll();
        RaiseMany("TextNowLine", "ContrastLine", "ContrastKind", "ThemeEditable", "ContrastNote");
    }

    /// <summary>
    /// The percentage the app is acting on, next to the one the Windows
    /// setting gives.
    /// </summary>
    public string TextNowLine => Loc.F("a11y.text.now",
        NumFmt.Percent(TextScaleMath.Percent(TextScale.Current), Loc.I.Lang, 0),
        NumFmt.Percent(TextScaleMath.Percent(TextScale.Windows()), Loc.I.Lang, 0));

    public string ContrastLine => Loc.Get(Program.HighContrast ? "a11y.hc.on" : "a11y.hc.off");
    public string ContrastNote => Loc.Get(Program.HighContrast ? "a11y.hc.note.on" : "a11y.hc.note");

    /// <summary>What happened to the labels file, if anything.</summary>
    public string LabelsProblem
    {
        // Null when no labels are loaded or they loaded without a problem.
        get
        {
            var l = main.S.Labels;
            if (l == null || l.LoadProblem == null) return null;
            // With a saved bad copy only its file name is shown; otherwise the load problem
            // itself, passed through Redactor.Clean.
            return l.BadCopy == null
                ? Loc.F("labels.damaged", Diag.Redactor.Clean(l.LoadProblem))
                : Loc.F("labels.damaged.saved", IO.Path.GetFileName(l.BadCopy));
        }
    }
    public StatusKind ContrastKind => Program.HighContrast ? StatusKind.Yes : StatusKind.NotYet;
    /// <summary>The app's own palette doesn't apply here, so a radio for it
    /// would say nothing is chosen.</summary>
    public bool ThemeEditable => !Program.HighContrast;

    // ---------- shared labels ----------
    public string MyLabelsLine => Loc.F("labels.mine.line", main.S.Labels.Mine.Labels.Count);

    private ObservableCollection<PackRowVm> packRows;
    /// <summary>
    /// Cached until RaiseLabels clears it, so a pack change needs RaiseLabels for rows to reappear.
    /// </summary>
    public ObservableCollection<PackRowVm> PackRows => packRows ??= new ObservableCollection<PackRowVm>(
        main.S.Labels.Packs.Select(p => new PackRowVm { Pack = p, Main = main, Owner = this }));
    public bool HasPacks => main.S.Labels.Packs.Count > 0;

    public void RaiseLabels()
    {
        // Clearing the cache first means the PackRows read triggered by the notification builds
        // fresh rows.
        packRows = null;
        RaiseMany("MyLabelsLine", "PackRows", "HasPacks", "CanShareLabels", "LabelsProblem");
    }
    public bool CanShareLabels => main.S.Labels.Mine.Labels.Count > 0;
    /// <summary>
    /// Sharing and listing also need at least one label of the user's own; opening a pack needs
    /// only that no dialog is open.
    /// </summary>
    public ICommand ShareLabelsCmd => new Cmd(() => main.Dialog = new LabelsShareVm(main, this),
        () => CanShareLabels && main.Dialog == null);
    public ICommand OpenLabelsCmd => new Cmd(() => main.Dialog = new LabelsOpenVm(main, this),
        () => main.Dialog == null);
    public ICommand ShowMyLabelsCmd => new Cmd(() => main.Dialog = new LabelsListVm(main, main.S.Labels.Mine),
        () => CanShareLabels && main.Dialog == null);

    /// <summary>The record of what this app has written.</summary>
    public ICommand PatchLogCmd => new Cmd(() => main.Dialog = new PatchLogVm(main, (string)null),
        () => main.Dialog == null);

    public SettingsVm(MainVm m) { main = m; Checks = new GateCardVm(m); }

    public GateCardVm ChecksCard => Checks;
    Session S => main.S;

    /// <summary>
    /// Setters ignore false, so one radio of the pair turning off never writes; only the radio
    /// being turned on changes main.Technical.
    /// </summary>
    public bool IsTechOn { get => main.Technical; set { if (value) main.Technical = true; } }
    public bool IsTechOff { get => !main.Technical; set { if (value) main.Technical = false; } }
    public bool Technical => main.Technical;

    public string GameTitle => S.Game != null
        ? Loc.Get("ui.store.name." + S.Game.Store) + (S.Game.Dlc1 ? " · DLC1" : "")
        : Loc.Get("ui.game.none");

    /// <summary>
    /// Three tones: "none" without a game, "caution" when the index is stale, "good" otherwise.
    /// </summary>
    public string GameTone => S.Game != null ? (S.Stale ? "caution" : "good") : "none";

    // "Up to date" is what this page exists to NOT say when something is wrong;
    // state it only when state is what it is.
    public string GameStateLine => S.Game != null
        ? Loc.Get(S.Stale ? "ui.prefs.game.stale" : "ui.prefs.game.ok") : "";

    public ICommand CopyGameCmd => new Cmd(() =>
    {
        // Any clipboard failure is swallowed, so the toast appears only after the copy succeeded;
        // it shows GameRoot, the displayed form of the path.
        try { System.Windows.Clipboard.SetText(S.Game == null ? "" : S.Game.Root); main.Toast("done", "ui.toast.copied", new object[] { GameRoot }, null, null, "copied"); }
        catch (Exception) { }
    }, () => S.Game != null);

    public ICommand OpenGameCmd => new Cmd(() => ZoneModStudio.App.Ui.Native.ShowInExplorer(S.Game.Root), () => S.Game != null);

    /// <summary>
    /// A missing or empty saved Oodle path picks the "none" text; OodleTone uses the same test.
    /// </summary>
    public string OodleLine => Loc.Get(string.IsNullOrEmpty(S.Settings.Oodle.Str("path")) ? "ui.prefs.oodle.line.none" : "ui.oodle.line.found");
    public string OodleTone => string.IsNullOrEmpty(S.Settings.Oodle.Str("path")) ? "none" : "good";

    public string DataText => Loc.F("ui.prefs.data", Fmt.CountOf(caches, "ui.forms.version"), Fmt.Bytes(cacheBytes));
    public string VersionBadge => "0.2.3-beta".Replace("-", " ").ToUpperInvariant();

    public string KeepText => Loc.Get("ui.prefs.keep2");

    bool rechecking;

    /// <summary>
    /// The workspace's OWN check, on every entry: the page must be believable
    /// without anyone pressing "Check again" first. Silent, and runs once at a time.
    /// </summary>
    public async void RecheckQuiet()
    {
        // Returns at once while a check is already running or no game root is saved; the flag is
        // cleared in finally, so a failure doesn't block later checks.
        if (rechecking || string.IsNullOrEmpty(S.Settings.GameRoot)) return;
        rechecking = true;
        try
        {
            // InspectSaved runs on a worker thread; a null result keeps the previous S.Game, but
            // everything is still raised.
            var g = await System.Threading.Tasks.Task.Run(() => S.InspectSaved());
            if (g != null) S.Game = g;
            main.UpdateBanners(); main.RaiseAll(); RaiseAll();
        }
        catch (Exception e) { Diag.Log.Warn("settings recheck: " + e.Message); }
        finally { rechecking = false; }
    }

    public async void Refresh()
    {
        // Not awaited: the game recheck and the cache count below run side by side.
        RecheckQuiet();
        Checks.Reload();
        string dir = S.Roots.CacheDir;
        var r = await System.Threading.Tasks.Task.Run(() =>
        {
            int n = 0; long b = 0;
            // Each subfolder not ending in ".tmp" counts as one cache, sized by all files beneath
            // it; folders a, b.tmp and c give n = 2. A folder whose files can't be read still
            // counts, with whatever bytes were summed before the failure.
            if (IO.Directory.Exists(dir))
                foreach (string d in IO.Directory.GetDirectories(dir))
                {
                    if (d.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) continue;
                    n++;
                    try { foreach (string f in IO.Directory.GetFiles(d, "*", IO.SearchOption.AllDirectories)) b += new IO.FileInfo(f).Length; }
                    catch (Exception) { }
                }
            return (n, b);
        });
        // Stored only after the count finishes; RaiseAll then updates DataText and CacheText
        // together.
        caches = r.n; cacheBytes = r.b;
        RaiseAll();
    }

    /// <summary>
    /// Same pattern as IsTechOn: only a true value acts, switching the language.
    /// </summary>
    public bool IsUk
    {
        get => Loc.I.Lang == "uk";
        set { if (value) main.SetLanguage("uk"); }
    }
    public bool IsEn
    {
        get => Loc.I.Lang == "en";
        set { if (value) main.SetLanguage("en"); }
    }
    public bool IsDark
    {
        get => S.Theme == "dark";
        set { if (value) main.SetTheme("dark"); }
    }
    public bool IsLight
    {
        get => S.Theme == "light";
        set { if (value) main.SetTheme("light"); }
    }
    public bool IsSystem
    {
        get => S.Theme == "system";
        set { if (value) main.SetTheme("system"); }
    }

    public string GameRoot => S.Game != null ? Shown.Text(S.Game.Root) : Loc.Get("ui.game.none");

    public string GameInfo
    {
        get
        {
            if (S.Game == null) return "";
            // Null when no index is loaded or its metadata has no project version, and then that
            // part is left out.
            var pv = S.Index?.Meta.Obj("game")?.Str("projectVersion");
            var bits = new List<string>();
            bits.Add(Loc.Get("ui.store.name." + S.Game.Store) + ": " + Strings.Get(Loc.I.Lang, "store." + S.Game.Store));
            if (S.Game.SteamBuildId != null) bits.Add("build " + S.Game.SteamBuildId);
            if (pv != null) bits.Add("ProjectVersion " + pv);
            // First eight characters of the executable hash, or the whole hash when shorter.
            bits.Add("exe " + S.Game.ExeSha256.Substring(0, System.Math.Min(8, S.Game.ExeSha256.Length)));
            bits.Add("DLC1: " + Loc.Get(S.Game.Dlc1 ? "ui.yes" : "ui.no"));
            return string.Join(" · ", bits.ToArray());
        }
    }

    // The dev install override shows HERE TOO, because the preference page is
    // where someone checks where this instance is installing.
    public string InstallTarget => S.InstallOverride != null && !Shown.Public
        ? Loc.F("ui.banner.devtarget", S.InstallOverride) : null;
    /// <summary>
    /// Same condition as InstallTarget, so the row is hidden exactly when that text is null.
    /// </summary>
    public bool HasInstallTarget => S.InstallOverride != null && !Shown.Public;

    public ICommand ChangeGameCmd => new Cmd(() => main.GoFindGame(true));
    public ICommand RecheckCmd => new Cmd(async () =>
    {
        // The busy overlay is cleared before notifications on success, and before the error is
        // shown on failure.
        main.Busy = new BusyVm("ui.busy.checkgame");
        try
        {
            GameInstall g = await Task.Run(() => S.InspectSaved());
            if (g != null) S.Game = g;
            main.Busy = null;
            // Not just the banners the sidebar reads — the ones shown ON THIS
            // PAGE too.
            main.UpdateBanners();
            // Every page reads S.Index/S.Stale/S.Project through its own copy of
            // the numbers; without this, the overview and editor didn't move
            // until the user visited one.
            main.RaiseAll();
            // The status reflects S.Stale after the recheck, not before it.
            main.SetStatus(S.Stale ? "ui.status.stale" : "ui.status.uptodate");
            RaiseAll();
        }
        catch (Exception e) { main.Busy = null; main.ShowError(e); }
    });
    public ICommand ReindexCmd => new Cmd(() =>
    {
        main.StartIndex(S.Game, true);
    }, () => S.Game != null);

    public string OodleText
    {
        get
        {
            // The path is passed through Redactor.Clean before display and prefixed with where it
            // came from.
            string p = S.Settings.Oodle.Str("path");
            if (string.IsNullOrEmpty(p)) return Loc.Get("ui.prefs.oodle.none");
            return S.Settings.Oodle.Str("source") + ": " + Shown.Text(Diag.Redactor.Clean(p));
        }
    }
    public string OodleNote => Loc.Get("ui.prefs.oodle.note");
    public ICommand PickOodleCmd => new Cmd(() =>
    {
        // The filter lists oo2core and oo2ext DLLs first, any DLL second; a cancelled pick returns
        // null and changes nothing.
        string f = ZoneModStudio.App.Ui.Native.PickFile(owner: main.Owner, title: Loc.Get("ui.oodle.pick.title"), filter: "oo2core / oo2ext (*.dll)|oo2core*.dll;oo2ext*.dll|DLL (*.dll)|*.dll");
        if (f != null)
        {
            // The pick is stored under "oodlePick" and saved; RaiseAll then lets the Oodle lines
            // reread.
            S.Settings.Data["oodlePick"] = f; S.Save();
            main.SetStatus("ui.status.oodlepicked");
            RaiseAll();
        }
    });

    public string CacheText => Loc.F("ui.prefs.cache", caches, Fmt.Bytes(cacheBytes));
    public string CacheDir => Shown.Text(S.Roots.CacheDir);
    public ICommand OpenCacheCmd => new Cmd(() => ZoneModStudio.App.Ui.Native.ShowInExplorer(S.Index != null ? S.Index.Dir : S.Roots.CacheDir));
    // The player can empty the index caches here. Never touches the live one,
    // and asks first.
    public bool ConfirmClean { get => confirmClean; set => Set(ref confirmClean, value); }
    /// <summary>
    /// Enabled only with more than one cache, since the live one is always kept.
    /// </summary>
    public ICommand CleanCachesCmd => new Cmd(() => ConfirmClean = true, () => caches > 1);
    public ICommand CleanNoCmd => new Cmd(() => ConfirmClean = false);
    public ICommand CleanYesCmd => new Cmd(async () =>
    {
        ConfirmClean = false;
        // The live index folder, or null when none is loaded, in which case any folder under the
        // cache root may be deleted.
        string keep = S.Index == null ? null : S.Index.Dir;
        string root = S.Roots.CacheDir;
        main.Busy = new BusyVm("ui.busy.cleaning");
        try
        {
            int n = await Task.Run(() =>
            {
                int c = 0;
                foreach (string d in IO.Directory.GetDirectories(root))
                {
                    // Compared as full paths, case-insensitively, so a differently spelled path to
                    // the live folder is still skipped.
                    if (keep != null && string.Equals(Safety.PathRules.Full(d), Safety.PathRules.Full(keep), StringComparison.OrdinalIgnoreCase)) continue;
                    // A folder that doesn't resolve inside the cache root is left alone before the
                    // recursive delete.
                    if (!Safety.PathRules.Within(root, d)) continue;
                    IO.Directory.Delete(d, true);
                    c++;
                }
                return c;
            });
            main.SetStatus("ui.status.cleaned", n);
        }
        catch (Exception e) { main.ShowError(e); }
        finally { main.Busy = null; Refresh(); }
    });

    public string ProjectsDir => Shown.Text(S.ProjectsDir);
    public string BuildsDir => Shown.Text(S.BuildsDir);
    /// <summary>
    /// Falls back to the workspace while the projects folder doesn't exist yet.
    /// </summary>
    public ICommand OpenProjectsCmd => new Cmd(() => ZoneModStudio.App.Ui.Native.ShowInExplorer(IO.Directory.Exists(S.ProjectsDir) ? S.ProjectsDir : S.Roots.Workspace));
    public ICommand ChangeWorkspaceCmd => new Cmd(() =>
    {
        string f = ZoneModStudio.App.Ui.Native.PickFolder(main.Owner, Loc.Get("ui.prefs.workspace.pick"));
        if (f == null) return;
        // The workspace is the OUTPUT. A folder inside the game's install would
        // have this app writing backups and projects beside the game's own files.
        if (S.Game != null && Safety.PathRules.SameOrWithin(S.Game.Root, f))
        {
            main.ShowError(new Diag.ZmsException("E11", Loc.Get("ui.prefs.workspace.ingame"), null));
            return;
        }
        // Both the saved setting and the live roots change, then the editor reloads its recent
        // list from the new workspace.
        S.Settings.Data["workspace"] = f; S.Roots.Workspace = f;
        S.Save();
        main.Editor?.LoadRecent();
        RaiseAll();
    });

    // Limits how many earlier copies are kept.
    public string BackupsKeep
    {
        get => S.BackupsKeep.ToString(Loc.Culture);
        set
        {
            // Accepts a whole number from 1 to 100 after trimming: " 12 " stores 12, while "0" or
            // "abc" store nothing. Raise runs either way, so a rejected entry snaps back to the
            // stored number.
            if (int.TryParse((value ?? "").Trim(), out int n) && n >= 1 && n <= 100)
            { S.BackupsKeep = n; S.Save(); }
            Raise();
        }
    }
    public string BackupsDir => Shown.Text(IO.Path.Combine(S.Roots.DataRoot, "backups"));
    /// <summary>
    /// Falls back to the data root while the backups folder doesn't exist.
    /// </summary>
    public ICommand OpenBackupsCmd => new Cmd(() => ZoneModStudio.App.Ui.Native.ShowInExplorer(IO.Directory.Exists(IO.Path.Combine(S.Roots.DataRoot, "backups")) ? IO.Path.Combine(S.Roots.DataRoot, "backups") : S.Roots.DataRoot));
    public ICommand OpenLogsCmd => new Cmd(() => ZoneModStudio.App.Ui.Native.ShowInExplorer(IO.Path.Combine(S.Roots.DataRoot, "logs")));

    string diagCopied;
    public string DiagCopied { get => diagCopied; set => Set(ref diagCopied, value); }

    /// <summary>
    /// Builds a plain-text report of version, system, data paths, game, index, Oodle, install
    /// target, project and recent log, then passes the whole text through Redactor.Clean.
    /// </summary>
    public string Diagnostics()
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("Zone Mod Studio").Append(' ').Append("0.2.3-beta").Append('\n');
        sb.Append("OS: ").Append(Environment.OSVersion.VersionString).Append(Environment.Is64BitOperatingSystem ? " x64" : "").Append('\n');
        sb.Append(".NET: ").Append(Environment.Version).Append('\n');
        sb.Append("data mode: ").Append(S.Roots.Mode).Append('\n');
        sb.Append("data root: ").Append(S.Roots.DataRoot).Append('\n');
        if (S.Game != null)
        {
            sb.Append("game: ").Append(S.Game.Store).Append(' ').Append(S.Game.Platform).Append(' ').Append(S.Game.Root).Append('\n');
            sb.Append("steam build: ").Append(S.Game.SteamBuildId ?? "-").Append('\n');
            sb.Append("exe sha256: ").Append(S.Game.ExeSha256).Append('\n');
            sb.Append("build key: ").Append(S.Game.BuildKey).Append('\n');
            sb.Append("DLC1: ").Append(S.Game.Dlc1).Append("; editions: ").Append(string.Join(",", S.Game.Editions.ToArray())).Append('\n');
        }
        if (S.Index != null) sb.Append("index: ").Append(S.Index.Dir).Append(" (").Append(S.Index.Records.Count).Append(" records)").Append(S.Stale ? " STALE" : "").Append('\n');
        sb.Append("oodle: ").Append(S.Settings.Oodle.Str("source") ?? "-").Append(' ').Append(S.Settings.Oodle.Str("path") ?? "").Append('\n');
        sb.Append("install target: ").Append(S.InstallRoot ?? "-").Append(S.InstallOverride != null ? " (override " + S.InstallOverrideSource + ")" : "").Append('\n');
        sb.Append("project: ").Append(S.Project == null ? "-" : S.Project.ModName + " " + S.Project.FilePath).Append('\n');
        sb.Append("-- recent log --\n");
        var snap = new List<string>();
        // A failure reading the recent log leaves the snapshot empty rather than failing the
        // report.
        try { snap.AddRange(Diag.Log.Recent.ToArray()); } catch (Exception) { }
        // Only the last 40 entries: with 100 entries i runs from 60 to 99; with fewer than 40 all
        // are written.
        for (int i = System.Math.Max(0, snap.Count - 40); i < snap.Count; i++) sb.Append(snap[i]).Append('\n');
        return Diag.Redactor.Clean(sb.ToString());
    }
    public ICommand CopyDiagCmd => new Cmd(() =>
    {
        // DiagCopied shows success or failure text beside the button.
        try { System.Windows.Clipboard.SetText(Diagnostics()); DiagCopied = Loc.Get("ui.err.copied"); }
        catch (Exception) { DiagCopied = Loc.Get("ui.err.copyfailed"); }
    });

    public string About => Loc.F("ui.prefs.about.text", "0.2.3-beta", Loc.Get("ui.prefs.mode." + S.Roots.Mode));
    public string DataRoot => Shown.Text(S.Roots.DataRoot);

    /// <summary>
    /// After a language change every bound text, every scale and motion choice, the label rows and
    /// the checks card are all refreshed.
    /// </summary>
    public void Relocalize()
    {
        RaiseAll();
        RaiseAccess();
        RaiseLabels();
        Checks.Reload();
    }
}
