/*
 * A smoke-test step drives the share-export dialog for a project that carries its own 3D model and
 * checks each outcome. It restores the game executable, opens the editor and inspects a
 * ShareExportVm: a code cannot hold the model, so only a file is offered. It saves a .zmsmod,
 * opens it as a zip to check its entries, then reads it back. Next it marks the first asset's
 * origin as unknown, saves again and expects the blocking sheet. It takes the route that shares
 * without these files, checks for a plain file with no model references, then puts the origin
 * back.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Share;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        /// <summary>The «Обмін» (exchange) dialog for a mod with its own model: a code will not do, only a file;
        /// a model of unknown origin blocks the exchange, and «Поділитися без цих файлів» (share without these files)
        /// saves the mod without the model.</summary>
        private async Task ModelShare(string exeSha, string exePath, byte[] exeBytes)
        {
            vm.S.Game.ExeSha256 = exeSha;
            // The executable is rewritten only when supplied bytes differ from what is on disk, so
            // an unchanged file is left alone.
            if (exeBytes != null && !System.Linq.Enumerable.SequenceEqual(File.ReadAllBytes(exePath), exeBytes))
                File.WriteAllBytes(exePath, exeBytes);
            await GoEditor();
            // Assigning vm.Dialog shows the dialog; Idle lets the UI settle before its state is
            // checked.
            var dlg = new ShareExportVm(vm);
            vm.Dialog = dlg;
            await Idle();

            Check(dlg.HasAssets && dlg.CodeLine == Loc.Get("share.assets.code")
                  && !dlg.CanCopy && !dlg.CanLink,
                  "a share code refuses the model");
            Check(dlg.ShowReuse && dlg.ReuseList.First(c => c.Key == "playOnly").Selected,
                  "own model: what others may do, play only first");
            // Looked up by element name: the file-only line must be present and the code box
            // absent.
            Check(Find<FrameworkElement>("ShareFileOnly") != null
                  && Find<FrameworkElement>("ShareCode") == null,
                  "no empty code box, a line says the model goes only as a file");
            await Shot("158a-share-assets-uk-dark");

            string path = SmokeTmp("ModelSmoke.zmsmod");
            dlg.Save(path);
            // Save starts asynchronous work, so SaveTask is awaited before the file is read.
            await dlg.SaveTask;
            await Idle();
            // IsZip on the raw bytes tells the zipped v2 format apart from a plain v1 file.
            Check(File.Exists(path) && ZoneModStudio.Core.Share.ShareAssets.IsZip(File.ReadAllBytes(path)),
                  "the .zmsmod is a v2 zip");
            using (var zip = new System.IO.Compression.ZipArchive(new MemoryStream(File.ReadAllBytes(path))))
            {
                var names = System.Linq.Enumerable.ToList(
                    System.Linq.Enumerable.Select(zip.Entries, e => e.FullName));
                // Every entry must be share.json or match the AssetFiles.EntryName pattern, and at
                // least one must be a .glb.
                Check(names.Contains("share.json")
                      && System.Linq.Enumerable.All(names, n => n == "share.json"
                          || ZoneModStudio.Core.Import3d.AssetFiles.EntryName.IsMatch(n))
                      && System.Linq.Enumerable.Any(names, n => n.EndsWith(".glb", StringComparison.Ordinal)),
                      "only share.json and the own model files: " + string.Join(", ", names.ToArray()));
            }
            var model = ModShare.ReadFile(path);
            // Exactly one asset entry, with at least one file attached to it, must survive the
            // round trip.
            Check(model.Arr("assets").Count == 1
                  && ShareAssets.FilesOf(model).Count >= 1, "the file reads back with its model");

            // the model's origin is unknown — the mod cannot be shared with it
            var proj = vm.S.Project;
            var asset = proj.Assets[0];
            asset.Obj("rights")["origin"] = "unknown";
            // UpsertAsset writes the edited rights back into the project.
            proj.UpsertAsset(asset);
            // A fresh dialog is built so it sees the changed origin.
            dlg = new ShareExportVm(vm);
            vm.Dialog = dlg;
            string path2 = SmokeTmp("ModelSmoke2.zmsmod");
            dlg.Save(path2);
            await dlg.SaveTask;
            // With a blocked asset, saving swaps vm.Dialog for a ShareBlockVm instead of writing
            // the file.
            await Wait(() => vm.Dialog is ShareBlockVm, 10000, "the sheet «Цим модом поки не можна поділитися»");
            var block = (ShareBlockVm)vm.Dialog;
            Check(block.RowList.Count == 1 && block.RowList[0].Reason == Loc.Get("rights.block.unknown")
                  && block.RowList[0].CanSet,
                  "the row says the origin is not set and offers «Вказати…»");
            Check(block.WithoutMeta != null && block.WithoutMeta.Contains("Модель"),
                  "«Поділитися без цих файлів» says which weapons keep the base's look: " + block.WithoutMeta);
            await OwnVariants("158-share-blocked");

            // The file is written asynchronously after the click, so the step waits for it to
            // appear.
            await Click("ShareBlockWithout");
            await Wait(() => File.Exists(path2), 10000, "shared without the model file");
            Check(!ZoneModStudio.Core.Share.ShareAssets.IsZip(File.ReadAllBytes(path2)),
                  "a plain v1 file without models");
            var model2 = ModShare.ReadFile(path2);
            // Neither an assets array nor any record's ModelAssetId may remain.
            Check(model2.Arr("assets") == null
                  && System.Linq.Enumerable.All(
                      System.Linq.Enumerable.Cast<JObject>(model2.Arr("records")),
                      r => new OwnRecord(r).ModelAssetId == null),
                  "the weapon keeps the base's model in it");

            // give the model back its own origin
            asset.Obj("rights")["origin"] = "own";
            // Storing the restored origin leaves the project as it was before the blocked case.
            proj.UpsertAsset(asset);
        }
    }
}
