using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Model;

namespace ZoneModStudio.Core.Install
{
    /// <summary>
    /// Readers of one pak's cfg entries under the GameLite tree, and the path helpers that sort
    /// those entries into packs, groups and scopes.
    /// </summary>
    public static class ModLeaves
    {
        public const string GameLite = "Stalker2/Content/GameLite/";

        // Decoded paks, keyed on path + size + write ticks, so a rewritten pak reads fresh.
        static readonly object CacheGate = new object();
        static readonly Dictionary<string, PakLeavesDetailed> Cache =
            new Dictionary<string, PakLeavesDetailed>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Bumped under CacheGate. Two callers that miss on the same key at once both read the pak
        /// and both count.
        /// </summary>
        public static int CacheReads;   // pak reads actually done (a cache miss)
        // The cache is cleared whole once it holds this many entries.
        public const int CacheMax = 256;

        /// <summary>
        /// FileInfo.Length throws for a missing file, so this throws when the pak is gone. A
        /// rewritten pak gets a new key, and its old entry stays until the cache is cleared.
        /// </summary>
        public static string CacheKey(string pakPath)
        {
            var fi = new FileInfo(pakPath);
            return fi.FullName + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
        }

        public static void ClearCache()
        {
            lock (CacheGate) Cache.Clear();
        }

        /// <summary>The cached read of a pak.</summary>
        public static PakLeavesDetailed Cached(string pakPath, Func<DecoderSet> decoders)
        {
            string key;
            try
            {
                key = CacheKey(pakPath);
            }
            catch (Exception)
            {
                // A pak whose key cannot be built is reported unreadable and is not cached, so the
                // next call tries again.
                return new PakLeavesDetailed { Pak = Path.GetFileName(pakPath), Path = pakPath, Readable = false };
            }
            lock (CacheGate)
            {
                var hit = default(PakLeavesDetailed);
                if (Cache.TryGetValue(key, out hit)) return hit;
            }
            // The lock is not held over the read, so a slow pak does not block hits on other paks.
            // The decoder factory runs only on a miss.
            var fresh = ReadDetailed(pakPath, decoders == null ? null : decoders());
            lock (CacheGate)
            {
                // Clearing before the insert keeps the count at or below CacheMax. With 256
                // entries held, the next insert empties the cache and becomes its only entry.
                if (Cache.Count >= CacheMax) Cache.Clear();
                Cache[key] = fresh;
                CacheReads++;
            }
            return fresh;
        }

        /// <summary>
        /// The (pack, group) one GameData path belongs to. "Stalker2/Content/GameLite/GameData/{path}"
        /// is the BaseGame pack, "Stalker2/Content/GameLite/DLCGameData/{pack}/{path}" a DLC pack.
        /// The group is the path before ".cfg_patch_", the path without ".cfg.bin", or the folder
        /// of a ".cfg"; any other path returns null. whole is set when the entry is the entire file
        /// (a ".cfg.bin", one of the ScopeGroups, or a top-level cfg).
        /// </summary>
        public static string EntryGroup(string gamePath, out string pack, out bool whole)
        {
            pack = null;
            whole = false;
            if (gamePath == null || !gamePath.StartsWith(GameLite, StringComparison.OrdinalIgnoreCase))
                return null;
            var rest = gamePath.Substring(GameLite.Length);
            const string baseGame = "GameData/", dlc = "DLCGameData/";
            if (rest.StartsWith(baseGame, StringComparison.OrdinalIgnoreCase))
            {
                pack = "BaseGame";
                rest = rest.Substring(baseGame.Length);
            }
            else if (rest.StartsWith(dlc, StringComparison.OrdinalIgnoreCase))
            {
                // The search starts after "DLCGameData/", so "DLCGameData/Pack/X.cfg" gives pack
                // "Pack". A DLC path with no folder after the pack name returns null.
                var slash = rest.IndexOf('/', dlc.Length);
                if (slash < 0) return null;
                pack = rest.Substring(dlc.Length, slash - dlc.Length);
                rest = rest.Substring(slash + 1);
            }
            else
                return null;

            var patch = rest.IndexOf(".cfg_patch_", StringComparison.OrdinalIgnoreCase);
            // This needs greater than zero, not zero or more. A name that starts with
            // ".cfg_patch_" has no group before it and falls through to the suffix checks.
            // "Items.cfg_patch_mine" gives "Items".
            if (patch > 0)
                return rest.Substring(0, patch);
            if (rest.EndsWith(".cfg.bin", StringComparison.OrdinalIgnoreCase))
            {
                whole = true;                          // a whole cfg.bin card - its scope is the file
                // 8 is the length of ".cfg.bin".
                return rest.Substring(0, rest.Length - 8);
            }
            if (!rest.EndsWith(".cfg", StringComparison.OrdinalIgnoreCase))
                return null;
            var stem = rest.Substring(0, rest.Length - 4);
            // This is checked before the folder rule, so a cfg listed in ScopeGroups is whole even
            // when its stem holds a slash.
            foreach (var g in Packs.ScopeGroups)
                if (string.Equals(stem, g, StringComparison.OrdinalIgnoreCase))
                {
                    whole = true;
                    return g;
                }
            var slash2 = rest.LastIndexOf('/');
            if (slash2 < 0)
            {
                whole = true;                          // a top-level cfg the ScopeGroups do not list
                return stem;
            }
            // A cfg inside a folder groups under that folder, with whole left false:
            // "Items/Guns/Ak.cfg" gives "Items/Guns".
            return rest.Substring(0, slash2);
        }

