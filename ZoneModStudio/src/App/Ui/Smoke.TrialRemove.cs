/*
 * Runs two smoke-test flows against the live app through the shared Smoke runner: removing a mod
 * on trial when asked at the end of a session, then undoing that, and opening the remove sheet for
 * the same mod only to cancel it. Each step waits on the view model with a timeout in milliseconds
 * and records a result with Check, a condition and a message. The first flow ends with R3Mod
 * restored as installed, which is the state the second flow expects to find and keep.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using ZoneModStudio.App.Vm;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        private sealed partial class TrialRemoveSteps
        {
            // The runner and the values of the flow that this step class reads.
            internal Smoke smoke;

            /// <summary>
            /// Turns trial on for R3Mod, starts a session that uses its pak, takes the remove
            /// choice from the trial question, and then restores the mod from the bin.
            /// </summary>
            internal async Task TrialRemoveAndUndo()
            {
                await smoke.GoMods();
                await smoke.ModAction("ModTrialOn", "R3Mod", (ModRowVm r) => r != null && r.IsTrial, "trial on from the menu");
                // Clears the toasts so that the "status" toast found later is the one raised by
                // the removal.
                smoke.vm.ClearToasts();
                await smoke.Session(DateTime.UtcNow.AddSeconds(130.0), true, "R3Mod_P.pak");
                await smoke.Wait(() => smoke.vm.Dialog is MessageVm messageVm && messageVm.Id == "trialask", 3000, "the trial question");
                await smoke.Click("TrialRemove");
                await smoke.Wait(() => !File.Exists(Path.Combine(smoke.ModsDir, "R3Mod_P.pak")), 15000, "removed to the bin");
                smoke.Check(!File.Exists(Path.Combine(smoke.ModsDir, "R3Mod_P.pak")), "the pak left the mods folder");
                // Reads the trial flag back from the installer's registry entry, with false as the
                // default when it is absent.
                smoke.Check(!smoke.vm.S.MakeInstaller().RegistryEntry("R3Mod").Bool("trial", false), "the trial mark went with the removal, only after it succeeded");
                ToastVm toastVm = smoke.vm.Toasts.FirstOrDefault((ToastVm x) => x.Id == "status");
                smoke.Check(toastVm != null && toastVm.Text == Loc.F("ui.status.removed", "R3 test") && toastVm.HasAction && toastVm.ActionLabel == Loc.Get("ui.act.undo"), "the undo toast names the mod by its title and keeps Undo: " + ((toastVm == null) ? "-" : (toastVm.Text + " / " + toastVm.ActionLabel)));
                // Passes when there is no status line or the status line does not show the raw id
                // R3Mod.
                smoke.Check(smoke.vm.Status == null || !smoke.vm.Status.Contains("R3Mod"), "the status line uses the title too: " + smoke.vm.Status);
                await smoke.Shot("93h-trial-removed-undo-uk-dark", true);
                await smoke.ModAction("ModRestore", "R3Mod", (ModRowVm r) => r != null && r.St.State == "installed", "back from the bin");
                smoke.Check(!smoke.ModRow("R3Mod").IsTrial, "restored as an ordinary mod");
            }

            internal async Task RemoveSheetCancel()
            {
                await smoke.GoMods();
                await smoke.Click("ModRemove:R3Mod");
                await smoke.Wait(() => smoke.vm.Dialog is RemoveSheetVm, 3000, "the remove sheet");
                // This cast cannot fail because the wait above only ends once Dialog is a
                // RemoveSheetVm.
                RemoveSheetVm removeSheetVm = (RemoveSheetVm)smoke.vm.Dialog;
                smoke.Check(removeSheetVm.Lines.Count == 2, "two lines: " + string.Join(" | ", removeSheetVm.Lines.Select((LineVm l) => l.Automation).ToArray()));
                smoke.Check(removeSheetVm.Lines[0].Text.Contains("поповнення") && removeSheetVm.Lines[0].Text.StartsWith("Найімовірніше", StringComparison.Ordinal) && removeSheetVm.Lines[0].Tone == "info", "the likely effect first, said as likely: " + removeSheetVm.Lines[0].Text);
                smoke.Check(removeSheetVm.Lines[1].Text.StartsWith(Before0(Loc.Get("remove.unknownfor")), StringComparison.Ordinal) && removeSheetVm.Lines[1].Text.Contains("вага") && removeSheetVm.Lines[1].HasSub && removeSheetVm.Lines[1].Sub.Contains("Фейкова аптечка"), "the weight: the effect of removal is unknown, for the named item: " + removeSheetVm.Lines[1].Automation);
                smoke.Check((object)smoke.Find<TextBlock>("RemoveGeneral") != null && (object)smoke.Find<TextBlock>("RemoveSaves") != null, "the general lines");
                await smoke.FullSet("95-remove-sheet", true);
                // Checks the fit at scale 1.0 in a 960x560 window and at scale 1.5 in a 1280x720
                // window.
                await smoke.Fit("95-remove-sheet-uk-dark-960x560", 1.0, 960, 560);
                await smoke.Fit("95-remove-sheet-uk-dark-150pct", 1.5, 1280, 720);
                await smoke.HcShot("95-remove-sheet");
                await smoke.SmallCheck("the remove sheet");
                await smoke.Click("RemoveCancel");
                // Cancel must close the dialog and leave the row's state as "installed".
                smoke.Check(smoke.vm.Dialog == null && smoke.ModRow("R3Mod").St.State == "installed", "cancel keeps the mod");
            }
        }
    }
}
