using System;
using System.Globalization;
using ZoneModStudio.Core.Diag;

namespace ZoneModStudio.Core.Records
{
    // A stash can be put where the stalker stands: a pasted X/Y readout is read in instead of typing
    // a pair of numbers. The readout uses screen X/Y (`screenSpace`): X matches the game axis, screen Y
    // is the game's Y with its sign turned.
    public static class StashPoint
    {
        public static bool TryParse(string text, out double sx, out double sy)
        {
            sx = 0;
            sy = 0;
            string t = (text ?? "").Trim();
            if (t.Length == 0)
            {
                return false;
            }
            // The separator decides the number format, so a form like "1 234, 5" is read consistently: a
            // decimal comma only has meaning when ';' or tab shows the fields are not comma-separated.
            bool decimalComma;
            string[] parts;
            // Checked in this order: ";" first, then tab, then comma, and only then runs of
            // spaces. "1 234, 5" splits on the comma, and each side then drops its spaces.
            if (t.IndexOf(';') >= 0)
            {
                parts = t.Split(';');
                decimalComma = true;
            }
            else if (t.IndexOf('\t') >= 0)
            {
                parts = t.Split('\t');
                decimalComma = true;
            }
            else if (t.IndexOf(',') >= 0)
            {
                parts = t.Split(',');
                decimalComma = false;
            }
            else
            {
                // Runs of spaces count as one separator: "100   -200" gives two fields.
                parts = t.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                decimalComma = false;
            }
            if (parts.Length != 2)
            {
                return false;
            }
            return Number(parts[0], decimalComma, out sx) && Number(parts[1], decimalComma, out sy);
        }

        static bool Number(string s, bool decimalComma, out double v)
        {
            // A Unicode minus becomes "-", and plain or no-break spaces are dropped as digit
            // grouping.
            string clean = s.Trim().Replace('−', '-').Replace("\u00A0", "").Replace(" ", "");
            if (decimalComma)
            {
                // With a decimal comma, a field holding both "," and "." is ambiguous and refused.
                if (clean.IndexOf(',') >= 0 && clean.IndexOf('.') >= 0)
                {
                    v = 0;
                    return false;
                }
                clean = clean.Replace(',', '.');
            }
            else if (clean.IndexOf(',') >= 0)
            {
                v = 0;
                return false;
            }
            v = 0;
            // No exponent, grouping or trailing sign is accepted, and the value must stay under
            // 10,000,000 in size.
            return clean.Length != 0 && double.TryParse(clean, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out v)
                && !double.IsNaN(v) && !double.IsInfinity(v) && Math.Abs(v) < 10000000;
        }

        // The readout's screenSpace axes -> the game's: X is the same, Y has its sign turned.
        public static void ToWorld(double sx, double sy, out double x, out double y)
        {
            x = sx;
            y = -sy;
        }

        // The answer a stalker wants to copy back out: the world point in their own readout's axes.
        public static string Show(double x, double y)
        {
            // The -y == 0 test shows a Y of 0 as 0 rather than negative zero.
            return StashRecord.Canon(x) + ", " + StashRecord.Canon(-y == 0 ? 0 : -y);
        }
    }
}
