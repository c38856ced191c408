/*
 * Two smoke scenarios drive the running app through its shared view model and check what appears
 * on screen. The plot scenario raises one record's cost, opens the class plot, sets the axes and
 * expects a changed point. It then toggles the table and the changed-only filter and takes
 * screenshots. The labels scenario names a record, finds the name in the title, search and
 * settings, then imports a shared pack. That pack holds one conflicting label and one for an
 * unknown record, and the scenario checks that the user's own label keeps its text. Each step
 * relies on the state left by the steps before it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Share;

namespace ZoneModStudio.App.Ui {
    public sealed partial class Smoke {
        // The record the label check names, the pack dialog, and what the checks wait for.
        sealed class LabelsProbe {
            /// <summary>
            /// The first indexed record that can be labelled and whose Kind appears in
            /// GameIndex.Kinds. It stays null if no record qualifies, and the check after the
            /// lookup reports that case.
            /// </summary>
            public ZoneModStudio.Core.Model.Record target;
            /// <summary>
            /// Set only once the pack dialog is open; PackPreviewShown reads it, so it must be
            /// assigned before that wait starts.
            /// </summary>
            public LabelsOpenVm lo;
            /// <summary>
            /// An exact match on Name, used as the predicate over search results after a lowercase
            /// query.
            /// </summary>
            public bool IsTestLabel(ResultVm r) { return r.Name == "Тестовий підпис"; }
            public bool PackPreviewShown() { return lo.HasPack; }
        }

        async Task PlotScenario() {
            await OpenRecord("base:ItemPrototypes:FakeRifle");
            // Changing the cost here is what gives the plot a changed point, which the later point
            // check needs.
            await SetField("item.cost", "15000", null, "InheritOnly", null);
            await ClickIn("CardMenuPlot", "CardMore", (Button b) => true);
            await Wait(() => vm.Dialog is PlotVm, 5000, "class plot");
            var plot = (PlotVm)vm.Dialog;
            plot.XPicker.Select("item.cost");
            plot.YPicker.Select("item.weight");
            // Idle follows the axis choice so the plot can rebuild its points before they are
            // checked.
            await Idle();
            Check(plot.HasPoints && plot.Model.Points.Any(p => p.Changed), "a mod point on the plot");
            Check(!plot.AlignCmd.CanExecute(null), "align is disabled");
            Check(Find<PlotCanvas>("PlotCanvas", null) != null, "the plot is drawn");
            await FullSet("77-plot", true);
            plot.TableOpen = true;
            await Idle();
            await ShotLight("77b-plot-table", false);
            // Each view toggle is followed by Idle, so the screenshot shows the updated plot.
            plot.OnlyChanged = true;
            await Idle();
            await ShotLight("77c-plot-mod-point", false);
            await Fit("77-plot-uk-dark-960x560", 1.0, 960, 560);
            await SmallCheck("the class plot");
            await Click("PlotClose", null);
        }

        async Task LabelsScenario() {
            var probe = new LabelsProbe();
            // Array.IndexOf returning zero or more means the record's Kind is in the list.
            probe.target = vm.S.Index.Records.FirstOrDefault(r => RecordLabels.Labelable(r) && Array.IndexOf<string>(GameIndex.Kinds, r.Kind) >= 0);
            Check(probe.target != null, "a record without a game name");
            await OpenRecord(probe.target.Ref);
            Check(Find<Button>("CardGiveName", null) != null, "the card offers a name");
            await Click("CardGiveName", null);
            await Wait(() => vm.Dialog is LabelNameVm, 3000, "name dialog");
            await Type("LabelUk", "Тестовий підпис", null);
            await Type("LabelEn", "Test label", null);
            await ShotLight("78-label-dialog", false);
            await Click("LabelOk", null);
            Check(vm.Editor.Card.Title == "Тестовий підпис" && vm.Editor.Card.IsLabelled, "the title shows the label");
            Check(Find<FrameworkElement>("CardLabelTag", null) != null, "the label tag is on screen");
            await FullSet("78b-labelled-card", false);
            await EnShotRaw("78b-labelled-card");
            await GoEditor();
            vm.Editor.CloseCard();
            await Search("тестовий підпис", "KindAll");
            Check(vm.Editor.Results.Any<ResultVm>(probe.IsTestLabel), "search finds the label");
            // Clears the query so the search does not stay applied after leaving the editor.
            vm.Editor.Query = "";
            await Choose("NavSettings");
            await Wait(() => vm.Page is SettingsVm, 3000, "settings");
            Need<Border>("LabelsCard", null).BringIntoView();
            await Idle();
            Check(((SettingsVm)vm.Page).MyLabelsLine.Contains("1"), "my labels · 1");
            // The pack starts from the user's own labels and then gains an entry whose Ref is not
            // in the index.
            var pack = RecordLabels.Share(vm.S.Labels.Mine, "Набір тесту", "Test pack", "smoke", "0.0.1-fake");
            pack.Labels.Add(new LabelEntry {
                Ref = "ItemPrototypes:NoSuchThing",
                Layer = "base",
                Uk = "Нема",
                En = "None"
            });
            // Giving the first entry other text makes it conflict with the user's own label for
            // the same record.
            pack.Labels[0].Uk = "Інший підпис";
            string code = RecordLabels.Code(pack);
            // A valid code carries the ZMSLAB1: prefix.
            Check(code.StartsWith("ZMSLAB1:") && !code.Contains("0.42"), "a labels code");
            await Click("LabelsOpenBtn", null);
            await Wait(() => vm.Dialog is LabelsOpenVm, 3000, "open pack dialog");
            await Type("LabelsCodeIn", code, null);
            probe.lo = (LabelsOpenVm)vm.Dialog;
            await Wait(new Func<bool>(probe.PackPreviewShown), 3000, "pack preview");
            Check(probe.lo.HasConflicts && probe.lo.PreviewLine.Contains("1"), "preview counts a conflict and an unknown record: " + probe.lo.PreviewLine);
            await ShotLight("78d-labels-import", false);
            await Click("LabelsAdd", null);
            // Exactly one pack must be stored, and the user's own label must still have its
            // original Ukrainian text.
            Check(vm.S.Labels.Packs.Count == 1 && vm.S.Labels.Mine.Labels[0].Uk == "Тестовий підпис", "the pack is added and your label wins");
            Need<Border>("LabelsCard", null).BringIntoView();
            await Idle();
            await FullSet("78c-settings-labels", true);
            // Reads the project file from disk to confirm the label text was not written into it.
            Check(!File.ReadAllText(vm.S.Project.FilePath).Contains("Тестовий підпис"), "labels never go into the project file");
        }
    }
}
