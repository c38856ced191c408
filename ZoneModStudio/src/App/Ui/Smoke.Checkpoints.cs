/*
 * Drives the history drawer's checkpoint features through the UI. It names a manual checkpoint,
 * filters the drawer to checkpoints, compares a checkpoint with the current project and restores
 * it, renames one, and deletes one behind a confirmation. Each step clicks or types by automation
 * name and waits for vm.Dialog to become the expected sheet. It then asserts on
 * vm.Editor.History.Points, the drawer rows, toasts and the log, taking screenshots along the way.
 * The compare and restore checks expect the magazine field to hold 40 when the first checkpoint is
 * taken.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ZoneModStudio.App;
using ZoneModStudio.App.Vm;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        private async Task Checkpoints()
        {
            // Every later check reads Drawer.Rows, so a closed drawer fails here with a clear
            // message rather than a null reference further on.
            Check(Drawer != null, "drawer still open");

            // A checkpoint asks its name, the default is named, and the
            // sheet uses UK with the dark theme.
            await Click("HistorySavePoint", null);
            await Wait(() => vm.Dialog is PointNameVm, 3000, "checkpoint name");
            var name = (PointNameVm)vm.Dialog;
            // The expected name comes from Loc.F with the count 1, so the check holds in whichever
            // language the sheet is shown.
            Check(name.Name == Loc.F("hist.point.default", 1),
                "the default name is Checkpoint 1: " + name.Name);
            await Shot("51-checkpoint-name-uk-dark", false);
            await Type("PointName", "Перед тестом");
            await Click("PointOk", null);
            Check(vm.Dialog == null && vm.Editor.History.Points.Any(p => p.Label == "Перед тестом" && p.Manual), "the named checkpoint is stored");
            Check(Drawer.Rows.Any(r => r.IsPoint && r.Label == "Перед тестом"), "the checkpoint is a row in the drawer");

            // The list of checkpoints only.
            await SetField("weapon.magazine", "55", null, "InheritOnly");
            await Choose("HistoryPoints");
            // Count >= 1 stops All from passing on an empty drawer.
            Check(Drawer.Rows.All(r => r.IsPoint) && Drawer.Rows.Count >= 1,
                "only checkpoints are listed");
            await ShotLight("51b-checkpoint-list", false);
            // Returns the drawer to the full list before the row menus are used.
            await Choose("HistoryAll");

            // The menu of a checkpoint row is a menu, and Compare is one of
            // its points.
            Button row = Need<Button>("HistoryRowMenu", b => b.DataContext is HistoryRowVm h && h.IsPoint && h.Label == "Перед тестом");
            await ClickMenu(row, "HistoryCompare");
            await Wait(() => vm.Dialog is PointCompareVm, 3000, "compare sheet");
            var cmp = (PointCompareVm)vm.Dialog;
            Check(!cmp.Same && cmp.Groups.Any(g => g.Key == "changed"
                && g.Rows.Any(x => x.Change.Contains("40") && x.Change.Contains("55"))),
                "the compare sheet lists the magazine 40 → 55");
            await ShotLight("52-checkpoint-compare", false);
            await Click("PointCompareRestore", null);
            Check(vm.Dialog == null && vm.S.Project.FindEdit(Row("weapon.magazine").Edit.Key).Value == "40",
                "restore puts the magazine back to 40");
            Check(vm.Toasts.Any(t => t.TextKey == "hist.toast.restored"), "a toast says which checkpoint came back");
            // The test expects the restore to save the 55 state first, as a checkpoint whose
            // Reason is "restore".
            Check(vm.Editor.History.Points.Any(p => p.Reason == "restore"), "an automatic checkpoint was made before the restore");
            await Shot("52b-restored-uk-dark", true);

            Button rn = Need<Button>("HistoryRowMenu", b => b.DataContext is HistoryRowVm h && h.IsPoint && h.Label == "Перед тестом");
            await ClickMenu(rn, "HistoryRename");
            await Wait(() => vm.Dialog is PointNameVm, 3000, "rename sheet");
            // Rename reuses the same name sheet and buttons as saving a checkpoint.
            await Type("PointName", "Третій тест");
            await Click("PointOk", null);
            Check(vm.Editor.History.Points.Any(p => p.Label == "Третій тест"), "rename works");

            // Delete asks, and only deletes after the confirmation.
            await Click("HistorySavePoint", null);
            await Wait(() => vm.Dialog is PointNameVm, 3000, "a second checkpoint");
            await Type("PointName", "Тимчасова");
            await Click("PointOk", null);
            Button del = Need<Button>("HistoryRowMenu", b => b.DataContext is HistoryRowVm h && h.IsPoint && h.Label == "Тимчасова");
            await ClickMenu(del, "HistoryDelete");
            await Wait(() => vm.Dialog is MessageVm m && m.Id == "pointdelete", 3000, "delete confirmation");
            // This is checked while the confirmation is still open, so a delete that ran on the
            // menu click alone would fail here.
            Check(vm.Editor.History.Points.Any(p => p.Label == "Тимчасова"), "nothing is deleted before the answer");
            await Shot("51c-checkpoint-delete-uk-dark", false);
            await Click("PointDeleteCancel", null);
            Check(vm.Editor.History.Points.Any(p => p.Label == "Тимчасова"), "cancel keeps the checkpoint");
            // Cancel closed the confirmation, so the menu is opened again for the confirmed
            // attempt.
            await ClickMenu(Need<Button>("HistoryRowMenu", b => b.DataContext is HistoryRowVm h && h.IsPoint && h.Label == "Тимчасова"),
                "HistoryDelete");
            await Wait(() => vm.Dialog is MessageVm m && m.Id == "pointdelete", 3000, "delete confirmation again");
            await Click("PointDeleteOk", null);
            Check(!vm.Editor.History.Points.Any(p => p.Label == "Тимчасова") && vm.Dialog == null,
                "the confirmed checkpoint is deleted");

            // Both the save and the restore must each leave a matching line in the log.
            Check(LogHas("checkpoint saved") && LogHas("restored"), "checkpoints are logged");
        }
    }
}
