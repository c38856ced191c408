/*
 * Two asynchronous test steps drive the editor view model through value-filter searches and check
 * the result through its properties, the screen and the log. The first step covers these parts of
 * the value search: the chips, the sort switch and the cheat sheet, including how it renders when
 * scaled. It also covers the delayed search, the caution chip, the nothing-found hint, removing a
 * chip and switching language. The second step opens a card, finds the MaxAmmo leaf in its raw
 * field tree and runs its find-same command. Both steps work on the shared vm.Editor state, and
 * each clears the query before returning so the next step starts from an empty search.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using ZoneModStudio.App.Vm;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using ListBox = System.Windows.Controls.ListBox;
using Orientation = System.Windows.Controls.Orientation;
using Point = System.Windows.Point;
using TextBox = System.Windows.Controls.TextBox;
namespace ZoneModStudio.App.Ui {
    public sealed partial class Smoke
    {
        /// <summary>
        /// Each check leans on state left by the step before, for example the sort switch is read
        /// from the "вага&gt;3" results. The method ends back in Ukrainian with an empty query.
        /// </summary>
        private async Task FakeSearchByValue()
        {
            var smoke = this;
            // Closing any open card first means the checks read the results list rather than a
            // card.
            smoke.vm.Editor.CloseCard();
            await smoke.Search("вага>3");
            smoke.Check(smoke.vm.Editor.QueryMode && smoke.vm.Editor.HasChips
                && smoke.vm.Editor.Chips.Any(c => c.Text == "Вага > 3 кг" && c.CanRemove),
                "a chip for the filter: " + string.Join(" | ", smoke.vm.Editor.Chips.Select(c => c.Text).ToArray()));
            smoke.Check(smoke.vm.Editor.Results.Count > 0
                && smoke.vm.Editor.Results.All(r => r.R.Kind != "trader"), "results with weight above 3");
            smoke.Check(smoke.vm.Editor.Results[0].R.Key == "FakeSuit" && smoke.vm.Editor.Results[0].Line2.Contains("Вага 8"),
                "sorted by value with the value on line 2: " + smoke.vm.Editor.Results[0].Line2);
            smoke.Check(smoke.vm.Editor.ShowSort && smoke.vm.Editor.SortByValue, "the sort switch shows by value");
            await smoke.Shot("40-query-search-uk-dark");
            await smoke.Choose("SortByName");
            smoke.Check(smoke.vm.Editor.SortByName && !smoke.vm.Editor.SortByValue, "sort by name");

            await smoke.Click("CheatSheet");
            var sheet = smoke.vm.Dialog as CheatSheetVm;
            smoke.Check(sheet != null && sheet.Lines.Count >= 12 && sheet.Lines.All(l => l.Parts.Length > 0),
                "the cheat sheet opens with one example per line");
            await smoke.Shot("40b-cheat-sheet-uk-dark");
            // at a large font the examples still fit without clipping
            await smoke.Scaled("40b-cheat-sheet-uk-dark-150pct", 1.5, smoke.width, smoke.height);
            // Clipped is called a second time only to list whatever was clipped in the failure
            // message.
            smoke.Check(Shots.Clipped(smoke.shell).Count == 0,
                "the cheat sheet examples fit: " + string.Join(" | ", Shots.Clipped(smoke.shell).ToArray()));
            await smoke.Click("CheatClose");

            // a value pauses while the player is typing - one search runs for
            // the final text, off the UI thread
            EditorVm.SyncQuery = false;
            smoke.vm.Editor.Query = "вага>2";
            // No await comes between the assignment and this check, so the pending flag must
            // already be set by the setter itself.
            smoke.Check(smoke.vm.Editor.QueryPending, "a value search waits 200 ms while the player types");
            smoke.vm.Editor.Query = "вага>3";
            // The second assignment must replace the first before it runs. Wait polls up to 5000
            // for the final "вага>3" results and chip.
            await smoke.Wait(() => !smoke.vm.Editor.QueryPending && smoke.vm.Editor.Results.Count > 0
                && smoke.vm.Editor.Results[0].R.Key == "FakeSuit"
                && smoke.vm.Editor.Chips.Any(c => c.Text == "Вага > 3 кг"),
                5000, "the value search runs off the UI thread and only the last text counts");
            // The log check proves that "вага>2" never ran at all, rather than that its results
            // were later overwritten.
            smoke.Check(smoke.LogHas("query: 'вага>3'") && !smoke.LogHas("query: 'вага>2'"),
                "only the last typed query ran");
            EditorVm.SyncQuery = true;

            // a space inside a number is shown for correction
            await smoke.Search("ціна>1 200");
            smoke.Check(smoke.vm.Editor.Chips.Any(c => c.Caution && c.Text == "Пишіть числа без пробілів: 1200"),
                "a caution chip for a space inside a number");

            await smoke.Search("шкода>30");
            // "шкода>30" is expected to match nothing, and the sub-line must name 23 as the
            // highest value found.
            smoke.Check(smoke.vm.Editor.NoResults && smoke.vm.Editor.HasNoResultsSub
                && smoke.vm.Editor.NoResultsSub.Contains("23"), "nothing found names the highest value: "
                    + smoke.vm.Editor.NoResultsSub);
            await smoke.Shot("40c-query-nothing-uk-dark");

            // the chip is the filter - removing it takes the filter out of the field
            await smoke.Search("фейкова вага>3");
            // The predicate picks only the remove button whose chip text starts with "Вага",
            // leaving any other chip alone.
            await smoke.Click("ChipRemove", b =>
            {
                var chip = b.DataContext as QueryChipVm;
                return chip != null && chip.Text.StartsWith("Вага", StringComparison.Ordinal);
            });
            // After removal only the free word "фейкова" should remain, so query mode ends.
            smoke.Check(smoke.vm.Editor.Query == "фейкова" && !smoke.vm.Editor.QueryMode,
                "✕ removes the filter from the text: " + smoke.vm.Editor.Query);
            smoke.Check(smoke.LogHas("query: chip removed"), "the chip removal is logged");

            // the chips follow the interface language
            smoke.vm.SetLanguage("en");
            // Idle lets the language change settle before the English search runs.
            await smoke.Idle();
            await smoke.Search("weight>3");
            smoke.Check(smoke.vm.Editor.Chips.Any(c => c.Text == "Weight > 3 kg"), "English chips");
            smoke.NoCyrillic("the query search", smoke.NamesOnScreen());
            await smoke.Shot("40-query-search-en-dark");
            smoke.vm.SetLanguage("uk");
            await smoke.Idle();
            // Clearing the query and idling returns the editor to an empty search for later steps.
            smoke.vm.Editor.Query = "";
            await smoke.Idle();
        }

        private async Task FakeFindWithValue()
        {
            var smoke = this;
            // flat starts as null so the lambda assigned below can call itself through the
            // variable.
            Func<TreeNodeVm, IEnumerable<TreeNodeVm>> flat = null;
            await smoke.Search("фейкова гвинт");
            await smoke.SelectResult(r => r.R.Ref == "base:ItemPrototypes:FakeRifle", "FakeRifle for find-same");
            await smoke.Choose("TabAll");
            // Children come before their parent: a node with kids A and B, where B has kid C,
            // yields A, C, B, node.
            flat = n => (n.Kids?.SelectMany(flat) ?? Array.Empty<TreeNodeVm>()).Append(n);
            var leaf = smoke.vm.Editor.Card.Raw.SelectMany(n => flat(n))
                .FirstOrDefault(n => n.IsLeaf && n.Name == "MaxAmmo");
            smoke.Check(leaf != null && leaf.CanFindSame, "the MaxAmmo line in All fields offers Find records with this value");
            // The command is executed directly rather than clicked, and Idle lets the search it
            // starts finish.
            leaf.FindSameCmd.Execute(null);
            await smoke.Idle();
            // Both records holding MaxAmmo 30 must appear, and the kind filter must switch to
            // weapons to match the card.
            smoke.Check(smoke.vm.Editor.Query == "field:MaxAmmo=30" && smoke.vm.Editor.KindWeapon
                && smoke.vm.Editor.Results.Any(r => r.R.Key == "FakeDlcRifle")
                && smoke.vm.Editor.Results.Any(r => r.R.Key == "FakeRifle"),
                "the line fills field:MaxAmmo=30 and the card's kind: " + smoke.vm.Editor.Query + " -> "
                    + string.Join(",", smoke.vm.Editor.Results.Select(r => r.R.Key).ToArray()));
            smoke.Check(smoke.LogHas("find records with this value: field:MaxAmmo=30"), "find-same is logged");
            // Going back to the main tab, closing the card, clearing the query and resetting the
            // kind leaves the editor as the next step expects.
            await smoke.Choose("TabMain");
            smoke.vm.Editor.CloseCard();
            smoke.vm.Editor.Query = "";
            await smoke.Choose("KindAll");
            await smoke.Idle();
        }
    }
}
