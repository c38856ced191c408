/*
 * Runs three end-to-end checks of spreadsheet files against the weapon table. The first exports
 * the table in every listed format and keeps the .xlsx path in the shared exported field. The
 * second writes an edited semicolon CSV containing clean, malformed and unknown cells, then
 * imports it. The third imports a file whose value clashes with an edit made in the grid after the
 * export was taken. The import checks go through the preview dialog, assert its counts, apply it,
 * then verify the history step, the toast and the stored cell values.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Safety;
using ZoneModStudio.Core.Table;

namespace ZoneModStudio.App.Ui;

// Smoke 15: the table files (Export… / Import…).
public sealed partial class Smoke
{
    private async Task TableExport()
    {
        TableVm tv = await OpenTableHome("weapon");
        await Click("TableExport");
        await Wait(() => vm.Dialog is ExportSheetVm, 3000, "the export sheet");
        ExportSheetVm xs = (ExportSheetVm)vm.Dialog;
        Check(xs.Format == "xlsx", "xlsx is the first default");
        await Shot("114-export-uk-dark");
        await EnShotRaw("114-export");

        // Every format, into the data folder: each writes a file, and the sheet closes.
        string dir = TableSheets.TablesDir(vm.S.Roots);
        Check(PathRules.Within(vm.S.Roots.DataRoot, dir), "Tables lives in the smoke's data root");
        foreach (string fmt in ZoneModStudio.Core.Table.TableExport.Formats)
        {
            // Each successful SaveTo closes the sheet, as checked below, so every format after the
            // first reopens it.
            if (!(vm.Dialog is ExportSheetVm))
            {
                await Click("TableExport");
                await Wait(() => vm.Dialog is ExportSheetVm, 3000, "the export sheet");
            }
            xs = (ExportSheetVm)vm.Dialog;
            xs.Format = fmt;
            // DefaultName is read after Format is set, so the file name follows the chosen format.
            string to = Path.Combine(dir, xs.DefaultName);
            Check(xs.SaveTo(to), "saved " + fmt);
            Check(File.Exists(to) && vm.Dialog == null, "the file exists and the sheet closed");
            if (fmt == "xlsx")
            {
                TableFile back = TableFile.Read(to);
                // Row 0 must start with the meta marker, and the rows are the table's rows plus
                // that header, so a 20-row table reads back as 21.
                Check(back.Format == "xlsx" && TableFile.IsMeta(back.Rows[0][0].Text) && back.Rows.Count == tv.RowOrder.Count + 1, "the .xlsx reads back: " + back.Rows.Count);
                exported = to;
            }
            if (fmt == "csv-uk")
            {
                // A UTF-8 BOM + a ';' separator (the Ukrainian Excel default).
                byte[] b = File.ReadAllBytes(to);
                // The decode starts after the three BOM bytes, so the BOM stays out of the text
                // search for the ';' header.
                string txt = Encoding.UTF8.GetString(b, 3, b.Length - 3);
                Check(b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF && txt.Contains("\";Назва [name]"), "csv-uk starts with a BOM and uses ';'");
            }
        }

        Check(vm.Toasts.Any(x => x.Id == "tableexport"), "a toast with Show in Explorer");
        NoTableDirs();
    }

    // =================================================================
    // Smoke 15: import a prepared .csv in the Ukrainian Excel shape: clean edits,
    // a malformed number and an unknown column.

    private async Task TableImport()
    {
        TableVm tv = await OpenTableHome("weapon");
        // Put addresses cells by row id and column key, so edits land on the right row whatever
        // the grid order.
        List<List<FileCell>> rows = ExportedGrid(tv, "csv-uk", true);
        Put(rows, "base:ItemPrototypes:FakeRifle", "f:item.cost", "12000");          // a normal edit
        Put(rows, "base:ItemPrototypes:GunPM_HG", "f:item.weight", "0,8");           // a weight with a decimal comma
        Put(rows, "base:ItemPrototypes:GunPM_HG", "f:item.cost", "1700");
        Put(rows, "base:ItemPrototypes:FakeRifle", "f:weapon.armorPiercing", "abc");   // malformed
        // The header row gets the new column title and each data row a filler value, giving one
        // column the table does not know.
        foreach (List<FileCell> r in rows) r.Add(FileCell.T(ReferenceEquals(r, rows[0]) ? "Нотатки [f:my.notes]" : "x", 5));   // an unknown column
        // Reversing every row except the header means the file's rows come back in a different
        // order than they were exported.
        rows.Reverse(1, rows.Count - 1);
        string toExcel = Path.Combine(TableSheets.TablesDir(vm.S.Roots), "weapon-excel-uk.csv");
        File.WriteAllBytes(toExcel, ExcelUkShape(rows));
        vm.Editor.ImportFile(toExcel);
        await Wait(() => vm.Dialog is ImportPreviewVm, 5000, "the preview");
        ImportPreviewVm imp = (ImportPreviewVm)vm.Dialog;
        // FakeRifle's cost and GunPM_HG's comma weight and cost make three applies, "abc" makes
        // the one error, and the notes column is the one skipped.
        Check(imp.Plan.ApplyCount == 3 && imp.Plan.Errors.Count == 1 && imp.Plan.SkippedUnknown.Count == 1, "3 changes, 1 error, 1 unknown column: " + imp.Sum + " / " + string.Join(", ", imp.Plan.SkippedUnknown.ToArray()));
        Check(imp.ApplyText.Contains("1"), "the button says it skips the error: " + imp.ApplyText);
        await FullSet("115-import-preview", true);
        await Fit("115-import-preview-uk-dark-960x560", 1.0, 960, 560);
        // The position is recorded first, so the whole import can be checked as a single history
        // step.
        int hist = vm.Editor.History.Position;
        await Click("ImportApply");
        await Wait(() => vm.Dialog == null, 3000, "applied");
        Check(vm.Editor.History.Position == hist + 1, "one step");
        HistoryAct last = vm.Editor.History.Current;
        Check(last.Type == "table" && HistoryText.Label(last, "uk", null).Contains("weapon-excel-uk.csv"), "the history line names the file");
        Check(vm.Toasts.Any(x => x.Id == "table"), "toast");
        // An input of "12000" reads back from the mod as "12000.0".
        Check(CellNow(tv, "base:ItemPrototypes:FakeRifle", "f:item.cost") == "12000.0", "normal edits in the mod");
    }

    // =================================================================
    // A cell edited in the table after the export: the file's value conflicts with it
    // until a choice is made.

    private async Task TableImportConflictSecondary()
    {
        TableVm tv = await OpenTableHome("weapon");
        List<List<FileCell>> rows = ExportedGrid(tv, "csv-uk", true);
        // This grid edit is made after the export, so the current 1800 differs from both the
        // exported value and the file's 1900 below.
        await FocusCell(tv, "base:ItemPrototypes:GunPM_HG", "f:item.cost");
        TGrid().TypeAndCommit("1800");
        await Idle();
        Put(rows, "base:ItemPrototypes:GunPM_HG", "f:item.cost", "1900");
        Put(rows, "base:ItemPrototypes:GunFakeSaiga_SG", "f:item.cost", "9100");
        string toImport = Path.Combine(R5Tmp, "r5-conflict.csv");
        File.WriteAllBytes(toImport, ExcelUkShape(rows));
        vm.Editor.ImportFile(toImport);
        await Wait(() => vm.Dialog is ImportPreviewVm, 5000, "the preview");
        ImportPreviewVm imp = (ImportPreviewVm)vm.Dialog;
        // Only GunPM_HG's cost conflicts. The Saiga cost changed only in the file, so it applies
        // without a choice.
        Check(imp.HasConflicts && imp.Plan.Count("conflict") == 1 && !imp.CanApply, "a conflict blocks Apply until chosen: " + imp.Sum);
        Check(imp.ApplyTip == Loc.Get("timp.apply.choose"), "the reason is shown");
        await Shot("115b-import-conflicts-uk-dark");
        await Choose("Choice_ImpConflictFile");
        // Taking the file's side adds the conflicting cell to the applies: one clean edit plus one
        // chosen edit makes two.
        Check(imp.CanApply && imp.Plan.ApplyCount == 2, "after the choice: " + imp.Plan.ApplyCount);
        await Click("ImportApply");
        await Wait(() => vm.Dialog == null, 3000, "applied");
        // The file's 1900 replaces the grid's 1800.
        Check(CellNow(tv, "base:ItemPrototypes:GunPM_HG", "f:item.cost") == "1900.0", "taken from the file");
    }
}
