using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Game;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Safety;

namespace ZoneModStudio.App.Vm
{
    /// <summary>
    /// Step 1/2: find the game. The toolkit does NOT copy the game: it indexes it where it is.
    ///
    /// Selecting an install also decides which Oodle runtime to use. A runtime that is found on the
    /// machine counts only once it validates against the selected install.
    /// </summary>
    public sealed class FindGameVm : Bindable, IRelocalize
    {
        private readonly MainVm main;
        private readonly bool fromSettings;
        private bool searching;
        private string manualPath = "";
        private string manualErrorKey;
        private object[] manualErrorArgs;

        // Oodle. "searching" is the initial state and after a rescan.
        private string oodleState = "searching";
        private int oodleCount;
        private string oodleSource;
        private string oodlePath;
        private int oodleVersion;

        /// <summary>
        /// How a host would find the runtime candidates. When unset, the scan uses the real machine's
        /// environment.
        /// </summary>
        public static Func<LocatorEnv> OodleEnv;

        public readonly ObservableCollection<CandidateVm> Candidates = new ObservableCollection<CandidateVm>();
        public readonly ObservableCollection<OodleOtherVm> OodleOthers = new ObservableCollection<OodleOtherVm>();
        public ObservableCollection<CandidateVm> CandidateList { get { return Candidates; } }
        public ObservableCollection<OodleOtherVm> OodleOtherList { get { return OodleOthers; } }
        /// <summary>
        /// The untrusted list appears only while the runtime is missing; once one is found or
        /// picked it is hidden, though it stays filled.
        /// </summary>
        public bool HasOodleOthers { get { return OodleOthers.Count > 0 && OodleMissing; } }

        public FindGameVm(MainVm m, bool fromSettings)
        {
            main = m;
            this.fromSettings = fromSettings;
            Search();
        }

        public string NextLabel { get { return Loc.Get(OodleMissing ? "ui.find.next.anyway" : "ui.find.next"); } }
        public bool NextIsPrimary { get { return !OodleMissing; } }
        public string NextTip { get { return OodleMissing ? Loc.Get("ui.find.next.anyway.tip") : null; } }

        // manual folder
        private bool manualOpen;
        /// <summary>
        /// The manual panel is forced open whenever a finished search found nothing, whatever the
        /// user toggled.
        /// </summary>
        public bool ManualOpen { get { return manualOpen || NothingFound; } set { Set(ref manualOpen, value); } }
        private bool whyOpen;
        public bool WhyOpen { get { return whyOpen; } set { Set(ref whyOpen, value); } }
        /// <summary>
        /// Typing clears a shown error, so a stale message never sits under an edited path.
        /// </summary>
        public string ManualPath { get { return manualPath; } set { if (Set(ref manualPath, value ?? "")) { if (manualErrorKey != null) { manualErrorKey = null; manualErrorArgs = null; RaiseMany("ManualError", "HasManualError"); } } } }
        public string ManualError { get { return manualErrorKey == null ? null : (manualErrorArgs == null ? Loc.Get(manualErrorKey) : Loc.F(manualErrorKey, manualErrorArgs)); } }
        public bool HasManualError { get { return manualErrorKey != null; } }
        public string StepText { get { return Loc.Get(fromSettings ? "ui.find.title.settings" : "ui.find.title"); } }
        public bool FromSettings { get { return fromSettings; } }

        /// <summary>
        /// The 1/2, 2/2 step numbers belong to the FIRST launch flow. Coming from the settings area the
        /// steps are not shown at all - only the title.
        /// </summary>
        public bool ShowSteps { get { return !fromSettings; } }
        public bool Searching { get { return searching; } set { if (Set(ref searching, value)) { RaiseMany("NothingFound", "HasCandidates", "FoundText", "ManualOpen"); } } }
        public bool HasCandidates { get { return Candidates.Count > 0; } }
        public bool NothingFound { get { return !searching && Candidates.Count == 0; } }
        public string FoundText { get { return searching ? Loc.Get("ui.find.searching") : Candidates.Count == 0 ? Loc.Get("ui.find.nothing") : Loc.F("ui.find.found", Fmt.CountOf(Candidates.Count, "ui.forms.copygame")); } }

