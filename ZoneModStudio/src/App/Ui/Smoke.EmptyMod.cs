using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core;
using ZoneModStudio.Core.Build;

namespace ZoneModStudio.App.Ui
{
	public sealed partial class Smoke
	{
		/// <summary>
		/// A clean project never ships an empty mod. Install stays off for a mod with no changes,
		/// and Build says so in its card.
		/// </summary>
		async Task NoEmptyModRule()
		{
			await GoEditor();
			// The other mod's pak is hashed before anything runs, so the later comparison shows
			// that installing under a nearby name leaves its bytes unchanged.
			string byOther = Sha(Path.Combine(ModsDir, "SomeoneElse_P.pak"));

			await Click("NewMod2");
			// The new project takes the name of the mod that is already installed, which is what
			// later brings up the E12 card on install.
			await CreateProject("SomeoneElse", "");
			Check(File.Exists(vm.S.Project.FilePath) && LogHas("project created: SomeoneElse", "New mod button"),
				"an explicit New mod is saved at once and logged");

			// With no edits there is nothing to install or build, and both say why.
			Check(!vm.InstallCmd.CanExecute(null) && !vm.BuildCmd.CanExecute(null),
				"Install and Build are off for a mod with no changes");
			Check(vm.BottomNote == Loc.Get("ui.bottom.empty") && !vm.HasSaved,
				"the bottom bar explains the empty mod and shows no Saved check: " + vm.BottomNote);
			Check(vm.InstallTip == Loc.Get("ui.install.tip.nochanges") && vm.Editor.ProjectTone == "caution",
				"the tooltip and the mod line say there is nothing to install");
			await ShotLight("14a-empty-mod");

			// A build of the empty mod says so in its card.
			await vm.BuildCore(true);
			Check(vm.Dialog is BuildCardVm bcv && bcv.Nothing && LogHas("nothing to build"),
				"a build of the empty mod says so and is logged");
			// The build card is cleared here so the later waits on the error and install dialogs
			// look only at dialogs opened after this point.
			vm.Dialog = null;

			// Edit an existing item, then try to install it: the E12 card comes up.
			await Search("фейкова аптечка", "KindAll");
			await SelectResult(r => r.R.Ref == "base:ItemPrototypes:FakeMedkit", "FakeMedkit");
			// The weight is typed with a comma as the decimal separator, the form the field is
			// given here.
			await SetField("item.weight", "0,5", null, "InheritOnly");
			await Click("InstallButton");
			await Wait(() => vm.Dialog is ErrorVm e && e.Code == "E12", 10000, "E12 card");
			await ShotLight("14-error-e12");

			// Rename from the error card opens the project panel on its About tab.
			await Click("ErrRename");
			await Wait(() => vm.Dialog is ProjectPanelVm p && p.IsAboutTab, 3000, "rename panel on the About tab");
			await Type("WhatName", "SomeoneElse2");
			await Click("WhatRename");
			Check(vm.S.Project.ModName == "SomeoneElse2", "renamed");
			await Click("WhatClose");

			// And a normal, allowed install of the renamed mod still installs the second pak.
			await Click("InstallButton");
			await Wait(() => vm.Dialog is InstalledVm, 10000, "installed after rename");
			await Click("InstalledOk");
			Check(File.Exists(Path.Combine(ModsDir, "SomeoneElse2_P.pak")), "renamed mod installed");
			// The hash taken at the start must still match after both the refused install and the
			// allowed one.
			Check(Sha(Path.Combine(ModsDir, "SomeoneElse_P.pak")) == byOther, "the other mod is untouched");

			await GoMods();
			// Removal is only counted as done when the mod's state reads "binned".
			await ModAction("ModRemove", "SomeoneElse2", r => r != null && r.St.State == "binned", "remove renamed mod");
			ModsInvariant(new string[0]);
		}
	}
}
