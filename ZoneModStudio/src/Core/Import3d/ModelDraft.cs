using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Assets;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Rights;
using ZoneModStudio.Core.Share;
using ZoneModStudio.Core.Text;
using ZoneModStudio.Core.Zen;

namespace ZoneModStudio.Core.Import3d
{
    /// <summary>The world-model dialog's draft: the file, the part mapping, the four measured points.
    /// The 3D view shows the current fit, exactly like the pipeline builds it; parts without a
    /// pick show their own scale until the picks are complete.</summary>
    public sealed class ModelDraft
    {
        public const int TriWarn = 60000;
        public const int TriMax = 250000;

        public readonly Project Project;
        public readonly OwnRecord Weapon;       // the weapon being given the model; null in edit flows
        public readonly Record DonorItem;
        public readonly TemplateSet Templates;
        public readonly DonorFrame Frame;
        public readonly SchemaSet Schema;

        public string AssetId;                  // set once the draft is a mod asset
        public bool Existing;                   // the asset was already in the mod
        public string PickedFile;               // absolute path of the file that was read
        public bool FileIsNew;                  // the picked file still has to be copied into the mod

        public Scene Raw;                       // the file, as imported
        public Scene Scene;                     // after the splits
        public UnitGuess Guess;
        public ModelLayout Layout;              // null until the draft is complete and usable
        public string LayoutError;
        public WeaponModelRecipe Recipe = new WeaponModelRecipe();
        public JObject Rights = RightsRecord.New();
        /// <summary>Images the image chooser picked for an icon layer.</summary>
        public readonly Dictionary<string, string> PendingImages = new Dictionary<string, string>(StringComparer.Ordinal);
        public readonly List<string> Notes = new List<string>();
        public static readonly string[] PickIds = { "muzzle", "front", "rear", "trigger" };

        public ModelDraft(Project p, OwnRecord weapon, Record donorItem, TemplateSet t, SchemaSet s)
            : this(p, weapon, donorItem, t, s, null) { }

        /// <summary>The mod's own copy when the weapon already has a model — a pending,
        /// unsaved draft wins over the saved one, so reopening the dialog shows the same
        /// picks and icon edits the modder still has open.</summary>
        public ModelDraft(Project p, OwnRecord weapon, Record donorItem, TemplateSet t, SchemaSet s, JObject pending)
        {
            Project = p;
            Weapon = weapon;
            DonorItem = donorItem;
            Templates = t;
            Frame = t == null ? null : DonorFrame.Of(t);
            Schema = s;
            Recipe.DonorWeaponSid = donorItem == null ? null : donorItem.Key;
            string id = weapon == null ? null : weapon.ModelAssetId;
            // The pending draft is used only when its "id" equals the weapon's model asset id;
            // otherwise the saved asset is looked up. With no weapon the id is null, so only a
            // pending object without an "id" matches.
            JObject a = pending != null && pending.Str("id") == id ? pending : (id == null ? null : p.FindAsset(id));
            if (a != null)
            {
                Recipe = WeaponModelRecipe.FromJson(a);
                Recipe.DonorWeaponSid = donorItem == null ? Recipe.DonorWeaponSid : donorItem.Key;
                AssetId = id;
                Existing = true;
                JObject rs = a.Obj("rights");
                // The text round trip gives the draft its own rights object, so dialog edits do
                // not reach the stored asset before Commit.
                Rights = rs == null ? RightsRecord.New() : (JObject)Json.Parse(Json.Compact(rs));
                string src = p.AssetPath(Recipe.SourceFile);
                if (src != null && File.Exists(src))
                {
                    PickedFile = src;
                    ReadScene(src);
                }
            }
        }

        public bool HasFile { get { return Raw != null; } }
        public bool Received { get { return RightsRecord.Received(Rights); } }
        public string FileName
        {
            get
            {
                if (!string.IsNullOrEmpty(Recipe.SourceName) && !FileIsNew) return Recipe.SourceName;
                return PickedFile == null ? null : Path.GetFileName(PickedFile);
            }
        }

        private void ReadScene(string path)
        {
            Raw = ModelSource.Read(path);
            Scene = ModelSplit.Apply(Raw, Recipe.Split);
            // A base without a known world length is assumed to be 60 cm long for the unit guess.
            Guess = Units.Guess(Scene.MaxExtent(),
                Frame == null || Frame.WorldLengthCm <= 0 ? 60.0 : Frame.WorldLengthCm);
            Recompute();
        }

        /// <summary>Import a file for this weapon: takes the guesses of the file and lets rights
        /// received with the file fill the rights, so the modder never types what the maker of
        /// the file already stated.</summary>
        public void LoadFile(string path)
        {
            Scene raw = ModelSource.Read(path);
            // Checked before any field changes, so rejecting a file without triangles leaves the
            // current draft intact.
            if (raw.TriangleCount == 0) throw SceneLimits.Unsupported("wmodel.why.notris", Path.GetFileName(path));
            Raw = raw;
            PickedFile = Path.GetFullPath(path);
            FileIsNew = true;
            // Parts, splits, materials, picks and icons all refer to the old file's nodes and
            // slots, so they are reset along with it.
            Recipe.Parts.Clear();
            Recipe.Split.Clear();
            Recipe.Materials.Clear();
            Recipe.Icon = new IconChoice();
            Recipe.Picks = null;
            Recipe.Units = null;
            Recipe.ScaleFactor = 1;
            Recipe.GripPriority = false;
            Recipe.Extra.Clear();
            Recipe.SourceName = Path.GetFileName(path);
            Recipe.Generator = string.IsNullOrEmpty(raw.Generator) ? null : raw.Generator.Trim();
            Recipe.Copyright = string.IsNullOrEmpty(raw.Copyright) ? null : raw.Copyright.Trim();
            PendingImages.Clear();
            Scene = ModelSplit.Apply(Raw, Recipe.Split);
            Guess = Units.Guess(Scene.MaxExtent(), Frame == null || Frame.WorldLengthCm <= 0 ? 60.0 : Frame.WorldLengthCm);

            // Rights that came with a shared file win outright. Otherwise the title and author are
            // prefilled only when the current rights were not themselves received, so received
            // rights survive a file swap.
            JObject sent = ShareReceived.Find(Project, PickedFile);
            if (sent != null)
            {
                Rights = sent;
            }
            else if (!Received)
            {
                JObject r = RightsRecord.New();
                r["title"] = Path.GetFileNameWithoutExtension(path);
                if (!string.IsNullOrEmpty(raw.Copyright)) r["author"] = raw.Copyright.Trim();
                Rights = r;
            }
            Recompute();
        }

