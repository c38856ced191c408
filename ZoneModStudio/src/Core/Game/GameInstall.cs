/*
 * Builds a snapshot of one game installation from its root folder, along with a build key and a
 * JSON record of it. Inspect checks the folder through GameLocator and uses the detected platform
 * to find the executable and the mods folder. It collects the top-level .pak files from the
 * content Paks folder and from the optional DLC1 folder, reads each pak's footer, hashes the
 * executable, and then folds all of that into BuildKey. StampCache lets the executable hash be
 * reused while the file's size and write time stay the same. New hashes persist only when the
 * caller calls Save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using ZoneModStudio.Core.Safety;

namespace ZoneModStudio.Core.Game
{
    /// <summary>
    /// Inspect of a game root.
    /// </summary>
    public sealed class GameInstall
    {
        public string Store;          // steam | epic | xbox | gamepass | msstore | manual
        public string Root;
        public string Platform;       // Win64 | WinGDK
        public string ExePath;
        public string ExeSha256;
        public string SteamBuildId;
        public string ProjectVersion;
        public bool Dlc1;
        public string Dlc1Pak;
        public readonly List<string> Editions = new List<string>();
        public readonly List<PakRef> Paks = new List<PakRef>();
        public string ModsDir;
        public string BuildKey;

        // Status key: "store.steam" etc.
        public string StoreStatusKey
        {
            // Falls back to "manual" when Store is null, so an instance built without Inspect
            // still yields a usable key.
            get { return "store." + (Store ?? "manual"); }
        }

        /// <summary>
        /// Throws E01 when the folder check returns no platform. A null store becomes "manual". A
        /// null stamps cache means the executable is hashed directly on every call.
        /// </summary>
        public static GameInstall Inspect(string root, string store, string steamBuildId, StampCache stamps)
        {
            string platform = GameLocator.FolderCheck(root);
            if (platform == null)
            {
                throw new Diag.ZmsException("E01", "missing " + GameLocator.MissingFileHint(root), null);
            }
            var gi = new GameInstall();
            gi.Root = PathRules.Full(root);
            gi.Store = store ?? "manual";
            gi.Platform = platform;
            gi.SteamBuildId = steamBuildId;
            // Any platform other than WinGDK uses the Win64 binaries folder. For example, "WinGDK"
            // gives Binaries\WinGDK and an exe name ending in -WinGDK-Shipping.exe.
            string bc = platform == "WinGDK" ? "WinGDK" : "Win64";
            gi.ExePath = Path.Combine(gi.Root, "Stalker2", "Binaries", bc, "Stalker2-" + bc + "-Shipping.exe");
            gi.ModsDir = GameWriteGate.ModsDir(gi.Root);
            string paksDir = Path.Combine(gi.Root, "Stalker2", "Content", "Paks");
            // Only the top level of the Paks folder is scanned. Directory.GetFiles throws if that
            // folder does not exist.
            foreach (string pak in Directory.GetFiles(paksDir, "*.pak", SearchOption.TopDirectoryOnly))
            {
                gi.AddPak(pak);
                // A file name matching the PakChunk pattern adds one edition label for chunk 101,
                // 102 or 104. Other chunk numbers add nothing, and each matching file adds its own
                // label.
                Match m = GameLocator.PakChunk.Match(Path.GetFileName(pak));
                if (m.Success)
                {
                    string chunk = m.Groups[1].Value;
                    if (chunk == "101")
                    {
                        gi.Editions.Add("PreOrder");
                    }
                    else if (chunk == "102")
                    {
                        gi.Editions.Add("Deluxe");
                    }
                    else if (chunk == "104")
                    {
                        gi.Editions.Add("Ultimate");
                    }
                }
            }
            string dlc = Path.Combine(gi.Root, "DLC1");
            if (Directory.Exists(dlc))
            {
                foreach (string pak in Directory.GetFiles(dlc, "*.pak", SearchOption.TopDirectoryOnly))
                {
                    gi.AddPak(pak);
                }
                // Every .pak in DLC1 is added to Paks, but Dlc1 is set only when the
                // platform-specific DLC pak exists.
                string dp = Path.Combine(dlc, "S2_DLC1Stalker2-" + platform + ".pak");
                if (File.Exists(dp))
                {
                    gi.Dlc1 = true;
                    gi.Dlc1Pak = dp;
                }
            }
            // Ordinal sort by relative path fixes the order of Paks and of the ToJson output,
            // whatever order the directory listing returned.
            gi.Paks.Sort(delegate (PakRef a, PakRef b) { return string.CompareOrdinal(a.RelPath, b.RelPath); });
            foreach (PakRef pak in gi.Paks)
            {
                try
                {
                    // A footer read that throws ZmsException is logged and recorded as
                    // "unreadable", so one bad pak does not stop the inspection. Other exception
                    // types are not caught here.
                    Archive.PakFooter f = Archive.PakFile.ReadFooter(pak.FullPath);
                    pak.IndexSha1 = f.IndexSha1Hex;
                    pak.Version = f.Version;
                }
                catch (Diag.ZmsException ex)
                {
                    pak.IndexSha1 = "unreadable";
                    Diag.Log.Warn("pak footer " + pak.RelPath + ": " + ex.Message);
                }
            }
            // A missing executable is recorded as the literal "missing", which still goes into the
            // build key.
            gi.ExeSha256 = File.Exists(gi.ExePath)
                ? (stamps != null ? stamps.Sha256(gi.ExePath) : Archive.Hex.Sha256File(gi.ExePath))
                : "missing";
            gi.BuildKey = ComputeBuildKey(gi.ExeSha256, gi.Platform, gi.Paks);
            return gi;
        }

        /// <summary>
        /// Strips the Root prefix and leading backslashes, then switches separators to forward
        /// slashes. For example, Root C:\G with C:\G\DLC1\x.pak gives DLC1/x.pak. Root must already
        /// be set, and full must lie under it.
        /// </summary>
        private void AddPak(string full)
        {
            string rel = full.Substring(Root.Length).TrimStart('\\').Replace('\\', '/');
            Paks.Add(new PakRef { RelPath = rel, FullPath = full, Size = new FileInfo(full).Length });
        }

        /// <summary>
        /// mods.zip cache key over the exe hash, platform and pak index hashes.
        /// </summary>
        public static string ComputeBuildKey(string exeSha256, string platform, IList<PakRef> paks)
        {
            // The hashed text is a versioned header, the exe hash, the platform, and one
            // pak:path:indexSha1 line per pak. Changing any of these, or adding or removing a pak,
            // changes the key.
            var sb = new StringBuilder();
            sb.Append("zms-build-v1\n");
            // exeSha256 must be non-null, or ToLowerInvariant throws. Lowercasing makes hex of
            // either case give the same key.
            sb.Append("exe:").Append(exeSha256.ToLowerInvariant()).Append('\n');
            sb.Append("platform:").Append(platform).Append('\n');
            // Sorting a copy leaves the caller's list untouched and makes the key independent of
            // the order in which paks are passed.
            var sorted = new List<PakRef>(paks);
            sorted.Sort(delegate (PakRef a, PakRef b) { return string.CompareOrdinal(a.RelPath, b.RelPath); });
            foreach (PakRef p in sorted)
            {
                sb.Append("pak:").Append(p.RelPath).Append(':').Append(p.IndexSha1).Append('\n');
            }
            var bytes = Encoding.UTF8.GetBytes(sb.ToString());
            return Archive.Hex.Sha256(bytes);
        }

        /// <summary>
        /// Writes the inspection fields plus, for each pak, its relative path, size in bytes and
        /// index hash. Pak Version, FullPath and Dlc1Pak are not written.
        /// </summary>
        public Text.JObject ToJson()
        {
            var o = new Text.JObject();
            o["store"] = Store;
            o["root"] = Root;
            o["platform"] = Platform;
            o["exe"] = ExePath;
            o["exeSha256"] = ExeSha256;
            o["projectVersion"] = ProjectVersion;
            o["steamBuildId"] = SteamBuildId;
            o["dlc1"] = Dlc1;
            var eds = new List<object>();
            foreach (string e in Editions) eds.Add(e);
            o["editions"] = eds;
            o["modsDir"] = ModsDir;
            o["buildKey"] = BuildKey;
            var paks = new List<object>();
            foreach (PakRef p in Paks)
            {
                var j = new Text.JObject();
                j["path"] = p.RelPath;
                j["bytes"] = p.Size;
                j["indexSha1"] = p.IndexSha1;
                paks.Add(j);
            }
            o["paks"] = paks;
            return o;
        }
    }

    /// <summary>
    /// path+size+mtime -> sha256 cache.
    /// </summary>
    public sealed class StampCache
    {
        /// <summary>
        /// Location the cache is loaded from and written back to by Save.
        /// </summary>
        private readonly string file;
        /// <summary>
        /// Maps a lowercased full path to an object holding "stamp" (length:ticks) and "sha256".
        /// </summary>
        private readonly Text.JObject data;

        public StampCache(string path)
        {
            file = path;
            // A missing file, or any exception while reading it, yields an empty cache, so hashes
            // are simply recomputed.
            data = File.Exists(path) ? SafeRead(path) : new Text.JObject();
        }

        private static Text.JObject SafeRead(string path)
        {
            try
            {
                return Text.Json.ReadFile(path);
            }
            catch (Exception)
            {
                return new Text.JObject();
            }
        }

        /// <summary>
        /// An entry is reused only while both the file length and the last-write ticks match. For
        /// example, a 1000-byte file written at tick 5 is stored with stamp "1000:5", and resizing
        /// or rewriting the file forces a rehash. New results change only memory until Save.
        /// </summary>
        public string Sha256(string path)
        {
            var fi = new FileInfo(path);
            string stamp = fi.FullName.ToLowerInvariant();
            string fp = fi.Length.ToString() + ":" + fi.LastWriteTimeUtc.Ticks.ToString();
            Text.JObject e = data.Obj(stamp);
            if (e != null && e.Str("stamp") == fp && e.Str("sha256") != null)
            {
                return e.Str("sha256");
            }
            string sha = Archive.Hex.Sha256File(path);
            var v = new Text.JObject();
            v["stamp"] = fp;
            v["sha256"] = sha;
            data[stamp] = v;
            return sha;
        }

        /// <summary>
        /// A null file makes this a no-op. Otherwise the parent folder is created and the whole
        /// cache is rewritten.
        /// </summary>
        public void Save()
        {
            if (file == null)
            {
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, Text.Json.WriteBytes(data));
        }
    }
}