        /// <summary>
        /// The status line of the runtime panel. While a search or check runs it shows the progress text.
        /// </summary>
        public string OodleLine { get { return OodleBusy ? OodleText : OodleFound ? Loc.Get(oodleState == "notneeded" ? "ui.oodle.line.notneeded" : "ui.oodle.line.found") : Loc.Get("ui.oodle.line.none"); } }
        /// <summary>
        /// The detail under the status line - only in the technical view, or when the user named the
        /// file himself.
        /// </summary>
        public string OodleDetail { get { return main.Technical || oodleState == "picked" ? OodleText : null; } }
        public string OodleTone { get { return OodleBusy ? "none" : OodleFound ? "good" : "bad"; } }
        public bool OodleSearching { get { return oodleState == "searching"; } }
        public bool OodleBusy { get { return oodleState == "searching" || oodleState == "checking"; } }
        /// <summary>
        /// "checking" is neither found nor missing, so Next keeps its normal label while validation
        /// runs.
        /// </summary>
        public bool OodleFound { get { return oodleState == "found" || oodleState == "saved" || oodleState == "picked" || oodleState == "validated" || oodleState == "notneeded"; } }
        public bool OodleMissing { get { return oodleState == "none"; } }
        public bool ShowPickRow { get { return oodleState == "picked"; } }
        public bool ShowRescanLink { get { return !OodleMissing; } }

        /// <summary>The display name of a scan source.</summary>
        public static string SourceName(string s) { return s == "Games folder" ? Loc.Get("ui.oodle.source.games") : s; }

        public string OodleText {
            get {
                switch (oodleState)
                {
                    case "searching": return Loc.Get("ui.oodle.searching");
                    case "checking": return Loc.Get("ui.oodle.checking");
                    case "saved": return Loc.F("ui.oodle.saved", SourceName(oodleSource));
                    case "picked": return Loc.F("ui.oodle.picked", oodlePath);
                    case "found": return Loc.F("ui.oodle.found", oodleCount, SourceName(oodleSource));
                    case "validated": return Loc.F("ui.oodle.validated", oodleCount, SourceName(oodleSource));
                    case "notneeded": return Loc.Get("ui.oodle.notneeded");
                    default: return Loc.Get("ui.oodle.none");
                }
            }
        }
        /// <summary>
        /// The missing-Oodle line, with its own wording when untrusted candidates were found.
        /// </summary>
        public string OodleMissingText { get { return Loc.Get(OodleOthers.Count > 0 ? "ui.oodle.missing.others" : "ui.oodle.missing"); } }
        public string OodleWhy { get { return Loc.Get("ui.oodle.why"); } }

        // commands
        public ICommand RescanCmd { get { return new Cmd(Search, () => !searching); } }
        public ICommand BrowseCmd { get { return new Cmd(() => { var p = Native.PickFolder(main.Owner, Loc.Get("ui.find.pick.title")); if (p != null) { ManualPath = p; UseManual(); } }); } }
        public ICommand UseManualCmd { get { return new Cmd(UseManual, () => manualPath.Trim().Length > 0); } }
        public ICommand PickDllCmd { get { return new Cmd(() => { var f = Native.PickFile(main.Owner, Loc.Get("ui.oodle.pick.title"), "oo2core / oo2ext (*.dll)|oo2core*.dll;oo2ext*.dll|DLL (*.dll)|*.dll"); if (f != null) UseDll(f); }); } }
        /// <summary>
        /// The user named the runtime file himself. The pick is stored in the settings and wins over any
        /// scan from then on.
        /// </summary>
        public void UseDll(string f)
        {
            // Bumping the version makes any scan still in flight discard its result, so a late
            // scan cannot replace the user's pick with "none" or "validated".
            oodleVersion++;
            oodlePath = f;
            oodleState = "picked";
            main.S.Settings.Data["oodlePick"] = f;
            main.S.Save();
            RaiseOodle();
        }
        public ICommand BackCmd { get { return new Cmd(() => { if (fromSettings && main.S.Index != null) { main.EnterApp(); main.GoSettings(); } else main.GoWelcome(); }); } }
        public ICommand NextCmd { get { return new Cmd(Next, () => Selected != null && !main.IsBusy); } }

        public CandidateVm Selected { get { foreach (var c in Candidates) if (c.IsSelected) return c; return null; } }

        void RaiseOodle()
        {
            RaiseMany("OodleSearching", "OodleBusy", "OodleFound", "OodleMissing", "OodleText", "OodleMissingText", "HasOodleOthers", "NextLabel", "NextIsPrimary", "OodleLine", "OodleTone", "OodleDetail", "ShowPickRow", "ShowRescanLink");
        }

