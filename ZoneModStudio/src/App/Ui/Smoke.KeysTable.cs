/*
 * Runs one smoke-test step that opens the keys sheet from the editor, checks that it holds a table
 * group with its keys, takes screenshots and closes the sheet. The other nested classes carry
 * fields that a caller fills in, and their members test live view-model or table state against
 * those fields. Because the probes read their fields at call time, each field must be assigned
 * before any of its predicates is evaluated.
 */
using System;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZoneModStudio.App.Vm;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        private sealed partial class KeysTableStep
        {
            // The runner and the values of the flow that this step class reads.
            internal Smoke smoke;

            /// <summary>
            /// Opens the editor first and then runs KeysCmd. The wait lets Dialog become a KeysVm
            /// before the cast below; otherwise that cast throws.
            /// </summary>
            internal async Task ShotKeysTable()
            {
                await smoke.GoEditor();
                smoke.vm.KeysCmd.Execute(null);
                await smoke.Wait(() => smoke.vm.Dialog is KeysVm, 3000, "the keys sheet");
                var keys = (KeysVm)smoke.vm.Dialog;
                // The header row is keyed "keys.table" with no trailing dot, so the ordinal
                // StartsWith("keys.table.") does not count it. At least nine of its child keys
                // must be present.
                smoke.Check(keys.Rows.Any(r => r.IsHeader && r.ActionKey == "keys.table")
                          && keys.Rows.Count(r => r.ActionKey.StartsWith("keys.table.", StringComparison.Ordinal)) >= 9,
                          "a «Таблиця» group with its keys");
                smoke.Check(smoke.Find<FrameworkElement>("KeysGroup", null) != null, "the group heading is drawn");
                // Scrolls the sheet to its end and lets the UI go idle before the screenshot is
                // taken.
                smoke.Need<ScrollViewer>("KeysScroll", null).ScrollToEnd();
                await smoke.Idle();
                await smoke.Shot("124-keys-table-uk-dark", false);
                await smoke.EnShotRaw("124-keys-table");
                // Closes the sheet, so whatever runs next does not start with it open.
                await smoke.Click("KeysClose", null);
            }
        }

        private sealed class ColumnsSheetProbe
        {
            public ZoneModStudio.App.Vm.ColumnsSheetVm cs;
            public ZoneModStudio.App.Vm.ColLineVm body;

            /// <summary>
            /// Lines whose Key is null are skipped, so Format is never called on null.
            /// </summary>
            internal bool HasR5Head() => cs.Lines.Any(l => l.Key != null && l.Key.Format() == R5Head);

            /// <summary>
            /// Equality is decided by ColumnKey.Equals against the key of the line stored in body.
            /// </summary>
            internal bool IsBodyKey(ZoneModStudio.Core.Table.ColumnKey k) => k.Equals(body.Key);
        }

        private sealed class TableProbe
        {
            public ZoneModStudio.App.Vm.TableVm t;
            public int cost;
            public KeysTableStep step;

            internal bool SearchIsFake() => t.Search == "фейк";

            internal bool RowInDlc1(int r) => t.Model.Rows[r].Main.Layer == "dlc1";

            /// <summary>
            /// p is a display position that is mapped through RowOrder to a model row. RowInDlc1
            /// and CostsOver9000 take a model row index directly.
            /// </summary>
            internal bool RowChanged(int p) => ZoneModStudio.Core.Table.TableFilter.RowChanged(t.Model, step.smoke.vm.S.Project,
                                                                                               t.RowOrder[p], t.ColOrder);

            /// <summary>
            /// The bound is inclusive, so a value of exactly 9000 counts.
            /// </summary>
            internal bool CostsOver9000(int r) => t.Model.ValueOf(r, cost, step.smoke.vm.S.Project) >= 9000;
        }

        private sealed class PlotPairer<TPoint>
        {
            public TPoint x;

            /// <summary>
            /// The stored x is always the first element and the argument is the second.
            /// </summary>
            internal (TPoint A, TPoint B) Pair(TPoint y) => (x, y);
        }

        private sealed partial class StatsStep
        {
            public Smoke smoke;
            public string before;

            internal bool SettingsOpen1() => smoke.vm.Page is SettingsVm;

            internal bool SentShown1() => smoke.vm.Dialog is StatsSentVm;

            /// <summary>
            /// Beats must equal 1 exactly, so after a second beat this stays false even when
            /// nothing is in flight.
            /// </summary>
            internal bool FirstBeatDone() => smoke.Beats == 1 && !smoke.vm.Stats.InFlight;

            internal bool SentShown2() => smoke.vm.Dialog is StatsSentVm;

            internal bool NotBusy() => !(smoke.vm.IsBusy);

            internal bool SecondBeatDone() => smoke.Beats == 2 && !smoke.vm.Stats.InFlight;

            /// <summary>
            /// State is compared only once no request is in flight, so a value read mid-request
            /// never matches.
            /// </summary>
            internal bool RateLimited() => !smoke.vm.Stats.InFlight && smoke.vm.Stats.State == "rate";

            internal bool Offline() => !smoke.vm.Stats.InFlight && smoke.vm.Stats.State == "offline";

            internal bool SentOk1() => !smoke.vm.Stats.InFlight && smoke.vm.Stats.State == "ok";

            internal bool SentShown3() => smoke.vm.Dialog is StatsSentVm;

            internal bool SentOk2() => !smoke.vm.Stats.InFlight && smoke.vm.Stats.State == "ok";

            internal bool ForgetShown1() => smoke.vm.Dialog is StatsForgetVm;

            internal bool SentShown4() => smoke.vm.Dialog is StatsSentVm;

            internal bool SentOk3() => !smoke.vm.Stats.InFlight && smoke.vm.Stats.State == "ok";

            internal bool ForgetShown2() => smoke.vm.Dialog is StatsForgetVm;

            /// <summary>
            /// True only when no forget request is pending in the store and none is running.
            /// </summary>
            internal bool ForgetDone() => smoke.vm.Stats.Store.ForgetPending == null && !smoke.vm.Stats.Forgetting;

            internal bool SentOk4() => !smoke.vm.Stats.InFlight && smoke.vm.Stats.State == "ok";

            internal bool ForgetShown3() => smoke.vm.Dialog is StatsForgetVm;

            internal bool ForgetShown4() => smoke.vm.Dialog is StatsForgetVm;

            internal bool ForgetShown5() => smoke.vm.Dialog is StatsForgetVm;

            internal bool SettingsOpen2() => smoke.vm.Page is SettingsVm;

            internal bool SettingsOpen3() => smoke.vm.Page is SettingsVm;

            internal bool ConsentShown() => smoke.vm.Dialog is StatsConsentVm;

            internal bool SettingsOpen4() => smoke.vm.Page is SettingsVm;

            internal bool SettingsOpen5() => smoke.vm.Page is SettingsVm;
        }
    }
}
