using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Share;

namespace ZoneModStudio.App.Ui;

/// <summary>
/// m18: labels, checked on a real window.
///
/// 1. an open card offers "Give a Name"; it opens a popup with a field per language, and OK puts
///    the title on the card;
/// 2. the toolbar search finds a labelled record by the label;
/// 3. Settings → Labels counts your labels, and a pack code read back opens a preview first that
///    counts conflicts and records this project does not have, before the pack is added;
/// 4. the project file carries no label at all.
/// </summary>
public sealed partial class Smoke
{
	/// <summary>Give a name on the card, write a pack, read it back, and keep the project free of it.</summary>
	private async Task ShotLabels()
	{
		// Only a record that takes a label and has a kind in GameIndex.Kinds will do.
		var target = vm.S.Index.Records
			.FirstOrDefault(r => RecordLabels.Labelable(r) && Array.IndexOf(GameIndex.Kinds, r.Kind) >= 0);
		Check(target != null, "a record without a game name");
		await OpenRecord(target!.Ref);
		Check(Find<Button>("CardGiveName", null) != null, "the card offers a name");

		await Click("CardGiveName");
		await Wait(() => vm.Dialog is LabelNameVm, 3000, "name dialog");
		await Type("LabelUk", "Тестовий підпис");
		await Type("LabelEn", "Test label");
		await ShotLight("78-label-dialog");
		await Click("LabelOk");
		Check(vm.Editor.Card!.Title == "Тестовий підпис" && vm.Editor.Card.IsLabelled,
			"the title shows the label");
		Check(Find<FrameworkElement>("CardLabelTag", null) != null, "the label tag is on screen");
		await FullSet("78b-labelled-card");
		await EnShotRaw("78b-labelled-card");

		await GoEditor();
		vm.Editor.CloseCard();

		// Search by your word.
		await Search("тестовий підпис", "KindAll");
		// The query is lower-case but the result keeps its capitals, so the search ignores case.
		Check(vm.Editor.Results.Any(r => r.Name == "Тестовий підпис"), "search finds the label");
		vm.Editor.Query = "";

		await Choose("NavSettings");
		await Wait(() => vm.Page is SettingsVm, 3000, "settings");
		Need<Border>("LabelsCard", null).BringIntoView();
		// Lets layout settle after scrolling, before the check or the shot.
		await Idle();
		Check(((SettingsVm)vm.Page!).MyLabelsLine.Contains("1"), "my labels · 1");

		// A code: it opens a popup first.
		var pack = RecordLabels.Share(vm.S.Labels.Mine, "Набір тесту", "Test pack", "smoke", "0.0.1-fake");
		// A ref no record in this project has, so the preview has an unknown record to count.
		pack.Labels.Add(new LabelEntry
		{
			Ref = "ItemPrototypes:NoSuchThing", Layer = "base", Uk = "Нема", En = "None"
		});
		// The first entry gets a different Ukrainian text, so it clashes with your own label for
		// the same record.
		pack.Labels[0].Uk = "Інший підпис";
		var code = RecordLabels.Code(pack);
		Check(code.StartsWith("ZMSLAB1:") && !code.Contains("0.42"), "a labels code");

		await Click("LabelsOpenBtn");
		await Wait(() => vm.Dialog is LabelsOpenVm, 3000, "open pack dialog");
		await Type("LabelsCodeIn", code);
		var open = (LabelsOpenVm)vm.Dialog!;
		await Wait(() => open.HasPack, 3000, "pack preview");
		// The preview line should count one conflict and one unknown record, so it must hold a
		// "1".
		Check(open.HasConflicts && open.PreviewLine.Contains("1"),
			"preview counts a conflict and an unknown record: " + open.PreviewLine);
		await ShotLight("78d-labels-import");
		await Click("LabelsAdd");
		// After adding, your own Ukrainian text must still stand over the pack's.
		Check(vm.S.Labels.Packs.Count == 1 && vm.S.Labels.Mine.Labels[0].Uk == "Тестовий підпис",
			"the pack is added and your label wins");

		Need<Border>("LabelsCard", null).BringIntoView();
		await Idle();
		await FullSet("78c-settings-labels", true);

		// The project file has no line of the labels.
		Check(!File.ReadAllText(vm.S.Project.FilePath).Contains("Тестовий підпис"),
			"labels never go into the project file");
	}
}
