namespace ZoneModStudio.App.Vm;

using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Ui;

/// <summary>One entry of a drop-down menu: a labelled action — or a separator — with its own glyph.</summary>
public sealed class MenuEntryVm : Bindable
{
    public System.Action Run;
    public System.Func<bool> Can;

    public string Header { get; set; }

    public string Id { get; set; }

    public bool IsSeparator { get; set; }

    public bool Chosen { get; set; }

    public bool Danger { get; set; }

    /// <summary>A shortcut shown beside the entry.</summary>
    public string Gesture { get; set; }

    /// <summary>A resource key of a resolution-independent icon for the <b>entry itself</b>.
    /// <c>null</c> for every ordinary entry.</summary>
    public string GlyphKey { get; set; }

    /// <summary>The chosen-check for a chosen entry, otherwise the entry's own icon from
    /// <see cref="GlyphKey"/> — a resource key rather than a baked bitmap.</summary>
    public Geometry Glyph
    {
        get
        {
            // With no running Application there is nothing to look resources up in, so there is no
            // glyph.
            if (Application.Current == null) return null;
            // Chosen outranks GlyphKey: a chosen entry always shows the check, never its own icon.
            if (Chosen) return Application.Current.TryFindResource("I.Check") as Geometry;
            return GlyphKey == null ? null : Application.Current.TryFindResource(GlyphKey) as Geometry;
        }
    }

    public bool Enabled { get; set; } = true;

    /// <summary>
    /// A separator never runs. When Can is set, it decides alone and Enabled is ignored.
    /// </summary>
    public ICommand RunCmd => new Cmd(() => Run?.Invoke(), () => !IsSeparator && (Can != null ? Can() : Enabled));
}
