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
        private sealed partial class ami
        {
            // The runner and the values of the flow that this step class reads.
            internal Smoke kah;

            internal async Task OldAll()
            {
                var tbl = await kah.OpenTableHome("weapon");
                kah.ResetFilters(tbl);

                var picker = await kah.Chooser(tbl);
                kah.Check(picker.Lines.Any(l => l.IsHeader && l.Group == "calc"), "the chooser has an «Оцінки» group");
                picker.ToggleGroup("calc");
                await kah.Idle();
                // Header lines have no Key, so only the estimate lines are counted.
                var calc = picker.Lines.Where(l => l.Group == "calc" && l.Key != null).ToList();
                kah.Check(calc.Count == 4, "four estimates for weapons: " + calc.Count);
                foreach (var l in calc) l.IsChecked = true;
                await kah.Click("ColsDone");

                await kah.TableReady();
                // Choosing columns switches the table to the "custom" set, so the table is read
                // again here.
                tbl = kah.Tbl;
                int dcol = kah.ColPos(tbl, "c:dps"), frow = kah.RowPos(tbl, "base:ItemPrototypes:FakeRifle");
                kah.Check(dcol >= 0 && frow >= 0 && tbl.SetId == "custom", "the table has the estimate columns: " + tbl.SetId);

                var cell = tbl.Look(frow, dcol);
                double dps = 0;
                var dmg = tbl.CellAt(frow, kah.ColPos(tbl, "f:weapon.damage"));
                double? damage = dmg?.Display(TableModel.Current(dmg, kah.vm.S.Project));
                var rpm = tbl.CellAt(frow, kah.ColPos(tbl, "f:weapon.rpm"));
                double? spin = rpm?.Display(TableModel.Current(rpm, kah.vm.S.Project));
                // Rounded to two places, away from zero. For example, damage 50 at 600 rpm gives
                // 50 × 600 / 60 = 500.00. If either value is missing, the expected value stays 0.
                if (damage.HasValue && spin.HasValue) dps = Math.Round(damage.Value * spin.Value / 60.0, 2, MidpointRounding.AwayFromZero);
                kah.Check(cell.Calc && !cell.Missing && cell.Text == tbl.Num(dps, tbl.CellAt(frow, dcol)), "damage per second = damage × rate / 60: " + cell.Text + " (want " + dps + ")");

                tbl.MoveTo(frow, dcol);
                await kah.Idle();
                // The status line only has to contain the first ten characters of the tip, while
                // the header tooltip must contain the whole tip.
                kah.Check(tbl.FocusText.Contains(Loc.Get("calc.tag")) && tbl.FocusText.Contains(Loc.Get("calc.dps.tip").Substring(0, 10)), "the status line says it is an estimate and what it ignores: " + tbl.FocusText);
                kah.Check(tbl.HeaderTip(dcol).Contains(Loc.Get("calc.dps.tip")), "the header tooltip has the formula");

                int gun = kah.RowPos(tbl, "base:ItemPrototypes:GunPM_HG");
                kah.Check(tbl.Look(gun, dcol).Missing, "no rate of fire, no estimate: «—»");

                if (damage.HasValue && spin.HasValue)
                {
                    await kah.FocusCell(tbl, "base:ItemPrototypes:FakeRifle", "f:weapon.damage");
                    // The typed number uses the decimal separator of the UI language, which is a
                    // comma for "uk".
                    kah.TGrid().TypeAndCommit(CellText.Write(damage.Value + 10.0, Loc.I.Lang == "uk" ? ',' : '.'));
                    await kah.Idle();
                    // Editing this row may open the inheritors dialog, and the test answers it
                    // with InheritOnly.
                    if (kah.vm.Dialog is MessageVm m && m.Id == "inheritors") await kah.Click("InheritOnly");
                    // With damage 50 at 600 rpm, this gives 60 × 600 / 60 = 600.00.
                    double after = Math.Round((damage.Value + 10.0) * spin.Value / 60.0, 2, MidpointRounding.AwayFromZero);
                    kah.Check(tbl.Look(frow, dcol).Text == tbl.Num(after, tbl.CellAt(frow, dcol)), "the estimate follows an edit at once: " + tbl.Look(frow, dcol).Text + " (want " + after + ")");
                    kah.vm.UndoCmd.Execute(null);
                    await kah.Idle();
                    kah.Check(tbl.Look(frow, dcol).Text == tbl.Num(dps, tbl.CellAt(frow, dcol)), "and the undo");
                }

                tbl.MoveTo(frow, dcol);
                kah.TGrid().EnsureVisible();
                await kah.ShotLight("119-table-calc");
                await kah.EnShotRaw("119-table-calc");
                tbl.SetId = "main";
                await kah.TableReady();
                kah.vm.Editor.CloseTable();
                kah.vm.Editor.CloseCard();
                kah.vm.Editor.Query = "";
                await kah.Idle();

                await kah.Click("GoalTile:price");
                kah.Check(kah.vm.Editor.HasSheet && kah.vm.Editor.Sheet.CanTable, "the price goal sheet offers the table");
                await kah.Click("GoalSheetTable");
                await kah.TableReady();
                // Opening the table from the goal sheet must also close the sheet.
                kah.Check(kah.Tbl.SetId == "custom" && kah.ColPos(kah.Tbl, "f:item.cost") >= 0 && !kah.vm.Editor.HasSheet,
                        "the goal's fields as the table's columns");
                kah.Tbl.SetId = "main";
                await kah.TableReady();
            }
        }
    }
}
