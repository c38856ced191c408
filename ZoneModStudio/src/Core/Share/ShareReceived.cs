using System;
using System.Collections.Generic;
using System.IO;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Rights;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Share
{
    /// Rights handling for a source package crafted outside the studio (a .zmsmod written by hand or with
    /// another exporter): what it declares is what the local project will declare, without going through
    /// the author's rights dialog.
    public static class ShareReceived
    {
        // where the mod's own sources are remembered by hash, so a package referenced by path in a
        // composition can find its rights without being opened from a .zmsmod
        public const string Key = "receivedSources";

        /// The document's rights record after importing a received source package. An own package
        /// declaring CC-BY-4.0 or CC0-1.0 becomes origin licence; one declaring reshareWithCredit becomes
        /// origin permission; any other reuse is left as declared.
        public static void Convert(JObject rights, string sender)
        {
            var from = (sender ?? "").Trim();
            rights["received"] = true;
            rights["from"] = from;
            // Only a record of origin "own" is converted. Any other origin keeps its own fields
            // and only gains "received" and "from".
            if (RightsRecord.Origin(rights) != "own") return;
            var author = RightsRecord.Text(rights, "author");
            // A blank author falls back to the sender, which can itself be blank after trimming.
            if (author.Length == 0) author = from;
            var reuse = rights.Str("reuse") ?? "playOnly";
            rights["author"] = author;
            // With neither author nor sender, only CC0-1.0 goes on to become a licence. Any other
            // reuse stays "own" with an empty author.
            if (author.Length == 0 && reuse != "CC0-1.0") return;
            if (reuse == "CC-BY-4.0" || reuse == "CC0-1.0") { rights["origin"] = "licence"; rights["licence"] = reuse; return; }
            // a package crafted outside any wizard that allows resharing with credit counts as opened under
            // a permission to share further with credit
            if (reuse == "reshareWithCredit") { rights["origin"] = "permission"; rights["permissionNote"] =
                "дозвіл ділитися далі з подякою / permission to share further with credit (.zmsmod)"; }
        }

        /// Remember the received rights against the imported file's hash. An earlier record of the same
        /// file is kept as it is.
        public static void Remember(Project p, string sha256, JObject rights)
        {
            var list = p.Data.Arr(Key);
            if (list == null) { list = new List<object>(); p.Data[Key] = list; }
            foreach (var o in list)
            {
                // The comparison ignores case, so the first record for a file wins and later calls
                // never overwrite it.
                if (o is JObject r && string.Equals(r.Str("sha256"), sha256, StringComparison.OrdinalIgnoreCase)) return;
            }
            var rec = new JObject();
            rec["sha256"] = sha256.ToLowerInvariant();
            // Round-tripping through compact JSON stores a detached copy, so later edits to the
            // caller's rights object leave the remembered record unchanged.
            rec["rights"] = Json.Parse(Json.Compact(rights));
            list.Add(rec);
        }

        /// The remembered rights of a source file, or null: the file's hash against the mod's remembered
        /// sources. The returned copy is marked "received".
        public static JObject Find(Project p, string file)
        {
            var list = p == null || p.Data == null ? null : p.Data.Arr(Key);
            // A missing file or an empty list returns null before any hashing is done.
            if (list == null || list.Count == 0 || file == null || !File.Exists(file)) return null;
            var sha = Hex.Sha256File(file);
            foreach (var o in list)
            {
                if (!(o is JObject rec) || !string.Equals(rec.Str("sha256"), sha, StringComparison.OrdinalIgnoreCase)) continue;
                var r = rec.Obj("rights");
                if (r == null) continue;
                // A copy is returned so that marking it "received" never alters the remembered
                // record.
                var copy = (JObject)Json.Parse(Json.Compact(r));
                copy["received"] = true;
                return copy;
            }
            return null;
        }
    }
}
