/*
 * Drives the application window through a scripted smoke run and checks what it shows. Shot is the
 * common capture point: it checks accessible names and clipped or trimmed texts and adds an entry
 * to the shots report. ShotLight, Matrix and Scaled call Shot or repeat its steps at another
 * theme, language or size, then restore the earlier one. The first-run path goes from the welcome
 * page through the game search and indexing into the editor. SnapshotForeign has to run before
 * anything is written to ~mods, so that ModsInvariant can tell the files that were already there
 * from the run's own files. The rest builds synthetic game logs, reads pak entries and lists
 * folders so results can be compared.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Input;
using ZoneModStudio.App.Vm;
using ZoneModStudio.App.Views;
using ZoneModStudio.Bundled.Ui;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Build;
using ZoneModStudio.Core.Data;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Install;
using ZoneModStudio.Core.Safety;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Ui
{
    /// <summary>
    /// Walks every screen, opens the editor, makes an edit, builds, and checks the result.
    /// The window is not shown: --shots renders each page from the element tree, --shots-dir
    /// in every language and theme.  Writes only to ~mods; files that were there before are
    /// never touched.
    /// </summary>
    public sealed partial class Smoke
    {
        // ---- shells and shots -----------------------------------------------------------------

        /// <summary>Render the window and check what was shown.</summary>
        private async Task Shot(string name, bool keepToasts = false)
        {
            // Unless keepToasts is set, toasts from earlier steps are cleared so they are neither
            // rendered nor checked with this page.
            if (!keepToasts) vm.ClearToasts();
            // Without a shots folder the checks still run; only pages with findings are reported.
            if (ShotsDir == null)
            {
                await Idle();
                List<string> blind = Unnamed();
                // Elements with no accessible name become one failed check named after the page,
                // with their descriptions joined by " | ".
                if (blind.Count > 0) Record("accessible names on " + name, false, string.Join(" | ", blind.ToArray()));
                List<string> c0 = Shots.Clipped(shell);
                List<string> t0 = Shots.Trimmed(shell);
                // In this branch a report entry is added only when something was clipped or
                // trimmed, so pages without findings leave no trace in the report.
                if (c0.Count > 0 || t0.Count > 0)
                {
                    // This entry has the bare page name with no extension and no language or
                    // theme, because no file is written.
                    JObject f0 = new JObject();
                    f0["file"] = name;
                    f0["clipped"] = new List<object>(c0.ToArray());
                    f0["trimmed"] = new List<object>(t0.ToArray());
                    shots.Add(f0);
                }
                return;
            }
            await Idle();
            List<string> blind2 = Unnamed();
            if (blind2.Count > 0) Record("accessible names on " + name, false, string.Join(" | ", blind2.ToArray()));
            // shotNo counts only the shots that produce a file.
            shotNo++;
            // The file name is the prefix plus the page name plus ".png": page
            // "01-welcome-uk-dark" becomes prefix + "01-welcome-uk-dark.png".
            string file = Path.Combine(ShotsDir, a.ShotsPrefix + name + ".png");
            // Resizing to the stored width and height before rendering makes the image and the
            // clipping checks use the same size.
            await Resize(width, height);
            Shots.Render(shell, file, width, height);
            await Idle();
            List<string> clipped = Shots.Clipped(shell);
            JObject d = new JObject();
            // Only the file name goes into the report, not the folder.
            d["file"] = Path.GetFileName(file);
            // The combination is in the report, so a shot in the wrong language or theme names
            // itself.
            d["lang"] = Loc.I.Lang;
            d["theme"] = Program.IsDark ? "dark" : "light";
            d["clipped"] = new List<object>(clipped.ToArray());
            d["trimmed"] = new List<object>(Shots.Trimmed(shell).ToArray());
            shots.Add(d);
        }

        /// <summary>Change the window size and the shell's desired size together.</summary>
        private async Task Resize(int w, int h)
        {
            // Both host and shell get the size, because the render and the checks read the shell.
            host.Width = w;
            host.Height = h;
            shell.Width = w;
            shell.Height = h;
            await Idle();
        }

        /// <summary>A dark screen, and the same screen after switching to the light theme.</summary>
        private async Task ShotLight(string name, bool keepToasts = false)
        {
            // The dark shot is always taken. The light one is taken only when shots are written to
            // a folder.
            await Shot(name + "-uk-dark", keepToasts);
            if (ShotsDir == null) return;
            // The current theme is saved and restored afterwards, so the run goes on in whatever
            // theme it had before.
            string theme0 = vm.S.Theme;
            vm.SetTheme("light");
            await Idle();
            await Shot(name + "-uk-light", keepToasts);
            vm.SetTheme(theme0);
            await Idle();
        }

        /// <summary>Every page in every combination, one and the same page.</summary>
        private async Task Matrix(string name)
        {
            string lang0 = Loc.I.Lang;
            string theme0 = vm.S.Theme;
            // The first shot uses whatever language and theme are current, under the "-uk-dark"
            // name.
            await Shot(name + "-uk-dark");
            // Without the matrix flag only that one shot is taken. With it, the three combinations
            // below complete all four pairs of en/uk and dark/light.
            if (!a.Matrix) return;
            foreach (string[] combo in new[]
            {
                new[] { "en", "dark" },
                new[] { "uk", "light" },
                new[] { "en", "light" }
            })
            {
                vm.SetLanguage(combo[0]);
                vm.SetTheme(combo[1]);
                await Idle();
                await Shot(name + "-" + combo[0] + "-" + combo[1]);
            }
            // Language and theme are put back so later steps and their shot names stay valid.
            vm.SetLanguage(lang0);
            vm.SetTheme(theme0);
            await Idle();
        }

        /// <summary>Settle, render and check, with layout scaling on.  Reported per file.</summary>
        private async Task Scaled(string name, double scale, int w, int h)
        {
            // Unlike Shot, this has no check-only mode: without a shots folder nothing is checked
            // at all.
            if (ShotsDir == null) return;
            vm.ClearToasts();
            await Idle();
            // The width and height fields are swapped for the duration of the call, so any Resize
            // made meanwhile uses the scaled size. They are set back afterwards.
            int ow = width, oh = height;
            width = w; height = h;
            await Resize(w, h);
            await Idle();
            string file = Path.Combine(ShotsDir, a.ShotsPrefix + name + ".png");
            // The scale goes to the renderer, and the report entry records the scale instead of
            // the language and theme.
            Shots.Render(shell, file, w, h, scale);
            List<string> clipped = Shots.Clipped(shell);
            JObject d = new JObject();
            d["file"] = Path.GetFileName(file);
            d["scale"] = scale;
            d["clipped"] = new List<object>(clipped.ToArray());
            d["trimmed"] = new List<object>(Shots.Trimmed(shell).ToArray());
            shots.Add(d);
            width = ow; height = oh;
            await Resize(ow, oh);
        }

        // ---- first run ------------------------------------------------------------------------

        private async Task FirstRun(string expectRoot)
        {
            Begin("first-run: welcome");
            // Waits up to 5 seconds for the welcome page.
            await Wait(() => vm.Page is WelcomeVm, 5000, "welcome page");
            Check(((WelcomeVm)vm.Page).Bilingual, "the welcome page is bilingual until a language is picked");
            await Matrix("01-welcome");
            await Scaled("01-welcome-uk-dark-960x560", 1.0, 960, 560);
            // Either language switches the page to that language.
            await Choose("WelcomeEn");
            Check(Loc.I.Lang == "en", "language switch to EN");
            await Choose("WelcomeUk");
            Check(Loc.I.Lang == "uk", "language switch back to UA");
            Check(!((WelcomeVm)vm.Page).Bilingual, "after a pick the page is single-language");
            Check(Need<Button>("WelcomeStart").IsDefault, "Start is the default button (Enter)");
            IconsResolve();
            Pass();
            Begin("first-run: find the game");
            await Click("WelcomeStart");
            // Waits up to 15 seconds for the find-game page to finish searching. The decompressor
            // search gets another 30 seconds.
            await Wait(() => vm.Page is FindGameVm fg && !fg.Searching, 15000, "game search");
            FindGameVm fg2 = (FindGameVm)vm.Page;
            await Wait(() => !fg2.OodleBusy, 30000, "decompressor search and check");
            Check(fg2.OodleFound, "a working decompressor or none needed: " + fg2.OodleText);
            CandidateVm sel = fg2.Selected;
            Check(sel != null, "a game is selected");
            // Without an expected root, any selected game passes. Otherwise both paths are
            // normalised with PathRules.Full and compared without regard to case.
            if (expectRoot != null)
                Check(string.Equals(PathRules.Full(sel.Root), PathRules.Full(expectRoot), StringComparison.OrdinalIgnoreCase),
                    "selected game is " + expectRoot + ", got " + sel.Root);
            Check(Need<Button>("FindNext").IsDefault, "Read the game is the default button (Enter)");
            // The manual folder check names what is missing and the folder it looked for.
            fg2.ManualOpen = true;
            await Idle();
            // The path points to a folder named "not-a-game" under the data root. The expected
            // error must name both that folder and the Paks path it looked for.
            await Type("ManualPath", Path.Combine(vm.S.Roots.DataRoot, "not-a-game"));
            await Click("ManualCheck");
            Check(fg2.HasManualError && fg2.ManualError.Contains("Stalker2\\Content\\Paks") && fg2.ManualError.Contains("not-a-game"),
                "manual folder check names the folder and what is missing: " + fg2.ManualError);
            // The next edit clears the error.
            await Type("ManualPath", "");
            Check(!fg2.HasManualError, "the manual folder error clears with the box");
            fg2.ManualOpen = false;
            await Idle();
            // Candidate count and decompressor text go into the extra report fields.
            extra["candidates"] = fg2.Candidates.Count;
            extra["oodle"] = fg2.OodleText;
            Pass(fg2.Candidates.Count + " candidate(s); selected " + sel.C.Store + " " + sel.Root + "; " + fg2.OodleText);
            await Matrix("02-find-game");
            // Indexing.
            Begin("first-run: read the game");
            // shotTaken limits the progress shot to one per run.
            bool shotTaken = false;
            await Click("FindNext");
            await Wait(() => vm.Page is IndexVm, 15000, "indexing page");
            IndexVm iv = (IndexVm)vm.Page;
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            // Polls until indexing is done or has failed, or 180 seconds have passed. Leaving
            // through the timeout shows up as the failed check that follows.
            while (!iv.IsDone && !iv.IsFailed && sw.ElapsedMilliseconds < 180000)
            {
                // The progress shot is taken while the step at index 3 is running, so the steps
                // list needs at least four entries.
                if (!shotTaken && iv.Steps[3].IsRunning && ShotsDir != null)
                {
                    await Shot("03-indexing-progress-uk-dark");
                    shotTaken = true;
                }
                // The short delay and the background-priority yield let the dispatcher process
                // queued work between polls.
                await Task.Delay(20);
                await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
            }
            Check(iv.IsDone, "indexing finished: " + iv.FailText);
            // The seconds are counted from when the indexing page appeared, including the time
            // spent on any progress shot, rounded to two decimals.
            extra["indexSeconds"] = Math.Round(sw.Elapsed.TotalSeconds, 2);
            extra["records"] = vm.S.Index.Records.Count;
            Pass(iv.DoneText);
            await Matrix("03-indexing-done");
            Begin("first-run: open the editor");
            Check(Need<Button>("IndexOpen").IsDefault, "Open the editor is the default button (Enter)");
            await Click("IndexOpen");
            await Wait(() => vm.Page is EditorVm, 5000, "editor");
            Check(vm.S.FirstRunDone, "first run is remembered");
            Check(vm.Editor.FirstLanding, "the first landing shows step 3 of 3");
            Button install = Need<Button>("InstallButton");
            // A disabled Install button must carry a non-empty tooltip string.
            Check(!install.IsEnabled && !string.IsNullOrEmpty(install.ToolTip as string),
                "a disabled Install says why: " + install.ToolTip?.ToString());
            Check(Find<FrameworkElement>("Toasts") != null, "toasts are exposed by AutomationId Toasts");
            Pass();
            // The editor home gets a dark shot, and a light one when shots are written.
            await ShotLight("04-editor-home");
        }

        // ---- projects and ~mods ---------------------------------------------------------------

        private string ModsDir { get { return GameWriteGate.ModsDir(vm.S.InstallRoot); } }

        /// <summary>Fill in the new project dialog and create the project.</summary>
        private async Task CreateProject(string name, string title)
        {
            // Title is typed before name. The wait ends once the dialog is gone or replaced by a
            // different one.
            await Wait(() => vm.Dialog is NewProjectVm, 3000, "new project dialog");
            await Type("NewTitle", title);
            await Type("NewName", name);
            NewProjectVm dlg = (NewProjectVm)vm.Dialog;
            Check(!dlg.HasProblem, "name accepted: " + dlg.Problem);
            await Click("NewCreate");
            await Wait(() => vm.Dialog == null || !(vm.Dialog is NewProjectVm), 3000, "project created");
            Check(vm.S.Project != null && vm.S.Project.ModName == name, "project " + name + " is open");
        }

        /// <summary>
        /// SHA-256 of a file's contents as hex, via Hex.Sha256File.
        /// </summary>
        private string Sha(string f) { return Hex.Sha256File(f); }

        /// <summary>~mods holds only our allowed files and the files that were there at the start.</summary>
        private void ModsInvariant(IEnumerable<string> allowedOurs)
        {
            // File names are compared without regard to case.
            HashSet<string> ours = new HashSet<string>(allowedOurs, StringComparer.OrdinalIgnoreCase);
            // With no ~mods folder the method returns before either check.
            if (!Directory.Exists(ModsDir)) return;
            // Only top-level files are listed. Subfolders are not inspected.
            foreach (string path in Directory.GetFiles(ModsDir))
            {
                string name = Path.GetFileName(path);
                // A file passes if it is in the allowed list or was present when SnapshotForeign
                // ran.
                Check(ours.Contains(name) || IsForeignOriginal(name), "unexpected file in ~mods: " + name);
            }
            // When no snapshot was taken, only the allowed names pass the check above, and no
            // disappearance is checked.
            if (foreignAtStart != null)
            {
                foreach (string name in foreignAtStart)
                    Check(File.Exists(Path.Combine(ModsDir, name)), "a foreign file disappeared from ~mods: " + name);
            }
        }

        private bool IsForeignOriginal(string n)
        {
            return foreignAtStart != null && foreignAtStart.Contains(n);
        }

        /// <summary>Remember the files in ~mods before anything is written.</summary>
        private void SnapshotForeign()
        {
            // Each call replaces the earlier snapshot with a new set.
            foreignAtStart = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (Directory.Exists(ModsDir))
            {
                foreach (string path in Directory.GetFiles(ModsDir))
                    foreignAtStart.Add(Path.GetFileName(path));
            }
        }

        private ModRowVm ModRow(string name)
        {
            // Returns the first row whose name matches without regard to case, or null, so callers
            // must handle a missing row.
            return vm.Mods.Ours.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        private async Task GoMods()
        {
            await Choose("NavMods");
            await Wait(() => vm.Page is ModsVm m && !m.Loading, 10000, "my mods list");
        }

        private async Task GoEditor()
        {
            await Choose("NavEditor");
            await Wait(() => vm.Page is EditorVm, 3000, "editor page");
        }

        /// <summary>Run a row action from its button or from the row menu, then wait for the list.</summary>
        private async Task ModAction(string id, string modName, Func<ModRowVm, bool> until, string what)
        {
            // Requery runs between two Idle waits so the action's button state is current when it
            // is looked up.
            await Idle();
            Cmd.Requery();
            await Idle();
            // The direct button's id is the action id, a colon and the mod name: id "X" for mod
            // "M" gives "X:M".
            if (Find<Button>(id + ":" + modName) != null)
            {
                await Click(id + ":" + modName);
            }
            else
            {
                // Falls back to the ModMenu button whose row has that mod name, then picks the
                // menu item with the same "id:name" id.
                Button menu = Find<Button>("ModMenu", b => b.DataContext is ModRowVm row
                    && string.Equals(row.Name, modName, StringComparison.OrdinalIgnoreCase));
                Check(menu != null, "no action " + id + " and no menu for " + modName);
                await ClickMenu(menu, id + ":" + modName);
            }
            MessageVm msg = vm.Dialog as MessageVm;
            // A purge confirmation, if one opens, is answered with Yes.
            if (msg != null && msg.Id == "purge")
                await Click("PurgeYes");
            // Waits up to 15 seconds for the busy state and list loading to end. until receives
            // ModRow(modName), which may be null once the row is gone.
            await Wait(() => !vm.IsBusy && vm.Mods != null && !vm.Mods.Loading && until(ModRow(modName)), 15000, what);
        }

        private static TreeNodeVm FindNode(IEnumerable<TreeNodeVm> nodes, string name)
        {
            // Depth-first search in list order. Only leaves can match, and the first match found
            // is returned.
            foreach (TreeNodeVm node in nodes)
            {
                if (node.IsLeaf && node.Name == name) return node;
                TreeNodeVm found = FindNode(node.All, name);
                if (found != null) return found;
            }
            return null;
        }

        private EditEntry EditOf(FieldRowVm row) { return row.Edit; }

        // ---- goals ----------------------------------------------------------------------------

        /// <summary>The goal box for a query fits the left panel at the given size.</summary>
        private async Task GoalFits(string query, int w, int h, string shot)
        {
            // The size fields are restored in the finally block, so an early return or an
            // exception still puts the window size back.
            int ow = width, oh = height;
            width = w; height = h;
            try
            {
                await Resize(w, h);
                await Search(query, "KindAll");
                await Idle();
                // Two Idle waits come after the search, before any layout is measured.
                await Idle();
                DockPanel left = ShellView.Find<DockPanel>(shell, "LeftPanel");
                ScrollViewer goals = ShellView.Find<ScrollViewer>(shell, "GoalScroll");
                ListBox results = Need<ListBox>("Results");
                Check(left != null && goals != null, "left panel and goal box");
                // When the query yields no goals, the goal box only has to be hidden, and the rest
                // is skipped.
                if (!vm.Editor.HasGoals)
                {
                    Check(!goals.IsVisible, "no goal box without goals for «" + query + "»");
                    return;
                }
                // The bottom edge of the goal box, in the left panel's coordinates.
                Point bottom = goals.TranslatePoint(new Point(0, goals.ActualHeight), left);
                // When there are results, 52 units are kept free for one result row, with 1 unit
                // of tolerance. In a 600-high panel, the goal box must end at 549 or above.
                double room = vm.Editor.HasResults ? 52 : 0;
                Check(bottom.Y <= left.ActualHeight - room + 1,
                    "the goal box for «" + query + "» leaves room in the " + w + "x" + h + " panel: bottom "
                    + Math.Round(bottom.Y) + " of " + Math.Round(left.ActualHeight));
                Check(!vm.Editor.HasResults || results.ActualHeight >= 52,
                    "at least one result row stays visible under the goals for «" + query + "»: " + Math.Round(results.ActualHeight)
                    + " (goals " + Math.Round(goals.ActualHeight) + " of max " + Math.Round(goals.MaxHeight)
                    + ", goals top " + Math.Round(goals.TranslatePoint(new Point(0, 0), left).Y)
                    + ", panel " + Math.Round(left.ActualHeight) + ")");
                // Any scrollable overflow must come with a visible vertical scrollbar.
                Check(goals.ScrollableHeight <= 0 || goals.ComputedVerticalScrollBarVisibility == Visibility.Visible,
                    "a goal box taller than its room scrolls");
                // Either the goals are compact, or the full box scrolls by at most 1 unit.
                Check(vm.Editor.GoalsCompact || goals.ScrollableHeight <= 1,
                    "the goal reasons for «" + query + "» at " + w + "x" + h + " show only when the box fits with them: compact "
                    + vm.Editor.GoalsCompact + ", scrollable " + Math.Round(goals.ScrollableHeight) + ", height "
                    + Math.Round(goals.ActualHeight) + " of max " + Math.Round(goals.MaxHeight) + ", tech " + vm.Editor.Technical);
                // The query that the message calls the carry goal must keep its reason at exactly
                // 1280x720.
                if (query == "переносна вага" && w == 1280 && h == 720)
                    Check(!vm.Editor.GoalsCompact && vm.Editor.Goals.Any(g => g.ShowSub),
                        "at 1280x720 the carry goal keeps its reason: there is room for it");
                List<string> clipped = Shots.Clipped(shell);
                Check(clipped.Count == 0, "clipped texts with the goals for «" + query + "» at " + w + "x" + h + ": "
                    + string.Join(" | ", clipped.ToArray()));
                // The shot, if any, is taken at the temporary size before it is restored.
                if (shot != null) await Shot(shot);
            }
            finally
            {
                width = ow; height = oh;
                await Resize(ow, oh);
            }
        }

        // ---- game log, paks and listings ------------------------------------------------------

        /// <summary>A game log as the game writes it, with or without our pak mounted.</summary>
        private static string SyntheticLog(DateTime startUtc, string pak, bool mounted)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            // The header and closing lines use local time, while the bracketed stamps use UTC.
            DateTime local = startUtc.ToLocalTime();
            // Every mount line shares one stamp 4 seconds after the start, with fixed ":123" and
            // "[  0]" parts.
            string stamp = "[" + startUtc.AddSeconds(4).ToString("yyyy.MM.dd-HH.mm.ss", inv) + ":123][  0]";
            string mods = "../../../Stalker2/Content/Paks/~mods/";
            StringBuilder sb = new StringBuilder();
            sb.Append("Log file open, ").Append(local.ToString("MM/dd/yy HH:mm:ss", inv)).Append("\r\n");
            sb.Append("LogInit: Display: Running engine for game: Stalker2\r\n");
            sb.Append("LogConfig: No local boot hotfix file found at: [C:/Users/Smoke Tester/AppData/Local/HotfixForNextBoot.txt]\r\n");
            sb.Append("LogWindows: Crash GUID UECC-Windows-0123456789ABCDEF\r\n");
            sb.Append(stamp).Append("LogPakFile: Display: Found Pak file ../../../Stalker2/Content/Paks/pakchunk0-Windows.pak attempting to mount.\r\n");
            // A mounted pak yields four lines: found, missing IoStore container, mounted, and the
            // mounted-but-reported-failed warning.
            if (mounted)
            {
                sb.Append(stamp).Append("LogPakFile: Display: Found Pak file ").Append(mods).Append(pak).Append(" attempting to mount.\r\n");
                // The container name is the pak name with ".pak" replaced by ".utoc": "X_P.pak"
                // becomes "X_P.utoc".
                sb.Append(stamp).Append("LogPakFile: Warning: IoStore container \"").Append(mods).Append(pak.Replace(".pak", ".utoc")).Append("\" not found\r\n");
                sb.Append(stamp).Append("LogPakFile: Display: Mounted Pak file '").Append(mods).Append(pak).Append("', mount point: '../../../'\r\n");
                sb.Append(stamp).Append("LogPakFile: Warning: Pak file '").Append(mods).Append(pak)
                    .Append("' has been mounted successfully but the mount operation will be reported as failed because of an IoStore failure\r\n");
            }
            // Another pak is mounted in both variants, so a log without our pak still has a mod
            // mount in it.
            sb.Append(stamp).Append("LogPakFile: Display: Mounted Pak file '").Append(mods).Append("SomeoneElse_P.pak', mount point: '../../../'\r\n");
            // The closing line comes 3 minutes after the start.
            sb.Append("[").Append(startUtc.AddMinutes(3).ToString("yyyy.MM.dd-HH.mm.ss", inv)).Append(":112][371]Log file closed, ")
                .Append(local.AddMinutes(3).ToString("MM/dd/yy HH:mm:ss", inv)).Append("\r\n");
            return sb.ToString();
        }

        /// <summary>Some line of the app's own log holds all the parts.</summary>
        private bool LogHas(params string[] parts)
        {
            // All parts must occur in one and the same line, matched by ordinal comparison. Parts
            // spread over different lines do not count.
            return Log.Snapshot().Any(l => parts.All(p => l.IndexOf(p, StringComparison.Ordinal) >= 0));
        }

        /// <summary>Every entry of a pak as text, by game path.</summary>
        private Dictionary<string, string> PakTexts(string pak)
        {
            Dictionary<string, string> texts = new Dictionary<string, string>(StringComparer.Ordinal);
            // Entries are decoded as UTF-8 without a BOM. An entry whose game path repeats
            // overwrites the earlier text.
            using (PakFile file = PakFile.Open(pak))
            {
                foreach (PakEntry e in file.Entries)
                    texts[e.GamePath] = new UTF8Encoding(false).GetString(file.Read(e, null, true));
            }
            return texts;
        }

        /// <summary>Two sets of pak texts hold the same paths with the same texts.</summary>
        private void SameTexts(Dictionary<string, string> want, Dictionary<string, string> got, string what)
        {
            // Collects missing paths, differing texts and extra paths, then reports all of them in
            // one check.
            List<string> diffs = new List<string>();
            foreach (KeyValuePair<string, string> kv in want)
            {
                string text;
                if (!got.TryGetValue(kv.Key, out text)) diffs.Add("missing " + kv.Key);
                else if (text != kv.Value) diffs.Add("text differs in " + kv.Key);
            }
            foreach (string key in got.Keys)
            {
                if (!want.ContainsKey(key)) diffs.Add("extra " + key);
            }
            Check(diffs.Count == 0, what + ": " + string.Join("; ", diffs.ToArray()));
        }

        private string RealRoot()
        {
            // Null when no game is set.
            return vm.S.Game != null ? vm.S.Game.Root : null;
        }

        /// <summary>Name, size and write time of every file in a folder, sorted.</summary>
        private List<string> ListingOf(string dir)
        {
            // Each line is name|length|UTC ticks. A missing folder gives an empty list, and
            // ordinal sorting lets two listings be compared line by line.
            List<string> listing = new List<string>();
            if (Directory.Exists(dir))
            {
                foreach (string path in Directory.GetFiles(dir))
                {
                    FileInfo fi = new FileInfo(path);
                    listing.Add(fi.Name + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks);
                }
            }
            listing.Sort(StringComparer.Ordinal);
            return listing;
        }
    }
}
