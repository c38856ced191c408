/*
 * Collects the evidence for a Why? answer: it crawls the mods folder for .pak files, records .utoc
 * files that have no .pak beside them, and splits the paks into those named by the registry's
 * pakFile entries and foreign ones. Build parses only the foreign paks through ModLeaves.Cached.
 * The decoder set it uses is created lazily and disposed afterwards. It then stores a signature
 * built from the registry time and per-pak cache keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Check;
using ZoneModStudio.Core.Install;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Present
{
    /// <summary>
    /// The evidence a Why? answer is checked against, scanned once per session.
    /// Signature holds a 256-entry mods\ crawl + one stat per entry per look; foreign holds
    /// one parse per foreign pak — so the Why? dialog's opens never re-parse.
    /// </summary>
    public sealed class ProvenanceSources
    {
        /// <summary>
        /// One parsed entry per pak whose file name is not a registry pakFile, in ListPaks order.
        /// </summary>
        public readonly List<PakLeavesDetailed> Foreign = new List<PakLeavesDetailed>();
        public readonly List<string> IoStoreOnly = new List<string>();   // names only: a utoc reader does not exist

        public readonly Dictionary<string, string> Titles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public JObject Registry;
        public GameConflictReport Report;
        public DateTime? LatestSessionStartUtc;
        public string ModsFolder;
        public bool ModsFolderFound;      // the folder was scanned — so "no pak writes this row" is an answer
        public string Signature;   // registry mtime + mods\ crawl
        public const int MaxPaks = 256;   // bounds cost and the displayed count alike

        /// <summary>
        /// Breadth-first over (directory, depth) pairs; directories at depth 3 are listed but their
        /// children are never queued. Past MaxPaks further paks are dropped while the crawl goes
        /// on, and ioStoreOnly has no cap.
        /// </summary>
        public static List<string> ListPaks(string modsDir, out List<string> ioStoreOnly)
        {
            var paks = new List<string>();
            ioStoreOnly = new List<string>();
            if (string.IsNullOrEmpty(modsDir) || !Directory.Exists(modsDir)) return paks;
            // Recursive: real mod folders nest a version level
            // ("_71 Python Pistol\__1.1. New Python\_P_\001_Body\xfer.pak").
            var todo = new Queue<KeyValuePair<string, int>>();
            todo.Enqueue(new KeyValuePair<string, int>(modsDir, 0));
            // Counts every dequeued directory, unreadable ones included, so at most 2000 are
            // visited.
            var dirsLeft = 2000;
            while (todo.Count > 0 && dirsLeft > 0)
            {
                var d = todo.Dequeue(); dirsLeft--;
                string[] files, subs;
                try
                {
                    // A directory that cannot be listed is skipped along with its whole subtree.
                    files = Directory.GetFiles(d.Key);
                    subs = Directory.GetDirectories(d.Key);
                }
                catch (IOException) { continue; }
                catch (UnauthorizedAccessException) { continue; }
                // Ordinal ignoring case, so the order does not depend on the culture.
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                foreach (var f in files)
                {
                    var ext = Path.GetExtension(f);
                    if (string.Equals(ext, ".pak", StringComparison.OrdinalIgnoreCase))
                    {
                        // Files are sorted per directory and the queue is FIFO, so the first 256
                        // kept are the same on every run.
                        if (paks.Count < MaxPaks) paks.Add(f);
                    }
                    else if (string.Equals(ext, ".utoc", StringComparison.OrdinalIgnoreCase)
                             && !File.Exists(Path.ChangeExtension(f, ".pak")))
                    {
                        ioStoreOnly.Add(Path.GetFileName(f));
                    }
                }
                if (d.Value < 3)
                    foreach (var sd in subs)
                    {
                        // A link is skipped, and so is a directory whose attributes cannot be
                        // read.
                        try { if ((new DirectoryInfo(sd).Attributes & FileAttributes.ReparsePoint) != 0) continue; }  // no cycles through a link
                        catch (IOException) { continue; }
                        todo.Enqueue(new KeyValuePair<string, int>(sd, d.Value + 1));
                    }
            }
            return paks;
        }

        /// <summary>
        /// Registry ticks, or "-" when absent, then "|key" per pak, then "|io:name" per
        /// IoStore-only file. Any change in registry time, in pak set or order, or in a pak's cache
        /// key gives a different string.
        /// </summary>
        public static string SignatureOf(string modsDir, DateTime? registryUtc)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(registryUtc == null ? "-" : registryUtc.Value.Ticks.ToString(CultureInfo.InvariantCulture));
            List<string> io;
            foreach (var f in ListPaks(modsDir, out io))
            {
                // If the cache key cannot be taken, the path stands in, so the signature is still
                // produced.
                try { sb.Append('|').Append(Install.ModLeaves.CacheKey(f)); }
                catch (Exception) { sb.Append('|').Append(f); }
            }
            foreach (var n in io) sb.Append("|io:").Append(n);
            return sb.ToString();
        }

        public static ProvenanceSources Build(string modsDir, JObject registry, GameConflictReport report,
            DateTime? sessionStartUtc, Func<DecoderSet> decoders, DateTime? registryUtc = null)
        {
            var s = new ProvenanceSources {
                Registry = registry, Report = report, LatestSessionStartUtc = sessionStartUtc,
                ModsFolder = modsDir,
                ModsFolderFound = !string.IsNullOrEmpty(modsDir) && Directory.Exists(modsDir),
            };
            var ours = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // No registry or no mods array leaves ours empty, so every pak is treated as foreign.
            var modsArr = registry == null ? null : registry.Arr("mods");
            if (modsArr == null) modsArr = new List<object>();
            foreach (var m in modsArr)
            {
                var jm = m as JObject;
                // Matched by file name alone, ignoring case: a pak with that name in any subfolder
                // counts as ours.
                if (jm != null && jm.Str("pakFile") != null) ours.Add(jm.Str("pakFile"));
            }
            DecoderSet dec = null;
            // Calls the decoders factory at most once, and only when the delegate is invoked; if
            // no pak needs decoding, no decoder set is ever built.
            Func<DecoderSet> lazy = delegate
            {
                if (dec == null && decoders != null) dec = decoders();
                return dec;
            };
            // The finally block disposes the decoder set even when a parse throws; the exception
            // still propagates and no sources are returned.
            try
            {
                List<string> io;
                foreach (var p in ListPaks(modsDir, out io))
                {
                    if (!ours.Contains(Path.GetFileName(p)))
                        s.Foreign.Add(Install.ModLeaves.Cached(p, lazy));
                }
                s.IoStoreOnly.AddRange(io);
            }
            finally { if (dec != null) dec.Dispose(); }
            // A second crawl of the folder, run after parsing, so the signature reflects the
            // folder as it is at that moment.
            s.Signature = SignatureOf(modsDir, registryUtc);
            return s;
        }
    }
}
