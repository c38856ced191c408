/*
 * Builds the model-specific part of a weapon's patch plan from a ModelCfg. Item, Magazine and
 * Setup write into dictionaries and lists the caller owns: per-path overrides for existing leaves,
 * whole nodes for missing or rebuilt fields, and "grow" markers for rewritten arrays. Setup must
 * run before ExtraRoots, because it sets pm.OwnMuz, which ExtraRoots reads to decide whether to
 * fork the muzzle item. ExtraRoots then creates the own mesh records through MeshRoot and adds
 * them to the plan's roots and the fork roots. The SID suffix helpers keep the two halves paired:
 * the references written by Item, Magazine and Setup use the same derived names as the records
 * ExtraRoots creates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using ZoneModStudio.Core.Assets;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Records;

namespace ZoneModStudio.Core.Import3d
{
    // Model-specific rewrites of a weapon's records: item look, magazine meshes,
    // setup parts and attachments, and the model's own mesh records.
    public static class WeaponModelPlan
    {
        /// <summary>
        /// The array fields of a weapon's setup record.
        /// </summary>
        public static readonly string[] SetupArrays = new[]
        {
            "WeaponStaticMeshParts", "CompatibleAttachments",
            "PreinstalledAttachmentsItemPrototypeSIDs", "WeaponReloadTimePerAttachment"
        };

        /// <summary>
        /// Used both in the new mesh record's file path and as its Group.
        /// </summary>
        public const string MeshGroup = "MeshPrototypes";

        /// <summary>
        /// Socket names a muzzle device can attach to.
        /// </summary>
        public static readonly string[] MuzzleSocketNames = { "SPSocket", "ScrewSocket" };

        public static readonly string[] ItemLook =
        {
            "MeshInWorldPrototypeSID", "MeshPrototypeSID", "Icon", "StatisticIconImagePath"
        };

        /// <summary>
        /// Each helper derives one own record's SID from the weapon's SID, for example "AK" gives
        /// "AK_MagFull"; the same helper is called where the reference is written and where the
        /// record is made, so changing one suffix changes both sides.
        /// </summary>
        public static string MuzSid(string sid) { return sid + "_Muz"; }
        public static string WorldSid(string sid) { return sid + "_World"; }
        public static string SkSid(string sid) { return sid + "_SK"; }
        public static string MagFullSid(string sid) { return sid + "_MagFull"; }
        public static string MagEmptySid(string sid) { return sid + "_MagEmpty"; }
        public static string MuzMeshSid(string sid) { return sid + "_MuzMesh"; }
        public static string Obj(string cls, string package) { return PackageSet.ObjectPath(cls, package); }

        /// <summary>
        /// L builds a leaf (Value, no Kids) and S a container; Leaf and SetLeaf below tell the two
        /// apart only by whether Kids is null.
        /// </summary>
        static PatchNode L(string name, string value) { return new PatchNode { Name = name, Value = value }; }
        static PatchNode S(string name, params PatchNode[] kids)
        {
            return new PatchNode { Name = name, Kids = new List<PatchNode>(kids) };
        }
        /// <summary>
        /// Returns the value of the first direct child leaf with that name; null when the node is
        /// null, has no children, or the child of that name is a container.
        /// </summary>
        static string Leaf(PatchNode n, string name)
        {
            PatchNode k = n == null || n.Kids == null
                ? null : n.Kids.Find(delegate(PatchNode x) { return x.Name == name && x.Kids == null; });
            return k == null ? null : k.Value;
        }
        /// <summary>
        /// Overwrites the first matching leaf, otherwise appends a new leaf at the end; n must
        /// already have a Kids list.
        /// </summary>
        static void SetLeaf(PatchNode n, string name, string value)
        {
            foreach (PatchNode k in n.Kids)
                if (k.Name == name && k.Kids == null) { k.Value = value; return; }
            n.Kids.Add(L(name, value));
        }

        /// <summary>
        /// A base weapon's own preinstalled muzzle device, or null. An item whose
        /// AttachType is Muzzle wins at once; otherwise the first device with a
        /// compat entry on a muzzle socket is taken.
        /// </summary>
        public static Record DonorMuzzle(GameIndex gi, WeaponInfo w)
        {
            // Fallback found through the compat list, used only when no preinstalled item declares
            // itself a muzzle.
            Record best = null;
            foreach (CfgNode pre in w.Preinstalled)
            {
                string sid = pre.Leaf("AttachSID");
                Record rec = WeaponKinds.Find(gi, w.Setup.Layer, "ItemPrototypes", sid);
                CfgNode t = WeaponKinds.Tree(gi, rec);
                if (t == null) continue;
                // An item whose AttachType is Muzzle returns at once, even when an earlier device
                // was already held as the fallback.
                if (WeaponKinds.Short(t.Leaf("AttachType")) == "Muzzle")
                    return rec;
                // Only the first preinstalled device with a compat entry for the same SID on
                // SPSocket or ScrewSocket is kept; the "?? """ makes an entry without a Socket
                // leaf fail the match.
                foreach (CfgNode c in w.Compat)
                    if (best == null && c.Leaf("AttachPrototypeSID") == sid
                        && Array.IndexOf(MuzzleSocketNames, c.Leaf("Socket") ?? "") >= 0)
                        best = rec;
            }
            return best;
        }

        /// <summary>
        /// Builds up to four look fields, each only when the model produced that piece, then files
        /// each one by how the donor item holds it.
        /// </summary>
        public static void Item(ModelCfg mc, string sid, CfgNode donor,
            Dictionary<string, string> iov, Dictionary<string, PatchNode> wholes)
        {
            List<KeyValuePair<string, string>> look = new List<KeyValuePair<string, string>>();
            if (mc.World != null)
                look.Add(new KeyValuePair<string, string>("MeshInWorldPrototypeSID", WorldSid(sid)));
            if (mc.RouteS && mc.HandMesh != null)
                look.Add(new KeyValuePair<string, string>("MeshPrototypeSID", SkSid(sid)));
            if (mc.Icon != null)
                look.Add(new KeyValuePair<string, string>("Icon", Obj("Texture2D", mc.Icon)));
            if (mc.Pda != null)
                look.Add(new KeyValuePair<string, string>("StatisticIconImagePath", Obj("Texture2D", mc.Pda)));
            foreach (KeyValuePair<string, string> kv in look)
            {
                // A donor leaf becomes an in-value override and a missing field is added as a
                // whole leaf; a field the donor holds as a container gets neither and stays as the
                // donor has it.
                CfgNode d = donor.Child(kv.Key);
                if (d != null && d.Kids == null) iov[kv.Key] = kv.Value;     // leaf: in-value
                else if (d == null) wholes[kv.Key] = L(kv.Key, kv.Value);    // missing: whole value
            }
        }

        /// <summary>
        /// Point the magazine MeshArray entries at the model's own meshes, by type:
        /// "::Empty" entries get the empty mesh, every other entry gets the full
        /// mesh. Entries without a MeshPrototypeSID stay as they are.
        /// </summary>
        public static void Magazine(ModelCfg mc, string sid, CfgNode magTree, Dictionary<string, string> ov, List<string> notes)
        {
            // Without both magazine meshes nothing is written and no note is added.
            if (!mc.HasMagazine)
                return;
            CfgNode arr = magTree.Find("Magazine", "MeshArray");
            if (arr == null || arr.Kids == null || arr.Kids.Count == 0)
            {
                notes.Add("wmodel.mag.noarray");
                return;
            }
            foreach (CfgNode a in arr.Kids)
            {
                string type = a.Leaf("MagazineMeshType") ?? "";
                // Leaf entries and entries without a MeshPrototypeSID are skipped and keep the
                // donor's mesh.
                if (a.Kids == null || a.Child("MeshPrototypeSID") == null) continue;
                // Keys are paths inside the magazine record; entry "[1]" with a type ending in
                // "::Empty" gets "Magazine/MeshArray/[1]/MeshPrototypeSID" set to the _MagEmpty
                // SID, while any other type, including a missing one, gets _MagFull.
                string rel = "Magazine/MeshArray/" + a.Name + "/MeshPrototypeSID";
                if (type.EndsWith("::Empty", StringComparison.Ordinal))
                    ov[rel] = MagEmptySid(sid);
                else
                    ov[rel] = MagFullSid(sid);
            }
            // A top-level MeshPrototypeSID on the magazine record is pointed at the full mesh as
            // well.
            if (magTree.Child("MeshPrototypeSID") != null)
                ov["MeshPrototypeSID"] = MagFullSid(sid);
        }

        /// <summary>
        /// Pass 1 of the plan. Moves the donor's preinstalled muzzle to the own
        /// muzzle SID, points compat icons at the model's icons and rebuilds
        /// WeaponStaticMeshParts. Returns whether the muzzle moved.
        /// </summary>
        public static bool Setup(ModelCfg mc, WeaponPlanned pm, CfgNode baseTree,
            List<PatchNode> compat, List<PatchNode> pre, string ownMag,
            Dictionary<string, PatchNode> wholes, Dictionary<string, string> grow,
            out bool compatChanged, out bool preChanged)
        {
            compatChanged = false;
            preChanged = false;
            bool muzMoved = false;
            // The muzzle moves only when the model built a muzzle mesh and the donor weapon has a
            // preinstalled muzzle; a built muzzle without a donor only leaves a note.
            if (mc.Muzzle != null && pm.DonorMuz != null)
            {
                int ix = pre.FindIndex(delegate(PatchNode x) { return Leaf(x, "AttachSID") == pm.DonorMuz; });
                // The donor muzzle is no longer in the preinstalled list passed in, so it is left
                // alone and the note records that.
                if (ix < 0)
                    pm.ModelNotes.Add("wmodel.muz.taken");
                else
                {
                    muzMoved = true;
                    pm.OwnMuz = MuzSid(pm.Sid);
                    // Only the first preinstalled entry naming the donor muzzle is redirected, but
                    // every compat entry naming it is rewritten below.
                    SetLeaf(pre[ix], "AttachSID", pm.OwnMuz);
                    preChanged = true;
                    foreach (PatchNode c in compat)
                        if (Leaf(c, "AttachPrototypeSID") == pm.DonorMuz)
                        {
                            SetLeaf(c, "AttachPrototypeSID", pm.OwnMuz);
                            // The muzzle icon replaces an existing WeaponSpecificIcon only; an
                            // entry without one does not gain it.
                            if (mc.IconMuz != null && Leaf(c, "WeaponSpecificIcon") != null)
                                SetLeaf(c, "WeaponSpecificIcon", Obj("Texture2D", mc.IconMuz));
                            compatChanged = true;
                        }
                }
            }
            else if (mc.Muzzle != null)
                pm.ModelNotes.Add("wmodel.muz.nodonor");
            // The magazine icon goes only to compat entries for the weapon's own magazine that
            // already carry an icon, and only when the model has both magazine meshes.
            if (ownMag != null && mc.IconMag != null && mc.HasMagazine)
                foreach (PatchNode c in compat)
                    if (Leaf(c, "AttachPrototypeSID") == ownMag && Leaf(c, "WeaponSpecificIcon") != null)
                    {
                        SetLeaf(c, "WeaponSpecificIcon", Obj("Texture2D", mc.IconMag));
                        compatChanged = true;
                    }
            // A null result from Parts leaves WeaponStaticMeshParts as the donor has it.
            List<PatchNode> kids = Parts(mc, baseTree, pm.ModelNotes);
            if (kids != null)
            {
                PatchNode n = new PatchNode { Name = "WeaponStaticMeshParts", Kids = new List<PatchNode>(), Braces = "bskipref" };
                for (int i = 0; i < kids.Count; i++)
                {
                    // Elements are renamed "[0]" to "[n-1]" in list order, so the rebuilt array is
                    // written whole and marked "grow" in the grow map.
                    kids[i].Name = "[" + i.ToString(CultureInfo.InvariantCulture) + "]";
                    n.Kids.Add(kids[i]);
                }
                wholes["WeaponStaticMeshParts"] = n;
                grow["WeaponStaticMeshParts"] = "grow";
            }
            return muzMoved;
        }

        /// <summary>
        /// Every copy in this class goes through WeaponWriter.Copy with a null second argument.
        /// </summary>
        static PatchNode Copy(CfgNode n) { return WeaponWriter.Copy(n, null); }

        /// <summary>Fill in without overwrite: our element wins every leaf we named.</summary>
        static void Cover(PatchNode ours, CfgNode donor)
        {
            if (donor == null || donor.Kids == null || ours.Kids == null) return;
            foreach (CfgNode c in donor.Kids)
            {
                PatchNode mine = ours.Kids.Find(delegate(PatchNode x) { return x.Name == c.Name; });
                if (mine == null) ours.Kids.Add(Copy(c));
                else if (mine.Kids != null && c.Kids != null) Cover(mine, c);
            }
        }

        /// <summary>
        /// Starts from a copy of the donor element so its other fields carry over; with no donor
        /// element, or a leaf one, a fresh "[x]" container is used, which Setup renames by
        /// position.
        /// </summary>
        static PatchNode OwnPart(ModelPart p, CfgNode donorEl)
        {
            PatchNode n = donorEl != null ? Copy(donorEl) : S("[x]");
            if (n.Kids == null) n = S("[x]");
            SetLeaf(n, "MeshPath", Obj("StaticMesh", p.Mesh));
            SetLeaf(n, "SocketName", p.Joint);
            PatchNode mats = n.Kids.Find(delegate(PatchNode x) { return x.Name == "Materials" && x.Kids != null; });
            if (mats == null) { mats = S("Materials"); n.Kids.Add(mats); }
            // A missing Materials[0] is inserted at the front, so the model's material always sits
            // in slot 0 while other donor material elements stay after it.
            PatchNode m0 = mats.Kids.Find(delegate(PatchNode x) { return x.Name == "[0]" && x.Kids != null; });
            if (m0 == null) { m0 = S("[0]"); mats.Kids.Insert(0, m0); }
            SetLeaf(m0, "MaterialPath", Obj("MaterialInstanceConstant", p.Material));
            SetLeaf(m0, "MaterialSlot", "0");
            return n;
        }

        /// <summary>
        /// True when the setup has a static part on jnt_bullet or jnt_bullet_shell, the two sockets
        /// Parts draws filler rows from.
        /// </summary>
        public static bool HasFiller(CfgNode setup)
        {
            return WeaponKinds.Kids(setup, "WeaponStaticMeshParts")
                .Exists(delegate(CfgNode x) { return x.Leaf("SocketName") == "jnt_bullet" || x.Leaf("SocketName") == "jnt_bullet_shell"; });
        }

        /// <summary>
        /// The donor's bullet rows fill the elements the model does not make, topped
        /// up with that element's own fields. Returns null when neither the donor
        /// nor the model has any parts.
        /// </summary>
        public static List<PatchNode> Parts(ModelCfg mc, CfgNode baseTree, List<string> notes)
        {
            // Walks the donor's elements in order, so the rebuilt array keeps the donor's
            // positions for every element it replaces.
            List<CfgNode> parts = WeaponKinds.Kids(baseTree, "WeaponStaticMeshParts");
            if (parts.Count == 0 && mc.Parts.Count == 0)
                return null;
            // The first element on each bullet socket becomes that socket's filler row.
            CfgNode bA = parts.Find(delegate(CfgNode x) { return x.Leaf("SocketName") == "jnt_bullet"; });
            CfgNode bB = parts.Find(delegate(CfgNode x) { return x.Leaf("SocketName") == "jnt_bullet_shell"; });
            List<PatchNode> kids = new List<PatchNode>();
            HashSet<ModelPart> placed = new HashSet<ModelPart>();
            for (int i = 0; i < parts.Count; i++)
            {
                CfgNode el = parts[i];
                string sock = el.Leaf("SocketName");
                if (sock == "jnt_bullet" || sock == "jnt_bullet_shell")
                {
                    kids.Add(Copy(el)); // empty sockets: pass through untouched
                    continue;
                }
                // A bone-skinned model places no static parts; otherwise each model
                // part takes the first element on its joint.
                ModelPart mp = mc.RouteS ? null
                    : mc.Parts.Find(delegate(ModelPart x) { return x.Joint == sock && !placed.Contains(x); });
                if (mp != null)
                {
                    placed.Add(mp);
                    kids.Add(OwnPart(mp, el));
                    continue;
                }
                // With both filler rows, the element's index alternates them: index 0 takes the
                // jnt_bullet row and index 1 the jnt_bullet_shell row, counting bullet rows in the
                // index; with only one, that one is used.
                CfgNode filler = bA != null && bB != null ? (i % 2 == 0 ? bA : bB) : (bA ?? bB);
                if (filler == null)
                {
                    kids.Add(Copy(el));
                    // Without any filler row the donor element is kept unchanged, and the note
                    // names its socket.
                    notes.Add("wmodel.parts.keptvanilla:" + sock);
                    continue;
                }
                // The filler's copy keeps every leaf it names, its SocketName included, and gains
                // the donor element's other fields through Cover.
                PatchNode r = Copy(filler);
                Cover(r, el);
                kids.Add(r);
            }
            // Model parts whose joint matched no donor element are appended at the end, built
            // without a donor element.
            if (!mc.RouteS)
                foreach (ModelPart p in mc.Parts)
                    if (!placed.Contains(p))
                    {
                        kids.Add(OwnPart(p, null));
                        placed.Add(p);
                    }
            return kids;
        }

        /// <summary>
        /// One own mesh record in the donor mesh's pack: a fresh node holding only
        /// the fields set here, with the donor's additional mesh count and its
        /// further material elements carried over.
        /// </summary>
        public static OwnPlannedRoot MeshRoot(RecordPlan plan, OwnRecord rec, ModelCfg mc,
            string newSid, string donorMeshSid, string cls, string package, string material,
            bool materialPath, IList<string> additional, string label)
        {
            // The donor mesh record is required; with no mesh index or no record for the SID,
            // ZmsException E58 is raised with the SID, or "?" when it is null.
            CfgNode canon = mc.Meshes == null ? null : mc.Meshes.Get(donorMeshSid);
            if (canon == null)
                throw new ZmsException("E58", "MeshPrototypes " + donorMeshSid
                    , null) { Args = new[] { "MeshPrototypes " + (donorMeshSid ?? "?") } };
            // The new record lives in the donor mesh's pack, falling back to "BaseGame" when the
            // index gives none; its file path is derived from the pack, MeshGroup and the plan's
            // mod key.
            string pack = mc.Meshes.PackOf(donorMeshSid) ?? "BaseGame";
            string file = NewRecords.NewFilePath(pack, MeshGroup, plan.ModKey);
            OwnPlannedRoot root = new OwnPlannedRoot
            {
                RecordId = rec.Id, Role = "mesh", File = file, Pack = pack, Group = MeshGroup, Root = newSid,
                RefKey = donorMeshSid, RefUrl = NewRecords.RefUrl(file, pack, MeshGroup),
                DonorPack = pack, Donor = canon, Base = canon
            };
            // The node starts empty and carries only SID, ID "0", MeshPath and, for the skeletal
            // hand mesh, a top-level MaterialPath.
            PatchNode n = new PatchNode { Name = newSid, Kids = new List<PatchNode>(), Braces = NewRecords.Braces(root.RefUrl, root.RefKey) };
            n.Kids.Add(L("SID", newSid));
            n.Kids.Add(L("ID", "0"));
            n.Kids.Add(L("MeshPath", Obj(cls, package)));
            if (materialPath)
                n.Kids.Add(L("MaterialPath", Obj("MaterialInstanceConstant", material)));
            // additional meshes keep at least the donor's count, padded with the
            // main package
            CfgNode addDonor = canon.Child("AdditionalMeshes");
            int addCount = addDonor == null || addDonor.Kids == null ? 0 : addDonor.Kids.Count;
            // Padding example: one additional package against a donor with three AdditionalMeshes
            // gives [extra, package, package] as entries [0] to [2]; a longer list than the
            // donor's is kept whole, and the section is added when either count is nonzero.
            if ((additional != null && additional.Count > 0) || addCount > 0)
            {
                PatchNode add = new PatchNode { Name = "AdditionalMeshes", Kids = new List<PatchNode>(), Braces = "bskipref" };
                List<string> p = new List<string>(additional ?? new List<string>());
                while (p.Count < addCount) p.Add(package);
                for (int i = 0; i < p.Count; i++)
                    add.Kids.Add(S("[" + i.ToString(CultureInfo.InvariantCulture) + "]",
                        L("MeshPath", Obj(cls, p[i]))));
                n.Kids.Add(add);
                root.RewrittenArrays.Add("AdditionalMeshes");
                root.Grown["AdditionalMeshes"] = "grow";
            }
            // slot 0 takes our material; the donor's other material elements are copied
            PatchNode matsNode = S("Materials");
            // Materials[0] holds the model's material; the donor's material elements other than
            // "[0]" follow as copies in donor order.
            matsNode.Kids.Add(S("[0]", L("MaterialSlot", "0"), L("MaterialPath", Obj("MaterialInstanceConstant", material))));
            CfgNode donorMats = canon.Child("Materials");
            if (donorMats != null && donorMats.Kids != null)
                foreach (CfgNode c in donorMats.Kids)
                    if (c.Name != "[0]") matsNode.Kids.Add(Copy(c));
            n.Kids.Add(matsNode);
            root.Node = n;
            // the record's expected values: the node flattened, containers left out
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.Ordinal);
            // Flattening fills a path-to-value map; keys ending in "/" are containers and are left
            // out of the expected values.
            PatchSimulator.Flat(PatchSimulator.Strip(n), "", map);
            foreach (KeyValuePair<string, string> kv in map)
                if (!kv.Key.EndsWith("/", StringComparison.Ordinal))
                    root.Expected[kv.Key] = kv.Value;
            return root;
        }

        /// <summary>
        /// Forks the own muzzle item and adds the own mesh records - muzzle, world,
        /// hand and magazine meshes - to the plan and the fork roots.
        /// </summary>
        public static void ExtraRoots(RecordPlan plan, Project p, GameIndex gi, OwnRecord rec,
            WeaponInfo w, WeaponPlanned pm, ModelCfg mc, List<OwnPlannedRoot> forkRoots, string label)
        {
            string sid = rec.Sid;
            List<OwnPlannedRoot> fromOwner = new List<OwnPlannedRoot>();
            // pm.OwnMuz is set only by Setup when it moved the muzzle, so the muzzle item is
            // forked only then.
            if (pm.OwnMuz != null)
            {
                Record donor = pm.DonorMuzRec;
                CfgNode t = WeaponKinds.Tree(gi, donor);
                Dictionary<string, string> ov = new Dictionary<string, string>(StringComparer.Ordinal);
                Dictionary<string, PatchNode> wh = new Dictionary<string, PatchNode>(StringComparer.Ordinal);
                // MeshPrototypeSID is overridden where the donor has one and added
                // whole where the donor's muzzle record has none.
                if (t.Child("MeshPrototypeSID") != null) ov["MeshPrototypeSID"] = MuzMeshSid(sid);
                else wh["MeshPrototypeSID"] = L("MeshPrototypeSID", MuzMeshSid(sid));
                pm.Muz = WeaponWriter.Fork(p, gi, rec, "muz", pm.OwnMuz, donor, t, ov, wh,
                    new Dictionary<string, string>(StringComparer.Ordinal), false, label);
                fromOwner.Add(pm.Muz);
                // The donor muzzle record is registered as a weapon base of the plan.
                plan.WeaponBases.Add(donor.Ref);
                // The muzzle mesh record is copied from the mesh record the donor muzzle item
                // points at.
                pm.Meshes.Add(MeshRoot(plan, rec, mc, MuzMeshSid(sid), t.Leaf("MeshPrototypeSID"),
                    "StaticMesh", mc.Muzzle, mc.MuzMaterial, false, null, label));
            }
            // The world mesh record takes WorldExtra as its AdditionalMeshes, padded to the
            // donor's count by MeshRoot.
            if (mc.World != null)
                pm.Meshes.Add(MeshRoot(plan, rec, mc, WorldSid(sid), w.ItemTree.Leaf("MeshInWorldPrototypeSID"),
                    "StaticMesh", mc.World, mc.WorldMaterial, false, mc.WorldExtra, label));
            // Only the skeletal hand mesh record gets a top-level MaterialPath, through the true
            // flag.
            if (mc.RouteS && mc.HandMesh != null)
                pm.Meshes.Add(MeshRoot(plan, rec, mc, SkSid(sid), w.ItemTree.Leaf("MeshPrototypeSID"),
                    "SkeletalMesh", mc.HandMesh, mc.HandMaterial, true, null, label));
            // Magazine mesh records are made only when a magazine fork exists and the model has
            // both magazine meshes.
            if (pm.Mag != null && mc.HasMagazine)
            {
                CfgNode arr = w.MagTree.Find("Magazine", "MeshArray");
                string fullSid = null, emptySid = null;
                // Donor SIDs come from the first "::Empty" entry and the first other entry; with
                // no full entry the magazine record's own MeshPrototypeSID is used, and with no
                // empty entry the full one, so a MeshArray holding a single full entry "M1" makes
                // both own records copy "M1".
                if (arr != null && arr.Kids != null)
                    foreach (CfgNode a in arr.Kids)
                    {
                        string type = a.Leaf("MagazineMeshType") ?? "";
                        if (type.EndsWith("::Empty", StringComparison.Ordinal)) emptySid = emptySid ?? a.Leaf("MeshPrototypeSID");
                        else fullSid = fullSid ?? a.Leaf("MeshPrototypeSID");
                    }
                fullSid = fullSid ?? w.MagTree.Leaf("MeshPrototypeSID");
                emptySid = emptySid ?? fullSid;
                // Both magazine records use the same magazine material.
                pm.Meshes.Add(MeshRoot(plan, rec, mc, MagFullSid(sid), fullSid,
                    "StaticMesh", mc.MagFull, mc.MagMaterial, false, null, label));
                pm.Meshes.Add(MeshRoot(plan, rec, mc, MagEmptySid(sid), emptySid,
                    "StaticMesh", mc.MagEmpty, mc.MagMaterial, false, null, label));
            }
            // mesh roots walk with the weapon's forks
            fromOwner.AddRange(pm.Meshes);
            // The muzzle fork comes first, then every mesh record, each added to both the plan's
            // roots and the fork roots in that order.
            foreach (OwnPlannedRoot r in fromOwner)
            {
                plan.Roots.Add(r);
                forkRoots.Add(r);
            }
        }
    }
}
