/*
 * Fixes the six world-editor kind names and derives every identifier these kinds use. WorldSids
 * hashes one key string, built from mod key, record id, revision and part, with SHA-256. It turns
 * the digest into either 32 hex characters or 25 base-36 characters, so the same inputs always
 * give the same ids and a new revision gives new ones. Save sids are built from text instead:
 * Plain joins project, kind letter and counter, Rec appends the revision, and RecRx checks that
 * shape.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using ZoneModStudio.Core.Text;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Records;

// World - the world-editor kinds: Guidepoint, Zone, Relations, Faction,
// Scene and Upgrade.
//
// Identity: one 32-uppercase-hex SpawnId and one 25-char base-36 ActorGuid,
// both derived as SHA-256("<ModKey>|<RecordId>|<Rev>|<part>"), and a save
// sid built from the project, the kind letter, the counter number and the
// revision kept on the record in record.sids.
//
// CultureInfo.InvariantCulture throughout.
namespace ZoneModStudio.Core.World
{
    // ----- the shared layer ------------------------------------------------

    public static class WorldKinds
    {
        public const string Guide     = "guidepoint";
        public const string Zone      = "zone";
        public const string Relations = "relations";
        public const string Faction   = "faction";
        public const string Scene     = "scene";
        public const string Upgrade   = "upgrade";

        /// <summary>
        /// Is and Any test membership in this array with ordinal string equality, so letter case
        /// must match exactly.
        /// </summary>
        public static readonly string[] All = new string[] {
            Guide, Zone, Relations, Faction, Scene, Upgrade };

        public static bool Is(string kind) { return Array.IndexOf(All, kind) >= 0; }

        /// <summary>
        /// True as soon as one project record has a world kind; a null project counts as having
        /// none.
        /// </summary>
        public static bool Any(Project p)
        {
            if (p == null) return false;
            foreach (JObject o in p.Records)
                if (Is(o.Str("kind"))) return true;
            return false;
        }
    }

    public static class WorldSids
    {
        public const string Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

        static byte[] Sha(string s)
        { using (var h = System.Security.Cryptography.SHA256.Create()) return h.ComputeHash(Encoding.UTF8.GetBytes(s)); }

        /// <summary>
        /// The revision is formatted invariantly, so mod key m, record r, revision 2 and part a
        /// always give m|r|2|a on any machine culture.
        /// </summary>
        static string Key(string modKey, string recordId, int rev, string part)
        { return modKey + "|" + recordId + "|" + rev.ToString(CultureInfo.InvariantCulture) + "|" + part; }

        // SpawnId - 32 uppercase hex characters.
        public static string Spawn(string modKey, string recordId, int rev, string part)
        {
            byte[] h = Sha(Key(modKey, recordId, rev, part));
            var sb = new StringBuilder(32);
            // Only the first 16 of the 32 digest bytes are used, two hex digits each, giving
            // exactly 32 characters.
            for (int i = 0; i < 16; i++) sb.Append(h[i].ToString("X2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }
        public static readonly Regex SpawnRx = new Regex("^[0-9A-F]{32}$", RegexOptions.CultureInvariant);

        // ActorGuid - 25 uppercase base-36 characters.
        public static string Guid(string modKey, string recordId, int rev, string part)
        {
            // The |guid suffix keeps this digest apart from the SpawnId digest of the same inputs.
            byte[] h = Sha(Key(modKey, recordId, rev, part) + "|guid");
            var digits = new List<int>(h.Length);
            foreach (byte b in h) digits.Add(b);
            var sb = new StringBuilder();
            // This is long division of the 256-bit digest, read big-endian, by 36. Each pass
            // divides every byte in place, and the final remainder is the next digit. Digits
            // therefore come out least significant first, and the loop stops after 25 of them.
            while (sb.Length < 25)
            {
                int rem = 0;
                for (int i = 0; i < digits.Count; i++)
                {
                    int cur = rem * 256 + digits[i];
                    digits[i] = cur / 36;
                    rem = cur % 36;
                }
                sb.Append(Alphabet[rem]);
            }
            return sb.ToString();
        }
        public static readonly Regex GuidRx = new Regex("^[0-9A-Z]{25}$", RegexOptions.CultureInvariant);

        // Record sid - the plain sid followed by "_r<Rev>".
        public static string Rec(string projectId, string k, int n, int rev)
        { return Plain(projectId, k, n) + "_r" + rev.ToString(CultureInfo.InvariantCulture); }

        // The PLAIN save sid - no revision, no hash - spelled "Z" + project hex
        // + "_" + kind letter + the per-kind counter; the RECORD id stays
        // "Z<proj>_<k><n>_r<rev>".
        public static string Plain(string projectId, string k, int n)
        { return "Z" + OwnSid.Hex6(projectId) + "_" + k + n.ToString(CultureInfo.InvariantCulture); }

        // Lowercase base-36 characters taken from the seed's hash.
        public static string Base36(string seed, int chars)
        {
            byte[] h = Sha(seed);
            var sb = new StringBuilder();
            // Only the first eight digest bytes feed the digits, as one ulong; each step takes v
            // mod 36 as the next character, least significant first.
            ulong v = BitConverter.ToUInt64(h, 0);
            for (int i = 0; i < chars; i++) { sb.Append(char.ToLowerInvariant(Alphabet[(int)(v % 36)])); v /= 36; }
            return sb.ToString();
        }
        /// <summary>
        /// Accepts Z, six lowercase hex digits, _, one uppercase letter and one to four digits (for
        /// example a Plain sid ending _G12). An optional alphanumeric segment of up to 24
        /// characters may follow, and then _r with up to five digits, as Rec appends.
        /// </summary>
        public static readonly Regex RecRx = new Regex(
            "^Z[0-9a-f]{6}_[A-Z][0-9]{1,4}(_[A-Za-z0-9]{1,24})?(_r[0-9]{1,5})?$", RegexOptions.CultureInvariant);

        /// <summary>
        /// A null sid counts as reserved, as does any sid starting with DLC01_ in any letter case.
        /// </summary>
        public static bool Reserved(string sid) { return sid == null || sid.StartsWith("DLC01_", StringComparison.OrdinalIgnoreCase); }
    }
}
