/*
 * Fills the query cheat sheet with Count localized pairs of example and meaning, read by numbered
 * keys; Relocalize refills the list so a language change replaces every text.
 */
using ZoneModStudio.App.Ui;

namespace ZoneModStudio.App.Vm
{
    // query reference: examples and their meanings
    public sealed class CheatSheetVm : Bindable, IRelocalize, IFocusFirst
    {
        public const int Count = 13;
        private readonly MainVm main;
        public readonly System.Collections.ObjectModel.ObservableCollection<CheatLineVm> Lines =
            new System.Collections.ObjectModel.ObservableCollection<CheatLineVm>();

        public CheatSheetVm(MainVm m) { main = m; Fill(); }

        private void Fill()
        {
            // Cleared first so each refill replaces lines instead of adding to them.
            Lines.Clear();
            // Keys run from 1 to Count inclusive, so adding a line means raising Count and adding
            // both numbered keys.
            for (int i = 1; i <= Count; i++)
                Lines.Add(new CheatLineVm
                {
                    Example = Loc.Get("query.cheat.ex" + i),
                    Meaning = Loc.Get("query.cheat.m" + i),
                });
        }

        public System.Collections.ObjectModel.ObservableCollection<CheatLineVm> LineList
        { get { return Lines; } }

        public string FocusId { get { return "CheatClose"; } }

        public System.Windows.Input.ICommand CloseCmd
        { get { return new Cmd(delegate { main.Dialog = null; }, null); } }

        public void Relocalize() { Fill(); RaiseAll(); }
    }
}
