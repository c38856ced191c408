using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Check
{
    // ------------------------------------------------------------------ leaves

    // One testable thing: a LEAF of a page the game reads, with its OWN subject.
    public sealed class CheckLeaf
    {
        public string Folder;
        public string Pack;
        public string Group;
        public string Root;          // the group's one root object
        public List<string> Path = new List<string>();
        public string Value;
        public string Vanilla;       // what the pack held before
        public string FieldId;
        public Record Record;        // the record the VALUE reads from
        public bool Inheritor;       // its value came down the chain

        /// <summary>
        /// For example, Pack "p", Group "G", Root "R" and Path ["a","b"] give "p|G.cfg.bin|R|a/b".
        /// An empty Path leaves the key ending in "|".
        /// </summary>
        public string Key { get { return Pack + "|" + Group + ".cfg.bin|" + Root + "|" + string.Join("/", Path.ToArray()); } }
    }

    // One question: ONE value of ONE field on ONE subject, however many leaves carry it.
    public sealed class CheckRow
    {
        public string Key;
        public string ValueKey;
        public Record Owner;
        public Record StockItem;
        public FieldDef Def;

        public string Family;
        public CheckLeaf Main;
        public readonly List<CheckLeaf> Leaves = new List<CheckLeaf>();
        public readonly List<Record> AlsoChanges = new List<Record>();
        public readonly List<Record> WontChange = new List<Record>();
        public readonly List<string> OtherMods = new List<string>();
        public readonly List<string> TagFamilies = new List<string>();
        public readonly List<Record> Examples = new List<Record>();

        public bool Tagged;
        public bool SemiAuto;
        public bool SingleShot;
        public bool Locked;
        public string LockTest;
        public int Merged;
        /// <summary>
        /// 9 matches CheckSections.Ease for "unknown" or an unlisted place.
        /// </summary>
        public int Ease = 9;             // lower reads sooner
        /// <summary>
        /// Ease 6 and up means "hits", "restock", "spawn", "unknown" or an unlisted place.
        /// </summary>
        public bool Hard { get { return Ease >= 6; } }

        // WHERE it shows; "unknown" is the default
        public string VisibleWhen = "unknown";

        public string Answer, Seen, Utc;
        public string PrevAnswer, PrevUtc;
    }

    // What Plan returns for ONE mod: the rows, and the facts the caller needs
    // to orient them.
    public sealed class CheckPlan
    {
        public string ModName, PakFile, PakSha256, BuildKey;
        public string ModVersion;
        public DateTime? InstalledUtc;
        public bool ProjectChanged;
        public int ProjectPending;
        public bool UsedBuildJson;
        public int Leaves;
        public readonly List<CheckRow> Rows = new List<CheckRow>();

        // Up to max rows that are not hard: first one per family, then the rest in order;
        // the pick is returned in the rows' own order.
        public List<CheckRow> FirstShown(int max)
        {
            List<CheckRow> pick = new List<CheckRow>();
            // A null Family counts as "", so rows without a family share one slot.
            HashSet<string> section = new HashSet<string>(StringComparer.Ordinal);
            foreach (CheckRow r in Rows)
            {
                if (r.Hard) continue;
                if (pick.Count >= max) break;
                // The first pass takes the first non-hard row of each family.
                if (section.Add(r.Family ?? "")) pick.Add(r);
            }
            // The second pass fills the remaining slots with non-hard rows in order. A max of zero
            // or less picks nothing.
            foreach (CheckRow r in Rows)
            {
                if (pick.Count >= max) break;
                if (!r.Hard && !pick.Contains(r)) pick.Add(r);
            }
            // This restores Rows order. With rows A(f1), B(f1), C(f2) and max 2 the pick is A, C;
            // with max 3 it becomes A, B, C.
            pick.Sort(delegate(CheckRow a, CheckRow b) { return Rows.IndexOf(a).CompareTo(Rows.IndexOf(b)); });
            return pick;
        }
    }

    public static class CheckSections
    {
        // Where a question applies, easiest first; an unlisted place counts as 9.
        public static readonly string[] Order = { "tooltip", "hud", "trade", "fire", "wear", "hits", "restock", "spawn", "unknown" };

        public static int Ease(string visibleWhen)
        {
            int i = Array.IndexOf(Order, visibleWhen ?? "unknown");
            // The result is position plus one: "tooltip" gives 1 and "fire" 4. Null reads as
            // "unknown", which gives 9.
            return i < 0 ? 9 : i + 1;
        }
    }
}
