using System;
using ZoneModStudio.App.Ui;

namespace ZoneModStudio.App.Vm
{
    /// <summary>
    /// One option of a row of radio choices: its id, its label, whether it is the checked one and
    /// what picking it does. The owner answers whether it is checked, so RaiseAll after a pick is
    /// enough to move the check.
    /// </summary>
    public sealed class ChoiceVm : Bindable
    {
        private readonly Func<string> label;
        private readonly Func<bool> isChecked;
        private readonly Action pick;

        public ChoiceVm(string id, Func<string> label, Func<bool> isChecked, Action pick)
        {
            Id = id;
            this.label = label;
            this.isChecked = isChecked;
            this.pick = pick;
        }

        public string Id { get; private set; }
        /// <summary>The automation id the choice's button carries.</summary>
        public string AutomationId { get { return "Choice_" + Id; } }
        public string Label { get { return label(); } }

        /// <summary>
        /// Bound two-way to a radio button: a button being unchecked sets false, which is ignored;
        /// checking picks the option unless it already is the checked one.
        /// </summary>
        public bool IsChecked
        {
            get { return isChecked(); }
            set { if (value && !isChecked()) pick(); Raise("IsChecked"); }
        }
    }
}
