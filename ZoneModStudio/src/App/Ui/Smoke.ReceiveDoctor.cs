/*
 * Two acceptance steps that drive the real window's view models and take screenshots.
 * ReceiveRefusals exports the open project, switches to another mod and plans an import of that
 * export, so a kept code that this PC already has must be refused. It then adds a refused model to
 * the plan, and re-judges a DLC1 gift mod as if DLC1 were absent, checking what each sheet shows.
 * DoctorPreviousVersion writes four probe paks into the mods folder, opens the mod doctor from the
 * mods page menu, checks the finding kinds and row wording, then deletes the paks. Both read and
 * change shared state on vm (project, index, dialog), and both end by clearing vm.Dialog.
 */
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
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Share;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Ui
{
    /// <summary>
    /// The acceptance pass: the real window, driven by setting its own controls
    /// (the same path a click takes) and taking screenshots at each step.
    /// </summary>
    public sealed partial class Smoke
    {
        /// <summary>
        /// fooPath must open a mod named Foo2 within five seconds, or the wait fails.
        /// </summary>
        private async Task ReceiveRefusals(string fooPath)
        {
            var oldProject = vm.S.Project!;
            // The export is taken before the switch, so it carries the previous project's records
            // and kept codes.
            JObject file = ModShare.Export(oldProject, vm.S.Index);
            /* keeping its own code is a clash with the sender's mod */
            vm.OpenProject(fooPath, true);
            await Wait(() => vm.S.Project?.ModName == "Foo2", 5000, "another mod is open");
            // The export goes through FileBytes and ParseFile, so the plan is made from the same
            // bytes a receiver would read.
            var plan = ModShare.Plan(ModShare.ParseFile(ModShare.FileBytes(file)), vm.S.Index);
            var sheet = new ShareImportVm(vm, plan);
            Check(plan.Records.Any(r => r.State == "refused" && r.Why == "own.sid.taken" && r.ClashWith != null),
                "a kept code that this PC already has (the sender's own mod) is refused");
            vm.Dialog = sheet;
            await Idle();
            await Shot("96b-receive-sidclash-uk-dark");
            /* a receiving mod can take on its own so it never wants models: with none in it, the model line does not
             * appear at all, and the one that is there says, as a fact, that a mod with models is the kind to make */
            Check(Find<FrameworkElement>("ShareAssetsRefused") == null, "no model line without models");
            // One refused asset with reason nocheck makes the model line appear, and RaiseAll
            // makes the sheet read the plan again; the expected text is the count-formatted
            // nocheck line, a space, then the base line.
            plan.Assets.Add(new ReceivedAsset { Id = "a7", State = "refused", Why = "nocheck" });
            sheet.RaiseAll();
            await Idle();
            Check(Find<FrameworkElement>("ShareAssetsRefused") != null
                  && sheet.AssetsRefusedLine == Loc.F("share.assets.refused.nocheck", 1) + " " + Loc.Get("share.assets.refused.base"),
                "a model not compared with the game is not taken and the sheet says what to do: " + sheet.AssetsRefusedLine);

            // A mod built only in memory, holding one own item based on the DLC1 DlcRation
            // prototype.
            var dlcMod = Project.Create("DlcGift", "Подарунок", "Gift", "");
            var ration = OwnEdit.Create(dlcMod, vm.S.Index, vm.S.Index.Get("dlc1", "ItemPrototypes", "DlcRation")!,
                "Сухпай «Подарунок»", "Gift ration", null);
            dlcMod.UpsertRecord(ration.Raw);
            OwnEdit.Prepare(dlcMod, vm.S.Index);
            var dlcPlan = ModShare.Plan(ModShare.ParseFile(ModShare.FileBytes(ModShare.Export(dlcMod, vm.S.Index))), vm.S.Index);
            var dlcSheet = new ShareImportVm(vm, dlcPlan);
            // Each record is judged again with RecordRefusal, passing false as its third argument;
            // a null reason makes it ready and any reason makes it refused, and Reload then shows
            // the new states.
            foreach (var r in dlcPlan.Records) { r.Why = ModShare.RecordRefusal(r.Raw, vm.S.Index, false); r.State = r.Why == null ? "ready" : "refused"; }
            dlcSheet.Reload();
            Check(dlcPlan.Records.All(x => x.Why == "own.refuse.dlc1"), "a PC without DLC1 refuses the DLC1 item (simulated by planning with no DLC1)");
            vm.Dialog = dlcSheet;
            await Idle();
            await Shot("96-receive-dlc1-uk-dark");
            vm.Dialog = null;
        }

        private async Task DoctorPreviousVersion()
        {
            // The sid of the first clone record is kept here because the Thief pak reuses it
            // below.
            vm.OpenProject(vm.S.ProjectPathFor("OwnSmokeB"), true);
            await Wait(() => vm.S.Project?.ModName == "OwnSmokeB", 5000, "the trader mod again");
            var kept = vm.S.Project!.RecordsOf("clone")[0].Str("sid");
            const string sib = "Stalker2/Content/GameLite/GameData/ItemPrototypes.cfg";
            // The probe mod ZmsProbeM ships a whole ItemPrototypes.cfg at its game path, which the
            // sibling row must name.
            var s = "ZmsC01 : struct.begin {refurl=ItemPrototypes.cfg;refkey=FakeMedkit}\n   SID = ZmsC01\nstruct.end\n";
            var a = new SortedDictionary<string, byte[]>(StringComparer.Ordinal) { [sib] = Encoding.UTF8.GetBytes(s) };
            File.WriteAllBytes(Path.Combine(ModsDir, "ZmsProbeM_P.pak"), PakWriterV8.Build(a, "../../../"));
            // The second pak holds only a Ukrainian text table with one key.
            var textA = new SortedDictionary<string, byte[]>(StringComparer.Ordinal)
            {
                [TextsPak.MemberPath("uk")] = ZoneModStudio.Core.Loc.LegacyLocresWriter.Write("ST_S2BaseGameLocalization",
                    new Dictionary<string, string> { ["sid_items_ZmsOwn_X_name"] = "x" })
            };
            File.WriteAllBytes(Path.Combine(ModsDir, "ZmsProbeOwn_P.pak"), PakWriterV8.Build(textA, "../../../"));
            const string baseF = "Stalker2/Content/GameLite/GameData/ItemPrototypes/Foo.cfg";
            var fooF = "FakeMedkit : struct.begin {bpatch}\n   Weight = 2.0\nstruct.end\n";
            var a2 = new SortedDictionary<string, byte[]>(StringComparer.Ordinal) { [baseF] = Encoding.UTF8.GetBytes(fooF) };
            File.WriteAllBytes(Path.Combine(ModsDir, "Foo_2_P.pak"), PakWriterV8.Build(a2, "../../../"));
            const string otherMod = "Stalker2/Content/GameLite/GameData/ItemPrototypes/Thief.cfg";
            // The kept sid is written in upper case, and the doubled braces give literal braces in
            // the interpolated string.
            var thiefF = $"{kept.ToUpperInvariant()} : struct.begin {{refurl=../ItemPrototypes.cfg;refkey=Bandage}}\n   SID = {kept.ToUpperInvariant()}\nstruct.end\n";
            var a3 = new SortedDictionary<string, byte[]>(StringComparer.Ordinal) { [otherMod] = Encoding.UTF8.GetBytes(thiefF) };
            File.WriteAllBytes(Path.Combine(ModsDir, "Thief_P.pak"), PakWriterV8.Build(a3, "../../../"));

            await GoMods();
            await ClickMenu(Need<Button>("ModsMore"), "ModsDoctor");
            // Waits up to 20 seconds for both the doctor sheet and the end of the busy state.
            await Wait(() => vm.Dialog is ModsDoctorVm && !vm.IsBusy, 20000, "the doctor sheet");
            var dlg = (ModsDoctorVm)vm.Dialog!;
            string[] want = { "sibling", "textclash", "sidclash", "orderboost" };
            // Each of the four kinds must appear, and a failure message lists every kind that was
            // found.
            foreach (var k in want) Check(dlg.Rows.Any(r => r.F.Kind == k), $"the doctor lists {k}: {string.Join(", ", dlg.Rows.Select(r => r.F.Kind).ToArray())}");
            var sib0 = dlg.Rows.First(r => r.F.Kind == "sibling");
            Check(sib0.Fix.Contains("ZmsProbeM") && sib0.Fix.Contains("ItemPrototypes.cfg"), "the sibling line names the mod and the file: " + sib0.Fix);
            Check(dlg.Rows.First(r => r.F.Kind == "orderboost").Fix.Contains("303"), "the order value is shown");
            await Shot("94-doctor-own-uk-dark");
            vm.Dialog = null;
            // Removes the four probe paks so later steps do not find them in the mods folder.
            foreach (var n in new[] { "ZmsProbeM_P.pak", "ZmsProbeOwn_P.pak", "Foo_2_P.pak", "Thief_P.pak" }) File.Delete(Path.Combine(ModsDir, n));
        }
    }
}
