/*
 * Scripted UI checks run against real weapon and armor cards. Each step drives the shared view
 * model `vm` and the shell, lets the UI settle with Idle or Wait, asserts with Check and captures
 * screenshots. The steps share card state: RealTechnicalNames and RealAllFields read whichever
 * card is open and expect GunAK74_ST. RealAllFields also expects MaxAmmo to be changed already, as
 * RealAkmPriceMagazine's RawSet does. The language, technical mode, window size and tab changed
 * for a shot are set back before the step returns.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZoneModStudio.App.Vm;
using ZoneModStudio.App.Views;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        async Task RealRoleLabels()
        {
            await Search("АКМ-74С", "KindWeapon");
            // The copies of AKM-74S are expected to fold into one grouped result keyed GunAK74_ST,
            // with at least five copies.
            var hit = Enumerable.FirstOrDefault(vm.Editor.Results, r => r.R.Key == "GunAK74_ST");
            Check(hit != null && hit.IsGroup && hit.CopyCount >= 5,
                "AKM-74S is one group with its copies: " + (hit == null ? "-" : hit.CopyCount.ToString()));

            // Expanding the group inserts child rows into Results, and Idle lets the list rebuild
            // before RoleText is read.
            vm.Editor.ToggleGroup(hit);
            await Idle();
            var roles = vm.Editor.Results.Where(r => r.IsChild).Select(r => r.RoleText).ToList();
            Check(roles.Contains(Loc.Get("ui.copy.guards")) && roles.Contains(Loc.Get("ui.copy.edition")), "copies carry plain roles: " + string.Join(", ", roles.ToArray()));
            await Shot("05-search-groups-uk-dark");

            // English is only needed for the second screenshot, so the language is switched back
            // straight after it.
            vm.SetLanguage("en");
            await Idle();
            await Shot("05-search-groups-en-dark");
            vm.SetLanguage("uk");
            await Idle();
            // ToggleGroup flips the state, so this collapses the group again; searching by key and
            // selecting then leaves GunAK74_ST as the open card.
            vm.Editor.ToggleGroup(Enumerable.First(vm.Editor.Results, r => r.R.Key == "GunAK74_ST"));
            await Search("GunAK74_ST", "KindWeapon");
            await SelectResult(r => r.R.Ref == "base:ItemPrototypes:GunAK74_ST", "GunAK74_ST again");
        }

        async Task RealTechnicalNames()
        {
            // Technical mode shows the SID chip; it is turned off afterwards so later screenshots
            // show plain names.
            vm.Technical = true;
            await Idle();
            Check(vm.Editor.Card.Sid == "GunAK74_ST" && Find<Button>("CopySid") != null, "the SID chip shows in technical mode");
            await Shot("31-technical-names-uk-dark");
            vm.Technical = false;
            await Idle();
        }

        async Task RealSevaRadiation()
        {
            await Search("SEVA_Neutral_Armor", "KindArmor");
            await SelectResult(r => r.R.Ref == "base:ItemPrototypes:SEVA_Neutral_Armor", "SEVA");
            // The value is entered as "75" but is shown with one decimal, so the check expects
            // "75.0".
            await SetField("armor.protection.Radiation", "75");
            Check(Row("armor.protection.Radiation").Edit.Value == "75.0", "radiation 75.0");
        }

        async Task RealAllFields()
        {
            await Choose("TabAll");
            // The raw tree builds asynchronously, so this waits up to 5000 ms for RawAll and a
            // non-empty Raw list.
            await Wait(() => vm.Editor.Card.RawAll != null && vm.Editor.Card.Raw.Count > 0, 5000, "raw tree");
            // Limiting the search to the general setup group finds MaxAmmo on the weapon record,
            // the value RawSet changes in RealAkmPriceMagazine.
            var node = FindNode(vm.Editor.Card.RawAll.Where(h => h.Rec.Group == "WeaponData/WeaponGeneralSetupPrototypes"), "MaxAmmo");
            Check(node != null && node.IsChanged, "MaxAmmo marked as changed in the tree");
            node.IsSelected = true;
            await Shot("22-all-fields-weapon-uk-dark");
            // Returning to the main tab lets later steps find their field rows.
            await Choose("TabMain");
        }

        async Task RealHeaderFolds()
        {
            var card = vm.Editor.Card;
            Check(card != null && !card.HeaderCollapsed, "the header starts open at 1280x800");
            var scroll = ShellView.Find<System.Windows.Controls.ScrollViewer>(shell, "CardScroll");
            Check(scroll != null && scroll.ScrollableHeight > 0, "the field list scrolls");

            // The list scrolls 420 pixels, or its full height if that is shorter, which should
            // fold the header into the bar.
            scroll.ScrollToVerticalOffset(Math.Min(scroll.ScrollableHeight, 420));
            await Wait(() => card.ShowStats == false, 3000, "the header bar");
            Check(!card.ShowStats && Find<FrameworkElement>("CardBar") != null, "the bar replaces the header and the stat strip");
            await Shot("21c-card-scrolled-uk-dark");

            scroll.ScrollToTop();
            await Wait(() => card.HeaderCollapsed == false, 3000, "the open header again");

            // A short window keeps the header folded instead of owning it.
            await Resize(960, 560);
            Check(card.HeaderCollapsed, "a short window keeps the header folded");
            // Uses width and height to restore the starting window size.
            await Resize(width, height);
            await Wait(() => card.HeaderCollapsed == false, 3000, "the header opens again in a tall window");
        }

        async Task RealAkmPriceMagazine()
        {
            await Search("GunAK74_ST", "KindWeapon");
            await SelectResult(r => r.R.Ref == "base:ItemPrototypes:GunAK74_ST", "GunAK74_ST");
            await SetField("item.cost", "2500");
            // The magazine row belongs to the magazine attachment record, whose stock value is 30,
            // not to the weapon record.
            Check(Row("weapon.magazine").F.Record.Key == "GunAK74_MagDefault" && Row("weapon.magazine").F.Vanilla == "30",
                "the magazine row edits the magazine attachment: " + Row("weapon.magazine").F.Record.Ref);
            // Setting MaxAmmo directly on the weapon record must leave the magazine row unedited;
            // the value 45 appears instead in a separate shadow row.
            await RawSet("WeaponData/WeaponGeneralSetupPrototypes", "MaxAmmo", "45");
            var shadow = ShadowRow("weapon.magazine");
            Check(Row("item.cost").Edit.Value == "2500.0" && shadow != null && shadow.Edit != null && shadow.Edit.Value == "45" && Row("weapon.magazine").Edit == null,
                "cost stored; the weapon-record magazine (the ZmsProofA S5 text) shows as its own row and the magazine row is untouched");
            Check(shadow.CanMoveToMagazine && shadow.ShadowText.Contains("30") && shadow.Label != Row("weapon.magazine").Label,
                "the weapon-record row says the game uses the magazine (30), has its own label and offers the move: " + shadow.Label + " · " + shadow.ShadowText);
            // Marks the magazine move as seen for this project with the answer "kept", then saves
            // the settings.
            ZoneModStudio.Core.Edit.MagazineMove.MarkSeen(vm.S.Settings.Data, vm.S.Project, "kept");
            vm.S.Save();
            NoJargon("the real weapon card");
            Check(vm.Editor.Card.Kicker.Contains(Loc.Get("ui.copy.regular.f")), "the kicker names the regular copy: " + vm.Editor.Card.Kicker);
        }
    }
}
