/*
 * Drives the compare feature through the live window as a smoke test. It finds FakeRifle, opens
 * the compare picker and tries its class chip and filter, then picks FakeDlcRifle. It then checks
 * the compare rows, takes one value and undoes it, and applies make-like as one undo step and
 * undoes that. It also checks a narrow layout, the English names, the tabs, Back, and the two
 * other ways to open the picker. The steps depend on their order: the comparison must be open
 * before Take and Make like, and editsBefore is the baseline for every later edit count. The
 * shared width and height fields are restored after each resize, and at the end.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.App.Vm;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        // --- the comparison and its make-like pass ---
        async Task FakeCompare()
        {
            // The search and the result pick put FakeRifle on the card, which is the A side of
            // every comparison below.
            await Search("фейкова гвинт");
            await SelectResult(r => r.R.Ref == "base:ItemPrototypes:FakeRifle", "FakeRifle for compare");

            // The picker starts on the copies of this item, and the class chip
            // lists rifles only.
            await Click("CardCompare");
            await Wait(() => vm.Dialog is ComparePickerVm, 3000, "the compare picker");
            var pick = (ComparePickerVm)vm.Dialog!;
            // ChipCopies being on and the list not being empty show that the picker opened on the
            // copies of this item.
            Check(pick.ChipCopies && pick.Rows.Count > 0, "the picker starts with the copies of this item");
            await Shot("41a-compare-picker-uk-dark");
            // Choosing PickClass turns the class chip on; the check needs FakeDlcRifle present and
            // GunPM_HG absent, and prints every listed key if it fails.
            await Choose("PickClass");
            var dlcRow = pick.Rows.FirstOrDefault(r => r.R.Key == "FakeDlcRifle");
            Check(dlcRow != null && !pick.Rows.Any(r => r.R.Key == "GunPM_HG"),
                "the class chip lists rifles: " + string.Join(",", pick.Rows.Select(r => r.R.Key).ToArray()));

            // The filter searches every weapon; clearing the chip brings the
            // list back.
            await Type("PickFilter", "Сайга");
            // The wait ends once FakeDlcRifle appears among the filtered rows, or fails after
            // 3000.
            await Wait(() => pick.Rows.Any(r => r.R.Key == "FakeDlcRifle"), 3000, "the filter searches every weapon");
            await Choose("PickClass");
            // The row is looked up again after the chip toggle instead of reusing the earlier
            // reference; First throws if it is gone.
            dlcRow = pick.Rows.First(r => r.R.Key == "FakeDlcRifle");
            await SelectInList("PickList", dlcRow, "FakeDlcRifle");
            // Selecting the row in PickList is what opens the comparison, so HasCompare turning
            // true ends this wait.
            await Wait(() => vm.Editor.HasCompare, 3000, "the compare view");
            var cmp = vm.Editor.Compare!;
            Check(Find<FrameworkElement>("CompareView") != null && !vm.Editor.ShowCardArea,
                "the compare view replaces the card");
            var cost = cmp.Rows.First(r => r.Row.FieldId == "item.cost");
            // CanTake on the cost row marks a value that can be taken from B; BText starting with
            // "20" fits the "20000.0" that the take writes below.
            Check(cost.CanTake && cost.BText.StartsWith("20", StringComparison.Ordinal),
                "cost differs: " + cost.BText);
            Check(cmp.Rows.Any(r => r.Row.FieldId == "weapon.damage" && r.Problem == Loc.Get("cmp.shared")),
                "the shared damage record says so");
            await Shot("41-compare-uk-dark");

            // ← writes one value with an origin block, and undo removes it.
            int editsBefore = vm.S.Project.Edits.Count;
            // The predicate picks the CompareTake button whose content is the left arrow.
            await Click("CompareTake", b => (b.Content as string) == "←");
            // Exactly one new edit must appear, on root FakeRifle and path Cost, with an origin
            // object whose "from" is the B record's ref.
            Check(vm.S.Project.Edits.Count == editsBefore + 1 &&
                  vm.S.Project.Edits.Any(e => e.Root == "FakeRifle" && e.PathText == "Cost"
                                              && e.Value == "20000.0"
                                              && e.Raw.Obj("origin") != null
                                              && e.Raw.Obj("origin")!.Str("from") == "dlc1:ItemPrototypes:FakeDlcRifle"),
                  "← takes the value from B with origin from");
            Check(vm.Toasts.Any(t => t.TextKey == "ui.toast.takeone"), "a toast says what was taken");
            vm.Editor.Undo();
            await Idle();
            // After Undo the edit count must fall back to the baseline.
            Check(vm.S.Project.Edits.Count == editsBefore, "undo removes the taken value");

            // All differences shows the grouped rows.
            await Choose("CompareTabAll");
            Check(cmp.IsAllTab && cmp.Groups.Count > 0, "all differences");
            await Shot("41c-compare-all-uk-dark");
            await Choose("CompareTabMain");

            // Make-like: the checked rows apply as one undo step, and the
            // sheet says what else changes.
            int undoBefore = vm.Editor.History.Position;
            await Click("CompareMakeLike");
            await Wait(() => vm.Dialog is MakeLikeVm, 3000, "the make-like sheet");
            var makeLike = (MakeLikeVm)vm.Dialog!;
            // At least two checked fields and HasAlso must be set before Apply; the count is
            // printed on failure.
            Check(makeLike.Count >= 2 && makeLike.HasAlso,
                "make-like checks the differing fields and says what else changes: " + makeLike.Count);
            await Shot("41b-make-like-uk-dark");
            await Click("MakeLikeApply");
            await Idle();
            // The closed dialog, at least two new edits and a history advance of exactly one
            // together show that the checked rows went in as one step.
            Check(vm.Dialog == null && vm.S.Project.Edits.Count >= editsBefore + 2
                  && vm.Editor.History.Position == undoBefore + 1,
                "make-like applies the checked rows as one undo step");
            Check(LogHas("make-like: base:ItemPrototypes:FakeRifle like dlc1:ItemPrototypes:FakeDlcRifle"),
                "make-like is logged");
            // A single Undo must bring the edit count back to the baseline, so every make-like
            // value shares that step.
            vm.Editor.Undo();
            await Idle();
            Check(vm.S.Project.Edits.Count == editsBefore, "one undo returns every make-like value");

            // Narrow window: both value columns stay readable, no clipping.
            int narrowW = width, narrowH = height;
            width = 960; height = 560;
            await Resize(width, height);
            Check(cmp.Compact, "the compare rows stack on a narrow window");
            // The clipped list is taken while the window is 960x560 and checked only after the
            // window is restored.
            var narrowClipped = Shots.Clipped(shell);
            // The narrow screenshot is taken only when ShotsDir is set.
            if (ShotsDir != null) await Shot("41d-compare-960x560-uk-dark");
            width = narrowW; height = narrowH;
            await Resize(narrowW, narrowH);
            Check(narrowClipped.Count == 0,
                "the compare view fits 960x560: " + string.Join(" | ", narrowClipped.ToArray()));

            // Search stays live over the comparison: clearing it keeps the
            // comparison.
            vm.Editor.Query = "";
            await Idle();
            Check(vm.Editor.HasCompare, "clearing the search keeps the comparison");
            // NoCyrillic runs over the names on screen with English on, and the language goes back
            // to Ukrainian because the later title check expects the Ukrainian record name.
            vm.SetLanguage("en");
            await Idle();
            NoCyrillic("the compare view", NamesOnScreen());
            await Shot("41-compare-en-dark");
            vm.SetLanguage("uk");
            await Idle();
            // The B column has a header, and the changed value wears the marker.
            Check(Find<FrameworkElement>("CompareHeadB") != null
                && cmp.Rows.Any(r => r.Marker == "≠"),
                "the B column has a header and the marker sits by the B value");
            // All differences carries no "differences only" box, and its
            // headers sit above A and B.
            await Choose("CompareTabAll");
            // On the All tab the differences-only box must be gone and the B header present.
            Check(Find<FrameworkElement>("CompareOnlyDiff") == null
                && Find<FrameworkElement>("CompareAllHeadB") != null,
                "All differences has an A and B header and no differences-only box");
            await Choose("CompareTabMain");
            // Back returns to the card.
            await Click("CompareBack");
            Check(!vm.Editor.HasCompare && vm.Editor.ShowCardArea, "back returns to the card");
            // Make like… on the ⋯ menu opens the picker, and the compare
            // command does too.
            await ClickMenu(Need<Button>("CardMore"), "CardMenuMakeLike");
            var mlp = vm.Dialog as ComparePickerVm;
            // The picker's title must hold the record name, and the DialogTitle text block must
            // show that same title.
            Check(mlp != null && mlp.Title.Contains("Фейкова гвинтівка")
                  && Find<TextBlock>("DialogTitle", t => t.Text == mlp.Title) != null,
                "Make like… opens the picker first, with the record name as the game writes it");
            await Click("PickClose");
            // Runs the compare command directly; it must open the same picker as the Compare
            // button.
            vm.CompareCardCmd.Execute(null);
            await Idle();
            Check(vm.Dialog is ComparePickerVm, "Ctrl+Shift+C opens the compare picker");
            await Click("PickClose");
            // Closes the card so that each loop pass starts from a fresh card.
            vm.Editor.CloseCard();

            // Compare and ⋯ stay on a fresh card on a short window; at 1280x720
            // the picker, the comparison and the make-like sheet are shot at 150 %.
            int shortW = width, shortH = height;
            // Each size repeats the search and the pick, so Compare and ⋯ are checked on a freshly
            // opened card.
            foreach (var (sw, sh) in new[] { (960, 560), (1280, 720) })
            {
                width = sw; height = sh;
                await Resize(width, height);
                await Search("фейкова гвинт");
                await SelectResult(r => r.R.Ref == "base:ItemPrototypes:FakeRifle", "FakeRifle on a short window");
                await Idle();
                Check(Find<Button>("CardCompare") != null && Find<Button>("CardMore") != null,
                    "Compare and ⋯ are on a fresh card at " + width + "x" + height
                    + " (header folded: " + vm.Editor.Card.HeaderCollapsed + ")");
                await Click("CardCompare");
                await Wait(() => vm.Dialog is ComparePickerVm, 3000, "the compare picker on a short window");
                var pick2 = (ComparePickerVm)vm.Dialog!;
                // Only the 1280x720 pass takes the shots scaled to 150 %.
                if (width == 1280) await Scaled("41a-compare-picker-uk-dark-150pct", 1.5, 1280, 720);
                await Choose("PickClass");
                await SelectInList("PickList", pick2.Rows.First(r => r.R.Key == "FakeDlcRifle"), "FakeDlcRifle");
                await Wait(() => vm.Editor.HasCompare, 3000, "the compare view on a short window");
                if (width == 1280)
                {
                    await Scaled("41-compare-uk-dark-150pct", 1.5, 1280, 720);
                    await Click("CompareMakeLike");
                    await Wait(() => vm.Dialog is MakeLikeVm, 3000, "the make-like sheet at 150 %");
                    await Scaled("41b-make-like-uk-dark-150pct", 1.5, 1280, 720);
                    // Cancel closes the sheet without applying, so the edit count stays at the
                    // baseline.
                    await Click("MakeLikeCancel");
                }
                await Click("CompareBack");                         // leaves the compare view, card stays
                vm.Editor.CloseCard();
            }
            // Restore the window size.
            width = shortW; height = shortH;
            // Puts back the size that was saved before the loop.
            await Resize(shortW, shortH);
        }
    }
}
