namespace ZoneModStudio.App.Vm;

using Ui;
using Ui = ZoneModStudio.App.Ui;   // Ui.Loc and Ui.Native name the namespace, not the class Ui.Ui

/// <summary>One option in a tiny segmented button: its identifier and how to read its label now.</summary>
public sealed class TableOptionVm : Bindable
{
    /// <summary>
    /// Kept as a delegate so Label re-reads it on every access, and a language change needs no new
    /// option.
    /// </summary>
    private readonly System.Func<string> label;

    public TableOptionVm(string id, System.Func<string> label) { Id = id; this.label = label; }

    public string Id { get; }

    public string Label => label();

    public override string ToString() => Label;
}

/// <summary>One active filter as a removable chip above the table.</summary>
public sealed class ConditionChipVm : Bindable
{
    public ZoneModStudio.Core.Table.Condition C;
    public TableVm Owner;

    public string Text
    {
        get
        {
            // Named for the user — in the interface language, via column identities.
            var col = Owner.ColumnByKey(C.Key);
            // A key with no matching column in the owner is shown raw, formatted.
            var name = col == null ? C.Key.Format() : col.Label(Ui.Loc.I.Lang);
            // "empty" carries no value, so only the name and a localized word are shown.
            return C.Op == "empty"
                ? name + ": " + Ui.Loc.Get("flt.empty")
                : name + " " + ZoneModStudio.Core.Table.Condition.Sign(C.Op) + " "
                    + ZoneModStudio.Core.Present.NumFmt.Number(C.Value, Ui.Loc.I.Lang, 6);
        }
    }

    public string RemoveName => Ui.Loc.F("flt.remove", Text);

    /// <summary>
    /// A new command on every read; it always removes the chip's current condition.
    /// </summary>
    public System.Windows.Input.ICommand RemoveCmd => new Cmd(() => Owner.RemoveCondition(C));
}
