/*
 * Two smoke steps drive the import report through the real window. The first builds a small pak in
 * memory from config records, a nested trade patch and a binary asset, and opens it through the
 * view model. It then checks how the report sorts those into taken-over edits, values already as
 * in the game, and foreign kinds, creates the mod, and proves by hash that the source pak was not
 * changed. The second opens another author's pak from the mods folder, checks the note about the
 * original, and cancels. Both wait until the dialog exists and IsBusy has cleared before reading
 * anything from it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Archive;

namespace ZoneModStudio.App.Ui;

/// <summary>
/// Boots the real window without starting the game. It visits the
/// root sections of Setup start screen, shows scans under way, confirms both monitors,
/// checks the panel in both, and shots every page, the scans, the modal windows, the
/// check's three outcomes, the stop pressed mid-scan, and both monitors. Each shot is
/// cut from that window's own frame, so the window's look is the window alone, and the
/// desktop's tells who is in front. ZMS_SMOKE points at one folder, or at empty ones.
/// </summary>
public sealed partial class Smoke
{
    private async System.Threading.Tasks.Task ImportGates(string mixPak)
    {
        // Ordinal ordering keeps the entry order independent of the current culture.
        var files = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
        // Mixes bpatch records, a refkey record and a plain struct so the report has edits, an
        // unchanged value and several foreign kinds to sort.
        files["Stalker2/Content/GameLite/GameData/ItemPrototypes/MixMod.cfg"] = Encoding.UTF8.GetBytes(
            "FakeMedkit : struct.begin {bpatch}\n   Weight = 0.25\n   Cost = 189.0\n   NewField = 5\nstruct.end\n"
            + "FakeRifle : struct.begin {bpatch}\n   Cost = abc\n   Weight = 2.0f\nstruct.end\n"
            + "MixNewThing : struct.begin {refkey=FakeMedkit}\n   SID = MixNewThing\n   Weight = 1.0\nstruct.end\n"
            + "FakeNote : struct.begin\n   SID = FakeNote\n   Weight = 0.5\nstruct.end\n");
        // A patch into a nested struct; the panel check below confirms that TradeGenerators never
        // reaches the mod's files.
        files["Stalker2/Content/GameLite/GameData/TradePrototypes/MixTrade.cfg"] = Encoding.UTF8.GetBytes(
            "Trader_FakeVillage_TradePrototype : struct.begin {bpatch}\n   TradeGenerators : struct.begin\n"
            + "      [0] : struct.begin\n         BuyModifier = 0.9\n      struct.end\n   struct.end\nstruct.end\n");
        // A non-config entry, for the "asset" foreign kind.
        files["Stalker2/Content/MixMod/Mesh.uasset"] = new byte[] { 1, 2, 3 };
        File.WriteAllBytes(mixPak, PakWriterV8.Build(files, "../../../"));
        // The hash is taken before the import so the later comparison shows the file was read and
        // never rewritten.
        var sha1 = Sha(mixPak);
        vm.OpenModFile(mixPak);
        // The report may already be set while work is still running, so the wait also requires
        // IsBusy to be false before any counts are read.
        await Wait(() => vm.Dialog is ImportReportVm && !vm.IsBusy, 15000, "import report");
        var r = (ImportReportVm)vm.Dialog!;
        Check(r.R.Edits.Count == 2 && r.R.AsInGame.Count == 1,
            "two changes taken over and one already as in the game: " + r.R.Edits.Count + " / " + r.R.AsInGame.Count);
        Check(r.R.Foreign.Any(f => f.Kind == "add-field") && r.R.Foreign.Any(f => f.Kind == "bad-value")
            && r.R.Foreign.Any(f => f.Kind == "new-record") && r.R.Foreign.Any(f => f.Kind == "replace-record")
            && r.R.Foreign.Any(f => f.Kind == "replace-struct") && r.R.Foreign.Any(f => f.Kind == "asset"),
            "foreign kinds: " + string.Join(", ", r.R.Foreign.Select(f => f.Kind).Distinct().ToArray()));
        // The mod name gets a "_copy" suffix, and the source line starts with the file name but
        // leaves out the pak version outside technical mode.
        Check(r.ModName == "MixMod_copy" && r.Source.StartsWith("MixMod_P.pak", StringComparison.Ordinal)
                && !r.Source.Contains("pak v8"),
            "name and source line, the pak version only in technical mode: " + r.ModName + " · " + r.Source);
        Check(r.HasForeignNote && r.HasAuthorNote && !r.HasOriginalNote, "notes: foreign changes and the author's permission");
        // ShowOff false means no empty tab is offered.
        Check(r.Title == Loc.Get("imp.title") && r.TabNote == Loc.Get("imp.tabnote.in") && !r.ShowOff,
            "the title, a note for the tab, and no empty tab");
        await ShotLight("56-import-report");
        await EnShot("56-import-report");
        await Fit("56-import-report-uk-dark-960x560", 1.0, 960, 560);
        await Fit("56-import-report-uk-dark-150pct", 1.5, 1280, 720);
        // Each tab switch rebinds the report's lists, so the counts are checked after Choose
        // returns.
        await Choose("ImportTabOut");
        Check(r.Foreign.Count >= 5, "not-imported groups: " + r.Foreign.Count);
        await ShotLight("56b-import-foreign");
        await Choose("ImportTabSame");
        Check(r.Rows.Count == 1, "already as in the game: " + r.Rows.Count);
        await Choose("ImportTabIn");
        await Click("ImportCreate");
        // Creating closes the dialog and makes the imported mod the open project; both must be
        // true before the project is read.
        await Wait(() => vm.Dialog == null && vm.S.Project != null && vm.S.Project.ModName == "MixMod_copy",
            5000, "the imported mod");
        Check(vm.S.Project!.EditCount == 2 && vm.S.Project.Imported.Arr("foreign").Count > 0,
            "the mod holds the changes and keeps the foreign lines read-only");
        Check(Sha(mixPak) == sha1, "the source pak is untouched");
        await Click("WhatButton");
        await Wait(() => vm.Dialog is ProjectPanelVm, 3000, "project panel");
        var panel = (ProjectPanelVm)vm.Dialog!;
        Check(panel.HasForeign && panel.Foreign.Count > 0, "W7 lists what was not taken over");
        // The expander is opened in code so that the foreign list is visible in the next shot;
        // Idle lets the layout settle first.
        Need<Expander>("WhatForeign").IsExpanded = true;
        await Idle();
        Check(!panel.FilesText.Contains("NewField") && !panel.FilesText.Contains("MixNewThing")
            && !panel.FilesText.Contains("TradeGenerators"), "foreign lines are never written into the mod");
        await ShotLight("56c-w7-foreign");
        await Click("WhatClose");
    }

    /// <summary>The import list opens from the mods folder and cancels without touching a thing.</summary>
    private async System.Threading.Tasks.Task ImportFromModsFolder()
    {
        // A mod written by someone else sits in the mods folder next to ours.
        var other = Path.Combine(ModsDir, "SomeoneElse_P.pak");
        var sha1 = Sha(other);
        await GoMods();
        // The others section must be open, or no OtherOpen button exists for Click to find.
        vm.Mods.OthersOpen = true;
        await Idle();
        // Only the button whose row name matches, ignoring case, is pressed.
        await Click("OtherOpen", b =>
            b.DataContext is OtherRowVm o && string.Equals(o.Name, "SomeoneElse_P", StringComparison.OrdinalIgnoreCase));
        await Wait(() => vm.Dialog is ImportReportVm && !vm.IsBusy, 15000, "import report from the mods folder");
        var r = (ImportReportVm)vm.Dialog!;
        // The one change may land either as an edit or as disabled, so the two counts are summed.
        Check(r.HasOriginalNote && r.R.Edits.Count + r.R.Disabled.Count == 1,
            "the original stays in the mods folder note and one change");
        Check(r.OriginalNote == Loc.F("imp.note.original", r.R.SourceName) && !r.HasForeignNote,
            "one note about the original: " + r.OriginalNote);
        await ShotLight("56d-import-from-mods");
        await Fit("56d-import-from-mods-uk-dark-960x560", 1.0, 960, 560);
        await Fit("56d-import-from-mods-uk-dark-150pct", 1.5, 1280, 720);
        await Click("ImportCancel");
        // Cancelling must clear the dialog and leave the file's hash as it was.
        Check(Sha(other) == sha1 && vm.Dialog == null, "the mod in the mods folder is untouched");
        await GoEditor();
    }
}
