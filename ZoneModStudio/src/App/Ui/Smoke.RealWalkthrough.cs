/*
 * Runs a scripted walk through the editor against the real game data, as three local steps awaited
 * in order at the end. The first searches for a built-in rifle, compares it with another rifle and
 * runs two value queries. The second creates a sample project, builds it and checks the pak's
 * texts against a reference pak. The third opens an NPC card and takes a shot. Every step drives
 * the UI through the class's helpers and reads state through vm; sampleB and extra carry the
 * build's results out of the second step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Edit;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        /// <summary>
        /// The walkthrough, in order.
        /// </summary>
        private async Task RunAsync()
        {
            // Set by SampleRun1B to the built pak's path; it stays null until that step runs.
            string sampleB = null;

            async Task CompareAndQuery()
            {
                // 03: the search finds the built-in verbatim, and its card opens.
                await GoEditor();
                await Search("GunAK74_ST", "KindAll");
                await SelectResult(r => r.R.Key == "GunAK74_ST", "AKM-74S");
                FieldRowVm magazine = Row("weapon.magazine");
                Check(magazine.HasClassLine && magazine.ClassLine.Contains("20") && magazine.ClassLine.Contains("30"),
                    $"the AKM-74S magazine shows the rifle band: {magazine.ClassLine}");

                // 04e: compare with another item of the same kind, side by side, straight on the result.
                await Click("CardCompare");
                await Wait(() => vm.Dialog is ComparePickerVm, 3000, "the compare picker");
                ComparePickerVm cp = (ComparePickerVm)vm.Dialog;
                await Choose("PickClass");
                // Prefers GunM16_ST; if it is missing, takes the first row that is not the item
                // itself.
                PickRowVm aka = cp.Rows.FirstOrDefault(r => r.R.Key == "GunM16_ST") ?? cp.Rows.FirstOrDefault(r => r.R.Key != "GunAK74_ST");
                Check(aka != null && cp.Rows.Count > 5, $"rifles to compare with: {cp.Rows.Count}");
                await ShotLight("43a-compare-picker-real");
                await SelectInList("PickList", aka, aka.R.Key);
                await Wait(() => vm.Editor.HasCompare, 3000, "the compare view");
                Check(vm.Editor.Compare.Rows.Count >= 8, $"main fields lined up: {vm.Editor.Compare.Rows.Count}");
                await Matrix("43-compare-real");
                await Choose("CompareTabAll");
                await Shot("43b-compare-real-all-uk-dark");
                await Choose("CompareTabMain");
                await Click("CompareBack");
                vm.Editor.CloseCard();

                // 05: a value query, sorted by the value.
                await Search("магазин>=40 тип:зброя", "KindAll");
                // The query has two terms, so two chips are expected, and SortByValue confirms the
                // results are ordered by the queried value.
                Check(vm.Editor.QueryMode && vm.Editor.Chips.Count == 2 && vm.Editor.Results.Count > 0 && vm.Editor.SortByValue,
                    $"a value search on the real game: {vm.Editor.Results.Count}");
                // Child rows are skipped; each top-level result's second line must contain the
                // field's Ukrainian label.
                Check(vm.Editor.Results.Where(r => !r.IsChild).All(r => r.Line2.Contains(FieldCatalog.Get("weapon.magazine").Label("uk"))),
                    $"line 2 shows the magazine of each result: {vm.Editor.Results[0].Line2}");
                await Matrix("44-query-real");
                // 05b: a query with no answer names the highest value.
                await Search("шкода>1000 тип:зброя", "KindAll");
                // Needs both the empty state and its subtitle, which is meant to name the highest
                // damage found.
                Check(vm.Editor.NoResults && vm.Editor.HasNoResultsSub,
                    $"nothing found names the highest damage: {vm.Editor.NoResultsSub}");
                await Shot("44b-query-real-nothing-uk-dark");
                // Clears the query and waits for idle, so the editor leaves query mode before the
                // build step.
                vm.Editor.Query = "";
                await Idle();
            }

            async Task SampleRun1B()
            {
                // 06: a build of a sample, compared with the reference pak.
                await GoEditor();
                await Click("NewMod2");
                await CreateProject("ZmsSampleRun1B", "Перевірка в грі: Run 1B");
                // Written and saved before the build, so the saved project carries the mirror-src
                // placement.
                vm.S.Project.Data.Ensure("settings")["placement"] = "mirror-src";
                vm.S.Project.Save();
                await Search("Medkit", "KindAll");
                await SelectResult(r => r.R.Ref == "base:ItemPrototypes:Medkit", "Medkit");
                await SetField("item.weight", "0,75", null, "InheritOnly");
                // The mark is taken before Build so WaitBuilt can wait, up to 15000 ms, for a
                // result newer than it.
                BuildResultMark built = MarkBuild();
                await Build();
                await WaitBuilt(built, 15000);
                Check(vm.Dialog == null, "a plain build shows no dialog");
                sampleB = vm.S.BuiltPak(vm.S.Project);
                string refPak = Path.Combine(ResearchDir(), "..", "testdata", "ingame", "ZmsProofB", "ZmsProofB_P.pak");
                Check(File.Exists(refPak), $"reference pak {refPak}");
                Dictionary<string, string> shaped = new Dictionary<string, string>(StringComparer.Ordinal);
                // Entry names from the reference pak have ZMS_ZmsProofB.cfg swapped for ZMS_ plus
                // this project's ModKey plus .cfg, so paths line up for SameTexts. Keys compare
                // ordinally, and if two renamed keys match, the later text wins.
                foreach (KeyValuePair<string, string> kv in PakTexts(refPak))
                    shaped[kv.Key.Replace("ZMS_ZmsProofB.cfg", "ZMS_" + vm.S.Project.ModKey + ".cfg")] = kv.Value;
                SameTexts(shaped, PakTexts(sampleB), "Run 1B sample vs IN_GAME_TESTS 4");
                // Stores the built pak's hash under sampleRun1B.
                extra["sampleRun1B"] = Sha(sampleB);
            }

            // 06b: the NPC card and its shot.
            async Task NpcCard()
            {
                await Search("Сидорович", "KindNpc");
                Check(vm.Editor.Results.Count > 0, "NPC results for Сидорович");
                // Takes the first result whose kind is npc.
                await SelectResult(r => r.R.Kind == "npc", "Sidorovich NPC");
                Check(Row("npc.hp") != null, "health field");
                await Shot("28-card-npc-uk-dark");
            }

            await CompareAndQuery();
            await SampleRun1B();
            await NpcCard();
        }
    }
}
