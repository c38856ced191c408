/*
 * A UI smoke test that writes a small pak mod to disk, opens it and checks the summary dialog
 * shown before the mod is opened. It checks the change and goal counts, the caution lines for each
 * method, overlaps with an installed mod and a foreign mod, and the count of mods that could not
 * be compared. It then takes screenshots and follows «Next» into the import report, which it
 * cancels. Finally it reopens the mod and closes it to confirm the file's hash is unchanged, then
 * opens it once more from the other-mods path. Each step waits on vm.Dialog and vm.IsBusy, so the
 * order matters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Archive;

namespace ZoneModStudio.App.Ui {
    public sealed partial class Smoke {
        // The summary a mod gets before it is opened: what it changes, which methods it
        // uses and which installed mods it overlaps. Closing it leaves the file untouched.
        public async Task R3WhatModDoes() {
            await GoEditor();
            // Ordinal ordering keeps the archive's entry order the same whatever the current
            // culture.
            var files = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
            // Three records carry {bpatch} and FakeSuit does not; the checks below expect FakeSuit
            // to appear only under its localized display name.
            files["Stalker2/Content/GameLite/GameData/ItemPrototypes/Light.cfg"] = Encoding.UTF8.GetBytes(
                "FakeMedkit : struct.begin {bpatch}\n   Weight = 0.3\nstruct.end\nFakeAmmo545 : struct.begin {bpatch}\n   Weight = 0.005\nstruct.end\nFakeRifle : struct.begin {bpatch}\n   Cost = 15000.0\nstruct.end\nFakeSuit : struct.begin\n   Protection : struct.begin\n      Burn = 30.0\n   struct.end\nstruct.end\n");
            // A patch file aimed at CoreVariables, which the checks expect to produce the
            // singleton caution line.
            files["Stalker2/Content/GameLite/GameData/CoreVariables.cfg_patch_light"] = Encoding.UTF8.GetBytes(
                "DefaultConfig : struct.begin {bpatch}\n   RealToGameTimeCoef = 6\nstruct.end\n");
            string pak = Path.Combine(R3Tmp, "LightLoad_P.pak");
            File.WriteAllBytes(pak, PakWriterV8.Build(files, "../../../"));
            // The hash is taken before any opening, so the close step can prove the bytes never
            // changed.
            string pakHash = Sha(pak);
            vm.OpenModFile(pak);
            // The summary is filled in while the view model is busy, so the wait needs both
            // conditions, up to 15000 ms.
            await Wait(() => vm.Dialog is ModSummaryVm && !vm.IsBusy, 15000, "the summary");
            var s = (ModSummaryVm)vm.Dialog;
            Check(s.S.Changes == 3 && s.S.Goals.Count == 2, "three changes in two goals: " + s.S.Describe());
            // The first line is the things line, compared in lower case using Loc.Culture.
            Check(s.Lines[0].Text.Contains(Loc.Get("goal.weight.title").ToLower(Loc.Culture)), "the things line: " + s.Lines[0].Text);
            string lines = string.Join(" | ", s.Lines.Select(l => l.Text).ToArray());
            // The record line must use the translated name, with no raw ID and no semicolon.
            Check(s.S.Methods.Count >= 2
                  && s.Lines.Any(l => l.Tone == "caution" && l.Text == Loc.F("summary.m.singleton", new object[] { "CoreVariables" }))
                  && s.Lines.Any(l => l.Tone == "caution" && l.Text.Contains("Фейковий комбінезон") && !l.Text.Contains("FakeSuit") && !l.Text.Contains(";")),
                  "one line per method, the game file and the record named first: " + lines);
            Check(s.Lines.Any(l => l.Text.Contains("R3 test") && l.Tone == "caution"), "overlaps your installed mod: " + lines);
            Check(s.S.Overlaps.Any(o => o.Foreign && o.ModName == "SomeoneElse_P.pak" && o.Differs)
                  && s.Lines.Any(l => l.Text.Contains("SomeoneElse") && !l.Text.Contains("_P.pak") && l.Tone == "caution" && l.Sub == Loc.Get("summary.overlap.differs")),
                  "and another mod in the folder with other numbers, named as on the other screens: " + s.S.Describe() + " / " + lines);
            Check(s.OpenLabel == Loc.Get("summary.act.next")
                  && s.Lines.Any(l => l.Text.StartsWith(Before0(Loc.Get("summary.m.replace-struct")), StringComparison.Ordinal)
                                   || l.Text.StartsWith(Before0(Loc.Get("summary.m.replace-record")), StringComparison.Ordinal)),
                  "a block-replacing method says what it means for other mods, and the button is «Next»: " + lines);
            // When some foreign mods were not compared, their count must be shown; when there are
            // none, no such line may appear.
            Check(s.S.ForeignNotCompared > 0
                      ? s.Lines.Any(l => l.Text == Loc.F("summary.notcompared", new object[] { Fmt.Count(s.S.ForeignNotCompared) }))
                      : !s.Lines.Any(l => l.Text.StartsWith(Before0(Loc.Get("summary.notcompared")), StringComparison.Ordinal)),
                  "mods Studio could not compare are counted, never hidden behind «no overlap»: " + s.S.Describe());
            // The things line must count settings and not use the word for in-game items in either
            // language.
            Check(!s.Lines[0].Text.Contains("речі") && !s.Lines[0].Text.Contains("thing"), "the things line counts settings, not in-game things: " + s.Lines[0].Text);
            await FullSet("97-mod-summary", true);
            await Fit("97-mod-summary-uk-dark-960x560", 1d, 960, 560);
            await HcShot("97-mod-summary");
            await SmallCheck("the summary");
            await Click("SummaryOpen", null);
            // «Next» leads into the import report, and cancelling it clears the way to reopen.
            await Wait(() => vm.Dialog is ImportReportVm, 5000, "the import report after the summary");
            await Click("ImportCancel", null);
            vm.OpenModFile(pak);
            await Wait(() => vm.Dialog is ModSummaryVm && !vm.IsBusy, 15000, "the summary again");
            await Click("SummaryClose", null);
            // Closing must leave no dialog open and the same hash as before.
            Check(vm.Dialog == null && Sha(pak) == pakHash, "close leaves nothing and the file is untouched");
            // From this path the button must still read «Next».
            vm.OpenOtherMod(pak);
            await Wait(() => vm.Dialog is ModSummaryVm && !vm.IsBusy, 15000, "the summary from «Other mods»");
            Check(((ModSummaryVm)vm.Dialog).OpenLabel == Loc.Get("summary.act.next"),
                  "opened from the other mods list, the summary's button is «Next», not a second «Open as a new mod»");
            await Click("SummaryClose", null);
        }
    }
}
