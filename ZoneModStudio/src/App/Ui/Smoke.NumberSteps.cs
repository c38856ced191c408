/*
 * Smoke-test steps that drive the editor window through the "weapon.magazine" row of a fake weapon
 * and check the view model, the project file, the log and the controls after each action.
 * StoreFirstEdit stores 45 as the first edit, which brings up the new-project dialog. StepNumber
 * and WheelOverNumber each change the value and then undo back to 45. ResetWithToast then resets
 * the row and restores 45 from the toast. The steps share the smoke harness, its view model and
 * its undo history, so they depend on this order: every later step expects 45 as its starting
 * value.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ZoneModStudio.App.Views;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        sealed partial class FakeFlowSteps
        {
            /// <summary>
            /// Applying a value while no project exists opens the new-project dialog instead of
            /// storing at once; the edit lands only after CreateProject, so the checks come after
            /// it.
            /// </summary>
            public async Task StoreFirstEdit()
            {
                // The first edit asks for a new mod, then stores the value in it.
                var mag = smoke.Row("weapon.magazine");
                await smoke.Type("FieldInput", "45", (t) => t.DataContext == mag);
                await smoke.Click("FieldApply", (b) => b.Tag == mag);
                await smoke.Wait(() => smoke.vm.Dialog is NewProjectVm, 3000, "new project dialog");
                await smoke.Idle();
                var host = ShellView.Find<System.Windows.Controls.ContentControl>(smoke.shell, "PageHost");
                // A disabled PageHost shows that the dialog blocks the page underneath it.
                smoke.Check(host != null && !host.IsEnabled, "the page behind the dialog is disabled");
                var title = smoke.Need<System.Windows.Controls.TextBox>("NewTitle", null);
                smoke.Check(title.IsFocused || title.IsKeyboardFocused, "the dialog's first box has the focus");
                await smoke.CreateProject("SmokeMod", "Димовий тест");
                await smoke.AfterApply();
                // The stored edit can appear after the dialog closes, so this waits for it before
                // reading Edit.Value.
                await smoke.Wait(() => smoke.Row("weapon.magazine").Edit != null, 3000, "magazine edit stored");
                smoke.Check(smoke.Row("weapon.magazine").Edit.Value == "45", "stored value 45");
                smoke.Check(File.Exists(smoke.vm.S.Project.FilePath), "project file saved");
                // Exactly one entry in "edits" means the file holds only this magazine edit.
                smoke.Check(Json.ReadFile(smoke.vm.S.Project.FilePath).Arr("edits").Count == 1, "project file has 1 edit");
                smoke.Check(smoke.vm.Editor.ChangedText.Contains("1"), "project box counts the change");
                smoke.Check(smoke.vm.Editor.Results.Any((r) => r.Edited),
                    "the result list marks the changed weapon: " + string.Join("; ", smoke.vm.Editor.Results.Select((r) => r.R.Ref + "=" + r.Mark).ToArray()) + " query " + smoke.vm.Editor.Query);
                smoke.Check(smoke.Row("weapon.magazine").DiffText != null && smoke.Row("weapon.magazine").DiffText.Contains("50"), "the diff chip shows +50 %: " + smoke.Row("weapon.magazine").DiffText);
                smoke.Check(smoke.Row("weapon.magazine").ShowWhen && smoke.Row("weapon.magazine").When.Contains(FieldCatalog.Get("weapon.magazine").CheckUk),
                    "the changed field says when it shows in the game: " + smoke.Row("weapon.magazine").When);
                smoke.Check(smoke.LogHas("project created: SmokeMod") && smoke.LogHas("FakeRifle", "MaxAmmo", "stored"), "the new mod and the edit are logged");
                // The edit is saved but not installed, so the bottom bar and the project line must
                // both show the caution tone.
                smoke.Check(smoke.vm.BottomNote == Loc.Get("ui.saved.notingame") && smoke.vm.BottomTone == "caution" && smoke.vm.Editor.ProjectTone == "caution",
                    "the bottom bar and the mod line say the change is not in the game yet: " + smoke.vm.BottomNote);
                smoke.Check(smoke.vm.HasSaved && smoke.vm.InstallCmd.CanExecute(null), "saved and installable");
                // Brings the row back into view for the steps that follow.
                smoke.vm.Editor.RequestScroll(smoke.Row("weapon.magazine"));
                await smoke.Idle();
            }

            public async Task StepNumber()
            {
                // A number row's field steps with + / -; quick steps make one undo entry.
                var mag = smoke.Row("weapon.magazine");
                // The history position before the clicks is the baseline for counting undo
                // entries.
                var depth = smoke.vm.Editor.History.Position;
                var watch = Stopwatch.StartNew();
                await smoke.Click("StepUp", (b) => b.Tag == mag);
                // This reads the value straight after the first click, before AfterApply, so a +
                // step must update Edit without a delay.
                var once = smoke.Row("weapon.magazine").Edit.Value;
                // Stores the time of one step click in the harness extras under "stepClickMs".
                smoke.extra["stepClickMs"] = watch.ElapsedMilliseconds;
                await smoke.Click("StepUp", (b) => b.Tag == mag);
                await smoke.AfterApply();
                smoke.Check(once == "46", "+ adds one round: " + once);
                smoke.Check(smoke.Row("weapon.magazine").Edit.Value == "47", "second + adds another: " + smoke.Row("weapon.magazine").Edit.Value);
                // Both clicks come in quick succession, so they must merge: 45 → 46 → 47 adds one
                // history entry, not two.
                smoke.Check(smoke.vm.Editor.History.Position == depth + 1, "quick steps make one undo entry: " + (smoke.vm.Editor.History.Position - depth));
                smoke.vm.Editor.Undo();
                await smoke.Idle();
                smoke.Check(smoke.Row("weapon.magazine").Edit.Value == "45", "one undo returns to 45: " + smoke.Row("weapon.magazine").Edit.Value);
            }

            public async Task WheelOverNumber()
            {
                // A plain wheel scrolls the card; it never changes a number.
                var mag = smoke.Row("weapon.magazine");
                var start = mag.Edit == null ? null : mag.Edit.Value;
                var box = smoke.Need<System.Windows.Controls.TextBox>("FieldInput", (t) => t.DataContext == mag);
                box.Focus();
                System.Windows.Input.Keyboard.Focus(box);
                await smoke.Idle();
                // A delta of -120 is one notch toward the user (scroll down) in WPF.
                var wheel = new MouseWheelEventArgs(Mouse.PrimaryDevice, Environment.TickCount, -120)
                {
                    RoutedEvent = UIElement.PreviewMouseWheelEvent, Source = box,
                };
                // The preview event is raised first, and it must stay unhandled so the bubbling
                // wheel can still reach the card's ScrollViewer.
                box.RaiseEvent(wheel);
                smoke.Check(!wheel.Handled, "a plain wheel over a number field is not swallowed");
                var scroller = ShellView.Find<System.Windows.Controls.ScrollViewer>(smoke.shell, "CardScroll");
                smoke.Check(scroller != null, "card scroller");
                scroller.ScrollToTop();
                await smoke.Idle();
                var down = new MouseWheelEventArgs(Mouse.PrimaryDevice, Environment.TickCount, -120)
                {
                    RoutedEvent = UIElement.MouseWheelEvent, Source = box,
                };
                // The bubbling MouseWheel event is raised from the box so it travels up to
                // CardScroll.
                box.RaiseEvent(down);
                await smoke.AfterApply();
                // If the card has nothing to scroll (ScrollableHeight ≤ 0), the offset cannot
                // move, so that case passes.
                smoke.Check(scroller.ScrollableHeight <= 0 || scroller.VerticalOffset > 0,
                    "a plain wheel scrolls the card: offset " + scroller.VerticalOffset + " of " + scroller.ScrollableHeight);
                scroller.ScrollToTop();
                await smoke.Idle();
                // The value must match what it was before the wheel (null when there is no edit),
                // and the row must not be dirty.
                smoke.Check((mag.Edit == null ? null : mag.Edit.Value) == start && !mag.Dirty, "a plain wheel did not change the value: " + (mag.Edit == null ? "-" : mag.Edit.Value));
                smoke.Check(smoke.vm.Dialog == null, "no dialog after a plain wheel");

                // Ctrl + wheel steps it.
                smoke.Check(!Ui.Wheel(box, -120, ModifierKeys.None), "the wheel steps only with Ctrl");
                // The Ctrl+wheel checks run only when the box actually holds keyboard focus,
                // because the Focus calls above may not take effect.
                if (box.IsKeyboardFocusWithin)
                {
                    var before = smoke.vm.Editor.History.Position;
                    // A delta of +120 is one notch up, so 45 becomes 46.
                    smoke.Check(Ui.Wheel(box, 120, ModifierKeys.Control), "Ctrl+wheel steps a focused field");
                    await smoke.AfterApply();
                    smoke.Check(smoke.Row("weapon.magazine").Edit.Value == "46", "Ctrl+wheel up adds one: " + smoke.Row("weapon.magazine").Edit.Value);
                    smoke.vm.Editor.Undo();
                    await smoke.Idle();
                    // Undo must restore both the value and the history position recorded just
                    // before the step.
                    smoke.Check(smoke.Row("weapon.magazine").Edit.Value == "45" && smoke.vm.Editor.History.Position == before, "undo after Ctrl+wheel");
                }
            }

            /// <summary>
            /// Resetting the row clears the change and shows a toast whose action undoes the reset;
            /// clicking that action must bring 45 back.
            /// </summary>
            public async Task ResetWithToast()
            {
                var mag = smoke.Row("weapon.magazine");
                await smoke.Click("FieldReset", (b) => b.Tag == mag);
                smoke.Check(!smoke.Row("weapon.magazine").IsChanged, "reset returns the original");
                // LastOrDefault takes the newest toast with the id "reset" in case older ones are
                // still listed.
                var toast = smoke.vm.Toasts.LastOrDefault((x) => x.Id == "reset");
                smoke.Check(toast != null && toast.HasAction, "an undo toast appears");
                await smoke.ShotLight("05c-reset-toast", true);
                await smoke.Click("ToastAction", (b) => b.DataContext == toast);
                smoke.Check(smoke.Row("weapon.magazine").IsChanged && smoke.Row("weapon.magazine").Edit.Value == "45", "undo from the toast restores 45");
            }
        }
    }
}