        /// <summary>The refkey= value in a line's braces, or null.</summary>
        public static string RefKeyOf(string braces)
        {
            if (string.IsNullOrEmpty(braces)) return null;
            // The first refkey= part wins. "refkey=" is 7 characters, and an empty value gives
            // null.
            foreach (var part in braces.Split(';'))
            {
                var p = part.Trim();
                if (p.StartsWith("refkey=", StringComparison.OrdinalIgnoreCase))
                {
                    var k = p.Substring(7).Trim();
                    return k.Length > 0 ? k : null;
                }
            }
            return null;
        }

        // Under a bpatch node a removed child is recorded as removed, a child with kids that
        // is not itself a bpatch is a block (with its refkey, if any), and a bpatch child is
        // walked further.
        static void Mark(string prefix, PatchNode n, PakLeavesDetailed into)
        {
            if (n.Kids == null) return;
            foreach (var k in n.Kids)
            {
                var path = prefix + "/" + k.Name;
                // A removed node is recorded before its kids are looked at, so nothing under it is
                // marked. Leaves are skipped here; Walk records them.
                if (k.RemoveNode)
                    into.Removed.Add(path);
                else if (k.Kids != null)
                {
                    if (!k.Bpatch)
                    {
                        into.Blocks.Add(path);
                        var rk = RefKeyOf(k.Braces);
                        if (rk != null) into.RefKeys[path] = rk;
                    }
                    else
                        Mark(path, k, into);
                }
            }
        }

        /// <summary>
        /// The lines of one pak file, the (pack, group) each sits in and the block path
        /// a non-bpatch node groups it under, with removals and refkeys. Whether a line
        /// is a cfg or a catalogue line is the caller's business, this returns them all.
        /// </summary>
        public static PakLeavesDetailed ReadDetailed(string pakPath, DecoderSet decoders)
        {
            // A decoder set passed in stays open for the caller. Only a set made here is disposed.
            if (decoders != null) return ReadDetailedWith(pakPath, decoders);
            using (var d = new DecoderSet())
                return ReadDetailedWith(pakPath, d);
        }

