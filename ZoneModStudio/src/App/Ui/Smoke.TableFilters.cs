/*
 * Smoke test that drives the table editor for the weapon table through search, layer choice, the
 * changed-only toggle, a price condition and a column width. It then saves these settings as a
 * named view and checks that they come back after closing and reopening the table. It also checks
 * view rename, delete with undo through a toast, and the default view. The local t is re-read from
 * Tbl after each reopen or view switch, because the table object is replaced.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using WinRect = System.Windows.Rect;
using WinSize = System.Windows.Size;
using WinPoint = System.Windows.Point;
using DColumn = System.Windows.Controls.DataGridColumn;
using ZoneModStudio.Core.Table;
using ZoneModStudio.Core.Safety;
using ZoneModStudio.App.Vm;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        async Task TableConditions()
        {
            var t = await this.OpenTableHome("weapon");
            // Resetting filters first makes all the unfiltered row count, the upper bound for the
            // search check below.
            this.ResetFilters(t); t.Regular = false;
            await this.TableReady();
            var all = t.RowOrder.Count;

            await this.Type("TableSearch", "фейк");
            await this.Wait(() => this.Tbl == t && this.TGrid() != null, 3000, "the search");
            this.Check(t.RowOrder.Count > 0 && t.RowOrder.Count <= all, "search over names");

            await this.Choose("Choice_TableLayer_dlc1");
            // Each shown row must belong to layer dlc1; switching back to all keeps later steps
            // working over every layer.
            this.Check(t.RowOrder.Count > 0 && t.RowOrder.All(r => t.Model.Rows[r].Main.Layer == "dlc1"), "the DLC1 layer only");
            await this.Choose("Choice_TableLayer_all");

            // Editing one cost makes sure the changed-only filter below has at least one row to
            // show; an inheritors dialog, if it appears, is answered with InheritOnly.
            await this.FocusCell(t, "base:ItemPrototypes:GunPM_HG", "f:item.cost");
            this.TGrid().TypeAndCommit("1555");
            await this.Idle();
            if (this.vm.Dialog is MessageVm inh && inh.Id == "inheritors") await this.Click("InheritOnly");
            await this.Toggle("TableChangedOnly", true);
            // RowEdited takes a position in RowOrder, so the check walks positions 0 to Count-1
            // rather than model row ids.
            this.Check(t.RowOrder.Count > 0 && Enumerable.Range(0, t.RowOrder.Count).All(i => t.RowEdited(i)), "changed only: " + t.RowOrder.Count);
            await this.Toggle("TableChangedOnly", false);

            await this.Click("TableAddCondition");
            await this.Wait(() => this.vm.Dialog is ConditionSheetVm, 3000, "the condition sheet");
            ((ConditionSheetVm)this.vm.Dialog).Column.Select("f:item.cost");
            await this.Choose("Choice_Cond_ge");
            await this.Type("CondValue", "9000");
            await this.Shot("123c-condition-uk-dark");
            await this.Click("CondAdd");
            // The cost column is looked up by key in the model, so the value check does not depend
            // on where the column sits in the grid.
            var cost = t.Model.ColumnIndex(ColumnKey.Field("item.cost", "mine"));
            this.Check(t.Chips.Count == 1 && t.RowOrder.All(r => t.Model.ValueOf(r, cost, this.vm.S.Project) >= 9000),
                "one condition chip, rows with a price ≥ 9 000: " + t.RowOrder.Count);

            var weight = this.ColPos(t, "f:item.weight");
            // The width of 150 is checked again after reopening to prove that the view stores
            // column widths.
            t.SetWidth(weight, 150); this.TGrid().SyncBars();
            await this.Idle();
            await this.Shot("123-table-filters-uk-dark");
            await this.EnShotRaw("123-table-filters");

            await this.ClickMenu(this.Need<Button>("TableViewMenu"), "ViewSave");
            await this.Wait(() => this.vm.Dialog is TableNameVm, 3000, "the view name");
            await this.Type("TableViewName", "Мої гвинтівки");
            await this.Click("TableNameOk");
            // The view id is kept because t is replaced when the table is reopened.
            var id = t.ViewId;
            // The views file must exist and lie inside the data root.
            this.Check(id != null && File.Exists(ViewStore.FileFor(this.vm.S.Roots.DataRoot))
                && PathRules.Within(this.vm.S.Roots.DataRoot, ViewStore.FileFor(this.vm.S.Roots.DataRoot)),
                "the view is saved in the data root: " + id);

            await this.MenuShot(this.Need<Button>("TableViewMenu"), "123b-views-menu-uk-dark");
            await this.Click("TableClose");
            await this.Click("HomeTable");
            await this.Wait(() => this.vm.Editor.HasTable && this.Tbl != null && this.TGrid() != null,
                20000, "the table again");
            t = this.Tbl;
            this.Check(t.ViewId == id && t.CurrentFilter.Conditions.Count == 1 && t.Search == "фейк" && !t.Regular
                && t.WidthOf(this.ColPos(t, "f:item.weight")) == 150, "the last view opens again with its filters, rows and widths");

            t.RenameView(id, "Автомати й інше");
            this.Check(t.Views.Get(id).Name == "Автомати й інше" && t.ViewLabel.Contains("Автомати"), "rename");
            t.DeleteView(id);
            // Deleting a view must leave a tableviews toast with a Run action and a 10 second
            // timeout; running that action restores the view.
            this.Check(t.Views.Get(id) == null && this.vm.Toasts.Any(x => x.Id == "tableviews" && x.Run != null && x.Seconds == 10), "delete with a 10 s undo toast");
            this.vm.Toasts.First(x => x.Id == "tableviews").Run();
            this.Check(t.Views.Get(id) != null, "the toast brings the view back");

            await this.ClickMenu(this.Need<Button>("TableViewMenu"), "ViewDefault");
            await this.TableReady();
            t = this.Tbl;
            // The default view has no id, no conditions and an empty search.
            this.Check(t.ViewId == null && t.CurrentFilter.Conditions.Count == 0 && t.Search.Length == 0, "the default view clears the filters");
            // Cleanup: remove the saved view, switch Regular back on, and undo the cost edit so no
            // table changes remain.
            t.DeleteView(id);
            t.Regular = true;
            await this.TableReady();
            this.vm.UndoCmd.Execute(null);
            await this.Idle();
            this.NoTableDirs();
        }
    }
}
