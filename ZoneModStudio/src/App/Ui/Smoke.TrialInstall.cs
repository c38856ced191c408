/*
 * Runs one smoke-test pass that builds a mod in the editor, installs it on trial and checks the
 * places where the trial shows. The steps must go in order: the edits come before the install, the
 * trial flag is turned off and on again while the installed sheet is open, and the mods list is
 * checked only after that sheet is closed. The project path and the time just before installing
 * are kept in fields on the Smoke instance.
 */
using System;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Index;

namespace ZoneModStudio.App.Ui
{
	public sealed partial class Smoke
	{
		/// <summary>
		/// Path of the «R3 test» project file, taken right after the project is created.
		/// </summary>
		string r3Path;
		/// <summary>
		/// UTC time taken after the edits and just before the install menu is opened; it is set
		/// here but not read in this method.
		/// </summary>
		DateTime installed;

		// Makes «R3 test» from the editor, edits an item's weight and a trader's stock, installs it on
		// trial through the install button's second part, then checks the trial on the sheet and the row.
		async Task InstallCycleAsync()
		{
			await GoEditor();
			await Click("NewMod2");
			await CreateProject("R3Mod", "R3 test");
			r3Path = vm.S.Project.FilePath;
			await OpenRecord("base:ItemPrototypes:FakeMedkit");
			await SetField("item.weight", "0,5", null, "InheritOnly", null);
			await OpenRecord("base:TradePrototypes:Trader_FakeVillage_TradePrototype");
			await SetField("stock.max", "5", "FakeMedkit", "InheritOnly", "FakeVillage_TradeItemGenerator");
			installed = DateTime.UtcNow;
			var more = Need<Button>("InstallMore", null);
			Check(more.IsVisible && AutomationProperties.GetName(more) == Loc.Get("install.more"),
				"the install button has a second part with its own name");
			await MenuShot(more, "90b-install-menu-uk-dark");
			await ClickMenu(more, "InstallTrial");
			// Both conditions must hold, so the check waits until the sheet is open and the
			// install work has finished.
			await Wait(() => vm.Dialog is InstalledVm && !vm.IsBusy, 20000, "the installed sheet");
			Check(vm.S.MakeInstaller().RegistryEntry("R3Mod").Bool("trial", false),
				"installed on trial: the flag is in the install registry");
			Check(Find<CheckBox>("InstalledTrial", null) is not null && Need<CheckBox>("InstalledTrial", null).IsChecked == true,
				"the installed sheet shows the trial box ticked");
			Check(LogHas("install on trial asked for R3Mod") && LogHas("trial install on for R3Mod"),
				"the trial is logged");
			// Off, then on again: the trial must end up set, because the mods row check further
			// down expects it.
			await Toggle("InstalledTrial", false);
			Check(!vm.S.MakeInstaller().RegistryEntry("R3Mod").Bool("trial", false), "the box can take the trial back");
			await Toggle("InstalledTrial", true);
			Check(vm.S.MakeInstaller().RegistryEntry("R3Mod").Bool("trial", false), "and set it again");
			await ShotLight("90-installed-trial", false);
			await Fit("90-installed-trial-uk-dark-960x560", 1, 960, 560);
			await Idle();
			// If the sheet was replaced, the message names the dialog type, adds a message's id
			// and text or an error's technical text, and lists the visible buttons whose
			// automation id starts with "Installed".
			Check(vm.Dialog is InstalledVm, "the installed sheet is still open: " + (vm.Dialog?.GetType().Name ?? "none")
				+ (vm.Dialog is MessageVm am ? " " + am.Id + " " + am.Text : "")
				+ (vm.Dialog is ErrorVm ae ? " " + ae.TechText : "")
				+ "; buttons " + string.Join(",", All<Button>(shell).Where(x => x.IsVisible).Select(x => AutomationProperties.GetAutomationId(x))
				.Where(x => x.StartsWith("Installed", StringComparison.Ordinal)).ToArray())); // a failing run reads
																							 // this line off the log
			await Click("InstalledOk");
			await GoMods();
			// The row is looked up only after the sheet is closed and the mods page is open.
			var mine = ModRow("R3Mod");
			Check(mine is not null && mine.IsTrial
				&& Find<FrameworkElement>("ModTrialTag", null) is not null
				&& Find<TextBlock>("ModTrialNote", null) is not null, "the row shows «On trial»");
			await ShotLight("91-trial-row", false);
			await HcShot("91-trial-row");
		}
	}
}
