/*
 * Two UI smoke steps drive the editor through the view model, then check its state and take
 * screenshots. ApplyBarOffer creates a project, changes a weapon's damage, waits for the
 * damage-bar offer, checks its value and applies it. It then confirms the project holds a DamageUI
 * edit marked bar-follow and that the offer is gone. InGameItem opens a medkit and checks that its
 * in-game block shows weight and price only. Each step scrolls its target into view and waits for
 * idle before the shot.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        private async Task ApplyBarOffer()
        {
            await GoEditor();
            await Click("NewMod2");
            await CreateProject("R2Mod", "Третій тест");
            // The new project's path is kept in the r2Path field of this partial class.
            r2Path = vm.S.Project.FilePath;
            await OpenRecord("base:ItemPrototypes:FakeRifle");
            await SetField("weapon.damage", "30", null, "InheritOnly", "FakeRifle_Player");
            await Wait(() => vm.Editor.Card.Offer != null, 3000, "the bar offer");
            // 0.42 × 30 / 23 is about 0.5478, so this exact comparison passes only if NewUi is
            // already rounded to 0.55.
            Check(vm.Editor.Card.Offer.Offer.NewUi == 0.55,
                "0.42 × 30 / 23 = 0.55: " + vm.Editor.Card.Offer.Offer.NewUi);

            var offer = Find<System.Windows.FrameworkElement>("BarOffer");
            Check(offer != null, "the offer is under the field");
            offer?.BringIntoView();
            // Waiting for idle lets the scroll finish before InWindow is tested.
            await Idle();
            Check(offer != null && InWindow(offer), "the offer is on screen for the shot");
            await ShotLight("71b-bar-offer");
            await Click("BarOfferApply");

            // The applied offer is expected as an edit on the single-segment path DamageUI.
            var edit = vm.S.Project.Edits
                .FirstOrDefault(e => e.Path.Count == 1 && e.Path[0] == "DamageUI");
            Check(edit != null && edit.Raw.Obj("origin").Str("from") == "bar-follow",
                "one DamageUI edit from bar-follow");
            Check(vm.Editor.Card.Offer == null, "no offer while the bar follows");
            Check(vm.Editor.Card.InGame.Bars[0].Changed,
                "the damage bar shows the change");
            await Shot("71b2-bar-applied-uk-dark");
        }

        private async Task InGameItem()
        {
            await OpenRecord("base:ItemPrototypes:FakeMedkit");
            await Wait(() => vm.Editor.Card.HasInGame, 3000, "in-game block on an item");
            var inGame = vm.Editor.Card.InGame;
            // Opening the block lays out its content so Find can reach named elements.
            inGame.Open = true;
            await Idle();
            Check(!inGame.HasBars && inGame.HasWeight && inGame.HasPrice,
                "an item has weight and price only");
            // The condition box must be absent both in the view model and in the visual tree.
            Check(!inGame.HasCondition
                && Find<System.Windows.FrameworkElement>("InGameDurability") == null,
                "no condition box on a medkit");
            var price = Find<System.Windows.FrameworkElement>("InGamePrice");
            price?.BringIntoView();
            await Idle();
            Check(price != null && InWindow(price), "the price block is on screen for the shot");
            await ShotLight("71c-ingame-item");
        }
    }
}
