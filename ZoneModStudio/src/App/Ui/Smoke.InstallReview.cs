/*
 * Two smoke flows drive the app's view model through clicks, waits, checks and screenshots after
 * the sample mod's install. The first installs the sample and reads the installed sheet. It then
 * switches language and confirms no Cyrillic is left on screen and that the "My mods" row shows
 * the sample as installed. The second writes a synthetic game log under the app's data root and
 * confirms the log check reports the sample as mounted. It then walks the check wizard to its
 * in-game step. Each flow ends with the language back on "uk".
 */
#nullable disable

using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Check;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Ui
{
    // A focused pass over the flow from installing the sample to the in-game check.
    public sealed partial class Smoke
    {
        // The note about copies is checked as the whole user-visible line.
        private async Task InstallReviewFlow()
        {
            await Click("InstallButton");
            await Wait(() => vm.Dialog is InstalledVm, 10000, "installed");
            await ShotLight("30-mod-in-game");
            var copies = ((InstalledVm)vm.Dialog).Notes.FirstOrDefault(n => n.TextKey == "ui.installed.copies");
            // The note must contain the word "ймовірно" and no "×" sign, so the count reads as a
            // plain number rather than a multiplier. If the note is missing, the message shows
            // "-".
            Check(copies != null && copies.Text.Contains("ймовірно") && !copies.Text.Contains("×"),
                "the sheet names the bread copies that probably keep their own weight, with a plain count: "
                    + (copies == null ? "-" : copies.Text));
            vm.SetLanguage("en");
            await Idle();
            // After the switch to English, nothing may remain pending, and the bottom note must
            // equal the installed-state text.
            Check(vm.PendingCount == 0 && vm.BottomNote == vm.InstalledStateText,
                "a language switch leaves no value pending: " + vm.BottomNote);
            NoCyrillic("the trader card and the in-game sheet", NamesOnScreen());
            await Shot("30-mod-in-game-en-dark");
            vm.SetLanguage("uk");
            await Idle();
            await Click("InstalledMods");
            await Wait(() => { var mods = vm.Page as ModsVm; return mods != null && !mods.Loading; }, 10000, "my mods");
            // The null test short-circuits, so the second ModRow lookup runs only when a row
            // exists.
            Check(ModRow("ZmsSampleRun1") != null && ModRow("ZmsSampleRun1").St.State == "installed", "installed in the fake game");
            NoJargon("My mods", NamesOnScreen());
            vm.SetLanguage("en");
            await Idle();
            NoCyrillic("My mods", NamesOnScreen());
            // The range U+0400–U+04FF covers the Cyrillic block. A null summary becomes an empty
            // string, so it passes.
            Check(!Regex.IsMatch(ModRow("ZmsSampleRun1").Summary ?? "", "[Ѐ-ӿ]"),
                "the mod summary follows the language: " + ModRow("ZmsSampleRun1").Summary);
            vm.SetLanguage("uk");
            await Idle();
        }

        // The real run: a log check over a synthetic session, then the wizard opened over the fake game,
        // its plan read against the sample's own build, and the in-game check step.
        // All of it over the temporary game; the player's files were never opened.
        private async Task RealInGameCheckFlow()
        {
            var log = vm.S.GameLogDir;
            // The prefix test is case-insensitive. Any log folder outside the data root fails
            // here.
            Check(log != null && log.StartsWith(vm.S.Roots.DataRoot, StringComparison.OrdinalIgnoreCase),
                "the smoke reads its own synthetic log folder, never the player's: " + log);
            var rec = InstalledMods.Mod(vm, "ZmsSampleRun1");
            Check(rec != null, "the sample is in the install registry of the fake game");
            var installed = MainVm.ParseUtc(rec.Str("installedUtc")).Value;
            Directory.CreateDirectory(log);
            var logPath = Path.Combine(log, "Stalker2.log");
            // The session is stamped four minutes after the recorded install time, so it falls
            // after the install. The file is written as UTF-8 without a byte-order mark.
            File.WriteAllText(logPath, SyntheticLog(installed.AddMinutes(4), "ZmsSampleRun1_P.pak", true),
                new UTF8Encoding(false));
            vm.OpenLogCheck("ZmsSampleRun1");
            // "mounted" is read from the dialog the call opens.
            Check(vm.Dialog is LogCheckVm lc && lc.State == "mounted", "the synthetic session mounted the sample");
            await ShotLight("45b-logcheck-real");
            await Click("LogClose");

            vm.OpenWizard("ZmsSampleRun1");
            await Wait(() => vm.Page is CheckWizardVm, 3000, "the wizard");
            var wiz = (CheckWizardVm)vm.Page;
            // UsedBuildJson shows the plan was built from the sample's own build rather than
            // without it.
            Check(wiz.Plan.Rows.Count >= 5 && wiz.Plan.UsedBuildJson, "rows for the sample: " + wiz.Plan.Rows.Count);
            Check(wiz.Plan.Rows.Any(r => r.Hard) && wiz.HasHard, "stock rows are folded as hard to check");
            Check(wiz.Plan.Rows.Any(r => r.Tagged), "experimental rows carry the tag");
            await ShotLight("45a-wizard-real-prepare");
            await Click("WizardNext");    // -> files
            await Click("WizardNext");    // -> check
            // The two Next clicks move from prepare through files, so the check step is number 3.
            Check(wiz.Step == 3, "step 03");
            NoJargon("the in-game check", NamesOnScreen());
            await ShotLight("45-wizard-real-check");

            vm.SetLanguage("en");
            await Idle();
            NoCyrillic("the in-game check", NamesOnScreen().Concat(new[] { "Перевірка в грі: Run 1" }));
            await Shot("45-wizard-real-check-en-dark");
            vm.SetLanguage("uk");
            await Idle();

            // Back to my mods.
            await Click("WizardCrumb");
            await Wait(() => { var mods = vm.Page as ModsVm; return mods != null && !mods.Loading; }, 10000, "my mods");
            // The synthetic log is deleted only after the mods page has loaded again.
            File.Delete(logPath);
        }
    }
}
