/*
 * Finds, checks and loads on-disk index caches under the cache root. Each cache is valid only when
 * its COMPLETE marker JSON names the expected reader versions and format and lists files that
 * exist with the recorded sizes. Load reads meta, records and census only after that check, and
 * Latest picks the newest valid cache.
 */
using System;
using System.IO;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Safety;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Index
{
    public static class CacheStore
    {
        public static string DirFor(DataRoots roots, string buildKey)
        {
            // The directory name is the first 16 characters of buildKey, so a key shorter than 16
            // characters makes Substring throw.
            return Path.Combine(roots.CacheDir, buildKey.Substring(0, 16));
        }

        public static bool IsComplete(string dir)
        {
            string m = Path.Combine(dir, "COMPLETE");
            if (!File.Exists(m)) return false;
            try
            {
                JObject meta = Json.ReadFile(m);
                // The reader-version string must match exactly; any other value marks the cache as
                // stale.
                if (meta.Str("readers") != "pak=1;cfgbin=1;resolver=1;names=1;catalog=1") return false;
                if (meta.Long("cacheFormat", 0) != 1) return false;
                JObject files = meta.Obj("files");
                foreach (string f in files.Keys)
                {
                    // Marker keys use forward slashes and are turned into backslash paths here.
                    string path = Path.Combine(dir, f.Replace('/', '\\' ));
                    if (!File.Exists(path)) return false;
                    FileInfo fi = new FileInfo(path);
                    // Only the byte length is checked, which keeps this test cheap; Verify does
                    // the hash comparison.
                    if (fi.Length != files.Obj(f).Long("bytes", 0)) return false;
                }
                return true;
            }
            catch (Exception) { return false; }
        }

        // Deep verify: re-reads every indexed file against its recorded SHA-256.
        public static bool Verify(string dir, out string problem)
        {
            problem = null;
            // Unlike IsComplete, a missing or unreadable marker throws here instead of returning
            // false.
            JObject files = Json.ReadFile(Path.Combine(dir, "COMPLETE")).Obj("files");
            foreach (string f in files.Keys)
            {
                string path = Path.Combine(dir, f.Replace('/', '\\'));
                if (!File.Exists(path) || Hex.Sha256File(path) != files.Obj(f).Str("sha256"))
                {
                    problem = f;
                    return false;
                }
            }
            return true;
        }

        public static GameIndex Load(string dir)
        {
            if (!IsComplete(dir)) throw new ZmsException("E20", dir, null);
            GameIndex gi = new GameIndex();
            gi.Dir = dir;
            gi.Meta = Json.ReadFile(Path.Combine(dir, "meta.json"));
            foreach (Record r in RecordStore.Load(Path.Combine(dir, "index", "records.bin")))
                gi.Records.Add(r);
            // Runs once after every record has been added.
            gi.Reindex();
            CensusStore.FromJson(Json.ReadFile(Path.Combine(dir, "index", "census.json")), gi.Census);
            return gi;
        }

        public static string Latest(DataRoots roots)
        {
            if (!Directory.Exists(roots.CacheDir)) return null;
            string best = null;
            DateTime when = DateTime.MinValue;
            foreach (string d in Directory.GetDirectories(roots.CacheDir))
            {
                if (d.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) continue;
                if (!IsComplete(d)) continue;
                // The marker's UTC write time ranks caches; on equal times the first directory
                // found is kept.
                DateTime t = File.GetLastWriteTimeUtc(Path.Combine(d, "COMPLETE"));
                if (t > when) { when = t; best = d; }
            }
            return best;
        }
    }
}
