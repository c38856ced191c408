using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Present;

namespace ZoneModStudio.App.Ui
{
    /// <summary>The smoke scenario. It drives the app itself through the same automation
    /// ids a user would click.</summary>
    public sealed partial class Smoke
    {
        private async Task ModTextScenarioAsync()
        {
            Check(r2Path != null, "the R2 mod exists");
            await GoEditor();

            // The mod text tab of the project panel.
            await Click("WhatButton");
            await Wait(() => vm.Dialog is ProjectPanelVm, 3000, "what will be written");
            await Choose("WhatTabModText");
            var pp = (ProjectPanelVm)vm.Dialog;
            await Wait(() => pp.ModText != null, 3000, "mod text");
            var mt = pp.ModText!;

            // -- The mod as one text: a header and names, no vanilla numbers.
            Check(mt.Text.StartsWith("# zms-text 1") && mt.Text.Contains("Фейкова гвинтівка"), "the text has the header and names");
            // The text carries only the mod's values, so the base numbers must be absent.
            Check(!mt.Text.Contains("0.42") && !mt.Text.Contains("23"), "no vanilla numbers in the text");

            await FullSet("76-modtext", false);
            await Fit("76-modtext-uk-dark-960x560", 1.0, 960, 560);
            await SmallCheck("what will be written");
            // The summary mark: this text is the mod.
            Check(mt.SummaryKind == StatusKind.Yes, "a text equal to the mod shows a positive mark");

            // -- Mistakes: "вага" is mistyped and a number has a space in it.
            // There are two errors, and nothing is applied.
            var clean = mt.Text;
            mt.Text = clean + "\r\nФейкова аптечка · вагга = 1,4\r\nФейкова аптечка · вага = 1 400\r\n";
            // The text is reparsed explicitly and the app idled before the errors are read.
            mt.Reparse();
            await Idle();
            // Errors follow line order: the misspelled field comes first, the spaced number
            // second.
            Check(mt.HasErrors && mt.Errors.Count == 2 && mt.Errors[0].Contains("вагга") && mt.Errors[1].Contains("пробіл"),
                  "two errors with line numbers, the second asks to remove the spaces: " + string.Join(" | ", mt.Errors));
            Check(!mt.CanApply, "nothing is applied with errors");
            await ShotLight("76b-modtext-errors", false);

            // -- One change from the text: one click adds it as one edit.
            mt.Text = clean + "\r\nФейкова аптечка · вага = 0,5\r\n";
            mt.Reparse();
            await Idle();
            // The count is taken right before the click, so the single new edit belongs to Apply.
            var editsBefore = vm.S.Project.Edits.Count;
            await Click("ModTextApply");
            Check(vm.S.Project.Edits.Count == editsBefore + 1, "one change added from the text");

            // -- Linked to a file: an external change with a mistake is shown as a banner.
            var txt = Path.Combine(R2Tmp, "R2Mod.zms.txt");
            mt.SaveTo(txt);
            // The link is compared as a full path.
            Check(File.Exists(txt) && vm.TextLinkPath == Path.GetFullPath(txt), "the text is linked to a file");
            await Click("WhatCloseX");
            // The linked text is read once, so both outside edits replace the same applied line
            // "вага = 0,5" and the second one is independent of the first.
            var linked = File.ReadAllText(txt);
            // The field name "ваг" is mistyped, so this outside change cannot be applied and has
            // to show the banner instead.
            File.WriteAllText(txt, linked.Replace("Фейкова аптечка · вага = 0,5", "Фейкова аптечка · ваг = 0,7"));
            // The change handler is called directly, so the reaction happens at a known point, and
            // Idle lets the banner appear before it is checked.
            vm.TextFileChanged();
            await Idle();
            Check(vm.Banners.Any(x => x.Id == "modtextchanged"), "the external change shows a banner");
            await ShotLight("76c-modtext-banner", false);

            // A clean change in the file is applied and the banner goes.
            File.WriteAllText(txt, linked.Replace("Фейкова аптечка · вага = 0,5", "Фейкова аптечка · вага = 0,6"));
            vm.TextFileChanged();
            await Idle();
            // The file holds the comma decimal "0,6" but the stored edit holds "0.6", so this
            // check also covers number reading.
            Check(vm.S.Project.Edits.Any(e => e.Root == "FakeMedkit" && e.Value == "0.6"), "a clean change in the file is applied");
            Check(!vm.Banners.Any(x => x.Id == "modtextchanged"), "the banner is gone");

            // The link is dropped so it does not outlive this scenario.
            vm.TextUnlink();
        }

        private async Task ClassCompareScenarioAsync()
        {
            await OpenRecord("base:ItemPrototypes:FakeRifle");
            // The cost change makes the rifle a changed point for the plot checks below.
            await SetField("item.cost", "15000", null, "InheritOnly");

            // The plot is opened from the card's "more" menu.
            await ClickIn("CardMenuPlot", "CardMore", b => true);
            await Wait(() => vm.Dialog is PlotVm, 5000, "class plot");

            // Cost against weight.
            var c = (PlotVm)vm.Dialog!;
            c.XPicker.Select("item.cost");
            c.YPicker.Select("item.weight");
            await Idle();
            Check(c.HasPoints && c.Model!.Points.Any(p => p.Changed), "a mod point on the plot");
            // Align is not available on the plot.
            Check(!c.AlignCmd.CanExecute(null), "align is disabled");
            Check(Find<PlotCanvas>("PlotCanvas") != null, "the plot is drawn");

            // The same data as a table.
            await FullSet("77-plot", true);
            c.TableOpen = true; await Idle();
            await ShotLight("77b-plot-table", false);

            // -- "only changed".
            c.OnlyChanged = true; await Idle();
            await ShotLight("77c-plot-mod-point", false);
            await Fit("77-plot-uk-dark-960x560", 1.0, 960, 560);
            await SmallCheck("the class plot");

            // Close the plot.
            await Click("PlotClose");
        }
    }
}
