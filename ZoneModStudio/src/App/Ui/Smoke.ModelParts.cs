/*
 * Drives a fitted model sheet through its parts, materials and icon steps against a test rifle,
 * checking each visible result with Check. Each method first confirms the sheet exists, then
 * advances it with ModelNext, so its results depend on the step the sheet was on when it was
 * called. It then works the controls by name through Click, Toggle, ClickMenu, Need and Wait, and
 * reads the outcome back from ModelSheet, its Scene and its Draft.Recipe. Each step ends with
 * OwnVariants under its own label.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using ZoneModStudio.App;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Ui
{
	public sealed partial class Smoke
	{
		async Task ModelParts()
		{
			var smoke = this;
			Check(smoke.ModelSheet != null && smoke.ModelSheet.Fitted, "a fitted model");
			await smoke.ModelNext();
			// The truth file's "parts" object maps part names to expected entries, and each
			// entry's "joint" value is compared with the joint code the sheet chose for the row of
			// the same name.
			var truth = Json.ReadFile(System.IO.Path.Combine(smoke.ModelsDir(), "zms_test_rifle.truth.json"))
				.Obj("parts");
			var found = 0;
			foreach (var row in smoke.ModelSheet.PartList)
			{
				var part = truth.Obj(row.Name);
				// A row counts only if the truth has an entry for its name and the joint codes
				// match exactly, so a name missing from the truth file adds nothing.
				if (part != null && part.Str("joint") == row.P.Target.Code) found++;
			}
			// Both the row count and the match count must be 20; for example, 19 matches fails,
			// and the message shows 19.
			Check(smoke.ModelSheet.PartList.Count == 20 && found == 20,
				"the table equals the design 20/20: " + found);
			Check(smoke.ModelSheet.IsStep4 && smoke.Find<ModelPreview>("ModelPartsView") != null,
				"step 4 shows the 3D view above the table");

			// Hovering over a row — the part lights up in 3D.
			var hoverRow = smoke.ModelSheet.PartList.First(r => r.P.Target.Code == "jnt_trigger");
			// Passing true to HoverCmd should set the scene highlight to this row's node, and
			// passing false should clear it to null.
			hoverRow.HoverCmd.Execute(true);
			Check(smoke.ModelSheet.Scene.Highlight == hoverRow.P.Node,
				"pointing at a row lights its part up");
			hoverRow.HoverCmd.Execute(false);
			Check(smoke.ModelSheet.Scene.Highlight == null, "and the light goes off");

			// ▶ on the body — the «не рухається» ("does not move") message.
			var body = smoke.ModelSheet.PartList.First(r => r.P.Target.Code == "jnt_offset");
			_ = smoke.vm.Toasts.Count;
			// The wiggle sequence is read before the click, so an unchanged value afterwards shows
			// that no wiggle started for the body.
			var seqBefore = smoke.ModelSheet.Scene.WiggleSeq;
			await smoke.Click("ModelPlay", btn => btn.DataContext == body);
			Check(smoke.ModelSheet.Scene.WiggleSeq == seqBefore
				&& smoke.vm.Toasts.Any(t => t.TextKey == "wmodel.parts.nomove"),
				"▶ on the body says it does not move");
			Check(smoke.ModelSheet.PartNoteList.Count > 0
				&& smoke.ModelSheet.PartNoteList.Any(n => n.TextKey == "wmodel.parts.guess"),
				"the notes come before the table");
			// LooksLikeSid is used here to require a readable label rather than an identifier on
			// every row.
			Check(smoke.ModelSheet.PartList.All(r => r.Selected != null
				&& !Core.Records.WeaponNames.LooksLikeSid(r.Selected.Label)),
				"every row says how it moves in words");

			// Changing the choice — an explicit action, another item and back.
			var moving = smoke.ModelSheet.PartList.First(r => r.P.Target.Code == "jnt_shutter");
			// Need picks the target button bound to this row, and ClickMenu opens it and chooses
			// the menu item whose name carries the option code.
			var cc = smoke.Need<System.Windows.Controls.Button>(
				"ModelTarget", b => b.DataContext == moving);
			await smoke.ClickMenu(cc, "ModelOption:skip");
			// Recipe parts are keyed by the row's node, so the choice is read from the draft and
			// not from the row.
			Check(smoke.ModelSheet.Draft.Recipe.Parts.ContainsKey(moving.P.Node)
				&& smoke.ModelSheet.Draft.Recipe.Parts[moving.P.Node].Code == "skip",
				"a row changed to «Не показувати»");
			// The rows were rebuilt — look up the same row again.
			var again = smoke.ModelSheet.PartList.First(r => r.P.Target.Code == moving.P.Target.Code);
			await smoke.ClickMenu(
				smoke.Need<System.Windows.Controls.Button>(
					"ModelTarget", b => b.DataContext == again),
				"ModelOption:jnt_shutter");
			// The node taken from the old row still indexes the recipe after the rebuild, because
			// the recipe is keyed by node and not by row object.
			Check(smoke.ModelSheet.Draft.Recipe.Parts[moving.P.Node].Code == "jnt_shutter", "and back");

			// The motion is shown — around the base.
			await smoke.Click("ModelPlay", btn =>
				btn.DataContext is PartRowVm m && m.P.Target.Code == "jnt_shutter");
			// Unlike the body, a moving part should start a wiggle and list at least one pivot to
			// turn around.
			Check(smoke.ModelSheet.Scene.Wiggle != null
				&& smoke.ModelSheet.Scene.Pivots.Count > 0,
				"▶ shows the movement around the base's joints");

			// A one-element part offers no split.
			Check(smoke.ModelSheet.PartList.Any(r => !r.CanSplit),
				"a one-piece part offers no split");

			// The note about the magazine.
			Check(smoke.ModelSheet.PartNoteList.Any(n => n.TextKey == "wmodel.parts.magown"),
				"the magazine note: " + string.Join(" | ",
					smoke.ModelSheet.PartNoteList.Select(n => n.Text).ToArray()));
			await smoke.OwnVariants("153-model-step4");
		}

		// Step 5 — Materials.
		async Task ModelMaterials()
		{
			var smoke = this;
			Check(smoke.ModelSheet != null, "the model sheet");
			await smoke.ModelNext();

			// One material, from the file.
			Check(smoke.ModelSheet.MatList.Count == 1
				&& smoke.ModelSheet.MatList[0].BaseText.StartsWith(
					Loc.F("wmodel.mat.fromfile", "").Trim(), StringComparison.Ordinal),
				"one material from the file: " + (smoke.ModelSheet.MatList.Count == 0
					? "-" : smoke.ModelSheet.MatList[0].BaseText));
			// Switching off the green channel flip is saved.
			await smoke.Toggle("ModelMatFlip", false);
			// The toggle must write FlipGreen into the single recipe material, not only change the
			// control.
			Check(smoke.ModelSheet.Draft.Recipe.Materials.Count == 1
				&& smoke.ModelSheet.Draft.Recipe.Materials[0].FlipGreen == false,
				"flip green off is kept");
			// Switching it back on leaves the recipe as it was before the toggle test.
			await smoke.Toggle("ModelMatFlip", true);
			Check(smoke.ModelSheet.SizeLine != null && smoke.ModelSheet.SizeLine.Contains("×"),
				"the size line: " + smoke.ModelSheet.SizeLine);

			// The UV layout is saved as PNG.
			var uv = smoke.SmokeTmp("uv.png");
			// The export may finish asynchronously, so the check runs only after Idle, testing
			// both the PNG bytes and the sheet's UvSaved mark.
			smoke.ModelSheet.ExportUv(uv);
			await smoke.Idle();
			Check(System.IO.File.Exists(uv)
				&& ZoneModStudio.Core.Assets.Png.IsPng(System.IO.File.ReadAllBytes(uv))
				&& smoke.ModelSheet.UvSaved != null,
				"the UV layout PNG");
			await smoke.OwnVariants("154-model-step5");
		}

		// Step 6 — The icon in four layers.
		async Task ModelIcon()
		{
			var smoke = this;
			Check(smoke.ModelSheet != null, "the model sheet");
			await smoke.ModelNext();

			// The program draws the icon; the layers include the magazine.
			await smoke.Wait(() => smoke.ModelSheet.IconImage != null
				&& smoke.ModelSheet.PdaImage != null,
				15000, "the icon is drawn");
			Check(smoke.ModelSheet.IconImage != null && smoke.ModelSheet.PdaImage != null
				&& smoke.ModelSheet.LayersLine.Contains(Loc.Get("wmodel.icon.layer.mag")),
				"inventory and PDA pictures with the magazine layer: "
					+ smoke.ModelSheet.LayersLine);

			// An own PNG for the body layer.
			Check(smoke.ModelSheet.SetIconPng("body", System.IO.Path.Combine(
				smoke.ModelsDir(), "T_ZmsRifle_Icon.png")), "an own PNG for the icon");
			// Setting the PNG starts a redraw, so the test waits until exactly one override is
			// recorded.
			await smoke.Wait(() => smoke.ModelSheet.Draft.Recipe.Icon.Override.Count == 1,
				15000, "redrawn with the own PNG");
			Check(smoke.ModelSheet.Draft.Recipe.Icon.Override.ContainsKey("body"),
				"the body layer is the own PNG");

			// Rotating turns by one step; resetting restores the angle, while the own PNG stays.
			await smoke.Click("ModelAngleUp");
			// A single click should move the angle by one step, giving 5.
			Check(smoke.ModelSheet.Draft.Recipe.Icon.Angle == 5,
				"the rotation step");
			await smoke.Click("ModelIconReset");
			// Reset starts a redraw, so the test waits for both the zero angle and the kept
			// override before it checks.
			await smoke.Wait(() => smoke.ModelSheet.Draft.Recipe.Icon.Override.Count == 1
				&& smoke.ModelSheet.Draft.Recipe.Icon.Angle == 0,
				15000, "redrawn after the reset");
			Check(smoke.ModelSheet.Draft.Recipe.Icon.Override.Count == 1
				&& smoke.ModelSheet.Draft.Recipe.Icon.Angle == 0,
				"«Скинути поворот і розмір» keeps the own PNG");
			Check(smoke.ModelSheet.HasIconOwn
				&& smoke.Find<FrameworkElement>("ModelIconDropOwn") != null,
				"the own PNG can be removed on its own");
			// Dropping the own PNG should remove the override and redraw from the model.
			await smoke.Click("ModelIconDropOwn");
			await smoke.Wait(() => smoke.ModelSheet.Draft.Recipe.Icon.Override.Count == 0,
				15000, "redrawn without the own PNG");
			Check(smoke.ModelSheet.Draft.Recipe.Icon.Override.Count == 0,
				"the drawn icon is back");

			// The real sizes in pixels are shown.
			Check(smoke.ModelSheet.IconPx != null && smoke.ModelSheet.PdaPx != null,
				"the real pixel sizes are shown: " + smoke.ModelSheet.IconPx);
			await smoke.OwnVariants("155-model-step6");
		}
	}
}
