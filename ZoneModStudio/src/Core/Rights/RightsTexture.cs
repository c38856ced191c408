/*
 * Plain data for a rights check: a report gathers blocks, each tying an asset id and file to a
 * reason, fields, weapon ids and likeness hits, alongside warnings and lists of shared and
 * confirmed ids.
 */
using System.Collections.Generic;

namespace ZoneModStudio.Core.Rights {
    public sealed class RightsBlock {
        public string AssetId;
        public string File;
        public string Reason;
        public string Detail;
        public bool CanSet;
        public bool CanConfirm;
        public string ModelSig;
        public string Check;
        public readonly List<string> Fields = new List<string>();
        public readonly List<string> WeaponIds = new List<string>();
        public readonly List<LikenessHit> Hits = new List<LikenessHit>();
    }

    public sealed class RightsReport {
        public string Check;

        public bool Ok {
            // Warnings, Shared and Confirmed do not count here; only a block makes the report
            // fail.
            get { return Blocks.Count == 0; }
        }

        // The ids of the blocked assets, each once, in the order they were first blocked.
        public List<string> BlockedIds() {
            List<string> ids = new List<string>();
            foreach (RightsBlock b in Blocks) {
                // Contains uses ordinal, case-sensitive string equality, so ids differing only in
                // case both appear, and a null AssetId is kept once.
                if (!ids.Contains(b.AssetId)) ids.Add(b.AssetId);
            }
            return ids;
        }

        public readonly List<RightsBlock> Blocks = new List<RightsBlock>();
        public readonly List<KeyValuePair<string, string>> Warnings = new List<KeyValuePair<string, string>>();
        public readonly List<string> Shared = new List<string>();
        public readonly List<string> Confirmed = new List<string>();
    }
}
