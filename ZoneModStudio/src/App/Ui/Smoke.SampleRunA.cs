using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Threading;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Ui
{
  /// <summary>
  /// The UI proof for Run 1 sample A: it walks the shell through search, edit, a project, the changes panel
  /// and the build, checking each step and taking screenshots.
  /// </summary>
  public sealed partial class Smoke
  {
    private string sampleA;

    private bool InEditor() => vm.InApp && vm.Page is EditorVm;

    private bool InSettings() => vm.Page is SettingsVm;

    private async Task RealMedkitWeight()
    {
      await Search("Medkit", "KindAll");
      await SelectResult(r => r.R.Ref == "base:ItemPrototypes:Medkit", "Medkit");
      Check(vm.Editor!.Card.Title == "Аптечка", "UA name: " + vm.Editor.Card.Title);
      // edit the weight through the inspector and apply it
      var weight = Row("item.weight");
      // The weight is typed with a decimal comma, but the check after the apply expects the stored
      // value "0.75" with a dot.
      await Type("FieldInput", "0,75", f => f.DataContext == weight);
      await Click("FieldApply", b => b.DataContext == weight);
      // the Run 1 project
      await CreateProject("ZmsSampleRun1", "Перевірка в грі: Run 1");
      await AfterApply("InheritOnly");
      Check(Row("item.weight").Edit != null && Row("item.weight").Edit!.Value == "0.75", "Medkit 0.75");
    }

    private async Task RealTextEqualsTests()
    {
      // the changes panel shows the trader group by its owner's name and place, without jargon
      await Click("WhatButton");
      await Wait(() => vm.Dialog is ProjectPanelVm, 3000, "project panel");
      NoJargon("the changes panel", NamesOnScreen());
      var trader = ((ProjectPanelVm)vm.Dialog!).Groups.FirstOrDefault(g => g.Owner != null && g.Owner.Kind == "trader");
      Check(trader != null && trader.Title == "Сидорович — торгівля" && trader.Role.Contains("Село новачків"),
        "the trader group reads as a name and a place: " + (trader == null ? "-" : trader.Title + " / " + trader.Role));
      await ShotLight("25-what-will-be-written");
      Check(vm.S.Project!.Edits.Count >= 8, "the panel holds 8+ changes: " + vm.S.Project.Edits.Count);

      // "What will be written" at the 960x560 minimum: its buttons must lie inside the window
      await Resize(960, 560);
      // Layout must settle after the resize, or the button positions measured below would still
      // reflect the old size.
      await Idle();
      foreach (var b in new[] { "WhatResetAll", "WhatClose", "WhatInstall" })
      {
        var f = Find<Button>(b);
        Check(f != null, "control not found: " + b + " (dialog " + (vm.Dialog == null ? "none" : vm.Dialog.GetType().Name) + ", theme " + vm.S.Theme + ")");
        // The far corner (ActualWidth, ActualHeight) mapped into shell coordinates gives the
        // button's bottom-right point.
        var br = f!.TranslatePoint(new Point(f.ActualWidth, f.ActualHeight), shell);
        var tl = f.TranslatePoint(new Point(0, 0), shell);
        // The limits are one pixel over 960x560, so an edge that lands just past the window size
        // after layout rounding still passes.
        Check(tl.X >= 0 && tl.Y >= 0 && br.X <= 961 && br.Y <= 561, b + " inside 960x560: " + tl + " - " + br);
      }
      await Resize(width, height);
      await Scaled("25-what-will-be-written-uk-dark-960x560", 1, 960, 560);

      vm.Technical = true; await Idle();
      await Choose("WhatTabText"); await Shot("31b-technical-file-text-uk-dark");
      // Technical mode is switched back off before the panel closes, so later shots use the normal
      // view.
      vm.Technical = false; await Idle();
      await Click("WhatClose");

      // The build sheet: the ready card, and the warning that the weapon's magazine record does not
      // reach the game.
      await Build();
      await Wait(() => vm.Dialog is BuildCardVm, 15000, "build sheet for a build with experimental changes");
      Check(((BuildCardVm)vm.Dialog!).IsOk, "build ok");
      // The warning must name the weapon and contain both numbers.
      Check(((BuildCardVm)vm.Dialog!).Warnings.Any(w => w.Contains("АКМ-74С") && w.Contains("45") && w.Contains("30")),
        "the build sheet warns that the weapon-record magazine does not reach the game: " + string.Join(" | ", ((BuildCardVm)vm.Dialog!).Warnings.ToArray()));
      await ShotLight("26-build-card");
      await Click("BuildClose");

      // The built pak's texts match, file for file, the in-game fixtures.
      sampleA = vm.S.BuiltPak(vm.S.Project!);
      var fx = Path.Combine(ResearchDir(), "probe", "ingame", "ingame_fixtures.json");
      Check(File.Exists(fx), "fixtures file " + fx);
      var combined = Json.ReadFile(fx).Obj("combined_files");
      var shipped = new Dictionary<string, string>(StringComparer.Ordinal);
      // The fixtures were recorded under the ZmsProofA mod key, so that file name is rewritten to
      // this project's key before comparing. Ordinal keys make the names match exactly.
      foreach (var n in combined.Keys) shipped[n.Replace("ZMS_ZmsProofA.cfg", "ZMS_" + vm.S.Project!.ModKey + ".cfg")] = combined.Str(n);
      SameTexts(shipped, PakTexts(sampleA), "Run 1 sample vs IN_GAME_TESTS 3.1");
      // The built pak's hash is recorded under "sampleRun1".
      extra["sampleRun1"] = Sha(sampleA);
    }
  }
}
