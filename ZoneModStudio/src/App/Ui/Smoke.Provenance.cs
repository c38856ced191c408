/*
 * Runs an end-to-end scenario for the provenance dialog on one installed item field. It installs a
 * weight through the editor, then rewrites the game's report and session data between openings of
 * the dialog to reach each verdict in turn. Each state re-fetches the dialog, and vm.Dialog is set
 * to null before the next opening so the following state gets a fresh dialog. Screenshots are
 * taken at each state, and a stray file placed in the mods folder is removed in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ZoneModStudio.App.Vm;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        // «Where did this come from»: opened on an installed field and answered by the game's
        // report — the mod that actually won, our own mod beneath it, and every shortcoming:
        // a game with no report at all, a mod newer than the report, a report out of date,
        // and a file in the mods folder that is not checked.
        public async Task CheckProvenance()
        {
            await OpenRecord("base:ItemPrototypes:FakeMedkit");
            // Installs 0,5 as our mod's weight so the later checks can find that value on the
            // dimmed "mine" line.
            await SetField("item.weight", "0,5", null, "InheritOnly");
            await Click("InstallButton");
            // The install runs in the background, so the dialog must both exist and be no longer
            // busy before its OK button is clicked.
            await Wait(() => vm.Dialog is InstalledVm && !vm.IsBusy, 20000, "installed");
            await Click("InstalledOk");

            ClearReport();
            // The other mod is listed both before and after ours, and the checks below expect it,
            // not ours, to be tagged as the winner.
            WriteReport("SomeoneElse_P.pak", "R4Mod_P.pak", "SomeoneElse_P.pak");
            await OpenRecord("base:ItemPrototypes:FakeMedkit");
            var prov = await OpenProv("item.weight");
            Check(prov.Lines.Any(l => l.Kind == "foreignLeaf" && l.Text.Contains("SomeoneElse") && l.Value.Contains("9"))
                  && prov.Lines.Any(l => l.Kind == "mine" && l.Text.Contains("R4 test") && l.Value.Contains("0,5")),
                "the other mod and yours: " + string.Join(" | ", prov.Lines.Select(l => l.Text + " " + l.Value).ToArray()));
            Check(prov.VerdictKind == "v.report" && prov.Verdict.Contains("9") && prov.Verdict.Contains("найімовірніше")
                  && prov.VerdictTone == "caution",
                "the game's report decides, hedged: " + prov.Verdict);
            Check(!prov.Verdict.Contains("_P.pak") && !prov.Lines.Any(l => l.Text.Contains("_P.pak")), "no file names with technical names off");
            var head = prov.Lines.FirstOrDefault(l => l.IsHead);
            Check(head != null && head.Text == Loc.Get("prov.order.report"), "the mods sit under one sub-head: " + (head == null ? "-" : head.Text));
            Check(prov.Lines.Any(l => l.Win && l.Kind == "foreignLeaf")
                  && prov.Lines.Where(l => l.Kind == "mine").All(l => l.Dim && !l.Win && l.Number == null),
                "the applied mod is tagged, the other one dimmed, no step numbers on mods");
            Check(prov.Lines.Any(l => l.Kind == "foreignLeaf" && l.Text.Contains("«SomeoneElse»")), "a foreign mod name is quoted");
            await ShotLight("100b-prov-mods");
            await EnShotRaw("100b-prov-mods");

            // Repeats the same dialog in a fixed 960x560 window and at double scale.
            await Fit("100b-prov-mods-uk-dark-960x560", 1.0, 960, 560);
            await Scaled("100b-prov-mods-uk-dark-200pct", 2.0, 1280, 800);
            // Removing the report and closing the dialog sets up the no-report case, where nothing
            // may be tagged.
            ClearReport();
            vm.Dialog = null;

            prov = await OpenProv("item.weight");
            Check(prov.VerdictKind == "v.unknown" && prov.HasReportLink, "no report: unknown");
            Check(prov.Lines.Any(l => l.IsHead && l.Text == Loc.Get("prov.order.unknown")) && !prov.Lines.Any(l => l.Win),
                "without a report the order is said to be unknown and nothing is tagged");
            await Shot("100c-prov-unknown-uk-dark");
            vm.Dialog = null;
            // The report is dated thirty minutes back, earlier than the install above, so the
            // installed mod counts as newer than the report.
            WriteReportAt(DateTime.UtcNow.AddMinutes(-30), "SomeoneElse_P.pak", "R4Mod_P.pak", "SomeoneElse_P.pak");
            prov = await OpenProv("item.weight");
            Check(prov.VerdictKind == "v.newer" && prov.HasReportLink && !prov.Lines.Any(l => l.Win),
                "a mod newer than the game's last report: the report does not decide: " + prov.VerdictKind + " " + prov.Verdict);
            await Shot("100f-prov-newer-uk-dark");

            ClearReport();
            vm.Dialog = null;
            WriteReport("SomeoneElse_P.pak", "R4Mod_P.pak", "SomeoneElse_P.pak");
            // A session dated two minutes ahead, later than the report, marks the report as out of
            // date and gives the stale verdict.
            WriteSession(DateTime.UtcNow.AddMinutes(2), true, "R4Mod_P.pak", "SomeoneElse_P.pak");
            prov = await OpenProv("item.weight");
            Check(prov.VerdictKind == "v.stale", "an old report: " + prov.VerdictKind);
            await Shot("100d-prov-stale-uk-dark");

            vm.Dialog = null;
            ClearReport();
            string lost = Path.Combine(ModsDir, "Lost_P.utoc");
            // A one-byte .utoc with no matching .pak must be reported as unchecked; the finally
            // block deletes it even if a check fails.
            File.WriteAllBytes(lost, new byte[] { 1 });
            try
            {
                prov = await OpenProv("item.weight");
                Check(prov.HasUnchecked && prov.UncheckedText.Contains("Lost") && prov.UncheckedTip.Contains(Loc.Get("prov.why.iostore")),
                    "a .utoc without a .pak is not checked: " + prov.UncheckedText);
                await Shot("100e-prov-unchecked-uk-dark");

                // Opening a foreign mod's line closes the dialog and goes to My mods with the
                // other-mods section open.
                prov.Lines.First(l => l.Kind == "foreignLeaf").OpenCmd.Execute(null);
                await Wait(() => vm.Page is ModsVm s && !s.Loading && s.OthersOpen && vm.Dialog == null,
                    10000, "My mods at «Other mods»");
            }
            finally { File.Delete(lost); }
            await GoEditor();
        }
    }
}
