using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Records
{
    /// <summary>
    /// The codes of a stash record. Each is derived only from the mod key, the record id and the rev,
    /// so the same stash gives the same codes on every machine and in every build.
    /// </summary>
    public static class StashSids
    {
        /// <summary>The characters a placeholder guid is made of: digits, then capitals.</summary>
        public const string Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

        /// <summary>
        /// Hashes the UTF-8 bytes of the text, so the digest does not depend on the machine's
        /// culture or code page.
        /// </summary>
        private static byte[] Sha(string s)
        {
            using (SHA256 sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes(s));
        }

        /// <summary>
        /// The spawn sid: 32 uppercase hex characters, the first 16 bytes of a SHA-256 over mod key,
        /// record id and rev.
        /// </summary>
        public static string Spawn(string modKey, string recordId, int rev)
        {
            // The "|" separators keep parts from running together, and the invariant culture keeps
            // the rev's digits the same under any locale. For example, key "M", id "r1" and rev 2
            // hash the text "M|r1|2".
            byte[] h = Sha(modKey + "|" + recordId + "|" + rev.ToString(CultureInfo.InvariantCulture));
            var sb = new StringBuilder(32);
            // 16 bytes at two hex digits each give exactly 32 characters.
            for (int i = 0; i < 16; i++)
                sb.Append(h[i].ToString("X2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        /// <summary>
        /// The placeholder actor guid: 25 base-36 characters of a SHA-256 over mod key, record id and rev.
        /// </summary>
        public static string Guid(string modKey, string recordId, int rev)
        {
            // The "|guid" suffix makes this hash input differ from Spawn's, so the guid is not
            // derived from the spawn sid's digest.
            byte[] h = Sha(modKey + "|" + recordId + "|" + rev.ToString(CultureInfo.InvariantCulture) + "|guid");
            // The digest as a big-endian number in base 256, one byte per digit. It is divided in
            // place below.
            var n = new List<int>(h.Length);
            foreach (byte b in h) n.Add(b);
            var sb = new StringBuilder();
            // Each pass is one long division of the whole number by 36. The remainder is the
            // lowest base-36 digit, so the string comes out lowest digit first. 25 digits cover
            // only the low part of the 256-bit value.
            while (sb.Length < 25)
            {
                int rem = 0;
                for (int i = 0; i < n.Count; i++)
                {
                    // x is at most 35*256+255 = 9215, so int never overflows.
                    int x = rem * 256 + n[i];
                    n[i] = x / 36;
                    rem = x % 36;
                }
                sb.Append(Alphabet[rem]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// The generator sid: Z, six characters from the project's id, an underscore, S and the stash
        /// counter, an underscore, then r and the rev.
        /// </summary>
        public static string Gen(string projectId, int n, int rev) =>
            "Z" + OwnSid.Hex6(projectId) + "_S" + n.ToString(CultureInfo.InvariantCulture) + "_r" + rev.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Everything that decides what the stash holds, as compact json: the place, the container, the
        /// items and the money.
        /// </summary>
        public static string ContentKey(JObject rec)
        {
            var content = new JObject();
            JObject place = rec.Obj("place");
            var p = new JObject();
            // Place values are kept as strings, and all four are null when there is no place. Any
            // textual change to a coordinate changes the key.
            foreach (string k in new[] { "x", "y", "z", "yaw" }) p[k] = place == null ? null : place.Str(k);
            content["place"] = p;
            // The same default as a new record, so a missing container and "Backpack" give the
            // same key.
            content["container"] = rec.Str("container") ?? "Backpack";
            content["items"] = rec.Arr("items") ?? new List<object>();
            content["money"] = rec.Long("money", 0);
            return Json.Compact(content);
        }

        /// <summary>
        /// Recomputes the record's codes at <paramref name="rev"/>; the stash counter is kept, and taken
        /// from the project when there is none yet.
        /// </summary>
        public static void Remake(Project p, JObject rec, int rev)
        {
            // The counter is set once and kept across revs, so between revs the generator sid
            // differs only in its "_r" part. For example, counter 3 at rev 2 ends in "_S3_r2".
            JObject sids = rec.Ensure("sids");
            int n = (int)sids.Long("n", 0);
            if (n <= 0)
            {
                n = p.NextCounter("stash");
                sids["n"] = (long)n;
            }
            string id = rec.Str("id");
            sids["rev"] = (long)rev;
            sids["spawn"] = Spawn(p.ModKey, id, rev);
            sids["guid"] = Guid(p.ModKey, id, rev);
            sids["gen"] = Gen(p.Id, n, rev);
            // The key is stored with the codes; Commit and Plan compare it to the current content
            // to tell whether the codes are stale.
            sids["key"] = ContentKey(rec);
        }
    }
}