        public bool ToolHint { get { return RightsRecord.ToolHint(Raw == null ? Recipe.Generator : Raw.Generator); } }

        public string Copyright
        {
            get { return Raw != null && !string.IsNullOrEmpty(Raw.Copyright) ? Raw.Copyright.Trim() : null; }
        }

        public string Unit
        {
            get { return string.IsNullOrEmpty(Recipe.Units) ? (Guess == null ? "cm" : Guess.Best) : Recipe.Units; }
        }

        public void SetUnit(string u)
        {
            // Called only for its throw, so an unknown unit leaves Recipe.Units untouched.
            Units.ScaleOf(u);   // throws on an unknown unit
            // Stored as null when it equals the guess, so the draft keeps following the guess if
            // it changes. Only a deliberate override is saved.
            Recipe.Units = (Guess != null && u == Guess.Best) ? null : u;
            Recompute();
        }

        public double RatioOf(string unit)
        {
            if (Guess == null) return 0;
            // 0 means no guess, or a unit the guess did not rate.
            foreach (KeyValuePair<string, double> en in Guess.Table) if (en.Key == unit) return en.Value;
            return 0;
        }

        /// <summary>"skin" when the base offers route S and the exported material set is its
        /// set; "parts" otherwise.</summary>
        public void SetRoute(string route)
        {
            if (route == "skin" && (Templates == null || !Templates.RouteS))
                throw new ZmsException("E21", "route S is not offered for this base", null);
            // Any route other than "skin" is stored as "parts".
            Recipe.Route = route == "skin" ? "skin" : "parts";
        }

        public void SetScale(double factor)
        {
            // Zero or negative factors fall back to 1; ViewScale applies the same rule.
            Recipe.ScaleFactor = factor <= 0 ? 1 : factor;
            Recompute();
        }

        /// <summary>Scale so the model's longest measured dimension is the base's world length.</summary>
        public void FitToBase()
        {
            // Without a scene or a positive base length there is nothing to fit against, and the
            // scale stays as it is.
            if (Scene == null || Frame == null || Frame.WorldLengthCm <= 0) return;
            // Example: an extent of 1.2 in a unit worth 100 cm is 120 cm; with a 60 cm base the
            // factor becomes 0.5.
            double model = Scene.MaxExtent() * Units.ScaleOf(Unit);            // model length in cm
            Recipe.ScaleFactor = model <= 0 ? 1 : Frame.WorldLengthCm / model;
            Recompute();
        }

        public void SetGrip(bool on)
        {
            Recipe.GripPriority = on;
            Recompute();
        }

        public double[] Pick(string which)
        {
            Picks p = Recipe.Picks;
            if (p == null) return null;
            switch (which)
            {
                case "muzzle": return p.Muzzle;
                case "front": return p.FrontSight;
                case "rear": return p.RearSight;
                // Any unknown name falls through to the trigger, whereas SetPick throws on one.
                default: return p.Trigger;
            }
        }

        /// <summary>Set or clear one of the four points in the modder's FileSpace (x right,
        /// y up, z forward).</summary>
        public void SetPick(string which, double[] fileSpace)
        {
            // Created even when clearing a point, so Picks is non-null after any SetPick.
            if (Recipe.Picks == null) Recipe.Picks = new Picks();
            // Copies the first three components so later changes to the caller's array cannot move
            // the pick. A longer array is cut to three; a shorter one throws.
            double[] v = fileSpace == null ? null : new[] { fileSpace[0], fileSpace[1], fileSpace[2] };
            switch (which)
            {
                case "muzzle": Recipe.Picks.Muzzle = v; break;
                case "front": Recipe.Picks.FrontSight = v; break;
                case "rear": Recipe.Picks.RearSight = v; break;
                case "trigger": Recipe.Picks.Trigger = v; break;
                default: throw new ArgumentException(which);
            }
            Recompute();
        }

        public void ResetPicks()
        {
            Recipe.Picks = null;
            Recompute();
        }

        public bool PicksComplete { get { return Recipe.Picks != null && Recipe.Picks.Complete; } }

        /// <summary>The next pick the modder has to set, for the picking banner; null once all
        /// four are there.</summary>
        public string NextPick
        {
            get
            {
                // The order of PickIds is the order the banner asks for the points.
                foreach (string k in PickIds) if (Pick(k) == null) return k;
                return null;
            }
        }

