/*
 * Backs a dialog that asks for a name. Name is edited as the user types, and OkCmd trims it, cuts
 * it to 80 characters, restores the dialog passed as back, and then hands the name to the ok
 * callback; CancelCmd only restores back.
 */
using System;
using System.Windows.Input;
using ZoneModStudio.App.Ui;

namespace ZoneModStudio.App.Vm
{
    // Dialog for the name of a new table.
    public sealed class TableNameVm : Bindable, IRelocalize, IFocusFirst
    {
        readonly MainVm main;
        readonly string titleKey, subKey;
        readonly Action<string> ok;
        readonly object back;
        string name;
        public TableNameVm(MainVm m, string titleKey, string subKey, string initial, string focusId, Action<string> ok, object back = null)
        {
            main = m; this.titleKey = titleKey; this.subKey = subKey; this.ok = ok; this.back = back;
            name = initial ?? ""; FocusId = focusId;
        }
        public string FocusId { get; private set; }
        public string Title => Loc.Get(titleKey);
        public string Sub   => Loc.Get(subKey);
        /// <summary>
        /// A null value is stored as "", and the requery lets OK's enabled state follow the text.
        /// </summary>
        public string Name { get => name; set { if (Set(ref name, value ?? "")) Cmd.Requery(); } }
        /// <summary>
        /// The dialog is set to back before ok runs, so a dialog that ok opens is not replaced.
        /// </summary>
        public ICommand OkCmd => new Cmd(() => { var n = (name ?? "").Trim(); if (n.Length == 0) return; main.Dialog = back; ok(n.Length > 80 ? n.Substring(0, 80) : n); },
                                         () => !string.IsNullOrWhiteSpace(name));
        public ICommand CancelCmd => new Cmd(() => main.Dialog = back);
        public void Relocalize() { RaiseAll(); }
    }
}
