using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Share
{
    /// <summary>
    /// Short display names given by hand to game records that have neither a Ukrainian nor an
    /// English name of their own. A name is kept per layer and record reference (group + ':' + key).
    ///
    /// - <see cref="Mine"/> is what the player typed, kept in its own file under <see cref="Dir"/>.
    /// - <see cref="Packs"/> are sets somebody shared. They are only shown; a pack is never written
    ///   back or mixed into <see cref="Mine"/> by this class.
    ///
    /// Game and mod names win: only records with no name of their own can be labelled.
    /// </summary>
    public sealed class RecordLabels
    {
        public const string Format = "zms-labels";
        public const int FormatVersion = 1;

        public const string Extension = ".zmslabels";

        /// <summary>Text that announces a shared set.</summary>
        public const string Prefix = "ZMSLAB1:";
        public const int MaxLabels = 5000;
        public const int MaxFile = 256 * 1024;
        public const int MaxCode = 64 * 1024;
        public const int MaxText = 80;

        /// <summary>Factions are not records, so a shared set names them on their own.</summary>
        public const string FactionGroup = "Faction";

        public static readonly Regex CodeRx = new Regex(
            "ZMSLAB1:[A-Za-z0-9_-]+:[0-9a-f]{8}", RegexOptions.CultureInvariant);

        static readonly Regex RefRx = new Regex("^[A-Za-z0-9_]+(/[A-Za-z0-9_]+)*:[^\\s:]{1,200}$",
            RegexOptions.CultureInvariant);
        static readonly Regex LayerRx = new Regex("^[a-z0-9]{1,20}$", RegexOptions.CultureInvariant);
        static readonly string[] TopKeys = { "format", "formatVersion", "id", "title", "author", "game", "labels" };
        static readonly string[] LabelKeys = { "ref", "layer", "uk", "en" };

        /// <summary>Where the personal set and its packs live.</summary>
        public readonly string Dir;

        /// <summary>The user's own names. Always present; empty until something is named.</summary>
        public LabelPack Mine = new LabelPack { Id = "mine", Mine = true };

        /// <summary>Shared sets, already checked. Shown only; never written back.</summary>
        public readonly List<LabelPack> Packs = new List<LabelPack>();

        Dictionary<string, LabelHit> map;

        /// <summary>Rebuild after anything that can change what a name is.</summary>
        public int Version;

        /// <summary>Set when an existing personal-names file could not be read.</summary>
        public string LoadProblem;

        /// <summary>Where a file that could not be read was kept aside before it was overwritten.</summary>
        public string BadCopy;

        public RecordLabels(string dir) { Dir = dir; }

        public static string DirFor(string dataRoot) { return Path.Combine(dataRoot, "labels"); }

        /// <summary>Read the user's own names and the shared sets beside them. Nothing is changed.</summary>
        public static RecordLabels Load(string dataRoot)
        {
            var l = new RecordLabels(DirFor(dataRoot));
            string mine = Path.Combine(l.Dir, "mine.json");
            if (File.Exists(mine))
            {
                // A file that will not read is reported, never discarded: the next save moves it
                // aside first rather than over it.
                try
                {
                    var m = FromJson(Json.ReadFile(mine));
                    m.Mine = true; m.Id = "mine"; m.File = mine;
                    l.Mine = m;
                }
                catch (Exception e)
                {
                    l.LoadProblem = e.Message;
                    Diag.Log.Warn("labels: mine.json not read: " + e.Message
                        + "; it is kept and moved aside before the first new label is saved");
                }
            }

            string packsDir = Path.Combine(l.Dir, "packs");
            if (Directory.Exists(packsDir))
            {
                var found = new List<LabelPack>();
                foreach (string f in Directory.GetFiles(packsDir, "*.json"))
                {
                    try
                    {
                        var p = FromJson(Json.ReadFile(f));
                        p.File = f;
                        found.Add(p);
                    }
                    catch (Exception e)
                    {
                        // A pack that no longer reads is skipped and left where it is.
                        Diag.Log.Warn("labels: pack " + Path.GetFileName(f) + " not read: " + e.Message);
                    }
                }
                // Packs sort by the time they were added, with a missing time counting as empty
                // and therefore first, then by id; Map relies on this order so earlier packs win.
                found.Sort(delegate (LabelPack a, LabelPack b)
                {
                    if (string.CompareOrdinal(a.AddedUtc ?? "", b.AddedUtc ?? "") == 0)
                        return string.CompareOrdinal(a.Id, b.Id);
                    return string.CompareOrdinal(a.AddedUtc ?? "", b.AddedUtc ?? "");
                });
                l.Packs.AddRange(found);
            }
            return l;
        }

        /// <summary>The reference a record is known by across the project - group + ':' + key.</summary>
        public static string RefOf(Record r) { return r.Group + ":" + r.Key; }

        /// <summary>
        /// Only records that carry no name of their own at all can ever be labelled.
        /// </summary>
        public static bool Labelable(Record r)
        {
            return r != null
                && r.NameUk == null && r.NameEn == null
                // Traders are never labelled.
                && r.Kind != "trader";
        }

        void Invalidate() { map = null; Version++; }

        Dictionary<string, LabelHit> Map()
        {
            if (map != null) return map;
            // A reference is only unique inside its own layer, so the key holds both.
            map = new Dictionary<string, LabelHit>(StringComparer.Ordinal);
            foreach (LabelEntry e in Mine.Labels)
                map[e.Key] = new LabelHit { Entry = e, Pack = Mine };
            // Packs in the order they were added: a later pack never replaces a name the user
            // or an earlier pack already gave.
            foreach (LabelPack p in Packs)
                foreach (LabelEntry e in p.Labels)
                    if (!map.ContainsKey(e.Key))
                        map[e.Key] = new LabelHit { Entry = e, Pack = p };
            return map;
        }

        /// <summary>What is known about this layer + reference. Never guesses across layers.</summary>
        public LabelHit Find(string layer, string reference)
        {
            LabelHit hit;
            // A null layer means base, the same default used when entries are stored, so the key
            // is e.g. "base|Item:knife".
            return Map().TryGetValue((layer ?? "base") + "|" + reference, out hit) ? hit : null;
        }

        public LabelHit Find(Record r)
        {
            if (!Labelable(r)) return null;
            LabelHit h = Find(r.Layer, RefOf(r));
            // A mod that REPLACES a base record is credited to the mod. Someone who names the
            // original still has that name, so the picker falls back to it rather than leaving
            // the replacing mod with a gap that is not really there.
            if (h == null && r.Layer != "base") h = Find("base", RefOf(r));
            return h;
        }

        /// <summary>The name for a record in the given language.</summary>
        public string For(Record r, string lang)
        {
            LabelHit h = Find(r);
            return h == null ? null : h.Entry.Text(lang);
        }

        /// <summary>Same, for a reference that is not a <see cref="Record"/>.</summary>
        public string ForRef(string reference, string lang)
        {
            // References outside Record are looked up only in the base layer.
            LabelHit h = Find("base", reference);
            return h == null ? null : h.Entry.Text(lang);
        }

        public int Count { get { return Map().Count; } }

        /// <summary>Set or change one of the player's own names. Empty text on BOTH sides removes it.</summary>
        public void SetMine(string layer, string reference, string uk, string en)
        {
            uk = (uk ?? "").Trim();
            en = (en ?? "").Trim();
            // Text is checked after trimming, so surrounding spaces never count toward MaxText.
            string problem = TextProblem(uk, "uk") ?? TextProblem(en, "en");
            if (problem != null) throw new ZmsException("E30", problem);

            LabelEntry existing = Mine.Find(layer, reference);
            if (uk.Length == 0 && en.Length == 0)
            {
                if (existing != null) Mine.Labels.Remove(existing);
            }
            else if (existing != null)
            {
                existing.Uk = uk; existing.En = en;
            }
            else
            {
                // The limit applies only to new names; changing or removing one is always allowed.
                if (Mine.Labels.Count >= MaxLabels) throw new ZmsException("E35", "" + MaxLabels + " labels");
                Mine.Labels.Add(new LabelEntry { Ref = reference, Layer = layer ?? "base", Uk = uk, En = en });
            }
            // The map must be dropped before the save, so a failing save still leaves lookups
            // showing the change made in memory.
            Invalidate();
            SaveMine();
        }

        /// <summary>Write the user's own names now. Written atomically.</summary>
        public void SaveMine()
        {
            Directory.CreateDirectory(Dir);
            string f = Path.Combine(Dir, "mine.json");
            // A file that would not read was kept aside in the load; it must not be OVERWRITTEN
            // by the next save, because it may be the user's only copy. The NEW file is the one
            // that is written, the old one is moved next to it with its own time stamp.
            if (LoadProblem != null && BadCopy == null && File.Exists(f))
            {
                // The UTC second stamp, e.g. mine.json.bad-20240101-120000, keeps this copy apart
                // from any earlier one.
                string saved = f + ".bad-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
                File.Move(f, saved);
                BadCopy = saved;
                Diag.Log.Warn("labels: the unreadable mine.json was kept as " + Path.GetFileName(saved));
            }
            WriteAtomic(f, Json.WriteBytes(ToJson(Mine)));
            Mine.File = f;
        }

        static void WriteAtomic(string f, byte[] bytes)
        {
            // The temp file sits beside the target so the replace stays on one volume.
            string tmp = f + ".tmp";
            File.WriteAllBytes(tmp, bytes);
            // File.Replace needs an existing target, so a first save falls back to Move; either
            // way readers see the old file or the new one, never half of it.
            if (File.Exists(f)) File.Replace(tmp, f, null);
            else File.Move(tmp, f);
        }

        /// <summary>
        /// Add a shared set. A set with the same id replaces the earlier copy of itself. Unless
        /// <paramref name="keepMine"/> is set, the user's own names for the same records are dropped.
        /// </summary>
        public LabelPack AddPack(LabelPack p, bool keepMine)
        {
            if (p.Mine) throw new ZmsException("E30", "own labels are not a pack");
            // Ids that fail the pattern are replaced too, because the id becomes a file name under
            // packs.
            if (string.IsNullOrEmpty(p.Id) || !Regex.IsMatch(p.Id, "^[A-Za-z0-9-]{4,64}$"))
                // A set without a known id still needs one so the folder and a second add both work.
                p.Id = Guid.NewGuid().ToString("N").Substring(0, 12);
            // Removing the earlier copy first lets a re-added pack go to the end of the order with
            // a fresh AddedUtc.
            Packs.RemoveAll(delegate (LabelPack x) { return x.Id == p.Id; });
            p.AddedUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
            if (!keepMine)
            {
                foreach (LabelEntry e in p.Labels)
                {
                    LabelEntry mine = Mine.Find(e.Layer, e.Ref);
                    if (mine != null) Mine.Labels.Remove(mine);
                }
                // Saved before the pack file is written, so a failure later leaves the user's
                // removals already on disk.
                SaveMine();
            }

            string dir = Path.Combine(Dir, "packs");
            Directory.CreateDirectory(dir);
            p.File = Path.Combine(dir, p.Id + ".json");
            JObject o = ToJson(p);
            // addedUtc is kept only in the stored pack file; ToJson leaves it out, so shared codes
            // and files never carry it, and Problem allows it as its only extra key.
            o["addedUtc"] = p.AddedUtc;
            WriteAtomic(p.File, Json.WriteBytes(o));
            Packs.Add(p);
            Invalidate();
            return p;
        }

        public bool RemovePack(string id)
        {
            LabelPack p = Packs.Find(delegate (LabelPack x) { return x.Id == id; });
            if (p == null) return false;
            Packs.Remove(p);
            try { if (p.File != null && File.Exists(p.File)) File.Delete(p.File); }
            catch (Exception e) { Diag.Log.Warn("labels: pack file not removed: " + e.Message); }
            Invalidate();
            return true;
        }

        /// <summary>
        /// Compare a set against what is on this PC without changing anything: which entries are new,
        /// the same, need a record this data does not have, or differ from yours.
        /// </summary>
        public LabelPreview Preview(LabelPack incoming, Func<LabelEntry, bool> exists)
        {
            var r = new LabelPreview { Pack = incoming, Total = incoming.Labels.Count };
            foreach (LabelEntry e in incoming.Labels)
            {
                // A null exists callback counts every entry as usable.
                if (exists != null && !exists(e)) { r.Unknown++; continue; }
                r.Usable++;
                LabelEntry mine = Mine.Find(e.Layer, e.Ref);
                if (mine == null) continue;
                // Null and empty text count as equal, so a name stored either way compares the
                // same.
                if ((mine.Uk ?? "") == (e.Uk ?? "") && (mine.En ?? "") == (e.En ?? "")) r.Same++;
                else { r.Conflicts++; r.ConflictList.Add(e); }
            }
            return r;
        }

        /// <summary>Whether a shared entry names something this game data actually has, and of what kind.</summary>
        public static bool Exists(GameIndex gi, LabelEntry e, Func<string, bool> factionExists)
        {
            // Refs come from FromJson, whose RefRx check guarantees a colon, so colon is never -1
            // here.
            int colon = e.Ref.IndexOf(':');
            string group = e.Ref.Substring(0, colon), key = e.Ref.Substring(colon + 1);
            if (group == FactionGroup) return factionExists == null || factionExists(key);
            // When the game index is null no record can be found, so only faction entries can
            // pass.
            Record r = gi == null ? null : gi.Get(e.Layer ?? "base", group, key);
            return r != null && Labelable(r);
        }

        /// <summary>
        /// Check one display text before it is kept. Empty is allowed (it clears the name again);
        /// otherwise length, control characters, and letters that belong to the other language.
        /// </summary>
        public static string TextProblem(string text, string lang)
        {
            // Null counts as no problem, the same as empty text.
            if (text == null) return null;
            if (text.Length > MaxText) return "long";
            foreach (char ch in text)
            {
                if (char.IsControl(ch)) return "control";
                // These are Russian letters that Ukrainian does not use; other Cyrillic letters
                // are allowed in uk text.
                if (lang == "uk" && "\u044B\u044D\u044A\u0451\u042B\u042D\u042A\u0401".IndexOf(ch) >= 0) return "letters";
                // The whole Cyrillic block U+0400 to U+04FF is refused in en text.
                if (lang == "en" && ch >= 0x0400 && ch <= 0x04FF) return "cyrillic";
            }
            return null;
        }

        // ------------------------------------------------------------------ format

        public static JObject ToJson(LabelPack p)
        {
            var root = new JObject();
            root["format"] = Format;
            root["formatVersion"] = FormatVersion;
            root["id"] = p.Id;
            var title = new JObject();
            title["uk"] = p.TitleUk ?? "";
            title["en"] = p.TitleEn ?? "";
            root["title"] = title;
            root["author"] = p.Author ?? "";
            var game = new JObject();
            game["projectVersion"] = p.ProjectVersion;
            root["game"] = game;
            var list = new List<object>();
            var sorted = new List<LabelEntry>(p.Labels);
            // Entries are sorted by their layer|ref key, so the same set always gives the same
            // JSON and, through Code, the same checksum.
            sorted.Sort(delegate (LabelEntry a, LabelEntry b) { return string.CompareOrdinal(a.Key, b.Key); });
            foreach (LabelEntry e in sorted)
            {
                var o = new JObject();
                o["ref"] = e.Ref; o["layer"] = e.Layer ?? "base"; o["uk"] = e.Uk ?? ""; o["en"] = e.En ?? "";
                list.Add(o);
            }
            root["labels"] = list;
            return root;
        }

        /// <summary>A readable reason this object is not a labels set, or null when it is one.</summary>
        public static string Problem(JObject o)
        {
            if (o == null || o.Str("format") != Format) return "format";
            if (o.Long("formatVersion", 0) != FormatVersion) return "version";
            // Unknown top-level keys are refused rather than ignored, so a set from a newer format
            // is not read in part.
            foreach (string k in o.Keys) if (Array.IndexOf(TopKeys, k) < 0 && k != "addedUtc") return "key:" + k;

            JObject title = o.Obj("title");
            if (o.Has("title") && title == null) return "title";
            if (title != null)
            {
                foreach (string k in title.Keys)
                {
                    if (k != "uk" && k != "en") return "key:title." + k;
                    if (!(title[k] is string) || TextProblem((string)title[k], k) != null) return "title." + k;
                }
            }
            // The author is checked with the uk rules, so Cyrillic is allowed there.
            if (o.Has("author") && (!(o["author"] is string) || ((string)o["author"]).Length > MaxText
                || TextProblem((string)o["author"], "uk") != null)) return "author";
            JObject game = o.Obj("game");
            if (game != null) foreach (string k in game.Keys) if (k != "projectVersion") return "key:game." + k;

            var arr = o.Arr("labels");
            if (arr == null) return "labels";
            if (arr.Count > MaxLabels) return "count";
            // Layer and reference together name one record, so a set that names one twice is refused.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (object v in arr)
            {
                JObject e = v as JObject;
                if (e == null) return "label";
                foreach (string k in e.Keys)
                {
                    if (Array.IndexOf(LabelKeys, k) < 0) return "key:label." + k;
                    if (!(e[k] is string)) return "value:" + k;
                }
                string r = e.Str("ref");
                if (r == null || !RefRx.IsMatch(r)) return "ref";
                string layer = e.Str("layer") ?? "base";
                if (!LayerRx.IsMatch(layer)) return "layer";
                string uk = e.Str("uk") ?? "", en = e.Str("en") ?? "";
                // An entry that is blank on both sides would mean remove, which a shared set
                // cannot do.
                if (uk.Trim().Length == 0 && en.Trim().Length == 0) return "empty";
                string bad = TextProblem(uk, "uk") ?? TextProblem(en, "en");
                if (bad != null) return bad;
                // This check comes last, so an entry that is also invalid reports its first
                // problem rather than duplicate.
                if (!seen.Add(layer + "|" + r)) return "duplicate";
            }
            return null;
        }

        public static LabelPack FromJson(JObject o)
        {
            string problem = Problem(o);
            if (problem != null) throw new ZmsException("E30", "labels: " + problem);
            var p = new LabelPack { Id = o.Str("id"), Author = o.Str("author") ?? "", AddedUtc = o.Str("addedUtc") };
            JObject title = o.Obj("title");
            if (title != null) { p.TitleUk = title.Str("uk") ?? ""; p.TitleEn = title.Str("en") ?? ""; }
            JObject game = o.Obj("game");
            p.ProjectVersion = game == null ? null : game.Str("projectVersion");
            // The cast is safe only because Problem has already checked that every element is an
            // object.
            foreach (JObject e in o.Arr("labels"))
                p.Labels.Add(new LabelEntry
                {
                    Ref = e.Str("ref"), Layer = e.Str("layer") ?? "base",
                    Uk = (e.Str("uk") ?? "").Trim(), En = (e.Str("en") ?? "").Trim()
                });
            return p;
        }

        /// <summary>Package the user's own names as something to give to another player.</summary>
        public static LabelPack Share(LabelPack mine, string titleUk, string titleEn, string author,
            string projectVersion)
        {
            var p = new LabelPack
            {
                Id = Guid.NewGuid().ToString("N").Substring(0, 12),
                TitleUk = titleUk ?? "", TitleEn = titleEn ?? "", Author = author ?? "",
                ProjectVersion = projectVersion
            };
            foreach (LabelEntry e in mine.Labels)
                p.Labels.Add(new LabelEntry { Ref = e.Ref, Layer = e.Layer, Uk = e.Uk, En = e.En });
            return p;
        }

        public static byte[] FileBytes(LabelPack p)
        {
            byte[] bytes = Json.WriteBytes(ToJson(p));
            // A file bigger than MaxFile is refused here, because ReadFile would refuse it on the
            // other side anyway.
            if (bytes.Length > MaxFile) throw new ZmsException("E35", "labels file " + bytes.Length + " bytes");
            return bytes;
        }

        /// <summary>
        /// Pack a set into paste-able text. The checksum is over the DECOMPRESSED canonical form, so
        /// the same pack has one code however it was wrapped in transit.
        /// </summary>
        public static string Code(LabelPack p)
        {
            // The checksum is taken over these uncompressed bytes, not the deflated ones, so a
            // different compressor on the other side still yields the same last eight characters.
            byte[] bytes = new UTF8Encoding(false).GetBytes(Json.Compact(ToJson(p)));
            byte[] deflated;
            using (var ms = new MemoryStream())
            {
                using (var z = new DeflateStream(ms, CompressionLevel.Optimal, true)) z.Write(bytes, 0, bytes.Length);
                deflated = ms.ToArray();
            }
            // URL-safe Base64 without padding: '+' becomes '-', '/' becomes '_' and trailing '='
            // are dropped, so the code matches CodeRx and survives chat and links. ParseCode
            // undoes each step.
            string code = Prefix + Convert.ToBase64String(deflated).TrimEnd('=')
                .Replace('+', '-').Replace('/', '_') + ":" + Hex.Sha256(bytes).Substring(0, 8);
            // The limit is checked after building, because only the finished length is what a
            // reader will accept.
            if (code.Length > MaxCode) throw new ZmsException("E35", "labels code " + code.Length + " characters");
            return code;
        }

        /// <summary>True when the text is an attempt at a labels code, whatever then happens to it.</summary>
        public static bool LooksLikeCode(string text)
        {
            return text != null && text.IndexOf(Prefix, StringComparison.Ordinal) >= 0;
        }

        public static LabelPack ParseCode(string text)
        {
            // Text that is not even bounded is refused before a pattern is run over it.
            if (text != null && text.Length > (2 * MaxCode))
                throw new ZmsException("E35", "code text");
            // Line breaks and spaces added in transit are the only things thrown away; no other
            // character is changed.
            var sb = new StringBuilder();
            foreach (char ch in text ?? "")
                if (!char.IsWhiteSpace(ch)) sb.Append(ch);
            Match m = CodeRx.Match(sb.ToString());
            // E32 means the prefix was there but the rest was damaged; E30 means the text was
            // never a code at all.
            if (!m.Success) throw new ZmsException(LooksLikeCode(text) ? "E32" : "E30", "no labels code");
            string found = m.Value;
            // CodeRx is unanchored and unbounded, so the matched part is measured again on its
            // own.
            if (found.Length > MaxCode) throw new ZmsException("E35", "code " + found.Length + " characters");

            string body = found.Substring(Prefix.Length);
            // LastIndexOf is enough because the Base64 alphabet used here never contains ':';
            // CodeRx has already guaranteed exactly one colon after the prefix.
            int colon = body.LastIndexOf(':');
            string b64 = body.Substring(0, colon).Replace('-', '+').Replace('_', '/');
            string check = body.Substring(colon + 1);
            while (b64.Length % 4 != 0) b64 += "=";
            byte[] decoded;
            // Inflation is capped at MaxFile so a small code cannot expand without bound; its own
            // ZmsException passes through unchanged, and any other failure becomes E32.
            try { decoded = ModShare.Inflate(Convert.FromBase64String(b64), MaxFile); }
            catch (ZmsException) { throw; }
            catch (Exception) { throw new ZmsException("E32", "labels code"); }
            // The checksum is compared before the JSON is parsed, so a damaged code is reported as
            // a checksum problem and not as a format problem.
            if (Hex.Sha256(decoded).Substring(0, 8) != check) throw new ZmsException("E32", "checksum");
            return FromJson(Json.ParseObject(new UTF8Encoding(false).GetString(decoded)));
        }

        /// <summary>A labels FILE, which may itself be a code saved to a document.</summary>
        public static LabelPack ReadFile(string path)
        {
            // The size is checked from file metadata before anything is read into memory.
            long len = new FileInfo(path).Length;
            if (len > MaxFile) throw new ZmsException("E35", "file " + len + " bytes");
            string text = new UTF8Encoding(false).GetString(File.ReadAllBytes(path)).TrimStart('\uFEFF');
            // A file that holds a pasted code is handed to ParseCode; a BOM has already been
            // removed, so leading whitespace is the only thing skipped.
            if (text.TrimStart().StartsWith(Prefix, StringComparison.Ordinal)) return ParseCode(text);
            JObject o;
            try { o = Json.ParseObject(text); }
            catch (Exception) { throw new ZmsException("E30", "not a labels file"); }
            return FromJson(o);
        }
    }
}
