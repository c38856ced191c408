using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Loc;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Records
{
    /// <summary>
    /// The texts pak: one <c>Game.locres</c> per culture built from the mods' own display texts, and the
    /// sidecar manifests each mod keeps those texts in.
    /// </summary>
    public static class TextsPak
    {
        /// <summary>The mod name reserved for the texts pak.</summary>
        public const string ModName = "ZmsTexts";

        /// <summary>The texts pak's file name.</summary>
        public const string FileName = "ZmsTexts_P.pak";

        /// <summary>Where the game's loading reads Localization/Game/&lt;culture&gt;/Game.locres from.</summary>
        public const string LocDir = "Stalker2/Plugins/GameFeatures/S2_Test/Content/Localization/Game/";

        /// <summary>The largest sidecar manifest that is read.</summary>
        public const int MaxSidecar = 262144;

        /// <summary>The member path of a culture's <c>Game.locres</c>.</summary>
        public static string MemberPath(string culture) => LocDir + culture + "/Game.locres";

        /// <summary>A member path of the texts pak, one per known culture.</summary>
        public static readonly Regex MemberRx = new Regex(
            @"^Stalker2/Plugins/GameFeatures/S2_Test/Content/Localization/Game/(ar|cs|de|en|es|es-419|fr|it|ja|ko|pl|pt-BR|ru|sr|tr|uk|zh-Hans|zh-Hant)/Game\.locres$",
            RegexOptions.CultureInvariant);

        /// <summary>Any <c>Game.locres</c> under the game's localization folder.</summary>
        public static readonly Regex ForeignLocresRx = new Regex(
            @"^Stalker2/Plugins/GameFeatures/S2_Test/Content/Localization/Game/[^/]+/Game\.locres$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>The member path of a mod's sidecar manifest; the group <c>key</c> is the mod key.</summary>
        public static readonly Regex SidecarRx = new Regex(
            @"^Stalker2/ZmsTexts/ZMS_(?<key>[A-Za-z0-9_]{1,40})\.json$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Reads a sidecar manifest: top-level <c>format</c>, <c>formatVersion</c>, <c>modKey</c> and
        /// <c>keys</c>, each key holding a <c>{uk,en}</c> pair. The modKey must be the expected one and
        /// every key and text must pass the text rules; otherwise <see cref="SidecarTexts.Problem"/> says
        /// why and no key is kept. An empty key set is a valid reading.
        /// </summary>
        public static SidecarTexts ReadSidecar(byte[] data, string expectKey)
        {
            var r = new SidecarTexts { ModKey = expectKey };
            // Null data counts as a size problem. The limit is checked before any decoding.
            if (data == null || data.Length > MaxSidecar) { r.Problem = "size"; return r; }
            JObject stored;
            try
            {
                // A throwing decoder, so invalid UTF-8 ends in the "json" problem rather than
                // being replaced.
                string text = new UTF8Encoding(false, true).GetString(data);
                // Refused before parsing. The expected shape, {"keys":{key:{"uk","en"}}}, nests
                // only 3 deep, so 4 leaves one spare level.
                if (Depth(text) > 4) { r.Problem = "depth"; return r; }
                stored = Json.ParseObject(text);
            }
            catch (Exception) { r.Problem = "json"; return r; }
            // A missing formatVersion reads as -1 and fails.
            if (stored.Str("format") != "zms-texts" || stored.Long("formatVersion", -1) != 1)
            { r.Problem = "format"; return r; }
            // The modKey inside must equal the one taken from the member path.
            if (stored.Str("modKey") != expectKey) { r.Problem = "modKey"; return r; }
            JObject keys = stored.Obj("keys");
            if (keys == null) { r.Problem = "keys"; return r; }
            // One bad key clears everything read so far; a sidecar is used whole or not at all.
            foreach (string key in keys.Keys)
            {
                JObject pair = keys.Obj(key);
                string uk = pair == null ? null : pair.Str("uk");
                string en = pair == null ? null : pair.Str("en");
                // Keys ending in "_name" are checked under the name rules.
                bool isName = key.EndsWith("_name", StringComparison.Ordinal);
                if (!OwnText.KeyRx.IsMatch(key) || uk == null || en == null
                    || OwnText.Problem(uk, isName) != null || OwnText.Problem(en, isName) != null)
                { r.Problem = "key " + key; r.Keys.Clear(); return r; }
                r.Keys[key] = new[] { uk, en };
            }
            return r;
        }

        /// <summary>
        /// The deepest nesting of objects and arrays in a json text, strings skipped; checked before the
        /// text is parsed.
        /// </summary>
        private static int Depth(string text)
        {
            int d = 0, max = 0;
            bool str = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (str)
                {
                    // A backslash skips the next character, so an escaped quote does not end the
                    // string. A stray closer only lowers d; max is unaffected.
                    if (c == '\\') i++;
                    else if (c == '"') str = false;
                    continue;
                }
                if (c == '"') str = true;
                else if (c == '{' || c == '[') { d++; if (d > max) max = d; }
                else if (c == '}' || c == ']') d--;
            }
            return max;
        }

        /// <summary>
        /// The sidecar manifest a pak carries, as far as it could be read; null when the pak has no such
        /// member.
        /// </summary>
        public static SidecarTexts FromPak(string pakPath)
        {
            try
            {
                using (PakFile pak = PakFile.Open(pakPath))
                    foreach (PakEntry e in pak.Entries)
                    {
                        // The first member matching the sidecar path decides; any later ones are
                        // not read.
                        Match m = SidecarRx.Match(e.GamePath ?? "");
                        if (!m.Success) continue;
                        // The size in the entry is checked first, so an oversized member is never
                        // read.
                        if (e.USize > MaxSidecar)
                            return new SidecarTexts { ModKey = m.Groups["key"].Value, Problem = "size" };
                        return ReadSidecar(pak.Read(e, null, true), m.Groups["key"].Value);
                    }
            }
            catch (ZmsException r) { return new SidecarTexts { Problem = "pak " + r.Code }; }
            return null;
        }

        /// <summary>Whether a pak carries any <c>Game.locres</c> under the game's localization folder.</summary>
        public static bool HasForeignLocres(string pakPath)
        {
            // A pak that cannot be opened counts as having no Game.locres.
            try
            {
                using (PakFile pak = PakFile.Open(pakPath))
                    foreach (PakEntry e in pak.Entries)
                        if (ForeignLocresRx.IsMatch(e.GamePath ?? "")) return true;
            }
            catch (ZmsException) { }
            return false;
        }

        /// <summary>
        /// Merges the sidecars in mod key order: the first text of a key is kept and a later one is listed
        /// as a clash; an unreadable sidecar is listed as stale, and one without keys is skipped.
        /// </summary>
        public static TextsMerge Merge(IEnumerable<SidecarTexts> mods)
        {
            var order = new List<SidecarTexts>(mods);
            // Ordinal sorting by mod key makes the winner of a clash independent of input order.
            order.Sort((a, b) => string.CompareOrdinal(a.ModKey, b.ModKey));
            var merge = new TextsMerge();
            foreach (SidecarTexts s in order)
            {
                // Stale is decided before the empty check, so a failed sidecar is listed even
                // though it has no keys.
                if (s.Problem != null) { merge.Stale.Add(s.ModKey ?? "?"); continue; }
                if (s.Keys.Count == 0) continue;
                merge.Mods.Add(s.ModKey);
                foreach (KeyValuePair<string, string[]> kv in s.Keys)
                {
                    // A clash is listed once per later mod, so a key in three mods appears twice.
                    if (merge.Keys.ContainsKey(kv.Key)) merge.Clashes.Add(kv.Key);
                    else merge.Keys[kv.Key] = kv.Value;
                }
            }
            return merge;
        }

        // ---- locres -------------------------------------------------------------------------------

        /// <summary>The members' own bytes, one per culture; exactly <see cref="Build"/>'s content.</summary>
        public static SortedDictionary<string, byte[]> Members(IDictionary<string, string[]> keys)
        {
            // Ordinal order keeps the members in the same order on every build.
            var members = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
            foreach (string culture in OwnText.Cultures)
            {
                var lines = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (KeyValuePair<string, string[]> kv in keys)
                    lines[kv.Key] = OwnText.TextFor(culture, kv.Value[0], kv.Value[1]) ?? "";
                members[MemberPath(culture)] = LegacyLocresWriter.Write("ST_S2BaseGameLocalization", lines);
            }
            return members;
        }

        /// <summary>The texts pak's bytes: one <c>Game.locres</c> per culture.</summary>
        public static byte[] Build(IDictionary<string, string[]> keys)
            => PakWriterV8.Build(Members(keys), "../../../");

        /// <summary>Whether a mod name is the one reserved for the texts pak.</summary>
        public static bool IsReserved(string modName) =>
            string.Equals(modName, ModName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>A sidecar manifest, as far as it could be read; <see cref="Problem"/> names why it was not.</summary>
    public sealed class SidecarTexts
    {
        public string ModKey;
        /// <summary>
        /// Set when reading failed. ModKey is then still the expected key, except when the pak
        /// itself could not be read.
        /// </summary>
        public string Problem;
        /// <summary>key -> {uk, en}; empty when <see cref="Problem"/> is set.</summary>
        public readonly SortedDictionary<string, string[]> Keys = new SortedDictionary<string, string[]>(StringComparer.Ordinal);
    }

    /// <summary>The outcome of writing the texts pak.</summary>
    public sealed class TextsResult
    {
        public bool Changed;
        public bool Removed;
        public bool Unchanged;
        public int Mods, Keys;
        public readonly List<string> Clashes = new List<string>();
        public readonly List<string> Stale = new List<string>();
        public string Error;
    }

    /// <summary>The merge of every readable sidecar's keys (see <see cref="TextsPak.Merge"/>).</summary>
    public sealed class TextsMerge
    {
        public readonly SortedDictionary<string, string[]> Keys = new SortedDictionary<string, string[]>(StringComparer.Ordinal);
        public readonly List<string> Mods = new List<string>();
        public readonly List<string> Clashes = new List<string>();
        public readonly List<string> Stale = new List<string>();
    }
}
