/*
 * Drives the mod check wizard through its UI as a user would and asserts its state at each step.
 * It opens the wizard from the SmokeMod row on My mods, then goes through preparation, game start
 * from the log, answers, and summary. Along the way it saves screenshots and checks the answers
 * file and the report text. It then checks the layout at 960x560 and finishes back on My mods,
 * where the last check must show. Every step reads the same `CheckWizardVm` instance, so the steps
 * must run in this order.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Check;

namespace ZoneModStudio.App.Ui
{
    /// <summary>The check wizard, from a pak already in the game, through what it looks
    /// like, the whole run, saving the finding, and back to the list.</summary>
    public sealed partial class Smoke
    {
        async Task WizardScreens()
        {
            await GoMods();
            await ClickIn("ModCheck:SmokeMod", "ModMenu",
                b => b.DataContext is ModRowVm r && r.Name == "SmokeMod");
            // The wait guards the cast below, which would throw if the page were still something
            // else.
            await Wait(() => vm.Page is CheckWizardVm, 3000, "the wizard page");
            var wizard = (CheckWizardVm)vm.Page;

            Check(!wizard.IsGone && wizard.Plan.Rows.Count > 0 && wizard.Step == 1,
                "rows from the installed pak: " + wizard.Plan.Rows.Count);
            Check(wizard.Plan.UsedBuildJson, "the build.json of the installed pak is used");
            Check(wizard.PrepNotes.Any(n => n.TextKey == "check.prep.trainer")
                && wizard.PrepNotes.Any(n => n.TextKey == "check.prep.save"),
                "preparation notes");
            Check(wizard.Kicker.Contains("Димовий тест"), "the kicker names the mod: " + wizard.Kicker);

            await Shot("37a-wizard-prepare-uk-dark");
            await Click("WizardNext");
            Check(wizard.Step == 2 && wizard.HasLog && wizard.LogTone == "good",
                "step 02 reads the game log: " + wizard.LogLine);
            // The manual toggle is only clicked when the wizard offers it, so the next check
            // passes whether the start came from the log or was confirmed by hand.
            if (wizard.ShowManual) await Toggle("WizardManual", true);
            Check(wizard.StartConfirmed, "the game start is seen or confirmed");
            await Shot("37b-wizard-start-uk-dark");

            await Click("WizardNext");
            Check(wizard.Step == 3 && wizard.Sections.Count > 0,
                "step 03 lists what to look for");
            var rows = wizard.Sections.SelectMany(s => s.Rows).ToList();
            var first = rows[0];
            await ChooseWhere("CheckYes", b => b.DataContext == first);
            Check(first.Yes && first.Row.Answer == "yes", "a yes answer is kept");
            if (rows.Count > 1)
            {
                // Takes the first row that is not `first` by reference and falls back to
                // `rows[1]`, so the no answer goes to a different row.
                var second = rows.FirstOrDefault(r => !ReferenceEquals(r, first)) ?? rows[1];
                await ChooseWhere("CheckNo", b => b.DataContext == second);
                Check(second.ShowSeen, "a no answer asks what the game shows");
                var seen = CheckTexts.Shown(second.Row.Def, second.Row.Main.Vanilla, "uk");
                // Non-breaking spaces are stripped from the expected shown value, so the box gets
                // plain typed digits.
                await Type("CheckSeen", seen.Replace("\u00A0", ""),
                    b => b.DataContext == second);
                await Wait(() => !string.IsNullOrEmpty(second.Row.Seen), 3000, "the seen value is stored");
                // Formatting is forced, then the UI settles, so `SeenText` can be compared with
                // what `SeenInput` builds from the stored value.
                second.FormatSeen();
                await Idle();
                Check(second.SeenText == CheckTexts.SeenInput(second.Row.Def, second.Row.Seen, "uk"),
                    "the seen box shows the number as the row does: " + second.SeenText);
            }
            Check(File.Exists(Path.Combine(vm.S.Roots.DataRoot, "checks.json")),
                "answers are kept in checks.json");
            await Shot("37c-wizard-check-uk-dark");
            await Scaled("37c-wizard-check-uk-dark-150pct", 1.5, 1280, 720);
            await Click("WizardNext");

            Check(wizard.Step == 4 && wizard.Diagnosis.Count > 0,
                "the summary gives a diagnosis: " + string.Join(",", wizard.Diagnosis.Select(d => d.Line.Pattern).ToArray()));
            var report = wizard.ReportText();
            // No `:\` means no drive path leaked into the report, and the localized yes answer
            // must appear in it.
            Check(report.IndexOf(":\\", StringComparison.Ordinal) < 0
                && report.Contains(Loc.Get("check.answer.yes")),
                "the report has the answers and no paths: " + report);
            await Shot("37d-wizard-summary-uk-dark");

            // The size is shrunk to 960x560 and Back is clicked, so the check step is measured at
            // that size. The original size is restored before asserting, so later steps run at
            // full size either way.
            int fw = width, fh = height;
            width = 960; height = 560;
            await Resize(width, height);
            await Click("WizardBack");
            await Idle();
            var clipped = Shots.Clipped(shell);
            // The screenshot is only taken when a shots folder is set, but the clipping check runs
            // regardless.
            if (ShotsDir != null) await Shot("37f-wizard-960x560-uk-dark");
            width = fw; height = fh;
            await Resize(fw, fh);
            Check(clipped.Count == 0, "the wizard fits 960x560: " + string.Join(" | ", clipped.ToArray()));

            // Next returns to the summary, where the Done button lives.
            await Click("WizardNext");
            await Click("WizardDone");
            await Wait(() => vm.Page is ModsVm m && !m.Loading, 10000, "back on My mods");

            var mod = ModRow("SmokeMod");
            Check(mod != null && mod.HasChecked && mod.CheckedLine.Contains("1"),
                "My mods shows the last check: " + (mod == null ? "-" : mod.CheckedLine));
            Check(LogHas("check wizard: done for SmokeMod"), "the finished check is logged");
            await Shot("37e-my-mods-checked-uk-dark");

            // Stalker2.log is removed from the game log folder, then My mods is refreshed and
            // awaited, so later screens start from a settled list.
            File.Delete(Path.Combine(vm.S.GameLogDir, "Stalker2.log"));

            vm.Mods.Refresh();
            await Wait(() => !vm.Mods.Loading, 10000, "my mods");
        }
    }
}
