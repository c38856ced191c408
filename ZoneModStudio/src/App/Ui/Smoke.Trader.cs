/*
 * Two smoke flows for the Smoke test class drive the editor UI through awaited helpers and assert
 * each expected state with Check. The first creates a project and clones one item. It then walks
 * the own-item wizard through base, names, a weight edit and the trader step, finishes, builds,
 * and reads the generator config from the built pak. The second opens a vanilla item's card, opens
 * the where sheet from the card menu, picks a trader and saves, then checks the project records
 * and the edit history. Both use shared class state such as vm, modKey, OwnSheet and the trader
 * constants, and each await waits for the UI state the next step reads.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        /// <summary>
        /// An own item made through the wizard with a trader picked on step 4,
        /// then built. The ItemGeneratorPrototypes blocks are checked inside
        /// the pak: one per stock list of the trader.
        /// </summary>
        private async Task _OwnWhereFlow()
        {
            await GoEditor();
            await Click("NewMod2");
            await CreateProject("OwnSmokeB", "\u0422\u043e\u0440\u0433\u043e\u0432\u0435\u0446\u044c \u0456 \u0441\u0445\u043e\u0432\u043e\u043a");
            // modKey is kept in the shared field because the config path checked in the pak after
            // the build is named after it.
            modKey = vm.S.Project.ModKey;

            await OwnClone("\u0410\u043f\u0442\u0435\u0447\u043a\u0430", "Medkit",
                "\u0410\u043f\u0442\u0435\u0447\u043a\u0430 \u00ab\u0421\u0438\u0434\u043e\u0440\u043e\u0432\u0438\u0447\u0430\u00bb",
                "Sidorovich medkit", "item", "item.cost", "250", 1, "base");
            await Click("HomeOwn");
            await OwnPickBase("\u0411\u0438\u043d\u0442", "Bandage", "base");
            await OwnNext();
            await OwnNames("\u0411\u0438\u043d\u0442 \u00ab\u0422\u043e\u0440\u0433\u043e\u0432\u0438\u0439\u00bb", "Trade bandage");
            await OwnNext();
            await OwnSet("item", "item.weight", "0,47");
            await OwnNext();

            // Step 4: the picker is empty while no trader is picked yet.
            Check(Find<FrameworkElement>("OwnWhereNone") != null,
                "nothing picked yet");
            // The count "2" given here is what the built config is later expected to hold as
            // MaxCount = 2.
            await PickTrader(TraderB, "2", true);
            Check(OwnSheet != null && OwnSheet.Where.Rows.Count == 1,
                "one trader row on step 4");
            var row = OwnSheet.Where.Rows[0];
            Check(row.Line.Contains("1\u20132") && row.Line.Contains("100"),
                "chance and count on the row: " + row.Line);
            // Formatting the price string with an empty argument and trimming it leaves only its
            // fixed wording, so the row is matched on the label whatever the price value is.
            Check(row.Line.Contains(Loc.F("own.trader.price", "").Trim()),
                "the price line: " + row.Line);
            Check(Find<FrameworkElement>("OwnTradersNote") != null
                  && Find<FrameworkElement>("OwnTradersExp") == null
                  && Find<FrameworkElement>("OwnExp") != null,
                "the restock note and one Experimental note for the sheet");

            await OwnVariants("89-own-step4-trader");
            await OwnFinish(2);

            var proj = vm.S.Project;
            var meds = proj.Records[1];
            // Traders is asked twice: once for exactly one entry, and once for that entry having a
            // non-null Elem.
            Check(ZoneModStudio.Core.Records.WhereOps.Traders(meds).Count == 1
                  && ZoneModStudio.Core.Records.WhereOps.Traders(meds)[0].Elem != null,
                "the where entry is stored with its element name");

            // The marker is taken before Build is awaited and is handed to WaitBuilt with a 20000
            // limit, so the wait is tied to this build.
            var built = MarkBuild();
            await Build();
            await WaitBuilt(built, 20000);
            // The dialog is cleared so later UI lookups don't see the build dialog.
            vm.Dialog = null;
            var pak = PakMembers(vm.LastBuild.PakPath);
            var cfg = "Stalker2/Content/GameLite/GameData/ItemGeneratorPrototypes/ZMS_"
                      + modKey + "_add.cfg";
            Check(pak.ContainsKey(cfg),
                "the pak has ZMS_<key>_add.cfg: "
                + string.Join(", ", pak.Keys.ToArray()));
            var text = Encoding.UTF8.GetString(pak[cfg]);
            // Base-level blocks of the trader structs: one per stock list of
            // the trader (both seeded lists), each with the distribution.
            int blocks = text.Split('\n').Count(l =>
                l.EndsWith(" : struct.begin {bpatch}", StringComparison.Ordinal)
                && !l.StartsWith(" ", StringComparison.Ordinal));
            Check(blocks == 2 && text.Contains("bAllowSameCategoryGeneration = true")
                  && text.Contains("MaxCount = 2"),
                "one block per stock list of the trader (2): " + blocks);
            Check(LogHas("trader picker: 1 trader(s) sell the item"),
                "the pick is logged");
        }

        /// <summary>
        /// The plain Where sheet on a vanilla item: the sheet is Experimental
        /// and is saved through History as an "addwhere" act.
        /// </summary>
        private async Task _OwnWhereSheet()
        {
            await GoEditor();
            await Search("FakeMedkit", "KindAll");
            vm.Technical = true;             // the template filter lists the item
            // The search is repeated after the switch so the results reflect it, and Technical is
            // turned back off once the item is selected.
            await Search("FakeMedkit", "KindAll");
            await SelectResult(r => r.R.Key == "FakeMedkit", "the fake medkit");
            vm.Technical = false;
            await Idle();

            await ClickMenu(Need<Button>("CardMore"), "CardMenuWhere");
            await Wait(() => vm.Dialog is WhereSheetVm,
                       3000, "the where-else sheet");
            Check(Find<FrameworkElement>("WhereTag") != null,
                "the sheet is Experimental");

            await PickTrader(TraderVillage, null, false);
            Check(((WhereSheetVm)vm.Dialog).Where.Rows.Count == 1,
                "the second trader is listed");
            await OwnVariants("89c-own-where-vanilla");

            await Click("WhereSave");
            // Both conditions must hold within 3000: the sheet closed and exactly one "addition"
            // record, so a sheet left open or a second record fails the wait.
            await Wait(() => vm.Dialog == null
                            && vm.S.Project.RecordsOf("addition").Count == 1,
                       3000, "the addition in the mod");
            Check(vm.Editor.History.Acts.Any(a => a.Type == "addwhere"),
                "history has the act");
            // The card is closed and Idle awaited so the flow ends with no card open.
            vm.Editor.CloseCard();
            await Idle();
        }
    }
}
