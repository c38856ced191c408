/*
 * Holds the author's choices for importing one weapon model, turns a model file into a layout
 * fitted to a donor weapon, and turns the resulting notes and errors into display text.
 * WeaponModelRecipe writes itself to a JObject and reads itself back, filling defaults for missing
 * keys. ModelLayout.Compute combines a Scene from ModelSource.Read, a recipe and a DonorFrame: it
 * picks unit and scale, solves the fit, chooses a target per node, and groups the fitted triangles
 * by target and material. Layout notes and ZmsException Args use a "wmodel." id, optionally
 * followed by arguments, which ModelText looks up and formats.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using ZoneModStudio.Core.Assets;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Import3d
{
    /// <summary>
    /// What the author chose per material. FlipGreen is null when it was not chosen.
    /// </summary>
    public sealed class MaterialSlotChoice
    {
        public int Index;
        public string Name;                    // the mesh's own slot name
        /// <summary>
        /// ToJson writes flipGreen only when a value is set, and FromJson leaves this null when the
        /// key is absent, so "not chosen" survives a save and load.
        /// </summary>
        public bool? FlipGreen;
        public string BaseFile, NormalFile, OrmFile;
    }

    /// <summary>
    /// How the weapon's 2D icon is composed.
    /// <para>angle/zoom (degrees / multiplier) are the author's correction when the automatic fit is wrong.</para></summary>
    public sealed class IconChoice
    {
        /// <summary>
        /// FromJson also falls back to "render" when the mode key is missing. Angle 0 and Zoom 1
        /// are the defaults that ToJson leaves out.
        /// </summary>
        public string Mode = "render";
        public double Angle;
        public double Zoom = 1d;
        /// <summary>
        /// ToJson writes only the keys body, mag, muz and pda, with null for any that are unset, so
        /// other keys are not saved. FromJson takes every key whose value is a string.
        /// </summary>
        public readonly Dictionary<string, string> Override = new Dictionary<string, string>(StringComparer.Ordinal);
    }

    /// <summary>
    /// The author's choices for importing one weapon model.
    /// </summary>
    public sealed class WeaponModelRecipe
    {
        public const string RouteParts = "parts";
        public const string RouteSkin = "skin";
        public const string RouteBoth = "both";

        /// <summary>
        /// Any Route string other than the three constants makes both RouteP and RouteS false.
        /// </summary>
        public bool RouteP { get { return Route == RouteParts || Route == RouteBoth; } }
        public bool RouteS { get { return Route == RouteSkin || Route == RouteBoth; } }
        public string AssetId, SourceFile, SourceSha256;
        public string SourceName, Generator, Copyright;
        /// <summary>The further source files with their hashes, in the order they were chosen.</summary>
        public readonly List<string[]> Extra = new List<string[]>();
        /// <summary>
        /// FromJson drops non-string and repeated entries and keeps the first-seen order. ToJson
        /// omits the key when the list is empty.
        /// </summary>
        public readonly List<string> Split = new List<string>();
        public string DonorWeaponSid;
        public string ModKey, AssetBase;
        /// <summary>
        /// Null lets Compute rank bones with Rank. A list here is followed first, and bones it does
        /// not name are added after it.
        /// </summary>
        public List<string> JointOrder;
        public string Route = "parts", Tangents = "face";
        public Picks Picks;
        public bool GripPriority;
        /// <summary>
        /// Compute multiplies the unit's scale by this factor. For example, a factor of 0.5 halves
        /// whatever Units.ScaleOf returns for the chosen unit.
        /// </summary>
        public double ScaleFactor = 1d;
        public string Units;                   // null chooses the guessed unit
        /// <summary>
        /// Keyed by node. Compute matches each key against the Node of the targets that
        /// PartMapper.Guess returns.
        /// </summary>
        public readonly Dictionary<string, PartTarget> Parts = new Dictionary<string, PartTarget>(StringComparer.Ordinal);
        public readonly List<MaterialSlotChoice> Materials = new List<MaterialSlotChoice>();
        public IconChoice Icon = new IconChoice();
        /// <summary>
        /// FromJson treats a missing useMagazine key as true.
        /// </summary>
        public bool UseMagazine = true;

        // kind is stamped here from the constant, not copied from the asset record.
        public JObject ToJson()
        {
            var j = new JObject();
            j["id"] = AssetId;
            j["kind"] = "weaponModel";
            var src = new JObject();
            src["file"] = SourceFile;
            src["sha256"] = SourceSha256;
            if (!string.IsNullOrEmpty(SourceName)) src["name"] = SourceName;
            if (!string.IsNullOrEmpty(Generator)) src["generator"] = Generator.Length > 200 ? Generator.Substring(0, 200) : Generator;
            if (!string.IsNullOrEmpty(Copyright)) src["copyright"] = Copyright.Length > 200 ? Copyright.Substring(0, 200) : Copyright;
            if (Extra.Count > 0)
            {
                var blocks = new List<object>();
                foreach (var x in Extra)
                {
                    var b = new JObject(); b["file"] = x[0]; b["sha256"] = x[1];
                    blocks.Add(b);
                }
                src["extra"] = blocks;
            }
            j["source"] = src;
            // The donor block is always written, even when the sid is null.
            var donor = new JObject(); donor["weaponSid"] = DonorWeaponSid; j["donor"] = donor;
            j["route"] = Route;
            j["tangents"] = Tangents;
            j["units"] = Units;
            var fit = new JObject();
            // The picks block exists only when Picks is set. A single unset pick is written as
            // JSON null, which Vec(object) reads back as null.
            if (Picks != null)
            {
                var p = new JObject();
                p["muzzle"] = Picks.Muzzle == null ? null : Vec(Picks.Muzzle);
                p["front"] = Picks.FrontSight == null ? null : Vec(Picks.FrontSight);
                p["rear"] = Picks.RearSight == null ? null : Vec(Picks.RearSight);
                p["trigger"] = Picks.Trigger == null ? null : Vec(Picks.Trigger);
                fit["picks"] = p;
            }
            fit["gripPriority"] = GripPriority;
            // "R" with the invariant culture gives text that parses back to the same double and
            // always uses '.', whatever the user's locale.
            fit["scale"] = new JNumber(ScaleFactor.ToString("R", CultureInfo.InvariantCulture));
            j["fit"] = fit;
            var parts = new List<object>();
            foreach (var k in new List<string>(Parts.Keys))
            {
                var t = Parts[k];
                var o = new JObject();
                o["node"] = k;
                o["target"] = t.Code;
                o["guessed"] = t.Guessed;
                parts.Add(o);
            }
            // RouteParts is "parts", so this writes the key that FromJson reads through
            // j.Arr(RouteParts).
            j[RouteParts] = parts;
            if (Split.Count > 0)
            {
                var sp = new List<object>();
                foreach (var s in Split) sp.Add(s);
                j["split"] = sp;
            }
            var mats = new List<object>();
            foreach (var m in Materials)
            {
                var o = new JObject();
                // Written as long and read back with Long, then cast to int.
                o["index"] = (long)m.Index;
                o["name"] = m.Name;
                if (m.FlipGreen.HasValue) o["flipGreen"] = m.FlipGreen.Value;
                o["base"] = m.BaseFile;
                o["normal"] = m.NormalFile;
                o["orm"] = m.OrmFile;
                mats.Add(o);
            }
            j["materials"] = mats;
            var icon = new JObject();
            icon["mode"] = Icon.Mode;
            // Angle and zoom are written only when they differ from the defaults 0 and 1.
            if (Icon.Angle != 0d) icon["angle"] = new JNumber(Icon.Angle.ToString("R", CultureInfo.InvariantCulture));
            if (Icon.Zoom != 1d) icon["zoom"] = new JNumber(Icon.Zoom.ToString("R", CultureInfo.InvariantCulture));
            var ov = new JObject();
            // A fixed key set, so the saved override object always has these four entries.
            foreach (var k in new[] { "body", "mag", "muz", "pda" })
            {
                string p;
                ov[k] = Icon.Override.TryGetValue(k, out p) ? p : null;
            }
            icon["override"] = ov;
            j["icon"] = icon;
            j["useMagazine"] = UseMagazine;
            return j;
        }

        /// <summary>
        /// Turns a point into a JSON list of round-trip numbers. The overload below does the
        /// reverse.
        /// </summary>
        private static List<object> Vec(double[] v)
        {
            var a = new List<object>();
            foreach (var c in v) a.Add(new JNumber(c.ToString("R", CultureInfo.InvariantCulture)));
            return a;
        }

        private static double[] Vec(object v)
        {
            var a = v as List<object>;
            // Anything other than a list of exactly three entries reads as an unset pick.
            if (a == null || a.Count != 3) return null;
            return new[] { GlbReader.Num(a[0]), GlbReader.Num(a[1]), GlbReader.Num(a[2]) };
        }

        public static WeaponModelRecipe FromJson(JObject j)
        {
            // Only the kind is checked. Every other missing block falls back to an empty object,
            // so {"kind":"weaponModel"} loads with all defaults.
            if (j == null || j.Str("kind") != "weaponModel") throw new ZmsException("E22", "asset is not a weapon model", null);
            var r = new WeaponModelRecipe();
            r.AssetId = j.Str("id");
            var src = j.Obj("source") ?? new JObject();
            r.SourceFile = src.Str("file");
            r.SourceSha256 = src.Str("sha256");
            r.SourceName = src.Str("name");
            r.Generator = src.Str("generator");
            r.Copyright = src.Str("copyright");
            foreach (var o in src.Arr("extra") ?? new List<object>())
            {
                var b = o as JObject;
                if (b != null && b.Str("file") != null) r.Extra.Add(new[] { b.Str("file"), b.Str("sha256") });
            }
            foreach (var o in j.Arr("split") ?? new List<object>())
            {
                var s = o as string;
                if (s != null && !r.Split.Contains(s)) r.Split.Add(s);
            }
            var donor = j.Obj("donor") ?? new JObject();
            r.DonorWeaponSid = donor.Str("weaponSid");
            // Missing route and tangents fall back to "parts" and "face", the same as the field
            // initialisers.
            r.Route = j.Str("route") ?? RouteParts;
            r.Tangents = j.Str("tangents") ?? "face";
            r.Units = j.Str("units");
            var fit = j.Obj("fit") ?? new JObject();
            var p = fit.Obj("picks");
            if (p != null)
            {
                r.Picks = new Picks();
                r.Picks.Muzzle = Vec(p["muzzle"]);
                r.Picks.FrontSight = Vec(p["front"]);
                r.Picks.RearSight = Vec(p["rear"]);
                r.Picks.Trigger = Vec(p["trigger"]);
            }
            r.GripPriority = fit.Bool("gripPriority", false);
            // A missing scale means factor 1. Its presence is checked with Has rather than by
            // reading a default.
            r.ScaleFactor = fit.Has("scale") ? GlbReader.Num(fit["scale"]) : 1d;
            foreach (var o in j.Arr(RouteParts) ?? new List<object>())
            {
                var e = o as JObject;
                if (e != null && e.Str("node") != null)
                {
                    // A later entry for the same node overwrites an earlier one.
                    var t = PartTarget.FromCode(e.Str("node"), e.Str("target"));
                    t.Guessed = e.Bool("guessed", false);
                    r.Parts[e.Str("node")] = t;
                }
            }
            foreach (var o in j.Arr("materials") ?? new List<object>())
            {
                var e = o as JObject;
                if (e != null)
                {
                    // A missing index reads as 0. FlipGreen stays null unless the key exists.
                    r.Materials.Add(new MaterialSlotChoice
                    {
                        Index = (int)e.Long("index", 0), Name = e.Str("name"),
                        FlipGreen = e.Has("flipGreen") ? new bool?(e.Bool("flipGreen", false)) : null,
                        BaseFile = e.Str("base"), NormalFile = e.Str("normal"), OrmFile = e.Str("orm") });
                }
            }
            var icon = j.Obj("icon");
            if (icon != null)
            {
                r.Icon.Mode = icon.Str("mode") ?? "render";
                r.Icon.Angle = icon.Has("angle") ? GlbReader.Num(icon["angle"]) : 0d;
                r.Icon.Zoom = icon.Has("zoom") ? GlbReader.Num(icon["zoom"]) : 1d;
                var ov = icon.Obj("override");
                if (ov != null)
                {
                    foreach (var key in ov.Keys)
                    {
                        if (ov.Str(key) != null) r.Icon.Override[key] = ov.Str(key);
                    }
                }
            }
            // An absent key gives true, and a present key gives its value. For example,
            // "useMagazine": false gives false.
            r.UseMagazine = !j.Has("useMagazine") || j.Bool("useMagazine", false);
            return r;
        }
    }

    /// <summary>
    /// The fitted triangles of one model part attributed to one target, per material.
    /// </summary>
    public sealed class PartGroup
    {
        public string Target;          // a joint name, "magazine", "rounds" or another target code
        public int Material;           // owning glTF material index
        /// <summary>
        /// Each entry holds three vertices already converted to UE units and passed through the fit
        /// by Compute. Normals are renormalized, and UVs are copied as they are.
        /// </summary>
        public readonly List<SrcVert[]> Tris = new List<SrcVert[]>();
    }

    /// <summary>
    /// The result of Compute: chosen unit and scale, the fit, the target chosen for each guessed
    /// node, fitted triangles grouped by (target, material), bone order, material order and build
    /// notes.
    /// </summary>
    public sealed class ModelLayout
    {
        public Scene Scene;
        public UnitGuess Guess;
        public string Unit;
        public double Scale;
        public FitResult Fit;
        public readonly List<PartTarget> Targets = new List<PartTarget>();
        public readonly List<PartGroup> Groups = new List<PartGroup>();
        public readonly List<string> JointOrder = new List<string>();   // skeleton bones that actually receive geometry (see Rank)
        public readonly List<int> MaterialOrder = new List<int>();      // glTF material indices that actually own vertices, in order of first appearance
        public readonly List<string> Notes = new List<string>();   // build report lines that must not be dropped silently

        /// <summary>
        /// The target's triangles across all materials; empty when the model did not map to it.
        /// </summary>
        public List<SrcVert[]> Tris(string target)
        {
            // Builds a new list in Groups order, so triangles of earlier-created groups come
            // first. The overload below returns the group's own list, so changing it changes the
            // layout.
            var o = new List<SrcVert[]>();
            foreach (var g in Groups)
            {
                if (g.Target == target) o.AddRange(g.Tris);
            }
            return o;
        }
        // One material at a time.
        public List<SrcVert[]> Tris(string target, int material)
        {
            foreach (PartGroup g in Groups)
            {
                if (g.Target == target && g.Material == material) return g.Tris;
            }
            return new List<SrcVert[]>();
        }
        /// <summary>
        /// A group with no triangles does not count. Compute can create one when a prim has no
        /// triangles.
        /// </summary>
        public bool Has(string target) { return Groups.Exists(delegate(PartGroup g) { return g.Target == target && g.Tris.Count > 0; }); }
        public bool HasMagazine { get { return Has("magazine"); } }
        public bool HasMuzzle { get { return Has("muzzle_device"); } }
        public List<int> MaterialsOf(string target)
        {
            var list = new List<int>();
            foreach (var g in Groups)
            {
                if (g.Target == target && g.Tris.Count > 0 && !list.Contains(g.Material)) list.Add(g.Material);
            }
            // Orders the materials by their first appearance in MaterialOrder. For example, with
            // MaterialOrder [3, 0], found materials [0, 3] become [3, 0]. The entries are
            // distinct, so an unstable sort does not matter.
            list.Sort(delegate(int a, int b) { return MaterialOrder.IndexOf(a).CompareTo(MaterialOrder.IndexOf(b)); });
            return list;
        }

        // An unknown joint sorts by its position in the donor skeleton.
        public static int Rank(string joint, DonorFrame donor)
        {
            // jnt_offset ranks first (0). A name matching a table row, or one of that row's
            // aliases, gets 1 plus the row index. Any other bone gets 100 plus its donor index,
            // and a bone unknown to the donor gets 1099, so a donor bone at index 5 ranks 105.
            if (joint == "jnt_offset") return 0;
            for (int i = 0; i < PartMapper.Table.Length; i++)
            {
                string b = PartMapper.Table[i][0];
                if (b == joint) return 1 + i;
                string[] al;
                if (PartMapper.Aliases.TryGetValue(b, out al) && Array.IndexOf(al, joint) >= 0) return 1 + i;
            }
            int found = donor == null ? -1 : donor.Bones.IndexOf(joint);
            return 100 + (found < 0 ? 999 : found);
        }

        public string Slug(int material)
        {
            // Null when at most one material owns vertices.
            if (MaterialOrder.Count <= 1) return null;
            var used = new List<string>();
            foreach (int m in MaterialOrder)
            {
                // An index outside the scene's materials is named "Default". When slugs clash,
                // later ones get 2, 3 and so on in MaterialOrder order, so two materials giving
                // slug s become s and s2.
                string slug = PackageSet.MaterialSlug(m >= 0 && m < Scene.Materials.Count ? Scene.Materials[m].Name : "Default");
                string unique = slug;
                for (int n = 2; used.Contains(unique); n++) unique = slug + n.ToString(CultureInfo.InvariantCulture);
                used.Add(unique);
                if (m == material) return unique;
            }
            // Reached only for a material not in MaterialOrder. This name is not checked against
            // the others.
            return PackageSet.MaterialSlug("M" + material.ToString(CultureInfo.InvariantCulture));
        }

        public static ModelLayout Compute(Scene scene, WeaponModelRecipe r, DonorFrame donor)
        {
            var lay = new ModelLayout();
            lay.Scene = scene;
            double extent = scene.MaxExtent();
            // A zero extent means the scene has no geometry to place.
            if (extent <= 0d) throw SceneLimits.Unsupported("wmodel.why.notris", null);
            lay.Guess = Units.Guess(extent, donor.WorldLengthCm);
            // A unit set in the recipe wins over the guess made from the model's extent and the
            // donor's world length.
            lay.Unit = string.IsNullOrEmpty(r.Units) ? lay.Guess.Best : r.Units;
            double scale = Units.ScaleOf(lay.Unit);
            if (r.ScaleFactor != 1d) scale *= r.ScaleFactor;
            lay.Scale = scale;
            // The fit needs complete picks. Args carries the wmodel id so that ModelText.Reason
            // can show it.
            if (r.Picks == null || !r.Picks.Complete) { var e = new ZmsException("E21", "wmodel.fit.picks", null); e.Args = new[] { "wmodel.fit.picks" }; throw e; }
            lay.Fit = ZoneModStudio.Core.Import3d.Fit.Solve(r.Picks.ToUe(scale), donor, r.GripPriority, scale);
            var map = new Dictionary<string, PartTarget>(StringComparer.Ordinal);
            foreach (PartTarget g in PartMapper.Guess(scene, donor))
            {
                PartTarget choice;
                if (r.Parts.TryGetValue(g.Node, out choice))
                {
                    // A chosen joint that the donor lacks falls back to the guessed target. The
                    // note carries the joint name after ':' for ModelText.Note.
                    if (choice.Kind == TargetKind.Joint && !donor.HasJoint(choice.Joint))
                    {
                        lay.Notes.Add("wmodel.parts.nojoint:" + choice.Joint);
                        choice = g;
                    }
                }
                else choice = g;
                map[g.Node] = choice;
                lay.Targets.Add(choice);
            }
            foreach (ScenePrim p in scene.Prims)
            {
                // The prim's chain is joined with '/' to form the node key. The indexer throws
                // KeyNotFoundException when no guessed target has that node.
                PartTarget t = map[string.Join("/", p.Chain)];
                if (t.Kind == TargetKind.Skip) continue;
                string code = t.Code;
                // Without a muzzle socket and template on the donor, the muzzle geometry is filed
                // under jnt_offset instead of being dropped.
                if (t.Kind == TargetKind.Muzzle && (donor.MuzzleSocketName == null || !donor.HasMuzzleTemplate))
                {
                    code = "jnt_offset"; lay.Notes.Add("wmodel.parts.nomuzzle");
                }
                // Magazine and round parts are dropped when the donor cannot carry them or the
                // recipe turns the magazine off. The donor check comes first, so each prim adds at
                // most one of these notes.
                if ((t.Kind == TargetKind.Magazine || t.Kind == TargetKind.Rounds) && !donor.CanCarryMagazine) { lay.Notes.Add("wmodel.parts.nomagjoint"); continue; }
                if ((t.Kind == TargetKind.Magazine || t.Kind == TargetKind.Rounds) && !r.UseMagazine) { lay.Notes.Add("wmodel.parts.magunused"); continue; }
                // Only prims that pass the skips above record their material, so dropped parts
                // never get a slug.
                if (!lay.MaterialOrder.Contains(p.Material)) lay.MaterialOrder.Add(p.Material);   // first appearance in the scene order
                PartGroup g = lay.Groups.Find(delegate(PartGroup q) { return q.Target == code && q.Material == p.Material; });
                if (g == null) { g = new PartGroup(); g.Target = code; g.Material = p.Material; lay.Groups.Add(g); }
                foreach (SrcVert[] tri in p.Tris)
                {
                    var ft = new SrcVert[3];
                    for (int i = 0; i < 3; i++)
                    {
                        SrcVert v = tri[i];
                        // Positions are scaled into UE units before the fit. Normals are converted
                        // without scale, turned by the fit and renormalized. Missing normals stay
                        // null.
                        ft[i] = new SrcVert { P = lay.Fit.Point(Units.ToUe(v.P, scale)), N = v.N == null ? null : V.Norm(lay.Fit.Dir(Units.DirToUe(v.N))), Uv = v.Uv };
                    }
                    g.Tris.Add(ft);
                }
            }
            var bones = new List<string>();
            // Only codes starting with "jnt_" count as bones, so magazine and other non-joint
            // targets stay out of JointOrder.
            foreach (PartGroup g in lay.Groups) { if (g.Target.StartsWith("jnt_", StringComparison.Ordinal) && !bones.Contains(g.Target)) bones.Add(g.Target); }
            if (r.JointOrder != null)
            {
                // Recipe order is kept, but bones without geometry are skipped. Unlisted bones are
                // then added in group order.
                foreach (string b in r.JointOrder) { if (bones.Contains(b)) lay.JointOrder.Add(b); }
                foreach (string b in bones) { if (!lay.JointOrder.Contains(b)) lay.JointOrder.Add(b); }   // a bone the recipe does not list yet
            }
            else
            {
                var ranked = new List<Tuple<int, int, string>>();
                // The original index breaks ties between equal ranks, so equal-rank bones keep
                // their group order.
                for (int i = 0; i < bones.Count; i++) ranked.Add(Tuple.Create(Rank(bones[i], donor), i, bones[i]));   // (rank, original index, name): Sort is not stable
                ranked.Sort(delegate(Tuple<int, int, string> a, Tuple<int, int, string> b) { return a.Item1 == b.Item1 ? a.Item2.CompareTo(b.Item2) : a.Item1.CompareTo(b.Item1); });
                foreach (Tuple<int, int, string> c in ranked) lay.JointOrder.Add(c.Item3);
            }
            // Every part was skipped or filed under a non-joint target, so no bone would carry the
            // body.
            if (lay.JointOrder.Count == 0) throw SceneLimits.Unsupported("wmodel.why.nobody", null);
            {
                // The magazine vertices are already fitted. Port vertices are taken from every
                // prim whose name contains the word "port", including skipped prims, and are
                // fitted here before the extra residuals are added.
                var magVerts = new List<double[]>();
                foreach (SrcVert[] tri in lay.Tris("magazine"))
                    foreach (SrcVert sv in tri) magVerts.Add(sv.P);
                var portVerts = new List<double[]>();
                foreach (ScenePrim p in scene.Prims)
                {
                    if (!PartMapper.WordsOf(p.Name).Contains(" port ")) continue;
                    foreach (SrcVert[] tri in p.Tris)
                        foreach (SrcVert sv in tri) portVerts.Add(lay.Fit.Point(Units.ToUe(sv.P, scale)));
                }
                ZoneModStudio.Core.Import3d.Fit.AddPartResiduals(lay.Fit, donor, magVerts, portVerts);
            }
            return lay;
        }
    }

    /// <summary>
    /// Reads a model from a .glb/.gltf or .obj file.
    /// </summary>
    public static class ModelSource
    {
        public static Scene Read(string path)
        {
            // Lower-casing the extension lets ".GLB" and ".Obj" match.
            string ext = Path.GetExtension(path).ToLowerInvariant();
            try
            {
                // ZmsException, IO and access errors pass through unchanged. Out of memory becomes
                // a too-big error.
                if (ext == ".glb" || ext == ".gltf") return GlbReader.Read(path);
                if (ext == ".obj") return ObjReader.Read(path);
                if (ext == ".fbx") throw SceneLimits.Unsupported("wmodel.why.fbx", Path.GetFileName(path));
                throw SceneLimits.Unreadable("wmodel.why.notglb", Path.GetFileName(path));   // a file, not an asset id
            }
            catch (ZmsException) { throw; }
            // IO and access errors keep their own wording
            catch (IOException) { throw; }
            catch (UnauthorizedAccessException) { throw; }
            catch (OutOfMemoryException e) { Diag.Log.Warn("model read: " + e.GetType().Name + " in " + Path.GetFileName(path)); throw SceneLimits.TooBigData(Path.GetFileName(path)); }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is InvalidDataException || e is ArgumentException || e is IndexOutOfRangeException || e is NotSupportedException || e is InvalidCastException || e is NullReferenceException || e is KeyNotFoundException)
            {
                // These exception types, typical of a malformed file, are logged with their
                // message and wrapped as E55. The empty second Arg makes Reason show the plain
                // template. Any other exception type propagates unchanged.
                Diag.Log.Warn("model read: " + e.GetType().Name + ": " + e.Message + " in " + Path.GetFileName(path));
                var z = new ZmsException("E55", "wmodel.why.cut: " + e.GetType().Name, e); z.Args = new[] { "wmodel.why.cut", "" }; throw z;
            }
        }
    }

    /// <summary>
    /// Turns a technical note (a stable id, optionally ':'-joined arguments) and a reason ZmsException
    /// into display text.
    /// </summary>
    public static class ModelText
    {
        public static string Note(string note, string lang)
        {
            if (string.IsNullOrEmpty(note)) return "";
            // Only the first ':' splits the note, so "wmodel.parts.nojoint:jnt_a" gives key
            // "wmodel.parts.nojoint" and args "jnt_a", and the args may themselves contain colons.
            int colon = note.IndexOf(':');
            string key = colon < 0 ? note : note.Substring(0, colon);
            string args = colon < 0 ? "" : note.Substring(colon + 1);
            // Notes outside the wmodel ids are returned as they are.
            if (!key.StartsWith("wmodel.", StringComparison.Ordinal)) return note;
            string text = Strings.Get(lang, key);
            // Arguments are dropped when the text has no {0}.
            if (text.IndexOf("{0}", StringComparison.Ordinal) < 0) return text;
            return string.Format(CultureInfo.InvariantCulture, text, args);
        }

        /// <summary>The reason names one wmodel id, optionally with |-separated counts; null for any other shape.</summary>
        public static string Reason(ZmsException e, string lang)
        {
            // Null means the exception is not a wmodel reason, and the caller must supply other
            // text.
            if (e == null || e.Args == null || e.Args.Length == 0 || e.Args[0] == null || !e.Args[0].StartsWith("wmodel.", StringComparison.Ordinal)) return null;
            string args = e.Args.Length > 1 ? (e.Args[1] ?? "") : "";
            string template = Strings.Get(lang, e.Args[0]);
            // The args are split on '|', with at least two values and "" filling any missing ones.
            // For example, "12000|3" gives "12,000" and "3".
            if (template.IndexOf("{1}", StringComparison.Ordinal) >= 0)
            {
                string[] parts = args.Split('|');
                var values = new object[Math.Max(2, parts.Length)];
                for (int i = 0; i < values.Length; i++) values[i] = i < parts.Length ? Number(parts[i], lang) : "";
                return string.Format(CultureInfo.InvariantCulture, template, values);
            }
            // With only {0}, the whole argument string is formatted as one number. Text that is
            // not an integer stays as given.
            if (template.IndexOf("{0}", StringComparison.Ordinal) >= 0) return string.Format(CultureInfo.InvariantCulture, template, Number(args, lang));
            // Without a placeholder, any args are appended after ": ".
            return args.Length > 0 ? template + ": " + args : template;
        }

        public static string Number(string raw, string lang)
        {
            long n;
            // Text that is not an integer comes back unchanged.
            return long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? Count(n, lang) : raw;
        }

        /// <summary>Up to four digits keep their plain form.</summary>
        public static string Count(long n, string lang)
        {
            // 9999 stays "9999", while 12345 becomes "12,345", or "12 345" with a non-breaking
            // space in uk.
            if (Math.Abs(n) < 10000) return n.ToString(CultureInfo.InvariantCulture);
            string s = n.ToString("N0", CultureInfo.InvariantCulture);
            return s.Replace(",", lang == "uk" ? "\u00A0" : ",");   // non-breaking space as the group separator in uk
        }
    }
}
