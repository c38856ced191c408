/*
 * Drives the app's UI smoke run through the first-run pages, field edits, package actions and the
 * Settings About card, checking each step against the view model `vm` and the controls found in
 * the live `shell`. `Shot`, `Matrix`, `ShotLight` and `Scaled` render PNGs only when a shots
 * folder is set. Every shot call still records unnamed controls and clipped or trimmed text, so a
 * run without pictures gives the same verdict. Shared state is the `width` and `height` fields,
 * the `shots` and `extra` result collections, and the `foreignAtStart` name set. `SnapshotForeign`
 * must run before `ModsInvariant` for foreign files in ~mods to be tolerated and tracked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Safety;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        // ---------- dialogs and notices ----------

        private async Task AfterApply(string inheritChoice = "InheritOnly")
        {
            // Checks the dialog three times, with an idle wait after each round. This way an
            // inheritors question that appears a little after the apply is still answered. An
            // error card turns into a `SmokeFailure` carrying its code, title and detail.
            await Idle();
            for (var i = 0; i < 3; i++)
            {
                // The answer is the button whose id is `inheritChoice`, which is "InheritOnly"
                // unless the caller passes another id.
                if (vm.Dialog is MessageVm m && m.Id == "inheritors")
                    await Click(inheritChoice);
                else if (vm.Dialog is ErrorVm err)
                    throw new SmokeFailure("error card " + err.CodeText + ": " + err.Title + " " + err.Detail);
                await Idle();
            }
        }

        /// <summary>
        /// Types a value into one field row, applies it, handles any follow-up dialogs through
        /// `AfterApply`, and then expects the row to show no error. The row must turn dirty after
        /// typing, or the apply is never attempted.
        /// </summary>
        private async Task SetField(string fieldId, string value, string element = null, string inheritChoice = "InheritOnly", string recordKey = null)
        {
            var row = Row(fieldId, element, recordKey);
            // Many rows carry an input with the same FieldInput id, so the predicate picks the one
            // whose DataContext is this row; the apply button is matched the same way.
            await Type("FieldInput", value,
                t => t.DataContext == (object)row);
            Check(row.Dirty, "field " + fieldId + " did not become dirty after typing " + value);
            await Click("FieldApply", b => b.DataContext == (object)row);
            await Idle();
            // Reaching a new-project dialog here fails the run, since a field edit is expected to
            // go straight to the open project.
            if (vm.Dialog is NewProjectVm)
                throw new SmokeFailure("unexpected new-project dialog");
            await AfterApply(inheritChoice);
            Check(!row.HasError, "field " + fieldId + " shows an error: " + row.Error);
        }

        // ---------- screenshots ----------

        private List<string> Unnamed()
        {
            // Collects visible buttons, text boxes, list boxes and tree views whose automation
            // peer gives a blank or missing name. Each entry reads type name, automation id and
            // the DataContext type name, or "-" when there is no DataContext.
            var bad = new List<string>();
            foreach (var c in All<Control>(shell))
            {
                if (!c.IsVisible) continue;
                if (!(c is ButtonBase || c is TextBox || c is System.Windows.Controls.ListBox || c is TreeView)) continue;
                var peer = UIElementAutomationPeer.CreatePeerForElement(c);
                if (string.IsNullOrWhiteSpace(peer == null ? null : peer.GetName()))
                    bad.Add(c.GetType().Name + " " + AutomationProperties.GetAutomationId(c) + " in " + (c.DataContext == null ? "-" : c.DataContext.GetType().Name));
            }
            return bad;
        }
        /// <summary>
        /// Null when no shots option was given, which switches `Shot` into check-only mode;
        /// otherwise the folder is made absolute.
        /// </summary>
        private string ShotsDir { get { return a.Shots != null ? Path.GetFullPath(a.Shots) : null; } }

        private async Task Shot(string name, bool keepToasts = false)
        {
            // Toasts are cleared first unless the caller asks to keep them, so short-lived notices
            // stay out of both the picture and the clipping checks.
            if (!keepToasts) vm.ClearToasts();
            if (ShotsDir == null)
            {
                await Idle();
                var unnamed0 = Unnamed();
                if (unnamed0.Count > 0)
                    Record("accessible names on " + name, false, string.Join(" | ", unnamed0.ToArray()));
                // Text that is clipped or trimmed is caught even with no screenshot folder,
                // so a run without screenshots gives the same verdict.
                var clip0 = Shots.Clipped(shell);
                var trim0 = Shots.Trimmed(shell);
                if (clip0.Count > 0 || trim0.Count > 0)
                    shots.Add(new JObject { ["file"] = name, ["clipped"] = new List<object>(clip0.ToArray()), ["trimmed"] = new List<object>(trim0.ToArray()) });
                return;
            }
            await Idle();
            var unnamed = Unnamed();
            if (unnamed.Count > 0)
                Record("accessible names on " + name, false, string.Join(" | ", unnamed.ToArray()));
            // Counts rendered shots; the no-folder branch returned above without counting.
            shotNo++;
            var file = Path.Combine(ShotsDir, a.ShotsPrefix + name + ".png");
            // Resizes to the current `width` and `height` before rendering, so every picture uses
            // the run's standard size even after a step changed the window.
            await Resize(width, height);
            Shots.Render(shell, file, width, height, 1);
            await Idle();
            var clip = Shots.Clipped(shell);
            // With a folder, an entry is always added, recording the language and theme active at
            // render time along with the clipped and trimmed lists, even when they are empty.
            var j = new JObject { ["file"] = Path.GetFileName(file), ["lang"] = Loc.I.Lang, ["theme"] = Program.IsDark ? "dark" : "light", ["clipped"] = new List<object>(clip.ToArray()), ["trimmed"] = new List<object>(Shots.Trimmed(shell).ToArray()) };
            shots.Add(j);
        }

        private async Task Resize(int w, int h)
        {
            // Both the host window and the shell get the size, and the idle wait lets layout
            // settle before anything is measured.
            host.Width = w; host.Height = h;
            shell.Width = w; shell.Height = h;
            await Idle();
        }

        private async Task ShotLight(string name, bool keepToasts = false)
        {
            // The first name always ends in -uk-dark, whatever language or theme is active, and it
            // is still checked when no folder is set.
            await Shot(name + "-uk-dark", keepToasts);
            if (ShotsDir == null) return;
            // The current theme is saved and restored after the light shot, so the run returns to
            // where it was; without a folder this whole step is skipped.
            var theme0 = vm.S.Theme; vm.SetTheme("light"); await Idle();
            await Shot(name + "-uk-light", keepToasts);
            vm.SetTheme(theme0); await Idle();
        }

        /// <summary>
        /// Shoots one screen in up to four language and theme pairs. For "01-welcome" with the
        /// matrix option on, the files end -uk-dark, -en-dark, -uk-light and -en-light, and then
        /// the saved language and theme come back.
        /// </summary>
        private async Task Matrix(string name)
        {
            var lang0 = Loc.I.Lang; var theme0 = vm.S.Theme;
            await Shot(name + "-uk-dark");
            // Without the matrix option only the first shot is taken; language and theme are never
            // changed, so nothing needs restoring.
            if (!a.Matrix) return;
            foreach (var c in new[] { new[] { "en", "dark" }, new[] { "uk", "light" }, new[] { "en", "light" } })
            {
                vm.SetLanguage(c[0]); vm.SetTheme(c[1]); await Idle();
                await Shot(name + "-" + c[0] + "-" + c[1]);
            }
            vm.SetLanguage(lang0); vm.SetTheme(theme0); await Idle();
        }

        /// <summary>
        /// Renders one extra picture at a given size and render scale, only when a shots folder is
        /// set. For example, `Scaled("01-welcome-uk-dark-960x560", 1, 960, 560)` shrinks the window
        /// to 960 by 560, renders at scale 1 and records scale 1 in the entry.
        /// </summary>
        private async Task Scaled(string name, double scale, int w, int h)
        {
            if (ShotsDir == null) return;
            vm.ClearToasts(); await Idle();
            // The `width` and `height` fields are swapped along with the window and put back
            // afterwards, so later shots render at the run's standard size again.
            var ow = width; var oh = height; width = w; height = h;
            await Resize(w, h); await Idle();
            var file = Path.Combine(ShotsDir, a.ShotsPrefix + name + ".png");
            Shots.Render(shell, file, w, h, scale);
            var clip = Shots.Clipped(shell);
            shots.Add(new JObject { ["file"] = Path.GetFileName(file), ["scale"] = scale, ["clipped"] = new List<object>(clip.ToArray()), ["trimmed"] = new List<object>(Shots.Trimmed(shell).ToArray()) });
            width = ow; height = oh;
            await Resize(ow, oh);
        }

        // ---------- flow ----------

        private async Task FirstRun(string expectRoot)
        {
            Begin("first-run: welcome");
            // Waits up to 5000 ms for the welcome page before anything is checked.
            await Wait(() => vm.Page is WelcomeVm, 5000, "welcome page");
            Check(((WelcomeVm)vm.Page).Bilingual, "the welcome page is bilingual until a language is picked");
            await Matrix("01-welcome");
            await Scaled("01-welcome-uk-dark-960x560", 1, 960, 560);
            // Switching to English and back proves both directions. It also leaves the app in
            // Ukrainian, which the later Ukrainian screenshots and credit checks expect.
            await Choose("WelcomeEn");
            Check(Loc.I.Lang == "en", "language switch to EN");
            await Choose("WelcomeUk");
            Check(Loc.I.Lang == "uk", "language switch back to UA");
            Check(!((WelcomeVm)vm.Page).Bilingual, "after a pick the page is single-language");
            // A default button is the one Enter activates.
            Check(Need<Button>("WelcomeStart").IsDefault, "Start is the default button (Enter)");
            IconsResolve();
            Pass();

            Begin("first-run: find the game");
            await Click("WelcomeStart");
            // Waits up to 15 s for the game search to stop before reading the selection.
            await Wait(() => vm.Page is FindGameVm fg && !fg.Searching, 15000, "game search");
            var fg0 = (FindGameVm)vm.Page;
            var sel = fg0.Selected;
            Check(sel != null, "a game is selected");
            // The expected root is optional. When given, both paths are normalised by
            // `PathRules.Full` and compared case-insensitively.
            if (expectRoot != null)
                Check(string.Equals(PathRules.Full(sel.Root), PathRules.Full(expectRoot), StringComparison.OrdinalIgnoreCase),
                    "selected game is " + expectRoot + ", got " + sel.Root);
            Check(Need<Button>("FindNext").IsDefault, "Read the game is the default button (Enter)");
            // The manual box must say why a folder is not accepted (for instance a missing Paks).
            fg0.ManualOpen = true; await Idle();
            // The folder is a made-up name under the data root. The error must name that folder
            // and the missing Stalker2\Content\Paks part.
            await Type("ManualPath", Path.Combine(vm.S.Roots.DataRoot, "not-a-game"));
            await Click("ManualCheck");
            Check(fg0.HasManualError && fg0.ManualError.Contains("Stalker2\\Content\\Paks") && fg0.ManualError.Contains("not-a-game"),
                "manual folder check names the folder and what is missing: " + fg0.ManualError);
            // Emptying the box must also clear the error.
            await Type("ManualPath", "");
            Check(!fg0.HasManualError, "the manual folder error clears with the box");
            fg0.ManualOpen = false; await Idle();
            // Values in `extra` go into the run's result alongside the checks.
            extra["candidates"] = fg0.Candidates.Count;
            extra["decoder"] = "zms-block-decoder 1.0";
            Pass(fg0.Candidates.Count + " candidate(s); selected " + sel.C.Store + " " + sel.Root);
            await Matrix("02-find-game");

            Begin("first-run: read the game");
            var shotTaken = false;
            await Click("FindNext");
            await Wait(() => vm.Page is IndexVm, 15000, "indexing page");
            var iv = (IndexVm)vm.Page;
            var sw = Stopwatch.StartNew();
            // Polls every 20 ms with a background-priority dispatcher yield, so the indexing work
            // and UI updates can run. It stops on done, on failed, or after 180000 ms (three
            // minutes).
            while (!iv.IsDone && !iv.IsFailed && sw.ElapsedMilliseconds < 180000)
            {
                // One progress picture is taken the first time step index 3 (the fourth step) is
                // running, and only when a shots folder is set.
                if (!shotTaken && iv.Steps[3].IsRunning && ShotsDir != null)
                {
                    await Shot("03-indexing-progress-uk-dark");
                    shotTaken = true;
                }
                await Task.Delay(20);
                await Dispatcher.Yield(DispatcherPriority.Background);
            }
            // On failure the page's failure text is part of the message.
            Check(iv.IsDone, "indexing finished: " + iv.FailText);
            // Seconds are rounded to two decimals, so 12.3456 s is stored as 12.35.
            extra["indexSeconds"] = Math.Round(sw.Elapsed.TotalSeconds, 2);
            extra["records"] = vm.S.Index.Records.Count;
            Pass(iv.DoneText);
            await Matrix("03-indexing-done");

            Begin("first-run: open the editor");
            Check(Need<Button>("IndexOpen").IsDefault, "Open the editor is the default button (Enter)");
            await Click("IndexOpen");
            await Wait(() => vm.Page is EditorVm, 5000, "editor");
            // Opening the editor from the indexing page must mark the first run as done.
            Check(vm.S.FirstRunDone, "first run is remembered");
            Check(vm.Editor.FirstLanding, "the first landing shows step 3 of 3");
            var install = Need<Button>("InstallButton");
            // The disabled Install button must carry a non-empty string tooltip that explains why.
            Check(!install.IsEnabled && install.ToolTip is string tip && tip.Length > 0,
                "a disabled Install says why: " + install.ToolTip);
            Check(Find<FrameworkElement>("Toasts") != null, "toasts are exposed by AutomationId Toasts");
            Pass();
            await StatsQuestion();
            await ShotLight("04-editor-home");
        }

        // ---------- my packages ----------

        private string ModsDir { get { return GameWriteGate.ModsDir(vm.S.InstallRoot); } }

        private async Task CreateProject(string name, string title)
        {
            // Waits for the dialog, fills title then name, and expects no name problem before
            // creating. The project counts as created once that dialog has closed or been replaced
            // by another.
            await Wait(() => vm.Dialog is NewProjectVm, 3000, "new project dialog");
            await Type("NewTitle", title);
            await Type("NewName", name);
            var np0 = (NewProjectVm)vm.Dialog;
            Check(!np0.HasProblem, "name accepted: " + np0.Problem);
            await Click("NewCreate");
            await Wait(() => vm.Dialog == null || !(vm.Dialog is NewProjectVm), 3000, "project created");
            // The open project's ModName must equal the typed name exactly.
            Check(vm.S.Project != null && vm.S.Project.ModName == name, "project " + name + " is open");
        }

        private string Sha(string f)
        {
            // Hex SHA-256 of a file's contents, for comparing package files before and after an
            // action.
            return Hex.Sha256File(f);
        }

        private void ModsInvariant(IEnumerable<string> allowedOurs)
        {
            // Every file directly in ~mods must be one of the allowed names or a name seen at
            // snapshot time, compared case-insensitively. Every snapshot name must still exist.
            // When the folder is missing the method returns before either test.
            var allowed = new HashSet<string>(allowedOurs, StringComparer.OrdinalIgnoreCase);
            if (!Directory.Exists(ModsDir)) return;
            foreach (var f in Directory.GetFiles(ModsDir))
            {
                var n = Path.GetFileName(f);
                Check(allowed.Contains(n) || IsForeignOriginal(n), "unexpected file in ~mods: " + n);
            }
            if (foreignAtStart != null)
                foreach (var n in foreignAtStart)
                    Check(File.Exists(Path.Combine(ModsDir, n)), "a foreign file disappeared from ~mods: " + n);
        }

        /// <summary>
        /// Before `SnapshotForeign` has run this is always false, so only the allowed names pass
        /// `ModsInvariant`.
        /// </summary>
        private bool IsForeignOriginal(string n) { return foreignAtStart != null && foreignAtStart.Contains(n); }

        private void SnapshotForeign()
        {
            // Records the names already in ~mods. It has to run before the app writes its own
            // packages, or those would be treated as foreign.
            foreignAtStart = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (Directory.Exists(ModsDir))
                foreach (var f in Directory.GetFiles(ModsDir))
                    foreignAtStart.Add(Path.GetFileName(f));
        }

        private ModRowVm ModRow(string name)
        {
            // Matches case-insensitively and returns null when no row has the name, so an `until`
            // predicate in `ModAction` can see null, for example after a removal.
            return vm.Mods.Ours.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        private async Task GoMods()
        {
            await Choose("NavMods");
            // The mods page counts as ready only once its list has stopped loading, with a 10 s
            // limit.
            await Wait(() => vm.Page is ModsVm ms && !ms.Loading, 10000, "my mods list");
        }

        private async Task GoEditor()
        {
            await Choose("NavEditor");
            await Wait(() => vm.Page is EditorVm, 3000, "editor page");
        }

        private async Task ModAction(string id, string modName, Func<ModRowVm, bool> until, string what)
        {
            // Commands are requeried between idle waits so each button's enabled state is current
            // before it is looked up.
            await Idle();
            Cmd.Requery();
            await Idle();
            // Buttons are addressed as "id:modName", so id "X" on mod "demo" looks for "X:demo".
            // When no such button is visible, the same id is clicked inside that row's ModMenu.
            var direct = Find<Button>(id + ":" + modName);
            if (direct != null)
                await Click(id + ":" + modName);
            else
            {
                var menu = Find<Button>("ModMenu", b =>
                {
                    var r = b.DataContext as ModRowVm;
                    return r != null && string.Equals(r.Name, modName, StringComparison.OrdinalIgnoreCase);
                });
                Check(menu != null, "no action " + id + " and no menu for " + modName);
                await ClickMenu(menu, id + ":" + modName);
            }
            // A purge question and then a remove sheet are each confirmed if present, so actions
            // that ask for either go through.
            var msg0 = vm.Dialog as MessageVm;
            if (msg0 != null && msg0.Id == "purge") await Click("PurgeYes");
            if (vm.Dialog is RemoveSheetVm) await Click("RemoveYes");
            // Finishes when the app is not busy, the list has reloaded and `until` holds for the
            // row, within 15 s.
            await Wait(() => !vm.IsBusy && vm.Mods != null && !vm.Mods.Loading && until(ModRow(modName)), 15000, what);
        }

        // The words a screen reader hears for an element.
        private static string Spoken(FrameworkElement e)
        {
            return e == null ? null : UIElementAutomationPeer.CreatePeerForElement(e)?.GetName();
        }

        private List<string> ReaderLines(DependencyObject root)
        {
            // Gathers, in tree order, the names a reader would announce for visible elements whose
            // peer is a control element. Empty names and non-control elements such as hidden
            // labels are left out.
            var lines = new List<string>();
            foreach (var fe in All<FrameworkElement>(root))
            {
                if (!fe.IsVisible) continue;
                var peer = UIElementAutomationPeer.CreatePeerForElement(fe);
                if (peer == null || !peer.IsControlElement()) continue;
                var text = peer.GetName();
                if (!string.IsNullOrEmpty(text)) lines.Add(text);
            }
            return lines;
        }

        private void CreditsSay(string author, string testing, string authorLine, string testingLine, string where)
        {
            // The name values must read exactly the same in every language, and each must be
            // spoken as its full label line.
            var value = Need<TextBlock>("AboutAuthor");
            var value2 = Need<TextBlock>("AboutTesting");
            Check(value.Text == "KOVRAD" && value2.Text == "TM",
                "the names are shown as written on " + where + ": " + value.Text + " · " + value2.Text);
            Check(Spoken(value) == authorLine && Spoken(value2) == testingLine,
                "spoken names on " + where + ": " + Spoken(value) + " · " + Spoken(value2));
            // The label texts are matched as a set of exactly two. Their order is checked through
            // the reader lines below, which must be the author line first and then the testing
            // line.
            var text = All<TrackedText>(Need<UniformGrid>("AboutCredits")).Select(x => x.Text).ToList();
            Check(text.Count == 2 && text.Contains(author) && text.Contains(testing),
                "the labels on " + where + ": " + string.Join(" | ", text));
            var lines = ReaderLines(Need<UniformGrid>("AboutCredits"));
            Check(lines.Count == 2 && lines[0] == authorLine && lines[1] == testingLine,
                "a screen reader hears each credit once on " + where + ": " + string.Join(" | ", lines));
            foreach (var id in new[] { "AboutAuthorLabel", "AboutTestingLabel" })
            {
                // Each label must be neither a control nor a content element, so its words are
                // heard only inside the value's spoken line.
                var peer = UIElementAutomationPeer.CreatePeerForElement(Need<TrackedText>(id));
                Check(peer != null && !peer.IsControlElement() && !peer.IsContentElement(),
                    "the label " + id + " is not read on its own on " + where);
            }
        }

        private void FooterRoomy(string where)
        {
            var grid = Need<SpreadPanel>("AboutFooter");
            var name = Need<TrackedText>("AboutFooterName");
            var note = Need<TrackedText>("AboutFooterNote");
            Check(!name.IsTrimmed && !note.IsTrimmed, "the About footer is not cut on " + where);
            // Positions are taken relative to the footer panel. Rects built from the translated
            // top-left corner and the actual size give comparable edges.
            var nameAt = new Rect(name.TranslatePoint(new Point(0, 0), grid), new Size(name.ActualWidth, name.ActualHeight));
            var noteAt = new Rect(note.TranslatePoint(new Point(0, 0), grid), new Size(note.ActualWidth, note.ActualHeight));
            // When stacked, the note must start at or below the name's bottom. Otherwise the
            // horizontal gap must reach the panel's Gap minus 0.5: with Gap 16, name right at 200
            // and note left at 215.6, the gap of 15.6 passes the 15.5 bound.
            var roomy = grid.Stacked ? noteAt.Top >= nameAt.Bottom : noteAt.Left - nameAt.Right >= grid.Gap - 0.5;
            Check(roomy, "the About footer keeps its gap or drops to a second line on " + where
                + ": " + (grid.Stacked ? "two lines" : "gap " + Math.Round(noteAt.Left - nameAt.Right)));
            // Both right edges may overshoot the panel width by at most 0.5 to allow for rounding.
            Check(nameAt.Right <= grid.ActualWidth + 0.5 && noteAt.Right <= grid.ActualWidth + 0.5,
                "the About footer stays inside the card on " + where);
        }

        private static Color Solid(object brush)
        {
            // Any brush that is not a solid colour, or null, becomes Transparent, so it can never
            // equal the Black or White the checks expect.
            return brush is SolidColorBrush s ? s.Color : Colors.Transparent;
        }

        private async Task AboutInView()
        {
            // Idle waits before and after scrolling let layout and the scroll finish before
            // positions are measured.
            await Idle();
            Need<Border>("AboutCard").BringIntoView();
            await Idle();
        }

        private async Task CreditsFlow()
        {
            // Runs in order: Ukrainian About checks, the English card, forced high contrast in
            // dark and light, then smaller window and larger text sizes. Each state change is
            // undone in a finally block.
            await Soft("credits: Settings > About names the author and the tester", async () =>
            {
                await Choose("NavSettings");
                await Wait(() => vm.Page is SettingsVm, 3000, "settings");
                await AboutInView();
                var st = (SettingsVm)vm.Page;
                Check(st.AuthorLine == "Автор: KOVRAD" && st.TesterLine == "Тестування: TM",
                    "the Ukrainian lines: " + st.AuthorLine + " · " + st.TesterLine);
                CreditsSay("Автор", "Тестування", "Автор: KOVRAD", "Тестування: TM", "the Ukrainian About card");
                // Only in the public build the About text must not mention --data-root and must
                // contain the localised user-mode wording.
                if (Shown.Public)
                    Check(st.About.IndexOf("--data-root", StringComparison.Ordinal) < 0
                          && st.About.Contains(Loc.Get("ui.prefs.mode.user")),
                        "the public About text shows the standard data mode: " + st.About);
                Check(InWindow(Need<TextBlock>("AboutAuthor")) && InWindow(Need<TextBlock>("AboutTesting")),
                    "the credits are on screen after scrolling to About");
                var clipped = Shots.Clipped(Need<Border>("AboutCard"));
                Check(clipped.Count == 0, "nothing clipped on the About card: " + string.Join(" | ", clipped.ToArray()));
                FooterRoomy("1280 × 800");
                await FullSet("79-settings-about", true);

                // The same card in English.
                vm.SetLanguage("en");
                await AboutInView();
                // The finally block returns to Ukrainian however this block ends, since the
                // contrast and size checks below expect Ukrainian labels.
                try
                {
                    CreditsSay("Author", "Testing", "Author: KOVRAD", "Testing: TM", "the English About card");
                    // `st` is the same settings view model as before, so its lines must have
                    // followed the language switch without reopening the page.
                    Check(st.AuthorLine == "Author: KOVRAD" && st.TesterLine == "Testing: TM",
                        "the English lines follow the language switch: " + st.AuthorLine + " · " + st.TesterLine);
                    if (Shown.Public)
                        Check(st.About.IndexOf("--data-root", StringComparison.Ordinal) < 0,
                            "the public English About text has no development mode: " + st.About);
                }
                finally
                {
                    vm.SetLanguage("uk"); await Idle();
                }

                // Under contrast every label, value and rule takes the Windows colours.
                HcMode.Forced = true;
                // The theme is applied again and the view model notified, so the forced contrast
                // flag reaches the resources read below.
                Program.ApplyTheme(vm.S.Theme);
                vm.ContrastChanged();
                await AboutInView();
                try
                {
                    var bg = Solid(Application.Current.TryFindResource("Bg"));
                    var text = Solid(Application.Current.TryFindResource("Text"));
                    // Forced contrast on the dark theme must give a black background and white
                    // text.
                    Check(bg == Colors.Black && text == Colors.White, "the forced dark contrast palette is on: " + bg + " / " + text);
                    var label = Solid(Need<TrackedText>("AboutAuthorLabel").Foreground);
                    var value = Solid(Need<TextBlock>("AboutAuthor").Foreground);
                    var rule = Solid(Need<Border>("AboutCreditsRule").BorderBrush);
                    // Label, name value and the rule between credits must all take exactly the
                    // palette's text colour.
                    Check(label == text && value == text && rule == text,
                        "the label, the value and the rule take the Windows text colour under high contrast: " + label + " · " + value + " · " + rule);
                    CreditsSay("Автор", "Тестування", "Автор: KOVRAD", "Тестування: TM", "the About card under high contrast");
                    var clippedNow = Shots.Clipped(Need<Border>("AboutCard"));
                    Check(clippedNow.Count == 0, "nothing clipped on the About card under high contrast: " + string.Join(" | ", clippedNow.ToArray()));
                    FooterRoomy("high contrast");
                    await Shot("79-settings-about-high-contrast-uk-dark");

                    // Applying light under forced contrast must switch to white background and a
                    // black rule.
                    Program.ApplyTheme("light");
                    await AboutInView();
                    var whiteBg = Solid(Application.Current.TryFindResource("Bg"));
                    var blackRule = Solid(Need<Border>("AboutCreditsRule").BorderBrush);
                    Check(whiteBg == Colors.White && blackRule == Colors.Black,
                        "the forced light contrast palette draws the rule in black on white: " + whiteBg + " · " + blackRule);
                    await Shot("79-settings-about-high-contrast-uk-light");
                }
                finally
                {
                    // Clears forced contrast, reapplies the saved theme and notifies the view
                    // model, so the remaining checks run on the normal palette.
                    HcMode.Forced = false;
                    Program.ApplyTheme(vm.S.Theme);
                    vm.ContrastChanged();
                    await Idle();
                }

                // The standard size is saved so the finally block can restore it whatever fails in
                // between.
                var ow = width; var oh = height;
                try
                {
                    // 960 x 560 at 100 %, then 150 % and 200 %.
                    width = 960; height = 560; await Resize(960, 560);
                    await AboutInView();
                    Check(OutsideWindow("AboutAuthor", "AboutTesting").Count == 0, "the credits fit 960 × 560");
                    FooterRoomy("960 × 560");
                    await Shot("79-settings-about-uk-dark-960x560");
                    // The text scale rises at the same 960 by 560 window: first 150 %, then 200 %.
                    TextScale.Apply(1.5); await AboutInView();
                    var clip150 = Shots.Clipped(Need<Border>("AboutCard"));
                    Check(clip150.Count == 0 && OutsideWindow("AboutAuthor", "AboutTesting").Count == 0,
                        "the credits fit 960 × 560 at 150 %: " + string.Join(" | ", clip150.ToArray()));
                    FooterRoomy("960 × 560 at 150 %");
                    await Shot("79-settings-about-uk-dark-150pct-960x560");
                    TextScale.Apply(2.0); await AboutInView();
                    var clip = Shots.Clipped(Need<Border>("AboutCard"));
                    Check(clip.Count == 0,
                        "nothing clipped on the About card at 960 × 560 and 200 %: " + string.Join(" | ", clip.ToArray()));
                    var labels = Find<Border>("LabelsCard");
                    // The Labels card may be absent, and then it counts as having nothing clipped.
                    var labelsClip = labels == null ? new List<string>() : Shots.Clipped(labels);
                    Check(labelsClip.Count == 0,
                        "nothing clipped on the Labels card above About at 960 × 560 and 200 %: " + string.Join(" | ", labelsClip.ToArray()));
                    // The footer is scrolled into view on its own before its fit check, apart from
                    // the credits checked above.
                    Need<SpreadPanel>("AboutFooter").BringIntoView(); await Idle();
                    var out960 = OutsideWindow("AboutFooterName", "AboutFooterNote");
                    Check(out960.Count == 0, "the About footer fits 960 × 560 at 200 %: " + string.Join(" | ", out960.ToArray()));
                    FooterRoomy("960 × 560 at 200 %");
                    // At 200 % on 960 by 560 the footer must have switched to its two-line layout,
                    // not just kept a gap.
                    Check(Need<SpreadPanel>("AboutFooter").Stacked,
                        "at 200 % on 960 × 560 the footer note drops to its own line");
                    await Shot("79-settings-about-uk-dark-200pct-960x560");
                    // Back to the size the rest of the checks run at.
                    width = ow; height = oh; await Resize(ow, oh);
                    // The 200 % text scale is still on here, so this checks the credits at the
                    // standard window size with large text.
                    await AboutInView();
                    var clip2 = Shots.Clipped(Need<Border>("AboutCard"));
                    Check(clip2.Count == 0 && OutsideWindow("AboutAuthor", "AboutTesting").Count == 0,
                        "the credits fit at 200 %: " + string.Join(" | ", clip2.ToArray()));
                    FooterRoomy("1280 × 800 at 200 %");
                    await Shot("79-settings-about-uk-dark-200pct");
                }
                finally
                {
                    // Text scale goes back to 100 % and the window to its saved size, even when a
                    // check above stops this block.
                    TextScale.Apply(1);
                    width = ow; height = oh; await Resize(ow, oh); await Idle();
                }
            });
        }

        // The tree node a category or an edit lives on, by its leaf name.
        private static TreeNodeVm FindNode(IEnumerable<TreeNodeVm> nodes, string name)
        {
            // Depth-first, in list order: the first leaf with an exactly equal name wins. Non-leaf
            // nodes are never returned, even with a matching name, but their children are
            // searched.
            foreach (var n in nodes)
            {
                if (n.IsLeaf && n.Name == name) return n;
                var hit = FindNode(n.All, name);
                if (hit != null) return hit;
            }
            return null;
        }

        private EditEntry EditOf(FieldRowVm row)
        {
            return row.Edit;
        }
    }
}
