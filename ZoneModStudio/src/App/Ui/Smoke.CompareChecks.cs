/*
 * Drives the real window through a record comparison. It searches for a test item, opens the
 * compare picker, narrows the picker by class and filter, and opens a side-by-side view against a
 * second record. It then takes one value across and applies a make-like batch, undoing each and
 * comparing the edit count and history position with values captured beforehand. Later steps
 * resize the window, switch language, and try the back button, the card menu and the command entry
 * points. The shared vm, width and height fields carry state from step to step, so the order of
 * the steps matters.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.World;

namespace ZoneModStudio.App.Ui;

/// <summary>Acceptance checks that need the real window.</summary>
public sealed partial class Smoke
{
    /// <summary>
    /// Each action is followed by a Wait or Idle before its Check, so the checks read view model
    /// state after the UI has settled. Several Check messages include the observed keys or values,
    /// so a failure shows what the view held.
    /// </summary>
    private async Task CompareChecks()
    {
        await Search("фейкова гвинт", "KindAll");
        await SelectResult(r => r.R.Ref == "base:ItemPrototypes:FakeRifle", "FakeRifle for compare");
        await Click("CardCompare", null);
        await Wait(() => vm.Dialog is ComparePickerVm, 3000, "the compare picker");
        var pick = (ComparePickerVm)vm.Dialog;
        // The picker must open on the copies chip with at least one row before the class chip is
        // tried.
        Check(pick.ChipCopies && pick.Rows.Count > 0, "the picker starts with the copies of this item");
        await Shot("41a-compare-picker-uk-dark", false);

        await Choose("PickClass");
        var dlcRow = pick.Rows.FirstOrDefault(r => r.R.Key == "FakeDlcRifle");
        // With the class chip on, the DLC rifle must be listed and the pistol key must be absent.
        Check(dlcRow != null && !pick.Rows.Any(r => r.R.Key == "GunPM_HG"),
            "the class chip lists rifles: " + string.Join(",", pick.Rows.Select(r => r.R.Key).ToArray()));
        await Type("PickFilter", "Сайга", null);
        // The filter text must widen the search index past 400 records, which shows the filter
        // searches all weapons rather than only the listed rows.
        await Wait(() => vm.S.Index.Records.Count > 400, 3000, "the filter searches every weapon");
        await Choose("PickClass");
        // The DLC row is looked up again after choosing the class chip a second time, so the
        // selection uses a row from the list as it stands now.
        dlcRow = pick.Rows.First(r => r.R.Key == "FakeDlcRifle");
        await SelectInList("PickList", dlcRow, "FakeDlcRifle");
        await Wait(() => vm.Editor.HasCompare, 3000, "the compare view");

        var cmp = vm.Editor.Compare;
        Check(Find<FrameworkElement>("CompareView", null) != null && !vm.Editor.ShowCardArea, "the compare view replaces the card");
        var cost = cmp.Rows.First(r => r.Row.FieldId == "item.cost");
        // The take below expects the stored value 20000.0, so the B text of the cost row must
        // start with 20.
        Check(cost.CanTake && cost.BText.StartsWith("20", StringComparison.Ordinal), "cost differs: " + cost.BText);
        Check(cmp.Rows.Any(r => r.Row.FieldId == "weapon.damage" && r.Problem == Loc.Get("cmp.shared")), "the shared damage record says so");
        await Shot("41-compare-uk-dark", false);

        // This count is the baseline for every later undo check in the compare view.
        int edits = vm.S.Project.Edits.Count;
        // Only the CompareTake button whose Tag is the cost row is clicked, so exactly one value
        // is taken.
        await Click("CompareTake", b => b.Tag == cost);
        // The new edit must target the Cost path on FakeRifle and record the B record's ref under
        // origin.from.
        Check(vm.S.Project.Edits.Count == edits + 1 && vm.S.Project.Edits.Any(e =>
                e.Root == "FakeRifle" && e.PathText == "Cost" && e.Value == "20000.0"
                && e.Raw.Obj("origin") != null && e.Raw.Obj("origin").Str("from") == "dlc1:ItemPrototypes:FakeDlcRifle"),
            "← takes the value from B with origin from");
        Check(vm.Toasts.Any(t => t.TextKey == "ui.toast.takeone"), "a toast says what was taken");
        vm.Editor.Undo();
        await Idle();
        Check(vm.S.Project.Edits.Count == edits, "undo removes the taken value");

        await Choose("CompareTabAll");
        Check(cmp.IsAllTab && cmp.Groups.Count > 0, "all differences");
        await Shot("41c-compare-all-uk-dark", false);
        await Choose("CompareTabMain");

        // Make like must add its edits as one undo step. Comparing History.Position, not the edit count,
        // is what proves this.
        int depth = vm.Editor.History.Position;
        await Click("CompareMakeLike", null);
        await Wait(() => vm.Dialog is MakeLikeVm, 3000, "the make-like sheet");
        var like = (MakeLikeVm)vm.Dialog;
        // The make-like sheet must check at least two differing fields and also report other
        // changes.
        Check(like.Count >= 2 && like.HasAlso, "make-like checks the differing fields and says what else changes: " + like.Count);
        await Shot("41b-make-like-uk-dark", false);
        await Click("MakeLikeApply", null);
        await Idle();
        // Make-like may add two or more edits, yet History.Position must advance by exactly one.
        Check(vm.Dialog == null && vm.S.Project.Edits.Count >= edits + 2 && vm.Editor.History.Position == depth + 1,
            "make-like applies the checked rows as one undo step");
        Check(LogHas(new[] { "make-like: base:ItemPrototypes:FakeRifle like dlc1:ItemPrototypes:FakeDlcRifle" }), "make-like is logged");
        vm.Editor.Undo();
        await Idle();
        Check(vm.S.Project.Edits.Count == edits, "one undo returns every make-like value");

        // The old size is saved so that it can be restored after the narrow-window checks.
        int oldWidth = width, oldHeight = height;
        width = 960;
        height = 560;
        await Resize(width, height);
        Check(cmp.Compact, "the compare rows stack on a narrow window");
        // The list of clipped elements is captured while the window is narrow, but it is asserted
        // only after the size is restored.
        var clipped = Shots.Clipped(shell);
        // The narrow screenshot is taken only when a shots directory is set.
        if (ShotsDir != null)
            await Shot("41d-compare-960x560-uk-dark", false);
        width = oldWidth;
        height = oldHeight;
        await Resize(oldWidth, oldHeight);
        Check(clipped.Count == 0, "the compare view fits 960x560: " + string.Join(" | ", clipped.ToArray()));

        vm.Editor.Query = "";
        await Idle();
        Check(vm.Editor.HasCompare, "clearing the search keeps the comparison");

        // After the no-Cyrillic check in English, the language goes back to Ukrainian because the
        // later title check matches the Ukrainian record name.
        vm.SetLanguage("en");
        await Idle();
        NoCyrillic("the compare view", NamesOnScreen());
        await Shot("41-compare-en-dark", false);
        vm.SetLanguage("uk");
        await Idle();

        Check(Find<FrameworkElement>("CompareHeadB", null) != null && cmp.Rows.Any(r => r.Marker == "≠"),
            "the B column has a header and the marker sits by the B value");
        await Choose("CompareTabAll");
        Check(Find<FrameworkElement>("CompareOnlyDiff", null) == null && Find<FrameworkElement>("CompareAllHeadB", null) != null,
            "All differences has an A and B header and no differences-only box");
        await Choose("CompareTabMain");
        await Click("CompareBack", null);
        Check(!vm.Editor.HasCompare && vm.Editor.ShowCardArea, "back returns to the card");

        await ClickMenu(Need<Button>("CardMore", null), "CardMenuMakeLike");
        // The picker title must contain the record name, and a DialogTitle text block must show
        // that exact title.
        Check(vm.Dialog is ComparePickerVm likePick && likePick.Title.Contains("Фейкова гвинтівка")
                && Find<TextBlock>("DialogTitle", t => t.Text == likePick.Title) != null,
            "Make like… opens the picker first, with the record name as the game writes it");
        await Click("PickClose", null);

        // The command is executed directly, without a key press.
        vm.CompareCardCmd.Execute(null);
        await Idle();
        Check(vm.Dialog is ComparePickerVm, "Ctrl+Shift+C opens the compare picker");
        await Click("PickClose", null);
        // The card is closed so that each loop pass starts from a fresh card.
        vm.Editor.CloseCard();

        int startWidth = width, startHeight = height;
        // At 960x560 and then 1280x720, the buttons on a fresh card and the picker-to-compare path
        // are checked again. The 150 % scaled shots and the make-like sheet run only at 1280 wide.
        foreach (var size in new[] { new[] { 960, 560 }, new[] { 1280, 720 } })
        {
            width = size[0];
            height = size[1];
            await Resize(width, height);
            await Search("фейкова гвинт", "KindAll");
            await SelectResult(r => r.R.Ref == "base:ItemPrototypes:FakeRifle", "FakeRifle on a short window");
            await Idle();
            Check(Find<Button>("CardCompare", null) != null && Find<Button>("CardMore", null) != null,
                "Compare and ⋯ are on a fresh card at " + width + "x" + height
                + " (header folded: " + vm.Editor.Card.HeaderCollapsed + ")");
            await Click("CardCompare", null);
            await Wait(() => vm.Dialog is ComparePickerVm, 3000, "the compare picker on a short window");
            var picker = (ComparePickerVm)vm.Dialog;
            if (width == 1280)
                await Scaled("41a-compare-picker-uk-dark-150pct", 1.5, 1280, 720);
            await Choose("PickClass");
            await SelectInList("PickList", picker.Rows.First(r => r.R.Key == "FakeDlcRifle"), "FakeDlcRifle");
            await Wait(() => vm.Editor.HasCompare, 3000, "the compare view on a short window");
            if (width == 1280)
            {
                await Scaled("41-compare-uk-dark-150pct", 1.5, 1280, 720);
                await Click("CompareMakeLike", null);
                await Wait(() => vm.Dialog is MakeLikeVm, 3000, "the make-like sheet at 150 %");
                await Scaled("41b-make-like-uk-dark-150pct", 1.5, 1280, 720);
                // The sheet is cancelled rather than applied, so this pass adds no edits.
                await Click("MakeLikeCancel", null);
            }
            await Click("CompareBack", null);
            vm.Editor.CloseCard();
        }
        // The size from before the loop is restored for whatever runs next.
        width = startWidth;
        height = startHeight;
        await Resize(startWidth, startHeight);
    }
}
