/*
 * Defines the selector for which rows a table shows (a kind plus an optional class) and the row
 * record that pairs a main record with its linked records by role.
 */
using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;

namespace ZoneModStudio.Core.Table {
    public sealed class RowSet {
        public string Kind = "weapon";
        public string Class;
        public bool Regular = true;
        /// <summary>
        /// A null Class prints as "all", for example "weapon/all".
        /// </summary>
        public string Id { get { return Kind + "/" + (Class ?? "all"); } }
        public RowSet Clone() { return new RowSet { Kind = Kind, Class = Class, Regular = Regular }; }

        /// <summary>
        /// An unknown kind gives null; "all", "-", empty or over 40 characters leave Class null.
        /// Regular is not parsed and stays true.
        /// </summary>
        public static RowSet Parse(string text) {
            if (String.IsNullOrEmpty(text)) return null;
            string[] p = text.Split('/');
            if (Array.IndexOf(RowSets.Kinds, p[0]) < 0) return null;
            RowSet r = new RowSet { Kind = p[0] };
            if (p.Length > 1 && p[1] != "all" && p[1] != "-" && p[1].Length > 0 && p[1].Length <= 40) r.Class = p[1];
            return r;
        }
    }

    public sealed class TableRow {
        public Record Main;
        public List<KeyValuePair<string, Record>> Linked;
        public string NameUk;
        public string NameEn;
        public int Order;
        /// <summary>
        /// Unlike ColumnPreset.Name, this has no fallback to the other language.
        /// </summary>
        public string Name(string lang) { return lang == "uk" ? NameUk : NameEn; }
    }
}
