using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Import3d;
using ZoneModStudio.Core.Index;

namespace ZoneModStudio.Core.Records
{
    /// <summary>
    /// Checks a record plan's weapon model pass (rules 19 to 22) and adds one problem line per
    /// finding.
    /// </summary>
    public static class ModelCheck
    {
        /// <summary>Rule 19: the base's array merged by index with the patch's — the runtime's
        /// merge; NOT a general runtime simulator. It models the index-merged case only:
        /// children with the same name replace the base's, new ones are appended.</summary>
        public static CfgNode IndexMerge(CfgNode parent, CfgNode child)
        {
            // A leaf or missing node on either side gives the child as it stands.
            if (parent == null || parent.Kids == null || child == null || child.Kids == null) return child;
            // The parent's nodes are never changed: a merged slot gets a new node, and untouched
            // base entries are shared.
            var o = new CfgNode { Name = child.Name, Kids = new List<CfgNode>() };
            foreach (var k in parent.Kids) o.Kids.Add(k);
            foreach (var n in child.Kids)
            {
                // Base [0],[1],[2] merged with patch [1],[3] gives [0], the merged [1], [2], [3].
                int at = o.ChildIndex(n.Name);
                if (at >= 0) o.Kids[at] = IndexMerge(o.Kids[at], n);
                else o.Kids.Add(n);
            }
            return o;
        }

        public static Dictionary<string, string> Flat(CfgNode n)
        {
            // Keys are compared ordinally, so case differences count.
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            if (n != null) PatchSimulator.Flat(n, "", d);
            return d;
        }

        public static bool SameFlat(Dictionary<string, string> a, Dictionary<string, string> b)
        {
            // A null value and an empty one count as equal.
            if (a.Count != b.Count) return false;
            foreach (var kv in a)
                if (!b.TryGetValue(kv.Key, out string v) || (v ?? "") != (kv.Value ?? "")) return false;
            return true;
        }

        static bool Skip(PatchNode n)
        {
            if (n == null) return false;
            // The marker must match "bskipref" exactly. Null Braces means no marker.
            foreach (var m in (n.Braces ?? "").Split(';')) if (m == "bskipref") return true;
            return false;
        }

        /// <summary>One of the Setup arrays, checked against the base's: a bskipref array must
        /// not be shorter than the base's, and merging the base by index must read exactly
        /// like the own array.</summary>
        public static void Readings(OwnPlannedRoot r, string name, List<string> problems)
        {
            // Only the first child of that name that has children is checked. A missing array
            // gives no problem.
            var kid = r.Node.Kids.Find(x => x.Name == name && x.Kids != null);
            if (kid == null) return;
            var own = PatchSimulator.Strip(kid);
            var baseArr = r.Base == null ? null : r.Base.Child(name);
            // No base array, or a leaf in its place, counts as length 0.
            int bn = baseArr == null || baseArr.Kids == null ? 0 : baseArr.Kids.Count;
            // An own array of 2 entries over a base of 3 reads "(2 < 3)".
            if (Skip(kid) && own.Kids.Count < bn)
                problems.Add("rule 19: " + r.Root + "/" + name
                             + " is shorter than the base's array (" + own.Kids.Count + " < " + bn + ")");
            // Only bskipref arrays get the merge check. Both sides are wrapped under the same name
            // so their flat keys line up.
            if (Skip(kid))
            {
                var a = Flat(new CfgNode { Name = name, Kids = new List<CfgNode> { own } });
                // With no base array IndexMerge returns own, so the two always read the same.
                var b = Flat(new CfgNode { Name = name, Kids = new List<CfgNode> { IndexMerge(baseArr, own) } });
                if (!SameFlat(a, b))
                    problems.Add("rule 19: " + r.Root + "/" + name + " reads differently when merged by index");
            }
        }

        /// <summary>The array as the record LOOKS after the apply: the own node if it is there,
        /// else the base's copy (unchanged); Strip resolves the install's ds-* children.</summary>
        static List<CfgNode> Effective(OwnPlannedRoot r, CfgNode basis, string name)
        {
            if (r != null)
            {
                var kid = r.Node.Kids.Find(x => x.Name == name && x.Kids != null);
                // An own node of that name that is a leaf does not count; the base's copy is used
                // instead.
                if (kid != null) return PatchSimulator.Strip(kid).Kids;
            }
            return WeaponKinds.Kids(basis, name);
        }

