/*
 * These smoke steps drive the running Studio through its view model and named controls, asserting
 * with Check and Wait and saving screenshots along the way. They cover a game exe that changed
 * after indexing, layout at small window sizes, typing a value equal to the game's own, and
 * leaving the window while a typed value waits without a mod. The steps share vm, the shell
 * element and the width and height fields, which BuildSmallWindow changes and then restores.
 * BuildStale requires a game root marked as fake, and BuildSameAsGame requires that no project
 * exists yet.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using ZoneModStudio.App.Vm;

namespace ZoneModStudio.App.Ui {
    public sealed partial class Smoke {
        async Task BuildStale() {
            var exe = Path.Combine(a.GameRoot, "Stalker2", "Binaries", "Win64", "Stalker2-Win64-Shipping.exe");
            // The marker file and the exe must both exist before the exe is appended to.
            Check(File.Exists(Path.Combine(a.GameRoot, "ZMS_FAKE_GAME.txt")) && File.Exists(exe), "fake game exe");
            // Appending text changes the exe's content, and Settings should detect this as a
            // changed game and raise the "stale" banner.
            File.AppendAllText(exe, "patched by the smoke test\n");
            // Going to the editor and then to Settings makes Settings re-check the game on
            // arrival.
            await Choose("NavEditor");
            await Choose("NavSettings");
            await Wait(() => vm.Banners.Any(b => b.Id == "stale"), 10000, "stale-index banner after Settings re-checks the game");
            await ShotLight("17-stale-banner");
            await Click("BannerReindex");
            // Re-indexing can be slow, so this waits up to 60 s for an IndexVm page that reports
            // IsDone.
            await Wait(() => vm.Page is IndexVm i && i.IsDone, 60000, "re-index");
            await Click("IndexOpen");
            await Wait(() => vm.Page is EditorVm, 3000, "editor");
            // Both the S.Stale flag and the banner must be cleared by the re-index.
            Check(!vm.S.Stale && !vm.Banners.Any(b => b.Id == "stale"), "banner gone after re-index");
        }

        async Task BuildSmallWindow() {
            // small windows: the Install button stays in view and no text is clipped
            await GoEditor();
            var small = new[] { new[] { 1280, 650 }, new[] { 960, 560 } };
            foreach (var sz in small) {
                // The clipped texts are collected at the small size, but their check runs only
                // after the size is restored, so that failure leaves the window at its earlier
                // size.
                int saveW = width, saveH = height;
                width = sz[0]; height = sz[1];
                await Resize(width, height);
                var inst = Need<Button>("InstallButton");
                // The button's bottom-right corner in shell coordinates must lie inside the
                // window, with 1 px of slack; at 960x560 that means X ≤ 961 and Y ≤ 561.
                var p = inst.TranslatePoint(new Point(inst.ActualWidth, inst.ActualHeight), shell);
                Check(p.X <= width + 1 && p.Y <= height + 1, $"Install button inside {width}x{height}: {p}");
                var clip = Shots.Clipped(shell);
                // The screenshot is taken only when ShotsDir is set.
                if (ShotsDir != null) await Shot($"18-small-window-{width}x{height}-uk-dark", false);
                width = saveW; height = saveH;
                await Resize(width, height);
                Check(clip.Count == 0, $"clipped texts at {sz[0]}x{sz[1]}: {String.Join(" | ", clip.ToArray())}");
            }
            // the goal search over the editor fits at small and regular sizes
            vm.Editor.CloseCard();
            await GoalFits("вага", 960, 560, "18c-goal-search-960x560-uk-dark");
            await GoalFits("переносна вага", 960, 560, null);
            await GoalFits("мутант", 960, 560, null);
            await GoalFits("вага", 1280, 720, null);
            await GoalFits("фейков", 960, 560, null);
            // Clearing the query leaves later steps with an unfiltered editor.
            vm.Editor.Query = "";
            await Idle();
        }

        async Task BuildSameAsGame() {
            // a game's own value in a field creates no mod and writes no project file
            Check(vm.S.Project == null && vm.BottomNote == Loc.Get("ui.bottom.empty.nomod"), $"without a mod the bottom bar says how to start: {vm.BottomNote}");
            Check(!vm.InstallCmd.CanExecute(null), "Install is off with no changes");
            var mag = Row("weapon.magazine");
            // "30,0" is written with a decimal comma and should match the game's value of 30.
            await Type("FieldInput", "30,0", t => !t.IsEnabled);
            Check(mag.Preview == Loc.Get("ui.field.sameasgame.preview"), $"the preview says the value is the game's own: {mag.Preview}");
            await Click("FieldApply", b => b.IsEnabled);
            await Idle();
            Check(!(vm.Dialog is NewProjectVm) && vm.S.Project == null, "no name dialog and no mod for the game's own value");
            Check(mag.HasNote && mag.Note == Loc.Get("ui.field.sameasgame"), $"the field says same as in the game: {mag.Note}");
            // The status line carries the same-as-game text, and no toast may repeat it.
            Check(!vm.Toasts.Any(t => t.TextKey == "ui.status.sameasgame") && vm.Status == Loc.Get("ui.field.sameasgame"), "no second text in a toast next to the field note");
            // This passes when the projects folder is missing or has no .zmsproj file at any
            // depth.
            Check(!Directory.Exists(vm.S.ProjectsDir) || Directory.GetFiles(vm.S.ProjectsDir, "*.zmsproj", SearchOption.AllDirectories).Length == 0, "no project file was written");
            Check(LogHas("same as the game value 30; no mod was created"), "the same-as-game edit is logged");
            // scroll to the field through the editor's navigation
            vm.Editor.RequestScroll(mag);
            await Idle();
            await Shot("05a-same-as-game-uk-dark", true);
        }

        async Task BuildLeaveAndReturn() {
            // leave the window while a value waits without a mod: nothing is
            // asked, the value stays, and coming back points to it
            var mag = Row("weapon.magazine");
            await Type("FieldInput", "45", t => t.Text == "45");
            // A typed but unapplied value counts as pending, and the bottom bar shows it with the
            // caution tone.
            Check(vm.PendingCount == 1 && vm.BottomNote == Loc.F("ui.bottom.pending", Fmt.CountOf(1, "ui.forms.value")) && vm.BottomTone == "caution",
                $"the bottom bar says 1 value is not applied: {vm.BottomNote}");
            Check(vm.InstallCmd.CanExecute(null), "Install stays on for a typed value");
            // Calling these handlers directly stands in for the window losing and regaining focus.
            vm.WindowDeactivated();
            await Idle();
            Check(vm.Dialog == null && mag.Dirty && vm.S.Project == null, "leaving the window asks nothing and keeps the value without a mod");
            Check(LogHas("no mod yet; the value waits"), "the waiting value is logged");
            vm.WindowActivated();
            await Idle();
            Check(vm.Dialog == null && mag.Dirty && LogHas("window back; Studio points to the waiting value"),
                "coming back points to the waiting value and asks nothing without a mod");
            vm.Editor.RequestScroll(mag);
            await Idle();
            Check(mag.Dirty && mag.Input == "45", "scrolling to the field keeps the typed value");
            await Shot("05d-pending-value-uk-dark");
            // Revert is the Esc path, and it should drop the pending count back to zero.
            mag.Revert();
            Check(vm.PendingCount == 0 && vm.BottomNote == Loc.Get("ui.bottom.empty.nomod"), "Esc drops the typed value");
        }
    }
}
