/*
 * Builds a full identity record for one game install folder. Inspect checks the folder with
 * GameLocator and derives the executable path from the detected platform. It collects every
 * top-level pak under Stalker2/Content/Paks and DLC1, and reads each pak footer for its index SHA1
 * and version. It then hashes the executable, through a StampCache when one is given, and folds
 * the hash, platform and pak hashes into BuildKey. PakRef holds one pak's paths, size and footer
 * data, and ToJson writes the install with each pak as path, bytes and index SHA1.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using Microsoft.Win32;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Safety;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Game
{
    public sealed class PakRef
    {
        public string RelPath;
        public string FullPath;
        public long Size;
        public string IndexSha1;
        public int Version;
    }

    public sealed class GameInstall
    {
        public string Store;
        public string Root;
        public string Platform;       // "Win64" | "WinGDK"
        public string ExePath;
        public string ExeSha256;
        public string SteamBuildId;
        public string ProjectVersion;
        public bool Dlc1;
        public string Dlc1Pak;
        public string ModsDir;
        public readonly List<string> Editions = new List<string>();
        public readonly List<PakRef> Paks = new List<PakRef>();
        public string BuildKey;

        public string StoreStatusKey { get { return "store." + (Store ?? "manual"); } }

        /// <summary>Full identity: exe hash + every pak's index SHA1. SHA1 is normal here —
        /// identity, not integrity.</summary>
        public static GameInstall Inspect(string root, string store, string steamBuildId, StampCache stamps)
        {
            string plat = GameLocator.FolderCheck(root);
            // FolderCheck returns null when the folder is not a usable install, and otherwise
            // returns the platform name used below.
            if (plat == null) throw new ZmsException("E01", "missing " + GameLocator.MissingFileHint(root), null);
            var g = new GameInstall();
            // Root must be the normalized full path before any AddPak call, because AddPak cuts
            // the relative path off FullPath by Root's length.
            g.Root = PathRules.Full(root);
            g.Store = store ?? "manual";
            g.Platform = plat;
            g.SteamBuildId = steamBuildId;
            // Any platform other than WinGDK uses the Win64 binaries, so WinGDK gives
            // Binaries/WinGDK/Stalker2-WinGDK-Shipping.exe.
            string bin = plat == "WinGDK" ? "WinGDK" : "Win64";
            g.ExePath = Path.Combine(g.Root, "Stalker2", "Binaries", bin, "Stalker2-" + bin + "-Shipping.exe");
            g.ModsDir = GameWriteGate.ModsDir(g.Root);

            foreach (string p in Directory.GetFiles(Path.Combine(g.Root, "Stalker2", "Content", "Paks"), "*.pak", SearchOption.TopDirectoryOnly))
            {
                g.AddPak(p);
                Match m = GameLocator.PakChunk.Match(Path.GetFileName(p));
                if (m.Success)
                {
                    // Only these three chunk numbers add an edition; any other match adds nothing,
                    // and several matching paks add several editions.
                    switch (m.Groups[1].Value)
                    {
                        case "101": g.Editions.Add("PreOrder"); break;
                        case "102": g.Editions.Add("Deluxe"); break;
                        case "104": g.Editions.Add("Ultimate"); break;
                    }
                }
            }
            string dlc = Path.Combine(g.Root, "DLC1");
            if (Directory.Exists(dlc))
            {
                foreach (string p in Directory.GetFiles(dlc, "*.pak", SearchOption.TopDirectoryOnly)) g.AddPak(p);
                string dp = Path.Combine(dlc, "S2_DLC1Stalker2-" + plat + ".pak");
                // Dlc1 is set only when the platform-named DLC pak exists, but every other pak in
                // DLC1 is still listed and counts toward BuildKey.
                if (File.Exists(dp)) { g.Dlc1 = true; g.Dlc1Pak = dp; }
            }
            // Ordinal sort by relative path makes Paks and the JSON output independent of
            // directory enumeration order.
            g.Paks.Sort(delegate(PakRef x, PakRef y) { return string.CompareOrdinal(x.RelPath, y.RelPath); });

            foreach (PakRef p in g.Paks)
            {
                // Only ZmsException is caught here. A pak whose footer fails keeps the literal
                // "unreadable" as its hash and still goes into BuildKey, so the key stays stable
                // for the same damaged file.
                try
                {
                    PakFooter f = PakFile.ReadFooter(p.FullPath);
                    p.IndexSha1 = f.IndexSha1Hex;
                    p.Version = f.Version;
                }
                catch (ZmsException e) { p.IndexSha1 = "unreadable"; Log.Warn("pak footer " + p.RelPath + ": " + e.Message); }
            }
            // The stamp cache skips rehashing an exe whose size and last-write time are unchanged;
            // an absent exe hashes to the word "missing".
            g.ExeSha256 = File.Exists(g.ExePath) ? (stamps != null ? stamps.Sha256(g.ExePath) : Hex.Sha256File(g.ExePath)) : "missing";
            g.BuildKey = ComputeBuildKey(g.ExeSha256, g.Platform, g.Paks);
            return g;
        }

        private void AddPak(string full)
        {
            // For example, with Root C:\G, the file C:\G\DLC1\a.pak becomes DLC1/a.pak.
            string rel = full.Substring(Root.Length).TrimStart('\\').Replace('\\', '/');
            Paks.Add(new PakRef { RelPath = rel, FullPath = full, Size = new FileInfo(full).Length });
        }

        /// <summary>
        /// The key is the SHA-256 of a text listing: a version line, then exe:&lt;hash&gt;,
        /// platform:&lt;name&gt;, and one pak:&lt;relpath&gt;:&lt;indexSha1&gt; line per pak. The
        /// paks are sorted on a copy, so the caller's list is left untouched and input order does
        /// not matter. exeSha256 must be non-null; it is lowercased so the case of the hex does not
        /// change the key.
        /// </summary>
        public static string ComputeBuildKey(string exeSha256, string platform, IList<PakRef> paks)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("zms-build-v1\n");                                // domain version bumps on any format change, never reuses
            sb.Append("exe:").Append(exeSha256.ToLowerInvariant()).Append("\nplatform:").Append(platform).Append('\n');
            var sorted = new List<PakRef>(paks);
            sorted.Sort(delegate(PakRef x, PakRef y) { return string.CompareOrdinal(x.RelPath, y.RelPath); });
            foreach (PakRef p in sorted) sb.Append("pak:").Append(p.RelPath).Append(':').Append(p.IndexSha1).Append('\n');
            return Hex.Sha256(Encoding.UTF8.GetBytes(sb.ToString()));
        }

        public JObject ToJson()
        {
            JObject o = new JObject();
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
            var ps = new List<object>();
            foreach (PakRef p in Paks)
            {
                JObject io = new JObject();
                // Each pak entry holds only path, size and index SHA1; version and full path are
                // not written.
                io["path"] = p.RelPath; io["bytes"] = p.Size; io["indexSha1"] = p.IndexSha1;
                ps.Add(io);
            }
            o["paks"] = ps;
            return o;
        }
    }
}
