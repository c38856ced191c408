using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Index
{
    public sealed class QueryHit
    {
        public Record Record;
        /// <summary>
        /// Folded text, so it may differ from the record's raw text by case or normalization.
        /// </summary>
        public string Matched;                 // the word that matched, folded; for highlighting
        public double? SortValue;
        public int Order;
        /// <summary>
        /// Three parts around the match. SnippetLang names the language the text came from.
        /// </summary>
        public string[] Snippet;               // [before, matched, after]
        public string SnippetLang;
    }

    public sealed class QueryResult
    {
        public readonly List<QueryHit> Hits = new List<QueryHit>();
        /// <summary>
        /// Keyed by kind, with "all" for the overall total. Keys compare ordinally.
        /// </summary>
        public readonly Dictionary<string, int> Counts = new Dictionary<string, int>(StringComparer.Ordinal);
        public int Total;
        /// <summary>
        /// Set when more hits matched than Hits holds; Total carries the full count.
        /// </summary>
        public bool More;
        public double? Max, Min; public string MaxField;

        public bool NoMod;

        // The count for one kind; a null kind reads the "all" count.
        public int Count(string kind) { int n; return Counts.TryGetValue(kind ?? "all", out n) ? n : 0; }

        public readonly List<QueryHint> Hints = new List<QueryHint>();   // the query asked for something it refused
    }

    // Everything the query needs to know that no record carries.
    public sealed class QueryContext
    {
        public Project Project;
        /// <summary>
        /// Decides per edit entry whether it counts as experimental, for the experimental flag.
        /// </summary>
        public Func<EditEntry, bool> Experimental;
    }
}
