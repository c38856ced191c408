using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using ZoneModStudio.App.Vm;

namespace ZoneModStudio.App.Ui;

/// <summary>
/// Runs QuaneMex on itself: <c>ZoneModStudio.App --ui-smoke</c> opens a real window and drives the
/// controls like a person - it clicks what a click would fire, it moves the real pointer over the
/// grid, it types into the real fields, and it reads the real UI Automation tree. Checking the view
/// models by hand never caught the bugs that break the app, because none of them are in the view
/// models: a control that never fires, a menu nobody wired up, focus that jumps, a scroll that goes
/// somewhere else, a tooltip that sits on someone else's cell. Every wrong turn found here is a bug
/// that could be shipped.
///
/// The save work behind the panes is real, and it runs on a real demo game: one file written by hand
/// stands in for the game's loader, and the studio is pointed at it. So the smoke covers the whole
/// objects world end to end - the tree, the loot grid with its tiers and its door, the behind-the-door
/// table, the profiles editor, the spawner with its object tree, the Find in game hit with its
/// Restore, a resource-free worldspawn swap, and the toolkit page over the demo file's measured
/// stats. It also writes the pictures and the HTML report shown in the issue. It is not run by the
/// publish task, so it writes into a scratch folder and never touches the artifacts shipped to GitHub.
/// </summary>
public sealed partial class Smoke
{
    /// <summary>
    /// Drives one trader stock line through edit, min-over-max warning and reset. Every later check
    /// leans on the counts and the edit total taken here.
    /// </summary>
    async Task TraderStockLine()
    {
        await Search("FakeVillage", "KindTrader");
        await SelectResult(r => r.R.Kind == "trader", "fake trader");
        var stock = vm.Editor.Card.Sections.FirstOrDefault(x => x.IsTable);
        Check(stock != null && stock.Lines.Count == 2 && stock.Fields.Count == 6,
            "two stock lines, three cells each: " + (stock == null ? "-" : stock.Lines.Count + "/" + stock.Fields.Count));
        var line = stock.Lines[0];
        Check(line.Name == "Фейкова аптечка" && line.HasMin && line.HasMax && line.HasChance,
            "line named by the item: " + line.Name);
        Check(Find<StackPanel>("StockTable") is not null, "the stock table is shown");

        // The edit count before any typing. The cell edit must add exactly one, and the reset must
        // bring it back to this number.
        var edits0 = vm.S.Project.Edits.Count;

        await Type("FieldInput", "2", t => t.DataContext == line.Min);
        await Click("FieldApply", b => b.DataContext == line.Min);
        // Waits for the apply to land before the edit count and change flags are read. Reading
        // them straight after the click would race the apply.
        await AfterApply("InheritOnly");
        Check(line.IsChanged && line.Min.IsChanged && vm.S.Project.Edits.Count == edits0 + 1,
            "a cell edit marks the line");
        // The cell keeps the value it had before the edit, so the user still sees it. The check
        // only asks that it contains "1".
        Check(line.Min.WasText is not null && line.Min.WasText.Contains("1"),
            "the cell shows the original: " + line.Min.WasText);

        // min over max is warned of, and the line and the card say so without anyone opening the cell
        await Type("FieldInput", "1", t => t.DataContext == line.Max);
        await Click("FieldApply", b => b.DataContext == line.Max);
        await AfterApply("InheritOnly");
        // With min at 2 and max at 1, the problem is still only a warning and not an error.
        Check(line.HasProblem && !line.ProblemIsError, "min above max is a warning on the line: " + line.Problem);

        // the pane leads the eye to it: the section opens and the row is brought on screen
        vm.Editor.RequestScroll(stock);
        await Idle();
        await Shot("19-trader-stock-uk-dark");

        // one gesture gives the line back, with an undo
        var resetId = vm.Toasts.LastOrDefault(t => t.Id == "reset");
        await Click("StockReset", b => b.DataContext == line);
        await Idle();
        Check(!line.IsChanged && vm.S.Project.Edits.Count == edits0, "line reset removes its edits");
        Check(vm.Toasts.LastOrDefault(t => t.Id == "reset") != resetId, "line reset gives an undo toast");

        // Clears the query and the kind filter so later steps start from the full, unfiltered
        // list.
        vm.Editor.Query = "";
        await Choose("KindAll");
        await Idle();
    }
}
