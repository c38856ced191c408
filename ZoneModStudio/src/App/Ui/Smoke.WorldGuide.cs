/*
 * Drives the studio's UI end to end through the world editor's guide-point wizard, then builds the
 * mod and reads the packed files back. It creates a world mod, places the point and sets its yaw
 * on step 1, picks a game place name on step 2, and sets a price on step 3 before finishing. The
 * mod key is read right after the project is created, because every expected pak path is built
 * from it. Step 3 briefly rewrites the shared index's game version to show the squad-leader note,
 * then restores it.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Ui;

public sealed partial class Smoke
{
    async Task Guide()
    {
        await GoEditor();
        await Click("NewMod2");
        await CreateProject(WorldMod, "Світ");
        modKey = vm.S.Project.ModKey;
        await WorldOpen("HomeGuide", (WorldSheetVm s) => s is GuideSheetVm);
        var g = (GuideSheetVm)World!;
        await WorldPoint(GuidePoint);
        // Either the Unicode minus or the ASCII hyphen is accepted, so the check holds whichever
        // sign the Z line is formatted with.
        Check(g.Place.ZAuto && (g.Place.ZLine.Contains("−980") || g.Place.ZLine.Contains("-980")), "rule A+1: 1 m above the item nearby: " + g.Place.ZLine);
        await Type("WorldYaw", "45");

        // The sketch fills in after the yaw is typed, so this waits for at least two dots before
        // checking them.
        await Wait(() => g.Place.Dots.Count >= 2, 3000, "the facing");
        Check(g.Place.Dots.Count >= 2, "the sketch shows objects nearby and the point");
        await OwnVariants("97-guide-step1");
        await Click("WorldNext");
        Check(g.IsStep2, "step 2");
        await Choose("GuideNameGame");
        await Type("GuideNameSearch", "Елеватор");
        //the game's name arrives from the game folder on the background: filtering runs once it is in
        await Wait(() => g.Rows.Count > 0, 3000, "the game's place name");
        // The hit is matched by its key, not its place in the list, so other rows that match the
        // search do not change which one is clicked.
        await Click("GuideNameHit", (Button b) => b.DataContext is GuideNameHitVm n && n.Key == "sid_locations_loc_18_mill_name");
        Check(g.GameName && g.PickedName.Contains("Елеватор"), "the game name is picked: " + g.PickedName);
        await OwnVariants("97c-guide-step2");
        await Click("WorldNext");
        Check(g.IsStep3 && g.AllGuides && g.Rows.Count == 2, "all guides (2)");
        Check(!g.SquadNote && Find<FrameworkElement>("GuideSquadNote") == null, "the synthetic game is not 2.1: no squad-leader note");
        var gm = vm.S.Index.Meta.Obj("game");
        var gv = gm.Str("projectVersion");
        // The version is changed in place on the shared index, so the finally block puts it back
        // and raises every property. The later checks then see the real version even if an await
        // in between fails.
        try
        {
            gm["projectVersion"] = "2.1.0";
            g.RaiseAll();
            await Idle();
            Check(g.SquadNote && Find<FrameworkElement>("GuideSquadNote") != null, "game 2.1: step 3 says squad leaders do not offer Studio points");
        }
        finally { gm["projectVersion"] = gv; g.RaiseAll(); }
        await Idle();
        Check(!g.SquadNote && Find<FrameworkElement>("GuideSquadNote") == null, "the version is back");
        await Type("GuidePrice", "777");
        // The rank line updates after the price is typed, so a plain check could run too early.
        await Wait(() => g.RanksLine.Contains("777"), 3000, "the price and the rank line: " + g.RanksLine);
        await OwnVariants("97b-guide-step3");
        await Click("WorldFinish");
        await Wait(() => vm.Dialog is null && vm.S.Project.RecordsOf("guidepoint").Count == 1, 5000, "the guide point in the mod");
        Check(vm.Editor.History.Acts.Any(x => x.Type == "addworld"), "history has the act");
        // The marker is taken before Build and handed to WaitBuilt, which waits up to 30 s.
        var was = MarkBuild();
        await Build();
        await WaitBuilt(was, 30000);
        vm.Dialog = null;
        var paks = PakMembers(vm.LastBuild!.PakPath);
        //the file is the mod's own id, not one written anywhere here: a result that pasted an example name would miss it
        var arrivals = WorldFile(paks, $"FastTravelLocationPrototypes/ZMS_{modKey}_new.cfg");
        var lists = WorldFile(paks, $"FastTravelPrototypes/ZMS_{modKey}_add.cfg");
        var talkA = WorldFile(paks, $"DialogPrototypes/ZMS_{modKey}_add.cfg");
        var talkN = WorldFile(paks, $"DialogPrototypes/ZMS_{modKey}_new.cfg");
        Check(arrivals != null && lists != null && talkA != null && talkN != null, "four guide files: " + string.Join(", ", paks.Keys.ToArray()));
        Check(arrivals!.Contains("Name = loc_18_mill\n") && arrivals.Contains("Z = -980.0\n") && arrivals.Contains("Yaw = 45.0\n"), "the arrival record read back");
        // The entries [1] and [2] match the two guides counted on step 3.
        Check(lists!.Contains("[1] : struct.begin {bpatch}") && lists.Contains("[2] : struct.begin {bpatch}") && lists.Contains("RequiredMoney = 777.0"), "the list entries on both guides");
        // Both dialog files must carry the same index, one as the location and one as the action
        // parameter.
        Check(talkA!.Contains("LocationIndex = 13\n") && talkN!.Contains("DialogActionParam = 13\n"), "positions = vanilla count 13");
    }
}
