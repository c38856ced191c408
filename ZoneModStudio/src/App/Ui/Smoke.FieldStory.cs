using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        async Task Story()
        {
            // A typo shows an inline error and stores nothing, with no dialog; a number
            // typed after it is applied and stored.
            var damage = Row("weapon.damage");
            // "1,2.5" mixes both separators, so it cannot be read as a number and the preview
            // already carries the error title.
            await Type("FieldInput", "1,2.5", t => t.DataContext == damage);
            Check(damage.Preview != null && damage.Preview.Contains(Loc.Get("err.E06.title")), "preview says a number is needed");
            await Click("FieldApply", b => b.DataContext == damage);
            Check(damage.HasError, "inline error shown");
            Check(!damage.IsChanged, "nothing stored");
            // A typo is reported only inline; an open dialog here would mean it was treated as a
            // real error.
            Check(vm.Dialog == null, "no dialog for a typo");
            await Type("FieldInput", "30", t => t.DataContext == damage);
            await Click("FieldApply", b => b.DataContext == damage);
            await AfterApply("InheritOnly");
            // The stored value is normalised, so typing 30 is kept as "30.0".
            Check(damage.IsChanged && damage.Edit.Value == "30.0", "damage stored as 30.0");

            // A value is typed but not applied, and the window losing focus applies it
            // as Enter would.
            var mag = Row("weapon.magazine");
            var before = vm.Editor.History.Position;
            await Type("FieldInput", "46", t => t.DataContext == mag);
            Check(mag.Dirty && vm.PendingCount == 1, "typed, not applied");
            vm.WindowDeactivated();
            await AfterApply("InheritOnly");
            Check(!mag.Dirty && Row("weapon.magazine").Edit.Value == "46" && vm.PendingCount == 0,
                "the value was applied when the window lost focus: " + Row("weapon.magazine").Edit.Value);
            Check(LogHas("window left; the typed value is applied as on Enter"), "the apply on leaving is logged");
            // Applying on leaving counts as one undo step, so a single Undo below must bring back
            // the previous 45.
            Check(vm.Editor.History.Position == before + 1, "one undo entry");
            vm.Editor.Undo();                    // the applied value is undone as one step
            await Idle();
            Check(Row("weapon.magazine").Edit.Value == "45", "undo returns to 45");

            // A value that still needs a choice is not applied in the background; coming
            // back to the window asks the question.
            var durability = Row("item.durability");
            // Edit stays null until something is stored, and the checks after cancelling rely on
            // it staying null.
            Check(durability.Edit == null, "durability not changed yet");
            await Type("FieldInput", "1999", t => t.DataContext == durability);
            vm.WindowDeactivated();
            await Idle();
            // A value that needs the copies question must not be stored in the background, so no
            // dialog opens and the row stays dirty with nothing stored.
            Check(vm.Dialog == null && durability.Dirty && Row("item.durability").Edit == null,
                "a value that needs the copies question is not applied in the background");
            Check(LogHas("needs a choice first"), "the waiting value is logged");
            vm.WindowActivated();
            // The question is asked only on return, so the wait allows up to 3000 ms for the
            // dialog to appear.
            await Wait(() => vm.Dialog is MessageVm m && m.Id == "inheritors", 3000, "the copies question when the window is back");
            Check(LogHas("window back; the waiting value needs a choice, so Studio asks now"), "asking on return is logged");
            await Click("InheritCancel");
            Check(vm.Dialog == null && !durability.Dirty && Row("item.durability").Edit == null,
                "cancelling the question drops the value visibly");
            vm.WindowActivated();
            await Idle();
            // A second return with nothing waiting must ask nothing, so the question is not
            // repeated.
            Check(vm.Dialog == null, "coming back again asks nothing when nothing waits");
        }

        async Task ApplyAndOpensAsCopies()
        {
            // A fire rate is typed, previewed as an interval and stored as one.
            var fireInterval = Row("weapon.rpm");
            await Type("FieldInput", "650", t => t.DataContext == fireInterval);
            // 650 per minute gives an interval of 60 / 650 = 0.0923077 s, shown and stored rounded
            // to six places as 0.092308.
            Check(fireInterval.Preview != null && fireInterval.Preview.Contains("FireInterval = 0.092308"), "preview " + fireInterval.Preview);
            await Click("FieldApply", b => b.DataContext == fireInterval);
            await AfterApply("InheritOnly");
            Check(fireInterval.Edit != null && fireInterval.Edit.Value == "0.092308", "stored FireInterval");
        }

        async Task ButtonChangesTheRealProject()
        {
            // Undo and redo are commands, and undo takes the change back in the project
            // file too, not only on the screen.
            var edits = vm.S.Project.Edits.Count;
            vm.UndoCmd.Execute(null);
            await Idle();
            Check(vm.S.Project.Edits.Count == edits - 1, "undo removed the last edit");
            // Reading the file back shows the undo reached disk, not only the in-memory edit list.
            Check(Json.ReadFile(vm.S.Project.FilePath).Arr("edits").Count == edits - 1, "undo saved to the project file");
            vm.RedoCmd.Execute(null);
            await Idle();
            Check(vm.S.Project.Edits.Count == edits, "redo restored it");

            // In a field with nothing typed, Ctrl+Z and Ctrl+Y go to the project through
            // PassUndo; with typed text, Ctrl+Z stays in the field.
            var box = Need<TextBox>("FieldInput", t => t.DataContext is FieldRowVm r && !r.Dirty);
            Check(Ui.PassUndo(box, Key.Z, ModifierKeys.Control), "Ctrl+Z in a field with nothing typed goes to the project");
            await Idle();
            Check(vm.S.Project.Edits.Count == edits - 1, "Ctrl+Z in a field undid the last edit");
            Check(Ui.PassUndo(box, Key.Y, ModifierKeys.Control), "Ctrl+Y in a field goes to the project");
            await Idle();
            Check(vm.S.Project.Edits.Count == edits, "Ctrl+Y in a field redid it");
            var row = (FieldRowVm) box.DataContext;
            var typed = row.Input;
            // Appending one character makes the row dirty, so PassUndo must leave Ctrl+Z to the
            // text box; restoring the text afterwards leaves the row as it was found.
            row.Input = typed + "1";
            Check(!Ui.PassUndo(box, Key.Z, ModifierKeys.Control), "Ctrl+Z with typed text stays in the field");
            row.Input = typed;
            await Idle();
        }

        async Task CommaTypingIsKeptWhileTheDisplayIsChanged()
        {
            // A value typed with a comma is kept while the display language and the
            // technical names are switched, and shown with each language's separator.
            var weight = Row("item.weight");
            await Type("FieldInput", "3,5", t => t.DataContext == weight);
            Check(weight.Dirty, "weight typed");
            vm.SetLanguage("en");
            await Idle();
            // The switch rebuilds the rows, so the row is fetched again; the old instance would
            // still show the comma text.
            weight = Row("item.weight");
            // English shows the decimal point, so the comma typed in Ukrainian now reads "3.5" and
            // is still one pending value.
            Check(weight.Dirty && weight.Input == "3.5" && vm.PendingCount == 1,
                "the typed value is kept and shown in English: " + weight.Input);
            vm.Technical = true;
            await Idle();
            Check(weight.Dirty && weight.Input == "3.5", "technical names keep the typed value: " + weight.Input);
            vm.Technical = false;
            vm.SetLanguage("uk");
            await Idle();
            // The typed value itself is kept, so Ukrainian shows it with a comma again.
            Check(weight.Dirty && weight.Input == "3,5", "back in Ukrainian: " + weight.Input);
            Check(LogHas("typed value kept on the language switch"), "the kept value is logged");
            weight.Revert();                                 // and Esc still drops it
            Check(vm.PendingCount == 0, "Esc drops it");
        }
    }
}
