using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Text;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Globalization;
using System.IO;
using ZoneModStudio.App;
using ZoneModStudio.App.Vm;
using ZoneModStudio.App.Views;
using ZoneModStudio.Core.Build;
using ZoneModStudio.Core.Text;
using ZoneModStudio.Stats;
using System.Text.RegularExpressions;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        async Task StatsQuestion()
        {
            Begin("statistics: asked once after the first run, nothing sent before the answer");
            // the question comes on its own, shortly after the start
            await Wait(() => vm.Dialog is StatsConsentVm, 12000, "the statistics question after the first run");
            var q = (StatsConsentVm)vm.Dialog;
            Check(statsWorker.Requests.Count == 0,
                "nothing was sent before the answer: " + statsWorker.Requests.Count);
            Check(vm.Stats.NeedsAsk && !vm.Stats.On && vm.Stats.Store.Id == null,
                "statistics are off and no install number exists before the answer");
            Check(!q.Again && !q.IsUpdate && q.Title == Loc.Get("stats.ask.title"),
                "the first question, not the renewed one: " + q.Title);
            // the keyboard must start on the question, not on an answer: with
            // the default focus, an Enter or Space after the window opens would
            // have written an answer nobody chose
            Check(q.FocusId == "StatsConsentBody",
                "the keyboard starts on the question, not on an answer");
            // Idle lets the window apply its focus before it is read.
            await Idle();
            Check(FocusedId() == "StatsConsentBody",
                "the question has the first focus, so a stray Enter or Space" +
                " answers nothing: " + FocusedId());
            // from the question Tab goes to No, and from No to Yes
            var body = Need<ScrollViewer>("StatsConsentBody");
            var t1 = await TabFrom(body);
            var d = await TabFrom(Need<Button>("StatsNo"));
            Check(t1 == "StatsNo" && d == "StatsYes",
                "Tab goes from the question to No, then to Yes: " + t1 + ", " + d);
            // the focus goes back onto the question for the checks that follow
            body.Focus();
            await Idle();
            // both answers look the same, have the same size, and neither is
            // the default
            var no = Need<Button>("StatsNo"); var yes = Need<Button>("StatsYes");
            // The same Style object, compared by reference, rules out two styles that merely look
            // alike.
            Check(ReferenceEquals(no.Style, yes.Style) && !no.IsDefault && !yes.IsDefault,
                "both answers look the same and none is the default");
            // The half-pixel tolerance allows for layout rounding of the actual sizes.
            Check(Math.Abs(no.ActualWidth - yes.ActualWidth) < 0.5 &&
                Math.Abs(no.ActualHeight - yes.ActualHeight) < 0.5,
                "both answers have the same size: " + Math.Round(no.ActualWidth) +
                " / " + Math.Round(yes.ActualWidth));
            Check(Solid(no.Background) == Solid(yes.Background) &&
                Solid(no.Foreground) == Solid(yes.Foreground) &&
                Solid(no.BorderBrush) == Solid(yes.BorderBrush),
                "both answers have the same colours");
            // the question says what is sent and what never is
            Check(Need<TextBlock>("StatsConsentQ").Text == Loc.Get("stats.ask.q") &&
                Need<TextBlock>("StatsConsentSent").Text == Loc.Get("stats.ask.sent") &&
                Need<TextBlock>("StatsConsentNotSent").Text == Loc.Get("stats.ask.notsent"),
                "the question says what is and is not sent");
            AnswersInside("the first question");

            await FullSet("04a-stats-question", true);
            // What exactly is sent: the actual line that would go, with one
            // field per line.
            await Click("StatsConsentWhat");
            Check(q.ShowSample, "What exactly is sent opens the sample message");
            var json = Need<TextBox>("StatsConsentJson").Text;
            var o = Json.ParseObject(json);
            // The field order must match exactly. The patterned id shows that no install number
            // exists yet.
            Check(string.Join(",", o.Keys) == "v,id,app,game,lang,win,ev" &&
                o.Str("id") == "xxxxxxxx-xxxx-4xxx-yxxx-xxxxxxxxxxxx",
                "the sample message has the contract fields and no install number yet: " + json);
            // The seven fields give seven lines. Flattening the shown text must give exactly the
            // line that would be sent.
            Check(StatsBeat.Flat(json) == q.SampleJson && json.Split('\n').Length == 7,
                "the sample shows one field per line and is the sent line without the breaks");
            Check(Find<TextBlock>("StatsConsentPretty") != null,
                "the sample says the line breaks are only for reading");
            await Shot("04b-stats-question-sample-uk-dark", false);
            await AtSize(960, 560, 1, async () =>
            {
                await DialogInside("the statistics question");
                AnswersInside("960 × 560 with the sample open");
                await Shot("04b-stats-question-sample-uk-dark-960x560", false);
            });
            // The second click closes the sample, so the larger-text and high contrast shots show
            // the question alone.
            await Click("StatsConsentWhat");
            // larger text on the small window and the high contrast: both
            // answers stay in view
            foreach (var scale in new[] { 1.5d, 2 })
            {
                // For example, 1.5 gives "150" and 2 gives "200". The invariant culture keeps file
                // names the same in every locale.
                var pct = Math.Round(scale * 100).ToString(CultureInfo.InvariantCulture);
                await AtSize(960, 560, scale, async () =>
                {
                    AnswersInside(pct + " % text at 960 × 560");
                    await Fit("04c-stats-question-uk-dark-" + pct + "pct-960x560", 1, width, height);
                });
            }
            await InHighContrast(async () =>
            {
                AnswersInside("Windows high contrast");
                await Fit("04d-stats-question-high-contrast-uk-dark", 1, width, height);
            });
            // another window on top records no answer, and the question waits
            // while the keyboard is in use
            vm.Dialog = new StatsSentVm(vm);
            await Idle();
            Check(vm.Stats.Store.Consent == null && vm.Stats.NeedsAsk && vm.StatsAskWaiting,
                "another window over the question records no answer and the question waits");
            // Marks the keyboard as in use, so that closing the other window does not bring the
            // question straight back.
            vm.NoteKey();
            vm.Dialog = null;
            await Idle();
            Check(!(vm.Dialog is StatsConsentVm),
                "the question does not come back while the keyboard is in use");
            // This waits long enough that the key noted by NoteKey no longer counts as recent
            // typing. The later Wait then allows up to 8 s for the question to reappear.
            await Task.Delay(TimeSpan.FromSeconds(3.3));
            vm.AskStats();
            await Wait(() => vm.Dialog is StatsConsentVm, 8000,
                "the question back after the keyboard was idle");
            // The question came back as a new object, so the old reference is replaced.
            q = (StatsConsentVm)vm.Dialog;
            Check(statsWorker.Requests.Count == 0 && vm.Stats.Store.Consent == null,
                "still no answer and nothing sent");

            // Privacy opens the privacy page and the question does not go anywhere
            await Click("StatsConsentPrivacy");
            // The Ukrainian page is expected because the program runs in Ukrainian here.
            Check(LastUrl() == "https://modtool.example/uk/privacy/" &&
                vm.Dialog is StatsConsentVm,
                "Privacy opens the Ukrainian privacy page and keeps the question open: " + LastUrl());
            Check(statsWorker.Requests.Count == 0, "still nothing sent");
            // Esc answers No, once
            vm.EscapeCmd.Execute(null);
            await Idle();
            // Esc must be stored as an explicit "no" in the settings, not merely leave the answer
            // empty.
            Check(vm.Dialog == null && vm.S.Settings.Data.Obj("stats").Str("consent") == "no",
                "Esc closes the question and counts as No");
            Check(!vm.Stats.NeedsAsk && !vm.Stats.On && vm.Stats.Store.Id == null,
                "No is remembered and makes no install number");
            Check(vm.Toasts.Any(t => t.Id == "stats" && t.ActionKey == "stats.toast.change" && t.HasAction),
                "a toast says the decision can be changed and has Change");
            vm.ClearToasts();
            // Asking again after No must open nothing.
            vm.AskStats();
            await Idle();
            Check(vm.Dialog == null, "the question is not asked a second time");
            Check(statsWorker.Requests.Count == 0, "nothing sent after No");
            Check(LogHas("stats: the player said no; nothing is sent"), "the answer is logged");
            Pass();
        }

        // brings the statistics card into view
        async Task StatsInView()
        {
            await Idle();
            Need<Border>("StatsCard").BringIntoView();
            await Idle();
        }

        /// <summary>
        /// The cast throws if the current page is not Settings.
        /// </summary>
        SettingsVm StatsPage => (SettingsVm)vm.Page;

        void WriteKillOnDisk()
        {
            // The kill switch is written to the file rather than set in memory, so it is only seen
            // through the settings on disk.
            var path = vm.S.Roots.SettingsFile;
            // Saving first makes the file on disk match the settings in memory, so the text read
            // next is current.
            vm.S.Save();
            var text = File.ReadAllText(path, Encoding.UTF8);
            // into the very beginning of the object of settings
            File.WriteAllText(path,
                new Regex(Regex.Escape("{\n")).Replace(text, "{\n  \"statsOff\": true,\n", 1),
                new UTF8Encoding(false));
        }
        void RemoveKill()
        {
            vm.S.Settings.Data.Remove("statsOff");
            // The settings are written straight to the file, and StatsChanged then makes the view
            // model re-read the statistics state from the edited settings.
            File.WriteAllBytes(vm.S.Roots.SettingsFile, Json.WriteBytes(vm.S.Settings.Data));
            vm.StatsChanged();
        }

        async Task StatsFlow()
        {
            vm.StatsTimerOn = true;
#if ZMS_INLINE_STEPS // the first commit's inline steps, with empty bodies: the build runs this Studio's own steps (#else)
            await Soft("statistics: Settings card while off, what is sent, privacy link", async () =>
            {
            });
#else
            var suite = new StatsSuite { smoke = this };
            await Soft("statistics: Settings card while off, what is sent, privacy link", StatsOffCard);
#endif
            ZoneModStudio.Stats.FakeWorker before = null;
#if ZMS_INLINE_STEPS // the first commit's text: the build runs the #else
            await Soft("statistics: turned on, the first message goes to the local stand-in by itself", async () =>
            {
            });
            await Soft("statistics: a built and installed mod go with the next message", async () =>
            {
            });
            await Soft("statistics: the server asks to wait, then there is no connection", async () =>
            {
            });
            await Soft("statistics: switching off keeps what was sent and says so", async () =>
            {
            });
            await Soft("statistics: Delete my data", async () =>
            {
            });
            await Soft("statistics: a delete that cannot reach the server waits for the next start", async () =>
            {
            });
            await Soft("statistics: a refused delete deletes nothing and says so", async () =>
            {
            });
            await Soft("statistics: the question again with Yes, switching off, the kill switch", async () =>
            {
            });
            await Soft("statistics: older terms ask again from the switch, newer terms need a newer Studio", async () =>
            {
            });
            await Soft("statistics: the toast leads to the card", async () =>
            {
            });
            await Soft("statistics: small window, large text, high contrast", async () =>
            {
            });
#else
            await Soft("statistics: turned on, the first message goes to the local stand-in by itself", StatsTurnedOn);
            await Soft("statistics: a built and installed mod go with the next message", StatsCountsBuildAndInstall);
            await Soft("statistics: the server asks to wait, then there is no connection", suite.StatsWaitLine);
            await Soft("statistics: switching off keeps what was sent and says so", suite.StatsAllOff);
            await Soft("statistics: Delete my data", StatsForgetStep);
            await Soft("statistics: a delete that cannot reach the server waits for the next start", StatsForgetRetryStep);
            await Soft("statistics: a refused delete deletes nothing and says so", StatsRefusedForget);
            await Soft("statistics: the question again with Yes, switching off, the kill switch", StatsOpening);
            await Soft("statistics: older terms ask again from the switch, newer terms need a newer Studio", StatsUpdate);
            await Soft("statistics: the toast leads to the card", StatsToastOpensSettings);
            await Soft("statistics: small window, large text, high contrast", StatsSettingsLayouts);
#endif
            // the sending goes to the one server the test started and to the
            // privacy page and to no other address
#if ZMS_INLINE_STEPS // the first commit's text: the build runs the #else
            await Soft("statistics: only the local stand-in and the privacy page were contacted", async () =>
            {
            });
#else
            await Soft("statistics: only the local stand-in and the privacy page were contacted", StatsStayedLocal);
#endif
        }

        static string StudioInfoVersion => "0.3.1-beta";

        async Task ToggleWhere(string id, Func<CheckBox, bool> pred, bool want)
        {
            await Idle();
            var c = Need<CheckBox>(id, pred);
            // A null (indeterminate) state counts as unchecked. The box is only toggled when its
            // state differs from the one wanted, so calling this twice leaves it as wanted.
            if (c.IsChecked.GetValueOrDefault() != want)
            {
                // The toggle goes through the automation pattern, as assistive software would use
                // it, so a box without an accessible name fails the check first.
                var peer = UIElementAutomationPeer.CreatePeerForElement(c);
                Check(!string.IsNullOrEmpty(peer.GetName()), "check box without an accessible name: " + id);
                ((IToggleProvider)peer.GetPattern(PatternInterface.Toggle)).Toggle();
            }
            await Idle();
        }

        async Task EnShot(string name)
        {
            // the search is cleared for the shot and put back afterwards
            var query = vm.Editor == null ? null : vm.Editor.Query;
            if (!string.IsNullOrEmpty(query)) vm.Editor.Query = "";
            vm.SetLanguage("en");
            await Idle();
            // The finally block puts back Ukrainian and the search even when the English check or
            // the shot throws; a search that was empty is left empty.
            try
            {
                NoCyrillic(name + " in English", NamesOnScreen().Concat(Extra()));
                await Shot(name + "-en-dark", false);
            }
            finally
            {
                vm.SetLanguage("uk");
                await Idle();
                if (!string.IsNullOrEmpty(query)) { vm.Editor.Query = query; await Idle(); }
            }
        }

        IEnumerable<string> Extra()
        {
            var names = new List<string> { "Фейкова гвинтівка", "Фейкова аптечка",
                "Записка для новачка", "Другий тест", "Перед тестом", "Третій тест",
                "Українська", "Неофіційний фан-інструмент", "Тестер", "Нотатки" };
            // The list is copied with ToList first, because AddRange would otherwise read the same
            // list it is adding to and fail. The upper-case forms use Ukrainian casing rules, so
            // each name is also caught when shown in capitals.
            names.AddRange(names.ToList().Select(s => s.ToUpper(new CultureInfo("uk-UA"))));
            if (vm.Dialog is ShareImportVm sv) { names.Add(sv.Plan.Title("uk")); names.Add(sv.ModName); }
            return names;
        }

        HistoryVm Drawer => vm.Drawer as HistoryVm;

        // Shows the window at a size, records what is clipped or trimmed
        // there, and puts the window back afterwards.
        async Task Fit(string name, double scale, int w, int h)
        {
            vm.ClearToasts();
            // The current size is saved because width and height are also read by the shots that
            // come after this one.
            var ow = width; var oh = height;
            width = w; height = h;
            await Resize(w, h);
            await Idle();
            if (ShotsDir != null)
            {
                Shots.Render(shell, Path.Combine(ShotsDir, a.ShotsPrefix + name + ".png"), w, h, scale);
                await Idle();
            }
            // what was clipped or trimmed is written down whether or not a
            // picture was kept
            var host = vm.Dialog != null ? "DialogHost" : vm.Drawer != null ? "DrawerHost" : null;
            var target = host == null ? null : shell.FindName(host) as DependencyObject;
            // Falls back to the shell when there is no host or the name is not found.
            target = target ?? (DependencyObject)shell;
            var clipped = Shots.Clipped(target);
            var cut = Shots.Trimmed(target);
            // An entry is recorded whenever a picture was kept, or when something was clipped or
            // trimmed. With no shots folder and nothing clipped, nothing is recorded.
            if (ShotsDir != null || clipped.Count > 0 || cut.Count > 0)
            {
                var s = new JObject();
                // The prefixed file name is used only when a picture was actually written;
                // otherwise the bare name identifies the entry.
                s["file"] = ShotsDir != null ? a.ShotsPrefix + name + ".png" : name;
                s["scale"] = scale;
                s["clipped"] = new List<object>(clipped.ToArray());
                s["trimmed"] = new List<object>(cut.ToArray());
                shots.Add(s);
            }
            // and back
            width = ow; height = oh;
            await Resize(ow, oh);
        }

        // ---- wave 2 -----------------------------------------------------------
        string W2Tmp { get { var d = Path.Combine(vm.S.Roots.DataRoot, "tmp", "smoke-w2"); Directory.CreateDirectory(d); return d; } }

        // The W2 mod's project and the one open before the W2 steps; the history, share and
        // gate steps open them again.
        string w2Path, otherPath;

        async Task W2Flow()
        {
            Clip.UseFake = true;
#if ZMS_INLINE_STEPS // the first commit's text: the build runs the #else
            string w2Path = null, otherPath = null;
            // Remembers the project that was open before these steps.
#else
            // Remembers the project that was open before these steps; History sets w2Path.
#endif
            otherPath = vm.S.Project?.FilePath;
#if ZMS_INLINE_STEPS // the first commit's text: the build runs the #else
            await Soft("history: drawer, undo and redo, jump", async () =>
            {
            });
            await Soft("history: checkpoints, compare and restore", async () =>
            {
            });
            await Soft("history: undo after a restart", async () =>
            {
            });
            await Soft("history: undo toasts follow the newest step", async () =>
            {
            });
            await Soft("history: steps and points from yesterday", async () =>
            {
            });
            await Soft("switch a change off, on and swap", async () =>
            {
            });
#else
            await Soft("history: drawer, undo and redo, jump", History);
            await Soft("history: checkpoints, compare and restore", Checkpoints);
            await Soft("history: undo after a restart", HistoryAfterRestart);
            await Soft("history: undo toasts follow the newest step", UndoToast);
            await Soft("history: steps and points from yesterday", HistoryYesterday);
            await Soft("switch a change off, on and swap", () => R69_KeepVariant(this, w2Path));
#endif
            string shareFile = Path.Combine(W2Tmp, "W2Mod.zmsmod");
#if ZMS_INLINE_STEPS // the first commit's text: the build runs the #else
            await Soft("share: file and text code without game numbers", async () =>
            {
            });
            await Soft("share: paste a code and create a mod", async () =>
            {
            });
#else
            await Soft("share: file and text code without game numbers", () => ShareExportStep(shareFile));
            await Soft("share: paste a code and create a mod", () => ShareImportStep(shareFile, w2Path));
#endif
            string mixPak = Path.Combine(W2Tmp, "MixMod_P.pak");
#if ZMS_INLINE_STEPS // the first commit's text: the build runs the #else
            await Soft("open a foreign mod: mapped and foreign lines", async () =>
            {
            });
            await Soft("open a mod from the mods folder as a new mod", async () =>
            {
            });
            await Soft("open a mod that has nothing to take over", async () =>
            {
            });
            await Soft("in-game checks in Settings", async () =>
            {
            });
#else
            await Soft("open a foreign mod: mapped and foreign lines", () => ImportGates(mixPak));
            await Soft("open a mod from the mods folder as a new mod", ImportFromModsFolder);
            await Soft("open a mod that has nothing to take over", Scenario_ImportReport);
            await Soft("in-game checks in Settings", () => Gate(w2Path));
#endif
        }

        // a name that is not on any process, so that the check finds nothing
        // without touching a real game
        static readonly string[] NoGame = { "ZmsNoSuchProcess" };

        static readonly string[] HeaderIds = { "NavEditor", "NavMods", "NavSettings",
            "GameChip", "TechToggle", "LangSwitch", "ThemeToggle" };
        sealed class BuildResultMark { public ZoneModStudio.Core.Build.BuildResult Before; }
        // any Cyrillic letter
        static readonly Regex Cyr = new Regex("[Ѐ-ӿ]");
    }
}
