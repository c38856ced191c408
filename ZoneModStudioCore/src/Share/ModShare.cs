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
using ZoneModStudio.Core.Import3d;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Text;
using ZoneModStudio.Core.World;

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
        public static JObject Export(Project p, GameIndex gi, ShareOptions o = null) { return Export(p, gi, o, new string[0]); }

        /// <summary>The share with its own records (switched-off ones stay home); a record keeps its
        /// model only when that model travels with it (<paramref name="models"/>).</summary>
        internal static JObject Export(Project p, GameIndex gi, ShareOptions o, ICollection<string> models)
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
            var records = new List<object>();
            foreach (JObject r in p.Records)
            {
                if (SafeRemoval.IsOff(r)) continue;
                var c = (JObject)Json.Parse(Json.Compact(r));
                WorldShare.Strip(c);
                if (c.Str("modelAsset") != null && !models.Contains(c.Str("modelAsset"))) c.Remove("modelAsset");
                records.Add(c);
            }
            if (records.Count > 0) share["records"] = records;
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
            return Proof.Evidence.Exe16(g == null ? null : g.Str("exeSha256"));
        }

        public static byte[] FileBytes(JObject share)
        {
            byte[] bytes = Json.WriteBytes(share);
            if (bytes.Length > MaxFile) throw new ZmsException("E35", "share file " + bytes.Length + " bytes");
            return bytes;
        }

        /// <summary>A share file: a zip with its models, or text, which may itself hold a pasted code.</summary>
        public static JObject ReadFile(string path)
        {
            long len = new FileInfo(path).Length;
            var head = new byte[4];
            using (FileStream f = File.OpenRead(path)) f.Read(head, 0, head.Length);
            if (len > MaxFile && !ShareAssets.IsZip(head)) throw new ZmsException("E35", "file " + len + " bytes");
            return ParseFile(File.ReadAllBytes(path));
        }

        public static JObject ParseFile(byte[] bytes)
        {
            if (ShareAssets.IsZip(bytes)) return ShareAssets.Unzip(bytes);
            if (bytes.Length > MaxFile) throw new ZmsException("E35", "file " + bytes.Length + " bytes");
            string text = new UTF8Encoding(false).GetString(bytes).TrimStart('\uFEFF');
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
            foreach (object x in share.Arr("records") ?? new List<object>())
                if (x is JObject r) plan.Records.Add(new ReceivedRecord { Raw = r });
            Dictionary<string, byte[]> files = ShareAssets.FilesOf(share);
            foreach (object x in share.Arr("assets") ?? new List<object>())
            {
                var a = x as JObject;
                if (a == null) continue;
                bool whole = AssetFiles.IsAssetId(a.Str("id")) && AssetFiles.FilesOf(a).TrueForAll(files.ContainsKey);
                JObject src = a.Obj("source");
                byte[] main;
                if (whole && src != null && src.Str("sha256") != null && files.TryGetValue(src.Str("file") ?? "", out main))
                    whole = string.Equals(Hex.Sha256(main), src.Str("sha256"), StringComparison.OrdinalIgnoreCase);
                plan.Assets.Add(new ReceivedAsset { Raw = a, Id = a.Str("id"), State = whole ? "ready" : "refused", Why = whole ? null : "broken" });
            }
            return plan;
        }

        /// <summary>Each own record of a share judged against this PC: what the game lacks
        /// (RecordRefusal, the world checks), then a code something here already holds; a stash
        /// whose own items were not all taken is not taken either.</summary>
        public static void PlanRecords(SharePlan plan, JObject share, GameIndex gi, SidUniverse u)
        {
            bool dlc1 = gi.Layers().Contains("dlc1");
            var sent = new List<JObject>();
            foreach (ReceivedRecord r in plan.Records) sent.Add(r.Raw);
            Project scratch = WorldShare.Scratch(sent);
            foreach (ReceivedRecord r in plan.Records)
            {
                SidHolder who = null;
                string sid = new OwnRecord(r.Raw).Sid;
                r.Why = RecordRefusal(r.Raw, gi, dlc1);
                if (r.Why == null && WorldKinds.Is(r.Raw.Str("kind")))
                    r.Why = WorldShare.Refusal(r.Raw, gi, scratch) ?? WorldShare.Clash(r.Raw, u, out who);
                else if (r.Why == null && r.Raw.Str("kind") == "clone" && u != null && (who = u.Find("ItemPrototypes", sid)) != null)
                    r.Why = "own.sid.taken";
                r.ClashWith = who;
                r.State = r.Why == null ? "ready" : "refused";
            }
            foreach (ReceivedRecord r in plan.Records)
                if (r.State == "ready" && r.Raw.Str("kind") == "stash"
                    && new StashRecord(r.Raw).Items.Exists(it => it.RecordId != null
                        && !plan.Records.Exists(x => x.State == "ready" && x.Raw.Str("id") == it.RecordId)))
                { r.State = "refused"; r.Why = "stash.item.notaken"; }
        }

        /// <summary>Why this game cannot take a received own record (its donor, item or stash
        /// contents missing or not to be used, or only in DLC1 where <paramref name="dlc1"/> is
        /// false); null when it can. World records are judged by WorldShare.</summary>
        public static string RecordRefusal(JObject raw, GameIndex gi, bool dlc1)
        {
            if (Project.IsNewerRecord(raw)) return "own.newer";
            Func<Record, bool> dlcOnly = r => r != null && r.Layer == "dlc1" && gi.Get("base", r.Group, r.Key) == null;
            switch (raw.Str("kind"))
            {
                case "clone":
                    var own = new OwnRecord(raw);
                    if (!dlc1 && own.DonorLayer == "dlc1" && gi.Get("base", own.DonorGroup, own.DonorRoot) == null) return "own.refuse.dlc1";
                    return OwnDonors.Refusal(gi, OwnEdit.DonorRecord(gi, own));
                case "addition":
                    Record item = WhereOps.AdditionItem(gi, raw);
                    return !dlc1 && dlcOnly(item) ? "own.refuse.dlc1" : WhereOps.AdditionRefusal(gi, item);
                case "stash":
                    foreach (StashItem it in new StashRecord(raw).Items)
                    {
                        if (it.RecordId != null) continue;
                        Record v = StashOps.VanillaItem(gi, it.Sid);
                        string why = !dlc1 && dlcOnly(v) ? "own.refuse.dlc1" : StashOps.VanillaRefusal(gi, v);
                        if (why != null) return why;
                    }
                    return null;
            }
            return null;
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
            p.Data["imported"] = new JObject { ["source"] = new JObject { ["type"] = "share", ["name"] = plan.Title("en") } };
            // The project's folder is where the received model files land.
            p.FilePath = path;
            var models = new List<string>();
            foreach (ReceivedAsset a in plan.Assets)
            {
                if (a.State != "ready") continue;
                ShareAssets.Take(p, plan, a);
                models.Add(a.Id);
            }
            foreach (ReceivedRecord r in plan.Records)
            {
                if (r.State != "ready") continue;
                var c = (JObject)Json.Parse(Json.Compact(r.Raw));
                if (c.Str("modelAsset") != null && !models.Contains(c.Str("modelAsset"))) c.Remove("modelAsset");
                if (WorldKinds.Is(c.Str("kind"))) WorldShare.Receive(p, gi, c); else p.UpsertRecord(c);
            }
            OwnEdit.Prepare(p, gi);
            p.StampGame(gi);
            p.Save(path);
            return p;
        }
    }
}
