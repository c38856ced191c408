/*
 * Drives the search panel through a scripted sequence and asserts each outcome with smoke.Check:
 * matching by class and alias, typo suggestions, weapon-chip counts and same-name grouping. Every
 * step awaits Search, Click or Idle before reading vm.Editor, so each check sees the settled
 * result list.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using ZoneModStudio.App.Vm;

namespace ZoneModStudio.App.Ui;

public sealed partial class Smoke
{
    private sealed partial class FakeFlowSteps
    {
        internal async Task CheckSearch()
        {
            await smoke.Search("пістолет", "KindAll");
            // This query names no item directly, so the check only requires the pistol to appear
            // somewhere in Results.
            smoke.Check(smoke.vm.Editor.Results.Any((ResultVm r) => r.R.Key == "GunPM_HG"), "«пістолет» finds the _HG pistol by class");

            await smoke.Search("ПМ", "KindAll");
            // The Count guard keeps Results[0] from being read on an empty list.
            smoke.Check(smoke.vm.Editor.Results.Count > 0 && smoke.vm.Editor.Results[0].R.Key == "GunPM_HG", "the alias «ПМ» puts the PM first");

            await smoke.Search("аптчка", "KindAll");
            smoke.Check(smoke.vm.Editor.NoResults && smoke.vm.Editor.Suggestions.Any((ExampleVm s) => s.Text == "Фейкова аптечка"), "a typo suggests the right name");

            // Only a button whose DataContext is an ExampleVm with this text is clicked; the
            // null-conditional skips buttons bound to anything else.
            await smoke.Click("Suggestion", (Button b) => (b.DataContext as ExampleVm)?.Text == "Фейкова аптечка");
            smoke.Check(smoke.vm.Editor.Query == "Фейкова аптечка" && smoke.vm.Editor.Results.Count > 0, "a suggestion fills the search");

            await smoke.Search("фейков", "KindAll");
            // The chip total is read under KindAll, then compared with the top-level rows shown
            // under KindWeapon; child rows are excluded.
            string weaponCount = smoke.vm.Editor.CountWeapon;
            await smoke.Search("фейков", "KindWeapon");
            smoke.Check(weaponCount == Fmt.Count(smoke.vm.Editor.Results.Count((ResultVm r) => !r.IsChild)), "the weapon chip counts the weapon rows: " + weaponCount + " vs " + smoke.vm.Editor.Results.Count((ResultVm r) => !r.IsChild));
            smoke.Check(smoke.vm.Editor.ResultsKicker.EndsWith(weaponCount, StringComparison.Ordinal), "the results header uses the same unit: " + smoke.vm.Editor.ResultsKicker);
            // Resets the filter so later searches are not limited to weapons.
            await smoke.Choose("KindAll");

            await smoke.Search("Фейкова гвинтівка", "KindAll");
            ResultVm resultVm = smoke.vm.Editor.Results.FirstOrDefault((ResultVm r) => r.R.Key == "FakeRifle");
            smoke.Check(resultVm != null && resultVm.IsGroup && resultVm.CopyCount >= 1, "same-name copies are grouped under the regular weapon");
            smoke.Check(!smoke.vm.Editor.Results.Any((ResultVm r) => r.IsChild), "the group starts collapsed");
            smoke.vm.Editor.ToggleGroup(resultVm);
            // Idle lets Results refresh after the toggle, before the child rows are checked.
            await smoke.Idle();
            smoke.Check(smoke.vm.Editor.Results.Any((ResultVm r) => r.IsChild && r.R.Key == "FakeRifleVariant"), "expanding shows the copy");
            // The row is looked up again after the refresh, and the group is collapsed before the
            // screenshot.
            smoke.vm.Editor.ToggleGroup(smoke.vm.Editor.Results.First((ResultVm r) => r.R.Key == "FakeRifle"));
            await smoke.Idle();
            await smoke.Shot("05b-search-groups-uk-dark", false);

            await smoke.Search("фейкова гвинт", "KindAll");
            // Selects the row by its full Ref rather than its Key.
            await smoke.SelectResult((ResultVm r) => r.R.Ref == "base:ItemPrototypes:FakeRifle", "FakeRifle");
        }
    }
}
