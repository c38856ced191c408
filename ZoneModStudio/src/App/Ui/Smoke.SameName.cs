using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using ZoneModStudio.App.Vm;

namespace ZoneModStudio.App.Ui
{
    /// <summary>
    /// In-process UI smoke. Walks the real window through the same dispatch path a user does -
    /// buttons, text boxes - and checks the state each step leaves behind.
    /// </summary>
    public sealed partial class Smoke
    {
        public async Task FakeSameNameRefused()
        {

            await GoEditor();
            // Hashed before the new mod exists, so the final comparison shows that neither the
            // failed install nor the renamed one rewrote this file.
            var before = Sha(Path.Combine(ModsDir, "SomeoneElse_P.pak"));   // another mod on the same machine

            await Click("NewMod2");                                          // explicit New mod path
            // The mod takes the same name as the existing SomeoneElse_P.pak, so the first install
            // below is expected to stop on the E12 card instead of installing.
            await CreateProject("SomeoneElse", "");                              // saved at once
            Check(File.Exists(vm.S.Project.FilePath) && LogHas("project created: SomeoneElse", "New mod button"),
                  "an explicit New mod is saved at once and logged");

            // an empty mod must explain itself, not sit behind a silently idle button
            Check(!vm.InstallCmd.CanExecute(null) && !vm.BuildCmd.CanExecute(null),
                  "Install and Build are off for a mod with no changes");
            Check(vm.BottomNote == Loc.Get("ui.bottom.empty") && !vm.HasSaved,
                  "the bottom bar explains the empty mod and shows no Saved check: " + vm.BottomNote);
            Check(vm.InstallTip == Loc.Get("ui.install.tip.nochanges") && vm.Editor.ProjectTone == "caution",
                  "the tooltip and the mod line say there is nothing to install");

            await ShotLight("14a-empty-mod");

            // building an empty mod says so and changes nothing
            await vm.BuildCore(true);
            Check(vm.Dialog is BuildCardVm nd && nd.Nothing && LogHas("nothing to build"),
                  "a build of the empty mod says so and is logged");
            // Cleared so the later waits on vm.Dialog see only cards raised by the install steps,
            // not this leftover build card.
            vm.Dialog = null;

            await Search("фейкова аптечка", "KindAll");
            await SelectResult(r => r.R.Ref == "base:ItemPrototypes:FakeMedkit", "FakeMedkit");
            await SetField("item.weight", "0,5", inheritChoice: "InheritOnly");      // dotted path
            await Click("InstallButton");
            await Wait(() => vm.Dialog is ErrorVm e && e.Code == "E12", 10000, "E12 card");
            await ShotLight("14-error-e12");
            await Click("ErrRename");
            await Wait(() => vm.Dialog is ProjectPanelVm p && p.IsAboutTab, 3000, "rename panel on the About tab");
            await Type("WhatName", "SomeoneElse2");
            await Click("WhatRename");
            Check(vm.S.Project.ModName == "SomeoneElse2", "renamed");
            await Click("WhatClose");
            await Click("InstallButton");
            // Only the rename separates this install from the failed one, so reaching InstalledVm
            // here shows that the new name removed the clash.
            await Wait(() => vm.Dialog is InstalledVm, 10000, "installed after rename");
            await Click("InstalledOk");
            Check(File.Exists(Path.Combine(ModsDir, "SomeoneElse2_P.pak")), "renamed mod installed");
            Check(Sha(Path.Combine(ModsDir, "SomeoneElse_P.pak")) == before, "the other mod is untouched");

            await GoMods();
            await ModAction("ModRemove", "SomeoneElse2",
                r => r != null && r.St.State == "binned", "remove renamed mod");
            ModsInvariant(new string[0]);
        }
    }
}