        /// <summary>
        /// Finds the copies on the machine, adds the folder given on the command line, and selects the
        /// forced folder, else the remembered one, else the first found. The Oodle check follows.
        /// </summary>
        public async void Search()
        {
            Searching = true; Candidates.Clear();
            List<GameCandidate> found;
            try { found = await Task.Run(() => GameLocator.Locate(new LocatorEnv())); }
            catch (Exception e) { Log.Warn("locate: " + e.Message); found = new List<GameCandidate>(); }

            string forced = main.S.Args.GameRoot;
            var built = await Task.Run(() =>
            {
                var list = new List<CandidateVm>();
                foreach (var c in found) list.Add(CandidateVm.Make(c));
                if (forced != null)
                {
                    string pl = GameLocator.FolderCheck(forced);
                    // The forced folder is added only if it holds a game and no found copy has the
                    // same full path, compared without case, so one install never shows twice.
                    if (pl != null && !list.Exists(x => string.Equals(PathRules.Full(x.Root), PathRules.Full(forced), StringComparison.OrdinalIgnoreCase)))
                        list.Add(CandidateVm.Make(new GameCandidate { Store = "manual", Root = PathRules.Full(forced), Platform = pl }));
                }
                return list;
            });
            string remembered = main.S.Settings.GameRoot;

            foreach (var vm in built) Candidates.Add(vm);
            CandidateVm pick = null;
            foreach (var c in Candidates)
                if (forced != null && string.Equals(PathRules.Full(c.Root), PathRules.Full(forced), StringComparison.OrdinalIgnoreCase)) pick = c;
            if (pick == null && remembered != null) pick = FindByRoot(remembered);
            // The order is the forced folder, then the remembered root, then the first found copy;
            // with no candidates nothing is selected.
            if (pick == null && Candidates.Count > 0) pick = Candidates[0];
            if (pick != null) pick.IsSelected = true;

            // Searching goes false before the Oodle step, so the candidate list and the Next
            // button work while the runtime check still runs.
            Searching = false;
            RaiseMany("HasCandidates", "FoundText", "ManualOpen");
            Cmd.Requery();

            // The Oodle check runs after selection, because validation needs the selected install.
            await CheckOodle();
        }

        CandidateVm FindByRoot(string root)
        {
            foreach (var c in Candidates)
                if (string.Equals(PathRules.Full(c.Root), PathRules.Full(root), StringComparison.OrdinalIgnoreCase)) return c;
            return null;
        }

