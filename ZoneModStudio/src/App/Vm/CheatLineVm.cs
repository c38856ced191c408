using ZoneModStudio.App.Ui;

namespace ZoneModStudio.App.Vm
{
    /// <summary>One Admin Cheat Pack format line — the example and what it makes the game do.</summary>
    public sealed class CheatLineVm : Bindable
    {
        public string Example { get; set; }
        public string Meaning { get; set; }
        /// <summary>Splits at every `&#160;·&#160;` so each example line renders as a grid — the separators draw as nothing, alignment comes from the columns.</summary>
        public string[] Parts { get { return (Example ?? "").Split(new[] { " · " }, System.StringSplitOptions.RemoveEmptyEntries); } }
    }
}
