/*
 * Drives the running app through one acceptance scenario for switched-off changes on a test
 * rifle's magazine field. It finds the item, switches the magazine change off in the project
 * panel, and checks the saved project file, the muted panel row, the summary, the hint and the
 * Undo toast. It then opens and declines reset-all, checks the parked value on the field row, sets
 * a new value, swaps the two variants, and builds to confirm which one reaches the pak, ending
 * with undo and redo. The `smoke` runner and `w2Path` must be set before `SwitchedOffChanges`
 * runs; `MagazineChange` holds the key and current row that its predicates share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core;
using ZoneModStudio.Core.Text;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using ComboBox = System.Windows.Controls.ComboBox;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using TextBox = System.Windows.Controls.TextBox;
using Keyboard = System.Windows.Input.Keyboard;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using Path = System.IO.Path;
using WinApp = System.Windows.Application;
using WinPoint = System.Windows.Point;

namespace ZoneModStudio.App.Ui
{
    /// <summary>
    /// The automated acceptance drill.
    /// </summary>
    public sealed partial class Smoke
    {
        private sealed partial class SwitchedOffSteps
        {
            // The runner and the values of the flow that this step class reads.
            internal Smoke smoke;
            /// <summary>
            /// Project file that is read back after the toggle to confirm the switched-off change
            /// was saved.
            /// </summary>
            internal string w2Path;

            // The magazine change and its row, and the controls that belong to them.
            sealed class MagazineChange
            {
                /// <summary>
                /// Captured while the change is still enabled, because once it is switched off the
                /// project no longer lists it among its edits.
                /// </summary>
                public string magKey;
                /// <summary>
                /// Stays null until the panel is closed, so IsMagazineRowButton matches nothing
                /// before then; it is fetched again after each edit so the button test compares
                /// against the current row.
                /// </summary>
                public FieldRowVm mag;
                /// <summary>
                /// Any check box whose data context is not an edit line gives false.
                /// </summary>
                public bool IsMagazineLine(CheckBox b) { return b.DataContext is EditLineVm l && l.E.Key == magKey; }
                public bool IsMagazineEditLine(EditLineVm l) { return l.E.Key == magKey; }
                /// <summary>
                /// Reference comparison against the row last stored in mag.
                /// </summary>
                public bool IsMagazineRowButton(Button b) { return b.DataContext == mag; }
            }

            /// <summary>
            /// Switched-off changes: switching off, reset confirmation, parked values, swap, build and undo/redo.
            /// </summary>
            public async Task SwitchedOffChanges()
            {
                var scope = new MagazineChange();

                await smoke.Search("фейкова гвинт", "KindAll");
                await smoke.SelectResult(r => r.R.Ref == "base:ItemPrototypes:FakeRifle", "FakeRifle");
                // The key is read here because after the toggle the edit leaves the enabled list.
                scope.magKey = smoke.Row("weapon.magazine", null, null).Edit.Key;

                await smoke.Click("WhatButton", null);
                await smoke.Wait(() => smoke.vm.Dialog is ProjectPanelVm, 3000, "project panel");
                // Toggles the magazine line's on box; the next check requires the edit to be gone
                // from the enabled list and present in the disabled list.
                await smoke.ToggleWhere("WhatLineOn", scope.IsMagazineLine, false);
                smoke.Check(smoke.vm.S.Project.FindEdit(scope.magKey) == null && smoke.vm.S.Project.FindDisabled(scope.magKey) != null,
                    "the magazine change moved to the switched-off list");

                JObject file = Json.ReadFile(w2Path);
                // A file without formatVersion reads as 1 and fails, and disabledEdits must hold
                // exactly one entry.
                smoke.Check(file.Long("formatVersion", 1L) == 2L && file.Arr("disabledEdits").Count == 1,
                    "the project file is v2 with one switched-off change");

                var panel = (ProjectPanelVm)smoke.vm.Dialog;
                EditLineVm line = panel.Lines.FirstOrDefault(scope.IsMagazineEditLine);
                smoke.Check(line != null && line.IsOff && line.OffReason == Loc.Get("off.reason.user"),
                    "the W7 row stays, muted, with the reason");
                // The summary must end with the localized "off.summary" text built from count "1"
                // and the plural form for 1.
                smoke.Check(panel.HasOff && panel.SummaryText.EndsWith(Loc.F("off.summary", new object[] { "1", Fmt.Plural(1L, "off.forms.summary") }), StringComparison.Ordinal),
                    "W7 says in one line that one change is switched off: " + panel.SummaryText);
                smoke.Check(smoke.Find<TextBlock>("WhatOffHint", null) != null && line.OffReason == Loc.Get("off.reason.user"),
                    "a hint explains the check boxes");
                smoke.Check(smoke.vm.Toasts.Any(t => t.TextKey == "off.toast.off" && t.HasAction), "a toast with Undo");

                // The same panel is captured in light theme, in English, at 960x560 with scale 1,
                // and at 1280x720 with scale 1.5.
                await smoke.ShotLight("53-w7-switched-off", false);
                await smoke.EnShot("53-w7-switched-off");
                await smoke.Fit("53-w7-switched-off-uk-dark-960x560", 1d, 960, 560);
                await smoke.Fit("53-w7-switched-off-uk-dark-150pct", 1.5, 1280, 720);

                await smoke.Click("WhatResetAll", null);
                smoke.Check(panel.ConfirmReset && smoke.Find<CheckBox>("WhatResetParked", null) != null,
                    "reset all asks first and offers the switched-off ones");
                await smoke.Shot("53d-w7-reset-confirm-uk-dark", false);
                await smoke.Fit("53d-w7-reset-confirm-uk-dark-960x560", 1d, 960, 560);
                // The language is switched to English and back while the confirmation is open;
                // Idle lets the UI redraw before each capture.
                smoke.vm.SetLanguage("en");
                await smoke.Idle();
                await smoke.Fit("53d-w7-reset-confirm-en-dark-960x560", 1d, 960, 560);
                smoke.vm.SetLanguage("uk");
                await smoke.Idle();
                // Declining must close the confirmation and leave the project's edits in place.
                await smoke.Click("WhatResetNo", null);
                smoke.Check(!panel.ConfirmReset && smoke.vm.S.Project.EditCount > 0, "no keeps everything");
                await smoke.Click("WhatClose", null);

                scope.mag = smoke.Row("weapon.magazine", null, null);
                // With no enabled value, the row shows the parked 40 and offers to turn it back
                // on.
                smoke.Check(scope.mag.HasParked && scope.mag.ParkedText == Loc.F("off.row.off", new object[] { "40" }) && scope.mag.ParkedAction == Loc.Get("off.act.on"),
                    "the field row says off: 40 with Turn on: " + scope.mag.ParkedText);
                smoke.vm.Editor.RequestScroll(scope.mag);
                await smoke.Idle();
                await smoke.ShotLight("53b-field-parked", false);

                // Entering 60 while 40 is parked makes 60 the enabled value; 40 stays parked as
                // the other variant with a swap action.
                await smoke.SetField("weapon.magazine", "60", null, "InheritOnly", null);
                scope.mag = smoke.Row("weapon.magazine", null, null);
                smoke.Check(scope.mag.Edit != null && scope.mag.Edit.Value == "60" && scope.mag.HasParked
                    && scope.mag.ParkedText == Loc.F("off.row.other", new object[] { "40" }) && scope.mag.ParkedAction == Loc.Get("off.act.swap"),
                    "a new value keeps the parked one as the other variant");
                await smoke.Shot("53c-field-other-variant-uk-dark", false);

                // Clicks the parked button of the magazine row only; after the swap 40 is enabled
                // and 60 is the disabled value.
                await smoke.Click("FieldParked", scope.IsMagazineRowButton);
                scope.mag = smoke.Row("weapon.magazine", null, null);
                smoke.Check(scope.mag.Edit.Value == "40" && smoke.vm.S.Project.FindDisabled(scope.magKey).Value == "60",
                    "swap exchanges the two variants");

                // The mark is taken before Build so that WaitBuilt, given 10000 ms, waits for a
                // build newer than this point.
                var mark = smoke.MarkBuild();
                await smoke.Build();
                await smoke.WaitBuilt(mark, 10000);
                Dictionary<string, string> texts = smoke.PakTexts(smoke.vm.S.BuiltPak(smoke.vm.S.Project));
                // The pak texts must contain MaxAmmo = 40 and no MaxAmmo = 60.
                smoke.Check(texts.Values.Any(t => t.Contains("MaxAmmo = 40")) && !texts.Values.Any(t => t.Contains("MaxAmmo = 60")),
                    "the build writes the enabled variant and never the switched-off one");

                // Undo reverts the swap, so 60 is enabled again; the redo that follows restores
                // the swap and is not checked.
                smoke.vm.Editor.Undo();
                await smoke.Idle();
                smoke.Check(smoke.Row("weapon.magazine", null, null).Edit.Value == "60", "undo of the swap");
                smoke.vm.Editor.Redo();
                await smoke.Idle();
            }
        }
    }
}
