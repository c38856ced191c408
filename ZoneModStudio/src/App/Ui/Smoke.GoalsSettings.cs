/*
 * Drives the studio through goal search and the Settings page as scripted UI checks with
 * screenshots. GoalSearchExample searches Ukrainian queries, checks which goals appear, clicks
 * goal actions and checks which field the opened card aims at. It then checks layout at two window
 * sizes and English queries, and restores Ukrainian and an empty query. The view model `vm`
 * carries state between steps, so their order matters.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ZoneModStudio.App.Ui;

public sealed partial class Smoke
{
    /// <summary>32–32f Studio Goals — search, real drill-in and the planned-ability card.</summary>
    public async Task GoalSearchExample()
    {
        // Starts in the editor with no card open, so the later card checks only see cards opened
        // by this method.
        await GoEditor();
        vm.Editor.CloseCard();
        await Search("вага", "KindAll");
        var weight = vm.Editor.Goals.FirstOrDefault(g => g.Hit.Id == "weight");
        Check(weight != null && weight.Actions.Any(x => x.Id == "GoalExample"),
            "«вага» leads to the weight field with an example item from the game");
        await Shot("32-goal-search-uk-dark");

        await Click("GoalExample");
        await Wait(() => vm.Editor.Card != null, 5000, "the example card");
        await Idle();
        // Requires both the field's definition id and the very row returned by Row, so the card
        // must land on the visible weight row itself.
        Check(vm.Editor.LastAimed != null && vm.Editor.LastAimed.F.Def.Id == "item.weight"
              && vm.Editor.LastAimed == Row("item.weight"),
            "the example opens its card at the weight field: " + (vm.Editor.Card?.Title ?? "-"));
        await Shot("32f-goal-example-card-uk-dark");

        vm.Editor.CloseCard();
        await Search("переносна вага", "KindAll");
        // The carry goal must come first in the list and be flagged IsNotYet.
        Check(vm.Editor.Goals.Count > 0 && vm.Editor.Goals[0].Hit.Id == "carry" && vm.Editor.Goals[0].IsNotYet,
            "carry weight: not editable in Studio yet");
        await Shot("32b-goal-notyet-uk-dark");
        await Search("мутант", "KindAll");
        await Click("GoalMutants");
        // The goal action replaces the result list asynchronously, so this waits up to 5000 ms for
        // the Bloodsucker record before selecting it.
        await Wait(() => vm.Editor.Results.Any(r => r.R.Key == "Bloodsucker"), 5000, "mutant records after the goal action");
        Check(!vm.Technical, "the mutant list leaves the technical names setting off");
        await SelectResult(r => r.R.Key == "Bloodsucker", "Bloodsucker");
        Check(Row("npc.hp") != null && vm.Editor.LastAimed == Row("npc.hp"), "the mutant card opens at the Health field");
        await Shot("32c-goal-mutants-uk-dark");

        // Clears the kind filter, query and card so every GoalFits call starts from a blank
        // editor.
        await Choose("KindAll");
        vm.Editor.Query = "";
        vm.Editor.CloseCard();
        await Idle();
        // Each query is checked at 960×560 and 1280×720; a null name skips the screenshot.
        await GoalFits("вага", 960, 560, "32d-goal-search-960x560-uk-dark");
        await GoalFits("переносна вага", 960, 560, null);
        await GoalFits("мутант", 960, 560, null);
        await GoalFits("вага", 1280, 720, null);
        await GoalFits("переносна вага", 1280, 720, "32e-goal-notyet-1280x720-uk-dark");
        await GoalFits("мутант", 1280, 720, null);

        // Plain English words must not get a not-yet answer, and «armor» must not
        // lead to armour piercing.
        vm.SetLanguage("en");
        await Idle();
        foreach (var word in new[] { "artifact", "item", "player", "fire", "trader" })
        {
            await Search(word, "KindAll");
            Check(!vm.Editor.Goals.Any(g => g.IsNotYet), "no not-yet answer for the plain English word «" + word + "»: "
                  + string.Join(", ", vm.Editor.Goals.Select(g => g.Id).ToArray()));
        }
        await Search("armor", "KindAll");
        Check(!vm.Editor.Goals.Any(g => g.Hit.Id == "armorpiercing"), "«armor» does not lead to armour piercing");
        // Restores Ukrainian and an empty query so later steps start from the usual state.
        vm.SetLanguage("uk");
        await Idle();
        vm.Editor.Query = "";
        await Idle();
    }

    /// <summary>29 — the Settings page screenshots.</summary>
    public async Task Settings()
    {
        await Choose("NavSettings");
        // Screenshots start only once the page has become a SettingsVm, waiting up to 3000 ms.
        await Wait(() => vm.Page is ZoneModStudio.App.Vm.SettingsVm, 3000, "settings");
        await Matrix("29-settings");
        await GoEditor();
    }
}
