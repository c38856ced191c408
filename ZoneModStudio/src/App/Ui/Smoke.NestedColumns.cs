/*
 * Drives the table view through a nested-column scenario on the npc table. It searches the column
 * chooser for the Head multiplier, an anchored array leaf, and checks that it is marked
 * experimental and counted in two rows. It also toggles another leaf on and off with the Space
 * key. After the chooser closes it checks that the nested column resolves a different value in
 * each record by its anchor. It then types into one cell and checks the stored edit's path and
 * anchor, that exactly one history step was added, and that undo removes the edit.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IOPath = System.IO.Path;
using IOFile = System.IO.File;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Table;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Ui {
public sealed partial class Smoke {
 private sealed partial class TableColumnSteps {
  internal async Task AnchoredLeafColumn()
  {
    var t = await smoke.OpenTableHome("npc");
    smoke.ResetFilters(t);
    var chooser = await smoke.Chooser(t);
    // S4: the V-keyed array's Head multiplier is a nested column; the anchored leaf is repeatable and experimental
    await smoke.Type("ColsSearch","DamageCoef");
    // The chooser's lines may not be filled yet when the search text is typed, so this waits up to
    // 5000 ms; without the wait, First on the next line would throw when no line matches.
    await smoke.Wait(() => chooser.Lines.Any(l => l.Key != null && l.Key.Format()==R5Head), 5000,
                   "the Head multiplier in the chooser");
    var head = chooser.Lines.First(l => l.Key != null && l.Key.Format()==R5Head);
    smoke.Check(head.Flask && head.Sub.Contains("2"),
              "the anchored array leaf is marked experimental and counted in two rows: "+head.Sub);
    smoke.Check(chooser.Lines.Any(l => l.Key != null && l.Key.Format().Contains("Limbs#2")),
              "a repeated anchor is offered with #k");
    head.IsChecked = true;
    await smoke.Idle();
    var body = chooser.Lines.First(l => l.Key != null && l.Key.Format().Contains("{DamageBone=EDamageBone::Body}"));
    var av = smoke.Need<ListBox>("ColsAvailable");
    av.SelectedItem = body;
    await smoke.Idle();
    // Space is sent as a preview key-down routed event on the available list, so the list's own
    // key handling toggles the row that is selected.
    av.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(av), 0, Key.Space)
                  { RoutedEvent = Keyboard.PreviewKeyDownEvent });
    await smoke.Idle();
    smoke.Check(body.IsChecked && chooser.ChosenKeys.Any(k => k.Format().Contains("DamageBone=EDamageBone::Body")),
              "Space on a leaf row adds it");
    // A second Space on the same selected row should toggle it back off.
    av.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(av), 0, Key.Space)
                  { RoutedEvent = Keyboard.PreviewKeyDownEvent });
    await smoke.Idle();
    smoke.Check(!body.IsChecked, "Space again removes it");
    await smoke.Shot("120-columns-uk-dark");
    await smoke.EnShotRaw("120-columns");
    await smoke.Click("ColsDone");
    await smoke.TableReady();
    // t is read again from Tbl so the checks below use the table the smoke object holds once the
    // chooser is closed.
    t = smoke.Tbl;

    var h = smoke.ColPos(t, R5Head);
    int sg = smoke.RowPos(t, "base:ObjPrototypes:FakeStalker");
    int ba = smoke.RowPos(t, "base:ObjPrototypes:FakeBandit");
    smoke.Check(h >= 0 && sg >= 0 && ba >= 0, "the nested column and the two NPC rows");
    smoke.Check(t.HeaderExperimentalCached(h), "the header carries the experimental tag while S4 is not proven");
    smoke.Check(t.HeaderTip(h).Contains(Loc.Get("tbl.col.nested.tip")), "the header tooltip names S4");
    // FakeBandit should show 2.0 and FakeStalker 2.5, each formatted through Num for its own cell
    // so the text matches the table's number format.
    smoke.Check(t.Look(ba, h).Text==t.Num(2.0, t.CellAt(ba, h)) && t.Look(sg, h).Text==t.Num(2.5, t.CellAt(sg, h)), "Head resolves by anchor in both records");
    await smoke.FocusCell(t, "base:ObjPrototypes:FakeStalker", R5Head);
    // The position is saved so the check below can prove the commit added exactly one step.
    int mark=smoke.vm.Editor.History.Position;
    smoke.TGrid().TypeAndCommit("3");
    await smoke.Idle();
    // An inheritors dialog may appear after the commit; clicking InheritOnly answers it before the
    // edit is read.
    if (smoke.vm.Dialog is MessageVm mv && mv.Id=="inheritors") await smoke.Click("InheritOnly");
    var cell = t.CellAt(sg, h);
    var e = smoke.vm.S.Project.FindEdit(cell.Key);
    // The typed 3 is stored as "3.0" at array element [1], and its anchor records that element's
    // DamageBone as Head.
    smoke.Check(e!=null && e.Value=="3.0" && e.PathText=="BoneDamageCoefficients/[1]/DamageCoef"
              && e.Anchor.Str("BoneDamageCoefficients/[1]/DamageBone")=="EDamageBone::Head",
              "an ordinary edit at the resolved element with its anchor: "+(e==null?"-":e.PathText+" "+Json.Compact(e.Anchor)));
    smoke.Check(smoke.vm.Editor.History.Position==mark+1, "one step");
    await smoke.Shot("120b-table-nested-uk-dark");
    smoke.vm.UndoCmd.Execute(null); await smoke.Idle();
    smoke.Check(smoke.vm.S.Project.FindEdit(cell.Key)==null, "undo");
    // SetId is switched back to main and the table is awaited again.
    t.SetId="main"; await smoke.TableReady();
  }
 }
}
}
