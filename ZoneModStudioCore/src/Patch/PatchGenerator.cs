/*
 * Turns a list of planned field edits into bpatch override files placed beside the game's bins,
 * then checks each file by replaying it over the vanilla data. Build first records which packs
 * each field is edited in and expands each edit into per-pack edits. It runs every per-pack edit
 * through refusal checks against IVanilla and gathers accepted values into one Slot tree per
 * output file, which Emit writes in vanilla order. PatchSelfCheck.Verify takes the finished plan,
 * re-parses each file's text, simulates it over cloned vanilla roots, and records as a problem any
 * difference between the changed leaves and the file's Expected list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;

namespace ZoneModStudio.Core.Patch {
    public static class PatchGenerator {
        /// <summary>
        /// Mod keys become part of every output file name as ZMS_&lt;key&gt;.cfg, so only letters,
        /// digits and underscores, 1 to 40 of them, are accepted.
        /// </summary>
        public static readonly Regex ModKeyRx = new Regex("^[A-Za-z0-9_]{1,40}$", RegexOptions.CultureInvariant);

        // A patch sits beside the vanilla bin, in a folder named after the bin,
        // under this mod's name.
        public static string FilePath(string pack, string bin, string modKey, string placement, string src) {
            // The bin is expected to end in ".cfg.bin": its last eight characters are cut, so
            // "ItemPrototypes.cfg.bin" gives the stem "ItemPrototypes".
            string stem = bin.Substring(0, bin.Length - ".cfg.bin".Length);
            // mirror-src places it under the record's .cfg source path instead
            if (placement == "mirror-src" && !string.IsNullOrEmpty(src) && src.EndsWith(".cfg", StringComparison.OrdinalIgnoreCase))
                return "Stalker2/Content/GameLite/" + src.Substring(0, src.Length - 4) + "/ZMS_" + modKey + ".cfg";
            // Example: pack BaseGame, bin ItemPrototypes.cfg.bin and key Foo give
            // Stalker2/Content/GameLite/GameData/ItemPrototypes/ZMS_Foo.cfg.
            return Packs.PackRoot(pack) + "/" + stem + "/ZMS_" + modKey + ".cfg";
        }

        /// <summary>
        /// Every per-pack edit gets one PlanReport whatever its outcome, and only edits that reach
        /// "emitted" add to a file; a bad mod key (E08) or one field set to two different values in
        /// one file (E21) throws instead of being reported.
        /// </summary>
        public static PatchPlan Build(string modKey, IList<PlanEdit> edits, IVanilla v, PlanOptions opt = null) {
            opt = opt ?? new PlanOptions();
            if (!ModKeyRx.IsMatch(modKey ?? "")) throw new ZmsException("E08", "mod key " + modKey, null);
            var plan = new PatchPlan();
            // trees runs parallel to plan.Files, is keyed by the same output path, and holds the
            // Slot tree that each file's text is emitted from.
            var trees = new Dictionary<string, Dictionary<string, Slot>>(StringComparer.Ordinal);
            // the packs each field is edited in, across all edits
            var seenExpansion = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            // This pass runs over every edit before any edit is expanded, so whether an edit is
            // the copy source for its field does not depend on where it sits in the list.
            foreach (PlanEdit e in edits) {
                List<string> done;
                if (!seenExpansion.TryGetValue(e.FieldKey, out done)) { done = new List<string>(); seenExpansion[e.FieldKey] = done; }
                if (!done.Contains(e.Pack)) done.Add(e.Pack);
                if (e.Packs != null) foreach (string p in e.Packs) if (!done.Contains(p)) done.Add(p);
            }

            foreach (PlanEdit input in edits) {
                var todo = new List<PlanEdit>();
                // Explicit packs take precedence: the edit is cloned into each listed pack and
                // none of the clones is marked as a copy, so no anchor relocation is tried for
                // them.
                bool explicitPacks = input.Packs != null && input.Packs.Count > 0;
                if (explicitPacks) {
                    foreach (string p in input.Packs) todo.Add(input.CloneFor(p));
                } else if (opt.ExpandCopies) {
                    // Example: a field edited only in BaseGame, whose root exists in BaseGame,
                    // PreOrder and DLC1, yields the BaseGame edit plus a DLC1 copy; PreOrder is an
                    // edition and is skipped unless IncludeEditions is set, because BaseGame is
                    // not an edition.
                    IList<string> homes = v.PacksWith(input.Bin, input.Root);
                    if (homes.Count == 0 || !homes.Contains(input.Pack)) {
                        // a value that exists in no other layer has nothing to copy to
                        todo.Add(input.CloneFor(input.Pack));
                    } else {
                        List<string> done = seenExpansion[input.FieldKey];
                        // only the edit the others would be copied from fans out, and
                        // never onto a pack the mod already edits itself
                        bool viaSource = SourceOfCopies(done) == input.Pack;
                        // When the edited pack is itself an edition, copies onto other editions
                        // are made even without IncludeEditions.
                        bool original = Packs.IsEdition(Packs.LayerOf(input.Pack));
                        foreach (string home in homes) {
                            if (home == input.Pack) { todo.Add(input.CloneFor(home)); continue; }
                            if (!viaSource || done.Contains(home)) continue;
                            if (!opt.IncludeEditions && !original && Packs.IsEdition(Packs.LayerOf(home))) continue;
                            PlanEdit clone = input.CloneFor(home);
                            // a copy's value came from another pack: its path may have
                            // to be relocated onto this pack's rows.
                            clone.IsCopy = true;
                            todo.Add(clone);
                        }
                    }
                } else {
                    todo.Add(input.CloneFor(input.Pack));
                }

                foreach (PlanEdit edit in todo) {
                    var report = new PlanReport { Edit = edit };
                    plan.Report.Add(report);
                    // Copies are rebased before any checks, so the refusals below judge the
                    // relocated path; when Relocate returns null, the path and anchor stay as they
                    // were.
                    if (edit.IsCopy) {
                        // if the anchor does not match here, translate the path onto
                        // the row it moved to.
                        var vrec = v.Root(edit.Pack, edit.Bin, edit.Root);
                        if (vrec != null && edit.Anchor != null && edit.Anchor.Count > 0 && !Rebase.AnchorMatches(vrec, edit.Anchor)) {
                            var moved = Rebase.Relocate(vrec, edit.Path, edit.Anchor);
                            if (moved != null) { edit.Path = moved; edit.Anchor = RecordCard.AnchorFor(vrec, moved); }
                        }
                    }

                    // Refusals run in a fixed order and the first that applies sets the result:
                    // index roots, kinds other than int, float, percent and bool, roots named more
                    // than once in the file, then roots absent from the target bin.
                    if (GameIndex.IsIndexKey(edit.Root) && !opt.AllowIndexRoots) { report.Result = "refused-index-root"; continue; }
                    if (edit.Kind != "int" && edit.Kind != "float" && edit.Kind != "percent" && edit.Kind != "bool") {
                        report.Result = "refused-kind"; report.Note = edit.Kind; continue;
                    }
                    if (v.Ambiguous(edit.Pack, edit.Bin, edit.Root)) {
                        report.Result = "refused-duplicate-root";
                        report.Note = "several roots share this name in one file";
                        continue;
                    }
                    CfgNode rootNode = v.Root(edit.Pack, edit.Bin, edit.Root);
                    if (rootNode == null) { report.Result = "missing"; report.Note = "root not in target bin"; continue; }

                    // locate the leaf and the child index at every level
                    var indexes = new List<int>();
                    // indexes[d] receives the child's position at depth d; these positions later
                    // become the Slot orders, so emitted structs follow the vanilla order.
                    CfgNode cur = rootNode;
                    foreach (string seg in edit.Path) {
                        int idx = cur.ChildIndex(seg);
                        if (idx < 0) { cur = null; break; }
                        indexes.Add(idx);
                        cur = cur.Kids[idx];
                    }
                    // A leaf the root takes from its parents is added to the root, after its own
                    // children at each level it lacks.
                    if (cur == null && (cur = v.Inherited(edit.Pack, edit.Bin, edit.Root, edit.Path)) != null)
                        while (indexes.Count < edit.Path.Count) indexes.Add(int.MaxValue);
                    // Example: for Path [Stats, Weight], where the root has Stats at index 3 but
                    // Weight only through a parent, indexes becomes [3, int.MaxValue], so the
                    // added leaf sorts after Stats' own children.
                    if (cur == null || cur.Kids != null || edit.Path.Count == 0) {
                        // a leaf path has to end on the leaf, not beside it in a subtree
                        report.Result = "missing";
                        report.Note = "leaf not found: " + edit.Root + "/" + edit.PathText;
                        continue;
                    }
                    // The vanilla value is recorded before the remaining refusals, so reports show
                    // it even for edits refused afterwards.
                    report.Vanilla = cur.Value;

                    // With StrictAnchors, a recorded anchor that no longer matches the target root
                    // refuses the edit; copies have already had their chance to be relocated
                    // above.
                    if (opt.StrictAnchors && edit.Anchor != null && edit.Anchor.Count > 0
                        && !Rebase.AnchorMatches(rootNode, edit.Anchor)) {
                        report.Result = "refused-anchor"; report.Note = "array element moved"; continue;
                    }
                    if (!ValueLexer.Compatible(edit.Kind, cur.Value)) {
                        report.Result = "refused-kind";
                        report.Note = "kind " + edit.Kind + " does not fit vanilla literal " + cur.Value;
                        continue;
                    }

                    string text;
                    try { text = ValueLexer.Render(edit.Kind, edit.Value); }
                    catch (ArgumentException ex) { report.Result = "refused-value"; report.Note = ex.Message; continue; }
                    // Render may reject the value; a rendered value that reduces to the same
                    // scalar as vanilla is a noop, so no file or slot is created for it.
                    if (ValueLexer.Scalar(text) == ValueLexer.Scalar(cur.Value)) { report.Result = "noop"; continue; }

                    // With mirror-src placement the record's source path decides the file, so
                    // edits of one bin can land in several files; plan.Files and trees always gain
                    // their entries together.
                    string packPath = FilePath(edit.Pack, edit.Bin, modKey, opt.Placement, v.Src(edit.Pack, edit.Bin, edit.Root));
                    PlannedFile file;
                    if (!plan.Files.TryGetValue(packPath, out file)) {
                        file = new PlannedFile { Path = packPath, Pack = edit.Pack, Bin = edit.Bin };
                        plan.Files[packPath] = file;
                        trees[packPath] = new Dictionary<string, Slot>(StringComparer.Ordinal);
                    }
                    Dictionary<string, Slot> roots = trees[packPath];
                    Slot slot;
                    if (!roots.TryGetValue(edit.Root, out slot)) {
                        // A root slot is ordered by the root's position in the vanilla bin; a slot
                        // created by an earlier edit keeps its first order.
                        slot = new Slot { Order = v.RootIndex(edit.Pack, edit.Bin, edit.Root) };
                        roots[edit.Root] = slot;
                    }
                    // Walks or creates the intermediate struct slots for every path segment except
                    // the last one.
                    for (int d = 0; d < edit.Path.Count - 1; d++) {
                        Slot inner;
                        // order is the child's index within its vanilla parent
                        if (!slot.Kids.TryGetValue(edit.Path[d], out inner)) { inner = new Slot { Order = indexes[d] }; slot.Kids[edit.Path[d]] = inner; }
                        slot = inner;
                    }
                    string leaf = edit.Path[edit.Path.Count - 1];
                    Slot existing;
                    // A repeat with the same value is accepted and not added to Expected again, so
                    // each planned leaf is expected only once per file.
                    if (slot.Kids.TryGetValue(leaf, out existing)) {
                        // the same leaf, edited twice with different values: an operator
                        // mistake, not something to silently keep one of
                        if (existing.Value != text) throw new ZmsException("E21", "two different values for one field: " + edit.Root + "/" + edit.PathText, null);
                    } else file.Expected.Add(new[] { edit.Root, "/" + edit.PathText, text });
                    // The leaf slot is replaced even when it already exists; it takes the last
                    // index, which is int.MaxValue for an inherited leaf.
                    slot.Kids[leaf] = new Slot { Order = indexes[indexes.Count - 1], Value = text };
                    report.Result = "emitted";
                    report.Text = text;
                    report.File = packPath;
                }
            }

            // a copy that could not be applied is reported as skipped
            foreach (PlanReport r in plan.Report) {
                // Example: a DLC1 copy refused for its kind becomes copy-skipped with the Note
                // "refused-kind: kind int does not fit vanilla literal …"; noop and emitted copies
                // keep their results.
                if (!r.Edit.IsCopy || r.Result == null) continue;
                if (r.Result == "missing" || r.Result.StartsWith("refused", StringComparison.Ordinal)) {
                    r.Note = r.Result + (r.Note != null ? ": " + r.Note : "");
                    r.Result = "copy-skipped";
                }
            }

            // Texts are produced only after every edit is placed, since any later edit may add to
            // any file's tree.
            foreach (var f in plan.Files) f.Value.Text = Emit(trees[f.Key]);
            return plan;
        }

        /// <summary>
        /// One node of an output tree: a non-null Value marks a leaf line, otherwise Kids are
        /// written as a bpatch struct; Order is the vanilla position used for sorting.
        /// </summary>
        private sealed class Slot { public int Order; public string Value; public readonly Dictionary<string, Slot> Kids = new Dictionary<string, Slot>(StringComparer.Ordinal); }

        // the pack the copies are made from: BaseGame when it is edited, otherwise
        // the lowest-ordered layer, ties broken by name.
        private static string SourceOfCopies(List<string> packs) {
            // Example: packs [DLC1, Deluxe] have orders 10 and 2, so Deluxe is the source. The
            // list is never empty here, because the first pass puts each edit's own pack into it.
            if (packs.Contains("BaseGame")) return "BaseGame";
            string best = null;
            foreach (string p in packs) {
                if (best == null || Packs.Order(Packs.LayerOf(p)) < Packs.Order(Packs.LayerOf(best))
                    || (Packs.Order(Packs.LayerOf(p)) == Packs.Order(Packs.LayerOf(best)) && string.CompareOrdinal(p, best) < 0)) best = p;
            }
            return best;
        }

        // roots and children are written in their vanilla order
        private static string Emit(Dictionary<string, Slot> tree) {
            var lines = new List<string>();
            var roots = new List<KeyValuePair<string, Slot>>(tree);
            // Roots sort by their vanilla RootIndex; lines are joined with "\n" and the text ends
            // with one trailing newline.
            roots.Sort((a, b) => a.Value.Order.CompareTo(b.Value.Order));
            foreach (var kv in roots) EmitSlot(lines, kv.Key, kv.Value, 0);
            return string.Join("\n", lines.ToArray()) + "\n";
        }

        private static void EmitSlot(List<string> lines, string name, Slot node, int depth) {
            string pad = PatchText.Pad(depth);
            if (node.Value != null) { lines.Add(pad + name + " = " + node.Value); return; }
            // A slot without a value becomes a block such as "Foo : struct.begin {bpatch}",
            // followed by its sorted children one depth deeper, then struct.end at Foo's own
            // indent.
            lines.Add(pad + name + " : struct.begin {bpatch}");
            var kids = new List<KeyValuePair<string, Slot>>(node.Kids);
            kids.Sort((a, b) => a.Value.Order.CompareTo(b.Value.Order));
            foreach (var kv in kids) EmitSlot(lines, kv.Key, kv.Value, depth + 1);
            lines.Add(pad + "struct.end");
        }
    }

    // ----------------------------------------------------------------------
    // self-check: replay the emitted file over vanilla, compute the changed
    // leaves, and assert they are exactly the planned ones.
    // ----------------------------------------------------------------------
    public sealed class FileCheck {
        public string Path;
        public string Pack;
        public string Bin;
        public string BinSha256;
        public bool RoundTrip;
        /// <summary>
        /// Holds, for each patched root found in vanilla, the diff between the prepared vanilla
        /// copy and the replayed result; an empty Problems list means the file passed.
        /// </summary>
        public readonly Dictionary<string, PatchSimulator.Diff> Roots = new Dictionary<string, PatchSimulator.Diff>(StringComparer.Ordinal);
        public readonly List<string> Problems = new List<string>();
    }

    public static class PatchSelfCheck {
        /// <summary>
        /// A parse failure returns at once with no Roots; a round-trip mismatch is recorded, but
        /// the replay still runs. Patch roots missing from vanilla are left out of target and so
        /// are never compared.
        /// </summary>
        public static FileCheck VerifyText(string path, string pack, string bin, string text, IVanilla v) {
            var fc = new FileCheck { Path = path, Pack = pack, Bin = bin, BinSha256 = v.BinSha256(pack, bin) };
            List<PatchNode> nodes;
            try { nodes = PatchText.Parse(text); }
            catch (FormatException ex) { fc.Problems.Add("parse: " + ex.Message); return fc; }
            fc.RoundTrip = PatchText.Emit(nodes) == text;
            if (!fc.RoundTrip) fc.Problems.Add("round trip mismatch");
            var target = new Dictionary<string, CfgNode>(StringComparer.Ordinal);
            foreach (PatchNode n in nodes) {
                CfgNode vn = v.Root(pack, bin, n.Name);
                // Inherit adds leaves to the clone rather than to the node IVanilla returned.
                if (vn != null) { target[n.Name] = vn = vn.Clone(); Inherit(v, pack, bin, n.Name, vn, n, new List<string>()); }
            }
            Dictionary<string, CfgNode> merged = PatchSimulator.Simulate(target, nodes);
            // Each root's diff compares the prepared copy with its replayed counterpart in merged.
            foreach (var kv in target) fc.Roots[kv.Key] = PatchSimulator.Compare(kv.Value, merged[kv.Key]);
            return fc;
        }

        // Each leaf the patch sets that the root takes from its parents is put in the root's copy
        // with the inherited value, so the replay shows setting it as a change, not an addition.
        static void Inherit(IVanilla v, string pack, string bin, string root, CfgNode vn, PatchNode p, List<string> path) {
            if (p.Kids != null) {
                // path is one shared list: each child name is pushed before recursing and popped
                // after, so at a leaf it holds the full route from the root.
                foreach (PatchNode k in p.Kids) { path.Add(k.Name); Inherit(v, pack, bin, root, vn, k, path); path.RemoveAt(path.Count - 1); }
                return;
            }
            // Only a leaf that the root lacks and a parent supplies as a value is filled in; paths
            // the root already has, or that inherit a struct, are left alone.
            CfgNode from = vn.Find(path) == null ? v.Inherited(pack, bin, root, path) : null;
            if (from == null || from.Kids != null) return;
            CfgNode at = vn;
            // A leaf of the root's own on the way stops the walk: the replay then shows the addition.
            for (int i = 0; i < path.Count - 1 && at.Kids != null; i++) {
                CfgNode k = at.Child(path[i]);
                // Missing intermediate structs are created empty on the way down.
                if (k == null) at.Kids.Add(k = new CfgNode { Name = path[i], Kids = new List<CfgNode>() });
                at = k;
            }
            if (at.Kids != null) at.Kids.Add(new CfgNode { Name = path[path.Count - 1], Value = from.Value });
        }

        /// <summary>
        /// Example: the Expected row [Gun, /Stats/Weight, 2.5] becomes the key Gun|/Stats/Weight;
        /// the replay must show that key changed to 2.5, with no other change, addition or removal,
        /// or a problem is recorded. Keys meet only if the diff reports paths in the same
        /// "/"-prefixed form.
        /// </summary>
        public static List<FileCheck> Verify(PatchPlan plan, IVanilla v) {
            var list = new List<FileCheck>();
            foreach (PlannedFile f in plan.Files.Values) {
                FileCheck fc = VerifyText(f.Path, f.Pack, f.Bin, f.Text, v);
                var expected = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (string[] e in f.Expected) expected[e[0] + "|" + e[1]] = e[2];
                var got = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var kv in fc.Roots) {
                    foreach (string[] ch in kv.Value.Changed) got[kv.Key + "|" + ch[0]] = ch[2];
                    if (kv.Value.Removed.Count > 0) fc.Problems.Add(kv.Key + ": removes " + kv.Value.Removed.Count + " leaves");
                    if (kv.Value.Added.Count > 0) fc.Problems.Add(kv.Key + ": adds " + kv.Value.Added.Count + " leaves");
                }
                foreach (var e in expected) {
                    string val;
                    if (!got.TryGetValue(e.Key, out val) || val != e.Value) fc.Problems.Add("expected change missing: " + e.Key);
                }
                foreach (var g in got) {
                    if (!expected.ContainsKey(g.Key)) fc.Problems.Add("unexpected change: " + g.Key);
                }
                list.Add(fc);
            }
            return list;
        }
    }
}