        /// <summary>
        /// The Oodle step of the Find screen. The user's picked file first, then the saved path, then a
        /// machine scan whose trusted candidates are validated against the selected install.
        /// </summary>
        async Task CheckOodle()
        {
            // A named file wins over everything: it was the user's own pick.
            string pick = main.S.Settings.Data.Str("oodlePick");
            // A pick whose file no longer exists is skipped, not cleared, so it is honored again
            // if the file comes back.
            if (pick != null && File.Exists(pick)) { oodlePath = pick; oodleState = "picked"; RaiseOodle(); return; }

            string saved = main.S.Settings.Oodle.Str("path");
            if (!string.IsNullOrEmpty(saved) && File.Exists(saved))
            {
                oodleSource = main.S.Settings.Oodle.Str("source") ?? "settings";
                oodleState = "saved";
                RaiseOodle();
                return;
            }

            // Each scan takes a fresh version number. Every await below is followed by a
            // comparison against it, so only the latest run may write oodleState.
            int version = ++oodleVersion;
            oodleState = "searching";
            RaiseOodle();

            List<OodleCandidate> found;
            try
            {
                LocatorEnv scanEnv = OodleEnv == null ? new LocatorEnv() : OodleEnv();
                found = await Task.Run(() => OodleScanner.Scan(OodleScanner.DefaultRoots(scanEnv), TimeSpan.FromSeconds(5)));
            }
            catch (Exception e) { Log.Warn("oodle scan: " + e.Message); found = new List<OodleCandidate>(); }
            // The scan awaited off the UI thread; a newer Search or UseDll bumped oodleVersion
            // meanwhile, so this run drops its result rather than overwrite the newer state.
            if (version != oodleVersion) return; // the user rescanned: that run owns the outcome

            var trusted = new List<OodleCandidate>();
            OodleOthers.Clear();
            foreach (var c in found)
            {
                if (c.Trusted) { trusted.Add(c); continue; }
                // A copy for the lambda, so each UseCmd points at its own candidate's path.
                var cand = c;
                OodleOthers.Add(new OodleOtherVm { C = c, UseCmd = new Cmd(() => UseDll(cand.Path)) });
            }

            var sel = Selected;
            if (trusted.Count == 0)
            {
                // Nothing trusted on the machine: ask whether the selected install needs a runtime at all.
                oodleCount = 0;
                bool needs = true;
                if (sel != null)
                {
                    oodleState = "checking";
                    RaiseOodle();
                    // The selection's fields are copied to locals before the background task,
                    // because the user can change the selection while it runs.
                    string root = sel.Root, store = sel.C.Store, build = sel.C.SteamBuildId;
                    Session ses = main.S;
                    needs = await Task.Run(() => NeedsOodle(ses, root, store, build));
                    // A rescan during the need check owns the outcome; writing "none" here would
                    // clobber it.
                    if (version != oodleVersion) return;
                }
                // A failed need check returns true, so an error shows as "none" instead of
                // claiming no runtime is needed.
                oodleState = needs ? "none" : "notneeded";
                RaiseOodle();
                return;
            }

            // Without a selected install nothing can be validated, so the trusted count is shown
            // as "found" on trust alone.
            if (sel == null)
            {
                // No selection to validate against: count only.
                oodleCount = trusted.Count;
                oodleSource = trusted[0].Source;
                oodleState = "found";
                RaiseOodle();
                return;
            }

            oodleState = "checking";
            RaiseOodle();
            string root0 = sel.Root, store0 = sel.C.Store, build0 = sel.C.SteamBuildId;
            Session s = main.S;
            // The result is a positional array: [0] the number of candidates that passed, [1] the
            // source of the first one that passed, [2] whether the install needs no runtime.
            var result = await Task.Run(() => ValidateTrusted(s, root0, store0, build0, trusted));
            if (version != oodleVersion) return;
            int valid = (int)result[0];
            // "Not needed" is checked before the count, because that result always carries a count
            // of 0.
            if ((bool)result[2])
            {
                oodleState = "notneeded";
            }
            else if (valid > 0)
            {
                oodleCount = valid;
                oodleSource = (string)result[1];
                oodleState = "validated";
            }
            else
            {
                oodleCount = 0;
                oodleState = "none";
            }
            RaiseOodle();
        }

        /// <summary>Whether the install needs a runtime at all; a failed check counts as needed.</summary>
        static bool NeedsOodle(Session s, string root, string store, string build)
        {
            try
            {
                using (GameSource src = GameSource.Open(s.Inspect(root, store, build)))
                    return OodleProvider.ProbeFor(src) != null;
            }
            catch (Exception e) { Log.Warn("oodle need check: " + e.Message); return true; }
        }

        /// <summary>
        /// Validates up to eight trusted candidates against the install. Returns the number that passed,
        /// the source of the first one that passed, and whether the install needs no runtime at all.
        /// </summary>
        static object[] ValidateTrusted(Session s, string root, string store, string build, List<OodleCandidate> trusted)
        {
            int valid = 0;
            string source = null;
            try
            {
                using (GameSource src = GameSource.Open(s.Inspect(root, store, build)))
                {
                    // When the probe finds nothing, the install needs no runtime and no candidate
                    // is loaded.
                    if (OodleProvider.ProbeFor(src) == null) return new object[] { 0, null, true };

                    // Bounded: each check can load a DLL.
                    int n = 0;
                    foreach (var c in trusted)
                    {
                        // n counts attempts, not passes, so at most eight hosts are started. A
                        // ninth trusted candidate is never validated, even when all eight before
                        // it failed.
                        if (n++ >= 8) break;
                        try
                        {
                            using (OodleHostClient host = OodleHostClient.Start(c.Path, null, false))
                                if (OodleProvider.Validate(host, src) == null) { valid++; source = source ?? c.Source; }
                        }
                        catch (Exception e) { Log.Warn("oodle check " + c.Path + ": " + e.Message); }
                    }
                }
            }
            catch (Exception e) { Log.Warn("oodle check: " + e.Message); }
            // An error while opening the install falls through to here with the count so far,
            // usually 0, which the caller shows as "none".
            return new object[] { valid, source, false };
        }

