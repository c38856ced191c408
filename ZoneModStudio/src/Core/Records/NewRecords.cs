/*
 * Turns a project's authored copies of base records into planned mod files without touching the
 * disk. Plan walks each clone record through PlanClone, which checks the donor, collects the
 * author's values and the project's edits, forks the effects and explosion it changes, and builds
 * each root with BuildRoot and Whole. The roots, their per-file text and the name and description
 * texts all gather in one shared RecordPlan. Other planners then add to that same plan, and Plan
 * finally builds the JSON sidecar of texts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Import3d;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Text;
using ZoneModStudio.Core.World;

namespace ZoneModStudio.Core.Records
{
    /// <summary>Plans the files that carry an author's own records: copies of base records, their effect and explosion forks,
    /// and the sidecar of their texts. Nothing here writes to the disk.</summary>
    public static class NewRecords
    {
        /// <summary>The folder in the mod that holds the new records' own texts and their sidecar.</summary>
        public const string TextsDir = "Stalker2/ZmsTexts";

        /// <summary>The GameLite folder every mod file sits in.</summary>
        public const string GameLite = "Stalker2/Content/GameLite/";

        /// <summary>The file that holds a mod's new records of one pack and group.</summary>
        public static string NewFilePath(string pack, string group, string modKey)
        {
            // The new file sits in a folder named after the group, under the pack root. For
            // example, modKey "abc" and group "G" give PackRoot(pack) + "/G/ZMS_abc_new.cfg".
            return Packs.PackRoot(pack) + "/" + group + "/ZMS_" + modKey + "_new.cfg";
        }

        /// <summary>The file that holds a mod's additions to one pack and group.</summary>
        public static string AddFilePath(string pack, string group, string modKey)
        {
            // This path shares the folder of NewFilePath and differs only in its "_add" suffix, so
            // one mod's two files for the same group never collide.
            return Packs.PackRoot(pack) + "/" + group + "/ZMS_" + modKey + "_add.cfg";
        }

        /// <summary>The sidecar of a mod's texts, in <see cref="TextsDir"/>.</summary>
        public static string SidecarPath(string modKey)
        {
            return TextsDir + "/ZMS_" + modKey + ".json";
        }

        /// <summary>A record root's <c>refurl</c> aims at the <c>.cfg</c> its own file stands in for, relative to the folder the file sits in.</summary>
        public static string RefUrl(string filePath, string targetPack, string group)
        {
            // The target is the group's own .cfg beside the group folder. If the directory is
            // "P/G" and the target is "P/G.cfg", two segments are shared, one "../" climbs out of
            // G, and the result is "../G.cfg".
            string target = Packs.PackRoot(targetPack) + "/" + group + ".cfg";
            string dir = Resolver.DirName(filePath);
            string[] d = dir.Split(new char[] { '/' });
            string[] t = target.Split(new char[] { '/' });
            int common = 0;
            while (common < d.Length && common < t.Length - 1 && d[common] == t[common]) common++;
            StringBuilder b = new StringBuilder();
            for (int i = common; i < d.Length; i++) b.Append("../");
            for (int i = common; i < t.Length; i++)
            {
                b.Append(t[i]);
                if (i < t.Length - 1) b.Append('/');
            }
            return b.ToString();
        }

        /// <summary>The path a record root's <c>refurl</c> aims at, relative to the file the root sits in. Pack and group are
        /// read only when the path is a <c>.cfg</c>.</summary>
        public static string ResolveRefUrl(string filePath, string refurl, out string pack, out string group)
        {
            pack = null;
            group = null;
            string dir = Resolver.DirName(filePath);
            // The refurl is joined onto the root file's folder and normalised, which reverses
            // RefUrl. For example, "../G.cfg" from "P/G/x.cfg" resolves to "P/G.cfg".
            string target = Resolver.NormPath(Resolver.Join(dir, refurl));
            if (!target.EndsWith(".cfg", StringComparison.Ordinal)) return target;
            string g;
            // The path is split without its four-character ".cfg" ending. Group is set only when
            // Packs.TrySplit succeeds and stays null otherwise.
            if (Packs.TrySplit(target.Substring(0, target.Length - 4), out pack, out g))
            {
                group = g;
            }
            return target;
        }

        /// <summary>The <c>{...}</c> a record root carries into a mod file.</summary>
        public static string Braces(string refurl, string refkey)
        {
            // BraceValue reads this same "key=value;key=value" form back.
            return "refurl=" + refurl + ";refkey=" + refkey;
        }

        /// <summary>One brace value, null when the braces do not name the key.</summary>
        public static string BraceValue(string braces, string key)
        {
            // A null brace text is treated as empty, so the method returns null.
            string[] parts = (braces ?? "").Split(new char[] { ';' });
            foreach (string part in parts)
            {
                string p = part.Trim();
                // The match needs the exact key followed by "=", so "refkey" never matches a part
                // such as "refkeyX=...". The first matching part wins.
                if (p.StartsWith(key + "=", StringComparison.Ordinal)) return p.Substring(key.Length + 1);
            }
            return null;
        }

        /// <summary>A new file's text: its records, one <c>struct</c> block each.</summary>
        public static string Emit(IList<PatchNode> roots)
        {
            var lines = new List<string>();
            foreach (PatchNode root in roots) EmitNode(lines, root, 0);
            // The lines are joined with "\n" and one newline is added at the end. An empty list of
            // roots gives just "\n".
            return string.Join("\n", lines.ToArray()) + "\n";
        }

        /// <summary>
        /// Writes one node and, recursively, its children, each level indented one step deeper by
        /// PatchText.Pad.
        /// </summary>
        private static void EmitNode(List<string> lines, PatchNode n, int depth)
        {
            string pad = PatchText.Pad(depth);
            if (n.Kids == null)
            {
                // A leaf with a null or empty value is written as "Name =" with nothing after the
                // sign.
                lines.Add(string.IsNullOrEmpty(n.Value) ? pad + n.Name + " =" : pad + n.Name + " = " + n.Value);
                return;
            }
            // The braces are appended only when present, so a group that carries no braces opens
            // with a bare "struct.begin".
            lines.Add(pad + n.Name + " : struct.begin" + (string.IsNullOrEmpty(n.Braces) ? "" : " {" + n.Braces + "}"));
            foreach (PatchNode kid in n.Kids) EmitNode(lines, kid, depth + 1);
            lines.Add(pad + "struct.end");
        }

        /// <summary>An own record's <c>.cfg</c> block is an array when its only children are indexed (<c>[0]</c>, <c>[1]</c>).</summary>
        public static bool IsArray(CfgNode n)
        {
            // A block that is null or has no children is never counted as an array.
            if (n == null || n.Kids == null || n.Kids.Count == 0) return false;
            foreach (CfgNode kid in n.Kids) if (!GameIndex.IsIndexKey(kid.Name)) return false;
            return true;
        }

        /// <summary>The project's edits of one record, with the base game's edits of it where the base layer has the record too.</summary>
        public static List<EditEntry> OwnEditsOn(Project p, GameIndex gi, string pack, string group, string root)
        {
            var own = new List<EditEntry>();
            string bin = group + ".cfg.bin";
            // Base-game edits apply only when the record lives in a pack other than BaseGame and
            // the index's "base" layer also holds the same group and root.
            bool layered = pack != "BaseGame" && gi != null && gi.Get("base", group, root) != null;
            foreach (EditEntry e in p.Edits)
            {
                // Edits are matched by binary name, which is the group plus ".cfg.bin", and by
                // root key. The path is not used to filter here.
                if (e.Bin != bin || e.Root != root) continue;
                if (e.Pack == pack || (layered && e.Pack == "BaseGame")) own.Add(e);
            }
            return own;
        }

        /// <summary>The donor tree, carrying its edits.</summary>
        public static CfgNode Patched(CfgNode donor, IList<EditEntry> own)
        {
            CfgNode t = donor.Clone();
            foreach (EditEntry e in own)
            {
                // An edit whose path is missing or names a group is skipped without error. Only
                // leaves take the rendered value, and a later edit on the same leaf overwrites an
                // earlier one.
                CfgNode leaf = t.Find(e.Path);
                if (leaf != null && leaf.Kids == null) leaf.Value = ValueLexer.Render(e.Kind, e.NumericValue());
            }
            return t;
        }

        /// <summary>A self-check reject: E21.</summary>
        internal static ZmsException Fail(string rule, string what)
        {
            return new ZmsException("E21", "self-check " + rule + ": " + what, null);
        }

        /// <summary>
        /// Plans with no world environment and no models.
        /// </summary>
        public static RecordPlan Plan(Project p, GameIndex gi)
        {
            return Plan(p, gi, null);
        }

        /// <summary>
        /// Plans with a world environment and no models.
        /// </summary>
        public static RecordPlan Plan(Project p, GameIndex gi, WorldEnv env)
        {
            return Plan(p, gi, env, null);
        }

        /// <summary>
        /// Callers read the resulting plan's file texts, sidecar and needed packs; this method only
        /// fills the plan.
        /// </summary>
        public static RecordPlan Plan(Project p, GameIndex gi, WorldEnv env, IDictionary<string, ModelCfg> models)
        {
            var plan = new RecordPlan { ModKey = p.ModKey };
            if (models != null) foreach (KeyValuePair<string, ModelCfg> kv in models) plan.Models[kv.Key] = kv.Value;
            bool needsDlc = false;
            foreach (JObject raw in p.Records)
            {
                // A record marked newer is rejected before its kind is even read, so one such
                // record stops the whole plan.
                if (Project.IsNewerRecord(raw)) throw new ZmsException("E21", "own.newer: " + (raw.Str("id") ?? "?"), null);
                var rec = new OwnRecord(raw);
                // Only records of kind "clone" go through PlanClone in this loop. The planners
                // called after it receive the whole project.
                if (rec.Kind != "clone") continue;
                needsDlc |= PlanClone(plan, p, gi, rec);
            }
            // Each planner reports whether its output needs the DLC1 pack, and the results are
            // ORed into needsDlc.
            needsDlc |= StashWriter.Plan(plan, p, gi);
            needsDlc |= WorldPlanner.Plan(plan, p, gi, env);
            // Every own root is a top-level element of its file, in the record's own order.
            foreach (OwnPlannedRoot r in plan.Roots)
            {
                NewRecordFile f;
                // Roots that share a file path share one NewRecordFile, which is created on the
                // first root that names it.
                if (!plan.Files.TryGetValue(r.File, out f))
                {
                    f = new NewRecordFile { Path = r.File, Pack = r.Pack, Group = r.Group };
                    plan.Files[r.File] = f;
                }
                f.Roots.Add(r.Root);
            }
            // A new record's file carries its roots alone, not the donor group's other records.
            foreach (NewRecordFile f in plan.Files.Values)
            {
                var roots = new List<PatchNode>();
                // The text is emitted from the roots in plan.Roots at this point. Any root added
                // to plan.Roots by the calls below is not part of these texts.
                foreach (OwnPlannedRoot r in plan.Roots) if (r.File == f.Path) roots.Add(r.Node);
                f.Text = Emit(roots);
            }
            needsDlc |= TraderWriter.Plan(plan, p, gi);
            WorldPlanner.Emit(plan);
            if (needsDlc) plan.NeedsPacks.Add("DLC1");
            // The sidecar path and bytes stay unset when no text keys were collected.
            if (plan.Texts.Count > 0)
            {
                plan.SidecarPath = SidecarPath(p.ModKey);
                plan.Sidecar = Sidecar(p.ModKey, plan.Texts);
            }
            return plan;
        }

        /// <summary>The sidecar of a mod's own texts: each key with its Ukrainian and English text, keys in ordinal order.</summary>
        public static byte[] Sidecar(string modKey, IDictionary<string, string[]> texts)
        {
            var j = new JObject();
            j["format"] = "zms-texts";
            j["formatVersion"] = 1;
            j["modKey"] = modKey;
            var keys = new JObject();
            // Sorting the keys ordinally keeps the JSON in the same order whatever order the
            // dictionary holds them in.
            var order = new List<string>(texts.Keys);
            order.Sort(StringComparer.Ordinal);
            foreach (string k in order)
            {
                var pair = new JObject();
                // Each entry is a two-element array: [0] is the Ukrainian text and [1] the English
                // text. Null becomes "".
                pair["uk"] = texts[k][0] ?? "";
                pair["en"] = texts[k][1] ?? "";
                keys[k] = pair;
            }
            j["keys"] = keys;
            return Json.WriteBytes(j);
        }

        /// <summary>One authored copy, fully checked, with its effect and explosion forks. True when it needs the DLC1 pack.</summary>
        private static bool PlanClone(RecordPlan plan, Project p, GameIndex gi, OwnRecord rec)
        {
            string label = "«" + rec.Display("en") + "» (" + rec.Id + ")";
            // A class outside Project.CloneClasses is rejected with the same "own.newer" code used
            // for newer records.
            if (Array.IndexOf(Project.CloneClasses, rec.Class) < 0) throw new ZmsException("E21", "own.newer: " + rec.Id, null);
            if (!OwnSid.IsValidItem(rec.Sid)) throw Fail("sid", label + " has no valid code: " + rec.Sid);
            // With no donor layer the lookup is skipped, so the record falls into the "not in this
            // game" error below.
            Record donorRec = rec.DonorLayer == null ? null : gi.Get(rec.DonorLayer, rec.DonorGroup, rec.DonorRoot);
            if (donorRec == null)
            {
                // A donor from DLC1 while the game has no DLC1 layer.
                if (rec.DonorLayer == "dlc1" && !gi.Layers().Contains("dlc1")) throw new ZmsException("E42", "DLC1: " + label, null);
                throw new ZmsException("E16", label + ": base " + rec.DonorRoot + " is not in this game", null);
            }
            string refusal = OwnDonors.Refusal(gi, donorRec);
            if (refusal != null) throw new ZmsException("E41", refusal + ": " + rec.DonorRoot, null);
            CfgNode donor = gi.Tree(donorRec);
            // The donor's tree must be of the same class as the record, so an artifact cannot copy
            // a weapon's tree.
            if (OwnDonors.ClassOfTree(donor) != rec.Class) throw new ZmsException("E41", "own.refuse.kind: " + rec.DonorRoot + " is not " + rec.Class, null);
            // Weapons and ammo leave the path that follows, and WeaponWriter's result is returned
            // as this record's DLC1 need.
            if (rec.Class == "weapon") return WeaponWriter.PlanWeapon(plan, p, gi, rec, donorRec, donor, label);
            if (rec.Class == "ammo") return WeaponWriter.PlanAmmo(plan, p, gi, rec, donorRec, donor, label);
            // "layered" becomes true when the donor comes from a layer other than "base" and base
            // has no record with that group and key. It is returned as the DLC1 need.
            bool layered = donorRec.Layer != "base" && gi.Get("base", donorRec.Group, donorRec.Key) == null;
            string modKey = p.ModKey;
            var overrides = new Dictionary<string, string>(StringComparer.Ordinal);
            var arrays = new Dictionary<string, Dictionary<int, string>>(StringComparer.Ordinal);
            var forkRoots = new List<OwnPlannedRoot>();
            var effectPaths = OwnDonors.EffectSids(donor);
            var usedEffects = new SortedDictionary<int, bool>();
            bool explosionUsed = false;
            foreach (OwnFieldValue v in rec.Fields)
            {
                // Item values are checked and rendered here. Effect and explosion values are only
                // noted now, and PlanFork renders them later against the fork's own donor.
                if (v.Rec == "item") overrides[v.PathText] = Literal(v, donor, label);
                else if (v.Rec != null && v.Rec.StartsWith("effect:", StringComparison.Ordinal))
                {
                    int s;
                    // An "effect:n" part must parse to an index inside the donor's list of effect
                    // SIDs. "effect:3" with only three effects fails.
                    if (!int.TryParse(v.Rec.Substring("effect:".Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out s)
                        || s < 0 || s >= effectPaths.Count) throw Fail("fork", label + ": no effect " + v.Rec);
                    usedEffects[s] = true;
                }
                else if (v.Rec == "explosion") explosionUsed = true;
                else throw Fail("field", label + ": unknown part " + v.Rec);
            }
            // The SortedDictionary makes the forks planned in ascending effect order, whatever
            // order the fields came in.
            foreach (int s in usedEffects.Keys)
            {
                string spot = "effect:" + s.ToString(CultureInfo.InvariantCulture);
                JObject chosen = rec.Fork(spot);
                // A sid the author chose for this fork wins. Otherwise one is derived from the
                // record's sid and the effect index.
                string sid = chosen != null && chosen.Str("sid") != null ? chosen.Str("sid") : OwnSid.EffectFork(rec.Sid, s);
                Record forkDonor = OwnDonors.EffectRecord(gi, donorRec.Layer, effectPaths[s]);
                if (forkDonor == null) throw Fail("5", label + ": effect " + effectPaths[s] + " is not in the game");
                layered |= forkDonor.Layer != "base" && gi.Get("base", forkDonor.Group, forkDonor.Key) == null;
                forkRoots.Add(PlanFork(p, gi, rec, spot, sid, forkDonor, modKey, label));
                Dictionary<int, string> refs;
                // The item's EffectPrototypeSIDs element s is pointed at the fork. If effects 0
                // and 2 are forked, elements [0] and [2] change and [1] keeps the donor's value.
                if (!arrays.TryGetValue("EffectPrototypeSIDs", out refs)) { refs = new Dictionary<int, string>(); arrays["EffectPrototypeSIDs"] = refs; }
                refs[s] = sid;
            }
            if (explosionUsed)
            {
                JObject chosen = rec.Fork("explosion");
                string sid = chosen != null && chosen.Str("sid") != null ? chosen.Str("sid") : OwnSid.ExplosionFork(rec.Sid);
                Record forkDonor = OwnDonors.ExplosionRecord(gi, donorRec.Layer, donor.Leaf("ExplosionPrototypeSID"));
                if (forkDonor == null) throw Fail("5", label + ": explosion " + donor.Leaf("ExplosionPrototypeSID") + " is not in the game");
                layered |= forkDonor.Layer != "base" && gi.Get("base", forkDonor.Group, forkDonor.Key) == null;
                forkRoots.Add(PlanFork(p, gi, rec, "explosion", sid, forkDonor, modKey, label));
                // The item's ExplosionPrototypeSID is replaced by the fork's sid, so the copy uses
                // the forked explosion.
                overrides["ExplosionPrototypeSID"] = sid;
            }
            var pathEdits = OwnEditsOn(p, gi, donorRec.Pack, donorRec.Group, donorRec.Key);
            // Author values come first. A project edit fills only paths the author left alone, and
            // when several edits name the same path the first one kept wins.
            foreach (EditEntry e in pathEdits) if (!overrides.ContainsKey(e.PathText)) overrides[e.PathText] = ValueLexer.Render(e.Kind, e.NumericValue());
            // Artifact copies always get ArtifactSpawn "false", even over an author value.
            // BuildRoot accepts this one name when the donor lacks it.
            if (rec.Class == "artifact") overrides["ArtifactSpawn"] = "false";
            string file = NewFilePath(donorRec.Pack, donorRec.Group, modKey);
            string refurl = RefUrl(file, donorRec.Pack, donorRec.Group);
            var root = new OwnPlannedRoot
            {
                RecordId = rec.Id, Role = "item", File = file, Pack = donorRec.Pack, Group = donorRec.Group, Root = rec.Sid,
                RefKey = donorRec.Key, RefUrl = refurl, DonorPack = donorRec.Pack, Donor = donor,
                Base = Patched(donor, pathEdits)
            };
            root.Node = BuildRoot(root, overrides, arrays, true, label);
            plan.Roots.Add(root);
            // The item root goes in before its forks, so the file lists the item first.
            plan.Roots.AddRange(forkRoots);
            Written(plan, rec, donor, root, forkRoots, label);
            return layered;
        }

        /// <summary>Registers the planned record, its roots and its text keys, after checking its names and descriptions.</summary>
        internal static WrittenRecord Written(RecordPlan plan, OwnRecord rec, CfgNode donor, OwnPlannedRoot root, IList<OwnPlannedRoot> forkRoots, string label)
        {
            // Whether the quest prefix applies is decided from the donor and the record, and it
            // picks the prefix of both text keys.
            bool questPrefix = OwnText.EffectiveQuestPrototype(donor, rec);
            string prefix = OwnText.Prefix(questPrefix);
            var written = new WrittenRecord
            { RecordId = rec.Id, Kind = rec.Kind, Class = rec.Class, Sid = rec.Sid, Prefix = prefix, QuestPrefix = questPrefix,
                NameKey = OwnText.NameKey(prefix, rec.Sid), DescKey = OwnText.DescKey(prefix, rec.Sid) };
            written.Roots.Add(new[] { root.File, root.Root, root.Group });
            foreach (OwnPlannedRoot f in forkRoots) written.Roots.Add(new[] { f.File, f.Root, f.Group });
            // The record is added to plan.Records before its texts are checked. Any failure below
            // throws out of Plan.
            plan.Records.Add(written);
            string name = rec.Name("uk");
            string nameEn = rec.Name("en");
            // Both names pass OwnText.Problem with true and both descriptions with false; any
            // problem raises self-check rule 8.
            foreach (string[] nm in new[] { new[] { name, "name.uk" }, new[] { nameEn, "name.en" } })
            {
                string problem = OwnText.Problem(nm[0], true);
                if (problem != null) throw Fail("8", label + " " + nm[1] + ": " + problem);
            }
            foreach (string[] d in new[] { new[] { rec.Desc("uk"), "desc.uk" }, new[] { rec.Desc("en"), "desc.en" } })
            {
                string problem = OwnText.Problem(d[0], false);
                if (problem != null) throw Fail("8", label + " " + d[1] + ": " + problem);
            }
            plan.Texts[written.NameKey] = new[] { name, nameEn };
            // Descriptions store null as "". Names are stored as OwnRecord returned them.
            plan.Texts[written.DescKey] = new[] { rec.Desc("uk") ?? "", rec.Desc("en") ?? "" };
            return written;
        }

        /// <summary>A field's value as the game spells it. A field the base lacks, or a value its kind cannot hold, fails the self-check.</summary>
        internal static string Literal(OwnFieldValue f, CfgNode donor, string label)
        {
            CfgNode leaf = donor.Find(f.Path);
            // The donor must hold the path as a leaf; a path that is missing or ends on a group
            // fails.
            if (leaf == null || leaf.Kids != null) throw Fail("field", label + ": the base has no " + f.PathText);
            if (!ValueLexer.Compatible(f.Kind, leaf.Value)) throw Fail("field", label + ": " + f.PathText + " kind " + f.Kind + " does not fit " + leaf.Value);
            // Rendered parses the text with double.Parse, except for bools. Unparsable text raises
            // FormatException, and a null value raises ArgumentNullException, which the
            // ArgumentException handler below catches.
            try { return f.Rendered; }
            catch (ArgumentException x) { throw Fail("field", label + ": " + f.PathText + " " + x.Message); }
            catch (FormatException x) { throw Fail("field", label + ": " + f.PathText + " " + x.Message); }
        }

        /// <summary>An effect or the explosion forked into the mod: its own root and sid, its author's own values and the
        /// project's edits of its base, with a refurl to its own base group.</summary>
        private static OwnPlannedRoot PlanFork(Project p, GameIndex gi, OwnRecord rec, string role, string forkSid, Record donorRec,
            string modKey, string label)
        {
            // The fork's fields were already validated by index in PlanClone. Here only their
            // values are checked, against the fork's own donor tree.
            CfgNode donor = gi.Tree(donorRec);
            var overrides = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (OwnFieldValue v in rec.Fields)
                if (v.Rec == role) overrides[v.PathText] = Literal(v, donor, label);
            var pathEdits = OwnEditsOn(p, gi, donorRec.Pack, donorRec.Group, donorRec.Key);
            foreach (EditEntry e in pathEdits) if (!overrides.ContainsKey(e.PathText)) overrides[e.PathText] = ValueLexer.Render(e.Kind, e.NumericValue());
            string file = NewFilePath(donorRec.Pack, donorRec.Group, modKey);
            var root = new OwnPlannedRoot
            {
                RecordId = rec.Id, Role = role, File = file, Pack = donorRec.Pack, Group = donorRec.Group, Root = forkSid,
                RefKey = donorRec.Key, RefUrl = RefUrl(file, donorRec.Pack, donorRec.Group), DonorPack = donorRec.Pack, Donor = donor,
                Base = Patched(donor, pathEdits)
            };
            // Forks get no array references and item false, so they carry a SID but no
            // LocalizationSID.
            root.Node = BuildRoot(root, overrides, new Dictionary<string, Dictionary<int, string>>(StringComparer.Ordinal), false, label);
            return root;
        }

        /// <summary>A new record's root on its file, checked against its donor. <c>SID</c>, <c>LocalizationSID</c>, and the
        /// values the author did not give pass from the donor.</summary>
        internal static PatchNode BuildRoot(OwnPlannedRoot r, Dictionary<string, string> overrides, Dictionary<string, Dictionary<int, string>> arrays, bool item, string label)
        {
            // SID and LocalizationSID are always set from the root's own sid below, so an override
            // of either is rejected as rule 3.
            foreach (string hot in new[] { "SID", "LocalizationSID" }) if (overrides.ContainsKey(hot)) throw Fail("3", label + ": " + hot + " cannot be set");

            var root = new PatchNode { Name = r.Root, Kids = new List<PatchNode>(), Braces = Braces(r.RefUrl, r.RefKey) };
            root.Kids.Add(new PatchNode { Name = "SID", Value = r.Root });
            // Expected maps each written path to the value this root sets, and only changed values
            // are entered.
            r.Expected["/SID"] = r.Root;
            if (item) { root.Kids.Add(new PatchNode { Name = "LocalizationSID", Value = r.Root }); r.Expected["/LocalizationSID"] = r.Root; }

            var want = new List<string>();
            // Only the first path segment picks a top-level block. "EffectPrototypeSIDs/[1]" wants
            // the whole EffectPrototypeSIDs group.
            foreach (string key in overrides.Keys) { string first = key.Split('/')[0]; if (!want.Contains(first)) want.Add(first); }
            foreach (string key in arrays.Keys) if (!want.Contains(key)) want.Add(key);

            var written = new HashSet<string>(StringComparer.Ordinal);
            // The donor's top-level order decides the output order. Blocks no override or array
            // names are left to the refurl and are not written.
            foreach (CfgNode kid in r.Donor.Kids ?? new List<CfgNode>())
            {
                if (!want.Contains(kid.Name) || kid.Name == "SID" || kid.Name == "LocalizationSID") continue;
                // A repeated name in the donor is written only once.
                if (!written.Add(kid.Name)) continue;
                CfgNode baseKid = r.Base.Child(kid.Name);
                if (kid.Kids == null)
                {
                    string value;
                    // A top-level leaf needs an override keyed by its name alone. A deeper path
                    // into a leaf, such as "Cost/x", fails here.
                    if (!overrides.TryGetValue(kid.Name, out value)) throw Fail("field", label + ": " + kid.Name + " is a value, not a group");
                    root.Kids.Add(new PatchNode { Name = kid.Name, Value = value });
                    r.Expected["/" + kid.Name] = value;
                    continue;
                }
                Dictionary<int, string> refs;
                arrays.TryGetValue(kid.Name, out refs);
                bool array = IsArray(kid) || refs != null;
                if (array) r.RewrittenArrays.Add(kid.Name);
                // The group is copied from the patched base when it has it, otherwise from the
                // donor. Arrays are copied whole because their brace stops element-by-element
                // inheritance.
                root.Kids.Add(Whole(baseKid ?? kid, kid.Name, overrides, refs, array, r.Expected));
            }
            foreach (string w in want)
            {
                // Any wanted name the donor lacks fails, except an ArtifactSpawn override, which
                // is added as a new leaf after the copied blocks.
                if (written.Contains(w)) continue;
                string value;
                if (w == "ArtifactSpawn" && overrides.TryGetValue(w, out value))
                {
                    root.Kids.Add(new PatchNode { Name = w, Value = value });
                    r.Expected["/" + w] = value;
                    continue;
                }
                throw Fail("field", label + ": the base has no " + w);
            }
            return root;
        }

        /// <summary>A group copied whole with the author's values in it; an array block is marked <c>bskipref</c>.</summary>
        internal static PatchNode Whole(CfgNode src, string path, Dictionary<string, string> overrides, Dictionary<int, string> arr, bool array, Dictionary<string, string> expected)
        {
            // An empty brace string is dropped by EmitNode, so only array blocks show
            // "{bskipref}".
            var n = new PatchNode { Name = src.Name, Kids = new List<PatchNode>(), Braces = array ? "bskipref" : "" };
            for (int i = 0; i < src.Kids.Count; i++)
            {
                CfgNode kid = src.Kids[i];
                // Sub-paths are built with "/" just as PathText builds them, so
                // "EffectPrototypeSIDs/[1]" finds an override of that element.
                string sub = path + "/" + kid.Name;
                if (kid.Kids == null)
                {
                    string value;
                    int m;
                    // An array reference wins over an override of the same element. Values that
                    // are neither keep the source's value and add nothing to Expected.
                    if (arr != null && TryIndex(kid.Name, out m) && arr.TryGetValue(m, out value)) expected["/" + sub] = value;
                    else if (overrides.TryGetValue(sub, out value)) expected["/" + sub] = value;
                    else value = kid.Value ?? "";
                    n.Kids.Add(new PatchNode { Name = kid.Name, Value = value });
                    continue;
                }
                // Nested groups get no array references and no bskipref brace, whatever they hold.
                n.Kids.Add(Whole(kid, sub, overrides, null, false, expected));
            }
            return n;
        }

        /// <summary>
        /// Reads an element name such as "[3]" as 3. "[]" is too short and "[x]" does not parse, so
        /// both return false.
        /// </summary>
        internal static bool TryIndex(string name, out int idx)
        {
            idx = -1;
            return name.Length > 2 && name[0] == '[' && name[name.Length - 1] == ']'
                && int.TryParse(name.Substring(1, name.Length - 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out idx);
        }
    }
}
