using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZoneModStudio.Core.Index
{
    public sealed class QueryFilter
    {
        public string Field;     // what was typed: damage / пошкодження / pierce / Proto.DamagePiercing / SID ...
        public string Raw;       // its source text
        public string Key;
        public string Unit;
        public string Op = "eq"; // eq gt lt ge le contains
        public readonly List<string> Values = new List<string>(); // OR alternatives
        public bool Neg;
        public string Source;    // the typed fragment, kept for a label in the chips
        /// <summary>
        /// A filter is numeric only when it has no Key, is not "contains", and has at least one
        /// value, each parsing as an invariant-culture number; no values yields false.
        /// </summary>
        public bool Numeric { get { if (Key != null || Op == "contains") return false; foreach (string v in Values) { double ignored; if (!double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out ignored)) return false; } return Values.Count > 0; } }
    }
    public sealed class QueryHint { public string Code, Source; public string[] Args = new string[0]; }
    public sealed class QueryChip { public string Text; public bool Caution; public string Source; }
}
