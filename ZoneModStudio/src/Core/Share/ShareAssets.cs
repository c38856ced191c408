using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Import3d;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Rights;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Share
{
    /// A share whose own weapons wear their own models: no code, a .zmsmod zip instead, holding
    /// share.json (the share, formatVersion 2, its "assets" list with each model's rights) and the
    /// model files under their project names ("assets/a12.glb" …). A file read back keeps those
    /// files beside the share in memory (FilesOf); nothing is written until a project takes them.
    public static class ShareAssets
    {
        public const string ShareEntry = "share.json";
        /// <summary>The most one model file may hold, as a model import allows.</summary>
        public const long MaxEntry = 256L * 1024 * 1024;
        static readonly ConditionalWeakTable<JObject, Dictionary<string, byte[]>> Files =
            new ConditionalWeakTable<JObject, Dictionary<string, byte[]>>();

        /// <summary>Whether the enabled records wear models of the project's own.</summary>
        public static bool Needed(Project p)
        {
            Dictionary<string, List<string>> weapons;
            return RightsGate.SharedAssets(p, out weapons).Count > 0;
        }

        /// <summary>The share with the models the records wear, but those left out
        /// (<paramref name="without"/>); with none left it is a plain share.</summary>
        public static JObject Export(Project p, GameIndex gi, ShareOptions o, ICollection<string> without)
        {
            Dictionary<string, List<string>> weapons;
            var models = new List<object>();
            var ids = new List<string>();
            foreach (JObject a in RightsGate.SharedAssets(p, out weapons))
            {
                if (without != null && without.Contains(a.Str("id"))) continue;
                models.Add(Json.Parse(Json.Compact(a)));
                ids.Add(a.Str("id"));
            }
            JObject share = ModShare.Export(p, gi, o, ids);
            if (models.Count == 0) return share;
            share["formatVersion"] = 2;
            share["assets"] = models;
            return share;
        }

        public static bool IsZip(byte[] b)
        {
            return b != null && b.Length >= 4 && b[0] == 'P' && b[1] == 'K' && b[2] == 3 && b[3] == 4;
        }

        /// <summary>The .zmsmod zip: share.json and every file of the models the share lists.</summary>
        public static byte[] Zip(Project p, JObject share)
        {
            using (var ms = new MemoryStream())
            {
                using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    var done = new HashSet<string>(StringComparer.Ordinal);
                    Put(z, ShareEntry, ModShare.FileBytes(share));
                    foreach (object x in share.Arr("assets") ?? new List<object>())
                        foreach (string rel in AssetFiles.FilesOf((JObject)x))
                        {
                            if (!AssetFiles.EntryName.IsMatch(rel) || !done.Add(rel)) continue;
                            string path = p.AssetPath(rel);
                            if (path == null || !File.Exists(path)) { var e = new ZmsException("E64", rel); e.Args = new[] { rel }; throw e; }
                            Put(z, rel, File.ReadAllBytes(path));
                        }
                }
                return ms.ToArray();
            }
        }

        static void Put(ZipArchive z, string name, byte[] data)
        {
            using (Stream s = z.CreateEntry(name, CompressionLevel.Optimal).Open()) s.Write(data, 0, data.Length);
        }

        /// <summary>The share of a .zmsmod zip, its model files kept beside it. A zip without
        /// share.json is no share (E30); one that cannot be read is damaged (E32).</summary>
        internal static JObject Unzip(byte[] bytes)
        {
            try
            {
                using (var z = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read))
                {
                    ZipArchiveEntry entry = z.GetEntry(ShareEntry);
                    byte[] text = entry == null ? null : Read(entry, ModShare.MaxFile);
                    if (text == null || IsZip(text)) throw new ZmsException("E30", "not a share file");
                    JObject share = ModShare.ParseFile(text);
                    Dictionary<string, byte[]> files = FilesOf(share);
                    foreach (ZipArchiveEntry e in z.Entries)
                        if (AssetFiles.EntryName.IsMatch(e.FullName)) files[e.FullName] = Read(e, MaxEntry);
                    return share;
                }
            }
            catch (InvalidDataException) { throw new ZmsException("E32", "share file"); }
        }

        static byte[] Read(ZipArchiveEntry e, long max)
        {
            if (e.Length > max) throw new ZmsException("E35", e.FullName + " " + e.Length + " bytes");
            using (Stream s = e.Open())
            using (var outp = new MemoryStream())
            {
                s.CopyTo(outp);
                return outp.ToArray();
            }
        }

        /// <summary>The model files that came with a share, by their names in the zip.</summary>
        public static Dictionary<string, byte[]> FilesOf(JObject share)
        {
            return Files.GetValue(share, k => new Dictionary<string, byte[]>(StringComparer.Ordinal));
        }

        /// <summary>The received models not taken, one line key ("share.assets.refused." + why)
        /// and count per reason, in the order the reasons first come.</summary>
        public static List<KeyValuePair<string, int>> RefusedLines(IEnumerable<ReceivedAsset> assets)
        {
            var lines = new List<KeyValuePair<string, int>>();
            foreach (ReceivedAsset a in assets)
            {
                if (a.State != "refused") continue;
                string key = "share.assets.refused." + (a.Why ?? "broken");
                int i = lines.FindIndex(l => l.Key == key);
                if (i < 0) lines.Add(new KeyValuePair<string, int>(key, 1));
                else lines[i] = new KeyValuePair<string, int>(key, lines[i].Value + 1);
            }
            return lines;
        }

        /// <summary>Each ready model compared with the game's (the likeness check the author's
        /// own share passed): one that is the game's, or looks like it without the author's
        /// confirmation of this very model, is refused; with nothing to compare it with, so is
        /// every one. The files are laid out under tmpRoot for the reading only. Returns how many
        /// were refused.</summary>
        public static int CheckAgainstGame(JObject share, List<ReceivedAsset> assets, GameLikeness g, string tmpRoot)
        {
            int refused = 0;
            string dir = Path.Combine(tmpRoot, "share-" + Guid.NewGuid().ToString("N"));
            Project scratch = Project.Create("ShareCheck", "", "", "");
            scratch.FilePath = Path.Combine(dir, "ShareCheck.zmsproj");
            try
            {
                foreach (KeyValuePair<string, byte[]> f in FilesOf(share))
                {
                    string path = scratch.AssetPath(f.Key);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllBytes(path, f.Value);
                }
                foreach (ReceivedAsset a in assets)
                {
                    if (a.State != "ready") continue;
                    if (g == null) a.Why = "nocheck";
                    else
                    {
                        try
                        {
                            WeaponModelRecipe recipe = WeaponModelRecipe.FromJson(a.Raw);
                            Scene raw = RightsChecks.RawSceneOf(scratch, recipe);
                            if (raw == null) throw new ZmsException("E64", recipe.SourceFile);
                            LikenessResult res = g.Compare(raw, ModelSplit.Apply(raw, recipe.Split), recipe.Units);
                            a.Check = res.Check;
                            var rep = new RightsReport();
                            if (RightsGate.LikenessBlock(a.Raw, res, rep) != null) a.Why = "game";
                            a.Confirmed = rep.Confirmed.Contains(a.Id);
                            Log.Info("share: received model " + a.Id + (a.Why != null
                                ? (res.Blocked ? " is the game's own" : " has small parts like the game's and no confirmation") + ": not taken"
                                : a.Confirmed ? " look-alike: the author confirmed the small parts as own work" : " is not like the game's"));
                        }
                        catch (ZmsException e) { a.Why = "broken"; Log.Info("share: received model " + a.Id + " not read: " + e.Message); }
                    }
                    if (a.Why != null) { a.State = "refused"; refused++; }
                }
            }
            finally { try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch (IOException) { } }
            return refused;
        }

        /// <summary>A ready received model into a project: its files into the project's assets
        /// folder, its entry with the rights as received from the share's author.</summary>
        internal static void Take(Project p, SharePlan plan, ReceivedAsset a)
        {
            Dictionary<string, byte[]> files = FilesOf(plan.Share);
            foreach (string rel in AssetFiles.FilesOf(a.Raw))
            {
                string path = p.AssetPath(rel);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, files[rel]);
            }
            var asset = (JObject)Json.Parse(Json.Compact(a.Raw));
            JObject rights = RightsRecord.Of(asset) ?? RightsRecord.New();
            ShareReceived.Convert(rights, plan.Author);
            asset["rights"] = rights;
            p.UpsertAsset(asset);
        }
    }
}
