/*
 * Runs two UI smoke-test steps through a shared Smoke runner, which must be set in the smoke field
 * first. The first step creates a second project, edits a rifle's damage, checks the bar offer
 * that appears, applies it and confirms the resulting edit. The second step opens an item and
 * checks its in-game block. Both steps read view-model state through smoke.vm and take screenshots
 * once the target element is scrolled into view.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using ZoneModStudio.App.Vm;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        private sealed partial class R2CardSteps
        {
            // The runner and the values of the flow that this step class reads.
            internal Smoke smoke;
            internal string r2Path;

            /// <summary>A second project, a damage edit, and the bar offer applied.</summary>
            public async Task SecondProjectBarOffer()
            {
                await smoke.GoEditor();
                await smoke.Click("NewMod2");
                await smoke.CreateProject("R2Mod", "Третій тест");
                // Read right after CreateProject, so the path belongs to the project just made.
                r2Path = smoke.vm.S.Project.FilePath;

                await smoke.OpenRecord("base:ItemPrototypes:FakeRifle");
                await smoke.SetField("weapon.damage", "30", null, "InheritOnly", "FakeRifle_Player");
                // The offer appears asynchronously after the edit, so the step polls for it with a
                // 3000 timeout and a label.
                await smoke.Wait(delegate { return smoke.vm.Editor.Card.Offer != null; }, 3000, "the bar offer");
                // The comparison is exact. 0.42 × 30 / 23 is about 0.5478, so NewUi must already
                // be rounded to two places for it to equal 0.55.
                smoke.Check(smoke.vm.Editor.Card.Offer.Offer.NewUi == 0.55, "0.42 × 30 / 23 = 0.55: " + smoke.vm.Editor.Card.Offer.Offer.NewUi);

                var offer = smoke.Find<FrameworkElement>("BarOffer");
                smoke.Check(offer != null, "the offer is under the field");
                // The null-conditional call keeps a missing element from throwing; the Check above
                // has already recorded that failure.
                offer?.BringIntoView();
                await smoke.Idle();
                smoke.Check(offer != null && smoke.InWindow(offer), "the offer is on screen for the shot");
                await smoke.ShotLight("71b-bar-offer");
                await smoke.Click("BarOfferApply");
                // The path must have exactly one segment, DamageUI.
                var edit = smoke.vm.S.Project.Edits.FirstOrDefault(delegate(ZoneModStudio.Core.Edit.EditEntry e) { return e.Path.Count == 1 && e.Path[0] == "DamageUI"; });
                smoke.Check(edit != null && edit.Raw.Obj("origin").Str("from") == "bar-follow", "one DamageUI edit from bar-follow");
                // Applying the offer makes the bar follow, which clears the offer.
                smoke.Check(smoke.vm.Editor.Card.Offer == null, "no offer while the bar follows");
                smoke.Check(smoke.vm.Editor.Card.InGame.Bars[0].Changed, "the damage bar shows the change");
                await smoke.Shot("71b2-bar-applied-uk-dark");
            }

            /// <summary>
            /// An item's own card opens with its in-game block: no bars,
            /// no condition box, and the price block on screen for the shot.
            /// </summary>
            public async Task InGameBlock()
            {
                await smoke.OpenRecord("base:ItemPrototypes:FakeMedkit");
                await smoke.Wait(delegate { return smoke.vm.Editor.Card.HasInGame; }, 3000, "in-game block on an item");
                var ig = smoke.vm.Editor.Card.InGame;
                // Expands the block, and Idle lets the layout settle before the checks.
                ig.Open = true;
                await smoke.Idle();
                smoke.Check(!ig.HasBars && ig.HasWeight && ig.HasPrice, "an item has weight and price only");
                // Checks both the view-model flag and that no durability element was rendered.
                smoke.Check(!ig.HasCondition && smoke.Find<FrameworkElement>("InGameDurability") == null, "no condition box on a medkit");
                var price = smoke.Find<FrameworkElement>("InGamePrice");
                price?.BringIntoView();
                await smoke.Idle();
                smoke.Check(price != null && smoke.InWindow(price), "the price block is on screen for the shot");
                await smoke.ShotLight("71c-ingame-item");
            }
        }
    }
}
