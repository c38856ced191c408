using System.Collections.Generic;
using ZoneModStudio.Core.Import3d;
using ZoneModStudio.Core.World;

namespace ZoneModStudio.Core.Records
{
    /// <summary>
    /// Everything one install pass plans to write, gathered before anything is written.
    /// </summary>
    public sealed class RecordPlan
    {
        public string ModKey;
        /// <summary>
        /// Ordinal sorting keeps file order the same from run to run.
        /// </summary>
        public readonly SortedDictionary<string, NewRecordFile> Files = new SortedDictionary<string, NewRecordFile>(System.StringComparer.Ordinal);
        public readonly List<OwnPlannedRoot> Roots = new List<OwnPlannedRoot>();
        public readonly List<WrittenRecord> Records = new List<WrittenRecord>();
        public readonly SortedDictionary<string, string[]> Texts = new SortedDictionary<string, string[]>(System.StringComparer.Ordinal);   // key=value lines, the .locres
        public readonly List<string> NeedsPacks = new List<string>();
        public readonly List<AddBlock> AddBlocks = new List<AddBlock>();
        public readonly List<StashRecord> Stashes = new List<StashRecord>();
        public readonly WorldPlan World = new WorldPlan();
        public string SidecarPath;            // the box's doors, when anything is registered
        public byte[] Sidecar;                // its bytes; null when the plan has no doors
        /// <summary>
        /// Matched ignoring case, unlike the ordinal collections around it.
        /// </summary>
        public readonly HashSet<string> ForkUpgrades = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        public readonly List<WeaponPlanned> Weapons = new List<WeaponPlanned>();
        public readonly List<string> AmmoPairs = new List<string>();               // every (magazine, ammo type) replication
        public readonly List<string> AmmoSetups = new List<string>();              // every SIDMod created one SetupAmmununitionData for
        public readonly List<string> WeaponBases = new List<string>();             // the pre-installed equipped states the model meshes are checked against
        public readonly Dictionary<string, ModelCfg> Models = new Dictionary<string, ModelCfg>(System.StringComparer.Ordinal); // model.cfg in plan order; values may be null when pending
        public readonly List<string> ModelsPending = new List<string>();           // model IO not available

        /// <summary>
        /// Only roots, add blocks and world blocks decide whether the plan is empty.
        /// </summary>
        public bool Empty { get { return Roots.Count == 0 && AddBlocks.Count == 0 && World.Blocks.Count == 0; } }

        /// <summary>Every (Group, Root) this plan creates — used by the SID collision check.</summary>
        public IEnumerable<KeyValuePair<string, string>> AllSids()
        {
            // One pair per root, duplicates included, so the collision check sees repeated SIDs.
            foreach (var r in Roots) yield return new KeyValuePair<string, string>(r.Group, r.Root);
        }
    }
}
