using System;
using System.Text.RegularExpressions;

namespace ZoneModStudio.Stats
{
    // Everything the statistics subsystem needs to be the same thing in every
    // component: the privacy text the user reads must name the endpoint the
    // worker serves, and both must be one constant. The values are mirrored in
    // worker/src/index.ts; the two must not drift.
    public static class StatsInfo
    {
        // Bumps the moment the payload or retention changes, and only then.
        public const int PrivacyVersion = 1;

        /// <summary>
        /// Site plus BeatPath or ForgetPath forms the endpoint URL.
        /// </summary>
        public const string Site = "https://modtool.example";
        public const string BeatPath = "/api/beat";
        public const string ForgetPath = "/api/forget";

        public const string KillKey = "statsOff";             // root settings flag
        public const int RetentionDays = 90;

        public const int TimeoutMs = 10000;

        // Caps. A beat carries at most the installs recorded since the last one
        // that got through, bounded here as well as on the server.
        public const int EventCap = 20;
        public const int PendingCap = 100000;

        // "next" when the server gives none or gives nonsense. It is a server
        // field; a client that cannot be trusted to send one must still behave.
        public const int DefaultNext = 300;
        public const int MinNext = 150;
        public const int MaxNext = 21600;
        /// <summary>
        /// The same value as MaxNext.
        /// </summary>
        public const int PausedNext = 21600;          // while off: at most a few a day
        public const int StorageNext = 3600;          // a full drive is worth an hour a try
        public const int QuickRestart = 150;          // a considered restart, and it is not a new install
        public const int AfterYes = 5;                // the first sign of life after deciding
        public const int FirstMin = 20;               // seconds after an answer, before the first beat
        public const int FirstMax = 40;

        public const int MaxBody = 1024;

        public static readonly int[] OfflineMinutes = { 5, 10, 20, 30 };

        /// <summary>
        /// Lowercase only, version nibble 4, variant 8 to b. StatsStore.Valid lowercases before
        /// matching.
        /// </summary>
        public static readonly Regex Guid4 = new Regex(
            @"^[0-9a-f]{8}-[0-9a-f]{4}-4[0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}$",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches "1.2.3", "0.3.1-beta" and "1.0.0-rc.2". Uppercase suffixes and a leading "v" are
        /// refused.
        /// </summary>
        public static readonly Regex AppVersion = new Regex(
            @"^\d{1,3}\.\d{1,3}\.\d{1,3}(-[a-z]{1,10}(\.\d{1,3})?)?$",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// Either 16 lowercase hex characters or the literal "none".
        /// </summary>
        public static readonly Regex GameKey = new Regex(@"^([0-9a-f]{16}|none)$",
            RegexOptions.CultureInvariant);

        public static string PrivacyUrl(string lang)
        {
            // Anything other than "uk", null included, gets the English page.
            return Site + "/" + (lang == "uk" ? "uk" : "en") + "/privacy/";
        }

        public static string UserAgent
        {
            get { return "ZoneModStudio/0.3.1-beta"; }
        }

        public static int Clamp(long seconds)
        {
            // Clamped before the cast, so any long fits. 60 gives 150, 100000 gives 21600, and a
            // negative gives 150.
            return (int)Math.Max(MinNext, Math.Min(MaxNext, seconds));
        }
    }
}
