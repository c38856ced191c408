namespace ZoneModStudio.App.Vm;

using Core.Text;
using Ui;

/// <summary>The welcome step: pick a language, then read what the studio is before going on.</summary>
public sealed class WelcomeVm : Bindable, IRelocalize
{
    private readonly MainVm main;
    private bool picked;

    public WelcomeVm(MainVm m) { main = m; }

    // Until the user chooses a language, the page is bilingual.
    public bool IsUk { get => Loc.I.Lang == "uk"; set { if (value) { picked = true; main.SetLanguage("uk"); RaiseAll(); } } }
    /// <summary>
    /// A false from the radio button is ignored. Either choice sets picked, which turns Bilingual
    /// off for good on this page.
    /// </summary>
    public bool IsEn { get => Loc.I.Lang == "en"; set { if (value) { picked = true; main.SetLanguage("en"); RaiseAll(); } } }

    /// <summary>
    /// Stays on until a language is picked, even if the machine's language is already the right
    /// one.
    /// </summary>
    public bool Bilingual => !picked;

    /// <summary>
    /// "0.3.1-beta" becomes "0.3.1 BETA".
    /// </summary>
    public string Version => "0.3.1-beta".Replace("-", " ").ToUpperInvariant();

    // Until the user chooses, the page, too, is shown in the other language — including its headline, so
    // a reader of either tongue sees their own at the top of the window, not the one the machine picked.
    public string OtherHeadline => Strings.Get(Loc.I.Lang == "uk" ? "en" : "uk", "ui.welcome.headline");
    /// <summary>
    /// "Other" means English when the interface is Ukrainian, otherwise Ukrainian.
    /// </summary>
    public string OtherLanguageLabel => Strings.Get(Loc.I.Lang == "uk" ? "en" : "uk", "ui.lang");
    public string OtherStrap => Strings.Get(Loc.I.Lang == "uk" ? "en" : "uk", "ui.welcome.strap");

    /// <summary>The heading above the theme choice, in the page's <b>other</b> tongue.</summary>
    public string OtherThemeLabel => Strings.Get(Loc.I.Lang == "uk" ? "en" : "uk", "ui.welcome.theme");

    /// <summary>The colour scheme, chosen here rather than only in the settings.</summary>
    public bool IsDark { get => main.S.Theme == "dark"; set { if (value) { main.SetTheme("dark"); RaiseAll(); } } }
    /// <summary>
    /// As with the language, only true acts. RaiseAll refreshes the other two theme flags.
    /// </summary>
    public bool IsLight { get => main.S.Theme == "light"; set { if (value) { main.SetTheme("light"); RaiseAll(); } } }
    public bool IsSystem { get => main.S.Theme == "system"; set { if (value) { main.SetTheme("system"); RaiseAll(); } } }

    public System.Windows.Input.ICommand StartCmd => new Cmd(() => main.GoFindGame(false));

    public new void Relocalize() { RaiseAll(); }
}
