/*
 * Drives the editor UI through scripted steps and asserts on view-model state and on-screen
 * elements for three features: searching inside item descriptions, showing an English description
 * with a language tag, and the in-game stats block. Each method opens or searches records, waits
 * for the view model to settle, checks results, and captures screenshots. They share the `vm`
 * instance and its language, query and block settings, so each method restores what it changes.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml.Serialization;
using ZoneModStudio.App.Vm;

namespace ZoneModStudio.App.Ui;

public sealed partial class Smoke
{
    private async Task DescriptionSearch()
    {
        // Closing any open card first means the search results list is what shows after switching
        // to the editor.
        vm.Editor.CloseCard();
        await GoEditor();
        await ToggleButtonOn("DescScope", true);
        await Search("радіація", "KindAll");
        await Wait(() => vm.Editor.Results.Count >= 2, 8000, "description hits");
        // The snippet is lowercased and matched against a stem, so inflected forms of the query
        // word also pass.
        Check(vm.Editor.Results.Any(r => r.R.Key == "FakeRifle" && r.HasSnippet && r.SnipMatch.ToLowerInvariant().StartsWith("радіац")), "the rifle row has a snippet with the match");
        Check(vm.Editor.Results.Any(r => r.R.Key == "FakeMedkit"), "the medkit is found by «радіацію»");
        Check(Find<TextBlock>("ResultSnippet", null) != null, "the snippet line is on screen");
        await FullSet("70b-desc-search", false);

        await Search("ґрунтовий", "KindAll");
        // A query with no hits must produce the empty state, and its text must mention
        // descriptions while the description scope is on.
        Check(vm.Editor.NoResults && vm.Editor.NoResultsText.Contains("описах"), "nothing found in descriptions: " + vm.Editor.NoResultsText);
        await Shot("70b2-desc-nothing-uk-dark", false);

        await Search("опис: radiation", "KindAll");
        // With the scope toggled off, only the prefix can route the English query into
        // descriptions, so the following check tests the prefix alone.
        await ToggleButtonOn("DescScope", false);
        vm.SetLanguage("en");
        await Idle();
        await Search("desc: radiation", "KindAll");
        Check(vm.Editor.Results.Any(r => r.R.Key == "FakeSuit"), "the en prefix finds the suit");
        await Shot("70b-desc-search-en-dark", false);
        vm.SetLanguage("uk");
        await Idle();
        // Clearing the query leaves the editor empty for later steps.
        vm.Editor.Query = "";
        await Idle();
    }

    private async Task DescriptionFallback()
    {
        await OpenRecord("base:ItemPrototypes:FakeSuit");
        await Wait(() => vm.Editor.Card.HasDescription, 8000, "fallback description");
        // The check expects the English text with an EN tag, marked as a fallback.
        Check(vm.Editor.Card.DescFallback && vm.Editor.Card.DescLangTag == "EN", "the en text with the EN tag");
        Check(Find<FrameworkElement>("CardDescLang", null) != null, "the language tag is on screen");
        await ShotLight("70c-desc-fallback", false);
    }

    private async Task InGameBlock()
    {
        await OpenRecord("base:ItemPrototypes:FakeRifle");
        await Wait(() => vm.Editor.Card.HasInGame, 3000, "in-game block");
        var ig = vm.Editor.Card.InGame;
        // Folding first makes the one-line summary appear, so clicking it can be tested.
        ig.Open = false;
        await Idle();
        Check(Find<FrameworkElement>("InGameSummary", null) != null && ig.Summary.Contains("2,1") && ig.Summary.Contains("кг"), "folded: a one-line summary: " + ig.Summary);
        await ShotLight("71-ingame-folded", false);

        await Click("InGameSummary", null);
        // Opening must also be stored in `vm.S.InGameOpen`.
        Check(ig.Open && vm.S.InGameOpen, "the summary opens the block and the choice is kept");
        await Idle();
        Check(ig.HasBars && ig.Bars.Count == 5 && ig.Bars[0].WasNumber.Contains("2,1"), "five bars, damage ≈ 2,1: " + (ig.Bars.Count > 0 ? ig.Bars[0].WasNumber : "-"));
        Check(ig.HasCondition && Find<FrameworkElement>("InGameDurability", null) != null, "a weapon has the condition box");
        // Expected weight: 3,3 + 30 × 0,01 = 3,6, with a comma decimal separator under the uk
        // language.
        Check(ig.HasWeight && ig.WeightWas.StartsWith("3,6"), "weight with rounds 3,3 + 30 × 0,01: " + ig.WeightWas);
        Check(ig.HasPrice && ig.SellText.Contains("3") && ig.BuyText.Contains("10"), "sell and buy lines: " + ig.SellText + " / " + ig.BuyText);
        Check(Find<FrameworkElement>("InGame", null) != null && Find<FrameworkElement>("InGameBars", null) != null, "the block is on screen");

        ig.RankPicker.Select("experienced");
        await Idle();
        Check(ig.BuyText.Contains("9"), "the experienced rank changes the buy price: " + ig.BuyText);

        await Type("InGameDurability", "30", null);
        // Dropping durability to 30 should flag that traders won't buy the weapon, and 100 should
        // clear the flag.
        await Wait(() => ig.WontBuy, 3000, "a weapon at 30 % is not bought");
        await Type("InGameDurability", "100", null);
        await Wait(() => !ig.WontBuy, 3000, "bought again at 100 %");
        // Resetting to newbie restores the default buy price before the screenshots.
        ig.RankPicker.Select("newbie");
        await Idle();

        await FullSet("71-ingame", true);
        // Captures the block at scale 1.0 in a 960×560 window and at 1.5 in a 1280×720 window.
        await Fit("71-ingame-uk-dark-960x560", 1.0, 960, 560);
        await Fit("71-ingame-uk-dark-150pct", 1.5, 1280, 720);
    }
}
