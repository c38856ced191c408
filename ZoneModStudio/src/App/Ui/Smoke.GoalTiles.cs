/*
 * Smoke checks of the editor home page: both methods drive the shared vm and window through
 * awaited clicks, idles and screenshots. Each first returns to the editor with no card, an empty
 * query and the all-kinds filter, so its counts come from a known state. HomeTiles matches a kind
 * tile's count against the index and against the parent rows its click opens. GoalTiles checks the
 * goal tile order and layout, opens a not-yet sheet and an editable one, shrinks the window for
 * the compact layout, and checks the English screen.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZoneModStudio.App.Vm;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        // A kind tile counts the groups of its kind and opens exactly those rows.
        async Task HomeTiles()
        {
            await GoEditor();
            vm.Editor.CloseCard();
            vm.Editor.Query = "";

            await Choose("KindAll");
            await Idle();

            // FirstOrDefault lets a missing weapon tile fail the check instead of throwing; the
            // expected number comes from the index's kind counts, called with false and "uk" as
            // they stand.
            var weapons = vm.Editor.Tiles.FirstOrDefault(x => x.Kind == "weapon");
            Check(weapons != null && weapons.Count == vm.S.Index.KindCounts(false, "uk").GroupCount("weapon"),
                "the weapon tile counts weapon groups");

            await Click("TileWeapon");
            Check(vm.Editor.KindWeapon && vm.Editor.Results.Count > 0, "a tile sets the kind");
            // Only non-child rows are counted, so the check holds when each group opens as one
            // parent row plus its children.
            Check(vm.Editor.Results.Count(r => !r.IsChild) == weapons.Count,
                "the tile count equals the rows it opens: "
                + weapons.Count + " vs " + vm.Editor.Results.Count(r => !r.IsChild));

            // Puts the kind and query back so later checks start from the all-kinds home.
            await Choose("KindAll");
            vm.Editor.Query = "";
            await Idle();
        }

        // The eight goals at the top of home.
        async Task GoalTiles()
        {
            await GoEditor();
            vm.Editor.CloseCard();
            vm.Editor.Query = "";
            await Choose("KindAll");
            await Idle();

            // Only positions 0, 1, 2 and 7 are pinned; the tiles between them may change order
            // without failing.
            Check(vm.Editor.GoalTiles.Count == 8
                && vm.Editor.GoalTiles[0].Id == "price"
                && vm.Editor.GoalTiles[1].Id == "durability"
                && vm.Editor.GoalTiles[2].Id == "mutants"
                && vm.Editor.GoalTiles[7].Id == "difficulty",
                "eight goal tiles, the editable ones first");
            Check(Find<FrameworkElement>("CoreStrip") != null && vm.Editor.CoreStrip && vm.Editor.P != null,
                "the core strip shows once a mod exists while the checks of this game version are unknown");
            Check(!vm.Editor.HomeCompact && vm.Editor.TileColumns == 4, "four columns on a wide window");

            var carry = vm.Editor.GoalTiles.First(t => t.Id == "carry");
            // Passes when carry has no changes; otherwise the text must contain the fixed wording
            // of the count string, formatted with an empty argument and trimmed.
            Check(!carry.HasChanges || carry.ChangesText.Contains(Loc.F("goal.carry.count", "").Trim()),
                "the carry count says it counts item weights: " + carry.ChangesText);
            Check(carry.TagKind == "notyet" && carry.IsOutline,
                "carry weight says honestly that it is not in Studio yet");
            var price = vm.Editor.GoalTiles.First(t => t.Id == "price");
            Check(price.TagKind == null && price.Target.Target == "sheet", "price opens its goal sheet");
            // With no project loaded this check passes; otherwise Changes must equal the edits
            // whose raw fieldId is item.weight.
            Check(vm.S.Project == null
                || carry.Changes == vm.S.Project.Edits.Count(e => e.Raw.Str("fieldId") == "item.weight"),
                "the carry tile counts the mod's weight changes: " + carry.Changes);
            await ShotLight("38-home-goal-tiles", false);
            await Scaled("38-home-goal-tiles-uk-dark-150pct", 1.5, 1280, 720);

            await Click("GoalTile:carry");
            Check(vm.Editor.HasSheet && vm.Editor.Sheet.IsNotYet && !vm.Editor.ShowHomePage,
                "the carry tile opens an honest goal sheet");
            Check(vm.Editor.Sheet.Kicker == Loc.Get("goal.sheet.kicker")
                && vm.Editor.Sheet.ActionList.Any(x => x.Id == "GoalInstead" && x.Label == Loc.Get("goal.carry.instead")),
                "the carry sheet offers to make items lighter, and its kicker does not repeat the title");
            await Shot("38b-goal-sheet-notyet-uk-dark");
            await Click("GoalSheetClose");
            Check(!vm.Editor.HasSheet && vm.Editor.ShowHomePage, "the sheet closes back to the home page");

            // An editable goal opens its sheet over a list of items.
            await Click("GoalTile:price");
            Check(vm.Editor.HasSheet && !vm.Editor.Sheet.IsNotYet && vm.Editor.KindItem,
                "the price tile lists items and explains the field");
            Check(vm.Editor.Sheet.Title == Loc.Get("goal.price.tile.title")
                && vm.Editor.Sheet.ActionList.Any(x => x.Id == "GoalShow:trader")
                && vm.Editor.Sheet.ActionList.Any(x => x.Id == "GoalExample"),
                "the price sheet is titled like its tile and offers traders and an example: "
                + string.Join(",", vm.Editor.Sheet.ActionList.Select(x => x.Id).ToArray()));
            Check(LogHas("tile used: price -> sheet"), "the tile is logged");
            await Shot("38c-goal-sheet-price-uk-dark");
            await Click("GoalSheetClose");

            // Narrow: two columns, and measurably inside the window.
            var w = width; var h = height;
            width = 960; height = 560;
            await Resize(width, height);
            await Idle();
            Check(vm.Editor.HomeCompact && vm.Editor.TileColumns == 2, "two columns on a narrow window");
            // Clipped elements are gathered at 960x560, but the window is resized back before the
            // result is checked.
            var clipped = Shots.Clipped(shell);
            // The screenshot is taken only when a shots folder is set.
            if (ShotsDir != null) await Shot("38d-home-compact-960x560-uk-dark");
            width = w; height = h;
            await Resize(w, h);
            Check(clipped.Count == 0, "the home page fits 960x560: " + string.Join(" | ", clipped.ToArray()));

            // English is checked for leftover Cyrillic names, then uk is set again, the language
            // the other shots are named for.
            vm.SetLanguage("en");
            await Idle();
            NoCyrillic("the editor home", NamesOnScreen());
            await Shot("38-home-goal-tiles-en-dark");
            vm.SetLanguage("uk");
            await Idle();
        }
    }
}
