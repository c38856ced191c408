using System;
using System.Globalization;
using ZoneModStudio.Core.Diag;

namespace ZoneModStudio.Core.Import3d
{
    /// <summary>
    /// The refusals of the model readers. Each carries its reason as Args: a "wmodel.why.*" key
    /// and its detail, which ModelText.Reason turns into text ("value|limit" for the size limits).
    /// E55 a file that cannot be read, E56 something the reader does not take, E61 over a limit.
    /// </summary>
    public static class SceneLimits
    {
        /// <summary>Coordinates beyond this many units are taken as a damaged number.</summary>
        public const double MaxCoord = 1e9;

        static ZmsException Make(string code, string key, string detail)
        {
            return new ZmsException(code, key + (string.IsNullOrEmpty(detail) ? "" : ": " + detail), null)
            {
                Args = new[] { key, detail ?? "" }
            };
        }

        public static ZmsException Unreadable(string key, string detail) { return Make("E55", key, detail); }

        public static ZmsException Unsupported(string key, string detail) { return Make("E56", key, detail); }

        public static ZmsException TooBig(string key, long value, long limit)
        {
            return Make("E61", key, value.ToString(CultureInfo.InvariantCulture) + "|" + limit.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>More data than the reader takes in, named by what it was.</summary>
        public static ZmsException TooBigData(string what) { return Make("E61", "wmodel.why.bigdata", what); }

        public static ZmsException BadNumber(string what) { return Make("E55", "wmodel.why.cut", what); }

        /// <summary>The value itself, or BadNumber when it is NaN or infinite.</summary>
        public static double Finite(double v, string what)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) throw BadNumber(what);
            return v;
        }

        /// <summary>A finite coordinate within MaxCoord, else BadNumber.</summary>
        public static double Coord(double v, string what)
        {
            if (Math.Abs(Finite(v, what)) > MaxCoord) throw BadNumber(what);
            return v;
        }
    }
}
