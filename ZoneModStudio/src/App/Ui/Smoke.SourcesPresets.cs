using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Safety;
using ZoneModStudio.Core.Table;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        /// <summary>
        /// Path of the column set saved in ColumnSetFileAndCode; the same method later reopens this
        /// file both by path and by drop.
        /// </summary>
        string presetFile;

        /// Shot 121: another mod's column beside the user's own values.
        /// A change made with another tool is visible but not editable; the
        /// user can take a value into its own mod, and one step undoes it.
        async Task OtherModColumn()
        {
            var tbl = await OpenTableHome("item");
            // Filters are reset so the medkit and ammo rows looked up further down are not hidden.
            ResetFilters(tbl);
            var vmChooser = await Chooser(tbl);
            // Source lines are looked for only after the "sources" group has been toggled.
            vmChooser.ToggleGroup("sources");
            await Idle();
            var other = vmChooser.Lines.FirstOrDefault(l => l.IsSource && l.SourceKind == "mod" && l.SourceArg == "SomeoneElse_P.pak");
            // The failure message lists every offered source as kind:arg, so a missing pak shows
            // what was offered instead.
            Check(other != null, "the foreign pak in ~mods is offered: "
                + string.Join(", ", vmChooser.Lines.Where(l => l.IsSource).Select(l => l.SourceKind + ":" + l.SourceArg).ToArray()));
            other.AddSourceCmd.Execute(null);
            await Idle();
            var studio = vmChooser.Lines.FirstOrDefault(l => l.IsSource && l.SourceKind == "studio");
            // The studio source is optional here: it is added only when the chooser offers it.
            if (studio != null)
            {
                studio.AddSourceCmd.Execute(null);
                await Idle();
            }
            extra["r5SourcesOffered"] = string.Join(", ",
                vmChooser.Lines.Where(l => l.IsSource).Select(l => l.SourceKind + ":" + (l.SourceArg ?? "-")).ToArray());
            // A source column key is the plain field key followed by "@" and the source, as in
            // f:item.weight@mod:SomeoneElse_P.pak.
            Check(vmChooser.ChosenKeys.Any(k => k.Format() == "f:item.weight@mod:SomeoneElse_P.pak"),
                "the weight of the other mod is chosen");
            await Click("ColsDone");
            await TableReady();
            // The table is read again after ColsDone, so later position lookups use the current
            // Tbl.
            tbl = Tbl;

            // A source cell is view only and can be taken into the mod.
            var foreign = ColPos(tbl, "f:item.weight@mod:SomeoneElse_P.pak");
            var foreignRow = RowPos(tbl, "base:ItemPrototypes:FakeMedkit");
            Check(foreign >= 0 && foreignRow >= 0, "the source column and the medkit row");
            var look = tbl.Look(foreignRow, foreign);
            // The expected text is built with tbl.Num from the value 9 and the cell, so the check
            // follows the table's own number formatting.
            Check(look.Source && look.ReadOnly && look.Text == tbl.Num(9, tbl.CellAt(foreignRow, foreign)),
                "the other mod's weight 9: " + look.Text);
            var straight = RowPos(tbl, "base:ItemPrototypes:FakeAmmo545");
            var whole = tbl.Look(straight, foreign);
            // FakeAmmo545 serves as a row whose weight the other mod does not change, so its
            // source cell is expected to report Untouched.
            Check(whole.Untouched, "a number the other mod leaves alone shows the game's");
            // Focus is moved onto the source cell so that FocusText and CanTake describe that
            // cell.
            tbl.MoveTo(foreignRow, foreign, false, false);
            await Idle();
            Check(tbl.FocusText.Contains(Loc.Get("tbl.cell.readonly")), "the status line says view only: " + tbl.FocusText);
            Check(tbl.CanTake, "«Взяти в мій мод» is offered on a source cell");
            await Shot("121-table-sources-uk-dark", false);
            await EnShotRaw("121-table-sources");

            // One step, undone in one step.
            var at = vm.Editor.History.Position;
            tbl.Take();
            await Idle();
            // Take may open an import preview; it is applied only when that dialog is the one
            // shown.
            if (vm.Dialog is ImportPreviewVm)
                await Click("ImportApply");
            // The view row is mapped to a model row through RowOrder, and the column is the plain
            // f:item.weight, because the edit lands on the user's own field and not on the source
            // column.
            var row = tbl.Model.Cell(tbl.RowOrder[foreignRow], tbl.Model.ColumnIndex(ColumnKey.Parse("f:item.weight")));
            // The stored edit must read "9.0", the taken value in the mod's text form, not the "9"
            // passed to Num above.
            Check(vm.Editor.History.Position == at + 1
                && vm.S.Project.FindEdit(row.Key) != null
                && vm.S.Project.FindEdit(row.Key).Value == "9.0",
                "taken into my mod as one step");
            Check(HistoryText.Label(vm.Editor.History.Current, "uk", null).Contains("SomeoneElse"),
                "the history line names the other mod");
            Check(vm.Toasts.Any(x => x.Id == "table"), "a toast with undo");
            vm.UndoCmd.Execute(null);
            await Idle();
            // After the undo the table goes back to the "main" set for the shots that follow.
            tbl.SetId = "main";
            await TableReady();
        }

        /// Shot 122: a column set is a file that opens as one sheet, and a
        /// short code to send in a message.
        async Task ColumnSetFileAndCode()
        {
            var tbl = await OpenTableHome("weapon");
            ResetFilters(tbl);
            var vmSheet = await Chooser(tbl);
            vmSheet.ToggleGroup("calc");
            await Idle();
            // The c:dps calculated column is ticked so the saved set holds more than the defaults.
            vmSheet.Lines.First(l => l.Key != null && l.Key.Format() == "c:dps").IsChecked = true;
            presetFile = vmSheet.SaveAs("Уся шкода");
            Check(presetFile != null && File.Exists(presetFile) && PathRules.Within(vm.S.Roots.DataRoot, presetFile)
                && presetFile.EndsWith(".zmscols", StringComparison.Ordinal),
                "the set is a .zmscols file inside the data root: " + presetFile);

            // The fake clipboard is cleared first, so Clip.Fake == code proves that Share itself
            // wrote the code.
            Clip.Fake = null;
            var code = vmSheet.Share();
            Check(code != null && Clip.Fake == code && code.StartsWith("ZMSCOL1:", StringComparison.Ordinal)
                && vmSheet.Status == Loc.Get("preset.copied"),
                "the code is on the clipboard: " + (code ?? "-").Length);
            await Click("ColsCancel");

            // A code from a newer build with two columns this one has never
            // heard of: they are named and skipped, the rest of the set opens.
            var parsed = ColumnPresets.ParseCode(code, vm.S.Index);
            parsed.Columns.Add(new PresetColumn { Key = ColumnKey.Parse("f:no.such.field") });
            parsed.Columns.Add(new PresetColumn { Key = ColumnKey.Parse("c:nope") });
            // The code is wrapped in message text, so the paste has to find it inside the
            // surrounding words.
            Clip.Fake = "Мій набір: " + ColumnPresets.Code(parsed) + " — спробуй";
            vm.PasteCmd.Execute(null);
            await Wait(() => vm.Dialog is PresetSheetVm, 3000, "the preset sheet from a pasted code");
            var sheet = (PresetSheetVm)vm.Dialog;
            Check(sheet.Unknown == 2 && sheet.Head.Contains("2"), "two unknown columns are named and skipped: " + sheet.Head);
            await Shot("122-preset-sheet-uk-dark", false);
            await EnShotRaw("122-preset-sheet");
            // The edits hash taken before the set is shown is compared afterwards to prove the mod
            // did not change.
            var edits = vm.S.Project.EditsHash();

            // Showing the set changes the view, never the mod.
            await Click("PresetShow");
            await TableReady();
            Check(Tbl.SetId == "custom" && ColPos(Tbl, "c:dps") >= 0
                && ColPos(Tbl, "f:no.such.field") < 0,
                "the table shows the set without the unknown columns");
            Check(vm.S.Project.EditsHash() == edits, "a set never changes the mod");

            // The file path and the drop route open the same sheet.
            vm.OpenPresetFile(presetFile);
            Check(vm.Dialog is PresetSheetVm, "the saved file opens the same sheet");
            await Click("PresetCancel");
            // A dropped .zmscols file is expected to open the same sheet as the path route above.
            vm.DropFiles(new[] { presetFile });
            Check(vm.Dialog is PresetSheetVm, "a dropped .zmscols opens the sheet");
            await Click("PresetCancel");
            Tbl.SetId = "main";
            await TableReady();
            NoTableDirs();
        }
    }
}
