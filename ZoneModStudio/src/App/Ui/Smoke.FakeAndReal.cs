/*
 * Drives the end-to-end smoke runs of the studio UI, one against a synthetic fake game (FakeFlow)
 * and one against real game data that installs into a synthetic fake game (RealFlow). Each flow
 * first verifies a marker file, runs FirstRun and SnapshotForeign, then chains named steps through
 * Soft so one failing step is recorded without stopping the rest. The helpers below check layout
 * at given window sizes, write synthetic game logs, compare pak contents and folder listings,
 * export sample builds, craft minimal glTF files and fill in the own-item sheet. The width and
 * height fields and the current vm.Dialog are state shared by these helpers, and the helpers that
 * resize put the old size back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZoneModStudio.App.Vm;
using ZoneModStudio.App.Views;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Safety;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        // The smoke run against a synthetic fake game: every step is its own Soft segment.
        private async Task FakeFlow()
        {
            string game = a.GameRoot;
            // The marker file is what marks a folder as a synthetic fake game, and Check stops the
            // run before FirstRun when it is absent.
            Check(game != null && File.Exists(Path.Combine(game, "ZMS_FAKE_GAME.txt")), "--smoke fake needs --game-root pointing at a synthetic fake game");
            await FirstRun(game);
            SnapshotForeign();
            // ZMS_SMOKE_ONLY picks a subset: "r5" runs only R5Flow, "own" runs the own-item flows
            // and ModelFlow, and any other value or none runs the full list. Both subsets return
            // early, so they skip the closing ~mods invariant.
            if (Environment.GetEnvironmentVariable("ZMS_SMOKE_ONLY") == "r5")
            {
                await R5Flow();
                return;
            }
            if (Environment.GetEnvironmentVariable("ZMS_SMOKE_ONLY") == "own")
            {
                await OwnFlow();
                await OwnFlowB();
                await OwnFlowC();
                await OwnFlowD();
                await OwnFlowE();
                await ModelFlow();
                return;
            }
            // The step classes read the runner and the flow's shared values through their fields.
            var flows = new Flows { smoke = this };
            var scenario = new Scenario { smoke = this };
            var steps = new Steps { smoke = this };
            await Soft("search and open a weapon card", FakeSearchAndOpen);
            await Soft("search ranks words, classes and aliases", FakeSearchRanks);
            await Soft("goal words and field names find what to change", FakeGoalWords);
            await Soft("the game's own value creates no mod", FakeGameValue);
            await Soft("a typed value waits visibly when there is no mod yet", FakeTypedWaits);
            await Soft("first edit asks for the mod name", FakeFirstEdit);
            await Shot("05-card-edited-uk-dark", false);
            await Soft("stepper buttons change the value with one undo entry", FakeStepper);
            await Soft("a plain mouse wheel scrolls the card and never edits", FakeWheel);
            await Soft("field reset gives an undo toast", FakeFieldReset);
            await Soft("inheritors dialog", FakeInheritors);
            await Soft("bad input stays inline", flows.FieldInput);
            await Soft("rate of fire converter", flows.RpmFormula);
            await Soft("leaving the window applies a typed value as Enter does", flows.MagazineAndNoNesting);
            await Soft("a typed value survives the language switch and the technical names toggle", flows.KeepValuesWhileThinking);
            await Soft("undo and redo", flows.UndoSkipsTextFields);
            await Soft("all fields tab", FakeAllFields);
            await Soft("what will be written", FakeWhatWritten);
            await Soft("a typed value is applied by Ctrl+B", scenario.TypeApplyBuildRevert);
            // The build step copies the hash out of the scenario. If that step fails, sha1 stays
            // null and FakeUpdateCycle gets null.
            string target = Path.Combine(ModsDir, "SmokeMod_P.pak");
            string sha1 = null;
            await Soft("build", async () => { await scenario.BuildAndVerify(); sha1 = scenario.sha1; });
            string zoneCheats = Path.Combine(ModsDir, "ZoneCheatsSmoke_P.pak");
            await Soft("while the game runs Studio waits without blocking the editor", () => FakeGameRunning(target, zoneCheats));
            // The extra pak from the game-running step is removed here so that the My mods matrix
            // and the final ~mods invariant do not see it.
            if (File.Exists(zoneCheats))
                File.Delete(zoneCheats);
            await Matrix("12-my-mods");
            await Soft("did the game pick up the mod: the game log", FakeGameLog);
            await Soft("in-game check wizard", FakeCheckWizard);
            await Soft("update, rollback, remove, restore, delete", () => FakeUpdateCycle(target, sha1));
            await Soft("same-name file from someone else is refused (E12)", FakeSameNameRefused);
            await Soft("closing warns about a typed value and changes not in the game", steps.CheckClosing);
            await Soft("language and theme", steps.CheckLanguageAndTheme);
            await Soft("settings page", steps.CheckSettings);
            await Soft("editor home tiles and chips", FakeHomeTiles);
            await Soft("goal tiles on the editor home", FakeGoalTiles);
            await Soft("trader stock is a table", FakeTraderTable);
            await Soft("number hints on the card", FakeNumberHints);
            await Soft("relative input in a number box", FakeRelativeInput);
            await Soft("search by value and field", FakeSearchByValue);
            await Soft("all fields: find records with this value", FakeFindWithValue);
            await Soft("compare two records and make like", FakeCompare);
            await W2Flow();
            await R2Flow();
            await CreditsFlow();
            await StatsFlow();
            await R3Flow();
            // FakeStaleIndex receives the game root, and R3AfterUpdate must come right after it
            // because it works on the state that step leaves.
            await Soft("stale index after a game update", () => FakeStaleIndex(game));
            await R3AfterUpdate();
            await R4Flow();
            await R5Flow();
            await Soft("small windows keep the footer and texts", FakeSmallWindows);
            // This closing check runs outside Soft, so a failure here is not collected as a soft
            // step. An empty list allows no files beyond the ones that already existed when the
            // flow started.
            Begin("~mods invariant");
            ModsInvariant(new string[0]);
            Pass("only pre-existing foreign files remain");
        }

        // The goal box must leave room for at least one result row at the given window size.
        private async Task GoalFits(string query, int w, int h, string shot)
        {
            // The current size is saved so that the finally block can put the window back even
            // when a Check throws midway.
            int ow = width;
            int oh = height;
            width = w;
            height = h;
            try
            {
                await Resize(w, h);
                await Search(query, "KindAll");
                // Two idle waits come before any measurement, so the search results and goal box
                // have been laid out.
                await Idle();
                await Idle();
                DockPanel panel = ShellView.Find<DockPanel>(shell, "LeftPanel");
                ScrollViewer goals = ShellView.Find<ScrollViewer>(shell, "GoalScroll");
                ListBox results = Need<ListBox>("Results", null);
                Check(panel != null && goals != null, "left panel and goal box");
                // Without goals, the only rule is that the box is hidden. The return still runs
                // the finally block that restores the size.
                if (!vm.Editor.HasGoals)
                {
                    Check(!goals.IsVisible, "no goal box without goals for «" + query + "»");
                    return;
                }
                // The bottom edge of the goal box is taken in the left panel's coordinates. When
                // there are results, 52 px stay reserved for one result row, with 1 px of rounding
                // slack. For example, with a 600 px panel the bottom may reach 549.
                Point bottom = goals.TranslatePoint(new Point(0, goals.ActualHeight), panel);
                double room = vm.Editor.HasResults ? 52 : 0;
                Check(bottom.Y <= panel.ActualHeight - room + 1, "the goal box for «" + query + "» leaves room in the " + w + "x" + h + " panel: bottom " + Math.Round(bottom.Y) + " of " + Math.Round(panel.ActualHeight));
                Check(!vm.Editor.HasResults || results.ActualHeight >= 52, "at least one result row stays visible under the goals for «" + query + "»: " + Math.Round(results.ActualHeight) + " (goals " + Math.Round(goals.ActualHeight) + " of max " + Math.Round(goals.MaxHeight) + ", goals top " + Math.Round(goals.TranslatePoint(new Point(0, 0), panel).Y) + ", panel " + Math.Round(panel.ActualHeight) + ")");
                // When the content is taller than the box (ScrollableHeight above 0), the vertical
                // scrollbar must actually be shown.
                Check(goals.ScrollableHeight <= 0 || goals.ComputedVerticalScrollBarVisibility == Visibility.Visible, "a goal box taller than its room scrolls");
                // Reasons may show (not compact) only if the box then scrolls by at most 1 px.
                Check(vm.Editor.GoalsCompact || goals.ScrollableHeight <= 1, "the goal reasons for «" + query + "» at " + w + "x" + h + " show only when the box fits with them: compact " + vm.Editor.GoalsCompact + ", scrollable " + Math.Round(goals.ScrollableHeight) + ", height " + Math.Round(goals.ActualHeight) + " of max " + Math.Round(goals.MaxHeight) + ", tech " + vm.Editor.Technical);
                // This one query and size is pinned: at 1280x720 the carry goal must stay
                // non-compact with at least one reason shown.
                if (query == "переносна вага" && w == 1280 && h == 720)
                    Check(!vm.Editor.GoalsCompact && vm.Editor.Goals.Any(g => g.ShowSub), "at 1280x720 the carry goal keeps its reason: there is room for it");
                // Any text that Shots.Clipped reports inside the shell fails the check, and every
                // clipped text is listed in the message.
                List<string> clipped = Shots.Clipped(shell);
                Check(clipped.Count == 0, "clipped texts with the goals for «" + query + "» at " + w + "x" + h + ": " + string.Join(" | ", clipped.ToArray()));
                if (shot != null)
                    await Shot(shot, false);
            }
            finally
            {
                width = ow;
                height = oh;
                await Resize(ow, oh);
            }
        }

        // A game log as the game writes it, with or without the mount lines for the given pak.
        private static string SyntheticLog(DateTime startUtc, string pak, bool mounted)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            // The header line uses local time, while the bracketed stamps use UTC plus 4 seconds.
            // InvariantCulture keeps the separators the same on every machine.
            DateTime local = startUtc.ToLocalTime();
            string stamp = "[" + startUtc.AddSeconds(4).ToString("yyyy.MM.dd-HH.mm.ss", inv) + ":123][  0]";
            // Mod paks are logged relative to the game binary, so the mods path starts with three
            // "../" parts.
            const string mods = "../../../Stalker2/Content/Paks/~mods/";
            StringBuilder sb = new StringBuilder();
            sb.Append("Log file open, ").Append(local.ToString("MM/dd/yy HH:mm:ss", inv)).Append("\r\n");
            sb.Append("LogInit: Display: Running engine for game: Stalker2\r\n");
            sb.Append("LogConfig: No local boot hotfix file found at: [").Append(string.Join("/", new[] { "C:", "Users", "Smoke Tester", "AppData", "Local", "HotfixForNextBoot.txt" })).Append("]\r\n");
            sb.Append("LogWindows: Crash GUID UECC-Windows-0123456789ABCDEF\r\n");
            sb.Append(stamp).Append("LogPakFile: Display: Found Pak file ../../../Stalker2/Content/Paks/pakchunk0-Windows.pak attempting to mount.\r\n");
            // A mounted mod adds four lines: found, missing IoStore container, mounted, and
            // mounted-but-reported-failed. The .utoc name comes from swapping the extension, so
            // X_P.pak becomes X_P.utoc.
            if (mounted)
            {
                sb.Append(stamp).Append("LogPakFile: Display: Found Pak file ").Append(mods).Append(pak).Append(" attempting to mount.\r\n");
                sb.Append(stamp).Append("LogPakFile: Warning: IoStore container \"").Append(mods).Append(pak.Replace(".pak", ".utoc")).Append("\" not found\r\n");
                sb.Append(stamp).Append("LogPakFile: Display: Mounted Pak file '").Append(mods).Append(pak).Append("', mount point: '../../../'\r\n");
                sb.Append(stamp).Append("LogPakFile: Warning: Pak file '").Append(mods).Append(pak).Append("' has been mounted successfully but the mount operation will be reported as failed because of an IoStore failure\r\n");
            }
            // A foreign pak is logged as mounted in every log, whatever the value of mounted.
            sb.Append(stamp).Append("LogPakFile: Display: Mounted Pak file '").Append(mods).Append("SomeoneElse_P.pak', mount point: '../../../'\r\n");
            // The closing line is stamped three minutes after the start, in both the UTC and the
            // local form.
            sb.Append("[").Append(startUtc.AddMinutes(3).ToString("yyyy.MM.dd-HH.mm.ss", inv)).Append(":112][371]Log file closed, ").Append(local.AddMinutes(3).ToString("MM/dd/yy HH:mm:ss", inv)).Append("\r\n");
            return sb.ToString();
        }

        /// <summary>
        /// This is true when at least one log line contains every part, compared ordinally. With no
        /// parts it is true as soon as the log has any line, because All over an empty array is
        /// true.
        /// </summary>
        private bool LogHas(params string[] parts)
            => Log.Snapshot().Any(l => parts.All(p => l.IndexOf(p, StringComparison.Ordinal) >= 0));

        // Every entry of a pak as text, by its game path.
        private Dictionary<string, string> PakTexts(string pak)
        {
            // Keys are ordinal, so game paths that differ only in case stay separate. A repeated
            // game path keeps the text of its last entry.
            Dictionary<string, string> texts = new Dictionary<string, string>(StringComparer.Ordinal);
            using (PakFile file = PakFile.Open(pak))
            {
                foreach (PakEntry e in file.Entries)
                    texts[e.GamePath] = new UTF8Encoding(false).GetString(file.Read(e, null, true));
            }
            return texts;
        }

        /// <summary>
        /// All differences are collected before the single Check, so one failure lists every
        /// missing, changed and extra path, for example "x: missing A; extra B".
        /// </summary>
        private void SameTexts(Dictionary<string, string> want, Dictionary<string, string> got, string what)
        {
            List<string> diffs = new List<string>();
            foreach (KeyValuePair<string, string> w in want)
            {
                if (!got.TryGetValue(w.Key, out string text))
                    diffs.Add("missing " + w.Key);
                else if (text != w.Value)
                    diffs.Add("text differs in " + w.Key);
            }
            foreach (string key in got.Keys)
                if (!want.ContainsKey(key))
                    diffs.Add("extra " + key);
            Check(diffs.Count == 0, what + ": " + string.Join("; ", diffs.ToArray()));
        }

        /// <summary>
        /// This is null when no game is set.
        /// </summary>
        private string RealRoot() => vm.S.Game?.Root;

        // Name, size and write time of every file in a folder, sorted, to prove it untouched.
        private List<string> ListingOf(string dir)
        {
            // A folder that does not exist gives an empty list. Only files directly in the folder
            // are listed, not subfolders.
            List<string> list = new List<string>();
            if (Directory.Exists(dir))
            {
                foreach (string path in Directory.GetFiles(dir))
                {
                    FileInfo fi = new FileInfo(path);
                    list.Add(fi.Name + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks);
                }
            }
            // Sorting makes two listings comparable item by item whatever order GetFiles returns.
            list.Sort(StringComparer.Ordinal);
            return list;
        }

        // The smoke run against the real game data, installing into a synthetic fake game.
        private async Task RealFlow()
        {
            // The real flow reads real game data but needs a synthetic install root for anything
            // it installs.
            Check(a.InstallRoot != null && File.Exists(Path.Combine(a.InstallRoot, "ZMS_FAKE_GAME.txt")), "--smoke real needs --install-root pointing at a synthetic fake game");
            await FirstRun(null);
            SnapshotForeign();
            // The real game's mods folder is listed before any step, and RealFolderUntouched
            // compares it with the listing taken at the end.
            string realMods = GameWriteGate.ModsDir(RealRoot());
            List<string> realBefore = ListingOf(realMods);
            // The game's store, platform and build id are recorded with the run, with "-" when
            // there is no build id.
            extra["game"] = vm.S.Game.Store + " " + vm.S.Game.Platform + " build " + (vm.S.Game.SteamBuildId ?? "-");
            // sampleA is the field RealTextEqualsTests sets; sampleB comes from the step class.
            string sampleB = null;
            var steps = new Steps { smoke = this };
            await Soft("sample Run 1: Medkit weight (new mod)", RealMedkitWeight);
            await Soft("sample Run 1: Bread weight, parent only", RealBreadWeight);
            await Soft("sample Run 1: AKM-74S price and magazine", RealAkmPriceMagazine);
            await Matrix("21-card-weapon");
            await Scaled("21-card-weapon-uk-dark-150pct", 1.5, 1280, 720);
            await Scaled("21-card-weapon-uk-dark-960x560", 1, 960, 560);
            await Scaled("21-card-weapon-uk-dark-1092x576", 1, 1092, 576);
            await Soft("the card header folds into a bar while the fields scroll", RealHeaderFolds);
            await Soft("same-name copies get role labels", RealRoleLabels);
            await Soft("technical names on", RealTechnicalNames);
            await Soft("all fields of a real weapon", RealAllFields);
            await Soft("sample Run 1: SEVA radiation (nested field)", RealSevaRadiation);
            await Soft("sample Run 1: AKM-9B magazine (DLC1)", RealAkm9Magazine);
            await Shot("23-card-dlc1-uk-dark", false);
            await Soft("sample Run 1: Sidorovich F-1 stock", RealTraderStock);
            await Shot("24-card-trader-uk-dark", false);
            // The extra light shot is taken only when the open card has a table section. Otherwise
            // it is skipped silently.
            SectionVm table = vm.Editor.Card?.Sections.FirstOrDefault(x => x.IsTable);
            if (table != null)
            {
                vm.Editor.RequestScroll(table);
                await Idle();
                await ShotLight("24b-trader-stock", false);
            }
            await Soft("sample Run 1: text equals IN_GAME_TESTS", RealTextEqualsTests);
            await Soft("sample Run 1: install into the fake game", RealInstall);
            await Matrix("27-my-mods");
            await Soft("the game log and the in-game check on the real game data", RealGameLog);
            await Soft("compare and search by value on the real game", steps.MoreCompare);
            await MagazineFlow();
            await R2RealFlow();
            await R3RealFlow();
            await R4RealFlow();
            await R5RealFlow();
            await Soft("sample Run 1B: mirror-src placement", async () => { await steps.BuildProof(); sampleB = steps.sampleB; });
            await Soft("NPC card", steps.NpcContent);
            await Soft("goal search on the real game", RealGoalSearch);
            await Soft("settings page (real game)", RealSettings);
            await Soft("one exe: no decompressor step, no DLL buttons", RealOneExe);
            await Soft("real game folder untouched", () => RealFolderUntouched(realMods, realBefore));
            // Export runs only when an output folder was given and both sample runs got far enough
            // to set their values.
            if (a.SamplesOut != null && sampleA != null && sampleB != null)
            {
                Begin("export samples");
                ExportSamples(new[] { "ZmsSampleRun1", "ZmsSampleRun1B" });
                Pass(a.SamplesOut);
            }
        }

        private string ResearchDir()
        {
            // With a jail, "research" is placed beside the jail, so /w/jail gives /w/research.
            // Without one, it sits three folders above the exe folder.
            string jail = GameWriteGate.Jail();
            return Path.Combine(jail != null
                ? Path.GetDirectoryName(PathRules.Full(jail))
                : Path.GetFullPath(Path.Combine(DevConfig.ExeDir(), "..", "..", "..")), "research");
        }

        // Copies each sample's project, pak and build record out, with a SHA256SUMS list of the paks.
        private void ExportSamples(IEnumerable<string> names)
        {
            // Existing files of the same name in the output are overwritten, because each Copy
            // passes true.
            string outDir = Path.GetFullPath(a.SamplesOut);
            Directory.CreateDirectory(outDir);
            StringBuilder sums = new StringBuilder();
            foreach (string name in names)
            {
                string project = vm.S.ProjectPathFor(name);
                string build = Path.Combine(vm.S.BuildsDir, name);
                string dest = Path.Combine(outDir, name);
                Directory.CreateDirectory(dest);
                File.Copy(project, Path.Combine(dest, name + ".zmsproj"), true);
                File.Copy(Path.Combine(build, name + "_P.pak"), Path.Combine(dest, name + "_P.pak"), true);
                File.Copy(Path.Combine(build, "build.json"), Path.Combine(dest, "build.json"), true);
                // Each line is the hash, two spaces and the relative pak path, ended with a bare
                // "\n". The file is written as UTF-8 without a BOM.
                sums.Append(Sha(Path.Combine(dest, name + "_P.pak"))).Append("  ").Append(name).Append('/').Append(name).Append("_P.pak\n");
            }
            File.WriteAllText(Path.Combine(outDir, "SHA256SUMS"), sums.ToString(), new UTF8Encoding(false));
        }

        // A v1 project with the three Kora changes of a user's mod.
        private string KoraReplica(string modName, string title)
        {
            GameIndex index = vm.S.Index;
            // The project is only created in memory here. It reaches disk at the Save call below,
            // at the path the studio uses for this mod name.
            Project project = Project.Create(modName, title, "", "smoke");
            string path = vm.S.ProjectPathFor(modName);
            Record item = index.Get("base", "ItemPrototypes", "GunKora_HG");
            Record weapon = index.Get("base", "WeaponData/WeaponGeneralSetupPrototypes", "GunKora_HG");
            // Both records must be in the base layer of the index, or the check fails before any
            // edit is made.
            Check(item != null && weapon != null, "the Kora records are in the index");
            EditService.SetLiteral(project, index, item, new List<string> { "Cost" }, "item.cost", "6100.0", false, null);
            EditService.SetLiteral(project, index, weapon, new List<string> { "MaxAmmo" }, "weapon.magazine", "18", false, null);
            EditService.SetLiteral(project, index, weapon, new List<string> { "FireInterval" }, "weapon.rpm", "0.009983", false, null);
            project.Save(path);
            // The saved file is read back to prove it is format version 1 and holds exactly the
            // three edits made above.
            Check(Json.ReadFile(path).Long("formatVersion", 0) == 1 && project.Edits.Count == 3, "the replica of the user's mod is a v1 project with three changes");
            return path;
        }

        private async Task BuildAndClose()
        {
            // The mark is taken before Build, so a LastBuild left over from an earlier build does
            // not count as finished.
            BuildResultMark mark = MarkBuild();
            await Build();
            // The wait ends on either a build card dialog or a new LastBuild once the studio is
            // idle, with a 20 s limit. && binds tighter than ||, so a card alone is enough.
            await Wait(() => vm.Dialog is BuildCardVm || vm.LastBuild != null && !ReferenceEquals(vm.LastBuild, mark.Before) && !vm.IsBusy, 20000, "a finished build");
            if (vm.Dialog is BuildCardVm card)
            {
                // A result card must report success and is then closed, so the next step starts
                // with no dialog.
                Check(card.IsOk, "build ok");
                await Click("BuildClose", null);
            }
        }

        private async Task MagazineFlow()
        {
            // The four magazine steps run in this order and share the studio state that each one
            // leaves.
            await Soft("0.2.2 magazine rows: Kora, AKM-74S, M860", MagazineRows);
            await Soft("0.2.2 magazine notice: keep, then move from the card", MagazineNoticeKeep);
            await Soft("0.2.2 magazine notice: move from the notice", MagazineNoticeMove);
            await Soft("0.2.2 review: a named standard magazine, conflict reasons, a slow single-shot weapon", MagazineReview);
        }

        /// <summary>
        /// This is null whenever the open dialog is something other than the model sheet.
        /// </summary>
        private ModelSheetVm ModelSheet => vm.Dialog as ModelSheetVm;

        /// <summary>
        /// The models folder is three levels above the game root.
        /// </summary>
        private string ModelsDir()
            => Path.GetFullPath(Path.Combine(a.GameRoot, "..", "..", "..", "models"));

        private string SmokeTmp(string name)
        {
            // The folder is created on every call. The returned path is not created.
            string dir = Path.Combine(vm.S.Roots.DataRoot, "tmp", "smoke-model");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, name);
        }

        private async Task ModelNext()
        {
            // The model sheet must already be open, because its step is read before the click. The
            // wait expects the step number to grow by exactly one within 3 s.
            int step = ModelSheet.Step;
            await Click("ModelNext", null);
            await Wait(() => ModelSheet != null && ModelSheet.Step == step + 1, 3000, "model step " + (step + 1));
        }

        // A binary glTF holding only the given JSON chunk, padded with spaces to four bytes.
        private static byte[] GlbWith(string json)
        {
            // The JSON chunk length must be a multiple of four. For 10 bytes, pad is (4 - 2) % 4 =
            // 2, so the chunk length is 12 and the total is 20 + 12 = 32.
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            int pad = (4 - bytes.Length % 4) % 4;
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write(0x46546C67u);   // "glTF"
            // After the magic come the container version 2 and the total length: a 12-byte header
            // plus the 8-byte chunk header, hence 20, plus the padded chunk.
            w.Write(2u);
            w.Write((uint)(20 + bytes.Length + pad));
            w.Write((uint)(bytes.Length + pad));
            w.Write(0x4E4F534Au);   // "JSON"
            w.Write(bytes);
            // Spaces are used as padding, as the glTF format asks for JSON chunks.
            for (int i = 0; i < pad; i++)
                w.Write((byte)' ');
            w.Flush();
            return ms.ToArray();
        }

        private async Task ModelFlow()
        {
            string rifle = Path.Combine(ModelsDir(), "zms_test_rifle.glb");
            await Soft("model: open", () => ModelOpen(rifle));
            await Soft("model: file", () => ModelFile(rifle));
            await Soft("model: refusals", ModelRefusals);
            await Soft("model: fit", ModelFit);
            await Soft("model: parts", ModelParts);
            await Soft("model: materials", ModelMaterials);
            await Soft("model: icon", ModelIcon);
            await Soft("model: check and add", ModelCheckAndAdd);
            await Soft("model: build and install (fake)", ModelBuildInstall);
            // The exe bytes and hash are read once, before the exe steps, and are handed to those
            // steps. A missing exe gives null bytes.
            string exePath = Path.Combine(a.GameRoot, "Stalker2", "Binaries", "Win64", "Stalker2-Win64-Shipping.exe");
            byte[] exeBytes = File.Exists(exePath) ? File.ReadAllBytes(exePath) : null;
            string exeSha = vm.S.Game?.ExeSha256;
            await Soft("model: rebuild prompt", () => ModelRebuildPrompt(exePath, exeBytes, exeSha));
            await Soft("model: unknown exe", () => ModelUnknownExe(exePath, exeBytes, exeSha));
            await Soft("model: share", () => ModelShare(exeSha, exePath, exeBytes));
            await Soft("model: look-alike and receive", ModelLookAlike);
        }

        private OwnSheetVm OwnSheet => vm.Dialog as OwnSheetVm;

        // The matrix of a screen plus, with --shots, its small-window, 150 % text and high-contrast shots.
        private async Task OwnVariants(string name)
        {
            await Matrix(name);
            // Without a shots folder, only the matrix runs and the three extra variants are
            // skipped.
            if (ShotsDir == null)
                return;
            await Fit(name + "-uk-dark-960x560", 1, 960, 560);
            // The size after Fit is saved and restored after the 150 % shot, together with the
            // text scale going back to 1.
            int ow = width;
            int oh = height;
            try
            {
                TextScale.Apply(1.5);
                await Idle();
                await Shot(name + "-uk-dark-150", false);
            }
            finally
            {
                TextScale.Apply(1);
                width = ow;
                height = oh;
                await Resize(ow, oh);
            }
            // High contrast is forced, and then the theme is applied again and the view model
            // notified, so the shot uses the high-contrast look. The finally block undoes all
            // three steps.
            HcMode.Forced = true;
            Program.ApplyTheme(vm.S.Theme);
            vm.ContrastChanged();
            try
            {
                await Idle();
                await Shot(name + "-uk-hc", false);
            }
            finally
            {
                HcMode.Forced = false;
                Program.ApplyTheme(vm.S.Theme);
                vm.ContrastChanged();
                await Idle();
            }
        }

        private async Task OwnPickBase(string query, string key, string layer = "base")
        {
            Check(OwnSheet != null, "the own item sheet is open");
            // The picker is opened only if it is not already open, because clicking the change
            // button again might close it.
            if (!OwnSheet.Picking)
                await Click("OwnChangeBase", null);
            await Type("OwnBaseSearch", query, null);
            // A hit must match both key and layer, since the same key can exist in more than one
            // layer. The layer is "base" unless told otherwise.
            await Wait(() => OwnSheet.Hits.Any(h => h.R.Key == key && h.R.Layer == layer), 3000, "the base " + key + " in the list");
            await Click("OwnBaseHit", b => b.DataContext is OwnBaseHitVm hit && hit.R.Key == key && hit.R.Layer == layer);
            // The pick counts only once the draft's donor carries the wanted key. Otherwise the
            // wait fails after 3 s.
            await Wait(() => OwnSheet != null && OwnSheet.HasDonor && OwnSheet.Draft.Donor.Key == key, 3000, "the base " + key + " picked");
        }

        private async Task OwnNames(string uk, string en)
        {
            Check(OwnSheet.IsStep2, "the name step is shown");
            await Type("OwnNameUk", uk, null);
            // When en is null, only the Ukrainian name is typed and waited for.
            if (en != null)
                await Type("OwnNameEn", en, null);
            await Wait(() => OwnSheet.NameUk == uk && (en == null || OwnSheet.NameEn == en), 3000, "the names to apply");
        }

        private async Task OwnSet(string rec, string fieldId, string text)
        {
            Check(OwnSheet.IsStep3, "the numbers step is shown");
            // The input is found by its row's record and field id, so the same field on another
            // record is not touched.
            await Type("OwnInput", text, t => t.DataContext is OwnFieldRowVm row && row.Rec == rec && row.Def.Id == fieldId);
            // The wait passes only when that row is changed and has no problem. A refused value
            // therefore fails after 4 s instead of passing.
            await Wait(() => OwnSheet.Groups.SelectMany(g => g.Rows).Any(r => r.Rec == rec && r.Def.Id == fieldId && r.Changed && !r.HasProblem),
                4000, "the value " + fieldId + " = " + text + " to apply");
        }
    }
}
