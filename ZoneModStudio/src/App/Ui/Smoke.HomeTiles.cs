/*
 * Smoke-test steps that drive the editor view model through its home page, checking the kind
 * tiles, the goal tiles, the goal sheets they open, the tile layout at two window sizes and the
 * on-screen language. Both methods begin by going to the editor, closing any card, clearing the
 * query and choosing all kinds, so the tiles reflect the whole index and not a previous search.
 * The goal-tile run saves and restores the shared width and height fields around its resize and
 * ends by switching back to Ukrainian.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Ui;


public sealed partial class Smoke
{
    async Task FakeHomeTiles()
    {
        await GoEditor();
        vm.Editor.CloseCard();
        vm.Editor.Query = "";
        await Choose("KindAll");
        await Idle();

        var weapons = vm.Editor.Tiles.FirstOrDefault(x => x.Kind == "weapon");
        // The tile count must equal the number of weapon groups in the index, not the number of
        // individual entries.
        Check(weapons != null && weapons.Count == vm.S.Index.KindCounts(false, "uk").GroupCount("weapon"), "the weapon tile counts weapon groups");
        await Click("TileWeapon");
        Check(vm.Editor.KindWeapon && vm.Editor.Results.Count > 0, "a tile sets the kind");
        // Child rows are excluded, so only top-level rows are compared with the tile's group
        // count.
        Check(vm.Editor.Results.Count(r => !r.IsChild) == weapons.Count, $"the tile count equals the rows it opens: {weapons.Count} vs {vm.Editor.Results.Count(r => !r.IsChild)}");

        // Resets the kind filter and query so later steps start from the same state.
        await Choose("KindAll");
        vm.Editor.Query = "";
        await Idle();
    }

    async Task FakeGoalTiles()
    {
        await GoEditor();
        vm.Editor.CloseCard();
        vm.Editor.Query = "";
        await Choose("KindAll");
        await Idle();

        // Only positions 0, 1, 2 and 7 are pinned, which checks the order at the start and the end
        // of the list.
        Check(vm.Editor.GoalTiles.Count == 8 && vm.Editor.GoalTiles[0].Id == "price" && vm.Editor.GoalTiles[1].Id == "durability" && vm.Editor.GoalTiles[2].Id == "mutants" && vm.Editor.GoalTiles[7].Id == "difficulty", "eight goal tiles, the editable ones first");
        Check(Find<FrameworkElement>("CoreStrip", null) != null && vm.Editor.CoreStrip && vm.Editor.P != null, "the core strip shows once a mod exists while the checks of this game version are unknown");
        Check(!vm.Editor.HomeCompact && vm.Editor.TileColumns == 4, "four columns on a wide window");

        var carry = vm.Editor.GoalTiles.First(t => t.Id == "carry");
        // Formatting the template with an empty argument and trimming leaves its fixed wording, so
        // this works whatever the count is; a tile with no changes skips it.
        Check(!carry.HasChanges || carry.ChangesText.Contains(Loc.F("goal.carry.count", "").Trim()), $"the carry count says it counts item weights: {carry.ChangesText}");
        Check(carry.TagKind == "notyet" && carry.IsOutline, "carry weight says honestly that it is not in Studio yet");
        var price = vm.Editor.GoalTiles.First(t => t.Id == "price");
        Check(price.TagKind == null && price.Target.Target == "sheet", "price opens its goal sheet");
        // Without a project there is nothing to count. Otherwise the tile must match the edits
        // whose raw fieldId is item.weight.
        Check(vm.S.Project == null || carry.Changes == vm.S.Project.Edits.Count(e => e.Raw.Str("fieldId") == "item.weight"), $"the carry tile counts the mod's weight changes: {carry.Changes}");
        await ShotLight("38-home-goal-tiles", false);
        await Scaled("38-home-goal-tiles-uk-dark-150pct", 1.5, 1280, 720);

        await Click("GoalTile:carry");
        Check(vm.Editor.HasSheet && vm.Editor.Sheet.IsNotYet && !vm.Editor.ShowHomePage, "the carry tile opens an honest goal sheet");
        Check(vm.Editor.Sheet.Kicker == Loc.Get("goal.sheet.kicker") && vm.Editor.Sheet.ActionList.Any(x => x.Id == "GoalInstead" && x.Label == Loc.Get("goal.carry.instead")), "the carry sheet offers to make items lighter, and its kicker does not repeat the title");
        await Shot("38b-goal-sheet-notyet-uk-dark", false);
        await Click("GoalSheetClose");
        Check(!vm.Editor.HasSheet && vm.Editor.ShowHomePage, "the sheet closes back to the home page");

        await Click("GoalTile:price");
        Check(vm.Editor.HasSheet && !vm.Editor.Sheet.IsNotYet && vm.Editor.KindItem, "the price tile lists items and explains the field");
        Check(vm.Editor.Sheet.Title == Loc.Get("goal.price.tile.title") && vm.Editor.Sheet.ActionList.Any(x => x.Id == "GoalShow:trader") && vm.Editor.Sheet.ActionList.Any(x => x.Id == "GoalExample"),
            $"the price sheet is titled like its tile and offers traders and an example: {string.Join(",", vm.Editor.Sheet.ActionList.Select(x => x.Id).ToArray())}");
        Check(LogHas(new[] { "tile used: price -> sheet" }), "the tile is logged");
        await Shot("38c-goal-sheet-price-uk-dark", false);
        await Click("GoalSheetClose");

        // The width and height fields are saved here and written back below so later shots use the
        // normal size.
        var oldWidth = width;
        var oldHeight = height;
        width = 960;
        height = 560;
        await Resize(width, height);
        await Idle();
        Check(vm.Editor.HomeCompact && vm.Editor.TileColumns == 2, "two columns on a narrow window");
        // Clipping is measured at 960x560 but checked only after the window is restored, so a
        // failed check still leaves the normal size behind.
        var clipped = Shots.Clipped(shell);
        // The compact screenshot is taken only when a screenshot folder is set.
        if (ShotsDir != null)
            await Shot("38d-home-compact-960x560-uk-dark", false);
        width = oldWidth;
        height = oldHeight;
        await Resize(oldWidth, oldHeight);
        Check(clipped.Count == 0, $"the home page fits 960x560: {string.Join(" | ", clipped.ToArray())}");

        vm.SetLanguage("en");
        await Idle();
        // After switching to English, no name on screen may contain Cyrillic.
        NoCyrillic("the editor home", NamesOnScreen());
        await Shot("38-home-goal-tiles-en-dark", false);
        // Restores Ukrainian, the language these checks assume, for example in the KindCounts call
        // with "uk".
        vm.SetLanguage("uk");
        await Idle();
    }
}
