using ZoneModStudio.App.Ui;

namespace ZoneModStudio.App.Vm
{
    /// <summary>The busy overlay's text, looked up by key in the current language.</summary>
    public sealed class BusyVm : Bindable
    {
        private readonly string key;
        /// <summary>
        /// Keeps the key, not the text, so each read follows the current language.
        /// </summary>
        public BusyVm(string key) { this.key = key; }
        public string Text { get { return Loc.Get(key); } }
    }
}