        /// <summary>
        /// Uses the typed folder. The path is walked up to four parents to an install root before it is
        /// judged; a folder with no game in it shows an error and stays on the screen.
        /// </summary>
        public void UseManual()
        {
            // Surrounding quotes are stripped, as a path pasted from a "copy as path" action
            // carries them.
            string p = (manualPath ?? "").Trim().Trim('"');
            manualErrorKey = null;
            manualErrorArgs = null;
            // An empty input only clears the old error and shows no new one.
            if (p.Length == 0) { RaiseMany("ManualError", "HasManualError"); return; }
            string plat = null;
            try
            {
                p = PathRules.Full(p);
                string cur = p;
                // Tries the folder and up to four parents, five folders in all. Example: for
                // C:\G\a\b\c\d\e it tests e, d, c, b and a, but not C:\G. The loop also ends at a
                // drive root, where GetDirectoryName returns null.
                for (int i = 0; i <= 4 && cur != null && plat == null; i++)
                {
                    plat = GameLocator.FolderCheck(cur);
                    if (plat != null) p = cur; else cur = Path.GetDirectoryName(cur);
                }
            }
            catch (Exception) { }
            if (plat == null)
            {
                manualErrorKey = "ui.find.manual.missing";
                // The trailing separators are trimmed so that "C:\x\" names "x" in the message
                // instead of an empty string.
                manualErrorArgs = new object[] { Path.GetFileName(p.TrimEnd('\\', '/')) };
                RaiseMany("ManualError", "HasManualError");
                return;
            }
            var existing = FindByRoot(p);
            if (existing == null)
            {
                existing = CandidateVm.Make(new GameCandidate { Store = "manual", Root = p, Platform = plat });
                Candidates.Add(existing);
            }
            // Exactly one candidate is selected; reference equality keeps an equal-looking copy
            // from also matching.
            foreach (var c in Candidates) c.IsSelected = (object)c == (object)existing;
            RaiseMany("ManualError", "HasManualError", "HasCandidates", "NothingFound", "FoundText", "ManualOpen");
            Cmd.Requery();
        }

        async void Next()
        {
            var c = Selected;
            if (c == null) return;
            // Busy is cleared on both paths before the screen changes or the error shows, so a
            // failure never leaves the busy overlay up.
            main.Busy = new BusyVm("ui.busy.checkgame");
            try
            {
                GameInstall install = await Task.Run(() => main.S.Inspect(c.Root, c.C.Store, c.C.SteamBuildId));
                main.S.RememberGame(install);
                GameIndex idx = await Task.Run(() => main.S.LoadIndexFor(install));
                main.Busy = null;
                // With a stored index the app opens at once; otherwise indexing starts for this
                // install.
                if (idx != null) { main.S.Index = idx; main.EnterApp(); }
                else main.StartIndex(install, false);
            }
            catch (Exception e) { main.Busy = null; main.ShowError(e); }
        }

        /// <summary>
        /// Candidates are raised too, since their text is localized on its own.
        /// </summary>
        public void Relocalize() { RaiseAll(); foreach (var c in Candidates) c.RaiseAll(); }
    }

    /// <summary>One indexing step of the three the design shows.</summary>
    public sealed class StepVm : Bindable
    {
        public int N;
        /// <summary>The localized step label, per language.</summary>
        public string Label { get { return Loc.Get("ui.index.step" + N); } }
        private string state = "pending";
        public string State
        {
            get { return state; }
            set { if (Set(ref state, value)) RaiseMany("IsPending", "IsRunning", "IsDone", "IsFailed", "Time"); }
        }
        public bool IsPending { get { return state == "pending"; } }
        public bool IsRunning { get { return state == "running"; } }
        public bool IsDone { get { return state == "done"; } }
        public bool IsFailed { get { return state == "failed"; } }

        private double seconds;
        public double Seconds { get { return seconds; } set { seconds = value; Raise("Time"); } }

        /// <summary>A count in the step's measurement. Set through <see cref="SetCount"/> (keeps it localized).</summary>
        public long Count;
        /// <summary>The resource key of the unit ("ui.unit.files"); null when a plain text is shown.</summary>
        public string CountKey;
        /// <summary>The count with its localized unit, or the plain text that was set.</summary>
        public string CountText { get { return CountKey == null ? countText : Loc.F(CountKey, Fmt.Count(Count)); } set { countText = value; CountKey = null; Raise("Time"); } }
        /// <summary>Sets a count and the resource key of its unit.</summary>
        public void SetCount(string key, long n) { CountKey = key; Count = n; Raise("Time"); }
        private string countText;
        /// <summary>
        /// The elapsed time is added only once the step is done. Before that only the count shows,
        /// which may be null.
        /// </summary>
        public string Time { get { string c = CountText; return state == "done" ? (c != null ? c + " · " : "") + Fmt.Seconds(seconds) : c; } }
    }
}
