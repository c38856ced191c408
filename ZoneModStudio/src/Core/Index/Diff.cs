using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Proof;

namespace ZoneModStudio.Core.Index
{
    // What changed between two snapshots of one pak.

    /// <summary>One before/after row of a diff.</summary>
    public sealed class DiffRow
    {
        public string Kind;      // changed | added | removed
        public string Ref;       // the reference of the row
        public string NewRef;    // the reference AFTER, when it differs from the one before

        /// <summary>The reference a summary should SHOW — the newer one when there is one.</summary>
        public string ShownRef { get { return NewRef ?? Ref; } }
        public string Path;      // level/object path (no fragment)
        public string Old;       // printed before-value (null on add)
        public string New;       // printed after-value (null on removal)
        /// <summary>True when the value was matched by its record's order rather than by a key:
        /// the row is still real but says "entry 3, was X now Y", not by name.</summary>
        public bool Positional;

        /// <summary>True when an array changed length (16 entries → 15).</summary>
        public bool Resized { get { return ResizedFrom >= 0 && ResizedTo >= 0; } }
        /// <summary>
        /// -1 means no resize; Resized needs both ends set.
        /// </summary>
        public int ResizedFrom = -1;
        public int ResizedTo = -1;

        /// <summary>
        /// Only the first two colons split: "A:B:c:d" gives "A", "B" and "c:d". With no second
        /// colon or a leading colon, the whole reference becomes the key and layer and group stay
        /// null.
        /// </summary>
        public static void Split(string reference, out string layer, out string group, out string key)
        {
            key = layer = group = null;
            if (reference == null) return;
            var a = reference.IndexOf(':');
            var b = a < 0 ? -1 : reference.IndexOf(':', a + 1);
            if (a <= 0 || b <= a) { key = reference; return; }
            layer = reference.Substring(0, a);
            group = reference.Substring(a + 1, b - a - 1);
            key = reference.Substring(b + 1);
        }
    }

    /// <summary>The outcome of comparing two snapshots.</summary>
    public sealed class DiffResult
    {
        public SnapshotInfo Older;
        public SnapshotInfo Newer;

        public readonly List<DiffRow> Rows = new List<DiffRow>();
        public int Changed;
        public int Added;
        public int Removed;
        public int RecordsAdded;
        public int RecordsRemoved;
        public int Renamed;
        public int Moved;
        public int NotInOld;
        public bool OlderGone;

        /// <summary>
        /// Value rows only; record, rename and move counts are not included.
        /// </summary>
        public int Numbers { get { return Changed + Added + Removed; } }
        /// <summary>
        /// False when either snapshot is missing.
        /// </summary>
        public bool Down { get { return Older != null && Newer != null && Gates.CompareVersions(Newer.ProjectVersion, Older.ProjectVersion) < 0; } }
        /// <summary>
        /// A missing side shows as "?", as in "?&gt;" followed by the newer key.
        /// </summary>
        public string PairId { get { return (Older == null ? "?" : Older.Key16) + ">" + (Newer == null ? "?" : Newer.Key16); } }
    }
}
