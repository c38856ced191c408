/*
 * Holds the small capture classes that the smoke driver's steps use as predicates, plus the
 * CommaDecimals step. Each scope stores one or more view-model objects in public fields. Its
 * methods are handed as method groups to the driver's Type, Click and Wait helpers, where they
 * either pick a control by its DataContext or poll a condition on the live view model. A step
 * creates the scope and fills its fields, and only then passes the methods on, so every field must
 * be set before the driver calls them. SampleScope and the close-count scopes read state through
 * the owning Smoke and its vm on every call, so their results track the current dialog, page and
 * editor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using ZoneModStudio.App.Vm;

namespace ZoneModStudio.App.Ui
{
    /// <summary>Visual and behavioural smoke driver.</summary>
    public sealed partial class Smoke
    {
        private sealed partial class RunScope
        {
            // The runner and the values of the flow that this step class reads.
            internal Smoke owner;

            /// <summary>
            /// Returns true once the weight row carries an Edit. The row is looked up again on each
            /// call, so the result follows whatever row object the editor holds now, not one
            /// captured earlier.
            /// </summary>
            internal bool WeightStored()
            {
                return owner.Row("item.weight", null, null).Edit != null;
            }

            /// <summary>Comma decimals in numeric field inputs.</summary>
            internal async Task CommaDecimals()
            {
                // The row is captured in a WeightRowScope so that IsInput and IsButton pick only
                // the controls bound to this exact row object.
                var row = new WeightRowScope();
                row.w = owner.Row("item.weight", null, null);
                // The value "3,0" uses a comma decimal, and the preview is expected to contain
                // "3.0", so the input is normalised to a dot before anything is applied.
                await owner.Type("FieldInput", "3,0", row.IsInput);
                owner.Check(row.w.Preview != null && row.w.Preview.Contains("3.0"), "preview shows 3.0: " + row.w.Preview);
                // Applying this row does not store the value at once; the next Wait holds the step
                // until the dialog is a MessageVm whose Id is "inheritors".
                await owner.Click("FieldApply", row.IsButton);
                await owner.Wait(() => owner.vm.Dialog is MessageVm m && m.Id == "inheritors", 3000, "inheritors dialog");
                // The cast relies on the preceding Wait having seen a MessageVm as the current
                // dialog.
                var d = (MessageVm)owner.vm.Dialog;
                owner.Check(d.Items.Count >= 1, "inheritors are listed");
                await owner.Shot("06-inheritors-uk-dark", false);
                // The edit is stored after InheritOnly is clicked, so WeightStored is polled
                // before Edit.Value is read; reading it earlier could hit a null Edit.
                await owner.Click("InheritOnly");
                await owner.Wait(WeightStored, 3000, "weight edit stored");
                // The row is fetched anew for each read instead of using row.w, so the check sees
                // the row the editor holds after the dialog closed.
                owner.Check(owner.Row("item.weight", null, null).Edit.Value == "3.0",
                    "comma input stored as 3.0: " + owner.Row("item.weight", null, null).Edit.Value);
                // This is the project's total edit count, so the expected 2 also depends on edits
                // left by earlier steps in the flow.
                owner.Check(owner.vm.S.Project.Edits.Count == 2, "only the opened record changed: " + owner.vm.S.Project.Edits.Count);
            }
        }

        /// <summary>
        /// IsHit compares the goal's Hit.Id with w[1], the second element. w must therefore hold at
        /// least two entries, and a goal whose Hit is null would throw.
        /// </summary>
        private sealed class GoalIdScope
        {
            public string[] w;
            public GoalIdScope()
            {
            }
            internal bool IsHit(GoalVm g)
            {
                return g.Hit.Id == w[1];
            }
        }

        /// <summary>
        /// Both predicates use == on the object-typed DataContext, which is reference equality. A
        /// control bound to an equal but separate row object does not match.
        /// </summary>
        private sealed class RowScope
        {
            public FieldRowVm r;
            public RowScope()
            {
            }
            internal bool IsInput(TextBox t)
            {
                return t.DataContext == r;
            }

            internal bool IsButton(Button b)
            {
                return b.DataContext == r;
            }
        }

        /// <summary>
        /// Holds two rows, so that one step can target the input of either field through a separate
        /// predicate.
        /// </summary>
        private sealed class MagWeightScope
        {
            public FieldRowVm mag;
            public FieldRowVm w;
            public MagWeightScope()
            {
            }
            internal bool IsMagInput(TextBox t)
            {
                return t.DataContext == mag;
            }

            internal bool IsWeightInput(TextBox t)
            {
                return t.DataContext == w;
            }
        }

        /// <summary>
        /// Matches only text inputs bound to the captured weight row.
        /// </summary>
        private sealed class WeightScope
        {
            public FieldRowVm w;
            public WeightScope()
            {
            }
            internal bool IsInput(TextBox t)
            {
                return t.DataContext == w;
            }
        }

        /// <summary>
        /// HasRaw tests RawAll for null but counts Raw. If RawAll is null it returns false without
        /// touching Raw, and c itself must be non-null.
        /// </summary>
        private sealed class CardScope
        {
            public CardVm c;
            public CardScope()
            {
            }
            internal bool HasRaw()
            {
                return c.RawAll != null && c.Raw.Count > 0;
            }

            /// <summary>
            /// This is an exact, case-sensitive comparison, so a filter of "durab" or "Durability"
            /// gives false.
            /// </summary>
            internal bool IsDurabFilter()
            {
                return c.RawFilter == "Durab";
            }
        }

        /// <summary>
        /// Matches buttons bound to one EditLineVm, not to a field row.
        /// </summary>
        private sealed class SetupLineScope
        {
            public EditLineVm setupLine;
            public SetupLineScope()
            {
            }
            internal bool IsButton(Button b)
            {
                return b.DataContext == setupLine;
            }
        }

        /// <summary>
        /// The two predicates let a step type into the first and the second field independently.
        /// </summary>
        private sealed class DurabilityScope
        {
            public FieldRowVm dur;
            public FieldRowVm d2;
            public DurabilityScope()
            {
            }
            internal bool IsDurInput(TextBox t)
            {
                return t.DataContext == dur;
            }

            internal bool IsSecondInput(TextBox t)
            {
                return t.DataContext == d2;
            }
        }

        /// <summary>Dialog close-count hook, latest count checked by the test.</summary>
        private sealed class MagCloseScope
        {
            /// <summary>
            /// This counter rises only on CountClose calls made while vm.ReadyToClose() is true.
            /// ClosedOnce holds at exactly 1, so a second counted close turns it false again.
            /// </summary>
            public int closes;
            public FieldRowVm magNow;
            /// <summary>
            /// Must be set before CountClose runs; CountClose reaches the view model through
            /// run.owner, and a null here throws.
            /// </summary>
            public RunScope run;
            public MagCloseScope()
            {
            }
            internal void CountClose()
            {
                if (run.owner.vm.ReadyToClose()) closes++;
            }

            internal bool ClosedOnce()
            {
                return closes == 1;
            }

            internal bool IsInput(TextBox t)
            {
                return t.DataContext == magNow;
            }

            internal bool IsButton(Button b)
            {
                return b.DataContext == magNow;
            }
        }

        /// <summary>
        /// Both methods apply the same test, a non-null Result.
        /// </summary>
        private sealed class LogScope
        {
            public LogCheckVm lc;
            public LogScope()
            {
            }
            internal bool NotReading()
            {
                return lc.Result != null;
            }

            internal bool NotReadingAgain()
            {
                return lc.Result != null;
            }
        }

        /// <summary>
        /// IsOtherNonBool keeps rows that are not the first row (by reference), that have a Def,
        /// and whose Def.Kind is not exactly "bool". A row with a null Row would throw.
        /// </summary>
        private sealed class FirstRowScope
        {
            public CheckRowVm first;
            public FirstRowScope()
            {
            }
            internal bool IsFirstRadio(RadioButton r)
            {
                return r.DataContext == first;
            }

            internal bool IsOtherNonBool(CheckRowVm r)
            {
                return r != first && r.Row.Def != null && r.Row.Def.Kind != "bool";
            }
        }

        /// <summary>
        /// IsSecondInput compares against the CheckRowVm itself, not its Row, so it matches text
        /// boxes bound to the check row. WasSeen looks at second.Row.Seen.
        /// </summary>
        private sealed class SecondRowScope
        {
            public CheckRowVm second;
            public SecondRowScope()
            {
            }
            internal bool IsSecondRadio(RadioButton r)
            {
                return r.DataContext == second;
            }

            internal bool IsSecondInput(TextBox t)
            {
                return t.DataContext == second;
            }

            internal bool WasSeen()
            {
                return second.Row.Seen != null;
            }
        }

        /// <summary>
        /// Matches the input and the button bound to the captured mag row.
        /// </summary>
        private sealed class MagScope
        {
            public FieldRowVm mag;
            public MagScope()
            {
            }
            internal bool IsInput(TextBox t)
            {
                return t.DataContext == mag;
            }

            internal bool IsButton(Button b)
            {
                return b.DataContext == mag;
            }
        }

        /// <summary>Dialog close-count hook, latest count checked by the test.</summary>
        private sealed class DurCloseScope
        {
            /// <summary>
            /// Works like the magazine close counter: closes counts only those calls made while
            /// ReadyToClose() is true, and ClosedOnce requires exactly one.
            /// </summary>
            public int closes;
            public FieldRowVm dur;
            public RunScope run;
            public DurCloseScope()
            {
            }
            internal void CountClose()
            {
                if (run.owner.vm.ReadyToClose()) closes++;
            }

            internal bool IsInput(TextBox t)
            {
                return t.DataContext == dur;
            }

            internal bool IsInputAgain(TextBox t)
            {
                return t.DataContext == dur;
            }

            internal bool ClosedOnce()
            {
                return closes == 1;
            }
        }

        /// <summary>
        /// The Min predicates match controls bound to med.Min, a child of the stock line, while
        /// IsLineButton matches the line itself. med.Min is read on every call, so if Min is
        /// replaced, later matches follow the new object.
        /// </summary>
        private sealed class StockScope
        {
            public StockLineVm med;
            public StockScope()
            {
            }
            internal bool IsMinInput(TextBox t)
            {
                return t.DataContext == med.Min;
            }

            internal bool IsMinButton(Button b)
            {
                return b.DataContext == med.Min;
            }

            internal bool IsMinInputAgain(TextBox t)
            {
                return t.DataContext == med.Min;
            }

            internal bool IsMinButtonAgain(Button b)
            {
                return b.DataContext == med.Min;
            }

            internal bool IsLineButton(Button b)
            {
                return b.DataContext == med;
            }
        }

        /// <summary>
        /// IsMagLabel matches a TextBlock rather than a TextBox, so it finds the displayed label of
        /// the mag row, not an editable input.
        /// </summary>
        private sealed class CompanionScope
        {
            public FieldRowVm mag;
            public FieldRowVm weight;
            public FieldRowVm mw;
            public CompanionScope()
            {
            }
            internal bool IsMagLabel(TextBlock t)
            {
                return t.DataContext == mag;
            }

            internal bool IsWeightInput(TextBox t)
            {
                return t.DataContext == weight;
            }

            internal bool IsMwInput(TextBox t)
            {
                return t.DataContext == mw;
            }
        }

        /// <summary>
        /// The Again variants apply the same reference test as IsInput and IsButton.
        /// </summary>
        private sealed class MagButtonsScope
        {
            public FieldRowVm mag;
            public MagButtonsScope()
            {
            }
            internal bool IsInput(TextBox t)
            {
                return t.DataContext == mag;
            }

            internal bool IsButton(Button b)
            {
                return b.DataContext == mag;
            }

            internal bool IsButtonAgain(Button b)
            {
                return b.DataContext == mag;
            }

            internal bool IsInputAgain(TextBox t)
            {
                return t.DataContext == mag;
            }
        }

        /// <summary>
        /// Flatten yields n first and then each child of n.All through flat. If flat points back at
        /// Flatten, a root R with child A, which has child B, gives R, A, B in pre-order.
        /// </summary>
        private sealed class FlattenScope
        {
            public Func<TreeNodeVm, IEnumerable<TreeNodeVm>> flat;
            public Func<TreeNodeVm, IEnumerable<TreeNodeVm>> childFlat;
            public FlattenScope()
            {
            }
            internal IEnumerable<TreeNodeVm> Flatten(TreeNodeVm n)
            {
                // childFlat is filled with FlatChild on first use. Concat and SelectMany are
                // deferred, so flat is read only when the sequence is enumerated and must be set
                // by then.
                return new[] { n }.Concat(n.All.SelectMany(childFlat ?? (childFlat = FlatChild)));
            }

            internal IEnumerable<TreeNodeVm> FlatChild(TreeNodeVm k)
            {
                return flat(k);
            }

            /// <summary>
            /// Calls flat the same way FlatChild does, so a head node is flattened exactly like a
            /// child.
            /// </summary>
            internal IEnumerable<TreeNodeVm> FlatHead(TreeNodeVm h)
            {
                return flat(h);
            }
        }

        /// <summary>The opened picker and its rows.</summary>
        private sealed class PickerScope
        {
            /// <summary>
            /// HasSaigaRow needs a row whose R.Key equals "GunFakeSaiga_SG" and a false ChipClass;
            /// either condition alone gives false.
            /// </summary>
            public ComparePickerVm pick;
            public CompareRowVm cost;
            public ComparePickerVm mlp;
            public PickerScope()
            {
            }
            internal bool HasSaigaRow()
            {
                return pick.Rows.Any(r => r.R.Key == "GunFakeSaiga_SG") && !pick.ChipClass;
            }

            internal bool IsCostButton(Button b)
            {
                return b.DataContext == cost;
            }

            /// <summary>
            /// Matches by text, not by DataContext, so any TextBlock showing the same title as mlp
            /// matches.
            /// </summary>
            internal bool IsTitle(TextBlock t)
            {
                return t.Text == mlp.Title;
            }
        }

        /// <summary>
        /// Matches text inputs bound to the captured mag row.
        /// </summary>
        private sealed class MagInputScope
        {
            public FieldRowVm mag;
            public MagInputScope()
            {
            }
            internal bool IsInput(TextBox t)
            {
                return t.DataContext == mag;
            }
        }

        /// <summary>
        /// Matches the input and the button bound to the captured mag row.
        /// </summary>
        private sealed class MagRowScope
        {
            public FieldRowVm mag;
            public MagRowScope()
            {
            }
            internal bool IsInput(TextBox t)
            {
                return t.DataContext == mag;
            }

            internal bool IsButton(Button b)
            {
                return b.DataContext == mag;
            }
        }

        /// <summary>
        /// Both predicates apply the same reference test on buttons.
        /// </summary>
        private sealed class MagPairScope
        {
            public FieldRowVm mag;
            public MagPairScope()
            {
            }
            internal bool IsButton(Button b)
            {
                return b.DataContext == mag;
            }

            internal bool IsButtonAgain(Button b)
            {
                return b.DataContext == mag;
            }
        }

        /// <summary>Text control of this field.</summary>
        private sealed class MagTextScope
        {
            public FieldRowVm mag;
            public MagTextScope()
            {
            }
            internal bool IsInput(TextBox t)
            {
                return t.DataContext == mag;
            }
        }

        /// <summary>
        /// Picks either the mag row's button or the button bound to the toast object, so a step can
        /// act on the field and then on the toast.
        /// </summary>
        private sealed class ToastScope
        {
            public FieldRowVm mag;
            public ToastVm toast;
            public ToastScope()
            {
            }
            internal bool IsMagButton(Button b)
            {
                return b.DataContext == mag;
            }

            internal bool IsToastButton(Button b)
            {
                return b.DataContext == toast;
            }
        }

        /// <summary>
        /// Used by CommaDecimals to find the weight row's input and its apply button.
        /// </summary>
        private sealed class WeightRowScope
        {
            public FieldRowVm w;
            public WeightRowScope()
            {
            }
            internal bool IsInput(TextBox t)
            {
                return t.DataContext == w;
            }

            internal bool IsButton(Button b)
            {
                return b.DataContext == w;
            }
        }

        /// <summary>
        /// The Again variants repeat the same test on the one captured row d.
        /// </summary>
        private sealed class StagedScope
        {
            public FieldRowVm d;
            public StagedScope()
            {
            }
            internal bool IsInput(TextBox t)
            {
                return t.DataContext == d;
            }

            internal bool IsButton(Button b)
            {
                return b.DataContext == d;
            }

            internal bool IsInputAgain(TextBox t)
            {
                return t.DataContext == d;
            }

            internal bool IsButtonAgain(Button b)
            {
                return b.DataContext == d;
            }
        }

        private sealed partial class SampleScope
        {
            /// <summary>
            /// Set before any predicate runs; every check below reads through owner.vm.
            /// </summary>
            public Smoke owner;
            public string sampleA;
            public string sampleB;
            public string realMods;
            public List<string> realBefore;
            public Func<bool> cachedWait1;
            public Func<bool> cachedWait2;
            public Func<bool> cachedWait3;
            public Func<bool> cachedWait4;
            public Func<bool> cachedWait5;
            public Func<bool> cachedWait6;
            public Func<bool> cachedWait7;
            public Func<bool> cachedWait8;
            public Func<bool> cachedWait9;
            public Func<bool> cachedWait10;
            public Func<bool> cachedWait11;
            public Func<bool> cachedWait12;
            public Func<bool> cachedWait13;
            public Func<bool> cachedWait14;
            public Func<bool> cachedWait15;
            public Func<bool> cachedWait16;
            public Func<bool> cachedWait17;
            public Func<bool> cachedWait18;

            public SampleScope()
            {
            }

            /// <summary>
            /// Mirrors the Wait condition in CommaDecimals. The as-cast yields null for any other
            /// dialog type or for no dialog, which gives false.
            /// </summary>
            internal bool InheritorsOpen()
            {
                var d = owner.vm.Dialog as MessageVm;
                return d != null && d.Id == "inheritors";
            }

            /// <summary>
            /// Looks the weight row up again on each call, so it reflects the row the editor holds
            /// now.
            /// </summary>
            internal bool WeightChanged()
            {
                return owner.Row("item.weight", null, null).IsChanged;
            }

            /// <summary>
            /// Reads vm.Editor.Card on every call, so it throws if no card is open; CardOpen checks
            /// that first.
            /// </summary>
            internal bool HasRaw()
            {
                return owner.vm.Editor.Card.RawAll != null && owner.vm.Editor.Card.Raw.Count > 0;
            }

            internal bool ProjectPanelOpen()
            {
                return owner.vm.Dialog is ProjectPanelVm;
            }

            internal bool BuildCardOpen()
            {
                return owner.vm.Dialog is BuildCardVm;
            }

            internal bool InstalledOpen()
            {
                return owner.vm.Dialog is InstalledVm;
            }

            /// <summary>
            /// False while the page is not a ModsVm and while it is still Loading. ModsLoadedAgain
            /// applies the same test.
            /// </summary>
            internal bool ModsLoaded()
            {
                var m = owner.vm.Page as ModsVm;
                return m != null && !m.Loading;
            }

            internal bool CheckWizardOpen()
            {
                return owner.vm.Page is CheckWizardVm;
            }

            internal bool ModsLoadedAgain()
            {
                var m = owner.vm.Page as ModsVm;
                return m != null && !m.Loading;
            }

            internal bool PickerOpen()
            {
                return owner.vm.Dialog is ComparePickerVm;
            }

            internal bool HasCompare()
            {
                return owner.vm.Editor.HasCompare;
            }

            internal bool CardOpen()
            {
                return owner.vm.Editor.Card != null;
            }

            /// <summary>
            /// Matches the exact key "Bloodsucker" among the editor's results, so a search must
            /// have filled Results first.
            /// </summary>
            internal bool HasBloodsucker()
            {
                return owner.vm.Editor.Results.Any(r => r.R.Key == "Bloodsucker");
            }

            internal bool SettingsOpen()
            {
                return owner.vm.Page is SettingsVm;
            }

            /// <summary>
            /// True only when the page is a FindGameVm whose search has finished. FindGameDoneAgain
            /// applies the same test.
            /// </summary>
            internal bool FindGameDone()
            {
                var f = owner.vm.Page as FindGameVm;
                return f != null && !f.Searching;
            }

            internal bool FindGameDoneAgain()
            {
                var f = owner.vm.Page as FindGameVm;
                return f != null && !f.Searching;
            }
        }
    }
}
