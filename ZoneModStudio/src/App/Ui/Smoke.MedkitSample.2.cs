/*
 * Drives the app through one scripted scenario: find the Medkit item, change its weight, save that
 * into a new project, inspect the changes panel, build the mod, and compare the built archive's
 * texts with recorded fixtures. Two async lambdas share the Smoke instance and the sampleA path.
 * medkit must finish first, because what works on the project that medkit creates. Every assertion
 * goes through s.Check, and screenshots are taken at fixed points along the way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Threading;
using ZoneModStudio.App.Services;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Packaging.Format;
using Cat = ZoneModStudio.Catalog.Catalog;
using J = ZoneModStudio.Core.Text.Json;
using JO = ZoneModStudio.Core.Text.JObject;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        static async Task StepSampleRun1(Smoke s)
        {
            // This is set only inside what, after the build produces an archive, and the closure
            // carries it rather than a return value.
            string sampleA = null;

            Func<Task> medkit = async () =>
            {
                await s.Search("Medkit", "KindAll");
                await s.SelectResult(r => r.R.Ref == "base:ItemPrototypes:Medkit", "Medkit");
                s.Check(s.vm.Editor.Card.Title == "Аптечка", "UA name: " + s.vm.Editor.Card.Title);
                var w = s.Row("item.weight", null, null);
                // The weight is typed with a comma. The final check in medkit expects the stored
                // edit to read "0.75", so the field input must accept this decimal separator.
                await s.Type("FieldInput", "0,75", t => t.DataContext == w);
                await s.Click("FieldApply", b => b.DataContext == w);
                // The project is created after Apply, so the applied weight edit is what the new
                // project starts from.
                await s.CreateProject("ZmsSampleRun1", "Перевірка в грі: Run 1");
                await s.AfterApply("InheritOnly");
                s.Check(s.Row("item.weight", null, null).Edit != null && s.Row("item.weight", null, null).Edit.Value == "0.75", "Medkit 0.75");
            };

            Func<Task> what = async () =>
            {
                await s.Click("WhatButton", null);
                await s.Wait(() => s.vm.Dialog is ProjectPanelVm, 3000, "project panel");
                s.NoJargon("the changes panel", s.NamesOnScreen());
                // This picks the first group whose owner has kind "trader". It is null when there
                // is none, and the next check then reports "-".
                var trader = ((ProjectPanelVm)s.vm.Dialog).Groups.FirstOrDefault(g => g.Owner != null && g.Owner.Kind == "trader");
                s.Check(trader != null && trader.Title == "Сидорович — торгівля" && trader.Role.Contains("Село новачків"),
                    "the trader group reads as a name and a place: " + (trader == null ? "-" : trader.Title + " / " + trader.Role));
                await s.ShotLight("25-what-will-be-written", false);
                s.Check(s.vm.S.Project.Edits.Count >= 8, "the panel holds 8+ changes: " + s.vm.S.Project.Edits.Count);

                await s.Resize(960, 560);
                await s.Idle();
                foreach (var name in new[] { "WhatResetAll", "WhatClose", "WhatInstall" })
                {
                    var button = s.Find<Button>(name, null);
                    s.Check(button != null, "control not found: " + name + " (dialog "
                        + (s.vm.Dialog == null ? "none" : s.vm.Dialog.GetType().Name) + ", theme " + s.vm.S.Theme + ")");
                    // Both corners are mapped into shell coordinates, so the check tests placement
                    // in the whole window rather than within the dialog alone.
                    var bottomRight = button.TranslatePoint(new Point(button.ActualWidth, button.ActualHeight), (UIElement)s.shell);
                    var topLeft = button.TranslatePoint(new Point(0, 0), (UIElement)s.shell);
                    // The bounds allow one pixel past 960x560. A right edge that layout rounding
                    // puts at 960.5 still passes, while 962 fails.
                    s.Check(topLeft.X >= 0 && topLeft.Y >= 0 && bottomRight.X <= 961 && bottomRight.Y <= 561,
                        name + " inside 960x560: " + topLeft + " - " + bottomRight);
                }
                // The window goes back to its original size before the scaled shot, which renders
                // at 960x560 by its own arguments.
                await s.Resize(s.width, s.height);
                await s.Scaled("25-what-will-be-written-uk-dark-960x560", 1, 960, 560);

                s.vm.Technical = true;
                await s.Idle();
                await s.Choose("WhatTabText");
                await s.Shot("31b-technical-file-text-uk-dark", false);
                // Technical is switched back off so that the steps after this one see the normal
                // panel.
                s.vm.Technical = false;
                await s.Idle();
                await s.Click("WhatClose", null);

                await s.Build();
                await s.Wait(() => s.vm.Dialog is BuildCardVm, 15000, "build sheet for a build with experimental changes");
                s.Check(((BuildCardVm)s.vm.Dialog).IsOk, "build ok");
                s.Check(((BuildCardVm)s.vm.Dialog).Warnings.Any(w => w.Contains("АКМ-74С") && w.Contains("45") && w.Contains("30")),
                    "the build sheet warns that the weapon-record magazine does not reach the game: "
                    + string.Join(" | ", ((BuildCardVm)s.vm.Dialog).Warnings.ToArray()));
                await s.ShotLight("26-build-card", false);
                await s.Click("BuildClose", null);

                sampleA = s.vm.S.BuiltPak(s.vm.S.Project);
                var fixtures = Path.Combine(s.ResearchDir(), "probe", "ingame", "ingame_fixtures.json");
                s.Check(File.Exists(fixtures), "fixtures file " + fixtures);
                var files = J.ReadFile(fixtures).Obj("combined_files");
                var expected = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var key in files.Keys)
                    expected[key.Replace("ZMS_ZmsProofA.cfg", "ZMS_" + s.vm.S.Project.ModKey + ".cfg")] = files.Str(key);
                s.SameTexts(expected, s.PakTexts(sampleA), "Run 1 sample vs IN_GAME_TESTS 3.1");
                // The hash of the built archive is recorded under "sampleRun1" among the run's
                // extra results.
                s.extra["sampleRun1"] = s.Sha(sampleA);
            };

            await medkit();
            await what();
        }
    }
}
