/*
 * A UI smoke scenario for the faction feature opens the relations sheet and walks the three-step
 * new-group wizard: names, then parent, then friend and enemy pairs. It returns to the grid and
 * checks the saved faction record. It then builds the mod and reads the produced pak to confirm
 * the relation file in the DLC1 folder holds the new row. Finally it writes a foreign pak that
 * plants the same group name and waits for the next build to report E47, deleting that pak
 * whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        // ---------------------------------------------------------- RelationsSheet

        bool NewGroupSheetOpen() => World is FactionSheetVm;

        bool BackOnGrid() => World is RelationsSheetVm;

        /// <summary>The faction feature: new group, clash, planted-collision refusal.</summary>
        private async Task RelationsSheet(string modKey)
        {
            await WorldOpen("HomeRel", s => s is RelationsSheetVm);
            await Click("RelNewGroup");
            await Wait(NewGroupSheetOpen, 10000, "the new group sheet");
            // The cast throws if the open sheet is not a FactionSheetVm, so it doubles as a type
            // check.
            _ = (FactionSheetVm)World;
            await Type("FacNameUk", "Стражі");
            await Type("FacNameEn", "Wardens");
            Check(Find<FrameworkElement>("FacNameNote") != null, "the name note says it may not show in game");
            await OwnVariants("98b-new-group-step1");
            await Click("WorldNext");
            await ChooseWhere("FacParent:Neutrals", rb => true);
            await OwnVariants("98c-new-group-step2");
            await Click("WorldNext");
            await ChooseWhere("FacPairFriend", rb => rb.DataContext is FacPairVm pair && pair.B == "Player");
            await ChooseWhere("FacPairEnemy", rb => rb.DataContext is FacPairVm pair && pair.B == "Bandits");
            await OwnVariants("98d-new-group-step3");
            await Click("WorldFinish");
            await Wait(BackOnGrid, 10000, "back to the grid");
            RelationsSheetVm s = (RelationsSheetVm)World;
            Check(s.Rows.Any(x => x.Own), "the new group is a row with the «ВАША» tag");
            await Click("WorldCancel");
            // Single throws unless exactly one faction record exists, so this also proves the
            // wizard added one record and no more.
            JObject group = vm.S.Project.RecordsOf("faction").Single();
            Check(group.Str("name").EndsWith("_Wardens", StringComparison.Ordinal) && group.Str("parent") == "Neutrals",
                  $"the group record: {group.Str("name")}");
            BuildResultMark mark = MarkBuild();
            await Build();
            await WaitBuilt(mark, 30000);
            vm.Dialog = null;
            Dictionary<string, byte[]> pak = PakMembers(vm.LastBuild.PakPath);
            // The row must sit in the ZMS_<modKey>_new.cfg file with six spaces of indent, as "
            // <name> = Neutrals" followed by a newline.
            Check(pak.Keys.Any(k => k.StartsWith("Stalker2/Content/GameLite/DLCGameData/DLC1/RelationPrototypes/", StringComparison.Ordinal))
                  && WorldFile(pak, "DLC1/RelationPrototypes/ZMS_" + modKey + "_new.cfg").Contains("      " + group.Str("name") + " = Neutrals\n"),
                  "the row goes to the DLC1 folder");

            // A foreign pak that plants a group of the same name: the next build must refuse it.
            var planted = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
            // The planted name is upper-cased and mapped to Bandits, so the scenario expects the
            // refusal even when only letter case differs.
            planted["Stalker2/Content/GameLite/GameData/RelationPrototypes/Clash.cfg"] = Encoding.UTF8.GetBytes(
                "FC : struct.begin\n   SID = FC\n   Factions : struct.begin\n      "
                + group.Str("name").ToUpperInvariant() + " = Bandits\n   struct.end\nstruct.end\n");
            string clashPak = Path.Combine(ModsDir, "FactionClash_P.pak");
            File.WriteAllBytes(clashPak, PakWriterV8.Build(planted, "../../../"));
            try
            {
                await GoEditor();
                await Build();
                await Wait(() => vm.Dialog is ErrorVm er && er.CodeText.Contains("E47"), 15000,
                           "a planted foreign group with the same name is refused (E47)");
                vm.Dialog = null;
            }
            finally
            {
                // Runs even when the E47 wait times out, so the planted pak never stays in
                // ModsDir.
                File.Delete(clashPak);
            }
        }
    }
}
