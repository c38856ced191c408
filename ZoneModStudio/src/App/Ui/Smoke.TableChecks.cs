/*
 * Three smoke steps drive the weapon table through the Smoke host, which supplies lookups (RowPos,
 * ColPos), waits (Idle, TableReady), screenshots and Check, a condition paired with a message.
 * Each step opens the table and acts through choices, selections, copy and paste. It then checks
 * cells, columns, status text or undo history. Clipboard text is read and set through Clip.Fake.
 * Two steps end by putting back what they changed: the game column is hidden again, and both
 * pastes are undone.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Table;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        private sealed partial class TableChecks
        {
            // The runner and the values of the flow that this step class reads.
            internal Smoke host;

            /// <summary>The game numbers: first in an edited cell, then as a read-only column beside each column, then hidden again.</summary>
            internal async Task TestTableGameCols()
            {
                var t = await host.OpenTableHome("weapon");
                await host.Choose("Choice_TableGame_cell");
                await host.Idle();
                var row = host.RowPos(t, "base:ItemPrototypes:FakeRifle");
                var mass = host.ColPos(t, "f:item.weight");
                // The expected text is a fixed literal with a comma separator, so this check
                // depends on the culture formatting decimals with a comma.
                host.Check(t.Look(row, mass).GameText == "3,3",
                  "edited cells show the game number first: " + t.Look(row, mass).GameText);
                await host.Shot("111d-table-game-cell-uk-dark");
                await host.Choose("Choice_TableGame_column");
                await host.TableReady();
                // The table is read again after the layout change, and column positions are looked
                // up afresh because the inserted game columns shift the indices.
                t = host.Tbl;
                // For example, if weight sits at index 7, its game column must be at 8.
                host.Check(host.ColPos(t, "f:item.weight@game") == host.ColPos(t, "f:item.weight") + 1,
                  "a read-only game column follows each column");
                host.Check(t.Look(row,
                  host.ColPos(t, "f:item.weight@game")).ReadOnly, "and it is view only");
                await host.Shot("111e-table-game-col-uk-dark");
                // Hiding the game columns again leaves the plain layout for later steps.
                await host.Choose("Choice_TableGame_hide");
                await host.TableReady();
            }

            /// <summary>
            ///   Copy puts the selected block on the clipboard as TSV; copy with headers adds the
            ///   meta cell, keys and refs.
            /// </summary>
            internal async Task TestTableCopy()
            {
                var t = await host.OpenTableHome("weapon");
                var head = host.ColPos(t, "f:item.cost");
                // This selects rows 0–1 and columns head to head+2, a 2 × 3 block of six cells,
                // which is why the status below expects "6".
                t.SelectRect(0, head, 1, head + 2);
                await host.Idle();
                // Clearing the clipboard first keeps a leftover value from passing the check.
                Clip.Fake = null;
                t.Copy(false);
                var dec = Dialect.DecimalOf(System.Globalization.CultureInfo.CurrentCulture);
                // The expected text comes from the export routine itself, given the same row and
                // column keys and the culture's decimal separator, so Copy is compared with a
                // direct export rather than a literal.
                var expected = ZoneModStudio.Core.Table.TableExport.CopyText(t.Model, host.vm.S.Project, new[] { t.RowOrder[0], t.RowOrder[1] },
                  new[] { t.ColOrder[head], t.ColOrder[head + 1], t.ColOrder[head + 2] }, dec, false, null, "uk");
                host.Check(Clip.Fake == expected, "the clipboard holds the 2 x 3 block as TSV: " + (Clip.Fake ?? "null")
                  .Replace("\t", "→").Replace("\r\n", "¶"));
                host.Check(t.Status == Loc.F("tbl.copied", "6"), "status: " + t.Status);
                t.Copy(true);
                host.Check(Clip.Fake.StartsWith("zms-table/1 ", StringComparison.Ordinal)
                  && Clip.Fake.Contains("[f:item.cost]") && Clip.Fake.Contains("\r\nbase:"),
                  "with headers: the meta cell, keys and refs");
            }

            /// <summary>
            ///   Paste like a sheet: a block lands from the focused cell as one undo step, and one
            ///   value fills a multi-cell selection.
            /// </summary>
            internal async Task TestTablePaste()
            {
                var t = await host.OpenTableHome("weapon");
                var dec = Dialect.DecimalOf(System.Globalization.CultureInfo.CurrentCulture);
                var head = host.ColPos(t, "f:item.cost");

                // a block lands from the focused cell
                t.MoveTo(0, head, false, false);
                var before = host.vm.Editor.History.Position;
                // This is three rows of two values each. Pasted at (0, head), row 1 puts 2222 in
                // head and 2.5 in head+1, the cell checked below.
                Clip.Fake = "1111\t1" + dec + "5\r\n2222\t2" + dec + "5\r\n3333\t3" + dec + "5\r\n";
                t.Paste();
                await host.Idle();
                // A paste may open an import preview, and applying it commits the edit before the
                // history is read.
                if (host.vm.Dialog is ImportPreviewVm pp && pp.Plan.Inheritors.Count > 0)
                {
                    await host.Click("ImportApply");
                }
                else if (host.vm.Dialog is ImportPreviewVm)
                {
                    await host.Click("ImportApply");
                }
                await host.Idle();
                // The whole block must advance the history by exactly one position.
                host.Check(host.vm.Editor.History.Position == before + 1, "a positional paste is one undo step: "
                  + before + " → " + host.vm.Editor.History.Position);
                host.Check(ValueLexer.Scalar(TableModel.Current(t.CellAt(0, head), host.vm.S.Project))
                  == 1111 && ValueLexer.Scalar(TableModel.Current(t.CellAt(1, head + 1), host.vm.S.Project)) == 2.5,
                  "the block landed from the focused cell");
                host.Check(host.vm.Toasts.Any(x => x.Id == "table"), "a toast with undo");

                await host.Shot("112b-table-paste-uk-dark", true);
                host.vm.UndoCmd.Execute(null);
                await host.Idle();
                host.Check(host.vm.Editor.History.Position == before, "one undo takes the whole paste back");

                // one value into the whole selection
                t.SelectRect(0, head, Math.Min(t.RowOrder.Count - 1, 5), head);
                Clip.Fake = "777";
                t.Paste();
                await host.Idle();
                if (host.vm.Dialog is ImportPreviewVm)
                {
                    await host.Click("ImportApply");
                }
                host.Check(Enumerable.Range(0, Math.Min(t.RowOrder.Count, 6)).All(r =>
                  ValueLexer.Scalar(TableModel.Current(t.CellAt(r, head), host.vm.S.Project)) == 777),
                  "one value into every selected cell");
                // Undoing leaves the table as it was before this step.
                host.vm.UndoCmd.Execute(null);
                await host.Idle();
            }
        }
    }
}
