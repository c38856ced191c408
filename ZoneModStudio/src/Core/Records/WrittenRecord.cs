using System.Collections.Generic;

namespace ZoneModStudio.Core.Records
{
    /// <summary>A record a pass actually wrote, for the install log: its SIDs in source order
    /// and the keys its tree references — so the log can say what a record is and what a name
    /// leads to, which the export block does not.
    /// Roots are the top-level keys; Elems are the nested pairs (row items, list entries),
    /// indexed "[i].Key" on an array.</summary>
    public sealed class WrittenRecord
    {
        /// <summary>
        /// Together with the pack this picks out one record.
        /// </summary>
        public string RecordId;            // group/file-local, the same across packs
        public string Kind;                // the package kind of its bin
        public string Class;               // the record's class
        public string Sid;
        public string Prefix;
        public string NameKey, DescKey;    // the item's own [FILE][TABLE] strings
        public bool QuestPrefix;
        /// <summary>
        /// Each entry holds two strings, key then shape.
        /// </summary>
        public readonly List<string[]> Roots = new List<string[]>();   // Key, Shape
        /// <summary>
        /// Each entry holds two strings: key, written "[i].Key" inside an array, then target id.
        /// </summary>
        public readonly List<string[]> Elems = new List<string[]>();   // Key, TargetId
    }
}
