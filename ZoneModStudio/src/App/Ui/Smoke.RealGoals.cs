using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using ZoneModStudio.App.Vm;

namespace ZoneModStudio.App.Ui;

public sealed partial class Smoke
{
    private async Task RealGoalSearch()
    {
        // ----- Search by meaning: the example card -----
        await GoEditor();
        // Closing any open card first means the wait for a card below can only be met by the card
        // the example click opens.
        vm.Editor.CloseCard();
        await Search("вага", "KindAll");
        GoalVm d = vm.Editor.Goals.FirstOrDefault(g => g.Hit.Id == "weight");
        Check(d != null && d.Actions.Any(x => x.Id == "GoalExample"), "«вага» leads to the weight field with an example item from the game");
        await Shot("32-goal-search-uk-dark", false);
        await Click("GoalExample");
        await Wait(() => vm.Editor.Card != null, 5000, "the example card");
        await Idle();
        // LastAimed must be the very row object Row returns, not just a row with the same field
        // id.
        Check(vm.Editor.LastAimed is { F.Def.Id: "item.weight" } && vm.Editor.LastAimed == Row("item.weight"), "the example opens its card at the weight field: " + (vm.Editor.Card == null ? "-" : vm.Editor.Card.Title));
        await Shot("32f-goal-example-card-uk-dark", false);
        vm.Editor.CloseCard();

        // A not-yet entry: the first result is marked as not editable yet.
        await Search("переносна вага", "KindAll");
        // Count guards the index; the carry entry has to be the first result, not just somewhere
        // in the list.
        Check(vm.Editor.Goals.Count > 0 && vm.Editor.Goals[0].Hit.Id == "carry" && vm.Editor.Goals[0].IsNotYet, "carry weight: not editable in Studio yet");
        await Shot("32b-goal-notyet-uk-dark", false);

        // A mutant is a character record: its doorway lists the mutants and
        // the card opens at the Health field.
        await Search("мутант", "KindAll");
        await Click("GoalMutants");
        await Wait(() => vm.Editor.Results.Any(r => r.R.Key == "Bloodsucker"), 5000, "mutant records after the goal action");
        // Reaching the mutants through the goal action must not switch technical names on.
        Check(!vm.Technical, "the mutant list leaves the technical names setting off");
        await SelectResult(r => r.R.Key == "Bloodsucker", "Bloodsucker");
        // The null test stops a missing Health row from passing, since a null LastAimed would
        // equal a null Row.
        Check(Row("npc.hp") != null && vm.Editor.LastAimed == Row("npc.hp"), "the mutant card opens at the Health field");
        await Shot("32c-goal-mutants-uk-dark", false);

        // ----- The goal results fit a small and a wide window -----
        await Choose("KindAll"); vm.Editor.Query = ""; vm.Editor.CloseCard(); await Idle();
        await GoalFits("вага", 960, 560, "32d-goal-search-960x560-uk-dark");
        await GoalFits("переносна вага", 960, 560, null);
        await GoalFits("мутант", 960, 560, null);
        // …and on the wide window, greyed row and all.
        await GoalFits("вага", 1280, 720, null);
        await GoalFits("переносна вага", 1280, 720, "32e-goal-notyet-1280x720-uk-dark");
        await GoalFits("мутант", 1280, 720, null);

        // ----- Search by meaning in English -----
        vm.SetLanguage("en");
        await Idle();
        // Plain English words give no not-yet answer.
        foreach (string word in new[] { "artifact", "item", "player", "fire", "trader" })
        {
            await Search(word, "KindAll");
            Check(!vm.Editor.Goals.Any(g => g.IsNotYet), "no not-yet answer for the plain English word «" + word + "»: "
                + string.Join(", ", vm.Editor.Goals.Select(g => g.Id)));
        }

        // «armor» does not lead to the armour piercing entry.
        await Search("armor", "KindAll");
        Check(!vm.Editor.Goals.Any(g => g.Hit.Id == "armorpiercing"), "«armor» does not lead to armour piercing");
        // Later steps expect the Ukrainian interface and an empty search, so both are restored
        // here.
        vm.SetLanguage("uk");
        await Idle();
        vm.Editor.Query = "";
        await Idle();
    }

    private async Task RealSettings()
    {
        await Choose("NavSettings");
        await Wait(() => vm.Page is SettingsVm, 3000, "settings");
        await Matrix("29-settings");
        // Returns to the editor so the following steps start from there.
        await GoEditor();
    }
}
