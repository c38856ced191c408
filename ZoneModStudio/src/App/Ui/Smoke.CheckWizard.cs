/*
 * Drives the check wizard end to end through UI automation, against the view models held in vm. It
 * opens the wizard from the smoke mod's card and checks each of the four steps in order, because
 * every WizardNext click moves wizard.Step forward by one. Along the way it gives one yes answer
 * and one no answer with a typed value. It takes screenshots and checks that the layout fits a
 * 960x560 window. It then finishes back on My mods, deletes Stalker2.log from the game log folder
 * and reloads the mod list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Threading;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Check;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        /// <summary>
        /// Walks the check wizard for the installed smoke mod: it is opened
        /// from the mod's card, the game log is read, answers are given and
        /// the result shows on the card.
        /// </summary>
        private async Task FakeCheckWizard()
        {
            const string mod = "SmokeMod";
            await GoMods();

            // The predicate limits the click to the ModMenu whose row is the smoke mod, so a menu
            // of any other mod cannot match.
            await ClickIn("ModCheck:" + mod, "ModMenu", b =>
                b.DataContext is ModRowVm m && m.Name == mod);
            await Wait(() => vm.Page is CheckWizardVm, 3000, "the wizard page");
            // The cast relies on the wait above having already seen a CheckWizardVm on vm.Page.
            CheckWizardVm wizard = (CheckWizardVm)vm.Page;
            Check(!wizard.IsGone && wizard.Plan.Rows.Count > 0 && wizard.Step == 1,
                "rows from the installed pak: " + wizard.Plan.Rows.Count);

            Check(wizard.Plan.UsedBuildJson, "the build.json of the installed pak is used");
            Check(wizard.PrepNotes.Any(n => n.TextKey == "check.prep.trainer")
                && wizard.PrepNotes.Any(n => n.TextKey == "check.prep.save"),
                "preparation notes");
            Check(wizard.Kicker.Contains("Димовий тест"),
                "the kicker names the mod: " + wizard.Kicker);
            await Shot("37a-wizard-prepare-uk-dark");

            await Click("WizardNext");
            Check(wizard.Step == 2 && wizard.HasLog && wizard.LogTone == "good",
                "step 02 reads the game log: " + wizard.LogLine);
            // ShowManual being true means the log alone did not confirm the start, so the manual
            // toggle does it; StartConfirmed must hold either way.
            if (wizard.ShowManual)
            {
                await Toggle("WizardManual", true);
            }

            Check(wizard.StartConfirmed, "the game start is seen or confirmed");
            await Shot("37b-wizard-start-uk-dark");
            await Click("WizardNext");
            Check(wizard.Step == 3 && wizard.Sections.Count > 0,
                "step 03 lists what to look for");
            // Rows from all sections are flattened so answers can target rows regardless of their
            // section.
            List<CheckRowVm> rows = wizard.Sections.SelectMany(s => s.Rows).ToList();
            CheckRowVm first = rows[0];
            await ChooseWhere("CheckYes", r => (r.DataContext as CheckRowVm) == first);
            Check(first.Yes && first.Row.Answer == "yes", "a yes answer is kept");

            // The no answer needs a second row, so a one-row plan only tests the yes path.
            if (rows.Count > 1)
            {
                // A row whose game value shows as a plain number: the game shows
                // its own ID there, and we must type the game's decimal number.
                CheckRowVm second = rows.FirstOrDefault(r => r != first && r.Row.Def != null && (r.Row.Def.Kind == "float" || r.Row.Def.Kind == "int"))
                    ?? rows[1];
                await ChooseWhere("CheckNo", r => (r.DataContext as CheckRowVm) == second);
                Check(second.ShowSeen, "a no answer asks what the game shows");
                // The typed text is the row's vanilla value formatted as the uk display formats
                // it, so it should parse back to a number.
                string seenText = CheckTexts.Shown(second.Row.Def, second.Row.Main.Vanilla, "uk");
                await Type("CheckSeen", seenText.Replace("\u00a0", ""),   // the pasted text, as an editor would paste
                    t => (t.DataContext as CheckRowVm) == second);
                // The Seen value is stored through binding and parsing, so the check polls until
                // it is not null instead of reading it at once.
                await Wait(() => second.Row.Seen != null, 3000, "the seen value is stored");
                // FormatSeen rewrites the box from the stored value, and Idle lets the binding
                // update before SeenText is compared with SeenInput.
                second.FormatSeen();
                await Idle();
                Check(second.SeenText == CheckTexts.SeenInput(second.Row.Def, second.Row.Seen, "uk"),
                    "the seen box shows the number as the row does: " + second.SeenText);
            }

            Check(File.Exists(Path.Combine(vm.S.Roots.DataRoot, "checks.json")),
                "answers are kept in checks.json");
            await Shot("37c-wizard-check-uk-dark");
            // This shot is rendered at 1.5 scale in a 1280x720 frame.
            await Scaled("37c-wizard-check-uk-dark-150pct", 1.5, 1280, 720);

            // The summary: a diagnosis, and a report with no paths in it.
            await Click("WizardNext");
            Check(wizard.Step == 4 && wizard.Diagnosis.Count > 0,
                "the summary gives a diagnosis: "
                + string.Join(",", wizard.Diagnosis.Select(d => d.Line.Pattern).ToArray()));
            string report = wizard.ReportText();
            // ":\" marks a Windows drive path, so its absence is the check that no paths appear in
            // the report.
            Check(report.IndexOf(":\\", StringComparison.Ordinal) < 0
                && report.Contains(Loc.Get("check.answer.yes")),
                "the report has the answers and no paths: " + report);
            await Shot("37d-wizard-summary-uk-dark");

            // The strip fits a small window the same as the page.
            int width = this.width, height = this.height;
            // The window is shrunk and WizardBack leaves the summary, so Shots.Clipped lists
            // elements of that earlier step cut off at 960x560.
            this.width = 960; this.height = 560;
            await Resize(this.width, this.height);
            await Click("WizardBack");
            await Idle();
            List<string> compact = Shots.Clipped(shell);
            // This screenshot is taken only when ShotsDir is set, but the clip check below runs
            // either way.
            if (ShotsDir != null) await Shot("37f-wizard-960x560-uk-dark");
            // The saved size is restored before the check, so later steps run at the normal size
            // whatever the result.
            this.width = width; this.height = height;
            await Resize(width, height);
            Check(compact.Count == 0, "the wizard fits 960x560: " + string.Join(" | ", compact.ToArray()));

            // Done: the answers are kept, the mod shows its check, and the log
            // has it.
            await Click("WizardNext");
            // The WizardNext above returns to the summary that WizardBack left, and Done is
            // clicked from there.
            await Click("WizardDone");
            await Wait(() => vm.Page is ModsVm m && !m.Loading, 10000, "back on My mods");
            ModRowVm row = ModRow(mod);
            // On CheckedLine, only the presence of the digit 1 is tested.
            Check(row != null && row.HasChecked && row.CheckedLine.Contains("1"),
                "My mods shows the last check: " + (row == null ? "-" : row.CheckedLine));
            Check(LogHas("check wizard: done for " + mod), "the finished check is logged");
            await Shot("37e-my-mods-checked-uk-dark");

            // Deleting the log and refreshing leaves the mod list without a game log for the smoke
            // steps that follow.
            File.Delete(Path.Combine(vm.S.GameLogDir, "Stalker2.log"));
            vm.Mods.Refresh();
            await Wait(() => !vm.Mods.Loading, 10000, "my mods");
        }
    }
}
