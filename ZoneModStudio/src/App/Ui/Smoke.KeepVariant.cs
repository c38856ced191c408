/*
 * Runs one scripted pass through the window to check that a field change can be switched off and
 * kept as a second variant. It switches the FakeRifle magazine change off in the project panel,
 * then checks the in-memory project, the saved project file, the panel row, the summary, the hint
 * and the toast, taking screenshots along the way. It then opens the reset-all prompt, declines
 * it, and checks the field row's parked state. Next it sets a new value, swaps the two variants,
 * builds and reads the pak, and ends with undo and redo of the swap.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Ui;

/// <summary>Developer tooling for working through the outside of the app: drives the window and
/// takes screenshots.</summary>
public sealed partial class Smoke
{
  private static async Task R69_KeepVariant(Smoke k, string w2Path)
  {
    await k.Search("фейкова гвинт", "KindAll");
    await k.SelectResult(r => r.R.Ref == "base:ItemPrototypes:FakeRifle", "FakeRifle");
    // The key is read while the change is still enabled, because every later check finds the edit
    // by this key, whether it sits in the enabled list, the disabled list or the panel lines.
    var magKey = k.Row("weapon.magazine").Edit.Key;
    await k.Click("WhatButton");
    await k.Wait(() => k.vm.Dialog is ProjectPanelVm, 3000, "project panel");
    await k.ToggleWhere("WhatLineOn", b => b.DataContext is EditLineVm l && l.E.Key == magKey, false);
    k.Check(k.vm.S.Project.FindEdit(magKey) == null && k.vm.S.Project.FindDisabled(magKey) != null,
      "the magazine change moved to the switched-off list");
    // The saved file is checked as well as the in-memory project; a file with no formatVersion
    // reads as 1, so the check fails unless version 2 was actually written.
    var doc = Json.ReadFile(w2Path);
    k.Check(doc.Long("formatVersion", 1) == 2 && doc.Arr("disabledEdits").Count == 1,
      "the project file is v2 with one switched-off change");
    var panel = (ProjectPanelVm)k.vm.Dialog!;
    var onDisk = panel.Lines.FirstOrDefault(l => l.E.Key == magKey);
    k.Check(onDisk != null && onDisk.IsOff && onDisk.OffReason == Loc.Get("off.reason.user"),
      "the W7 row stays, muted, with the reason");
    k.Check(panel.HasOff && panel.SummaryText.EndsWith(Loc.F("off.summary", "1", Fmt.Plural(1, "off.forms.summary")), StringComparison.Ordinal),
      "W7 says in one line that one change is switched off: " + panel.SummaryText);
    k.Check(k.Find<TextBlock>("WhatOffHint") != null && onDisk!.OffReason == Loc.Get("off.reason.user"),
      "a hint explains the check boxes");
    k.Check(k.vm.Toasts.Any(t => t.TextKey == "off.toast.off" && t.HasAction), "a toast with Undo");
    await k.ShotLight("53-w7-switched-off");
    await k.EnShot("53-w7-switched-off");
    await k.Fit("53-w7-switched-off-uk-dark-960x560", 1.0, 960, 560);
    await k.Fit("53-w7-switched-off-uk-dark-150pct", 1.5, 1280, 720);
    await k.Click("WhatResetAll");
    k.Check(panel.ConfirmReset && k.Find<CheckBox>("WhatResetParked") != null,
      "reset all asks first and offers the switched-off ones");
    await k.Shot("53d-w7-reset-confirm-uk-dark");
    await k.Fit("53d-w7-reset-confirm-uk-dark-960x560", 1.0, 960, 560);
    // Idle after each language change lets the open confirm prompt re-render before the English
    // capture; switching back to uk keeps the later checks and captures in Ukrainian.
    k.vm.SetLanguage("en"); await k.Idle();
    await k.Fit("53d-w7-reset-confirm-en-dark-960x560", 1.0, 960, 560);
    k.vm.SetLanguage("uk"); await k.Idle();
    await k.Click("WhatResetNo");
    k.Check(!panel.ConfirmReset && k.vm.S.Project.EditCount > 0, "no keeps everything");
    await k.Click("WhatClose");
    // The row remembers the switch-off.
    var mag = k.Row("weapon.magazine");
    // 40 is the magazine value that was switched off, so the row shows it as off and offers to
    // turn it on.
    k.Check(mag.HasParked && mag.ParkedText == Loc.F("off.row.off", "40") && mag.ParkedAction == Loc.Get("off.act.on"),
      "the field row says off: 40 with Turn on: " + mag.ParkedText);
    k.vm.Editor.RequestScroll(mag);
    await k.Idle();
    await k.ShotLight("53b-field-parked");
    // A new value for the field: the parked one stays as the other variant.
    await k.SetField("weapon.magazine", "60", null, "InheritOnly");
    mag = k.Row("weapon.magazine");
    k.Check(mag.Edit != null && mag.Edit.Value == "60" && mag.HasParked && mag.ParkedText == Loc.F("off.row.other", "40")
      && mag.ParkedAction == Loc.Get("off.act.swap"), "a new value keeps the parked one as the other variant");
    await k.Shot("53c-field-other-variant-uk-dark");
    await k.Click("FieldParked", b => b.DataContext == mag);
    mag = k.Row("weapon.magazine");
    // After the swap the enabled edit holds 40 and the disabled entry holds 60.
    k.Check(mag.Edit.Value == "40" && k.vm.S.Project.FindDisabled(magKey).Value == "60",
      "swap exchanges the two variants");
    // The token is taken before Build and passed to WaitBuilt, which ties the wait to this build.
    var tok = k.MarkBuild();
    await k.Build();
    await k.WaitBuilt(tok);
    var texts = k.PakTexts(k.vm.S.BuiltPak(k.vm.S.Project));
    // Only the enabled 40 may reach the pak text, even though 60 still exists in the project.
    k.Check(texts.Values.Any(t => t.Contains("MaxAmmo = 40")) && !texts.Values.Any(t => t.Contains("MaxAmmo = 60")),
      "the build writes the enabled variant and never the switched-off one");
    // Undo and redo still work on the swap.
    k.vm.Editor.Undo();
    await k.Idle();
    k.Check(k.Row("weapon.magazine").Edit!.Value == "60", "undo of the swap");
    k.vm.Editor.Redo();
    await k.Idle();
  }
}
