/*
 * Turns text the user typed into a double and converts values between how they are stored and how
 * the editor shows them. TryParse trims the text and handles bool words first. Otherwise it drops
 * space separators, strips "%" only for percent kinds, and settles comma and dot grouping by
 * language before parsing with the invariant culture. Failures come back as error codes, not
 * exceptions. FromDisplay and ToDisplay apply the rpm conversion, 60 divided by the value, in
 * opposite directions and pass other converters through unchanged.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Edit
{
    /// <summary>Reads a number typed by the user, following the UI language's conventions.</summary>
    public static class NumberInput
    {
        public const string WholeNumber = "E06.int";
        public const string Ambiguous = "E06.ambiguous";

        /// <summary>
        /// English grouping: "1,234.5" matches and loses its commas, while "12,34" does not match
        /// and later reads as 12.34.
        /// </summary>
        private static readonly Regex EnThousands = new Regex("^[+-]?[1-9][0-9]{0,2}(,[0-9]{3})+(\\.[0-9]+)?$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Dot-only grouping such as "1.234" could mean a thousand or a decimal outside English, so
        /// it is refused as ambiguous.
        /// </summary>
        private static readonly Regex DotThousands = new Regex("^[+-]?[1-9][0-9]{0,2}(\\.[0-9]{3})+$", RegexOptions.CultureInvariant);

        public static bool TryParse(string text, string kind, out double value, out string error)
        {
            return TryParse(text, kind, Strings.Lang, out value, out error);
        }

        public static bool TryParse(string text, string kind, string lang, out double value, out string error)
        {
            value = 0;
            error = null;
            if (text == null)
            {
                error = "E06";
                return false;
            }
            string s = text.Trim();
            if (kind == "bool")
            {
                // Bool words are compared in lowercase; anything not listed fails with E06.
                string low = s.ToLowerInvariant();
                if (low == "true" || low == "так" || low == "yes" || low == "1")
                {
                    value = 1;
                    return true;
                }
                if (low == "false" || low == "ні" || low == "no" || low == "0")
                {
                    value = 0;
                    return true;
                }
                error = "E06";
                return false;
            }

            // Spaces of any width are digit group separators; drop them.
            var sb = new StringBuilder();
            foreach (char ch in s)
            {
                // Regular, no-break, narrow no-break and thin spaces are all dropped.
                if (ch == ' ' || ch == '\u00A0' || ch == '\u202F' || ch == '\u2009')
                {
                    continue;
                }
                sb.Append(ch);
            }
            s = sb.ToString();

            if (s.EndsWith("%", StringComparison.Ordinal))
            {
                if (kind != "percent")
                {
                    error = "E06";
                    return false;
                }
                s = s.Substring(0, s.Length - 1);
            }
            // For "en", "1,234,567" becomes "1234567" before the checks below.
            if (lang == "en" && EnThousands.IsMatch(s))
            {
                s = s.Replace(",", "");
            }
            else if (lang != "en" && DotThousands.IsMatch(s))
            {
                error = Ambiguous;
                return false;
            }
            // Text with both a comma and a dot left, such as "1.234,5", is refused.
            if (s.IndexOf(',') >= 0 && s.IndexOf('.') >= 0)
            {
                error = "E06";
                return false;
            }
            // More than one comma, as in "1,2,3", is refused.
            if (s.IndexOf(',') != s.LastIndexOf(','))
            {
                error = "E06";
                return false;
            }
            // A single remaining comma is the decimal separator, so "3,5" reads as 3.5.
            s = s.Replace(',', '.');
            // Text left empty, for example a lone "%", fails, as do exponent and hex letters.
            if (s.Length == 0 || s.IndexOfAny(new[] { 'e', 'E', 'x', 'X' }) >= 0)
            {
                error = "E06";
                return false;
            }
            if (!double.TryParse(s, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value)
                || double.IsNaN(value) || double.IsInfinity(value))
            {
                error = "E06";
                return false;
            }
            // For int kinds, 2.5 fails with WholeNumber while 2.0 passes.
            if (kind == "int" && value != Math.Floor(value))
            {
                error = WholeNumber;
                return false;
            }
            return true;
        }

        /// <summary>Turn a value shown in the editor back into the stored one.</summary>
        public static double FromDisplay(string converter, double shown)
        {
            if (converter == "rpm")
            {
                if (shown <= 0)
                {
                    throw new ZmsException("E06", "rpm must be positive");
                }
                // Shown 120 rpm is stored as 60/120 = 0.5, rounded to six places.
                return Math.Round(60.0 / shown, 6, MidpointRounding.AwayFromZero);
            }
            return shown;
        }

        /// <summary>Turn a stored value into the one shown in the editor.</summary>
        public static double ToDisplay(string converter, double stored)
        {
            if (converter == "rpm")
            {
                // Stored 0.5 shows as 120, rounded to two places; a stored 0 shows 0 instead of
                // dividing by zero.
                return stored != 0 ? Math.Round(60.0 / stored, 2, MidpointRounding.AwayFromZero) : 0;
            }
            return stored;
        }
    }
}
