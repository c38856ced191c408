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
			var jax = this;
			// These steps run in order and need the model already fitted by the earlier steps.
			Check(jax.ModelSheet != null && jax.ModelSheet.Fitted, "a fitted model");
			// This moves the wizard on to step 4. Each method here starts by moving one step
			// further, so their order matters.
			await jax.ModelNext();
			var truth = Json.ReadFile(System.IO.Path.Combine(jax.ModelsDir(), "zms_test_rifle.truth.json"))
				.Obj("parts");
			var found = 0;
			foreach (var row in jax.ModelSheet.PartList)
			{
				var part = truth.Obj(row.Name);
				if (part != null && part.Str("joint") == row.P.Target.Code) found++;
			}
			// Both counts must be 20: a row counts only if its name is a design part with the same
			// joint, so extra or renamed rows fail.
			Check(jax.ModelSheet.PartList.Count == 20 && found == 20,
				"the table equals the design 20/20: " + found);
			Check(jax.ModelSheet.IsStep4 && jax.Find<ModelPreview>("ModelPartsView") != null,
				"step 4 shows the 3D view above the table");

			// Hovering over a row — the part lights up in 3D.
			var hoverRow = jax.ModelSheet.PartList.First(r => r.P.Target.Code == "jnt_trigger");
			// True starts hovering the row and false below ends it. The highlight must follow
			// both.
			hoverRow.HoverCmd.Execute(true);
			Check(jax.ModelSheet.Scene.Highlight == hoverRow.P.Node,
				"pointing at a row lights its part up");
			hoverRow.HoverCmd.Execute(false);
			Check(jax.ModelSheet.Scene.Highlight == null, "and the light goes off");

			// ▶ on the body — the «не рухається» ("does not move") message.
			var body = jax.ModelSheet.PartList.First(r => r.P.Target.Code == "jnt_offset");
			_ = jax.vm.Toasts.Count;
			// The sequence is read before the click, so an unchanged value proves no animation
			// started.
			var seqBefore = jax.ModelSheet.Scene.WiggleSeq;
			await jax.Click("ModelPlay", btn => btn.DataContext == body);
			Check(jax.ModelSheet.Scene.WiggleSeq == seqBefore
				&& jax.vm.Toasts.Any(t => t.TextKey == "wmodel.parts.nomove"),
				"▶ on the body says it does not move");
			Check(jax.ModelSheet.PartNoteList.Count > 0
				&& jax.ModelSheet.PartNoteList.Any(n => n.TextKey == "wmodel.parts.guess"),
				"the notes come before the table");
			Check(jax.ModelSheet.PartList.All(r => r.Selected != null
				&& !Core.Records.WeaponNames.LooksLikeSid(r.Selected.Label)),
				"every row says how it moves in words");

			// Changing the choice — an explicit action, another item and back.
			var moving = jax.ModelSheet.PartList.First(r => r.P.Target.Code == "jnt_shutter");
			var cc = jax.Need<System.Windows.Controls.Button>(
				"ModelTarget", b => b.DataContext == moving);
			await jax.ClickMenu(cc, "ModelOption:skip");
			Check(jax.ModelSheet.Draft.Recipe.Parts.ContainsKey(moving.P.Node)
				&& jax.ModelSheet.Draft.Recipe.Parts[moving.P.Node].Code == "skip",
				"a row changed to «Не показувати»");
			// The rows were rebuilt — look up the same row again.
			var again = jax.ModelSheet.PartList.First(r => r.P.Target.Code == moving.P.Target.Code);
			await jax.ClickMenu(
				jax.Need<System.Windows.Controls.Button>(
					"ModelTarget", b => b.DataContext == again),
				"ModelOption:jnt_shutter");
			// The recipe is keyed by node, not by row, so the old row's node still finds the entry
			// after the rebuild.
			Check(jax.ModelSheet.Draft.Recipe.Parts[moving.P.Node].Code == "jnt_shutter", "and back");

			// The motion is shown — around the base.
			await jax.Click("ModelPlay", btn =>
				btn.DataContext is PartRowVm m && m.P.Target.Code == "jnt_shutter");
			Check(jax.ModelSheet.Scene.Wiggle != null
				&& jax.ModelSheet.Scene.Pivots.Count > 0,
				"▶ shows the movement around the base's joints");

			// A one-element part offers no split.
			Check(jax.ModelSheet.PartList.Any(r => !r.CanSplit),
				"a one-piece part offers no split");

			// The note about the magazine.
			Check(jax.ModelSheet.PartNoteList.Any(n => n.TextKey == "wmodel.parts.magown"),
				"the magazine note: " + string.Join(" | ",
					jax.ModelSheet.PartNoteList.Select(n => n.Text).ToArray()));
			// This saves the screenshots for this step under its numbered name.
			await jax.OwnVariants("153-model-step4");
		}

		// Step 5 — Materials.
		async Task ModelMaterials()
		{
			var jax = this;
			Check(jax.ModelSheet != null, "the model sheet");
			await jax.ModelNext();

			// One material, from the file.
			Check(jax.ModelSheet.MatList.Count == 1
				&& jax.ModelSheet.MatList[0].BaseText.StartsWith(
					Loc.F("wmodel.mat.fromfile", "").Trim(), StringComparison.Ordinal),
				"one material from the file: " + (jax.ModelSheet.MatList.Count == 0
					? "-" : jax.ModelSheet.MatList[0].BaseText));
			// Switching off the green channel flip is saved.
			await jax.Toggle("ModelMatFlip", false);
			Check(jax.ModelSheet.Draft.Recipe.Materials.Count == 1
				&& jax.ModelSheet.Draft.Recipe.Materials[0].FlipGreen == false,
				"flip green off is kept");
			// This turns flipping back on after the off state was checked.
			await jax.Toggle("ModelMatFlip", true);
			Check(jax.ModelSheet.SizeLine != null && jax.ModelSheet.SizeLine.Contains("×"),
				"the size line: " + jax.ModelSheet.SizeLine);

			// The UV layout is saved as PNG.
			var uv = jax.SmokeTmp("uv.png");
			// The file and UvSaved are checked only after Idle, so anything the export leaves
			// queued has run.
			jax.ModelSheet.ExportUv(uv);
			await jax.Idle();
			// The bytes are checked, not the extension, so a non-PNG file under this name fails.
			Check(System.IO.File.Exists(uv)
				&& ZoneModStudio.Core.Assets.Png.IsPng(System.IO.File.ReadAllBytes(uv))
				&& jax.ModelSheet.UvSaved != null,
				"the UV layout PNG");
			await jax.OwnVariants("154-model-step5");
		}

		// Step 6 — The icon in four layers.
		async Task ModelIcon()
		{
			var jax = this;
			Check(jax.ModelSheet != null, "the model sheet");
			await jax.ModelNext();

			// The program draws the icon; the layers include the magazine.
			await jax.Wait(() => jax.ModelSheet.IconImage != null
				&& jax.ModelSheet.PdaImage != null,
				15000, "the icon is drawn");
			Check(jax.ModelSheet.IconImage != null && jax.ModelSheet.PdaImage != null
				&& jax.ModelSheet.LayersLine.Contains(Loc.Get("wmodel.icon.layer.mag")),
				"inventory and PDA pictures with the magazine layer: "
					+ jax.ModelSheet.LayersLine);

			// An own PNG for the body layer.
			Check(jax.ModelSheet.SetIconPng("body", System.IO.Path.Combine(
				jax.ModelsDir(), "T_ZmsRifle_Icon.png")), "an own PNG for the icon");
			await jax.Wait(() => jax.ModelSheet.Draft.Recipe.Icon.Override.Count == 1,
				15000, "redrawn with the own PNG");
			Check(jax.ModelSheet.Draft.Recipe.Icon.Override.ContainsKey("body"),
				"the body layer is the own PNG");

			// Rotating turns by one step; resetting restores the angle, while the own PNG stays.
			await jax.Click("ModelAngleUp");
			// One click from the drawn angle must give 5, and the reset below expects 0.
			Check(jax.ModelSheet.Draft.Recipe.Icon.Angle == 5,
				"the rotation step");
			await jax.Click("ModelIconReset");
			// The reset must bring the angle back to 0 while the own PNG override stays.
			await jax.Wait(() => jax.ModelSheet.Draft.Recipe.Icon.Override.Count == 1
				&& jax.ModelSheet.Draft.Recipe.Icon.Angle == 0,
				15000, "redrawn after the reset");
			Check(jax.ModelSheet.Draft.Recipe.Icon.Override.Count == 1
				&& jax.ModelSheet.Draft.Recipe.Icon.Angle == 0,
				"«Скинути поворот і розмір» keeps the own PNG");
			Check(jax.ModelSheet.HasIconOwn
				&& jax.Find<FrameworkElement>("ModelIconDropOwn") != null,
				"the own PNG can be removed on its own");
			await jax.Click("ModelIconDropOwn");
			// Dropping the own PNG must leave no overrides, so the drawn icon returns.
			await jax.Wait(() => jax.ModelSheet.Draft.Recipe.Icon.Override.Count == 0,
				15000, "redrawn without the own PNG");
			Check(jax.ModelSheet.Draft.Recipe.Icon.Override.Count == 0,
				"the drawn icon is back");

			// The real sizes in pixels are shown.
			Check(jax.ModelSheet.IconPx != null && jax.ModelSheet.PdaPx != null,
				"the real pixel sizes are shown: " + jax.ModelSheet.IconPx);
			await jax.OwnVariants("155-model-step6");
		}
	}
}
