/*
 * Drives the stats card on the settings page through its states as async smoke steps, each working
 * only through the shared runner held in smoke. A send is forced by calling Poke then Tick on the
 * stats view model, then the step waits until no request is in flight and State has the expected
 * value before reading the card text. The fake worker's Script, Pause and Resume decide how the
 * server answers. StatsWaitLine and StatsAllOff both finish by waiting for State "ok", so each
 * ends with the card back online.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using ZoneModStudio.App;
using ZoneModStudio.App.Ui;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core;
using ZoneModStudio.Core.Game;
using ZoneModStudio.Stats;

namespace ZoneModStudio.App.Ui
{
    // Smoke tests for the app itself.
    public sealed partial class Smoke
    {
        #region Stats

        private sealed partial class StatsSuite
        {
            // The runner and the values of the flow that this step class reads.
            internal Smoke smoke;

            // The card on the live line: a 429 says the server asked to wait, and when the server cannot be reached the card says so and when it tries again, with no dialog or warning outside the card.
            public async Task StatsWaitLine()
            {
                // Every request now gets a 429 whose JSON body carries the error "rate", so the
                // following send must end in State "rate".
                smoke.statsWorker.Script = request => FakeWorker.Json(429, "{\"ok\":false,\"error\":\"rate\",\"next\":600}", "600");
                smoke.vm.Stats.Poke();
                smoke.vm.Stats.Tick();
                await smoke.Wait(() => !smoke.vm.Stats.InFlight && smoke.vm.Stats.State == "rate", 10000, "the 429 answer");
                await smoke.StatsInView();
                var rate = smoke.Need<TextBlock>("StatsLine").Text;
                // Only the part of the localized template before its first '{' is compared,
                // because the rest is filled in at run time; a template "Wait until {0}" gives the
                // prefix "Wait until ". A template with no '{' is compared whole.
                smoke.Check(rate.StartsWith(Loc.Get("stats.st.rate").Split('{')[0], StringComparison.Ordinal), "the card says the server asked to wait: " + rate);
                await smoke.FullSet("80e-settings-stats-wait");

                // With the script cleared and the worker paused, the next send should end in
                // "offline"; this wait allows 15 seconds rather than 10.
                smoke.statsWorker.Script = null;
                smoke.statsWorker.Pause();
                smoke.vm.Stats.Poke();
                smoke.vm.Stats.Tick();
                await smoke.Wait(() => !smoke.vm.Stats.InFlight && smoke.vm.Stats.State == "offline", 15000, "no connection");
                await smoke.StatsInView();
                var off = smoke.Need<TextBlock>("StatsLine").Text;
                // Exact equality with the formatted string built from Due means the retry time
                // must appear once, with nothing else on the line.
                smoke.Check(off == Loc.F("stats.st.offline.next", ZoneModStudio.App.Vm.StatsText.Local(smoke.vm.Stats.Due)), "the card says there is no connection and when it tries again, once: " + off);
                // A network failure must not raise a dialog or any toast of kind "caution".
                smoke.Check(smoke.vm.Dialog == null && !smoke.vm.Toasts.Any(t => t.Kind == "caution"), "no network error outside the card");
                await smoke.FullSet("80f-settings-stats-offline");

                // Resume must come before the next Poke and Tick, or the wait for "ok" would time
                // out; it also leaves the worker running for later steps.
                smoke.statsWorker.Resume();
                smoke.StatsLater();
                smoke.vm.Stats.Poke();
                smoke.vm.Stats.Tick();
                await smoke.Wait(() => !smoke.vm.Stats.InFlight && smoke.vm.Stats.State == "ok", 10000, "back online");
            }

            // The card with the kill switch, under high contrast.
            public async Task StatsKillSwitch()
            {
                await smoke.StatsInView();
                await smoke.Shot("80k-settings-stats-killswitch-high-contrast-uk-dark");
            }

            // Stats off keeps the number for deletion and says what was kept; on again, the line goes and messages are sent again.
            public async Task StatsAllOff()
            {
                await smoke.StatsInView();
                await smoke.Choose("StatsOff");
                // Switching off must keep the stored Id, so the number is still there for deleting
                // the data.
                smoke.Check(!smoke.vm.Stats.On && smoke.vm.Stats.Store.Id != null, "off keeps the number for Delete my data");
                var kept = smoke.Need<TextBlock>("StatsKept");
                smoke.Check(kept.Text == Loc.Get("stats.kept"), "the card says what was sent stays up to 90 days and how to delete it now: " + kept.Text);
                await smoke.Click("StatsWhat");
                await smoke.Wait(() => smoke.vm.Dialog is StatsSentVm, 3000, "what is sent");
                smoke.Check(smoke.Find<ContentControl>("StatsSentKept") != null, "What is sent says it too");
                await smoke.Shot("80p-what-is-sent-off-kept-uk-dark");
                await smoke.Click("StatsSentClose");
                await smoke.FullSet("80p-settings-stats-off-kept");
                await smoke.Choose("StatsOn");
                // Find is used here because the kept line is expected to be gone once stats are on
                // again.
                smoke.Check(smoke.vm.Stats.On && smoke.Find<TextBlock>("StatsKept") == null, "on again, the line goes");
                smoke.StatsLater();
                smoke.vm.Stats.Poke();
                smoke.vm.Stats.Tick();
                await smoke.Wait(() => !smoke.vm.Stats.InFlight && smoke.vm.Stats.State == "ok", 10000, "a message after on again");
            }

            // With the window at 960 by 560, nothing clipped and every control inside the window.
            public async Task StatsFits()
            {
                await smoke.StatsInView();
                // Clipped returns a description of each clipped element, joined into the failure
                // message.
                var big = Shots.Clipped(smoke.Need<Border>("StatsCard"));
                // The card passes only if nothing is clipped and none of the five named controls
                // lies outside the window.
                smoke.Check(big.Count == 0 && smoke.OutsideWindow(new[] { "StatsOn", "StatsOff", "StatsWhat", "StatsForget", "StatsPrivacy" }).Count == 0, "the card fits 960 × 560: " + string.Join(" | ", big));
                await smoke.Shot("80l-settings-stats-uk-dark-960x560");
            }

            // At 200 %, nothing clipped.
            public async Task StatsSmall()
            {
                await smoke.StatsInView();
                // This step only checks the card and takes the shot; it does not set the 200 %
                // scale itself.
                var off = Shots.Clipped(smoke.Need<Border>("StatsCard"));
                smoke.Check(off.Count == 0, "nothing clipped at 200 %: " + string.Join(" | ", off));
                await smoke.Shot("80l-settings-stats-uk-dark-200pct-960x560");
            }

            // Under high contrast, nothing clipped.
            public async Task StatsHighContrast()
            {
                // As in the steps above, the high contrast condition is not set here; the step
                // checks clipping and takes the shot.
                await smoke.StatsInView();
                var clipped = Shots.Clipped(smoke.Need<Border>("StatsCard"));
                smoke.Check(clipped.Count == 0, "nothing clipped under high contrast");
                await smoke.Shot("80m-settings-stats-high-contrast-uk-dark");
            }
        }

        #endregion
    }
}
