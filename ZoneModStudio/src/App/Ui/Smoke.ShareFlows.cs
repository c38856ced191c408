/*
 * Drives the share export and import sheets through the live UI and checks each step. ShareExport
 * opens the share sheet from the More menu and scans the serialized share for banned keys, the
 * data root path and the user name. It then switches in the off change, types an author, takes
 * screenshots, copies the code into Clip.Fake and saves it to shareFile. ShareImport must run
 * afterwards because it pastes the code left in Clip.Fake and reopens shareFile. It creates a new
 * mod from that code, checks the next free name, and ends with a damaged code that must give E32.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Ui;

public sealed partial class Smoke
{
    async Task ShareExport(string shareFile)
    {
        // The share button has to exist but stay collapsed on the main bar, so the test reaches it
        // through the More menu.
        Check(Find<Button>("ShareButton", null).Visibility == System.Windows.Visibility.Collapsed, "share is not on the main bar");
        await ClickMenu(Need<Button>("MoreButton"), "ShareButton");
        await Wait(() => vm.Dialog is ShareExportVm, 3000, "share sheet");
        var dialog = (ShareExportVm)vm.Dialog!;
        Check(dialog.Code.StartsWith("ZMSMOD1:", System.StringComparison.Ordinal), "the code starts with ZMSMOD1:");
        // The share is serialized with the same writer as the saved file, so the scan sees the
        // exact bytes that leave the machine.
        var json = System.Text.Encoding.UTF8.GetString(Json.WriteBytes(dialog.Share));
        // The data root is searched with its backslashes doubled because JSON escapes them, so
        // C:\Game is matched as C:\\Game. A user name shorter than three characters is let
        // through, because it could match unrelated text.
        foreach (var banned in new[] { "\"vanilla\"", "\"binSha256\"", "\"buildKey\"", "\"display\"", "\"modKey\"",
                                       vm.S.Roots.DataRoot.Replace("\\", "\\\\"),
                                       System.Environment.UserName })
            Check(json.IndexOf(banned, StringComparison.OrdinalIgnoreCase) < 0
                  || (banned == System.Environment.UserName && banned.Length < 3),
                  $"the share holds no {banned}");
        // HasDisabled reports an off change, yet the disabled array starts empty, and the toggle
        // below must add exactly one entry.
        Check(dialog.HasDisabled && dialog.Share.Arr("disabled").Count == 0, "switched-off changes stay out by default");
        await Toggle("ShareWithDisabled", true);
        Check(dialog.Share.Arr("disabled").Count == 1, "the switched-off change goes in when asked");
        Check(dialog.CodeLine.Contains("Discord"), "a short code fits one Discord message: " + dialog.CodeLine);
        Check(dialog.CodePreview == dialog.Code && Find<TextBlock>("ShareReceiver", null) is not null,
              "the box holds the whole code and the sheet says what the receiver needs");
        await Type("ShareAuthor", "Тестер");
        Check(dialog.Share.Obj("mod").Str("author") == "Тестер" && dialog.Author == "Тестер",
              "the author is in the file as soon as it is typed");
        await ShotLight("54-share-export");
        await EnShot("54-share-export");
        await Fit("54-share-export-uk-dark-960x560", 1, 960, 560);
        await Fit("54-share-export-uk-dark-150pct", 1.5, 1280, 720);
        await Click("ShareCopy", null);
        // Copy writes the code into Clip.Fake, and ShareImport later pastes the code from there.
        Check(Clip.Fake == dialog.Code && dialog.Copied == Loc.Get("share.copied"), "Copy code puts the code on the clipboard");
        dialog.SaveTo(shareFile);
        // The file is parsed back, and its edit count must equal the project's EditCount.
        Check(File.Exists(shareFile) && ZoneModStudio.Core.Share.ModShare.ParseFile(File.ReadAllBytes(shareFile)).Arr("edits").Count == vm.S.Project!.EditCount,
              "the .zmsmod file reads back");
        Check(LogHas("share code copied") && LogHas("share file saved"), "sharing is logged");
        await Click("ShareX", null);
        Check(vm.Dialog is null, "the share sheet closes");
    }

    async Task ShareImport(string shareFile)
    {
        await GoEditor();

        // Pasting reads the code still held in Clip.Fake from ShareExport, so the import comes
        // from the same game and shows the "same" banner.
        vm.PasteCmd.Execute(null);
        await Idle();
        await Wait(() => vm.Dialog is ShareImportVm, 3000, "share import sheet from the clipboard");
        var import = (ShareImportVm)vm.Dialog!;
        Check(import.Plan.Banner == "same" && import.Banner == Loc.Get("share.banner.same"), "same game: the good banner: " + import.Banner);
        // The author's off variant does not get a row of its own, so three rows remain and one of
        // them carries a note.
        Check(import.Rows.Count == 3 && import.Rows.Any(r => r.HasNote && r.Note.Contains("60")),
              "ready rows, the author's switched-off variant nested under its active row: " + import.Rows.Count);
        // The counts show only the categories that are not zero, joined with " · ".
        Check(import.Counts == Loc.F("share.counts.ready", 3) + " · " + Loc.F("share.counts.off", 1),
              "zero counts are hidden: " + import.Counts);
        // The suggested name must be one that is not already in use.
        Check(import.ModName == "W2Mod2", "the suggested name is made free: " + import.ModName);
        await ShotLight("55-share-import-code");
        await EnShot("55-share-import-code");
        await Fit("55-share-import-code-uk-dark-960x560", 1, 960, 560);
        await Fit("55-share-import-code-uk-dark-150pct", 1.5, 1280, 720);

        await Click("ShareCancel", null);
        Check(vm.Dialog is null, "cancel creates nothing");

        // Opening a code from the search box instead of clipboard auto-detect.
        await Type("SearchBox", "посилання: " + Clip.Fake);
        await Wait(() => vm.Editor.CodeInSearch, 3000, "the code hint under the search box");
        Check(!vm.Editor.NoResults && Need<Button>("SearchCodeOpen").IsEnabled, "the code hint is not an empty search and its button is on");
        await Shot("55b-code-in-search-uk-dark");
        await Click("SearchCodeOpen", null);
        await Wait(() => vm.Dialog is ShareImportVm, 3000, "share import from the search box");
        Check(vm.Editor.Query == "", "opening the code clears the search");
        // Project files are counted before Create, so the check can prove that exactly one new
        // file appears.
        var projectsBefore = Directory.GetFiles(vm.S.ProjectsDir, "*.zmsproj", SearchOption.AllDirectories).Length;

        await Click("ShareCreate", null);
        await Wait(() => vm.Dialog is null && vm.S.Project is { ModName: "W2Mod2" }, 5000, "the new mod from the code");
        var project = vm.S.Project!;
        Check(project.EditCount == 3 && project.DisabledCount == 1 && project.FindDisabled(project.Disabled[0].Key).Raw.Str("disabledReason") == "author",
              "three changes on and the author's off one stays off");
        Check(project.Imported is not null && project.Imported.Obj("source").Str("type") == "share",
              "the mod remembers it came from a share");
        // The imported mod must get an id and a mod key different from the source project loaded
        // from w2Path.
        Check(project.Id != Project.Load(w2Path).Id && project.ModKey != Project.Load(w2Path).ModKey, "a new id and mod key");
        Check(Directory.GetFiles(vm.S.ProjectsDir, "*.zmsproj", SearchOption.AllDirectories).Length == projectsBefore + 1,
              "one new project file");
        Check(vm.Editor.History.Points.Any(p => p.Reason == "import"), "an Imported checkpoint");
        Check(vm.Toasts.Any(t => t.TextKey == "share.created"), "a created toast");

        // The same code again now asks for a free name one step on.
        vm.OpenModFile(shareFile);
        await Wait(() => vm.Dialog is ShareImportVm, 3000, "share import from the file");
        Check(((ShareImportVm)vm.Dialog!).ModName == "W2Mod3", "the next free name: " + ((ShareImportVm)vm.Dialog!).ModName);
        await Click("ShareCancel", null);

        // A not-a-code paste: E32.
        Clip.Fake = "ZMSMOD1:AAAA:00000000";
        vm.PasteCmd.Execute(null);
        await Idle();
        Check(vm.Dialog is ErrorVm { Code: "E32" }, "a damaged code gives E32");
        await Shot("55c-code-damaged-uk-dark");
        // The error dialog is cleared directly, because no button click closes it here.
        vm.Dialog = null;
    }
}
