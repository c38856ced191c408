/*
 * Loads, checks and writes column presets. A preset is a named list of table columns, each with an
 * optional width, plus up to four sort keys, tied to a row kind and optionally a class. Input can
 * come from a file (Read), raw bytes (FromBytes) or a share code inside text (ParseCode), and all
 * of these paths pass through FromBytes, then FromText, then FromJson, each adding its own limit:
 * size, UTF-8 validity, JSON shape, then nesting depth. FromJson throws a PresetException coded by
 * cause when the whole preset is unusable, but quietly drops or trims single bad entries and
 * records counts and notes on the result. Output goes back through ToJson, either to a workspace
 * file or to a share code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Share;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Table {
    /// <summary>
    /// Width stays null when the source gave no width or an unusable one; FromJson only fills it
    /// for values from 40 to 600.
    /// </summary>
    public sealed class PresetColumn {
        public ColumnKey Key;
        public int? Width;
    }

    public sealed class PresetSort {
        public ColumnKey Key;
        public bool Desc;
    }

    /// <summary>
    /// Dropped, Cut, WidthsFixed, ClassIgnored and Notes record what FromJson changed while
    /// loading; ToJson does not write them.
    /// </summary>
    public sealed class ColumnPreset {
        public string NameUk = "";
        public string NameEn = "";
        public string Rows = "weapon";
        public string Class;
        public readonly List<PresetColumn> Columns = new List<PresetColumn>();
        public readonly List<PresetSort> Sort = new List<PresetSort>();
        public int Dropped;
        public int Cut;
        public int WidthsFixed;
        public bool ClassIgnored;
        public readonly List<string> Notes = new List<string>();

        /// <summary>
        /// Falls back to the other language when the chosen name is empty. For example, NameUk ""
        /// and NameEn "Rifles" give Name("uk") == "Rifles". Any lang other than "uk" is treated as
        /// English.
        /// </summary>
        public string Name(string lang) {
            string main = lang == "uk" ? NameUk : NameEn;
            string other = lang == "uk" ? NameEn : NameUk;
            return String.IsNullOrEmpty(main) ? other : main;
        }

        /// <summary>
        /// Builds a new list on each get, in column order, so changing it does not touch Columns.
        /// </summary>
        public List<ColumnKey> Keys {
            get { List<ColumnKey> r = new List<ColumnKey>(); foreach (PresetColumn c in Columns) r.Add(c.Key); return r; }
        }
    }

    /// <summary>
    /// Code is the short token callers branch on, such as "toobig" or "json"; the message adds the
    /// detail after a colon when one is given.
    /// </summary>
    public sealed class PresetException : Exception {
        public readonly string Code;
        public PresetException(string code, string detail = null) : base(code + (detail == null ? "" : ": " + detail)) { Code = code; }
    }

    public static class ColumnPresets {
        public const string Format = "zms-columns";
        public const int FormatVersion = 1;
        public const string Extension = ".zmscols";
        public const string Prefix = "ZMSCOL1:";
        public const int MaxBytes = 65536;
        public const int MaxDepth = 6;
        public const int MaxName = 80;
        public const int MaxColumns = 512;
        public const int MaxSort = 4;
        public const int MaxCode = 1900;

        /// <summary>
        /// Matches the prefix, then a run of letters, digits, '_' or '-', then a colon and exactly
        /// eight lowercase hex digits; the pattern starts with the same text as Prefix.
        /// </summary>
        public static readonly System.Text.RegularExpressions.Regex CodeRx =
            new System.Text.RegularExpressions.Regex(@"ZMSCOL1:[A-Za-z0-9_-]+:[0-9a-f]{8}",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        /// <summary>
        /// Scalars count 0 and each object or list adds 1 over its deepest member, so {"a":[1]} has
        /// depth 2; FromText rejects anything deeper than MaxDepth.
        /// </summary>
        public static int Depth(object v) {
            JObject o = v as JObject;
            if (o != null) { int d = 0; foreach (string k in o.Keys) d = Math.Max(d, Depth(o[k])); return d + 1; }
            List<object> a = v as List<object>;
            if (a != null) { int d = 0; foreach (object x in a) d = Math.Max(d, Depth(x)); return d + 1; }
            return 0;
        }

        /// <summary>
        /// Null passes because a name may be missing in one language; the length limit is checked
        /// on the untrimmed text.
        /// </summary>
        static bool CleanName(string s) {
            if (s == null) return true;
            if (s.Length > MaxName) return false;
            foreach (char ch in s) if (Char.IsControl(ch)) return false;
            return true;
        }

        public static ColumnPreset FromBytes(byte[] data, GameIndex gi) {
            // Null input is reported as "toobig" with no detail.
            if (data == null || data.Length > MaxBytes) throw new PresetException("toobig", data == null ? null : data.Length.ToString(CultureInfo.InvariantCulture));
            // Skips a UTF-8 byte order mark so it does not become part of the JSON text.
            int skip = data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF ? 3 : 0;
            string text;
            // With throwOnInvalid true, malformed UTF-8 throws a DecoderFallbackException, which
            // derives from ArgumentException and is turned into "encoding".
            try { text = new UTF8Encoding(false, true).GetString(data, skip, data.Length - skip); }
            catch (ArgumentException) { throw new PresetException("encoding"); }
            return FromText(text, gi);
        }

        public static ColumnPreset FromText(string text, GameIndex gi) {
            // This limit counts characters, not bytes, because the text may come here directly and
            // not only from FromBytes.
            if (text == null || text.Length > MaxBytes) throw new PresetException("toobig");
            object v;
            try { v = Json.Parse(text); } catch (FormatException) { throw new PresetException("json"); }
            JObject o = v as JObject;
            if (o == null) throw new PresetException("json");
            if (Depth(o) > MaxDepth) throw new PresetException("deep");
            return FromJson(o, gi);
        }

        public static ColumnPreset FromJson(JObject o, GameIndex gi) {
            if (o.Str("format") != Format) throw new PresetException("format");
            // A missing version reads as -1 and ends as "format"; a version above 1 gives the
            // separate "newer" code.
            long fv = o.Long("formatVersion", -1);
            if (fv > FormatVersion) throw new PresetException("newer");
            if (fv != FormatVersion) throw new PresetException("format");
            ColumnPreset p = new ColumnPreset();
            JObject nm = o.Obj("name");
            if (nm == null) throw new PresetException("name");
            string uk = nm.Str("uk"), en = nm.Str("en");
            if (!CleanName(uk) || !CleanName(en)) throw new PresetException("name");
            p.NameUk = (uk ?? "").Trim();
            p.NameEn = (en ?? "").Trim();
            // At least one of the two names must be non-empty after trimming.
            if (p.NameUk.Length == 0 && p.NameEn.Length == 0) throw new PresetException("name");
            string rows = o.Str("rows");
            if (rows == null || Array.IndexOf(RowSets.Kinds, rows) < 0) throw new PresetException("rows");
            p.Rows = rows;
            string cls = o.Str("class");
            if (!String.IsNullOrEmpty(cls)) {
                // A bad class does not fail the load: Class stays null and a "class" note is
                // added. When gi is null, only the 40-character limit is checked.
                if (cls.Length > 40 || (gi != null && !RowSets.Classes(gi, rows).Contains(cls))) {
                    p.ClassIgnored = true;
                    p.Notes.Add("class");
                } else p.Class = cls;
            }
            List<object> cols = o.Arr("columns");
            if (cols == null || cols.Count == 0) throw new PresetException("columns");
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (object x in cols) {
                JObject c = x as JObject;
                ColumnKey key;
                // Entries that are not objects, have keys that do not parse, or name fixed columns
                // are counted in Dropped; a repeated key, compared in formatted form, is dropped
                // too.
                if (c == null || !ColumnKey.TryParse(c.Str("key"), out key) || key.IsFixed) { p.Dropped++; continue; }
                if (!seen.Add(key.Format())) { p.Dropped++; continue; }
                // Columns past MaxColumns are counted in Cut, not Dropped. Because the duplicate
                // check runs first, a duplicate after the cap still counts as Dropped.
                if (p.Columns.Count >= MaxColumns) { p.Cut++; continue; }
                PresetColumn pc = new PresetColumn { Key = key };
                // A width that is present but outside 40..600, or not a number, is counted in
                // WidthsFixed, and the column is kept without a width.
                if (c.Has("width")) {
                    long w = c.Long("width", -1);
                    if (w >= 40 && w <= 600) pc.Width = (int)w;
                    else p.WidthsFixed++;
                }
                p.Columns.Add(pc);
            }
            // Fails when every entry was dropped or cut.
            if (p.Columns.Count == 0) throw new PresetException("columns");
            if (p.Cut > 0) p.Notes.Add("cut");
            List<object> sort = o.Arr("sort");
            if (sort != null) foreach (object x in sort) {
                JObject s = x as JObject;
                ColumnKey key;
                // A sort entry is skipped quietly when the limit of four is reached, when it is
                // malformed, or when its key did not appear among the parsed column keys.
                if (p.Sort.Count >= MaxSort || s == null || !ColumnKey.TryParse(s.Str("key"), out key) || !seen.Contains(key.Format())) continue;
                string dir = s.Str("dir");
                // The direction must be exactly "asc" or "desc"; anything else skips the entry.
                if (dir != "asc" && dir != "desc") continue;
                p.Sort.Add(new PresetSort { Key = key, Desc = dir == "desc" });
            }
            return p;
        }

        /// <summary>
        /// Writes the fields FromJson reads. Class is left out when null and sort when empty. The
        /// "studio" stamp is added only when withStudio is set, which FileBytes does and Code does
        /// not.
        /// </summary>
        public static JObject ToJson(ColumnPreset p, bool withStudio) {
            JObject o = new JObject();
            o["format"] = Format;
            o["formatVersion"] = (long)FormatVersion;
            JObject nm = new JObject();
            nm["uk"] = p.NameUk ?? "";
            nm["en"] = p.NameEn ?? "";
            o["name"] = nm;
            o["rows"] = p.Rows;
            if (p.Class != null) o["class"] = p.Class;
            List<object> cols = new List<object>();
            foreach (PresetColumn c in p.Columns) {
                JObject x = new JObject();
                x["key"] = c.Key.Format();
                if (c.Width.HasValue) x["width"] = (long)c.Width.Value;
                cols.Add(x);
            }
            o["columns"] = cols;
            if (p.Sort.Count > 0) {
                List<object> s = new List<object>();
                foreach (PresetSort c in p.Sort) {
                    JObject x = new JObject();
                    x["key"] = c.Key.Format();
                    x["dir"] = c.Desc ? "desc" : "asc";
                    s.Add(x);
                }
                o["sort"] = s;
            }
            if (withStudio) o["studio"] = "0.3.1-beta";
            return o;
        }

        public static byte[] FileBytes(ColumnPreset p) { return Json.WriteBytes(ToJson(p, true)); }

        /// <summary>
        /// Keeps letters, digits, '-', '_' and spaces, turns every other character into '_', and
        /// stops after 60 output characters. For example, "AK/74 set" becomes "AK_74 set". A name
        /// that is empty after trimming becomes "columns".
        /// </summary>
        public static string SafeFileName(string name) {
            StringBuilder sb = new StringBuilder();
            string s = (name ?? "").Trim();
            for (int i = 0; i < s.Length; i++) {
                char ch = s[i];
                if (Char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' || ch == ' ') sb.Append(ch);
                else sb.Append('_');
                if (sb.Length >= 60) break;
            }
            string r = sb.ToString().Trim();
            return r.Length == 0 ? "columns" : r;
        }

        public static string Dir(string workspace) { return Path.Combine(workspace, "Tables", "Columns"); }

        /// <summary>
        /// The file name comes from the English name, falling back to the Ukrainian one, so two
        /// presets whose names reduce to the same safe name map to the same path.
        /// </summary>
        public static string Save(ColumnPreset p, string workspace) {
            string dir = Dir(workspace);
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, SafeFileName(p.Name("en").Length > 0 ? p.Name("en") : p.Name("uk")) + Extension);
            TableExport.Save(path, FileBytes(p));
            return path;
        }

        /// <summary>
        /// Checks the size from file metadata before reading and also passes MaxBytes to
        /// ReadShared; a read error's code and argument are passed on as a PresetException.
        /// </summary>
        public static ColumnPreset Read(string path, GameIndex gi) {
            FileInfo fi = new FileInfo(path);
            if (!fi.Exists) throw new FileNotFoundException(path);
            if (fi.Length > MaxBytes) throw new PresetException("toobig", fi.Length.ToString(CultureInfo.InvariantCulture));
            byte[] buffer;
            try { buffer = TableFile.ReadShared(path, MaxBytes); }
            catch (TableFileException e) { throw new PresetException(e.Code, e.Arg); }
            return FromBytes(buffer, gi);
        }

        /// <summary>
        /// Builds the code from ToJson without the studio stamp.
        /// </summary>
        public static string Code(ColumnPreset p) { return ModShare.CodeWith(Prefix, ToJson(p, false)); }
        /// <summary>
        /// A cheap check that the prefix appears once the text is unescaped; it does not check that
        /// the code is valid.
        /// </summary>
        public static bool LooksLikeCode(string text) { return text != null && ModShare.Unescaped(text).IndexOf(Prefix, StringComparison.Ordinal) >= 0; }
        public static string FindCode(string text) { return ModShare.FindCodeWith(text, CodeRx); }

        /// <summary>
        /// Locates a code in the text, unpacks it to at most MaxBytes bytes, and then applies the
        /// same checks as a file; a missing code or any unpack error becomes "code".
        /// </summary>
        public static ColumnPreset ParseCode(string text, GameIndex gi) {
            if (text != null && text.Length > MaxBytes) throw new PresetException("toobig");
            string hit = FindCode(text);
            if (hit == null) throw new PresetException("code");
            byte[] data;
            try { data = ModShare.UnpackCode(hit, Prefix, MaxBytes); }
            catch (ZmsException) { throw new PresetException("code"); }
            return FromBytes(data, gi);
        }
    }
}
