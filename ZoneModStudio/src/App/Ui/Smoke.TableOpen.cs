/*
 * Drives the editor through its view model to check the table editor. It starts from an editor
 * with no table or card, creates a project, opens the weapon table from the home page, and checks
 * its rows, columns, grid parts, pane state and title. If a shots folder is set, it resizes the
 * window to 960x560 at double text scale and records how many rows still fit. It then reopens the
 * table from a record's card and checks that Esc returns to that card.
 */
using System; 
using System.Linq; 
using System.Threading.Tasks; 
using System.Windows; 
using System.Windows.Automation; 
using System.Windows.Automation.Peers; 
using System.Windows.Controls; 
using System.Windows.Interop; 
using System.Windows.Threading; 
using ZoneModStudio.App.Vm; 
using ZoneModStudio.Core.Table; 
using ZoneModStudio.Core.Text; 
 
namespace ZoneModStudio.App.Ui; 
 
public sealed partial class Smoke 
{ 
    /// <summary>The table editor: opened from the editor home and from a card, and its rows at 200 % text.</summary> 
    private async Task TableFromHomeAndCard() 
    { 
        await GoEditor(); 
        // The table and the card are closed first. 
        vm.Editor.CloseTable(); 
        vm.Editor.CloseCard(); 
        await Idle(); 
        // Project, table. 
        await Click("NewMod2"); 
        await CreateProject("R5Table", "Таблиця для тесту"); 
        var wh = await OpenTableHome("weapon"); 
        // The column count must equal the weapon kind's main column set, so the check fails if the
        // table opens with more or fewer columns.
        Check(wh.Model.Rows.Count >= 3 && wh.ColOrder.Count == TableModel.MainColumns("weapon").Count,  
            "weapons, all classes, the main set: " + wh.Model.Rows.Count + " x " + wh.ColOrder.Count); 
        Check(Find<FrameworkElement>("TableGrid") != null && Find<FrameworkElement>("TableStatus") != null,  
            "the grid and the status line"); 
        Check(vm.Editor.HasTable && !vm.Editor.ShowCardArea && !vm.Editor.ShowHomePage,  
            "the table replaces the right pane"); 
        Check(wh.Title.Contains(Loc.Get("tbl.kind.weapon")), "the title names the kind: " + wh.Title); 
        await ShotLight("110-table"); 
        // The table layout at 960x560. With a shots folder the smoke also measures the rows at scale 2. 
        await EnShotRaw("110-table"); 
        await Fit("110-table-uk-dark-960x560", 1.0, 960, 560); 
        if (ShotsDir != null) 
        { 
            // The current size is kept in locals so the finally block can restore it even if a
            // check or a shot throws.
            int w0 = width, h0 = height; 
            width = 960; height = 560; 
            await Resize(960, 560); 
            TextScale.Apply(2.0); 
            await Idle(); 
            TGrid().SyncBars(); 
            await Idle(); 
            try 
            { 
                // The measurements are stored under r5Rows200 so the check message below can quote
                // them through extra.Str.
                extra["r5Rows200"] = TGrid().Surface.VisibleRows + " rows, grid " + Math.Round(TGrid().Surface.ActualHeight) 
                    + " px, header " + TGrid().Surface.HeaderHeight + ", row " + TGrid().Surface.RowHeight 
                    + ", view " + Math.Round(Need<FrameworkElement>("TableView").ActualHeight); 
                Check(TGrid().Surface.VisibleRows >= 2, "rows stay visible at 200 % text: " + extra.Str("r5Rows200")); 
                await Shot("110b-table-compact-uk-dark-960x560-200", false); 
            } 
            finally 
            { 
                // Text scale and window size are reset here so later steps run at scale 1.0 and
                // the saved size whatever happened above.
                TextScale.Apply(1.0); 
                width = w0; height = h0; 
                await Resize(w0, h0); 
            } 
        } 
        // × closes the table; the card then opens its class in the table. 
        await Click("TableClose"); 
        Check(!vm.Editor.HasTable, "× closes the table"); 
        await OpenRecord("base:ItemPrototypes:FakeRifle"); 
        Check(vm.Editor.Card.CanOpenTable, "the card offers its class in the table"); 
        vm.Editor.Card.OpenTableCmd.Execute(null); 
        // TableReady is awaited before Tbl is read, so the focused row is taken from the table the
        // card just opened.
        await TableReady(); 
        TableVm d = Tbl; 
        Check(d.FocusedRow != null && d.FocusedRow.Main.Key == "FakeRifle",  
            "the card's row is focused: " + (d.FocusedRow == null ? "-" : d.FocusedRow.Main.Ref)); 
        // EscapeStep is evaluated first in the condition, so the table is closed before HasTable
        // and Card are read.
        Check(vm.Editor.EscapeStep() && !vm.Editor.HasTable && vm.Editor.Card != null,  
            "Esc closes the table and returns to the card"); 
        NoTableDirs(); 
    } 
} 
