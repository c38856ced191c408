using System;
using System.Collections.Generic;

namespace ZoneModStudio.Core.Records {
    // A trader's visits are graded ERank::Newbie/Experienced/Veteran/Master. "All four" is the
    // ordinary case, so the documents write `all` for it.
    public static class TradeRanks {
        public static readonly string[] All = { "Newbie", "Experienced", "Veteran", "Master" };

        // Canonical order, no duplicates; a null input means all ranks.
        public static List<string> Normalize(IEnumerable<string> ranks) {
            // Only names in All survive, in All's order and matched case-sensitively, so "newbie"
            // or an unknown rank is dropped. An empty list stays empty and does not mean all
            // ranks.
            HashSet<string> seen = new HashSet<string>(ranks ?? All, StringComparer.Ordinal);
            List<string> outValue = new List<string>();
            foreach (string r in All)
                if (seen.Contains(r)) outValue.Add(r);
            return outValue;
        }

        // The CSV text for a `ranks` list.
        public static string Value(IList<string> ranks) {
            List<string> parts = new List<string>();
            // ["Master","Newbie"] becomes "ERank::Newbie, ERank::Master"; null gives all four.
            foreach (string r in Normalize(ranks)) parts.Add("ERank::" + r);
            return string.Join(", ", parts.ToArray());
        }

        public static string Label(string rank, string lang) {
            return Core.Text.Strings.Get(lang, "own.rank." + rank.ToLowerInvariant());
        }

        public static string Line(IList<string> ranks, string lang) {
            List<string> kept = Normalize(ranks);
            // A full set prints as the single "all" label instead of four names.
            if (kept.Count == All.Length) return Core.Text.Strings.Get(lang, "own.trader.ranks.all");
            List<string> labels = new List<string>();
            foreach (string r in kept) labels.Add(Label(r, lang));
            return string.Join(", ", labels.ToArray());
        }
    }
}
