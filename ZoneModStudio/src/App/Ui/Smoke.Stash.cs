/*
 * Drives the stash sheet through its three steps as a smoke scenario. It opens the sheet from
 * home, fills in names, a point and the height choice, keeps the backpack container, and adds two
 * own items and one ammo record with counts and money before finishing. It then checks the single
 * stash record and its history act, builds the mod, and reads the spawn and item generator configs
 * back out of the pak to compare their text with the record. The predicate methods are handed to
 * the runner's Wait, so the flow only moves on once the sheet shows the expected state.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Records;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        private sealed partial class Scenario
        {
            // The runner and the values of the flow that this step class reads.
            internal Smoke smoke;
            /// <summary>
            /// spawnBefore is set from the finished record's spawn SID, so it holds a value only
            /// after Stash has run.
            /// </summary>
            internal string modKey, projectPath, sha1, spawnBefore;

            // What the stash checks wait for on the sheet.
            bool PositionsRead() => smoke.StashSheet != null && !smoke.StashSheet.Loading;
            /// <summary>
            /// These predicates read StashSheet without a null check, so they are only waited on
            /// after PositionsRead has passed.
            /// </summary>
            bool PointAndRuleA() => smoke.StashSheet.HasPoint && smoke.StashSheet.ZAuto;
            bool TypedHeight() => !smoke.StashSheet.ZAuto && smoke.StashSheet.ZLine != null && smoke.StashSheet.ZLine.Contains("210");
            /// <summary>
            /// The sheet shows the height with a comma decimal, while the built spawn config at the
            /// end is checked for 197.4 with a dot.
            /// </summary>
            bool BackToRuleA() => smoke.StashSheet.ZAuto && smoke.StashSheet.ZLine != null && smoke.StashSheet.ZLine.Contains("197,4");
            bool OwnHitShown() => smoke.StashSheet.Hits.Any(h => h.Mine);
            bool AmmoHitShown() => smoke.StashSheet.Hits.Any(h => h.R != null && h.R.Key == "FakeAmmo545");
            bool ContentReady() => smoke.StashSheet.ContentProblem == null;

            // One own item to pick: the hit for the query typed.
            sealed class OwnHitFilter
            {
                /// <summary>
                /// Holds one query so that Matches can be handed to Click as a predicate; a new
                /// instance per loop pass keeps each pass bound to its own query.
                /// </summary>
                public string q;
                public bool Matches(Button b) { return b.DataContext is StashHitVm h && h.Mine && h.Name.Contains(q); }
            }

            internal async Task Stash()
            {
                await smoke.GoEditor();
                smoke.vm.Editor.CloseCard();
                // Closing the card and clearing the query before Idle means the editor has no open
                // card or filter when the stash sheet is opened.
                smoke.vm.Editor.Query = "";
                await smoke.Idle();
                await smoke.Click("HomeStash", null);
                await smoke.Wait(PositionsRead, 30000, "the stash sheet with the game positions read");
                smoke.Check(smoke.Find<FrameworkElement>("StashExpTag", null) != null && smoke.Find<FrameworkElement>("StashExp", null) != null, "the stash sheet carries the Experimental tag and note");

                await smoke.Type("StashNameUk", "Дах баржі", null);
                await smoke.Type("StashNameEn", "Barge roof", null);
                await smoke.Type("StashPoint", "195297.6, -558723.9", null);
                await smoke.Wait(PointAndRuleA, 3000, "the point and rule A");
                // Rule A takes the height from a nearby item: the point typed above must give
                // 197,4 from an item 3,2 m away.
                smoke.Check(smoke.StashSheet.ZAuto && smoke.StashSheet.ZLine.Contains("197,4") && smoke.StashSheet.ZLine.Contains("3,2"), "height from the item 3,2 m away: " + smoke.StashSheet.ZLine);
                smoke.Check(smoke.StashSheet.NearLine != null && smoke.StashSheet.NearLine.Contains("Дальній блокпост") && smoke.StashSheet.NearLine.Contains("180"), "the nearest known place: " + smoke.StashSheet.NearLine);
                smoke.Check(smoke.StashSheet.Dots.Count >= 3, "the sketch shows objects nearby, the place and the point: " + smoke.StashSheet.Dots.Count);
                await smoke.OwnVariants("90-stash-step1");

                // Switching to a typed height of 210 and then back checks that Auto restores the
                // rule A value rather than keeping 210.
                await smoke.Choose("StashZTyped");
                await smoke.Type("StashZ", "210", null);
                await smoke.Wait(TypedHeight, 3000, "the typed height");
                await smoke.Shot("90b-stash-step1-typed-uk-dark", false);
                await smoke.Choose("StashZAuto");
                await smoke.Wait(BackToRuleA, 3000, "back to rule A");

                await smoke.Click("StashNext", null);
                // Step 2 must offer five containers with the backpack preselected, and that choice
                // is what the record check expects later.
                smoke.Check(smoke.StashSheet.IsStep2 && smoke.StashSheet.ContainerRows.Count == 5 && smoke.StashSheet.Container == "Backpack", "five containers, the backpack by default");
                smoke.Check(smoke.StashSheet.ContainerRows.Where(c => c.Id != "Backpack").All(c => c.Untested), "every container but the backpack is not checked in game");
                await smoke.OwnVariants("91-stash-step2");

                await smoke.Click("StashNext", null);
                smoke.Check(smoke.StashSheet.IsStep3, "step 3");
                foreach (string q in new[] { "Сидоровича", "Торговий" })
                {
                    var pick = new OwnHitFilter();
                    pick.q = q;
                    await smoke.Click("StashAdd", null);
                    await smoke.Type("StashAddSearch", pick.q, null);
                    await smoke.Wait(OwnHitShown, 3000, "own item hit for " + pick.q);
                    // Only a hit marked Mine whose name holds the query is clicked, so each pass
                    // adds exactly one own item.
                    await smoke.Click("StashHit", new Func<Button, bool>(pick.Matches));
                }

                await smoke.Click("StashAdd", null);
                // Technical is on only while the ammo is searched for and picked, and the hit is
                // matched by its record key FakeAmmo545 rather than by name; it is switched off
                // again before the counts are typed.
                smoke.vm.Technical = true;
                await smoke.Type("StashAddSearch", "FakeAmmo545", null);
                await smoke.Wait(AmmoHitShown, 3000, "the ammo hit");
                await smoke.Click("StashHit", (Button b) =>
                {
                    var c = b.DataContext as StashHitVm;
                    return c != null && c.R != null && c.R.Key == "FakeAmmo545";
                });
                smoke.vm.Technical = false;

                // Counts go into the row found by its data: 2 for the own item whose name holds
                // the first query, and 60 for the ammo row, which the generator check later looks
                // for as MinCount = 60.
                await smoke.Type("StashItemCount", "2", (TextBox t) =>
                {
                    var b = t.DataContext as StashItemRowVm;
                    return b != null && b.It.RecordId != null && b.Name.Contains("Сидоровича");
                });
                await smoke.Type("StashItemCount", "60", (TextBox t) =>
                {
                    var b = t.DataContext as StashItemRowVm;
                    return b != null && b.It.Sid == "FakeAmmo545";
                });
                await smoke.Type("StashMoney", "500", null);
                await smoke.Wait(ContentReady, 3000, "the content to apply");
                await smoke.OwnVariants("92-stash-step3");

                await smoke.Click("StashFinish", null);
                // Finishing must close the dialog and leave exactly one stash record, whose three
                // items are the two own picks and the ammo.
                await smoke.Wait(() => smoke.vm.Dialog == null && smoke.vm.S.Project.RecordsOf("stash").Count == 1, 5000, "the stash in the mod");
                var record = new StashRecord(smoke.vm.S.Project.RecordsOf("stash")[0]);
                spawnBefore = record.SpawnSid;
                smoke.Check(record.Items.Count == 3 && record.Money == 500L && record.Container == "Backpack" && record.Rev == 1, "two clones + ammo + 500 coupons in a backpack");
                smoke.Check(smoke.vm.Editor.History.Acts.Any((HistoryAct x) => x.Type == "addstash"), "history has the act");

                // The mark is taken before Build and handed to WaitBuilt, which waits up to 20000
                // for that build.
                var mark = smoke.MarkBuild();
                await smoke.Build();
                await smoke.WaitBuilt(mark, 20000);
                smoke.vm.Dialog = null;

                var members = smoke.PakMembers(smoke.vm.LastBuild.PakPath);
                // Both config paths carry the mod key, and each member is read as UTF-8 text for
                // the substring checks.
                string spawn = Encoding.UTF8.GetString(members["Stalker2/Content/GameLite/GameData/SpawnActorPrototypes/WorldMap_WP/ZMS_" + modKey + "_new.cfg"]);
                string generator = Encoding.UTF8.GetString(members["Stalker2/Content/GameLite/GameData/ItemGeneratorPrototypes/ZMS_" + modKey + "_new.cfg"]);
                // The spawn must carry the record's SIDs and the typed point, with Y written
                // without the minus that was typed and Z as 197.4 from rule A rather than the 210
                // tried earlier.
                smoke.Check(spawn.Contains("SID = " + record.SpawnSid) && spawn.Contains("PositionX = 195297.6") && spawn.Contains("PositionY = 558723.9") && spawn.Contains("PositionZ = 197.4") && spawn.Contains("PrototypeSID = " + record.GenSid), "the spawn record read back from the pak");
                // MinCount = 500 matches the money typed in step 3.
                smoke.Check(generator.Contains(record.GenSid + " : struct.begin {refurl=../ItemGeneratorPrototypes.cfg;refkey=[0]}") && generator.Contains("MinCount = 60") && generator.Contains("MinCount = 500"), "the generator read back from the pak");
            }
        }
    }
}
