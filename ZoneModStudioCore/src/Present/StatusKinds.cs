/*
 * Maps each StatusKind to a lower-case id, a shape name, a tone name and a localized word looked
 * up under "status." plus the id. Parse goes back from an id to its kind by trying each entry of
 * All in turn.
 */
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Present
{
    // One authored word for one state. Colour repeats the shape, so the reader can tell the
    // states apart without the hue.
    public static class StatusKinds
    {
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
                // Any value outside the six named cases, NoData included, gives "nodata".
                default: return "nodata";
            }
        }

        /// <summary>
        /// Matching ignores case, so "Partial" gives StatusKind.Partial; an unknown or null id
        /// gives NoData.
        /// </summary>
        public static StatusKind Parse(string id)
        {
            foreach (var k in All)
                if (System.StringComparer.OrdinalIgnoreCase.Equals(Id(k), id))
                    return k;
            return StatusKind.NoData;
        }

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

        // not-yet and no-data share the muted tone
        public static string Tone(StatusKind k)
        {
            switch (k)
            {
                case StatusKind.Yes: return "good";
                case StatusKind.Partial: return "info";
                case StatusKind.No: return "bad";
                case StatusKind.Caution: return "caution";
                case StatusKind.Mine: return "gold";
                default: return "muted";
            }
        }

        /// <summary>
        /// Partial gives "status.partial".
        /// </summary>
        public static string Key(StatusKind k) { return "status." + Id(k); }
        public static string Word(StatusKind k, string lang) { return Strings.Get(lang, Key(k)); }

        public static readonly StatusKind[] All = { StatusKind.Yes, StatusKind.NotYet, StatusKind.Partial,
                                                    StatusKind.No, StatusKind.Caution, StatusKind.Mine, StatusKind.NoData };
    }
}