        /// <summary>Whether an attachment entry is a copy of one of the donor's entries: its
        /// flattened children equal those of any donor entry, whatever the index.</summary>
        static bool SameAsDonor(CfgNode e, List<CfgNode> donor)
        {
            // Both entries are wrapped under the same "x"/"e" names, so the flat keys differ only
            // by content and the index never matters.
            var m = Flat(new CfgNode { Name = "x", Kids = new List<CfgNode> { new CfgNode { Name = "e", Kids = e.Kids } } });
            foreach (var d in donor)
            {
                // Leaf entries of the donor cannot match and are skipped.
                if (d.Kids == null) continue;
                if (SameFlat(m, Flat(new CfgNode { Name = "x", Kids = new List<CfgNode> { new CfgNode { Name = "e", Kids = d.Kids } } }))) return true;
            }
            return false;
        }

        public static void Verify(RecordPlan plan, GameIndex gi, List<string> problems)
        {
            // rule 19: the model pass is verified the same way, on the data as it will LOOK
            // (the own listing, then the base's)
            foreach (var p in plan.ModelsPending)
                problems.Add("rule 19: the model of " + p + " was not built");
            foreach (var w in plan.Weapons)
            {
                // Only weapon-class records with a model are checked.
                if (w.Class != "weapon" || w.Model == null) continue;
                var m = w.Model;
                // Without an own setup no further check runs for this weapon.
                if (w.Setup == null) { problems.Add("rule 19: " + w.Sid + " has a model but no own setup"); continue; }
                foreach (string name in WeaponModelPlan.SetupArrays) Readings(w.Setup, name, problems);
                foreach (var r in w.Meshes)
                {
                    Readings(r, "AdditionalMeshes", problems);
                    var ms = r.Node.Kids.Find(x => x.Name == "Materials" && x.Kids != null);
                    // Only the first material slot, "[0]", is checked.
                    var drop = ms == null ? null : ms.Kids.Find(x => x.Name == "[0]");
                    var mp = drop == null || drop.Kids == null ? null : drop.Kids.Find(x => x.Name == "MaterialPath");
                    // the installed mesh must read our material, not the base's
                    if (mp == null || mp.Value == null || mp.Value.IndexOf("/_ZMS/", StringComparison.Ordinal) < 0)
                        problems.Add("rule 19: the mesh record " + r.Root + " has no own Materials[0]");
                    // ID is compared as text, so only exactly "0" passes.
                    var idn = r.Node.Kids.Find(x => x.Name == "ID" && x.Kids == null);
                    if (idn == null || idn.Value != "0")
                        problems.Add("rule 19: the mesh record " + r.Root + " must have ID = 0");
                }
                CfgNode baseSetup = w.Setup.Base;
                var parts = Effective(w.Setup, baseSetup, "WeaponStaticMeshParts");
                var atts = Effective(w.Setup, baseSetup, "CompatibleAttachments");
                var pres = Effective(w.Setup, baseSetup, "PreinstalledAttachmentsItemPrototypeSIDs");
                // rule 20: every part and attachment socket is checked against the model's
                // bones and sockets
                if (m.Bones.Count > 0)
                {
                    // Rule 20 runs only when the model lists bones. A part with no SocketName is
                    // reported as "(none)".
                    foreach (var p in parts)
                    {
                        string s = p.Leaf("SocketName");
                        if (s == null || !m.Bones.Contains(s))
                            problems.Add("rule 20: " + w.Sid + " puts a part on " + (s ?? "(none)") + ", which is not a bone of the base");
                    }
                    // A copy is judged against the base setup's own list, not the effective one.
                    // An attachment with no Socket leaf is never reported.
                    var skips = WeaponKinds.Kids(baseSetup, "CompatibleAttachments");
                    foreach (var a in atts)
                    {
                        // an attachment on a socket that is neither a bone nor a socket of the base
                        // is reported, except when the entry is a copy of one of the base's own
                        if (a.Leaf("Socket") is string s && !m.Bones.Contains(s) && !m.SocketNames.Contains(s) && !SameAsDonor(a, skips))
                            problems.Add("rule 20: " + w.Sid + " fits " + a.Leaf("AttachPrototypeSID")
                                         + " on " + s + ", which is neither a bone nor a socket of the base");
                    }
                }
                // Per-part route: each model part must appear with its mesh, joint and first
                // material. Only the first entry with that mesh path is compared.
                if (!m.RouteS)
                {
                    foreach (var p in m.Parts)
                    {
                        string want = WeaponModelPlan.Obj("StaticMesh", p.Mesh);
                        var h = parts.Find(x => x.Leaf("MeshPath") == want);
                        var mat = h == null ? null : h.Find(new[] { "Materials", "[0]" });
                        if (h == null || h.Leaf("SocketName") != p.Joint
                            || mat == null || mat.Leaf("MaterialPath") != WeaponModelPlan.Obj("MaterialInstanceConstant", p.Material))
                            problems.Add("rule 19: " + w.Sid + " misses the own part " + p.Mesh + " with its material");
                    }
                }
                else
                {
                    // one mesh: every part but the bullets must draw an own mesh
                    foreach (var p in parts)
                    {
                        // A part with no socket counts as "", which is not a bullet socket, so it
                        // too must draw an own mesh.
                        string sock = p.Leaf("SocketName") ?? "";
                        if (!sock.StartsWith("jnt_bullet", StringComparison.Ordinal)
                            && (p.Leaf("MeshPath") ?? "").IndexOf("/_ZMS/", StringComparison.Ordinal) < 0)
                            problems.Add("rule 19: " + w.Sid + " (one mesh) still draws the base part on " + sock);
                    }
                }
                // rule 21: the pre-installed magazine must be one the model has a reload animation for
                if (m.MagazineKeys.Count > 0 && w.Info != null && w.Info.HasMag)
                {
                    // A magazine index outside the pre-installed list skips rule 21 for this
                    // weapon.
                    var mi = w.Info.MagIndex;
                    if (mi >= 0 && mi < pres.Count)
                    {
                        var mr = pres[mi].Leaf("AttachSID");
                        // The own magazine is looked up by its RefKey. Any other SID is looked up
                        // as it stands.
                        string mg = mr != null && mr == w.OwnMag && w.Mag != null ? w.Mag.RefKey : mr;
                        if (mg == null || !m.MagazineKeys.Contains(mg))
                            problems.Add("rule 21: " + w.Sid + " builds in the magazine " + (mr ?? "(none)")
                                         + ", which has no reload animation on this base");
                    }
                }
                // the rule: the Setup rewrites only the arrays in SetupArraysAllowed
                foreach (var k in w.Setup.Node.Kids)
                    if (k.Kids != null && Skip(k) && Array.IndexOf(SetupArraysAllowed, k.Name) < 0)
                        problems.Add("rule 22: " + w.Setup.Root + " rewrites " + k.Name);
                // rule 22: the Item writes exactly the expected look fields, and the muzzle stays
                // the base's with the own mesh.
                var expect = new Dictionary<string, string>(StringComparer.Ordinal);
                if (m.World != null) expect["MeshInWorldPrototypeSID"] = WeaponModelPlan.WorldSid(w.Sid);
                // The hand mesh is expected only on the one-mesh route.
                if (m.RouteS && m.HandMesh != null) expect["MeshPrototypeSID"] = WeaponModelPlan.SkSid(w.Sid);
                if (m.Icon != null) expect["Icon"] = WeaponModelPlan.Obj("Texture2D", m.Icon);
                if (m.Pda != null) expect["StatisticIconImagePath"] = WeaponModelPlan.Obj("Texture2D", m.Pda);
                // A look field with no entry in expect must not be written: want stays null and
                // only a missing or null leaf matches.
                foreach (var name in WeaponModelPlan.ItemLook)
                {
                    var leaf = w.Item.Node.Kids.Find(x => x.Name == name && x.Kids == null);
                    expect.TryGetValue(name, out string want);
                    if ((leaf == null ? null : leaf.Value) != want)
                        problems.Add("rule 22: " + w.Sid + " writes " + name + " = "
                                     + (leaf == null ? "(base)" : leaf.Value) + " instead of " + (want ?? "(base)"));
                }
                if (w.Muz != null)
                {
                    var mn = w.Muz.Node.Kids.Find(x => x.Name == "MeshPrototypeSID" && x.Kids == null);
                    // The muzzle must both name the own mesh and keep the donor's RefKey.
                    if (mn == null || mn.Value != WeaponModelPlan.MuzMeshSid(w.Sid) || w.Muz.RefKey != w.DonorMuz)
                        problems.Add("rule 22: " + w.Muz.Root + " is not the base muzzle with the own mesh");
                }
            }
        }

        /// <summary>
        /// The only arrays a bskipref Setup child may rewrite; any other is reported under rule 22.
        /// </summary>
        public static readonly string[] SetupArraysAllowed =
        {
            "WeaponStaticMeshParts", "CompatibleAttachments", "PreinstalledAttachmentsItemPrototypeSIDs",
            "WeaponReloadTimePerAttachment", "AmmoTypeProjectiles", "UpgradePrototypeSIDs"
        };
    }
}
