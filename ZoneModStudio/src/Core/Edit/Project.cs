using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using ZoneModStudio.Core;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Safety;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Edit
{
    /// <summary>
    /// The .zmsproj file: the mod's name and key, the games it targets, and — above all — every
    /// field edit made in it. Edits live here, not in a pack, so the project is the source of truth.
    /// </summary>
    public sealed class Project
    {
        public const int FormatVersion = 1;
        /// <summary>
        /// Files above this load read-only. Create writes FormatVersion, and saves raise it only as
        /// far as 3.
        /// </summary>
        public const int MaxFormat = 3;
        public const string EditsList = "edits";
        public const string DisabledList = "disabledEdits";
        public const string RulesList = "rules";
        public const string RecordsList = "records";
        public const string NeedsPacksKey = "needsPacks";
        public const string AssetsList = "assets";
        public const string CountersKey = "counters";
        /// <summary>
        /// From 1 to 40 ASCII letters, digits or underscores.
        /// </summary>
        public static readonly Regex ModKeyPattern = new Regex("^[A-Za-z0-9_]{1,40}$");

        /// <summary>The canonical order of the top-level keys.</summary>
        public static readonly string[] KeyOrder = new[] { "format", "formatVersion", "studioVersion", "id", "modName", "modKey", "title", "description", "author", "modVersion", "settings", "game", "needsPacks", "edits", "disabledEdits", "records", "assets", "counters", "rules", "imported", "hooks" };
        /// <summary>The edit origins a format-1 file can say.</summary>
        public static readonly string[] V1Origins = new[] { "user", "inheritor" };
        public static readonly string[] RecordKinds = new[] { "clone", "addition", "stash", "guidepoint", "zone", "relations", "faction", "scene", "upgrade" };
        public static readonly string[] CloneClasses = new[] { "consumable", "artifact", "grenade", "armour", "weapon", "ammo" };
        /// <summary>Record keys left out of the records fingerprint.</summary>
        public static readonly string[] HashSkips = new[] { "binSha256", "vanilla", "frozen", "built" };

        /// <summary>The raw JSON object.</summary>
        public JObject Data;
        public string FilePath;

        /// <summary>A project written by a NEWER Studio: opens, never saves.</summary>
        public bool ReadOnly;

        /// <summary>Set by the last save when it moved the file to a newer format.</summary>
        public bool UpgradedOnSave;
        public string BackupV1Path;
        public string BackupV2Path;

        public string Id { get { return Data.Str("id"); } }
        public string ModName { get { return Data.Str("modName"); } set { Data["modName"] = value; } }
        public string ModKey { get { return Data.Str("modKey"); } }
        public string ModVersion { get { return Data.Str("modVersion") ?? "1.0.0"; } }
        public JObject Game { get { return Data.Ensure("game"); } }
        public string Placement { get { JObject s = Data.Obj("settings"); string p = s == null ? null : s.Str("placement"); return p ?? "top"; } }

        /// <summary>
        /// Whether to edit every copy a section reference points at (the default) or only the
        /// canonical one the tables point at.
        /// </summary>
        public bool IncludeEditions
        {
            // Missing settings or a missing includeEditions both count as true.
            get { JObject s = Data.Obj("settings"); return s == null || !s.Has("includeEditions") || s.Bool("includeEditions", false); }
        }

        /// <summary>
        /// The fingerprint of the resolved edit list — also what a build recipe records. Each edit
        /// goes in with its key, value and restore anchor, together with the mod's name, key,
        /// placement and editions setting.
        /// </summary>
        public string EditsHash()
        {
            List<string> parts = new List<string>();
            foreach (EditEntry e in Edits)
                parts.Add(e.Key + "=" + e.Value + "|" + Json.Compact(e.Raw.Obj("anchor") ?? new JObject()));
            // Sorting makes the hash independent of edit order. Disabled edits do not take part.
            parts.Sort(StringComparer.Ordinal);
            // Any change to this text, its order or its field labels changes every hash, and every
            // recorded build would then look stale.
            string canon = "zms-edits-v1\nname:" + ModName + "\nkey:" + ModKey + "\n" +
                "placement:" + Placement + "\neditions:" + (IncludeEditions ? "1" : "0") + "\n" + string.Join("\n", parts.ToArray());
            return Hex.Sha256(Encoding.UTF8.GetBytes(canon));
        }

        public List<EditEntry> Edits
        {
            get
            {
                List<EditEntry> list = new List<EditEntry>();
                List<object> raw = Data.Arr(EditsList);
                // Each element must be an object. Unlike Records, nothing is skipped here.
                if (raw != null) foreach (object o in raw) list.Add(new EditEntry((JObject)o));
                return list;
            }
        }

        /// <summary>A new, empty project. Raises <see cref="ZmsException"/> E08 on an unusable name.</summary>
        public static Project Create(string modName, string titleUk, string titleEn, string author)
        {
            if (!GameWriteGate.IsValidModName(modName)) throw new ZmsException("E08", modName ?? "");
            if (GameWriteGate.IsReservedModName(modName)) throw new ZmsException("E08", "name.reserved: " + modName);
            if (GameWriteGate.EndsWithDigitSegment(modName))
                throw new ZmsException("E44", modName + " → " + GameWriteGate.SuggestNewModName(modName));
            string id = Guid.NewGuid().ToString("D");
            JObject d = new JObject();
            d["format"] = "zms-project"; d["formatVersion"] = FormatVersion; d["studioVersion"] = "0.3.1-beta";
            d["id"] = id;
            d["modName"] = modName;
            // Load requires the key to match ModKeyPattern, so the name plus these seven
            // characters must stay within 40 letters, digits or underscores. Example: name "MyMod"
            // with an id beginning "3f2a9c1e" gives "MyMod_3f2a9c".
            d["modKey"] = modName + "_" + id.Replace("-", "").Substring(0, 6).ToLowerInvariant();
            JObject title = new JObject(); title["uk"] = titleUk ?? ""; title["en"] = titleEn ?? "";
            d["title"] = title;
            JObject desc = new JObject(); desc["uk"] = ""; desc["en"] = "";
            d["description"] = desc;
            d["author"] = author ?? "";
            d["modVersion"] = "1.0.0";
            JObject settings = new JObject(); settings["placement"] = "top"; settings["includeEditions"] = true;
            d["settings"] = settings;
            d["game"] = new JObject();                // filled by StampGame
            d[EditsList] = new List<object>();
            d["hooks"] = new JObject();
            return new Project { Data = d };
        }

        public static Project Load(string path)
        {
            JObject d;
            try { d = Json.ReadFile(path); }
            catch (Exception ex) { throw new ZmsException("E22", Path.GetFileName(path) + ": " + ex.Message, ex); }
            if (d.Str("format") != "zms-project") throw new ZmsException("E22", "not a Zone Mod Studio project: " + Path.GetFileName(path));
            JNumber fv = d["formatVersion"] as JNumber;
            long n;
            // formatVersion may be absent, and Format then reads 1. If it is present, it must be
            // an integer.
            if (fv != null && !fv.TryLong(out n)) throw new ZmsException("E22", "bad formatVersion in " + Path.GetFileName(path));
            Project p = new Project { Data = d, FilePath = path };
            // A newer file still loads. Only Save refuses it.
            if (d.Long("formatVersion", 0) > MaxFormat) p.ReadOnly = true;   // newer than this Studio
            // This check runs after ReadOnly is set, so even a newer file is rejected for a bad
            // name or key.
            if (!GameWriteGate.IsValidModName(p.ModName) || string.IsNullOrEmpty(p.ModKey) || !ModKeyPattern.IsMatch(p.ModKey))
                throw new ZmsException("E22", "bad modName or modKey");
            return p;
        }

        /// <summary>Write atomically. Pass a new path for "Save As".</summary>
        public void Save(string path = null)
        {
            if (ReadOnly) throw new ZmsException("E22", "project was made by a newer Studio; it opens read-only");
            path = path ?? FilePath;
            // PrepareFormat runs before anything is written. It may copy the current file aside,
            // and it changes Data in memory: formatVersion, sections and key order.
            PrepareFormat(path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Writing to a side file and then swapping it in means a failed write leaves the
            // previous project file as it was.
            string tmp = path + ".tmp";
            File.WriteAllBytes(tmp, Json.WriteBytes(Data));
            // File.Replace needs an existing target, so a first save moves the temporary file into
            // place instead.
            if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
            // FilePath changes only after the write succeeded, so a Save As switches the project
            // to its new path.
            FilePath = path;
        }

        /// <summary>The id the next edit would get, without reserving it.</summary>
        public string NextEditId() { return "e" + (MaxId() + 1).ToString(); }
        public EditEntry Upsert(EditEntry e) { return UpsertIn(EditsList, e); }
        public bool Remove(string idOrKey) { return RemoveFrom(EditsList, idOrKey); }

        /// <summary>Record which game build the edits were made against.</summary>
        public void StampGame(GameIndex gi)
        {
            JObject g = Game;
            JObject meta = gi.Meta.Obj("game");
            g["buildKey"] = gi.BuildKey;
            // Without game metadata these keys are still written, with null values.
            g["exeSha256"] = meta == null ? null : meta.Str("exeSha256");
            g["projectVersion"] = meta == null ? null : meta.Str("projectVersion");
            g["steamBuildId"] = meta == null ? null : meta.Str("steamBuildId");
        }

        public int Format { get { return (int)Data.Long("formatVersion", 1); } }

        /// <summary>The raw list under this key; with <paramref name="create"/> an absent one is added.</summary>
        public List<object> ListRaw(string name, bool create)
        {
            // The created list is stored in Data, so later additions to it land in the file.
            List<object> a = Data.Arr(name);
            if (a == null && create)
            {
                a = new List<object>();
                Data[name] = a;
            }
            return a;
        }

        // ------------------------------------------------------------------
        // The list editor. Find() must be sub-linear: _index maps a key to its slot and is rebuilt
        // only when the list reference or its count has changed since. UpsertIn() replaces a key's
        // value in place and keeps the index coherent; RemoveFrom() and RemoveMany() drop the
        // list's index so the next lookup rebuilds it.
        // ------------------------------------------------------------------

        /// <summary>Cached key→slot positions for one list. Never outlives its content: it is
        /// rebuilt whenever the list object or its count moves.</summary>
        private sealed class ListIndex
        {
            public object Source;
            public int Count;
            public readonly Dictionary<string, int> Pos = new Dictionary<string, int>(StringComparer.Ordinal);
        }
        /// <summary>
        /// One index per list name. Each one is rebuilt lazily by IndexOf.
        /// </summary>
        private readonly Dictionary<string, ListIndex> indexes = new Dictionary<string, ListIndex>(StringComparer.Ordinal);
        /// <summary>
        /// -1 means the maximum has not been computed. MaxId then rescans and NoteId does nothing.
        /// </summary>
        private int maxId = -1;
        private object maxIdSource;
        private object maxIdDisSource;

        /// <summary>The lookup key of an edit: pack|bin|root|path, the path segments joined by '/'.</summary>
        public static string KeyOf(JObject raw)
        {
            if (raw == null) return null;
            StringBuilder k = new StringBuilder();
            // A missing pack, bin or root adds nothing, so a missing field and an empty one give
            // the same key. Path elements must be strings.
            k.Append(raw.Str("pack")).Append('|').Append(raw.Str("bin")).Append('|').Append(raw.Str("root")).Append('|');
            List<object> path = raw.Arr("path");
            if (path != null) for (int i = 0; i < path.Count; i++) { if (i > 0) k.Append('/'); k.Append((string)path[i]); }
            return k.ToString();
        }

        private ListIndex IndexOf(string list)
        {
            List<object> arr = ListRaw(list, false);
            ListIndex ix;
            indexes.TryGetValue(list, out ix);
            // The index is rebuilt when the list is a different object, absent, or has a different
            // count. A reorder or a slot swap that keeps the same count goes unnoticed here, so
            // every caller re-checks KeyOf at the slot it gets back.
            if (ix == null || ix.Source != (object)arr || arr == null || ix.Count != arr.Count)
            {
                ix = new ListIndex { Source = arr, Count = arr == null ? 0 : arr.Count };
                if (arr != null)
                    for (int i = 0; i < arr.Count; i++)
                    {
                        string k = KeyOf(arr[i] as JObject);
                        // On a duplicate key the first slot wins, so Find, UpsertIn and the fast
                        // path of RemoveFrom all act on the earliest copy.
                        if (k != null && !ix.Pos.ContainsKey(k)) ix.Pos[k] = i;
                    }
                indexes[list] = ix;
            }
            return ix;
        }

        /// <summary>Drop the caches — for an edit this object cannot see (the Data tree reloaded
        /// wholesale on an undo). The next lookup rebuilds them from the current content.</summary>
        public void Invalidate()
        {
            indexes.Clear();
            // Resetting maxId alone forces MaxId to rescan, whatever the cached sources still
            // point at.
            maxId = -1;
            maxIdSource = null;
        }

        /// <summary>The edit with this Key, or null.</summary>
        public EditEntry Find(string list, string key)
        {
            List<object> arr = ListRaw(list, false);
            if (arr == null || key == null) return null;
            int p;
            if (IndexOf(list).Pos.TryGetValue(key, out p) && p < arr.Count)
            {
                JObject o = (JObject)arr[p];
                // This re-check catches a same-count change that IndexOf cannot see.
                if (KeyOf(o) == key) return new EditEntry(o);
                Invalidate();      // the slot moved — never answer from a stale position
                // This position comes from an index just rebuilt from the current content, so it
                // is used without a second check.
                if (IndexOf(list).Pos.TryGetValue(key, out p)) return new EditEntry((JObject)arr[p]);
            }
            return null;
        }
        public EditEntry FindEdit(string key) { return Find(EditsList, key); }
        public EditEntry FindDisabled(string key) { return Find(DisabledList, key); }

        /// <summary>Replace the edit with the same Key in place (it keeps its id), or append it.</summary>
        public EditEntry UpsertIn(string list, EditEntry e)
        {
            List<object> arr = ListRaw(list, true);
            ListIndex ix = IndexOf(list);
            string key = e.Key;
            int p;
            // On a replace the count is unchanged, so the index stays valid. The caller's id is
            // overwritten with the stored one, so the edit keeps its id.
            if (ix.Pos.TryGetValue(key, out p) && p < arr.Count && KeyOf((JObject)arr[p]) == key)
            {
                EditEntry old = new EditEntry((JObject)arr[p]);
                e.Id = old.Id;
                arr[p] = e.Raw;
                return e;
            }
            arr.Add(e.Raw);
            // Recording the new slot and count keeps the index matching the list, so the next
            // IndexOf does not rebuild it.
            ix.Pos[key] = arr.Count - 1;
            ix.Count = arr.Count;
            // This only raises an already computed maximum. While maxId is -1 it does nothing, and
            // MaxId rescans. The edits list stays the same object after an append, so without this
            // the MaxId cache would miss the new id.
            NoteId(e.Id);
            return e;
        }

        /// <summary>Remove the entry with this id or Key. False when there is none.</summary>
        public bool RemoveFrom(string list, string idOrKey)
        {
            List<object> arr = ListRaw(list, false);
            if (arr == null || idOrKey == null) return false;
            int at = -1;
            int p;
            // Only keys are indexed. An id such as "e5" misses here and falls through to the
            // linear scan, where the first entry matching by id or by key is removed.
            if (IndexOf(list).Pos.TryGetValue(idOrKey, out p) && p < arr.Count && KeyOf((JObject)arr[p]) == idOrKey)
                at = p;
            else
                for (int i = 0; i < arr.Count; i++)
                {
                    JObject o = (JObject)arr[i];
                    if (o.Str("id") == idOrKey || KeyOf(o) == idOrKey) { at = i; break; }
                }
            if (at < 0) return false;
            arr.RemoveAt(at);
            // Every slot after the removed one shifts down by one, so the whole index for this
            // list is dropped and rebuilt on the next lookup.
            indexes.Remove(list);
            return true;
        }

        /// <summary>Remove every entry whose Key is in <paramref name="keys"/>, in one pass. Returns the count removed.</summary>
        public int RemoveMany(string list, ICollection<string> keys)
        {
            List<object> arr = ListRaw(list, false);
            if (arr == null || keys.Count == 0) return 0;
            // A HashSet passed in is used as it is, with its own comparer. Any other collection is
            // copied with ordinal comparison.
            HashSet<string> set = keys as HashSet<string> ?? new HashSet<string>(keys, StringComparer.Ordinal);
            List<object> keep = new List<object>(arr.Count);
            int removed = 0;
            foreach (object o in arr)
            {
                if (set.Contains(KeyOf((JObject)o))) removed++;
                else keep.Add(o);
            }
            if (removed > 0)
            {
                // Clear and AddRange keep the same list object that Data holds, so nothing has to
                // be put back into Data.
                arr.Clear();
                arr.AddRange(keep);
                indexes.Remove(list);
            }
            return removed;
        }

        private void NoteId(string id)
        {
            int n;
            if (maxId >= 0 && id != null && id.StartsWith("e", StringComparison.Ordinal) &&
                int.TryParse(id.Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) && n > maxId)
                maxId = n;
        }

        /// <summary>The highest "e" number in use among the edits and the disabled edits; cached
        /// while both lists are the same objects.</summary>
        private int MaxId()
        {
            List<object> edits = Data.Arr(EditsList);
            List<object> dis = Data.Arr(DisabledList);
            // The cache holds only while both lists are the objects it was computed from. Appends
            // are covered by NoteId and ReserveEditId. Removals do not lower the cached maximum.
            if (maxId >= 0 && maxIdSource == (object)edits && maxIdDisSource == (object)dis) return maxId;
            int max = 0;
            foreach (List<object> l in new[] { edits, dis })
            {
                if (l == null) continue;
                foreach (object o in l)
                {
                    string id = ((JObject)o).Str("id") ?? "";
                    int n;
                    // Only "e" followed by an integer counts. "e07" counts as 7, and ids like
                    // "edit" or "e" are ignored.
                    if (id.StartsWith("e", StringComparison.Ordinal) && int.TryParse(id.Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) && n > max) max = n;
                }
            }
            maxId = max;
            maxIdSource = edits;
            maxIdDisSource = dis;
            return max;
        }

        /// <summary>A new edit id, reserved so the next call gives another.</summary>
        public string ReserveEditId()
        {
            // Storing n makes the next call return n + 1. With e3 and e7 in use, this returns "e8"
            // and then "e9". NextEditId would return "e8" both times.
            int n = MaxId() + 1;
            maxId = n;
            return "e" + n.ToString();
        }

        // ------------------------------------------------------------------
        // Project format 2: disabled edits, type and attachment rules and imports are kept in the
        // project file. A project is saved as format 2 only when it holds something format 1
        // cannot say (see NeedsV2).
        // ------------------------------------------------------------------

        /// <summary>Disabled edits: kept, never applied.</summary>
        public List<EditEntry> Disabled { get { return Entries(DisabledList); } }

        public List<EditEntry> Entries(string list)
        {
            List<EditEntry> result = new List<EditEntry>();
            List<object> raw = Data.Arr(list);
            if (raw != null) foreach (object o in raw) result.Add(new EditEntry((JObject)o));
            return result;
        }

        public int EditCount { get { List<object> e = Data.Arr(EditsList); return e == null ? 0 : e.Count; } }
        public int DisabledCount { get { List<object> d = Data.Arr(DisabledList); return d == null ? 0 : d.Count; } }

        /// <summary>Type and attachment rules, in mods.json's own shape.</summary>
        public List<object> Rules { get { return Data.Arr(RulesList) ?? new List<object>(); } }

        /// <summary>References this mod uses from a mod it depends on. May be null.</summary>
        public JObject Imported { get { return Data.Obj("imported"); } }

        /// <summary>Where a record or an override CAME FROM: "user" by default.</summary>
        public static string OriginType(JObject raw) { JObject o = raw == null ? null : raw.Obj("origin"); return (o == null ? null : o.Str("type")) ?? "user"; }

        /// <summary>True when the mod holds content a format-1 file cannot: a type or attachment
        /// rule, a disabled edit, an import, or an edit whose origin format 1 cannot say.</summary>
        public bool NeedsV2()
        {
            // An edit with no origin, or with no type in its origin, counts as "user", which
            // format 1 can say.
            List<object> dis = Data.Arr(DisabledList);
            if (dis != null && dis.Count > 0) return true;
            List<object> rules = Data.Arr(RulesList);
            if (rules != null && rules.Count > 0) return true;
            JObject imp = Data.Obj("imported");
            if (imp != null && imp.Count > 0) return true;
            List<object> edits = Data.Arr(EditsList);
            if (edits != null) foreach (object o in edits)
                if (Array.IndexOf(V1Origins, OriginType(o as JObject)) < 0) return true;   // a kind format 1 cannot say
            return false;
        }

        /// <summary>Bring the file up to date before it is written. A file that needs nothing newer
        /// loses its empty newer sections; one that does is moved to format 2 or 3, the old file
        /// copied aside first.</summary>
        private void PrepareFormat(string path)
        {
            // A save that does not upgrade clears the flag left by an earlier one.
            UpgradedOnSave = false;
            // Steps below: first drop the empty newer sections a file does not need. Then, for a
            // file needing an upgrade, copy it aside and raise formatVersion. Finally make sure
            // the sections of the resulting format exist and restore key order.
            int was = Format;
            bool v3 = NeedsV3();
            if (was < 3 && !v3)
            {
                // Nothing the newer kinds use: the file stays readable by an older Studio.
                foreach (string n in new[] { RecordsList, NeedsPacksKey, AssetsList })
                {
                    List<object> a = Data.Arr(n);
                    if (a != null && a.Count == 0) Data.Remove(n);
                }
            }
            // A format-1 file with nothing newer is written as format 1 and returns here. A
            // format-2 file is never moved back to 1.
            if (was < 2 && !v3 && !NeedsV2())
            {
                foreach (string n in new[] { DisabledList, RulesList })
                {
                    List<object> a = Data.Arr(n);
                    if (a != null && a.Count == 0) Data.Remove(n);
                }
                JObject i = Data.Obj("imported");
                if (i != null && i.Count == 0) Data.Remove("imported");
                return;
            }
            // The upgrade paths are 1→2, 1→3 and 2→3. A format-3 file never gets here, and a file
            // above MaxFormat never reaches Save.
            if (was < 2 || (was < 3 && v3))
            {
                // The label names the format being left, so the backup holds the file as it was
                // before this upgrade.
                string label = was < 2 ? "v1" : "v2";
                string backup = null;
                if (path != null && File.Exists(path))
                {
                    // Never overwrite an existing backup: the FIRST one is the pre-upgrade original —
                    // a second save must not destroy it by copying the current, already-upgraded file over it.
                    backup = path + ".bak-" + label;
                    // Example: if project.zmsproj.bak-v1 already exists, the copy goes to
                    // project.zmsproj.bak-v1-2, then -3 on the next upgrade, and so on.
                    for (int n = 2; File.Exists(backup); n++) backup = path + ".bak-" + label + "-" + n.ToString(CultureInfo.InvariantCulture);
                    File.Copy(path, backup);
                }
                // With no file on disk yet, as on a first save, the upgrade still happens and the
                // backup path is null.
                if (was < 2) BackupV1Path = backup; else BackupV2Path = backup;
                // Format-3 content goes straight to 3, even from format 1.
                int ver = v3 ? 3 : 2;
                Data["formatVersion"] = ver;
                UpgradedOnSave = true;
                Log.Info("project " + ModName + " is saved in format " + ver +
                    " for the first time" + (backup != null ? "; the old file is kept as " + Path.GetFileName(backup) : ""));
            }
            // A newer-format file always carries its sections, even when they are empty.
            ListRaw(DisabledList, true);
            ListRaw(RulesList, true);
            if (Format >= 3)
            {
                ListRaw(RecordsList, true);
                ListRaw(NeedsPacksKey, true);
            }
            // A v3 upgrade inserts the new sections where the file had none, which would put
            // `records` after `rules` and break the canonical order NeedsV3 relies on next save.
            Order();
        }

        /// <summary>Reorder the top-level keys to the canonical order. Idempotent; unknown keys
        /// keep their relative order at the end, and the known ones are moved only when the
        /// observed order differs — an already-ordered save touches nothing.</summary>
        public void Order()
        {
            List<string> have = new List<string>(Data.Keys), want = new List<string>();
            foreach (string k in KeyOrder) if (Data.Has(k)) want.Add(k);
            // Keys not in KeyOrder keep their relative order after all known ones.
            foreach (string k in have) if (!want.Contains(k)) want.Add(k);
            bool same = true;
            // have and want hold the same keys, so one comparison per position is enough to tell
            // whether anything moved.
            for (int i = 0; i < want.Count && same; i++) same = have[i] == want[i];
            if (same) return;
            foreach (string k in want) { object v = Data[k]; Data.Remove(k); Data[k] = v; }   // re-insert = move to end
        }

        // ---------------- v3 sections: records, needsPacks, assets ----------------

        /// <summary>Records in order; an element that is not an object is not returned here.</summary>
        public List<JObject> Records
        {
            get
            {
                var list = new List<JObject>();
                List<object> raw = Data.Arr(RecordsList);
                // Non-object elements stay in the file. RecordCount counts them, so it can be
                // larger than Records.Count.
                if (raw != null) foreach (object o in raw) { JObject r = o as JObject; if (r != null) list.Add(r); }
                return list;
            }
        }

        public int RecordCount { get { List<object> r = Data.Arr(RecordsList); return r == null ? 0 : r.Count; } }

        /// <summary>
        /// True when the project holds anything to build: edits or records.
        /// </summary>
        public bool HasContent { get { return EditCount > 0 || RecordCount > 0; } }

        public JObject FindRecord(string id)
        {
            foreach (JObject r in Records) if (r.Str("id") == id) return r;
            return null;
        }

        /// <summary>A new record id: "r" followed by the next integer after the highest in use.</summary>
        public string ReserveRecordId()
        {
            // Nothing is reserved here: two calls before an UpsertRecord return the same id. With
            // r2 and r9 present, this returns "r10".
            int max = 0;
            foreach (JObject r in Records)
            {
                string id = r.Str("id") ?? "";
                int n;
                if (id.StartsWith("r", StringComparison.Ordinal) && int.TryParse(id.Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) && n > max) max = n;
            }
            return "r" + (max + 1).ToString(CultureInfo.InvariantCulture);
        }

        public void UpsertRecord(JObject rec)
        {
            List<object> arr = ListRaw(RecordsList, true);
            string id = rec.Str("id");
            for (int i = 0; i < arr.Count; i++)
            {
                JObject r = arr[i] as JObject;
                // The first object with an equal id is replaced. A record without an id matches
                // the first other record that has none.
                if (r != null && r.Str("id") == id) { arr[i] = rec; return; }
            }
            arr.Add(rec);
        }

        public bool RemoveRecord(string id)
        {
            List<object> arr = ListRaw(RecordsList, false);
            if (arr == null) return false;
            for (int i = 0; i < arr.Count; i++)
            {
                JObject r = arr[i] as JObject;
                if (r != null && r.Str("id") == id) { arr.RemoveAt(i); return true; }
            }
            return false;
        }

        /// <summary>Packs another mod ships that this project's records depend on.</summary>
        public List<string> NeedsPacks
        {
            get
            {
                var list = new List<string>();
                // Strings other than the first copy of a value, and non-string elements, are
                // skipped.
                foreach (object o in Data.Arr(NeedsPacksKey) ?? new List<object>())
                {
                    string s = o as string;
                    if (s != null && !list.Contains(s)) list.Add(s);
                }
                return list;
            }
            set
            {
                var arr = new List<object>();
                var sorted = new List<string>(value ?? new List<string>());
                sorted.Sort(StringComparer.Ordinal);
                foreach (string s in sorted) if (!arr.Contains(s)) arr.Add(s);
                // Clearing needsPacks writes an empty list only where the key already exists. The
                // setter always sorts ordinally and drops duplicates, and null counts as empty.
                if (arr.Count == 0 && !Data.Has(NeedsPacksKey)) return;   // no empty list written
                Data[NeedsPacksKey] = arr;
            }
        }

        /// <summary>True when the project uses anything format 3 introduced — records, the packs
        /// they depend on, or assets — so an older Studio would silently drop that work.</summary>
        public bool NeedsV3()
        {
            List<object> recs = Data.Arr(RecordsList), packs = Data.Arr(NeedsPacksKey), assets = Data.Arr(AssetsList);
            // Only non-empty sections count. Counters and empty lists never force format 3.
            return (recs != null && recs.Count > 0) || (packs != null && packs.Count > 0) || (assets != null && assets.Count > 0);
        }

        // ---------------- v3 sections: assets ----------------

        /// <summary>Assets in order; an element that is not an object is not returned here.</summary>
        public List<JObject> Assets
        {
            get
            {
                var list = new List<JObject>();
                foreach (object o in Data.Arr(AssetsList) ?? new List<object>())
                { JObject a = o as JObject; if (a != null) list.Add(a); }
                return list;
            }
        }

        public JObject FindAsset(string id)
        {
            foreach (JObject a in Assets) if (a.Str("id") == id) return a;
            return null;
        }

        /// <summary>
        /// A new asset id: the next number after the highest in use, skipping any id that still
        /// has a leftover file under assets/ (so a new asset never picks up an old file).
        /// </summary>
        public string ReserveAssetId()
        {
            int max = 0;
            foreach (JObject a in Assets)
            {
                string id = a.Str("id") ?? "";
                int n;
                if (id.StartsWith("a", StringComparison.Ordinal) && int.TryParse(id.Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) && n > max) max = n;
            }
            // Example: with a4 the highest id and files a5.png and a6_big.dds left in assets/,
            // this returns "a7". A file such as a50.png does not match a5.
            int cand = max + 1;
            string dir = ProjectDir == null ? null : Path.Combine(ProjectDir, AssetsList);
            // Skipping stops after 999 candidates, and the last candidate is then returned even if
            // a file for it exists. A project never saved has no folder, so nothing is skipped.
            while (dir != null && Directory.Exists(dir) && cand < max + 1000 &&
                   (Directory.GetFiles(dir, "a" + cand.ToString(CultureInfo.InvariantCulture) + ".*").Length > 0 ||
                    Directory.GetFiles(dir, "a" + cand.ToString(CultureInfo.InvariantCulture) + "_*").Length > 0))
                cand++;
            return "a" + cand.ToString(CultureInfo.InvariantCulture);
        }

        public void UpsertAsset(JObject asset)
        {
            List<object> arr = ListRaw(AssetsList, true);
            string id = asset.Str("id");
            for (int i = 0; i < arr.Count; i++)
            {
                JObject a = arr[i] as JObject;
                if (a != null && a.Str("id") == id) { arr[i] = asset; return; }
            }
            arr.Add(asset);
        }

        /// <summary>Removes the asset's entry; no file is removed.</summary>
        public bool RemoveAsset(string id)
        {
            List<object> arr = ListRaw(AssetsList, false);
            if (arr == null) return false;
            for (int i = 0; i < arr.Count; i++)
            {
                JObject a = arr[i] as JObject;
                if (a != null && a.Str("id") == id) { arr.RemoveAt(i); return true; }
            }
            return false;
        }

        /// <summary>The project's folder — where relative asset paths resolve.</summary>
        public string ProjectDir
        {
            // Null until the project has a path. Asset paths then resolve to null and
            // ReserveAssetId skips no files.
            get { return string.IsNullOrEmpty(FilePath) ? null : Path.GetDirectoryName(Path.GetFullPath(FilePath)); }
        }

        /// <summary>
        /// Resolves a project-relative asset path ('/' or '\' separators) and confirms it really
        /// lies under the project folder — a path that escapes it ('..', a rooted path) resolves
        /// to null rather than to a file somewhere else.
        /// </summary>
        public string AssetPath(string relative)
        {
            if (string.IsNullOrEmpty(relative) || ProjectDir == null) return null;
            string rel = relative.Replace('/', Path.DirectorySeparatorChar);
            // A colon, meaning a drive or a stream name, or a leading separator is refused before
            // the path is combined.
            if (rel.Contains(":") || rel.StartsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)) return null;
            string full = Path.GetFullPath(Path.Combine(ProjectDir, rel));
            string b = ProjectDir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The trailing separator keeps a sibling folder from passing. With ProjectDir
            // C:\m\Proj, "../Proj2/x.png" resolves to C:\m\Proj2\x.png, which does not start with
            // "C:\m\Proj\", so the result is null.
            return full.StartsWith(b, StringComparison.OrdinalIgnoreCase) ? full : null;
        }

        /// <summary>A fingerprint of the assets as resolved (who adds and who leaves counts as a
        /// change) — what a mod build records; the rights block is for humans.</summary>
        public string AssetsHash()
        {
            var parts = new List<string>();
            // The rights block is left out, so editing it does not change the hash. The id is in
            // each part, so adding or removing an asset does.
            foreach (JObject a in Assets) parts.Add(a.Str("id") + "\t" + Json.Compact(Strip(a, new[] { "rights" })));
            parts.Sort(StringComparer.Ordinal);
            string canon = "zms-assets-v1\nkey:" + ModKey + "\n" + string.Join("\n", parts.ToArray());
            return Hex.Sha256(Encoding.UTF8.GetBytes(canon));
        }

        /// <summary>A record whose kind or class this Studio does not know — carried verbatim.</summary>
        public static bool IsNewerRecord(JObject r)
        {
            // A null record counts as newer, so it is carried and not interpreted.
            if (r == null) return true;
            string kind = r.Str("kind");
            if (Array.IndexOf(RecordKinds, kind) < 0) return true;
            // Only a clone is checked for its class. A clone with a missing or unknown class is
            // newer.
            return kind == "clone" && Array.IndexOf(CloneClasses, r.Str("class")) < 0;
        }

        public List<JObject> NewerRecords()
        {
            var list = new List<JObject>();
            foreach (JObject r in Records) if (IsNewerRecord(r)) list.Add(r);
            return list;
        }

        /// <summary>A deep copy of a value without the object keys listed in <paramref name="skip"/>.</summary>
        public static object Strip(object v, params string[] skip)
        {
            JObject o = v as JObject;
            // The skip list applies to nested objects too, not only to the top level.
            if (o != null) { JObject c = new JObject(); foreach (var k in o.Keys) if (Array.IndexOf(skip, k) < 0) c[k] = Strip(o[k], skip); return c; }
            List<object> a = v as List<object>;
            if (a != null) { var l = new List<object>(a.Count); foreach (object x in a) l.Add(Strip(x, skip)); return l; }
            // Strings, numbers, booleans and null come back as they are.
            return v;
        }

        /// <summary>
        /// The next value of a counter the project itself remembers, starting at 1; each call
        /// moves it forward.
        /// </summary>
        public int NextCounter(string name)
        {
            JObject c = Data.Ensure(CountersKey);
            // An absent counter starts at 1, and a stored value below 1 is treated as 1. Example:
            // for an absent counter this returns 1 and stores 2.
            int v = (int)c.Long(name, 1);
            if (v < 1) v = 1;
            c[name] = (long)(v + 1);
            return v;
        }

        /// <summary>The records of one kind, in order.</summary>
        public List<JObject> RecordsOf(string kind)
        {
            var list = new List<JObject>();
            foreach (JObject r in Records) if (r.Str("kind") == kind) list.Add(r);
            return list;
        }

        public string RecordsHash()
        {
            var parts = new List<string>();
            // Keys in HashSkips are dropped at every depth, so changes only to those keys leave
            // the hash unchanged.
            foreach (JObject r in Records) parts.Add(r.Str("id") + "\t" + Json.Compact(Strip(r, HashSkips)));
            parts.Sort(StringComparer.Ordinal);
            string canon = "zms-records-v1\nkey:" + ModKey + "\n" + string.Join("\n", parts.ToArray());
            return Hex.Sha256(Encoding.UTF8.GetBytes(canon));
        }
    }
}
