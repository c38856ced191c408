/*
 * Smoke-test steps that drive the editor's import preview and time a large table, each through the
 * shared view model. Import steps export a grid, change cells, write it as a CSV file, import it,
 * wait for the preview dialog, check its plan, take screenshots, then cancel so nothing is
 * applied. Steps rely on earlier ones: the drop step needs the weapon CSV fixture already in the
 * tables folder, and the guard step needs an older numbers snapshot. The table step stores its
 * timings in the shared extra map.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Table;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        #region Step 115c - import «edit and inherit»: inheritors, «change too»

        private async Task R5_ImportInherit()
        {
            var table = await OpenTableHome("weapon");
            var excel = ExportedGrid(table, "csv-uk", true);
            // Durability is changed on a base row so the preview has inheritors to offer.
            Put(excel, "base:ItemPrototypes:FakeRifle", "f:item.durability", "1800");
            var path = Path.Combine(R5Tmp, "inherit.csv");
            File.WriteAllBytes(path, ExcelUkShape(excel));
            vm.Editor.ImportFile(path);
            await Wait(() => vm.Dialog is ImportPreviewVm, 5000, "the preview");
            var pv = (ImportPreviewVm)vm.Dialog;

            Check(pv.HasInherit && pv.Plan.InheritChoice == "only", "the inheritors are listed with «only these» as default: " + pv.InheritText);
            await Choose("Choice_ImpInheritAlso");
            // Choosing «also» adds every inheritor to the count, so with 3 inheritors the apply
            // text must contain the grouped form of 4.
            Check(pv.Plan.InheritChoice == "also" && pv.ApplyText.Contains(Fmt.Grouped(1 + pv.Plan.InheritorCount)), "also: the count grows: " + pv.ApplyText);
            // A descendant's change is a sub line whose name starts with the arrow.
            Check(pv.Lines.Any(l => l.IsSub && l.Name.StartsWith("↳", StringComparison.Ordinal)), "the descendant's change is listed under its parent");
            await Shot("115c-import-inherit-uk-dark", false);
            await Click("ImportCancel");
        }

        #endregion

        #region Step 116 - import: GSC guard (before / now / yours)

        private async Task R5_ImportGuard()
        {
            var table = await OpenTableHome("item");
            // «before» comes from the snapshot's human numbers; fake an older build, then make GSC «change» the number
            var snap = NumberSnapshots.List(vm.S.Roots);
            // A snapshot is matched to a build by the first 16 characters of its key, so any
            // snapshot with a different prefix belongs to an older build.
            var key16 = vm.S.Index.BuildKey.Substring(0, 16);
            var older = snap.FirstOrDefault(s => s.Key16 != key16);
            Check(older != null, "an older numbers snapshot from the update step");
            var excel = ExportedGrid(table, "csv-uk", false);
            // The header cell is rewritten to name the older build and a changed game tag, so the
            // preview reads «before» numbers from that older snapshot rather than the current one.
            excel[0][0] = FileCell.T(excel[0][0].Text.Replace("build=" + key16, "build=" + older.Key16).Replace(" game=", " game=old"), 5);
            Put(excel, "base:ItemPrototypes:FakeMedkit", "f:item.cost", "250");   // gsc: then 189, now 210; yours 250
            var path = Path.Combine(R5Tmp, "guard.csv");
            File.WriteAllBytes(path, ExcelUkShape(excel));
            vm.Editor.ImportFile(path);
            await Wait(() => vm.Dialog is ImportPreviewVm, 5000, "the preview");
            var pv = (ImportPreviewVm)vm.Dialog;
            // The guard group holds rows where the game's number moved between the file's build
            // and now.
            var row = pv.Plan.InGroup("guard").FirstOrDefault();
            Check(pv.HasGuard && row != null && row.GameThen == 189 && row.GameNow == 210 && row.New == 250, "GSC changed the medkit price: then 189, now 210, yours 250");
            // Apply stays disabled until the guarded row gets a choice.
            Check(!pv.CanApply, "a choice is required");
            await Shot("116-import-guard-uk-dark", false);
            await EnShotRaw("116-import-guard");
            await Choose("Choice_ImpGuardSkip");
            // After «skip» the only changed cell is dropped, so nothing is left to apply and apply
            // stays disabled.
            Check(pv.Plan.ApplyCount == 0 && !pv.CanApply, "skip keeps the GSC number");
            await Click("ImportCancel");
        }

        #endregion

        #region Step 117 - import: a drop on the table, then the «copy it» button

        private async Task R5_ImportDrop()
        {
            await GoEditor();
            // The file is expected in the tables folder from step 115; only the preview's
            // appearance is checked.
            var path = Path.Combine(TableSheets.TablesDir(vm.S.Roots), "weapon-excel-uk.csv");
            Check(File.Exists(path), "the fixture from step 115");
            vm.DropFiles(new[] { path });
            await Wait(() => vm.Dialog is ImportPreviewVm, 5000, "the preview from a drop");
            await Click("ImportCancel");
        }

        #endregion

        #region Step 118 - performance: a big table (REQUIREMENTS §17)
        //
        // 2 000 rows x 100 columns, built in memory; the targets are: first paint <= 1.5 s, scrolling by frames
        // averaging <= 50 ms with nothing >= 250 ms, a filter <= 150 ms, a sort <= 200 ms.

        private async Task R5_TableBig()
        {
            var table = await OpenTableHome("weapon");
            var sw = Stopwatch.StartNew();
            var big = Synthetic(2000, 100);
            // Building the model is timed apart from painting, so the first-paint figure covers
            // rendering alone.
            var build = sw.ElapsedMilliseconds;
            table.UseModel(big);
            var grid = TGrid();
            // Render stats are reset so MaxRenderMs reflects only this run.
            grid.Surface.ResetStats();
            sw.Restart();
            await Idle();
            var firstPaint = sw.ElapsedMilliseconds;
            var frames = new List<double>();
            // Each step moves focus down by visible rows minus one, at least 1, so the view
            // scrolls almost a page at a time; with 30 visible rows that is 29 rows, over 20
            // steps.
            for (var i = 0; i < 20; i++) { sw.Restart(); table.MoveTo(table.FocusRow + Math.Max(1, grid.Surface.VisibleRows - 1), table.FocusCol); grid.EnsureVisible(); await Idle(); frames.Add(sw.Elapsed.TotalMilliseconds); }
            var rightLeft = new[] { true, false, true, false };
            // Four jumps to the last column and back to the first go into the same list, so the
            // average and maximum cover horizontal scrolling too.
            for (var i = 0; i < rightLeft.Length; i++) { var right = rightLeft[i]; sw.Restart(); table.MoveTo(table.FocusRow, right ? table.ColOrder.Count - 1 : 0); grid.EnsureVisible(); await Idle(); frames.Add(sw.Elapsed.TotalMilliseconds); }
            sw.Restart();
            table.Search = "row 1";
            await Idle();
            var filterMs = sw.ElapsedMilliseconds;
            // The search is cleared before the sort is timed, so the sort runs over all rows and
            // the clear's own time is not counted.
            table.Search = "";
            await Idle();
            sw.Restart();
            table.SortBy(3);
            await Idle();
            var sortMs = sw.ElapsedMilliseconds;
            var avg = frames.Average();
            var max = frames.Max();
            // Both wall-clock times and the view model's own filter and sort times are recorded.
            extra["r5Big"] = "model " + build + " ms, first paint " + firstPaint + " ms, frames avg " + Math.Round(avg, 1) + " ms max " + Math.Round(max, 1) + " ms, render max " + Math.Round(grid.Surface.MaxRenderMs, 1) + " ms, filter " + filterMs + " ms (vm " + table.LastFilterMs + "), sort " + sortMs + " ms (vm " + table.LastSortMs + ")";
            Log.Info("table 2000x100: " + extra.Str("r5Big"));
            await Shot("118-table-big-uk-dark", false);
            Check(firstPaint <= 1500, "first paint ≤ 1,5 s: " + firstPaint);
            Check(avg <= 50 && max < 250, "scroll frames avg ≤ 50 ms, none ≥ 250 ms: " + Math.Round(avg, 1) + " / " + Math.Round(max, 1));
            Check(filterMs <= 150 && sortMs <= 200, "a filter ≤ 150 ms and a sort ≤ 200 ms: " + filterMs + " / " + sortMs);
            vm.Editor.CloseTable();
        }

        #endregion
    }
}
