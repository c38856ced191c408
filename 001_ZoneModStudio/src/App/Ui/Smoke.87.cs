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
        private sealed partial class ant
        {
            // The log check sheet, driven on the real window through each state a
            // synthetic game log can put it in.
            internal async Task bbm()
            {
                await kix.GoMods();

                // The smoke reads its own synthetic log folder, never the player's.
                string logDir = kix.vm.S.GameLogDir;
                kix.Check(logDir != null && logDir.StartsWith(kix.vm.S.Roots.DataRoot, StringComparison.OrdinalIgnoreCase), "the smoke reads its own synthetic log folder, never the player's: " + logDir);
                string logPath = Path.Combine(logDir, "Stalker2.log");
                // A log left over from an earlier run would skip the "missing" state, so it is
                // removed before the sheet first opens.
                if (File.Exists(logPath))
                {
                    File.Delete(logPath);
                }
                JObject rec = InstalledMods.Mod(kix.vm, "SmokeMod");
                kix.Check(rec != null, "SmokeMod is in the install registry");
                // Value throws if installedUtc is absent or does not parse. Every log timestamp
                // below is placed relative to this time.
                DateTime installUtc = MainVm.ParseUtc(rec.Str("installedUtc")).Value;

                await kix.ClickIn("ModLog:SmokeMod", "ModMenu", b => b.DataContext is ModRowVm row && row.Name == "SmokeMod");
                await kix.Wait(() => kix.vm.Dialog is LogCheckVm, 3000, "the log check sheet");
                LogCheckVm lc = (LogCheckVm)kix.vm.Dialog;
                kix.Check(lc.State == "missing" && lc.Lines.Count == 1 && lc.Lines[0].Tone == "caution", "no log yet: " + lc.State);
                kix.Check(lc.Where.Contains("%LOCALAPPDATA%") && !lc.Where.Contains(":\\"), "the help shows the unexpanded folder: " + lc.Where);
                await kix.Shot("36d-logcheck-missing-uk-dark");
                await kix.Click("LogClose");

                Directory.CreateDirectory(logDir);
                // Stamped 30 minutes before the install, the log predates it and reads as "older".
                // No byte order mark is written.
                File.WriteAllText(logPath, SyntheticLog(installUtc.AddMinutes(-30), "SmokeMod_P.pak", true), new UTF8Encoding(false));
                await kix.vm.OpenLogCheckAsync("SmokeMod");
                lc = (LogCheckVm)kix.vm.Dialog;
                kix.Check(lc.State == "older" && lc.Lines[0].Tone == "caution", "a log from before the install says the game has not started since: " + lc.State);
                await kix.Shot("36b-logcheck-older-uk-dark");

                // Five minutes after the install counts as a later session. With the last argument
                // false, the session is expected to read as "notinlog".
                File.WriteAllText(logPath, SyntheticLog(installUtc.AddMinutes(5), "SmokeMod_P.pak", false), new UTF8Encoding(false));
                await kix.Click("LogAgain");
                // LogAgain rereads the log into the same view model, so the sheet held in lc is
                // polled rather than fetched again from Dialog.
                await kix.Wait(() => lc.State == "notinlog", 5000, "the log is read again");
                kix.Check(lc.State == "notinlog" && lc.Lines[0].Tone == "bad", "a session after the install without the file: " + lc.State);
                await kix.Shot("36c-logcheck-notmounted-uk-dark");

                File.WriteAllText(logPath, SyntheticLog(installUtc.AddMinutes(5), "SmokeMod_P.pak", true), new UTF8Encoding(false));
                await kix.Click("LogAgain");
                await kix.Wait(() => lc.State == "mounted", 5000, "the log is read again");
                kix.Check(lc.State == "mounted" && lc.Lines[0].Tone == "good", "mounted: " + lc.State);
                kix.Check(lc.HasIoStore && lc.IoStoreNote == Loc.Get("logcheck.iostore") && !lc.Lines.Any(l => l.Text == Loc.Get("logcheck.iostore")) && lc.Lines.Any(l => l.Text == Loc.Get("logcheck.provesonly")), "the IoStore pair is an info note inside the log lines and the sheet says what the log proves");
                kix.Check(lc.HasRaw && lc.RawLines.All(l => l.Contains("SmokeMod_P.pak") && !l.Contains("Users")), "only the mod's own lines, redacted");
                kix.Check(lc.HasOthers && lc.OtherLines.Contains("SomeoneElse_P.pak"), "other mods by file name");
                string copied = lc.ResultText();
                // A drive separator or a "Users" segment in the copied text would mean a local
                // path leaked.
                kix.Check(copied.IndexOf(":\\", StringComparison.Ordinal) < 0 && copied.IndexOf("Users", StringComparison.OrdinalIgnoreCase) < 0 && copied.Contains(Loc.Get("logcheck.title")), "the copied result has no paths: " + copied);
                kix.Check(kix.LogHas("logcheck: ok, session") && !kix.LogHas("UECC-Windows"), "one line in Studio's log, without the crash GUID");
                await kix.Shot("36-logcheck-mounted-uk-dark");
                await kix.Scaled("36-logcheck-mounted-uk-dark-150pct", 1.5, 1280, 720);
                await kix.Click("LogClose");

                kix.vm.SetLanguage("en");
                // Waits for the relabelled UI to settle before the sheet reopens and its names are
                // read.
                await kix.Idle();
                await kix.vm.OpenLogCheckAsync("SmokeMod");
                await kix.Idle();
                kix.NoCyrillic("the log check sheet", kix.NamesOnScreen().Concat(new[] { "Димовий тест" }));
                await kix.Shot("36-logcheck-mounted-en-dark");
                await kix.Click("LogClose");
                // The language is set back to uk so that later steps, and their shot names, still
                // see Ukrainian.
                kix.vm.SetLanguage("uk");
                await kix.Idle();
            }
        }
    }
}
