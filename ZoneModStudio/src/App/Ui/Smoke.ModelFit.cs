/*
 * Drives the model-fitting step of the app's UI smoke run end to end against a test rifle model.
 * It waits for the 3D view to load, places the first pick by clicking the rendered model, then
 * types the four picks from a truth JSON file and checks that the fit rows, labels and base
 * overlay appear. Each step acts through ModelSheet or named UI elements and then awaits Idle or
 * Wait before asserting, so later checks see the settled state. It ends by toggling grip priority
 * on and off and checking that the trigger row returns to its earlier text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZoneModStudio.Core.Text;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using ZoneModStudio.App.Vm;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        async Task ModelFit()
        {
            Check(ModelSheet != null, "the model sheet");
            await ModelNext();

            // The count of 20 meshes is tied to the test rifle asset; a different model file would
            // fail here.
            Check(Find<ModelPreview>("ModelView") != null && ModelSheet.Scene != null
                  && ModelSheet.Scene.Meshes.Count == 20, "the 3D view shows 20 parts");
            Check(!ModelSheet.CanNext && ModelSheet.ActivePick == "muzzle",
                "Next waits for the points, the muzzle first");
            Check(ModelSheet.PickHelp == Loc.Get("wmodel.pick.help.muzzle"),
                  "the active point says where it goes: " + ModelSheet.PickHelp);

            var pv = Find<ModelPreview>("ModelView")!;
            // The centre of the view may fall in empty space between parts. The fallback scans 17
            // points along the middle row in steps of width/20 and stops at the first hit; for a
            // 400-pixel-wide view that runs from x=40 to x=360 in 20-pixel steps.
            double[]? hit = pv.HitAt(new Point(pv.ActualWidth / 2, pv.ActualHeight / 2));
            if (hit == null)
                for (int dx = -8; dx <= 8 && hit == null; dx++)
                    hit = pv.HitAt(new Point(pv.ActualWidth / 2 + dx * pv.ActualWidth / 20.0,
                                             pv.ActualHeight / 2));
            Check(hit != null, "a click on the 3D view hits the model");
            // A pick placed from a view hit should advance ActivePick from "muzzle" to "front",
            // which the next check relies on.
            ModelSheet.PickAtView(hit!);
            await Idle();

            Check(ModelSheet.Draft.Pick("muzzle") != null && ModelSheet.ActivePick == "front",
                "a click placed the first point and moved on");
            Check(ModelSheet.Scene.Picks.ContainsKey("muzzle")
                  && Find<ModelPreview>("ModelView")!.ProjectPick("muzzle") != null,
                "the placed point is drawn and numbered on the view");
            Check(ModelSheet.SideViewCmd.CanExecute(null) && ModelSheet.ResetViewCmd.CanExecute(null),
                "side view and reset view are offered");
            ModelSheet.SideViewCmd.Execute(null);
            await Idle();
            ModelSheet.ResetViewCmd.Execute(null);
            await Idle();

            // The picks_gl object maps truth keys to coordinate lists. Its key names differ from
            // the pick names, so each pair below holds the pick name first and the truth key
            // second.
            var truth = ZoneModStudio.Core.Text.Json.ReadFile(
                Path.Combine(ModelsDir(), "zms_test_rifle.truth.json")).Obj("picks_gl");
            await Click("ModelPickMore");
            foreach (var pair in new[] {
                new[] { "muzzle", "muzzle" }, new[] { "front", "front_sight" },
                new[] { "rear", "rear_sight" }, new[] { "trigger", "trigger_pivot" } })
            {
                var point = (List<object>)truth[pair[1]];
                // Coordinates are joined with "; " and written with the "R" format in the
                // invariant culture, so every value round-trips and the text does not depend on
                // the machine's locale.
                var text = string.Join("; ", point.Select(x =>
                    ZoneModStudio.Core.Import3d.GlbReader.Num(x).ToString("R", CultureInfo.InvariantCulture)).ToArray());
                // The predicate waits until the input's text names the pick being entered, so each
                // value goes to its own point.
                await Type("ModelPickInput", text, t => t.Text.Contains(pair[0].Length > 0
                    ? Loc.Get("wmodel.pick." + pair[0]) : ""));
                await Click("ModelPickSet", b => b.Content != null
                    && b.Content.ToString() == Loc.Get("ui.act.apply"));
            }

            await Wait(() => { return ModelSheet.Scene.Picks.Count == 4; }, 3000, "the model sits on the base");
            Check(Find<FrameworkElement>("ModelFitStrip") != null
                  && Find<FrameworkElement>("ModelFitRows") != null,
                "the traffic lights are on the view and right under the points");
            await Idle();
            Check(Find<ModelPreview>("ModelView")!.LabelCount == 4,
                "the four points carry their numbers: " + Find<ModelPreview>("ModelView")!.LabelDebug);

            // Projecting the stored front pick and clicking there tests that the pick lands back
            // where it is drawn. When that screen point misses the model, the block below is
            // skipped.
            var front3 = Find<ModelPreview>("ModelView")!.ProjectPick("front");
            Check(front3 != null, "the front sight point projects onto the view");
            double[]? hitf3 = Find<ModelPreview>("ModelView")!.HitAt(new Point(front3![0], front3[1]));
            if (hitf3 != null)
            {
                var before = ModelSheet.Draft.Pick("front")!;
                ModelSheet.ActivatePick("front");
                ModelSheet.PickAtView(hitf3);
                await Wait(() => { return ModelSheet.CanNext; }, 3000, "still fitted after a click");
                var after = ModelSheet.Draft.Pick("front")!;
                double moved = Math.Sqrt(Enumerable.Range(0, 3).Sum(n =>
                    { double dd = after[n] - before[n]; return dd * dd; }));
                // The tolerance scales with the model size; with a MaxExtent of 1.0 the point may
                // move less than 0.08.
                Check(moved < ModelSheet.Draft.Scene.MaxExtent() * 0.08,
                    "a click at the drawn point puts the point back near it: "
                    + moved.ToString("0.###", CultureInfo.InvariantCulture));
            }
            Check(ModelSheet.CanNext && ModelSheet.FitList.Count >= 3,
                "the traffic lights: " + string.Join(" | ", ModelSheet.FitList.Select(f =>
                f.Label + " " + f.Tone + " " + f.Value).ToArray()));
            var sightrow = ModelSheet.FitList.FirstOrDefault(f => { return f.AutoId == "ModelFit:sight"; });
            var trigrow = ModelSheet.FitList.FirstOrDefault(f => { return f.AutoId == "ModelFit:trigger"; });
            // The trigger row must exist, but the sight row is required only when the draft frame
            // has an AimSocket.
            Check(trigrow != null && (sightrow != null || ModelSheet.Draft.Frame.Socket("AimSocket") == null),
                "sight and trigger rows: " + (trigrow == null ? "-" : trigrow.Tone + " " + trigrow.Value));
            Check(ModelSheet.Scene.Ghost != null && ModelSheet.Scene.Sockets.Count > 0
                  && ModelSheet.Scene.Picks.Count == 4, "the base shadow, its points and the four picks");

            // Line and Value are captured before the toggle so the row can be compared after grip
            // priority is switched off again; after_row, read while grip priority is on, only
            // feeds the failure message.
            string before_tip = trigrow!.Line + trigrow.Value;
            await Toggle("ModelGrip", true);
            var after_row = ModelSheet.FitList.First(f => { return f.AutoId == "ModelFit:trigger"; });
            Check(ModelSheet.GripPriority && ModelSheet.Draft.Recipe.GripPriority, "grip priority on");
            await Toggle("ModelGrip", false);
            Check(!ModelSheet.Draft.Recipe.GripPriority
                  && ModelSheet.FitList.First(f => { return f.AutoId == "ModelFit:trigger"; }).Line
                     + ModelSheet.FitList.First(f => { return f.AutoId == "ModelFit:trigger"; }).Value == before_tip,
                  "and off again: " + after_row.Value);

            await OwnVariants("152-model-step3");
        }
    }
}
