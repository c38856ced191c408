/*
 * A smoke-test scenario that types plain Ukrainian and English words into the editor search and
 * checks the goal boxes the view model builds from them: a field goal that can jump into an item
 * card, a not-yet answer with an alternative, a partial goal for mutants, and no goal for ordinary
 * or unknown words. Every step runs against the one shared vm, so order matters: each Check reads
 * whatever the latest Search or Click left in vm.Editor, and the language is switched to English
 * and back to Ukrainian around the English checks.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ZoneModStudio.App.Vm;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        /// <summary>Plain words in the search box lead to goals: the field that answers them, an honest not-yet answer, or nothing at all.</summary>
        private async Task FakeGoalWords()
        {
            await Search("вага", "KindAll");
            // HasGoals is tested first so that Goals[0] is reached only when the search produced
            // goals; the message lists every goal id, which shows the actual order when the first
            // goal is not weight.
            Check(vm.Editor.HasGoals && vm.Editor.Goals[0].Hit.Id == "weight",
                "«вага» leads to the weight field: " + string.Join(", ", vm.Editor.Goals.Select(g => g.Id).ToArray()));
            Check(vm.Editor.Goals.Any(g => g.Hit.Id == "carry" && g.IsNotYet), "«вага» also says that carry weight is not in Studio yet");
            Check(!vm.Editor.NoResults, "no empty-search message while a goal is shown");
            Check(vm.Editor.HasGoals && vm.Editor.Goals[0].Actions.Any(x => x.Id == "GoalShow:item"), "the weight goal offers the item list");
            await Shot("05e-goal-search-uk-dark", false);

            // Clicking the goal action switches the list to items and sets AimPending, so the
            // field is remembered until a result is picked.
            await Click("GoalShow:item", null);
            Check(vm.Editor.KindItem && vm.Editor.AimPending, "the goal opens the item list and remembers the field");
            await SelectResult(r => r.R.Ref == "base:ItemPrototypes:FakeMedkit", "FakeMedkit from the goal list");
            await Idle();
            // The null test comes before the comparison with Row("item.weight", ...), and
            // AimPending must have been cleared once the card used the remembered field.
            Check(vm.Editor.LastAimed != null && vm.Editor.LastAimed == Row("item.weight", null, null) && !vm.Editor.AimPending,
                "the card opens at the field the goal names: " + (vm.Editor.LastAimed == null ? "-" : vm.Editor.LastAimed.F.Def.Id));
            Check(LogHas("goal: the card of base:ItemPrototypes:FakeMedkit opens at the field item.weight"), "the jump to the field is logged");
            vm.Editor.CloseCard();

            await Search("переносна вага", "KindAll");
            var carry = vm.Editor.Goals.FirstOrDefault();
            // A not-yet goal carries the shared not-yet text plus a sub line, while its kicker
            // stays the common one checked below.
            Check(carry != null && carry.Hit.Id == "carry" && carry.IsNotYet && carry.Text == Loc.Get("ui.goal.notyet") && carry.HasSub,
                "«переносна вага» answers honestly that it is not editable in Studio yet");
            Check(carry != null && carry.Kicker == Loc.Get("ui.goal.kicker"),
                "every goal has the same kicker, so the not-yet text is said once: " + (carry == null ? "-" : carry.Kicker));
            var instead = carry == null ? null : carry.Actions.FirstOrDefault(x => x.Id == "GoalInstead");
            Check(instead != null && instead.Label == Loc.Get("goal.carry.instead"),
                "the honest answer offers what Studio can do instead: " + (instead == null ? "-" : instead.Label));
            await Shot("05f-goal-notyet-uk-dark", false);

            // Each pair is a search word and the goal id it must reach; only membership is
            // checked, not position.
            var words = new[]
            {
                new[] { "витривалість", "stamina" },
                new[] { "ремонт", "repair" },
                new[] { "складність", "difficulty" },
                new[] { "мутант", "mutants" },
                new[] { "Магазин", "magazine" },
                new[] { "Шкода", "damage" }
            };
            foreach (var w in words)
            {
                await Search(w[0], "KindAll");
                Check(vm.Editor.Goals.Any(g => g.Hit.Id == w[1]),
                    "«" + w[0] + "» leads to the goal " + w[1] + ": " + string.Join(", ", vm.Editor.Goals.Select(g => g.Id).ToArray()));
            }

            // The search is repeated because the loop ended on the last word, so Goals no longer
            // hold the mutants result.
            await Search("мутант", "KindAll");
            var mutants = vm.Editor.Goals.FirstOrDefault(g => g.Hit.Id == "mutants");
            Check(mutants != null && mutants.IsPartial && !mutants.IsNotYet && mutants.Kicker == Loc.Get("ui.goal.kicker"),
                "the mutants goal is partly editable, not locked");
            await Click("GoalMutants", null);
            // Technical mode turns on only inside the editor for this list, while the app-wide
            // flag and the saved technicalNames setting stay off.
            Check(!vm.Technical && !vm.S.Settings.Data.Bool("technicalNames", false) && vm.Editor.Technical && vm.Editor.MutantList && vm.Editor.KindNpc,
                "the mutants goal lists service records for this search only and leaves the technical names setting off");
            await Choose("KindAll");
            Check(!vm.Editor.Technical && !vm.Editor.MutantList && !vm.Technical, "the next search drops the service records again");

            // Idle is awaited after each flip so that both the on and off changes are handled
            // before the log is read.
            vm.Technical = true;
            await Idle();
            vm.Technical = false;
            await Idle();
            Check(LogHas("technical names on") && LogHas("technical names off"), "switching technical names is logged");

            vm.SetLanguage("en");
            await Idle();
            await Search("carry weight", "KindAll");
            // Any(...) being true guarantees at least one goal, so Goals[0] is safe; the regex
            // matches any Cyrillic character, so the goal must read fully in English.
            Check(vm.Editor.Goals.Any(g => g.Hit.Id == "carry")
                  && !Regex.IsMatch(vm.Editor.Goals[0].Title + vm.Editor.Goals[0].Text, "[Ѐ-ӿ]"),
                "English goal words work and read in English");
            foreach (var word in new[] { "artifact", "item", "player", "fire", "trader" })
            {
                await Search(word, "KindAll");
                Check(!vm.Editor.HasGoals,
                    "no goal box for the plain English word «" + word + "»: " + string.Join(", ", vm.Editor.Goals.Select(g => g.Id).ToArray()));
            }
            await Search("armor", "KindAll");
            // Count > 0 guards the index, and no goal in the list may be a not-yet answer.
            Check(vm.Editor.Goals.Count > 0 && vm.Editor.Goals[0].Hit.Id == "protection" && !vm.Editor.Goals.Any(g => g.IsNotYet),
                "«armor» leads to armour protection, never to a not-yet answer: " + string.Join(", ", vm.Editor.Goals.Select(g => g.Id).ToArray()));

            // Switching back to Ukrainian puts the last searches in the same language as the
            // start.
            vm.SetLanguage("uk");
            await Idle();
            await Search("зюзюквак", "KindAll");
            Check(vm.Editor.NoResults && !vm.Editor.HasGoals, "a word Studio does not know gives the empty result");
            // The log line may appear later than the search, so it is polled up to the 5000 limit.
            await Wait(() => LogHas("ничего не найдено"), 5000, "the empty search in the log");

            // The run ends on a search that has a real result and picks FakeRifle, not on the
            // empty search above.
            await Search("фейкова гвинт", "KindAll");
            await SelectResult(r => r.R.Ref == "base:ItemPrototypes:FakeRifle", "FakeRifle");
        }
    }
}
