/*
 * Drives the running window through a find-game page that has no decompressor, then through real
 * record edits, checking state and taking screenshots. The Oodle search is pointed at an empty
 * folder and the saved path is removed. The page's warning is checked, a DLL is planted under
 * another game's folder, and the test confirms that only a click selects it. The finally block
 * undoes the search override and the settings before the editor is entered. Bread's weight and a
 * gun's cost and magazine are then edited, and the real ~mods listing must match the one passed
 * in.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Game;

namespace ZoneModStudio.App.Ui;

/// <summary>
/// The no-launch proof: drives the running window like a user and takes
/// screenshots along the way. Every click goes through <see cref="Click"/>.
/// </summary>
public sealed partial class Smoke
{
    public async Task Drive(string realMods, List<string> realBefore)
    {
        // The override ignores saved locations and uses a new, empty folder as the Steam root, so
        // the scan starts with nothing to find.
        string none = Path.Combine(vm.S.Roots.DataRoot, "oodle-none");
        Directory.CreateDirectory(none);
        FindGameVm.OodleEnv = () => new LocatorEnv(ignoreSaved: true, steamRootOverride: none);
        // The saved path is kept here so the finally block can put it back. Removing it makes the
        // page start with the decompressor missing.
        string? savedOodle = vm.S.Settings.Oodle.Str("path");
        vm.S.Settings.Oodle.Remove("path");
        try
        {
            // This extra pass, with a full restart, shoots the settings version of the page and is
            // skipped for public shots.
            if (!a.PublicShots)
            {
                vm.GoFindGame(restart: true);
                await Wait(() => vm.Page is FindGameVm { Searching: false, OodleBusy: false }, 30000,
                    "settings find-game page with an empty scan");
                await Shot("02d-settings-change-game-no-oodle-uk-dark");
            }
            vm.GoFindGame(restart: false);
            await Wait(() => vm.Page is FindGameVm { Searching: false, OodleBusy: false }, 30000,
                "find-game page with an empty scan");
            var fg = (FindGameVm)vm.Page;
            await Idle();
            Check(fg.OodleMissing, $"no decompressor: {fg.OodleText}");
            Check(fg.NextLabel == Loc.Get("ui.find.next.anyway") && !fg.NextIsPrimary,
                "the next button says Try reading without it");
            Check(Find<Button>("PickDll") == null && Find<Button>("Rescan") == null,
                "the warning panel holds the only file and search buttons");
            var next = Need<Button>("FindNext");
            // The bottom-right corner of Next is mapped into shell coordinates and compared with
            // the window height, allowing one pixel.
            var nextAt = next.TranslatePoint(new Point(next.ActualWidth, next.ActualHeight), shell);
            Check(nextAt.Y <= height + 1, $"the Back / Next row stays on screen: {nextAt}");
            await Shot("02b-find-game-no-oodle-uk-dark");
            int scans = 0;
            // Every property change counts, so a nonzero count after the Rescan2 click is taken as
            // proof that a new search ran.
            fg.PropertyChanged += (_, _) => scans++;
            var optionsBlock = All<FrameworkElement>(shell).FirstOrDefault(x => AutomationProperties.GetAutomationId(x) == "OodleMissing");
            Check(optionsBlock != null && optionsBlock.IsVisible,
                $"the options block is shown: {(optionsBlock == null ? "not in the tree" : optionsBlock.Visibility + " visible=" + optionsBlock.IsVisible)}");
            string game = Path.Combine(none, "Games", "SomeGame");
            Directory.CreateDirectory(game);
            // The file goes under Games/SomeGame inside the overridden root, where Search again is
            // expected to list it as another game's copy.
            File.WriteAllBytes(Path.Combine(game, "oo2core_8_win64.dll"), new byte[] { 0x4D, 0x5A, 0, 0 });
            await Click("Rescan2");
            await Wait(() => fg.HasOodleOthers, 30000, "a DLL from another game is listed");
            Check(scans >= 1, "the Search again button runs a new search");
            // Finding that copy must leave OodleMissing true and both settings keys empty until
            // OodleUseOther is clicked.
            Check(fg.OodleMissing && fg.HasOodleOthers, "a DLL from another game is not used without a click");
            Check(vm.S.Settings.Data.Str("oodlePick") == null && vm.S.Settings.Oodle.Str("path") == null,
                "nothing chosen automatically");
            await Shot("02c-find-game-other-dll-uk-dark");
            await Click("OodleUseOther");
            Check(fg.OodleFound && vm.S.Settings.Data.Str("oodlePick") != null, "a click picks the file");
        }
        finally
        {
            // This runs even when a check throws. If no path had been saved, the key stays
            // removed.
            FindGameVm.OodleEnv = null;
            vm.S.Settings.Data.Remove("oodlePick");
            if (savedOodle != null) vm.S.Settings.Oodle["path"] = savedOodle;
            vm.S.Save();
        }
        vm.EnterApp();
        await Wait(() => vm.InApp && vm.Page is EditorVm, 5000, "back in the app");

        // Bread: the inheritors dialog must tell its inheritors apart.
        await Search("Bread", "KindAll");
        await SelectResult(r => r.R.Ref == "base:ItemPrototypes:Bread", "Bread");
        var w = Row("item.weight");
        // The value is typed with a comma, and the check after the dialog expects "1.4" to be
        // stored.
        await Type("FieldInput", "1,4", x => x.DataContext == w.Edit);
        await Click("FieldApply", b => b.Command == w.Edit!.CommitText);
        await Wait(() => vm.Dialog is MessageVm { Id: "inheritors" }, 3000, "inheritors dialog for Bread");
        var dialog = (MessageVm)vm.Dialog!;
        // The counts are equal only if no two inheritor entries are identical.
        Check(dialog.Items.Distinct().Count() == dialog.Items.Count,
            "inheritor names are told apart: " + string.Join(" | ", dialog.Items.ToArray()));
        await ShotLight("20-inheritors-bread");
        await Click("InheritOnly");
        // Stored means the row no longer shows as edited and the field has no pending value.
        await Wait(() => !w.Edited && w.F.EditedValue == null, 3000, "Bread stored");
        Check(Row("item.weight").Edit!.Value == "1.4", "Bread 1.4");

        // A gun: the magazine row edits the magazine attachment, and a value
        // written on the weapon record shows as its own row.
        await Search("GunAK74_ST", "KindWeapon");
        await SelectResult(r => r.R.Ref == "base:ItemPrototypes:GunAK74_ST", "GunAK74_ST");
        // InheritOnly answers the inheritors dialog that the cost change brings up.
        await SetField("item.cost", "2500", null, "InheritOnly");
        Check(Row("weapon.magazine").F.Record.Key == "GunAK74_MagDefault"
              && Row("weapon.magazine").F.Vanilla == "30", "the magazine row edits the magazine attachment: "
            + Row("weapon.magazine").F.Record.Ref);
        // MaxAmmo is written straight onto the weapon record, so it should appear as a separate
        // shadow row with 45 while the magazine row keeps no edit.
        await RawSet("WeaponData/WeaponGeneralSetupPrototypes", "MaxAmmo", "45");
        var shadow = ShadowRow("weapon.magazine");
        Check(Row("item.cost").Edit!.Value == "2500.0" && shadow != null && shadow.Edit != null
              && shadow.Edit.Value == "45" && Row("weapon.magazine").Edit == null,
            "cost stored; the weapon-record magazine (the ZmsProofA S5 text) shows as its own row and the magazine row is untouched");
        Check(shadow.CanMoveToMagazine && shadow.ShadowText.Contains("30")
              && shadow.Label != Row("weapon.magazine").Label,
            "the weapon-record row says the game uses the magazine (30), has its own label and offers the move: "
            + shadow.Label + " · " + shadow.ShadowText);
        // The move prompt is recorded as seen with the answer "kept" and saved, so the card is
        // shown without it.
        MagazineMove.MarkSeen(vm.S.Settings.Data, vm.S.Project, "kept");
        vm.S.Save();
        NoJargon("the real weapon card");
        Check(vm.Editor.Card.Kicker.Contains(Loc.Get("ui.copy.regular.f")),
            "the kicker names the regular copy: " + vm.Editor.Card.Kicker);

        await Idle();
        // The caller captured the listing before the run, and its size is stored in extra.
        var listing = ListingOf(realMods);
        Check(listing.SequenceEqual(realBefore), "the real ~mods listing changed");
        extra["realModsFiles"] = listing.Count;
    }
}
