/*
 * A smoke-test step that drives the weapon table through its estimate columns. It turns on the
 * four estimates from the column chooser and checks that damage per second equals damage × rate /
 * 60, using the row's own cells. It also checks the status line, the header tooltip and the «—»
 * marker, then edits damage and undoes the edit to see the estimate follow. Finally it restores
 * the main column set, closes the editor, and checks that the price goal sheet opens the table
 * with its fields as columns. Each action is awaited with Idle or TableReady before the checks
 * read the UI.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ZoneModStudio.Core;
using ZoneModStudio.Core.Table;
using ZoneModStudio.App.Vm;
using System.Windows.Input;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        private sealed partial class TableColumnSteps
        {
            // The runner and the values of the flow that this step class reads.
            internal Smoke smoke;

            internal async Task EstimateColumns()
            {
                var tbl = await smoke.OpenTableHome("weapon");
                smoke.ResetFilters(tbl);

                var picker = await smoke.Chooser(tbl);
                smoke.Check(picker.Lines.Any(l => l.IsHeader && l.Group == "calc"), "the chooser has an «Оцінки» group");
                picker.ToggleGroup("calc");
                await smoke.Idle();
                // Lines with a null Key are skipped, so the group header is not counted among the
                // four estimates.
                var calc = picker.Lines.Where(l => l.Group == "calc" && l.Key != null).ToList();
                smoke.Check(calc.Count == 4, "four estimates for weapons: " + calc.Count);
                foreach (var l in calc) l.IsChecked = true;
                await smoke.Click("ColsDone");

                await smoke.TableReady();
                // The table is read again from the runner after the column change instead of
                // reusing the earlier reference.
                tbl = smoke.Tbl;
                int dcol = smoke.ColPos(tbl, "c:dps"), frow = smoke.RowPos(tbl, "base:ItemPrototypes:FakeRifle");
                smoke.Check(dcol >= 0 && frow >= 0 && tbl.SetId == "custom", "the table has the estimate columns: " + tbl.SetId);

                var cell = tbl.Look(frow, dcol);
                double dps = 0;
                var dmg = tbl.CellAt(frow, smoke.ColPos(tbl, "f:weapon.damage"));
                // A missing cell gives null, and dps then stays 0. Example: damage 25 at 130
                // rounds per minute gives 25 × 130 / 60 = 54.1666…, rounded to 54.17.
                double? damage = dmg?.Display(TableModel.Current(dmg, smoke.vm.S.Project));
                var rpm = tbl.CellAt(frow, smoke.ColPos(tbl, "f:weapon.rpm"));
                double? spin = rpm?.Display(TableModel.Current(rpm, smoke.vm.S.Project));
                if (damage.HasValue && spin.HasValue) dps = Math.Round(damage.Value * spin.Value / 60.0, 2, MidpointRounding.AwayFromZero);
                // The expected value goes through tbl.Num so that it is formatted the same way as
                // the cell text.
                smoke.Check(cell.Calc && !cell.Missing && cell.Text == tbl.Num(dps, tbl.CellAt(frow, dcol)), "damage per second = damage × rate / 60: " + cell.Text + " (want " + dps + ")");

                tbl.MoveTo(frow, dcol);
                await smoke.Idle();
                // The status line needs only the first ten characters of the tip, while the header
                // tooltip must contain the whole tip.
                smoke.Check(tbl.FocusText.Contains(Loc.Get("calc.tag")) && tbl.FocusText.Contains(Loc.Get("calc.dps.tip").Substring(0, 10)), "the status line says it is an estimate and what it ignores: " + tbl.FocusText);
                smoke.Check(tbl.HeaderTip(dcol).Contains(Loc.Get("calc.dps.tip")), "the header tooltip has the formula");

                int gun = smoke.RowPos(tbl, "base:ItemPrototypes:GunPM_HG");
                smoke.Check(tbl.Look(gun, dcol).Missing, "no rate of fire, no estimate: «—»");

                if (damage.HasValue && spin.HasValue)
                {
                    await smoke.FocusCell(tbl, "base:ItemPrototypes:FakeRifle", "f:weapon.damage");
                    // The new value is written with a comma as the decimal separator when the UI
                    // language is uk, and with a dot otherwise.
                    smoke.TGrid().TypeAndCommit(CellText.Write(damage.Value + 10.0, Loc.I.Lang == "uk" ? ',' : '.'));
                    await smoke.Idle();
                    // If the edit raises the inheritors dialog, choosing InheritOnly lets the step
                    // go on.
                    if (smoke.vm.Dialog is MessageVm m && m.Id == "inheritors") await smoke.Click("InheritOnly");
                    double after = Math.Round((damage.Value + 10.0) * spin.Value / 60.0, 2, MidpointRounding.AwayFromZero);
                    smoke.Check(tbl.Look(frow, dcol).Text == tbl.Num(after, tbl.CellAt(frow, dcol)), "the estimate follows an edit at once: " + tbl.Look(frow, dcol).Text + " (want " + after + ")");
                    // After the undo, the estimate must return to the value computed before the
                    // edit.
                    smoke.vm.UndoCmd.Execute(null);
                    await smoke.Idle();
                    smoke.Check(tbl.Look(frow, dcol).Text == tbl.Num(dps, tbl.CellAt(frow, dcol)), "and the undo");
                }

                tbl.MoveTo(frow, dcol);
                smoke.TGrid().EnsureVisible();
                await smoke.ShotLight("119-table-calc");
                await smoke.EnShotRaw("119-table-calc");
                // The main column set is restored and settled before the table and card are
                // closed.
                tbl.SetId = "main";
                await smoke.TableReady();
                smoke.vm.Editor.CloseTable();
                smoke.vm.Editor.CloseCard();
                smoke.vm.Editor.Query = "";
                await smoke.Idle();

                await smoke.Click("GoalTile:price");
                smoke.Check(smoke.vm.Editor.HasSheet && smoke.vm.Editor.Sheet.CanTable, "the price goal sheet offers the table");
                await smoke.Click("GoalSheetTable");
                await smoke.TableReady();
                // HasSheet being false confirms that opening the table replaced the goal sheet.
                smoke.Check(smoke.Tbl.SetId == "custom" && smoke.ColPos(smoke.Tbl, "f:item.cost") >= 0 && !smoke.vm.Editor.HasSheet,
                        "the goal's fields as the table's columns");
                smoke.Tbl.SetId = "main";
                await smoke.TableReady();
            }
        }
    }
}