        static PakLeavesDetailed ReadDetailedWith(string pakPath, DecoderSet decoders)
        {
            var pak = new PakLeavesDetailed { Pak = Path.GetFileName(pakPath), Path = pakPath };
            try
            {
                pak.WrittenUtc = File.GetLastWriteTimeUtc(pakPath);
                using (var file = PakFile.Open(pakPath))
                    foreach (var e in file.Entries)
                    {
                        string eg;
                        bool whole;
                        var group = ModLeaves.EntryGroup(e.GamePath, out eg, out whole);
                        if (group == null)
                            continue;
                        pak.Files++;
                        // Groups and WholeGroups are keyed "pack|group", so the same group in
                        // BaseGame and in a DLC stays apart.
                        pak.Groups.Add(eg + "|" + group);
                        if (whole)
                        {
                            pak.WholeGroups.Add(eg + "|" + group);   // the file is the group
                            // A whole-file entry is counted but never decoded, so none of its
                            // lines reach Leaves.
                            continue;
                        }
                        string text;
                        // Any failure reading one entry marks only that group unread, and the loop
                        // moves on to the next entry.
                        try { text = Decode(file.Read(e, decoders, true)); }
                        catch (Exception) { pak.Unread++; pak.UnreadGroups.Add(eg + "|" + group); continue; }
                        try
                        {
                            var keyBase = eg + "|" + group + "|";
                            foreach (var root in PatchText.Parse(text))
                            {
                                var vo = new Dictionary<string, string>(StringComparer.Ordinal);
                                // Leaves are gathered per root before the bpatch test, so a
                                // non-bpatch root still gives its lines. A later entry with the
                                // same key overwrites an earlier one.
                                ModLeaves.Walk(root.Name, root, vo);
                                foreach (var v in vo)
                                    pak.Leaves[keyBase + v.Key] = v.Value;
                                if (root.Kids == null)
                                    continue;
                                if (!root.Bpatch)
                                {
                                    pak.Roots.Add(keyBase + root.Name);
                                    pak.AddFile(keyBase + root.Name, e.GamePath);   // the unit as written
                                    var rk = RefKeyOf(root.Braces);
                                    if (rk != null) pak.RefKeys[keyBase + root.Name] = rk;
                                    continue;             // the whole root is the block
                                }
                                // A scratch holder collects Mark's root-relative paths so each can
                                // be prefixed with keyBase before it joins pak.
                                var marked = new PakLeavesDetailed();
                                Mark(root.Name, root, marked);
                                foreach (var b in marked.Blocks)
                                { pak.Blocks.Add(keyBase + b); pak.AddFile(keyBase + b, e.GamePath); }
                                foreach (var r in marked.Removed)
                                    pak.Removed.Add(keyBase + r);
                                foreach (var rk in marked.RefKeys)
                                    pak.RefKeys[keyBase + rk.Key] = rk.Value;
                            }
                        }
                        catch (FormatException) { pak.Unread++; pak.UnreadGroups.Add(eg + "|" + group); }
                    }
            }
            catch (Exception x)
            {
                // Counts and keys gathered before the failure stay in the returned result.
                pak.Readable = false;
                Log.Info("mod file not read for the provenance list: " + pak.Pak + " (" + x.GetType().Name + ")");
            }
            return pak;
        }

        /// <summary>
        /// The scope a reported path names: backslashes turned into slashes, leading "../"
        /// and "/" dropped, and a ".cfg.bin" or ".cfg" suffix removed.
        /// </summary>
        public static string ScopeOf(string reported)
        {
            if (string.IsNullOrEmpty(reported)) return null;
            var scope = reported.Replace('\\', '/').Trim();
            // "../" is dropped before the leading slashes: "..\..\GameData\Foo.cfg.bin" gives
            // "GameData/Foo".
            while (scope.StartsWith("../", StringComparison.Ordinal))
                scope = scope.Substring(3);
            scope = scope.TrimStart('/');
            if (scope.EndsWith(".cfg.bin", StringComparison.OrdinalIgnoreCase))
                scope = scope.Substring(0, scope.Length - 4);           // ".bin" -> the cfg the card stands for
            return scope.EndsWith(".cfg", StringComparison.OrdinalIgnoreCase)
                ? scope.Substring(0, scope.Length - 4) : scope;
        }
        /// <summary>
        /// Strips the GameLite root and then "GameData/" or "DLCGameData/{pack}/".
        /// "DLCGameData/Pack/Items" gives "Items". A DLC scope with nothing after the pack keeps
        /// everything past the root.
        /// </summary>
        public static string GroupOf(string scope)
        {
            if (scope == null) return null;
            var g = scope;
            if (g.StartsWith(GameLite, StringComparison.OrdinalIgnoreCase))
                g = g.Substring(GameLite.Length);
            const string baseGame = "GameData/", dlc = "DLCGameData/";
            if (g.StartsWith(baseGame, StringComparison.OrdinalIgnoreCase))
                return g.Substring(baseGame.Length);
            if (g.StartsWith(dlc, StringComparison.OrdinalIgnoreCase))
            {
                var slash = g.IndexOf('/', dlc.Length);
                return slash < 0 ? g : g.Substring(slash + 1);
            }
            return g;
        }
        /// <summary>The short cfg file name of a reported path, or "" when there is none.</summary>
        public static string ShortFile(string reported)
        {
            var sc = ScopeOf(reported);
            if (sc == null) return "";
            var i = sc.LastIndexOf('/');
            // ".cfg" is always added: "GameData/Items/Gun.cfg.bin" gives "Gun.cfg".
            return (i < 0 ? sc : sc.Substring(i + 1)) + ".cfg";
        }