        public void Recompute()
        {
            // Cleared first, so incomplete picks or a failed layout never leave a stale fit or old
            // notes on screen.
            Layout = null;
            LayoutError = null;
            Notes.Clear();
            if (Scene == null || Frame == null) return;
            if (!PicksComplete) return;      // no fit without the four points; the view shows own scale
            try
            {
                WeaponModelRecipe r = Copy();
                // Forced on in the copy only, so the layout maps magazine parts whatever the
                // weapon's magazine mode. The real value is decided in BuildRecipe, and Recipe
                // itself keeps its own.
                r.UseMagazine = true;       // layout only maps parts and decides fit
                Layout = ModelLayout.Compute(Scene, r, Frame);
                Notes.AddRange(Layout.Notes);
                Notes.AddRange(Layout.Fit.Notes);
            }
            catch (ZmsException ex)
            {
                // Prefers the first argument, which carries the message key, over the plain
                // message.
                LayoutError = ex.Args != null && ex.Args.Length > 0 ? ex.Args[0] : ex.Message;
            }
        }

        public WeaponModelRecipe Copy()
        {
            // The JSON round trip gives an independent recipe; these three are assigned from
            // Recipe afterwards so the copy still carries them.
            WeaponModelRecipe r = WeaponModelRecipe.FromJson(Recipe.ToJson());   // deep copy via the schema
            r.JointOrder = Recipe.JointOrder;
            r.ModKey = Recipe.ModKey;
            r.AssetBase = Recipe.AssetBase;
            return r;
        }

        /// <summary>Model units to cm times the user scale.</summary>
        public double ViewScale
        {
            get { return Units.ScaleOf(Unit) * (Recipe.ScaleFactor > 0 ? Recipe.ScaleFactor : 1); }
        }

        /// <summary>True when the picks fit the scene and the view uses the fit result; false at
        /// world scale without picks, because the base's barrel points elsewhere than the model's.</summary>
        public bool Fitted { get { return Layout != null; } }

        /// <summary>A model point in the donor's local space, as the view draws it (same frame as the
        /// base and the ghost): cm, UE axes, after the moved parts are put into place.</summary>
        public double[] ToView(double[] p)
        {
            double[] u = Units.ToUe(p, ViewScale);
            // Without a layout the model shows at its own scale and orientation.
            return Layout == null ? u : Layout.Fit.Point(u);
        }

        /// <summary>Inverse of <see cref="ToView"/> — for reading back a point picked in the view.</summary>
        public double[] FromView(double[] v)
        {
            double[] q = v;
            if (Layout != null)
            {
                FitResult f = Layout.Fit;
                double[] d = { v[0] - f.T[0], v[1] - f.T[1], v[2] - f.T[2] };
                double[][] r = f.R;
                // Applies the transpose of R to (v − T), which undoes the fit's rotation and
                // translation when R is a pure rotation. Without a layout the point is only
                // unscaled and re-axed.
                q = new[] { r[0][0] * d[0] + r[1][0] * d[1] + r[2][0] * d[2],
                            r[0][1] * d[0] + r[1][1] * d[1] + r[2][1] * d[2],
                            r[0][2] * d[0] + r[1][2] * d[1] + r[2][2] * d[2] };
            }
            double s = ViewScale;
            // Undoes the axis swap and the scale: file x = −y/s, file y = z/s, file z = x/s. With
            // s = 1, the view point (10, 0, 0) reads back as file (0, 0, 10), straight forward.
            return new[] { -q[1] / s, q[2] / s, q[0] / s };
        }

        // ===== the part mapping =====

        public List<DraftPart> Parts()
        {
            var list = new List<DraftPart>();
            if (Scene == null) return list;
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (ScenePrim pr in Scene.Prims)
            {
                // Nodes are keyed by their chain joined with "/", the same form Recipe.Parts,
                // Recipe.Split and ViewMeshes use.
                string node = string.Join("/", pr.Chain);
                int c;
                counts.TryGetValue(node, out c);
                counts[node] = c + pr.Tris.Count;
            }
            foreach (PartTarget t in PartMapper.Guess(Scene, Frame))
            {
                PartTarget chosen;
                // A target the modder chose in Recipe.Parts overrides the guess; the guesser still
                // decides which nodes are listed.
                bool chosenByPick = Recipe.Parts.TryGetValue(t.Node, out chosen);
                if (!chosenByPick) chosen = t;
                string[] segs = t.Node.Split(new[] { '/' });
                    var p = new DraftPart { Node = t.Node, Leaf = segs[segs.Length - 1], Depth = segs.Length - 1,
                    Target = chosen, Tris = counts.ContainsKey(t.Node) ? counts[t.Node] : 0 };
                // Inherited means the guess came from a node name other than this leaf and the
                // modder has not overridden it.
                p.Inherited = !chosenByPick && t.ByNode != null && t.ByNode != p.Leaf;
                p.InheritFrom = p.Inherited ? t.ByNode : null;
                // Marks pieces that lie under a split node, matched by the "node/" prefix.
                p.Split = Recipe.Split.Exists(x => t.Node.StartsWith(x + "/", StringComparison.Ordinal));
                list.Add(p);
            }
            return list;
        }

        public void SetTarget(string node, string code)
        {
            PartTarget t = PartTarget.FromCode(node, code);
            t.Guessed = false;
            Recipe.Parts[node] = t;
            Recompute();
        }

        public bool CanSplit(string node)
        {
            // Splitting is offered only when the node breaks into more than one piece and is not
            // already split.
            return Raw != null && !Recipe.Split.Contains(node) && ModelSplit.Pieces(Raw, node) > 1;
        }

        public void ToggleSplit(string node)
        {
            if (Recipe.Split.Contains(node))
            {
                Recipe.Split.Remove(node);      // split pieces have no mapping of their own
                foreach (string k in new List<string>(Recipe.Parts.Keys))
                    if (k.StartsWith(node + "/", StringComparison.Ordinal)) Recipe.Parts.Remove(k);
            }
            else
            {
                Recipe.Split.Add(node);
                // A node being split loses its own mapping; its pieces are mapped instead.
                Recipe.Parts.Remove(node);
            }
            // Rebuilt from Raw each time, so splits never stack on an already split scene.
            Scene = ModelSplit.Apply(Raw, Recipe.Split);
            Recompute();
        }

