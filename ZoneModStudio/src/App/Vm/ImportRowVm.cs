using System.Collections.Generic;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Vm;

/// <summary>
/// One imported change, ready for the import screen to show: a person's
/// word for the record, the field, what's changing, and a caption with the
/// plain reason a change is or isn't usable.
/// </summary>
public sealed class ImportRowVm : Bindable
{
    public string Name { get; set; }
    public string Field { get; set; }
    public string Value { get; set; }
    /// <summary>The CAPTION — the plain reason a change is or isn't usable,
    /// or "" when it is.</summary>
    public string Note { get; set; }
    /// <summary>Drives the marker's colour and glyph.</summary>
    public string Tone { get; set; }
    /// <summary>Under "Details" only.</summary>
    public string Tech { get; set; }
    /// <summary>How many parts of the same record this row stands for.</summary>
    public int Count { get; set; }

    public bool HasNote => !string.IsNullOrEmpty(Note);
    public bool HasValue => !string.IsNullOrEmpty(Value);
    public bool HasTech => !string.IsNullOrEmpty(Tech);
    /// <summary>
    /// A row standing for one part shows no count.
    /// </summary>
    public bool HasCount => Count > 1;
    public string CountText => "(" + Fmt.Count(Count) + ")";
    public bool IsGood => Tone == "good";
    public bool IsOff => Tone == "off";
    /// <summary>One line that holds WHAT the row is, WHAT in the record, the
    /// value and its CAPTION.</summary>
    public string Automation =>
        Name + (Field != null ? ", " + Field : "")
              + (HasValue ? ": " + Value : "")
              + (HasNote ? ", " + Note : "");

    public static string ValueOf(ReceivedChange c)
    {
        // The game value is not included, so the text here is the new value alone.
        var e = new JObject { ["pack"] = c.Pack, ["bin"] = c.Bin, ["root"] = c.Root, ["path"] = new List<object>((c.FinalPath ?? c.Path).ToArray()), ["kind"] = c.Kind, ["value"] = c.Value, ["fieldId"] = c.FieldId };
        return new EditLineVm { E = new EditEntry(e) }.NewText;
    }

    public static ImportRowVm Of(MainVm m, ReceivedChange c, string tone, string note)
    {
        var ee = new EditEntry(new JObject { ["pack"] = c.Pack, ["bin"] = c.Bin, ["root"] = c.Root, ["path"] = new List<object>((c.FinalPath ?? c.Path).ToArray()), ["kind"] = c.Kind, ["value"] = c.Value, ["vanilla"] = c.Vanilla, ["fieldId"] = c.FieldId });
        var idx = m.S.Index;
        // With no index, or no record on the change, there is no owner to look up and the name
        // falls back below.
        Record own = idx == null ? null : (c.Record != null ? ProjectPanelVm.OwnerOf(idx, c.Record) : null);
        var L = new EditLineVm { E = ee, Technical = m.Technical };
        // Prefers the owning record's label, then the change's own record, and finally the root
        // text.
        string name = own != null ? Labels.Display(own) : (c.Record != null ? Labels.Display(c.Record) : c.Root);
        // A change against the game's own value reads as the change; one that
        // is already in the game reads as the value alone; anything else as
        // where it ends up.
        string valText = (c.Vanilla != null && c.State != "as-in-game")
            ? L.Change
            : (c.State == "as-in-game" ? L.NewText : "→ " + L.NewText);
        return new ImportRowVm { Name = name,
            Field = L.FieldLabel, Value = valText, Note = note, Tone = tone,
            Tech = m.Technical ? (c.File != null ? c.File + (c.Line > 0 ? ":" + c.Line : "") + " · " : "") + c.Root + "/" + c.PathText : null };
    }
}
