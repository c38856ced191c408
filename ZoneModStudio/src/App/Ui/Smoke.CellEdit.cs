/*
 * Runs two smoke scenarios on the weapon table. Each one focuses cells by row key and column key,
 * types a value and commits it, and answers the inheritors question with InheritOnly when it
 * appears. It then checks the cell text, the cell's state flags and the status line, and takes
 * screenshots. Both scenarios use the smoke field, so it must be set before either is called. The
 * second scenario switches Regular off and turns it back on at its end.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ZoneModStudio.Core;
using ZoneModStudio.Core.Edit;

namespace ZoneModStudio.App.Ui {
	/// <summary>
	/// Drives the scenarios through the window step by step.
	/// </summary>
	public sealed partial class Smoke {
		private sealed partial class TableCellSteps {
			// The runner and the values of the flow that this step class reads.
			internal Smoke smoke;

			/// <summary>
			/// The first edit of the parent row must raise the inheritors dialog, and the scenario
			/// fails without it. Later edits answer that dialog only if it shows up.
			/// </summary>
			internal async Task TypingAndInheritors() {
				var project = await smoke.OpenTableHome("weapon");
				await smoke.FocusCell(project, "base:ItemPrototypes:FakeRifle", "f:item.weight");
				var grid = smoke.TGrid();
				project.BeginEdit("3,1");
				await smoke.Idle();
				smoke.Check(project.Editing && grid.Editor.IsVisible, "typing starts the cell editor");
				// The editor gets "3,1" with a comma, and the check below expects the cell to read
				// "3.1".
				grid.Editor.Text = "3,1";
				grid.CommitIfEditing();
				await smoke.Idle();
				var dialog = smoke.vm.Dialog as ZoneModStudio.App.Vm.MessageVm;
				smoke.Check(dialog != null && dialog.Id == "inheritors",
					"the first edit of a parent asks about its inheritors");
				await smoke.Shot("111b-table-inherit-uk-dark", false);
				await smoke.Click("InheritOnly", null);
				await smoke.Wait(() => smoke.vm.Dialog == null, 3000, "the question closed");
				smoke.Check(smoke.CellNow(project, "base:ItemPrototypes:FakeRifle", "f:item.weight") == "3.1",
					"the cell holds the new number: " + smoke.CellNow(project, "base:ItemPrototypes:FakeRifle", "f:item.weight"));
				smoke.Check(project.Look(project.FocusRow, project.FocusCol).Edited, "the cell is marked as changed");
				await smoke.FocusCell(project, "base:ItemPrototypes:FakeRifle", "f:weapon.damage");
				grid.TypeAndCommit("30");
				await smoke.Idle();
				if (smoke.vm.Dialog is ZoneModStudio.App.Vm.MessageVm q && q.Id == "inheritors")
					await smoke.Click("InheritOnly", null);
				smoke.Check(smoke.CellNow(project, "base:ItemPrototypes:FakeRifle", "f:weapon.damage") == "30.0",
					"damage 30");
				await smoke.Shot("111-table-edited-uk-dark", false);
				// Undo should lower EditCount by exactly one and bring damage back from "30.0" to
				// "23.0".
				var changed = smoke.vm.S.Project.EditCount;
				smoke.vm.UndoCmd.Execute(null);
				await smoke.Idle();
				smoke.Check(smoke.vm.S.Project.EditCount == changed - 1
						&& smoke.CellNow(project, "base:ItemPrototypes:FakeRifle", "f:weapon.damage") == "23.0",
					"Ctrl+Z takes the cell back");
				// Redo reapplies the damage edit, so the table keeps the value 30 after this step.
				smoke.vm.RedoCmd.Execute(null);
				await smoke.Idle();
				await smoke.FocusCell(project, "base:ItemPrototypes:GunPM_HG", "f:item.cost");
				// "abc" is not a number, so the commit should set a bad status tone and an
				// ErrorKey.
				grid.TypeAndCommit("abc");
				await smoke.Idle();
				smoke.Check(project.StatusTone == "bad" && project.ErrorKey != null,
					"a bad number shows the error in the status line: " + project.FocusText);
				await smoke.Shot("111f-table-error-uk-dark", false);
				project.MoveTo(project.FocusRow, project.FocusCol, false, false);
			}

			internal async Task UnusualAndSwitchedOff() {
				var project = await smoke.OpenTableHome("weapon");
				// Setting Regular to false changes how the table is built, so TableReady waits for
				// the rebuild before any cell is focused.
				project.Regular = false;
				await smoke.TableReady();
				await smoke.FocusCell(project, "base:ItemPrototypes:FakeRifle", "f:item.cost");
				// 99999 lies outside the game range, which should flag the cell as Unusual.
				smoke.TGrid().TypeAndCommit("99999");
				await smoke.Idle();
				if (smoke.vm.Dialog is ZoneModStudio.App.Vm.MessageVm q && q.Id == "inheritors")
					await smoke.Click("InheritOnly", null);
				smoke.Check(project.Look(project.FocusRow, project.FocusCol).Unusual,
					"a number outside the game range is unusual");
				// Only the localized text before its first "{" placeholder is compared, so the
				// check does not depend on the value filled into it.
				smoke.Check(project.FocusText.Contains(Loc.Get("tbl.cell.unusual").Split('{')[0]),
					"the status line says why: " + project.FocusText);
				await smoke.FocusCell(project, "base:ItemPrototypes:GunPM_HG", "f:item.weight");
				smoke.TGrid().TypeAndCommit("0,9");
				await smoke.Idle();
				if (smoke.vm.Dialog is ZoneModStudio.App.Vm.MessageVm q2 && q2.Id == "inheritors")
					await smoke.Click("InheritOnly", null);
				var key = project.FocusedCell.Key;
				// The focused cell's change is switched off, then saved, and ProjectChanged makes
				// the table read the project again.
				Switches.Off(smoke.vm.S.Project, new[] { key }, "user", null, null);
				smoke.vm.S.Project.Save(null);
				smoke.vm.ProjectChanged();
				await smoke.Idle();
				smoke.Check(project.Look(project.FocusRow, project.FocusCol).Off
						&& project.FocusText.Contains(Loc.Get("tbl.cell.off").Split('{')[0]),
					"a switched-off change is marked: " + project.FocusText);
				var rpm = smoke.ColPos(project, "f:weapon.rpm");
				// ColPos and RowPos give positions, so MoveTo below can focus a cell that is
				// Missing.
				var glock = smoke.RowPos(project, "base:ItemPrototypes:GunPM_HG");
				smoke.Check(project.Look(glock, rpm).Missing, "a weapon without a setup has no rate of fire");
				project.MoveTo(glock, rpm, false, false);
				await smoke.Idle();
				smoke.Check(project.FocusText.Contains(Loc.Get("tbl.cell.missing")), "missing in the status line");
				await smoke.FocusCell(project, "base:ItemPrototypes:FakeRifleVariant", "f:weapon.damage");
				smoke.Check(project.Look(project.FocusRow, project.FocusCol).Shared
						&& project.FocusText.Contains(Loc.Get("tbl.cell.shared").Split('{')[0]),
					"a shared number is marked: " + project.FocusText);
				await smoke.Shot("111c-table-states-uk-dark", false);
				// This restores Regular and waits for the rebuilt table.
				project.Regular = true;
				await smoke.TableReady();
			}
		}
	}
}
