/*
 * Smoke steps that drive the editor through its UI to check the hints on numeric fields and
 * relative input such as ×1,5. Each step searches, selects a fake item by its ref, reads a field
 * row, types into the on-screen input, then checks the row's hint, warning or live text and takes
 * a screenshot. The shared width and height are changed for the narrow pass and put back
 * afterwards. The relative-input step relies on the editor's undo history to return the magazine
 * to its starting value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Model;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        /// <summary>
        /// Covers three hints in turn: the class line on FakeRifle's magazine, the caution for a
        /// zero or much larger weight, and whether the hints fit a narrow window with nothing
        /// clipped.
        /// </summary>
        private async Task FakeNumberHints()
        {
            await GoEditor();
            await Search("фейкова гвинт", "KindAll");
            await SelectResult((ResultVm r) => r.R.Ref == "base:ItemPrototypes:FakeRifle", "FakeRifle for hints");

            var mag = Row("weapon.magazine");
            // The expected class line names a value of 30, which is also the base the
            // relative-input step multiplies.
            Check(mag.HasClassLine && mag.ClassLine == "В автоматів: у всіх 30", "the magazine row shows the class line: " + mag.ClassLine);
            Check(Find<TextBlock>("FieldClass", (TextBlock l) => l.Text != null) != null, "the class line is on screen");

            var weight = Row("item.weight");
            await Type("FieldInput", "0", (TextBox t) => t.Text == "0");
            Check(weight.WarningRule == "zero" && weight.Warning == FieldCatalog.Get("item.weight").Zero("uk"), "typing 0 in Weight shows the zero caution: " + weight.Warning);
            // Scrolling and then waiting for idle puts the row on screen before the screenshot is
            // taken.
            vm.Editor.RequestScroll(weight);
            await Idle();
            await Shot("42-hints-zero-uk-dark");
            // Reverting the typed 0 leaves the rifle's weight unchanged for the later steps.
            weight.Revert();

            await Search("фейкова аптечка", "KindAll");
            await SelectResult((ResultVm r) => r.R.Ref == "base:ItemPrototypes:FakeMedkit", "FakeMedkit for hints");

            var mw = Row("item.weight");
            await Type("FieldInput", "2", (TextBox t) => t.Text == "2");
            // FakeMedkit's weight is 0.1, so typing 2 gives 2 / 0.1 = 20 times the original; that
            // ratio falls under the rule tagged x10, while the text reports ×20.
            Check(mw.WarningRule == "x10" && mw.Warning.StartsWith("×20 від оригіналу", StringComparison.Ordinal), "weight 0.1 → 2 shows ×20: " + mw.Warning);
            await Shot("42b-hints-x10-uk-dark");
            mw.Revert();

            // The current size is saved so it can be restored; the 960x560 pass only collects
            // clipped elements.
            int oldWidth = width;
            int oldHeight = height;
            width = 960;
            height = 560;
            await Resize(width, height);
            await Search("фейкова гвинт", "KindAll");
            await SelectResult((ResultVm r) => r.R.Ref == "base:ItemPrototypes:FakeRifle", "FakeRifle narrow");
            List<string> clipped = Shots.Clipped(shell);
            // The size is restored before the check, so a failure still leaves later steps at the
            // usual size.
            width = oldWidth;
            height = oldHeight;
            await Resize(oldWidth, oldHeight);
            Check(clipped.Count == 0, "hints fit 960x560: " + string.Join(" | ", clipped.ToArray()));
        }

        /// <summary>
        /// Input relative to the current value uses a comma as the decimal separator: ×1,5 on a
        /// magazine of 30 shows = 45 and stores 45.
        /// </summary>
        private async Task FakeRelativeInput()
        {
            await Search("фейкова гвинт", "KindAll");
            await SelectResult((ResultVm r) => r.R.Ref == "base:ItemPrototypes:FakeRifle", "FakeRifle for relative input");

            var mag = Row("weapon.magazine");
            string before = mag.CurrentRaw;
            // The history position is recorded so the check after applying can prove that exactly
            // one undo entry was added.
            int undoDepth = vm.Editor.History.Position;
            await Type("FieldInput", "×1,5", (TextBox t) => t.Text == "×1,5");
            Check(mag.HasLive && mag.Live.StartsWith("= 45 · ×1,5 від 30", StringComparison.Ordinal) && !mag.LiveIsError, "the live line shows the result: " + mag.Live);
            vm.Editor.RequestScroll(mag);
            await Idle();
            await Shot("39-relative-input-uk-dark");
            await Click("FieldApply", (Button b) => b.IsVisible);
            await AfterApply("InheritOnly");
            Check(Row("weapon.magazine").Edit != null && Row("weapon.magazine").Edit.Value == "45" && vm.Editor.History.Position == undoDepth + 1, "×1,5 stores 45 with one undo entry");

            await Type("FieldInput", "2x", (TextBox t) => t.Text == "2x");
            mag = Row("weapon.magazine");
            // 2x is not accepted as typed; the live line becomes an error and offers ×2, which the
            // Fix button then fills into the input.
            Check(mag.LiveIsError && mag.HasFix && mag.Live == Loc.F("rel.suggest", "×2"), "2x suggests ×2: " + mag.Live);
            await Shot("39b-relative-suggest-uk-dark");
            await Click("FieldFix", (Button b) => b.IsVisible);
            Check(mag.Input == "×2", "the fix fills ×2: " + mag.Input);
            mag.Revert();

            await Type("FieldInput", "×0", (TextBox t) => t.Text == "×0");
            // ×0 would give a magazine of 30 × 0 = 0, so the offered fix sets the limit 1 instead.
            Check(mag.LiveIsError && mag.HasFix && mag.FixLabel == Loc.F("rel.setlimit", "1"), "×0 on the magazine offers 1: " + mag.FixLabel);
            mag.Revert();

            // Only the applied ×1,5 edit entered the history, so undoing it must bring back the
            // raw value read before typing.
            vm.Editor.Undo();
            await Idle();
            Check(Row("weapon.magazine").CurrentRaw == before, "undo restores the magazine");
            // The log must mention both the MaxAmmo field and the word stored.
            Check(LogHas(new[] { "MaxAmmo" }) && LogHas(new[] { "stored" }), "the edit is logged");
        }
    }
}
