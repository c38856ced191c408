/*
 * Picks a plural word form for a count, using the three Ukrainian forms one, few and many or the
 * two English forms.
 */
using System;

namespace ZoneModStudio.Core.Present
{
    public static class Plural
    {
        public static string Uk(long n, string one, string few, string many)
        {
            long abs = Math.Abs(n);
            long hundreds = abs % 100;
            long tens = abs % 10;
            // Counts ending in 11 to 14 take many before the last digit is checked, so 12 and 111
            // give many while 21 gives one and 22 gives few.
            if (hundreds >= 11 && hundreds <= 14) return many;
            if (tens == 1) return one;
            if (tens >= 2 && tens <= 4) return few;
            return many;
        }

        public static string En(long n, string one, string many) => Math.Abs(n) == 1 ? one : many;

        // forms are separated by '|': "one|few|many" for uk, "one|many" otherwise
        public static string Pick(string lang, long n, string forms)
        {
            string[] parts = (forms ?? "").Split('|');
            // With fewer forms than the language needs, the first form is used for every count.
            if (lang == "uk") return parts.Length < 3 ? parts[0] : Uk(n, parts[0], parts[1], parts[2]);
            return parts.Length < 2 ? parts[0] : En(n, parts[0], parts[1]);
        }
    }
}
