using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Automation;
using System.Windows.Controls;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Ui
{
    /// <summary>
    /// The smoke's extra sheets: foreign-pak installs, the positions of the guides and the shared
    /// relations grid.
    /// </summary>
    public sealed partial class Smoke
    {
        /// <summary>A pak from "another author" in Mods with guides: the install changes the guide positions,
        /// and the world mod's guides follow + the doctor's action on Мої моди.</summary>
        public async Task WorldGuideIndex()
        {
            await WorldInstall();

            JObject reg = WorldRegistry()!;
            Check(reg != null && reg.Obj("world") != null, "the registry keeps the guide positions");

            // A foreign pak with a block of guides into the Mods — as another author writes it.
            var foreign = new SortedDictionary<string, byte[]>(StringComparer.Ordinal)
            {
                ["Stalker2/Content/GameLite/GameData/FastTravelPrototypes/Foreign.cfg"] = System.Text.Encoding.UTF8.GetBytes(
                    "[1] : struct.begin {bpatch}\n   Locations : struct.begin {bpatch}\n      FX1 : struct.begin\n         Name = FX1\n      struct.end\n      FX2 : struct.begin\n         Name = FX2\n      struct.end\n   struct.end\nstruct.end\n"),
            };
            string foreignPak = Path.Combine(ModsDir, "AForeignGuide_P.pak");
            // The pak goes into Mods before the doctor opens, so the doctor's scan already sees
            // the foreign guides.
            File.WriteAllBytes(foreignPak, PakWriterV8.Build(foreign, "../../../"));
            // The finally deletes the foreign pak even when a check throws, so it cannot change
            // guide positions in later tests.
            try
            {
                await GoMods();
                await ClickMenu(Need<Button>("ModsMore"), "ModsDoctor");
                // Both conditions are needed: the dialog can appear while the scan is still busy.
                await Wait(() => vm.Dialog is ModsDoctorVm && !vm.IsBusy, 20000, "the doctor sheet");
                ModsDoctorVm md = (ModsDoctorVm)vm.Dialog!;
                DoctorRowVm? row = md.Rows.FirstOrDefault(r => r.F.Kind == "guideindex");
                Check(row != null && row.HasAction && row.ActionLabel == Loc.Get("doctor.act.guides"),
                    "the doctor shows guideindex with «Перерахувати»: "
                    + string.Join(", ", md.Rows.Select(r => r.F.Kind).ToArray()));
                row!.ActionCmd.Execute(null);
                // The recount is done only when the busy flag drops and the doctor sheet has
                // closed.
                await Wait(() => !vm.IsBusy && vm.Dialog == null, 20000, "the recount");

                // The world mod's guides followed: 15 and 13.
                JObject after = WorldRegistry()!;
                // The -1 default makes a missing position fail the check below instead of
                // throwing.
                long first = after.Obj("world")!.Arr("guides").Cast<JObject>()
                    .First(x => x.Str("guideKey") == "[1]").Long("position", -1);
                long second = after.Obj("world")!.Arr("guides").Cast<JObject>()
                    .First(x => x.Str("guideKey") == "[2]").Long("position", -1);
                // The foreign block adds two locations, FX1 and FX2, under [1], so the expected
                // shift is two.
                Check(first == 15 && second == 13, "positions +2 on the guide the foreign mod changed: "
                    + first + ", " + second);

                // And the installed pak is re-read: it holds the new position.
                var members = PakMembers(Path.Combine(ModsDir, "WorldSmoke_P.pak"));
                // The trailing newline keeps a value such as 150 from matching.
                Check(WorldFile(members, "DialogPrototypes/ZMS_" + modKey + "_add.cfg")
                        .Contains("LocationIndex = 15\n"), "the installed pak is rewritten");
                Check(LogHas("guide point", "position 13 → 15"), "the recount is logged");
            }
            finally { File.Delete(foreignPak); }

            // Recount again once the foreign pak is gone.
            vm.S.MakeInstaller().ReindexGuides();
        }

        /// <summary>One widget shows both relations of a pair; the pair is one decision in one mod.</summary>
        public async Task FeatureRelationsGrid()
        {
            await WorldOpen("HomeRel", s => s is RelationsSheetVm);
            var g = (RelationsSheetVm)World!;
            Check(g.Rows.Count >= 8 && g.Rows[0].F == "Player",
                "the grid has the player and the main groups: " + g.Rows.Count);

            // The grid shows one cell for the Duty↔Freedom pair.
            await Click("RelCell:Duty:Freedom");
            Check(g.SelA == "Duty" && g.SelB == "Freedom", "the pair is selected");
            await Click("RelEnemy");                                  // the mirror cell moves together
            await Choose("RelBoth");                                  // both games

            // The reverse direction is checked, because only Duty to Freedom was clicked.
            Check(g.Mine("Freedom", "Duty") != null && g.LevelOf("Freedom", "Duty") == "enemy",
                "the mirror cell moves together");
            Check(g.Rec.Str("apply") == "both", "both games");

            // The record is one card in the workspace too.
            await OwnVariants("98-relations-grid");
            await Click("WorldFinish");
            // A count of one shows the pair is stored as a single record, not one per direction.
            await Wait(() => vm.Dialog == null && vm.S.Project.RecordsOf("relations").Count == 1,
                5000, "the relations in the mod");

            // The mark is taken before building so WaitBuilt waits for this build's result, not an
            // earlier one.
            BuildResultMark built = MarkBuild();
            await Build();
            await WaitBuilt(built, 30000);
            vm.Dialog = null;

            // Read back the built pak: the record for a new game, the quest for the current one.
            Dictionary<string, byte[]> members = PakMembers(vm.LastBuild!.PakPath);
            string? records = WorldFile(members, "RelationPrototypes/ZMS_" + modKey + "_new.cfg");
            string? quest = WorldFile(members, "QuestNodePrototypes/ZMS_" + modKey + "_new.cfg");
            // Enemy is written as -1000, the same value the quest sets below.
            Check(records != null && records.Contains("Duty<->Freedom = -1000"),
                "the record for a new game read back");
            Check(quest != null
                  && quest.Contains("FirstTargetSID = Duty\n   SecondTargetSID = Freedom\n")
                  && quest.Contains("RelationshipValue = -1000\n"),
                "the quest for the current game read back");
        }
    }
}
