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
        private sealed partial class lu
        {
            // The runner and the values of the flow that this step class reads.
            internal Smoke csk;
            internal string r2Path;

            /// <summary>A second project, a damage edit, and the bar offer applied.</summary>
            public async Task Run()
            {
                await csk.GoEditor();
                await csk.Click("NewMod2");
                await csk.CreateProject("R2Mod", "Третій тест");
                // Kept so later steps can reach this second project's file after other projects
                // are opened.
                r2Path = csk.vm.S.Project.FilePath;

                await csk.OpenRecord("base:ItemPrototypes:FakeRifle");
                await csk.SetField("weapon.damage", "30", null, "InheritOnly", "FakeRifle_Player");
                // The offer is computed after the edit lands, so it is polled for up to three
                // seconds instead of read at once.
                await csk.Wait(delegate { return csk.vm.Editor.Card.Offer != null; }, 3000, "the bar offer");
                // The check is an exact double equality, so the offer must produce precisely 0.55,
                // not merely a value that rounds to it.
                csk.Check(csk.vm.Editor.Card.Offer.Offer.NewUi == 0.55, "0.42 × 30 / 23 = 0.55: " + csk.vm.Editor.Card.Offer.Offer.NewUi);

                var offer = csk.Find<FrameworkElement>("BarOffer");
                csk.Check(offer != null, "the offer is under the field");
                offer?.BringIntoView();
                await csk.Idle();
                // Without the idle after BringIntoView, layout may not have scrolled yet and the
                // screenshot could miss the offer.
                csk.Check(offer != null && csk.InWindow(offer), "the offer is on screen for the shot");
                await csk.ShotLight("71b-bar-offer");
                await csk.Click("BarOfferApply");
                var edit = csk.vm.S.Project.Edits.FirstOrDefault(delegate(ZoneModStudio.Core.Edit.EditEntry e) { return e.Path.Count == 1 && e.Path[0] == "DamageUI"; });
                csk.Check(edit != null && edit.Raw.Obj("origin").Str("from") == "bar-follow", "one DamageUI edit from bar-follow");
                // Applying the offer turns on bar-follow, which clears the pending offer; a
                // leftover offer here means the follow did not take.
                csk.Check(csk.vm.Editor.Card.Offer == null, "no offer while the bar follows");
                csk.Check(csk.vm.Editor.Card.InGame.Bars[0].Changed, "the damage bar shows the change");
                await csk.Shot("71b2-bar-applied-uk-dark");
            }

            /// <summary>
            /// An item's own card opens with its in-game block: no bars,
            /// no condition box, and the price block on screen for the shot.
            /// </summary>
            public async Task InGameBlock()
            {
                await csk.OpenRecord("base:ItemPrototypes:FakeMedkit");
                await csk.Wait(delegate { return csk.vm.Editor.Card.HasInGame; }, 3000, "in-game block on an item");
                var ig = csk.vm.Editor.Card.InGame;
                // The block may start collapsed; opening it makes the weight and price panels
                // exist before they are searched for.
                ig.Open = true;
                await csk.Idle();
                csk.Check(!ig.HasBars && ig.HasWeight && ig.HasPrice, "an item has weight and price only");
                // The condition check covers both the view model flag and the visual tree, so a
                // stray template element is also caught.
                csk.Check(!ig.HasCondition && csk.Find<FrameworkElement>("InGameDurability") == null, "no condition box on a medkit");
                var price = csk.Find<FrameworkElement>("InGamePrice");
                price?.BringIntoView();
                await csk.Idle();
                csk.Check(price != null && csk.InWindow(price), "the price block is on screen for the shot");
                await csk.ShotLight("71c-ingame-item");
            }
        }
    }
}
