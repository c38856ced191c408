using System;
using System.Threading.Tasks;
using System.Windows.Controls;
using ZoneModStudio.App.Vm;

namespace ZoneModStudio.App.Ui;

/// <summary>
/// Exhaustive, semi-visual proof of a rendered window: press every button, type in
/// every field, open every dialog, and flag anything silent or crashed.
/// </summary>
public sealed partial class Smoke
{
  // A comma typed as the decimal mark is read as a point, the inheritors dialog is
  // offered, and keeping the edit to the opened record changes nothing else.
  async Task FakeInheritors()
  {
    var w = Row("item.weight", null, null);
    await Type("FieldInput", "3,0", t => t.DataContext == (object)w);
    Check(w.Preview != null && w.Preview.Contains("3.0"), "preview shows 3.0: " + w.Preview);
    await Click("FieldApply", b => b.DataContext == (object)w);
    // The inheritors dialog must be the open dialog before the cast below; waiting on its id keeps
    // the cast from hitting another dialog.
    await Wait(() => vm.Dialog is MessageVm m && m.Id == "inheritors", 3000, "inheritors dialog");
    var d = (MessageVm)vm.Dialog;
    Check(d.Items.Count >= 1, "inheritors are listed");
    await Shot("06-inheritors-uk-dark", false);
    await Click("InheritOnly", null);
    // Row is looked up again after the edit is stored, not read from w, since the stored value is
    // only checked on the fresh row.
    await Wait(() => Row("item.weight", null, null).IsChanged, 3000, "weight edit stored");
    Check(Row("item.weight", null, null).Edit.Value == "3.0", "comma input stored as 3.0: " + Row("item.weight", null, null).Edit.Value);
    // Two edits expected here; any more means inheritors were changed too.
    Check(vm.S.Project.Edits.Count == 2, "only the opened record changed: " + vm.S.Project.Edits.Count.ToString());
  }
}
