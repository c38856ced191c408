/*
 * Scans a game install's mods folder and the folders around it, and builds a DoctorReport whose
 * findings each carry a kind, a tone, a folder and file names. Scan gathers up to MaxFiles files,
 * sorts each one per folder into leftovers, disabled copies, archives, loose files and
 * pak/utoc/ucas stems, then opens each pak to read its entry list. Those lists feed Duplicates,
 * which groups paks by size and then by SHA-256, and Versions, which groups them by entry overlap;
 * Duplicates must run first because its result keeps identical copies out of version groups. The
 * optional log result drives the mount checks in Scan, SubFolders and Fresh. Add merges findings
 * by kind and folder, except orphans and duplicates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Check;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Safety;

namespace ZoneModStudio.Core.Install
{
    public static class ModsDoctor
    {
        /// <summary>
        /// Matches the game's own archive names: "pakchunk", digits, an optional "optional", a dash
        /// and letters or digits, or else "global", then an optional "_s" plus digits, with a pak,
        /// utoc, ucas or sig extension, in any case; "pakchunk0-Windows.pak" matches, while
        /// "MyMod_P.pak" does not and is reported as inpaks.
        /// </summary>
        static readonly Regex Official = new Regex(@"^(pakchunk\d+(optional)?-[A-Za-z0-9]+|global)(_s\d+)?\.(pak|utoc|ucas|sig)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Compared with Path.GetExtension, which sees only the last dot, so "mod.tar.gz" is caught
        /// through ".gz".
        /// </summary>
        static readonly string[] Archives = { ".zip", ".7z", ".rar", ".tar", ".gz" };
        /// <summary>
        /// Matched by EndsWithAny rather than by extension, so a two-part tail such as ".cfg.bin"
        /// works here.
        /// </summary>
        static readonly string[] Loose = { ".cfg", ".cfg.bin", ".ini", ".json", ".uasset", ".locres" };
        /// <summary>
        /// Tested before the archive and pak checks in Scan, so a renamed-off pak is reported as a
        /// good finding instead of being silently skipped.
        /// </summary>
        static readonly string[] Disabled = { ".pak.disabled", ".pak.bak", ".pak_", ".pak.old", ".utoc.disabled", ".ucas.disabled" };

        /// <summary>
        /// Misspelt or misplaced mods folders; WrongFolder scans each with pakOnly false, so pak,
        /// utoc and ucas files found there are all listed.
        /// </summary>
        public static string[] WrongPlaces(string gameRoot)
        {
            return new[]
            {
                Path.Combine(gameRoot, "~mods"),
                Path.Combine(gameRoot, "Stalker2", "~mods"),
                Path.Combine(gameRoot, "Stalker2", "Content", "~mods"),
                Path.Combine(gameRoot, "Content", "Paks", "~mods"),
                Path.Combine(gameRoot, "Stalker2", "Content", "Paks", "mods"),
                Path.Combine(gameRoot, "Stalker2", "Content", "Paks", "~mod"),
                Path.Combine(gameRoot, "Stalker2", "Content", "Paks", "-mods"),
                Path.Combine(gameRoot, "Stalker2", "Content", "Paks", "_mods"),
            };
        }

        /// <summary>Folders above the pak folder where a dropped pak loads nothing — and nothing
        /// says so. Kept apart from <see cref="WrongPlaces"/> because only paks are flagged here.</summary>
        public static string[] PakPlaces(string gameRoot)
        {
            // Scanned with pakOnly true, because these folders hold many other files; only .pak
            // files are listed.
            return new[] { gameRoot, Path.Combine(gameRoot, "Stalker2"), Path.Combine(gameRoot, "Stalker2", "Content") };
        }

        /// <summary>
        /// A null log yields LogState "missing", skips the not-mounted and Fresh checks, and turns
        /// every sub-folder pak into "subunknown".
        /// </summary>
        public static DoctorReport Scan(string gameRoot, LogCheckResult log)
        {
            var r = new DoctorReport
            {
                GameRoot = gameRoot,
                ModsDir = GameWriteGate.ModsDir(gameRoot),
                LogState = log == null ? "missing" : log.State,
                LogStartUtc = log?.SessionStartUtc
            };

            r.ModsDirExists = Directory.Exists(r.ModsDir);
            var files = new List<string>();
            if (r.ModsDirExists) Collect(r.ModsDir, 0, files);
            r.Files = files.Count;
            // Collect stops at exactly MaxFiles, so a folder holding exactly 5000 files also reads
            // as capped.
            r.Capped = files.Count >= MaxFiles;

            // group by folder so an orphan in ONE folder is one finding, not one per file
            var byDir = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in files)
            {
                var d = Path.GetDirectoryName(f);
                if (!byDir.TryGetValue(d, out var l)) byDir[d] = l = new List<string>();
                l.Add(f);
            }

            var paks = new List<string>();
            foreach (var kv in byDir)
            {
                // Stems are gathered per folder, so "A_P.pak" in one folder and "A_P.utoc" in
                // another are never paired.
                var stems = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
                foreach (var f in kv.Value)
                {
                    var name = Path.GetFileName(f);
                    var ext = Path.GetExtension(name).ToLowerInvariant();
                    // The first matching test wins and continue skips the rest, so "x.pak.zms-tmp"
                    // is only a leftover and never counts as a pak.
                    if (name.EndsWith(".zms-tmp", StringComparison.OrdinalIgnoreCase)) { Add(r, "zmstmp", "info", kv.Key, name); continue; }
                    if (EndsWithAny(name, Disabled)) { Add(r, "disabled", "good", kv.Key, name); continue; }
                    if (Array.IndexOf(Archives, ext) >= 0) { Add(r, "archive", "caution", kv.Key, name); continue; }
                    if (IsLoose(name)) { Add(r, "loose", "caution", kv.Key, name); continue; }
                    // Anything else, such as text or images, is ignored with no finding.
                    if (ext != ".pak" && ext != ".utoc" && ext != ".ucas") continue;
                    // "Mod_P.pak", "Mod_P.utoc" and "Mod_P.ucas" all give the stem "Mod_P", so a
                    // set of {.pak,.utoc,.ucas} marks a complete trio.
                    var stem = Path.GetFileNameWithoutExtension(name);
                    if (!stems.TryGetValue(stem, out var set)) stems[stem] = set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    set.Add(ext);
                    if (ext == ".pak") paks.Add(f);
                }
                foreach (var s in stems)
                {
                    var hasPak = s.Value.Contains(".pak");
                    var hasUtoc = s.Value.Contains(".utoc");
                    var hasUcas = s.Value.Contains(".ucas");
                    if (!hasPak)
                    {
                        // companions without their pak — named so the user knows whose they are
                        var f = new DoctorFinding { Kind = "orphan", Tone = "caution", Folder = kv.Key };
                        // File names are rebuilt from the stem, so the finding shows only the
                        // companions that exist, e.g. "Mod_P.utoc" alone.
                        foreach (var x in new[] { ".utoc", ".ucas" }) if (s.Value.Contains(x)) f.Files.Add(s.Key + x);
                        r.Findings.Add(f);
                    }
                    else if (hasUtoc != hasUcas)
                        Add(r, "halfpair", "caution", kv.Key, s.Key + (hasUtoc ? ".utoc" : ".ucas"));
                    // Independent of the chain above, so a pak that is also in a half pair can get
                    // both findings.
                    if (hasPak && !s.Key.EndsWith("_P", StringComparison.OrdinalIgnoreCase))
                        Add(r, "nop", "info", kv.Key, s.Key + ".pak");
                }
            }
            r.Paks = paks.Count;

            // entries, for the version checks
            var members = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            // A pak that throws is left out of members, so Versions skips it, though Duplicates
            // still hashes it; entries with no game path fall back to their name, then to an empty
            // string.
            foreach (var p in paks)
            {
                try
                {
                    using (var pakIn = PakFile.Open(p))
                    {
                        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var e in pakIn.Entries) set.Add(e.GamePath ?? e.Name ?? "");
                        members[p] = set;
                    }
                }
                catch (ZmsException) { Add(r, "unreadable", "caution", Path.GetDirectoryName(p), Path.GetFileName(p)); }
                catch (IOException) { Add(r, "unreadable", "caution", Path.GetDirectoryName(p), Path.GetFileName(p)); }
                catch (UnauthorizedAccessException) { Add(r, "unreadable", "caution", Path.GetDirectoryName(p), Path.GetFileName(p)); }
            }

            // Order matters: the set of byte-identical paks is passed to Versions so identical
            // copies are reported once as duplicates and not again as versions.
            var byHash = Duplicates(r, paks);
            Versions(r, paks, members, byHash);

            // The log names paks it found but did not mount; only top-level ones are reported here.
            if (log != null) foreach (var nm in log.FoundNotMounted)
                {
                    // Matched by file name and only at the top level; a sub-folder pak of the same
                    // name is left to SubFolders.
                    var hit = paks.Find(p => string.Equals(Path.GetFileName(p), nm, StringComparison.OrdinalIgnoreCase) && IsTop(r, p));
                    if (hit != null) Add(r, "notmounted", "caution", Path.GetDirectoryName(hit), nm);
                }

            SubFolders(r, paks, log);
            Fresh(r, paks, log);

            // Folders the game never reads mods from.
            foreach (var wp in WrongPlaces(gameRoot)) WrongFolder(r, wp, "wrongplace", false);
            // Same finding kind as above, but these folders only flag paks.
            foreach (var pp in PakPlaces(gameRoot)) WrongFolder(r, pp, "wrongplace", true);

            // a mod pak in the official folder sits between the game's own files
            var paksDir = Path.Combine(gameRoot, "Stalker2", "Content", "Paks");
            // Each folder read is wrapped so an unreadable folder gives no finding rather than
            // ending the scan.
            if (Directory.Exists(paksDir))
            {
                try
                {
                    foreach (var f in Directory.GetFiles(paksDir))
                    {
                        var name = Path.GetFileName(f);
                        var ext = Path.GetExtension(name).ToLowerInvariant();
                        if ((ext == ".pak" || ext == ".utoc" || ext == ".ucas") && !Official.IsMatch(name))
                            Add(r, "inpaks", "info", paksDir, name);
                    }
                }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
                // Paks in this folder are reported as info only.
                var logic = Path.Combine(paksDir, "LogicMods");
                try
                {
                    if (Directory.Exists(logic))
                        foreach (var f in Directory.GetFiles(logic, "*.pak"))
                            Add(r, "logicmods", "info", logic, Path.GetFileName(f));
                }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }

            // plugin mods: one folder per plugin, each holding a .uplugin
            var pluginDir = Path.Combine(gameRoot, "Stalker2", "Mods");
            // A plugin counts only when its own folder holds a .uplugin directly; empty folders
            // are not counted.
            if (Directory.Exists(pluginDir))
            {
                try
                {
                    foreach (var dir in Directory.GetDirectories(pluginDir))
                        if (Directory.GetFiles(dir, "*.uplugin").Length > 0) r.Plugins++;
                }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }

            Log.Info(r.Summary());
            return r;
        }

        /// <summary>
        /// GetDirectoryName returns no trailing separator, so ModsDir is trimmed before the
        /// case-insensitive compare; for example "…\~mods\" and "…\~mods" match.
        /// </summary>
        static bool IsTop(DoctorReport r, string path)
        {
            return string.Equals(Path.GetDirectoryName(path), r.ModsDir.TrimEnd('\\', '/'),
                StringComparison.OrdinalIgnoreCase);
        }

        static bool EndsWithAny(string name, string[] tails)
        {
            foreach (var t in tails)
                if (name.EndsWith(t, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        static bool IsLoose(string name)
        {
            return EndsWithAny(name, Loose) || name.IndexOf(".cfg_patch_", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The later of write and creation time is used, since a copied file can keep an old write
        /// time while its creation time is the copy moment; MinValue on failure makes the file
        /// never count as newer than a session.
        /// </summary>
        static DateTime WrittenUtc(string path)
        {
            try
            {
                var t = File.GetLastWriteTimeUtc(path);
                var c = File.GetCreationTimeUtc(path);
                return c > t ? c : t;
            }
            catch (IOException) { return DateTime.MinValue; }
            catch (UnauthorizedAccessException) { return DateTime.MinValue; }
        }

        // True when the pak was written after the logged session started.
        static bool LogOlder(LogCheckResult log, string path)
        {
            // False when there is no log or no session start; otherwise true only for a pak
            // written after the session began.
            return log != null && log.SessionStartUtc.HasValue && WrittenUtc(path) > log.SessionStartUtc.Value;
        }

        /// <summary>
        /// Decided in order: no usable log or a pak newer than the session gives subunknown, a log
        /// state other than "ok" gives subsilent, then a name present in MountedAt gives subok, and
        /// anything else gives subnot.
        /// </summary>
        static void SubFolders(DoctorReport r, List<string> paks, LogCheckResult log)
        {
            foreach (var p in paks)
            {
                if (IsTop(r, p)) continue;
                var title = Path.GetFileName(p);
                var folder = Path.GetDirectoryName(p);
                if (log == null || !log.SessionStartUtc.HasValue || LogOlder(log, p))
                    Add(r, "subunknown", "info", folder, title);
                else if (log.State != "ok")
                    Add(r, "subsilent", "info", folder, title);
                else if (log.MountedAt.ContainsKey(title))
                    Add(r, "subok", "good", folder, title);
                else
                    Add(r, "subnot", "caution", folder, title);
            }
        }

        // Mods load once, when the game starts. A pak added after the last start is simply not
        // loaded, and still sits in the folder reading as though it is — so say it is NEW rather
        // than that it failed.
        static void Fresh(DoctorReport r, List<string> paks, LogCheckResult log)
        {
            // Without a session start, neither new paks nor the all-mounted verdict can be judged,
            // so nothing is added.
            if (log == null || !log.SessionStartUtc.HasValue) return;
            var top = paks.FindAll(p => IsTop(r, p));
            var fresh = top.FindAll(p => LogOlder(log, p));
            foreach (var p in fresh) Add(r, "notstarted", "info", Path.GetDirectoryName(p), Path.GetFileName(p));
            // Top-level paks pass this test at once because they are checked on their own below; a
            // sub-folder pak passes only if it predates the session and is listed in MountedAt.
            var acted = paks.TrueForAll(p => IsTop(r, p) ||
                                             !LogOlder(log, p) && log.MountedAt.ContainsKey(Path.GetFileName(p)));
            // allmounted needs all of these: log "ok", at least one top-level pak, none newer than
            // the session, every sub-folder pak mounted, and every top-level name in ModsMounted.
            if (log.State == "ok" && top.Count > 0 && fresh.Count == 0 &&
                // every sub-folder pak was mounted in that session, and every top-level one is listed as mounted
                acted &&
                top.TrueForAll(p => log.ModsMounted.Exists(x => string.Equals(x, Path.GetFileName(p), StringComparison.OrdinalIgnoreCase))))
            {
                var f = new DoctorFinding { Kind = "allmounted", Tone = "good", Folder = r.ModsDir };
                foreach (var p in top) f.Files.Add(Path.GetFileName(p));
                r.Findings.Add(f);
            }
        }

        /// <summary>
        /// Depth 0 is the mods folder itself, so files up to nine levels deep are read; reparse
        /// points are skipped so links cannot loop, and an error in one folder drops only that
        /// folder's remaining files.
        /// </summary>
        static void Collect(string dir, int depth, List<string> into)
        {
            if (depth > 8 || into.Count >= MaxFiles) return;
            try
            {
                foreach (var f in Directory.GetFiles(dir))
                {
                    if (into.Count >= MaxFiles) return;
                    into.Add(f);
                }
                foreach (var d in Directory.GetDirectories(dir))
                    if ((new DirectoryInfo(d).Attributes & FileAttributes.ReparsePoint) == 0) Collect(d, depth + 1, into);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        // One finding per wrong folder, with the names — silent otherwise.
        static void WrongFolder(DoctorReport r, string dir, string kind, bool pakOnly)
        {
            try
            {
                // The exists check sits inside the try, so a folder removed between the check and
                // the listing adds nothing.
                if (!Directory.Exists(dir)) return;
                var f = new DoctorFinding { Kind = kind, Tone = "caution", Folder = dir };
                foreach (var x in Directory.GetFiles(dir))
                {
                    var ext = Path.GetExtension(x).ToLowerInvariant();
                    // && binds tighter than ||, so a .pak always counts, while .utoc and .ucas
                    // count only when pakOnly is false.
                    if (ext == ".pak" || !pakOnly && (ext == ".utoc" || ext == ".ucas")) f.Files.Add(Path.GetFileName(x));
                }
                if (f.Files.Count > 0) r.Findings.Add(f);
            }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Only paks of equal size can match, so files are bucketed by length first and only
        /// buckets of two or more are hashed; files over MaxHashBytes are never hashed.
        /// </summary>
        static HashSet<string> Duplicates(DoctorReport r, List<string> paks)
        {
            var dupes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var bySize = new Dictionary<long, List<string>>();
            foreach (var p in paks)
            {
                long len;
                try { len = new FileInfo(p).Length; } catch (IOException) { continue; }
                if (len > MaxHashBytes) continue;
                if (!bySize.TryGetValue(len, out var l)) bySize[len] = l = new List<string>();
                l.Add(p);
            }
            long hashed = 0;
            foreach (var kv in bySize)
            {
                if (kv.Value.Count < 2) continue;
                var byHash = new Dictionary<string, List<string>>(StringComparer.Ordinal);
                foreach (var p in kv.Value)
                {
                    // A budget of MaxHashTotal bytes caps all hashing: three 600 MiB files use
                    // 600, 1200 and 1800 MiB, and a fourth would reach 2400 and stop this bucket;
                    // break leaves the rest of this bucket unhashed, but a later, smaller bucket
                    // can still fit.
                    if (hashed + kv.Key > MaxHashTotal) break;
                    string h;
                    // A read error skips the file quietly, while a denied file is reported as
                    // unreadable; the budget grows only after a successful hash.
                    try { h = Hex.Sha256File(p); hashed += kv.Key; } catch (IOException) { continue; }
                    catch (UnauthorizedAccessException) { Add(r, "unreadable", "caution", Path.GetDirectoryName(p), Path.GetFileName(p)); continue; }
                    if (!byHash.TryGetValue(h, out var l)) byHash[h] = l = new List<string>();
                    l.Add(p);
                }
                foreach (var g in byHash)
                {
                    if (g.Value.Count < 2) continue;
                    // Each identical group becomes its own finding, and every path is added to the
                    // returned set so Versions leaves it alone.
                    var f = new DoctorFinding { Kind = "duplicate", Tone = "caution", Folder = Path.GetDirectoryName(g.Value[0]) };
                    foreach (var p in g.Value) { f.Files.Add(Path.GetFileName(p)); dupes.Add(p); }
                    r.Findings.Add(f);
                }
            }
            return dupes;
        }

        // Entries two paks share, as a share of all entries either of them has.
        public static double Overlap(HashSet<string> a, HashSet<string> b)
        {
            // Shared entries over the union of both sets: 18 shared out of 19 and 19 gives 18/20 =
            // 0.9 and is grouped, while 9 shared out of 10 and 10 gives 9/11 ≈ 0.82 and is not.
            if (a == null || b == null || a.Count == 0 || b.Count == 0) return 0;
            int both = 0;
            foreach (var x in a) if (b.Contains(x)) both++;
            return (double)both / (a.Count + b.Count - both);
        }

        // A trailing version tail: "_v1", " ver 2.1", "-1080", "_copy", "v2", " (2)".
        static readonly Regex VersionTail = new Regex(
            @"([\s_.\-]+(v(er)?\.?\s*\d+([._\-]\d+)*|\d+([._\-]\d+)*|copy|new|old|final|fix(ed)?)" +
            @"|[\s_.\-]*v\d+([._\-]\d+)*" +
            @"|\s*\(\d+\))+$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // The filename without its _P and its version tail, lower-cased; the plain stem when
        // nothing else would be left.
        public static string ModStem(string file)
        {
            // For "CoolMod_v2_P.pak" the stem is "CoolMod_v2_P", the _P is dropped, the regex
            // removes "_v2", and the result is "coolmod"; "Mod (2)" loses " (2)".
            var stem = Path.GetFileNameWithoutExtension(file ?? "");
            if (stem.EndsWith("_P", StringComparison.OrdinalIgnoreCase)) stem = stem.Substring(0, stem.Length - 2);
            var core = VersionTail.Replace(stem, "").Trim(' ', '_', '-', '.');
            // A name that is only a version, such as "v2", would strip to nothing, so the plain
            // stem "v2" is kept instead.
            return (core.Length == 0 ? stem : core).ToLowerInvariant();
        }

        // two paks whose names agree once their version tails are dropped
        public static bool SameMod(string a, string b) { return ModStem(a) == ModStem(b); }

        /// <summary>
        /// The first ungrouped pak anchors a group, and each later pak joins when its overlap with
        /// that anchor, not with the other members, is at least VersionOverlap.
        /// </summary>
        static void Versions(DoctorReport r, List<string> paks, Dictionary<string, HashSet<string>> members, HashSet<string> dupes)
        {
            // every file is reported ONCE: three of one mod in a folder is one finding naming
            // all three, not three findings and no way to tell them apart
            var inGroup = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < paks.Count; i++)
            {
                if (inGroup.Contains(paks[i]) || dupes.Contains(paks[i]) || !members.TryGetValue(paks[i], out var a)) continue;
                DoctorFinding lines = null;
                for (int j = i + 1; j < paks.Count; j++)
                {
                    if (inGroup.Contains(paks[j]) || dupes.Contains(paks[j]) || !members.TryGetValue(paks[j], out var b) || Overlap(a, b) < VersionOverlap) continue;
                    // "versions" means ONE mod — only claimed when the names actually agree;
                    // otherwise the paks merely share their files.
                    var kind = SameMod(paks[i], paks[j]) ? "versions" : "samefiles";
                    // A pak of the other kind is not consumed here, so it stays free to join a
                    // later anchor's group.
                    if (lines != null && lines.Kind != kind) continue; // one kind per finding
                    if (lines == null)
                    {
                        lines = new DoctorFinding { Kind = kind, Tone = "caution", Folder = Path.GetDirectoryName(paks[i]) };
                        lines.Files.Add(Path.GetFileName(paks[i]));
                        inGroup.Add(paks[i]);
                    }
                    lines.Files.Add(Path.GetFileName(paks[j]));
                    inGroup.Add(paks[j]);
                }
                if (lines != null) r.Findings.Add(lines);
            }
        }

        /// <summary>
        /// MaxHashBytes is 512 MiB per file and MaxHashTotal is 2 GiB per scan; VersionOverlap is
        /// the share used by Overlap.
        /// </summary>
        public const int MaxFiles = 5000;
        public const long MaxHashBytes = 512L * 1024 * 1024;
        public const long MaxHashTotal = 2048L * 1024 * 1024;
        public const double VersionOverlap = 0.9;

        /// <summary>
        /// Merges into an existing finding of the same kind and folder, so ten loose files in one
        /// folder make one finding; the file name is added only once, compared exactly.
        /// </summary>
        static void Add(DoctorReport r, string kind, string tone, string folder, string file)
        {
            var f = r.Findings.Find(x => x.Kind == kind && string.Equals(x.Folder, folder, StringComparison.OrdinalIgnoreCase));
            if (f == null || kind == "orphan" || kind == "duplicate")
            {
                // orphans and duplicate groups are always separate findings
                f = new DoctorFinding { Kind = kind, Tone = tone, Folder = folder };
                r.Findings.Add(f);
            }
            if (!f.Files.Contains(file)) f.Files.Add(file);
        }
    }
}
