/*
 * Runs two smoke-test steps against the live window and its view model. RawAndModes edits a
 * durability value in the All-fields tree, then checks how the tree, edit bar, stat strip and
 * filter box behave. ProjectPanel opens the project panel and checks the patch text, the file
 * names and the grouping against the project's edits. It then saves an author and follows a change
 * back to its item. Both steps go through the shared helpers and the vm field of this partial
 * class.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Ui {
public sealed partial class Smoke {
	private async Task RawAndModes() {
		await Choose("TabAll");
		var card = vm.Editor.Card;
		await Wait(() => card != null && card.RawAll.Count > 0, 3000, "raw tree");
		var all = card!.RawAll;
		// Only nodes in the ItemPrototypes group are searched, so a same-named field in another
		// group is not picked.
		var h = FindNode(all.Where(n => n.Rec.Group == "ItemPrototypes"), "BaseDurability");
		Check(h != null, "BaseDurability node");
		h!.IsSelected = true;
		await Idle();
		Check(card.SelEditable, "BaseDurability is editable");
		await Type("RawInput", "2000");
		await Click("RawApply");
		await AfterApply("InheritOnly");
		Check(h.IsChanged, "tree marks the changed value");
		FindNode(card.RawAll, "Type")!.IsSelected = true;
		await Idle();
		Check(card.SelLocked, "an enum is locked");

		// Record headers name the part, not the file: the object id is the header.
		Check(card.RawAll.All(n => !n.Line.Contains(n.Rec.Key) && !n.Line.Contains(n.Rec.Group) && n.Note == null),
			"record headers name the part, not the file: " + string.Join(" | ", card.RawAll.Select(n => n.Line).ToArray()));
		Check(!card.SelPath.Contains("Prototypes"),
			"the edit bar names the part, not the record path: " + card.SelPath);

		// The stat strip is one file's score, so it has nothing to say here.
		Check(!card.ShowStats, "the stat strip hides on All fields");

		// Filtering must keep the box the user is typing in at its width.
		await Type("RawFilter", "Durab");
		// Typing "Durab" must shrink the visible list below the full list before the only-changed
		// toggle is tested.
		await Wait(() => card.Raw.Count < card.RawAll.Count, 2000, "filter");
		await Toggle("OnlyChanged", true);
		Check(card.Raw.Count >= 1, "only-changed keeps the changed record");
		var raw = Need<TextBox>("RawFilter");
		// The width must be within 1 of 320, so 319.5 passes and 321 fails.
		Check(Math.Abs(raw.ActualWidth - 320) < 1,
			"the filter box keeps its width: " + raw.ActualWidth);
		await Shot("07-all-fields-uk-dark");
		// Clearing the toggle and filter and going back to Main leaves the default view for
		// whatever runs next.
		await Toggle("OnlyChanged", false);
		await Type("RawFilter", "");
		await Choose("TabMain");
	}

	private async Task ProjectPanel() {
		await Click("WhatButton");
		await Wait(() => vm.Dialog is ProjectPanelVm, 3000, "project panel");
		var p = (ProjectPanelVm)vm.Dialog!;
		Check(p.FilesText.Contains("{bpatch}") && p.FilesText.Contains("MaxAmmo = 45") && p.FilesText.Contains("Weight = 3.0"), "exact patch text shown");
		Check(p.FilesText.Contains("ZMS_" + vm.S.Project.ModKey + ".cfg"), "file names use the mod key");
		// The group lines must add up to the edit count, so 3 edits split 2 and 1 across two
		// groups pass.
		Check(p.Groups.Count >= 1 && p.Groups.Sum(g => g.Lines.Count) == vm.S.Project.Edits.Count, "changes are grouped by item: " + p.Groups.Count);
		await Shot("08-what-will-be-written-uk-dark");
		await Scaled("08-what-will-be-written-uk-dark-960x560", 1, 960, 560);

		await Choose("WhatTabAbout");
		await Type("WhatAuthor", "Smoke");
		// The project file is read from disk, so typing the author must already have saved it.
		Check(Json.ReadFile(vm.S.Project.FilePath).Str("author") == "Smoke", "author saved");
		await Shot("08b-about-mod-uk-dark");

		await Choose("WhatTabChanges");
		var setupLine = p.Lines.FirstOrDefault(l => l.E.Group == "WeaponData/WeaponGeneralSetupPrototypes");
		Check(setupLine != null, "a setup-record change is listed");
		// The predicate picks the WhatGo button whose data context is that setup line.
		await Click("WhatGo", b => b.DataContext == setupLine);
		Check(vm.Dialog == null && vm.Editor.Card != null && vm.Editor.Card.Rec.Key == "FakeRifle",
			"↗ on a setup change opens the owner item: " + (vm.Editor.Card == null ? "-" : vm.Editor.Card.Rec.Key));
		// Reopening the panel after navigating away checks it still appears before it is closed.
		await Click("WhatButton");
		await Wait(() => vm.Dialog is ProjectPanelVm, 3000, "project panel again");
		await Click("WhatClose");
	}

}
}
