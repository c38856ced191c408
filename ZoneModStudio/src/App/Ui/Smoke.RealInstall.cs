/*
 * Two smoke steps drive the app against a fake game install. RealInstall installs the sample mod,
 * checks the installed sheet, then opens My mods and checks the mod's row. Between these checks it
 * switches the language to English and back, checking each time for leftover Cyrillic. RealGameLog
 * needs the install registry entry that RealInstall leaves. It writes a synthetic game log dated
 * after that install and expects the log check to report the sample as mounted. It then walks the
 * check wizard to step 3 and returns to My mods. Both steps share vm and the sample id
 * "ZmsSampleRun1".
 */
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
    public sealed partial class Smoke
    {
        private async Task RealInstall()
        {
            await Click("InstallButton", null);
            await Wait(() => vm.Dialog is InstalledVm, 10000, "installed");
            await ShotLight("30-mod-in-game", false);
            // FirstOrDefault yields null when the note is absent, so the next check guards copies
            // and prints "-" in its message.
            NoteVm copies = ((InstalledVm)vm.Dialog).Notes.FirstOrDefault((NoteVm n) => n.TextKey == "ui.installed.copies");
            Check(copies != null && copies.Text.Contains("ймовірно") && !copies.Text.Contains("×"), "the sheet names the bread copies that probably keep their own weight, with a plain count: " + ((copies != null) ? copies.Text : "-"));
            // After the switch, nothing may stay pending and the bottom note must equal the
            // installed state text.
            vm.SetLanguage("en");
            await Idle();
            Check(vm.PendingCount == 0 && vm.BottomNote == vm.InstalledStateText, "a language switch leaves no value pending: " + vm.BottomNote);
            NoCyrillic("the trader card and the in-game sheet", NamesOnScreen());
            await Shot("30-mod-in-game-en-dark", false);
            // Each English pass ends by restoring Ukrainian, so the NoJargon check and the next
            // step run on Ukrainian text.
            vm.SetLanguage("uk");
            await Idle();
            await Click("InstalledMods", null);
            await Wait(() => vm.Page is ModsVm mods && !mods.Loading, 10000, "my mods");
            Check(ModRow("ZmsSampleRun1") != null && ModRow("ZmsSampleRun1").St.State == "installed", "installed in the fake game");
            NoJargon("My mods", NamesOnScreen());
            vm.SetLanguage("en");
            await Idle();
            NoCyrillic("My mods", NamesOnScreen());
            // A null summary becomes "" and passes; the range is the Cyrillic Unicode block.
            Check(!Regex.IsMatch(ModRow("ZmsSampleRun1").Summary ?? "", "[Ѐ-ӿ]"), "the mod summary follows the language: " + ModRow("ZmsSampleRun1").Summary);
            vm.SetLanguage("uk");
            await Idle();
        }

        private async Task RealGameLog()
        {
            string gameLogDir = vm.S.GameLogDir;
            // The log folder must lie under the data root, compared without regard to case.
            Check(gameLogDir != null && gameLogDir.StartsWith(vm.S.Roots.DataRoot, StringComparison.OrdinalIgnoreCase), "the smoke reads its own synthetic log folder, never the player's: " + gameLogDir);
            JObject mod = InstalledMods.Mod(vm, "ZmsSampleRun1");
            Check(mod != null, "the sample is in the install registry of the fake game");
            // The nullable result is unwrapped with Value, so a missing or unparsable installedUtc
            // throws here.
            DateTime installedUtc = MainVm.ParseUtc(mod.Str("installedUtc")).Value;
            Directory.CreateDirectory(gameLogDir);
            string logPath = Path.Combine(gameLogDir, "Stalker2.log");
            // The session time is four minutes after installedUtc, so the log reads as a session
            // after the install; the encoding writes no byte order mark.
            File.WriteAllText(logPath, SyntheticLog(installedUtc.AddMinutes(4.0), "ZmsSampleRun1_P.pak", true), new UTF8Encoding(false));
            await vm.OpenLogCheckAsync("ZmsSampleRun1");
            LogCheckVm logCheck = vm.Dialog as LogCheckVm;
            Check(logCheck != null && logCheck.State == "mounted", "the synthetic session mounted the sample");
            await ShotLight("45b-logcheck-real", false);
            await Click("LogClose", null);
            vm.OpenWizard("ZmsSampleRun1");
            await Wait(() => vm.Page is CheckWizardVm, 3000, "the wizard");
            CheckWizardVm wizard = (CheckWizardVm)vm.Page;
            Check(wizard.Plan.Rows.Count >= 5 && wizard.Plan.UsedBuildJson, "rows for the sample: " + wizard.Plan.Rows.Count);
            Check(wizard.Plan.Rows.Any((CheckRow r) => r.Hard) && wizard.HasHard, "stock rows are folded as hard to check");
            Check(wizard.Plan.Rows.Any((CheckRow r) => r.Tagged), "experimental rows carry the tag");
            await ShotLight("45a-wizard-real-prepare", false);
            // Two Next clicks must land the wizard on step 3.
            await Click("WizardNext", null);
            await Click("WizardNext", null);
            Check(wizard.Step == 3, "step 03");
            NoJargon("the in-game check", NamesOnScreen());
            await ShotLight("45-wizard-real-check", false);
            vm.SetLanguage("en");
            await Idle();
            NoCyrillic("the in-game check", NamesOnScreen().Concat(new string[] { "Перевірка в грі: Run 1" }));
            await Shot("45-wizard-real-check-en-dark", false);
            vm.SetLanguage("uk");
            await Idle();
            await Click("WizardCrumb", null);
            await Wait(() => vm.Page is ModsVm mods && !mods.Loading, 10000, "my mods");
            // Deleting the log after leaving the wizard removes this synthetic session from the
            // log folder.
            File.Delete(logPath);
        }
    }
}
