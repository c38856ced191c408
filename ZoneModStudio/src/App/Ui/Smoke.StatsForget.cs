/*
 * Drives the statistics delete flow through the real controls and checks each stage: the
 * confirmation dialog, the finished delete, and the settings card afterwards. A second step then
 * runs a delete that fails because statsWorker is paused, so the delete stays pending until a
 * restart retries it. Both steps share the state reached through vm, the requests recorded by
 * statsWorker, and the screenshot sets saved by FullSet. The retry step first turns sending back
 * on and waits for a good send, so there is an install id to delete.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Automation;
using System.Windows.Controls;
using ZoneModStudio.App.Vm;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        private async Task StatsForgetStep()
        {
            // The id is saved before the delete because Close clears it from the store, and later
            // checks compare against this copy.
            string id = vm.Stats.Store.Id;
            await StatsInView();
            await Click("StatsForget", null);
            await Wait(() => vm.Dialog is StatsForgetVm, 3000, "the delete question");

            var forget = (StatsForgetVm)vm.Dialog;
            TextBlock idText = Need<TextBlock>("StatsForgetId", null);
            Check(forget.IsConfirm && forget.ConfirmText == Loc.F("stats.forget.confirm", id) && idText.Text == id &&
                AutomationProperties.GetName(Need<TextBlock>("StatsForgetText", null)) == forget.ConfirmText,
                string.Concat("the question names the install number: ", forget.ConfirmText));
            Check(idText.TextWrapping == System.Windows.TextWrapping.NoWrap && Shots.Clipped(Need<Border>("StatsForgetDialog", null)).Count == 0,
                "the install number is never split or clipped");
            Check(Find<Button>("StatsForgetX", null) != null, "the delete question has the close button");
            // Counting the forget endpoint here proves that opening the dialog sends nothing;
            // after Yes, exactly one request is expected.
            Check(statsWorker.Count("/api/forget") == 0, "nothing deleted before the yes");
            await FullSet("80g-forget-confirm", true);

            await Click("StatsForgetYes", null);
            await Wait(() => forget.IsOver, 10000, "the delete answer");
            Check(forget.IsDone && statsWorker.Count("/api/forget") == 1 && !statsWorker.Knows(id), "the stand-in deleted the install");
            // !(forget.Deleted < 2) requires at least two deleted records, so a count of 0 or 1
            // fails the check.
            Check(Need<TextBlock>("StatsForgetDone", null).Text == Loc.F("stats.forget.done", Fmt.Count(forget.Deleted)) && !(forget.Deleted < 2),
                string.Concat("the result counts the records: ", Need<TextBlock>("StatsForgetDone", null).Text));
            await FullSet("80h-forget-done", true);

            await Click("StatsForgetClose", null);
            // After Close the store must drop the id, the consent, and the last good send time,
            // but keep DeletedUtc so the card can show when the delete happened.
            Check(vm.Stats.Store.Id == null && vm.Stats.Store.Consent == "no" && !vm.Stats.On &&
                !vm.Stats.Store.LastOkUtc.HasValue && vm.Stats.Store.DeletedUtc.HasValue,
                "the number is reset, sending is off and the time of the delete is kept");

            await StatsInView();
            string lastOk = Need<TextBlock>("StatsLastOk", null).Text;
            Check(StatsPage.IsStatsOff && !Need<Button>("StatsForget", null).IsEnabled &&
                lastOk == Loc.F("stats.lastok.deleted", StatsText.Date(vm.Stats.Store.DeletedUtc)),
                string.Concat("the card says when what was sent was deleted: ", lastOk));

            await Click("StatsWhat", null);
            await Wait(() => vm.Dialog is StatsSentVm, 3000, "what is sent");
            // Splitting the template at its first '{' keeps only the fixed text before the date
            // placeholder, so the prefix match holds whatever date is filled in.
            Check(Need<TextBlock>("StatsLastNone", null).Text == ((StatsSentVm)vm.Dialog).NoLastText &&
                ((StatsSentVm)vm.Dialog).NoLastText.StartsWith(Loc.Get("stats.lastok.deleted").Split('{')[0], StringComparison.Ordinal),
                "What is sent says it was deleted, not that nothing was sent");
            await Click("StatsSentClose", null);
            await FullSet("80h2-settings-stats-deleted", false);
        }

        private async Task StatsForgetRetryStep()
        {
            await Choose("StatsOn");
            vm.Stats.Poke();
            vm.Stats.Tick();
            // The wait needs both no request in flight and state "ok", so a send that finished but
            // failed does not end it.
            await Wait(() => !vm.Stats.InFlight && vm.Stats.State == "ok", 10000, "a message after turning on again");

            string id = vm.Stats.Store.Id;
            // Pausing the worker before Yes makes the delete request fail, which drives the dialog
            // into its failed state instead of done.
            statsWorker.Pause();
            await StatsInView();
            await Click("StatsForget", null);
            await Wait(() => vm.Dialog is StatsForgetVm, 3000, "the delete question");

            var forget = (StatsForgetVm)vm.Dialog;
            await Click("StatsForgetYes", null);
            await Wait(() => forget.IsOver, 15000, "the delete answer");
            Check(forget.IsFailed && Need<TextBlock>("StatsForgetFail", null).Text == Loc.Get("stats.forget.fail"),
                "no connection: the failure says Studio retries at the next start");

            await Click("StatsForgetCopyId", null);
            // Either message passes, because the clipboard can refuse the copy; the check proves
            // only that the copy button answers.
            Check(forget.Copied == Loc.Get("ui.err.copied") || forget.Copied == Loc.Get("ui.err.copyfailed"),
                "the install number can be copied for a request by hand");
            await FullSet("80i-forget-failed", false);

            await Click("StatsForgetClose", null);
            Check(vm.Stats.Store.ForgetPending == id && !vm.Stats.On, "the delete waits and sending is off");

            await StatsInView();
            Check(Find<ContentControl>("StatsForgetPending", null) != null && Find<Button>("StatsCopyId", null) != null,
                "the card says the delete waits and offers to copy the number");
            await FullSet("80j-settings-stats-forget-waiting", false);

            // Resume and then Start act as the next launch. The wait ends once the pending id is
            // cleared and no forget is still running.
            statsWorker.Resume();
            vm.Stats.Start();
            await Wait(() => vm.Stats.Store.ForgetPending == null && !vm.Stats.Forgetting, 10000, "the retry at the next start");
            Check(!statsWorker.Knows(id) && vm.Stats.Store.Id == null, "the retry deleted the install");
        }
    }
}
