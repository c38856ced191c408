/*
 * Drives the live UI through sharing a mod and taking it back, checking view-model state after
 * each click or typed value. ShareExportStep opens the share sheet, checks that the share JSON
 * carries no machine-specific fields, adds the switched-off change on request, sets an author,
 * copies the code and saves it to shareFile. ShareImportStep depends on that run: its first paste
 * reads the code the copy left in Clip.Fake, and it later reopens the same shareFile. The export
 * step must therefore run first with the same path.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Game;
using ZoneModStudio.Core.Share;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        // Step 54: sharing a mod as one line of text — nothing in it that points at this computer,
        // switched-off changes only when asked, the author's name as typed.
        private async Task ShareExportStep(string shareFile)
        {
            await ClickMenu(Need<Button>("MoreButton"), "ShareButton");
            await Wait(() => vm.Dialog is ShareExportVm, 3000, "share sheet");
            var s = (ShareExportVm)vm.Dialog!;
            Check(s.Code.StartsWith("ZMSMOD1:", StringComparison.Ordinal), "the code starts with ZMSMOD1:");
            var text = Encoding.UTF8.GetString(Json.WriteBytes(s.Share));
            // JSON keys are matched with their quotes, so only property names count. The data root
            // has its backslashes doubled because JSON escapes them that way.
            foreach (var leak in new[] { "\"vanilla\"", "\"binSha256\"", "\"buildKey\"", "\"display\"",
                                         "\"modKey\"", vm.S.Roots.DataRoot.Replace("\\", "\\\\"), Environment.UserName })
                Check(text.IndexOf(leak, StringComparison.OrdinalIgnoreCase) < 0 || leak == Environment.UserName && leak.Length < 3,
                    $"the share holds no {leak}");
            // HasDisabled means the project holds a switched-off change, yet the default share's
            // "disabled" array is empty.
            Check(s.HasDisabled && s.Share.Arr("disabled").Count == 0, "switched-off changes stay out by default");
            await Toggle("ShareWithDisabled", true);
            // Exactly one is expected, the same single change the import later counts as "off".
            Check(s.Share.Arr("disabled").Count == 1, "the switched-off change goes in when asked");
            Check(s.CodeLine.Contains("Discord"), $"a short code fits one Discord message: {s.CodeLine}");
            Check(s.CodePreview == s.Code && Find<TextBlock>("ShareReceiver") is not null,
                "the box holds the whole code and the sheet says what the receiver needs");

            // A non-Latin name checks that the author text goes into the share unchanged and at
            // once, without a separate confirm.
            await Type("ShareAuthor", "Тестер");
            Check(s.Share.Obj("mod").Str("author") == "Тестер" && s.Author == "Тестер", "the author is in the file as soon as it is typed");
            await ShotLight("54-share-export");
            await EnShot("54-share-export");
            // Fit renders at a scale factor and window size: here 1.0 at 960x560, and 1.5 at
            // 1280x720.
            await Fit("54-share-export-uk-dark-960x560", 1.0, 960, 560);
            await Fit("54-share-export-uk-dark-150pct", 1.5, 1280, 720);

            await Click("ShareCopy");
            // Clip.Fake is read back as what the copy wrote, and the status text must be the
            // localized "copied" string.
            Check(Clip.Fake == s.Code && s.Copied == Loc.Get("share.copied"), "Copy code puts the code on the clipboard");
            s.SaveTo(shareFile);
            // The file is parsed again from raw bytes, and its "edits" count must equal the open
            // project's EditCount.
            Check(File.Exists(shareFile) && ModShare.ParseFile(File.ReadAllBytes(shareFile))!.Arr("edits").Count
                                            == vm.S.Project!.EditCount, "the .zmsmod file reads back");
            Check(LogHas("share code copied") && LogHas("share file saved"), "sharing is logged");
            await Click("ShareX");
            Check(vm.Dialog is null, "the share sheet closes");
        }

        // Step 55: taking a mod from a short code.
        private async Task ShareImportStep(string shareFile, string w2Path)
        {
            await GoEditor();
            // Paste reads Clip.Fake, which still holds the code from ShareCopy in step 54.
            vm.PasteCmd.Execute(null);
            await Idle();
            await Wait(() => vm.Dialog is ShareImportVm, 3000, "share import sheet from the clipboard");
            var d = (ShareImportVm)vm.Dialog!;
            Check(d.Plan.Banner == "same" && d.Banner == Loc.Get("share.banner.same"), $"same game: the good banner: {d.Banner}");
            Check(d.Rows.Count == 3 && d.Rows.Any(r => r.HasNote && r.Note.Contains("60")),
                $"ready rows, the author's switched-off variant nested under its active row: {d.Rows.Count}");
            // Only non-zero groups are joined with " · ". With 3 ready and 1 off the text is those
            // two parts, and every other group is absent.
            Check(d.Counts == Loc.F("share.counts.ready", 3) + " · " + Loc.F("share.counts.off", 1),
                $"zero counts are hidden: {d.Counts}");
            // The name must not clash with an existing project. After this import is created, the
            // next offer at the file step becomes W2Mod3.
            Check(d.ModName == "W2Mod2", $"the suggested name is made free: {d.ModName}");
            await ShotLight("55-share-import-code");
            await EnShot("55-share-import-code");
            await Fit("55-share-import-code-uk-dark-960x560", 1.0, 960, 560);
            await Fit("55-share-import-code-uk-dark-150pct", 1.5, 1280, 720);
            await Click("ShareCancel");
            Check(vm.Dialog is null, "cancel creates nothing");

            // ...and the Search box taking the same code instead.
            await Type("SearchBox", $"посилання: {Clip.Fake}");
            // The code sits after other words in the query, so detection must find it inside
            // surrounding text.
            await Wait(() => vm.Editor.CodeInSearch, 3000, "the code hint under the search box");
            Check(!vm.Editor.NoResults && Need<Button>("SearchCodeOpen").IsEnabled,
                "the code hint is not an empty search and its button is on");
            await Shot("55b-code-in-search-uk-dark");
            await Click("SearchCodeOpen");
            await Wait(() => vm.Dialog is ShareImportVm, 3000, "share import from the search box");
            Check(vm.Editor.Query == "", "opening the code clears the search");

            // The project file count is taken before creating, so exactly one new file can be
            // confirmed afterwards.
            var projCount = Directory.GetFiles(vm.S.ProjectsDir, "*.zmsproj", SearchOption.AllDirectories).Length;
            await Click("ShareCreate");
            await Wait(() => vm.Dialog is null && vm.S.Project?.ModName == "W2Mod2", 5000, "the new mod from the code");
            var p = vm.S.Project!;
            // The off change is looked up by the key of the first disabled entry, and its reason
            // must stay "author".
            Check(p.EditCount == 3 && p.DisabledCount == 1 && p.FindDisabled(p.Disabled[0].Key)!.Raw.Str("disabledReason") == "author",
                "three changes on and the author's off one stays off");
            Check(p.Imported != null && p.Imported.Obj("source").Str("type") == "share", "the mod remembers it came from a share");
            // Both the id and the mod key must differ from the project at w2Path, so the import
            // cannot overwrite it.
            Check(p.Id != Project.Load(w2Path)!.Id && p.ModKey != Project.Load(w2Path)!.ModKey, "a new id and mod key");
            Check(Directory.GetFiles(vm.S.ProjectsDir, "*.zmsproj", SearchOption.AllDirectories).Length == projCount + 1, "one new project file");
            Check(vm.Editor.History.Points.Any(pt => pt.Reason == "import"), "an Imported checkpoint");
            Check(vm.Toasts.Any(t => t.TextKey == "share.created"), "a created toast");

            // A .zmsmod, given to the program the way opening a file does, gives the same sheet.
            vm.OpenModFile(shareFile);
            await Wait(() => vm.Dialog is ShareImportVm, 3000, "share import from the file");
            Check(((ShareImportVm)vm.Dialog!).ModName == "W2Mod3", $"the next free name: {((ShareImportVm)vm.Dialog!).ModName}");
            await Click("ShareCancel");

            // A damaged code pasted in.
            Clip.Fake = "ZMSMOD1:AAAA:00000000";
            vm.PasteCmd.Execute(null);
            await Idle();
            Check(vm.Dialog is ErrorVm { Code: "E32" }, "a damaged code gives E32");
            await Shot("55c-code-damaged-uk-dark");
            // The dialog is cleared directly so the next step starts with none open.
            vm.Dialog = null;
        }
    }
}
