/*
 * Smoke-test steps that drive the values drawer, the provenance dialog and the diff page through
 * the view model and check what they show. Field_history opens the FakeMedkit record and checks
 * the price's history mark, its tooltip and the provenance history line and restore offer.
 * Restore_prepatch_and_profile_history reuses that provenance dialog when it is still open,
 * restores the pre-patch price and checks the stored edit, the log and the history drawer.
 * Restore_and_undo restores one row on the diff page, checks that the page stays open, and then
 * undoes the change.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Ui {
    public sealed partial class Smoke {
        // ---- the history in the values drawer: field, row, profile -----------------------------
        // The clock icon next to a field shows its history; the provenance section shows the change and
        // offers the pre-patch value back.
        private async Task Field_history() {
            // the field: «189 → 210»
            await OpenRecord("base:ItemPrototypes:FakeMedkit");
            var row = Row("item.cost");
            // ReadLocalValue gives only a locally set visibility, so a button with no local value
            // also passes, because the unset marker is not Collapsed.
            await Wait(() => Find<Button>("FieldHistory", b => !b.ReadLocalValue(UIElement.VisibilityProperty).Equals(Visibility.Collapsed)) != null, 5000, "the history mark on the price");
            Check(Find<Button>("FieldHistory", b => !b.ReadLocalValue(UIElement.VisibilityProperty).Equals(Visibility.Collapsed)) != null &&
                  row.HistoryTip.Contains("189") && row.HistoryTip.Contains("210"), "the clock icon and its tooltip: " + row.HistoryTip);
            await Shot("102d-field-history-row-uk-dark");
            var prov = await OpenProv("item.cost");
            Check(prov.HasHistory && prov.HistoryLine.Contains("189") && prov.HistoryLine.Contains("210") && prov.HistoryStart != null, "the history section: " + prov.HistoryLine);
            // Splitting on the arrow must give exactly two sides that differ. The left side must
            // hold a colon, so two reads of the same version still show as different entries.
            var arrow = prov.HistoryLine.Split('→');
            Check(arrow.Length == 2 && arrow[0].Trim() != arrow[1].Trim() && arrow[0].Contains(":") &&
                  row.HistoryTip.Split('→').Length == 2 && row.HistoryTip.Split('→')[0].Trim() != row.HistoryTip.Split('→')[1].Trim(),
                "two reads of one version are told apart in the history: " + prov.HistoryLine);
            Check(prov.ShowRestore && prov.CanRestore && prov.RestoreLabel.Contains("189"), "Restore the pre-patch value: " + prov.RestoreLabel);

            await ShotLight("102d-field-history");
            await EnShotRaw("102d-field-history");
        }

        private async Task Restore_prepatch_and_profile_history() {
            // the restore: the value as it was in the game goes in as a normal edit that remembers its origin
            if (!(vm.Dialog is ProvenanceVm)) await OpenProv("item.cost");
            await Click("ProvRestore");
            await Idle();
            var restored = vm.Dialog as MessageVm;
            // Restoring can ask about inheritors. Answering InheritOnly closes that prompt so the
            // wait below can see no dialog.
            if (restored != null && restored.Id == "inheritors") await Click("InheritOnly");
            // The wait ends only when the dialog has closed and the Cost edit exists with a value
            // Num.Same accepts as 189.
            await Wait(() => vm.Dialog == null && vm.S.Project.FindEdit("BaseGame|ItemPrototypes.cfg.bin|FakeMedkit|Cost") != null
                             && Num.Same(vm.S.Project.FindEdit("BaseGame|ItemPrototypes.cfg.bin|FakeMedkit|Cost").Value, "189"),
                5000, "the restored value as a normal edit");
            var e = vm.S.Project.FindEdit("BaseGame|ItemPrototypes.cfg.bin|FakeMedkit|Cost");
            Check(e.Raw.Obj("origin").Str("from") == "prepatch", "the edit remembers where it came from");
            Check(LogHas("pre-patch value:"), "logged");

            // the profile: the history drawer names the pre-patch version
            vm.ToggleHistory();
            await Wait(() => Drawer.Rows.Count > 0, 3000, "the history drawer");
            // Any trailing ')' is trimmed from the formatted label, so a row label that goes on
            // past that point still matches.
            Check(Drawer.Rows.Any(r => r.Label.Contains(Loc.F("hist.prepatch", "0.0.1-fake").TrimEnd(')'))), "the history says «as in game»: " + string.Join(" | ", Drawer.Rows.Select(r => r.Label).ToArray()));
            await Shot("102e-diff-restore-uk-dark");
            // The second toggle closes the drawer again, so the steps that follow start without
            // it.
            vm.ToggleHistory();
            await Idle();
        }

        // ---- comparing with the final file: restoring a row, undoing again -----------
        // The restore goes into the open mod as a normal edit while the page stays open; Undo takes it back.
        private async Task Restore_and_undo() {
            vm.OpenDiff();
            await Wait(() => {
                var opened = vm.Dialog as DiffPageVm;
                return opened != null && !opened.Loading;
            }, 20000, "the page");
            // The cast relies on the wait above having seen a DiffPageVm that had finished
            // loading.
            var page = (DiffPageVm)vm.Dialog;
            var buy = page.Rows.FirstOrDefault(r => !r.IsHeader && r.Row.Path == "/TradeGenerators/[0]/BuyModifier");
            Check(buy != null && buy.HasRestore && buy.CanRestore && buy.RestoreTip.Contains("R4 test"),
                "the tooltip says the change goes into the open mod: " + (buy == null ? "-" : buy.RestoreTip));

            await Choose("Choice_Diff_trader");
            await Click("DiffRestore", x => x.Name == "buy.restore");
            await Idle();
            var accept = vm.Dialog as MessageVm;
            if (accept != null && accept.Id == "inheritors") await Click("InheritOnly");
            // The same row object is polled, so the row's own state must flip from Restore to Undo
            // without the page being rebuilt.
            await Wait(() => buy.HasUndo && !buy.HasRestore, 5000, "the row says restored and the page is still open");
            // The reference comparison shows that the diff page was not replaced or closed by the
            // restore.
            Check(vm.Dialog == page && buy.HasUndo && !buy.HasRestore, "the same page, with Undo on the row");
            Check(vm.S.Project.FindEdit(buy.RestoreKey) != null, "a normal edit in the open mod");
            await Shot("102h-diff-restored-uk-dark");

            await Click("DiffUndo", x => x.Name == "buy.undo");
            // The edit's removal shows up here only as Restore coming back on the same row.
            await Wait(() => buy.HasRestore,3000, "undo removes the edit");
            Check(buy.HasRestore, "Restore is offered again");
            await Click("DiffClose");
        }
    }
}
