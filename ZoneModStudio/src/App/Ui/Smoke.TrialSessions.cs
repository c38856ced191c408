using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core;
using ZoneModStudio.Core.Check;
using ZoneModStudio.Core.Game;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Safety;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        // The trial question comes after each session in which the mod was used. After three questions
        // without an answer the modal stops coming back and only the mod's row asks. Nothing is removed
        // or switched off by itself.
        async Task R3Undecided()
        {
            await GoMods();
            // The trial is switched on again, so the count of questions starts at zero.
            await ModAction("ModTrialOn", "R3Mod",
                r => r != null && r.IsTrial && r.St.TrialAsked == 0, "trial on again, the count starts at zero");
            for (int i = 0; i < 3; i++)
            {
                vm.ClearToasts();
                // Each session ends later than the one before: 100, 103 and 106 s ahead here, then
                // 115 and 122 further down, so the end times keep rising through the file.
                await Session(DateTime.UtcNow.AddSeconds(100 + 3 * i), true, new[] { "R3Mod_P.pak" });
                await Wait(() => vm.Dialog is MessageVm m && m.Id == "trialask",
                    3000, "the trial question " + (i + 1));
                var m2 = (MessageVm)vm.Dialog;
                bool last = i + 1 == 3;
                // The third question is the last one Studio asks by itself, and it is said so.
                Check(last
                    ? m2.TextKey == "trial.ask.text.last" && !m2.Text.Contains("спитає знову")
                    : m2.TextKey == "trial.ask.text",
                    "question " + (i + 1) + (last ? " is the last one Studio asks by itself and says so: " : ": ") + m2.Text);
                if (last) await Shot("94b-trial-ask-last-uk-dark");
                // Closing the dialog without pressing a button leaves the question unanswered, and
                // that is what the count below records.
                vm.Dialog = null;
                await Wait(() => ModRow("R3Mod").St.TrialAsked == i + 1, 5000, "counted " + (i + 1));
            }
            // After three unanswered questions the row says the trial is undecided, and the mod stays installed.
            await Wait(() => ModRow("R3Mod").TrialUndecided, 5000, "the row says the trial is undecided");
            Check(ModRow("R3Mod").St.State == "installed"
                && File.Exists(Path.Combine(ModsDir, "R3Mod_P.pak")), "nothing is removed by itself");
            // Three is the number of questions asked above.
            Check(ModRow("R3Mod").TrialNote == Loc.F("trial.undecided", Fmt.Count(3)),
                "the words: " + ModRow("R3Mod").TrialNote);
            // The row's words in both themes, then one more session after which the modal does not come back.
            await GoMods();
            await ModsInView("ModTrialNote");
            await ShotLight("91b-trial-undecided");
            await EnShotRaw("91b-trial-undecided");
            vm.ClearToasts();
            await Session(DateTime.UtcNow.AddSeconds(115), true, new[] { "R3Mod_P.pak" });
            await Idle();
            // This pattern holds when no dialog is open and also when a different dialog is open.
            Check(vm.Dialog as MessageVm is not { Id: "trialask" }
                && LogHas("only the row asks now"),
                "after three unanswered questions the modal stops coming back");
            // The row's own button opens the question without a session, and keeping the mod decides it.
            await GoMods();
            await ModsInView("ModTrialNote");
            await Click("ModTrialDecide", b =>
                b.DataContext is ModRowVm r && r.Name == "R3Mod");
            await Wait(() => vm.Dialog as MessageVm is { Id: "trialask" },
                3000, "«Decide now» on the row opens the question");
            // The text is compared with the form of the question used when there is no session.
            Check(((MessageVm)vm.Dialog).Text == Loc.F("trial.ask.now", "R3 test", ""),
                "the question without a session: " + ((MessageVm)vm.Dialog).Text);
            await Click("TrialKeep");
            await Wait(() => !ModRow("R3Mod").TrialUndecided, 5000, "kept");
        }

        // A session seen for the first time at start gets its toast and is logged as a start check. The same
        // session at the next start is not reported again, and a session older than a day only updates the rows.
        async Task R3ClosedSession()
        {
            vm.ClearToasts();
            WriteSession(DateTime.UtcNow.AddSeconds(122), true, new[] { "R3Mod_P.pak" });
            // The waits compare references, so StartupSession has to put a new SessionChecks
            // object in place before a wait can see that the check has finished.
            var checks = vm.SessionChecks;
            string before = vm.S.Settings.Data.Str("afterSessionUtc");
            // The stored mark is removed so the written session is taken as unseen at start. The
            // value read just before must be non-null, which shows an earlier session had set it.
            vm.S.Settings.Data.Remove("afterSessionUtc");
            vm.StartupSession();
            await Wait(() => vm.SessionChecks != checks, 10000, "the check at start");
            await Idle();
            Check(before != null && vm.LastSession.State == "ok"
                && vm.Toasts.Any(x => x.Id == "session" && x.Text.Contains("R3 test")),
                "on a first look at a session the toast comes at start: " + vm.LastSession.Describe());
            Check(LogHas("at start, after session: ok"), "logged as a start check");
            vm.ClearToasts();
            checks = vm.SessionChecks;
            vm.StartupSession();
            await Wait(() => vm.SessionChecks != checks, 10000, "the same session at the next start");
            Check(vm.LastSession.State == "seen" && !vm.Toasts.Any(x => x.Id == "session"), "never twice");
            // The mark left by the second start is kept and put back at the end, because the old
            // session needs the mark removed.
            string kept = vm.S.Settings.Data.Str("afterSessionUtc");
            vm.S.Settings.Data.Remove("afterSessionUtc");
            // Two days back is past the 24 h limit that the log line below names.
            WriteSession(DateTime.UtcNow.AddDays(-2), true, new[] { "R3Mod_P.pak" });
            checks = vm.SessionChecks;
            vm.StartupSession();
            await Wait(() => vm.SessionChecks != checks, 10000, "an old session at start");
            Check(!vm.Toasts.Any(x => x.Id == "session") && LogHas("ended more than 24 h ago"),
                "a session older than a day only updates the rows");
            vm.S.Settings.Data["afterSessionUtc"] = kept;
            vm.S.Save();
        }
    }
}
