/*
 * Turns a weapon recipe, an imported scene and a donor template set into every package the model
 * needs, all in memory and before anything is written. Build runs in stages. It fits the layout,
 * then writes the part, magazine and muzzle meshes, one world mesh per material, an optional rigid
 * skinned mesh, three virtual textures and a material instance per material, and finally the
 * icons. Each output goes through Add, which fills the shared result and its first-seen package
 * order. Expect records the source points each mesh package should reproduce. Check reads the
 * result that Build filled, so it must run after Build: it rebuilds a check context from the
 * recorded texture and icon images and merges the generic package findings with the expected-value
 * audit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ZoneModStudio.Core.Assets;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Zen;

namespace ZoneModStudio.Core.Import3d
{
    /// <summary>
    /// The single build used by both the --3d apply command and the Model tab, so the
    /// two cannot diverge about what gets written. Pure: the packages, the file
    /// roots and a progress sink are passed in.
    ///
    /// Slot names are hints, never assumptions: slots are grouped by what they ARE -
    /// base colour, normal, packed - by their name prefix or their package suffix.
    /// </summary>
    public static class WeaponModelBuild
    {
        // The three virtual texture roles a material is built from.
        public static readonly string[] VtKinds = { "D", "N", "RMA" };

        /// <summary>Which of D/N/RMA a slot is, by what it is rather than what it is called; null when
        /// neither says so. Several spellings - diffuse/basecolor/albedo, normal, rma/orm - mean one thing.</summary>
        public static string KindOfSlot(string slot, string package)
        {
            // A null slot counts as empty, and lowercasing makes the prefix test case-insensitive.
            // For example, "BaseColor_2" becomes "basecolor_2" and gives "D". The name is tested
            // before the package, so a slot named "normal" in a package ending "_D" is "N".
            string s = (slot ?? "").ToLowerInvariant();
            if (s.StartsWith("diffuse", StringComparison.Ordinal) || s.StartsWith("basecolor", StringComparison.Ordinal)
                || s.StartsWith("albedo", StringComparison.Ordinal)) return "D";
            if (s.StartsWith("normal", StringComparison.Ordinal)) return "N";
            if (s.StartsWith("rma", StringComparison.Ordinal) || s.StartsWith("orm", StringComparison.Ordinal)) return "RMA";
            // The package suffix is the fallback, tested in upper case. "/Game/T_Gun_RMAE" ends in
            // "_RMAE" and so maps to "RMA", just as "_RMA" does.
            string p = (package ?? "").ToUpperInvariant();
            if (p.EndsWith("_D", StringComparison.Ordinal)) return "D";
            if (p.EndsWith("_N", StringComparison.Ordinal)) return "N";
            if (p.EndsWith("_RMA", StringComparison.Ordinal) || p.EndsWith("_RMAE", StringComparison.Ordinal)) return "RMA";
            // Neither the slot name nor the package suffix matched, so the caller must skip this
            // slot.
            return null;
        }

        /// <summary>The three virtual textures to write beside: one per role, each found by what it is (D/N/RMA are hints).</summary>
        public static Dictionary<string, Template> VtTemplates(TemplateSet t)
        {
            // The first slot found for each kind wins, in VtBySlot's enumeration order, and later
            // slots of the same kind are ignored.
            var d = new Dictionary<string, Template>(StringComparer.Ordinal);
            foreach (var kv in t.VtBySlot)
            {
                string kind = KindOfSlot(kv.Key, kv.Value.PackagePath);
                if (kind != null && !d.ContainsKey(kind)) d[kind] = kv.Value;
            }
            // All of D, N and RMA must be present, or E59 names the material package, or the word
            // "material" when the template set has no Mic.
            foreach (string k in VtKinds) if (!d.ContainsKey(k))
                throw new ZmsException("E59", (t.Mic == null ? "material" : t.Mic.PackagePath) + ": no " + k + " virtual texture", null)
                {
                    Args = new[] { t.Mic == null ? "material" : t.Mic.PackagePath, "no " + k + " virtual texture" }
                };
            return d;
        }

        /// <summary>
        /// Parses the template's export package and reads the virtual texture header of export 0,
        /// returning {width, height}. A template that is not a virtual texture throws.
        /// </summary>
        private static int[] VtSize(Template tpl)
        {
            var z = ZenPackage.Parse(tpl.Export);
            TexFormat fmt;
            VtData vt = TextureAsset.Vt(z, z.ExportBytes(0), out fmt);
            if (vt == null) throw AssetVerify.Unexpected(tpl.PackagePath, "not a virtual texture");
            return new[] { (int)vt.Width, (int)vt.Height };
        }

        /// <summary>
        /// The sink is optional; the reported strings are message keys, not text.
        /// </summary>
        private static void Progress(IProgress<string> p, string key) { if (p != null) p.Report(key); }

        /// <summary>
        /// Every output is added to the package set. Order records each package name once, at the
        /// position of its first addition.
        /// </summary>
        private static void Add(ModelBuildResult res, AssetOut o)
        {
            res.Packages.Add(o);
            if (!res.Order.Contains(o.Package)) res.Order.Add(o.Package);
        }

        /// <summary>
        /// Records all three vertices of every triangle, so shared vertices repeat, each with its
        /// joint name or null. A missing rotation defaults to the identity quaternion (0,0,0,1) and
        /// a missing translation to zero. A second call for the same package replaces the first
        /// entry.
        /// </summary>
        private static ExpectedPackage Expect(ModelBuildResult res, string pkg, double[] q, double[] t,
            IEnumerable<SrcVert[]> tris, Func<SrcVert, string> joint, bool skinned)
        {
            var e = new ExpectedPackage { Package = pkg, Q = q ?? new[] { 0, 0, 0, 1.0 }, T = t ?? new double[3], Skinned = skinned };
            foreach (var tri in tris) foreach (var v in tri) { e.Points.Add(v.P); e.PointJoints.Add(joint == null ? null : joint(v)); }
            res.Expected.Packages[pkg] = e;
            return e;
        }

        /// <summary>
        /// A missing file fails with E64 carrying only the file name; otherwise the bytes are
        /// decoded, with the name passed along.
        /// </summary>
        public static Rgba8 ReadPng(string path)
        {
            if (!File.Exists(path)) throw new ZmsException("E64", path, null) { Args = new[] { Path.GetFileName(path) } };
            return ImageIo.Decode(File.ReadAllBytes(path), Path.GetFileName(path));
        }

        /// <summary>Everything the model build produces, in memory, ahead of any write.</summary>
        public static ModelBuildResult Build(WeaponModelRecipe r, Scene scene, TemplateSet t, SchemaSet s,
            PackageSet set, Func<string, string> resolveFile, IProgress<string> progress,
            System.Threading.CancellationToken ct)
        {
            // Without a schema nothing can be serialised, so the build stops before any work.
            if (s == null) throw new ZmsException("E57", "no schema", null) { Args = new[] { SchemaSet.KnownList(), "?" } };
            // The skinned route needs a template set that supports it; the error carries the
            // template's own notes explaining why it does not.
            if (r.RouteS && !t.RouteS)
                throw new ZmsException("E59", t.HandSkeletal.PackagePath + ": " + string.Join("; ", t.Notes), null)
                {
                    Args = new[] { t.HandSkeletal.PackagePath, string.Join("; ", t.Notes) }
                };

            // The result's package set is the set passed in, so every Add below accumulates into
            // the caller's set.
            var res = new ModelBuildResult { Packages = set, Templates = t, Donor = DonorFrame.Of(t) };
            Progress(progress, "wmodel.building.fit");
            // The layout fits the scene to the donor frame and supplies joint order, material
            // order, slugs and per-joint triangles for all later stages.
            res.Layout = ModelLayout.Compute(scene, r, res.Donor);
            var lay = res.Layout;
            res.Notes.AddRange(lay.Notes);
            res.Notes.AddRange(lay.Fit.Notes);
            if (lay.MaterialOrder.Count > 3) res.Notes.Add("wmodel.big.textures");
            var donor = res.Donor;

            // Cancellation is checked between stages and inside the longer loops, so a cancel
            // leaves only an unreturned result.
            ct.ThrowIfCancellationRequested();
            Progress(progress, "wmodel.building.meshes");
            // The first material in the layout's order is the head slot that the skinned mesh is
            // bound to.
            int headSlot = lay.MaterialOrder[0];

            // Parts route: one static mesh per joint and material, with vertices in that joint's
            // local frame.
            if (r.RouteP)
            {
                foreach (string joint in lay.JointOrder)
                {
                    Template tpl;
                    if (!t.PartsByJoint.TryGetValue(joint, out tpl))
                    {
                        // A joint without its own part template borrows the "jnt_offset" one and
                        // adds a note; if that is absent too, E58 names the joint.
                        tpl = t.PartsByJoint.ContainsKey("jnt_offset") ? t.PartsByJoint["jnt_offset"] : null;
                        res.Notes.Add("wmodel.parts.templatebody:" + joint);
                    }
                    if (tpl == null) throw new ZmsException("E58", "part template for " + joint, null) { Args = new[] { joint } };
                    foreach (int m in lay.MaterialsOf(joint))
                    {
                        ct.ThrowIfCancellationRequested();
                        // The donor's rotation and translation for the joint move the scene
                        // vertices into joint-local space. Expect receives the untransformed
                        // triangles together with q and shift, so the audit can relate the two.
                        double[] q = donor.JointQ[joint], shift = donor.JointT[joint];
                        var tris = lay.Tris(joint, m);
                        List<MeshVertex> verts; List<int[]> indices;
                        Geometry.BuildVertices(Geometry.Map(tris, v => Geometry.ToLocal(v, q, shift)), out verts, out indices);
                        // Each package is named from the joint and the material's slug, so a joint
                        // with two materials yields two packages.
                        string pkg = set.Part(joint, lay.Slug(m));
                        Add(res, StaticMeshAsset.Write(tpl, pkg, verts, indices, s));
                        Expect(res, pkg, q, shift, tris, v => joint, false);
                    }
                }
            }

            if (lay.HasMagazine)
            {
                // Both the full and the empty magazine templates are needed; with either missing,
                // only a note is left and no magazine mesh is written.
                if (t.MagFull == null || t.MagEmpty == null)
                    res.Notes.Add("wmodel.parts.nomagtemplate");
                else
                {
                    double[] q = donor.JointQ[donor.MagazineJoint], shift = donor.JointT[donor.MagazineJoint];
                    var mats = lay.MaterialsOf("magazine");
                    // Only one material reaches the magazine meshes. A note is added when the
                    // magazine has several materials or the rounds use one the magazine does not.
                    if (mats.Count > 1 || lay.MaterialsOf("magazine_rounds").Exists(x => !mats.Contains(x)))
                        res.Notes.Add("wmodel.mat.onlyfirst:magazine");
                    // The full variant is magazine plus rounds and the empty variant is magazine
                    // only. Both are placed in the donor's magazine joint frame.
                    var full = new List<SrcVert[]>(lay.Tris("magazine"));
                    full.AddRange(lay.Tris("magazine_rounds"));
                    var empty = new List<SrcVert[]>(lay.Tris("magazine"));
                    // The same transform and write run once for each variant, with its own
                    // triangle list, template and package.
                    foreach (var pair in new[] { Tuple.Create(full, t.MagFull, set.MagFull(null)), Tuple.Create(empty, t.MagEmpty, set.MagEmpty(null)) })
                    {
                        var src = pair.Item1;
                        Template tpl = pair.Item2;
                        string pkg = pair.Item3;
                        List<MeshVertex> verts; List<int[]> indices;
                        Geometry.BuildVertices(Geometry.Map(src, v => Geometry.ToLocal(v, q, shift)), out verts, out indices);
                        Add(res, StaticMeshAsset.Write(tpl, pkg, verts, indices, s));
                        Expect(res, pkg, q, shift, src, null, false);
                    }
                }
            }

            if (lay.HasMuzzle)
            {
                // The muzzle mesh is only offset to the donor's muzzle socket position, not
                // rotated, so Expect gets a null rotation, which means identity.
                double[] sp = donor.Socket(donor.MuzzleSocketName);
                if (t.Muzzle == null || sp == null)
                    res.Notes.Add("wmodel.parts.nomuzzletemplate");
                else
                {
                    if (lay.MaterialsOf("muzzle_device").Count > 1) res.Notes.Add("wmodel.mat.onlyfirst:muzzle");
                    var src = lay.Tris("muzzle_device");
                    List<MeshVertex> verts; List<int[]> indices;
                    Geometry.BuildVertices(Geometry.Map(src, v => Geometry.Offset(v, sp)), out verts, out indices);
                    Add(res, StaticMeshAsset.Write(t.Muzzle, set.Muzzle(null), verts, indices, s));
                    Expect(res, set.Muzzle(null), null, sp, src, null, false);
                }
            }

            // World meshes: one per material, gathering that material's triangles from every joint
            // and keeping scene coordinates untransformed.
            bool first = true;
            foreach (int m in lay.MaterialOrder)
            {
                var all = new List<SrcVert[]>();
                foreach (string joint in lay.JointOrder) all.AddRange(lay.Tris(joint, m));
                // A material with no triangles writes nothing and leaves first unchanged, so the
                // next non-empty material becomes the first.
                if (all.Count == 0) continue;
                List<MeshVertex> verts; List<int[]> indices;
                Geometry.BuildVertices(all, out verts, out indices);
                string pkg = set.World(lay.Slug(m));
                var asset = StaticMeshAsset.Write(t.World, pkg, verts, indices, s);
                // The first world mesh keeps the template's own material. Each later one is
                // repointed to its material's instance and noted.
                if (!first)
                {
                    asset = StaticMeshAsset.RepointMaterial(asset, set.Material(lay.Slug(m)), s);
                    res.Notes.Add("wmodel.mat.additional:" + pkg);
                }
                Add(res, asset);
                Expect(res, pkg, null, null, all, null, false);
                first = false;
            }

            // Skinned route: every joint's triangles are tagged with the skeleton bone of the same
            // name and merged into one rigid mesh bound to the head slot's material.
            if (r.RouteS)
            {
                ct.ThrowIfCancellationRequested();
                var all = new List<SrcVert[]>();
                foreach (string joint in lay.JointOrder)
                {
                    int bi = t.Skeleton.BoneIndex(joint);
                    all.AddRange(Geometry.WithBone(lay.Tris(joint), bi));
                }
                if (lay.MaterialOrder.Count > 1) res.Notes.Add("wmodel.mat.onlyfirst:skin");
                List<MeshVertex> verts; List<int[]> indices;
                Geometry.BuildVertices(all, out verts, out indices);
                Add(res, SkeletalMeshAsset.WriteRigid(t.HandSkeletal, set.HandMesh(), verts, indices,
                    t.Skeleton.ParentArray(), set.Material(lay.Slug(headSlot)), s));
                // The expected joint of each vertex is the name of the bone it was tagged with,
                // and the entry is marked skinned.
                Expect(res, set.HandMesh(), null, null, all, v => t.Skeleton.Bones[v.Bone], true);
            }

            Progress(progress, "wmodel.building.textures");
            var vtTpl = VtTemplates(t);
            // All materials are baked at the size of the D template's virtual texture.
            var texSize = VtSize(vtTpl["D"]);
            foreach (int m in lay.MaterialOrder)
            {
                ct.ThrowIfCancellationRequested();
                // Recipe materials are matched by index; no match means no override files and the
                // scene's flip default.
                var mat = r.Materials.Find(x => x.Index == m);
                MaterialOverrides ov = new MaterialOverrides();
                if (mat != null)
                {
                    // Override paths go through resolveFile and are read as PNG, so a missing file
                    // stops the build with E64.
                    ov.Base = mat.BaseFile == null ? null : ReadPng(resolveFile(mat.BaseFile));
                    ov.Normal = mat.NormalFile == null ? null : ReadPng(resolveFile(mat.NormalFile));
                    ov.Orm = mat.OrmFile == null ? null : ReadPng(resolveFile(mat.OrmFile));
                }
                // A per-material FlipGreen wins when set; otherwise the scene default applies.
                bool flip = mat != null && mat.FlipGreen.HasValue ? mat.FlipGreen.Value : scene.FlipGreenDefault;
                var baked = MaterialBaker.Bake(scene, m, texSize[0], texSize[1], flip, ov);
                res.Baked[m] = baked;
                res.Notes.AddRange(baked.Notes);

                string slug = lay.Slug(m);
                var bindings = new List<KeyValuePair<string, string>>();
                foreach (string kind in VtKinds)
                {
                    Template tTpl = vtTpl[kind];
                    Rgb8 img = kind == "D" ? baked.D : kind == "N" ? baked.N : baked.Rma;
                    // The material's texSize, resampled to the size of the template being written:
                    // an edited template copy can be any resolution.
                    var fsz = VtSize(tTpl);
                    // The image is resampled only when the sizes differ. For example, a 2048x2048
                    // bake written into a 1024x1024 N template is bicubically reduced to
                    // 1024x1024.
                    if (fsz[0] != img.W || fsz[1] != img.H)
                        img = Resample.BicubicRgb(img, fsz[0], fsz[1]);
                    string pkg = set.Texture(slug, kind);
                    // A texture package already in the set is not written again. Its image is
                    // still recorded in VtSources, and it is still bound, so the check and the
                    // material see it.
                    if (!set.Contains(pkg)) Add(res, TextureAsset.WriteVt(tTpl, pkg, img, s, ct));
                    res.VtSources[pkg] = img;
                    bindings.Add(new KeyValuePair<string, string>(tTpl.PackagePath, pkg));
                }
                // Each material instance is cloned from the template Mic, with every template
                // texture path bound to this material's new texture package.
                Add(res, MicAsset.CloneLeaf(t.Mic, set.Material(slug), bindings, s));
            }

            Progress(progress, "wmodel.building.icons");
            Icons(r, res, resolveFile, s);
            return res;
        }

        // =============================================================== icons

        private static void Icons(WeaponModelRecipe r, ModelBuildResult res, Func<string, string> resolveFile, SchemaSet s)
        {
            var t = res.Templates; var set = res.Packages;
            // Icons are textured with the base colour of the first material; when nothing was
            // baked the texture is null.
            Rgb8 tex = res.Baked.Count > 0 ? res.Baked[res.Layout.MaterialOrder[0]].D : null;
            double iconPx, pdaPx;
            var templates = new List<KeyValuePair<string, Template>>();
            var outs = RenderIcons(r, res.Layout, t, tex, resolveFile, res.Notes, out iconPx, out pdaPx, out templates);
            res.IconPxPerCm = iconPx; res.PdaPxPerCm = pdaPx;
            // Only surfaces that RenderIcons returned both an image and a template for are written
            // and recorded.
            foreach (var tp in templates)
            {
                Rgba8 img;
                if (!outs.TryGetValue(tp.Key, out img)) continue;
                string pkg = set.Icon(tp.Key);
                res.Icons[tp.Key] = img;
                Add(res, TextureAsset.WriteInlineBgra8(tp.Value, pkg, img, s));
                res.IconSources[pkg] = img;
            }
        }

        /// <summary>Renders all four icon surfaces; returns surface-keyed images. Images only - the templates they
        /// ship against come back separately.</summary>
        public static Dictionary<string, Rgba8> RenderIcons(WeaponModelRecipe r, ModelLayout l, TemplateSet t,
            Rgb8 tex, Func<string, string> resolveFile, List<string> notes,
            out double iconPxPerCm, out double pdaPxPerCm, out List<KeyValuePair<string, Template>> templates)
        {
            // The scale outputs stay 0 when no composite render happens.
            iconPxPerCm = 0; pdaPxPerCm = 0;
            templates = new List<KeyValuePair<string, Template>>();
            var result = new Dictionary<string, Rgba8>(StringComparer.Ordinal);
            // Triangles are grouped into body, mag and muz layers so that each surface can be
            // rendered apart.
            var tris = new List<RenderTri>();
            foreach (string joint in l.JointOrder)
                foreach (var tri in l.Tris(joint)) tris.Add(new RenderTri { V = tri, Layer = "body" });
            foreach (string joint in new[] { "magazine", "magazine_rounds" })
                foreach (var tri in l.Tris(joint)) tris.Add(new RenderTri { V = tri, Layer = "mag" });
            foreach (var tri in l.Tris("muzzle_device")) tris.Add(new RenderTri { V = tri, Layer = "muz" });

            // Vertices without a normal take their triangle's face normal, computed from its positions.
            foreach (var tri in tris)
                foreach (var v in tri.V)
                    if (v.N == null)
                    {
                        // The face normal is the normalised cross product (v1−v0)×(v2−v0). Only
                        // vertices without a normal take it, and the break stops the scan of the
                        // replaced array.
                        double[] fn = V.Norm(V.Cross(V.Sub(tri.V[1].P, tri.V[0].P), V.Sub(tri.V[2].P, tri.V[0].P)));
                        tri.V = new[]
                        {
                            tri.V[0].N == null ? tri.V[0].With(tri.V[0].P, fn) : tri.V[0],
                            tri.V[1].N == null ? tri.V[1].With(tri.V[1].P, fn) : tri.V[1],
                            tri.V[2].N == null ? tri.V[2].With(tri.V[2].P, fn) : tri.V[2],
                        };
                        break;
                    }
            // Icon.Angle spins the model, normals too, about Y before the framing below.
            if (r.Icon.Angle != 0)
            {
                // This is a rotation about Y: x' = x·cos + z·sin and z' = −x·sin + z·cos. At 90°,
                // (1,0,0) becomes (0,0,−1). Null normals stay null.
                double theta = r.Icon.Angle * Math.PI / 180.0, c = Math.Cos(theta), si = Math.Sin(theta);
                Func<double[], double[]> rot = p => p == null ? null : new[]
                    { p[0] * c + p[2] * si, p[1], -p[0] * si + p[2] * c };
                foreach (var tri in tris)
                    tri.V = new[] { tri.V[0].With(rot(tri.V[0].P), rot(tri.V[0].N)),
                                    tri.V[1].With(rot(tri.V[1].P), rot(tri.V[1].N)),
                                    tri.V[2].With(rot(tri.V[2].P), rot(tri.V[2].N)) };
            }
            // In "png" mode nothing is rendered, so only override images can produce surfaces.
            bool composite = r.Icon.Mode != "png";
            var layers = new[] { "body", "mag", "muz" };
            Dictionary<string, Rgba8> png = null, pda = null;
            var gl = IconRenderer.Layout(t.Icon, 648, 258);
            var pl = IconRenderer.Layout(t.Pda, 1152, 452);
            var all = new List<double>(); var allZ = new List<double>();
            var body = new List<double>(); var bodyZ = new List<double>();
            // Framing uses only X and Z; body points set the icon scale and all points set the PDA
            // scale.
            foreach (var tri in tris) foreach (var v in tri.V)
            {
                if (tri.Layer == "body") { body.Add(v.P[0]); bodyZ.Add(v.P[2]); }
                all.Add(v.P[0]); allZ.Add(v.P[2]);
            }
            // The icon is framed by the body's width, the PDA image by the whole model along both axes.
            if (composite && body.Count > 0)
            {
                var ib = gl.AlphaBox;
                double minX = Min(body), maxX = Max(body), mnZ = Min(bodyZ), mxZ = Max(bodyZ);
                // The alpha box is inclusive, {x0,y0,x1,y1}. A box from 10 to 609 is 600 px; over
                // a body 60 cm wide that gives 10 px/cm. Zoom scales it only when positive and not
                // 1.
                double pxPerCm = (ib[2] - ib[0] + 1) / (maxX - minX);
                if (r.Icon.Zoom != 1 && r.Icon.Zoom > 0) pxPerCm *= r.Icon.Zoom;
                // The centre of the body's X–Z bounds is placed at the centre of the alpha box.
                png = IconRenderer.OrthoSide(tris, tex, gl.W, gl.H, 3,
                    pxPerCm, (minX + maxX) / 2, (mnZ + mxZ) / 2, (ib[0] + ib[2] + 1) / 2.0, (ib[1] + ib[3] + 1) / 2.0, layers);

                var pb = pl.AlphaBox;
                double x0 = Min(all), x1 = Max(all), z0 = Min(allZ), z1 = Max(allZ);
                // The smaller of the two fits keeps the whole model inside the box. With 800 px
                // over 80 cm (10 px/cm) and 300 px over 20 cm (15 px/cm), the scale is 10.
                double pp = Math.Min((pb[2] - pb[0] + 1) / (x1 - x0), (pb[3] - pb[1] + 1) / (z1 - z0));
                if (r.Icon.Zoom != 1 && r.Icon.Zoom > 0) pp *= r.Icon.Zoom;
                pda = IconRenderer.OrthoSide(tris, tex, pl.W, pl.H, 2,
                    pp, (x0 + x1) / 2, (z0 + z1) / 2, (pb[0] + pb[2] + 1) / 2.0, (pb[1] + pb[3] + 1) / 2.0, layers);
                iconPxPerCm = pxPerCm; pdaPxPerCm = pp;
            }
            // Each surface takes its override PNG if one is given, else the render; a surface without an image is skipped.
            var ps = new[] { Tuple.Create("body", t.Icon, gl), Tuple.Create("mag", t.IconMag, IconRenderer.Layout(t.IconMag, gl.W, gl.H)),
                Tuple.Create("muz", t.IconMuz, IconRenderer.Layout(t.IconMuz, gl.W, gl.H)), Tuple.Create("pda", t.Pda, pl) };
            foreach (var p in ps)
            {
                // A surface without a template is noted and skipped, and mag and muz are also
                // skipped when the layout has no magazine or muzzle.
                if (p.Item2 == null) { notes.Add("wmodel.icon.notemplate:" + p.Item1); continue; }
                if (p.Item1 == "mag" && !l.HasMagazine) continue;
                if (p.Item1 == "muz" && !l.HasMuzzle) continue;
                Rgba8 img = null; string over;
                // An override PNG wins and is fitted to the surface size. The PDA otherwise uses
                // the "all" render, and the other surfaces use their layer's render, refitted if
                // its size differs.
                if (r.Icon.Override.TryGetValue(p.Item1, out over) && over != null)
                    img = IconRenderer.FitPng(ReadPng(resolveFile(over)), p.Item3.W, p.Item3.H);
                else if (p.Item1 == "pda" && pda != null) img = pda["all"];
                else if (png != null) { img = png[p.Item1]; if (img.W != p.Item3.W || img.H != p.Item3.H) img = IconRenderer.FitPng(img, p.Item3.W, p.Item3.H); }
                if (img == null) continue;
                result[p.Item1] = img;
                templates.Add(new KeyValuePair<string, Template>(p.Item1, p.Item2));
            }
            return result;
        }

        /// <summary>
        /// Both helpers read v[0], so they are only called when the body list, and with it the full
        /// list, is non-empty.
        /// </summary>
        private static double Min(List<double> v) { double m = v[0]; foreach (double x in v) if (x < m) m = x; return m; }
        private static double Max(List<double> v) { double m = v[0]; foreach (double x in v) if (x > m) m = x; return m; }

        // ====================================================== resolver / check

        /// <summary>The resolver context a model result is checked against: the built sources, so an
        /// inline texture is re-read and re-decoded from the bytes about to ship rather than trusted.</summary>
        public static CheckContext Context(ModelBuildResult res, TemplateLocator loc, SchemaSet s)
        {
            // The locator is optional; without it the context has no global script and no
            // existence check for game packages.
            var ctx = new CheckContext
            {
                Templates = res.Templates, Schema = s,
                Global = loc == null ? null : loc.Script,
                GamePackageExists = loc == null ? null : new Func<string, bool>(loc.Exists),
            };
            // The built texture and icon images are copied into the context, so the check decodes
            // what is about to ship.
            foreach (var kv in res.VtSources) ctx.VtSources[kv.Key] = kv.Value;
            foreach (var kv in res.IconSources) ctx.IconSources[kv.Key] = kv.Value;
            return ctx;
        }

        /// <summary>The log-only static check of a model result: the generic integrity findings plus
        /// the model's own expected-value audit.</summary>
        public static AssetCheckReport Check(ModelBuildResult res, TemplateLocator loc, SchemaSet s)
        {
            // Generic integrity findings come first, then the model audit against Expected and the
            // template skeleton is merged in; the report is also stored on the result.
            var ctx = Context(res, loc, s);
            var rep = AssetCheck.Packages(res.Packages, ctx);
            rep.Merge(AssetCheck.Model(res.Packages, res.Expected, s, res.Templates.Skeleton));
            res.Check = rep;
            return rep;
        }
    }

    /// <summary>One part of an imported model: its joint, mesh and material.</summary>
    public sealed class ModelPart { public string Joint, Mesh, Material; }
}
