namespace ZoneModStudio.App.Vm;

using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Input;
using Core.Diag;
using Core.Game;
using Core.Text;
using Ui;
using Ui = ZoneModStudio.App.Ui;   // Ui.Loc and Ui.Native name the namespace, not the class Ui.Ui

/// <summary>One candidate install shown on the find step.</summary>
public sealed class CandidateVm : Bindable
{
    private bool selected;

    public GameCandidate C;
    public bool Dlc1;
    public System.Collections.Generic.List<string> Editions = new();

    /// <summary>
    /// The localization key is built from the store identifier.
    /// </summary>
    public string StoreName => Loc.Get("ui.store.name." + C.Store);

    /// <summary>The two things that set one copy of the game apart from another at a glance — the
    /// <b>add-ons</b> and the <b>editions</b>, as two separate kinds, because "DLC1" names one thing (the
    /// add-on itself) while an <see cref="Editions">edition</see> is only a sign that one of its extra content
    /// files is present. Empty for a copy that has neither.</summary>
    public System.Collections.Generic.List<string> Tags
    {
        get
        {
            var t = new System.Collections.Generic.List<string>();
            // "DLC1" is not translated. All editions together yield one localized tag, whatever
            // their count.
            if (Dlc1) t.Add("DLC1");
            if (Editions.Count > 0) t.Add(Loc.Get("ui.tag.editions"));
            return t;
        }
    }

    /// <summary>
    /// The same condition as Tags being non-empty, without building the list.
    /// </summary>
    public bool HasTags => Dlc1 || Editions.Count > 0;

    /// <summary>
    /// Unlike Details, the tip leaves out the DLC1 yes/no.
    /// </summary>
    public string Tip
    {
        get
        {
            var parts = new System.Collections.Generic.List<string>();
            // Included only when a Steam build id is known.
            if (C.SteamBuildId != null) parts.Add("build " + C.SteamBuildId);
            if (Editions.Count > 0) parts.Add(Loc.Get("ui.find.editions") + ": " + string.Join(", ", Editions.ToArray()));
            parts.Add(C.Platform);
            return string.Join(" · ", parts.ToArray());
        }
    }

    public string Tone => IsGood ? "good" : "caution";

    public string Status => Strings.Get(Loc.I.Lang, "store." + C.Store);

    /// <summary>
    /// Only a Steam copy counts as good. Any other store, "manual" included, gets the caution tone.
    /// </summary>
    public bool IsGood => C.Store == "steam";
    public bool IsWarn => !IsGood;

    public string Root => C.Root;

    /// <summary>The folder as it is shown on screen. The real <see cref="Root"/> is what the studio
    /// actually uses.</summary>
    public string RootShown => Shown.Text(C.Root);

    public string Details
    {
        get
        {
            var parts = new System.Collections.Generic.List<string>();
            if (C.SteamBuildId != null) parts.Add("build " + C.SteamBuildId);
            parts.Add("DLC1: " + Loc.Get(Dlc1 ? "ui.yes" : "ui.no"));
            if (Editions.Count > 0) parts.Add(Loc.Get("ui.find.editions") + ": " + string.Join(", ", Editions.ToArray()));
            parts.Add(C.Platform);
            return string.Join(" · ", parts.ToArray());
        }
    }

    public bool IsSelected { get => selected; set => Set(ref selected, value); }

    public static CandidateVm Make(GameCandidate c)
    {
        var v = new CandidateVm { C = c };
        try
        {
            // For platform P the probe is DLC1/S2_DLC1Stalker2-P.pak under the root.
            v.Dlc1 = File.Exists(Path.Combine(c.Root, "DLC1", "S2_DLC1Stalker2-" + c.Platform + ".pak"));
            var paks = Path.Combine(c.Root, "Stalker2", "Content", "Paks");
            // Each pair is a chunk number and an edition name. For example, pakchunk102-P.pak
            // present adds "Deluxe". Editions keep this order.
            foreach (var e in new[] { new[] { "101", "PreOrder" }, new[] { "102", "Deluxe" }, new[] { "104", "Ultimate" } })
                if (File.Exists(Path.Combine(paks, "pakchunk" + e[0] + "-" + c.Platform + ".pak"))) v.Editions.Add(e[1]);
        }
        catch (System.Exception) { }
        // Any probe failure is swallowed: Dlc1 stays false and the editions hold whatever was
        // found before it.
        return v;
    }
}

/// <summary>Step 1. Works out where the game is, on its own, with a manual fallback always on hand.</summary>
public sealed class FindGameVm : Bindable, IRelocalize
{
    private readonly MainVm main;
    private readonly bool fromSettings;
    private bool searching;

    // A message is a key, re-read against the language in force at draw time — so changing the language
    // redraws it without any state to keep in sync. The argument travels with the key.
    private string manualErrorKey;
    private object[] manualErrorArgs;

    private bool manualOpen;
    private string manualPath = "";

    /// <summary>
    /// WPF binds to properties, not fields; CandidateList exposes this field for binding.
    /// </summary>
    public readonly ObservableCollection<CandidateVm> Candidates = new();

