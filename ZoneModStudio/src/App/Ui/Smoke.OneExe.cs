using System;
using System.IO.Compression;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using ZoneModStudio.App.Vm;

namespace ZoneModStudio.App.Ui {
  public sealed partial class Smoke {
    // ---- find-game page and settings ------------------------------------------------
    private async Task RealOneExe() {
      // Outside public shots, the find-game page is also opened the way settings opens it.
      if (!a.PublicShots) {
        vm.GoFindGame(true);
        // Waits for the search to finish, not just for the page to appear.
        await Wait(() => vm.Page is FindGameVm vv && !vv.Searching, 30000, "settings find-game page");
        await Idle();
        await Shot("02d-settings-change-game-built-in-decoder-uk-dark");
      }
      vm.GoFindGame(false);
      await Wait(() => vm.Page is FindGameVm v && !v.Searching, 30000, "find-game page");
      await Idle();
      // Elements without an automation id give null and are skipped. Plain "Rescan" is allowed and
      // is checked below; only "Rescan2" counts as extra.
      Func<string, bool> decoderOrDll = id => id != null &&
        (id.IndexOf("Dll", StringComparison.Ordinal) >= 0
         || id.StartsWith("Oodle", StringComparison.Ordinal) || id == "Rescan2");
      var extraButtons = All<FrameworkElement>(shell).Select(AutomationProperties.GetAutomationId).Where(decoderOrDll).ToList();
      Check(extraButtons.Count == 0, "no decompressor or DLL controls on the find-game page: " + string.Join(", ", extraButtons.ToArray()));
      // the always-available buttons, and they must sit on screen
      var next = Need<Button>("FindNext");
      Check(next.IsDefault && next.Content as string == Loc.Get("ui.find.next"), "the next button is the plain primary Read the game: " + next.Content);
      Check(Need<Button>("Rescan").IsVisible, "Search again stays on the page");
      var bl = next.TranslatePoint(new Point(next.ActualWidth, next.ActualHeight), shell);
      // Bottom-right corner of Next in shell coordinates; the extra pixel allows for layout
      // rounding.
      Check(bl.Y <= height + 1, "the Back / Next row stays on screen: " + bl);
      await Shot("02b-find-game-built-in-decoder-uk-dark");
      vm.EnterApp();
      await Wait(() => vm.InApp && vm.Page is EditorVm, 5000, "back in the app");
      // settings carry the built-in decoder and NO DLL button
      await Choose("NavSettings");
      await Wait(() => vm.Page is SettingsVm, 3000, "settings");
      await Idle();
      var decoder = All<FrameworkElement>(shell).FirstOrDefault(x => AutomationProperties.GetAutomationId(x) == "PrefDecoder");
      Check(decoder != null, "settings show the built-in decoder line");
      var extra = All<FrameworkElement>(shell).Select(AutomationProperties.GetAutomationId).Where(decoderOrDll).ToList();
      Check(extra.Count == 0, "settings have no DLL button: " + string.Join(", ", extra.ToArray()));
      await Retheme("uk dark");
      await Shot("29b-settings-built-in-decoder-uk-dark");
      // one more cell of the Theme x Language matrix on exactly this line. Back to what
      // the user had.
      var lang = Loc.I.Lang; var th = vm.S.Theme;
      vm.SetLanguage("en"); vm.SetTheme("light"); await Idle();
      await Retheme("en light");
      await Shot("29b-settings-built-in-decoder-en-light");
      // Restores the language and theme captured before the en/light shot, so later steps see the
      // user's own settings.
      vm.SetLanguage(lang); vm.SetTheme(th);
      await Idle();
      await GoEditor();
    }

    // Bread's weight typed into its own row and applied raises the inheritors dialog;
    // "Inherit only" stores the value.
    private async Task RealBreadWeight() {
      await Search("Bread", "KindAll");
      await SelectResult(r => r.R.Ref == "base:ItemPrototypes:Bread", "Bread");
      var w = Row("item.weight");
      // The value is typed with a decimal comma, and the check below expects "1.4", so the stored
      // value must come back with a point.
      await Type("FieldInput", "1,4", t => t.DataContext == w);
      await Click("FieldApply", b => b.DataContext == w);
      await Wait(() => vm.Dialog is MessageVm m && m.Id == "inheritors", 3000, "inheritors dialog for Bread");
      var mv = (MessageVm)vm.Dialog;
      // names are told apart: no two rows wear the same label
      Check(mv.Items.Distinct().Count() == mv.Items.Count, "inheritor names are told apart: " + string.Join(" | ", mv.Items.ToArray()));
      await ShotLight("20-inheritors-bread");
      await Click("InheritOnly", null);
      await Wait(BreadStored, 3000, "Bread stored");
      Check(Row("item.weight").Edit.Value == "1.4", "Bread 1.4");
    }

    // Puts the language and theme named as in "uk dark" on the window and lets it settle.
    private async Task Retheme(string langTheme) {
      string[] p = langTheme.Split(' ');
      vm.SetLanguage(p[0]); vm.SetTheme(p[1]);
      await Idle();
    }

    private bool BreadStored() => Row("item.weight").Edit != null;

    // the real ~mods folder must read exactly as it did before the run
    private async Task RealFolderUntouched(string realMods, List<string> realBefore) {
      // Lets pending dispatcher work finish before the folder is read.
      await Idle();
      var listing = ListingOf(realMods);
      // SequenceEqual is order-sensitive, so a reordered listing also fails.
      Check(listing.SequenceEqual(realBefore), "the real ~mods listing changed");
      extra["realModsFiles"] = listing.Count;
    }
  }
}
