using System.Collections.Generic;
using System.Globalization;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Records
{
    /// <summary>One value an own record writes, read from its raw entry.</summary>
    public sealed class OwnFieldValue
    {
        public readonly JObject Raw;

        public OwnFieldValue(JObject raw)
        {
            Raw = raw;
        }

        /// <summary>The part of the record the field writes: <c>item</c>, <c>effect:n</c>, or <c>explosion</c>.</summary>
        public string Rec
        {
            get
            {
                return Raw.Str("rec");
            }
        }

        /// <summary>The path inside the part record, one group name or <c>[n]</c> an element.</summary>
        public List<string> Path
        {
            get
            {
                var p = new List<string>();
                // A missing path gives an empty list, and a segment that is not a string becomes
                // an empty name.
                foreach (object seg in Raw.Arr("path") ?? new List<object>()) p.Add(seg as string ?? "");
                return p;
            }
        }

        /// <summary>The path, <c>/</c> between names.</summary>
        public string PathText
        {
            get
            {
                return string.Join("/", Path.ToArray());
            }
        }

        public string Kind
        {
            get
            {
                return Raw.Str("kind");
            }
        }

        /// <summary>The author's value.</summary>
        public string Value
        {
            get
            {
                return Raw.Str("value");
            }
        }

        /// <summary>The base's value at design time.</summary>
        public string Vanilla
        {
            get
            {
                return Raw.Str("vanilla");
            }
        }

        /// <summary>The field's ID, null when it has none.</summary>
        public string FieldId
        {
            get
            {
                return Raw.Str("fieldId");
            }
        }

        /// <summary>The number the game reads, decoded from <see cref="Value"/>.</summary>
        public double Number
        {
            get
            {
                // For a bool, only the exact, case-sensitive "true" is 1; every other value is 0.
                if (Kind == "bool") return Value == "true" ? 1 : 0;
                // Parsed with the invariant culture, so "1.5" reads the same under any system
                // locale. A null value throws ArgumentNullException, a malformed one
                // FormatException.
                return double.Parse(Value, NumberStyles.Float, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>The value as the game spells it.</summary>
        public string Rendered
        {
            get
            {
                // Recomputed on every read.
                return ValueLexer.Render(Kind, Number);
            }
        }

        public string Key
        {
            get
            {
                // Example: "effect:0" with path "A/[1]" gives "effect:0|A/[1]".
                return Rec + "|" + PathText;
            }
        }
    }
}
