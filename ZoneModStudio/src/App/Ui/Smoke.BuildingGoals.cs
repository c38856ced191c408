/*
 * Runs a scripted check of the editor's goal search. It types queries through Search, reads the
 * goal boxes on vm.Editor, clicks goal actions and records each expectation with Check, taking two
 * screenshots along the way. Every step works on the same view model, so the order matters. The
 * weight card is closed before the next search, the mutants goal's per-search state is cleared by
 * the following Choose, and the language goes to English for the English checks and back to
 * Ukrainian before the last searches.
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
        internal async Task BuildingGoals()
        {
            // «вага» leads to the item weight field and to the "not editable in Studio yet" answer
            //    for carry weight. One screenshot each.
            await Search("вага", "KindAll");
            // Goals[0] sits after HasGoals in the same && chain, so the index is only read when
            // goals exist. The message lists every goal Id, so a failure shows what the search
            // returned.
            Check(vm.Editor.HasGoals && vm.Editor.Goals[0].Hit.Id == "weight",
                "«вага» leads to the weight field: " + string.Join(", ", vm.Editor.Goals.Select(g => g.Id).ToArray()));
            Check(vm.Editor.Goals.Any(g => g.Hit.Id == "carry" && g.IsNotYet),
                "«вага» also says that carry weight is not in Studio yet");
            Check(!vm.Editor.NoResults, "no empty-search message while a goal is shown");
            var weightGoal = vm.Editor.Goals[0];
            Check(weightGoal.Actions.Any(x => x.Id == "GoalShow:item"), "the weight goal offers the item list");

            await Shot("05e-goal-search-uk-dark");

            await Click("GoalShow:item");
            // AimPending means the goal's field is remembered until a record is picked. The check
            // after SelectResult expects it cleared and LastAimed to be the item.weight row.
            Check(vm.Editor.KindItem && vm.Editor.AimPending, "the goal opens the item list and remembers the field");
            await SelectResult(r => r.R.Ref == "base:ItemPrototypes:FakeMedkit", "FakeMedkit from the goal list");
            await Idle();
            // When LastAimed is null, the message prints "-" instead of dereferencing it.
            Check(vm.Editor.LastAimed != null && vm.Editor.LastAimed == Row("item.weight") && !vm.Editor.AimPending,
                "the card opens at the field the goal names: " + (vm.Editor.LastAimed == null ? "-" : vm.Editor.LastAimed.F.Def.Id));
            Check(LogHas("goal: the card of base:ItemPrototypes:FakeMedkit opens at the field item.weight"),
                "the jump to the field is logged");
            vm.Editor.CloseCard();

            // The non-editable answer, from Ukrainian words.
            await Search("переносна вага", "KindAll");
            var carry = vm.Editor.Goals.FirstOrDefault();
            // Because carry comes from FirstOrDefault, it is null when the search gives no goals.
            // The carry != null test keeps the rest of this condition from reading it.
            Check(carry != null && carry.Hit.Id == "carry" && carry.IsNotYet
                && carry.Text == Loc.Get("ui.goal.notyet") && carry.HasSub,
                "«переносна вага» answers honestly that it is not editable in Studio yet");
            Check(carry.Kicker == Loc.Get("ui.goal.kicker"),
                "every goal has the same kicker, so the not-yet text is said once: " + carry.Kicker);
            // GoalInstead is the action a not-yet goal uses to point at what Studio can do. Its
            // label must equal the localized goal.carry.instead text.
            var insteadAction = carry.Actions.FirstOrDefault(x => x.Id == "GoalInstead");
            Check(insteadAction != null && insteadAction.Label == Loc.Get("goal.carry.instead"),
                "the honest answer offers what Studio can do instead: " + (insteadAction == null ? "-" : insteadAction.Label));
            await Shot("05f-goal-notyet-uk-dark");

            // Each query below leads to its goal.
            foreach (var word in new[] { new[] { "витривалість", "stamina" },
                                         new[] { "ремонт", "repair" },
                                         new[] { "складність", "difficulty" },
                                         new[] { "мутант", "mutants" },
                                         new[] { "Магазин", "magazine" },
                                         new[] { "Шкода", "damage" } })
            {
                var q = word;
                // Each pair is a Ukrainian query and the Hit.Id that must appear among the goals,
                // in any position. For example, «Магазин» passes if any goal has Hit.Id magazine.
                await Search(q[0], "KindAll");
                Check(vm.Editor.Goals.Any(g => g.Hit.Id == q[1]),
                    "«" + q[0] + "» leads to the goal " + q[1] + ": "
                    + string.Join(", ", vm.Editor.Goals.Select(g => g.Id).ToArray()));
            }

            // The mutants goal is partly editable: it lists the npc records, with service records
            // shown for this search only.
            await Search("мутант", "KindAll");
            var mut = vm.Editor.Goals.FirstOrDefault(g => g.Hit.Id == "mutants");
            Check(mut != null && mut.IsPartial && !mut.IsNotYet && mut.Kicker == Loc.Get("ui.goal.kicker"),
                "the mutants goal is partly editable, not locked");
            await Click("GoalMutants");
            // The goal must switch on Editor.Technical, MutantList and the npc kind. At the same
            // time, the app-wide vm.Technical and the saved technicalNames setting (read with
            // default false) must stay off.
            Check(!vm.Technical && !vm.S.Settings.Data.Bool("technicalNames", false)
                   && vm.Editor.Technical && vm.Editor.MutantList && vm.Editor.KindNpc,
                "the mutants goal lists service records for this search only and leaves the technical names setting off");
            // Choosing KindAll counts as the next search. After it, the editor's technical and
            // mutant-list flags are expected off again.
            await Choose("KindAll");
            Check(!vm.Editor.Technical && !vm.Editor.MutantList && !vm.Technical,
                "the next search drops the service records again");

            // Switching technical names on and off is logged.
            vm.Technical = true;
            // Idle is awaited after each toggle, so both the on and off log lines exist before
            // LogHas looks for them.
            await Idle();
            vm.Technical = false;
            await Idle();
            Check(LogHas("technical names on") && LogHas("technical names off"),
                "switching technical names is logged");
            vm.SetLanguage("en");
            await Idle();
            await Search("carry weight", "KindAll");
            Check(vm.Editor.Goals.Any(g => g.Hit.Id == "carry")
                   && !Regex.IsMatch(vm.Editor.Goals[0].Title + vm.Editor.Goals[0].Text, @"[\u0400-\u04FF]"),
                "English goal words work and read in English");

            // Plain English words give no goal box.
            var plain = new[] { "artifact", "item", "player", "fire", "trader" };
            foreach (var word in plain)
            {
                // Each plain word must give no goal box at all. The failure message lists any goal
                // Ids that appeared.
                await Search(word, "KindAll");
                Check(!vm.Editor.HasGoals, "no goal box for the plain English word «" + word + "»: "
                    + string.Join(", ", vm.Editor.Goals.Select(g => g.Id).ToArray()));
            }
            // armor leads to the armour protection goal and never to a not-yet answer.
            await Search("armor", "KindAll");
            // Count > 0 comes first, so Goals[0] is only read when at least one goal exists.
            Check(vm.Editor.Goals.Count > 0 && vm.Editor.Goals[0].Hit.Id == "protection"
                   && !vm.Editor.Goals.Any(g => g.IsNotYet),
                "«armor» leads to armour protection, never to a not-yet answer: "
                + string.Join(", ", vm.Editor.Goals.Select(g => g.Id).ToArray()));

            // The language is set back to uk here. Without this, the nav.noresults text looked up
            // through Loc.Get for the nonsense word would be looked up in English mode.
            vm.SetLanguage("uk");
            await Idle();
            await Search("зюзюквак", "KindAll");
            Check(vm.Editor.NoResults && !vm.Editor.HasGoals, "a word Studio does not know gives the empty result");
            // The empty-search log line is polled through Wait with a limit of 5000, rather than
            // checked once.
            await Wait(() => LogHas(Loc.Get("nav.noresults")), 5000, "the empty search in the log");

            // The run ends by searching a Ukrainian phrase and selecting the FakeRifle result from
            // it.
            await Search("фейкова гвинт", "KindAll");
            await SelectResult(r => r.R.Ref == "base:ItemPrototypes:FakeRifle", "FakeRifle");
        }
    }
}
