using System;
using System.Collections.Generic;
using System.IO;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Assets;
using ZoneModStudio.Core.Game;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Zen;

namespace ZoneModStudio.Core.Import3d
{
    /// <summary>
    /// What the model jobs read from one game install: its schema (E57 when the exe is not known),
    /// a template locator over its containers and the mesh prototypes. Disposing closes the
    /// containers, and the decoders when they were made here.
    /// </summary>
    public sealed class ModelEnv : IDisposable
    {
        public GameInstall Game;
        public SchemaSet Schema;
        public TemplateLocator Locator;
        GameIndex index;
        MeshProtoIndex meshes;

        public string GameRoot { get { return Game.Root; } }
        public string ExeSha256 { get { return Game.ExeSha256; } }
        public DecoderSet Decoders { get { return Locator.Decoders; } }

        /// <summary>Read on first use, from the side copy of the index when it has one.</summary>
        public MeshProtoIndex Meshes { get { return meshes ?? (meshes = MeshProtoIndex.Load(Game, index)); } }

        public static ModelEnv Open(GameInstall game, GameIndex gi, DecoderSet decoders = null)
        {
            var schema = AssetBuild.RequireSchema(game.ExeSha256);
            return new ModelEnv { Game = game, Schema = schema, index = gi, Locator = TemplateLocator.Open(game, decoders) };
        }

        public TemplateSet TemplatesFor(GameIndex gi, Record donor)
        {
            return TemplateSet.ForDonor(Locator, Schema, DonorRecords.From(gi, donor, Meshes));
        }

        /// <summary>Container ids and package owners of the game and its mods, leaving out an
        /// earlier build of this stem in the mods folder.</summary>
        public CollisionScan Scan(string stem)
        {
            var skip = new List<string>();
            string mods = Game.ModsDir;
            if (mods != null && Directory.Exists(mods)) skip.AddRange(Directory.GetFiles(mods, stem + ".utoc", SearchOption.AllDirectories));
            return CollisionScan.Scan(GameRoot, Decoders, skip);
        }

        public void Dispose() { Locator.Dispose(); }
    }

    /// <summary>Everything one model build makes, in memory, before anything is written.</summary>
    public sealed class ModelBuildResult
    {
        public PackageSet Packages;
        public TemplateSet Templates;
        public DonorFrame Donor;
        public ModelLayout Layout;
        /// <summary>Package paths in the order they were first made.</summary>
        public readonly List<string> Order = new List<string>();
        public readonly List<string> Notes = new List<string>();
        public readonly ModelGeometry Expected = new ModelGeometry();
        public readonly Dictionary<int, BakedSet> Baked = new Dictionary<int, BakedSet>();
        public readonly Dictionary<string, Rgb8> VtSources = new Dictionary<string, Rgb8>(StringComparer.Ordinal);
        public readonly Dictionary<string, Rgba8> IconSources = new Dictionary<string, Rgba8>(StringComparer.Ordinal);
        public readonly Dictionary<string, Rgba8> Icons = new Dictionary<string, Rgba8>(StringComparer.Ordinal);
        public double IconPxPerCm, PdaPxPerCm;
        public AssetCheckReport Check;
    }
}
