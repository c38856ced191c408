/*
 * Holds one parsed search filter: a field, an operator that defaults to "eq", its values and
 * flags, with Numeric telling whether those values can be compared as numbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZoneModStudio.Core.Index
{
    public sealed class QueryFilter
    {
        public string Field;
        public string Op = "eq";
        public readonly List<string> Values = new List<string>();
        public string Raw;
        public string Key;
        public string Unit;
        public bool Neg;   // the ! prefix: records that do NOT match
        public string Source; // where the filter came from

        public bool Numeric
        {
            get
            {
                // A set Key or a "contains" op is never numeric; otherwise every value must parse
                // as an invariant-culture float, and an empty value list also counts as not
                // numeric.
                if (Key != null || Op == "contains") return false;
                foreach (string v in Values)
                {
                    double d;
                    if (!double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return false;
                }
                return Values.Count > 0;
            }
        }
    }
}
