/*
 * Drives the first-edit flow through the live window as a series of checks on one numeric field,
 * the row "weapon.magazine". FakeFirstEdit types 45, applies it, answers the new-project dialog
 * that the apply opens, then checks the stored edit, the saved project file, the log and the
 * status texts. FakeStepper, FakeWheel and FakeFieldReset all expect the stored value 45 to be
 * there already, so they depend on running after FakeFirstEdit and in this order. The methods
 * share the view model vm, the window shell and the class's helper checks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Ui {
	/// <summary>Self-test: performs the full user flow against the real window and log.</summary>
	public sealed partial class Smoke {
		public async Task FakeFirstEdit() {
			var mag = Row("weapon.magazine");
			await Type("FieldInput", "45", b => b.Text.Length > 0);
			await Click("FieldApply", b => b.DataContext == mag);
			// The apply is expected to open the new-project dialog, and the edit is checked only
			// after that project is created.
			await Wait(() => vm.Dialog is ZoneModStudio.App.Vm.NewProjectVm, 3000, "new project dialog");
			await Idle();
			var page = ZoneModStudio.App.Views.ShellView.Find<System.Windows.Controls.ContentControl>(shell, "PageHost");
			// The dialog must block the page behind it and take focus. Both are read after Idle so
			// that layout and focus have settled.
			Check(page!=null && !page.IsEnabled, "the page behind the dialog is disabled");
			var first = Need<System.Windows.Controls.TextBox>("NewTitle");
			Check(first.IsFocused || first.IsKeyboardFocused, "the dialog's first box has the focus");
			await CreateProject("SmokeMod", "Димовий тест");
			// The stored value is awaited, for at most 3000 ms, before the checks below read it.
			await AfterApply("InheritOnly"); await Wait(() => Row("weapon.magazine").Edit.Value=="45", 3000, "magazine edit stored");
			Check(Row("weapon.magazine").Edit.Value=="45", "stored value 45");
			Check(File.Exists(vm.S.Project.FilePath), "project file saved");
			// The saved file must hold exactly one entry under "edits", so a duplicate write of
			// the same change fails here.
			Check(Json.ReadFile(vm.S.Project.FilePath).Arr("edits").Count==1, "project file has 1 edit");
			Check(vm.Editor.ChangedText.Contains("1"), "project box counts the change");
			Check(vm.Editor.Results.Any(r => r.Edited),
				"the result list marks the changed weapon: "+string.Join("; ", vm.Editor.Results.Select(r => r.R.Ref+"="+r.Mark.ToString()).ToArray())+" query "+vm.Editor.Query);
			Check(Row("weapon.magazine").DiffText!=null && Row("weapon.magazine").DiffText.Contains("50"),
				"the diff chip shows +50 %: "+Row("weapon.magazine").DiffText);
			Check(Row("weapon.magazine").ShowWhen && Row("weapon.magazine").When.Contains(ZoneModStudio.Core.Edit.FieldCatalog.Get("weapon.magazine").CheckUk),
				"the changed field says when it shows in the game: "+Row("weapon.magazine").When);
			Check(LogHas("project created: SmokeMod") && LogHas("FakeRifle","MaxAmmo","stored"), "the new mod and the edit are logged");
			// The change is saved but not installed yet, so the bottom bar and the mod line must
			// both use the "caution" tone.
			Check(vm.BottomNote==Loc.Get("ui.saved.notingame") && vm.BottomTone=="caution" && vm.Editor.ProjectTone=="caution",
				"the bottom bar and the mod line say the change is not in the game yet: "+vm.BottomNote);
			Check(vm.HasSaved && vm.InstallCmd.CanExecute(null), "saved and installable");
			vm.Editor.RequestScroll(Row("weapon.magazine"));
			await Idle();
		}

		/// <summary>The `+` and `−` buttons add or take one round, and the quick steps make one undo step.</summary>
		public async Task FakeStepper() {
			var mag = Row("weapon.magazine");
			// The history position before the clicks lets the later check count how many undo
			// entries the two steps made.
			var undoBefore = vm.Editor.History.Position;
			var clock = Stopwatch.StartNew();
			await Click("StepUp", b => mag.Dirty && mag.Edit.Value=="46");
			var afterFirst = Row("weapon.magazine").Edit.Value;
			// Time of the first step in milliseconds, recorded in extra under stepClickMs.
			extra["stepClickMs"] = clock.ElapsedMilliseconds;
			await Click("StepUp", b => mag.Dirty && mag.Edit.Value=="47");
			await AfterApply("InheritOnly");
			Check(afterFirst=="46", "+ adds one round: "+afterFirst);
			Check(Row("weapon.magazine").Edit.Value=="47", "second + adds another: "+Row("weapon.magazine").Edit.Value);
			// Two clicks take 45 to 47 but must add only one undo entry, so a single Undo goes
			// straight back to 45.
			Check(vm.Editor.History.Position==undoBefore+1, "quick steps make one undo entry: "+(vm.Editor.History.Position-undoBefore));
			vm.Editor.Undo();                            // back to 45
			await Idle();
			Check(Row("weapon.magazine").Edit.Value=="45", "one undo returns to 45: "+Row("weapon.magazine").Edit.Value);
		}

		/// <summary>A plain wheel over a focused number field scrolls the card and never changes its value; Ctrl+wheel steps it.</summary>
		public async Task FakeWheel() {
			var mag = Row("weapon.magazine");
			var textBefore = mag.Edit==null ? null : mag.Edit.Value;
			var box = Need<System.Windows.Controls.TextBox>("FieldInput", b => b.Text.Length>0);
			// Both logical and keyboard focus are set so that the wheel meets a focused field.
			box.Focus();
			System.Windows.Input.Keyboard.Focus(box);
			await Idle();
			// -120 is one notch down. It is raised as the tunnelling preview event, so the field's
			// own handler sees it first.
			var plain = new System.Windows.Input.MouseWheelEventArgs(System.Windows.Input.Mouse.PrimaryDevice,
				Environment.TickCount, -120){ RoutedEvent = System.Windows.UIElement.PreviewMouseWheelEvent, Source = box};
			box.RaiseEvent(plain);
			// If the field handled the preview, the card would never receive the wheel.
			Check(!plain.Handled, "a plain wheel over a number field is not swallowed");
			var sv = ZoneModStudio.App.Views.ShellView.Find<System.Windows.Controls.ScrollViewer>(shell, "CardScroll");
			Check(sv!=null, "card scroller");
			// Starting from the top means any offset above zero comes from this wheel.
			sv.ScrollToTop();
			await Idle();
			var edited = new System.Windows.Input.MouseWheelEventArgs(System.Windows.Input.Mouse.PrimaryDevice,
				Environment.TickCount, -120){ RoutedEvent = System.Windows.UIElement.MouseWheelEvent, Source = box};
			box.RaiseEvent(edited);
			await AfterApply("InheritOnly");
			// A card too short to scroll passes without moving.
			Check(sv.ScrollableHeight<=0 || sv.VerticalOffset>0,
				"a plain wheel scrolls the card: offset "+sv.VerticalOffset+" of "+sv.ScrollableHeight);
			sv.ScrollToTop();
			await Idle();
			Check((mag.Edit==null ? null : mag.Edit.Value)==textBefore && !mag.Dirty,
				"a plain wheel did not change the value: "+(mag.Edit==null ? "-" : mag.Edit.Value));
			Check(vm.Dialog==null, "no dialog after a plain wheel");
			// Ui.Wheel returns false here, meaning a plain wheel did not step the value.
			Check(!Ui.Wheel(box, -120, System.Windows.Input.ModifierKeys.None), "the wheel steps only with Ctrl");
			// The Ctrl part runs only while keyboard focus is still inside the box. Otherwise it
			// is skipped without failing a check.
			if(box.IsKeyboardFocusWithin) {
				var undo = vm.Editor.History.Position;
				Check(Ui.Wheel(box, +120, System.Windows.Input.ModifierKeys.Control), "Ctrl+wheel steps a focused field");
				await AfterApply("InheritOnly");
				// +120 is one notch up, so 45 becomes 46.
				Check(Row("weapon.magazine").Edit.Value=="46", "Ctrl+wheel up adds one: "+Row("weapon.magazine").Edit.Value);
				vm.Editor.Undo();
				await Idle();
				Check(Row("weapon.magazine").Edit.Value=="45" && vm.Editor.History.Position==undo, "undo after Ctrl+wheel");
			}
		}

		/// <summary>Reset to original, then undo the reset from the toast.</summary>
		public async Task FakeFieldReset() {
			var mag = Row("weapon.magazine");
			// Reset must clear Dirty, and it leaves a toast with the id "reset" that carries the
			// undo action.
			await Click("FieldReset", b => !mag.Dirty);
			Check(!Row("weapon.magazine").IsChanged, "reset returns the original");
			var toast = vm.Toasts.LastOrDefault(x => x.Id=="reset");
			Check(toast!=null && toast.HasAction, "an undo toast appears");
			await ShotLight("05c-reset-toast", true);
			// The toast action must bring back 45 as a changed value, not merely the original.
			await Click("ToastAction", b => mag.Edit.Value=="45" && mag.IsChanged);
			Check(Row("weapon.magazine").IsChanged && Row("weapon.magazine").Edit.Value=="45", "undo from the toast restores 45");
		}
	}
}
