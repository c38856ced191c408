using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Share
{
    /// <summary>
    /// A project's changes as a share: a JSON document, saved as a .zmsmod file or packed into a
    /// paste-able code (prefix, URL-safe Base64 of the deflated compact JSON, ":" and the first
    /// eight hex digits of the SHA-256 of the uncompressed JSON), and planned against the
    /// receiver's own game before anything is made of it.
    /// </summary>
    public static class ModShare
    {
        public const string Prefix = "ZMSMOD1:";
        public const string CodeRx = "ZMSMOD1:[A-Za-z0-9_-]+:[0-9a-f]{8}";
        public const string Format = "zms-share";
        public const int MaxFile = 4 * 1024 * 1024;
        public const int MaxCode = 256 * 1024;
        static readonly Regex CodeRegex = new Regex(CodeRx, RegexOptions.CultureInvariant);

        /// <summary>The share of a project: its title, author, game version and edits (and with
        /// IncludeDisabled its switched-off edits).</summary>
        public static JObject Export(Project p, GameIndex gi, ShareOptions o)
        {
            var share = new JObject { ["format"] = Format, ["formatVersion"] = 1, ["studioVersion"] = "0.3.1-beta" };
            JObject title = p.Data.Obj("title");
            share["mod"] = new JObject
            {
                ["title"] = title == null ? new JObject() : (JObject)Json.Parse(Json.Compact(title)),
                ["author"] = o == null || string.IsNullOrEmpty(o.Author) ? p.Data.Str("author") ?? "" : o.Author,
                ["suggestedName"] = p.ModName,
            };
            share["game"] = gi == null ? new JObject()
                : new JObject { ["projectVersion"] = gi.ProjectVersion, ["exe16"] = Exe16(gi), ["buildKey"] = gi.BuildKey };
            share["edits"] = Entries(p.Edits);
            share["disabled"] = o != null && o.IncludeDisabled ? Entries(p.Disabled) : new List<object>();
            return share;
        }

        static List<object> Entries(List<EditEntry> list)
        {
            var res = new List<object>();
            foreach (EditEntry e in list)
                res.Add(new JObject
                {
                    ["pack"] = e.Pack, ["bin"] = e.Bin, ["root"] = e.Root, ["path"] = new List<object>(e.Path.ToArray()),
                    ["kind"] = e.Kind, ["value"] = e.Value, ["fieldId"] = e.Raw.Str("fieldId"),
                    ["anchor"] = (JObject)Json.Parse(Json.Compact(e.Anchor)),
                });
            return res;
        }

        /// <summary>How many switched-off edits a share could carry.</summary>
        public static int DisabledShareable(Project p) { return p.DisabledCount; }

        /// <summary>The first sixteen hex digits of the game exe's hash, or null.</summary>
        public static string Exe16(GameIndex gi)
        {
            JObject g = gi == null || gi.Meta == null ? null : gi.Meta.Obj("game");
            string sha = g == null ? null : g.Str("exeSha256");
            return sha == null ? null : sha.Substring(0, Math.Min(16, sha.Length));
        }

        public static byte[] FileBytes(JObject share)
        {
            byte[] bytes = Json.WriteBytes(share);
            if (bytes.Length > MaxFile) throw new ZmsException("E35", "share file " + bytes.Length + " bytes");
            return bytes;
        }

        /// <summary>A share file, which may itself hold a pasted code.</summary>
        public static JObject ReadFile(string path)
        {
            long len = new FileInfo(path).Length;
            if (len > MaxFile) throw new ZmsException("E35", "file " + len + " bytes");
            string text = new UTF8Encoding(false).GetString(File.ReadAllBytes(path)).TrimStart('\uFEFF');
            if (text.TrimStart().StartsWith(Prefix, StringComparison.Ordinal)) return ParseCode(text);
            JObject o;
            try { o = Json.ParseObject(text); }
            catch (Exception) { throw new ZmsException("E30", "not a share file"); }
            if (o.Str("format") != Format) throw new ZmsException("E30", "not a share file");
            return o;
        }

        public static string Code(JObject share)
        {
            string code = CodeWith(Prefix, share);
            if (code.Length > MaxCode) throw new ZmsException("E35", "share code " + code.Length + " characters");
            return code;
        }

        /// <summary>Packs a document into a code under a prefix.</summary>
        public static string CodeWith(string prefix, JObject o)
        {
            byte[] bytes = new UTF8Encoding(false).GetBytes(Json.Compact(o));
            byte[] deflated;
            using (var ms = new MemoryStream())
            {
                using (var z = new DeflateStream(ms, CompressionLevel.Optimal, true)) z.Write(bytes, 0, bytes.Length);
                deflated = ms.ToArray();
            }
            return prefix + Convert.ToBase64String(deflated).TrimEnd('=').Replace('+', '-').Replace('/', '_')
                + ":" + Hex.Sha256(bytes).Substring(0, 8);
        }

        /// <summary>The text with link escapes undone; the text itself when it holds a bad escape.</summary>
        public static string Unescaped(string text)
        {
            if (text == null) return "";
            try { return Uri.UnescapeDataString(text); }
            catch (Exception) { return text; }
        }

        public static bool LooksLikeCode(string text)
        {
            return text != null && Unescaped(text).IndexOf(Prefix, StringComparison.Ordinal) >= 0;
        }

        /// <summary>The first code the pattern finds, once link escapes are undone and the spaces
        /// and line breaks added in transit are dropped; null when there is none.</summary>
        public static string FindCodeWith(string text, Regex rx)
        {
            var sb = new StringBuilder();
            foreach (char ch in Unescaped(text)) if (!char.IsWhiteSpace(ch)) sb.Append(ch);
            Match m = rx.Match(sb.ToString());
            return m.Success ? m.Value : null;
        }

        /// <summary>The uncompressed bytes of a code found under a prefix, its checksum checked.</summary>
        public static byte[] UnpackCode(string code, string prefix, int max)
        {
            if (code == null || !code.StartsWith(prefix, StringComparison.Ordinal)) throw new ZmsException("E32", "code");
            string body = code.Substring(prefix.Length);
            int colon = body.LastIndexOf(':');
            if (colon < 0) throw new ZmsException("E32", "code");
            string b64 = body.Substring(0, colon).Replace('-', '+').Replace('_', '/');
            while (b64.Length % 4 != 0) b64 += "=";
            byte[] data;
            try { data = Inflate(Convert.FromBase64String(b64), max); }
            catch (ZmsException) { throw; }
            catch (Exception) { throw new ZmsException("E32", "code"); }
            if (Hex.Sha256(data).Substring(0, 8) != body.Substring(colon + 1)) throw new ZmsException("E32", "checksum");
            return data;
        }

        /// <summary>Inflates deflated bytes, refusing more than max bytes of output.</summary>
        public static byte[] Inflate(byte[] deflated, int max)
        {
            using (var src = new DeflateStream(new MemoryStream(deflated), CompressionMode.Decompress))
            using (var outp = new MemoryStream())
            {
                var buf = new byte[8192];
                int n;
                while ((n = src.Read(buf, 0, buf.Length)) > 0)
                {
                    if (outp.Length + n > max) throw new ZmsException("E35", "more than " + max + " bytes");
                    outp.Write(buf, 0, n);
                }
                return outp.ToArray();
            }
        }

        public static JObject ParseCode(string text)
        {
            if (text != null && text.Length > 2 * MaxCode) throw new ZmsException("E35", "code text");
            string hit = FindCodeWith(text, CodeRegex);
            if (hit == null) throw new ZmsException(LooksLikeCode(text) ? "E32" : "E30", "no share code");
            JObject o;
            try { o = Json.ParseObject(new UTF8Encoding(false).GetString(UnpackCode(hit, Prefix, MaxFile))); }
            catch (ZmsException) { throw; }
            catch (Exception) { throw new ZmsException("E32", "share code"); }
            if (o.Str("format") != Format) throw new ZmsException("E30", "not a share code");
            return o;
        }

        /// <summary>Each change of a share checked against this game (Receiver.Check), with the
        /// banner that compares the author's game with this one.</summary>
        public static SharePlan Plan(JObject share, GameIndex gi)
        {
            var plan = new SharePlan { Share = share };
            JObject game = share.Obj("game") ?? new JObject();
            plan.AuthorVersion = game.Str("projectVersion");
            plan.MyVersion = gi.ProjectVersion;
            plan.Banner = game.Str("buildKey") != null && game.Str("buildKey") == gi.BuildKey ? "same"
                : plan.AuthorVersion != null && plan.AuthorVersion == plan.MyVersion ? "build" : "version";
            plan.SuggestedName = plan.Mod.Str("suggestedName");
            foreach (string list in new[] { "edits", "disabled" })
                foreach (object x in share.Arr(list) ?? new List<object>())
                {
                    var e = x as JObject;
                    if (e == null) continue;
                    var c = new ReceivedChange { Pack = e.Str("pack"), Bin = e.Str("bin"), Root = e.Str("root"), Kind = e.Str("kind"),
                        Value = e.Str("value"), FieldId = e.Str("fieldId"), Anchor = e.Obj("anchor") ?? new JObject(), FromDisabled = list == "disabled" };
                    foreach (object s in e.Arr("path") ?? new List<object>()) c.Path.Add(s as string ?? "");
                    Receiver.Check(gi, c);
                    if (c.State == "pack-absent" && c.Pack == "DLC1") plan.DlcMissing++;
                    plan.Changes.Add(c);
                }
            return plan;
        }

        /// <summary>A name the game's folder accepts for a mod, made from the share's name.</summary>
        public static string GameWriteGateName(string s)
        {
            string name = Translit.SuggestModName(s ?? "");
            if (Safety.GameWriteGate.IsValidModName(name) && Safety.GameWriteGate.EndsWithDigitSegment(name))
                name = Safety.GameWriteGate.SuggestNewModName(name);
            return Safety.GameWriteGate.IsValidModName(name) && !Safety.GameWriteGate.IsReservedModName(name) ? name : "SharedMod";
        }

        /// <summary>A new project holding the share's ready changes (switched-off ones stay off),
        /// saved at path.</summary>
        public static Project Create(SharePlan plan, string modName, string path, GameIndex gi)
        {
            JObject title = plan.Mod.Obj("title");
            Project p = Project.Create(modName, title == null ? null : title.Str("uk"), title == null ? null : title.Str("en"), plan.Author);
            foreach (ReceivedChange c in plan.Changes)
            {
                if (!c.Ready) continue;
                CfgNode tree = gi.Tree(c.Record);
                var e = EditEntry.Create(p.ReserveEditId(), c.Record, c.FinalPath, c.Kind, ValueLexer.Scalar(c.Literal), c.Vanilla,
                    c.FieldId, RecordCard.AnchorFor(tree, c.FinalPath), gi.BinSha256(c.Record.Layer, c.Record.Group),
                    new JObject { ["type"] = "share" });
                p.UpsertIn(c.FromDisabled ? Project.DisabledList : Project.EditsList, e);
            }
            p.StampGame(gi);
            p.Save(path);
            return p;
        }
    }
}
