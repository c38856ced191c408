/*
 * Smoke-test steps drive the field editor through both the UI and the view model, checking how
 * typed values are previewed, rejected, applied, kept and undone. Each step types into a
 * FieldInput text box and waits until a predicate on its FieldRowVm holds. It then clicks a button
 * or raises a window event. Finally it checks row state, the pending count, dialogs, log lines and
 * undo history through the shared smoke runner. Steps share one project, so edits stored by one
 * step are what the next sees; UndoSkipsTextFields expects at least one stored edit to undo.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Ui;

public sealed partial class Smoke
{
    sealed partial class Flows
    {
        // The runner and the values of the flow that this step class reads.
        internal Smoke smoke;

        /// <summary>
        /// A typo must give an inline error on the row rather than a dialog, and a clean number is
        /// then stored.
        /// </summary>
        internal async Task FieldInput()
        {
            var d = smoke.Row("weapon.damage");
            // "1,2.5" mixes both decimal separators, so the preview must show the E06 title before
            // the step goes on.
            await smoke.Type("FieldInput", "1,2.5", t =>
                t.DataContext is FieldRowVm f && f.Preview != null && f.Preview.Contains(Loc.Get("err.E06.title")));
            smoke.Check(d.Preview != null && d.Preview.Contains(Loc.Get("err.E06.title")), "preview says a number is needed");
            await smoke.Click("FieldApply", b => b.DataContext is FieldRowVm f && f.HasError);
            smoke.Check(d.HasError, "inline error shown");
            smoke.Check(!d.IsChanged, "nothing stored");
            smoke.Check(smoke.vm.Dialog == null, "no dialog for a typo");

            // A plain "30" is stored in normalized form as "30.0", as the check after the apply
            // shows.
            await smoke.Type("FieldInput", "30", t =>
                t.DataContext is FieldRowVm f && f.Preview != null && f.Preview.Contains("30"));
            await smoke.Click("FieldApply", b => b.DataContext is FieldRowVm f && f.IsChanged);
            await smoke.AfterApply("InheritOnly");
            smoke.Check(d.IsChanged && d.Edit!.Value == "30.0", "damage stored as 30.0");
        }

        /// <summary>
        /// Rpm is typed but FireInterval is stored: 60 / 650 = 0.0923077, which is shown and kept
        /// rounded to six places as 0.092308.
        /// </summary>
        internal async Task RpmFormula()
        {
            var r = smoke.Row("weapon.rpm");
            await smoke.Type("FieldInput", "650", t =>
                t.DataContext is FieldRowVm f && f.Preview != null && f.Preview.Contains("0.092308"));
            smoke.Check(r.Preview != null && r.Preview.Contains("FireInterval = 0.092308"), "preview " + r.Preview);
            await smoke.Click("FieldApply", b => b.DataContext is FieldRowVm f && f.IsChanged);
            await smoke.AfterApply("InheritOnly");
            smoke.Check(r.Edit != null && r.Edit.Value == "0.092308", "stored FireInterval");
        }

        internal async Task MagazineAndNoNesting()
        {
            var mag = smoke.Row("weapon.magazine");
            // Taken before typing so the background apply can be shown to add exactly one undo
            // entry.
            int before = smoke.vm.Editor.History.Position;
            await smoke.Type("FieldInput", "46", t => t.DataContext is FieldRowVm f && f.Dirty);
            smoke.Check(mag.Dirty && smoke.vm.PendingCount == 1, "typed, not applied");
            // Losing focus applies the dirty value as Enter would, so "46" is stored without a
            // click and undo returns to 45.
            smoke.vm.WindowDeactivated();
            await smoke.AfterApply("InheritOnly");
            smoke.Check(!mag.Dirty && smoke.Row("weapon.magazine").Edit!.Value == "46" && smoke.vm.PendingCount == 0,
                "the value was applied when the window lost focus: " + smoke.Row("weapon.magazine").Edit!.Value);
            smoke.Check(smoke.LogHas("window left; the typed value is applied as on Enter"), "the apply on leaving is logged");
            smoke.Check(smoke.vm.Editor.History.Position == before + 1, "one undo entry");
            smoke.vm.Editor.Undo();
            await smoke.Idle();
            smoke.Check(smoke.Row("weapon.magazine").Edit!.Value == "45", "undo returns to 45");

            var w = smoke.Row("item.durability");
            smoke.Check(w.Edit == null, "durability not changed yet");
            // Durability 1999 needs the "inheritors" copies question, so deactivation leaves it
            // dirty and unstored instead of asking while the window is away.
            await smoke.Type("FieldInput", "1999", t => t.DataContext is FieldRowVm f && f.Dirty);
            smoke.vm.WindowDeactivated();
            await smoke.Idle();
            smoke.Check(smoke.vm.Dialog == null && w.Dirty && smoke.Row("item.durability").Edit == null,
                "a value that needs the copies question is not applied in the background");
            smoke.Check(smoke.LogHas("needs a choice first"), "the waiting value is logged");
            // Only on return is the question opened; cancelling it clears Dirty and stores
            // nothing.
            smoke.vm.WindowActivated();
            await smoke.Wait(() => smoke.vm.Dialog is MessageVm m && m.Id == "inheritors", 3000, "the copies question when the window is back");
            smoke.Check(smoke.LogHas("window back; the waiting value needs a choice, so Studio asks now"), "asking on return is logged");
            await smoke.Click("InheritCancel");
            smoke.Check(smoke.vm.Dialog == null && !w.Dirty && smoke.Row("item.durability").Edit == null,
                "cancelling the question drops the value visibly");
            // A second activation with nothing waiting must open no dialog.
            smoke.vm.WindowActivated();
            await smoke.Idle();
            smoke.Check(smoke.vm.Dialog == null, "coming back again asks nothing when nothing waits");
        }

        internal async Task KeepValuesWhileThinking()
        {
            var w = smoke.Row("item.weight");
            // "3,5" uses the comma separator; the typed text must survive the UI changes below.
            await smoke.Type("FieldInput", "3,5", t => t.DataContext is FieldRowVm f && f.Dirty);
            smoke.Check(w.Dirty, "weight typed");

            smoke.vm.SetLanguage("en");
            await smoke.Idle();
            // Re-read by key so the checks use the row the runner returns after the switch.
            w = smoke.Row("item.weight");
            smoke.Check(w.Dirty && w.Input == "3.5" && smoke.vm.PendingCount == 1, "the typed value is kept and shown in English: " + w.Input);

            smoke.vm.Technical = true;
            await smoke.Idle();
            smoke.Check(w.Dirty && w.Input == "3.5", "technical names keep the typed value: " + w.Input);
            // Reset so the following steps run with normal names.
            smoke.vm.Technical = false;

            smoke.vm.SetLanguage("uk");
            await smoke.Idle();
            smoke.Check(w.Dirty && w.Input == "3,5", "back in Ukrainian: " + w.Input);
            smoke.Check(smoke.LogHas("typed value kept on the language switch"), "the kept value is logged");

            // Revert acts as Esc: it drops the typed value, bringing the pending count back to
            // zero.
            w.Revert();
            smoke.Check(smoke.vm.PendingCount == 0, "Esc drops it");
        }

        internal async Task UndoSkipsTextFields()
        {
            // Baseline for undo and redo; the undo must also reach the saved project file's
            // "edits" array.
            int before = smoke.vm.S.Project.Edits.Count;
            smoke.vm.UndoCmd.Execute(null);
            await smoke.Idle();
            smoke.Check(smoke.vm.S.Project.Edits.Count == before - 1, "undo removed the last edit");
            smoke.Check(Json.ReadFile(smoke.vm.S.Project.FilePath).Arr("edits").Count == before - 1, "undo saved to the project file");
            smoke.vm.RedoCmd.Execute(null);
            await smoke.Idle();
            smoke.Check(smoke.vm.S.Project.Edits.Count == before, "redo restored it");

            // PassUndo returns true when the key goes to the project history, which it does only
            // when the field holds no typed text.
            var field = smoke.Need<TextBox>("FieldInput", t => t.DataContext is FieldRowVm f && !f.Dirty);
            smoke.Check(Ui.PassUndo(field, Key.Z, ModifierKeys.Control), "Ctrl+Z in a field with nothing typed goes to the project");
            await smoke.Idle();
            smoke.Check(smoke.vm.S.Project.Edits.Count == before - 1, "Ctrl+Z in a field undid the last edit");
            smoke.Check(Ui.PassUndo(field, Key.Y, ModifierKeys.Control), "Ctrl+Y in a field goes to the project");
            await smoke.Idle();
            smoke.Check(smoke.vm.S.Project.Edits.Count == before, "Ctrl+Y in a field redid it");

            var f2 = (FieldRowVm)field.DataContext!;
            string typed = f2.Input;
            // Appending a character makes the field dirty, so Ctrl+Z must stay in the field; the
            // original text is then put back.
            f2.Input = typed + "1";
            smoke.Check(!Ui.PassUndo(field, Key.Z, ModifierKeys.Control), "Ctrl+Z with typed text stays in the field");
            f2.Input = typed;
            await smoke.Idle();
        }
    }
}
