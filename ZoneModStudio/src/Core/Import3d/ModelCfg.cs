/*
 * Turns a finished model build (layout, package set, donor bones and templates) plus its recipe
 * into the flat set of package paths, names and lists that the weapon record rewrites read. A
 * package is recorded only when the build's PackageSet reports it as contained; otherwise its
 * field stays null and the matching record rewrite is not made. The recipe's route flags decide
 * whether static parts or a hand skeletal mesh are collected. The donor mesh index is carried
 * along so own mesh records can later be built from donor records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZoneModStudio.Core.Assets;

namespace ZoneModStudio.Core.Import3d
{
    // What the weapon's cfg records need from a model: package paths, sockets, materials.
    public sealed class ModelCfg
    {
        public string AssetId;      // for diagnostics
        public bool RouteS;         // bone-skinned: MeshPrototypeSID becomes SkeletalMesh
        public string World;        // MeshInWorldPrototypeSID
        public string WorldMaterial;
        public string HandMesh;     // SkeletalMesh
        public string HandMaterial;
        public string MagFull;      // Magazine MeshArray entries
        public string MagEmpty;
        public string MagMaterial;
        public string Muzzle;       // the muzzle record's own mesh
        public string MuzMaterial;
        public string Icon;         // Texture2D, folded into the item
        public string IconMag;
        public string IconMuz;
        public string Pda;
        public readonly List<ModelPart> Parts = new List<ModelPart>();
        public readonly List<string> WorldExtra = new List<string>();
        public readonly List<string> Bones = new List<string>();
        public readonly List<string> SocketNames = new List<string>();
        public readonly List<string> MagazineKeys = new List<string>();
        public readonly List<string> Notes = new List<string>();
        public MeshProtoIndex Meshes;   // donor mesh records, by SID

        /// <summary>
        /// From sets both magazine meshes together or neither, so this is false whenever either
        /// magazine package is missing from the build.
        /// </summary>
        public bool HasMagazine
        {
            get { return MagFull != null && MagEmpty != null; }
        }

        // Collects every package the model build produced, together with the donor's
        // bones, sockets, magazine keys and the build's notes.
        public static ModelCfg From(ModelBuildResult res, WeaponModelRecipe r, MeshProtoIndex meshes)
        {
            ModelCfg m = new ModelCfg();
            m.AssetId = r.AssetId;
            // Exact, case-sensitive match: only the route string "skin" sets RouteS.
            m.RouteS = r.Route == "skin";
            m.Meshes = meshes;
            ModelLayout lay = res.Layout;
            PackageSet pk = res.Packages;
            // Static parts are collected only on the RouteP route, one per joint and material pair
            // that has a built package, in joint order and then in that joint's material order; a
            // joint with materials 2 and 5 yields two parts, 2 first.
            if (r.RouteP)
                foreach (string j in lay.JointOrder)
                    foreach (int mi in lay.MaterialsOf(j))
                    {
                        string mesh = pk.Part(j, lay.Slug(mi));
                        if (pk.Contains(mesh))
                            m.Parts.Add(new ModelPart
                            {
                                Joint = j, Mesh = mesh, Material = pk.Material(lay.Slug(mi))
                            });
                    }
            // The first kept world mesh becomes MeshInWorldPrototypeSID, so it follows
            // material order, not joint order.
            foreach (int mi in lay.MaterialOrder)
            {
                string w = pk.World(lay.Slug(mi));
                if (!pk.Contains(w))
                    continue;
                // The first contained world mesh becomes World; every later one goes to
                // WorldExtra, which becomes the world mesh record's AdditionalMeshes.
                if (m.World == null)
                {
                    m.World = w;
                    m.WorldMaterial = pk.Material(lay.Slug(mi));
                }
                else
                    m.WorldExtra.Add(w);
            }
            if (r.RouteS && pk.Contains(pk.HandMesh()))
            {
                m.HandMesh = pk.HandMesh();
                // The hand mesh takes the material of the first entry in the layout's material
                // order.
                m.HandMaterial = pk.Material(lay.Slug(lay.MaterialOrder[0]));
            }
            if (pk.Contains(pk.MagFull(null)) && pk.Contains(pk.MagEmpty(null)))
            {
                m.MagFull = pk.MagFull(null);
                m.MagEmpty = pk.MagEmpty(null);
                List<int> mm = lay.MaterialsOf("magazine");
                // Magazine material is the first material bound to the "magazine" joint, falling
                // back to the first material in layout order; the muzzle below does the same with
                // "muzzle_device".
                m.MagMaterial = pk.Material(lay.Slug(mm.Count > 0 ? mm[0] : lay.MaterialOrder[0]));
            }
            if (pk.Contains(pk.Muzzle(null)))
            {
                m.Muzzle = pk.Muzzle(null);
                List<int> mm = lay.MaterialsOf("muzzle_device");
                m.MuzMaterial = pk.Material(lay.Slug(mm.Count > 0 ? mm[0] : lay.MaterialOrder[0]));
            }
            // Each icon is kept only when its package exists, so Item and Setup replace only the
            // icons the build actually produced.
            m.Icon = pk.Contains(pk.Icon("body")) ? pk.Icon("body") : null;
            m.IconMag = pk.Contains(pk.Icon("mag")) ? pk.Icon("mag") : null;
            m.IconMuz = pk.Contains(pk.Icon("muz")) ? pk.Icon("muz") : null;
            m.Pda = pk.Contains(pk.Icon("pda")) ? pk.Icon("pda") : null;
            m.Bones.AddRange(res.Donor.Bones);
            // Socket names from the frame templates and the world socket list are merged without
            // duplicates, keeping first-seen order.
            foreach (string s in res.Templates.SocketFrames.Keys)
                if (!m.SocketNames.Contains(s)) m.SocketNames.Add(s);
            foreach (SocketInfo s in res.Templates.WorldSocketList)
                if (!m.SocketNames.Contains(s.Name)) m.SocketNames.Add(s.Name);
            m.MagazineKeys.AddRange(res.Templates.MagazineKeys);
            m.Notes.AddRange(res.Notes);
            return m;
        }
    }
}
