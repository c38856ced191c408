/*
 * Collects what planning the world records produces: element blocks keyed by target file, root and
 * list, plus text keys, factions, quests and a manifest.
 */
using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.World
{
    // A planned element block: a root + a bpatch list under one file.
    public sealed class ElemBlock
    {
        public string Pack, Group, Layer, Root, List, File, Kind;
        public bool Leaves;
        public readonly List<string> Elems = new List<string>();
        public readonly List<string> RecordIds = new List<string>();
        public readonly List<PatchNode> Children = new List<PatchNode>();
        /// <summary>
        /// Builds the patch node with Children passed under List and that under Root, so the
        /// block's children must be complete before this is called.
        /// </summary>
        public PatchNode Node()
        { return N.Bp(Root, N.Bp(List, Children.ToArray())); }
    }

    // What the world records plan: element blocks, text keys, factions,
    // quests and a manifest.
    public sealed class WorldPlan
    {
        public bool Stub;
        public readonly List<ElemBlock> Blocks = new List<ElemBlock>();
        public readonly HashSet<string> TextKeys = new HashSet<string>(StringComparer.Ordinal);
        public readonly HashSet<string> NoCaller = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public readonly List<string[]> Factions = new List<string[]>();
        public readonly JObject Manifest = new JObject();
        public readonly List<string> Quests = new List<string>();

        // ----- plan helpers ----------------------------------------------

        // The element block one pack group gets for this record (created once).
        public ElemBlock Block(RecordPlan plan, string pack, string group, string root, string list, string kind, bool leaves)
        {
            // The file path depends on pack, group and the plan's mod key, so records of one mod
            // in the same pack group share a file.
            string file = NewRecords.AddFilePath(pack, group, plan.ModKey);
            // An existing block is reused when file, root and list all match; Kind and Leaves then
            // keep the values of the call that created it.
            foreach (ElemBlock b in Blocks)
                if (b.File == file && b.Root == root && b.List == list) return b;
            var b2 = new ElemBlock { Pack = pack, Group = group, Layer = Model.Packs.LayerOf(pack),
                Root = root, List = list, File = file, Kind = kind, Leaves = leaves };
            Blocks.Add(b2);
            return b2;
        }
    }
}
