/*
 * Plain data holders for a package's export entries, dependency bundles and bulk-data entries,
 * with no logic besides deriving ClassId.
 */
using System;
using System.Collections.Generic;

namespace ZoneModStudio.Core.Zen
{
    public sealed class ZenExport
    {
        public int Index;
        public ulong SerialOffset, SerialSize;
        public uint NameIndex, NameNumber;
        public ulong OuterIndex, ClassIndex, SuperIndex, TemplateIndex, PublicExportHash;
        public uint ObjectFlags;
        public byte FilterFlags;
        public string ObjectName;
        /// <summary>
        /// Clears the top two bits of ClassIndex. For example, 0xC000000000000005 gives 5.
        /// </summary>
        public ulong ClassId { get { return ClassIndex & 0x3FFFFFFFFFFFFFFFUL; } }
    }

    public sealed class DependencyBundle
    {
        public int First;
        public readonly UInt32[] Counts = new UInt32[4];
        public readonly List<int>[] Slots = new List<int>[] { new List<int>(), new List<int>(), new List<int>(), new List<int>() };
    }

    public sealed class BulkEntry
    {
        /// <summary>
        /// Bit values to test against Flags.
        /// </summary>
        public const uint SeparateFile = 0x0100, ForceInline = 0x0040;
        public int Index;
        public long Offset, DuplicateOffset, Size;
        public uint Flags, Pad;
    }
}
