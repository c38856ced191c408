/*
 * Maps each StatusKind to a stable text id, a shape name, a tone name and a localised word, and
 * turns ids back into kinds. Parse walks All and compares against Id, so these two must stay in
 * step.
 */
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Present
{
    // The shared vocabulary for states with domain semantics.
    public static class StatusKinds
    {
        /// <summary>
        /// Parse searches only these seven kinds, so a kind left out here can never be parsed back
        /// from its id.
        /// </summary>
        public static readonly StatusKind[] All = new[]
        {
            StatusKind.Yes, StatusKind.NotYet, StatusKind.Partial,
            StatusKind.No, StatusKind.Caution, StatusKind.Mine, StatusKind.NoData
        };

        public static string Id(StatusKind k)
        {
            switch (k)
            {
                case StatusKind.Yes: return "yes";
                case StatusKind.NotYet: return "notyet";
                case StatusKind.Partial: return "partial";
                case StatusKind.No: return "no";
                case StatusKind.Caution: return "caution";
                case StatusKind.Mine: return "mine";
                // Any kind without its own case, NoData included, gets "nodata".
                default: return "nodata";
            }
        }

        public static StatusKind Parse(string id)
        {
            // Matching ignores case, so "YES" parses as Yes, while a null or unknown id falls
            // through to NoData.
            foreach (var k in All) if (string.Equals(Id(k), id, System.StringComparison.OrdinalIgnoreCase)) return k;
            return StatusKind.NoData;
        }

        // A distinct shape per kind, so colour is never the sole differentiator.
        public static string Shape(StatusKind k)
        {
            switch (k)
            {
                case StatusKind.Yes: return "dot";
                case StatusKind.NotYet: return "ring";
                case StatusKind.Partial: return "half";
                case StatusKind.No: return "cross";
                case StatusKind.Caution: return "triangle";
                case StatusKind.Mine: return "diamond";
                default: return "dash";
            }
        }

        public static string Tone(StatusKind k)
        {
            switch (k)
            {
                // NotYet has no case here, so it shares "muted" with NoData and is told apart from
                // it only by shape.
                case StatusKind.Yes: return "good";
                case StatusKind.Partial: return "info";
                case StatusKind.No: return "bad";
                case StatusKind.Caution: return "caution";
                case StatusKind.Mine: return "gold";
                default: return "muted";
            }
        }

        // Localised word, looked up by its i18n key.
        public static string Key(StatusKind k) { return "status." + Id(k); }
        /// <summary>
        /// The lookup key is "status." plus the id, for example "status.notyet" for NotYet.
        /// </summary>
        public static string Word(StatusKind k, string lang)
        {
            return Strings.Get(lang, Key(k));
        }
    }
}
