/*
 * Drives the running UI through a trader's stock table: it searches for and opens the fake trader,
 * checks the table's shape, edits one cell twice, resets the line and then clears the search. Each
 * step awaits the UI action before checking the view models. The edit count taken before the first
 * edit is the baseline that the reset must return to.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using ZoneModStudio.App.Vm;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        private async Task FakeTraderTable()
        {
            await Search("FakeVillage", "KindTrader");
            await SelectResult((ResultVm r) => r.R.Kind == "trader", "fake trader");
            SectionVm table = vm.Editor.Card.Sections.FirstOrDefault((SectionVm x) => x.IsTable);
            Check(table != null && table.Lines.Count == 2 && table.Fields.Count == 6, "two stock lines, three cells each: " + ((table == null) ? "-" : (table.Lines.Count + "/" + table.Fields.Count)));
            var med = table.Lines[0];
            Check(med.Name == "Фейкова аптечка" && med.HasMin && med.HasMax && med.HasChance, "line named by the item: " + med.Name);
            Check(Find<StackPanel>("StockTable", null) != null, "the stock table is shown");
            // Baseline for the later checks: one applied cell edit must add exactly one project
            // edit, and the line reset must bring the count back to this value.
            int edits = vm.S.Project.Edits.Count;
            await Type("FieldInput", "2", (TextBox t) => t.DataContext == med.Min);
            await Click("FieldApply", (Button b) => b.DataContext == med.Min);
            await AfterApply("InheritOnly");
            Check(med.IsChanged && med.Min.IsChanged && vm.S.Project.Edits.Count == edits + 1, "a cell edit marks the line");
            Check(med.Min.WasText != null && med.Min.WasText.Contains("1"), "the cell shows the original: " + med.Min.WasText);
            // The next check expects this second value to put min above max, which the line
            // reports as a warning rather than an error.
            await Type("FieldInput", "5", (TextBox t) => t.DataContext == med.Min);
            await Click("FieldApply", (Button b) => b.DataContext == med.Min);
            await AfterApply("InheritOnly");
            Check(med.HasProblem && !med.ProblemIsError, "min above max is a warning on the line: " + med.Problem);
            vm.Editor.RequestScroll(table);
            await Idle();
            await Shot("19-trader-stock-uk-dark", false);
            // Keeps the newest reset toast, so the check after the reset can tell by reference
            // that a new toast appeared, since both share the Id.
            ToastVm lastReset = vm.Toasts.LastOrDefault((ToastVm x) => x.Id == "reset");
            await Click("StockReset", (Button _) => !med.IsChanged);
            await Idle();
            Check(!med.IsChanged && vm.S.Project.Edits.Count == edits, "line reset removes its edits");
            Check(!ReferenceEquals(vm.Toasts.LastOrDefault((ToastVm x) => x.Id == "reset"), lastReset), "line reset gives an undo toast");
            // Clears the query and the kind filter, so the search is left unfiltered after the
            // test.
            vm.Editor.Query = "";
            await Choose("KindAll");
            await Idle();
        }
    }
}
