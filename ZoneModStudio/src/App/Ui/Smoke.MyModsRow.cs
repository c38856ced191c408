/*
 * Drives the installed SmokeMod pak's row in My Mods through its whole life: an edit that leaves
 * the game copy out of date, a build, update, rollback, a removal blocked by a held file, removal
 * to the bin, a log check, restore and a final purge. Each step acts through a click or ModAction,
 * then checks view-model state, the pak's SHA on disk and the app log. Steps depend on order: the
 * first hash is what rollback must bring back, and restore and purge need the mod in the bin.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Threading;
using ZoneModStudio.Core.Build;
using ZoneModStudio.App.Vm;

namespace ZoneModStudio.App.Ui;

public sealed partial class Smoke
{
    async Task MyModsRow()
    {
        var target = Path.Combine(ModsDir, "SmokeMod_P.pak");
        // Baseline hash of the installed pak; update must change it and rollback must reproduce
        // it.
        var sha1 = Sha(target);
        await GoEditor();
        Check(vm.ProjectInstalled && !vm.ProjectOutdatedInGame, "installed mod matches the project");

        await SetField("weapon.magazine", "50");
        Check(vm.ProjectOutdatedInGame && vm.Editor.HasInstalledOld &&
              vm.InstallLabel == Loc.Get("ui.act.updateingame"),
            "the editor says the game has an old version");
        Check(vm.Status == Loc.Get("ui.status.savedold"),
            "status says the game still has the old version: " + vm.Status);
        Check(vm.SavedOld is not null, "the bottom bar says the game has an older version");

        var mark = MarkBuild();
        await Build();
        await WaitBuilt(mark);

        await GoMods();
        Check(ModRow("SmokeMod").St.State == "newer",
            "newer build detected: " + ModRow("SmokeMod").St.State);
        // The predicate waits until the row reports "installed" again, and only then is the pak
        // rehashed.
        await ModAction("ModUpdate", "SmokeMod", r => r is not null && r.St.State == "installed", "update");
        var afterUpdate = Sha(target);
        Check(afterUpdate != sha1, "update replaced the pak");

        // After the rollback the row is expected to show the previous pak back in the mods folder.
        await ModAction("ModRollback", "SmokeMod", r => r is not null && r.St.State != "binned" &&
            File.Exists(target) && Sha(target) == sha1, "rollback");
        // FileShare.Read keeps the pak open for this block, so removal meets a file in use and
        // must raise the E25 card rather than queue for the game; the dialog is cleared before the
        // handle is released.
        using (var held = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            await Click("ModRemove:SmokeMod");
            await Wait(() => vm.Dialog is ErrorVm x && x.Code == "E25", 10000, "the file-in-use card");
            Check(!vm.HasQueued && !vm.Banners.Any(b => b.Id == "queued") &&
                  File.Exists(target),
                "a mod file held by another program is an error card, not an endless wait for the game");
            Check(LogHas("a file is in use by another program"), "the locked file is logged");
            await Shot("13b-file-in-use-uk-dark");
            vm.Dialog = null;
        }

        await ModAction("ModRemove", "SmokeMod", r => r is not null && r.St.State == "binned", "remove to bin");
        Check(!File.Exists(target), "pak removed from ~mods");

        var log = Path.Combine(vm.S.GameLogDir, "Stalker2.log");
        Directory.CreateDirectory(vm.S.GameLogDir);
        // The session is stamped two minutes ahead so it falls after the removal to the bin, and
        // the log is written as UTF-8 without a byte-order mark.
        File.WriteAllText(log, SyntheticLog(DateTime.UtcNow.AddMinutes(2), "SmokeMod_P.pak", true), new UTF8Encoding(false));
        vm.OpenLogCheck("SmokeMod");
        await Idle();
        var lc = vm.Dialog as LogCheckVm;
        Check(lc is not null && lc.State == "removed" && lc.Lines[0].Tone == "info" &&
              !lc.Lines.Any(l => l.Tone == "bad") &&
              !lc.Lines.Any(l => l.Text == Loc.Get("logcheck.wasingame")),
            "a session after the mod went to the bin says it ran without the mod: " +
            (lc?.State ?? "-"));
        await Shot("36e-logcheck-binned-uk-dark");
        await Click("LogClose");
        // The synthetic log is deleted so later log checks don't see this session.
        File.Delete(log);

        Check(LogHas("removed SmokeMod_P.pak from ", "~mods", "sha256 ") &&
              LogHas("updated SmokeMod_P.pak into ") && LogHas("rolled-back SmokeMod_P.pak"),
            "update, rollback and remove are logged with the mods folder and SHA-256");
        await ShotLight("13-my-mods-bin");

        await ModAction("ModRestore", "SmokeMod", r => r is not null && r.St.State != "binned", "restore");
        Check(File.Exists(target), "pak restored");

        await ModAction("ModRemove", "SmokeMod", r => r is not null && r.St.State == "binned", "remove again");
        await ModAction("ModPurge", "SmokeMod", r => r is null, "delete for good");
        // An empty list means no pak is expected left in the mods folder.
        ModsInvariant(new string[0]);
    }
}
