using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using ZoneModStudio.App;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Game;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Share;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        // ---- stage 72d: the settings access (text size + motion) -------------

        /// <summary>
        /// Open Settings, read the access card, set 150 % and motionless, and
        /// make an evidence set. Then put the application back as it was — the
        /// smoke is not allowed to change a person's preferences behind their
        /// back.
        /// </summary>
        public async Task SettingsSet()
        {
            await Choose("NavSettings");
            await Wait(() => vm.Page is SettingsVm, 3000, "settings");
            var svm = (SettingsVm)vm.Page;

            // The card is present and reads who the access belongs to.
            Need<Border>("AccessCard").BringIntoView();
            await Idle();
            // The predicate accepts any match, so the first radio button with this name is chosen.
            await ChooseWhere("Choice_text150", r => true);
            // The tolerance of 0.001 allows for floating-point rounding, since 150 % is stored as
            // the scale 1.5.
            Check(vm.S.TextScaleSetting == "150" && Math.Abs(TextScale.Current - 1.5) < 0.001,
                "150 % is applied and saved");
            Check(svm.TextNowLine.Contains("150"), string.Concat("the now line says 150 %: ", svm.TextNowLine));
            // Text size goes back to auto right after the check, so the person's saved preference
            // is left as it was found.
            await ChooseWhere("Choice_textauto", r => true);

            await ChooseWhere("Choice_motionoff", r => true);
            Check(vm.S.MotionSetting == "off" && !Ui.Motion, "motion off");
            await ChooseWhere("Choice_motionauto", r => true);
            // Forcing motion off after restoring "auto" keeps later screenshots free of animation;
            // the saved setting is already back to auto, so only this running host is held still.
            Ui.Motion = false;     // the smoke holds this host still

            Need<Border>("AccessCard").BringIntoView();
            await Idle();
            await FullSet("72d-settings-access", true);
        }

        // ---- stage 73: relations visual editor -------------------------------

        /// <summary>
        /// Open the relations window from the home, read the table, check the
        /// stats, preview a preset and show the changed cells. Every number on
        /// this page comes from the fake game's own description files.
        /// </summary>
        public async Task RelationsEditor()
        {
            await GoEditor();
            // The editor card is closed first so it does not sit over the home while the relations
            // button is clicked.
            vm.Editor.CloseCard();
            await Idle();

            await Click("HomeRelations");
            // Reading the relations from the fake game can take a while, hence the longer 10
            // second wait against 3 seconds for settings.
            await Wait(() => vm.Dialog is RelationsVm r && r.Ready, 10000,
                "relations read from the fake game");
            var relations = (RelationsVm)vm.Dialog;
            Check(relations.PlayerGroups.Count == 4
                  && relations.PlayerGroups[0].Chips.Any(c => c.Name.Contains("Bandits")),
                  "towards you: bandits in hostility");
            // Apply stays disabled because nothing has been changed yet.
            Check(!relations.ApplyCmd.CanExecute(null), "apply is disabled");
            await FullSet("73-relations", true);

            // The factions table needs an honest width.
            await Choose("RelViewTable");
            // At least one pair must be missing, so the screenshot also shows how an empty cell
            // looks.
            Check(relations.Cells.Count > 4 && relations.Cells.Any(c => c.Missing),
                "the table has cells and a missing pair");
            await ShotLight("73b-relations-table", false);
            await EnShot("73b-relations-table");

            await Choose("RelViewPlayer");
            relations.PresetPicker.Select("humans-neutral");
            await Idle();
            Check(relations.PresetLine != null && relations.PlayerGroups.SelectMany(g => g.Chips).Any(c => c.Changed),
                string.Concat("the preset previews changes: ", relations.PresetLine));
            await ShotLight("73c-relations-preset", false);
            await Fit("73c-relations-preset-uk-dark-960x560", 1, 960, 560);
            await SmallCheck("relations");

            // Chips are buttons with a name, and nothing is written down.
            var chip = All<ListBoxItem>(shell)
                .FirstOrDefault(i => i.IsVisible && i.DataContext is RelChipVm);
            Check(chip != null && chip.Focusable
                  && !string.IsNullOrEmpty(UIElementAutomationPeer.CreatePeerForElement(chip)?.GetName()),
                "relation chips are focusable and have a spoken name");
            // Passes when no project is open, or when no edit in it targets the "Default" root.
            Check(vm.S.Project == null
                  || !vm.S.Project.Edits.Any(e => e.Root == "Default"),
                "nothing is written to the project");

            await Click("RelClose");
        }
    }
}
