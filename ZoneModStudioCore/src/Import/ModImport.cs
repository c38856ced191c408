/*
 * Reads a mod source (a folder, a .pak, a .zip or a loose cfg) into an ImportResult of input
 * files. Analyze then maps each cfg onto game records through a GameIndex and sorts what it finds
 * into edits, switched-off changes, values already as in the game, and lines not taken over. Read
 * walks the source and enforces the size and count limits. Analyze runs on its result, and may run
 * again with picks for files whose group could not be guessed. Create turns the analyzed result
 * into a saved Project with one history step. Walker holds per-file state while it descends a
 * parsed root against the game's tree. Slots written more than once are settled only after every
 * file has been walked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;

using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Install;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Safety;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Import
{
    // reads a real mod and turns it into a project, or into a report when it will not
    public static class ModImport
    {
        // the test mods Studio writes itself; they are not a thing to take over back
        public static readonly string[] ProofNames = new string[]
            { "ZmsProofA", "ZmsProofB", "ZmsProofW", "ZmsProofC", "ZmsT10A",
              "ZmsT10B", "AAA_ZmsOrder", "ZZZ_ZmsOrder", "ZmsCheck" };

        /// <summary>
        /// Limits enforced by Read, ReadZip, Walker and Analyze. Crossing any of them throws a
        /// ZmsException with code E35 instead of truncating, except MaxFolderDepth, which only
        /// stops ReadFolder from descending.
        /// </summary>
        public const int MaxCfgFiles = 2000;
        public const long MaxCfgText = 64L * 1024 * 1024;
        public const int MaxWalked = 200000;
        public const int MaxEdits = 20000;
        public const int MaxZipEntries = 500;
        public const long MaxPakInZip = 256L * 1024 * 1024;
        public const long MaxZipRead = 1024L * 1024 * 1024;
        /// <summary>
        /// The root folder is depth 0, so a subfolder nine levels down reaches depth 9 and
        /// contributes nothing, with no warning.
        /// </summary>
        public const int MaxFolderDepth = 8;

        /// <summary>
        /// All comparisons ignore case. The name must equal a proof name, or begin with "ZmsProof".
        /// The key may equal one, or begin with one followed by an underscore: key "ZmsT10A_x"
        /// matches, but "ZmsT10AB" does not. A null name or key simply skips its checks.
        /// </summary>
        public static bool IsProof(string modName, string modKey)
        {
            foreach (string p in ProofNames)
            {
                if (string.Equals(modName, p, StringComparison.OrdinalIgnoreCase)) return true;
                if (modKey != null && (string.Equals(modKey, p, StringComparison.OrdinalIgnoreCase)
                    || modKey.StartsWith(p + "_", StringComparison.OrdinalIgnoreCase))) return true;
            }
            return modName != null && modName.StartsWith("ZmsProof", StringComparison.OrdinalIgnoreCase);
        }

        // a file that is held open for something normal is not a reason to fail
        public static FileStream OpenRead(string path)
        {
            // Sharing ReadWrite and Delete lets the open succeed while another process has the
            // file open for writing or is deleting it. The buffer is 64 KiB.
            return new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 64 * 1024);
        }

        // every read of the source, cheapest first, stopping at the first failure
        public static ImportResult Read(string path, DecoderSet decoders, string tmpRoot)
        {
            // SourceName is the last path component. It labels containers, warnings and the
            // project title later.
            ImportResult r = new ImportResult { SourcePath = path, SourceName = Path.GetFileName(path) };
            if (Directory.Exists(path))
            {
                r.SourceType = "folder";
                ReadFolder(r, path, decoders, tmpRoot, 0);
            }
            else if (File.Exists(path))
            {
                string ext = Path.GetExtension(path).ToLowerInvariant();
                // Length and hash are recorded only for single-file sources, so a folder leaves
                // Bytes and Sha256 at their defaults.
                r.Bytes = new FileInfo(path).Length;
                r.Sha256 = Hex.Sha256File(path);
                switch (ext)
                {
                    case ".pak":
                        r.SourceType = "pak";
                        ReadPak(r, path, Path.GetFileName(path), decoders);
                        break;
                    case ".zip":
                        r.SourceType = "zip";
                        ReadZip(r, path, decoders, tmpRoot);
                        break;
                    case ".cfg":
                        r.SourceType = "cfg";
                        AddLooseFile(r, Path.GetFileName(path), path);
                        break;
                    case ".rar":
                    case ".7z":
                        // .rar and .7z are refused outright, before anything is read.
                        throw new ZmsException("E33", "archive");
                    case ".utoc":
                    case ".ucas":
                        // Split container files are refused by name with E34, not E33.
                        throw new ZmsException("E34", Path.GetFileName(path));
                    default:
                        // Any other extension is accepted only when the full path, directories
                        // included, contains ".cfg_patch_". For example, "Foo.cfg_patch_bar" is
                        // read as a loose cfg.
                        if (path.IndexOf(".cfg_patch_", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            r.SourceType = "cfg";
                            AddLooseFile(r, Path.GetFileName(path), path);
                        }
                        else throw new ZmsException("E33", "type " + ext);
                        break;
                }
            }
            else throw new ZmsException("E33", Path.GetFileName(path));

            // An input counts as cfg when it has no game path (a loose file whose location could
            // not be guessed) or its game path has a cfg name. Unreadable ones count with zero
            // bytes, since their Data is null.
            int cfgCount = 0;
            long cfgBytes = 0;
            foreach (ImportFile f in r.Inputs)
            {
                if (f.GamePath == null || ImportResult.IsCfgName(f.GamePath))
                {
                    cfgCount++;
                    cfgBytes += f.Data == null ? 0 : f.Data.Length;
                }
            }

            // Both totals are checked only after the whole source has been read, so an oversized
            // source is still read in full before it is rejected.
            if (cfgCount > MaxCfgFiles || cfgBytes > MaxCfgText)
                throw new ZmsException("E35", cfgCount + " cfg file(s), " + cfgBytes + " bytes of text");
            // A source holding no cfg at all, such as a pak of assets only, is refused here and is
            // never analyzed.
            if (cfgCount == 0) throw new ZmsException("E34", r.SourceName);

            // Only a .pak given directly is checked for being Studio's own; paks found inside
            // folders or zips never are.
            if (r.SourceType == "pak") CheckOwn(r);
            return r;
        }

        // a pak of our own is all cfg back under its own name, minus the _P suffix
        private static void CheckOwn(ImportResult r)
        {
            // Every input must match Installer.StudioMember, and all must share one value in group
            // 2. That shared value becomes the mod key.
            string key = null;
            // An empty pak starts as not-own, so it can never be taken for one of Studio's paks.
            bool ok = r.Inputs.Count > 0;
            foreach (ImportFile f in r.Inputs)
            {
                // An input with no game path is treated as a failed match.
                Match m = f.GamePath == null ? Match.Empty : Installer.StudioMember.Match(f.GamePath);
                if (!m.Success) { ok = false; break; }
                if (key != null && key != m.Groups[2].Value) { ok = false; break; }
                key = m.Groups[2].Value;
            }
            // OwnModKey is set only for an own pak. OwnModName and ProofPak below are filled in
            // either way.
            r.OwnPak = ok && key != null;
            r.OwnModKey = r.OwnPak ? key : null;
            string baseName = Path.GetFileNameWithoutExtension(r.SourceName ?? "");
            // The comparison is ordinal, so "MyMod_P.pak" gives "MyMod", while "MyMod_p.pak" keeps
            // "MyMod_p".
            r.OwnModName = baseName.EndsWith("_P", StringComparison.Ordinal) ? baseName.Substring(0, baseName.Length - 2) : baseName;
            r.ProofPak = IsProof(r.OwnModName, r.OwnModKey);
            // The source type changes only after everything else is filled, so ProofPak is based
            // on the same name either way.
            if (r.OwnPak) r.SourceType = "studio-pak";
        }

        private static void ReadPak(ImportResult r, string path, string container, DecoderSet decoders)
        {
            PakFile pak;
            // Open failures come back as E33 but keep the original detail and inner exception.
            try { pak = PakFile.Open(path); }
            catch (ZmsException e) { throw new ZmsException("E33", e.Detail, e); }
            using (pak)
            {
                // Only the first pak read sets the version. Later paks in a folder or zip do not
                // overwrite it.
                if (r.PakVersion == 0) r.PakVersion = pak.Version;
                // A bad index or directory hash is only a warning, one per container, and reading
                // goes on.
                if (!pak.IndexSha1Ok || !pak.FdiSha1Ok) r.Warnings.Add("index-sha1:" + container);
                List<PakEntry> entries = new List<PakEntry>(pak.Entries);
                // Sorting by game path fixes the input order whatever the pak's internal order is.
                // Analyze turns that order into FileOrder, which decides which of two writes to
                // one slot wins.
                entries.Sort(delegate (PakEntry a, PakEntry b) { return string.CompareOrdinal(a.GamePath, b.GamePath); });
                foreach (PakEntry e in entries)
                {
                    // Every entry becomes an input, including non-cfg assets without data, so
                    // Analyze can report them.
                    ImportFile f = new ImportFile { Name = e.GamePath, GamePath = e.GamePath, Container = container, Size = e.USize };
                    // A method name is taken only for compressed entries. Methods lists each
                    // distinct name once.
                    if (e.MethodIndex != 0)
                    {
                        f.Method = pak.MethodName(e);
                        if (!r.Methods.Contains(f.Method)) r.Methods.Add(f.Method);
                    }
                    if (ImportResult.IsCfgName(e.GamePath))
                    {
                        // Entries over 8 MiB uncompressed are listed as Unreadable "size" and
                        // never decompressed.
                        if (e.USize > 8 * 1024 * 1024)
                            f.Unreadable = "size";
                        else
                        {
                            try { f.Data = pak.Read(e, decoders, true); }
                            catch (ZmsException ex)
                            {
                                // E03 or E19, or E02 whose detail starts "compression method",
                                // marks an unsupported compression and names the method, or "?"
                                // when it is unknown. Any other ZmsException marks the entry
                                // "damaged". Other exception types propagate.
                                bool comp = ex.Code == "E03" || ex.Code == "E19" ||
                                    (ex.Code == "E02" && ex.Detail.StartsWith("compression method", StringComparison.Ordinal));
                                f.Unreadable = comp ? "compression:" + (f.Method ?? "?") : "damaged";
                            }
                        }
                    }
                    r.Inputs.Add(f);
                }
            }
        }

        // a loose file that came from outside the game keeps its own case, so find the game inside the path
        private static string GuessGamePath(string name)
        {
            // Backslashes are normalized first, so Windows-style and zip-style names match alike.
            string forward = name.Replace('\\', '/');
            // The game prefix is found anywhere in the name and kept in the spelling found.
            // "mods/x/Stalker2/Content/GameLite/GameData/A.cfg" returns everything from
            // "Stalker2".
            int i = forward.IndexOf("Stalker2/Content/GameLite/", StringComparison.OrdinalIgnoreCase);
            if (i >= 0) return forward.Substring(i);
            // Otherwise, a GameData/ or DLCGameData/ folder must start the name or follow a slash.
            // "DLCGameData/X.cfg" fails the first test, because "GameData/" there follows "C", and
            // then matches the second.
            foreach (string beginning in new[] { "GameData/", "DLCGameData/" })
            {
                int k = forward.IndexOf(beginning, StringComparison.OrdinalIgnoreCase);
                if (k == 0 || (k > 0 && forward[k - 1] == '/'))
                    return "Stalker2/Content/GameLite/" + forward.Substring(k);
            }
            // Null means no game location. Analyze will then choose or ask for the group by
            // content.
            return null;
        }

        // a loose cfg on disk; one too large is listed but not read
        private static void AddLooseFile(ImportResult r, string name, string path)
        {
            // The size comes from disk. A file over 8 MiB is listed as Unreadable "size" without
            // being opened.
            long size = new FileInfo(path).Length;
            if (size > 8 * 1024 * 1024)
            {
                r.Inputs.Add(new ImportFile { Name = name, GamePath = GuessGamePath(name), Size = size, Unreadable = "size" });
                return;
            }
            byte[] data;
            // The disk size is passed as the declared length. A file that shrinks between the size
            // check and the read raises E33, and one that grows past it raises E35.
            using (FileStream fs = OpenRead(path))
                data = ReadCapped(fs, 8 * 1024 * 1024, size, name);
            // A null container marks the file as loose on disk, not taken from a pak or zip.
            AddLoose(r, name, data, null);
        }

        // reads at most cap bytes and never trusts the declared length
        public static byte[] ReadCapped(Stream s, long cap, long declared, string name)
        {
            // A negative declared length means unknown, and only the cap applies. Declared 1000
            // with an 8 MiB cap means the 1001st byte throws E35.
            long max = declared < 0 ? cap : Math.Min(declared, cap);
            using (MemoryStream ms = new MemoryStream())
            { CopyCapped(s, ms, max, declared, name); return ms.ToArray(); }
        }

        public static long CopyCapped(Stream from, Stream to, long limit, long declared, string name)
        {
            // Copies in 64 KiB chunks and throws E35 as soon as the running total passes limit,
            // before that chunk is written. It returns the number of bytes copied.
            byte[] buf = new byte[64 * 1024];
            long total = 0;
            while (true)
            {
                int n;
                // A stream that fails to decode, such as a damaged zip entry, surfaces as E33 with
                // the entry name.
                try { n = from.Read(buf, 0, buf.Length); }
                catch (InvalidDataException e) { throw new ZmsException("E33", name + ": " + e.Message, e); }
                if (n <= 0) break;
                total += n;
                if (total > limit) throw new ZmsException("E35", name + ": more than " + limit + " bytes");
                to.Write(buf, 0, n);
            }
            // When a length is known, the copy must hit it exactly. Ending short raises E33.
            if (declared >= 0 && total != declared)
                throw new ZmsException("E33", name + ": " + total + " bytes instead of " + declared);
            return total;
        }

        private static void AddLoose(ImportResult r, string name, byte[] data, string container)
        {
            // For zip entries, the sanitized entry path is the name, so folders inside the zip
            // decide the guessed game path.
            ImportFile f = new ImportFile { Name = name, GamePath = GuessGamePath(name), Container = container, Size = data.Length };
            if (data.Length > 8 * 1024 * 1024) f.Unreadable = "size";
            else f.Data = data;
            r.Inputs.Add(f);
        }

        private static void ReadZip(ImportResult r, string path, DecoderSet decoders, string tmpRoot)
        {
            // FileShare read, not ZipFile.OpenRead: the file is often held open by something else
            ZipArchive za;
            // The stream is handed to ZipArchive with leaveOpen false, so disposing the archive
            // closes it. If construction throws, the stream is disposed here instead.
            FileStream fzs = OpenRead(path);
            try { za = new ZipArchive(fzs, ZipArchiveMode.Read, false); }
            catch (Exception e) { fzs.Dispose(); throw new ZmsException("E33", "zip: " + e.Message, e); }
            using (za)
            {
                // The entry count is checked before any entry is read.
                if (za.Entries.Count > MaxZipEntries) throw new ZmsException("E35", za.Entries.Count + " zip entries");
                // The budget sums the declared lengths of taken pak and cfg entries only. Skipped
                // entries cost nothing.
                long budget = 0;
                // The temporary folder is created only when the first pak entry appears.
                string tmp = null;
                try
                {
                    List<ZipArchiveEntry> items = new List<ZipArchiveEntry>(za.Entries);
                    // An ordinal sort by full name makes the input order, and so the winner of
                    // repeated writes, independent of the zip's stored order.
                    items.Sort(delegate (ZipArchiveEntry a, ZipArchiveEntry b) { return string.CompareOrdinal(a.FullName, b.FullName); });
                    foreach (ZipArchiveEntry e in items)
                    {
                        // Entries ending in "/" are directory markers and carry no data.
                        if (e.FullName.EndsWith("/", StringComparison.Ordinal)) continue;
                        string sub;
                        // An entry name the sanitizer rejects becomes a warning, and the rest of
                        // the zip is still read.
                        try { sub = PathRules.SanitizeEntryName(e.FullName); }
                        catch (ZmsException) { r.Warnings.Add("unsafe-name:" + e.FullName); continue; }
                        string low = sub.ToLowerInvariant();
                        // Nested zips are not opened, only named in a warning.
                        if (low.EndsWith(".zip")) { r.Warnings.Add("nested-zip:" + sub); continue; }
                        bool isPak = low.EndsWith(".pak");
                        bool isCfg = ImportResult.IsCfgName(low);
                        // Anything other than a pak or a cfg is dropped without a warning.
                        if (!isPak && !isCfg) continue;
                        // This checks the declared length before reading. CopyCapped and
                        // ReadCapped check the real bytes again.
                        if ((isPak && e.Length > MaxPakInZip) || (isCfg && e.Length > 8 * 1024 * 1024))
                            throw new ZmsException("E35", sub + " " + e.Length + " bytes");
                        budget += e.Length;
                        // Four paks of 256 MiB total exactly 1 GiB and still pass. Any further
                        // byte of taken entries throws.
                        if (budget > MaxZipRead) throw new ZmsException("E35", "zip read limit");
                        if (isCfg)
                        {
                            using (Stream s = OpenEntry(e, sub))
                                AddLoose(r, sub, ReadCapped(s, 8 * 1024 * 1024, e.Length, sub), r.SourceName);
                            continue;
                        }
                        if (tmp == null)
                        {
                            tmp = Path.Combine(tmpRoot, "import-" + Guid.NewGuid().ToString("N"));
                            Directory.CreateDirectory(tmp);
                        }
                        // Only the entry's file name is used. Each pak is extracted, read and
                        // deleted before the next, so equal names in different zip folders do not
                        // collide.
                        string p = Path.Combine(tmp, Path.GetFileName(sub));
                        using (Stream s = OpenEntry(e, sub))
                        using (FileStream fs = new FileStream(p, FileMode.Create, FileAccess.Write))
                            CopyCapped(s, fs, Math.Min(e.Length, MaxPakInZip), e.Length, sub);
                        // Paks from a zip are labelled with their entry path, so warnings and
                        // inputs point inside the zip.
                        ReadPak(r, p, sub, decoders);
                        File.Delete(p);
                    }
                }
                finally
                {
                    // The temporary folder goes even when reading throws, along with any pak still
                    // in it.
                    if (tmp != null && Directory.Exists(tmp)) Directory.Delete(tmp, true);
                }
            }
        }

        private static Stream OpenEntry(ZipArchiveEntry e, string name)
        {
            // Opening can fail for an entry whose data cannot be decoded. That failure becomes E33
            // with the entry name.
            try { return e.Open(); }
            catch (InvalidDataException ex) { throw new ZmsException("E33", name + ": " + ex.Message, ex); }
        }

        private static void ReadFolder(ImportResult r, string dir, DecoderSet decoders, string tmpRoot, int depth)
        {
            // Depth is counted from the source root.
            if (depth > MaxFolderDepth) return;
            // Files come before subfolders, and both are sorted ordinally, so the same folder
            // always yields the same input order.
            List<string> names = new List<string>(Directory.GetFiles(dir));
            names.Sort(StringComparer.Ordinal);
            foreach (string f in names)
            {
                string low = f.ToLowerInvariant();
                // Paks are labelled by bare file name only, not by their folder.
                if (low.EndsWith(".pak"))
                    ReadPak(r, f, Path.GetFileName(f), decoders);
                else if (ImportResult.IsCfgName(low))
                {
                    // The path is made relative to the source root with forward slashes. Root
                    // "C:\m" and file "C:\m\GameData\A.cfg" give "GameData/A.cfg", which
                    // GuessGamePath then turns into a game path.
                    string rel = f.Substring(r.SourcePath.Length).TrimStart('\\', '/').Replace('\\', '/');
                    AddLooseFile(r, rel, f);
                }
            }
            List<string> dirs = new List<string>(Directory.GetDirectories(dir));
            dirs.Sort(StringComparer.Ordinal);
            foreach (string d in dirs) ReadFolder(r, d, decoders, tmpRoot, depth + 1);
        }

        // ---------------- turning a mod into a project ----------------

        // "Layer:Group" for everything that exists in the game now
        private static HashSet<string> Indexed(GameIndex gi)
        {
            // The set ignores case, so a mod's folder spelling still finds the game group. FixCase
            // restores the game's spelling.
            HashSet<string> h = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Record rec in gi.Records) h.Add(rec.Layer + ":" + rec.Group);
            return h;
        }

        /// <summary>
        /// The outcome of mapping one file. Either Pack, Group and Placement are set, or Foreign
        /// names why the file is not taken over.
        /// </summary>
        private sealed class Target
        {
            public string Pack;
            public string Group;
            public string Placement;
            public string Foreign;
        }

        // where one file of the mod belongs, trying "/"-separated prefixes, longest first, until a game group is spelled
        private static Target Map(string gamePath, HashSet<string> indexed)
        {
            Target t = new Target();
            string pack;
            string sub;
            // A path not under a known pack is treated as an asset.
            if (!Packs.TrySplit(gamePath, out pack, out sub))
            {
                t.Foreign = "asset";
                return t;
            }
            t.Pack = pack;
            string low = sub.ToLowerInvariant();
            // Whole compiled .cfg.bin files cannot be merged record by record.
            if (low.EndsWith(".cfg.bin"))
            {
                t.Foreign = "whole-bin";
                return t;
            }
            // Patch files are detected before the .cfg test, because their names need not end in
            // .cfg.
            if (low.IndexOf(".cfg_patch_", StringComparison.Ordinal) >= 0)
            {
                t.Foreign = "singleton-patch";
                return t;
            }
            if (!low.EndsWith(".cfg"))
            {
                t.Foreign = "asset";
                return t;
            }
            // Sub "A/B/C.cfg" gives parts A, B and C.cfg. "A/B" is tried first, then "A"; the file
            // name itself never is. A match on "A/B" is placed "top", and a match only on "A" is
            // "mirror-src".
            string[] parts = sub.Split('/');
            string layer = Packs.LayerOf(pack);
            for (int i = parts.Length - 1; i >= 1; i--)
            {
                string p = string.Join("/", parts, 0, i);
                // The pack's own layer is tried, and so are the "base" and "dlc1" layers, so a
                // path can match a group the game holds elsewhere.
                if (indexed.Contains(layer + ":" + p) || indexed.Contains("base:" + p) || indexed.Contains("dlc1:" + p))
                {
                    t.Group = FixCase(p, indexed);
                    t.Placement = i == parts.Length - 1 ? "top" : "mirror-src";
                    return t;
                }
            }
            if (parts.Length == 1)
            {
                // The last four characters, ".cfg", are cut off. A file directly under the pack
                // whose stem ends in "Prototypes" counts as a whole bin.
                string stem = parts[0].Substring(0, parts[0].Length - 4);
                t.Foreign = stem.EndsWith("Prototypes", StringComparison.OrdinalIgnoreCase) ? "whole-bin" : "singleton-file";
                return t;
            }
            // A deeper path that no group matched. Folders named like record collections are
            // reported as not indexed; anything else counts as a singleton folder.
            t.Foreign = parts[0].EndsWith("Prototypes", StringComparison.OrdinalIgnoreCase) || parts[0] == "WeaponData"
                ? "group-not-indexed" : "singleton-folder";
            return t;
        }

        private static string FixCase(string p, HashSet<string> indexed)
        {
            // A linear scan over the indexed keys, ignoring the layer part. It returns the first
            // group that equals p ignoring case, or p unchanged when none does.
            foreach (string k in indexed)
            {
                string g = k.Substring(k.IndexOf(':') + 1);
                if (string.Equals(g, p, StringComparison.OrdinalIgnoreCase)) return g;
            }
            return p;
        }

        // what groups a loose file could speak for, the ones whose records hold what went roots-first in it, best fit first
        private static List<string> Candidates(ImpParse parsed, GameIndex gi, HashSet<string> indexed, out List<string> all)
        {
            // Only top-level nodes with children that are patches count as roots, each name once.
            // Replacements or bare values say nothing about an existing group.
            List<string> roots = new List<string>();
            foreach (ImpNode n in parsed.Roots)
                if (n.Kids != null && n.Bpatch && !roots.Contains(n.Name)) roots.Add(n.Name);
            Dictionary<string, int> score = new Dictionary<string, int>(StringComparer.Ordinal);
            // Each indexed layer:group scores the number of roots that exist as records in it.
            // Groups holding none are left out.
            foreach (string k in indexed)
            {
                int c = k.IndexOf(':');
                string layer = k.Substring(0, c), group = k.Substring(c + 1);
                int hit = 0;
                foreach (string r in roots) if (gi.Get(layer, group, r) != null) hit++;
                if (hit > 0) score[k] = hit;
            }
            all = new List<string>(score.Keys);
            // Sorted by score, highest first, with ties broken by ordinal key order so the list is
            // stable.
            all.Sort(delegate (string a, string b)
            {
                if (score[b] == score[a]) return string.CompareOrdinal(a, b);
                return score[b].CompareTo(score[a]);
            });
            List<string> best = new List<string>();
            foreach (string k in all)
                if (score[k] == roots.Count && roots.Count > 0) best.Add(k);
            return best;
        }

        // every game record the mod would change; tells the caller exactly what it must name to get past a wrong guess
        // picks maps a source name to the group chosen for it
        public static void Analyze(ImportResult r, GameIndex gi, IDictionary<string, string> picks = null)
        {
            // Every output list is cleared first, so a second call with picks replaces the
            // previous run entirely.
            r.Edits.Clear();
            r.Disabled.Clear();
            r.AsInGame.Clear();
            r.Foreign.Clear();
            r.Picks.Clear();
            r.Placements.Clear();
            r.Walked = 0;
            HashSet<string> indexed = Indexed(gi);
            HashSet<string> packs = new HashSet<string>(gi.Layers(), StringComparer.Ordinal);
            // Gathers one asset line per extension, with a count, instead of one line per asset.
            Dictionary<string, ForeignLine> loose = new Dictionary<string, ForeignLine>(StringComparer.OrdinalIgnoreCase);
            // Collects writes from all files by slot key. slotOrder keeps first-seen order, so the
            // results follow the mod's own order.
            var bySlot = new Dictionary<string, List<ReceivedChange>>(StringComparer.Ordinal);
            var slotOrder = new List<string>();
            // Counts every input from 1, skipped ones included. This number becomes each change's
            // Order.
            int fileOrder = 0;
            foreach (ImportFile f in r.Inputs)
            {
                fileOrder++;
                // Non-cfg inputs with a game path are mapped only to spot whole .cfg.bin files.
                // Three .png files give one asset line with Count 3, named after the first.
                if (f.GamePath != null && !ImportResult.IsCfgName(f.GamePath))
                {
                    Target mapped = Map(f.GamePath, indexed);
                    if (mapped.Foreign == "whole-bin")
                        r.Foreign.Add(new ForeignLine { File = f.Name, Kind = "whole-bin", Excerpt = f.Name });
                    else
                    {
                        string ext = Path.GetExtension(f.Name).ToLowerInvariant();
                        ForeignLine fl;
                        if (!loose.TryGetValue(ext, out fl))
                        {
                            fl = new ForeignLine { File = f.Name, Kind = "asset", Excerpt = ext, Count = 0, Note = ext };
                            loose[ext] = fl;
                            r.Foreign.Add(fl);
                        }
                        fl.Count++;
                    }
                    continue;
                }
                if (f.Unreadable != null)
                {
                    r.Foreign.Add(new ForeignLine { File = f.Name, Kind = "unreadable", Note = f.Unreadable, Excerpt = f.Name });
                    continue;
                }
                string enc;
                // Decode returns null when the bytes cannot be read as text. enc then carries the
                // note shown in the report.
                string text = ImportText.Decode(f.Data, out enc);
                if (text == null)
                {
                    r.Foreign.Add(new ForeignLine { File = f.Name, Kind = "unreadable", Note = enc, Line = 1, Excerpt = f.Name });
                    continue;
                }
                ImpParse parsed = ImportText.Parse(text);
                Target t;
                // the game says who owns a file; only a cfg with no answer is asked about
                if (f.GamePath == null)
                {
                    t = new Target();
                    string pick = null;
                    // A caller's pick for this file name wins over guessing.
                    if (picks != null) picks.TryGetValue(f.Name, out pick);
                    if (pick == null)
                    {
                        List<string> all;
                        List<string> best = Candidates(parsed, gi, indexed, out all);
                        // Exactly one full fit is taken without asking. Otherwise the file is
                        // listed in Picks, with the full fits if there are several, or with every
                        // partial fit, and is skipped for this run.
                        if (best.Count == 1) pick = best[0];
                        else
                        {
                            PickNeed need = new PickNeed { File = f.Name };
                            need.Candidates.AddRange(best.Count > 1 ? best : all);
                            r.Picks.Add(need);
                            r.Foreign.Add(new ForeignLine { File = f.Name, Kind = "group-unknown", Line = 1, Excerpt = f.Name });
                            continue;
                        }
                    }
                    // A pick is "layer:group". The layer is turned back into its pack.
                    int sep = pick.IndexOf(':');
                    t.Pack = Packs.PackOf(pick.Substring(0, sep));
                    t.Group = pick.Substring(sep + 1);
                    t.Placement = "top";
                }
                else t = Map(f.GamePath, indexed);
                // Placement is recorded per file name only when a group was found.
                if (t.Group != null) r.Placements[f.Name] = t.Placement;
                // A file that is not taken over reports each root, or one line when it has none,
                // plus its parse failure if any.
                if (t.Foreign != null)
                {
                    foreach (ImpNode n in parsed.Roots)
                        r.Foreign.Add(new ForeignLine { File = f.Name, Line = n.Line, Kind = t.Foreign, Root = n.Name, Excerpt = n.Head });
                    if (parsed.Roots.Count == 0) r.Foreign.Add(new ForeignLine { File = f.Name, Line = 1, Kind = t.Foreign, Excerpt = f.Name });
                    if (parsed.FailLine > 0)
                        r.Foreign.Add(new ForeignLine { File = f.Name, Line = parsed.FailLine, Kind = "unreadable", Note = parsed.FailWhy, Excerpt = LineAt(text, parsed.FailLine) });
                    continue;
                }
                string layer = Packs.LayerOf(t.Pack);
                bool packExists = packs.Contains(layer);
                // One Walker per file. Rec and Tree are set anew for each root before walking it.
                Walker w = new Walker { R = r, Gi = gi, File = f, FileOrder = fileOrder, Pack = t.Pack, Group = t.Group };
                foreach (ImpNode rootNode in parsed.Roots)
                {
                    // The checks run in order: removals, index-key roots, an absent pack,
                    // references, whole replacements or new records, missing records, duplicated
                    // records, and a game record with no usable tree. Only the root that passes
                    // all of them is walked.
                    if (rootNode.RemoveNode) w.Foreign("removenode", rootNode, rootNode.Name, null);
                    else if (GameIndex.IsIndexKey(rootNode.Name)) w.Foreign("index-root", rootNode, rootNode.Name, null);
                    else if (!packExists) w.Foreign("pack-absent", rootNode, rootNode.Name, null, t.Pack);
                    else
                    {
                        Record rec = gi.Get(layer, t.Group, rootNode.Name);
                        if (rootNode.Reference && rootNode.Bpatch) w.Foreign("reference", rootNode, rootNode.Name, null);
                        else if (!rootNode.Bpatch) w.Foreign(rec != null ? "replace-record" : "new-record", rootNode, rootNode.Name, null);
                        else if (rec == null) w.Foreign("partial-record", rootNode, rootNode.Name, null);
                        else if (gi.DuplicateRefs.Contains(rec.Ref)) w.Foreign("duplicate-root", rootNode, rootNode.Name, null);
                        else
                        {
                            CfgNode vtree = gi.Tree(rec);
                            if (vtree == null || vtree.Kids == null) w.Foreign("partial-record", rootNode, rootNode.Name, null);
                            else
                            {
                                w.Rec = rec;
                                w.Tree = vtree;
                                w.Walk(rootNode, vtree, new List<string>());
                            }
                        }
                    }
                }
                // A parse failure is reported after walking, so the roots parsed before it still
                // produce changes.
                if (parsed.FailLine > 0)
                    r.Foreign.Add(new ForeignLine { File = f.Name, Line = parsed.FailLine, Kind = "unreadable", Note = parsed.FailWhy, Excerpt = LineAt(text, parsed.FailLine) });
                // This file's writes join the writes already collected from earlier files.
                foreach (KeyValuePair<string, List<ReceivedChange>> kv in w.Leaves)
                {
                    List<ReceivedChange> a;
                    if (!bySlot.TryGetValue(kv.Key, out a))
                    {
                        a = new List<ReceivedChange>();
                        bySlot[kv.Key] = a;
                        slotOrder.Add(kv.Key);
                    }
                    a.AddRange(kv.Value);
                }
            }
            // a slot the mod writes more than once takes the last answer, by file order and then by line
            foreach (string k in slotOrder)
            {
                List<ReceivedChange> lines = bySlot[k];
                lines.Sort(delegate (ReceivedChange a, ReceivedChange b)
                {
                    return a.Order != b.Order ? a.Order.CompareTo(b.Order) : a.Line.CompareTo(b.Line);
                });
                ReceivedChange last = lines[lines.Count - 1];
                // Check sets the state that decides where the winning write goes.
                Receiver.Check(gi, last);
                if (last.State == "ok" || last.State == "moved") r.Edits.Add(last);
                else if (last.State == "as-in-game") r.AsInGame.Add(last);
                else if (last.State == "gate-failed")
                {
                    // A failed gate keeps its test as the note, so the project shows why it is
                    // switched off.
                    last.Note = last.Test;
                    r.Disabled.Add(last);
                }
                else
                {
                    // Changes refused for a limit or a kind stay switched off in the project. Any
                    // other state is reported as an add-field line with its reason.
                    if (last.State == "refused" && (last.Why == "limit" || last.Why == "kind"))
                        r.Disabled.Add(last);
                    else
                        r.Foreign.Add(new ForeignLine { File = last.File, Line = last.Line, Kind = "add-field", Root = last.Root, Path = last.PathText, Note = last.Why });
                }
                // Only the write just before the winner is looked at. Writes before that are not
                // reported.
                if (lines.Count > 1)
                {
                    ReceivedChange earlier = lines[lines.Count - 2];
                    bool dupTaken = last.State == "ok" || last.State == "moved" || last.State == "as-in-game";
                    Receiver.Check(gi, earlier);
                    // The earlier write is kept switched off as a duplicate only when the winner
                    // was taken and the earlier one would itself work. When the winner was not
                    // taken, the earlier write is reported with its value. When the winner was
                    // taken but the earlier write is not usable, nothing is reported.
                    if (dupTaken && (earlier.Ready || earlier.State == "as-in-game"))
                    {
                        earlier.State = "duplicate";
                        earlier.Why = "duplicate-source";
                        r.Disabled.Add(earlier);
                    }
                    else if (!dupTaken)
                        r.Foreign.Add(new ForeignLine { File = earlier.File, Line = earlier.Line, Kind = "duplicate", Root = earlier.Root, Path = earlier.PathText, Note = earlier.Value });
                }
            }
            // The edit limit is checked after everything is settled, so it counts only winning,
            // taken changes.
            if (r.Edits.Count > MaxEdits) throw new ZmsException("E35", r.Edits.Count + " changes");
        }

        private static string LineAt(string text, int line)
        {
            string[] ls = ImportText.Lines(text);
            // Lines are numbered from 1. Anything outside the text gives null, so no excerpt is
            // shown.
            return line < 1 || line > ls.Length ? null : ImportText.Excerpt(ls[line - 1]);
        }

        /// <summary>
        /// Holds what one file's walk needs. R.Walked is shared across all files of a run.
        /// </summary>
        private sealed class Walker
        {
            public ImportResult R;
            public GameIndex Gi;
            public ImportFile File;
            public int FileOrder;
            public string Pack;
            public string Group;
            public Record Rec;
            public CfgNode Tree;
            // every leaf the file writes, per slot
            public readonly Dictionary<string, List<ReceivedChange>> Leaves = new Dictionary<string, List<ReceivedChange>>(StringComparer.Ordinal);

            public void Foreign(string kind, ImpNode n, string root, string path, string note = null)
            {
                R.Foreign.Add(new ForeignLine
                {
                    File = File.Name, Line = n == null ? 0 : n.Line, Kind = kind,
                    Root = root, Path = path, Excerpt = n == null ? null : n.Head, Note = note,
                });
            }

            public void Walk(ImpNode node, CfgNode vnode, List<string> path)
            {
                foreach (ImpNode k in node.Kids)
                {
                    // The counter lives on the result, so MaxWalked caps the whole run, not one
                    // file.
                    R.Walked++;
                    if (R.Walked > MaxWalked) throw new ZmsException("E35", R.Walked + " leaves walked");
                    // A copy per child, so siblings do not share one path list. Children of A/B
                    // get paths A/B/x and A/B/y.
                    List<string> p = new List<string>(path); p.Add(k.Name);
                    string pathText = string.Join("/", p.ToArray());
                    if (k.RemoveNode) { Foreign("removenode", k, Rec.Key, pathText); continue; }
                    // Appending an array element has no game slot to compare against.
                    if (k.Name == "[*]") { Foreign("append", k, Rec.Key, pathText); continue; }
                    CfgNode cv = vnode.Child(k.Name);
                    // A bare value. It needs a game leaf of the same name: a missing one means a
                    // new field, and a game struct means the value would replace a structure.
                    if (k.Kids == null)
                    {
                        if (cv == null) { Foreign("add-field", k, Rec.Key, pathText); continue; }
                        if (cv.Kids != null) { Foreign("replace-struct", k, Rec.Key, pathText, k.Name); continue; }
                        Leaf(k, cv.Value, p);
                        continue;
                    }
                    // A structure. It must be a patch that is not a reference, of a game struct
                    // that exists. Only then does the walk go one level deeper.
                    if (k.Reference && k.Bpatch) { Foreign("reference", k, Rec.Key, pathText); continue; }
                    if (cv == null) { Foreign("add-element", k, Rec.Key, pathText); continue; }
                    if (cv.Kids == null || !k.Bpatch) { Foreign("replace-struct", k, Rec.Key, pathText, k.Name); continue; }
                    Walk(k, cv, p);
                }
            }

            private void Leaf(ImpNode k, string vanilla, List<string> path)
            {
                string pathText = string.Join("/", path.ToArray());
                // The game's value decides the kind. A game value that is text is not taken over.
                string kind = ValueLexer.KindOf(vanilla);
                if (kind == "text") { Foreign("text-value", k, Rec.Key, pathText); return; }
                string raw = (k.Value ?? "").Trim();
                string nk = ValueLexer.KindOf(raw);
                string write = null;
                double d = 0;
                // A value the lexer calls numeric but cannot parse is treated as text.
                if (nk != "text")
                {
                    try { d = ValueLexer.Scalar(raw); }
                    catch (FormatException) { nk = "text"; }
                }
                if (nk == "text" || double.IsNaN(d) || double.IsInfinity(d))
                {
                    Foreign("bad-value", k, Rec.Key, pathText); return;
                }
                // Kinds must agree. An int field also takes a whole float, so "5.0" is written as
                // an int. A float field takes ints and floats, so "3" is written as a float.
                if (kind == "bool" && nk == "bool") write = "bool";
                else if (kind == "percent" && nk == "percent") write = "percent";
                else if (kind == "int" && (nk == "int" || (nk == "float" && d == Math.Floor(d)))) write = "int";
                else if (kind == "float" && (nk == "int" || nk == "float")) write = "float";
                if (write == null) { Foreign("bad-value", k, Rec.Key, pathText); return; }
                string text;
                // Floats use their own renderer. A value the renderer rejects becomes bad-value.
                try { text = write == "float" ? ValueLexer.RenderFloat(d) : ValueLexer.Render(write, d); }
                catch (ArgumentException) { Foreign("bad-value", k, Rec.Key, pathText); return; }
                FieldDef def = FieldMatch.Of(Group, path);
                // The bin is the group plus ".cfg.bin". Order carries the file's position for
                // settling repeated writes.
                ReceivedChange c = new ReceivedChange
                {
                    Pack = Pack, Bin = Group + ".cfg.bin", Root = Rec.Key, Path = path,
                    Kind = write, Value = text, FieldId = def == null ? null : def.Id,
                    Anchor = RecordCard.AnchorFor(Tree, path), File = File.Name, Line = k.Line, Order = FileOrder,
                };
                List<ReceivedChange> box;
                // Repeated writes to one slot inside this file are all kept. Analyze settles them
                // with those from other files.
                if (!Leaves.TryGetValue(c.Key, out box))
                {
                    box = new List<ReceivedChange>();
                    Leaves[c.Key] = box;
                }
                box.Add(c);
            }
        }

        // why a change that is not taken over as it stands is kept switched off
        public static string ReasonOf(ReceivedChange c)
        {
            // Duplicates and failed gates have their own reasons. Everything else switched off is
            // put down to the import.
            if (c.State == "duplicate") return "duplicate-source";
            if (c.State == "gate-failed") return "gate";
            return "import";
        }

        // ---------------- the project ----------------

        public static Project Create(ImportResult r, string modName, string path, GameIndex gi,
            bool sameMod, JObject buildJson)
        {
            // The title is the source name without its extension and a trailing "_P", or
            // "Imported" when the name is null.
            string title = Path.GetFileNameWithoutExtension(r.SourceName ?? "Imported");
            if (title.EndsWith("_P", StringComparison.Ordinal)) title = title.Substring(0, title.Length - 2);
            Project p = Project.Create(modName, "", title, "");
            // The own mod key is carried over only when importing as the same mod, from an own pak
            // with a key that fits the pattern, and never for a proof pak.
            if (sameMod && r.OwnPak && r.OwnModKey != null && Project.ModKeyPattern.IsMatch(r.OwnModKey) && !r.ProofPak)
                p.Data["modKey"] = r.OwnModKey;

            // the names a mod's own cfg gave to its changes, by where they land
            Dictionary<string, string> names = new Dictionary<string, string>(StringComparer.Ordinal);
            // Field ids that the mod's build file gave its edits, keyed like the changes. They
            // override the ids Leaf found.
            if (buildJson != null)
                foreach (JObject e in buildJson.Arr("edits") ?? new List<object>())
                    if (e.Str("fieldId") != null) names[Project.KeyOf(e)] = e.Str("fieldId");

            // This block is stored in the project. counts is filled in only after the edits are
            // applied; it is the same object, so the later save includes it.
            JObject imported = new JObject();
            JObject src = new JObject();
            src["type"] = r.SourceType;
            src["name"] = r.SourceName;
            src["sha256"] = r.Sha256;
            src["bytes"] = r.Bytes;
            if (r.PakVersion > 0) src["pakVersion"] = r.PakVersion;
            // Written in UTC with the invariant culture, so the stamp does not depend on the
            // machine's locale.
            src["importedUtc"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            src["studioVersion"] = "0.2.3-beta";
            if (sameMod) src["sameMod"] = true;
            imported["source"] = src;
            JObject counts = new JObject();
            imported["counts"] = counts;
            List<object> fArr = new List<object>();
            foreach (ForeignLine line in r.Foreign) fArr.Add(line.ToJson());
            imported["foreign"] = fArr;
            p.Data["imported"] = imported;

            // The project is stamped and saved to path before its history is opened. The snapshot
            // begins before any edit is applied.
            p.StampGame(gi);
            p.Save(path);
            ProjectHistory h = ProjectHistory.Open(p);
            Snapshot s = h.Begin();
            // Taken changes go in first, then switched-off ones, in a single batch.
            List<BatchItem> items = new List<BatchItem>();
            foreach (ReceivedChange c in r.Edits)
            {
                string want;
                if (!names.TryGetValue(c.Key, out want)) want = c.FieldId;
                // A moved path and a normalized literal take precedence over the path and text the
                // change was found with.
                items.Add(new BatchItem
                {
                    Record = c.Record, Path = c.FinalPath ?? c.Path, FieldId = want,
                    Literal = c.Literal ?? c.Value,
                    Origin = Origin(c), ParkOnGate = true, ParkOnLimit = "import", Tag = c,
                });
            }
            // Each slot is parked once, even when several switched-off changes point to it.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (ReceivedChange c in r.Disabled)
            {
                // A switched-off change without a resolved record or path cannot be placed, so it
                // is left out.
                if (c.Record == null) continue;
                var want = c.FinalPath ?? c.Path;
                if (want == null) continue;
                if (!seen.Add(c.Key)) continue;
                items.Add(new BatchItem
                {
                    Record = c.Record, Path = want, FieldId = c.FieldId,
                    Literal = c.Literal ?? c.Value, Origin = Origin(c), Park = true,
                    ParkReason = ReasonOf(c), ParkNote = c.State == "gate-failed" ? c.Test : c.Why,
                    ParkOnGate = true, Tag = c,
                });
            }
            // Items the batch refuses are parked as switched-off edits, unless the slot is already
            // parked or has no record.
            foreach (BatchOutcome o in EditBatch.Apply(p, gi, items))
            {
                if (o.Status != "refused") continue;
                ReceivedChange c = (ReceivedChange)o.Item.Tag;
                if (p.FindDisabled(c.Key) != null || c.Record == null) continue;
                c.Vanilla = o.Vanilla;
                p.ListRaw("disabledEdits", true).Add(Receiver.ParkRaw(p, c, gi, Origin(c), "import", o.Reason));
                p.Invalidate();
            }

            // Edit and disabled counts come from the project after applying, not from the
            // analysis, so refusals are included.
            counts["edits"] = p.EditCount;
            counts["disabled"] = p.DisabledCount;
            counts["foreign"] = r.ForeignCount;
            counts["asInGame"] = r.AsInGame.Count;
            JObject data = new JObject();
            data["source"] = r.SourceName;
            // n is the total number of edits and parked changes in this history step.
            data["n"] = p.EditCount + p.DisabledCount;
            h.Commit(s, "import", data, null);
            // Saving with null writes back to the path given above. The history step is made after
            // that save.
            p.Save(null);
            h.Make("import", null, null, null);
            ZoneModStudio.Core.Diag.Log.Info("imported " + r.SourceName + " as " + p.ModName + ": " + p.EditCount + " change(s), " + p.DisabledCount + " switched off, " + r.ForeignCount + " not taken over, " + r.AsInGame.Count + " already as in the game");
            return p;
        }

        private static JObject Origin(ReceivedChange c)
        {
            // Every imported edit records the source file and line it came from.
            return new JObject { ["type"] = "import", ["file"] = c.File, ["line"] = c.Line };
        }
    }
}
