using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using ZoneModStudio.App.Vm;

namespace ZoneModStudio.App.Ui;

public sealed partial class Smoke
{
    private sealed partial class ant
    {
        internal async Task CheckSearch()
        {
            await kix.Search("пістолет", "KindAll");
            kix.Check(kix.vm.Editor.Results.Any((ResultVm r) => r.R.Key == "GunPM_HG"), "«пістолет» finds the _HG pistol by class");

            await kix.Search("ПМ", "KindAll");
            // Checks the first row, not just presence, because the alias must outrank class
            // matches.
            kix.Check(kix.vm.Editor.Results.Count > 0 && kix.vm.Editor.Results[0].R.Key == "GunPM_HG", "the alias «ПМ» puts the PM first");

            await kix.Search("аптчка", "KindAll");
            // Suggestions are expected only when the typo finds nothing.
            kix.Check(kix.vm.Editor.NoResults && kix.vm.Editor.Suggestions.Any((ExampleVm s) => s.Text == "Фейкова аптечка"), "a typo suggests the right name");

            await kix.Click("Suggestion", (Button b) => (b.DataContext as ExampleVm)?.Text == "Фейкова аптечка");
            kix.Check(kix.vm.Editor.Query == "Фейкова аптечка" && kix.vm.Editor.Results.Count > 0, "a suggestion fills the search");

            await kix.Search("фейков", "KindAll");
            string weaponCount = kix.vm.Editor.CountWeapon;
            await kix.Search("фейков", "KindWeapon");
            // Only top-level rows count, because copies nested under a group would inflate the
            // total. The chip's text was read under KindAll, so it must match the formatted row
            // count once filtered to weapons.
            kix.Check(weaponCount == Fmt.Count(kix.vm.Editor.Results.Count((ResultVm r) => !r.IsChild)), "the weapon chip counts the weapon rows: " + weaponCount + " vs " + kix.vm.Editor.Results.Count((ResultVm r) => !r.IsChild));
            kix.Check(kix.vm.Editor.ResultsKicker.EndsWith(weaponCount, StringComparison.Ordinal), "the results header uses the same unit: " + kix.vm.Editor.ResultsKicker);
            await kix.Choose("KindAll");

            await kix.Search("Фейкова гвинтівка", "KindAll");
            ResultVm resultVm = kix.vm.Editor.Results.FirstOrDefault((ResultVm r) => r.R.Key == "FakeRifle");
            kix.Check(resultVm != null && resultVm.IsGroup && resultVm.CopyCount >= 1, "same-name copies are grouped under the regular weapon");
            // This must run before ToggleGroup, since expanding adds child rows.
            kix.Check(!kix.vm.Editor.Results.Any((ResultVm r) => r.IsChild), "the group starts collapsed");
            kix.vm.Editor.ToggleGroup(resultVm);
            // Wait for idle so the expanded rows exist before checking.
            await kix.Idle();
            kix.Check(kix.vm.Editor.Results.Any((ResultVm r) => r.IsChild && r.R.Key == "FakeRifleVariant"), "expanding shows the copy");
            kix.vm.Editor.ToggleGroup(kix.vm.Editor.Results.First((ResultVm r) => r.R.Key == "FakeRifle"));
            await kix.Idle();
            await kix.Shot("05b-search-groups-uk-dark", false);

            await kix.Search("фейкова гвинт", "KindAll");
            await kix.SelectResult((ResultVm r) => r.R.Ref == "base:ItemPrototypes:FakeRifle", "FakeRifle");
        }
    }
}
