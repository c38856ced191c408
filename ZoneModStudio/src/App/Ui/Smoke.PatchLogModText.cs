/*
 * Drives the app's view models through two UI scenarios and checks what they show. Result builds a
 * build manifest from hand-made rows and parses a list of game log lines. It matches the two by
 * session time, opens the patch-log dialog on the result, and checks its rows, copied report and
 * empty state. ModText opens the project panel's mod text, breaks it and fixes it, applies a
 * change, links the text to a file, and then rewrites that file from outside. Both methods share
 * the `vm` view model. ModText's steps build on each other: the saved text, the applied edit and
 * the file link all carry forward to later steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using Microsoft.Win32;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Check;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Ui {
    public sealed partial class Smoke {
        // Puts together the build manifest, reads the game log and checks how the dialog shows the rows.
        async Task Result() {
            // The rows object holds the input for BuildManifest.From: a mod name, one file entry
            // tied to a pack and bin, and a list of edits.
            var rows = new JObject();
            rows["modName"] = "R2Mod";
            var files = new List<object>();
            var f = new JObject();
            f["path"] = @"Stalker2/Content/GameLite/GameData/ItemPrototypes/ZMS_r2mod_items.cfg";
            f["pack"] = "BaseGame";
            f["bin"] = "ItemPrototypes.cfg.bin";
            files.Add(f);
            rows["files"] = files;
            var edits = new List<object>();
            // Each entry is root, field, written value and field id. The log lines below name only
            // three of these five roots: FakeMedkit, FakeRifle and FakeNote.
            foreach (var e in new[] {
                new[] { "FakeMedkit", "Weight", "0.75", "item.weight" },
                new[] { "FakeRifle", "Cost", "12000.0", "item.cost" },
                new[] { "FakeNote", "Weight", "1.4", "item.weight" },
                new[] { "FakeSuit", "Cost", "50000.0", "item.cost" },
                new[] { "FakeAmmo545", "Weight", "0.02", "item.weight" }
            }) {
                var o = new JObject();
                o["edit"] = "x";
                o["pack"] = "BaseGame";
                o["bin"] = "ItemPrototypes.cfg.bin";
                o["root"] = e[0];
                // The field path is a list of segments, and each edit here has a single segment.
                o["path"] = new List<object> { e[1] };
                o["written"] = e[2];
                o["fieldId"] = e[3];
                edits.Add(o);
            }
            rows["edits"] = edits;
            // The manifest time is 30 minutes ago, and the session below starts 5 minutes ago, so
            // the build comes before the session it is matched against.
            var manifest = BuildManifest.From(rows, "Третій раунд", DateTime.UtcNow.AddMinutes(-30));

            // the mod's patch, then a foreign patch that overwrites one of the nodes
            var lines = new List<string> {
                "[2026.10.04-14.26.31:000][  0]LogParserNodePatching: Verbose: Applying cfg file '../../../Stalker2/Content/GameLite/GameData/ItemPrototypes/ZMS_r2mod_items.cfg' as patch to 'ItemPrototypes'",
                "[2026.10.04-14.26.31:001][  0]LogParserNodePatching: Verbose: Replacing node 'FakeMedkit --> Weight': '0.1' to '0.75'",
                "[2026.10.04-14.26.31:002][  0]LogParserNodePatching: Verbose: Replacing node 'FakeRifle --> Cost': '10000.0' to '12000.0'",
                "[2026.10.04-14.26.31:003][  0]LogParserNodePatching: Verbose: Adding node 'FakeNote --> Weight' = '1.4'",
                "[2026.10.04-14.26.31:004][  0]LogParserNodePatching: Verbose: Applying cfg file '../../../Stalker2/Content/GameLite/GameData/ItemPrototypes/Other.cfg' as patch to 'ItemPrototypes'",
                "[2026.10.04-14.26.31:005][  0]LogParserNodePatching: Verbose: Replacing node 'FakeRifle --> Cost': '12000.0' to '6100.0'",
                "[2026.10.04-14.26.31:006][  0]LogParserNodePatching: Warning: Patch conflict on node 'FakeRifle --> Cost': patch 'Other.cfg' is replacing a previously modified node"
            };

            var log = PatchLog.Parse(lines);
            var dlg = new PatchLogView {
                Log = log,
                SessionUtc = DateTime.UtcNow.AddMinutes(-5)
            };
            // Proofs come from matching the parsed log against the manifest list, using the
            // session start set on the dialog.
            dlg.Proofs = PatchLog.Match(log, new List<BuildManifest> { manifest }, dlg.SessionUtc);

            vm.Dialog = new PatchLogVm(vm, null, dlg);
            // Idle lets the dialog bind before its rows are read.
            await Idle();
            var m = (PatchLogVm)vm.Dialog;
            // Rows must show the display name, not the root id such as FakeMedkit.
            Check(m.Rows.Any(r => r.Name.StartsWith("Фейкова аптечка")), "rows use the game names: " + string.Join(", ", m.Rows.Select(r => r.Name).ToArray()));
            // According to its message, this check expects four kinds of row: replaced
            // (FakeMedkit), added (FakeNote), overridden by Other.cfg (FakeRifle), and read but
            // not replaced.
            Check(m.HasRows && m.Rows.Any(r => r.Kind == StatusKind.Yes) && m.Rows.Any(r => r.Kind == StatusKind.Mine) && m.Rows.Any(r => r.Kind == StatusKind.Caution) && m.Rows.Any(r => r.Kind == StatusKind.NotYet), "replaced, added, overridden and read-not-replaced rows: " + string.Join(", ", m.Rows.Select(r => StatusKinds.Id(r.Kind)).ToArray()));
            // The null-conditional call skips scrolling if the section is absent; otherwise the
            // proof section is brought into view before the screenshot.
            Find<FrameworkElement>("ProofSection")?.BringIntoView();
            await Idle();
            await FullSet("74b-patchlog-results");

            // a copy of the finished report — without old values
            var txt = m.ResultText();
            // The report writes decimals with a comma, so 0.75 appears as "0,75". The old values
            // 0.1 and 10000.0 must not appear in it.
            Check(!txt.Contains("0,1") && !txt.Contains("10000") && txt.Contains("0,75"), "the copied report has no old values: " + txt);
            // A log marked as not found, with state "missing", should give the NoData state kind.
            vm.Dialog = new PatchLogVm(vm, null, new PatchLogView { Log = new PatchLogResult { LogFound = false, State = "missing" } }); // empty state
            await Idle();
            Check(((PatchLogVm)vm.Dialog).StateKind == StatusKind.NoData, "no log is no data");
            await ShotLight("74c-patchlog-nodata");
            // Clearing the dialog leaves no dialog open for whatever runs next.
            vm.Dialog = null;
        }

        // The mod's text view: line errors, applying changes, and outside changes to the linked file.
        public async Task ModText() {
            // r2Path must already be set before this runs.
            Check(r2Path != null, "the R2 mod exists");

            await GoEditor();
            await Click("WhatButton");
            await Wait(() => vm.Dialog is ProjectPanelVm, 3000, "what will be written");
            await Choose("WhatTabModText");
            var p = (ProjectPanelVm)vm.Dialog;
            // Wait polls this condition with a limit of 3000, failing with the given message if
            // the limit passes.
            await Wait(() => p.ModText != null && p.ModText.Text.Length > 0, 3000, "mod text");
            var mt = p.ModText;
            Check(mt.Text.StartsWith("# zms-text 1") && mt.Text.Contains("Фейкова гвинтівка"), "the text has the header and names");
            // The text carries only the mod's values, not the vanilla values 0.42 and 23.
            Check(!mt.Text.Contains("0.42") && !mt.Text.Contains("23"), "no vanilla numbers in the text");

            await FullSet("76-modtext", false);
            await Fit("76-modtext-uk-dark-960x560", 1, 960, 560);
            await SmallCheck("what will be written");

            Check(mt.SummaryKind == StatusKind.Yes, "a text equal to the mod shows a positive mark");

            // a line with a wrong field name and a line with a space in a number
            var saved = mt.Text;
            // One line has a misspelled field name and the other writes 1400 with a space. The
            // errors are expected in that same order.
            mt.Text = saved + "\r\nФейкова аптечка · вагга = 1,4\r\nФейкова аптечка · вага = 1 400\r\n";
            // The text is reparsed explicitly after it is set, before the errors are read.
            mt.Reparse();
            await Idle();
            Check(mt.HasErrors && mt.Errors.Count == 2 && mt.Errors[0].Contains("вагга") && mt.Errors[1].Contains("пробіл"),
                "two errors with line numbers, the second asks to remove the spaces: " + string.Join(" | ", mt.Errors.ToArray()));
            Check(!mt.CanApply, "nothing is applied with errors");
            await ShotLight("76b-modtext-errors");

            // A single valid line with a comma decimal replaces the two broken ones.
            mt.Text = saved + "\r\nФейкова аптечка · вага = 0,5\r\n";
            mt.Reparse();
            await Idle();
            // The edit count is taken first so the check can require exactly one new edit.
            var before = vm.S.Project.Edits.Count;
            await Click("ModTextApply");
            Check(vm.S.Project.Edits.Count == before + 1, "one change added from the text");

            // linking the text to a file
            var tf = Path.Combine(R2Tmp, "R2Mod.zms.txt");
            // SaveTo writes the file and links it; the link path is compared as a full path.
            mt.SaveTo(tf);
            Check(File.Exists(tf) && vm.TextLinkPath == Path.GetFullPath(tf), "the text is linked to a file");

            // an outside change to the file with an error shows the banner; a clean change is applied and removes it
            await Click("WhatCloseX");
            var mine = File.ReadAllText(tf);
            // The file is written as UTF-8 without a BOM. The field name "ваг" is invalid, so the
            // banner is expected.
            File.WriteAllText(tf, mine.Replace("Фейкова аптечка · вага = 0,5", "Фейкова аптечка · ваг = 0,7"), new UTF8Encoding(false));
            // The view model is told about the change directly.
            vm.TextFileChanged();
            await Idle();
            Check(vm.Banners.Any(x => x.Id == "modtextchanged"), "the external change shows a banner");
            await ShotLight("76c-modtext-banner");

            // This rewrite starts again from the linked file's content, this time with a valid
            // line and the value 0,6.
            File.WriteAllText(tf, mine.Replace("Фейкова аптечка · вага = 0,5", "Фейкова аптечка · вага = 0,6"), new UTF8Encoding(false));
            vm.TextFileChanged();
            await Idle();
            // The value entered as 0,6 is stored as "0.6", with a dot.
            Check(vm.S.Project.Edits.Any(e => e.Root == "FakeMedkit" && e.Value == "0.6"), "a clean change in the file is applied");
            Check(!vm.Banners.Any(x => x.Id == "modtextchanged"), "the banner is gone");
            // Unlinking removes the file link set above.
            vm.TextUnlink();
        }
    }
}
