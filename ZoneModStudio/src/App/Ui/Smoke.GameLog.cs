using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Ui
{
    /// <summary>
    /// A driven end-to-end check: the real window with the real view-model against a synthetic folder, with
    /// screenshots taken of the screens it walks through.
    /// </summary>
    public sealed partial class Smoke
    {
        /// <summary>
        /// The log check, end to end: a game-log folder inside the synthetic data root so the real paths apply,
        /// no log at all (the first-launch state), a log from before the install, a session after it without the
        /// file, a mounted session with the mod's lines, the IoStore pair as its own info note, other mods by name,
        /// the copied result with no paths, the line in Studio's log, then the sheet in English.
        /// </summary>
        public async Task FakeGameLog()
        {
            await GoMods();
            string dir = vm.S.GameLogDir;
            // The folder must sit under the synthetic data root, or the check would read and
            // delete the player's real game log.
            Check(dir != null && dir.StartsWith(vm.S.Roots.DataRoot, StringComparison.OrdinalIgnoreCase),
                "the smoke reads its own synthetic log folder, never the player's: " + dir);
            string file = Path.Combine(dir, "Stalker2.log");
            // Removing any leftover log makes the first step see the no-log state regardless of
            // earlier runs.
            if (File.Exists(file)) File.Delete(file);

            // The install time of the seeded mod, read back from the app's store: the synthetic logs straddle it.
            var info = InstalledMods.Mod(vm, "SmokeMod");
            Check(info != null, "SmokeMod is in the install registry");
            // Value throws if the stored time does not parse, so a bad registry entry fails here
            // rather than later.
            DateTime installed = MainVm.ParseUtc(info.Str("installedUtc")).Value;

            // No log at all: the first-launch state, a caution notice, the unexpanded folder shown.
            await ClickIn("ModLog:SmokeMod", "ModMenu",
                b => b.DataContext is ModRowVm row && row.Name == "SmokeMod");
            await Wait(() => vm.Dialog is LogCheckVm, 3000, "the log check sheet");
            var lc = (LogCheckVm)vm.Dialog!;
            Check(lc.State == "missing" && lc.Lines.Count == 1 && lc.Lines[0].Tone == "caution", "no log yet: " + lc.State);
            Check(lc.Where.Contains("%LOCALAPPDATA%") && !lc.Where.Contains(":\\"), "the help shows the unexpanded folder: " + lc.Where);
            await Shot("36d-logcheck-missing-uk-dark", false);
            await Click("LogClose");

            // A log from before the install.
            Directory.CreateDirectory(dir);
            // Thirty minutes before the install makes the log older than the mod; the next two
            // logs are five minutes after it. UTF-8 is written without a byte order mark.
            File.WriteAllText(file, SyntheticLog(installed.AddMinutes(-30), "SmokeMod_P.pak", true),
                new UTF8Encoding(false));
            // Opened directly because the sheet was closed; the later steps reuse the same
            // LogCheckVm through LogAgain.
            vm.OpenLogCheck("SmokeMod");
            lc = (LogCheckVm)vm.Dialog!;
            Check(lc.State == "older" && lc.Lines[0].Tone == "caution", "a log from before the install says the game has not started since: " + lc.State);
            await Shot("36b-logcheck-older-uk-dark", false);

            // A session after the install without the file.
            File.WriteAllText(file, SyntheticLog(installed.AddMinutes(5), "SmokeMod_P.pak", false), new UTF8Encoding(false));
            await Click("LogAgain");
            // lc is not re-read after LogAgain, so this relies on the same dialog object being
            // refreshed in place.
            Check(lc.State == "notinlog" && lc.Lines[0].Tone == "bad", "a session after the install without the file: " + lc.State);
            await Shot("36c-logcheck-notmounted-uk-dark", false);

            // A mounted session: the mod's lines redacted, the IoStore pair as its own info note, other mods,
            // and the copied result with no paths and Studio's own word.
            File.WriteAllText(file, SyntheticLog(installed.AddMinutes(5), "SmokeMod_P.pak", true),
                new UTF8Encoding(false));
            await Click("LogAgain");
            Check(lc.State == "mounted" && lc.Lines[0].Tone == "good", "mounted: " + lc.State);
            Check(lc.HasIoStore && lc.IoStoreNote == Loc.Get("logcheck.iostore")
                  && !lc.Lines.Any(l => l.Text == Loc.Get("logcheck.iostore"))
                  && lc.Lines.Any(l => l.Text == Loc.Get("logcheck.provesonly")),
                "the IoStore pair is an info note inside the log lines and the sheet says what the log proves");
            // Every raw line must name the mod's file and none may carry a user folder, which
            // shows the lines are filtered and redacted.
            Check(lc.HasRaw && lc.RawLines.All(l => l.Contains("SmokeMod_P.pak") && !l.Contains(@"Users")), "only the mod's own lines, redacted");
            Check(lc.HasOthers && lc.OtherLines.Contains("SomeoneElse_P.pak"), "other mods by file name");
            string result = lc.ResultText();
            Check(result.IndexOf(":\\", StringComparison.Ordinal) < 0 && result.IndexOf("Users", StringComparison.OrdinalIgnoreCase) < 0
                  && result.Contains(Loc.Get("logcheck.title")), "the copied result has no paths: " + result);
            // Studio's log must hold the one summary line but not the UECC-Windows crash
            // identifier from the synthetic log.
            Check(LogHas("logcheck: ok, session") && !LogHas("UECC-Windows"), "one line in Studio's log, without the crash GUID");
            await Shot("36-logcheck-mounted-uk-dark", false);
            await Scaled("36-logcheck-mounted-uk-dark-150pct", 1.5, 1280, 720);
            await Click("LogClose");

            // Switching through SetLanguage exercises the real resource reload rather than setting
            // text by hand.
            vm.SetLanguage("en");                           // the sheet text, through the real path
            await Idle();
            vm.OpenLogCheck("SmokeMod");
            await Idle();
            // The extra Ukrainian string is added to the names checked alongside those on screen.
            NoCyrillic("the log check sheet", NamesOnScreen().Concat(new[] { "Димовий тест" }));
            await Shot("36-logcheck-mounted-en-dark", false);
            await Click("LogClose");
            // Restoring Ukrainian keeps later steps in the language they expect.
            vm.SetLanguage("uk");
            await Idle();
        }
    }
}
