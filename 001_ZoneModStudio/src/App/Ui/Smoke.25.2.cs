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
        private sealed partial class ml
        {
            // The runner and the values of the flow that this step class reads.
            internal Smoke cyy;
            internal string target, sha1;

            // The rows a hint check reads, and the controls that belong to them.
            sealed class nb
            {
                public FieldRowVm mag, weight, mw;
                public bool dem(TextBlock t) { return t.DataContext == mag; }
                public bool den(TextBox t) { return t.DataContext == weight; }
                public bool deo(TextBox t) { return t.DataContext == mw; }
            }

            // The magazine row the relative input types into, and its controls.
            sealed class nc
            {
                public FieldRowVm mag;
                public bool dep(TextBox t) { return t.DataContext == mag; }
                public bool deq(Button b) { return b.DataContext == mag; }
                public bool der(Button b) { return b.DataContext == mag; }
                public bool des(TextBox t) { return t.DataContext == mag; }
            }

            // The magazine row's box, looked up again after an apply may have rebuilt the row.
            bool dco(TextBox t) { return t.DataContext is FieldRowVm r && r.F.Def.Id == "weapon.magazine"; }

            /// <summary>
            /// Hint checks drive the real editor window; each edit is reverted before the next
            /// record so later checks start from unedited rows.
            /// </summary>
            internal async Task CheckHints()
            {
                nb f = new nb();
                await cyy.GoEditor();
                await cyy.Search("фейкова гвинт", "KindAll");
                await cyy.SelectResult(r => r.R.Ref == "base:ItemPrototypes:FakeRifle", "FakeRifle for hints");
                // Row handles are captured once and read after typing, so the row view model must
                // update in place rather than be replaced.
                f.mag = cyy.Row("weapon.magazine", null, null);
                cyy.Check(f.mag.HasClassLine && f.mag.ClassLine == "В автоматів: у всіх 30",
                    "the magazine row shows the class line: " + f.mag.ClassLine);
                cyy.Check(cyy.Find<TextBlock>("FieldClass", f.dem) != null,
                    "the class line is on screen");
                f.weight = cyy.Row("item.weight", null, null);
                // Zero in Weight must raise the "zero" rule, and its text must match the catalog's
                // Ukrainian caution exactly.
                await cyy.Type("FieldInput", "0", f.den);
                cyy.Check(f.weight.WarningRule == "zero"
                    && f.weight.Warning == FieldCatalog.Get("item.weight").Zero("uk"),
                    "typing 0 in Weight shows the zero caution: " + f.weight.Warning);
                cyy.vm.Editor.RequestScroll(f.weight);
                await cyy.Idle();
                await cyy.Shot("42-hints-zero-uk-dark", false);
                f.weight.Revert();
                await cyy.Search("фейкова аптечка", "KindAll");
                await cyy.SelectResult(r => r.R.Ref == "base:ItemPrototypes:FakeMedkit", "FakeMedkit for hints");
                f.mw = cyy.Row("item.weight", null, null);
                // FakeMedkit weighs 0.1, so typing 2 is ×20 of the original and falls under the
                // "x10" large-change rule.
                await cyy.Type("FieldInput", "2", f.deo);
                cyy.Check(f.mw.WarningRule == "x10" && f.mw.Warning.StartsWith("×20 від оригіналу",
                    StringComparison.Ordinal), "weight 0.1 → 2 shows ×20: " + f.mw.Warning);
                await cyy.Shot("42b-hints-x10-uk-dark", false);
                f.mw.Revert();
                /* the narrowest the window may be, hints included, nothing clipped */
                int width = cyy.width; int height = cyy.height;
                cyy.width = 960; cyy.height = 560;
                await cyy.Resize(cyy.width, cyy.height);
                await cyy.Search("фейкова гвинт", "KindAll");
                await cyy.SelectResult(r => r.R.Ref == "base:ItemPrototypes:FakeRifle", "FakeRifle narrow");
                List<string> clips = Shots.Clipped(cyy.shell);
                // The size is restored before the Check, so a failed clip check still leaves the
                // window at its normal size for the checks that follow.
                cyy.width = width; cyy.height = height;
                await cyy.Resize(width, height);
                cyy.Check(clips.Count == 0, "hints fit 960x560: " + string.Join(" | ", clips.ToArray()));
            }

            internal async Task CheckRelativeInput()
            {
                nc c = new nc();
                await cyy.Search("фейкова гвинт", "KindAll");
                await cyy.SelectResult(r => r.R.Ref == "base:ItemPrototypes:FakeRifle", "FakeRifle for relative input");
                c.mag = cyy.Row("weapon.magazine", null, null);
                string before = c.mag.CurrentRaw;
                // Undo depth is taken before typing so the apply can be shown to add exactly one
                // undo entry.
                int s = cyy.vm.Editor.History.Position;
                await cyy.Type("FieldInput", "×1,5", c.dep);
                // The magazine holds 30, so ×1,5 (comma as decimal separator) gives 45.
                cyy.Check(c.mag.HasLive && c.mag.Live.StartsWith("= 45 · ×1,5 від 30",
                    StringComparison.Ordinal) && !c.mag.LiveIsError, "the live line shows the result: " + c.mag.Live);
                cyy.vm.Editor.RequestScroll(c.mag);
                await cyy.Idle();
                await cyy.Shot("39-relative-input-uk-dark", false);
                await cyy.Click("FieldApply", c.deq);
                await cyy.AfterApply("InheritOnly");
                cyy.Check(cyy.Row("weapon.magazine", null, null).Edit != null
                    && cyy.Row("weapon.magazine", null, null).Edit.Value == "45"
                    && cyy.vm.Editor.History.Position == s + 1, "×1,5 stores 45 with one undo entry");
                /* ×0 and bad wording: one-tap redirect onward */
                await cyy.Type("FieldInput", "2x", dco);
                // The row is fetched again because the apply above may have rebuilt it.
                c.mag = cyy.Row("weapon.magazine", null, null);
                cyy.Check(c.mag.LiveIsError && c.mag.HasFix && c.mag.Live
                    == Loc.F("rel.suggest", new object[] { "×2" }), "2x suggests ×2: " + c.mag.Live);
                await cyy.Shot("39b-relative-suggest-uk-dark", false);
                await cyy.Click("FieldFix", c.der);
                cyy.Check(c.mag.Input == "×2", "the fix fills ×2: " + c.mag.Input);
                c.mag.Revert();
                await cyy.Type("FieldInput", "×0", c.des);
                cyy.Check(c.mag.LiveIsError && c.mag.HasFix && c.mag.FixLabel
                    == Loc.F("rel.setlimit", new object[] { "1" }), "×0 on the magazine offers 1: " + c.mag.FixLabel);
                c.mag.Revert();
                // The ×2 and ×0 inputs are only reverted, never applied, so one Undo removes the
                // stored 45 and brings back the value read into before.
                cyy.vm.Editor.Undo();
                await cyy.Idle();
                cyy.Check(cyy.Row("weapon.magazine", null, null).CurrentRaw == before, "undo restores the magazine");
                cyy.Check(cyy.LogHas(new string[] { "MaxAmmo" }) && cyy.LogHas(new string[] { "stored" }), "the edit is logged");
            }
        }
    }
}
