/*
 * Drives a UI smoke scenario for the trial question asked after a play session, with R3Mod flagged
 * as a trial in the installer registry. It runs a session and checks the toast it produces, then
 * checks the question dialog's text, its item list, its two equal answers and where keyboard focus
 * starts. It dismisses the dialog without answering and expects one recorded ask while the mod
 * stays installed and flagged. A second session brings the question back for screenshots at
 * several sizes and scales, and the test answers "keep". Steps share state in vm and the registry,
 * so their order matters: the second ask depends on the first one staying unanswered.
 */
using System.Threading.Tasks;
using System;
using System.Linq;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Check;

namespace ZoneModStudio.App.Ui {
    public sealed partial class Smoke {
        private async Task TrialChecks() {
            vm.ClearToasts();
            // a normal session
            var normal = await Session(DateTime.UtcNow.AddSeconds(40), true,
                                       new[] { "R3Mod_P.pak", "SomeoneElse_P.pak" });
            // Describe is only called when the result is non-null, so a session that returns
            // nothing still yields a readable failure message.
            Check(normal != null && normal.State == "ok" && normal.Toast == "mounted",
                  "a normal session: " + (normal == null ? "-" : normal.Describe()));
            var normalToast = vm.Toasts.FirstOrDefault(x => x.Id == "session");
            Check(normalToast != null && normalToast.Text.Contains("R3 test")
                  && !normalToast.Text.Contains("✓"),
                  "the toast names the mod, with no tick in the text: " + (normalToast == null ? "-" : normalToast.Text));
            // Passes when My mods is not the current page, or when the toast has no action.
            Check(normalToast != null && !(vm.Page is ModsVm && normalToast.HasAction),
                  "no «My mods» button while My mods is already open");

            await Wait(() => vm.Dialog is MessageVm m && m.Id == "trialask", 3000, "the trial question");
            var ask = (MessageVm)vm.Dialog;
            Check(ask.Text.Contains("R3 test") && ask.Items.Count >= 2,
                  "the question names the mod and lists what removal does: " + ask.Items.Count);
            // Ordinal comparison keeps culture rules from changing the prefix match against the
            // localized text that Before0 derives.
            Check(ask.Items.Any(i => i.StartsWith(Before0(Loc.Get("remove.unknownfor")), StringComparison.Ordinal)
                                     && i.Contains("вага"))
                  && ask.Items.Any(i => i.Contains("поповнення")
                                        && i.StartsWith("Найімовірніше", StringComparison.Ordinal)),
                  "the effect of removal is unknown for the weight, the stock one is likely: "
                  + string.Join(" | ", ask.Items.ToArray()));
            Check(ask.EqualActions && ask.Actions.Count == 2
                  && !ask.Actions.Any(a => a.IsPrimary || a.IsDanger),
                  "two equal answers, neither is the default");
            await Idle();
            // the keyboard starts on the question, not on an answer, so pressing Enter right away
            // does not remove by mistake; both answers are the same size
            Check(FocusedId() == "MessageBody",
                  "the keyboard starts on the question, not on an answer: " + FocusedId());
            var remove = Need<System.Windows.Controls.Button>("TrialRemove");
            var keep = Need<System.Windows.Controls.Button>("TrialKeep");
            // Widths are compared within one unit rather than exactly, so layout rounding alone
            // does not fail the check.
            Check(Math.Abs(remove.ActualWidth - keep.ActualWidth) < 1 && !remove.IsDefault && !keep.IsDefault,
                  "both buttons have the same size: " + remove.ActualWidth + " / " + keep.ActualWidth);

            // an unanswered question is counted, and asked again on the next session
            vm.Dialog = null;
            // The registry is re-read through a fresh installer on every evaluation; an "asked"
            // array of length 1 means exactly one unanswered ask was stored.
            await Wait(() => vm.S.MakeInstaller().RegistryEntry("trial").Arr("asked").Count == 1,
                        5000, "the unanswered question is counted");
            await Idle();
            await Shot("93-after-session-toast-uk-dark");
            // Bool falls back to false when the flag is missing, so a removed trial flag fails
            // this check.
            Check(vm.S.MakeInstaller().RegistryEntry("R3Mod").Bool("trial", false)
                  && ModRow("R3Mod").St.State == "installed", "closing the question changes nothing");

            // The second session starts later and mounts only R3Mod_P.pak.
            await Session(DateTime.UtcNow.AddSeconds(50), true, new[] { "R3Mod_P.pak" });
            await Wait(() => vm.Dialog is MessageVm mm && mm.Id == "trialask", 3000, "the trial question after the next session");
            await FullSet("94-trial-ask");
            await Fit("94-trial-ask-uk-dark-960x560", 1.00, 960, 560);
            await Fit("94-trial-ask-uk-dark-150pct", 1.50, 1280, 720);
            await HcShot("94-trial-ask");
            await SmallCheck("the trial question");
            await Click("TrialKeep");
            // A missing flag also reads as false here, so the check passes whether "keep" clears
            // the flag or deletes it.
            Check(!vm.S.MakeInstaller().RegistryEntry("R3Mod").Bool("trial", false), "kept: the trial flag is gone");
            Check(vm.Toasts.Any(x => x.Id == "trial"), "a kept toast");
            Check(LogHas("trial: the player keeps R3Mod"), "logged");
        }
    }
}
