using System;
using System.Collections.Generic;
using System.IO;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Assets;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Import3d
{
    // Several weapon models become ONE container pair - one ucas + one utoc,
    // one hash. The per weapon model reports keep their own numbers; the
    // container check runs once, on everything together.
    //
    // The container-wide stem is <mod key>_P.
    public sealed class ModelBuildSet
    {
        // weapon clone -> its own cfg. A weapon without a model never gets one.
        public readonly Dictionary<string, ModelCfg> Cfgs =
            new Dictionary<string, ModelCfg>(StringComparer.Ordinal);
        public readonly Dictionary<string, ModelBuildResult> Results =
            new Dictionary<string, ModelBuildResult>(StringComparer.Ordinal);
        public readonly Dictionary<string, AssetCheckReport> Reports =
            new Dictionary<string, AssetCheckReport>(StringComparer.Ordinal);
        public readonly List<string> Order = new List<string>();
        public readonly List<Template> Templates = new List<Template>();
        public readonly List<string> HashParts = new List<string>();
        public readonly List<string> Notes = new List<string>();
        public string ModKey;
        public string Stem;             // ModKey + "_P"
        public PackageSet Container;    // one PackageSet for all weapons
        public string AssetsHash;
        public ulong ContainerId;
        public BuildPins Pins;
        public AssetCheckReport Check;  // the combined report
    }

    public static class ModelBuilds
    {
        // True when this project has a weapon whose model is to be built.
        public static bool Needed(Project p)
        {
            foreach (JObject d in p.Records)
            {
                var r = new OwnRecord(d);
                // This is the same filter BuildAll uses, without the `only` predicate.
                if (r.Kind == "clone" && r.Class == "weapon" && r.ModelAssetId != null)
                    return true;
            }
            return false;
        }

        // The container-wide stem, derived from the project's mod key.
        public static string Stem(Project p)
        {
            // This must match the stem BuildAll sets; both append "_P" to the mod key.
            return PackageSet.ModKeyOf(p.Id) + "_P";
        }

        // The source file must still be the one the recipe was made from.
        public static string SourcePath(Project p, WeaponModelRecipe r)
        {
            string path = p.AssetPath(r.SourceFile);
            if (path == null || !File.Exists(path))
                throw new ZmsException("E64", r.SourceFile ?? "?", null)
                    { Args = new[] { r.SourceFile ?? "?" } };
            // An empty recorded hash skips the change check. Hex case is ignored, so "AB" and "ab"
            // match.
            if (!string.IsNullOrEmpty(r.SourceSha256) && !string.Equals(
                Hex.Sha256File(path), r.SourceSha256,
                StringComparison.OrdinalIgnoreCase))
                throw new ZmsException("E64", r.SourceFile + ": changed", null)
                    { Args = new[] { r.SourceFile } };
            return path;
        }

        // One piece of an OBJ material set, same change check.
        public static string ExtraPath(Project p, string[] extra)
        {
            // extra[0] is the project file name and extra[1] its recorded hash. An empty hash
            // skips the change check.
            string path = p.AssetPath(extra[0]);
            if (path == null || !File.Exists(path))
                throw new ZmsException("E64", extra[0] ?? "?", null)
                    { Args = new[] { extra[0] ?? "?" } };
            if (!string.IsNullOrEmpty(extra[1]) && !string.Equals(
                Hex.Sha256File(path), extra[1],
                StringComparison.OrdinalIgnoreCase))
                throw new ZmsException("E64", extra[0] + ": changed", null)
                    { Args = new[] { extra[0] } };
            return path;
        }

        // Every weapon model in the project, into one container. The order
        // is the project's own order.
        public static ModelBuildSet BuildAll(Project p, GameIndex gi, ModelEnv env,
            IProgress<string> progress, System.Threading.CancellationToken ct)
        {
            return BuildAll(p, gi, env, progress, ct, null);
        }

        // Same, but only the records `only` accepts take part.
        //
        // Every weapon names its own donor weapon, so one project can mix any.
        public static ModelBuildSet BuildAll(Project p, GameIndex gi, ModelEnv env,
            IProgress<string> progress, System.Threading.CancellationToken ct,
            Func<OwnRecord, bool> only)
        {
            string key = PackageSet.ModKeyOf(p.Id);
            var set = new ModelBuildSet { ModKey = key, Stem = key + "_P",
                Container = new PackageSet(key, "Set") };
            // Weapons share templates while they share a donor.
            var tplByDonor = new Dictionary<string, TemplateSet>(StringComparer.Ordinal);
            foreach (JObject d in p.Records)
            {
                var r = new OwnRecord(d);
                string assetId = r.ModelAssetId;
                if (r.Kind != "clone" || r.Class != "weapon" || assetId == null)
                    continue;
                if (only != null && !only(r)) continue;
                ct.ThrowIfCancellationRequested();
                JObject asset = p.FindAsset(assetId)
                    ?? throw new ZmsException("E64", "asset " + assetId, null)
                        { Args = new[] { assetId } };
                var rec = WeaponModelRecipe.FromJson(asset);
                // A record without a donor layer, or whose donor the index does not return, stops
                // the whole build with E16.
                Record donor = r.DonorLayer == null ? null
                    : gi.Get(r.DonorLayer, r.DonorGroup, r.DonorRoot);
                if (donor == null) throw new ZmsException("E16", r.DonorRoot ?? "?", null);
                rec.DonorWeaponSid = donor.Key;
                // Only the "own" magazine mode turns UseMagazine on.
                rec.UseMagazine = WeaponSpec.MagMode(r) == "own";
                rec.ModKey = key;
                rec.AssetBase = r.Sid;

                string obj = SourcePath(p, rec);
                // Extras are verified before reading and building, so a missing or changed file
                // fails before the costly steps. The hash loop below calls ExtraPath again and
                // hashes each file a second time.
                foreach (string[] e in rec.Extra) ExtraPath(p, e);  // fail early
                // Import split is applied before the build and the check,
                // so what ships is what was checked.
                Scene scene = ModelSplit.Apply(ModelSource.Read(obj), rec.Split);
                TemplateSet tpls;
                // Templates are looked up once per donor ref. Later weapons with the same donor
                // reuse that TemplateSet, so env.TemplatesFor runs once per donor.
                if (!tplByDonor.TryGetValue(donor.Ref, out tpls))
                {
                    tpls = env.TemplatesFor(gi, donor);
                    tplByDonor[donor.Ref] = tpls;
                }
                // Each weapon builds into its own PackageSet named by its sid. Its entries are
                // then copied into the shared container.
                var pkg = new PackageSet(key, r.Sid);
                var res = WeaponModelBuild.Build(rec, scene, tpls, env.Schema, pkg,
                    sid => p.AssetPath(sid), progress, ct);
                AssetCheckReport report = WeaponModelBuild.Check(res, env.Locator, env.Schema);
                // The report is stored before ThrowIfFailed. Results and Cfgs below are filled
                // only for weapons whose check passed.
                set.Reports[r.Id] = report;
                report.ThrowIfFailed();

                foreach (string e in res.Order)
                {
                    // Order lists each entry name once, at its first appearance. A later weapon
                    // with the same name still reaches Container.Add but gets no second Order
                    // entry.
                    if (!set.Container.Contains(e)) set.Order.Add(e);
                    set.Container.Add(pkg.Get(e));
                }
                foreach (Template t in tpls.All())
                    if (!set.Templates.Exists(x => x.PackagePath == t.PackagePath))
                        set.Templates.Add(t);
                set.Results[r.Id] = res;
                set.Cfgs[r.Id] = ModelCfg.From(res, rec, env.Meshes);
                foreach (string n in res.Notes)
                    set.Notes.Add(r.Sid + ": " + n);

                // The asset JSON goes in without its "rights" field, so editing only that field
                // leaves the hash unchanged. The sid is part of the line, so renaming the clone
                // changes it.
                set.HashParts.Add("asset:" + assetId + "\t" + r.Sid + "\t" +
                    Json.Compact(Project.Strip(asset, "rights")));
                set.HashParts.Add("file:" + rec.SourceFile + "\t" + Hex.Sha256File(obj));
                foreach (string[] e in rec.Extra)
                    set.HashParts.Add("file:" + e[0] + "\t" + Hex.Sha256File(ExtraPath(p, e)));
                // Material and icon files that are unset or not on disk are skipped here rather
                // than failing. Only existing files feed the hash.
                foreach (MaterialSlotChoice c in rec.Materials)
                    foreach (string f in new[] { c.BaseFile, c.NormalFile, c.OrmFile })
                        if (f != null && p.AssetPath(f) != null && File.Exists(p.AssetPath(f)))
                            set.HashParts.Add("file:" + f + "\t" + Hex.Sha256File(p.AssetPath(f)));
                foreach (string f in rec.Icon.Override.Values)
                    if (f != null && p.AssetPath(f) != null && File.Exists(p.AssetPath(f)))
                        set.HashParts.Add("file:" + f + "\t" + Hex.Sha256File(p.AssetPath(f)));
            }
            // Ordinal sorting makes the hash independent of record order and of culture. The same
            // inputs always give the same AssetsHash.
            set.HashParts.Sort(StringComparer.Ordinal);
            set.AssetsHash = AssetBuild.AssetsHash(set.HashParts);
            return set;
        }

        // Writes the shared container (utoc + ucas) and its pins. A failed
        // check removes the written files before it throws.
        public static void WriteTrio(ModelBuildSet ms, Project p, ModelEnv env,
            string outDir, JObject manifest)
        {
            CollisionScan names = env.Scan(ms.Stem);     // container ids and utoc names
            // The id depends only on the project id, the assets hash and the container ids found
            // by the scan.
            ms.ContainerId = IoStoreWriter.DeterministicContainerId(
                p.Id, ms.AssetsHash, names.ContainerIds);
            AssetCheckReport written;
            AssetBuild.WriteContainer(ms.Container, ms.ContainerId, ms.Order,
                outDir, ms.Stem, env.Decoders, out written);
            // Collisions are checked on the whole container after writing. The findings join the
            // write report, so one Ok flag decides both.
            written.Merge(AssetCheck.Collisions(ms.Container, ms.ContainerId, names));
            ms.Check = written;
            // On failure both files are removed before throwing, so a failed container leaves no
            // files and gets no pins.
            if (!written.Ok)
            {
                foreach (string ext in new[] { ".utoc", ".ucas" })
                {
                    string o = Path.Combine(outDir, ms.Stem + ext);
                    if (File.Exists(o)) File.Delete(o);
                }
                written.ThrowIfFailed();
            }
            ms.Pins = AssetBuild.Pins(env.ExeSha256, env.Schema,
                ms.Templates, ms.Container, ms.AssetsHash, ms.ContainerId);
            AssetBuild.PinFiles(ms.Pins, outDir, ms.Stem);
            // A null manifest only skips this record; files and pins are already written.
            if (manifest != null)
            {
                JObject pins = AssetBuild.ToJson(ms.Pins);
                pins["stem"] = ms.Stem;
                pins["modKey"] = ms.ModKey;
                var notes = new List<object>();
                foreach (string n in ms.Notes) notes.Add(n);
                pins["notes"] = notes;
                manifest["assets"] = pins;
            }
        }
    }
}
