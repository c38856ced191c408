/*
 * Drives the upgrade sheet end to end as a smoke test, then checks what it produced. It picks the
 * own weapon as the target through the search, fills the effect, names and price pages, and
 * finishes. It then builds the mod and reads the packed config files. Those checks depend on the
 * finish step having created exactly one upgrade record, whose sid they look for.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ZoneModStudio.Core.Text;
using ZoneModStudio.Core.World;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        /// <summary>The upgrade on screen: the own weapon as the target through its search,
        /// an effect, the names and the price, then the build: the fork's tree has it,
        /// the game AK's tree is not patched, the technicians learn it.</summary>
        private async Task WeaponUpgrade()
        {
            // Waits until the opened world is an UpgradeSheetVm, so the cast on the next line
            // holds.
            await WorldOpen("HomeUpg", s => s is Vm.UpgradeSheetVm);
            var own = (Vm.UpgradeSheetVm)World;
            await Type("UpgTargetSearch", "Мисливець");
            // The hit must be visible within 3000 ms before it is clicked.
            await Wait(() => Find<System.Windows.Controls.ListBoxItem>("UpgTargetHit")?.Visibility
                == System.Windows.Visibility.Visible, 3000, what: "the own weapon in the target search");
            // Only the hit whose OwnId equals ak.Id is clicked, so a game weapon is not picked.
            await Click("UpgTargetHit", b => b.DataContext is Vm.UpgTargetHitVm m && m.OwnId == ak.Id);
            Check(own.HasTarget && own.TargetLine == Loc.F("wpn.upg.own", "АК „Мисливець“"),
                "the target is the own weapon: " + own.TargetLine);
            await Click("UpgCell:Body|1|Down");
            await OwnVariants("116-upgrade-clone");
            await Click("WorldNext");
            await Click("UpgEffectAdd");
            await Type("UpgEffectValue", "-20");
            await Click("WorldNext");
            await Type("UpgNameUk", "Мисливський корпус");
            await Type("UpgNameEn", "Hunter body");
            await Type("UpgPrice", "300");
            await Click("WorldNext");
            await Click("WorldFinish");
            // Requiring exactly one record makes index 0 on the next line the new upgrade.
            await Wait(() => vm.Dialog == null && vm.S.Project.RecordsOf("upgrade").Count == 1, 5000, what: "the upgrade in the mod");
            var r = vm.S.Project.RecordsOf("upgrade")[0];
            Check(UpgradeOps.TargetOwn(r) == ak.Id, "the upgrade is only for the own weapon");
            // The mark is taken before Build so WaitBuilt can tell this build from an earlier one.
            var build = MarkBuild();
            await Build();
            await WaitBuilt(build, 30000);
            vm.Dialog = null;
            var pak0 = PakMembers(vm.LastBuild.PakPath);
            var tree = WorldFile(pak0, "WeaponGeneralSetupPrototypes/ZMS_" + modKey + "_new.cfg");
            var fork = WorldFile(pak0, "GameData/WeaponData/WeaponGeneralSetupPrototypes/ZMS_" + modKey + "_add.cfg");
            // The trailing newline keeps a longer sid with the same prefix from matching.
            Check(tree.Contains("= " + r.Str("sid") + "\n"), "the fork's tree has the own upgrade");
            // A missing fork file also counts as not patched.
            Check(fork == null || !fork.Contains("UpgradePrototypeSIDs : struct.begin {bpatch}"),
                "the game AK's tree is not patched");
            var man0 = WorldFile(pak0, "NPCPrototypes/ZMS_" + modKey + "_add.cfg");
            Check(man0.Contains("UpgradePrototypeSID = " + r.Str("sid")), "the technicians learn it");
        }
    }
}
