/*
 * Drives a smoke test of installing while the game runs, through the view model vm. It makes the
 * guard treat the test's own process as the game. It then checks the banners, tooltips, dialogs
 * and log as an install is held, cancelled, dropped by opening another mod, cancelled by a
 * confirmed close, and finally resumed once no game is seen. Each step acts through Click,
 * SetField, Type or a direct vm call, then waits with Idle or Wait before Check asserts. Order
 * matters, because later checks rely on the project, queue and files left by earlier steps.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Edit;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        /// <summary>
        /// target is the pak path the install writes, and it must not exist on entry or the first
        /// held-install check fails. zoneCheats is a path that later receives a copy of another
        /// mod's pak.
        /// </summary>
        private async Task FakeGameRunning(string target, string zoneCheats)
        {
            // Listing the current process name as a game name makes the guard see a running game
            // without starting one. PollGame is called directly so the state updates before the
            // checks.
            vm.S.Guard.Names = new[] { Process.GetCurrentProcess().ProcessName };
            vm.PollGame();
            await Idle();
            var banner = vm.Banners.FirstOrDefault(b => b.Id == "running");
            Check(banner != null && banner.Text == Loc.Get("ui.banner.running"), "the running banner says Studio does not change mods while the game runs");
            Check(vm.InstallTip == Loc.Get("ui.install.tip.running"), "the install tooltip says close the game first: " + vm.InstallTip);
            await Shot("10-game-running-uk-dark");

            await Click("InstallButton");
            // The install is not refused while the game runs; it is held instead, and HasQueued
            // must turn true within 5000 ms.
            await Wait(() => vm.HasQueued, 5000, "the install waits for the game");
            Check(vm.Dialog == null && vm.PageEnabled, "the wait is not a modal dialog");
            Check(vm.Banners.Any(b => b.Id == "queued") && !vm.Banners.Any(b => b.Id == "running"),
                  "the queued banner replaces the running banner");
            string modName = Loc.F("ui.queued.what.install", Labels.Quoted(MainVm.ProjectTitle(vm.S.Project)));
            Check(vm.Banners.First(b => b.Id == "queued").Text == Loc.F("ui.banner.queued", modName), "the banner names the mod: " + vm.Banners.First(b => b.Id == "queued").Text);
            Check(vm.BottomNote == Loc.Get("ui.bottom.queued") && vm.BottomTone == "info", "the bottom bar says the mod installs when the game closes, not to press Install again: " + vm.BottomNote);
            Check(!File.Exists(target), "nothing installed while the game runs");
            Check(LogHas("waiting for it to close"), "the wait is logged");

            await Click("QueueCancel");
            Check(!vm.HasQueued && vm.Banners.Any(b => b.Id == "running") && LogHas("waiting operation cancelled"),
                  "Cancel drops the wait, shows the running banner again and is logged");
            Check(vm.Status == Loc.F("ui.status.queuecancelled", modName), "the cancel says what no longer waits: " + vm.Status);

            await Click("InstallButton");
            await Wait(() => vm.HasQueued, 5000, "the install waits again");
            // The project path is kept so the same mod can be reopened after another project
            // replaces it.
            string queuedPath = vm.S.Project.FilePath;

            // Changing what is open drops the wait: the held mod would otherwise install under the next one.
            await Click("NewMod2");
            await CreateProject("SmokeOther", "");
            Check(!vm.HasQueued && !vm.Banners.Any(b => b.Id == "queued") && vm.Toasts.Any(t => t.TextKey == "ui.toast.queuedropped.othermod")
                  && LogHas("waiting operation cancelled (another mod opened)"),
                  "opening another mod cancels the waiting install visibly");

            // Reopening by path brings SmokeMod back, and the remaining install steps depend on
            // it.
            vm.Editor.OpenProjectFile(queuedPath);
            await Idle();
            Check(vm.S.Project.ModName == "SmokeMod", "SmokeMod is open again");

            await Click("InstallButton");
            await Wait(() => vm.HasQueued, 5000, "the install waits once more");
            // While an install is held, ReadyToClose returns false and opens the closequeued
            // message. CloseBack dismisses that message without touching the queue.
            Check(!vm.ReadyToClose() && vm.Dialog is MessageVm mv && mv.Id == "closequeued" && mv.Text.Contains(MainVm.ProjectTitle(vm.S.Project)),
                  "closing Studio while an install waits asks first and names the mod");
            await Click("CloseBack");
            Check(vm.Dialog == null && vm.HasQueued, "going back keeps the wait");
            await Shot("10b-install-queued-uk-dark");

            int closes = 0;
            // CloseWindow is swapped for a counter so the confirmed close can be observed without
            // shutting the window. It is set back to null once the close has been checked.
            vm.CloseWindow = () => { closes = closes + 1; };
            Check(!vm.ReadyToClose() && vm.Dialog is MessageVm, "asked again");
            await Click("CloseConfirm");
            await Wait(() => closes > 0, 3000, "the close after one confirmation");
            Check(vm.Dialog == null && !vm.HasQueued && LogHas("waiting operation cancelled (Studio closed)"),
                  "one confirmation closes Studio and cancels the wait; no second question");
            vm.CloseWindow = null;

            await Click("InstallButton");
            await Wait(() => vm.HasQueued, 5000, "the install waits after the close test");
            // Edits made while the install is held are expected in the pak built when it resumes.
            // The applied 44 is then overtaken by 43, which is typed but not yet applied.
            await SetField("weapon.magazine", "44", null, "InheritOnly", null);
            Check(vm.HasQueued, "editing goes on during the wait");
            var magNow = Row("weapon.magazine");
            await Type("FieldInput", "43", t => t.Text == "43" && t.CaretIndex == 2);

            // Copying another mod's pak to zoneCheats gives the installed sheet a copy to warn
            // about, and gives My mods an other mod that patches the same folder.
            File.Copy(Path.Combine(ModsDir, "SomeoneElse_P.pak"), zoneCheats, true);
            // NoGame empties the guard's names, so the next poll finds no game. The install is
            // expected to stay held while the typed 43 is unapplied, and the banner switches to
            // the ready text with a QueueShowValue action.
            vm.S.Guard.Names = NoGame;
            vm.PollGame();
            await Idle();
            var fresh = vm.Banners.FirstOrDefault(b => b.Id == "queued");
            Check(vm.HasQueued && fresh != null && fresh.Text == Loc.F("ui.banner.queued.ready", modName)
                  && fresh.Actions.Any(a => a.Id == "QueueShowValue"),
                  "after the game closed the banner says what still holds the install: " + (fresh == null ? "-" : fresh.Text));
            await Shot("10c-queue-after-game-closed-uk-dark");

            int flashesBefore = vm.Flashes;
            // Applying the pending row releases the hold. The install then runs and opens
            // InstalledVm, with a 15000 ms allowance for the rebuild.
            await Click("FieldApply", b => b.DataContext == vm.Editor.Card.PendingRow());
            await Wait(() => vm.Dialog is InstalledVm, 15000, "install after the typed value was applied");
            Check(File.Exists(target) && PakTexts(target).Values.Any(t => t.Contains("MaxAmmo = 43")),
                  "the pak was built again after the wait and has the edits made during the wait");
            // The hash of the written pak is reused in the log check below, tying the logged
            // install to this exact file.
            string sha1 = Sha(target);
            var dlg = (InstalledVm)vm.Dialog;
            Check(dlg.Queued && dlg.HasQueued && dlg.Title == Loc.Get("ui.installed.title"), "the sheet says Mod installed and that it waited: " + dlg.Title);
            Check(dlg.Restart == Loc.Get("ui.installed.restart") && dlg.RestartSub.Contains(Loc.Get("ui.installed.unverified")),
                  "the sheet says to start the game and that the effect is not confirmed yet");
            Check(vm.Flashes > flashesBefore, "the taskbar button flashes after the wait");
            // Edits are grouped by the CheckUk text of their field, and edits without a field
            // share one empty key. For example, three edits with the same text plus one edit
            // without a field give 2 expected lines.
            int distinct = vm.S.Project.Edits.Select(e => CheckLines.FieldOf(e)).Select(d => d == null ? "" : d.CheckUk).Distinct().Count();
            Check(dlg.Lines.Count == distinct, "one check line per distinct text: " + dlg.Lines.Count + " vs " + distinct);
            var copies = dlg.Notes.FirstOrDefault(n => n.TextKey == "ui.installed.copies");
            Check(copies != null && copies.Text.Contains(Loc.Get("ui.copy.edition"))
                  && !copies.Text.Contains("×"), "the sheet names the copies that probably keep their own value: " + (copies == null ? "-" : copies.Text));
            Check(dlg.Notes.Any(n => n.TextKey == "ui.installed.zonecheats"), "the sheet warns that ZoneCheats can override weight, ammo and prices");
            Check(LogHas("the waiting operation runs now") && LogHas("installed SmokeMod_P.pak into ", "~mods", "sha256 " + sha1),
                  "the resumed install is logged with the mods folder and SHA-256");
            await Shot("11-installed-uk-dark");

            await Click("InstalledOk");
            // The time is accepted either as today's text with the current HH:mm or as any text
            // starting with the today prefix, so a minute that rolls over between install and
            // check still passes.
            Check(vm.InstalledAtText == Loc.F("ui.when.today", DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture))
                  || vm.InstalledAtText.StartsWith(Loc.F("ui.when.today", ""), StringComparison.Ordinal),
                  "today's install shows the time only: " + vm.InstalledAtText);
            Check(vm.BottomNote == Loc.F("ui.state.installedat", vm.InstalledAtText) && vm.BottomTone == "good",
                  "the bottom bar says installed and that the game loads mods when it starts: " + vm.BottomNote);
            Check(vm.Editor.ProjectState.Contains(Loc.F("ui.project.state.installedat", vm.InstalledAtText)),
                  "the mod line says installed: " + vm.Editor.ProjectState);
            await Shot("11b-installed-status-uk-dark");
            await GoMods();
            Check(Find<FrameworkElement>("SavedState") == null, "no bottom bar and no stale status on My mods");
            var orow = ModRow("SmokeMod");
            Check(orow != null && orow.St.State == "installed" && orow.State == Loc.Get("state.installed.wait") && orow.HasStateNote,
                  "SmokeMod listed as installed, not yet seen in the game: " + (orow == null ? "-" : orow.State));
            Check(vm.Mods.Others.Any(o => o.Name == "SomeoneElse_P"), "other mods listed read-only");
            Check(vm.Mods.HasConflicts, "folder note for the other mod that patches the same folder");

            // A game start found in the game's own log turns the mod into «in the game».
            File.Delete(zoneCheats);
            string gameDir = vm.S.GameLogDir;
            Directory.CreateDirectory(gameDir);
            // The open time is set two seconds ahead of now, so the logged start is later than the
            // install just made.
            DateTime started = DateTime.Now.AddSeconds(2);
            // The log is written as UTF-8 with a byte order mark, holding a "Log file open" line
            // whose time is formatted MM/dd/yy HH:mm:ss.
            File.WriteAllText(Path.Combine(gameDir, "Stalker2.log"), "\r\nLog file open, " + started.ToString("MM/dd/yy HH:mm:ss", CultureInfo.InvariantCulture) + "\r\n", new UTF8Encoding(true));
            // Leaving and returning to My mods makes the list read the mod states again, now with
            // the game log present.
            await GoEditor();
            await GoMods();
            orow = ModRow("SmokeMod");
            Check(orow != null && orow.State == Loc.Get("state.installed") && orow.StateNote == Loc.Get("ui.state.ingame.note") && LogHas("game start seen (game log)"),
                  "a game start found in the game's own log turns the mod into «in the game»: " + (orow == null ? "-" : orow.State));
            await GoEditor();
            Check(vm.GameSeenAfterInstall && vm.BottomNote == Loc.Get("ui.state.ingame"),
                  "the bottom bar says the game has started since the install: " + vm.BottomNote);
            // Removing the log and refreshing reloads My mods without the game log or the
            // zoneCheats file. Wait then blocks until Loading clears, so nothing is left loading
            // when the method returns.
            File.Delete(Path.Combine(gameDir, "Stalker2.log"));
            await GoMods();
            vm.Mods.Refresh();
            await Wait(() => !vm.Mods.Loading, 10000, "my mods after the ZoneCheats stand-in is gone");
        }
    }
}
