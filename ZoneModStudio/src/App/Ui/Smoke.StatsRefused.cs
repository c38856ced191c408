/*
 * Drives the statistics settings through three delete requests against a scripted fake Worker and
 * checks the dialog, the store and the settings card after each. A plain 400 HTML page counts as a
 * failure and leaves the request pending. The Worker's own JSON refusal drops the pending request,
 * records the refusal, keeps the number and turns sending off. With the script cleared, the delete
 * goes through and clears both the number and the refusal. All stages share the id captured at the
 * start and the fake's Script, which each stage replaces.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using ZoneModStudio.Stats;
using Vm = ZoneModStudio.App.Vm;

namespace ZoneModStudio.App.Ui;

public sealed partial class Smoke
{
    private async Task StatsRefusedForget()
    {
        await Choose("StatsOn");
        StatsLater();
        vm.Stats.Poke();
        vm.Stats.Tick();
        // The id is read only after a send has come back ok, so the store holds the number that
        // every later check compares against.
        await Wait(() => !vm.Stats.InFlight && vm.Stats.State == "ok", 10000, "a message after turning on again");
        var id = vm.Stats.Store.Id;

        // A plain 400 page that is not the Worker's own answer: nothing is deleted and the request stays pending.
        statsWorker.Script = r => r.Path == "/api/forget"
            ? new FakeReply { Status = 400, Body = "<html><body>400 Bad Request</body></html>" }
            : null;
        // Each stage shows the settings card first so the StatsForget button can be found and
        // clicked.
        await StatsInView();
        await Click("StatsForget");
        await Wait(() => vm.Dialog is Vm.StatsForgetVm, 3000, "the delete question");
        var question = (Vm.StatsForgetVm)vm.Dialog!;
        await Click("StatsForgetYes");
        await Wait(() => question.IsFailed, 10000, "the delete answer");
        // The failure text carries the status, and the same id stays both current and pending,
        // with the fake still holding its data.
        Check(question.IsFailed && question.FailText == Loc.F("stats.forget.fail.stop", "400")
                                && vm.Stats.Store.ForgetPending == id && vm.Stats.Store.Id == id
                                && statsWorker.Knows(id),
              $"a 400 page that is not the Worker's deletes nothing, says the server refused, and the request waits: {question.FailText}");
        await Click("StatsForgetClose");

        // The Worker's own refusal: nothing is deleted and there is nothing to send again.
        statsWorker.Script = r => r.Path == "/api/forget"
            ? FakeWorker.Json(400, "{\"ok\":false,\"error\":\"bad_field\",\"field\":\"id\"}")
            : null;
        await StatsInView();
        await Click("StatsForget");
        await Wait(() => vm.Dialog is Vm.StatsForgetVm, 3000, "the delete question");
        var refused = (Vm.StatsForgetVm)vm.Dialog!;
        await Click("StatsForgetYes");
        await Wait(() => refused.IsRefused, 10000, "the delete answer");
        Check(refused.IsRefused &&
              Need<TextBlock>("StatsForgetRefused").Text == Loc.F("stats.forget.refused", id),
              "the Worker's refusal says nothing was deleted and names the number");
        // The pending request is dropped, the refusal is kept under the same id, and sending is
        // switched off.
        Check(vm.Stats.Store.ForgetPending == null && vm.Stats.Store.Id == id
              && vm.Stats.Store.ForgetRefused == id && statsWorker.Knows(id) && !vm.Stats.On,
              "nothing deleted, no retry, the number kept, sending off");
        Check(Find<Button>("StatsForgetCopyId") != null && Find<Button>("StatsForgetPrivacy") != null,
              "Copy the number and Privacy are there");
        await FullSet("80n-forget-refused", false);
        await Click("StatsForgetClose");
        // The settings card is rendered again to show the kept refusal.
        await StatsInView();
        Check(Find<ContentControl>("StatsForgetRefusedNote") != null && Find<Button>("StatsCopyId") != null
              && Need<Button>("StatsForget").IsEnabled,
              "the card keeps the refusal, the number and Delete my data");
        await FullSet("80o-settings-stats-refused", false);

        // Clearing the script lets this third delete reach the fake's normal handling; the card is
        // still shown from the step above, so no StatsInView is needed.
        statsWorker.Script = null;
        await Click("StatsForget");
        await Wait(() => vm.Dialog is Vm.StatsForgetVm, 3000, "the delete question");
        var gone = (Vm.StatsForgetVm)vm.Dialog!;
        await Click("StatsForgetYes");
        await Wait(() => gone.IsDone, 10000, "the delete answer");
        // Success clears both the id and the stored refusal.
        Check(gone.IsDone && !statsWorker.Knows(id) && vm.Stats.Store.ForgetRefused == null && vm.Stats.Store.Id == null,
              "a later delete works and clears the refusal");
        await Click("StatsForgetClose");
    }
}
