using System;
using System.Globalization;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Present
{
    // A date and time as the studio prints it: today as the time alone, else a short date,
    // with the year when it is not this year. The clock is always 'HH:mm' in the invariant
    // culture; the surrounding text comes from the language's strings.
    public static class When
    {
        public static string Text(DateTime local, DateTime nowLocal, string lang)
        {
            string time = local.ToString("HH:mm", CultureInfo.InvariantCulture);
            // Only the calendar day is compared, so 23:59 yesterday is printed as a date.
            if (local.Date == nowLocal.Date)
                return string.Format(CultureInfo.InvariantCulture, Strings.Get(lang, "ui.when.today"), time);
            // Ukrainian reads 'dd.MM', English 'd MMM'.
            string date = lang == "uk" ? local.ToString("dd.MM", CultureInfo.InvariantCulture)
                                       : local.ToString("d MMM", CultureInfo.InvariantCulture);
            // A year change replaces the short date, so 3 Jan 2023 viewed in 2024 reads "3 Jan
            // 2023".
            if (local.Year != nowLocal.Year)
                date = lang == "uk" ? local.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)
                                    : local.ToString("d MMM yyyy", CultureInfo.InvariantCulture);
            return string.Format(CultureInfo.InvariantCulture, Strings.Get(lang, "ui.when.date"), date, time);
        }
    }
}
