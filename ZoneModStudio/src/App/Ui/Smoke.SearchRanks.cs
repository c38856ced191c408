/*
 * Runs the editor's search through the live interface and checks ranking, alias hits, typo
 * suggestions, filter counts and grouping of same-name copies. Every step reads and changes the
 * shared vm.Editor state, so order matters: the filter left on KindWeapon is reset by
 * Choose("KindAll") before the grouping checks.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ZoneModStudio.App.Vm;

namespace ZoneModStudio.App.Ui;

/// <summary>
/// Check the compiled interface by running it.
/// </summary>
public sealed partial class Smoke
{
    private async Task FakeSearchRanks()
    {
        await Search("пістолет", "KindAll");
        Check(vm.Editor.Results.Any(r => r.R.Key == "GunPM_HG"), "«пістолет» finds the _HG pistol by class");

        await Search("ПМ", "KindAll");
        Check(vm.Editor.Results.Count > 0 && vm.Editor.Results[0].R.Key == "GunPM_HG", "the alias «ПМ» puts the PM first");

        await Search("аптчка", "KindAll");
        Check(vm.Editor.NoResults && vm.Editor.Suggestions.Any(s => s.Text == "Фейкова аптечка"), "a typo suggests the right name");

        await Click("Suggestion", b => b.DataContext is ExampleVm p && p.Text == "Фейкова аптечка");
        Check(vm.Editor.Query == "Фейкова аптечка" && vm.Editor.Results.Count > 0, "a suggestion fills the search");

        await Search("фейков", "KindAll");
        // The chip is read under KindAll and compared with the non-child rows under KindWeapon.
        // The count goes through Fmt.Count so both sides are the same formatted string.
        var weaponChip = vm.Editor.CountWeapon;
        await Search("фейков", "KindWeapon");
        var weaponRows = vm.Editor.Results.Count(r => !r.IsChild);
        Check(weaponChip == Fmt.Count(weaponRows), "the weapon chip counts the weapon rows: " + weaponChip + " vs " + weaponRows);
        // Ordinal comparison, so the header must end with exactly the chip's text.
        Check(vm.Editor.ResultsKicker.EndsWith(weaponChip, StringComparison.Ordinal), "the results header uses the same unit: " + vm.Editor.ResultsKicker);

        await Choose("KindAll");
        await Search("Фейкова гвинтівка", "KindAll");
        var group = vm.Editor.Results.FirstOrDefault(r => r.R.Key == "FakeRifle");
        Check(group != null && group.IsGroup && group.CopyCount >= 1, "same-name copies are grouped under the regular weapon");
        Check(!vm.Editor.Results.Any(r => r.IsChild), "the group starts collapsed");

        // Idle is awaited after toggling so the expanded rows exist before the check.
        vm.Editor.ToggleGroup(group);
        await Idle();
        Check(vm.Editor.Results.Any(r => r.IsChild && r.R.Key == "FakeRifleVariant"), "expanding shows the copy");

        // Collapses the group again so the screenshot shows it collapsed.
        vm.Editor.ToggleGroup(vm.Editor.Results.First(r => r.R.Key == "FakeRifle"));
        await Idle();
        await Shot("05b-search-groups-uk-dark", false);

        await Search("фейкова гвинт", "KindAll");
        await SelectResult(r => r.R.Ref == "base:ItemPrototypes:FakeRifle", "FakeRifle");
    }
}
