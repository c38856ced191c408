/*
 * Drives one scripted pass through the settings page's test-check card against an opened project,
 * checking each step through the view model and taking screenshots along the way. The steps share
 * state. Confirmations on weapon.setup and item are saved to settings and read back later, the
 * fail mark then blocks the build, and the final reset removes the evidence the earlier steps
 * created. Because of this the order cannot be changed. Each dialog is opened by clicking a named
 * control, read from vm.Dialog once a wait sees it, and closed through its own button before the
 * next step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Build;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Game;
using ZoneModStudio.Core.Proof;
using Button = System.Windows.Controls.Button;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;
using UserControl = System.Windows.Controls.UserControl;

namespace ZoneModStudio.App.Ui
{
public sealed partial class Smoke
{

        /// <summary>
        /// Every later expectation depends on the project opened from w2Path, including the named
        /// change in the lock line and the entries switched off with reason gate.
        /// </summary>
        public async Task Gate(string w2Path)
        {
            vm.Editor.OpenProjectFile(w2Path);
            // Idle lets the UI settle after the project loads, before navigation starts.
            await Idle();

            await Choose("NavSettings");
            await Wait(() => vm.Page is SettingsVm, 3000, "settings");
            var checks = vm.Prefs.Checks;
            // At least five families must be listed, including item and weapon.setup. The First
            // calls below throw if npc, dlc1, item or weapon.setup is missing.
            Check(checks.Rows.Count >= 5 && checks.Rows.Any(r => r.Family.Id == "item") && checks.Rows.Any(r => r.Family.Id == "weapon.setup"),
                "families listed: " + checks.Rows.Count);
            // The card is scrolled into view so the header-row lookup and the screenshots that
            // follow see it.
            Need<Border>("ChecksCard").BringIntoView();
            await Idle();
            Check(Find<FrameworkElement>("ChecksHeadRow") != null, "the card has a header row for its columns");
            Check(checks.Rows.All(r => r.Chips.All(c => !string.IsNullOrEmpty(c.Tip))), "every test id on the card has a tooltip with the test");
            await ShotLight("57-settings-checks");
            await EnShot("57-settings-checks");
            // Fit takes the same page at a given scale and window size: 1.0 at 960x560 here and
            // 1.5 at 1280x720 below.
            await Fit("57-settings-checks-uk-dark-960x560", 1.0, 960, 560);
            await Fit("57-settings-checks-uk-dark-150pct", 1.5, 1280, 720);

            // ToList takes a snapshot of the rows before the loop, and rows flagged NoCheck are
            // skipped.
            foreach (var row in checks.Rows.Where(r => !r.NoCheck).ToList())
            {
                await ClickMenu(Need<Button>("ChecksMenu", b => b.DataContext == row), "ChecksWhat");
                await Wait(() => vm.Dialog is MessageVm mm && mm.Id == "gatewhat", 3000, "what was checked: " + row.Family.Id);
                var msg = (MessageVm)vm.Dialog!;
                // Any item that still holds the raw key text gate.what.source fails the check, and
                // so does an empty list.
                Check(msg.Items.Count > 0 && msg.Items.All(x => !x.Contains("gate.what.source")),
                    "what was checked names every source: " + row.Family.Id + " " + string.Join(" | ", msg.Items));
                // Only the npc row's sheet is captured; the other rows are just opened and closed.
                if (row.Family.Id == "npc") await Shot("57j-check-what-uk-dark");
                await Click("GateWhatClose");
            }

            // npc must be unconfirmable, and its tooltip must be exactly the not-yet text.
            var npc = checks.Rows.First(r => r.Family.Id == "npc");    // a test mod is not released
            Check(!npc.CanConfirm && npc.ConfirmTip == Loc.Get("gate.card.notyet.tip"),
                "a check whose test mod is not released cannot be confirmed, and says why");
            var dlc = checks.Rows.First(r => r.Family.Id == "dlc1");   // the void the release named
            // dlc1 must show S6 as a void test and stay unmarkable, while S5 may appear in no
            // row's By text.
            Check(!dlc.CanConfirm && dlc.By.Contains(Loc.F("gate.card.void", "S6")) && !checks.Rows.Any(r => r.By.Contains("S5")),
                "the void S6 is shown as a test without a result and cannot be marked; S5 is not offered anywhere: " + dlc.By);

            await Click("ChecksHow");                  // what the test mod is and what a mark changes
            await Wait(() => vm.Dialog is MessageVm hm && hm.Id == "cardhow", 3000, "the card's own how-to sheet");
            // The how-to sheet must have exactly three items, and its second text must mention
            // Studio.
            Check(((MessageVm)vm.Dialog!).Items.Count == 3 && ((MessageVm)vm.Dialog!).Text2!.Contains("Studio"),
                "the how-to sheet says what the test mod is and that a mark changes Studio");
            await Shot("57k-check-how-uk-dark");
            await Click("CardHowClose");

            // weapon.setup is confirmed first, while S1 is still open, so the effects must name S1
            // as what is still needed.
            await ClickMenu(Need<Button>("ChecksMenu", b => b.DataContext is GateRowVm c && c.Family.Id == "weapon.setup"), "ChecksWorks");
            await Wait(() => vm.Dialog is GateConfirmVm, 3000, "confirmation");
            var confirm = (GateConfirmVm)vm.Dialog!;
            Check(confirm.TestLine != null && confirm.Effects.Any(e => e.Contains("S1")), "the confirmation names the check and what is still needed: " + string.Join(" | ", confirm.Effects));
            await Shot("57h-check-confirm-nochange-uk-dark");
            await Click("GateOk");

            var ws = checks.Rows.First(r => r.Family.Id == "weapon.setup");
            // After this first confirmation the row holds local evidence W02 ✓ and also shows S1
            // with its uk label as still needed.
            Check(ws.HasLocal && ws.By.Contains("W02 ✓") && ws.By.Contains(Loc.F("gate.card.needs", "S1", Gates.Test("S1").Label("uk"))),
                "the row shows your W02 and the S1 it still needs: " + ws.By);

            await ClickMenu(Need<Button>("ChecksMenu", b => b.DataContext is GateRowVm c && c.Family.Id == "item"), "ChecksWorks");
            await Wait(() => vm.Dialog is GateConfirmVm, 3000, "second confirmation");
            confirm = (GateConfirmVm)vm.Dialog!;
            var itemLabel = checks.Rows.First(r => r.Family.Id == "item").Label;
            // The second confirmation, on item, must name both item and weapon.setup, because both
            // families become regular once it is accepted.
            Check(confirm.Effects.Any(e => e.Contains(itemLabel)) && confirm.Effects.Any(e => e.Contains(ws.Label)),
                "the confirmation names the families that become regular: " + string.Join(" | ", confirm.Effects));
            await ShotLight("57b-check-confirm");
            await Click("GateOk");

            var item = checks.Rows.First(r => r.Family.Id == "item");
            ws = checks.Rows.First(r => r.Family.Id == "weapon.setup");
            // Loc.F is given an empty argument and then trimmed of spaces and a trailing comma, so
            // only the fixed wording of the by-you text is matched.
            Check(item.State == GateState.Proven && item.HasLocal && ws.State == GateState.Proven && ws.By.Contains(Loc.F("gate.card.byyou", "").Trim().TrimEnd(',')),
                "the item and weapon families are checked by you: " + item.StateText + " · " + ws.StateText + " · " + ws.By);
            // There is one evidence entry per confirmation, two in all, and the file on disk must
            // contain the gateEvidence key.
            Check((Evidence.Effective(vm.S.Settings.Data)?.Count ?? 0) == 2 && File.ReadAllText(vm.S.Roots.SettingsFile).Contains("gateEvidence"), "the evidence is saved in settings.json");
            await ShotLight("57g-settings-checks-proven");

            await ClickMenu(Need<Button>("ChecksMenu", b => b.DataContext is GateRowVm c && c.Family.Id == "weapon.setup"), "ChecksFails");
            await Wait(() => vm.Dialog is GateConfirmVm, 3000, "fail confirmation");
            confirm = (GateConfirmVm)vm.Dialog!;
            Check(confirm.IsFail && confirm.Effects.Any(e => e.Contains(Loc.Get("gate.card.failed"))), "the fail confirmation says the game does not accept it");
            // The item label must be absent from the lock effects, because a failed weapon.setup
            // affects items only in part.
            Check(confirm.Effects.Any(e => e.Contains("Фейкова гвинтівка")) && !confirm.Effects.Any(e => e.Contains(itemLabel)),
                "the lock line names the change, and items are only partly affected: " + string.Join(" | ", confirm.Effects));
            await Shot("57d-check-confirm-fail-uk-dark");
            await Fit("57d-check-confirm-fail-uk-dark-960x560", 1.0, 960, 560);
            await Fit("57d-check-confirm-fail-uk-dark-150pct", 1.5, 1280, 720);
            await Click("GateOk");

            Check(checks.Rows.First(r => r.Family.Id == "weapon.setup").IsFailed, "the weapon setup family is failed");
            item = checks.Rows.First(r => r.Family.Id == "item");      // only part of it
            // item stays partial rather than failed: its S1 ✓ still stands next to the failed W02
            // ✕.
            Check(item.IsPartial && !item.IsFailed && item.By.Contains("S1 ✓") && item.By.Contains("W02 ✕"),
                "items are partly affected and name the test that failed: " + item.StateText + " · " + item.By);
            // The toast must carry an action, which is the offer to switch off the locked changes.
            Check(vm.Toasts.Any(t => t.TextKey == "gate.toast.locked" && t.HasAction),
                "a toast offers to switch the locked changes off");
            await ShotLight("57c-settings-checks-confirmed", true);

            await GoEditor();
            // Because of the failed family, the build is expected to stop at the gateblocked sheet
            // instead of producing output.
            await vm.BuildCore(true);
            await Idle();
            var blocked = vm.Dialog as MessageVm;
            Check(blocked != null && blocked.Id == "gateblocked" && blocked.Actions.Any(x => x.Id == "BlockedOffBuild"),
                "the build sheet offers to switch the locked changes off and build");
            await ShotLight("57e-build-blocked");

            // MarkBuild is started before the click, so WaitBuilt can wait for the build that the
            // click starts.
            var offTask = MarkBuild();
            await Click("BlockedOffBuild");
            await WaitBuilt(offTask);
            // Switched-off entries are recognised by their disabledReason value gate, which the
            // re-enable step later clears.
            Check(vm.S.Project.Disabled.Any(e => e.Raw.Str("disabledReason") == "gate"), "the locked change is switched off with reason gate");

            await Choose("NavSettings");                        // and remove the evidence again
            await Wait(() => vm.Page is SettingsVm, 3000, "settings again");
            await ClickMenu(Need<Button>("ChecksMenu", b => b.DataContext is GateRowVm c && c.Family.Id == "weapon.setup"), "ChecksReset");
            await Wait(() => vm.Dialog is GateConfirmVm { IsReset: true }, 3000, "reset confirmation");
            confirm = (GateConfirmVm)vm.Dialog!;
            // While the reset sheet is open the evidence count must still be two, which shows that
            // nothing is removed before OK. Both family labels must also be listed.
            Check((Evidence.Effective(vm.S.Settings.Data)?.Count ?? 0) == 2 && confirm.Effects.Any(e => e.Contains(ws.Label)) && confirm.Effects.Any(e => e.Contains(itemLabel)),
                "the reset sheet lists every row that changes and nothing is reset yet: " + string.Join(" | ", confirm.Effects));
            await Shot("57i-check-reset-confirm-uk-dark");
            await Fit("57i-check-reset-confirm-uk-dark-960x560", 1.0, 960, 560);
            await Click("GateOk");

            // Accepting the sheet removes both local evidence entries at once.
            Check((Evidence.Effective(vm.S.Settings.Data)?.Count ?? 0) == 0, "reset removes the local evidence");
            // The re-enable text must name the current project's title, taken from
            // MainVm.ProjectTitle.
            Check(checks.ReenableText.Contains(MainVm.ProjectTitle(vm.S.Project)), "the card names the mod whose changes can come back: " + checks.ReenableText);
            Check(checks.HasReenable, "the card offers to turn the gate changes back on");
            Need<Button>("ChecksReenable").BringIntoView();
            await Idle();
            await Shot("57f-settings-reenable-uk-dark");
            await Click("ChecksReenable");
            // After the click, no disabled entry may still have reason gate.
            Check(!vm.S.Project.Disabled.Any(e => e.Raw.Str("disabledReason") == "gate"), "turned back on");
            // The pass ends on the editor page.
            await GoEditor();
        }

}
}
