/*
 * These smoke steps drive the editor card through the shared view model and shell window, wait for
 * the UI with Wait and Idle, assert with Check, and save screenshots with Shot. Some steps depend
 * on state left by others. AllFieldsMaxAmmoChanged expects the MaxAmmo edit that RealAkm9Magazine
 * makes. TechnicalSidChip expects a card whose Sid is GunAK74_ST, which SearchGroupRoles leaves
 * selected.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ZoneModStudio.App.Views;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Ui
{
    // Offscreen smoke run and screenshot generator.
    public sealed partial class Smoke
    {
        private async Task CardHeaderFolds()
        {
            var card = vm.Editor.Card;
            // The header fold follows both the scroll offset and the window height, so each change
            // is awaited before the next one.
            Check(card != null && !card.HeaderCollapsed, "the header starts open at 1280x800");
            var scroll = ShellView.Find<ScrollViewer>(shell, "CardScroll");
            Check(scroll != null && scroll.ScrollableHeight > 0, "the field list scrolls");
            // Math.Min keeps the target inside the scrollable range; with a ScrollableHeight of
            // 300 the list scrolls to 300 rather than 420.
            scroll!.ScrollToVerticalOffset(Math.Min(scroll.ScrollableHeight, 420));
            await Wait(() => card!.HeaderCollapsed, 3000, "the header bar");
            Check(!card!.ShowStats && Find<FrameworkElement>("CardBar") != null, "the bar replaces the header and the stat strip");
            await Shot("21c-card-scrolled-uk-dark");
            scroll.ScrollToTop();
            await Wait(() => !card.HeaderCollapsed, 3000, "the open header again");
            // At 960x560 the header stays folded even when the list is at the top. Resizing back
            // to width and height restores the starting size for later steps.
            await Resize(960, 560);
            Check(card.HeaderCollapsed, "a short window keeps the header folded");
            await Resize(width, height);
            await Wait(() => !card.HeaderCollapsed, 3000, "the header opens again in a tall window");
        }

        private async Task SearchGroupRoles()
        {
            await Search("АКМ-74С", "KindWeapon");
            var group = vm.Editor.Results.FirstOrDefault(r => r.R.Key == "GunAK74_ST");
            // The group row counts its copies; at least five are required, and the message reports
            // the actual count or "-" when no group is found.
            Check(group != null && group.IsGroup && group.CopyCount >= 5, "AKM-74S is one group with its copies: " + (group == null ? "-" : group.CopyCount.ToString()));
            // Expanding the group adds child rows, and their RoleText values are compared against
            // localized role strings.
            vm.Editor.ToggleGroup(group);
            await Idle();
            var copies = vm.Editor.Results.Where(r => r.IsChild).Select(r => r.RoleText).ToList();
            Check(copies.Contains(Loc.Get("ui.copy.guards")) && copies.Contains(Loc.Get("ui.copy.edition")), "copies carry plain roles: " + string.Join(", ", copies));
            await Shot("05-search-groups-uk-dark");
            vm.SetLanguage("en"); await Idle();
            await Shot("05-search-groups-en-dark");
            vm.SetLanguage("uk"); await Idle();
            // Collapses the group again, then searches by key so GunAK74_ST is the selected card
            // for later steps.
            vm.Editor.ToggleGroup(vm.Editor.Results.First(r => r.R.Key == "GunAK74_ST"));
            await Search("GunAK74_ST", "KindWeapon");
            await SelectResult(r => r.R.Ref == "base:ItemPrototypes:GunAK74_ST", "GunAK74_ST again");
        }

        private async Task RealAkm9Magazine()
        {
            // A weapon record that lives only in the DLC1 item prototypes.
            await Search("GunAK9_ST", "KindWeapon");
            await SelectResult(r => r.R.Ref == "dlc1:ItemPrototypes:GunAK9_ST", "GunAK9_ST");
            var mag = Row("weapon.magazine");
            Check(mag!.F.Record.Ref == "dlc1:ItemPrototypes:GunAK9_MagDefault",
                "DLC1 magazine record: " + mag.F.Record.Ref);
            Check(mag.Experimental, "DLC1 field marked experimental");
            // MaxAmmo is set through the raw setup group and not through the weapon.magazine row,
            // so the shadow row must show the value stored on the _GS setup record.
            await RawSet("WeaponData/WeaponGeneralSetupPrototypes", "MaxAmmo", "50");
            var shadow = ShadowRow("weapon.magazine");
            Check(shadow != null && shadow.F.Record.Ref == "dlc1:WeaponData/WeaponGeneralSetupPrototypes:GunAK9_ST_GS"
                && shadow.Edit.Value == "50",
                "the DLC1 weapon-record value (the ZmsProofA S6 text) is stored on the setup record");
        }

        private async Task SevaRadiationEdit()
        {
            await Search("SEVA_Neutral_Armor", "KindArmor");
            await SelectResult(r => r.R.Ref == "base:ItemPrototypes:SEVA_Neutral_Armor", "SEVA");
            await SetField("armor.protection.Radiation", "75", null, "InheritOnly");
            // The entered "75" reads back with one decimal as "75.0".
            Check(Row("armor.protection.Radiation")!.Edit.Value == "75.0", "radiation 75.0");
        }

        private async Task AllFieldsMaxAmmoChanged()
        {
            await Choose("TabAll");
            await Wait(() => vm.Editor.Card.RawAll != null && vm.Editor.Card.Raw.Count > 0, 5000, "raw tree");
            // The search is limited to the setup-prototype group, because a MaxAmmo node in
            // another record would not carry the earlier edit.
            var node = FindNode(vm.Editor.Card.RawAll.Where(h => h.Rec.Group == "WeaponData/WeaponGeneralSetupPrototypes"), "MaxAmmo");
            Check(node != null && node.IsChanged, "MaxAmmo marked as changed in the tree");
            node!.IsSelected = true;
            await Shot("22-all-fields-weapon-uk-dark");
            await Choose("TabMain");
        }

        private async Task TechnicalSidChip()
        {
            vm.Technical = true; await Idle();
            Check(vm.Editor.Card.Sid == "GunAK74_ST" && Find<Button>("CopySid") != null, "the SID chip shows in technical mode");
            await Shot("31-technical-names-uk-dark");
            // Technical mode is switched off again so later screenshots show plain names.
            vm.Technical = false; await Idle();
        }
    }
}
