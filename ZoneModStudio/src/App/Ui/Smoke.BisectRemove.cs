/*
 * Runs the bisect workflow end to end as a UI smoke run on the R2 mod project, then removes that
 * mod. Bisect opens the project, clears the game log and its stored start time, and starts a
 * bisect from the editor menu. It answers round 0, checks round 1 and the resume banner, then
 * answers each round by whether the FakeRifle_Player BaseDamage edit is off until the culprit is
 * found and restored. RemoveProof ends any running bisect before removing the mod.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Present;

namespace ZoneModStudio.App.Ui;

public sealed partial class Smoke
{
    async Task Bisect()
    {
        Check(r2Path != null, "the R2 mod exists");
        if (vm.S.Project is null || vm.S.Project.FilePath != r2Path)
            vm.Editor.OpenProjectFile(r2Path!);

        // start from a clean game log, so a game start is seen afresh
        var game = Path.Combine(vm.S.GameLogDir, "Stalker2.log");
        if (File.Exists(game)) File.Delete(game);
        // Dropping the stored start time along with the log means the round-1 check cannot see an
        // earlier game start.
        vm.S.Settings.Data.Remove("gameStartSeenUtc");

        await GoEditor();
        await ClickMenu(Need<Button>("MoreButton"), "BisectButton");   // opens the bisect start sheet
        await Wait(() => vm.Dialog is BisectVm, 3000, "bisect start sheet");
        await EnShot("75-bisect-start");
        await Type("BisectNote", "гра падає на завантаженні");
        await ShotLight("75-bisect-start");
        await SmallCheck("the bisect start sheet");
        await Click("BisectGo");
        await Wait(() => vm.Bisect is { } b && vm.Dialog is BisectVm bb
            && bb.IsRound && !vm.IsBusy, 30000, "round 0");
        Check(vm.Bisect!.Phase == "round0", "round 0 first");

        await Click("BisectGone");                        // the problem was gone in round 0
        await Wait(() => vm.Dialog is BisectVm x && x.IsRound
            && !x.RoundZeroNow && !vm.IsBusy, 30000, "round 1");
        var r1 = (BisectVm)vm.Dialog!;
        // With the log deleted, no start is detected after the round, so the status is Caution
        // rather than a confirmed start.
        Check(!r1.StartedAfter && r1.StartedKind == StatusKind.Caution,
            "no game start after this round");
        Check(vm.S.Project!.Disabled.Any(e => Switches.ReasonOf(e) == "bisect"),
            "edits are off with the reason bisect");
        await ShotLight("75b-bisect-round");
        // close the dialog, so the resume banner shows
        vm.Dialog = null;
        vm.UpdateBanners();
        await Idle();
        Check(vm.Banners.Any(x => x.Id == "bisect"), "the resume banner");
        await Shot("75d-bisect-resume-uk-dark");          // the resume banner
        await Click("BannerBisectResume");
        await Wait(() => vm.Dialog is BisectVm, 3000, "bisect again");

        // finds the guilty one, and clicks "gone" or "still there" by the right
        // mod, NEVER by how many are left, so a later change of list is true too
        for (var i = 0; i < 8 && vm.Bisect is { } b && !b.Finished; i++)
        {
            // The loop stops after at most 8 rounds. Answering "gone" exactly when the damage edit
            // is off steers each halving toward that edit.
            var off = vm.Bisect.OffKeys().Any(k => k.Contains("FakeRifle_Player") && k.Contains("BaseDamage"));
            await Click(off ? "BisectGone" : "BisectStays");
            await Wait(() => !vm.IsBusy && vm.Dialog is BisectVm, 30000, "next round");
        }

        Check(vm.Bisect is { Phase: "found" }, $"found: {(vm.Bisect is null ? "-" : vm.Bisect.Phase)}");
        // Either word matching is enough, because the culprit text may name the edit or its mod.
        Check(((BisectVm)vm.Dialog!).CulpritText.Contains("Шкода")
            || ((BisectVm)vm.Dialog!).CulpritText.Contains("Фейкова"),
            $"the culprit is named: {((BisectVm)vm.Dialog!).CulpritText}");
        await ShotLight("75c-bisect-found");
        await Click("BisectRestore");
        // Restoring must clear the bisect state and re-enable every edit it disabled.
        Check(vm.Bisect is null && !vm.S.Project!.Disabled.Any(e => Switches.ReasonOf(e) == "bisect"),
            "everything is back");
        Check(!File.Exists(ZoneModStudio.Core.Edit.Bisect.FileFor(r2Path!)), "bisect.json is gone");
    }

    async Task RemoveProof()
    {
        if (vm.Bisect is not null) vm.BisectFinish(false);   // a running bisect leaves edits disabled
        vm.Dialog = null;
        await GoMods();
        var row = ModRow("R2Mod");
        // Removal runs only if the row exists and is not already binned. The wait accepts either a
        // vanished row or a binned one.
        if (row is not null && row.St.State != "binned")
            await ModAction("ModRemove", "R2Mod", r => r is null || r.St.State == "binned",
                "R2Mod removed");
    }

}
