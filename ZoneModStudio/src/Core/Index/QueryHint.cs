using System;

namespace ZoneModStudio.Core.Index
{
    // A query the search could not answer, as a code with its arguments.
    public sealed class QueryHint
    {
        public string Code;
        /// <summary>
        /// Starts as an empty array, not null, for a hint without arguments.
        /// </summary>
        public string[] Args = new string[0];
        public string Source; // the query text the hint belongs to
    }

    // A chip shown for a query, optionally marked as a caution.
    public sealed class QueryChip
    {
        public string Text;
        public bool Caution;
        public string Source; // the query text the chip belongs to
    }
}
