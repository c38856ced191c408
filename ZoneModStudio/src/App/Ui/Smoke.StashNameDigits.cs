using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        /// <summary>Saving a stash through the app CHANGES its Spawn SID, and the
        /// toast says so. The sheet is driven on the view-model, the way the other smokes drive editors.</summary>
        private async Task StashChange(string spawnBefore)
        {
            vm.OpenStash(vm.S.Project.RecordsOf("stash")[0].Str("id"));
            await Wait(() => StashSheet != null && StashSheet.Title == Loc.Get("stash.title.edit"), 10000,
                "the stash opens for editing");
            StashSheet.GoTo(3);
            // The sheet page must render before its fields can be typed into.
            await Idle();
            await Type("StashItemCount", "3", t => t.DataContext is StashItemRowVm r && r.Name.Contains("Сидоровича"));
            // The new-code notice appears only after the edited count is noticed, so it is awaited
            // before the check.
            await Wait(() => Find<FrameworkElement>("StashNewCode") is not null, 3000, "the change is noticed");
            Check(Find<FrameworkElement>("StashNewCode") is not null, "the sheet says the stash gets a new code");
            await Click("StashFinish");
            await Wait(() => vm.Dialog is null, 3000, "saved");
            var after = new StashRecord(vm.S.Project.RecordsOf("stash")[0]);
            // The SID is read from a fresh StashRecord over the saved project record, not from the
            // view-model, and the check requires revision 2.
            Check(after.SpawnSid != spawnBefore && after.Rev == 2,
                $"the spawn SID changes with the content: {spawnBefore} → {after.SpawnSid}");
            Check(vm.Toasts.Any(t => t.TextKey == "stash.newcode"), "the toast says so");

            await Click("InstallButton");
            // Either an InstalledVm dialog or no dialog counts as done, but only once the app is
            // no longer busy and reports the project installed.
            await Wait(() => (vm.Dialog is InstalledVm || vm.Dialog is null) && !vm.IsBusy && vm.ProjectInstalled,
                20000, "the install");
            vm.Dialog = null;
            await GoMods();
            var row = ModRow("OwnSmokeB")!;
            Check(row is not null && row.OwnLines.Any(l => l.Kind == "stash" &&
                l.Text.Contains("Дах баржі") && l.Text.Contains("500")),
                "My mods lists the stash line");
            Check(row.OwnLines.Any(l => l.Kind == "addition") && row.OwnLines.Any(l => l.Text.Contains("продає 1 торговець")),
                "and the trader and addition lines: " + string.Join(" | ", row.OwnLines.Select(l => l.Text).ToArray()));
            var grid = Find<FrameworkElement>("ModOwnLines",
                f => f is DataGrid g && g.DataContext is ModRowVm m && ReferenceEquals(m, row));
            if (grid is not null) { grid.BringIntoView(); await Idle(); } // the grid realizes only the viewport
            // The count text must start with the two own items and name the stash and the sale
            // separately.
            Check(row.OwnCountText.StartsWith(Loc.F("own.mods.line.count", 2), StringComparison.Ordinal) &&
                row.OwnCountText.Contains(Loc.F("own.count.stashes", 1)) &&
                row.OwnCountText.Contains(Loc.F("own.count.sales", 1)),
                "the count names the two own items and counts the stash and the sale apart: " + row.OwnCountText);
            await ShotLight("93-own-mymods-stash");
        }

        /// <summary>A mod name that breaks the digit rule is refused in the new mod
        /// dialog with a suggestion; an older mod that already has such a name is refused by Build, which
        /// offers the rename, and the renamed mod builds.</summary>
        private async Task NameDigits()
        {
            await GoEditor();
            await Click("NewMod2");
            await Wait(() => vm.Dialog is NewProjectVm, 3000, "the new mod dialog");
            await Type("NewName", "Foo_2");
            var np = (NewProjectVm)vm.Dialog!;
            Check(np.HasProblem && np.Problem == Loc.Get("name.digits") &&
                np.HasSuggestion && np.Suggestion.Contains("Foo2"),
                $"Foo_2 is refused with a suggestion: {np.Problem} / {np.Suggestion}");
            await Shot("95-name-digits-uk-dark");
            // The dialog is dropped without creating a mod; the older mod below is written by hand
            // instead.
            vm.Dialog = null;

            // An older mod on disk (0.2.x never had the rule) — opening and building hit E44.
            var path = vm.S.ProjectPathFor("Foo_2");
            fooPath = path; // kept for the E2E below
            var p = Project.Create("FooTwo", "Фу", "Foo", "");
            // modName is set after Create so the name with the digit rule broken reaches disk
            // unchanged; Create itself was given "Foo".
            p.Data["modName"] = "Foo_2"; // hand-crafted, not through Create's sanitiser
            EditService.Set(p, vm.S.Index, vm.S.Index.Get("base", "ItemPrototypes", "FakeMedkit"),
                new List<string> { "Weight" }, "item.weight", "0,4", false);
            p.Save(path);
            vm.OpenProject(path, true);
            await Wait(() => vm.S.Project is not null && vm.S.Project.ModName == "Foo_2",
                5000, "the 0.2.x-style mod opens");

            await Build();
            await Wait(() => vm.Dialog is MessageVm m && m.Id == "namedigits", 5000,
                "Build refuses with E44 and offers a rename");
            await Shot("95b-name-digits-build-uk-dark");
            // The mark is taken before the rename click, so WaitBuilt only accepts a build that
            // finishes after the rename.
            var mark = MarkBuild();
            await Click("NameDigitsRename");
            await WaitBuilt(mark, 20000);
            vm.Dialog = null;
            // Both the project's name and the built pak file name must carry the renamed form.
            Check(vm.S.Project.ModName == "Foo2" && Path.GetFileName(vm.LastBuild!.PakPath) == "Foo2_P.pak",
                "renamed to Foo2 and built");
            Check(LogHas("mod renamed for the name rule: Foo_2"), "logged");
        }
    }
}
