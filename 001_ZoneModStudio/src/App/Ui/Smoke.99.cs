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
        sealed partial class ant
        {
            public async Task StoreFirstEdit()
            {
                // The first edit asks for a new mod, then stores the value in it.
                var mag = kix.Row("weapon.magazine");
                await kix.Type("FieldInput", "45", (t) => t.DataContext == mag);
                await kix.Click("FieldApply", (b) => b.Tag == mag);
                // No mod exists yet, so Apply opens the new project dialog instead of storing the
                // value at once.
                await kix.Wait(() => kix.vm.Dialog is NewProjectVm, 3000, "new project dialog");
                await kix.Idle();
                var host = ShellView.Find<System.Windows.Controls.ContentControl>(kix.shell, "PageHost");
                // While the dialog is open, the page behind it must not take input.
                kix.Check(host != null && !host.IsEnabled, "the page behind the dialog is disabled");
                var title = kix.Need<System.Windows.Controls.TextBox>("NewTitle", null);
                kix.Check(title.IsFocused || title.IsKeyboardFocused, "the dialog's first box has the focus");
                await kix.CreateProject("SmokeMod", "Димовий тест");
                await kix.AfterApply();
                await kix.Wait(() => kix.Row("weapon.magazine").Edit != null, 3000, "magazine edit stored");
                kix.Check(kix.Row("weapon.magazine").Edit.Value == "45", "stored value 45");
                kix.Check(File.Exists(kix.vm.S.Project.FilePath), "project file saved");
                // Exactly one edit is expected, so the value is written once and not duplicated.
                kix.Check(Json.ReadFile(kix.vm.S.Project.FilePath).Arr("edits").Count == 1, "project file has 1 edit");
                kix.Check(kix.vm.Editor.ChangedText.Contains("1"), "project box counts the change");
                kix.Check(kix.vm.Editor.Results.Any((r) => r.Edited),
                    "the result list marks the changed weapon: " + string.Join("; ", kix.vm.Editor.Results.Select((r) => r.R.Ref + "=" + r.Mark).ToArray()) + " query " + kix.vm.Editor.Query);
                // The expected chip follows from the typed value: 45 reads as +50 % only against a
                // base of 30, so changing "45" above means changing this check too.
                kix.Check(kix.Row("weapon.magazine").DiffText != null && kix.Row("weapon.magazine").DiffText.Contains("50"), "the diff chip shows +50 %: " + kix.Row("weapon.magazine").DiffText);
                kix.Check(kix.Row("weapon.magazine").ShowWhen && kix.Row("weapon.magazine").When.Contains(FieldCatalog.Get("weapon.magazine").CheckUk),
                    "the changed field says when it shows in the game: " + kix.Row("weapon.magazine").When);
                kix.Check(kix.LogHas("project created: SmokeMod") && kix.LogHas("FakeRifle", "MaxAmmo", "stored"), "the new mod and the edit are logged");
                kix.Check(kix.vm.BottomNote == Loc.Get("ui.saved.notingame") && kix.vm.BottomTone == "caution" && kix.vm.Editor.ProjectTone == "caution",
                    "the bottom bar and the mod line say the change is not in the game yet: " + kix.vm.BottomNote);
                kix.Check(kix.vm.HasSaved && kix.vm.InstallCmd.CanExecute(null), "saved and installable");
                kix.vm.Editor.RequestScroll(kix.Row("weapon.magazine"));
                await kix.Idle();
            }

            public async Task StepNumber()
            {
                // A number row's field steps with + / -; quick steps make one undo entry.
                var mag = kix.Row("weapon.magazine");
                // This test relies on StoreFirstEdit having left the magazine at 45.
                var depth = kix.vm.Editor.History.Position;
                var watch = Stopwatch.StartNew();
                await kix.Click("StepUp", (b) => b.Tag == mag);
                // The value is read before AfterApply, so the first step must show at once, even
                // though it still joins one undo entry with the second.
                var once = kix.Row("weapon.magazine").Edit.Value;
                kix.extra["stepClickMs"] = watch.ElapsedMilliseconds;
                // No wait sits between the two clicks, so they count as quick steps.
                await kix.Click("StepUp", (b) => b.Tag == mag);
                await kix.AfterApply();
                kix.Check(once == "46", "+ adds one round: " + once);
                kix.Check(kix.Row("weapon.magazine").Edit.Value == "47", "second + adds another: " + kix.Row("weapon.magazine").Edit.Value);
                kix.Check(kix.vm.Editor.History.Position == depth + 1, "quick steps make one undo entry: " + (kix.vm.Editor.History.Position - depth));
                kix.vm.Editor.Undo();
                await kix.Idle();
                // One undo goes back past both steps, 47 to 45.
                kix.Check(kix.Row("weapon.magazine").Edit.Value == "45", "one undo returns to 45: " + kix.Row("weapon.magazine").Edit.Value);
            }

            public async Task WheelOverNumber()
            {
                // A plain wheel scrolls the card; it never changes a number.
                var mag = kix.Row("weapon.magazine");
                // There may be no edit yet; start is null then, and the check below compares it
                // the same way.
                var start = mag.Edit == null ? null : mag.Edit.Value;
                var box = kix.Need<System.Windows.Controls.TextBox>("FieldInput", (t) => t.DataContext == mag);
                box.Focus();
                // The Ctrl+wheel part below runs only if the box really holds keyboard focus.
                System.Windows.Input.Keyboard.Focus(box);
                await kix.Idle();
                var wheel = new MouseWheelEventArgs(Mouse.PrimaryDevice, Environment.TickCount, -120)
                {
                    RoutedEvent = UIElement.PreviewMouseWheelEvent, Source = box,
                };
                box.RaiseEvent(wheel);
                // The preview event must stay unhandled so the wheel can bubble on to the card
                // scroller.
                kix.Check(!wheel.Handled, "a plain wheel over a number field is not swallowed");
                var scroller = ShellView.Find<System.Windows.Controls.ScrollViewer>(kix.shell, "CardScroll");
                kix.Check(scroller != null, "card scroller");
                scroller.ScrollToTop();
                await kix.Idle();
                var down = new MouseWheelEventArgs(Mouse.PrimaryDevice, Environment.TickCount, -120)
                {
                    RoutedEvent = UIElement.MouseWheelEvent, Source = box,
                };
                box.RaiseEvent(down);
                await kix.AfterApply();
                // A card too short to scroll passes without moving.
                kix.Check(scroller.ScrollableHeight <= 0 || scroller.VerticalOffset > 0,
                    "a plain wheel scrolls the card: offset " + scroller.VerticalOffset + " of " + scroller.ScrollableHeight);
                scroller.ScrollToTop();
                await kix.Idle();
                kix.Check((mag.Edit == null ? null : mag.Edit.Value) == start && !mag.Dirty, "a plain wheel did not change the value: " + (mag.Edit == null ? "-" : mag.Edit.Value));
                kix.Check(kix.vm.Dialog == null, "no dialog after a plain wheel");

                // Ctrl + wheel steps it.
                kix.Check(!Ui.Wheel(box, -120, ModifierKeys.None), "the wheel steps only with Ctrl");
                // If focus did not land, the Ctrl+wheel checks are skipped rather than failed.
                if (box.IsKeyboardFocusWithin)
                {
                    var before = kix.vm.Editor.History.Position;
                    kix.Check(Ui.Wheel(box, 120, ModifierKeys.Control), "Ctrl+wheel steps a focused field");
                    await kix.AfterApply();
                    // One notch up (+120) steps by one: 45 becomes 46.
                    kix.Check(kix.Row("weapon.magazine").Edit.Value == "46", "Ctrl+wheel up adds one: " + kix.Row("weapon.magazine").Edit.Value);
                    kix.vm.Editor.Undo();
                    await kix.Idle();
                    kix.Check(kix.Row("weapon.magazine").Edit.Value == "45" && kix.vm.Editor.History.Position == before, "undo after Ctrl+wheel");
                }
            }

            public async Task ResetWithToast()
            {
                var mag = kix.Row("weapon.magazine");
                await kix.Click("FieldReset", (b) => b.Tag == mag);
                kix.Check(!kix.Row("weapon.magazine").IsChanged, "reset returns the original");
                // The newest reset toast is taken in case earlier ones are still shown.
                var toast = kix.vm.Toasts.LastOrDefault((x) => x.Id == "reset");
                kix.Check(toast != null && toast.HasAction, "an undo toast appears");
                await kix.ShotLight("05c-reset-toast", true);
                await kix.Click("ToastAction", (b) => b.DataContext == toast);
                // Undo restores the edited 45, not the original.
                kix.Check(kix.Row("weapon.magazine").IsChanged && kix.Row("weapon.magazine").Edit.Value == "45", "undo from the toast restores 45");
            }
        }
    }
}
