/*
 * Drives the install flow while a game is running, through the view model and its clicks. It makes
 * the game guard see the smoke process itself as the running game, then checks that Install only
 * queues, and that Cancel, opening another mod and a confirmed close each drop the wait without
 * writing the pak. Edits made during the wait must reach the pak that is built once the guard
 * reports no game and the typed value is applied. After that it checks the installed sheet, the
 * bottom bar and the My mods row, then writes a game log so the row moves to the in-game state.
 * The steps must run in this order because they share the view model, the log and the files at
 * `target` and `zoneCheats`, and `sha1` is set here from the installed pak.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Edit;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        private sealed partial class FakeFlowSteps
        {
            // The runner and the values of the flow that this step class reads.
            internal Smoke smoke;
            /// <summary>
            /// `target` is the pak path that must stay absent while queued and exist after the
            /// install. `zoneCheats` is a path that gets a copy of another pak for a while. `sha1`
            /// receives `smoke.Sha(target)`, which the log check then expects after "sha256 ".
            /// </summary>
            internal string target, zoneCheats, sha1;

            /// <summary>
            /// Returns with the guard set to `NoGame`, the project installed, and both the
            /// `zoneCheats` file and the game log deleted, after the mods list has finished
            /// loading.
            /// </summary>
            internal async Task CheckQueuedInstall()
            {
                // The current process name makes `PollGame` report the game as running, because
                // the smoke run is that process; the running banner and the install tip come from
                // this poll.
                smoke.vm.S.Guard.Names = new[] { Process.GetCurrentProcess().ProcessName };
                smoke.vm.PollGame();
                // `Idle` lets the UI settle so the banners and the tooltip are read after the poll
                // has taken effect.
                await smoke.Idle();

                BannerVm running = smoke.vm.Banners.FirstOrDefault(b => b.Id == "running");
                smoke.Check(running != null && running.Text == Loc.Get("ui.banner.running"), "the running banner says Studio does not change mods while the game runs");
                smoke.Check(smoke.vm.InstallTip == Loc.Get("ui.install.tip.running"), "the install tooltip says close the game first: " + smoke.vm.InstallTip);
                await smoke.Shot("10-game-running-uk-dark", false);

                // While the game runs, Install must queue and not install; `HasQueued` gets 5000
                // ms to turn true.
                await smoke.Click("InstallButton", null);
                await smoke.Wait(() => smoke.vm.HasQueued, 5000, "the install waits for the game");
                smoke.Check(smoke.vm.Dialog == null && smoke.vm.PageEnabled, "the wait is not a modal dialog");
                smoke.Check(smoke.vm.Banners.Any(b => b.Id == "queued") && !smoke.vm.Banners.Any(b => b.Id == "running"), "the queued banner replaces the running banner");
                // `what` names the mod by its quoted project title. The queued banner, the cancel
                // status and the ready banner all embed this same text, so it is built once.
                string what = Loc.F("ui.queued.what.install", Labels.Quoted(MainVm.ProjectTitle(smoke.vm.S.Project)));
                smoke.Check(smoke.vm.Banners.First(b => b.Id == "queued").Text == Loc.F("ui.banner.queued", what), "the banner names the mod: " + smoke.vm.Banners.First(b => b.Id == "queued").Text);
                smoke.Check(smoke.vm.BottomNote == Loc.Get("ui.bottom.queued") && smoke.vm.BottomTone == "info", "the bottom bar says the mod installs when the game closes, not to press Install again: " + smoke.vm.BottomNote);
                // The absence of the `target` file is the proof that no pak was written while the
                // install waited.
                smoke.Check(!File.Exists(target), "nothing installed while the game runs");
                smoke.Check(smoke.LogHas("waiting for it to close"), "the wait is logged");

                // The first of three ways the wait ends without installing; the other two are
                // opening another mod and a confirmed close.
                await smoke.Click("QueueCancel", null);
                smoke.Check(!smoke.vm.HasQueued && smoke.vm.Banners.Any(b => b.Id == "running") && smoke.LogHas("waiting operation cancelled"), "Cancel drops the wait, shows the running banner again and is logged");
                smoke.Check(smoke.vm.Status == Loc.F("ui.status.queuecancelled", what), "the cancel says what no longer waits: " + smoke.vm.Status);

                await smoke.Click("InstallButton", null);
                await smoke.Wait(() => smoke.vm.HasQueued, 5000, "the install waits again");
                // The path is kept so SmokeMod can be reopened after another project has been
                // created and opened.
                string projectPath = smoke.vm.S.Project.FilePath;
                await smoke.Click("NewMod2", null);
                await smoke.CreateProject("SmokeOther", "");
                smoke.Check(!smoke.vm.HasQueued && !smoke.vm.Banners.Any(b => b.Id == "queued")
                        && smoke.vm.Toasts.Any(t => t.TextKey == "ui.toast.queuedropped.othermod")
                        && smoke.LogHas("waiting operation cancelled (another mod opened)"),
                    "opening another mod cancels the waiting install visibly");
                // The mod is reopened through the editor and not through a click, and `Idle` waits
                // before `ModName` is compared.
                smoke.vm.Editor.OpenProjectFile(projectPath);
                await smoke.Idle();
                smoke.Check(smoke.vm.S.Project.ModName == "SmokeMod", "SmokeMod is open again");

                await smoke.Click("InstallButton", null);
                await smoke.Wait(() => smoke.vm.HasQueued, 5000, "the install waits once more");
                // While a wait is queued, `ReadyToClose` returns false and opens the "closequeued"
                // message, whose text must contain the project title.
                smoke.Check(!smoke.vm.ReadyToClose() && smoke.vm.Dialog is MessageVm message && message.Id == "closequeued" && message.Text.Contains(MainVm.ProjectTitle(smoke.vm.S.Project)),
                    "closing Studio while an install waits asks first and names the mod");
                // Going back must close the dialog and leave the queued install in place.
                await smoke.Click("CloseBack", null);
                smoke.Check(smoke.vm.Dialog == null && smoke.vm.HasQueued, "going back keeps the wait");
                await smoke.Shot("10b-install-queued-uk-dark", false);

                // `CloseWindow` is replaced by a counter so the confirmed close does not shut the
                // real window. The wait looks for exactly one call within 3000 ms, and the null
                // `Dialog` afterwards shows that no second question was opened.
                int closes = 0;
                smoke.vm.CloseWindow = () => closes++;
                smoke.Check(!smoke.vm.ReadyToClose() && smoke.vm.Dialog is MessageVm, "asked again");
                await smoke.Click("CloseConfirm", null);
                await smoke.Wait(() => closes == 1, 3000, "the close after one confirmation");
                smoke.Check(smoke.vm.Dialog == null && !smoke.vm.HasQueued
                        && smoke.LogHas("waiting operation cancelled (Studio closed)"),
                    "one confirmation closes Studio and cancels the wait; no second question");
                // The counter is detached again once this case is over.
                smoke.vm.CloseWindow = null;

                await smoke.Click("InstallButton", null);
                await smoke.Wait(() => smoke.vm.HasQueued, 5000, "the install waits after the close test");
                // The field is set to 44 and then typed as 43. The pak check further down looks
                // for "MaxAmmo = 43", so the last typed value, not the first, has to reach the
                // build.
                await smoke.SetField("weapon.magazine", "44", null, "InheritOnly", null);
                smoke.Check(smoke.vm.HasQueued, "editing goes on during the wait");
                string magNow = smoke.Row("weapon.magazine", null, null).Input;
                // `Type` waits until the box text differs from `magNow`, which confirms that the
                // typing replaced the current input.
                await smoke.Type("FieldInput", "43", (TextBox t) => t.Text != magNow);

                // A copy of another mod's pak placed at `zoneCheats` is what later brings up the
                // zonecheats note on the installed sheet.
                File.Copy(Path.Combine(smoke.ModsDir, "SomeoneElse_P.pak"), zoneCheats, overwrite: true);
                // With no game seen but the typed value not yet applied, the install stays queued,
                // and the banner switches to the ready text with a `QueueShowValue` action.
                smoke.vm.S.Guard.Names = Smoke.NoGame;
                smoke.vm.PollGame();
                await smoke.Idle();
                BannerVm queued = smoke.vm.Banners.FirstOrDefault(b => b.Id == "queued");
                smoke.Check(smoke.vm.HasQueued && queued != null && queued.Text == Loc.F("ui.banner.queued.ready", what)
                    && queued.Actions.Any(x => x.Id == "QueueShowValue"),
                    "after the game closed the banner says what still holds the install: " + (queued == null ? "-" : queued.Text));
                await smoke.Shot("10c-queue-after-game-closed-uk-dark", false);

                // The flash count is read first, so the check can require an increase caused by
                // the finished install.
                int flashes = smoke.vm.Flashes;
                // Applying the value releases the hold and the install runs; the wait gives the
                // pak build 15000 ms.
                await smoke.Click("FieldApply", (Button b) => b.IsEnabled);
                await smoke.Wait(() => smoke.vm.Dialog is InstalledVm, 15000, "install after the typed value was applied");
                // A pak text containing "MaxAmmo = 43" proves the pak was built after the edit,
                // not before the wait.
                smoke.Check(File.Exists(target) && smoke.PakTexts(target).Values.Any(t => t.Contains("MaxAmmo = 43")),
                    "the pak was built again after the wait and has the edits made during the wait");
                sha1 = smoke.Sha(target);
                InstalledVm installed = (InstalledVm)smoke.vm.Dialog;
                smoke.Check(installed.Queued && installed.HasQueued && installed.Title == Loc.Get("ui.installed.title"), "the sheet says Mod installed and that it waited: " + installed.Title);
                smoke.Check(installed.Restart == Loc.Get("ui.installed.restart") && installed.RestartSub.Contains(Loc.Get("ui.installed.unverified")),
                    "the sheet says to start the game and that the effect is not confirmed yet");
                smoke.Check(smoke.vm.Flashes > flashes, "the taskbar button flashes after the wait");
                // Expected line count: the `CheckUk` text of each edit's field, with a null field
                // counted as "", deduplicated. For example, edits giving "A", "A" and null count
                // as 2.
                int distinctTexts = smoke.vm.S.Project.Edits.Select(e => CheckLines.FieldOf(e)).Select(d => d == null ? "" : d.CheckUk).Distinct().Count();
                smoke.Check(installed.Lines.Count == distinctTexts, $"one check line per distinct text: {installed.Lines.Count} vs {distinctTexts}");
                NoteVm copies = installed.Notes.FirstOrDefault(n => n.TextKey == "ui.installed.copies");
                smoke.Check(copies != null && copies.Text.Contains(Loc.Get("ui.copy.edition")) && !copies.Text.Contains("×"), "the sheet names the copies that probably keep their own value: " + (copies == null ? "-" : copies.Text));
                smoke.Check(installed.Notes.Any(n => n.TextKey == "ui.installed.zonecheats"), "the sheet warns that ZoneCheats can override weight, ammo and prices");
                // The sha argument ties the logged install line to the hash just taken from
                // `target`.
                smoke.Check(smoke.LogHas("the waiting operation runs now") && smoke.LogHas("installed SmokeMod_P.pak into ", "~mods", "sha256 " + sha1), "the resumed install is logged with the mods folder and SHA-256");
                await smoke.Shot("11-installed-uk-dark", false);

                await smoke.Click("InstalledOk", null);
                // Two forms are accepted: the exact "today" text with the current HH:mm, or any
                // text that starts with the "today" prefix. The second form covers the minute
                // changing between the install and this check, for example 09:59:59 versus
                // 10:00:00.
                smoke.Check(smoke.vm.InstalledAtText == Loc.F("ui.when.today", DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture)) || smoke.vm.InstalledAtText.StartsWith(Loc.F("ui.when.today", ""), StringComparison.Ordinal),
                    "today's install shows the time only: " + smoke.vm.InstalledAtText);
                smoke.Check(smoke.vm.BottomNote == Loc.F("ui.state.installedat", smoke.vm.InstalledAtText) && smoke.vm.BottomTone == "good",
                    "the bottom bar says installed and that the game loads mods when it starts: " + smoke.vm.BottomNote);
                smoke.Check(smoke.vm.Editor.ProjectState.Contains(Loc.F("ui.project.state.installedat", smoke.vm.InstalledAtText)),
                    "the mod line says installed: " + smoke.vm.Editor.ProjectState);
                await smoke.Shot("11b-installed-status-uk-dark", false);

                await smoke.GoMods();
                // My mods must show no `SavedState` element, so no bottom bar or older status
                // carries over.
                smoke.Check(smoke.Find<FrameworkElement>("SavedState", null) == null, "no bottom bar and no stale status on My mods");
                ModRowVm row = smoke.ModRow("SmokeMod");
                smoke.Check(row != null && row.St.State == "installed" && row.State == Loc.Get("state.installed.wait") && row.HasStateNote,
                    "SmokeMod listed as installed, not yet seen in the game: " + (row == null ? "-" : row.State));
                smoke.Check(smoke.vm.Mods.Others.Any(o => o.Name == "SomeoneElse_P"), "other mods listed read-only");
                smoke.Check(smoke.vm.Mods.HasConflicts, "folder note for the other mod that patches the same folder");

                // Deleting `zoneCheats` ends that file's part in the flow before the game-start
                // case.
                File.Delete(zoneCheats);
                string logDir = smoke.vm.S.GameLogDir;
                Directory.CreateDirectory(logDir);
                // The log's open time is set two seconds ahead, so it falls after the install. It
                // is written as MM/dd/yy HH:mm:ss in the invariant culture, on a line after a
                // leading CRLF, in UTF-8 with a byte order mark.
                DateTime start = DateTime.Now.AddSeconds(2);
                File.WriteAllText(Path.Combine(logDir, "Stalker2.log"),
                    "\r\nLog file open, " + start.ToString("MM/dd/yy HH:mm:ss", CultureInfo.InvariantCulture) + "\r\n", new UTF8Encoding(true));
                // Leaving and coming back reloads My mods, and the reload reads the new log.
                await smoke.GoEditor();
                await smoke.GoMods();
                row = smoke.ModRow("SmokeMod");
                smoke.Check(row != null && row.State == Loc.Get("state.installed") && row.StateNote == Loc.Get("ui.state.ingame.note") && smoke.LogHas("game start seen (game log)"),
                    "a game start found in the game's own log turns the mod into «in the game»: " + (row == null ? "-" : row.State));
                await smoke.GoEditor();
                smoke.Check(smoke.vm.GameSeenAfterInstall && smoke.vm.BottomNote == Loc.Get("ui.state.ingame"), "the bottom bar says the game has started since the install: " + smoke.vm.BottomNote);

                // The log is removed and the list refreshed; waiting until `Loading` is false, for
                // up to 10000 ms, leaves the list settled when the method returns.
                File.Delete(Path.Combine(logDir, "Stalker2.log"));
                await smoke.GoMods();
                smoke.vm.Mods.Refresh();
                await smoke.Wait(() => !smoke.vm.Mods.Loading, 10000, "my mods after the ZoneCheats stand-in is gone");
            }
        }
    }
}
