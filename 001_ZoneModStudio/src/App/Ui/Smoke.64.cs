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
 private sealed partial class ami {
  internal async Task Unit145()
  {
    var t = await kah.OpenTableHome("npc");
    kah.ResetFilters(t);
    var chooser = await kah.Chooser(t);
    // S4: the V-keyed array's Head multiplier is a nested column; the anchored leaf is repeatable and experimental
    await kah.Type("ColsSearch","DamageCoef");
    await kah.Wait(() => chooser.Lines.Any(l => l.Key != null && l.Key.Format()==R5Head), 5000,
                   "the Head multiplier in the chooser");
    var head = chooser.Lines.First(l => l.Key != null && l.Key.Format()==R5Head);
    kah.Check(head.Flask && head.Sub.Contains("2"),
              "the anchored array leaf is marked experimental and counted in two rows: "+head.Sub);
    kah.Check(chooser.Lines.Any(l => l.Key != null && l.Key.Format().Contains("Limbs#2")),
              "a repeated anchor is offered with #k");
    head.IsChecked = true;
    await kah.Idle();
    var body = chooser.Lines.First(l => l.Key != null && l.Key.Format().Contains("{DamageBone=EDamageBone::Body}"));
    var av = kah.Need<ListBox>("ColsAvailable");
    av.SelectedItem = body;
    await kah.Idle();
    av.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(av), 0, Key.Space)
                  { RoutedEvent = Keyboard.PreviewKeyDownEvent });
    await kah.Idle();
    kah.Check(body.IsChecked && chooser.ChosenKeys.Any(k => k.Format().Contains("DamageBone=EDamageBone::Body")),
              "Space on a leaf row adds it");
    // A second Space on the same selected row toggles the column back off.
    av.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(av), 0, Key.Space)
                  { RoutedEvent = Keyboard.PreviewKeyDownEvent });
    await kah.Idle();
    kah.Check(!body.IsChecked, "Space again removes it");
    await kah.Shot("120-columns-uk-dark");
    await kah.EnShotRaw("120-columns");
    await kah.Click("ColsDone");
    await kah.TableReady();
    // The table is read again after the chooser closes, and the earlier reference is not used.
    t = kah.Tbl;

    var h = kah.ColPos(t, R5Head);
    int sg = kah.RowPos(t, "base:ObjPrototypes:FakeStalker");
    int ba = kah.RowPos(t, "base:ObjPrototypes:FakeBandit");
    kah.Check(h >= 0 && sg >= 0 && ba >= 0, "the nested column and the two NPC rows");
    kah.Check(t.HeaderExperimentalCached(h), "the header carries the experimental tag while S4 is not proven");
    kah.Check(t.HeaderTip(h).Contains(Loc.Get("tbl.col.nested.tip")), "the header tooltip names S4");
    // One column gives 2.0 for the bandit and 2.5 for the stalker, so each record must resolve
    // Head by its anchor rather than by position.
    kah.Check(t.Look(ba, h).Text==t.Num(2.0, t.CellAt(ba, h)) && t.Look(sg, h).Text==t.Num(2.5, t.CellAt(sg, h)), "Head resolves by anchor in both records");
    await kah.FocusCell(t, "base:ObjPrototypes:FakeStalker", R5Head);
    // The history position is recorded so the check after the edit can require exactly one new
    // undo step.
    int mark=kah.vm.Editor.History.Position;
    kah.TGrid().TypeAndCommit("3");
    await kah.Idle();
    // The edit may raise the inheritors dialog. It is answered with InheritOnly before the stored
    // edit is read back.
    if (kah.vm.Dialog is MessageVm mv && mv.Id=="inheritors") await kah.Click("InheritOnly");
    var cell = t.CellAt(sg, h);
    var e = kah.vm.S.Project.FindEdit(cell.Key);
    // Typing 3 is expected to be stored as 3.0 at element [1] of the array, together with the
    // DamageBone anchor that selected that element.
    kah.Check(e!=null && e.Value=="3.0" && e.PathText=="BoneDamageCoefficients/[1]/DamageCoef"
              && e.Anchor.Str("BoneDamageCoefficients/[1]/DamageBone")=="EDamageBone::Head",
              "an ordinary edit at the resolved element with its anchor: "+(e==null?"-":e.PathText+" "+Json.Compact(e.Anchor)));
    kah.Check(kah.vm.Editor.History.Position==mark+1, "one step");
    await kah.Shot("120b-table-nested-uk-dark");
    kah.vm.UndoCmd.Execute(null); await kah.Idle();
    kah.Check(kah.vm.S.Project.FindEdit(cell.Key)==null, "undo");
    // This switches back to the main set before the next unit runs.
    t.SetId="main"; await kah.TableReady();
  }
 }
}
}
