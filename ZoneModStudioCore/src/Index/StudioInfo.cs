/*
 * Holds the product name and two version strings as compile-time constants, which are copied into
 * each assembly that uses them.
 */
using System;
using System.Security.Cryptography;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Game;
using ZoneModStudio.Core.Patch;
using ZoneModStudio.Core.Safety;

namespace ZoneModStudio.Core.Index {
    /// <summary>
    /// The product name and its version strings.
    /// </summary>
    public static class StudioInfo {
        public const string Version = "0.2.3-beta";

        /// <summary>
        /// This is the four-part numeric form of Version, without the beta suffix.
        /// </summary>
        public const string FileVersion = "0.2.3.0";

        public const string Product = "Zone Mod Studio";
    }
}