        /// <summary>
        /// scope is a full game path without its extension. whole is set only for the exact ".cfg"
        /// or ".cfg.bin" file.
        /// </summary>
        public static bool InScope(string gamePath, string scope, out bool whole)
        {
            whole = false;
            if (gamePath == null || scope == null)
                return false;
            if (string.Equals(gamePath, scope + ".cfg", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(gamePath, scope + ".cfg.bin", StringComparison.OrdinalIgnoreCase))
            {
                whole = true;
                return true;
            }
            if (gamePath.StartsWith(scope + ".cfg_patch_", StringComparison.OrdinalIgnoreCase))
                return true;
            // Inside the option folder only a name ending in ".cfg" counts, so a ".cfg.bin" there
            // is out of scope.
            return gamePath.StartsWith(scope + "/", StringComparison.OrdinalIgnoreCase)   // the option folder
                   && gamePath.EndsWith(".cfg", StringComparison.OrdinalIgnoreCase);
        }

        public static PakLeaves Read(string pakPath, string scope, DecoderSet decoders)
        {
            // As in ReadDetailed, only a decoder set made here is disposed.
            if (decoders != null) return ReadWith(pakPath, scope, decoders);
            using (var d = new DecoderSet())
                return ReadWith(pakPath, scope, d);
        }

        /// <summary>
        /// Reads the entries of one pak that lie in scope, with an already-open decoder set.
        /// </summary>
        static PakLeaves ReadWith(string pakPath, string scope, DecoderSet decoders)
        {
            var pak = new PakLeaves { Pak = Path.GetFileName(pakPath) };
            try
            {
                using (var file = PakFile.Open(pakPath))
                    foreach (var e in file.Entries)
                    {
                        bool whole;
                        if (!InScope(e.GamePath, scope, out whole))
                            continue;
                        pak.Files++;
                        if (whole)
                        {
                            pak.WholeFile = true;
                            continue;
                        }
                        // Only ZmsException is passed over per entry. An IOException while reading
                        // an entry reaches the outer catch and marks the whole pak unreadable.
                        string text;
                        // An entry that cannot be read is counted and passed over.
                        try { text = Decode(file.Read(e, decoders, true)); }
                        catch (ZmsException) { pak.Unread++; continue; }
                        try
                        {
                            foreach (var root in PatchText.Parse(text))
                                ModLeaves.Walk(root.Name, root, pak.Leaves);
                        }
                        catch (FormatException) { pak.Unread++; }
                    }
            }
            catch (ZmsException) { pak.Readable = false; }
            catch (IOException) { pak.Readable = false; }
            catch (UnauthorizedAccessException) { pak.Readable = false; }
            return pak;
        }

        /// <summary>
        /// The group key of an entry under GameData or DLCGameData/{pack}: the root and the
        /// DLC pack folder stripped, then the path before ".cfg_patch_", the path without
        /// ".cfg.bin", or the folder of a ".cfg". whole is set for a ".cfg.bin" and for a
        /// top-level cfg.
        /// </summary>
        public static string GroupOfEntry(string gamePath, out bool whole)
        {
            whole = false;
            if (gamePath == null || !gamePath.StartsWith(GameLite, StringComparison.OrdinalIgnoreCase))
                return null;
            var rest = gamePath.Substring(GameLite.Length);
            const string baseGame = "GameData/", dlc = "DLCGameData/";
            if (rest.StartsWith(baseGame, StringComparison.OrdinalIgnoreCase))
                rest = rest.Substring(baseGame.Length);
            else if (rest.StartsWith(dlc, StringComparison.OrdinalIgnoreCase))
            {
                var slash = rest.IndexOf('/', dlc.Length);
                if (slash < 0) return null;
                rest = rest.Substring(slash + 1);
            }
            else
                return null;

            // The rules match EntryGroup, but with no pack and no ScopeGroups test, so only a
            // ".cfg.bin" or a top-level cfg is whole here.
            var patch = rest.IndexOf(".cfg_patch_", StringComparison.OrdinalIgnoreCase);
            if (patch > 0)
                return rest.Substring(0, patch);
            if (rest.EndsWith(".cfg.bin", StringComparison.OrdinalIgnoreCase))
            {
                whole = true;
                return rest.Substring(0, rest.Length - 8);
            }
            if (!rest.EndsWith(".cfg", StringComparison.OrdinalIgnoreCase))
                return null;
            var slash2 = rest.LastIndexOf('/');
            if (slash2 < 0)
            {
                whole = true;
                return rest.Substring(0, rest.Length - 4);
            }
            return rest.Substring(0, slash2);
        }

        /// <summary>
        /// Read every cfg entry of one pak under the GameLite tree, keyed by
        /// group and leaf path - every group, not just the fixed ScopeGroups set.
        /// </summary>
        public static PakLeaves ReadAll(string pakPath, DecoderSet decoders)
        {
            if (decoders != null) return ReadAllWith(pakPath, decoders);
            using (var d = new DecoderSet())
                return ReadAllWith(pakPath, d);
        }

        static PakLeaves ReadAllWith(string pakPath, DecoderSet decoders)
        {
            var pak = new PakLeaves { Pak = Path.GetFileName(pakPath) };
            try
            {
                using (var file = PakFile.Open(pakPath))
                    foreach (var e in file.Entries)
                    {
                        bool whole;
                        // Keys carry no pack, so the same group in BaseGame and in a DLC shares
                        // keys and the later entry wins.
                        var group = GroupOfEntry(e.GamePath, out whole);
                        if (group == null)
                            continue;
                        pak.Files++;
                        if (whole)
                        {
                            // WholeFile is set once any whole entry is seen and is never reset.
                            pak.WholeFile = true;
                            pak.WholeGroups.Add(group);
                            continue;
                        }
                        string text;
                        try { text = Decode(file.Read(e, decoders, true)); }
                        catch (ZmsException) { pak.Unread++; continue; }
                        try
                        {
                            var one = new Dictionary<string, string>(StringComparer.Ordinal);
                            foreach (var root in PatchText.Parse(text))
                                ModLeaves.Walk(root.Name, root, one);
                            foreach (var kv in one)
                                pak.Leaves[group + "|" + kv.Key] = kv.Value;
                        }
                        catch (FormatException) { pak.Unread++; }
                    }
            }
            catch (ZmsException) { pak.Readable = false; }
            catch (IOException) { pak.Readable = false; }
            catch (UnauthorizedAccessException) { pak.Readable = false; }
            return pak;
        }

        /// <summary>
        /// An FF FE mark decodes the rest as UTF-16 little-endian. An EF BB BF mark is skipped, and
        /// anything else is read as UTF-8. A null array throws.
        /// </summary>
        public static string Decode(byte[] data)
        {
            if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE)
                return Encoding.Unicode.GetString(data, 2, data.Length - 2);   // a UTF-16 cfg
            var skip = data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF ? 3 : 0;
            return Encoding.UTF8.GetString(data, skip, data.Length - skip);
        }

