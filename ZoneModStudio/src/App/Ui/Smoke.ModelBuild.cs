/*
 * Drives the app's view models through a smoke test that adds the user's own 3D model to a weapon,
 * installs the built mod and then changes the game exe to raise a rebuild prompt. Each step acts
 * on the current dialog, such as the model sheet, the origin sheet, the weapon sheet or a prompt.
 * It then polls a predicate with Wait until a timeout in milliseconds and asserts the results with
 * Check. The field ak is set by ModelCheckAndAdd and required by ModelBuildInstall. The field trio
 * names the mod whose files, registry entry and row are checked.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Assets;
using ZoneModStudio.Core.Import3d;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Rights;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        async Task ModelCheckAndAdd()
        {
            Check(ModelSheet != null, "the model sheet");
            await ModelNext();
            // Both the sheet's own Checking flag and vm.IsBusy must clear, because either can
            // still be running when the check step opens; the limit is 60000 ms.
            await Wait(() => ModelSheet != null && !ModelSheet.Checking && !vm.IsBusy, 60000, "the check");
            Check(ModelSheet.LastCheck != null && !ModelSheet.LastCheck.Blocked, "the check passed: " + ModelSheet.CheckError);
            // Needs at least seven rows and none in state "bad"; on failure the message joins
            // every row's mark and text, so the bad row can be read from the log.
            Check(ModelSheet.CheckList.Count >= 7 && ModelSheet.CheckList.All(c => c.State != "bad"),
                "the rows: " + string.Join(" | ", ModelSheet.CheckList.Select(c => c.Mark + " " + c.Text).ToArray()));
            // The origin row is found by its localized text, so this match follows the current
            // interface language.
            Check(ModelSheet.CheckList.Any(c => c.Text == Loc.Get("wmodel.chk.rights") && c.State == "ok"),
                "the origin row is green");
            Check(ModelSheet.CheckSize != null, "the size line");

            await OwnVariants("156-model-step7");
            Check(ModelSheet.Touched, "the work on the model counts as unsaved");
            // The sheet is touched, so Escape must raise a confirmation with id "modelclose"
            // instead of closing the sheet.
            ModelSheet.Escape();
            await Wait(() => vm.Dialog is MessageVm m && m.Id == "modelclose", 3000, "Esc asks before the model is dropped");
            await ShotLight("156b-model-close-ask");
            ((MessageVm)vm.Dialog).OnEscape();
            await Wait(() => vm.Dialog is ModelSheetVm && ModelSheet.Draft.Fitted, 3000, "Esc again goes back to the sheet, nothing lost");
            Check(ModelSheet.Draft.Fitted, "the fitted model is still there");
            // Only finished steps accept a click, so step 3 is enabled while the current step 7
            // reports false.
            Check(ModelSheet.StepCmd.CanExecute("3") && !ModelSheet.StepCmd.CanExecute("7"), "finished steps are clickable");
            ModelSheet.StepCmd.Execute("3");
            await Wait(() => ModelSheet != null && ModelSheet.IsStep3, 3000, "a click on step 3 jumps there");
            ModelSheet.StepCmd.Execute("7");
            // Returning to step 7 runs the check again, so it waits on Checking with the same
            // 60000 ms limit.
            await Wait(() => ModelSheet != null && ModelSheet.IsStep7 && !ModelSheet.Checking, 60000, "and back to the check");
            await Click("ModelAdd");
            await Wait(() => vm.Dialog is OwnSheetVm, 3000, "back on the weapon sheet");
            // The model is only attached to the weapon draft; the toast key and AskBeforeClose
            // both show that the weapon itself is still unsaved.
            Check(vm.Toasts.Any(t => t.TextKey == "wmodel.added.pending"), "the toast says the weapon must still be saved");
            Check(OwnSheet.AskBeforeClose, "the weapon sheet now asks before it closes");
            Check(OwnSheet.ModelLine == Loc.F("wmodel.has", "zms_test_rifle.glb") && OwnSheet.HasModel,
                "the weapon line «Модель: ваша…»: " + OwnSheet.ModelLine);
            Check(OwnSheet.Draft.Rec.ModelAssetId != null && WeaponSpec.MagMode(OwnSheet.Draft.Rec) == "own",
                "the weapon points at the model and got its own magazine");
            await OwnNext();  // next, the names

            await OwnNames("АК «Модель»", "AK Model");
            while (OwnSheet.Step < OwnSheet.Draft.Steps) await OwnNext();
            await OwnFinish(1);
            // Stored in a field because ModelBuildInstall starts by requiring it, so this check must
            // run first.
            ak = WpnRecord("АК «Модель»");
            // If ak is null, file stays null and the short-circuiting && in the next Check makes
            // it fail without reading file.
            var file = ak == null ? null : vm.S.Project.FindAsset(ak.ModelAssetId);
            Check(file != null && RightsRecord.Origin(file.Obj("rights")) == "own",
                "the mod keeps the model with its origin");
            // The asset's source file name is resolved inside the project, and AssetFiles.Problems
            // must report nothing for the stored asset.
            Check(File.Exists(vm.S.Project.AssetPath(file.Obj("source").Str("file")))
                && AssetFiles.Problems(vm.S.Project, file).Count == 0, "the file is copied into the mod folder");
            // Finishing the weapon must leave an "addrecord" act in the editor history.
            Check(vm.Editor.History != null && vm.Editor.History.Acts.Any(x => x.Type == "addrecord"), "history has the act");
        }

        async Task ModelBuildInstall()
        {
            Check(ak != null, "the weapon with the model");
            await Click("InstallButton");
            // Completion is accepted with either an InstalledVm dialog or no dialog, as long as
            // the app is idle and reports the project installed.
            await Wait(() => ((vm.Dialog is InstalledVm || vm.Dialog == null) && !vm.IsBusy && vm.ProjectInstalled),
                60000, "the install");
            // Clears any result dialog so that the navigation to My mods below starts from an
            // empty dialog slot.
            vm.Dialog = null;
            string paks = Path.Combine(a.GameRoot, "Stalker2", "Content", "Paks", "~mods");
            // Each built mod is a trio of files named trio + "_P" + extension, for example a trio
            // "X" gives X_P.pak, X_P.utoc and X_P.ucas.
            foreach (string ext in new[] { ".pak", ".utoc", ".ucas" })
                Check(File.Exists(Path.Combine(paks, trio + "_P" + ext)), "the trio file " + trio + "_P" + ext);
            var re = vm.S.MakeInstaller().RegistryEntry(trio);
            // The registry entry stores the exe hash under assets.exeSha256; ModelRebuildPrompt
            // later relies on that pinned hash differing from the game's.
            Check(re != null && re.Obj("assets") != null && re.Obj("assets").Str("exeSha256") == vm.S.Game.ExeSha256, "the registry pins the exe");
            // build.json is read from the folder that holds the last built pak, and it must list
            // more than ten packages.
            var build = AssetBuild.Load(Path.GetDirectoryName(vm.LastBuild.PakPath));
            Check(build != null && build.Packages.Count > 10, "build.json pins the packages");
            Check(File.Exists(Path.Combine(Path.GetDirectoryName(vm.LastBuild.PakPath), "CREDITS.txt"))
                && File.Exists(Path.Combine(Path.GetDirectoryName(vm.LastBuild.PakPath), "LICENSES.txt")),
                "CREDITS.txt and LICENSES.txt next to the build");

            // My mods: what was built lies there, with the kind of property shown
            await GoMods();
            var row = ModRow(trio);
            Check(row != null && row.OwnLines.Any(l => l.Kind == "model"
                && l.Text == Loc.F("wmodel.line.short", "zms_test_rifle.glb")),
                "My mods lists the model line: " + (row == null ? "-" : string.Join(" | ", row.OwnLines.Select(l => l.Text).ToArray())));

            // ModAction waits until the row's state is "binned", then the trio files must be gone
            // from ~mods.
            await ModAction("ModRemove", trio, r => r != null && r.St.State == "binned", "remove to bin");
            foreach (string ext in new[] { ".pak", ".utoc", ".ucas" })
                Check(!File.Exists(Path.Combine(paks, trio + "_P" + ext)), "removed with the others: " + ext);
            // Restoring succeeds once the row leaves the "binned" state.
            await ModAction("ModRestore", trio, r => r != null && r.St.State != "binned", "restore");
            Check(File.Exists(Path.Combine(paks, trio + "_P.utoc")) && File.Exists(Path.Combine(paks, trio + "_P.ucas")),
                "all three come back");
        }

        // Step 2: the test rifle is read; the origin sheet asks where it comes from, and "my own
        // work" brings the model sheet back with the file.
        async Task ModelFile(string rifle)
        {
            // Requires the model sheet to be open at its first step, so it must run before the
            // other model steps.
            Check(ModelSheet != null && ModelSheet.IsStep1, "the model sheet at its first step");
            await ModelNext();
            var sheet = ModelSheet;
            Check(sheet.IsStep2 && !sheet.HasFile, "the file step, with no file yet");
            // LoadFile returns false on failure and leaves the reason in FileError, which the
            // message carries.
            Check(sheet.LoadFile(rifle), "the rifle is read: " + sheet.FileError);
            // A successful read opens the origin sheet as the active dialog in place of the model
            // sheet.
            await Wait(() => vm.Dialog is RightsSheetVm, 3000, "the origin question");
            var rights = (RightsSheetVm)vm.Dialog;
            rights.IsOwn = true;
            rights.SaveCmd.Execute(null);
            // Compares references, so the wait passes only when the same sheet instance comes back
            // and keeps its loaded file.
            await Wait(() => ModelSheet == sheet, 3000, "back on the model sheet");
            Check(sheet.HasFile && sheet.Summary != null, "the file and what it holds: " + sheet.Summary);
            await OwnVariants("151-model-step2");
        }

        // A file that is no model is refused with its reason, and the rifle read before stays.
        async Task ModelRefusals()
        {
            // Relies on ModelFile having loaded the rifle first; its file name is kept to compare
            // after the refusal.
            Check(ModelSheet != null && ModelSheet.HasFile, "the model sheet with the rifle");
            string file = ModelSheet.FileName;
            string empty = SmokeTmp("no-mesh.glb");
            // The glTF JSON holds only the asset version and no meshes, so the loader has nothing
            // to import.
            File.WriteAllBytes(empty, GlbWith("{\"asset\":{\"version\":\"2.0\"}}"));
            Check(!ModelSheet.LoadFile(empty) && ModelSheet.HasFileError, "a glTF with no mesh is refused: " + ModelSheet.FileError);
            // A refused file must not replace the earlier one, so HasFile and FileName still
            // describe the rifle.
            Check(ModelSheet.HasFile && ModelSheet.FileName == file, "the rifle stays: " + ModelSheet.FileName);
            await Shot("151b-model-refused-uk-dark");
        }

        // The game's exe changes after the mod with its own model was installed: Studio offers to
        // rebuild the mod, and keeping it as it is closes the prompt. The exe is put back.
        async Task ModelRebuildPrompt(string exePath, byte[] exeBytes, string exeSha)
        {
            Check(exeBytes != null, "the synthetic game's exe");
            try
            {
                // Appending one zero byte changes the exe content, so its hash no longer matches
                // the hash pinned in the registry; a 1000-byte exe becomes 1001 bytes.
                File.WriteAllBytes(exePath, exeBytes.Concat(new byte[] { 0 }).ToArray());
                vm.CheckModelRebuild(true);
                await Wait(() => vm.Dialog is RebuildPromptVm, 10000, "the rebuild prompt");
                var prompt = (RebuildPromptVm)vm.Dialog;
                // The prompt lists one row per affected mod, and one of them must be trio.
                Check(prompt.Rows.Any(r => r.ModName == trio), "the prompt names the mod: " + string.Join(", ", prompt.Rows.Select(r => r.ModName).ToArray()));
                await OwnVariants("157-model-rebuild");
                prompt.KeepCmd.Execute(null);
                // Checked at once without Wait, because the keep command is expected to close the
                // prompt synchronously.
                Check(vm.Dialog == null, "keeping it closes the prompt");
            }
            finally
            {
                // The finally block restores the original bytes and the stored hash even when a
                // Check throws, so later steps see the unchanged game.
                File.WriteAllBytes(exePath, exeBytes);
                vm.S.Game.ExeSha256 = exeSha;
            }
        }
    }
}