    public FindGameVm(MainVm m, bool fromSettings)
    {
        main = m;
        this.fromSettings = fromSettings;
        Search();
    }

    // ─── state ───────────────

    public ObservableCollection<CandidateVm> CandidateList => Candidates;

    public bool Searching
    {
        get => searching;
        // The dependent flags are raised only when the value really changes.
        set { if (Set(ref searching, value)) RaiseMany(nameof(NothingFound), nameof(HasCandidates), nameof(FoundText), nameof(ManualOpen)); }
    }

    public bool HasCandidates => Candidates.Count > 0;
    /// <summary>
    /// False while searching, so the empty state does not show during a scan.
    /// </summary>
    public bool NothingFound => !searching && Candidates.Count == 0;

    /// <summary>The manual path, as the user types it — which also retracts a stale "that folder isn't a copy
    /// we know" the moment the text stops being that folder. Without this the warning sat on the screen until
    /// the next Apply, telling the user about something they had already fixed by typing.</summary>
    public string ManualPath
    {
        get => manualPath;
        set
        {
            // The error is cleared only when the text really changes and an error is showing.
            if (Set(ref manualPath, value ?? "") && manualErrorKey != null)
            {
                manualErrorKey = null;
                manualErrorArgs = null;
                RaiseMany(nameof(ManualError), nameof(HasManualError));
            }
        }
    }

    /// <summary>The error text to show — re-read on every draw, so it always speaks the current language.</summary>
    public string ManualError => manualErrorKey == null ? null
        : (manualErrorArgs == null ? Loc.Get(manualErrorKey) : Loc.F(manualErrorKey, manualErrorArgs));

    public bool HasManualError => manualErrorKey != null;

    public string StepText => Loc.Get(fromSettings ? "ui.find.title.settings" : "ui.find.title");
    public bool FromSettings => fromSettings;

    /// <summary>The three-step indicator — a first-run orientation the settings screen doesn't need.</summary>
    public bool ShowSteps => !fromSettings;

    /// <summary>Manual locating is on when asked for, and always open where nothing was found.</summary>
    public bool ManualOpen
    {
        // NothingFound forces it open; setting false cannot close it while nothing is found.
        get => manualOpen || NothingFound;
        set => Set(ref manualOpen, value);
    }

    /// <summary>Read live in the current language, so it stays in one language with the buttons.</summary>
    public string FoundText => searching ? Loc.Get("ui.find.searching")
        : Candidates.Count == 0 ? Loc.Get("ui.find.nothing")
        : Loc.F("ui.find.found", Fmt.CountOf(Candidates.Count, "ui.forms.copygame"));

    // ─── commands ────────────

    public ICommand RescanCmd => new Cmd(Search, () => !searching);

    public ICommand BrowseCmd => new Cmd(() =>
    {
        var picked = Ui.Native.PickFolder(main.Owner, Loc.Get("ui.find.pick.title"));
        // Null means the picker was cancelled.
        if (picked == null) return;
        // Assigned through the property first so a stale error is cleared before UseManual checks
        // again.
        ManualPath = picked;
        UseManual();
    });

    /// <summary>
    /// A whitespace-only path leaves the button disabled.
    /// </summary>
    public ICommand UseManualCmd => new Cmd(UseManual, () => manualPath.Trim().Length > 0);

    public ICommand BackCmd => new Cmd(() =>
    {
        // Back to settings only when an index already exists; EnterApp comes before GoSettings.
        // Otherwise back to the welcome step.
        if (fromSettings && main.S.Index != null) { main.EnterApp(); main.GoSettings(); }
        else main.GoWelcome();
    });

    /// <summary>
    /// Also blocked while the main view is busy, so Next cannot start twice.
    /// </summary>
    public ICommand NextCmd => new Cmd(Next, () => Selected != null && !main.IsBusy);

    public CandidateVm Selected
    {
        get
        {
            // The first selected candidate, or null when none is.
            foreach (var c in Candidates) if (c.IsSelected) return c;
            return null;
        }
    }

    // ─── actions ─────────────

