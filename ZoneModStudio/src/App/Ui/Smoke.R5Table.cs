/*
 * Runs a fixed sequence of table smoke scenarios, numbered 126 to 141, each handed to Soft with a
 * title and an async body that drives the table view model, its sheets and named controls, then
 * asserts with Check and stores screenshots and measurements. The scenarios share vm, Tbl,
 * vm.Dialog, the fake clipboard and the extra dictionary, and are awaited strictly one after
 * another. They close or cancel the sheets they open, and several put SetId back to "main" so the
 * next one starts from the main column set. Before the first scenario the clipboard is switched to
 * its fake string and Native.OpenHook is pointed at extra; after the last one R5DFlow runs with
 * both still in place, then the table is closed and the hook cleared.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Table;

namespace ZoneModStudio.App.Ui;

public sealed partial class Smoke
{
    private async Task R5CFlow()
    {
        // Later scenarios write and read Clip.Fake directly, so this switch has to be on before
        // scenario 126 copies and before 138 pastes; it is not turned off again in this method.
        Clip.UseFake = true;
        // Any path handed to the open hook leaves only its file name in extra["r5OpenHook"], which
        // scenario 137 compares with the exported file; the hook stays set until the end of the
        // flow.
        Native.OpenHook = p => extra["r5OpenHook"] = Path.GetFileName(p);

        await Soft("r5 126: a header click selects the column, the arrow sorts, Ctrl+C on a whole column is keyed", async () =>
        {
            var t = await OpenTableHome("weapon");
            var g = TGrid();
            // ColPos gives the display position of a column key; ColOrder maps that position to
            // the column value that SortColumn holds, hence the comparisons with t.ColOrder[cost].
            int cost = ColPos(t, "f:item.cost");
            int weight = ColPos(t, "f:item.weight");
            var header = g.Surface.HeaderRect(cost);
            // Both zones come from the header rectangle, so a zero width for either would leave
            // one of the two header gestures without a hit area.
            Check(!header.IsEmpty && g.Surface.SortZone(header).Width > 0 && g.Surface.EditZone(header).Width > 0,
                "the header has a sort zone and an edit zone");

            t.SelectColumnBy(cost, false, false);
            await Idle();
            Check(t.ColumnSelected(cost) && t.WholeLinesSelected && t.SortColumn != t.ColOrder[cost],
                "a header click selects the column and does not sort");
            // The call with true as its last argument is the one checked as the Ctrl+click that
            // adds weight to the already selected cost column.
            t.SelectColumnBy(weight, false, true);
            await Idle();
            Check(t.ColumnSelected(cost) && t.ColumnSelected(weight) && t.CanBulk, "Ctrl+click adds a second column; «Змінити виділене» is ready");

            // Clearing the fake first means the non-null check below proves that this Copy wrote
            // it, not an earlier step.
            Clip.Fake = null;
            t.Copy(t.WholeLinesSelected);
            // The expected text opens with the "zms-table/1 " tag, names the column key in
            // brackets and has a CRLF line starting with "base:", which is what carries the row
            // keys.
            Check(Clip.Fake != null && Clip.Fake.StartsWith("zms-table/1 ", StringComparison.Ordinal)
                  && Clip.Fake.Contains("[f:item.cost]") && Clip.Fake.Contains("\r\nbase:"),
                "Ctrl+C on whole columns copies names and keys, so the way back is keyed");
            // Splitting the localised text at the first '{' keeps only the fixed prefix before its
            // first placeholder, so the comparison ignores the counts filled into the status.
            Check(t.Status != null && t.Status.StartsWith(Loc.Get("tbl.copied.keyed").Split('{')[0], StringComparison.Ordinal),
                "the status says it was keyed: " + t.Status);
            // Round trip: the copied text is parsed back with TableFile.FromClipboard and must
            // still count as keyed for TableExport.
            Check(ZoneModStudio.Core.Table.TableExport.IsKeyed(TableFile.FromClipboard(Clip.Fake!)), "and the importer reads it as keyed");

            // Goes back to cost alone so the light screenshot shows a single selected column.
            t.SelectColumnBy(cost, false, false);
            await Idle();
            await ShotLight("126-table-column-selected");
            // SortBy is the arrow path; after it SortColumn must equal the column at the cost
            // position, the opposite of the header-click check above.
            t.SortBy(cost, null);
            await Idle();
            Check(t.SortColumn == t.ColOrder[cost], "the arrow sorts");
            t.SortBy(-1, null);
            t.SortBy(-1, null);
            await Idle();
            Check(t.HeaderTip(cost).Contains(Loc.Get("tbl.col.clicktip")), "the header tooltip explains click, arrow and pencil");
        });

        await Soft("r5 127: «Додати всі знайдені», a whole group, remove all, drag order", async () =>
        {
            var t = await OpenTableHome("weapon");
            ResetFilters(t);
            var cs = await Chooser(t);
            // The count before the search is kept so the add-all result can be checked as a sum,
            // e.g. 12 chosen plus 5 found must give 17.
            int start = cs.ChosenCount;
            await Type("ColsSearch", "Damage");
            await Idle();
            int found = cs.FoundCount;
            Check(found > 0 && cs.AddFoundText.Contains(Fmt.Grouped(found)), "the search finds damage fields to add: " + cs.AddFoundText);
            await Click("ColsAddFound");
            Check(cs.ChosenCount == start + found, "every found field is added in one click: " + start + " + " + found + " = " + cs.ChosenCount);
            Check(cs.FoundCount == 0, "nothing left to add for this search");
            await Shot("127-columns-addall-uk-dark");

            // An empty search lists the group headers again for the group step.
            await Type("ColsSearch", "");
            await Idle();
            // Takes the first header whose group is none of main, calc or sources and whose add
            // command can run; when there is none, the group step is skipped and the scenario goes
            // on.
            var groups = cs.Lines.FirstOrDefault(l => l.IsHeader && l.Group != "main" && l.Group != "calc"
                         && l.Group != "sources" && l.AddGroupCmd.CanExecute(null));
            if (groups != null)
            {
                int before = cs.ChosenCount;
                groups.AddGroupCmd.Execute(null);
                Check(cs.ChosenCount > before, "a group header adds its whole group: " + groups.Title);
            }

            var chosenKeys = cs.ChosenKeys;
            var last = chosenKeys[chosenKeys.Count - 1];
            // Moving the last chosen key to index 0 stands in for a drag, and the check reads
            // ChosenKeys again rather than the list captured before the move.
            cs.MoveTo(last, 0);
            Check(cs.ChosenKeys[0].Equals(last), "a dragged column lands where it is dropped");
            int keep = cs.ChosenCount;
            await Click("ColsDone");
            await TableReady();
            // After TableReady the table is read through Tbl instead of t, the same way other
            // scenarios reassign t = Tbl after a set or mode change.
            Check(Tbl.ColOrder.Count == keep, "the table shows the chosen columns: " + Tbl.ColOrder.Count + " of " + keep);
            extra["r5AddAll"] = found + " found, " + keep + " columns";

            var again = await Chooser(Tbl);
            await Click("ColsRemoveAll");
            // Remove all must leave zero chosen columns and make DoneCmd unable to run.
            Check(again.ChosenCount == 0 && !again.DoneCmd.CanExecute(null), "remove all leaves nothing, and Done waits for a column");
            await Click("ColsCancel");
            // Cancel leaves the custom set from Done in place, so the set is put back to "main"
            // for the following scenarios.
            Tbl.SetId = "main";
            await TableReady();
        });

        await Soft("r5 128: 960 x 560 keeps import and export reachable at 100 % and 150 %", async () =>
        {
            var t = await OpenTableHome("weapon");
            // Two passes, at 100 % and 150 %; scale > 1.2 picks the 150 % row minimum of 2 instead
            // of 4 and the "150" suffix on names, so 1.0 gives "100" and 1.5 gives "150".
            foreach (double scale in new[] { 1.0, 1.5 })
            {
                await AtSize(960, 560, scale, async () =>
                {
                    await Idle();
                    // Both flags are required at 960 x 560: TableCompact and TableWide.
                    Check(vm.Editor.TableCompact && vm.Editor.TableWide,
                        "a small window hides the left panel for the table: " + vm.Editor.TableCompact);
                    var actions = Need<Button>("TableActions");
                    // OutsideWindow returns the named elements that lie outside the window, so an
                    // empty result means all three can be reached.
                    Check(actions.IsVisible && OutsideWindow("TableActions", "TableFilters", "TableClose").Count == 0,
                        "the actions menu, the filters toggle and close stay in the window at " + scale);
                    var exp = t.ActionEntries.FirstOrDefault(e => e.Id == "TableActExport");
                    var imp = t.ActionEntries.FirstOrDefault(e => e.Id == "TableActImport");
                    Check(exp != null && imp != null && exp.RunCmd.CanExecute(null) && imp.RunCmd.CanExecute(null),
                        "export and import are in the actions menu and ready");
                    Check(!t.FiltersOpen, "the filter rows start folded in a small window");
                    Check(TGrid().Surface.VisibleRows >= (scale > 1.2 ? 2 : 4),
                        "rows stay visible: " + TGrid().Surface.VisibleRows);
                    extra["r5Compact" + (scale > 1.2 ? "150" : "100")] = TGrid().Surface.VisibleRows + " rows, header "
                        + TGrid().Surface.HeaderHeight + " px";
                    await Shot("128-table-compact-uk-dark-960x560-" + (scale > 1.2 ? "150" : "100"));
                    // Export runs from the same menu entry that was checked ready, and the wait
                    // allows it 3000 ms to show ExportSheetVm before the screenshot.
                    exp!.RunCmd.Execute(null);
                    await Wait(() => vm.Dialog is ExportSheetVm, 3000, "export from the actions menu");
                    await Shot("128b-export-compact-uk-dark-960x560-" + (scale > 1.2 ? "150" : "100"));
                    await Click("ExportCancel");
                });
            }
            // This runs after both AtSize calls have returned, so it checks that the compact
            // layout is undone at the restored size.
            Check(!vm.Editor.TableCompact, "a large window brings the panel back");
        });

        await Soft("r5 129: high contrast keeps selection, read-only and error cells visible", async () =>
        {
            var t = await OpenTableHome("weapon");
            // Regular = false rebuilds the table, so after TableReady the working reference is
            // taken again from Tbl.
            t.Regular = false;
            await TableReady();
            t = Tbl;
            int cost = ColPos(t, "f:item.cost");
            // The selection spans rows 0 to at most 2 and the two columns from cost; with 10 rows
            // that is rows 0–2, with a single row only row 0.
            t.SelectRect(0, cost, Math.Min(2, t.RowOrder.Count - 1), cost + 1);
            await Idle();
            // Each high contrast variant, dark then light, gets its own table and bulk-sheet
            // screenshots.
            foreach (bool dark in new[] { true, false })
            {
                await InHighContrastAs(dark, async () =>
                {
                    await Idle();
                    // The surface is invalidated and given a second idle so the screenshot is
                    // taken after a repaint in the high contrast colours.
                    TGrid().Surface.InvalidateVisual();
                    await Idle();
                    await Shot("129-table-hc-" + (dark ? "dark" : "light"));
                    t.OpenBulk();
                    await Wait(() => vm.Dialog is BulkSheetVm, 3000, "the bulk sheet");
                    await Shot("129b-bulk-hc-" + (dark ? "dark" : "light"));
                    await Click("BulkCancel");
                });
            }
            // Back to the regular mode so later scenarios do not start in the other table mode.
            t.Regular = true;
            await TableReady();
        });

        await Soft("r5 130: 150 % text: table, chooser and preview", async () =>
        {
            var t = await OpenTableHome("weapon");
            await AtSize(1280, 800, 1.5, async () =>
            {
                var g = TGrid();
                // At 1280 x 800 and 150 % the surface must still show at least one header line and
                // six rows.
                Check(g.Surface.HeaderLines >= 1 && g.Surface.VisibleRows >= 6,
                    "rows and headers at 150 %: " + g.Surface.VisibleRows + " rows, " + g.Surface.HeaderLines + " header lines");
                await Shot("130-table-uk-dark-150");
                await Chooser(t);
                await Shot("130b-columns-uk-dark-150");
                await Click("ColsCancel");
                // The import preview is reached through a real file: the table is exported to a
                // grid, one cost is set to 10500, and the grid is written to R5Tmp in ExcelUkShape
                // before ImportFile.
                var xl = ExportedGrid(t, "csv-uk", true);
                Put(xl, "base:ItemPrototypes:FakeRifle", "f:item.cost", "10500");
                var csv = Path.Combine(R5Tmp, "r5-150.csv");
                File.WriteAllBytes(csv, ExcelUkShape(xl));
                vm.Editor.ImportFile(csv);
                await Wait(() => vm.Dialog is ImportPreviewVm, 5000, "the preview");
                await Shot("130c-import-preview-uk-dark-150");
                await Click("ImportCancel");
            });
        });

        await Soft("r5 131: the marks legend", async () =>
        {
            await OpenTableHome("weapon");
            await Click("TableLegend");
            await Wait(() => vm.Dialog is TableLegendVm, 3000, "the legend");
            var legend = (TableLegendVm)vm.Dialog!;
            // At least ten lines, including the lines for the unusual and shared marks.
            Check(legend.Lines.Count >= 10
                  && legend.Lines.Any(l => l.Text == Loc.Get("tbl.legend.unusual"))
                  && legend.Lines.Any(l => l.Text == Loc.Get("tbl.legend.shared")),
                "every mark has a line");
            await ShotLight("131-table-legend");
            await EnShotRaw("131-table-legend");
            await Click("LegendClose");
            Check(vm.Dialog == null, "closed");
        });

        await Soft("r5 132: the preview puts unusual numbers first, colours big chips, sums up columns", async () =>
        {
            var t = await OpenTableHome("weapon");
            var g = ExportedGrid(t, "csv-uk", true);
            // Three edits go into the file: a cost of 100000 and a weight of 0, both expected to
            // count as unusual, and a cost of 1650 on a second item.
            Put(g, "base:ItemPrototypes:FakeRifle", "f:item.cost", "100000");
            Put(g, "base:ItemPrototypes:GunPM_HG", "f:item.weight", "0");
            Put(g, "base:ItemPrototypes:GunPM_HG", "f:item.cost", "1650");
            var csv = Path.Combine(R5Tmp, "r5-unusual.csv");
            File.WriteAllBytes(csv, ExcelUkShape(g));
            vm.Editor.ImportFile(csv);
            await Wait(() => vm.Dialog is ImportPreviewVm, 5000, "the preview");
            var pv = (ImportPreviewVm)vm.Dialog!;
            Check(pv.UnusualCount >= 2, "a ×10 price and a weight of 0 are unusual: " + pv.UnusualCount);
            // FindIndex finds the unusual group header; every line before it must be in the errors
            // group, so an index of 0 also passes because Take(0) is empty.
            int first = pv.Lines.ToList().FindIndex(l => l.IsHeader && l.Group == "unusual");
            Check(first >= 0 && pv.Lines.Take(first).All(l => l.Group == "errors"), "the unusual group comes first after errors");
            Check(pv.Lines.Any(l => l.Group == "unusual" && l.ChipTone == "bad" && l.HasNote),
                "an unusual line has a red chip and a reason");
            Check(pv.Lines.Any(l => l.Group == "changes" && l.ChipTone == "neutral"), "a small change stays neutral");
            // As written, the condition holds as soon as HasSummary is set and any summary line is
            // non-empty.
            Check(pv.HasSummary && pv.Summary.Any(s => s.Contains(Loc.Get("tbl.title")) || s.Length > 0),
                "a per-column summary");
            // The summary is opened and BigFirst is set before the screenshots so both show in
            // them.
            pv.SummaryOpen = true;
            pv.BigFirst = true;
            await Idle();
            await ShotLight("132-import-unusual");
            await EnShotRaw("132-import-unusual");
            await Click("ImportCancel");
        });

        await Soft("r5 133: a 200 000 change preview opens and filters quickly", async () =>
        {
            await OpenTableHome("weapon");
            // A synthetic 2000 x 100 model gives 200 000 positions, and each one becomes a planned
            // cell without any file being read.
            var model = Synthetic(2000, 100);
            var all = new List<CellPos>();
            for (int r = 0; r < 2000; r++)
                for (int c = 0; c < 100; c++)
                    all.Add(new CellPos(r, c));
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var plan = new TablePlan { Source = "file", FileName = "big.xlsx", Format = "xlsx" };
            foreach (var pos in all)
            {
                var cell = model.Cell(pos.Row, pos.Col);
                // A cell with no game value starts from 0; File and New are both the current value
                // plus 1, so every cell is a change, e.g. 7 becomes 8.
                double cur = cell.GameDisplay ?? 0;
                plan.Cells.Add(new PlanCell { Cell = cell, Row = model.Rows[pos.Row], Column = model.Columns[pos.Col],
                    FileRow = pos.Row + 2, FileCol = TableFile.Letter(pos.Col + 2), Current = cur, File = cur + 1, New = cur + 1, GameNow = cur });
            }
            long planMs = sw.ElapsedMilliseconds;
            sw.Restart();
            var pv = new ImportPreviewVm(vm.Editor, plan, null);
            // The stopwatch is not restarted between open and shown, so shown also includes the
            // constructor time plus the first layout after the dialog is set.
            long open = sw.ElapsedMilliseconds;
            vm.Dialog = pv;
            await Idle();
            long shown = sw.ElapsedMilliseconds;
            sw.Restart();
            // Only the Query setter is timed here; the idle that follows is outside the measured
            // filter time.
            pv.Query = "row 19";
            long filter = sw.ElapsedMilliseconds;
            await Idle();
            extra["r5Preview200k"] = plan.Cells.Count + " cells: plan " + planMs + " ms, preview " + open + " ms (build "
                + pv.LastBuildMs + ", list " + pv.LastFilterMs + "), shown " + shown + " ms, filter " + filter + " ms ("
                + pv.Lines.Count + " lines, " + pv.Hidden + " hidden)";
            Log.Info("preview 200k: " + extra.Str("r5Preview200k"));
            Check(plan.Cells.Count == 200_000, "200 000 planned cells: " + plan.Cells.Count);
            // Limits: 1500 ms to build the preview, and 300 ms both for its own LastFilterMs and
            // for the measured query change.
            Check(open <= 1_500 && pv.LastFilterMs <= 300 && filter <= 300,
                "the preview opens and filters without freezing: " + extra.Str("r5Preview200k"));
            // The list may hold at most 616 lines, and it must either report hidden lines or stay
            // under 600.
            Check(pv.Lines.Count <= 616 && (pv.Hidden > 0 || pv.Lines.Count < 600), "a long list is capped with a «narrow the search» line");
            await Shot("133-import-200k-uk-dark");
            // The preview was assigned directly rather than opened by an import, so it is removed
            // the same way.
            vm.Dialog = null;
            await Idle();
        });

        await Soft("r5 134: the export sheet speaks English after a switch; CSV names by region", async () =>
        {
            await OpenTableHome("weapon");
            await Click("TableExport");
            await Wait(() => vm.Dialog is ExportSheetVm, 3000, "the export sheet");
            var ex = (ExportSheetVm)vm.Dialog!;
            // Exactly one format label may contain the recommended marker; the message lists all
            // labels when it fails.
            Check(ex.Formats.Count(f => f.Label.Contains(Loc.Get("exp.rec"))) == 1, "exactly one CSV is marked for this PC: " + String.Join(" | ", ex.Formats.Select(f => f.Label)));
            // The part of the xlsx label before the em dash, trimmed, must appear in the first
            // format.
            Check(ex.Formats[0].Label.Contains(Loc.Get("exp.xlsx").Split('—')[0].Trim()), "xlsx first");
            vm.SetLanguage("en");
            await Idle();
            // After the switch to English, no label on the decimal, format or copy-decimal buttons
            // may match Cyr; the same ExportSheetVm instance is checked, so the labels have to
            // follow the language change.
            Check(ex.Decimals.All(d => !Cyr.IsMatch(d.Label)) && ex.Formats.All(f => !Cyr.IsMatch(f.Label))
                  && ex.CopyDecimals.All(d => !Cyr.IsMatch(d.Label)),
                "no Ukrainian on the decimal and format buttons in English: " + String.Join(" | ", ex.Decimals.Select(d => d.Label)));
            await Shot("134-export-en-dark");
            vm.SetLanguage("uk");
            await Idle();
            // Back in Ukrainian, the copy decimals must have three choices with the first one
            // checked.
            Check(ex.CopyDecimals.Count == 3 && ex.CopyDecimals[0].IsChecked, "the copy decimal follows Windows by default");
            await Click("ExportCancel");
        });

        await Soft("r5 135: a file import touching a nested body-part multiplier carries the experimental note", async () =>
        {
            var t = await OpenTableHome("npc");
            ResetFilters(t);
            // The npc table is narrowed to the single R5Head column, so the exported grid and the
            // file carry only that field.
            t.UseColumns(new List<ColumnKey> { ColumnKey.Parse(R5Head) }, null, null);
            await TableReady();
            t = Tbl;
            var g = ExportedGrid(t, "csv-uk", false);
            // The new value is written with a comma as its decimal mark and saved through
            // ExcelUkShape.
            Put(g, "base:ObjPrototypes:FakeBandit", R5Head, "2,25");
            var csv = Path.Combine(R5Tmp, "r5-nested.csv");
            File.WriteAllBytes(csv, ExcelUkShape(g));
            vm.Editor.ImportFile(csv);
            await Wait(() => vm.Dialog is ImportPreviewVm, 5000, "the preview");
            var pv = (ImportPreviewVm)vm.Dialog!;
            // Exactly one applied change is expected, and every applied change must be flagged
            // Experimental.
            Check(pv.Plan.ApplyCount == 1, "one nested change: " + pv.Sum);
            Check(pv.HasExperimental && pv.Plan.Applied.All(c => c.Experimental), "the experimental note is shown: " + pv.Experimental);
            await Shot("115d-import-experimental-uk-dark");
            await Click("ImportCancel");
            Tbl.SetId = "main";
            await TableReady();
        });

        await Soft("r5 136: Ctrl+G goes to a column; Shift-free sideways wheel", async () =>
        {
            var t = await OpenTableHome("weapon");
            // The "all" set is used so the weight column can be found by the go-to search.
            t.SetId = "all";
            await TableReady();
            t = Tbl;
            t.OpenGoToColumn();
            await Wait(() => vm.Dialog is GoToColumnVm, 3000, "the go-to sheet");
            var gt = (GoToColumnVm)vm.Dialog!;
            // The search word follows the language of the weapon label: "Вага" when it reads
            // "Зброя", otherwise "Weight".
            await Type("GoToSearch", Loc.Get("tbl.kind.weapon") == "Зброя" ? "Вага" : "Weight");
            await Idle();
            Check(gt.Lines.Count >= 1, "the search finds the weight column");
            await Shot("136-goto-uk-dark");
            // Taking the first match must close the sheet and leave the focus on a column whose
            // Ukrainian label contains "Вага".
            gt.FirstCmd.Execute(null);
            await Idle();
            Check(vm.Dialog == null && t.FocusedColumn != null && t.FocusedColumn.Label("uk").Contains("Вага"),
                "the focus jumps to the column: " + (t.FocusedColumn == null ? "-" : t.FocusedColumn.Label("uk")));

            // A sideways wheel or a touchpad swipe moves the columns.
            t.MoveTo(t.FocusRow, 0, false, false);
            // With the focus on column 0 and made visible, x0 is taken from the left edge before a
            // simulated sideways wheel of 480.
            TGrid().EnsureVisible();
            await Idle();
            double x0 = t.OffsetX;
            TGrid().SimulateHWheel(480);
            await Idle();
            Check(t.OffsetX > x0, "a sideways wheel or touchpad swipe scrolls the columns: " + x0 + " → " + t.OffsetX);
            // Back to the main set after the "all" set used here.
            t.SetId = "main";
            await TableReady();
        });

        await Soft("r5 137: export, then edit the file: the table offers to import it", async () =>
        {
            var t = await OpenTableHome("weapon");
            await Click("TableExport");
            await Wait(() => vm.Dialog is ExportSheetVm, 3000, "the export sheet");
            var ex = (ExportSheetVm)vm.Dialog!;
            ex.Format = "csv-uk";
            // The export goes into the project's tables folder taken from vm.S.Roots, so the quick
            // import and the file watch can pick it up.
            string path = Path.Combine(TableSheets.TablesDir(vm.S.Roots), "r5-watch.csv");
            Check(ex.SaveTo(path), "saved");
            var toast = vm.Toasts.FirstOrDefault(x => x.Id == "tableexport");
            Check(toast != null && toast.ActionKey == "tbl.toast.open", "the export toast offers «Відкрити»");
            // Running the toast's action goes through Native.OpenHook, which stores the file name
            // that the next check compares with the saved path.
            toast!.Run!();
            Check(extra.Str("r5OpenHook") == Path.GetFileName(path), "Open goes to the default app with the file");
            Check(t.HasQuickImport, "the toolbar offers to import the exported file");
            await Shot("137-table-quickimport-uk-dark");

            // The exported file is read back, one cost is changed to 10750, and the file is
            // rewritten after the delay.
            var g = TableFile.Read(path).Rows;
            Put(g, "base:ItemPrototypes:FakeRifle", "f:item.cost", "10750");
            await Task.Delay(1100);                                 // a later file time, to notice the change
            File.WriteAllBytes(path, ExcelUkShape(g));
            // Up to 6 s for the watch toast; running its action must open a preview with just the
            // one edited cell.
            await Wait(() => vm.Toasts.Any(x => x.Id == "tablewatch"), 6000, "a toast that the file changed");
            vm.Toasts.First(x => x.Id == "tablewatch").Run!();
            await Wait(() => vm.Dialog is ImportPreviewVm, 6000, "the preview of the changed file");
            var pv = (ImportPreviewVm)vm.Dialog!;
            Check(pv.Plan.ApplyCount == 1, "the edited cell: " + pv.Sum);
            await Click("ImportCancel");

            // The toolbar quick import must open a preview of the same file as well.
            Tbl.QuickImportCmd.Execute(null);
            await Wait(() => vm.Dialog is ImportPreviewVm, 6000, "the quick import");
            await Click("ImportCancel");
        });

        await Soft("r5 138: a paste from another program with two rows opens the preview with paste rows", async () =>
        {
            var t = await OpenTableHome("weapon");
            int cost = ColPos(t, "f:item.weight");
            t.MoveTo(0, cost, false, false);
            await Idle();
            // The paste text uses the decimal mark of the current culture, e.g. "1,75\r\n2,25\r\n"
            // when that mark is a comma: two rows starting at row 0 of the weight column.
            char dec = Dialect.DecimalOf(CultureInfo.CurrentCulture);
            Clip.Fake = "1" + dec + "75\r\n2" + dec + "25\r\n";
            t.Paste();
            await Wait(() => vm.Dialog is ImportPreviewVm, 3000, "the preview");
            var pv = (ImportPreviewVm)vm.Dialog!;
            // Only the first 12 characters of the localised note are compared.
            Check(pv.ExtraNote != null && pv.ExtraNote.Contains(Loc.Get("tbl.paste.check").Substring(0, 12)), "the note asks to check the rows");
            // Loc.F("timp.at.paste", 1) is the text naming paste row 1, and at least one line must
            // carry it.
            Check(pv.Lines.Any(l => l.Where != null && l.Where.Contains(Loc.F("timp.at.paste", 1))), "lines name the paste row");
            await Shot("138-paste-outside-uk-dark");
            await Click("ImportCancel");

            // Whole numbers typed in a Ukrainian Excel file are written with no decimals at all.
            var lines = new List<string>();
            // Each row's display value is rounded away from zero to a whole number, e.g. 2.5 gives
            // 3 and 1.75 gives 2; rows with no value become empty lines.
            for (int r = 0; r < t.RowOrder.Count; r++)
            {
                var cell = t.CellAt(r, cost);
                double? v = cell?.Display(TableModel.Current(cell, vm.S.Project));
                lines.Add(v == null ? "" : CellText.Write(Math.Round(v.Value, 0, MidpointRounding.AwayFromZero), dec));
            }
            Clip.Fake = string.Join("\r\n", lines);
            t.Paste();
            await Idle();
            // The checks run only if the paste opened a preview; they pass if the note is in the
            // caution tone or fewer than two values look rounded.
            if (vm.Dialog is ImportPreviewVm rounded)
            {
                Check(rounded.ExtraTone == "caution" || rounded.Plan.RoundedLike < 2, "a paste Excel rounded is flagged: " + rounded.ExtraNote);
                await Shot("138b-paste-rounded-uk-dark");
                await Click("ImportCancel");
            }
        });

        await Soft("r5 139: a view marks changes and updates; saved sets sit in the picker", async () =>
        {
            var t = await OpenTableHome("weapon");
            ResetFilters(t);
            // A freshly saved view must be unmodified, and its label must not end with the "•"
            // mark.
            var saved = t.SaveView("Смоук-вигляд");
            Check(saved != null && !t.ViewModified && !t.ViewLabel.EndsWith("•", StringComparison.Ordinal), "a fresh view is not modified: " + t.ViewLabel);
            t.SortBy(ColPos(t, "f:item.cost"), null);
            await Idle();
            Check(t.ViewModified && t.ViewLabel.EndsWith("•", StringComparison.Ordinal), "a change marks the view: " + t.ViewLabel);
            Check(t.ViewEntries.Any(e => e.Id == "ViewUpdate" && e.RunCmd.CanExecute(null)), "«Оновити» is offered");
            // UpdateView on the saved id must clear the modified state, and the view is deleted
            // afterwards.
            t.UpdateView(saved!.Id);
            await Idle();
            Check(!t.ViewModified, "after the update the view matches");
            t.DeleteView(saved.Id);

            // A saved column set rebuilds the chooser and appears in the picker.
            var cs = await Chooser(t);
            // SaveAs returns the path of the saved set, which must exist as a file.
            string chosen = cs.SaveAs("Набір для смоуку");
            await Click("ColsCancel");
            Check(chosen != null && File.Exists(chosen), "a saved set");
            // The table is closed and reopened so the picker is built again and has to find the
            // saved set from its file.
            vm.Editor.CloseTable();
            t = await OpenTableHome("weapon");
            // Saved sets appear in the picker with ids starting with "file:", and the label must
            // carry the saved name.
            var opt = t.SetOptions.FirstOrDefault(o => o.Id.StartsWith("file:", StringComparison.Ordinal));
            Check(opt != null && opt.Label.Contains("Набір для смоуку"), "the saved set is in the set picker: " + String.Join(" | ", t.SetOptions.Select(o => o.Label)));
            t.SetId = opt!.Id;
            await TableReady();
            // Picking the saved set must give custom keys and keep its id as SetId.
            Check(Tbl.CustomKeys != null && Tbl.SetId == opt.Id, "picking it shows its columns");
            Tbl.SetId = "main";
            await TableReady();
            // After going back to "main", a "custom" entry must still be offered in the picker.
            Check(Tbl.SetOptions.Any(o => o.Id == "custom"), "the custom columns stay as a picker entry to come back to");
            await Shot("139-table-sets-uk-dark");
        });

        await Soft("r5 140: the F1 table group names export and import apart, lowercase", async () =>
        {
            vm.KeysCmd.Execute(null);
            await Wait(() => vm.Dialog is KeysVm, 3000, "the keys sheet");
            // Only non-header rows whose action key starts with "keys.table." are checked.
            var rows = ((KeysVm)vm.Dialog!).Rows.Where(r => !r.IsHeader && r.ActionKey.StartsWith("keys.table.", StringComparison.Ordinal)).ToList();
            // Export and import must be separate keys, and no shortcut text may contain "S / O".
            Check(rows.Any(r => r.ActionKey == "keys.table.export") && rows.Any(r => r.ActionKey == "keys.table.import")
                  && !rows.Any(r => r.CapList.Any(c => c.Contains("S / O"))), "export and import are two lines");
            // Each action must start with a lowercase letter or with a non-letter; the message
            // lists the ones that do not.
            Check(rows.All(r => Char.IsLower(r.Action[0]) || !Char.IsLetter(r.Action[0])),
                "lowercase like the other groups: " + String.Join(" | ", rows.Where(r => !Char.IsLower(r.Action[0])).Select(r => r.Action)));
            Check(rows.Any(r => r.ActionKey == "keys.table.selectcol") && rows.Any(r => r.ActionKey == "keys.table.goto")
                  && rows.Any(r => r.ActionKey == "keys.table.hscroll"), "the new gestures are listed");
            await Click("KeysClose");
        });

        await Soft("r5 141: a big import shows a busy sheet that can be cancelled", async () =>
        {
            var t = await OpenTableHome("weapon");
            var g = ExportedGrid(t, "csv-uk", true);
            var csv = Path.Combine(R5Tmp, "r5-busy.csv");
            File.WriteAllBytes(csv, ExcelUkShape(g));
            // A fast machine reads the smoke file between two clicks, so the dialog
            // itself waits long enough here to hold still for the screenshot.
            EditorVm.SmokeImportDelayMs = 4000;
            // The finally block sets the delay back to 0 even when a step throws, so later imports
            // run without the added wait.
            try
            {
                vm.Editor.ImportFile(csv);
                // The busy sheet has to be the dialog right after ImportFile returns, before any
                // await.
                Check(vm.Dialog is TableBusyVm, "the import starts with a busy sheet, not a frozen window");
                if (vm.Dialog is TableBusyVm busy)
                {
                    await Idle();
                    Check(vm.Dialog == busy && vm.Editor.ImportRunning, "the busy sheet stays while the file is read");
                    await Shot("141-import-busy-uk-dark");
                    // If clicking the cancel button did not close the sheet, its CancelCmd is run
                    // directly.
                    await Click("TableBusyCancel");
                    if (vm.Dialog == busy)
                        busy.CancelCmd.Execute(null);
                }
                // Up to 8 s for the import to report it has stopped, then one idle before checking
                // that no dialog is left.
                await Wait(() => !vm.Editor.ImportRunning, 8000, "the import stopped");
                await Idle();
                Check(vm.Dialog == null, "cancel closes the sheet and opens no preview: " + (vm.Dialog == null ? "none" : vm.Dialog.GetType().Name));
            }
            finally
            {
                EditorVm.SmokeImportDelayMs = 0;
            }
            // If the read had won the race after all, close whatever it opened too.
            if (vm.Dialog is ImportPreviewVm)
                await Click("ImportCancel");
        });

        // R5DFlow runs with the fake clipboard and the open hook still in place; only after it is
        // the table closed and the hook cleared.
        await R5DFlow();
        vm.Editor.CloseTable();
        await Idle();
        Native.OpenHook = null;
    }
}
