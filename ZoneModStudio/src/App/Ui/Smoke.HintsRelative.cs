/*
 * UI smoke steps that drive the editor through the shared Smoke runner: searching, selecting an
 * item, typing into field rows, clicking, taking screenshots and recording pass or fail with
 * Check. CheckHints covers the class line, value warnings and clipping at a narrow window size.
 * CheckRelativeInput covers multiplier input, its suggestions and fixes, and undo. Small
 * row-holder classes keep the field row objects, and their predicates let the runner find a
 * control by comparing its DataContext with those rows.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Controls;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Edit;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        private sealed partial class EditorChecks
        {
            // The runner and the values of the flow that this step class reads.
            internal Smoke smoke;
            internal string target, sha1;

            // The rows a hint check reads, and the controls that belong to them.
            sealed class HintRows
            {
                public FieldRowVm mag, weight, medkitWeight;
                /// <summary>
                /// Each predicate matches by reference equality of DataContext with the stored row,
                /// so it finds a control only while that row object is the one bound on screen.
                /// </summary>
                public bool IsMagazineClassLine(TextBlock t) { return t.DataContext == mag; }
                public bool IsWeightInput(TextBox t) { return t.DataContext == weight; }
                public bool IsMedkitWeightInput(TextBox t) { return t.DataContext == medkitWeight; }
            }

            // The magazine row the relative input types into, and its controls.
            sealed class RelativeInputRow
            {
                public FieldRowVm mag;
                public bool IsMagazineInput(TextBox t) { return t.DataContext == mag; }
                public bool IsMagazineApply(Button b) { return b.DataContext == mag; }
                public bool IsMagazineFix(Button b) { return b.DataContext == mag; }
                public bool IsMagazineInputForZero(TextBox t) { return t.DataContext == mag; }
            }

            // The magazine row's box, looked up again after an apply may have rebuilt the row.
            bool IsMagazineFieldInput(TextBox t) { return t.DataContext is FieldRowVm r && r.F.Def.Id == "weapon.magazine"; }

            /// <summary>
            /// Typed values are reverted rather than applied, so this check leaves no entries in
            /// the edit history.
            /// </summary>
            internal async Task CheckHints()
            {
                HintRows f = new HintRows();
                await smoke.GoEditor();
                await smoke.Search("фейкова гвинт", "KindAll");
                await smoke.SelectResult(r => r.R.Ref == "base:ItemPrototypes:FakeRifle", "FakeRifle for hints");
                f.mag = smoke.Row("weapon.magazine", null, null);
                smoke.Check(f.mag.HasClassLine && f.mag.ClassLine == "В автоматів: у всіх 30",
                    "the magazine row shows the class line: " + f.mag.ClassLine);
                smoke.Check(smoke.Find<TextBlock>("FieldClass", f.IsMagazineClassLine) != null,
                    "the class line is on screen");
                f.weight = smoke.Row("item.weight", null, null);
                await smoke.Type("FieldInput", "0", f.IsWeightInput);
                smoke.Check(f.weight.WarningRule == "zero"
                    && f.weight.Warning == FieldCatalog.Get("item.weight").Zero("uk"),
                    "typing 0 in Weight shows the zero caution: " + f.weight.Warning);
                // Scrolling to the row and then waiting for idle puts the warning inside the
                // screenshot.
                smoke.vm.Editor.RequestScroll(f.weight);
                await smoke.Idle();
                await smoke.Shot("42-hints-zero-uk-dark", false);
                // Revert clears the typed 0 so the warning does not carry into the next item.
                f.weight.Revert();
                await smoke.Search("фейкова аптечка", "KindAll");
                await smoke.SelectResult(r => r.R.Ref == "base:ItemPrototypes:FakeMedkit", "FakeMedkit for hints");
                f.medkitWeight = smoke.Row("item.weight", null, null);
                await smoke.Type("FieldInput", "2", f.IsMedkitWeightInput);
                // The medkit weight starts at 0.1, so typing 2 gives 2 / 0.1 = 20; the rule name
                // stays "x10" while the text reads ×20.
                smoke.Check(f.medkitWeight.WarningRule == "x10" && f.medkitWeight.Warning.StartsWith("×20 від оригіналу",
                    StringComparison.Ordinal), "weight 0.1 → 2 shows ×20: " + f.medkitWeight.Warning);
                await smoke.Shot("42b-hints-x10-uk-dark", false);
                f.medkitWeight.Revert();
                /* the narrowest the window may be, hints included, nothing clipped */
                int width = smoke.width; int height = smoke.height;
                // The size is saved and then restored before Check, so later steps run at the
                // normal size whatever the clipping result.
                smoke.width = 960; smoke.height = 560;
                await smoke.Resize(smoke.width, smoke.height);
                await smoke.Search("фейкова гвинт", "KindAll");
                await smoke.SelectResult(r => r.R.Ref == "base:ItemPrototypes:FakeRifle", "FakeRifle narrow");
                // Clipped controls are collected while the window is still narrow, because
                // restoring the size would hide them.
                List<string> clips = Shots.Clipped(smoke.shell);
                smoke.width = width; smoke.height = height;
                await smoke.Resize(width, height);
                smoke.Check(clips.Count == 0, "hints fit 960x560: " + string.Join(" | ", clips.ToArray()));
            }

            internal async Task CheckRelativeInput()
            {
                RelativeInputRow c = new RelativeInputRow();
                await smoke.Search("фейкова гвинт", "KindAll");
                await smoke.SelectResult(r => r.R.Ref == "base:ItemPrototypes:FakeRifle", "FakeRifle for relative input");
                c.mag = smoke.Row("weapon.magazine", null, null);
                // The raw value is kept so the final undo can be compared against it.
                string before = c.mag.CurrentRaw;
                // The history position is recorded so the apply can be shown to add exactly one
                // undo entry.
                int s = smoke.vm.Editor.History.Position;
                await smoke.Type("FieldInput", "×1,5", c.IsMagazineInput);
                // The base value is 30, and ×1,5 with a comma decimal gives 30 × 1.5 = 45.
                smoke.Check(c.mag.HasLive && c.mag.Live.StartsWith("= 45 · ×1,5 від 30",
                    StringComparison.Ordinal) && !c.mag.LiveIsError, "the live line shows the result: " + c.mag.Live);
                smoke.vm.Editor.RequestScroll(c.mag);
                await smoke.Idle();
                await smoke.Shot("39-relative-input-uk-dark", false);
                await smoke.Click("FieldApply", c.IsMagazineApply);
                await smoke.AfterApply("InheritOnly");
                // The row is fetched again, since the apply may have replaced the row object that
                // c.mag still holds.
                smoke.Check(smoke.Row("weapon.magazine", null, null).Edit != null
                    && smoke.Row("weapon.magazine", null, null).Edit.Value == "45"
                    && smoke.vm.Editor.History.Position == s + 1, "×1,5 stores 45 with one undo entry");
                /* ×0 and bad wording: one-tap redirect onward */
                await smoke.Type("FieldInput", "2x", IsMagazineFieldInput);
                // c.mag is refreshed to the current row so the fix button and the zero input are
                // matched against it.
                c.mag = smoke.Row("weapon.magazine", null, null);
                smoke.Check(c.mag.LiveIsError && c.mag.HasFix && c.mag.Live
                    == Loc.F("rel.suggest", new object[] { "×2" }), "2x suggests ×2: " + c.mag.Live);
                await smoke.Shot("39b-relative-suggest-uk-dark", false);
                await smoke.Click("FieldFix", c.IsMagazineFix);
                // The fix only fills the input with ×2 and does not apply it; Revert then clears
                // it.
                smoke.Check(c.mag.Input == "×2", "the fix fills ×2: " + c.mag.Input);
                c.mag.Revert();
                await smoke.Type("FieldInput", "×0", c.IsMagazineInputForZero);
                // ×0 would make the magazine 0, so the fix offers 1 instead.
                smoke.Check(c.mag.LiveIsError && c.mag.HasFix && c.mag.FixLabel
                    == Loc.F("rel.setlimit", new object[] { "1" }), "×0 on the magazine offers 1: " + c.mag.FixLabel);
                c.mag.Revert();
                // One undo pops the single entry added by the ×1,5 apply, which brings back the
                // raw value read before it.
                smoke.vm.Editor.Undo();
                await smoke.Idle();
                smoke.Check(smoke.Row("weapon.magazine", null, null).CurrentRaw == before, "undo restores the magazine");
                smoke.Check(smoke.LogHas(new string[] { "MaxAmmo" }) && smoke.LogHas(new string[] { "stored" }), "the edit is logged");
            }
        }
    }
}
