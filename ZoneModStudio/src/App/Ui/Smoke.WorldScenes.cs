using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.World;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        // The lair code the campfire scene got; the move must retire it.
        string oldLair;

        // one scene: its two names, the place, the steps and a build
        async Task WorldCampfire()
        {
            await WorldOpen("HomeScene", s => s is SceneSheetVm);
            var sc = (SceneSheetVm)World;
            await Type("SceneNameUk", "Вогнище біля млина");
            await Type("SceneNameEn", "Campfire by the mill");
            await WorldPoint(ScenePoint);
            Check(sc.Place.ZAuto && WPlace.Of(sc.Rec).ZRule == "ca", "height from a game scene spot: " + sc.Place.ZLine);
            await OwnVariants("100c-scene-step1");

            await Click("WorldNext");                  // to the seats step
            await ChooseWhere("ScenePreset:campfire", rb => true);
            Check(sc.IsCampfire && SceneOps.Seats(sc.Rec) == 4 && sc.Watcher && sc.Guard && sc.Props,
                "4 seats, watcher, guard and props by default");
            await OwnVariants("100-scene-step2");

            await Click("WorldNext");                  // to the group step
            // the group is not a text box: it is a list of radio buttons, one per group that exists
            await ChooseWhere("SceneGroup:Neutrals", rb => true);
            Check(sc.Groups.Any(g => g.Own), "the own group is in the list");
            await OwnVariants("100d-scene-step3");

            await Click("WorldNext");                  // to the last step: the plan
            Check(sc.Preview.Count >= 6 && sc.Notes.Any(n => n.N.Key == "scene.ok.ground")
                  && sc.Notes.Any(n => n.N.Key == "scene.hostile"),
                "the drawing, flat ground and the bandit lair 180 m away: "
                + string.Join(", ", sc.Notes.Select(n => n.N.Key).ToArray()));
            await OwnVariants("100b-scene-preview");
            await Click("WorldFinish");
            // Finishing must add exactly one scene record and close the dialog.
            await Wait(() => vm.Dialog == null && vm.S.Project.RecordsOf("scene").Count == 1, 5000, "the scene in the mod");

            var scene = vm.S.Project.RecordsOf("scene")[0];
            // Kept in a field so WorldSceneMove can confirm that the move replaced this lair code.
            // WorldSceneMove therefore has to run after this method.
            oldLair = scene.Obj("sids").Str("lair");
            // The mark is taken before the build starts, so WaitBuilt waits for this build's
            // result and not an earlier one.
            BuildResultMark mark = MarkBuild();
            await Build();
            await WaitBuilt(mark, 30000);
            vm.Dialog = null;

            var members = PakMembers(vm.LastBuild.PakPath);
            string spawn = WorldFile(members, "SpawnActorPrototypes/WorldMap_WP/ZMS_" + modKey + "_new.cfg");
            string props = WorldFile(members, "DestructibleObjectPrototypes/ZMS_" + modKey + "_new.cfg");
            Check(spawn.Contains("ContextualActionSID = CA_sit_ground_bonfire")
                  && spawn.Contains("ContextualActionSID = CA_Binocular_Stand")
                  && spawn.Contains("SpawnType = ESpawnType::LairSpawner"), "seats, watcher and lair read back");
            // The trailing newline stops one ID from matching as the prefix of a longer one; for
            // example, 2400 does not match "ID = 24001".
            Check(props != null && ((System.Collections.IEnumerable)scene.Obj("sids").Arr("propIds")).Cast<long>().All(
                      i => i >= 2400 && i <= 3399 && props.Contains("ID = " + i + "\n")),
                "prop IDs in 2400–3399");
        }

        // editing, including the move that mints new codes and retires the old lair
        async Task WorldSceneMove()
        {
            // WorldCampfire left exactly one scene, so index 0 is that scene.
            var scene = vm.S.Project.RecordsOf("scene")[0];
            vm.OpenWorld(scene.Str("id"));
            await Wait(() => World is SceneSheetVm, 10000, "the scene opens for editing");

            await WorldPoint("425002, -620001");
            // The sheet is only checked for the new-code notice after the moved X has reached the
            // record.
            await Wait(() => WPlace.Of(World.Rec).X == 425002, 3000, "the move is noticed");
            Check(Find<FrameworkElement>("SceneNewCode") != null, "the sheet says the camp gets new codes");

            await Click("WorldFinish");
            await Wait(() => vm.Dialog == null, 5000, "saved");
            var saved = vm.S.Project.RecordsOf("scene")[0];
            // One move retires exactly one old lair, so the retired list holds one entry.
            Check(saved.Obj("sids").Str("lair") != oldLair && saved.Arr("retired").Count == 1,
                "new codes and one retired stub");
        }
    }
}
