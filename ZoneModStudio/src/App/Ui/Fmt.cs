using System;
using System.Globalization;
using ZoneModStudio.Core.Present;

namespace ZoneModStudio.App.Ui
{
    /// <summary>
    /// Numbers, counts, sizes and times as the interface shows them, in the chosen language:
    /// the library's NumFmt, Plural and When with Loc's language filled in.
    /// </summary>
    public static class Fmt
    {
        static string Lang { get { return Loc.I.Lang; } }

        /// <summary>A number with the language's grouping and decimal separator.</summary>
        public static string Grouped(double v) { return NumFmt.Number(v, Lang); }
        public static string Number(double v) { return NumFmt.Number(v, Lang); }
        public static string Count(long n) { return NumFmt.Number(n, Lang, 0); }

        /// <summary>The word form for n alone, from a "one|few|many" (uk) or "one|many" (en) key.</summary>
        public static string Plural(long n, string formsKey) { return Core.Present.Plural.Pick(Lang, n, Loc.Get(formsKey)); }

        /// <summary>"3 changes": the count and its word, joined by a no-break space.</summary>
        public static string CountOf(long n, string formsKey) { return Count(n) + NumFmt.Nbsp + Plural(n, formsKey); }
        public static string Changes(long n) { return CountOf(n, "ui.forms.change"); }

        /// <summary>A stored value as the reader sees it: yes/no words, numbers in the language's form.</summary>
        public static string Raw(string raw, string kind) { return ValueText.Of(null, kind, raw, Lang, false); }

        /// <summary>"▲ 25 %" from a to b; null when they are the same.</summary>
        public static string Diff(double a, double b) { return Core.Present.Diff.Text(a, b, Lang); }

        public static string Bytes(long n)
        {
            bool uk = Lang == "uk";
            string[] units = uk ? new[] { "Б", "КБ", "МБ", "ГБ" } : new[] { "B", "KB", "MB", "GB" };
            double v = n; int i = 0;
            while (Math.Abs(v) >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
            return NumFmt.Number(v, Lang, i == 0 ? 0 : 1) + NumFmt.Nbsp + units[i];
        }

        /// <summary>A duration in seconds: one decimal under ten seconds.</summary>
        public static string Seconds(double s)
        {
            return NumFmt.Number(s, Lang, Math.Abs(s) < 10 ? 1 : 0) + NumFmt.Nbsp + (Lang == "uk" ? "с" : "s");
        }

        /// <summary>Today as the time alone, else a short date with the time (local times).</summary>
        public static string When(DateTime local) { return Core.Present.When.Text(local, DateTime.Now, Lang); }

        public static string Time(DateTime local) { return local.ToString("HH:mm", CultureInfo.InvariantCulture); }

        public static string ShortDate(DateTime local)
        {
            return local.ToString(Lang == "uk" ? "dd.MM.yyyy" : "d MMM yyyy", CultureInfo.InvariantCulture);
        }

        /// <summary>A stored UTC time ("2024-05-01T10:00:00Z") as local "dd.MM.yyyy HH:mm"; empty when unreadable.</summary>
        public static string LocalTime(string utc)
        {
            DateTime t;
            if (string.IsNullOrEmpty(utc) || !DateTime.TryParse(utc, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out t)) return "";
            return t.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
        }
    }
}
