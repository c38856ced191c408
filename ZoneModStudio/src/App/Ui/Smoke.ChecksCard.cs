/*
 * Runs the settings Checks card through a full UI smoke pass in one fixed order. It opens a
 * project and checks the rows and tooltips on the card. It confirms two families as working and
 * then marks one as failed. It sees the build blocked, switches the locked change off, then resets
 * the evidence and turns the change back on. Later steps depend on state left by earlier ones: the
 * evidence in settings.json and the project's Disabled list. The reset step expects the two
 * confirmations, and re-enabling expects the change the blocked build switched off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DataGrid = System.Windows.Controls.DataGrid;
using Grid = System.Windows.Controls.Grid;
using ListBox = System.Windows.Controls.ListBox;
using MenuItem = System.Windows.Controls.MenuItem;
using Orientation = System.Windows.Controls.Orientation;
using Size = System.Windows.Size;
using TextBox = System.Windows.Controls.TextBox;
using ToolTip = System.Windows.Controls.ToolTip;

namespace ZoneModStudio.App.Ui;

public sealed partial class Smoke
{
    async Task Checks()
    {
        // The project is loaded before the settings page opens, because the re-enable text checked
        // at the end must contain this project's title.
        vm.Editor.OpenProjectFile(w2Path);
        await Idle();

        await Choose("NavSettings");
        await Wait(() => vm.Page is SettingsVm, 3000, "settings");
        var checks = vm.Prefs.Checks;
        // Later steps look up the item and weapon.setup rows with First, which throws if either is
        // missing, so this check fails early instead.
        Check(checks.Rows.Count >= 5
              && checks.Rows.Any(r => r.Family.Id == "item")
              && checks.Rows.Any(r => r.Family.Id == "weapon.setup"),
            "families listed: " + checks.Rows.Count);
        // The card is scrolled into view and the UI is left to go idle before the header row is
        // looked up and screenshots are taken.
        Need<Border>("ChecksCard").BringIntoView();
        await Idle();
        Check(Find<FrameworkElement>("ChecksHeadRow") != null, "the card has a header row for its columns");
        Check(checks.Rows.All(r =>
                r.Chips.All(c => !string.IsNullOrEmpty(c.Tip))),
            "every test id on the card has a tooltip with the test");
        await ShotLight("57-settings-checks");
        await EnShot("57-settings-checks");
        // Fit renders at a scale and window size: 1.0 at 960x560 here, and 1.5 at 1280x720 on the
        // next line.
        await Fit("57-settings-checks-uk-dark-960x560", 1.0, 960, 560);
        await Fit("57-settings-checks-uk-dark-150pct", 1.5, 1280, 720);
        // ToList takes a snapshot of the rows, skipping those marked NoCheck. Each row's menu
        // button is then found by comparing its DataContext with that row.
        foreach (GateRowVm row in checks.Rows.Where(r => !r.NoCheck).ToList())
        {
            await ClickMenu(Need<Button>("ChecksMenu", b => b.DataContext == row), "ChecksWhat");
            await Wait(() => vm.Dialog is MessageVm m && m.Id == "gatewhat",
                3000, "what was checked: " + row.Family.Id);
            MessageVm box = (MessageVm)vm.Dialog!;
            // The sheet must list at least one item, and no item may still contain the raw key
            // text gate.what.source.
            Check(box.Items.Count > 0 && box.Items.All(x => !x.Contains("gate.what.source")),
                "what was checked names every source: " + row.Family.Id + " "
                + string.Join(" | ", box.Items.ToArray()));
            // Only the npc row's sheet is captured as a screenshot, but every row's sheet is
            // checked and closed.
            if (row.Family.Id == "npc") await Shot("57j-check-what-uk-dark");
            await Click("GateWhatClose");
        }
        GateRowVm npc = checks.Rows.First(r => r.Family.Id == "npc");
        Check(!npc.CanConfirm && npc.ConfirmTip == Loc.Get("gate.card.notyet.tip"),
            "a check whose test mod is not released cannot be confirmed, and says why");
        GateRowVm dlc1 = checks.Rows.First(r => r.Family.Id == "dlc1");
        // The dlc1 row's By text must show S6 as void, and no row may mention S5 at all.
        Check(!dlc1.CanConfirm && dlc1.By.Contains(Loc.F("gate.card.void", "S6"))
              && !checks.Rows.Any(r => r.By.Contains("S5")),
            "the void S6 is shown as a test without a result and cannot be marked; S5 is not offered anywhere: " + dlc1.By);
        await Click("ChecksHow");
        await Wait(() => vm.Dialog is MessageVm m2 && m2.Id == "cardhow", 3000,
            "the card's own how-to sheet");
        // The how-to sheet must have exactly three items, and its second text must mention Studio.
        Check(((MessageVm)vm.Dialog!).Items.Count == 3
              && ((MessageVm)vm.Dialog!).Text2!.Contains("Studio"),
            "the how-to sheet says what the test mod is and that a mark changes Studio");
        await Shot("57k-check-how-uk-dark");
        await Click("CardHowClose");
        // The first confirmation marks weapon.setup as working. Its effects must still name S1,
        // and the row then shows a local W02 tick plus the S1 it needs, using the uk label of test
        // S1.
        await ClickMenu(Need<Button>("ChecksMenu", b =>
            b.DataContext is GateRowVm r && r.Family.Id == "weapon.setup"), "ChecksWorks");
        await Wait(() => vm.Dialog is GateConfirmVm, 3000, "confirmation");
        GateConfirmVm c1 = (GateConfirmVm)vm.Dialog!;
        Check(c1.TestLine != null && c1.Effects.Any(e => e.Contains("S1")),
            "the confirmation names the check and what is still needed: "
            + string.Join(" | ", c1.Effects.ToArray()));
        await Shot("57h-check-confirm-nochange-uk-dark");
        await Click("GateOk");
        GateRowVm ws = checks.Rows.First(r => r.Family.Id == "weapon.setup");
        Check(ws.HasLocal && ws.By.Contains("W02 ✓")
              && ws.By.Contains(Loc.F("gate.card.needs", "S1", ZoneModStudio.Core.Proof.Gates.Test("S1").Label("uk"))),
            "the row shows your W02 and the S1 it still needs: " + ws.By);
        // The second confirmation is for item. Its effects must name the item row's label and
        // include the changes-nothing line.
        await ClickMenu(Need<Button>("ChecksMenu", b =>
            b.DataContext is GateRowVm r && r.Family.Id == "item"), "ChecksWorks");
        await Wait(() => vm.Dialog is GateConfirmVm, 3000, "second confirmation");
        GateConfirmVm c2 = (GateConfirmVm)vm.Dialog!;
        string itemLabel = checks.Rows.First(r => r.Family.Id == "item").Label;
        Check(c2.Effects.Any(e => e.Contains(itemLabel))
              && c2.Effects.Any(e => e.Contains(Loc.Get("gate.card.changes_nothing"))),
            "the confirmation names the families that become regular: "
            + string.Join(" | ", c2.Effects.ToArray()));
        await ShotLight("57b-check-confirm");
        await Click("GateOk");
        GateRowVm itemRow = checks.Rows.First(r => r.Family.Id == "item");
        ws = checks.Rows.First(r => r.Family.Id == "weapon.setup");
        // The by-you text is formatted with an empty argument, then trimmed and stripped of a
        // trailing comma, so only its fixed part is matched.
        Check(itemRow.State == ZoneModStudio.Core.Proof.GateState.Proven && itemRow.HasLocal
              && ws.State == ZoneModStudio.Core.Proof.GateState.Proven
              && ws.By.Contains(Loc.F("gate.card.byyou", "").Trim().TrimEnd(',')),
            "the item and weapon families are checked by you: "
            + itemRow.StateText + " · " + ws.StateText + " · " + ws.By);
        // The count is 2, one entry per confirmation. A null result from Effective counts as zero,
        // and the raw settings file must contain gateEvidence.
        Check((ZoneModStudio.Core.Proof.Evidence.Effective(vm.S.Settings.Data)?.Count ?? 0) == 2
              && File.ReadAllText(vm.S.Roots.SettingsFile).Contains("gateEvidence"),
            "the evidence is saved in settings.json");
        await ShotLight("57g-settings-checks-proven");
        // Marking weapon.setup as failed opens a confirmation with IsFail set. Its effects must
        // say the game does not accept it.
        await ClickMenu(Need<Button>("ChecksMenu", b =>
            b.DataContext is GateRowVm r && r.Family.Id == "weapon.setup"), "ChecksFails");
        await Wait(() => vm.Dialog is GateConfirmVm, 3000, "fail confirmation");
        GateConfirmVm c3 = (GateConfirmVm)vm.Dialog!;
        Check(c3.IsFail && c3.Effects.Any(e => e.Contains(Loc.Get("gate.card.failed"))),
            "the fail confirmation says the game does not accept it");
        // The lock line must name the Фейкова гвинтівка change and must not include the item
        // label.
        Check(c3.Effects.Any(e => e.Contains("Фейкова гвинтівка"))
              && !c3.Effects.Any(e => e.Contains(itemLabel)),
            "the lock line names the change, and items are only partly affected: "
            + string.Join(" | ", c3.Effects.ToArray()));
        await Shot("57d-check-confirm-fail-uk-dark");
        await Fit("57d-check-confirm-fail-uk-dark-960x560", 1.0, 960, 560);
        await Fit("57d-check-confirm-fail-uk-dark-150pct", 1.5, 1280, 720);
        await Click("GateOk");
        Check(checks.Rows.First(r => r.Family.Id == "weapon.setup").IsFailed,
            "the weapon setup family is failed");
        GateRowVm itemFail = checks.Rows.First(r => r.Family.Id == "item");
        // Item is only partial and not failed, because its S1 result still holds while W02 now
        // shows a cross.
        Check(itemFail.IsPartial && !itemFail.IsFailed
              && itemFail.By.Contains("S1 ✓") && itemFail.By.Contains("W02 ✕"),
            "items are partly affected and name the test that failed: "
            + itemFail.StateText + " · " + itemFail.By);
        Check(vm.Toasts.Any(t => t.TextKey == "gate.toast.locked" && t.HasAction),
            "a toast offers to switch the locked changes off");
        await ShotLight("57c-settings-checks-confirmed", true);
        await GoEditor();
        // The build is started from the editor with the failed family in place. It must stop on
        // the gateblocked sheet and offer the BlockedOffBuild action.
        await vm.BuildCore(true);
        await Idle();
        Check(vm.Dialog is MessageVm gb && gb.Id == "gateblocked"
              && gb.Actions.Any(x => x.Id == "BlockedOffBuild"),
            "the build sheet offers to switch the locked changes off and build");
        await ShotLight("57e-build-blocked");
        // A mark is taken before the click so that WaitBuilt waits relative to the state before
        // this build.
        BuildResultMark before = MarkBuild();
        await Click("BlockedOffBuild");
        await WaitBuilt(before);
        // The locked change is not removed but moved into Disabled, tagged with disabledReason
        // gate. The re-enable step below relies on that tag.
        Check(vm.S.Project.Disabled.Any(e => e.Raw.Str("disabledReason") == "gate"),
            "the locked change is switched off with reason gate");
        await Choose("NavSettings");
        await Wait(() => vm.Page is SettingsVm, 3000, "settings again");
        await ClickMenu(Need<Button>("ChecksMenu", b =>
            b.DataContext is GateRowVm r && r.Family.Id == "weapon.setup"), "ChecksReset");
        await Wait(() => vm.Dialog is GateConfirmVm { IsReset: true }, 3000,
            "reset confirmation");
        GateConfirmVm reset = (GateConfirmVm)vm.Dialog!;
        // While the reset sheet is open the evidence count is still 2, so the reset has not been
        // applied yet. The sheet must list both the item label and weapon_setup_G02.
        Check((ZoneModStudio.Core.Proof.Evidence.Effective(vm.S.Settings.Data)?.Count ?? 0) == 2
              && reset.Effects.Any(e => e.Contains(itemLabel))
              && reset.Effects.Any(e => e.Contains("weapon_setup_G02")),
            "the reset sheet lists every row that changes and nothing is reset yet: "
            + string.Join(" | ", reset.Effects.ToArray()));
        await Shot("57i-check-reset-confirm-uk-dark");
        await Fit("57i-check-reset-confirm-uk-dark-960x560", 1.0, 960, 560);
        await Click("GateOk");
        // Pressing OK applies the reset, so no effective evidence remains.
        Check((ZoneModStudio.Core.Proof.Evidence.Effective(vm.S.Settings.Data)?.Count ?? 0) == 0,
            "reset removes the local evidence");
        // The card offers re-enabling by name, and its text must contain the project's title.
        Check(checks.ReenableText.Contains(MainVm.ProjectTitle(vm.S.Project)),
            "the card names the mod whose changes can come back: " + checks.ReenableText);
        Check(checks.HasReenable, "the card offers to turn the gate changes back on");
        Need<Button>("ChecksReenable").BringIntoView();
        await Idle();
        await Shot("57f-settings-reenable-uk-dark");
        await Click("ChecksReenable");
        // After the click, no Disabled entry may still carry the gate reason.
        Check(!vm.S.Project.Disabled.Any(e => e.Raw.Str("disabledReason") == "gate"),
            "turned back on");
        // The pass ends back in the editor.
        await GoEditor();
    }
}
