/*
 * Runs a smoke scenario over the first project asset. It overwrites that asset's model file with
 * two look-alike models from the game folder and drives the share export and receive sheets
 * through each case. A small look-alike holds the export until the author answers, and that answer
 * is stored in the asset's rights, the history and the .zmsmod. A file built without the answer is
 * refused on receive. A game part gets a hard block with no answer. The model bytes, hash and any
 * stored answer are put back in the finally block, even if a check fails midway.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Rights;
using ZoneModStudio.Core.Share;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        /// <summary>
        /// The steps share one project asset and one model file in sequence, so each stage depends
        /// on what the stage before left in the rights record and on disk.
        /// </summary>
        private async Task ModelLookAlike()
        {
            var p = vm.S.Project;
            var model = p.Assets[0];
            var id = model.Str("id");
            var file = p.AssetPath(model.Obj("source").Str("file"));
            // The original bytes and the stored hash are captured before any swap, so the finally
            // block can undo both.
            var before = File.ReadAllBytes(file);
            var hashBefore = model.Obj("source").Str("sha256");
            var gameAlike = Path.Combine(a.GameRoot, "zms-smoke-ask.glb");
            var blockAlike = Path.Combine(a.GameRoot, "zms-smoke-block.glb");
            Check(File.Exists(gameAlike) && File.Exists(blockAlike),
                "the synthetic game carries two look-alike models");
            // Overwrites the asset's source file in place: the asset keeps its id and path, and
            // only the model content changes.
            void UseModel(string from) => File.Copy(from, file, true);
            try
            {
                await GoEditor();
                UseModel(gameAlike);

                var export = new ShareExportVm(vm);
                vm.Dialog = export;
                var ring = SmokeTmp("LookAlike.zmsmod");
                export.Save(ring);
                // The save is awaited first, but it ends by raising the block sheet, not by
                // writing the file, so the test then waits for that dialog.
                await export.SaveTask;
                await Wait(() => vm.Dialog is ShareBlockVm && !vm.IsBusy, 20000,
                    "a small look-alike stops the share with a question");
                var block = (ShareBlockVm)vm.Dialog;
                // CanConfirm true with CanSet false means the only way past this row is the
                // own-work answer.
                Check(block.RowList.Count == 1 && block.RowList[0].CanConfirm && !block.RowList[0].CanSet
                      && block.Lead == Loc.Get("rights.ask.blocklead"),
                    $"one row with «Це моя власна робота…»: {(block.RowList.Count == 0 ? "-" : block.RowList[0].Reason)}");
                Check(block.RowList[0].Reason.Contains("SM_smoke_ring") && block.RowList[0].Reason.Contains("Ring"),
                    $"the row names the own part and the game part: {block.RowList[0].Reason}");
                // The missing output file shows the export is held, not just delayed.
                Check(!File.Exists(ring), "nothing is saved before the answer");
                await OwnVariants("160-lookalike-share");
                await Click("ShareBlockConfirm");
                await Wait(() => vm.Dialog is LikenessAskVm, 5000, "the question sheet");
                var ask = (LikenessAskVm)vm.Dialog!;
                // ConfirmCmd stays disabled until the tick is set, so the sheet cannot be passed
                // without it.
                Check(ask.Rows.Count == 1 && ask.Rows[0].Contains("SM_smoke_ring") && !ask.ConfirmCmd.CanExecute(null),
                    $"the sheet lists the look-alike and waits for the tick: {string.Join(" | ", ask.Rows)}");
                await OwnVariants("161-lookalike-ask");
                await Click("LikenessAskCancel");
                // the sheet closes without closing the share: what the rows
                // said before still stands, the answer is not stored
                await Wait(() => vm.Dialog is ShareBlockVm, 5000, "«Скасувати» goes back and the share stays stopped");
                // After the cancel, the likeness entry must still be absent and the output file
                // still unwritten.
                Check(RightsRecord.Of(p.FindAsset(id))!.Obj("likeness") == null && !File.Exists(ring),
                    "no answer is stored");
                // the row again
                await Click("ShareBlockConfirm");
                await Wait(() => vm.Dialog is LikenessAskVm, 5000, "the question again");
                ask = (LikenessAskVm)vm.Dialog!;
                // Setting Own stands in for the tick and enables the confirm button checked as
                // disabled above.
                ask.Own = true;
                await Click("LikenessAskOk");
                // Save is not called again: the held export is expected to finish on its own once
                // the answer is given.
                await Wait(() => File.Exists(ring) && !vm.IsBusy, 20000, "after the answer the share goes on");
                var likeness = RightsRecord.Of(p.FindAsset(id))!.Obj("likeness");
                // One stored part matches the single row the block sheet showed.
                Check(likeness != null && likeness.Bool("own", false) && likeness.Arr("parts").Count == 1,
                    "the answer is stored in the mod");
                Check(vm.Editor.History != null && vm.Editor.History.Acts.Any(x => x.Type == "changeasset"),
                    "the answer is in the history");

                // The written share is read back to find the answer under
                // assets[0].rights.likeness.
                var shared = ModShare.ReadFile(ring);
                Check(((JObject)shared.Arr("assets")[0]).Obj("rights").Obj("likeness") != null,
                    "the answer travels in the .zmsmod");

                vm.OpenModFile(ring);
                // Checked right after OpenModFile, before any await, so the busy text is seen
                // while receiving is still running.
                Check(vm.Busy != null && vm.Busy.Text == Loc.Get("rights.receiving"),
                    $"receiving says it compares the received models: {(vm.Busy == null ? "-" : vm.Busy.Text)}");
                await Wait(() => vm.Dialog is ShareImportVm && !vm.IsBusy, 20000, "the receive sheet");
                var intake = (ShareImportVm)vm.Dialog!;
                Check(intake.Plan.Assets.Count == 1 && intake.Plan.Assets[0].State == "ready" && intake.Plan.Assets[0].Confirmed
                      && intake.AssetsConfirmedLine == Loc.F("share.assets.confirmed", 1)
                      && Find<FrameworkElement>("ShareAssetsConfirmed") != null,
                    $"the confirmed look-alike is taken and the sheet says so: {intake.AssetsConfirmedLine}");
                Check(intake.AssetsRefusedLine == null && intake.AssetsCheckLine == null,
                    "nothing refused, the full check ran");
                await OwnVariants("162-receive-confirmed");

                vm.Dialog = null;
                // With the answer removed, ShareAssets builds the file directly, skipping the
                // export sheet; the result carries the look-alike with no confirmation.
                RightsRecord.Of(p.FindAsset(id))!.Remove("likeness");
                var noAnswer = SmokeTmp("LookAlikeNoAnswer.zmsmod");
                File.WriteAllBytes(noAnswer, ShareAssets.Zip(p, ShareAssets.Export(p, vm.S.Index, null, null)));
                vm.OpenModFile(noAnswer);
                await Wait(() => vm.Dialog is ShareImportVm && !vm.IsBusy, 20000, "the receive sheet for a file without the answer");
                intake = (ShareImportVm)vm.Dialog!;
                var baseLook = Loc.Get("share.assets.refused.base");
                Check(intake.Plan.Assets[0].State == "refused" && intake.Plan.Assets[0].Why == "game"
                      && intake.AssetsRefusedLine == Loc.F("share.assets.refused.game", 1) + " " + baseLook,
                    $"without the author's answer the look-alike is not taken: {intake.AssetsRefusedLine}");
                // Two made-up refused rows with other causes are added. RaiseAll refreshes the
                // bindings, and Idle lets the sheet redraw before the summary line is read.
                intake.Plan.Assets.Add(new ReceivedAsset { Id = "a8", State = "refused", Why = "nocheck" });
                intake.Plan.Assets.Add(new ReceivedAsset { Id = "a9", State = "refused", Why = "broken" });
                intake.RaiseAll();
                await Idle();
                var line = intake.AssetsRefusedLine!;
                // IndexOf equal to LastIndexOf proves the base-look sentence appears once, and
                // EndsWith proves it comes after every cause.
                Check(line.Contains(Loc.F("share.assets.refused.nocheck", 1))
                      && line.Contains(Loc.F("share.assets.refused.broken", 1))
                      && line.IndexOf(baseLook, StringComparison.Ordinal) == line.LastIndexOf(baseLook, StringComparison.Ordinal)
                      && line.EndsWith(baseLook, StringComparison.Ordinal),
                    $"each cause has its own advice and the base-look sentence comes once: {line}");
                await OwnVariants("163-receive-refused");

                vm.Dialog = null;
                // The second look-alike is the 576-triangle game part, expected to block outright.
                UseModel(blockAlike);
                export = new ShareExportVm(vm);
                vm.Dialog = export;
                var gamePart = SmokeTmp("GamePart.zmsmod");
                export.Save(gamePart);
                await export.SaveTask;
                await Wait(() => vm.Dialog is ShareBlockVm && !vm.IsBusy, 20000,
                    "a 576-triangle game part stops the share");
                block = (ShareBlockVm)vm.Dialog;
                // A hard block has CanConfirm false, and its confirm button must not exist in the
                // visual tree at all.
                Check(block.RowList.Count == 1 && !block.RowList[0].CanConfirm && !block.RowList[0].CanSet
                      && block.RowList[0].Reason.Contains("SM_smoke_part")
                      && Find<FrameworkElement>("ShareBlockConfirm") == null,
                    $"a hard block has no answer button and names the game part: {block.RowList[0].Reason}");
                await OwnVariants("164-gamepart-block");
                vm.Dialog = null;
                Check(!File.Exists(gamePart), "nothing is saved");

                var forced = SmokeTmp("GamePartForced.zmsmod");
                // Built past the block the same way, still with no answer stored, to show the
                // receiver refuses it on its own with cause "game".
                File.WriteAllBytes(forced, ShareAssets.Zip(p, ShareAssets.Export(p, vm.S.Index, null, null)));
                vm.OpenModFile(forced);
                await Wait(() => vm.Dialog is ShareImportVm && !vm.IsBusy, 20000, "the receive sheet for a game part");
                intake = (ShareImportVm)vm.Dialog!;
                Check(intake.Plan.Assets[0].State == "refused" && intake.Plan.Assets[0].Why == "game",
                    "the receiver never takes a game part");
                vm.Dialog = null;
                // Both receive paths must have written their own log line, so a reader can tell a
                // confirmed look-alike from an unconfirmed one.
                Check(LogHas(new[] { "look-alike: the author confirmed" })
                      && LogHas(new[] { "small parts like the game's and no confirmation" }),
                    "the log tells both receive cases apart");
            }
            finally
            {
                // Runs whatever failed above. The file bytes come back first, and the hash and
                // likeness reset only if the asset can still be found.
                File.WriteAllBytes(file, before);
                var restored = p.FindAsset(id);
                if (restored != null)
                {
                    restored.Obj("source")["sha256"] = hashBefore;
                    RightsRecord.Of(restored)!.Remove("likeness");
                    // The restored entry is written back so the project holds the original hash
                    // and no leftover answer.
                    p.UpsertAsset(restored);
                }
            }
        }

    }
}
