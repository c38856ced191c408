/*
 * Smoke check that searches all kinds for a fake rifle, opens it, and checks the weapon card's
 * title, joined records, row values, stat strip and plain wording, then toggles technical mode to
 * find the SID copy button.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using ZoneModStudio.App.Vm;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        private async Task FakeSearchAndOpen()
        {
            await Search("фейкова гвинт", "KindAll");
            Check(vm.Editor.Results.Count > 0, "results for 'фейкова гвинт'");
            // Picks the result by its ref, so other matches in the list don't change which card
            // opens.
            await SelectResult(r => r.R.Ref == "base:ItemPrototypes:FakeRifle", "FakeRifle");

            var card = vm.Editor.Card;
            Check(card.Title == "Фейкова гвинтівка", "UA name on the card: " + card.Title);
            Check(card.Card.Records.Count >= 4, "weapon card joins item, setup, attributes and damage records: "
                + card.Card.Records.Count);
            // Only the end of the in-game text is matched, so any label before ": 30" passes.
            Check(Row("weapon.magazine").InGame.EndsWith(": 30", StringComparison.Ordinal),
                "magazine shows the game value 30: " + Row("weapon.magazine").InGame);
            Check(Row("weapon.rpm").Input == "600", "rate of fire shown as 600 rpm: " + Row("weapon.rpm").Input);
            Check(card.Sections.Any(s => s.HasAlso), "a shared record lists the other items it changes");
            Check(card.Stats.Count >= 3, "the weapon card has a stat strip: " + card.Stats.Count);
            Check(Row("weapon.magazine").Original == "30", "the original value is shown: " + Row("weapon.magazine").Original);
            NoJargon("the weapon card");

            // Idle lets the UI rebuild before Find runs; switching back leaves later checks in
            // normal mode.
            vm.Technical = true;
            await Idle();
            Check(Find<Button>("CopySid") != null && card.Sid == "FakeRifle", "technical names show the SID");
            vm.Technical = false;
            await Idle();
        }
    }
}
