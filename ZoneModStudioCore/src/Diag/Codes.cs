/*
 * Holds error codes as string constants made of E and two digits, which callers pass with a
 * message, as ZmsException does.
 */
namespace ZoneModStudio.Core.Diag {
    /// <summary>
    /// Error codes. Stable, never reused.
    /// </summary>
    public static class Codes {
        public const string GameNotFound = "E01";
        public const string Unreadable = "E02";
        public const string NoDecompressor = "E03";
        public const string ReadFailed = "E04";
        public const string StaleIndex = "E05";
        public const string NotANumber = "E06";
        public const string Unusual = "E07";
        public const string BadName = "E08";
        public const string NothingToBuild = "E09";
        public const string GameRunning = "E10";
        public const string WriteFailed = "E11";
        public const string ForeignFile = "E12";
        public const string DiskFull = "E13";
        public const string VerifyFailed = "E14";
        public const string NoBackup = "E15";
        public const string RecordGone = "E16";
        public const string DocumentsProtected = "E17";
        public const string UnknownFormat = "E18";
        public const string DecompressorFailed = "E19";
        public const string CacheDamaged = "E20";
        public const string Refused = "E21";
        public const string FileDamaged = "E22";
        public const string Busy = "E23";
        public const string NoSuchField = "E24";
        public const string FileInUse = "E25";
        /// <summary>
        /// The numbering jumps here from E25 to E30, and E26 to E29 are not defined in this class.
        /// </summary>
        public const string ShareInvalid = "E30";
        public const string ShareNewer = "E31";
        public const string CodeDamaged = "E32";
        public const string ImportUnreadable = "E33";
        public const string NothingToImport = "E34";
        public const string TooLarge = "E35";
        public const string GateFailed = "E36";
        public const string HistoryDamaged = "E37";
    }
}
