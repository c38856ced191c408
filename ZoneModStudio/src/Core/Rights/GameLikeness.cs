using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Import3d;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Zen;

namespace ZoneModStudio.Core.Rights
{
    // One reading path for the copy check, whichever index came out: the game's own shape
    // index v3, or, when that read fails, the v2 the user already has on disk (mesh
    // signatures). v2 only speaks of meshes, so a texture falls to the name rule when there
    // is no v3.
    public sealed class GameLikeness
    {
        public ShapeIndex V3;
        public MeshSigIndex V2;
        public bool Saved;                       // the index v3 came from a save, the game was not read

        /// <summary>
        /// v3 wins when both indexes are set; null when there is neither.
        /// </summary>
        public string Check { get { return V3 != null ? "v3" : (V2 != null ? "v2" : null); } }
        /// <summary>
        /// With v3 only its shapes count. With no index at all this reads as empty.
        /// </summary>
        public bool Empty { get { return V3 != null ? V3.Entries.Count == 0 : (V2 == null || V2.Items.Count == 0); } }
        /// <summary>
        /// v3 decides even when it has no textures and a v2 is also set.
        /// </summary>
        public bool HasTextures { get { return (V3 != null ? V3.Textures.Count : (V2 == null ? 0 : V2.Textures.Count)) > 0; } }

        public string Describe()
        {
            // Saved is true here only when the v3 came from a save instead of the game.
            if (V3 != null) return "shape index v3 " + V3.Key + (Saved ? " (saved, the game was not read)" : "")
                                   + ": " + V3.Entries.Count + " shape(s), " + V3.Textures.Count + " texture(s)";
            if (V2 != null) return "the older index v2 " + V2.Key + " (Studio cannot read this game with the v3 check): "
                                   + V2.Items.Count + " mesh(es)";
            return "no game index";
        }

        /// <summary>
        /// A null index gives a null result instead of an empty likeness.
        /// </summary>
        public static GameLikeness Of(ShapeIndex v3) { return v3 == null ? null : new GameLikeness { V3 = v3, Saved = v3.Saved }; }
        /// <summary>
        /// A v2 only ever comes from disk, so it is always marked saved.
        /// </summary>
        public static GameLikeness Of(MeshSigIndex v2) { return v2 == null ? null : new GameLikeness { V2 = v2, Saved = true }; }

        /// <summary>Open the game's mesh likenesses: the v3 shape index (from the game, or a
        /// save taken from it) when the game can be read, else the last saved index on disk.
        /// An unreadable game is logged as a warning.</summary>
        public static GameLikeness Open(string dataRoot, string gameRoot, string exeSha256,
                                        DecoderSet decoders, SchemaSet s, System.Threading.CancellationToken ct)
        {
            ShapeIndex v3 = null;
            // Only these three failures fall back to the saved index. Anything else, cancellation
            // included, leaves this method.
            try { v3 = ShapeIndex.Cached(dataRoot, gameRoot, exeSha256, decoders, s, ct); }
            catch (Exception e) when (e is Diag.ZmsException || e is System.IO.IOException || e is UnauthorizedAccessException)
            { Log.Warn("game shape index not made: " + e.Message); }
            // A null from Cached with no exception also falls back to the saved index.
            if (v3 == null) return FromSaved(dataRoot);
            return Of(v3);
        }
        /// <summary>The last table saved under the data root: the newest v3, else the newest v2.</summary>
        public static GameLikeness FromSaved(string dataRoot)
        {
            // A saved v3 is taken over any v2, however old that v3 is.
            var v3 = ShapeIndex.Newest(dataRoot);
            if (v3 != null) return Of(v3);
            // Null when neither is saved, so Open and FromSaved can both return null.
            return Of(MeshSigIndex.Newest(dataRoot));
        }

        /// <summary>Compare a candidate's raw and its (split) pieces with the game. v3: the
        /// index's own check on the raw scene. v2: per mesh, with the recipe unit named (or
        /// every unit); the first hit ends the search.</summary>
        public LikenessResult Compare(Scene raw, Scene split, string recipeUnit)
        {
            // The v3 check looks at the raw scene only; split and recipeUnit play no part.
            if (V3 != null) return V3.Check(raw);
            // With no index at all the result is a v2 result with no hits.
            var r = new LikenessResult { Check = "v2", SavedIndex = Saved };
            if (V2 == null) return r;
            // Raw is searched before split, so a raw hit returns before the split scene is looked
            // at.
            foreach (var sc in new[] { raw, split })
            {
                if (sc == null) continue;
                // A null or empty unit means every unit name is tried in turn.
                string[] units = string.IsNullOrEmpty(recipeUnit) ? Units.Names : new[] { recipeUnit };
                foreach (var u in units)
                {
                    string node;
                    string hit = V2.MatchPart(sc, u, out node);
                    // Node "*" marks a whole-model match and is stored as no node. Returning here
                    // keeps at most one hit in a v2 result.
                    if (hit != null) { r.Hits.Add(new LikenessHit { Tier = "block", Package = hit, Kind = node == "*" ? "whole" : "node", Node = node == "*" ? null : node }); return r; }
                }
            }
            return r;
        }
        /// <summary>The same check against a source texture, for the texture records.</summary>
        public string MatchTexture(IEnumerable<KeyValuePair<string, Assets.Rgba8>> sources)
        {
            // With v3 its texture set is used even when empty. v2 is not consulted then.
            if (V3 != null) return TexSig.Find(V3.Textures, sources);
            if (V2 != null) return V2.MatchTexture(sources);
            return null;
        }
    }
}
