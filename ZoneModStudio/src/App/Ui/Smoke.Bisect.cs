using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Edit;

namespace ZoneModStudio.App.Ui
{
    /// <summary>Bisect: the wizard's own button, one round done for real (the edits are actually off),
    /// resume from the banner, the culprit found and everything restored.</summary>
    public sealed partial class Smoke
    {
        async Task R2FaultyChange()
        {
            Check(r2Path != null, "the R2 mod exists");
            // Reopen only when another project is loaded; the disabled edits and the bisect file
            // checked below belong to r2Path.
            if (vm.S.Project == null || vm.S.Project.FilePath != r2Path) vm.Editor.OpenProjectFile(r2Path);
            var logPath = Path.Combine(vm.S.GameLogDir, "Stalker2.log");
            // Without an old log the wizard sees no game start, so the check after round 1 can
            // always expect StartedAfter false.
            if (File.Exists(logPath)) File.Delete(logPath);
            vm.S.Settings.Data.Remove("gameStartSeenUtc");                       // no evidence — the button is shown
            await GoEditor();

            await ClickMenu(Need<Button>("MoreButton"), "BisectButton");        // the wizard's own button, in the wizard's own menu
            await Wait(() => vm.Dialog is BisectVm, 3000, "bisect start sheet");
            await EnShot("75-bisect-start");                                    // ENGLISH in the en pass
            await Type("BisectNote", "гра падає на завантаженні");
            await ShotLight("75-bisect-start");
            await SmallCheck("the bisect start sheet");
            await Click("BisectGo");
            await Wait(() => vm.Bisect != null && vm.Dialog is BisectVm r0 && r0.IsRound && !vm.IsBusy, 30000, "round 0");
            Check(vm.Bisect!.Phase == "round0", "round 0 first");
            await Click("BisectGone");                                          // round 0 does not fail: we know "on" exactly
            await Wait(() => vm.Dialog is BisectVm b && b.IsRound && !b.RoundZeroNow && !vm.IsBusy, 30000, "round 1");

            var bb = (BisectVm)vm.Dialog!;
            Check(!bb.StartedAfter && bb.StartedKind == Core.Present.StatusKind.Caution,
                "no game start after this round");
            Check(vm.S.Project.Disabled.Any(e => Switches.ReasonOf(e) == "bisect"),
                "edits are off with the reason bisect");
            await ShotLight("75b-bisect-round");

            // the wizard is closed (as a user would do) — the banner must bring it back
            vm.Dialog = null; vm.UpdateBanners();
            // Let the UI settle so the banners are rendered before they are checked and shot.
            await Idle();
            Check(vm.Banners.Any(x => x.Id == "bisect"), "the resume banner");
            await Shot("75d-bisect-resume-uk-dark");
            await Click("BannerBisectResume");
            await Wait(() => vm.Dialog is BisectVm, 3000, "bisect again");

            // the rest of the way: each answer depends on whether the culprit's key is off
            for (int i = 0; i < 8 && vm.Bisect != null && !vm.Bisect.Finished; i++)
            {
                // the answer that this time takes the culprit off (the only key of the mod is it)
                bool withCulprit = vm.Bisect.OffKeys().Any(k => k.Contains("FakeRifle_Player") && k.Contains("BaseDamage"));
                // Answer "gone" only when the culprit key is among those switched off this round,
                // "stays" otherwise.
                await Click(withCulprit ? "BisectGone" : "BisectStays");
                await Wait(() => !vm.IsBusy && vm.Dialog is BisectVm, 30000, "next round");
            }

            // Reached when the wizard finishes or after eight answers, so a bisect that never
            // finishes fails here instead of hanging.
            Check(vm.Bisect != null && vm.Bisect.Phase == "found", "found: " + (vm.Bisect == null ? "-" : vm.Bisect.Phase));
            Check(((BisectVm)vm.Dialog!).CulpritText.Contains("Шкода") || ((BisectVm)vm.Dialog!).CulpritText.Contains("Фейкова"),
                "the culprit is named: " + ((BisectVm)vm.Dialog!).CulpritText);
            await ShotLight("75c-bisect-found");
            await Click("BisectRestore");
            // Only edits disabled with the reason bisect must be back on; edits off for other
            // reasons are not checked.
            Check(vm.Bisect == null && !vm.S.Project.Disabled.Any(e => Switches.ReasonOf(e) == "bisect"),
                "everything is back");
            Check(!File.Exists(Core.Edit.Bisect.FileFor(r2Path!)), "bisect.json is gone");
        }

        async Task R2CleanUp()
        {
            // This also runs after an R2FaultyChange that stopped midway, so a bisect left open there
            // is ended before the mod list is touched.
            if (vm.Bisect != null) vm.BisectFinish(false);       // shared state between the two smokes
            vm.Dialog = null;
            await GoMods();
            var r2 = ModRow("R2Mod");          // by its FILE, not by its name — one cannot change with the changelog
            if (r2 == null || r2.St.State == "binned") return;   // an older repo copy: there is no binned mod
            // Success means the row is gone or marked binned.
            await ModAction("ModRemove", "R2Mod", r => r == null || r.St.State == "binned", "R2Mod removed");
        }
    }
}
