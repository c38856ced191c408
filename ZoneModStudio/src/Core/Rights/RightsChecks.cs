using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using ZoneModStudio.Core.Assets;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Import3d;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Rights
{
    /// <summary>
    /// The project's own models and images, measured against the game the project reads and against the
    /// project's own records.
    /// </summary>
    public static class RightsChecks
    {
        /// <summary>The first record of the project that takes this model name and has a donor: the same
        /// lookup the build itself uses, so the check and the build can never pick differently.</summary>
        public static Record DonorOf(Project p, GameIndex gi, string assetId)
        {
            // Records are walked in project order, so the earliest record with a donor wins when
            // several take the same model. Records without a donor are passed over and do not end
            // the search.
            foreach (JObject r in p.Records)
            {
                OwnRecord o = new OwnRecord(r);
                if (o.ModelAssetId != assetId) continue;
                Record d = OwnEdit.DonorRecord(gi, o);
                if (d != null) return d;
            }
            return null;
        }

        /// <summary>The recipe's own model, split the way the build splits it.</summary>
        public static Scene SceneOf(Project p, WeaponModelRecipe recipe)
        {
            Scene raw = RawSceneOf(p, recipe);
            return raw == null ? null : ModelSplit.Apply(raw, recipe.Split);
        }

        /// <summary>The recipe's model as its source file gave it, before any split.</summary>
        public static Scene RawSceneOf(Project p, WeaponModelRecipe recipe)
        {
            string path = p.AssetPath(recipe.SourceFile);
            // A recipe whose source file cannot be resolved gives null rather than an error, so
            // callers treat it as a model with nothing to compare.
            if (path == null || !File.Exists(path)) return null;
            return ModelSource.Read(path);
        }

        /// <summary>
        /// The project's own source images: those the source model carried, what the recipe's map slots
        /// point at and the icon's overrides. Images that cannot be decoded are skipped.
        /// </summary>
        public static List<KeyValuePair<string, Rgba8>> SourceImages(Project p, WeaponModelRecipe recipe, Scene scene)
        {
            List<KeyValuePair<string, Rgba8>> own = new List<KeyValuePair<string, Rgba8>>();
            if (scene != null)                                       // the ones the source carried
                foreach (SceneImage im in scene.Images)
                {
                    // The label falls back from the image's file to its name, then to the model's
                    // source file. An image whose decoding throws is left out without a report.
                    try { own.Add(new KeyValuePair<string, Rgba8>(im.File ?? im.Name ?? recipe.SourceFile, im.Decoded)); }
                    catch (ZmsException) { }
                }

            List<string> files = new List<string>();                 // the project store's, as the slots name them
            foreach (MaterialSlotChoice m in recipe.Materials)
            {
                files.Add(m.BaseFile); files.Add(m.NormalFile); files.Add(m.OrmFile);
            }
            if (recipe.Icon != null) files.AddRange(recipe.Icon.Override.Values);
            foreach (string f in files)
            {
                // Empty slots are skipped, and so are files the store no longer holds.
                string path = f == null ? null : p.AssetPath(f);
                if (path == null || !File.Exists(path)) continue;
                try { own.Add(new KeyValuePair<string, Rgba8>(Path.GetFileName(path), ImageIo.Decode(File.ReadAllBytes(path), Path.GetFileName(path)))); }
                catch (ZmsException) { }
            }
            return own;
        }

        /// <summary>
        /// Every model record this project carries, against the game's models, plus every image one of
        /// those models takes, against the donor's textures and the game's texture index.
        /// </summary>
        public static RightsReport Full(Project p, GameIndex gi, ModelEnv env, string dataRoot, CancellationToken ct)
        {
            GameLikeness idx = null;
            bool idxTried = false;
            // The index is opened at most once: idxTried stops a null result from being retried
            // for every record. Without the game, the saved index is the only source.
            Func<GameLikeness> index = delegate
            {
                if (idxTried) return idx;
                idxTried = true;
                idx = env != null ? GameLikeness.Open(dataRoot, env.GameRoot, env.ExeSha256, env.Decoders, env.Schema, ct)
                             : GameLikeness.FromSaved(dataRoot);
                Log.Info(idx == null
                    ? "rights check without a game index: the models cannot be compared"
                    : "rights check" + (env == null ? " without the game" : "") + ": " + idx.Describe());
                return idx;
            };
            // Without the game environment or its index, no record gets donor templates. If not
            // even a saved index exists, the gate is never run and every model is reported
            // unchecked.
            if (env == null || gi == null) { env = null; if (index() == null) return RightsGate.RunUnchecked(p); }
            Dictionary<string, TemplateSet> templates = new Dictionary<string, TemplateSet>(StringComparer.Ordinal);
            Dictionary<string, Scene[]> scenes = new Dictionary<string, Scene[]>(StringComparer.Ordinal);
            Func<JObject, TemplateSet> tpl = delegate(JObject r)
            {
                if (env == null) return null;
                string asset = r.Str("id");
                TemplateSet t;
                if (templates.TryGetValue(asset, out t)) return t;
                Record donor = DonorOf(p, gi, asset);
                try { t = donor == null ? null : TemplateSet.ForDonor(env.Locator, env.Schema, DonorRecords.From(gi, donor, env.Meshes)); }
                catch (ZmsException x) { Log.Info("rights check: no templates for " + asset + ": " + x.Message); t = null; }
                // A failure is cached as null too, so each asset logs it once and is never
                // retried.
                templates[asset] = t;
                return t;
            };
            Func<JObject, Scene[]> scenesOf = delegate(JObject r)
            {
                string asset = r.Str("id");
                Scene[] s;
                if (scenes.TryGetValue(asset, out s)) return s;
                try
                {
                    WeaponModelRecipe rec = WeaponModelRecipe.FromJson(r);
                    Scene raw = RawSceneOf(p, rec);
                    // Scenes are cached by record id and shared by the geometry and texture
                    // checks. Index 0 is the source as read, and index 1 is its split.
                    s = raw == null ? new Scene[0] : new Scene[] { raw, ModelSplit.Apply(RawSceneOf(p, rec), rec.Split) };
                }
                catch (ZmsException) { s = new Scene[0]; }
                scenes[asset] = s;
                return s;
            };
            HashSet<string> noCheck = new HashSet<string>(StringComparer.Ordinal);

            // Geometry: a model that is already the game's own is a block.
            Func<JObject, LikenessResult> geom = delegate(JObject r)
            {
                ct.ThrowIfCancellationRequested();
                Scene[] ss = scenesOf(r);
                // A record with no model of its own is neither compared nor listed as unchecked.
                if (ss.Length == 0) return null;
                // Nothing to compare against has to be in the report rather than silence.
                if (index() == null) { noCheck.Add(r.Str("id")); return null; }
                // Just the source and the split result the exporter sends.
                LikenessResult res = idx.Compare(ss[0], ss.Length > 1 ? ss[1] : null,
                    WeaponModelRecipe.FromJson(r).Units);
                Log.Info("rights check " + res.Check + " of " + r.Str("id") + ": " + res.Units + " part(s) and piece(s) compared, "
                    + res.Of("block").Count + " game match(es), " + res.Of("ask").Count + " small look-alike(s)");
                return res;
            };
            Func<JObject, string> tex = delegate(JObject r)
            {
                ct.ThrowIfCancellationRequested();
                Scene[] ss = scenesOf(r);
                List<KeyValuePair<string, Rgba8>> own = SourceImages(p, WeaponModelRecipe.FromJson(r), ss.Length == 0 ? null : ss[0]);
                if (own.Count == 0) return null;
                List<KeyValuePair<string, Rgba8>> donor = TextureLikeness.DonorThumbs(tpl(r));
                // Donor textures are tried first. The game's texture index is consulted only when
                // they give no match.
                string d = donor.Count == 0 ? null : TextureLikeness.Match(own, donor);
                if (d != null) return d;
                GameLikeness g = index();
                if (g != null && g.HasTextures) return g.MatchTexture(own);
                // A model counts as unchecked only when there were neither donor thumbnails nor a
                // game texture index to compare with. A donor comparison that found nothing is a
                // pass.
                if (donor.Count == 0) noCheck.Add(r.Str("id"));
                return null;
            };
            RightsReport rep = RightsGate.RunWith(p, geom, tex);
            // idx is set only if the index was opened during the run. A run that never opened it
            // keeps the gate's own value.
            if (rep.Check == null && idx != null) rep.Check = idx.Check;
            if (noCheck.Count > 0) RightsGate.AddUnchecked(p, rep, noCheck);
            return rep;
        }

        /// <summary>The release's CREDITS.txt and LICENSES.txt, only for a project with something that has
        /// to be passed on: a self-made project gets no file it never wrote.</summary>
        public static void WriteCredits(Project p, string dir)
        {
            if (!Credits.Needed(p)) return;
            Directory.CreateDirectory(dir);
            // Neither file starts with a byte order mark. Existing files are overwritten.
            UTF8Encoding utf8 = new UTF8Encoding(false);
            File.WriteAllText(Path.Combine(dir, "CREDITS.txt"), Credits.CreditsText(p), utf8);
            File.WriteAllText(Path.Combine(dir, "LICENSES.txt"), Credits.LicensesText(p), utf8);
        }
    }
}
