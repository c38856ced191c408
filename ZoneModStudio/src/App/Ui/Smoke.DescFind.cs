/*
 * Smoke-test scenarios that drive the editor view model and the live window, then check both the
 * model state and named on-screen elements. They cover description search in both UI languages,
 * the description language fallback on a record card, and the in-game block with its bars, weight,
 * prices and durability. Each step awaits a helper that lets the UI settle before checking, and
 * screenshots record the results. Language, query and rank are put back at the end so later
 * scenarios start from defaults.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZoneModStudio.App.Vm;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        public async Task RunDescFind()
        {
            // Closes any open card first so the editor shows the result list instead.
            vm.Editor.CloseCard();
            await GoEditor();

            await ToggleButtonOn("DescScope", true);
            await Search("радіація");
            // Search runs asynchronously, so this waits up to 8000 ms for at least two hits before
            // checking them.
            await Wait(() => vm.Editor.Results.Count >= 2, 8000, "description hits");
            Check(vm.Editor.Results.Any(r => r.R.Key == "FakeRifle" && r.HasSnippet && r.SnipMatch.ToLowerInvariant().StartsWith("радіац")),
                  "the rifle row has a snippet with the match");
            Check(vm.Editor.Results.Any(r => r.R.Key == "FakeMedkit"),
                  "the medkit is found by «радіацію»");
            Check(Find<TextBlock>("ResultSnippet") != null, "the snippet line is on screen");
            await FullSet("70b-desc-search", false);

            await Search("ґрунтовий");
            // A query with no description match must give the empty state, and its text must
            // mention descriptions.
            Check(vm.Editor.NoResults && vm.Editor.NoResultsText.Contains("описах"),
                  "nothing found in descriptions: " + vm.Editor.NoResultsText);
            await Shot("70b2-desc-nothing-uk-dark");

            // Tries the Ukrainian prefix, then turns the scope off so that in English the "desc:"
            // prefix alone must pick description search.
            await Search("опис: radiation");
            await ToggleButtonOn("DescScope", false);
            vm.SetLanguage("en");
            await Idle();
            await Search("desc: radiation");
            Check(vm.Editor.Results.Any(r => r.R.Key == "FakeSuit"), "the en prefix finds the suit");
            await Shot("70b-desc-search-en-dark");

            // Restores Ukrainian and an empty query so the next scenario starts from the default
            // view.
            vm.SetLanguage("uk");
            await Idle();
            vm.Editor.Query = "";
            await Idle();
        }

        public async Task RunDescriptions()
        {
            await OpenRecord("base:ItemPrototypes:FakeSuit");
            // The check expects a fallback description shown with an EN tag.
            await Wait(() => vm.Editor.Card.HasDescription, 8000, "fallback description");
            Check(vm.Editor.Card.DescFallback && vm.Editor.Card.DescLangTag == "EN",
                  "the en text with the EN tag");
            Check(Find<FrameworkElement>("CardDescLang") != null, "the language tag is on screen");
            await ShotLight("70c-desc-fallback");
        }

        public async Task RunInGame()
        {
            await OpenRecord("base:ItemPrototypes:FakeRifle");
            await Wait(() => vm.Editor.Card.HasInGame, 3000, "in-game block");
            var ig = vm.Editor.Card.InGame;
            // Folds the block so the one-line summary appears and can be clicked.
            ig.Open = false;
            await Idle();
            Check(Find<FrameworkElement>("InGameSummary") != null && ig.Summary.Contains("2,1") && ig.Summary.Contains("кг"),
                  "folded: a one-line summary: " + ig.Summary);
            await ShotLight("71-ingame-folded");

            // A click on the summary opens the block; the choice is kept.
            await Click("InGameSummary");
            // vm.S.InGameOpen holds the kept choice, so opening through the summary must update it
            // as well.
            Check(ig.Open && vm.S.InGameOpen, "the summary opens the block and the choice is kept");
            await Idle();
            Check(ig.HasBars && ig.Bars.Count == 5 && ig.Bars[0].WasNumber.Contains("2,1"),
                  "five bars, damage ≈ 2," + "1: " + (ig.Bars.Count > 0 ? ig.Bars[0].WasNumber : "-"));
            Check(ig.HasCondition && Find<FrameworkElement>("InGameDurability") != null,
                  "a weapon has the condition box");
            // Expected weight: 3,3 + 30 × 0,01 = 3,6, with comma decimals as in the Ukrainian UI.
            Check(ig.HasWeight && ig.WeightWas.StartsWith("3,6"),
                  "weight with rounds 3,3 + 30 × 0,01: " + ig.WeightWas);
            Check(ig.HasPrice && ig.SellText.Contains("3") && ig.BuyText.Contains("10"),
                  "sell and buy lines: " + ig.SellText + " / " + ig.BuyText);
            Check(Find<FrameworkElement>("InGame") != null && Find<FrameworkElement>("InGameBars") != null,
                  "the block is on screen");

            ig.RankPicker.Select("experienced");
            await Idle();
            // The buy price checked at 10 for the default rank must show 9 for the experienced
            // rank.
            Check(ig.BuyText.Contains("9"),
                  "the experienced rank changes the buy price: " + ig.BuyText);
            await Type("InGameDurability", "30");
            // At 30 % durability the weapon must be refused, and setting 100 % must make it bought
            // again.
            await Wait(() => vm.Editor.Card.InGame.WontBuy, 3000, "a weapon at 30 % is not bought");
            await Type("InGameDurability", "100");
            await Wait(() => !vm.Editor.Card.InGame.WontBuy, 3000, "bought again at 100 %");
            // Resets the rank so the screenshots and later runs use the newbie prices.
            ig.RankPicker.Select("newbie");
            await Idle();
            await FullSet("71-ingame", true);
            // Renders at 960×560 with scale 1, then at 1280×720 with scale 1.5.
            await Fit("71-ingame-uk-dark-960x560", 1, 960, 560);
            await Fit("71-ingame-uk-dark-150pct", 1.5, 1280, 720);
        }
    }
}
