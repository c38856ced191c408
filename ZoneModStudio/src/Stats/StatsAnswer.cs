using System;
using System.Globalization;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Stats
{
    /// <summary>
    /// The server's answer to one /v1/day.
    /// </summary>
    /// <remarks>
    /// Read the <see cref="Kind"/>, not <see cref="Status"/> -- every 200 is Ok, and two
    /// different "ok": false answers (a bad field, a bad body) only mean anything because of
    /// their 400.
    /// </remarks>
    public sealed class StatsAnswer
    {
        /// <summary>The HTTP status, or 0 when no answer arrived at all.</summary>
        public int Status;

        public StatsKind Kind;

        /// <summary>The server's own error code, or null.</summary>
        public string Error;

        /// <summary>"next" -- the day to try next time, already clamped 0..2 147 483 647.</summary>
        public int? Next;

        /// <summary>"pv" -- the protocol version the server understands, or null when absent.</summary>
        public int? Pv;

        /// <summary>
        /// The answer's own "ev" -- the escape value the server itself calls current, or
        /// null when absent.
        /// </summary>
        public bool? Ev;

        /// <summary>The Retry-After header in seconds, or 0.</summary>
        public int RetryAfter;

        /// <summary>The server's own "deleted" counts, or 0.</summary>
        public int DeletedInstalls, DeletedDays;

        /// <summary>What failed, for Offline and Stop.</summary>
        public string Why;

        /// <summary>"ok" | "rate" | "paused" | ..., for the debug line.</summary>
        public string KindName { get { return Kind.ToString().ToLowerInvariant(); } }

        /// <summary>Deleted installs and deleted days added together.</summary>
        public int Deleted { get { return DeletedInstalls + DeletedDays; } }

        /// <summary>True exactly for a 400 whose error is "bad_field" or "bad_json".</summary>
        public bool Refusal
        {
            // Keyed on Status and Error, not Kind: a 400 with any other error is still Stop but is
            // not a refusal.
            get { return Status == 400 && (Error == "bad_field" || Error == "bad_json"); }
        }

        public static StatsAnswer Offline(string why)
        {
            return new StatsAnswer { Status = 0, Kind = StatsKind.Offline, Why = why };
        }

        public static StatsAnswer Refused(string why)
        {
            // Status stays 0 as in Offline, yet the kind is Stop.
            return new StatsAnswer { Status = 0, Kind = StatsKind.Stop, Why = why };
        }

        /// <summary>
        /// Reads a status, a body and a Retry-After value.
        /// </summary>
        /// <remarks>
        /// Lenient throughout -- a body that is not JSON, or not an object, degrades
        /// exactly as a missing body does, and never throws. Order: 200 (Ok), then
        /// 429, then 503 by error, then the terminal 4xx; everything left is Offline. A 200
        /// that parsed nothing is still Ok.
        /// </remarks>
        public static StatsAnswer From(int status, string body, string retryAfter)
        {
            var a = new StatsAnswer { Status = status };

            JObject o = null;
            // A parse that throws, or a body that is not an object, leaves o null, so every field
            // below keeps its default.
            try { o = string.IsNullOrEmpty(body) ? null : Json.ParseObject(body); }
            catch (Exception) { o = null; }

            if (o != null)
            {
                a.Error = o.Str("error");

                long next = o.Long("next", -1);
                // A negative or absent value leaves Next null; 5 000 000 000 becomes 2 147 483 647
                // instead of wrapping on the cast.
                if (next >= 0) a.Next = (int)Math.Min(int.MaxValue, next);

                long pv = o.Long("pv", -1);
                // The same clamp with a ceiling of 1000, so a "pv" of 70000 reads as 1000.
                if (pv >= 0) a.Pv = (int)Math.Min(1000, pv);

                object ev = o["ev"];
                // Only a value that comes back as a bool sets Ev; "true" as a string, or 1, leaves
                // it null.
                if (ev is bool) a.Ev = (bool)ev;

                var d = o.Obj("deleted");
                if (d != null)
                {
                    // Each count is held to 0..int.MaxValue before the cast, so a negative count
                    // reads as 0.
                    a.DeletedInstalls = (int)Math.Max(0, Math.Min(int.MaxValue, d.Long("installs", 0)));
                    a.DeletedDays = (int)Math.Max(0, Math.Min(int.MaxValue, d.Long("days", 0)));
                }
            }

            int ra;
            // Only a whole number of seconds counts; an HTTP-date, a fraction or a negative value
            // leaves RetryAfter at 0.
            if (!string.IsNullOrEmpty(retryAfter)
                && int.TryParse(retryAfter.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out ra)
                && ra >= 0)
            {
                a.RetryAfter = ra;
            }

            if (status == 200)
            {
                // A 200 is Ok with or without "ok": true or a readable body.
                a.Kind = StatsKind.Ok;
            }
            else if (status == 429)
            {
                a.Kind = StatsKind.Rate;
            }
            else if (status == 503 && a.Error == "paused")
            {
                // A 503 with any other error, or with none, falls through to Offline.
                a.Kind = StatsKind.Paused;
            }
            else if (status == 503 && a.Error == "storage")
            {
                a.Kind = StatsKind.Storage;
            }
            else if (status == 400 || status == 403 || (status >= 300 && status < 400)
                     || (status >= 200 && status < 300) || status == 404 || status == 405
                     || status == 413 || status == 415)
            {
                a.Kind = StatsKind.Stop;
            }
            else
            {
                // Everything else is Offline, including 401, 408 and every 5xx apart from the two
                // 503 errors above.
                a.Kind = StatsKind.Offline;
            }

            return a;
        }
    }
}
