using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Safety;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Edit
{
    /// <summary>One logged tweak: its value and the anchor vanilla had when it was made.</summary>
    public sealed class EditEntry
    {
        public JObject Raw;

        /// <summary>
        /// The entry wraps the project's own object, so setters write straight into the project
        /// data.
        /// </summary>
        public EditEntry(JObject raw) => Raw = raw;

        public string Id { get { return Raw.Str("id"); } set { Raw["id"] = value; } }
        public string Pack { get { return Raw.Str("pack"); } }
        public string Bin { get { return Raw.Str("bin"); } }
        public string Root { get { return Raw.Str("root"); } }

        /// <summary>The cfg behind the .bin: what the UI groups and saves by.</summary>
        public string Group
        {
            get
            {
                string b = Bin;
                // "weapons.cfg.bin" groups as "weapons"; a bare ".cfg.bin" or any other name is
                // kept as is, and null becomes "".
                return b != null && b.Length > ".cfg.bin".Length && b.EndsWith(".cfg.bin", StringComparison.Ordinal)
                    ? b.Substring(0, b.Length - ".cfg.bin".Length) : b ?? "";
            }
        }

        /// <summary>The layer a group of this pack belongs to, for display and grouping.</summary>
        public string Layer { get { return Model.Packs.LayerOf(Pack); } }

        public List<string> Path
        {
            get
            {
                var list = new List<string>();
                foreach (var e in Raw.Arr("path") ?? new List<object>())
                {
                    // Non-string path items become "", so a damaged path still yields a key
                    // instead of throwing.
                    list.Add(e as string ?? "");
                }
                return list;
            }
        }

        /// <summary>The slash-joined form of the path, for display and keys.</summary>
        public string PathText { get { return string.Join("/", Path.ToArray()); } }

        public string Kind { get { return Raw.Str("kind"); } }
        public string Value { get { return Raw.Str("value"); } set { Raw["value"] = value; } }
        public string Vanilla { get { return Raw.Str("vanilla"); } set { Raw["vanilla"] = value; } }
        public JObject Anchor { get { return Raw.Obj("anchor") ?? new JObject(); } }

        /// <summary>Unique per project: pack + bin + root + path.</summary>
        public string Key { get { return Pack + "|" + Bin + "|" + Root + "|" + PathText; } }

        /// <summary>The stored scalar as a number (bool counts as 0/1), for the editor.</summary>
        public double NumericValue()
        {
            if (Kind == "bool")
            {
                // Any stored value other than "true" counts as 0.
                return Value == "true" ? 1 : 0;
            }
            // A trailing "%" is dropped so percent values parse; Value must not be null or this
            // throws.
            string s = Value.TrimEnd('%');
            return double.Parse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>Build a new edit's raw object, normalizing the value to cfg source text.</summary>
        public static EditEntry Create(string id, Model.Record rec, IList<string> path, string kind,
            double value, string vanilla, string fieldId, JObject anchor, string binSha, JObject origin)
        {
            var e = new JObject
            {
                ["id"] = id,
                ["pack"] = rec.Pack,
                ["bin"] = rec.Bin,
                ["root"] = rec.Key,
                ["path"] = new List<object>(path),
                ["kind"] = kind,
                ["value"] = Canonical(kind, value),
                ["vanilla"] = vanilla,
                ["fieldId"] = fieldId,
                ["anchor"] = anchor ?? new JObject(),
                ["scope"] = "record",
                ["origin"] = origin ?? UserOrigin(),
                ["binSha256"] = binSha,
                ["display"] = new JObject
                {
                    ["sid"] = rec.Sid ?? rec.Key,
                    ["uk"] = rec.NameUk,
                    ["en"] = rec.NameEn,
                },
            };
            return new EditEntry(e);
        }

        public static JObject UserOrigin()
        {
            return new JObject { ["type"] = "user" };
        }

        public static string Canonical(string kind, double value)
        {
            // Any non-zero value becomes "true".
            if (kind == "bool")
            {
                return value == 0 ? "false" : "true";
            }
            if (kind == "int")
            {
                // Values outside the int range are refused with the int maximum in the message;
                // the cast then truncates any fraction.
                if (value < -2147483648.0 || value > 2147483647.0)
                {
                    throw new ZmsException("E06", "maximum is " + int.MaxValue.ToString(CultureInfo.InvariantCulture));
                }
                return checked((long)value).ToString(CultureInfo.InvariantCulture);
            }
            return ValueLexer.RenderFloat(value);
        }
    }

#if ZMS_023 // 0.2.3 copy of Project: the build uses ZoneModStudio src/Core/Edit/Project.cs
    /// <summary>The user's mod: id, name, anchors, and the list of edits. Serializes to a single JSON file.</summary>
    public sealed class Project
    {
        /// <summary>
        /// New projects are written as format 1 and move to 2 only when a save needs it.
        /// </summary>
        public const int FormatVersion = 1;
        /// <summary>Format 2 adds disabled edits, rules and imported data.</summary>
        public const int MaxFormat = 2;
        public const string EditsList = "edits";
        public const string DisabledList = "disabledEdits";
        public const string RulesList = "rules";

        /// <summary>
        /// Matches what Create produces: a valid mod name, "_" and six lowercase hex characters, up
        /// to 40 in all.
        /// </summary>
        public static readonly Regex ModKeyPattern = new Regex("^[A-Za-z0-9_]{1,40}$");

        public JObject Data;
        public string FilePath;
        /// <summary>A file written by a newer Studio: shown read-only, never rewritten.</summary>
        public bool ReadOnly;

        public string Id { get { return Data.Str("id"); } }
        public string ModName { get { return Data.Str("modName"); } set { Data["modName"] = value; } }
        public string ModKey { get { return Data.Str("modKey"); } }
        public string ModVersion { get { return Data.Str("modVersion") ?? "1.0.0"; } }
        public JObject Game { get { return Data.Ensure("game"); } }
        /// <summary>
        /// A missing settings object or placement both read as "top".
        /// </summary>
        public string Placement { get { var s = Data.Obj("settings"); return s == null ? "top" : s.Str("placement") ?? "top"; } }
        /// <summary>
        /// A missing includeEditions counts as true, the same default that Create writes.
        /// </summary>
        public bool IncludeEditions { get { var s = Data.Obj("settings"); return s == null || !s.Has("includeEditions") || s.Bool("includeEditions", false); } }

        /// <summary>Stable identity of the tweak list, so a rebuild can be linked
        /// to its .record: the same tweaks give the same hash any time, in any
        /// order, and on any machine.</summary>
        public string EditsHash()
        {
            var parts = new List<string>();
            foreach (var e in Edits)
            {
                // Parts are sorted below, so the hash does not depend on edit order; the anchor is
                // written compactly so layout whitespace has no effect.
                parts.Add(e.Key + "=" + e.Value + "|" + Json.Compact(e.Raw.Obj("anchor") ?? new JObject()));
            }
            parts.Sort(StringComparer.Ordinal);
            // The leading tag and settings lines are part of the hash, so renaming the mod or
            // changing placement also changes it.
            string text = "zms-edits-v1\nname:" + ModName + "\nkey:" + ModKey +
                "\nplacement:" + Placement + "\neditions:" + (IncludeEditions ? "1" : "0") + "\n" + string.Join("\n", parts.ToArray());
            return Hex.Sha256(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>The tweaks in file order. The raw objects stay inside the project.</summary>
        public List<EditEntry> Edits
        {
            get
            {
                var list = new List<EditEntry>();
                var e = Data.Arr(EditsList);
                if (e != null)
                {
                    foreach (var o in e)
                    {
                        // Each entry wraps the stored object without copying it; a non-object item
                        // in the list throws here.
                        list.Add(new EditEntry((JObject)o));
                    }
                }
                return list;
            }
        }

        //--- create / load / save ------------------------------------------------

        public static Project Create(string modName, string titleUk, string titleEn, string author)
        {
            if (!GameWriteGate.IsValidModName(modName))
            {
                throw new ZmsException("E08", modName ?? "");
            }
            string id = Guid.NewGuid().ToString("D");
            // The key takes six lowercase hex characters of the new GUID, for example
            // "MyMod_3f2a9c".
            string key = modName + "_" + id.Replace("-", "").Substring(0, 6).ToLowerInvariant();
            var data = new JObject
            {
                ["format"] = "zms-project",
                ["formatVersion"] = FormatVersion,
                ["studioVersion"] = "0.2.3-beta",
                ["id"] = id,
                ["modName"] = modName,
                ["modKey"] = key,
                ["title"] = new JObject { ["uk"] = titleUk ?? "", ["en"] = titleEn ?? "" },
                ["description"] = new JObject { ["uk"] = "", ["en"] = "" },
                ["author"] = author ?? "",
                ["modVersion"] = "1.0.0",
                ["settings"] = new JObject { ["placement"] = "top", ["includeEditions"] = true },
                ["game"] = new JObject(),
                [EditsList] = new List<object>(),
                ["hooks"] = new JObject(),
            };
            return new Project { Data = data };
        }

        public static Project Load(string path)
        {
            JObject data;
            try
            {
                data = Json.ReadFile(path);
            }
            catch (Exception e)
            {
                throw new ZmsException("E22", Path.GetFileName(path) + ": " + e.Message, e);
            }
            if (data.Str("format") != "zms-project")
            {
                throw new ZmsException("E22", "not a Zone Mod Studio project: " + Path.GetFileName(path));
            }
            // A formatVersion that is present but not an integer number fails the load; a missing
            // one counts as format 1.
            var fv = data["formatVersion"] as JNumber;
            long v;
            if (fv != null && !fv.TryLong(out v))
            {
                throw new ZmsException("E22", "bad formatVersion in " + Path.GetFileName(path));
            }
            var p = new Project { Data = data, FilePath = path };
            // Newer files still load, but only to be shown; Save refuses to write them.
            if (data.Long("formatVersion", 0) > MaxFormat)
            {
                p.ReadOnly = true;
            }
            if (!GameWriteGate.IsValidModName(p.ModName) || string.IsNullOrEmpty(p.ModKey) || !ModKeyPattern.IsMatch(p.ModKey))
            {
                throw new ZmsException("E22", "bad modName or modKey");
            }
            return p;
        }

        public void Save(string path = null)
        {
            if (ReadOnly)
            {
                throw new ZmsException("E22", "project was made by a newer Studio; it opens read-only");
            }
            path = path ?? FilePath;
            // Format preparation has to run before writing, because it may back up the old file
            // and change formatVersion.
            PrepareFormat(path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Writing to a temp file first and then swapping means a failed write never leaves a
            // half-written project.
            string tmp = path + ".tmp";
            File.WriteAllBytes(tmp, Json.WriteBytes(Data));
            if (File.Exists(path))
            {
                // File.Replace needs the target to exist, so a first save moves the temp file into
                // place instead.
                File.Replace(tmp, path, null);
            }
            else
            {
                File.Move(tmp, path);
            }
            FilePath = path;
        }

        /// <summary>The next edit id after the highest one in use. Nothing is reserved.</summary>
        public string NextEditId() { return "e" + (MaxId() + 1).ToString(); }

        /// <summary>Add or, for the same pack+bin+root+path, replace an edit. Keeps the id.</summary>
        public EditEntry Upsert(EditEntry e) { return UpsertIn(EditsList, e); }

        /// <summary>Remove by id (falls back to the full key). Returns false if absent.</summary>
        public bool Remove(string idOrKey) { return RemoveFrom(EditsList, idOrKey); }

        /// <summary>Pin the project to the vanilla game it is built against.</summary>
        public void StampGame(Index.GameIndex gi)
        {
            var g = Game;
            var m = gi.Meta.Obj("game");
            g["buildKey"] = gi.BuildKey;
            g["exeSha256"] = m == null ? null : m.Str("exeSha256");
            g["projectVersion"] = m == null ? null : m.Str("projectVersion");
            g["steamBuildId"] = m == null ? null : m.Str("steamBuildId");
        }

        public int Format
        {
            // A missing formatVersion counts as format 1.
            get { return (int)Data.Long("formatVersion", 1); }
        }

        /// <summary>A top-level list as raw objects. If absent and create, make it. Format-1 projects have neither list.</summary>
        public List<object> ListRaw(string name, bool create)
        {
            var l = Data.Arr(name);
            if (l == null && create)
            {
                l = new List<object>();
                Data[name] = l;
            }
            return l;
        }

        public List<EditEntry> Disabled { get { return Entries(DisabledList); } }

        public List<EditEntry> Entries(string list)
        {
            var res = new List<EditEntry>();
            var l = Data.Arr(list);
            if (l != null)
            {
                foreach (var o in l)
                {
                    res.Add(new EditEntry((JObject)o));
                }
            }
            return res;
        }

        public int EditCount { get { var l = Data.Arr(EditsList); return l == null ? 0 : l.Count; } }
        public int DisabledCount { get { var l = Data.Arr(DisabledList); return l == null ? 0 : l.Count; } }
        public List<object> Rules { get { return Data.Arr(RulesList) ?? new List<object>(); } }
        public JObject Imported { get { return Data.Obj("imported"); } }

        /// <summary>The persistent identity of a tweak: pack, bin, root and path.</summary>
        public static string KeyOf(JObject raw)
        {
            if (raw == null)
            {
                return null;
            }
            var sb = new StringBuilder();
            sb.Append(raw.Str("pack")).Append('|').Append(raw.Str("bin")).Append('|').Append(raw.Str("root")).Append('|');
            var p = raw.Arr("path");
            if (p != null)
            {
                for (int i = 0; i < p.Count; i++)
                {
                    if (i > 0)
                    {
                        sb.Append('/');
                    }
                    // Path items are cast directly, so a non-string item throws here, unlike
                    // EditEntry.Path, which maps it to "".
                    sb.Append((string)p[i]);
                }
            }
            return sb.ToString();
        }

        private ListIndex IndexOf(string list)
        {
            var l = ListRaw(list, false);
            ListIndex idx;
            indexes.TryGetValue(list, out idx);
            // The cached index is reused only while the list object and its count are unchanged;
            // an in-place swap of the same size slips through, which is why callers check KeyOf at
            // the position found.
            if (idx != null && ReferenceEquals(idx.Source, l) && l != null && idx.Count == l.Count)
            {
                return idx;
            }
            idx = new ListIndex { Source = l, Count = l == null ? 0 : l.Count };
            if (l != null)
            {
                for (int i = 0; i < l.Count; i++)
                {
                    string k = KeyOf(l[i] as JObject);
                    if (k != null && !idx.Pos.ContainsKey(k))
                    {
                        // With duplicate keys only the first is found.
                        idx.Pos[k] = i; // first occurrence wins
                    }
                }
            }
            indexes[list] = idx;
            return idx;
        }

        /// <summary>Drop the indexes: the lists were changed outside this class.</summary>
        public void Invalidate()
        {
            indexes.Clear();
            maxId = -1;
            maxIdSource = null;
        }

        public EditEntry Find(string list, string key)
        {
            var l = ListRaw(list, false);
            if (l == null || key == null)
            {
                return null;
            }
            int pos;
            if (IndexOf(list).Pos.TryGetValue(key, out pos) && pos < l.Count)
            {
                var o = (JObject)l[pos];
                // A position whose key no longer matches means the list was changed elsewhere; the
                // index is rebuilt once and looked up again.
                if (KeyOf(o) == key)
                {
                    return new EditEntry(o);
                }
                Invalidate(); // the list was edited elsewhere; rebuild once
                if (IndexOf(list).Pos.TryGetValue(key, out pos))
                {
                    return new EditEntry((JObject)l[pos]);
                }
            }
            return null;
        }

        public EditEntry FindEdit(string key) { return Find(EditsList, key); }
        public EditEntry FindDisabled(string key) { return Find(DisabledList, key); }

        /// <summary>Add, or replace a same-identity entry, using the index.</summary>
        public EditEntry UpsertIn(string list, EditEntry e)
        {
            var l = ListRaw(list, true);
            var idx = IndexOf(list);
            string key = e.Key;
            int pos;
            // On replace the old id is kept, so references by id survive; the count is unchanged,
            // so the index stays valid.
            if (idx.Pos.TryGetValue(key, out pos) && pos < l.Count && KeyOf((JObject)l[pos]) == key)
            {
                var old = new EditEntry((JObject)l[pos]);
                e.Id = old.Id;
                l[pos] = e.Raw;
                return e;
            }
            l.Add(e.Raw);
            // Appending updates the index in place instead of rebuilding it.
            idx.Pos[key] = l.Count - 1;
            idx.Count = l.Count;
            NoteId(e.Id);
            return e;
        }

        /// <summary>Remove by id (falls back to the full key). Returns false if absent.</summary>
        public bool RemoveFrom(string list, string idOrKey)
        {
            var l = ListRaw(list, false);
            if (l == null || idOrKey == null)
            {
                return false;
            }
            int found = -1;
            int pos;
            // The index holds keys only, so an id always takes the linear scan below; only the
            // first match is removed.
            if (IndexOf(list).Pos.TryGetValue(idOrKey, out pos) && pos < l.Count && KeyOf((JObject)l[pos]) == idOrKey)
            {
                found = pos;
            }
            else
            {
                for (int i = 0; i < l.Count; i++)
                {
                    var o = (JObject)l[i];
                    if (o.Str("id") == idOrKey || KeyOf(o) == idOrKey)
                    {
                        found = i;
                        break;
                    }
                }
            }
            if (found < 0)
            {
                return false;
            }
            l.RemoveAt(found);
            // Removal shifts later positions, so the index for this list is dropped.
            indexes.Remove(list);
            return true;
        }

        /// <summary>Remove many by key with one index rebuild. Used when deleting a group.</summary>
        public int RemoveMany(string list, ICollection<string> keys)
        {
            var l = ListRaw(list, false);
            if (l == null || keys.Count == 0)
            {
                return 0;
            }
            // An existing HashSet is used as it is, with its own comparer.
            var set = keys as HashSet<string> ?? new HashSet<string>(keys, StringComparer.Ordinal);
            var keep = new List<object>(l.Count);
            int removed = 0;
            foreach (var o in l)
            {
                if (set.Contains(KeyOf((JObject)o)))
                {
                    removed++;
                    continue;
                }
                keep.Add(o);
            }
            if (removed > 0)
            {
                // The list is refilled in place so the same object stays in Data and in the cached
                // sources.
                l.Clear();
                l.AddRange(keep);
                indexes.Remove(list);
            }
            return removed;
        }

        private readonly Dictionary<string, ListIndex> indexes = new Dictionary<string, ListIndex>(StringComparer.Ordinal);

        private sealed class ListIndex
        {
            public object Source;
            public int Count;
            public readonly Dictionary<string, int> Pos = new Dictionary<string, int>(StringComparer.Ordinal);
        }
        private int maxId = -1;
        private object maxIdSource;
        private object maxIdDisSource;

        /// <summary>Record a possibly hand-edited id so the next one stays free.</summary>
        private void NoteId(string id)
        {
            int n;
            // Only updates an already computed maximum; if none is cached, MaxId recomputes it
            // from the lists later.
            if (maxId >= 0 && id != null && id.StartsWith("e", StringComparison.Ordinal) &&
                int.TryParse(id.Substring(1), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out n) && n > maxId)
            {
                maxId = n;
            }
        }

        private int MaxId()
        {
            var l = Data.Arr(EditsList);
            var d = Data.Arr(DisabledList);
            // The cache holds only while both list objects are the same ones it was computed from.
            if (maxId >= 0 && ReferenceEquals(maxIdSource, l) && ReferenceEquals(maxIdDisSource, d))
            {
                return maxId;
            }
            int n = 0;
            // Ids are drawn from enabled and disabled edits alike, so restoring a disabled edit
            // never clashes with a new id.
            foreach (var list in new List<object>[] { l, d })
            {
                if (list != null)
                {
                    // Ids that are not "e" followed by an integer are ignored; with none the
                    // maximum is 0, so the first id is "e1".
                    foreach (JObject o in list)
                    {
                        string id = o.Str("id") ?? "";
                        int v;
                        if (id.StartsWith("e", StringComparison.Ordinal) && int.TryParse(id.Substring(1), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out v) && v > n)
                        {
                            n = v;
                        }
                    }
                }
            }
            maxId = n;
            maxIdSource = l;
            maxIdDisSource = d;
            return n;
        }

        /// <summary>Reserve the next tweak id before asking the user to confirm,
        /// so no other caller gets the same id in between.</summary>
        public string ReserveEditId()
        {
            // Raising the cached maximum is what makes the next reservation or NextEditId skip
            // this id.
            int n = MaxId() + 1;
            maxId = n;
            return "e" + n.ToString();
        }

        public static string OriginType(JObject raw)
        {
            var o = raw == null ? null : raw.Obj("origin");
            // An edit with no origin, or no type, counts as a user edit.
            return o == null ? "user" : o.Str("type") ?? "user";
        }
        public static readonly string[] KeyOrder = new[] { "format", "formatVersion", "studioVersion", "id", "modName", "modKey", "title",
            "description", "author", "modVersion", "settings", "game", "edits", "disabledEdits", "rules", "imported", "hooks" };

        public static readonly string[] V1Origins = new[] { "user", "inheritor" };

        /// <summary>Does this project use anything only format 2 can hold: disabled
        /// edits, rules, imported data, or edits of another origin?</summary>
        public bool NeedsV2()
        {
            var d = Data.Arr(DisabledList);
            if (d != null && d.Count > 0)
            {
                return true;
            }
            var rules = Data.Arr(RulesList);
            if (rules != null && rules.Count > 0)
            {
                return true;
            }
            var imp = Data.Obj("imported");
            if (imp != null && imp.Count > 0)
            {
                return true;
            }
            var e = Data.Arr(EditsList);
            if (e != null)
            {
                foreach (var o in e)
                {
                    if (Array.IndexOf(V1Origins, OriginType(o as JObject)) < 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>Called right before writing: format 1 stays format 1 while
        /// nothing modern is used, and a real format-1 file is backed up first.</summary>
        public string BackupV1Path;
        public bool UpgradedOnSave;
        private void PrepareFormat(string path)
        {
            UpgradedOnSave = false;
            if (Format < 2)
            {
                // While nothing needs format 2, empty format-2 lists are dropped so the file stays
                // a plain format-1 file.
                if (!NeedsV2())
                {
                    // Only format-2-only lists may be present and empty; drop them.
                    foreach (var empty in new[] { DisabledList, RulesList })
                    {
                        var l = Data.Arr(empty);
                        if (l != null && l.Count == 0)
                        {
                            Data.Remove(empty);
                        }
                    }
                    var imp = Data.Obj("imported");
                    if (imp != null && imp.Count == 0)
                    {
                        Data.Remove("imported");
                    }
                    return;
                }
                // The backup is taken only once per upgrade and never overwrites an earlier
                // backup: ".bak-v1", then ".bak-v1-2", ".bak-v1-3" and so on.
                if (path != null && File.Exists(path))
                {
                    string bak = path + ".bak-v1";
                    int n = 2;
                    while (File.Exists(bak))
                    {
                        bak = path + ".bak-v1-" + n.ToString(CultureInfo.InvariantCulture);
                        n++;
                    }
                    File.Copy(path, bak);
                    BackupV1Path = bak;
                }
                // Written as FormatVersion + 1, which is 2.
                Data["formatVersion"] = FormatVersion + 1;
                UpgradedOnSave = true;
                Diag.Log.Info("project " + ModName + " is saved in format 2 for the first time" +
                    (BackupV1Path != null ? "; the old file is kept as " + Path.GetFileName(BackupV1Path) : ""));
            }
            // Reached for format 2 and for a fresh upgrade: both lists are always present in a
            // format-2 file.
            ListRaw(DisabledList, true);
            ListRaw(RulesList, true);
            Order();
        }

        /// <summary>Keep the file readable with the top keys in their canonical order.</summary>
        public void Order()
        {
            // Keys outside KeyOrder keep their relative order after the known ones.
            var wanted = new List<string>(Data.Keys);
            var order = new List<string>();
            foreach (var k in KeyOrder)
            {
                if (Data.Has(k))
                {
                    order.Add(k);
                }
            }
            foreach (var k in wanted)
            {
                if (!order.Contains(k))
                {
                    order.Add(k);
                }
            }
            bool same = true;
            for (int i = 0; i < order.Count && same; i++)
            {
                same = wanted[i] == order[i];
            }
            if (same)
            {
                return;
            }
            // Removing and adding each key again in order moves it to the end, which rebuilds the
            // wanted order.
            foreach (var k in order)
            {
                var v = Data[k];
                Data.Remove(k);
                Data[k] = v;
            }
        }
    }
#endif
}
