using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Table;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        // R4: after the game update, the diff of the two builds, where a number comes from, the
        // quest rewards and the share link, in the order of their
        // shots.
        private async Task R4Flow()
        {
            var diff = new Scenario { smoke = this };
            await Soft("r4: where a number comes from, from a gun's code", ProvShot);
            await Soft("r4: where a number comes from, by the game's report", CheckProvenance);
            await Soft("r4: the banner of the game update", DiffBanner);
            await Soft("r4: what the mods' files change against the game's", diff.DiffPage);
            await Soft("r4: my mods beside the game's change", diff.MyMods);
            await Soft("r4: the history of a field", Field_history);
            await Soft("r4: the value before the patch back, the profile's history", Restore_prepatch_and_profile_history);
            await Soft("r4: the diff page with one version", DiffShots);
            await Soft("r4: the diff page from Settings", FromSettings);
            await Soft("r4: a row restored and undone", Restore_and_undo);
            await Soft("r4: quest rewards", Rewards);
            await Soft("r4: reward money on two options", RewardMoneyTwoOptions);
            await Soft("r4: the quest card from the rewards page", QuestCardFromRewards);
            await Soft("r4: an unnamed reward", UnnamedReward);
            await Soft("r4: the rewards goal", RewardsGoal);
            await Soft("r4: the share link", TestPublishLink);
            await Soft("r4: clean up", CleanupR4Mod);
        }

        // R5: the table editor, in the order of its
        // shots, then R5CFlow (126 to 141), which ends with R5DFlow.
        private async Task R5Flow()
        {
            var cells = new TableCellSteps { smoke = this };
            var checks = new TableChecks { host = this };
            var sums = new TableColumnSteps { smoke = this };
            var keys = new KeysTableStep { smoke = this };
            await Soft("r5 110: the table from the editor home and from a card", TableFromHomeAndCard);
            await Soft("r5 111: typing in a cell, the inheritors question", cells.TypingAndInheritors);
            await Soft("r5 111: unusual numbers and switched-off changes in cells", cells.UnusualAndSwitchedOff);
            await Soft("r5 111: the game numbers beside the values", checks.TestTableGameCols);
            await Soft("r5 111: copy a block", checks.TestTableCopy);
            await Soft("r5 112: paste a block", checks.TestTablePaste);
            await Soft("r5 113: change the selection at once", Bulk);
            await Soft("r5 112: a keyed paste from another program", Paste);
            await Soft("r5 113: a bulk change out of range, clamped and rounded", Scene113Round);
            await Soft("r5 113: fill down and reset the selection", SceneFillDown);
            await Soft("r5 114: export in every format", TableExport);
            await Soft("r5 115: import a file in the Ukrainian Excel shape", TableImport);
            await Soft("r5 115: an imported value against a cell changed since", TableImportConflictSecondary);
            await Soft("r5 115: an import touching a record with inheritors", R5_ImportInherit);
            await Soft("r5 116: an import against a newer game number", R5_ImportGuard);
            await Soft("r5 116: a file dropped on the table", R5_ImportDrop);
            await Soft("r5 118: a table of 2 000 rows and 100 columns", R5_TableBig);
            await Soft("r5 119: the estimate columns", sums.EstimateColumns);
            await Soft("r5 120: an anchored array leaf as a column", sums.AnchoredLeafColumn);
            await Soft("r5 121: another mod's column beside the values", OtherModColumn);
            await Soft("r5 122: a column set as a file and a code", ColumnSetFileAndCode);
            await Soft("r5 123: conditions on the table", TableConditions);
            await Soft("r5 124: the table's keys", keys.ShotKeysTable);
            await R5CFlow();
        }

        // The tips of the table and the plot, on the table R5CFlow leaves open.
        private async Task R5DFlow()
        {
            await R5DRealEvents();
            await Soft("r5: a big table: the wheel and the scroll bar close the tip", R5DBig);
            await Soft("r5: the plot's points as tip targets", R5DPlot);
        }

        // R5 on the real game data: its weapon table is read.
        private async Task R5RealFlow()
        {
            await Soft("r5 real: the weapon table of the real game", async () =>
            {
                TableVm t = await OpenTableHome("weapon");
                Check(t.Model.Rows.Count > 0 && t.ColOrder.Count > 0, "the weapons are in the table: " + t.Model.Rows.Count + " x " + t.ColOrder.Count);
                await ShotLight("110r-table-real");
                vm.Editor.CloseTable();
                await Idle();
            });
        }

        // ---------- the table steps' helpers ----------

        private TableVm Tbl => vm.Editor?.Table;

        private TableGrid TGrid() => All<TableGrid>(shell).FirstOrDefault(g => g.IsVisible);

        private TableSurface TS => TGrid().Surface;

        private string R5Tmp
        {
            get
            {
                string d = Path.Combine(vm.S.Roots.DataRoot, "tmp", "smoke-r5");
                Directory.CreateDirectory(d);
                return d;
            }
        }

        // The file TableExport wrote in xlsx; TableImport reads it back.
        private string exported;

        // Opens a kind's table from the editor home and waits for it to be read.
        private async Task<TableVm> OpenTableHome(string kind)
        {
            await GoEditor();
            vm.Editor.CloseTable();
            vm.Editor.CloseCard();
            vm.Editor.Query = "";
            await Idle();
            vm.Editor.OpenTable(new RowSet { Kind = kind }, null);
            await TableReady();
            return Tbl;
        }

        private async Task TableReady()
        {
            await Wait(() => Tbl != null && Tbl.Model != null && !Tbl.Loading && TGrid() != null, 30000, "the table read");
        }

        private int ColPos(TableVm t, string key) => t.ColOrder.FindIndex(c => t.Model.Columns[c].Key.Format() == key);

        private int RowPos(TableVm t, string reference) => t.RowOrder.FindIndex(r => t.Model.Rows[r].Main.Ref == reference);

        private string CellNow(TableVm t, string reference, string key) => t.Look(RowPos(t, reference), ColPos(t, key)).Text;

        private async Task FocusCell(TableVm t, string reference, string key)
        {
            t.MoveTo(RowPos(t, reference), ColPos(t, key));
            TGrid().EnsureVisible();
            TGrid().FocusSurface();
            await Idle();
        }

        private void ResetFilters(TableVm t)
        {
            if (t.ResetFiltersCmd.CanExecute(null)) t.ResetFiltersCmd.Execute(null);
        }

        // The column chooser of the table.
        private async Task<ColumnsSheetVm> Chooser(TableVm t)
        {
            t.OpenColumns();
            await Wait(() => vm.Dialog is ColumnsSheetVm, 3000, "the column chooser");
            return (ColumnsSheetVm)vm.Dialog;
        }

        // The table's rows as an export in the format writes them, with or without the game columns.
        private List<List<FileCell>> ExportedGrid(TableVm t, string format, bool gameColumns)
        {
            string meta;
            List<TableColumn> cols;
            return ZoneModStudio.Core.Table.TableExport.Grid(t.Model, vm.S.Project, vm.Editor.History,
                new ExportOptions { Format = format, GameColumns = gameColumns, Lang = Loc.I.Lang }, out meta, out cols);
        }

        // Sets the text of a grid cell: the row with this reference, the column with this key.
        private static void Put(List<List<FileCell>> grid, string reference, string key, string text)
        {
            int col = grid[0].FindIndex(c => c.Text.EndsWith("[" + key + "]", StringComparison.Ordinal));
            List<FileCell> row = grid.First(r => r.Count > 0 && r[0].Text == reference);
            row[col] = new FileCell { Type = "number", Text = text };
        }

        // A grid saved as Excel in Ukrainian saves a CSV: a BOM, ';' between cells, ',' as the decimal mark.
        private static byte[] ExcelUkShape(List<List<FileCell>> grid) => Csv.Write(grid, Dialect.CsvUk());

        // A read-only table made up in memory: row i, column j holds i + j.
        private TableModel Synthetic(int rows, int cols)
        {
            var m = new TableModel { Gi = vm.S.Index };
            for (int i = 0; i < rows; i++)
                m.Rows.Add(new TableRow { Main = new Record { Layer = "base", Group = "Synthetic", Key = "Row" + i, Kind = "item" }, NameUk = "row " + i, NameEn = "row " + i, Order = i });
            for (int j = 0; j < cols; j++)
            {
                m.Columns.Add(new TableColumn { Key = ColumnKey.Leaf("item", "Value" + j), Kind = "float", LabelUk = "Value " + j, LabelEn = "Value " + j, ReadOnly = true });
                var cells = new TableCell[rows];
                for (int i = 0; i < rows; i++) cells[i] = new TableCell { Game = (i + j).ToString(CultureInfo.InvariantCulture), Kind = "float" };
                m.Cells.Add(cells);
            }
            return m;
        }

        // High contrast over the dark or the light theme; the theme in use is put back.
        private async Task InHighContrastAs(bool dark, Func<Task> body)
        {
            string theme0 = vm.S.Theme;
            vm.SetTheme(dark ? "dark" : "light");
            try { await InHighContrast(body); }
            finally { vm.SetTheme(theme0); await Idle(); }
        }

        private async Task TipOpens(HoverTipHost h, int ms, string what)
        {
            await Wait(() => { h.Tick(); return h.IsOpen; }, ms, "the tip " + what);
        }

        private async Task TipStaysClosed(HoverTipHost h, int ms, string what)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms)
            {
                h.Tick();
                Check(!h.IsOpen, "no tip " + what);
                await Task.Delay(40);
                await Idle();
            }
        }

        // The open tip is the one of the cell at row and column (-1: the name or the header).
        private void TipOn(TableVm t, int row, int col, Point p, string what)
        {
            HoverTipHost h = TS.Tips;
            string area = row == -1 ? "h" : col == -1 ? "n" : "c";
            string key = area + ":" + row.ToString(CultureInfo.InvariantCulture) + ":" + col.ToString(CultureInfo.InvariantCulture) + "|";
            Check(h.IsOpen && h.ShownKey != null && h.ShownKey.StartsWith(key, StringComparison.Ordinal) && h.Cell.Contains(p),
                "the tip is the cell's under the pointer " + what + ": " + h.ShownKey);
        }

        // The table steps write no table folder into the game.
        private void NoTableDirs()
        {
            Check(!Directory.Exists(Path.Combine(ModsDir, "Tables")) && !Directory.Exists(Path.Combine(vm.S.InstallRoot ?? ModsDir, "Tables")),
                "no table folder in the game");
        }
    }
}
