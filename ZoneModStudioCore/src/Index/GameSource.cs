using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Game;
using ZoneModStudio.Core.Loc;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Index
{
    public sealed class IndexOptions
    {
        public LocatorEnv Env = new LocatorEnv();
        public string OodleDll;
        public string HostExe;
        public bool Force;
        public TimeSpan ScanBudget = TimeSpan.FromSeconds(5);
        public IProgress<string> Progress;
        public CancellationToken Cancel = CancellationToken.None;
    }

    /// <summary>The mounted game data.</summary>
    public sealed class GameSource : IDisposable
    {
        public readonly List<PakFile> Paks = new List<PakFile>();
        public readonly Dictionary<string, KeyValuePair<PakFile, PakEntry>> Files =
            new Dictionary<string, KeyValuePair<PakFile, PakEntry>>(StringComparer.OrdinalIgnoreCase);
        public readonly List<string> Duplicates = new List<string>();
        public readonly List<object> ImportantDuplicates = new List<object>();

        public IDecompressor Oodle;
        public DecoderSet Decoders = new DecoderSet();
        public JObject OodleInfo;
        public string BuildKey;

        /// <summary>The pak's name ends in "_P": it mounts after, and so wins over, the base paks.</summary>
        public static bool IsPatchPak(string relPath)
        {
            // A null path is treated as empty, so it counts as a base pak.
            return Path.GetFileNameWithoutExtension(relPath ?? "")
                .EndsWith("_P", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Same-path duplicates resolve later-wins, so the mount order must match the game: base paks first, patch paks ("_P") last, then by name.</summary>
        public static List<PakRef> MountOrder(IList<PakRef> paks)
        {
            List<PakRef> order = new List<PakRef>(paks);
            order.Sort(delegate(PakRef a, PakRef b)
                {
                    // false sorts before true, so base paks come first; within each group ordinal
                    // name order, e.g. "a.pak", "b.pak", "a_P.pak".
                    int ap = IsPatchPak(a.RelPath).CompareTo(IsPatchPak(b.RelPath));
                    return ap == 0 ? string.CompareOrdinal(a.RelPath, b.RelPath) : ap;
                });
            return order;
        }

        static bool Important(string gamePath)
        {
            return gamePath.EndsWith(".cfg.bin", StringComparison.OrdinalIgnoreCase)
                || gamePath.EndsWith(".locres", StringComparison.OrdinalIgnoreCase)
                || gamePath.EndsWith("/DefaultGame.ini", StringComparison.OrdinalIgnoreCase);
        }

        public static GameSource Open(GameInstall g)
        {
            GameSource src = new GameSource { BuildKey = g.BuildKey };
            Dictionary<string, string> owner = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (PakRef p in MountOrder(g.Paks))
                {
                    PakFile pak;
                    try
                    {
                        pak = PakFile.Open(p.FullPath);
                    }
                    catch (ZmsException ex)
                    {
                        // A small pak that fails with E02 is skipped rather than failing the whole open.
                        if (ex.Code == "E02" && new FileInfo(p.FullPath).Length < 4096)
                        {
                            Log.Warn("skipped small pak " + p.RelPath + ": " + ex.Message);
                            continue;
                        }
                        throw;
                    }
                    src.Paks.Add(pak);
                    foreach (PakEntry e in pak.Entries)
                    {
                        string previous;
                        // owner holds the pak that last supplied each path, so a duplicate record
                        // names the pak it shadows.
                        if (owner.TryGetValue(e.GamePath, out previous))
                        {
                            src.Duplicates.Add(e.GamePath);
                            if (Important(e.GamePath))
                            {
                                JObject rec = new JObject();
                                rec["path"] = e.GamePath;
                                rec["winner"] = p.RelPath;
                                rec["shadowed"] = previous;
                                src.ImportantDuplicates.Add(rec);
                                Log.Warn("game file " + e.GamePath + " is in " + previous + " and " + p.RelPath
                                         + "; using " + p.RelPath + " (patch paks last, then name order) [guess: game mount order]");
                            }
                        }
                        owner[e.GamePath] = p.RelPath;
                        // Assigned on every entry, so the pak later in mount order wins for a path
                        // seen more than once.
                        src.Files[e.GamePath] = new KeyValuePair<PakFile, PakEntry>(pak, e);
                    }
                }
            }
            catch
            {
                // On any failure the paks opened so far are disposed before the error goes on.
                src.Dispose();
                throw;
            }
            return src;
        }

        public bool Has(string gamePath)
        {
            return Files.ContainsKey(gamePath);
        }

        /// <summary>Does reading these entries need the codec? Compression method 0 = stored.</summary>
        public bool NeedsOodle(IEnumerable<string> gamePaths)
        {
            foreach (string p in gamePaths)
            {
                KeyValuePair<PakFile, PakEntry> hit;
                if (Files.TryGetValue(p, out hit) && hit.Value.MethodIndex != 0
                    && hit.Key.MethodName(hit.Value).Equals("Oodle", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        public byte[] Read(string gamePath)
        {
            KeyValuePair<PakFile, PakEntry> hit;
            // Returns null for a path not in any pak.
            return Files.TryGetValue(gamePath, out hit) ? hit.Key.Read(hit.Value, Decoders, true) : null;
        }

        public void UseOodle(IDecompressor c)
        {
            Oodle = c;
            Decoders.Add(c);
        }

        public void Dispose()
        {
            foreach (PakFile p in Paks)
            {
                p.Dispose();
            }
            Paks.Clear();
            // Decoders is set to null after disposal, so a second Dispose does not dispose it
            // twice.
            if (Decoders != null)
            {
                Decoders.Dispose();
                Decoders = null;
            }
        }
    }

    public static class OodleProvider
    {
        /// <summary>A game file that every install has: decompressing it proves the codec can do the real job.</summary>
        public const string ProbePath = "Stalker2/Content/GameLite/GameData/ItemPrototypes.cfg.bin";

        /// <summary>A "first block" failure: the library decodes the game data wrong, a property of the file unlike a transient load/use error.</summary>
        public static bool IsBadVerdict(string err)
        {
            return err != null && err.StartsWith("first block", StringComparison.Ordinal);
        }

        static bool IsOodle(KeyValuePair<PakFile, PakEntry> hit)
        {
            return hit.Value.MethodIndex != 0
                && hit.Key.MethodName(hit.Value).Equals("Oodle", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>A compressed game file to probe: the item cfg.bin preferred, then the first compressed cfg.bin or locres sorted by path.</summary>
        public static string ProbeFor(GameSource src)
        {
            KeyValuePair<PakFile, PakEntry> hit;
            // Falls back to a sorted scan so the same install always picks the same probe file.
            if (src.Files.TryGetValue(ProbePath, out hit) && IsOodle(hit))
            {
                return ProbePath;
            }
            List<string> paths = new List<string>(src.Files.Keys);
            paths.Sort(StringComparer.Ordinal);
            foreach (string p in paths)
            {
                if ((p.EndsWith(".cfg.bin", StringComparison.OrdinalIgnoreCase)
                     || p.EndsWith(".locres", StringComparison.OrdinalIgnoreCase))
                    && IsOodle(src.Files[p]))
                {
                    return p;
                }
            }
            return null;
        }

        /// <summary>Full check: null if the decoder decompresses the probe file (or there is none), else why not.</summary>
        public static string Validate(IDecompressor c, GameSource src)
        {
            string probe = ProbeFor(src);
            // With no Oodle-compressed probe file there is nothing to check, so the DLL is
            // accepted.
            if (probe == null)
            {
                return null;
            }
            KeyValuePair<PakFile, PakEntry> hit = src.Files[probe];
            PakEntry e = hit.Value;
            bool isLoc = probe.EndsWith(".locres", StringComparison.OrdinalIgnoreCase);
            int plain;
            // The first block is decoded alone first, so a wrong decoder gives a "first block"
            // error, the only kind later marked bad.
            byte[] first = hit.Key.ReadFirstCompressedBlock(e, out plain);
            byte[] head;
            try
            {
                head = c.Decompress(first, plain);
            }
            catch (ZmsException ex)
            {
                return "first block of " + Path.GetFileName(probe) + ": " + ex.Detail;
            }
            // A cfg.bin's first block starts with version 1 or 2 and a non-negative size.
            if (!isLoc)
            {
                // Fewer than 8 bytes gives -1 for both, so the check fails.
                int proto = head.Length >= 8 ? BitConverter.ToInt32(head, 0) : -1;
                int size = head.Length >= 8 ? BitConverter.ToInt32(head, 4) : -1;
                if ((proto != 1 && proto != 2) || size < 0)
                {
                    return "first block does not look like cfg.bin";
                }
            }
            try
            {
                DecoderSet probeSet = new DecoderSet();
                // Borrowed has an empty Dispose, so the probe set cannot dispose c, which the
                // caller still owns.
                probeSet.Add(new Borrowed(c));  // a ref - the real set owns c
                byte[] bytes = hit.Key.Read(e, probeSet, true);
                if (isLoc)
                {
                    LocresReader.Read(bytes);
                }
                else
                {
                    CfgBin.Parse(bytes, "probe");
                }
            }
            catch (Exception ex)
            {
                return "full probe of " + Path.GetFileName(probe) + ": "
                    + (ex is ZmsException ? ((ZmsException)ex).Detail : ex.Message);
            }
            return null;
        }

#if ZMS_023 // 0.2.3's Acquire: it ran the game's own decompressor DLL in a child process
        /// <summary>The chosen or saved DLL first, then a scan for Epic's; each is validated against the game data.</summary>
        public static OodleHostClient Acquire(GameSource src, Settings settings, IndexOptions opt)
        {
            List<string> notes = new List<string>();
            List<OodleCandidate> candidates = new List<OodleCandidate>();
            List<OodleCandidate> held = new List<OodleCandidate>();

            if (!string.IsNullOrEmpty(opt.OodleDll))
            {
                candidates.Add(new OodleCandidate
                {
                    Path = Path.GetFullPath(opt.OodleDll),
                    Source = "chosen by user",
                    Consent = "user"
                });
            }
            else
            {
                string saved = settings.Oodle.Str("path");
                string savedConsent = settings.Oodle.Str("consent");
                if (!string.IsNullOrEmpty(saved) && File.Exists(saved)
                    && (savedConsent == "user"
                        || OodleScanner.IsEpicDistributed(saved, settings.Oodle.Str("source"))))
                {
                    candidates.Add(new OodleCandidate
                    {
                        Path = saved,
                        Source = settings.Oodle.Str("source") ?? "settings",
                        Consent = savedConsent ?? "epic"
                    });
                }
            }

            HashSet<string> tested = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // An explicit DLL skips the scan; only that one file is tried.
            bool scanDone = !string.IsNullOrEmpty(opt.OodleDll);
            string build = src.BuildKey ?? "";

            // Runs one step past the list: at that step the scan runs once and adds trusted files,
            // then the loop goes on over them.
            for (int i = 0; i <= candidates.Count; i++)
            {
                if (i == candidates.Count)
                {
                    if (scanDone)
                    {
                        break;
                    }
                    scanDone = true;
                    Report(opt, "searching for an Oodle decompressor on this PC");
                    foreach (OodleCandidate c in OodleScanner.Scan(
                        OodleScanner.DefaultRoots(opt.Env), opt.ScanBudget))
                    {
                        if (c.Trusted)
                        {
                            c.Consent = "epic";
                            candidates.Add(c);
                        }
                        else
                        {
                            // Files not from Epic wait for the user's OK.
                            held.Add(c);
                        }
                    }
                    if (i == candidates.Count)
                    {
                        break;
                    }
                }
                OodleCandidate cand = candidates[i];
                // A path already tried, such as a saved DLL found again by the scan, is skipped.
                if (!tested.Add(cand.Path))
                {
                    continue;
                }
                string why;
                OodleHostClient c2 = null;
                try
                {
                    c2 = OodleHostClient.Start(cand.Path, opt.HostExe, false);
                    // The bad-DLL list is skipped when the user named the DLL, so their choice is
                    // always tested.
                    if (string.IsNullOrEmpty(opt.OodleDll) && settings.IsBadDll(c2.DllSha256, build))
                    {
                        c2.Dispose();
                        notes.Add(cand.Path + ": marked bad earlier for this game version");
                        continue;
                    }
                    string vfail = Validate(c2, src);
                    if (vfail == null)
                    {
                        // Settings are written only for a DLL that passed validation.
                        settings.Oodle["path"] = c2.DllPath;
                        settings.Oodle["sha256"] = c2.DllSha256;
                        settings.Oodle["source"] = cand.Source;
                        settings.Oodle["consent"] = cand.Consent ?? "epic";
                        src.OodleInfo = new JObject();
                        src.OodleInfo["path"] = c2.DllPath;
                        src.OodleInfo["sha256"] = c2.DllSha256;
                        src.OodleInfo["source"] = cand.Source;
                        Report(opt, "decompressor: " + cand.Source + " " + c2.DllPath);
                        return c2;
                    }
                    why = vfail;
                    notes.Add(cand.Path + ": " + why);
                    // Only a wrong-decode verdict is remembered, for this DLL and game build.
                    if (IsBadVerdict(why))
                    {
                        settings.MarkBadDll(c2.DllSha256, build);
                    }
                    c2.Dispose();
                }
                catch (ZmsException ex)
                {
                    notes.Add(cand.Path + ": " + ex.Detail);
                    if (c2 != null)
                    {
                        c2.Dispose();
                    }
                }
            }

            foreach (string n in notes)
            {
                Log.Warn("oodle candidate rejected: " + n);
            }
            foreach (OodleCandidate h in held)
            {
                Log.Info("oodle candidate needs the user's OK (not from Epic): " + h.Path);
            }
            if (!string.IsNullOrEmpty(opt.OodleDll))
            {
                // When the user named a DLL, its failure is E19 with its first reason; otherwise
                // E03 with a summary.
                throw new ZmsException("E19", notes.Count > 0 ? notes[0] : opt.OodleDll, null);
            }
            string summary = notes.Count == 0
                ? "no Epic oo2core*.dll found"
                : notes.Count + " candidate(s) rejected";
            if (held.Count > 0)
            {
                summary += "; " + held.Count + " file(s) from other programs"
                    + " need your OK (zms index --oodle PATH): " + held[0].Path;
            }
            throw new ZmsException("E03", summary, null);
        }
#else
        /// <summary>The built-in decoder of the source's DecoderSet, once it has decoded the game's probe file
        /// (0.3.1: it replaces the game's own DLL that 0.2.3 ran in a child process).</summary>
        public static IDecompressor Acquire(GameSource src, Settings settings, IndexOptions opt)
        {
            DecoderSelfTest.Require(src);
            Report(opt, "decompressor: " + BuiltInBlockDecompressor.DecoderId + " (built in)");
            return src.Decoders.For(BuiltInBlockDecompressor.ContainerMethod);
        }
#endif

        sealed class Borrowed : IDecompressor
        {
            readonly IDecompressor inner;
            public Borrowed(IDecompressor d) { inner = d; }
            public string Method { get { return inner.Method; } }
            public byte[] Decompress(byte[] packed, int plainLength)
            {
                return inner.Decompress(packed, plainLength);
            }
            public void Dispose()
            {
            }
        }

        static void Report(IndexOptions opt, string text)
        {
            Log.Info(text);
            if (opt.Progress != null)
            {
                opt.Progress.Report(text);
            }
        }
    }
}
