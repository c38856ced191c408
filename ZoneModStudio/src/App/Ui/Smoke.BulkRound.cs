using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZoneModStudio.App.Vm;

namespace ZoneModStudio.App.Ui
{
    /// <summary>
    /// Drives a live window: clicks, keys, asserts on what it shows, and saves pictures of steps.
    /// </summary>
    public sealed partial class Smoke
    {
        /// <summary>
        /// Bulk edit on two columns at once: an addition that leaves the range is skipped and listed,
        /// or clamped when clamping is on; rounding to 5 gives multiples of 5 on a whole-number column.
        /// </summary>
        private async Task Scene113Round()
        {
            var t = await OpenTableHome("weapon");
            int c0 = ColPos(t, "f:weapon.magazine");
            int c1 = ColPos(t, "f:weapon.armorPiercing");

            t.SelectRect(0, c0, t.RowOrder.Count - 1, c0);
            // The second column goes in as an extra rectangle so one bulk edit covers both
            // columns; SelectionChanged follows so the table picks up the added rectangle.
            t.Extra.Add(new SelRect(0, c1, t.RowOrder.Count - 1, c1));
            t.SelectionChanged();
            t.OpenBulk();
            await Wait(() => vm.Dialog is BulkSheetVm, 3000, "the bulk sheet");
            var bulkWear = (BulkSheetVm)vm.Dialog!;
            await Choose("Choice_Bulk_add");
            await Type("BulkOperand", "200");
            Check(bulkWear.Plan.SkippedLimit > 0 && bulkWear.HasSkipped, "out of range is skipped and listed: " + bulkWear.Skipped);

            await Toggle("BulkClamp", true);
            Check(bulkWear.Plan.ClampedCount > 0, "clamp on limits instead");
            // Clamping is switched off again so it does not carry into the rounding check.
            await Toggle("BulkClamp", false);

            await Choose("Choice_Bulk_round");
            bulkWear.Step = "5";
            // Step is set on the view model directly, so wait for the plan to follow before
            // reading it.
            await Idle();
            Check(bulkWear.Plan != null && bulkWear.Plan.Applied.Where(c => c.Column.Def.Id == "weapon.magazine").All(c => c.New % 5 == 0),
                "round to 5 on a whole-number column");
            await Shot("113b-bulk-round-uk-dark");
            await Click("BulkCancel");
        }

        /// <summary>
        /// Fill down on a whole column is one undo step, and resetting the selection removes every edit
        /// in one more step.
        /// </summary>
        private async Task SceneFillDown()
        {
            var t = await OpenTableHome("weapon");
            int w = ColPos(t, "f:item.weight");
            t.SelectRect(0, w, t.RowOrder.Count - 1, w);
            // Both later checks count from this position: fill down expects one step more, reset
            // two.
            int before = vm.Editor.History.Position;
            t.FillDown();
            await Idle();
            // Fill down may open an import preview first; applying it is what should add the
            // single history step.
            if (vm.Dialog is ImportPreviewVm)
                await Click("ImportApply");
            Check(vm.Editor.History.Position == before + 1,
                "fill down is one step: " + before + " → " + vm.Editor.History.Position
                + ", dialog " + (vm.Dialog == null ? "-" : vm.Dialog.GetType().Name)
                + ", status " + t.Status);

            t.ResetSelected();
            await Idle();
            // A row counts as restored when it has no cell or no project edit for it.
            Check(vm.Editor.History.Position == before + 2
                && Enumerable.Range(0, t.RowOrder.Count).All(r => t.CellAt(r, w) == null || vm.S.Project.FindEdit(t.CellAt(r, w).Key) == null),
                "Delete restores the game numbers in one step");
        }
    }
}