        public static void Walk(string prefix, PatchNode n, Dictionary<string, string> into)
        {
            if (n.Kids == null)
                return;
            foreach (var k in n.Kids)
            {
                var path = prefix + "/" + k.Name;
                // A removed leaf is left out, while a removed node with kids is still walked.
                if (k.Kids == null && !k.RemoveNode)
                    into[path] = k.Value;          // a leaf: the path it lands on
                else if (k.Kids != null)
                    Walk(path, k, into);
            }
        }

        /// <summary>The path -> value pairs of touches written as "gamePath|path=value" whose gamePath lies under scope.</summary>
        public static Dictionary<string, string> FromTouches(IEnumerable<object> touches, string scope)
        {
            var into = new Dictionary<string, string>(StringComparer.Ordinal);
            if (touches == null)
                return into;
            foreach (var t in touches)
            {
                var one = t as string;
                if (one == null)
                    continue;
                // The first '|' ends the gamePath and the last '=' starts the value, so the value
                // never holds '=' and the path may. An empty gamePath, or no '=' after the '|',
                // drops the touch.
                var sc = one.IndexOf('|');
                var eq = one.LastIndexOf('=');
                if (sc <= 0 || eq <= sc)
                    continue;
                var gp = one.Substring(0, sc);
                // A null scope keeps every touch. Otherwise the gamePath must equal the scope or
                // lie under it as a folder.
                if (scope != null && !string.Equals(gp, scope, StringComparison.OrdinalIgnoreCase) &&
                    !gp.StartsWith(scope + "/", StringComparison.OrdinalIgnoreCase))
                    continue;
                // A repeated path keeps its last value.
                into[one.Substring(sc + 1, eq - sc - 1)] = one.Substring(eq + 1);
            }
            return into;
        }
    }
}
