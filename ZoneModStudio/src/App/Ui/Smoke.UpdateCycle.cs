using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ZoneModStudio.App.Vm;

namespace ZoneModStudio.App.Ui
{
    /// <summary>
    /// UI smoke test: real widget clicks only.
    /// </summary>
    public sealed partial class Smoke
    {
        /// <summary>
        /// The steps depend on each other: rollback needs the backup the update made, and restore
        /// needs the mod in the bin.
        /// </summary>
        private async Task FakeUpdateCycle(string target, string sha1)
        {
            await GoEditor();
            Check(vm.ProjectInstalled && !vm.ProjectOutdatedInGame, "installed mod matches the project");
            // Change a value, so the project and the mod in the game no longer match: the editor says
            // it has an old version only then.
            await SetField("weapon.magazine", "50");
            Check(vm.ProjectOutdatedInGame && vm.Editor.HasInstalledOld
                && vm.InstallLabel == Loc.Get("ui.act.updateingame"),
                "the editor says the game has an old version");
            Check(vm.Status == Loc.Get("ui.status.savedold"), "status says the game still has the old version: " + vm.Status);
            Check(vm.SavedOld != null, "the bottom bar says the game has an older version");
            // Take the mark before building, so WaitBuilt waits for this build and not for an
            // earlier one.
            var markOne = MarkBuild();
            await Build();
            await WaitBuilt(markOne);
            await GoMods();
            Check(ModRow("SmokeMod").St.State == "newer", "newer build detected: " + ModRow("SmokeMod").St.State);
            // An update replaces the pak and backs the old one up.
            await ModAction("ModUpdate", "SmokeMod", r => r != null && r.St.State == "installed", "update");
            // sha1 is the pak's hash before the update, so a matching hash here means the pak was
            // not replaced.
            var updatedSha = Sha(target);
            Check(updatedSha != sha1, "update replaced the pak");
            // A rollback restores the backup just taken, so the mod is back on its previous pak and
            // the row reads "newer": the newer build is still there.
            await ModAction("ModRollback", "SmokeMod", r => r != null && r.St.State == "newer", "rollback");
            // A mod file another program holds is reported with an error card, not waited on for good;
            // the mod stays installed.
            using (var holder = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                await Click("ModRemove:SmokeMod");
                await Wait(() => vm.Dialog is RemoveSheetVm, 3000, "the remove sheet");
                await Click("RemoveYes");
                await Wait(() => vm.Dialog is ErrorVm e && e.Code == "E25", 10000, "the file-in-use card");
                Check(!vm.HasQueued && !vm.Banners.Any(b => b.Id == "queued") && File.Exists(target),
                    "a mod file held by another program is an error card, not an endless wait for the game");
                Check(LogHas("a file is in use by another program"), "the locked file is logged");
                await Shot("13b-file-in-use-uk-dark");
                // Close the error card here so the next action starts with no dialog open.
                vm.Dialog = null;
            }
            // The holding stream is closed by now, so this remove has to succeed and the pak
            // leaves ~mods.
            await ModAction("ModRemove", "SmokeMod", r => r != null && r.St.State == "binned", "remove to bin");
            Check(!File.Exists(target), "pak removed from ~mods");
            // A session after the mod went to the bin must not call it "ran without the mod": only one
            // that put its loading lines in the log can know that.
            var pre = Path.Combine(vm.S.GameLogDir, "Stalker2.log");
            Directory.CreateDirectory(vm.S.GameLogDir);
            // The session time is two minutes ahead, so this session counts as later than the move
            // to the bin.
            File.WriteAllText(pre, SyntheticLog(DateTime.UtcNow.AddMinutes(2), "SmokeMod_P.pak", false),
                new UTF8Encoding(false));
            await vm.OpenLogCheckAsync("SmokeMod");
            await Idle();
            var closed = vm.Dialog as LogCheckVm;
            Check(closed != null && closed.State == "removed" && closed.Lines[0].Tone == "info"
                && !closed.Lines.Any(l => l.Tone == "bad")
                && !closed.Lines.Any(l => l.Text == Loc.Get("logcheck.wasingame")),
                "a session after the mod went to the bin says it ran without the mod: " + (closed?.State ?? "-"));
            await Shot("36e-logcheck-binned-uk-dark");
            await Click("LogClose");
            // Delete the made-up log so later log checks do not read it.
            File.Delete(pre);
            Check(LogHas("removed SmokeMod_P.pak from ", "~mods", "sha256 ")
                && LogHas("updated SmokeMod_P.pak into ")
                && LogHas("rolled-back SmokeMod_P.pak"),
                "update, rollback and remove are logged with the mods folder and SHA-256");
            await ShotLight("13-my-mods-bin");
            // Any state but "binned" passes, because the restored mod's state is not pinned down
            // here.
            await ModAction("ModRestore", "SmokeMod", r => r != null && r.St.State != "binned", "restore");
            Check(File.Exists(target), "pak restored");
            await ModAction("ModRemove", "SmokeMod", r => r != null && r.St.State == "binned", "remove again");
            // Deleting for good drops the mod's row, so the wait ends when no row is found.
            await ModAction("ModPurge", "SmokeMod", r => r == null, "delete for good");
            ModsInvariant(new string[0]);
        }
    }
}
