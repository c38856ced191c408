using System;
using System.IO;
using System.Text.RegularExpressions;
using ZoneModStudio.Core.Diag;

namespace ZoneModStudio.Core.Safety
{
    /// <summary>
    /// The one place that says where Studio may write inside a game: only the game's ~mods
    /// folder, only files named for a valid mod (or the shared texts pak), and, with a
    /// development jail set, only inside the jail.
    /// </summary>
    public static class GameWriteGate
    {
        /// <summary>A jail set by the running code; it comes before the dev file's "jail".</summary>
        public static string JailOverride;

        // The game's folder under its install root: the first segment of the game-data path.
        private static readonly string GameDir = Core.Model.Packs.GameDataRoot.Split('/')[0];

        // A mod key is the name, "_" and six hex digits, and keys stop at 40 characters.
        private static readonly Regex NameRx = new Regex("^[A-Za-z0-9_]{1,33}$", RegexOptions.CultureInvariant);
        private static readonly Regex DigitsRx = new Regex("_[0-9]+$", RegexOptions.CultureInvariant);
        private static readonly Regex PakRx = new Regex(@"^(?<n>[A-Za-z0-9_]+)_P\.pak(\.zms-tmp)?$", RegexOptions.CultureInvariant);
        private static readonly Regex ContainerRx = new Regex(@"^(?<n>[A-Za-z0-9_]+)_P\.(utoc|ucas)(\.zms-tmp)?$", RegexOptions.CultureInvariant);

        /// <summary>The game's ~mods folder under its install root.</summary>
        public static string ModsDir(string gameRoot)
        {
            return Path.Combine(PathRules.Full(gameRoot), GameDir, "Content", "Paks", "~mods");
        }

        /// <summary>Letters, digits and underscores, at most 33; no "_P" ending and no
        /// "pakchunk" or "global" start, which the game reads as its own paks.</summary>
        public static bool IsValidModName(string name)
        {
            return name != null && NameRx.IsMatch(name)
                && !name.EndsWith("_P", StringComparison.OrdinalIgnoreCase)
                && !name.StartsWith("pakchunk", StringComparison.OrdinalIgnoreCase)
                && !name.StartsWith("global", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The name the shared texts pak uses.</summary>
        public static bool IsReservedModName(string name)
        {
            return string.Equals(name, Records.TextsPak.ModName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>An underscore then digits at the end: the game reads such a pak as a chunk.</summary>
        public static bool EndsWithDigitSegment(string name)
        {
            return name != null && DigitsRx.IsMatch(name);
        }

        /// <summary>The name without its trailing digit segments; "Mod" when nothing is left.</summary>
        public static string SuggestNewModName(string name)
        {
            string s = name ?? "";
            while (EndsWithDigitSegment(s)) s = DigitsRx.Replace(s, "");
            return IsValidModName(s) && !IsReservedModName(s) ? s : "Mod";
        }

        /// <summary>The development jail: the override, else the dev file's "jail"; null for none.</summary>
        public static string Jail()
        {
            return JailOverride ?? DevConfig.Get("jail");
        }

        /// <summary>A mod's pak (or its .zms-tmp) in ~mods; E08 for any other name.</summary>
        public static string Authorize(string gameRoot, string fileName)
        {
            return Place(gameRoot, fileName, PakRx);
        }

        /// <summary>A mod's .utoc or .ucas (or its .zms-tmp) in ~mods; E08 for any other name.</summary>
        public static string AuthorizeContainer(string gameRoot, string fileName)
        {
            return Place(gameRoot, fileName, ContainerRx);
        }

        /// <summary>The shared texts pak in ~mods, or its .zms-tmp.</summary>
        public static string AuthorizeTexts(string gameRoot, bool tmp)
        {
            return InJail(Path.Combine(ModsDir(gameRoot), Records.TextsPak.FileName + (tmp ? ".zms-tmp" : "")));
        }

        private static string Place(string gameRoot, string fileName, Regex rx)
        {
            Match m = rx.Match(fileName ?? "");
            if (!m.Success || !IsValidModName(m.Groups["n"].Value) || IsReservedModName(m.Groups["n"].Value))
                throw new ZmsException("E08", fileName ?? "");
            return InJail(Path.Combine(ModsDir(gameRoot), fileName));
        }

        private static string InJail(string target)
        {
            string jail = Jail();
            if (jail != null && !PathRules.Within(jail, target))
                throw new ZmsException("E11", "development jail: writes are allowed only under " + jail);
            return target;
        }
    }
}
