using System.Collections.Generic;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Check;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;

namespace ZoneModStudio.App.Vm
{
    /// <summary>An edit named the way a person reads it, in the UI language.</summary>
    public static class EditNames
    {
        /// <summary>The field's catalogue label; the raw path when the catalogue does not know it.</summary>
        public static string FieldLabel(string fieldId, IList<string> path)
        {
            FieldDef d = fieldId == null ? null : FieldCatalog.Get(fieldId);
            string label = d == null ? null : d.Label(Loc.I.Lang);
            return label ?? string.Join("/", new List<string>(path).ToArray());
        }

        /// <summary>A built edit: the record's name, then the field's.</summary>
        public static string Line(GameIndex gi, BuildEditLite e)
        {
            string bin = e.Bin ?? "";
            string group = bin.EndsWith(".cfg.bin") ? bin.Substring(0, bin.Length - ".cfg.bin".Length) : bin;
            Record r = gi == null ? null : gi.Get(Packs.LayerOf(e.Pack), group, e.Root);
            return (r != null ? Labels.Display(r) : e.Root) + " · " + FieldLabel(e.FieldId, e.Path);
        }
    }
}
