using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Archive;

namespace ZoneModStudio.App.Ui;

public sealed partial class Smoke
{
    public async Task RunImport()
    {
        // A file that is a mod offers the graft read-only; nothing is created before the page asks
        var mixPak = Path.Combine(W2Tmp, "MixMod_P.pak");
        // ordinal sorting hands the entries to the writer in path order, whatever order they are
        // added in.
        var w = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
        w["Stalker2/Content/GameLite/GameData/ItemPrototypes/MixMod.cfg"] = Encoding.UTF8.GetBytes(
            "FakeMedkit : struct.begin {bpatch}\n" +
            "   Weight = 0.25\n" +                      // the same value as in the schema default
            "   Cost = 189.0\n" +                       // a real change
            "   NewField = 5\n" +                       // not in the schema: not in the mod
            "struct.end\n" +
            "FakeRifle : struct.begin {bpatch}\n" +
            "   Cost = abc\n" +                         // a broken number
            "   Weight = 2.0f\n" +
            "struct.end\n" +
            "MixNewThing : struct.begin {refkey=FakeMedkit}\n" +   // not in the schema: replace-record
            "   SID = MixNewThing\n" +
            "   Weight = 1.0\n" +
            "struct.end\n" +
            "FakeNote : struct.begin\n" +                          // not in the schema: new-record
            "   SID = FakeNote\n" +
            "   Weight = 0.5\n" +
            "struct.end\n");
        w["Stalker2/Content/GameLite/GameData/TradePrototypes/MixTrade.cfg"] = Encoding.UTF8.GetBytes(
            "Trader_FakeVillage_TradePrototype : struct.begin {bpatch}\n" +
            "   TradeGenerators : struct.begin\n" +    // a whole structure: can not be seen in a file alone
            "      [0] : struct.begin\n" +
            "         BuyModifier = 0.9\n" +
            "      struct.end\n" +
            "   struct.end\n" +
            "struct.end\n");
        // a mod file outside the schema: says it exists, imports no content from it
        w["Stalker2/Content/MixMod/Mesh.uasset"] = new byte[] { 1, 2, 3 };
        File.WriteAllBytes(mixPak, PakWriterV8.Build(w, "../../../"));
        // the hash is taken before the file is opened, so the check after the import shows that
        // neither reading nor creating the copy wrote to the pak.
        var mixBefore = Sha(mixPak);

        vm.OpenModFile(mixPak);
        await PastSummary("import report");
        var rep = (ImportReportVm)vm.Dialog!;
        // Weight = 0.25 equals the schema default and is the one line already as in the game;
        // NewField, the broken Cost and the new records go to the foreign list instead.
        Check(rep.R.Edits.Count == 2 && rep.R.AsInGame.Count == 1,
            "two changes taken over and one already as in the game: " + rep.R.Edits.Count + " / " + rep.R.AsInGame.Count);
        // not imported, divided and named
        Check(rep.R.Foreign.Any(f => f.Kind == "add-field")
            && rep.R.Foreign.Any(f => f.Kind == "bad-value")
            && rep.R.Foreign.Any(f => f.Kind == "new-record")
            && rep.R.Foreign.Any(f => f.Kind == "replace-record")
            && rep.R.Foreign.Any(f => f.Kind == "replace-struct")
            && rep.R.Foreign.Any(f => f.Kind == "asset"),
            "foreign kinds: " + string.Join(", ", rep.R.Foreign.Select(f => f.Kind).Distinct().ToArray()));
        Check(rep.ModName == "MixMod_copy"
                && rep.Source.StartsWith("MixMod_P.pak", StringComparison.Ordinal)
                && !rep.Source.Contains("pak v8"),
            "name and source line, the pak version only in technical mode: " + rep.ModName + " · " + rep.Source);
        // the notes about the read pak and about what is left outside
        Check(rep.HasForeignNote && rep.HasAuthorNote && !rep.HasOriginalNote,
            "notes: foreign changes and the author's permission");
        Check(rep.Title == Loc.Get("imp.title") && rep.TabNote == Loc.Get("imp.tabnote.in") && !rep.ShowOff,
            "the title, a note for the tab, and no empty tab");
        await ShotLight("56-import-report");
        await EnShot("56-import-report");
        await Fit("56-import-report-uk-dark-960x560", 1.0, 960, 560);
        await Fit("56-import-report-uk-dark-150pct", 1.5, 1280, 720);
        // The disposition tabs are navigation, never an agreement
        await Choose("ImportTabOut");
        Check(rep.Foreign.Count >= 5, "not-imported groups: " + rep.Foreign.Count);
        await ShotLight("56b-import-foreign");
        await Choose("ImportTabSame");
        Check(rep.Rows.Count == 1, "already as in the game: " + rep.Rows.Count);
        await Choose("ImportTabIn");
        // the import creates the copy: the mod panel, two edits, foreign lines untouched
        await Click("ImportCreate");
        // creating the copy closes the dialog and loads the project asynchronously, so poll for up
        // to five seconds.
        await Wait(() => vm.Dialog == null && vm.S.Project != null && vm.S.Project.ModName == "MixMod_copy", 5000, "the imported mod");
        Check(vm.S.Project!.EditCount == 2 && vm.S.Project.Imported.Arr("foreign").Count > 0,
            "the mod holds the changes and keeps the foreign lines read-only");
        Check(Sha(mixPak) == mixBefore, "the source pak is untouched");
        await Click("WhatButton");
        await Wait(() => vm.Dialog is ProjectPanelVm, 3000, "project panel");
        // W7: the project that was created from such a file says what comes with it
        var pn = (ProjectPanelVm)vm.Dialog!;
        Check(pn.HasForeign && pn.Foreign.Count > 0, "W7 lists what was not taken over");
        // the list is expanded and laid out first so the screenshot shows the foreign lines.
        Need<Expander>("WhatForeign").IsExpanded = true;
        await Idle();
        // these three names are the add-field, replace-record and replace-struct lines of the
        // sample, so any of them in the files text means a foreign line was written into the mod.
        Check(!pn.FilesText.Contains("NewField") && !pn.FilesText.Contains("MixNewThing") && !pn.FilesText.Contains("TradeGenerators"),
            "foreign lines are never written into the mod");
        await ShotLight("56c-w7-foreign");
        await Click("WhatClose");

        // From the mods folder with the same dialog, mod by mod; the mod there is never touched
        const string otherPak = "SomeoneElse_P.pak";
        var otherPath = Path.Combine(ModsDir, otherPak);
        // the same for the mod in the mods folder, taken before its dialog opens.
        var otherBefore = Sha(otherPath);
        await GoMods();
        // the others section has to be open and laid out before Click can find the row's button.
        vm.Mods.OthersOpen = true;
        await Idle();
        // several rows share the OtherOpen button; the predicate picks the one bound to this mod,
        // ignoring case.
        await Click("OtherOpen", b => b.DataContext is OtherRowVm x
            && string.Equals(x.Name, "SomeoneElse_P", StringComparison.OrdinalIgnoreCase));
        await PastSummary("import report from the mods folder");
        rep = (ImportReportVm)vm.Dialog!;
        // the one change from this mod may land in either list, so only the sum is fixed.
        Check(rep.HasOriginalNote && rep.R.Edits.Count + rep.R.Disabled.Count == 1,
            "the original stays in the mods folder note and one change");
        Check(rep.OriginalNote == Loc.F("imp.note.original", rep.R.SourceName) && !rep.HasForeignNote,
            "one note about the original: " + rep.OriginalNote);
        await ShotLight("56d-import-from-mods");
        await Fit("56d-import-from-mods-uk-dark-960x560", 1.0, 960, 560);
        await Fit("56d-import-from-mods-uk-dark-150pct", 1.5, 1280, 720);
        await Click("ImportCancel");
        // cancelling must write nothing and close the dialog.
        Check(Sha(otherPath) == otherBefore && vm.Dialog == null,
            "the mod in the mods folder is untouched");
        await GoEditor();                   // the editor kind for the rest of the smoke
    }
}
