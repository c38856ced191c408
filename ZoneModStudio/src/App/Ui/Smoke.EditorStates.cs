/*
 * Smoke-test scenarios that drive the app's view model and named controls against a fake game
 * folder, checking results with Check and saving screenshots along the way. The scenarios share
 * the vm, shell, width and height state and the Choose, Click, Type, Wait and Shot helpers.
 * FakeStaleIndex changes the game in place and follows the stale-index banner through a re-index.
 * FakeSmallWindows shrinks the window and checks the layout at each size. FakeGameValue and
 * FakeTypedWaits both expect that no mod project exists yet: one enters the game's own magazine
 * value, the other leaves a typed value unapplied.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using ZoneModStudio.App.Vm;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        async Task FakeStaleIndex(string game)
        {
            string exe = Path.Combine(game, "Stalker2", "Binaries", "Win64",
                "Stalker2-Win64-Shipping.exe");
            // The marker file guards against changing a real game install.
            Check(File.Exists(Path.Combine(game, "ZMS_FAKE_GAME.txt"))
                && File.Exists(exe), "fake game exe");
            // A game update: the exe and data change in place.
            R4GameUpdate(game);
            // Appending a line changes the exe's content, so it no longer matches what was
            // indexed.
            File.AppendAllText(exe, "patched by the smoke test\n");

            await Choose("NavEditor");
            // Going through Editor and then Settings is what makes the app re-check the game and
            // raise the "stale" banner.
            await Choose("NavSettings");
            await Wait(() => vm.Banners.Any(b => b.Id == "stale"),
                10000, "stale-index banner after Settings re-checks the game");
            await ShotLight("17-stale-banner", false);
            await Click("BannerReindex");
            // Re-indexing can be slow, so this wait allows 60 seconds, against 3 seconds for
            // opening the editor.
            await Wait(() => vm.Page is IndexVm i && i.IsDone,
                60000, "re-index");
            await Click("IndexOpen");
            await Wait(() => vm.Page is EditorVm, 3000, "editor");
            // Both the stale flag and its banner must clear.
            Check(!vm.S.Stale && !vm.Banners.Any(b => b.Id == "stale"),
                "banner gone after re-index");
        }

        async Task FakeSmallWindows()
        {
            await GoEditor();
            int[][] sizes = new[] { new[] { 1280, 650 }, new[] { 960, 560 } };
            for (int i = 0; i < sizes.Length; i++)
            {
                int[] size = sizes[i];
                // The width and height fields are saved here and restored after each size, so
                // later steps and scenarios see the original window size.
                int w = width, h = height;
                width = size[0];
                height = size[1];
                await Resize(width, height);
                Button install = Need<Button>("InstallButton");
                Point br = install.TranslatePoint(
                    new Point(install.ActualWidth, install.ActualHeight), shell);
                // One pixel of slack is allowed. At 960x560, for example, the button's
                // bottom-right corner must lie within 961,561 in shell coordinates.
                Check(br.X <= width + 1 && br.Y <= height + 1,
                    "Install button inside " + width + "x" + height + ": " + br);
                // Clipped texts are collected while the window is small, but they are only checked
                // after it is restored.
                List<string> clipped = Shots.Clipped(shell);
                if (ShotsDir != null)
                    await Shot("18-small-window-" + width + "x" + height + "-uk-dark",
                        false);
                width = w;
                height = h;
                await Resize(w, h);
                Check(clipped.Count == 0, "clipped texts at "
                    + size[0] + "x" + size[1] + ": " + string.Join(" | ", clipped));
            }
            vm.Editor.CloseCard();
            // Goal search is checked at small and normal sizes with several queries. Only the
            // first call names a screenshot; the others pass null.
            await GoalFits("вага", 960, 560, "18c-goal-search-960x560-uk-dark");
            await GoalFits("переносна вага", 960, 560, null);
            await GoalFits("мутант", 960, 560, null);
            await GoalFits("вага", 1280, 720, null);
            await GoalFits("фейков", 960, 560, null);
            // Clearing the query leaves the editor unfiltered for the next scenario.
            vm.Editor.Query = "";
            await Idle();
        }

        async Task FakeGameValue()
        {
            Check(vm.S.Project == null && vm.BottomNote == Loc.Get("ui.bottom.empty.nomod"),
                "without a mod the bottom bar says how to start: " + vm.BottomNote);
            Check(!vm.InstallCmd.CanExecute(null), "Install is off with no changes");
            var mag = Row("weapon.magazine");
            // Typing "30,0" is expected to normalise to "30", which equals the game value.
            await Type("FieldInput", "30,0", _ => mag.Input == "30");
            Check(mag.Preview == Loc.Get("ui.field.sameasgame.preview"),
                "the preview says the value is the game's own: " + mag.Preview);
            // The click waits until applying has cleared the row's Dirty flag.
            await Click("FieldApply", _ => !mag.Dirty);
            await Idle();
            Check(!(vm.Dialog is NewProjectVm) && vm.S.Project == null,
                "no name dialog and no mod for the game's own value");
            Check(mag.HasNote && mag.Note == Loc.Get("ui.field.sameasgame"),
                "the field says same as in the game: " + mag.Note);
            Check(!vm.Toasts.Any(t => t.TextKey == "ui.status.sameasgame")
                && vm.Status == Loc.Get("ui.field.sameasgame"),
                "no second text in a toast next to the field note");
            // Passes if the projects folder is missing or holds no .zmsproj file at any depth.
            Check(!Directory.Exists(vm.S.ProjectsDir)
                || Directory.GetFiles(vm.S.ProjectsDir, "*.zmsproj",
                    SearchOption.AllDirectories).Length == 0,
                "no project file was written");
            Check(LogHas("same as the game value 30; no mod was created"),
                "the same-as-game edit is logged");
            vm.Editor.RequestScroll(mag);
            await Idle();
            await Shot("05a-same-as-game-uk-dark", true);
        }

        async Task FakeTypedWaits()
        {
            var mag = Row("weapon.magazine");
            // 45 differs from the game's 30, so the row stays dirty and counts as one pending
            // value.
            await Type("FieldInput", "45", _ => mag.Dirty);
            Check(vm.PendingCount == 1
                && vm.BottomNote == Loc.F("ui.bottom.pending", Fmt.CountOf(1, "ui.forms.value"))
                && vm.BottomTone == "caution",
                "the bottom bar says 1 value is not applied: " + vm.BottomNote);
            Check(vm.InstallCmd.CanExecute(null), "Install stays on for a typed value");
            // Deactivating and reactivating the window simulates the user leaving and coming back.
            vm.WindowDeactivated();
            await Idle();
            Check(vm.Dialog == null && mag.Dirty && vm.S.Project == null,
                "leaving the window asks nothing and keeps the value without a mod");
            Check(LogHas("no mod yet; the value waits"),
                "the waiting value is logged");
            vm.WindowActivated();
            await Idle();
            Check(vm.Dialog == null && mag.Dirty && LogHas("window back; Studio points to the waiting value"),
                "coming back points to the waiting value and asks nothing without a mod");
            vm.Editor.RequestScroll(mag);
            await Idle();
            Check(mag.Dirty && mag.Input == "45",
                "scrolling to the field keeps the typed value");
            await Shot("05d-pending-value-uk-dark", false);
            // Reverting drops the typed value, so the pending count returns to zero and the empty
            // no-mod note comes back.
            mag.Revert();
            Check(vm.PendingCount == 0 && vm.BottomNote == Loc.Get("ui.bottom.empty.nomod"),
                "Esc drops the typed value");
        }
    }
}
