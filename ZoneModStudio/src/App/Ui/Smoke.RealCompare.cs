/*
 * Drives the application through scripted smoke steps on real game data: comparing two rifles,
 * running value searches (one that matches and one that finds nothing), building a sample mod and
 * matching it against a reference pak, and opening an NPC card. Each step calls helpers on the
 * shared smoke object to search, select, click and wait, then reads view-model state through
 * smoke.vm to check results and take screenshots. MoreCompare clears the query and waits for idle
 * before it returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Edit;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        private sealed partial class Steps
        {
            // 43a to 44b: a compare of two weapons, then a value search
            internal async Task MoreCompare()
            {
                await smoke.GoEditor();
                await smoke.Search("GunAK74_ST", "KindAll");
                await smoke.SelectResult(r => r.R.Key == "GunAK74_ST", "AKM-74S");
                var mag = smoke.Row("weapon.magazine");
                // Passes only when the magazine row has a class line that mentions both 20 and 30.
                smoke.Check(mag.HasClassLine && mag.ClassLine.Contains("20") && mag.ClassLine.Contains("30"),
                    "the AKM-74S magazine shows the rifle band: " + mag.ClassLine);

                await smoke.Click("CardCompare");                   // the Compare chip
                await smoke.Wait(() => smoke.vm.Dialog is ComparePickerVm, 3000, "the compare picker");
                var p = (ComparePickerVm)smoke.vm.Dialog;
                await smoke.Choose("PickClass");                    // the rifle class filter
                // Prefers GunM16_ST and otherwise falls back to the first rifle in the picker that
                // is not the weapon already on the card.
                var other = p.Rows.FirstOrDefault(r => r.R.Key == "GunM16_ST") ??
                            p.Rows.FirstOrDefault(r => r.R.Key != "GunAK74_ST");
                smoke.Check(other != null && p.Rows.Count > 5, "rifles to compare with: " + p.Rows.Count);
                await smoke.ShotLight("43a-compare-picker-real");
                // Picking a row in the list is what opens the compare view, so the next wait
                // watches Editor.HasCompare.
                await smoke.SelectInList("PickList", other, other.R.Key);
                await smoke.Wait(() => smoke.vm.Editor.HasCompare, 3000, "the compare view");
                smoke.Check(smoke.vm.Editor.Compare.Rows.Count >= 8,
                    "main fields lined up: " + smoke.vm.Editor.Compare.Rows.Count);
                await smoke.Matrix("43-compare-real");

                // Switches to the All tab only for the screenshot, then returns to the Main tab
                // before leaving the compare and closing the card.
                await smoke.Choose("CompareTabAll");
                await smoke.Shot("43b-compare-real-all-uk-dark");
                await smoke.Choose("CompareTabMain");
                await smoke.Click("CompareBack");
                smoke.vm.Editor.CloseCard();

                // a value search, end to end, on the real datamine
                await smoke.Search("магазин>=40 тип:зброя", "KindAll");
                // Two conditions in the query should yield two chips, and a value query is
                // expected to turn on sorting by value.
                smoke.Check(smoke.vm.Editor.QueryMode && smoke.vm.Editor.Chips.Count == 2
                          && smoke.vm.Editor.Results.Count > 0 && smoke.vm.Editor.SortByValue,
                    "a value search on the real game: " + smoke.vm.Editor.Results.Count);
                // line 2 names the field the search turned up
                smoke.Check(smoke.vm.Editor.Results.Where(r => !r.IsChild)
                                .All(r => r.Line2.Contains(FieldCatalog.Get("weapon.magazine").Label("uk"))),
                    "line 2 shows the magazine of each result: " + smoke.vm.Editor.Results[0].Line2);
                await smoke.Matrix("44-query-real");

                // nothing found, and the least demand that would have matched
                await smoke.Search("шкода>1000 тип:зброя", "KindAll");
                // Besides the empty result, the editor must fill a subline, read from
                // NoResultsSub.
                smoke.Check(smoke.vm.Editor.NoResults && smoke.vm.Editor.HasNoResultsSub,
                    "nothing found names the highest damage: " + smoke.vm.Editor.NoResultsSub);
                await smoke.Shot("44b-query-real-nothing-uk-dark");
                // Clearing the query and waiting for idle leave the editor without a search.
                smoke.vm.Editor.Query = "";
                await smoke.Idle();
            }

            // the mod builder, checked against the reference pak
            internal async Task BuildProof()
            {
                await smoke.GoEditor();
                await smoke.Click("NewMod2");
                await smoke.CreateProject("ZmsSampleRun1B", "Перевірка в грі: Run 1B");
                // The placement setting is written into the project data and saved before any
                // field is edited or the mod is built.
                smoke.vm.S.Project.Data.Ensure("settings")["placement"] = "mirror-src";
                smoke.vm.S.Project.Save();
                await smoke.Search("Medkit", "KindAll");
                await smoke.SelectResult(r => r.R.Ref == "base:ItemPrototypes:Medkit", "Medkit");
                // The weight is typed with a comma as the decimal separator.
                await smoke.SetField("item.weight", "0,75", inheritChoice: "InheritOnly");

                // The mark is taken before Build and handed to WaitBuilt.
                var mark = smoke.MarkBuild();
                await smoke.Build();
                await smoke.WaitBuilt(mark);
                smoke.Check(smoke.vm.Dialog == null, "a plain build shows no dialog");
                sampleB = smoke.vm.S.BuiltPak(smoke.vm.S.Project);
                var oracle = Path.Combine(smoke.ResearchDir(), "..", "testdata", "ingame", "ZmsProofB",
                                          "ZmsProofB_P.pak");
                smoke.Check(File.Exists(oracle), "reference pak " + oracle);
                var expect = new Dictionary<string, string>(StringComparer.Ordinal);
                // Entry names from the reference pak refer to ZMS_ZmsProofB.cfg, so each is
                // renamed to the project's own key before comparing. For example, a mod key of Abc
                // turns that name into ZMS_Abc.cfg, while every other name is kept and matched
                // ordinally.
                foreach (var kv in smoke.PakTexts(oracle))
                    expect[kv.Key.Replace("ZMS_ZmsProofB.cfg", "ZMS_" + smoke.vm.S.Project.ModKey + ".cfg")] =
                        kv.Value;
                smoke.SameTexts(expect, smoke.PakTexts(sampleB), "Run 1B sample vs IN_GAME_TESTS 4");
                // The hash of the built pak is recorded under sampleRun1B.
                smoke.extra["sampleRun1B"] = smoke.Sha(sampleB);
            }

            /// <summary>
            /// Searches NPCs only, opens the first result of kind npc, and checks that its card has
            /// a health row.
            /// </summary>
            internal async Task NpcContent()
            {
                await smoke.Search("Сидорович", "KindNpc");
                smoke.Check(smoke.vm.Editor.Results.Count > 0, "NPC results for Сидорович");
                await smoke.SelectResult(r => r.R.Kind == "npc", "Sidorovich NPC");
                smoke.Check(smoke.Row("npc.hp") != null, "health field");
                await smoke.Shot("28-card-npc-uk-dark");
            }
        }
    }
}
