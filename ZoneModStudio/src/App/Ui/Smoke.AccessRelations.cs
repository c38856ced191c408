using System;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Check;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Ui {
  /// <summary>
  /// This studio's automated smoke driver. It drives the real window through its
  /// pages and dialogs against the fake game, clicks each thing, confirms what
  /// came back, and saves a screenshot per step.
  /// </summary>
  public sealed partial class Smoke {

    // region settings: text size and motion

    async Task SettingsAccess() {
      await Choose("NavSettings");
      await Wait(() => vm.Page is SettingsVm, 3000, "settings");
      var s = (SettingsVm)vm.Page;
      Need<Border>("AccessCard", null).BringIntoView();
      await Idle();
      await ChooseWhere("Choice_text150", (RadioButton r) => true);
      // TextScale.Current is a double, so 1.5 is compared within 0.001 rather than exactly.
      Check(vm.S.TextScaleSetting == "150" && Math.Abs(TextScale.Current - 1.5) < 0.001,
        "150 % is applied and saved");
      Check(s.TextNowLine.Contains("150"), "the now line says 150 %: " + s.TextNowLine);
      // Text size goes back to auto so the motion checks and the screenshot do not run at 150 %.
      await ChooseWhere("Choice_textauto", (RadioButton r) => true);
      await ChooseWhere("Choice_motionoff", (RadioButton r) => true);
      Check(vm.S.MotionSetting == "off" && !Ui.Motion, "motion off");
      await ChooseWhere("Choice_motionauto", (RadioButton r) => true);
      // Choosing auto may leave motion on, so it is forced off here and the screenshot below is
      // taken without motion.
      Ui.Motion = false;
      Need<Border>("AccessCard", null).BringIntoView();
      await Idle();
      await FullSet("72d-settings-access", true);
    }

    // region relations: player view, table and preset

    async Task Relations() {
      await GoEditor();
      vm.Editor.CloseCard();
      await Idle();
      await Click("HomeRelations");
      // The dialog is read only once Ready is true. Reading from the fake game gets up to ten
      // seconds.
      await Wait(() => vm.Dialog is RelationsVm x && x.Ready, 10000,
        "relations read from the fake game");
      var r = (RelationsVm)vm.Dialog;
      Check(r.PlayerGroups.Count == 4
            && r.PlayerGroups[0].Chips.Any(c => c.Name.Contains("Bandits")),
        "towards you: bandits in hostility");
      Check(!r.ApplyCmd.CanExecute(null), "apply is disabled");
      await FullSet("73-relations", true);
      // the whole table
      await Choose("RelViewTable");
      Check(r.Cells.Count > 4 && r.Cells.Any(c => c.Missing),
        "the table has cells and a missing pair");
      await ShotLight("73b-relations-table");
      await EnShot("73b-relations-table");
      // a preset — previewed, the chips marked
      await Choose("RelViewPlayer");
      r.PresetPicker.Select("humans-neutral");
      // Waiting for idle lets the preview set PresetLine and mark the chips before they are
      // checked.
      await Idle();
      Check(r.PresetLine != null
            && r.PlayerGroups.SelectMany(g => g.Chips).Any(c => c.Changed),
        "the preset previews changes: " + r.PresetLine);
      await ShotLight("73c-relations-preset");
      await Fit("73c-relations-preset-uk-dark-960x560", 1.0, 960, 560);
      await SmallCheck("relations");
      // A relation chip is focusable and has a spoken name.
      var chip = All<ListBoxItem>(shell).FirstOrDefault(i => i.IsVisible
          && i.DataContext is RelChipVm);
      // Only a visible chip is picked. If none is shown, chip is null and the check fails rather
      // than throwing.
      Check(chip != null && chip.Focusable
            && !string.IsNullOrEmpty(UIElementAutomationPeer.CreatePeerForElement(chip)?.GetName()),
        "relation chips are focusable and have a spoken name");
      // Nothing is written to the project by this screen.
      Check(vm.S.Project == null || !vm.S.Project.Edits.Any(e => e.Root == "Default"),
        "nothing is written to the project");
      await Click("RelClose");
    }
  }
}
