/*
 * Describes one table column: a key naming its source and field path, a kind, an optional field
 * definition, labels and units in two languages, a width and edit flags. Header strings are built
 * from these parts, and nested leaf columns take their header from the last two path segments.
 * Twin and GameTwin clone a column into a read-only copy keyed to another source and relabelled
 * with localized format strings. Editability follows from the key being mine, the kind not being
 * calc and ReadOnly being unset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Table {

    public sealed class TableColumn {
        public const int MinWidth = 40, MaxWidth = 600;

        public ColumnKey Key;
        public string Kind;
        public FieldDef Def;
        /// <summary>
        /// Any language other than "uk", null included, gets the English label.
        /// </summary>
        public string Label(string lang) { return lang == "uk" ? LabelUk : LabelEn; }
        public string HeaderText(string lang) {
            // Leaf headers need at least two segments; for a path a, b, c the label is built from
            // b and c.
            if (Kind != "leaf" || !Key.IsNested || Key.Path.Count < 2) return Label(lang);
            string leaf = LeafPaths.Label(Key.Path.GetRange(Key.Path.Count - 2, 2), lang);
            if (IsGame) return string.Format(CultureInfo.InvariantCulture, Strings.Get(lang, "tbl.col.game"), leaf);
            // A studio key picks the studio format and any other source the mod format; both
            // receive the leaf label and SourceTitle.
            if (IsSource) return string.Format(CultureInfo.InvariantCulture,
                Strings.Get(lang, Key.Source == "studio" ? "tbl.col.studio" : "tbl.col.mod"), leaf, SourceTitle);
            return leaf;
        }
        public string Role;
        public string LeafName;
        public string LabelUk;
        public string LabelEn;
        public string UnitUk;
        public string UnitEn;
        public string Unit(string lang) { return lang == "uk" ? UnitUk : UnitEn; }
        public string Converter { get { return Def == null ? null : Def.Converter; } }
        public string Header(string lang) {
            // With label "Damage" and unit "hp" this gives "Damage, hp [key]"; an empty unit drops
            // the comma part.
            string u = Unit(lang); return Label(lang) + (string.IsNullOrEmpty(u) ? "" : ", " + u) + " [" + Key.Format() + "]";
        }
        public bool IsCalc { get { return Kind == "calc"; } }
        public bool IsGame { get { return Key.Source == "game"; } }
        public bool IsSource { get { return Key.Source == "mod" || Key.Source == "studio"; } }
        public TableColumn Twin(string source, string arg, string title) {
            // The clone is shallow, so Def and other references stay shared with the original
            // while Key is replaced.
            var c = (TableColumn)MemberwiseClone();
            c.Key = Key.WithSource(source, arg);
            c.ReadOnly = true;
            c.SourceTitle = title;
            // A width of 96 becomes 128; a width of 200 stays 200.
            c.Width = Math.Max(Width, 128);
            string sk = source == "game" ? "tbl.col.game" : source == "studio" ? "tbl.col.studio" : "tbl.col.mod";
            c.LabelUk = string.Format(CultureInfo.InvariantCulture, Strings.Get("uk", sk), LabelUk, title);
            c.LabelEn = string.Format(CultureInfo.InvariantCulture, Strings.Get("en", sk), LabelEn, title);
            return c;
        }
        public string ValueKind;
        public bool ReadOnly;
        public bool Experimental;
        public int RowsWith;
        public string CalcId;
        public string SourceTitle;
        public int Width = 96;

        public bool IsMineValue { get { return Key.IsMine && !IsCalc; } }
        public bool Editable { get { return Key.IsMine && !IsCalc && !ReadOnly; } }
        public bool Nested { get { return Kind == "leaf" && Key.IsNested; } }
        public bool Positional { get { return Kind == "leaf" && LeafPaths.IsPositional(Key); } }
        public List<KeySegment> Path { get { return Key.Path; } }

        public TableColumn GameTwin() {
            var c = (TableColumn)MemberwiseClone();
            // Unlike Twin, this passes a null argument, keeps the width and sets no SourceTitle,
            // so the format gets only the label.
            c.Key = Key.WithSource("game", null);
            c.ReadOnly = true;
            string label = Strings.Get("uk", "tbl.col.game");
            string en = Strings.Get("en", "tbl.col.game");
            c.LabelUk = string.Format(CultureInfo.InvariantCulture, label, LabelUk);
            c.LabelEn = string.Format(CultureInfo.InvariantCulture, en, LabelEn);
            return c;
        }
    }
}
