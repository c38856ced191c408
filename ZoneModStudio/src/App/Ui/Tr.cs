namespace ZoneModStudio.App.Ui
{
    /// <summary>
    /// The interface texts for the views: {Binding [key], Source={x:Static ui:Tr.I}} shows the
    /// key's text and follows a language switch.
    /// </summary>
    public sealed class Tr : Bindable
    {
        public static readonly Tr I = new Tr();

        Tr() { Loc.I.Changed += () => Raise("Item[]"); }

        public string this[string key] { get { return Loc.Get(key); } }
    }
}
