using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.World;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        // ============================================================
        // World upgrades: the shared tree with its variants, a taken
        // cell that cannot be picked, a weight effect fork, names and
        // price, the technicians (one of them in DLC1), and the built
        // pak's base, DLC1 and effect files.
        // ============================================================
        public async Task WorldUpgradeAk()
        {
            await GoEditor();

            await Search("АК-74", "KindAll");
            await SelectResult(r => r.R.Key == "GunAK74", "the AK-74");
            await ClickMenu(Need<Button>("CardMore"), "CardMenuUpg");
            await Wait(() => World is UpgradeSheetVm sheet
                && sheet.HasTarget, 10000, "the upgrade sheet");

            // This sheet instance is reused across the later steps, so the technician check reads
            // the same view model the grid step filled.
            var u = (UpgradeSheetVm)World;
            Check(u.HasTarget && u.AlsoLine != null
                && u.AlsoLine.Contains("Коршунова"),
                "the shared tree names the variants: " + u.AlsoLine);

            // a taken cell cannot be picked — E48
            var taken = u.Sections.SelectMany(s => s.Top.Concat(s.Down))
                .First(c => c.C.Key == "Body|0|Top");
            // Both the shown state and the command must refuse, so a cell that only looks taken
            // but still picks fails here.
            Check(taken.State == "taken" && !taken.PickCmd.CanExecute(null),
                "a taken cell cannot be picked (E48)");

            // pick an empty cell
            await Click("UpgCell:Body|0|Down");
            // The cell is read back from the record, not the UI, so the click must reach the
            // model.
            Check(UpgradeOps.Cell(u.Rec).Key == "Body|0|Down",
                "Body 0/Down picked");
            await OwnVariants("101-upgrade-grid");

            await Click("WorldNext");
            // the effect fork
            await Click("UpgEffectAdd");
            await Type("UpgEffectValue", "-50");
            // The value stays a string here. The same -50 must come out of the pak as "ValueMin =
            // -50%".
            await Wait(() => ((UpgradeSheetVm)World).EffectRows
                .Any(e => e.Donor == "WeightPos30Effect"
                    && e.Value == "-50"), 3000, "weight −50 %");
            await OwnVariants("101b-upgrade-effects");

            await Click("WorldNext");
            await Type("UpgNameUk", "Полегшення");
            await Type("UpgNameEn", "Lightening");
            await Type("UpgPrice", "111");
            await OwnVariants("101d-upgrade-names");

            await Click("WorldNext");
            Check(u.TechAuto && u.Techs.Count == 3
                && u.Techs.Count(t => t.Dlc) == 1,
                "all technicians (3, one in DLC1)");
            await OwnVariants("101c-upgrade-techs");

            await Click("WorldFinish");
            // Exactly one upgrade record is expected, so finishing twice would time out this wait.
            await Wait(() => vm.Dialog == null
                && vm.S.Project.RecordsOf("upgrade").Count == 1,
                5000, "the upgrade in the mod");

            // the mod builds; the pak carries the base and DLC1 technician
            // files and the effect fork
            var marker = MarkBuild();
            await Build();
            await WaitBuilt(marker);
            vm.Dialog = null;
            var members = PakMembers(vm.LastBuild.PakPath);
            // Index 0 is the upgrade the wait above proved is the only one.
            var sid = vm.S.Project.RecordsOf("upgrade")[0].Str("sid");
            var worldFile = "GameData/NPCPrototypes/ZMS_" + modKey + "_add.cfg";
            // One technician is in DLC1, so its patch goes in a separate file from the base one.
            var dlcFile = "DLCGameData/DLC1/NPCPrototypes/ZMS_" + modKey + "_add.cfg";
            Check(WorldFile(members, worldFile)
                    .Contains("UpgradePrototypeSID = " + sid)
                && WorldFile(members, dlcFile)
                    .Contains("DLC01_azot_0 : struct.begin {bpatch}"),
                "base and DLC1 technician files");
            Check(WorldFile(members, "EffectPrototypes/ZMS_" + modKey + "_new.cfg")
                .Contains("ValueMin = -50%"), "the effect fork");
        }

        /// <summary>An upgrade on a taken cell is refused by the rules
        /// themselves with E48.</summary>
        public async Task WorldUpgradeTakenCell()
        {
            var proj = vm.S.Project;
            var rec = UpgradeOps.New(proj, "weapon", "GunAK74_ST");
            // Names and an effect are set so the record is otherwise filled; the check expects E48
            // exactly.
            UpgradeOps.SetCell(rec, "Body", 0, "Top");   // already taken
            UpgradeOps.SetText(rec, "uk", "Т", "");
            UpgradeOps.SetText(rec, "en", "T", "");
            UpgradeOps.SetEffects(rec, new List<string[]>
                { new[] { "WeightPos30Effect", "-10" } });
            Check(UpgradeOps.Problem(vm.S.Index, proj, rec, null)
                == "err.E48.title", "a taken cell is refused with E48");
            Check(Loc.Get("err.E48.title").Length > 0, "E48 has a title");
        }

        /// <summary>After installing the world mod, My mods lists its world
        /// lines and the guide line.</summary>
        public async Task WorldMyMods()
        {
            await WorldInstall();
            await GoMods();
            var row = ModRow(WorldMod);
            Check(row != null && row.OwnLines.Count(l => l.Kind == "world") >= 8,
                "My mods lists the world lines: "
                + (row == null ? "-" : string.Join(" | ",
                    row.OwnLines.Select(l => l.Text).ToArray())));
            Check(row.OwnLines.Any(l => l.Text.Contains("Елеватор")
                    && l.Text.Contains("777")),
                "the guide line");
        }
    }
}
