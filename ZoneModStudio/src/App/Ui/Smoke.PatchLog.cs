/*
 * Smoke steps for the patch log sheet. The first opens the sheet from the settings page, copies
 * the logging snippet and checks the state mark's layout and screenshots. The second skips the
 * settings route: it builds a build manifest and a parsed log in memory, hands them to a new
 * PatchLogVm, and checks row names, row kinds and the copied report. It then shows the no-log
 * state. Both steps work through the shared vm, and each one reads vm.Dialog only after an Idle or
 * Wait has let the UI settle.
 */
using System;
using System.Collections.Generic;
using System.IO.Packaging;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Check;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        // --- Patch log -------------------------------------------------------------------------

        private async Task PatchLogSheetDebugOnly()
        {
            // Open it from the settings page.
            await Choose("NavSettings");
            await Wait(() => vm.Page is SettingsVm, 3000, "settings");
            await Click("PrefPatchLog");
            // The sheet reads its data in the background, so the copy button is pressed only after
            // the dialog exists and Busy has cleared.
            await Wait(() => vm.Dialog is PatchLogVm v && !v.Busy, 10000, "patch log sheet read in the background");
            await Click("PatchLogCopy");
            // The comparison is exact, so a change of line ending from CRLF or a missing final
            // newline fails it.
            Check(Clip.Fake == "[GSC.Log.Shipping]\r\nLogParserNodePatching=Verbose\r\n",
                "the copied text is exactly the two lines");
            Check(((PatchLogVm)vm.Dialog).BlockCopied == Loc.Get("plog.copied"), "the confirmation is next to the copy button");
            // The state on its own: a mark at the size of its text, on the first line.
            var state = Find<FrameworkElement>("PatchLogState")!;
            var mark = state == null ? null : All<StatusMark>(state).FirstOrDefault();
            var label = Find<TextBlock>("PatchLogStateText")!;
            // The mark must be top-aligned, its top within 1 unit of the label's top, and its
            // height within 1 of the label's LineHeight. For example, a LineHeight of 20 with a
            // mark 19.5 high passes. If either element is missing, this check fails instead of
            // throwing.
            Check(mark != null && label != null && mark.VerticalAlignment == System.Windows.VerticalAlignment.Top
                && Math.Abs(mark.TranslatePoint(new Point(0, 0), label).Y) < 1
                && Math.Abs(mark.ActualHeight - label.LineHeight) < 1,
                "the state mark sits on the first text line");
            await SmallCheck("the patch log sheet");
            await FullSet("74-patchlog");
            // The same sheet is captured again at 1.5 scale in a 1280 by 720 window.
            await Fit("74-patchlog-uk-dark-150pct", 1.5, 1280, 720);
            await Click("PatchLogClose");
        }

        // Proof for a session mod: a captured log with the mod's own setting file and
        // another one applied after it, matched against the mod's build manifest.
        private async Task PatchLogProof()
        {
            // The log lines below reference these paths behind a "../../../" prefix.
            const string cfgA = "Stalker2/Content/GameLite/GameData/ItemPrototypes/ZMS_r2mod_items.cfg";
            const string cfgB = "Stalker2/Content/GameLite/GameData/ItemPrototypes/Other.cfg";
            // An r2mod mod with its file and edits.
            var buildJson = new JObject();
            buildJson["modName"] = "R2Mod";
            var files = new List<object>();
            var fileA = new JObject();
            fileA["path"] = "Stalker2/Content/GameLite/GameData/ItemPrototypes/ZMS_r2mod_items.cfg";
            fileA["pack"] = "BaseGame";
            fileA["bin"] = "ItemPrototypes.cfg.bin";
            files.Add(fileA);
            buildJson["files"] = files;
            var edits = new List<object>();
            // Each entry gives root, field path, written value and field id. The log touches only
            // the first three roots, so FakeSuit and FakeAmmo545 have no node line of their own.
            foreach (var e in new[]
            {
                new[] { "FakeMedkit", "Weight", "0.75", "item.weight" },
                new[] { "FakeRifle", "Cost", "12000.0", "item.cost" },
                new[] { "FakeNote", "Weight", "1.4", "item.weight" },
                new[] { "FakeSuit", "Cost", "50000.0", "item.cost" },
                new[] { "FakeAmmo545", "Weight", "0.02", "item.weight" }
            })
            {
                var row = new JObject();
                row["edit"] = "x";
                row["pack"] = "BaseGame";
                row["bin"] = "ItemPrototypes.cfg.bin";
                row["root"] = e[0];
                row["path"] = new List<object> { e[1] };
                row["written"] = e[2];
                row["fieldId"] = e[3];
                edits.Add(row);
            }
            buildJson["edits"] = edits;
            var manifest = BuildManifest.From(buildJson, "Третій раунд",
                System.DateTime.UtcNow.AddMinutes(-30));
            // Read in order, these lines give a replace for the medkit, a replace for the rifle,
            // and an add for the note. Then Other.cfg replaces the rifle cost again, from 12000.0
            // to 6100.0, and raises a conflict warning on that node.
            var log = PatchLog.Parse(new List<string>
            {
                "[2026.10.04-14.26.31:000][  0]LogParserNodePatching: Verbose: Applying cfg file '../../../" + cfgA + "' as patch to 'ItemPrototypes'",
                "[2026.10.04-14.26.31:001][  0]LogParserNodePatching: Verbose: Replacing node 'FakeMedkit --> Weight': '0.1' to '0.75'",
                "[2026.10.04-14.26.31:002][  0]LogParserNodePatching: Verbose: Replacing node 'FakeRifle --> Cost': '10000.0' to '12000.0'",
                "[2026.10.04-14.26.31:003][  0]LogParserNodePatching: Verbose: Adding node 'FakeNote --> Weight' = '1.4'",
                // The setting the mod does not carry, running beside it. It replaces the
                // rifle cost the mod's own setting had already replaced.
                "[2026.10.04-14.26.31:004][  0]LogParserNodePatching: Verbose: Applying cfg file '../../../" + cfgB + "' as patch to 'ItemPrototypes'",
                "[2026.10.04-14.26.31:005][  0]LogParserNodePatching: Verbose: Replacing node 'FakeRifle --> Cost': '12000.0' to '6100.0'",
                "[2026.10.04-14.26.31:006][  0]LogParserNodePatching: Warning: Patch conflict on node 'FakeRifle --> Cost': patch 'Other.cfg' is replacing a previously modified node",
            });
            var view = new PatchLogView { Log = log, SessionUtc = DateTime.UtcNow.AddMinutes(-5) };
            view.Proofs = PatchLog.Match(log, new List<BuildManifest> { manifest }, view.SessionUtc);
            // Idle must run before Rows is read, so that the new dialog is in place.
            vm.Dialog = new PatchLogVm(vm, null, view);
            await Idle();
            var pl = (PatchLogVm)vm.Dialog!;
            // If this fails, the message lists every row name to show what was produced.
            Check(pl.Rows.Any(r => r.Name.StartsWith("Фейкова аптечка")),
                "rows use the game names: " + string.Join(", ", pl.Rows.Select(r => r.Name).ToArray()));
            // The four kinds follow the order in the message: replaced, added, overridden, and
            // read but not replaced.
            Check(pl.HasRows && pl.Rows.Any(r => r.Kind == ZoneModStudio.Core.Present.StatusKind.Yes)
                && pl.Rows.Any(r => r.Kind == ZoneModStudio.Core.Present.StatusKind.Mine)
                && pl.Rows.Any(r => r.Kind == ZoneModStudio.Core.Present.StatusKind.Caution)
                && pl.Rows.Any(r => r.Kind == ZoneModStudio.Core.Present.StatusKind.NotYet),
                "replaced, added, overridden and read-not-replaced rows: " + string.Join(", ", pl.Rows.Select(r => ZoneModStudio.Core.Present.StatusKinds.Id(r.Kind)).ToArray()));
            Find<FrameworkElement>("ProofSection")?.BringIntoView();
            await Idle();
            await FullSet("74b-patchlog-results");
            var copied = pl.ResultText();
            // The report must show the new medkit weight with a comma decimal, and neither the old
            // medkit weight nor the old rifle cost.
            Check(!copied.Contains("0,1") && !copied.Contains("10000") && copied.Contains("0,75"), "the copied report has no old values: " + copied);
            // No log: the sheet says so.
            vm.Dialog = new PatchLogVm(vm, null, new PatchLogView { Log = new PatchLogResult { LogFound = false, State = "missing" } });
            await Idle();
            Check(((PatchLogVm)vm.Dialog).StateKind == ZoneModStudio.Core.Present.StatusKind.NoData, "no log is no data");
            await ShotLight("74c-patchlog-nodata", false);
            // The dialog is cleared so that later steps start without it.
            vm.Dialog = null;
        }
    }
}
