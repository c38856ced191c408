/*
 * A UI smoke step that drives the stash sheet by clicking and typing, waits on the view model's
 * dialog state after each input, and then builds the mod and checks the stash generator file
 * packed into it. The steps must run in this order because each wait depends on state that the
 * previous input produced.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Records;

namespace ZoneModStudio.App.Ui;

public sealed partial class Smoke
{
    // The stash sheet, end to end: two own items go in, too many weapons are refused under the
    // weapon's own row, and the built mod carries both items in the stash generator.
    private async Task WeaponStash()
    {
        // Closes any open card, clears the query and lets the editor settle with Idle before the
        // home stash button is clicked.
        await GoEditor();
        vm.Editor.CloseCard();
        vm.Editor.Query = "";
        await Idle();
        await Click("HomeStash");

        // The sheet may take up to 30 seconds to appear, since the timeouts are in milliseconds.
        await Wait(() => vm.Dialog is StashSheetVm, 30000, "the stash sheet");
        await Type("StashNameUk", "Схрон зброяра");
        await Type("StashNameEn", "Gunsmith stash");
        await Type("StashPoint", "195297.6, -558723.9");
        // The point must parse into HasPoint before the two StashNext clicks move the sheet
        // forward.
        await Wait(() => vm.Dialog is StashSheetVm { HasPoint: true }, 3000, "the point");
        await Click("StashNext");
        await Click("StashNext");

        string[][] ownRows =
        [
            ["Дев", "Дев'ятка"],
            ["Мисливські", "Мисливські"],
        ];
        // Each row pairs a search text with the name prefix that an own hit must start with, and
        // waiting for that hit keeps the click from racing the search results.
        foreach (var row in ownRows)
        {
            await Click("StashAdd");
            await Type("StashAddSearch", row[0]);
            await Wait(() => StashSheet.Hits.Any(o => o.Mine && o.Name.StartsWith(row[1])),
                3_000, $"own hit for {row[1]}");
            await Click("StashHit", b => b?.DataContext is StashHitVm && ((StashHitVm)b.DataContext).Mine && ((StashHitVm)b.DataContext).Name.StartsWith(row[1]));
        }
        // Each count goes into the row chosen by its DataContext name, and with 2 and 60 the sheet
        // must report no content problem and exactly two items.
        await Type("StashItemCount", "2", t => t.DataContext is StashItemRowVm && ((StashItemRowVm)t.DataContext).Name.Contains("Дев'ятка"));
        await Type("StashItemCount", "60", t => t.DataContext is StashItemRowVm && ((StashItemRowVm)t.DataContext).Name.Contains("Мисливські"));
        await Wait(() => vm.Dialog is StashSheetVm { ContentProblem: null, ItemList.Count: 2 },
            3000, "the content to apply");

        // Too many weapons: the sheet keeps every row, and the problem lands under the row that earns it.
        await Type("StashItemCount", "6", t => t.DataContext is StashItemRowVm && ((StashItemRowVm)t.DataContext).Name.Contains("Дев'ятка"));
        await Wait(() => vm.Dialog is StashSheetVm { ContentProblem.Length: > 0 },
            3000, "six weapons are refused");
        // The row is found by name so that its own Problem can be compared with the localized
        // weapon-count text.
        var nine = StashSheet.ItemList.First(r => r.Name.Contains("Дев'ятка"));
        Check(nine.HasProblem && nine.Problem == Loc.Get("stash.count.weapon")
              && StashSheet.ContentProblem == null,
            "the limit shows under the weapon's own row, not under the coupons");

        await OwnVariants("117-wpn-stash");

        // Going back to 2 must clear the problem before StashFinish is clicked.
        await Type("StashItemCount", "2", t => t.DataContext is StashItemRowVm && ((StashItemRowVm)t.DataContext).Name.Contains("Дев'ятка"));
        await Wait(() => vm.Dialog is StashSheetVm { ContentProblem: null, ItemList.Count: 2 },
            3000, "back to two");
        await Click("StashFinish");
        // Finishing must close the dialog and leave exactly one stash record in the project.
        await Wait(() => vm.Dialog == null && vm.S.Project.RecordsOf("stash").Count == 1,
            5000, "the stash in the mod");
        var sid = new StashRecord(vm.S.Project.RecordsOf("stash")[0]);
        var wpn = WpnRecord("ПТМ «Дев'ятка»");
        // The mark is taken before Build and passed to WaitBuilt, which waits up to 30 seconds.
        var builtAt = MarkBuild();
        await Build();
        await WaitBuilt(builtAt, 30000);
        vm.Dialog = null;

        // The generator config is read from the built pak's members by its path.
        var cfg = WorldFile(PakMembers(vm.LastBuild.PakPath), $"ItemGeneratorPrototypes/ZMS_{modKey}_new.cfg");
        Check(cfg != null && cfg.Contains("Category = EItemGenerationCategory::WeaponPistol")
              && cfg.Contains($"ItemPrototypeSID = {wpn.Sid}"), "the own pistol in the stash generator");
        Check(cfg.Contains("Category = EItemGenerationCategory::Ammo")
              && cfg.Contains($"ItemPrototypeSID = {ammo.Sid}"), "the own ammo under Ammo (the ZoneParkour stash shape)");
        Check(sid.Items.Count == 2, "two lines in the stash");
    }
}
