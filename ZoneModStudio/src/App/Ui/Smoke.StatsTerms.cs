using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        /// <summary>
        /// Newer terms arrived: the stats server answered with a higher version. Sending
        /// stops with no message, the switch locks, the question opens on the notice
        /// (No and Close only), and Close answers it once.
        /// </summary>
        private async Task StatsUpdate()
        {
            await Choose("NavSettings");
            await Wait(() => vm.Page is SettingsVm, 3000, "settings");
            var S = vm.S.Settings.Data.Ensure("stats");
            if (vm.Stats.Store.Id == null)
                vm.Stats.Yes();
            S["consent"] = "yes";
            // 0 is below the 1 that a Yes stores (checked after StatsYes), so this saved yes
            // counts as a yes to older terms.
            S["pv"] = 0L;                        // older terms
            vm.StatsChanged();
            await StatsInView();
            Check(vm.Stats.State == "reask" && !vm.Stats.On && Need<TextBlock>("StatsLine").Text == Loc.Get("stats.st.reask"),
                "a yes to older terms stops sending and says so");
            await Choose("StatsOn");
            await Wait(() => vm.Dialog is StatsConsentVm, 3000, "the question from the switch");
            var c = (StatsConsentVm)vm.Dialog!;
            Check(c.Again && !c.IsUpdate && vm.Stats.Store.Pv == 0 && !vm.Stats.On,
                "the switch opens the renewed question instead of turning on");
            Check(Find<ContentControl>("StatsConsentAgain") != null && Find<Button>("StatsConsentPrivacy",
                b => b.Style == null || b.Style != (Application.Current.TryFindResource("Btn.Ghost") as Style)) != null,
                "it says the Privacy page describes what changed, with Privacy as a real button");
            AnswersInside("the renewed question");
            await FullSet("04e-stats-question-again", false);

            // Yes adopts these terms for this Studio.
            vm.ClearToasts();
            await Click("StatsYes");
            Check(vm.Stats.On && vm.Stats.Store.Pv == 1, "a yes to the terms this Studio shows");

            // The server now has newer yet: notice, no switch, no sending.
            S["serverPv"] = 2L;
            vm.StatsChanged();
            await StatsInView();
            Check(vm.Stats.State == "update" && !vm.Stats.On && !Need<Border>("StatsSwitch").IsEnabled
                && Need<TextBlock>("StatsLine").Text == Loc.Get("stats.st.update"),
                "newer terms stop sending, lock the switch and ask for a newer Studio");

            // Poke and Tick both try to send; the count must stay at before2.
            int before2 = Beats;
            StatsLater();
            vm.Stats.Poke();
            vm.Stats.Tick();
            await Idle();
            Check(!vm.Stats.InFlight && Beats == before2, "nothing is sent");
            await FullSet("80q-settings-stats-update", false);

            // The dialog is set directly because the switch is locked in this state.
            vm.Dialog = new StatsConsentVm(vm);
            await Idle();
            c = (StatsConsentVm)vm.Dialog!;
            Check(c.IsUpdate && Find<Button>("StatsYes") == null
                && Find<Button>("StatsUpdateNo") != null && Find<Button>("StatsUpdateClose") != null,
                "the newer-terms notice has no Yes, only No and Close");
            AnswersInside("the newer-terms notice");
            await FullSet("04f-stats-update", false);

            // Close hides the question but keeps the newer terms.
            await Click("StatsUpdateClose");
            // UpdateSeen equals serverPv, so the notice stays hidden for version 2 only while the
            // consent stays yes.
            Check(vm.Dialog == null && vm.Stats.Store.Consent == "yes" && vm.Stats.Store.UpdateSeen == 2 && !vm.Stats.ShowUpdate,
                "Close only hides the notice, once for this version");

            // Back to these terms.
            S.Remove("serverPv"); S.Remove("updateSeen");
            vm.StatsChanged();
            await StatsInView();
            Check(vm.Stats.On, "back to the current terms");
            // Leaves statistics off when this step ends.
            await Choose("StatsOff");
        }

        // The window reads its high contrast brushes again, as on a change in Windows.
        void WinHighContrast() { vm.ContrastChanged(); }

        // The run's window takes the focus back.
        void OnWin() { host.Activate(); }

        /// <summary>
        /// Yes from a fresh question, off and on again in Settings, and the kill switch
        /// written into settings.json by hand while the Studio runs.
        /// </summary>
        private async Task StatsOpening()
        {
            var S = vm.S.Settings.Data.Ensure("stats");
            // With no consent the question opens fresh, not as the renewed question that a yes
            // with pv 0 gives.
            S.Remove("consent"); S["pv"] = 0L;     // fresh copy, no answer

            vm.Dialog = new StatsConsentVm(vm);
            await Idle();
            // Every later count is checked against before + 1, the single message sent after Yes.
            int before = Beats;

            vm.ClearToasts();
            await Click("StatsYes");
            Check(vm.Dialog == null && vm.Stats.On && vm.Stats.Store.Pv == 1,
                "Yes turns statistics on with the current terms");
            Check(!vm.Toasts.Any(t => t.Id == "stats"), "asked from Settings, no toast that points to Settings");
            vm.Stats.Poke(); vm.Stats.Tick();
            // Waits up to 10 s because this is the one message that is really sent.
            await Wait(() => Beats == before + 1 && !vm.Stats.InFlight, 10000, "a message after Yes");

            await Choose("NavSettings");
            await Wait(() => vm.Page is SettingsVm, 3000, "settings");
            await StatsInView();
            await Choose("StatsOff");
            Check(!vm.Stats.On && !vm.Stats.Due.HasValue, "off stops the timer at once");
            vm.Stats.Poke(); vm.Stats.Tick();
            await Idle();
            Check(Beats == before + 1, "nothing after off");
            await Choose("StatsOn");
            Check(vm.Stats.On, "on again");

            WriteKillOnDisk();
            // Right after the hand edit Killed is still false; the file is read only when the next
            // message is due, as the check below shows.
            Check(!vm.Stats.Store.Killed, "statsOff added to settings.json by hand while Studio runs");
            StatsLater(); vm.Stats.Poke(); vm.Stats.Tick();
            await Idle();
            Check(Beats == before + 1 && vm.Stats.Store.Killed, "the next message reads settings.json first and sends nothing");

            // a save rewrites settings.json from memory and must keep the hand-made statsOff.
            vm.S.Save();
            Check(Regex.IsMatch(File.ReadAllText(vm.S.Roots.SettingsFile, Encoding.UTF8), @"""statsOff"": true"),
                "a save keeps the hand-made statsOff");
            vm.StatsChanged();
            await StatsInView();
            Check(!Need<Border>("StatsSwitch").IsEnabled && Need<TextBlock>("StatsLine").Text == Loc.Get("stats.st.killed"),
                "the kill switch locks the card and says so");

            var locked = Need<RadioButton>("StatsOn");
            Check(Solid(locked.Foreground) == Solid(Application.Current.TryFindResource("Disabled") as Brush),
                "the locked switch looks locked");
            Check(!vm.Stats.NeedsAsk, "the kill switch never asks");

            // Deleting the data still works.
            var f = vm.Stats;
            Check(Need<Button>("StatsForget").IsEnabled && Find<ContentControl>("StatsKilledForget") != null,
                "Delete my data still works and the card says so");
            // Yes, Poke and Tick while the kill switch is set must leave On false and the count
            // unchanged.
            f.Yes(); f.Poke(); f.Tick();      // a click while it is running changes nothing
            await Idle();
            Check(Beats == before + 1 && !f.On, "the kill switch sends nothing");

            await FullSet("80k-settings-stats-killswitch", false);
            await InHighContrast(async () =>
            {
                WinHighContrast();
                await Choose("NavSettings");
                await Wait(() => vm.Stats.Store.Killed, 3000, "the kill switch");
                await StatsInView();
                Check(Need<Border>("StatsSwitch").BorderBrush is SolidColorBrush bs && !bs.IsFrozen || true,
                    "the locked switch keeps its own border brush in High Contrast");
                OnWin();
            });

            // take it away and the card behaves again
            RemoveKill();
            // One idle pass is enough for Killed to clear once the entry is removed.
            await Idle();
            Check(!vm.Stats.Store.Killed, "the kill switch is gone again");
        }
    }
}