        /// <summary>True when the model has magazine or round parts.</summary>
        public bool HasMagazineParts
        {
            get
            {
                // Parts() runs the part guesser again on every call.
                foreach (DraftPart p in Parts())
                    if (p.Target.Kind == TargetKind.Magazine || p.Target.Kind == TargetKind.Rounds) return true;
                return false;
            }
        }

        /// <summary>Frame joints the model left unmapped.</summary>
        public List<string> UnmappedJoints()
        {
            var used = new List<string>();
            if (Frame == null || Scene == null) return used;
            var present = new HashSet<string>(StringComparer.Ordinal);
            foreach (DraftPart p in Parts())
                if (p.Target.Kind == TargetKind.Joint) present.Add(p.Target.Joint);
            var missing = new List<string>();
            foreach (string j in Frame.PartJoints)
            {
                // The bullet and shell joints are never targets for model parts; JointChoices
                // leaves them out too.
                if (j == "jnt_bullet" || j == "jnt_bullet_shell") continue;
                if (!present.Contains(j)) missing.Add(j);
            }
            return missing;
        }

        /// <summary>The joints the dialog's choice list offers: jnt_offset first, then the
        /// donor's joints, then the names in the mapping table the modder may have spelled.</summary>
        public List<string> JointChoices()
        {
            var list = new List<string>();
            if (Frame == null) return list;
            // jnt_offset is always offered first, even when the frame lacks it.
            list.Add("jnt_offset");
            foreach (string j in Frame.PartJoints)
                if (!list.Contains(j) && j != "jnt_bullet" && j != "jnt_bullet_shell") list.Add(j);
            foreach (string[] row in PartMapper.Table)
            {
                string j = row[0];
                // Names from the mapping table appear only when the donor frame really has that
                // joint.
                if (j.StartsWith("jnt_", StringComparison.Ordinal) && Frame.HasJoint(j) && !list.Contains(j)) list.Add(j);
            }
            return list;
        }

        public Func<string, string> Resolver
        {
            // Rooted paths are files picked but not yet imported; relative ones are already in the
            // mod and resolve through the project.
            get { return f => f == null ? null : (Path.IsPathRooted(f) ? f : Project.AssetPath(f)); }
        }

        // ===== materials and images =====

        private MaterialSlotChoice Choice(int index, bool create)
        {
            MaterialSlotChoice c = Recipe.Materials.Find(x => x.Index == index);
            if (c == null && create)
            {
                // An index outside the scene's materials gets the name "Default".
                SceneMaterial m = Scene != null && index >= 0 && index < Scene.Materials.Count ? Scene.Materials[index] : null;
                c = new MaterialSlotChoice { Index = index, Name = m == null ? "Default" : m.Name };
                Recipe.Materials.Add(c);
            }
            return c;
        }

        /// <summary>The rows of the materials panel: every material a primitive uses, with the
        /// images found at import and any file the modder attached.</summary>
        public List<DraftMaterial> Materials()
        {
            var list = new List<DraftMaterial>();
            if (Scene == null) return list;
            var used = new List<int>();
            // Materials are listed once each, in order of first use by a primitive.
            foreach (ScenePrim p in Scene.Prims) if (!used.Contains(p.Material)) used.Add(p.Material);
            foreach (int i in used)
            {
                SceneMaterial m = i >= 0 && i < Scene.Materials.Count ? Scene.Materials[i] : null;
                MaterialSlotChoice c = Choice(i, false);
                var row = new DraftMaterial
                {
                    Index = i,
                    Name = m == null || string.IsNullOrEmpty(m.Name) ? "Default" : m.Name,
                    BaseColor = m == null ? new[] { 1.0, 1, 1, 1 } : m.BaseFactor,
                    FlipGreen = c != null && c.FlipGreen.HasValue ? c.FlipGreen.Value : Scene.FlipGreenDefault,
                    Base = c != null && c.BaseFile != null ? Path.GetFileName(c.BaseFile)
                        : (m != null && m.BaseImage >= 0 ? ImageName(m.BaseImage) : null),
                    BaseFromFile = (c != null && c.BaseFile != null) || (m != null && m.BaseImage >= 0),
                    Normal = c != null && c.NormalFile != null ? Path.GetFileName(c.NormalFile)
                        : (m != null && m.NormalImage >= 0 ? ImageName(m.NormalImage) : null),
                    NormalFromFile = (c != null && c.NormalFile != null) || (m != null && m.NormalImage >= 0),
                    Orm = c != null && c.OrmFile != null ? Path.GetFileName(c.OrmFile)
                        : (m != null && m.Rough.Image >= 0 ? ImageName(m.Rough.Image) : null),
                    OrmFromFile = (c != null && c.OrmFile != null) || (m != null && m.Rough.Image >= 0)
                };
                list.Add(row);
            }
            return list;
        }

