/*
 * Smoke-test steps for the statistics feature. Each step drives the running window through the
 * view model and named controls, then records the outcome with Check. StatsOffCard inspects the
 * Settings card while sending is off, opens the privacy link in two languages and the "what is
 * sent" sheet, then confirms that the statsWorker request log stayed empty. Other steps cover the
 * Yes toast's Settings action, the card at fixed sizes and in high contrast, and a pass over every
 * logged request and opened URL. The steps share vm, statsWorker, openedUrls and extra with the
 * rest of the partial class.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Stats;

namespace ZoneModStudio.App.Ui
{
    // Does what the labels claim, where a person can see it.
    public sealed partial class Smoke
    {
        private async Task StatsOffCard()
        {
            await Choose("NavSettings");
            await Wait(() => vm.Page is SettingsVm, 3000, "settings");
            await StatsInView();
            SettingsVm page = StatsPage;
            Check(page.IsStatsOff && !page.IsStatsOn && Need<RadioButton>("StatsOff", null).IsChecked.GetValueOrDefault(), "the switch is off");
            Check(Need<TextBlock>("StatsLine", null).Text == Loc.Get("stats.st.off"), "the card says sending is off: " + Need<TextBlock>("StatsLine", null).Text);
            Check(Need<TextBlock>("StatsLastOk", null).Text == Loc.Get("stats.lastok.none") && Find<TextBlock>("StatsKept", null) == null, "nothing was sent yet");
            Button button = Need<Button>("StatsForget", null);
            Check(!button.IsEnabled && button.ToolTip as string == Loc.Get("stats.forget.none"), "Delete my data waits for an install number and says why");
            // TranslatePoint gives the privacy button's origin in the forget button's coordinates,
            // so a negative X means privacy sits to its left and forget comes after it.
            Check(Need<Button>("StatsPrivacy", null).TranslatePoint(new Point(0.0, 0.0), button).X < 0.0, "Delete my data comes last in the row");
            List<string> list = Shots.Clipped(Need<Border>("StatsCard", null));
            Check(list.Count == 0, "nothing clipped on the statistics card: " + string.Join(" | ", list));
            await FullSet("80-settings-stats-off", true);
            await Click("StatsPrivacy", null);
            // The app starts in "uk" here, so the first click must open the uk privacy page.
            Check(LastUrl() == "https://studio.example/uk/privacy/", "Privacy opens the privacy page: " + LastUrl());
            // Switching to "en" and back restores the language that later checks compare against;
            // Idle lets bindings refresh before each click.
            vm.SetLanguage("en");
            await Idle();
            await Click("StatsPrivacy", null);
            Check(LastUrl() == "https://studio.example/en/privacy/", "the English page in English: " + LastUrl());
            vm.SetLanguage("uk");
            await Idle();
            await Click("StatsWhat", null);
            await Wait(() => vm.Dialog is StatsSentVm, 3000, "what is sent");
            StatsSentVm statsSentVm = (StatsSentVm)vm.Dialog;
            Check(statsSentVm.NextJson.Contains("xxxxxxxx-xxxx-4xxx-yxxx-xxxxxxxxxxxx") && statsSentVm.NextWhen == Loc.Get("stats.sent.next.off") && statsSentVm.NoLast, "while off the sheet shows the message it would send and that it is not sent");
            Check(Need<TextBlock>("StatsWhere", null).Text.Contains("/api/beat"), "the sheet says where it goes");
            await FullSet("80b-what-is-sent-off", true);
            await Click("StatsSentClose", null);
            // This count is read after every click above, so opening links or the sheet must not
            // have produced any request.
            Check(statsWorker.Requests.Count == 0, "looking sends nothing");
        }

        private async Task StatsToastOpensSettings()
        {
            vm.GoEditor();
            await Idle();
            vm.StatsAnswered(true);
            // FirstOrDefault yields null if StatsAnswered added no "stats" toast, and the Check
            // below fails instead of throwing.
            ToastVm toast = vm.Toasts.FirstOrDefault((ToastVm t) => t.Id == "stats");
            Check(toast != null && toast.ActionKey == "stats.toast.settings" && toast.HasAction, "the Yes toast has a Settings action");
            // The filter picks the ToastAction button bound to this toast, because every toast can
            // carry a button with that name.
            await Click("ToastAction", b => b.DataContext == toast);
            await Wait(() => vm.Page is SettingsVm, 3000, "settings from the toast");
            await Idle();
            Border border = Need<Border>("StatsCard", null);
            Check(InWindow(border), "the toast opens Settings at the statistics card");
            // Clearing toasts keeps this one from showing up in later steps.
            vm.ClearToasts();
        }

        private async Task StatsSettingsLayouts()
        {
            await Choose("NavSettings");
            await Wait(() => vm.Page is SettingsVm, 3000, "settings");
            // StatsSuite gets this Smoke so its checks can use the same helpers; AtSize runs it at
            // 960 × 560 with scale 1.0, then 2.0.
            var suite = new StatsSuite { smoke = this };
            await AtSize(960, 560, 1.0, suite.StatsFits);
            await AtSize(960, 560, 2.0, suite.StatsSmall);
            await InHighContrast(suite.StatsHighContrast);
        }

        private async Task StatsStayedLocal()
        {
            await Idle();
            List<FakeRequest> requests = statsWorker.Requests;
            // The Count > 0 guard matters because All is true for an empty list, which would let a
            // run that sent nothing pass.
            Check(requests.Count > 0 && requests.All((FakeRequest r) => (r.Host == "127.0.0.1" || r.Host == "localhost") && (r.Path == "/api/beat" || r.Path == "/api/forget")), "every request went to the loopback stand-in");
            HttpTransport httpTransport = vm.Stats.Transport as HttpTransport;
            Check(httpTransport != null && httpTransport.Local, "the app's endpoint in this run is the loopback stand-in");
            List<string> list2;
            // The list is copied under the lock so All can run over a snapshot without holding it.
            lock (openedUrls)
            {
                list2 = new List<string>(openedUrls);
            }
            // Unlike the request check, an empty list passes here, since opening no page breaks no
            // rule.
            Check(list2.All((string u) => u == StatsInfo.PrivacyUrl("uk") || u == StatsInfo.PrivacyUrl("en")), "only the privacy pages were offered to the browser: " + string.Join(", ", list2));
            // Both counts go into extra under these keys alongside the checks' results.
            extra["statsBeats"] = Beats;
            extra["statsForgets"] = statsWorker.Count("/api/forget");
        }

        private async Task WhatIsSentFits()
        {
            // OutsideWindow returns the names of listed controls that fall outside the window, so
            // an empty list passes and any names appear in the message.
            List<string> list = OutsideWindow("StatsSentClose", "StatsSentCopy", "StatsSentPrivacy", "StatsSentX");
            Check(list.Count == 0, "Close, Copy and Privacy stay inside 960 × 560: " + string.Join(" | ", list));
            await Shot("80d-what-is-sent-on-uk-dark-960x560", false);
        }

        private async Task WhatIsSentFitsLargeText()
        {
            List<string> list = OutsideWindow("StatsSentClose", "StatsSentCopy", "StatsSentPrivacy", "StatsSentX");
            Check(list.Count == 0, "and at 150 % text: " + string.Join(" | ", list));
            await Fit("80d-what-is-sent-on-uk-dark-150pct-960x560", 1.0, width, height);
        }
    }
}
