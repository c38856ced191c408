using System;
using System.Globalization;
using System.IO;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Proof;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Index {
    /// <summary>
    /// A small read-only copy of a game bin, for the chart's reads.
    ///
    /// Nothing is written back to the game archives; the copies are kept beside
    /// the index with a manifest recording each copy's hash and size.
    /// </summary>
    public static class SideBins {
        public const string Folder = "side";
        public const string Manifest = "side.json";
        public const string Readers = "side=1";

        /// <summary>The directory holding one index's side bins.</summary>
        public static string DirOf(GameIndex gi) { return Path.Combine(gi.Dir, Folder); }

        /// <summary>The game relative path a side file mirrors.</summary>
        public static string FileOf(GameIndex gi, string pack, string group) {
            // The group's '/' separators become Windows separators before joining the path.
            string rel = group.Replace('/', '\\') + ".cfg.bin";
            // BaseGame is the base zone; the rest live under their zone folder.
            return Path.Combine(DirOf(gi), pack == "BaseGame" ? rel : Path.Combine(pack, rel));
        }

        static readonly object Gate = new object();

        /// <summary>
        /// The key uses the pack's layer, so packs sharing a layer share a manifest entry for the
        /// same group.
        /// </summary>
        static string EntryKey(string pack, string group) { return Packs.LayerOf(pack) + ":" + group; }

        static JObject ReadManifest(GameIndex gi) {
            string file = Path.Combine(DirOf(gi), Manifest);
            if (!File.Exists(file)) return null;
            try {
                var m = Json.ReadFile(file);
                // A manifest of another format, version or reader set is treated as absent, which
                // drops every recorded copy.
                return m.Str("format") == "zms-side" && m.Long("formatVersion", 0) == 1
                       && m.Str("readers") == Readers ? m : null;
            } catch (Exception) {
                return null;
            }
        }

        /// <summary>The stored copy, or null when there is none or it does not match its record.</summary>
        public static byte[] Load(GameIndex gi, string pack, string group) {
            if (gi == null || gi.Dir == null) return null;
            // One process-wide lock serialises every index's manifest and file access, so a read
            // never sees a half-written pair.
            lock (Gate) {
                JObject m = ReadManifest(gi);
                JObject bins = m == null ? null : m.Obj("bins");
                JObject rec = bins == null ? null : bins.Obj(EntryKey(pack, group));
                string file = FileOf(gi, pack, group);
                if (rec == null || !File.Exists(file)) return null;
                byte[] data = File.ReadAllBytes(file);
                // Verify rather than trust: a torn write or an editor must read as
                // absent, never as wrong data.
                if (Hex.Sha256(data) != rec.Str("sha256") || data.Length != rec.Long("bytes", 0)) {
                    Log.Warn("side file " + EntryKey(pack, group) + " does not match its record; reading it again from the game");
                    return null;
                }
                return data;
            }
        }

        /// <summary>Record a copy read from the game.</summary>
        public static void Store(GameIndex gi, string pack, string group, byte[] data) {
            lock (Gate) {
                string dir = DirOf(gi);
                Directory.CreateDirectory(dir);
                string file = FileOf(gi, pack, group);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                string tmp = file + ".tmp";
                // Written to a temp file and moved into place, so a crash leaves either the old
                // copy or none, never a partial one.
                File.WriteAllBytes(tmp, data);
                if (File.Exists(file)) File.Delete(file);
                File.Move(tmp, file);

                // The bin is replaced before its record; if the manifest write fails the new bytes
                // fail verification and are re-read.
                var m = ReadManifest(gi);
                if (m == null) {
                    m = new JObject();
                    m["format"] = "zms-side"; m["formatVersion"] = 1;
                    m["readers"] = Readers;
                    m["bins"] = new JObject();
                }
                JObject bins = m.Ensure("bins");
                var rec = new JObject();
                rec["sha256"] = Hex.Sha256(data);
                rec["bytes"] = data.LongLength;
                // Round-trip UTC with the invariant culture, so the stamp is the same on every
                // locale.
                rec["readUtc"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
                bins[EntryKey(pack, group)] = rec;
                string mf = Path.Combine(dir, Manifest);
                File.WriteAllBytes(mf + ".tmp", Json.WriteBytes(m));
                if (File.Exists(mf)) File.Delete(mf);
                File.Move(mf + ".tmp", mf);
            }
        }

        /// <summary>
        /// Read one bin out of the game's own archives.
        /// </summary>
        public static byte[] FromGame(Game.GameInstall g, string pack, string group) {
            if (g == null) throw new ZmsException("E01");
            using (var src = GameSource.Open(g)) {
                string path = Packs.BinPath(pack, group);
                if (!src.Has(path)) throw new ZmsException("E02", path + " is not in the game archives");
                return src.Read(path);
            }
        }

        /// <summary>
        /// The bin's bytes, from the side copy when there is one and from the
        /// game when there is not. Reading from the game writes a side copy, so
        /// each bin is decoded at most once per index.
        /// </summary>
        public static byte[] Read(Game.GameInstall g, GameIndex gi, string pack, string group) {
            byte[] data = Load(gi, pack, group);
            if (data != null) return data;
            data = FromGame(g, pack, group);
            // A read from the game is always stored, so later reads of the same pack and group
            // come from the side copy.
            Store(gi, pack, group, data);
            Log.Info("side read: " + EntryKey(pack, group) + " " + data.Length + " bytes from the game archives (read-only)");
            return data;
        }
    }
}