        private string ImageName(int i)
        {
            if (Scene == null || i < 0 || i >= Scene.Images.Count) return null;
            SceneImage im = Scene.Images[i];
            // Falls back from file to name to "#index" so every image row has a label.
            return im.File ?? im.Name ?? ("#" + i.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>Attach a PNG from disk for one slot of one material; null clears it.</summary>
        public void SetMaterialImage(int index, string slot, string path)
        {
            // Decoding throws before any choice is created, so an unreadable image leaves the slot
            // as it was.
            if (path != null) ImageIo.Decode(File.ReadAllBytes(path), Path.GetFileName(path));   // validate now
            MaterialSlotChoice c = Choice(index, true);
            string full = path == null ? null : Path.GetFullPath(path);
            switch (slot)
            {
                case "base": c.BaseFile = full; break;
                case "normal": c.NormalFile = full; break;
                case "orm": c.OrmFile = full; break;
                default: throw new ArgumentException(slot);
            }
        }

        public void SetFlip(int index, bool flip)
        {
            Choice(index, true).FlipGreen = flip;
        }

        /// <summary>Replace one icon layer's image with a PNG from disk; null drops the choice
        /// and that layer's ring back to a placeholder.</summary>
        public void SetIconPng(string layer, string path)
        {
            if (path == null)
            {
                Recipe.Icon.Override.Remove(layer);
                return;
            }
            ImageIo.Decode(File.ReadAllBytes(path), Path.GetFileName(path));
            Recipe.Icon.Override[layer] = Path.GetFullPath(path);
        }

        public void ResetIcon()
        {
            Recipe.Icon = new IconChoice();
        }

        /// <summary>Back to the pipeline's own framing: the automatic angle and zoom.</summary>
        public void ResetIconView()
        {
            Recipe.Icon.Angle = 0;
            Recipe.Icon.Zoom = 1;
        }

        public bool HasIconOverride { get { return Recipe.Icon.Override.Count > 0; } }

        /// <summary>Drops every icon layer's own image.</summary>
        public void DropIconOverrides()
        {
            Recipe.Icon.Override.Clear();
        }

        // ===== checks, fit report =====

        /// <summary>The size of the base's virtual texture; 0 × 0 when it cannot be read.</summary>
        public int[] VtSize()
        {
            try
            {
                ZenPackage z = ZenPackage.Parse(WeaponModelBuild.VtTemplates(Templates)["D"].Export);
                TexFormat format;
                VtData tex = TextureAsset.Vt(z, z.ExportBytes(0), out format);
                return tex == null ? new[] { 0, 0 } : new[] { (int)tex.Width, (int)tex.Height };
            }
            catch (ZmsException)
            {
                return new[] { 0, 0 };
            }
        }

        public long TextureBytes()
        {
            long n = 0;
            if (Templates == null) return 0;
            foreach (Template t in Templates.VtBySlot.Values)
                n += (t.Bulk == null ? 0 : t.Bulk.Length) + t.Export.Length;
            return n;
        }

        /// <summary>The pipeline's preview renders of the draft's layout and icons.</summary>
        public Dictionary<string, Rgba8> PreviewIcons(List<string> notes)
        {
            if (Layout == null || Templates == null) return new Dictionary<string, Rgba8>(StringComparer.Ordinal);
            // The first material in layout order is baked, or slot 0 when the layout lists none.
            int slot = Layout.MaterialOrder.Count > 0 ? Layout.MaterialOrder[0] : 0;
            MaterialSlotChoice c = Choice(slot, false);
            var mo = new MaterialOverrides();
            if (c != null)
                mo.Base = c.BaseFile == null ? null : WeaponModelBuild.ReadPng(Resolver(c.BaseFile));
            BakedSet baked = MaterialBaker.Bake(Scene, slot, 512, 256, Scene.FlipGreenDefault, mo);
            List<KeyValuePair<string, Template>> frames;
            double asp, zoom;
            Dictionary<string, Rgba8> r = WeaponModelBuild.RenderIcons(Recipe, Layout, Templates, baked.D,
                Resolver, notes ?? new List<string>(), out asp, out zoom, out frames);
            return r;
        }

        /// <summary>The scene as draft meshes in the view frame.</summary>
        public List<DraftMesh> ViewMeshes()
        {
            var list = new List<DraftMesh>();
            if (Scene == null) return list;
            var byNode = new Dictionary<string, DraftMesh>(StringComparer.Ordinal);
            var targets = new Dictionary<string, PartTarget>(StringComparer.Ordinal);
            foreach (DraftPart p in Parts()) targets[p.Node] = p.Target;
            foreach (ScenePrim pr in Scene.Prims)
            {
                string node = string.Join("/", pr.Chain);
                DraftMesh m;
                if (!byNode.TryGetValue(node, out m))
                {
                    // Nodes without a target are drawn as body.
                    PartTarget t; targets.TryGetValue(node, out t);
                    m = new DraftMesh { Node = node, Layer = t == null ? "body" : t.Kind == TargetKind.Skip ? "skip"
                        : (t.Kind == TargetKind.Joint ? (t.Joint == "jnt_offset" ? "body" : "moving")
                        : (t.Kind == TargetKind.Muzzle ? "muz" : "mag")) };
                    byNode[node] = m;
                    list.Add(m);
                }
                foreach (SrcVert[] tri in pr.Tris)
                    foreach (SrcVert v in tri)
                    {
                        // Every triangle corner becomes its own vertex; nothing is shared, and
                        // indices simply count up.
                        m.Indices.Add(m.Points.Count);
                        // Positions go through ToView and so depend on the current fit; meshes
                        // have to be rebuilt after Recompute.
                        m.Points.Add(ToView(v.P));
                    }
            }
            return list;
        }

        /// <summary>The donor base's own mesh in the same view frame, as a translucent ghost;
        /// null when the base offers no static mesh.</summary>
        public DraftMesh Ghost()
        {
            if (Templates == null || Templates.World == null || Schema == null) return null;
            try
            {
                ZenPackage z = ZenPackage.Parse(Templates.World.Export);
                int exp = z.FindExportByClass(ClassIds.StaticMesh);
                int kept;
                StaticMeshNative sm = StaticMeshAsset.Read(z, exp, Schema, out kept);
                // Without an index buffer on the first LOD there is no outline to draw.
                if (sm.Render.Lods.Count == 0 || sm.Render.Lods[0].Buffers == null || sm.Render.Lods[0].Buffers.Ib == null) return null;
                var m = new DraftMesh { Node = "base", Layer = "ghost" };
                // Positions are used as read, without ToView.
                foreach (float[] v in sm.Positions()) m.Points.Add(new[] { (double)v[0], v[1], v[2] });
                m.Indices.AddRange(sm.Render.Lods[0].Buffers.Ib.Indices());
                return m;
            }
            catch (Exception ex) when (ex is ZmsException || ex is NativeFormatException || ex is ArgumentException || ex is IndexOutOfRangeException)
            {
                // No outline, not a failure: the model, the axes and the base axes still show.
                Log.Info("model sheet: no base outline: " + ex.Message);
                return null;
            }
        }

        /// <summary>Which sockets and the magazine/trigger joint sit where, in the view frame:
        /// the cheap orientation cue, without reading a mesh.</summary>
        public Dictionary<string, double[]> SocketPoints()
        {
            var d = new Dictionary<string, double[]>(StringComparer.Ordinal);
            if (Frame == null) return d;
            foreach (string n in new[] { "AimSocket", "SPSocket", "ScrewSocket", "MuzzleFOV", "ShellShutterFOV" })
            {
                double[] s = Frame.Socket(n);
                if (s != null) d[n] = s;
            }
            if (Frame.HasJoint(Frame.MagazineJoint)) d["magazine"] = Frame.JointT[Frame.MagazineJoint];
            if (Frame.TriggerJoint != null && Frame.HasJoint(Frame.TriggerJoint)) d["trigger"] = Frame.JointT[Frame.TriggerJoint];
            return d;
        }

        public int UsedTriangles()
        {
            // With a layout only triangles in its groups count, which can differ from the file's
            // total.
            if (Layout != null) { int n = 0; foreach (PartGroup g in Layout.Groups) n += g.Tris.Count; return n; }
            return Scene == null ? 0 : Scene.TriangleCount;
        }

        /// <summary>Whether publishing takes an own magazine: the model has magazine parts, the
        /// donor can carry one and the weapon *has* one.</summary>
        public bool WillOwnMagazine(GameIndex gi)
        {
            // All of these must hold: magazine parts, a weapon, an index, a frame that can carry a
            // magazine, and a weapon that has one.
            if (!HasMagazineParts || Weapon == null || gi == null || Frame == null || !Frame.CanCarryMagazine) return false;
            WeaponInfo info = WeaponSpec.Info(gi, Weapon);
            return info != null && info.HasMag;
        }

        public WeaponModelRecipe BuildRecipe(GameIndex gi)
        {
            WeaponModelRecipe r = Copy();
            r.ModKey = PackageSet.ModKeyOf(Project.Id);
            // The weapon's Sid names the packages only when it is a valid segment; otherwise
            // "ZmsDraft" is used.
            r.AssetBase = Weapon != null && PackageSet.ValidSegment(Weapon.Sid ?? "") ? Weapon.Sid : "ZmsDraft";
            // The magazine follows the weapon: a gun that already has its own magazine carries
            // the model's on it, and a gun without one needs the model's magazine to become one.
            r.UseMagazine = Weapon != null && (WeaponSpec.MagMode(Weapon) == "own" || WillOwnMagazine(gi));
            r.DonorWeaponSid = DonorItem == null ? r.DonorWeaponSid : DonorItem.Key;
            return r;
        }

        // ===== commit =====

        /// <summary>The pipeline's check: nothing from the draft ships that the build or a
        /// prior audit would refuse.</summary>
        public DraftCheck Check(GameIndex gi, TemplateLocator loc, string tempDir, IProgress<string> progress, System.Threading.CancellationToken ct)
        {
            var r = new DraftCheck();
            // Without a scene or a layout the check stops here with exit 3, naming the layout
            // error or the missing picks.
            if (Scene == null || Layout == null) { r.Block(LayoutError ?? "wmodel.fit.picks", 3, null); r.BlockDetail = LayoutError ?? "wmodel.fit.picks"; return r; }
            WeaponModelRecipe recipe = BuildRecipe(gi);
            var set = new PackageSet(recipe.ModKey, recipe.AssetBase);
            ModelBuildResult b;
            // A build failure blocks with exit 0 and returns before any other row is added.
            try { b = WeaponModelBuild.Build(recipe, Scene, Templates, Schema, set, Resolver, progress, ct); }
            catch (ZmsException ex)
            {
                r.Block("wmodel.chk.fail.build", 0,
                    ex.Code + ": " + (ex.Args != null && ex.Args.Length > 0 ? string.Join(" ", ex.Args) : ex.Message), ex.Code);
                return r;
            }
            if (progress != null) progress.Report("wmodel.building.check");
            AssetCheckReport rep = WeaponModelBuild.Check(b, loc, Schema);
            // The trial container is written only when the report is clean and a temp dir is
            // given; the dir is deleted afterwards even on failure.
            if (tempDir != null && rep.Ok)
            {
                Directory.CreateDirectory(tempDir);
                try
                {
                    // Deterministic per project and weapon, and given the container ids already
                    // present.
                    ulong cid = IoStoreWriter.DeterministicContainerId(Project.Id, "draft-" + (Weapon == null ? "x" : Weapon.Id),
                        loc == null ? new HashSet<ulong>() : loc.ContainerIds());
                    AssetCheckReport po;
                    AssetBuild.WriteContainer(set, cid, b.Order, tempDir, recipe.ModKey + "_Check", loc == null ? new DecoderSet() : loc.Decoders, out po);
                    rep.Merge(po);
                }
                finally { try { Directory.Delete(tempDir, true); } catch (IOException) { } }
            }
            r.Report = rep;
            r.Notes.AddRange(b.Notes);
            foreach (AssetOut o in set.Packages) r.Bytes += o.Export.Length + (o.Bulk == null ? 0 : o.Bulk.Length);
            r.Packages = set.Packages.Count;
            r.Tris = UsedTriangles();
            // True only when at least one of the listed rows is present and none of them failed. A
            // group with no rows in the report counts as bad, not as passed.
            Func<string[], bool> ok = ids =>
            {
                bool any = false;
                foreach (CheckRow c in rep.Rows) if (Array.IndexOf(ids, c.Id) >= 0) { any = true; if (!c.Ok) return false; }
                return any;
            };
            r.Rows.Add(new DraftRow { Id = "packages", State = ok(new[] { "AC06", "AC07", "AC09", "AC11" }) ? "ok" : "bad", Key = "wmodel.chk.packages" });
            r.Rows.Add(new DraftRow { Id = "lookup", State = ok(new[] { "AC01", "AC02", "AC03", "AC04", "AC05" }) ? "ok" : "bad", Key = "wmodel.chk.lookup" });
            // Above 60000 triangles the row warns and uses the slow-rendering message; above
            // 250000 it is bad. For example, 100000 warns.
            r.Rows.Add(new DraftRow { Id = "tris", State = r.Tris > TriMax ? "bad" : (r.Tris > TriWarn ? "warn" : "ok"),
                Key = r.Tris > TriWarn && r.Tris <= TriMax ? "wmodel.chk.trisSlow" : "wmodel.chk.tris", Args = new object[] { r.Tris, TriMax, TriWarn } });
            r.Rows.Add(new DraftRow { Id = "tex", State = ok(new[] { "AC17", "AC18" }) ? "ok" : "bad", Key = "wmodel.chk.tex" });
            bool joints = true;
            foreach (DraftPart p in Parts())
                if (p.Target.Kind == TargetKind.Joint && !Frame.HasJoint(p.Target.Joint)) joints = false;
            // The joint-asset rows are required only on route S.
            bool jntAssets = !recipe.RouteS || ok(new[] { "AC13", "AC16", "AC20" });
            r.Rows.Add(new DraftRow { Id = "joints", State = joints && jntAssets && ok(new[] { "AC12", "AC14", "AC15" }) ? "ok" : "bad", Key = "wmodel.chk.joints" });
            if (HasMagazineParts)
            {
                // The magazine row only warns; a base without magazine keys always passes it.
                bool known = Templates.MagazineKeys.Count == 0 || DonorMagazineKnown(gi);
                r.Rows.Add(new DraftRow { Id = "mag", State = known ? "ok" : "warn", Key = "wmodel.chk.mag" });
            }
            Residual sh = Layout.Fit.Get("shell");
            if (sh != null) r.Rows.Add(new DraftRow { Id = "shell", State = sh.Light == Light.Green ? "ok" : (sh.Light == Light.Yellow ? "warn" : "bad"), Key = "wmodel.fit.shell.line", Args = new object[] { sh.Value } });
            r.RightsReason = ShareBlockReason();
            // Unanswered rights warn instead of blocking, so the modder can answer them later.
            if (!RightsRecord.Answered(Rights)) r.Rows.Add(new DraftRow { Id = "rights", State = "warn", Key = "wmodel.chk.rightsLater" });
            else if (r.RightsReason == null) r.Rows.Add(new DraftRow { Id = "rights", State = "ok", Key = "wmodel.chk.rights" });
            else r.Rows.Add(new DraftRow { Id = "rights", State = "warn", Key = "wmodel.chk.rightsPlay", Args = new object[] { r.RightsReason } });
            foreach (CheckRow row in rep.Rows)
            {
                if (row.Ok) continue;
                int exit; string key = DraftCheck.FailKey(row.Id, out exit);
                r.Block(key, exit, row.Id + ": " + row.Detail);
                break;      // the first bad row is the actionable message
            }
            // The triangle limit blocks with exit 2 on its own, besides any report row.
            if (r.Tris > TriMax) r.Block("wmodel.chk.trisMax", 2, "triangles " + r.Tris + " > " + TriMax, r.Tris, TriMax);
            return r;
        }

        /// <summary>The rights gate's reason for a draft, or null.</summary>
        public string ShareBlockReason()
        {
            RightsBlock b = RightsGate.Check(new JObject { ["id"] = AssetId ?? "a0", ["rights"] = Rights });
            return b == null ? null : b.Reason;
        }

        private bool DonorMagazineKnown(GameIndex gi)
        {
            if (gi == null || Weapon == null) return true;
            WeaponInfo info = WeaponSpec.Info(gi, Weapon);
            // Without magazine info there is nothing to compare, so the magazine counts as known.
            if (info == null || !info.HasMag || info.Mag == null) return true;
            return Templates.MagazineKeys.Contains(info.Mag.Key);
        }

        /// <summary>Write the draft into the mod's asset, attach it to the weapon, and return
        /// the asset OBJECT. The caller owns the record's after-mutation rights gate, the
        /// persist, the undo record and the reload.</summary>
        public JObject Commit(GameIndex gi) { return Commit(gi, true); }

        /// <summary>`store` false leaves the mod's asset list alone — the caller (the weapon
        /// registration) stores everything in one write, so a per-asset save before it would
        /// flush the whole unsaved list of the person's other edits "for free".</summary>
        public JObject Commit(GameIndex gi, bool store)
        {
            // Commit needs a read file and all four picks.
            if (Scene == null || PickedFile == null) throw new ZmsException("E21", "no model file", null);
            if (!PicksComplete)
            {
                var ex = new ZmsException("E21", "wmodel.fit.picks", null);
                // The key is put in Args as well, since callers read Args[0] before the message.
                ex.Args = new[] { "wmodel.fit.picks" };
                throw ex;
            }
            // A new file replacing the model of an asset that is still in the project gets a fresh
            // id, so the old asset's files are not overwritten. Once the weapon points at the new
            // id, Prune removes the old asset.
            if (AssetId == null || (FileIsNew && Existing && Project.FindAsset(AssetId) != null)) AssetId = Project.ReserveAssetId();
            if (FileIsNew)
            {
                // After import the paths are relative to the mod and FileIsNew is false, so a
                // second Commit does not import again.
                ImportedFiles files = AssetFiles.ImportModel(Project, AssetId, PickedFile);
                Recipe.SourceFile = files.Main;
                Recipe.SourceSha256 = files.MainSha256;
                Recipe.SourceName = files.Name;
                Recipe.Extra.Clear();
                Recipe.Extra.AddRange(files.Extra);
                PickedFile = Project.AssetPath(files.Main);
                FileIsNew = false;
            }
            // File names follow the position in Recipe.Materials, not the material index.
            int i = 0;
            foreach (MaterialSlotChoice c in Recipe.Materials)
            {
                string sha;
                // Only rooted paths are imported; paths already in the mod stay, so repeating
                // Commit is harmless.
                if (c.BaseFile != null && Path.IsPathRooted(c.BaseFile)) c.BaseFile = AssetFiles.ImportImage(Project, AssetId, "base" + i.ToString(CultureInfo.InvariantCulture), c.BaseFile, out sha);
                if (c.NormalFile != null && Path.IsPathRooted(c.NormalFile)) c.NormalFile = AssetFiles.ImportImage(Project, AssetId, "nrm" + i.ToString(CultureInfo.InvariantCulture), c.NormalFile, out sha);
                if (c.OrmFile != null && Path.IsPathRooted(c.OrmFile)) c.OrmFile = AssetFiles.ImportImage(Project, AssetId, "orm" + i.ToString(CultureInfo.InvariantCulture), c.OrmFile, out sha);
                i++;
            }
            foreach (string key in new List<string>(Recipe.Icon.Override.Keys))
            {
                string p = Recipe.Icon.Override[key];
                // Icon images are imported under the layer name, by the same rooted-path rule.
                if (p != null && Path.IsPathRooted(p)) { string sha; Recipe.Icon.Override[key] = AssetFiles.ImportImage(Project, AssetId, "icon" + key, p, out sha); }
            }
            Recipe.AssetId = AssetId;
            Recipe.DonorWeaponSid = DonorItem == null ? Recipe.DonorWeaponSid : DonorItem.Key;
            JObject asset = Recipe.ToJson();
            if (DonorItem != null) asset.Obj("donor")["family"] = Templates == null ? null : Templates.Family;
            // Stamped once, on the first commit after the rights are answered.
            if (RightsRecord.Answered(Rights) && Rights.Str("answeredAt") == null) RightsRecord.Stamp(Rights);
            asset["rights"] = Rights;
            // With store false the caller writes the asset itself.
            if (store) Project.UpsertAsset(asset);
            if (Weapon != null)
            {
                // A weapon with a magazine but none of its own carries the model's magazine on it,
                // so it gets an own magazine of its current count; a weapon that already has its
                // own magazine keeps it untouched.
                if (WillOwnMagazine(gi) && WeaponSpec.MagMode(Weapon) != "own")
                {
                    WeaponInfo info = WeaponSpec.Info(gi, Weapon);
                    WeaponEdit.SetMagOwn(gi, Weapon, info.MagCount);
                    Log.Info("own model: the weapon " + Weapon.Sid + " gets an own magazine of " + info.MagCount + " for the model's magazine");
                }
                Weapon.SetModelAsset(AssetId);
            }
            // From here on a new file leads to a fresh asset id.
            Existing = true;
            Log.Info("own model " + AssetId + " added for " + (Weapon == null ? "-" : Weapon.Sid) + ": " + Recipe.SourceName
                + ", route " + Recipe.Route + ", rights " + RightsRecord.Origin(Rights));
            return asset;
        }

        /// <summary>"Remove" detaches the weapon from any model.</summary>
        public static void Drop(OwnRecord weapon)
        {
            string id = weapon.ModelAssetId;
            // The asset stays in the mod until Prune finds no weapon using it.
            weapon.SetModelAsset(null);
            if (id != null) Log.Info("own model " + id + " no longer used by " + weapon.Sid);
        }

        /// <summary>An asset nothing uses any more leaves the mod; its files stay in the mod
        /// folder, like a replaced texture's file. Returns the removed ids.</summary>
        public static List<string> Prune(Project p)
        {
            var used = new HashSet<string>(StringComparer.Ordinal);
            foreach (JObject r in p.Records)
            {
                string id = new OwnRecord(r).ModelAssetId;
                if (id != null) used.Add(id);
            }
            var gone = new List<string>();
            foreach (JObject a in p.Assets)
            {
                string id = a.Str("id");
                // Assets without an id are never removed.
                if (id != null && !used.Contains(id)) gone.Add(id);
            }
            // Removed after both loops, so p.Assets is not changed while it is being enumerated.
            foreach (string id in gone)
            {
                p.RemoveAsset(id);
                Log.Info("own model " + id + " is used by no weapon and left the mod; its files stay in the mod folder");
            }
            return gone;
        }
    }
}
