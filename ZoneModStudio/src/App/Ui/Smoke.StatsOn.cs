using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Text;
using ZoneModStudio.Stats;
using Btn = System.Windows.Controls.Button;
using Tb = System.Windows.Controls.TextBox;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        private async Task StatsTurnedOn()
        {
            // Clear every toast this scenario has raised so far.
            vm.ClearToasts();
            await Choose("StatsOn");
            Check(vm.Stats.On && vm.Stats.Store.Id != null &&
                  StatsInfo.Guid4.IsMatch(vm.Stats.Store.Id), "on makes a random install number");

            // The switch is in Settings, and consent explains itself there: not with a reminder pointing
            // back to a screen the person is already on.
            Check(!vm.Toasts.Any(t => t.Id == "stats"), "no toast that points to Settings when the switch is in Settings");
            // The answer is bound to this PC and Windows user, and that binding never goes into the message.
            Check(vm.Stats.Store.Bound == StatsBinding.Of(), "the answer is bound to this PC and Windows user");
            // Captured before the timer fires, so the card and the sheet can later be compared
            // with exactly what went out.
            string before = vm.Stats.Next().Json();
            string line = Need<TextBlock>("StatsLine", null).Text;
            Check(line.StartsWith(Loc.Get("stats.st.on") + " · ", StringComparison.Ordinal) &&
                  line.Contains(Loc.Get("stats.st.waiting").Split('{')[0]), "the card names the first send time: " + line);
            // The first message goes out a few seconds after the answer: until then the card says so, rather than stay silent.
            await Wait(() => statsWorker.Count("/api/beat") > 0, 20000, "the first message from the timer");
            FakeRequest beatReq = statsWorker.LastTo("/api/beat");
            Check(beatReq.Body == before, "exactly the message the app showed was sent: " + beatReq.Body);
            Check(beatReq.Body.IndexOf(vm.Stats.Store.Bound, StringComparison.Ordinal) < 0, "the binding is not in the message");
            Check(beatReq.Origin == null && beatReq.Cookie == null && beatReq.UserAgent == StatsInfo.UserAgent &&
                  beatReq.ContentType == "application/json; charset=utf-8", "contract headers only");
            // Any other host would mean a real send left the machine during the test.
            Check(beatReq.Host == "127.0.0.1" || beatReq.Host == "localhost", "the smoke talks only to the loopback stand-in: " + beatReq.Host);
            Check(vm.Stats.State == "ok" && vm.Stats.Store.LastOkUtc != null, "accepted: " + vm.Stats.State);

            // The timer is switched off while the card is read.
            vm.StatsTimerOn = false;
            await StatsInView();
            line = Need<TextBlock>("StatsLine", null).Text;
            Check(line.StartsWith(Loc.Get("stats.st.on") + " · ", StringComparison.Ordinal) &&
                  line.Contains(Loc.Get("stats.st.next").Split('{')[0]), "the card shows that sending is on and the next time: " + line);
            string lastOk = Need<TextBlock>("StatsLastOk", null).Text;
            // The year check makes sure the shown date includes the year, not just day and time.
            Check(lastOk == Loc.F("stats.lastok", StatsText.Date(vm.Stats.Store.LastOkUtc)) &&
                  lastOk.Contains(DateTime.Now.Year.ToString(CultureInfo.InvariantCulture)), "the date of the last successful send: " + lastOk);
            Check(Need<Btn>("StatsForget", null).IsEnabled, "Delete my data is available now");
            await FullSet("80c-settings-stats-on", true);

            await Click("StatsWhat", null);
            await Wait(() => vm.Dialog is StatsSentVm, 3000, "what is sent");
            StatsSentVm dlg = (StatsSentVm)vm.Dialog;
            // Last and next match only because the timer is off and nothing has been queued since
            // the send.
            Check(dlg.LastJson == before && dlg.NextJson == before && dlg.HasId,
                "the sheet shows the sent message and the next one, the same text");
            // The next message to be sent, shown one field per line with every value whole: flattened
            // again it is exactly the message that was sent.
            string nextJson = Need<Tb>("StatsNextJson", null).Text;
            // Pretty and Flat must round-trip exactly. Seven lines means six fields plus the
            // closing line, and the app version must appear whole rather than split.
            Check(nextJson == StatsBeat.Pretty(before) && StatsBeat.Flat(nextJson) == before &&
                  nextJson.Split('\n').Length == 7 && nextJson.Contains("\"app\":\"" + StudioInfoVersion + "\""),
                "the next message is shown one field per line, each value whole");
            Check(Need<Tb>("StatsLastJson", null).Text == StatsBeat.Pretty(before) &&
                  Find<TextBlock>("StatsPretty", null) != null, "the last message too, with the note about the line breaks");
            Check(dlg.LastWhen.Contains(Loc.Get("stats.result.ok")), "the last message was accepted: " + dlg.LastWhen);
            Check(dlg.Fields.Count == 6 && dlg.Fields[0].Value == vm.Stats.Store.Id, "six explained fields, the first is the install number");
            // The kept-data line appears only when sending is off.
            Check(Find<ContentControl>("StatsSentKept", null) == null, "no kept-data line while sending is on");
            await FullSet("80d-what-is-sent-on", true);
            await SmallCheck("what is sent");
            vm.ClearToasts();

            // The open sheet is laid out at the small window size at scale 1.0 and then 1.5. There
            // is nothing else to do at each size.
            await AtSize(960, 560, 1.0, () => Task.CompletedTask);
            await AtSize(960, 560, 1.5, () => Task.CompletedTask);

            await Click("StatsSentCopy", null);
            await Click("StatsSentClose", null);
        }

        private async Task StatsCountsBuildAndInstall()
        {
            // Without an open, writable mod that has changes, open the first recent one that has some.
            if (vm.S.Project == null || vm.S.Project.Edits.Count == 0 || vm.S.Project.ReadOnly) {
                // Recent projects that fail to load are skipped, as are read-only ones, so that
                // build and install can run.
                foreach (string r in vm.S.RecentProjects()) {
                    try {
                        Core.Edit.Project p = Core.Edit.Project.Load(r);
                        if (p.Edits.Count > 0 && !p.ReadOnly) { vm.OpenProject(r, false); break; }
                    } catch (Exception) { }
                }
                await Idle();
            }
            Check(vm.S.Project != null && vm.S.Project.Edits.Count > 0, "a mod with changes is open");
            // The build counter goes by the command itself, not the toolbar button.
            int builds = vm.Stats.Store.PendingBuild;
            int installs = vm.Stats.Store.PendingInstall;
            await vm.BuildCore(false);
            Check(vm.Stats.Store.PendingBuild == builds + 1, "a build is counted: " + vm.Stats.Store.PendingBuild);
            string mod = vm.S.Project.ModName;
            // An install builds as well, so it counts a build too.
            await vm.InstallCurrentCore(false);
            await Wait(() => !vm.IsBusy, 15000, "the install");
            // Drops any dialog the install left open before the next steps.
            vm.Dialog = null;
            Check(vm.Stats.Store.PendingInstall == installs + 1 &&
                  vm.Stats.Store.PendingBuild == builds + 2,
                "the install and its build are counted: " + vm.Stats.Store.PendingBuild + " / " + vm.Stats.Store.PendingInstall);
            await Task.Run(() => vm.S.MakeInstaller().RegistryEntry(mod));
            vm.Mods?.MarkDirty();
            StatsLater();
            // The timer is off: the send is driven by hand.
            vm.Stats.Poke(); vm.Stats.Tick();
            await Wait(() => statsWorker.Count("/api/beat") >= 2, 10000, "the second message");
            JObject ev = Json.ParseObject(statsWorker.LastTo("/api/beat").Body).Obj("ev");
            // The event counts are the whole pending queue at send time. For example, with 3
            // builds and 1 install already pending, the message carries build 5 and install 2.
            Check(ev.Long("build", 0) == builds + 2 && ev.Long("install", 0) == installs + 1,
                "the events went with it: " + Json.Compact(ev));
            Check(vm.Stats.Store.PendingBuild == 0 && vm.Stats.Store.PendingInstall == 0,
                "and left the queue");
            Check(statsWorker.Builds == builds + 2 && statsWorker.Installs == installs + 1,
                "the stand-in counted them");
            // The ignore-case match also catches the mod name in a different casing.
            Check(statsWorker.LastTo("/api/beat").Body.IndexOf(mod, StringComparison.OrdinalIgnoreCase) < 0,
                "the mod name is not in the message");
        }
    }
}