    public async void Search()
    {
        // Raised before clearing, so NothingFound stays false for the whole scan.
        Searching = true;
        Candidates.Clear();
        System.Collections.Generic.List<GameCandidate> found;
        try
        {
            // Located off the UI thread. A failure is logged and treated as nothing found.
            found = await System.Threading.Tasks.Task.Run(() => GameLocator.Locate(new LocatorEnv()));
        }
        catch (System.Exception e)
        {
            Log.Warn("locate: " + e.Message);
            found = new System.Collections.Generic.List<GameCandidate>();
        }

        // A folder given at start-up is offered even when no store lists it.
        var forced = main.S.Args.GameRoot;
        // Make probes files, so the view models are built off the UI thread too. Candidates is
        // touched only after the await.
        var list = await System.Threading.Tasks.Task.Run(() =>
        {
            var vms = new System.Collections.Generic.List<CandidateVm>();
            foreach (var c in found) vms.Add(CandidateVm.Make(c));
            if (forced != null)
            {
                // The forced folder is offered only when FolderCheck recognises it.
                var plat = GameLocator.FolderCheck(forced);
                // Roots are compared after Full, ignoring case, so a folder a store already lists
                // is not added twice.
                if (plat != null && !vms.Exists(v => string.Equals(Core.Safety.PathRules.Full(v.Root),
                    Core.Safety.PathRules.Full(forced), System.StringComparison.OrdinalIgnoreCase)))
                    vms.Add(CandidateVm.Make(new GameCandidate { Store = "manual", Root = Core.Safety.PathRules.Full(forced), Platform = plat }));
            }
            return vms;
        });

        var remembered = main.S.Settings.GameRoot;
        foreach (var v in list) Candidates.Add(v);

        // The forced folder, then the remembered one, then the first found — in that order.
        CandidateVm pick = null;
        foreach (var v in Candidates)
            if (forced != null && string.Equals(Core.Safety.PathRules.Full(v.Root), Core.Safety.PathRules.Full(forced), System.StringComparison.OrdinalIgnoreCase)) pick = v;
        if (pick == null && remembered != null) pick = FindByRoot(remembered);
        if (pick == null && Candidates.Count > 0) pick = Candidates[0];
        // Whenever any candidate exists, exactly one starts selected.
        if (pick != null) pick.IsSelected = true;

        Searching = false;
        RaiseMany(nameof(HasCandidates), nameof(FoundText), nameof(ManualOpen));
        // Selection and Searching changed outside a command, so the commands re-check whether they
        // can run.
        Cmd.Requery();
    }

    private CandidateVm FindByRoot(string root)
    {
        foreach (var v in Candidates)
            if (string.Equals(Core.Safety.PathRules.Full(v.Root), Core.Safety.PathRules.Full(root), System.StringComparison.OrdinalIgnoreCase)) return v;
        return null;
    }

    public void UseManual()
    {
        // Surrounding quotes from a pasted path are dropped: "C:\Games\X" becomes C:\Games\X.
        var path = (manualPath ?? "").Trim().Trim('"');
        // Every attempt clears the old error. An empty path only clears it.
        manualErrorKey = null;
        manualErrorArgs = null;
        if (path.Length == 0) { RaiseMany(nameof(ManualError), nameof(HasManualError)); return; }

        string platform = null;
        try
        {
            path = Core.Safety.PathRules.Full(path);
            // Accept a folder inside the game, too — walk up a few levels.
            var probe = path;
            // Checks the path and up to four parents, five folders in all, and stops at a drive
            // root. On a match, path becomes the recognised folder.
            for (var i = 0; i <= 4 && probe != null && platform == null; i++)
            {
                platform = GameLocator.FolderCheck(probe);
                if (platform != null) path = probe; else probe = Path.GetDirectoryName(probe);
            }
        }
        catch (System.Exception) { }

        // Any exception above also ends here, since platform stays null.
        if (platform == null)
        {
            manualErrorKey = "ui.find.manual.missing";
            // The message names the last folder. Trailing separators are trimmed so "C:\Games\X\"
            // reports "X".
            manualErrorArgs = new object[] { Path.GetFileName(path.TrimEnd('\\', '/')) };
            RaiseMany(nameof(ManualError), nameof(HasManualError));
            return;
        }

        var vm = FindByRoot(path);
        // An already-listed folder is reused rather than added again.
        if (vm == null) { vm = CandidateVm.Make(new GameCandidate { Store = "manual", Root = path, Platform = platform }); Candidates.Add(vm); }
        // Makes the selection exclusive.
        foreach (var c in Candidates) c.IsSelected = c == vm;
        RaiseMany(nameof(ManualError), nameof(HasManualError), nameof(HasCandidates), nameof(NothingFound), nameof(FoundText), nameof(ManualOpen));
        Cmd.Requery();
    }

    private async void Next()
    {
        var sel = Selected; if (sel == null) return;
        // Busy is set before the work and cleared on every path, the error path included.
        main.Busy = new BusyVm("ui.busy.checkgame");
        try
        {
            var game = await System.Threading.Tasks.Task.Run(() => main.S.Inspect(sel.Root, sel.C.Store, sel.C.SteamBuildId));
            // The game is remembered before the index loads, so a later failure does not lose the
            // choice.
            main.S.RememberGame(game);

            var cached = await System.Threading.Tasks.Task.Run(() => main.S.LoadIndexFor(game));

            main.Busy = null;
            // A cached index skips the build; otherwise StartIndex builds it.
            if (cached != null)
            {
                main.S.Index = cached;
                main.EnterApp();
            }
            else
            {
                main.StartIndex(game, false);
            }
        }
        catch (System.Exception e) { main.Busy = null; main.ShowError(e); }
    }

    public new void Relocalize()
    {
        RaiseAll();
        // Each candidate raises its own texts, since the page's RaiseAll does not reach them.
        foreach (var c in Candidates) c.RaiseAll();
    }
}
