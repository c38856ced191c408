/*
 * Drives the log check sheet for SmokeMod through four states by writing a synthetic Stalker2.log
 * and checking the dialog's view model after each write. The states are missing, older, not in
 * log, and mounted. Session times come from the mod's recorded install time, so each state depends
 * only on the file's timestamp and content. Steps must run in order: the file is deleted first,
 * and each later write replaces it before the sheet is reopened or reread. The last part reopens
 * the sheet in English to check for leftover Cyrillic, then switches back to Ukrainian.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        private sealed partial class FakeFlowSteps
        {
            // The log check sheet, driven on the real window through each state a
            // synthetic game log can put it in.
            internal async Task CheckLogSheet()
            {
                // The sheet is opened from the mod row's menu, so the mods page must be on screen
                // first.
                await smoke.GoMods();

                // The smoke reads its own synthetic log folder, never the player's.
                string logDir = smoke.vm.S.GameLogDir;
                smoke.Check(logDir != null && logDir.StartsWith(smoke.vm.S.Roots.DataRoot, StringComparison.OrdinalIgnoreCase), "the smoke reads its own synthetic log folder, never the player's: " + logDir);
                string logPath = Path.Combine(logDir, "Stalker2.log");
                // Removing any leftover log ensures the first opening finds no file and must
                // report the missing state.
                if (File.Exists(logPath))
                {
                    File.Delete(logPath);
                }
                JObject rec = InstalledMods.Mod(smoke.vm, "SmokeMod");
                smoke.Check(rec != null, "SmokeMod is in the install registry");
                // The install time anchors the synthetic sessions: 30 minutes before it reads as
                // older, 5 minutes after it counts as a session since the install. Value throws if
                // the stored time does not parse.
                DateTime installUtc = MainVm.ParseUtc(rec.Str("installedUtc")).Value;

                // The button is found inside the menu of the row whose data context is the
                // SmokeMod row.
                await smoke.ClickIn("ModLog:SmokeMod", "ModMenu", b => b.DataContext is ModRowVm row && row.Name == "SmokeMod");
                await smoke.Wait(() => smoke.vm.Dialog is LogCheckVm, 3000, "the log check sheet");
                LogCheckVm lc = (LogCheckVm)smoke.vm.Dialog;
                smoke.Check(lc.State == "missing" && lc.Lines.Count == 1 && lc.Lines[0].Tone == "caution", "no log yet: " + lc.State);
                // The help must show the folder with the environment variable unexpanded, with no
                // drive path.
                smoke.Check(lc.Where.Contains("%LOCALAPPDATA%") && !lc.Where.Contains(":\\"), "the help shows the unexpanded folder: " + lc.Where);
                await smoke.Shot("36d-logcheck-missing-uk-dark");
                await smoke.Click("LogClose");

                Directory.CreateDirectory(logDir);
                // The log is written as UTF-8 without a byte order mark.
                File.WriteAllText(logPath, SyntheticLog(installUtc.AddMinutes(-30), "SmokeMod_P.pak", true), new UTF8Encoding(false));
                // Here the sheet is reopened through the view model rather than by clicking.
                await smoke.vm.OpenLogCheckAsync("SmokeMod");
                lc = (LogCheckVm)smoke.vm.Dialog;
                smoke.Check(lc.State == "older" && lc.Lines[0].Tone == "caution", "a log from before the install says the game has not started since: " + lc.State);
                await smoke.Shot("36b-logcheck-older-uk-dark");

                File.WriteAllText(logPath, SyntheticLog(installUtc.AddMinutes(5), "SmokeMod_P.pak", false), new UTF8Encoding(false));
                // LogAgain rereads the file inside the same sheet, so the same view model is
                // polled until its State changes.
                await smoke.Click("LogAgain");
                await smoke.Wait(() => lc.State == "notinlog", 5000, "the log is read again");
                smoke.Check(lc.State == "notinlog" && lc.Lines[0].Tone == "bad", "a session after the install without the file: " + lc.State);
                await smoke.Shot("36c-logcheck-notmounted-uk-dark");

                // Same time as the previous write, but the last argument is now true, which yields
                // the mounted state.
                File.WriteAllText(logPath, SyntheticLog(installUtc.AddMinutes(5), "SmokeMod_P.pak", true), new UTF8Encoding(false));
                await smoke.Click("LogAgain");
                await smoke.Wait(() => lc.State == "mounted", 5000, "the log is read again");
                smoke.Check(lc.State == "mounted" && lc.Lines[0].Tone == "good", "mounted: " + lc.State);
                smoke.Check(lc.HasIoStore && lc.IoStoreNote == Loc.Get("logcheck.iostore") && !lc.Lines.Any(l => l.Text == Loc.Get("logcheck.iostore")) && lc.Lines.Any(l => l.Text == Loc.Get("logcheck.provesonly")), "the IoStore pair is an info note inside the log lines and the sheet says what the log proves");
                // The raw section must keep only lines naming the mod's pak, with no user folder
                // segment.
                smoke.Check(lc.HasRaw && lc.RawLines.All(l => l.Contains("SmokeMod_P.pak") && !l.Contains("Users")), "only the mod's own lines, redacted");
                smoke.Check(lc.HasOthers && lc.OtherLines.Contains("SomeoneElse_P.pak"), "other mods by file name");
                string copied = lc.ResultText();
                smoke.Check(copied.IndexOf(":\\", StringComparison.Ordinal) < 0 && copied.IndexOf("Users", StringComparison.OrdinalIgnoreCase) < 0 && copied.Contains(Loc.Get("logcheck.title")), "the copied result has no paths: " + copied);
                // Studio's own log must gain a summary line but never the crash identifier from
                // the game log.
                smoke.Check(smoke.LogHas("logcheck: ok, session") && !smoke.LogHas("UECC-Windows"), "one line in Studio's log, without the crash GUID");
                await smoke.Shot("36-logcheck-mounted-uk-dark");
                await smoke.Scaled("36-logcheck-mounted-uk-dark-150pct", 1.5, 1280, 720);
                await smoke.Click("LogClose");

                // Reopening after the language switch renders every sheet text in English for the
                // Cyrillic check.
                smoke.vm.SetLanguage("en");
                await smoke.Idle();
                await smoke.vm.OpenLogCheckAsync("SmokeMod");
                await smoke.Idle();
                smoke.NoCyrillic("the log check sheet", smoke.NamesOnScreen().Concat(new[] { "Димовий тест" }));
                await smoke.Shot("36-logcheck-mounted-en-dark");
                await smoke.Click("LogClose");
                // Ukrainian is restored so later steps see the same language as before.
                smoke.vm.SetLanguage("uk");
                await smoke.Idle();
            }
        }
    }
}
