/*
 * Two smoke-test steps that drive the mod diff dialog through its view model and the UI and record
 * a pass or fail for each expectation. DiffPage opens the page, or reuses it if it is already
 * open, and waits for loading to end. It then checks a few known rows: the medkit cost, a trader
 * modifier, and an added and a removed record. It also checks the group list, that the layout
 * holds still when a filter shortens the list, and the search box. MyMods creates a project that
 * sets the medkit cost, reopens the page and checks the column for the user's own mods and the
 * mods-only toggle. Both share the scenario's smoke host, and MyMods stores the new project's path
 * in projectPath.
 */
using System; using System.Collections.Generic; using System.IO; using System.IO.Compression;
using System.Linq; using System.Reflection; using System.Threading.Tasks; using System.Windows; using System.Windows.Automation;
using System.Windows.Controls; using System.Windows.Controls.Primitives;
using System.Windows.Media; using System.Windows.Media.Effects; using System.Windows.Media.Imaging;
using System.Windows.Threading; using ZoneModStudio.App.Vm;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        private sealed partial class Scenario
        {
            /// <summary>Every change the mods' own files make against the game's, per field
            /// and per string, each with its old and new value.</summary>
            internal async Task DiffPage()
            {
                // The page is only opened when the current dialog is not already a diff page.
                if (!(smoke.vm.Dialog is DiffPageVm)) smoke.vm.OpenDiff();
                // Waits until the dialog is a diff page that has finished loading, which the cast
                // on the next line depends on.
                await smoke.Wait(() => smoke.vm.Dialog is DiffPageVm pd && !pd.Loading, 20000, "the page");
                var page = (DiffPageVm)smoke.vm.Dialog;
                smoke.Check(page.HasRows && page.Head != null && page.Start != null, "head and start note: " + page.Head);
                // Header rows are skipped, and Record is null-checked before its Key is read.
                var medkit = page.Rows.FirstOrDefault(r => !r.IsHeader && r.Record != null
                    && r.Record.Key == "FakeMedkit" && r.Row.Path == "/Cost");
                // OldNew holds the old and new value joined by an arrow, here 189 and 210. The
                // failure message prints "-" when the row was not found.
                smoke.Check(medkit != null && medkit.OldNew == "189 → 210" && medkit.Chip != null && medkit.Group == "item",
                    "medkit price 189 → 210 with a chip: "
                    + (medkit == null ? "-" : medkit.OldNew + " " + medkit.Chip + " " + medkit.Group));
                var trader = page.Rows.FirstOrDefault(r => !r.IsHeader && r.Row.Path == "/TradeGenerators/[0]/BuyModifier");
                // The values use a comma as the decimal separator, so the old value must start
                // with 0,3 and the text must also contain 0,35.
                smoke.Check(trader != null && trader.Group == "trader" && trader.OldNew.StartsWith("0,3", StringComparison.Ordinal) && trader.OldNew.Contains("0,35"),
                    "the trader modifier, an f literal: " + (trader == null ? "-" : trader.OldNew));
                // Each added or removed row must carry the localized mark for its kind.
                smoke.Check(page.Rows.Any(r => r.Row != null && r.Row.Kind == "recordAdded" && r.Mark == Loc.Get("diff.mark.new"))
                    && page.Rows.Any(r => r.Row != null && r.Row.Kind == "recordRemoved" && r.Mark == Loc.Get("diff.mark.gone")),
                    "a new record and a record gone from the game");
                // A changed field must offer Restore and have it enabled.
                smoke.Check(medkit.HasRestore && medkit.CanRestore, "Restore on a changed field");
                // only the groups with changes exist, every count is real
                smoke.Check(!page.GroupList.Any(g => g.Id != "Diff_all" && g.Label.EndsWith(" " + Fmt.Count(0), StringComparison.Ordinal)),
                    "groups without changes are not offered: " + string.Join(" | ", page.GroupList.Select(g => g.Label)));
                // This passes when there is no NPC group at all; otherwise the localized label
                // must read NPC.
                smoke.Check(page.GroupList.All(g => g.Id != "Diff_npc") || Loc.Get("diff.group.npc") == "NPC", "the NPC group label");
                await smoke.FullSet("102b-diff-page");
                await smoke.Fit("102b-diff-page-uk-dark-960x560", 1, 960, 560);
                // longest list first, the shortest after, then the page does not move:
                // the group strip stays where it was
                var strip = smoke.Need<FrameworkElement>("DiffGroups").TranslatePoint(new Point(0, 0), smoke.shell).Y;
                await smoke.Choose("Choice_Diff_trader");
                double settled = smoke.Need<FrameworkElement>("DiffGroups").TranslatePoint(new Point(0, 0), smoke.shell).Y;
                // A drift of less than one unit counts as standing still.
                smoke.Check(Math.Abs(settled - strip) < 1,
                    "the page does not jump when the list gets shorter: " + Math.Round(strip) + " → " + Math.Round(settled));
                // Once the filter is applied, every non-header row left in Rows must belong to the
                // trader group.
                smoke.Check(page.Shown >= 1 && page.Rows.Where(r => !r.IsHeader).All(r => r.Group == "trader"),
                    "the traders filter: " + page.Shown);
                await smoke.Shot("102b-diff-page-traders-uk-dark");
                await smoke.Choose("Choice_Diff_all");
                await smoke.Type("DiffSearch", "аптечка");
                // The search must leave at least one row shown and fewer than Rows.Count, so it
                // really narrowed the list.
                await smoke.Wait(() => page.Shown >= 1 && page.Shown < page.Rows.Count, 3000, "the search for the medkit");
                await smoke.Shot("102b-diff-page-search-uk-dark");
                await smoke.Type("DiffSearch", "");
                await smoke.Click("DiffClose");
                // Closing the page is expected to clear the dialog.
                smoke.Check(smoke.vm.Dialog == null, "closed");
            }
            // a new mod of one's own that sets the medkit's cost, shown beside the game's change
            internal async Task MyMods()
            {
                // The project title "R4 test" is the text later looked for in the medkit's Mine
                // value.
                await smoke.GoEditor(); await smoke.Click("NewMod2"); await smoke.CreateProject("R4Mod", "R4 test");
                projectPath = smoke.vm.S.Project.FilePath;
                await smoke.OpenRecord("base:ItemPrototypes:FakeMedkit");
                // Sets the medkit cost to 300 in the new project, next to the game's own change to
                // the same field.
                await smoke.SetField("item.cost", "300", null, "InheritOnly", null);
                smoke.vm.OpenDiff();
                await smoke.Wait(() => smoke.vm.Dialog is DiffPageVm pd && !pd.Loading, 20000, "the page");
                var page = (DiffPageVm)smoke.vm.Dialog;
                var medkit2 = page.Rows.FirstOrDefault(r => !r.IsHeader && r.Record != null
                    && r.Record.Key == "FakeMedkit" && r.Row.Path == "/Cost");
                // The Mine text must name the project and carry its value of 300.
                smoke.Check(medkit2 != null && medkit2.HasMine && medkit2.Mine.Contains("R4 test") && medkit2.Mine.Contains("300"),
                    "your mod's number against the new game number: " + (medkit2 == null ? "-" : medkit2.Mine));
                await smoke.Toggle("DiffMineOnly", true);
                // With the toggle on, every non-header row must be marked InMine and at least one
                // must be shown.
                smoke.Check(page.Rows.Where(r => !r.IsHeader).All(r => r.InMine) && page.Shown >= 1, "only the rows of my mods");
                await smoke.Shot("102c-diff-mymods-uk-dark");
                // The toggle is turned back off before the page is closed.
                await smoke.Toggle("DiffMineOnly", false);
                await smoke.Click("DiffClose");
            }
        }
    }
}
