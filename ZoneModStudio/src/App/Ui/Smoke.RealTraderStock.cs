/*
 * Exercises a trader's stock on real game data: it searches for the trader, opens its card, sets
 * one stock element's minimum and maximum counts, then inspects the card and its search result.
 * The row fetched early is later matched by reference in the stock section, so every step relies
 * on the same open card. Each Check pairs a condition with a message showing the value seen.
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
        private async Task RealTraderStock()
        {
            // A full search returns the trader, and its card opens.
            await Search("Сидорович", "KindTrader");
            await SelectResult(r => r.R.Ref == "base:TradePrototypes:Trader_NewbeeVillage_TradePrototype", "Sidorovich trader");

            // The F-1 stock element sits at its generator path and is experimental.
            FieldRowVm min = Row("stock.min", "/ [0] GrenadeF1", "NewbeeVillageTrader_TradeItemGenerator");
            Check(min.F.PathText == "ItemGenerator/[1]/PossibleItems/[0]/MinCount", "F-1 element path: " + min.F.PathText);
            Check(min.Experimental, "stock marked experimental");

            await SetField("stock.min", "10", "/ [0] GrenadeF1", "InheritOnly", "NewbeeVillageTrader_TradeItemGenerator");
            await SetField("stock.max", "10", "/ [0] GrenadeF1", "InheritOnly", "NewbeeVillageTrader_TradeItemGenerator");
            // This counts edits across the whole project, not only the two made just above.
            Check(vm.S.Project.Edits.Count == 8, "8 edits in Run 1: " + vm.S.Project.Edits.Count);

            // The stock reads as a table with one line per item.
            SectionVm stock = vm.Editor.Card.Sections.FirstOrDefault(x => x.Lines.Any(l => l.Min == min));
            // Fewer lines than fields means each line groups several fields, such as min, max and
            // chance.
            Check(stock != null && stock.IsTable && stock.Lines.Count < stock.Fields.Count, "stock is a table with one line per item");
            StockLineVm f1 = stock.Lines.First(l => l.Min == min);
            Check(f1.IsChanged && f1.HasMax && f1.HasChance && !f1.Name.Contains("GrenadeF1"), "F-1 line: named, changed, three cells: " + f1.Name);
            Check(stock.Lines.All(l => !l.Name.EndsWith("_ItemGenerator", StringComparison.Ordinal)), "sub-generators read as sets");
            // Three or more Latin letters in a row counts as untranslated, so short tokens like
            // the F in F-1 still pass.
            Check(stock.Lines.All(l => !Regex.IsMatch(l.Name, "[A-Za-z]{3,}")),
                "stock lines read in Ukrainian: " + string.Join(" | ", stock.Lines.Select(l => l.Name).Where(n => Regex.IsMatch(n, "[A-Za-z]{3,}")).Take(6).ToArray()));

            // The card and its search result name the trader and the place.
            CardVm tc = vm.Editor.Card;
            Check(tc.Title == "Сидорович — торгівля" && tc.Other != null && tc.Other.StartsWith("Село новачків", StringComparison.Ordinal),
                "trader title and place: " + tc.Title + " / " + tc.Other);
            // The result is matched by record identity, not by title.
            ResultVm result = vm.Editor.Results.FirstOrDefault(r => r.R == tc.Rec);
            Check(result != null && result.Line2.StartsWith("Торговець · Село новачків", StringComparison.Ordinal),
                "result line names the place: " + (result == null ? "-" : result.Line2));
            NoJargon("the trader card", NamesOnScreen());
        }
    }
}
