/*
 * Gathers the game packages a new weapon is built from, all taken from one donor weapon's records.
 * These are the hand skeletal mesh and its skeleton, the static mesh parts, the world mesh, the
 * magazine and muzzle meshes, the part material instance with its virtual textures, and the icons.
 * ForWeapon loads the mesh prototype index and the donor records, then ForDonor resolves each
 * package through the TemplateLocator, reading sockets, world length and magazine animation keys
 * along the way. Required packages go through Need and stop the build with E58; optional ones go
 * through Opt and stay null when absent. ForDonor also decides whether route S is offered, leaving
 * a note and a reason key when it is not.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Game;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Import3d;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Zen;

namespace ZoneModStudio.Core.Assets
{
    // The templates one weapon donates, per family with a weapon as the source.  The donor is a
    // weapon that already ships in the game: its object-level content is
    // kept and only the mesh (and texture) bytes are replaced.
    public sealed class TemplateSet
    {
        public string Family;
        public string WeaponSid;
        public SkeletonInfo Skeleton;
        public Template HandSkeletal;
        public Template SkeletonPackage;     // SK_*_Skeleton
        /// <summary>
        /// Holds only the first part seen for each joint, while Parts keeps every joint and package
        /// pair in setup order, duplicates included.
        /// </summary>
        public Dictionary<string, Template> PartsByJoint = new Dictionary<string, Template>(StringComparer.Ordinal);
        public List<string[]> Parts = new List<string[]>();          // SocketName -> part package
        public Template World;
        public Template MagFull;
        public Template MagEmpty;
        public Template Muzzle;
        public Template Mic;
        /// <summary>
        /// The parent as read from the material instance in Mic.
        /// </summary>
        public string MicParent;
        /// <summary>
        /// Keyed by the material instance's texture slot; only textures whose package exists and
        /// parses as a single-export virtual texture are kept.
        /// </summary>
        public Dictionary<string, Template> VtBySlot = new Dictionary<string, Template>(StringComparer.Ordinal);
        public Template Icon;
        public Template IconMag;
        public Template IconMuz;
        public Template Pda;
        public string MagazineSocket;
        /// <summary>
        /// Filled by CollectionKeys, in first-seen order without duplicates.
        /// </summary>
        public List<string> MagazineKeys = new List<string>();
        /// <summary>
        /// The first socket found with a name supplies its frame, and skeleton package sockets are
        /// read before hand mesh sockets, so they win on duplicate names.
        /// </summary>
        public Dictionary<string, double[]> SocketFrames = new Dictionary<string, double[]>(StringComparer.Ordinal);
        public List<SocketInfo> WorldSocketList = new List<SocketInfo>();
        public double WorldLengthCm;
        /// <summary>
        /// Starts from the donor's flag and is also set when any collected template is flagged.
        /// </summary>
        public bool Dlc1;
        public bool RouteS;
        public bool RouteSImport;            // the hand mesh material import can be added
        public string RouteSOff;             // why route S is off, when it is off
        public List<string> Notes = new List<string>();

        public static double WorldLength(StaticMeshNative wm)
        {
            // Only LOD 0 positions are measured; a world mesh without them falls back to twice the
            // fourth render bounds value.
            if (wm.Render.Lods.Count > 0 && wm.Render.Lods[0].Buffers != null &&
                wm.Render.Lods[0].Buffers.Pos != null && wm.Render.Lods[0].Buffers.Pos.Count > 0)
            {
                BulkArray p = wm.Render.Lods[0].Buffers.Pos;
                // The stride is the element size, or 12 bytes when that is zero, and only the
                // first float of each element is read, so the length runs along that one axis.
                int n = p.Elem > 0 ? p.Elem : 12;
                double mn = double.MaxValue, mx = double.MinValue;
                for (int i = 0; i < p.Count; i++)
                {
                    double v = BitConverter.ToSingle(p.Data, n * i);
                    mn = Math.Min(mn, v);
                    mx = Math.Max(mx, v);
                }
                // Both ends are rounded to two places before subtracting: values from -31.456 to
                // 42.123 give 42.12 - (-31.46) = 73.58.
                return PyNum.Round(mx, 2) - PyNum.Round(mn, 2);
            }
            return 2.0 * wm.Render.Bounds[3];
        }

        // The package of an object path: the text between the outer quotes,
        // if there are any, up to the first dot.
        public static string PackageOf(string objectPath)
        {
            if (string.IsNullOrEmpty(objectPath)) return null;
            string s = objectPath.Trim();
            int a = s.IndexOf('\'');
            if (a >= 0)
            {
                int b = s.LastIndexOf('\'');
                // "Class'/Game/W/SM_A.SM_A'" gives "/Game/W/SM_A"; with a single quote only,
                // everything after it is kept before the dot cut.
                s = b > a ? s.Substring(a + 1, b - a - 1) : s.Substring(a + 1);
            }
            int dot = s.IndexOf('.');
            if (dot >= 0) s = s.Substring(0, dot);
            // An empty result counts as no package, the same as a null path.
            return s.Length > 0 ? s : null;
        }

        /// <summary>
        /// Fixed slots come first, then parts, then virtual textures; null slots are skipped, and a
        /// package reached through several slots is yielded once, keyed by PackagePath.
        /// </summary>
        public IEnumerable<Template> All()
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var list = new List<Template>
            {
                HandSkeletal, SkeletonPackage, World, MagFull, MagEmpty,
                Muzzle, Mic, Icon, IconMag, IconMuz, Pda,
            };
            list.AddRange(PartsByJoint.Values);
            list.AddRange(VtBySlot.Values);
            foreach (var t in list)
                if (t != null && seen.Add(t.PackagePath)) yield return t;
        }

        public static TemplateSet ForWeapon(TemplateLocator loc, GameIndex gi, GameInstall g, SchemaSet s,
                                            Record donorItem)
        {
            // The prototype index is loaded again on every call; DonorRecords.From throws E41 for
            // an item that cannot serve as a donor.
            var meshes = MeshProtoIndex.Load(g, gi);
            return ForDonor(loc, s, DonorRecords.From(gi, donorItem, meshes));
        }

        // A package that an id does not resolve to stops with a reason naming
        // the id, whether the id is absent or maps to an empty package.
        static Template Need(TemplateLocator loc, string package, string what)
        {
            // An id that maps to no package stops here; the id text is passed as the error
            // argument so the message can name it.
            if (string.IsNullOrEmpty(package))
            {
                ZmsException ex = new ZmsException("E58", what, null);
                ex.Args = new[] { what };
                throw ex;
            }
            return loc.Get(package);
        }

        // The donation from one weapon's own records: its hand mesh, mag and
        // muzzle from their Item rows, its world mesh and the mesh-less
        // attachment records from the weapon's links.
        public static TemplateSet ForDonor(TemplateLocator loc, SchemaSet s, DonorRecords d)
        {
            // Same as importOpen false, so route S then needs a material already on hand mesh slot
            // 0.
            return ForDonor(loc, s, d, false);
        }

        // importOpen offers route S even where the hand mesh material import
        // is not checked in the game yet.
        public static TemplateSet ForDonor(TemplateLocator loc, SchemaSet s, DonorRecords d, bool importOpen)
        {
            if (s == null) throw new ZmsException("E57", "no schema", null);
            var ts = new TemplateSet { WeaponSid = d.WeaponSid, Dlc1 = d.Dlc1 };
            string hand = d.Meshes.MeshPath(d.Item.Leaf("MeshPrototypeSID"));
            ts.HandSkeletal = Need(loc, hand, "MeshPrototypeSID " + d.Item.Leaf("MeshPrototypeSID"));
            ZenPackage hp = ZenPackage.Parse(ts.HandSkeletal.Export);
            // LOD counts, slot 0 material and socket data all come from this parse, so it has to
            // precede the route S checks.
            ts.Skeleton = SkeletonInfo.FromHandMesh(hp, s);
            // Route S needs exactly one LOD and no fallback LODs; a hand mesh with two LODs is
            // refused.
            bool lodOk = ts.Skeleton.LodCount == 1 && ts.Skeleton.FallbackLodCount == 0;
            if (!lodOk)
                ts.Notes.Add("hand mesh has " + ts.Skeleton.LodCount + " LODs and " +
                             ts.Skeleton.FallbackLodCount + " fallback LODs: route S is not offered");
            if (ts.Skeleton.Material == null)
            {
                // A null reply means an import for slot 0 could be added; any text is the reason
                // it cannot.
                string why = SkeletalMeshAsset.InsertProblem(hp, s);
                ts.RouteSImport = why == null;
                if (why != null)
                    ts.Notes.Add("hand mesh material slot 0 is not an import: route S is not offered (" + why + ")");
                else if (!importOpen)
                    ts.Notes.Add("hand mesh material slot 0 is empty and Studio would add the material import, " +
                                 "which is not checked in the game yet (GM2b): route S is not offered");
            }
            bool hasFiller = WeaponModelPlan.HasFiller(d.Setup);
            if (!hasFiller)
                ts.Notes.Add("the base has no jnt_bullet or jnt_bullet_shell part to stand in for its own parts: route S is not offered");
            // Route S needs a slot 0 material, either present or addable; with Material null,
            // RouteSImport true and importOpen false, RouteS is false and the reason is
            // "untested".
            bool route = ts.Skeleton.Material != null || ts.RouteSImport;
            ts.RouteS = lodOk && route && hasFiller && (ts.Skeleton.Material != null || importOpen);
            // The first failing check names the reason, so an LOD problem hides a material or
            // filler problem.
            ts.RouteSOff = ts.RouteS ? null
                : !lodOk ? "wmodel.route.skin.lods"
                : !route ? "wmodel.route.skin.off"
                : !hasFiller ? "wmodel.route.skin.nofill"
                : "wmodel.route.skin.untested";
            ts.Family = FamilyOf(hand);
            // The skeleton package is optional, and its sockets are read before the hand mesh's.
            if (ts.Skeleton.SkeletonPackage != null && loc.Exists(ts.Skeleton.SkeletonPackage))
            {
                ts.SkeletonPackage = loc.Get(ts.Skeleton.SkeletonPackage);
                ts.Skeleton.SocketList.AddRange(SkeletonInfo.ReadSocketList(
                    ZenPackage.Parse(ts.SkeletonPackage.Export), s,
                    ClassIds.SkeletalMeshSocket, "/Script/Engine.SkeletalMeshSocket"));
            }
            ts.Skeleton.SocketList.AddRange(SkeletonInfo.ReadSocketList(hp, s,
                ClassIds.SkeletalMeshSocket, "/Script/Engine.SkeletalMeshSocket"));
            foreach (SocketInfo so in ts.Skeleton.SocketList)
            {
                // Sockets without a component frame get no entry.
                double[] f = ts.Skeleton.SocketComponent(so.Name);
                if (f != null && !ts.SocketFrames.ContainsKey(so.Name))
                    ts.SocketFrames[so.Name] = f;
            }
            CfgNode parts = d.Setup.Child("WeaponStaticMeshParts");
            if (parts != null && parts.Kids != null)
                foreach (CfgNode p in parts.Kids)
                {
                    string pkg = PackageOf(p.Leaf("MeshPath"));
                    string joint = p.Leaf("SocketName");
                    // Parts lacking a package or a SocketName are dropped from both Parts and
                    // PartsByJoint.
                    if (pkg != null && joint != null)
                    {
                        ts.Parts.Add(new[] { joint, pkg });
                        if (!ts.PartsByJoint.ContainsKey(joint))
                            ts.PartsByJoint[joint] = loc.Get(pkg);
                    }
                }
            // The world mesh is required, like the hand mesh, and stops the build through Need
            // when its SID has no package.
            ts.World = Need(loc, d.Meshes.MeshPath(d.Item.Leaf("MeshInWorldPrototypeSID")), "MeshInWorldPrototypeSID " + d.Item.Leaf("MeshInWorldPrototypeSID"));
            ZenPackage wp = ZenPackage.Parse(ts.World.Export);
            int we = wp.FindExportByClass(ClassIds.StaticMesh);
            StaticMeshNative wm = StaticMeshAsset.Read(wp, we, s, out _);
            ts.WorldLengthCm = WorldLength(wm);
            // Static mesh sockets of the world mesh go to their own list, apart from the
            // skeleton's.
            ts.WorldSocketList.AddRange(SkeletonInfo.ReadSocketList(wp, s,
                ClassIds.StaticMeshSocket, "/Script/Engine.StaticMeshSocket"));
            if (d.MagItem != null)
            {
                CfgNode mag = d.MagItem.Child("Magazine");
                CfgNode arr = mag == null ? null : mag.Child("MeshArray");
                if (arr != null && arr.Kids != null)
                    foreach (CfgNode m in arr.Kids)
                    {
                        // An entry with no mesh type becomes "" and matches neither kind.
                        string kind = m.Leaf("MagazineMeshType") ?? "";
                        string pkg = d.Meshes.MeshPath(m.Leaf("MeshPrototypeSID"));
                        if (pkg == null) continue;
                        // The first Full and the first Empty mesh are kept; later ones, other
                        // kinds and SIDs without a package are ignored.
                        if (kind.EndsWith("::Full", StringComparison.Ordinal) && ts.MagFull == null)
                            ts.MagFull = loc.Get(pkg);
                        else if (kind.EndsWith("::Empty", StringComparison.Ordinal) && ts.MagEmpty == null)
                            ts.MagEmpty = loc.Get(pkg);
                    }
            }
            if (d.MuzItem != null)
            {
                string pkg = d.Meshes.MeshPath(d.MuzItem.Leaf("MeshPrototypeSID"));
                if (pkg != null) ts.Muzzle = loc.Get(pkg);
            }
            // The material is taken from the jnt_offset part when present, otherwise from the
            // first part enumerated.
            Template part = null;
            if (ts.PartsByJoint.ContainsKey("jnt_offset")) part = ts.PartsByJoint["jnt_offset"];
            else foreach (Template t in ts.PartsByJoint.Values) { part = t; break; }
            string micRef = null;
            if (part != null)
            {
                ZenPackage pp = ZenPackage.Parse(part.Export);
                StaticMeshNative pm = StaticMeshAsset.Read(pp, pp.FindExportByClass(ClassIds.StaticMesh), s, out _);
                if (pm.Materials.Count > 0)
                {
                    // The first four bytes of material slot 0 read as an index; a negative value
                    // is an import, so -3 names import 2, and any other value leaves micRef null.
                    int mip = BitConverter.ToInt32(pm.Materials[0], 0);
                    if (mip < 0) micRef = pp.DescribeImport(-mip - 1);
                }
            }
            // Falls back to the hand mesh's slot 0 material; when that is also null, Need stops
            // the build with "part material".
            if (micRef == null) micRef = ts.Skeleton.Material;
            ts.Mic = Need(loc, micRef, "part material");
            ZenPackage mp = ZenPackage.Parse(ts.Mic.Export);
            MicInfo mic = MicInfo.Read(mp, s);
            if (mic == null || mic.Error != null)
                throw AssetVerify.Unexpected(micRef, "material instance does not read: " + (mic == null ? "no MIC export" : mic.Error));
            // Only a material instance with no static permutation is accepted.
            if (mic.HasStaticPermutation) throw AssetVerify.Unexpected(micRef, "not a leaf material instance");
            ts.MicParent = mic.Parent;
            foreach (KeyValuePair<string, string> kv in mic.Textures)
            {
                // Texture slots whose path is null or whose package is missing are skipped
                // silently.
                if (kv.Value == null || !loc.Exists(kv.Value)) continue;
                Template tt = loc.Get(kv.Value);
                ZenPackage tp = ZenPackage.Parse(tt.Export);
                if (tp.ExportCount == 1 && TextureAsset.Vt(tp, tp.ExportBytes(0), out _) != null)
                    ts.VtBySlot[kv.Key] = tt;
            }
            // Icons are optional and stay null when their package does not exist.
            ts.Icon = Opt(loc, PackageOf(d.Item.Leaf("Icon")));
            ts.Pda = Opt(loc, PackageOf(d.Item.Leaf("StatisticIconImagePath")));
            CfgNode att = d.Setup.Child("CompatibleAttachments");
            if (att != null && att.Kids != null)
                foreach (CfgNode a2 in att.Kids)
                {
                    string sid = a2.Leaf("AttachPrototypeSID");
                    string icon = PackageOf(a2.Leaf("WeaponSpecificIcon"));
                    // The first attachment for the magazine or muzzle SID supplies its icon and
                    // socket; with no magazine or muzzle SID nothing matches, since sid is
                    // non-null here.
                    if (sid != null && sid == d.MagSid && ts.IconMag == null) ts.IconMag = Opt(loc, icon);
                    if (sid != null && sid == d.MagSid && ts.MagazineSocket == null) ts.MagazineSocket = a2.Leaf("Socket");
                    if (sid != null && sid == d.MuzSid && ts.IconMuz == null) ts.IconMuz = Opt(loc, icon);
                }
            string animBp = d.PlayerAttr == null ? null : PackageOf(d.PlayerAttr.Leaf("AnimBlueprint"));
            if (animBp != null && loc.Exists(animBp))
                ts.MagazineKeys.AddRange(CollectionKeys(loc, animBp));
            // Runs last so every collected template, parts and virtual textures included, is
            // checked.
            foreach (Template t in ts.All()) if (t.Dlc1) ts.Dlc1 = true;
            return ts;
        }

        static Template Opt(TemplateLocator loc, string package)
        {
            return package == null || !loc.Exists(package) ? null : loc.Get(package);
        }

        // <Family> from SK_<Family>.
        public static string FamilyOf(string handMesh)
        {
            string n = ZenHash.ShortName(handMesh ?? "");
            // "SK_AK" gives "AK", matching the prefix in any case; a name without the prefix is
            // returned whole.
            return n.StartsWith("SK_", StringComparison.OrdinalIgnoreCase) ? n.Substring(3) : n;
        }

        // Magazine keys are the names in the anim collection packages the
        // donor's anim blueprint imports, and in the collections those
        // import.  Two levels, breadth first in import order.
        public static List<string> CollectionKeys(TemplateLocator loc, string animBp)
        {
            var keys = new List<string>();
            // Visiting is case-insensitive, so the same collection spelled in two cases is read
            // once.
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            ZenPackage bp = ZenPackage.Parse(loc.Get(animBp).Export);
            var queue = new List<string>();
            var queueLevel = new List<int>();
            foreach (string imp in bp.ImportedPackageNames)
                if (imp.IndexOf("AnimCollection", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    queue.Add(imp);
                    queueLevel.Add(0);
                }
            // At most 32 queue entries are processed, counting duplicates and missing packages
            // that are skipped.
            for (int qi = 0; qi < queue.Count && qi < 32; qi++)
            {
                string col = queue[qi];
                if (!visited.Add(col) || !loc.Exists(col)) continue;
                ZenPackage cp = ZenPackage.Parse(loc.Get(col).Export);
                string base_ = ZenHash.ShortName(col);
                foreach (string nm in cp.Names)
                {
                    // Paths, scoped names, the collection's own short name and "None" are not
                    // keys.
                    if (nm.StartsWith("/", StringComparison.Ordinal) || nm.Contains("::") ||
                        nm == base_ || nm == "None") continue;
                    if (!keys.Contains(nm)) keys.Add(nm);
                }
                // Only collections imported by the blueprint queue their own imports, which caps
                // the walk at two levels.
                if (queueLevel[qi] == 0)
                    foreach (string imp in cp.ImportedPackageNames)
                        if (imp.IndexOf("AnimCollection", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            queue.Add(imp);
                            queueLevel.Add(1);
                        }
            }
            return keys;
        }

        // Whether the parent material's export names the vertex factory
        // shader parameters for a skinned or for a static mesh.
        public static bool ParentHasVertexFactory(TemplateLocator loc, string parentPackage, bool skinned)
        {
            if (parentPackage == null || !loc.Exists(parentPackage)) return false;
            byte[] exp = loc.Get(parentPackage).Export;
            // The type name is searched as raw ASCII bytes anywhere in the parent's export; a
            // missing package gives false.
            byte[] name = Encoding.ASCII.GetBytes(skinned
                ? "FGPUSkinVertexFactoryShaderParameters" : "FLocalVertexFactoryShaderParameters");
            return Bytes.IndexOf(exp, name, 0, exp.Length) >= 0;
        }
    }
}
